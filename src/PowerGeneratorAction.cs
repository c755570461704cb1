/*
 * Implements a crew action that places a power generator on the player's current tile and uses up
 * one generator item. Validate requires stock and a tile with no enemy spawner. Execute adds
 * generator content with a fixed range, adds a map icon only if the tile has none, and initializes
 * the content. It then recomputes powered tiles across the map and recolors the tiles so the new
 * powered area appears.
 */
using UnityEngine;

namespace Derelicts
{
    public class PowerGeneratorAction : ICrewAction
    {
        /// <summary>
        /// The range is passed both to the generator data and to the description text. The setup
        /// value is used only in the description.
        /// </summary>
        private const int _range = 3;
        private const int _setup = 4;
        
        public string Name
        {
            get { return Localize.GetText("Actions/PowerGenerator"); }
        }

        public string Description
        {
            get { return string.Format(Localize.GetText("Actions/PowerGenerator/Description"), _range, _setup); }
        }

        public string ItemName
        {
            get { return "Power Generator Mk1"; }
        }

        public string AvailableIconPath
        {
            get { return "ItemIcons/Actions/ui-handdrawn-actions-menu-items-generator.png"; }
        }

        public string UnavailableIconPath
        {
            get { return "ItemIcons/Actions/ui-handdrawn-actions-menu-items-generator-unavailable.png"; }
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
            if (stock == 0) {
                text = UIHelpers.Colorize(Localize.GetText("Actions/PowerGenerator/NeedItems"), "a94976");
                return false;
            }
            var spawner = tile.GetContentData<EnemySpawnData>();
            // On a spawner tile this returns false with the text left null, so no message is shown
            // for this case.
            if (spawner != null)
                return false;
            text = string.Format(Localize.GetText("Actions/PowerGenerator/Available"), stock);
            return true;
        }

        public void Execute()
        {
            var powerGenData = new PowerGeneratorData();
            powerGenData.Range = _range;

            var mapView = GameManager.Instance.MapView;
            var tile = GameManager.Player.CurrentTile;
            var tileContainer = mapView.GetTileContainer(tile, "Power Generator");
            // The generator content is initialized only after the optional icon has been added to
            // the same container.
            var tileContents = mapView.AddContents(tile, tileContainer, powerGenData);
            var icon = tile.GetContents<TileIcon>();
            if (icon == null) {
                var iconData = new TileIconData();
                iconData.MapIconType = MapIconType.PowerGenerator;
                iconData.UnexploredIconType = MapIconType.PowerGenerator;
                mapView.AddContents(tile, tileContainer, iconData);
            }
            tileContents.Initialize();

            AudioManager.PlayUISound("Item Drop");

            GameManager.State.Inventory.RemoveItems("Power Generator Mk1", 1);
            // Powered tiles are recomputed after the item is removed, and tile colors are
            // refreshed last so they match the new powered set.
            PowerGenerator.UpdatePoweredTiles(mapView.Map);
            mapView.RefreshTileColors();
        }
    }
}
