/*
 * Implements a crew action that uses up one beacon item to teleport the player to the nearest
 * unlocked landing tile. Validate allows use only when there is stock and the current tile has a
 * Powered, EnergySurge or EnergyFlux status, and it sets the text shown to the player. Execute
 * searches for the closest tile, plays a sound, teleports the player and then removes the item.
 * Each beacon counts as one charge.
 */
using UnityEngine;

namespace Derelicts
{
    public class ExtractionBeaconAction : ICrewAction
    {
        public string Name
        {
            get { return Localize.GetText("Actions/ExtractionBeacon"); }
        }

        public string Description
        {
            get { return Localize.GetText("Actions/ExtractionBeacon/Description"); }
        }

        public string ItemName
        {
            get { return "Extraction Beacon"; }
        }

        public string AvailableIconPath
        {
            get { return "ItemIcons/Actions/ui-handdrawn-actions-menu-items-teleport.png"; }
        }

        public string UnavailableIconPath
        {
            get { return "ItemIcons/Actions/ui-handdrawn-actions-menu-items-teleport-unavailable.png"; }
        }

        public int GetStock()
        {
            return GameManager.State.Inventory.GetItemCount(ItemName);
        }

        public int GetChargesPerItem()
        {
            return 1;
        }

        public bool IsAvailable()
        {
            return true;
        }

        public bool Validate(out string text)
        {
            var tile = GameManager.Player.CurrentTile;
            text = null;
            var stock = GameManager.State.Inventory.GetItemCount(ItemName);
            // Stock is checked before power, so on a powered tile the player still sees the
            // missing-item message rather than the missing-power one.
            if (stock == 0)
            {
                text = UIHelpers.Colorize(Localize.GetText("Actions/ExtractionBeacon/NeedItems"), "a94976");
                return false;
            }

            // Any one of the three power statuses is enough, and the available text puts the
            // current stock count into its format string.
            if (tile.HasStatus(MapTile.StatusFlags.Powered) || tile.HasStatus(MapTile.StatusFlags.EnergySurge) || tile.HasStatus(MapTile.StatusFlags.EnergyFlux))
            {
                text = string.Format(Localize.GetText("Actions/ExtractionBeacon/Available"), stock);
                return true;
            }
            text = UIHelpers.Colorize(string.Format(Localize.GetText("Actions/ExtractionBeacon/NeedPower")), "a94976");
            return false;
        }

        public void Execute()
        {
            // find closest landing tile
            var closestTiles = GameManager.Instance.MapView.Map.GetUnlockedLandingTiles();
            // The search starts from a very large distance, so the first tile closer than that
            // wins. Because the comparison is strict, when two tiles are equally close the one
            // earlier in the list is kept.
            var closestDistance = 1000000;
            MapTile closestTile = null;
            foreach (var t in closestTiles)
            {
                var distance = GameManager.Instance.MapView.Map.Distance(t.Position, GameManager.Player.CurrentTile.Position);
                if (distance < closestDistance)
                {
                    closestDistance = distance;
                    closestTile = t;
                }
            }

            AudioManager.PlayUISound("Recharging Energy");
            GameManager.Player.Teleport(closestTile);
            GameManager.State.Inventory.RemoveItems(ItemName, 1);
        }
    }
}
