/*
 * Marks which map tiles are powered and scanned from each power generator's range, and on
 * initialization clears the out-of-energy state when the player already stands on a powered tile.
 * UpdatePoweredTiles wipes the Powered and Scanned flags across the map, then reapplies them from
 * every generator in turn, before refreshing energy texts, tile colours and icons.
 */
using PixelCrushers.DialogueSystem;
using System.Collections.Generic;

namespace Derelicts
{
    public class PowerGenerator : TileContents
    {
        public PowerGeneratorData saveData;

        public override TileContentData SaveData
        {
            get { return saveData; }
            set { saveData = (PowerGeneratorData)value; }
        }

        public override void Initialize()
        {
            base.Initialize();

            var mapView = GameManager.Instance.MapView;
            // Fires only when a player exists, stands on a powered tile, and the game state
            // reports being out of energy.
            if (GameManager.Player != null && 
                GameManager.Player.CurrentTile.HasStatus(MapTile.StatusFlags.Powered) &&
                GameManager.State.OutOfEnergy())
            {
                Events.OutOfEnergy(false);
            }
        }

        public static void UpdatePoweredTiles(IMap map)
        {
            var powerGens = new List<PowerGenerator>();
            foreach (var tile in map.Tiles)
            {
                var powerGen = tile.GetContents<PowerGenerator>();
                if (powerGen != null)
                    powerGens.Add(powerGen);
                
                // Flags are cleared before any generator applies them, so the result is the union
                // of all ranges. Coverage is not reset, so tiles already at Scanned coverage keep
                // it.
                tile.SetStatusFlag(MapTile.StatusFlags.Powered, false);

                //Remove cache scans when data is refresh
                tile.SetStatusFlag(MapTile.StatusFlags.Scanned, false);
            }

            var pathfinder = new TileMapPathfinder(map);
            List<MapTile> path = new List<MapTile>();
            foreach (var powerGen in powerGens)
            {
                powerGen.Tile.SetStatusFlag(MapTile.StatusFlags.Powered, true);
                powerGen.Tile.SetStatusFlag(MapTile.StatusFlags.Scanned, true);
                foreach (var tile in map.Tiles)
                {
                    // A tile counts only if an unrestricted path reaches it; distance is then
                    // measured with map.Distance, not path length. Each generator pathfinds to
                    // every tile.
                    if (pathfinder.FindPath(powerGen.Tile, tile, path, PathFinderOptions.NoRestrictions))
                    {
                        int distance = map.Distance(powerGen.Tile.Position, tile.Position);
                        // With Range 3, tiles at distance 3 are powered and scanned, invisible
                        // tiles at 4 become Covered, and tiles at 5 are untouched.
                        if (distance <= powerGen.saveData.Range)
                        {
                            tile.Coverage = TileCoverage.Scanned;
                            tile.SetStatusFlag(MapTile.StatusFlags.Powered, true);
                            tile.SetStatusFlag(MapTile.StatusFlags.Scanned, true);
                        } else if (distance == (powerGen.saveData.Range + 1) && tile.Coverage == TileCoverage.Invisible)
                        {
                            tile.Coverage = TileCoverage.Covered;
                        }
                        
                    }
                }
            }

            UIManager.Instance.UpdateButtonEnergyTexts();

            var mapView = GameManager.Instance.MapView;
            mapView.RefreshTileColors();
            mapView.UpdateIcons();
        }
    }
}
