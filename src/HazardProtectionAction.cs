/*
 * Implements a crew action that spends one item to start a timed protection buff, kept in the
 * shared game state as HazardProtectionDuration and counted in ticks. Execute sets the duration to
 * ten player turns, adds a status icon and subscribes OnTick. Each tick lowers the duration and
 * refreshes the icon text; at zero the icon is removed and the handler unsubscribes. The
 * constructor restarts this cycle when the state already holds a positive duration, so the buff
 * carries over to a new instance of the action. Validate refuses while the buff is active or when
 * there is no stock.
 */
using UnityEngine;

namespace Derelicts
{
    public class HazardProtectionAction : ICrewAction
    {
        /// <summary>
        /// Handle returned by the status icon row, used later to update and remove that same icon.
        /// </summary>
        private int _iconId;
        
        public string Name
        {
            get { return Localize.GetText("Actions/HazardProtection"); }
        }

        public string Description
        {
            get { return Localize.GetText("Actions/HazardProtection/Description"); }
        }

        public string ItemName
        {
            get { return "Hazard Protection"; }
        }

        public string AvailableIconPath
        {
            get { return "ItemIcons/Actions/ui-handdrawn-actions-menu-items-hazard-protection.png"; }
        }

        public string UnavailableIconPath
        {
            get { return "ItemIcons/Actions/ui-handdrawn-actions-menu-items-hazard-protection-unavailable.png"; }
        }

        public HazardProtectionAction() {
            // The HasInstance check stops construction from reading game state or UI before a
            // GameManager exists.
            if (GameManager.HasInstance && GameManager.State.HazardProtectionDuration > 0) {
                _iconId = UIManager.Instance.statusIconRow.AddIcon(IconUtility.Instance.GetStatusIcon(StatusIconType.DmgResBuff), "");
                UpdateIconText();
                Events.OnTick += OnTick;
            }
        }

        ~HazardProtectionAction()
        {
            Events.OnTick -= OnTick;
        }

        private void OnTick(int time) {
            GameManager.State.HazardProtectionDuration--;
            if (GameManager.State.HazardProtectionDuration > 0) {
                UpdateIconText();
            }
            else {
                AudioManager.PlayUISound("Item Drop");
                UIManager.Instance.statusIconRow.RemoveIcon(_iconId);
                UIManager.Instance.actionsMenu.UpdateMenu();
                Events.OnTick -= OnTick;
            }
        }

        private void UpdateIconText() {
            // Ticks are rounded up to whole turns: for example, 25 ticks at 10 ticks per turn show
            // as 3 turns.
            int turns = Mathf.CeilToInt((float)GameManager.State.HazardProtectionDuration / GameManager.Config.ticksPerPlayerTurn);
            var statusText = string.Format("{0} ({1})", Localize.GetText("Actions/HazardProtection"), UIHelpers.Pluralize(turns, "turn"));
            UIManager.Instance.statusIconRow.UpdateIconText(_iconId, statusText);
            UIManager.Instance.actionsMenu.UpdateMenu();
        }

        public bool IsAvailable()
        {
            return true;
        }

        public int GetStock()
        {
            return GameManager.State.Inventory.GetItemCount(ItemName);
        }

        public int GetChargesPerItem()
        {
            return 1;
        }

        public bool Validate(out string text)
        {
            var tile = GameManager.Player.CurrentTile;
            text = null;
            if (GameManager.State.HazardProtectionDuration > 0) {
                text = UIHelpers.Colorize(Localize.GetText("Actions/HazardProtection/AlreadyActive"), "a94976");
                return false;
            }
            var stock = GameManager.State.Inventory.GetItemCount(ItemName);
            if (stock == 0) {
                text = UIHelpers.Colorize(Localize.GetText("Actions/HazardProtection/NeedItems"), "a94976");
                return false;
            }
            return true;
        }

        public void Execute()
        {
            AudioManager.PlayUISound("Recharging Energy");
            // This is ten turns in ticks, for example 100 ticks at 10 ticks per turn. The duration
            // must be set before UpdateIconText runs below, because that method reads it.
            GameManager.State.HazardProtectionDuration = 10 * GameManager.Config.ticksPerPlayerTurn;
            Events.OnTick += OnTick;
            _iconId = UIManager.Instance.statusIconRow.AddIcon(IconUtility.Instance.GetStatusIcon(StatusIconType.DmgResBuff), "");
            UpdateIconText();
            GameManager.State.Inventory.RemoveItems(ItemName, 1);
        }
    }
}
