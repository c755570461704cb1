/*
 * Implements a crew action that spends one treatment kit to heal the party and start a timed bonus
 * that gives player units extra cards when combat starts. Execute heals living characters up to a
 * capped share of their max health, sets RestBonusDuration in ticks, subscribes OnTick and
 * AddCards, and adds a status icon if none is shown. OnTick counts the duration down and refreshes
 * the icon text; at zero it removes the icon, resets the icon id to -1 and unsubscribes both
 * handlers. Validate requires stock and a tile without an enemy spawner.
 */
using System.Text;
using UnityEngine;

namespace Derelicts
{
    public class RestAction : ICrewAction
    {
        /// <summary>
        /// Status icon id, or -1 while no icon is shown. Execute checks for -1 to decide whether to
        /// add a new icon instead of reusing the current one.
        /// </summary>
        private int _iconId;
        
        public string Name
        {
            get { return Localize.GetText("Actions/Rest"); }
        }

        public string Description
        {
            get
            {
                var description = new StringBuilder();
                description.Append(string.Format(Localize.GetText("Actions/Rest/Description"),
                    GameManager.Config.restHealthRestorePercentage, 
                    GameManager.Config.restMaxHealthPercentage,
                    GameManager.Config.restCardDrawBonus));
                return description.ToString();
            }
        }

        public string ItemName
        {
            get { return "Field Treatment Kit"; }
        }

        public string AvailableIconPath
        {
            get { return "ItemIcons/Actions/ui-handdrawn-actions-menu-items-restingkit.png"; }
        }

        public string UnavailableIconPath
        {
            get { return "ItemIcons/Actions/ui-handdrawn-actions-menu-items-restingkit-unavailable.png"; }
        }

        public int GetStock()
        {
            return GameManager.State.Inventory.GetItemCount(ItemName);
        }

        public int GetChargesPerItem()
        {
            return 1;
        }

        public RestAction()
        {
            _iconId = -1;
        }

        ~RestAction()
        {
            Events.OnTick -= OnTick;
            Events.OnCombatStarted -= AddCards;
        }

        private void OnTick(int time) {
            GameManager.State.RestBonusDuration--;
            if (GameManager.State.RestBonusDuration > 0) {
                UpdateIconText();
            }
            else {
                AudioManager.PlayUISound("Item Drop");
                UIManager.Instance.statusIconRow.RemoveIcon(_iconId);
                _iconId = -1;
                Events.OnTick -= OnTick;
                Events.OnCombatStarted -= AddCards;
            }
        }

        /// <summary>
        /// Runs at each combat start while the bonus lasts, making every unit on the player team
        /// draw the configured number of extra cards.
        /// </summary>
        private void AddCards() {
            foreach (var unit in CombatManager.Instance.Units) {
                if (unit.Team == CombatTeam.Player) {
                    unit.DrawCards(GameManager.Config.restCardDrawBonus);
                }
            }
        }

        public bool IsAvailable()
        {
            return true;
        }

        private void UpdateIconText() {
            // The card count in the bonus text comes from config, while the turn count comes from
            // the remaining duration.
            int turns = Mathf.CeilToInt((float)GameManager.State.RestBonusDuration / GameManager.Config.ticksPerPlayerTurn);
            var bonusDescription = string.Format(Localize.GetText("Actions/Rest/BonusDescription"), UIHelpers.Pluralize(GameManager.Config.restCardDrawBonus, "card"));
            var statusText = string.Format("{0} ({1})", bonusDescription, UIHelpers.Pluralize(turns, "turn"));
            UIManager.Instance.statusIconRow.UpdateIconText(_iconId, statusText);
        }

        private int GetEnergyCost() {
            return GameManager.State.GetEnergyCost(GameManager.Config.restEnergyCost, 0f);
        }

        public bool Validate(out string text)
        {
            var tile = GameManager.Player.CurrentTile;
            text = null;
            var stock = GameManager.State.Inventory.GetItemCount(ItemName);
            if (stock == 0) {
                text = UIHelpers.Colorize(Localize.GetText("Actions/Rest/NeedItems"), "a94976");
                return false;
            }
            var spawner = tile.GetContentData<EnemySpawnData>();
            // As with the generator, a spawner tile fails here with the text left null.
            if (spawner != null)
                return false;
            text = string.Format(Localize.GetText("Actions/Rest/Available"), stock);
            return true;
        }

        public void Execute()
        {
            AudioManager.PlayUISound("Recharging Energy");

            foreach (Character character in GameManager.State.Characters) {
                // Only living characters below the cap are healed, and healing stops at the cap.
                // For example, with max health 100, a 50% cap and 30% restore, a character at 40
                // gains min(30, 10) = 10 and ends at 50.
                int maxHealthLimit = Stats.RoundToInt(character.MaxHealth * (GameManager.Config.restMaxHealthPercentage / 100f));
                if (character.Health > 0 && character.Health < maxHealthLimit) {
                    int healthRestore = Stats.RoundToInt(character.MaxHealth * (GameManager.Config.restHealthRestorePercentage / 100f));
                    healthRestore = Mathf.Min(healthRestore, maxHealthLimit - character.Health);
                    character.Heal(healthRestore);
                }
            }

            // The duration is restBonusTurns plus one turn, converted to ticks. With 3 bonus turns
            // and 10 ticks per turn it is 40 ticks, which the icon shows as 4 turns; after the
            // first tick, 39 ticks still round up to 4.
            GameManager.State.RestBonusDuration = (GameManager.Config.restBonusTurns + 1) * GameManager.Config.ticksPerPlayerTurn;
            // Each Execute unsubscribes before subscribing, so resting while the bonus runs
            // keeps a single tick and draw handler.
            Events.OnTick -= OnTick;
            Events.OnCombatStarted -= AddCards;
            Events.OnTick += OnTick;
            Events.OnCombatStarted += AddCards;
            if (_iconId == -1) {
                _iconId = UIManager.Instance.statusIconRow.AddIcon(IconUtility.Instance.GetStatusIcon(StatusIconType.Buff), "");
            }
            UpdateIconText();

            GameManager.State.Inventory.RemoveItems(ItemName, 1);
            GameManager.Player.Wait(0);
        }
    }
}
