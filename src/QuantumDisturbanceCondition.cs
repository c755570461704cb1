/*
 * Runs a two-phase hazard on the game clock. After a random wait it picks pairs of tiles and
 * flashes them, then a few turns later swaps each pair's map positions together with their
 * contents, and starts over. _warpSources and _warpDestinations are parallel lists: index i of one
 * is paired with index i of the other, and both are empty between a swap and the next pick.
 * Initialize must run first because it creates the lists. Activate restores or schedules the next
 * tick and subscribes OnTick, and Save writes the tick and any pending pairs into the ship's map
 * data.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Derelicts
{
    /// <summary>
    /// Quantum disturbance condition. This condition creates wormholes between two tiles on the map.
    /// Any objects (passengers, furniture, cargo) that were in one tile, move to the other, and vice versa.
    /// </summary>
    public class QuantumDisturbanceCondition : IShipCondition
    {
        private Ship _ship;
        /// <summary>
        /// Clock time at or after which OnTick next acts; the same field schedules both picking and
        /// warping.
        /// </summary>
        private int _nextTick;
        private List<MapTile> _warpSources;
        private List<MapTile> _warpDestinations;

        public string Name { get { return "QuantumDisturbance"; } }
        public string LocalizedName { get { return Localize.GetText("Map/Hazard/QuantumDisturbance/Name", Localize.TextTable.Default); } }

        public Sprite GetIcon() { return IconUtility.Instance.GetHazardIcon(MapTile.StatusFlags.QuantumDisturbance); }
        public string GetCurrentDescription() { return null; }
        /// <summary>
        /// True only while a pick is waiting for its warp, between PickWarpTiles and
        /// WarpTileContents.
        /// </summary>
        public bool IsActive() { return _warpSources.Count > 0; }
        public MapTile.StatusFlags GetRoomConditionForIcon(MapTile tile, MapTile.StatusFlags current) { return current; }

        public MapTile.StatusFlags GetRoomConditions(MapTile tile, MapTile.StatusFlags current)
        {
            // Only source tiles report the flag here, although PickWarpTiles sets the status flag
            // on both ends.
            if (_warpSources.Contains(tile))
            {
                current |= MapTile.StatusFlags.QuantumDisturbance;
            }
            return current;
        }

        public void Initialize(Ship ship)
        {
            _ship = ship;
            _warpSources = new List<MapTile>();
            _warpDestinations = new List<MapTile>();
        }

        public void Activate()
        {
            // The tick key marks that saved state exists; the source and destination keys may hold
            // null when no pick was pending.
            if (Ship.MapContainsData("QuantumDisturbanceTick"))
            {
                _nextTick = System.Convert.ToInt32(Ship.GetMapData("QuantumDisturbanceTick"));
                var warpSources = Ship.GetMapData("QuantumDisturbanceSources") as string;
                var warpDestinations = Ship.GetMapData("QuantumDisturbanceDestinations") as string;
                Debug.Log("*** load sources " + string.Join(";", warpSources));
                Debug.Log("*** load destinations " + string.Join(";", warpDestinations));

                // Parsing is all-or-nothing. If either list fails, both are cleared, so the lists
                // are never left unpaired. A null or empty saved string also counts as failure and
                // simply means no pending warp.
                if (TryParseTiles(warpSources, _warpSources))
                {
                    if (TryParseTiles(warpDestinations, _warpDestinations))
                    {
                        foreach (var warpSource in _warpSources)
                        {
                            // Restored pairs are flashed again because the highlight is not among
                            // the saved values.
                            GameManager.Instance.MapView.FlashTile(warpSource, true, Color.cyan);
                        }
                        foreach (var warpDestination in _warpDestinations)
                        {
                            GameManager.Instance.MapView.FlashTile(warpDestination, true, Color.cyan);
                        }
                    }
                    else
                    {
                        _warpSources.Clear();
                        _warpDestinations.Clear();
                    }
                }
                else
                {
                    _warpSources.Clear();
                    _warpDestinations.Clear();
                }
            }
            else
            {
                // don't tick immediately when the ship loads, but rather 5-10 turns in
                _nextTick = GameManager.Clock.Time + Random.Range(5, 11) * GameManager.Config.ticksPerPlayerTurn;
            }
            // Subscribed in both branches; Deactivate removes it, so the two calls must stay
            // paired.
            Events.OnTick += OnTick;
        }

        public void Deactivate()
        {
            Events.OnTick -= OnTick;
        }

        public void Save()
        {
            // The tick is always written, which is what sends the next Activate down the restore
            // path.
            Ship.SetMapData("QuantumDisturbanceTick", _nextTick);
            if (_warpSources.Count > 0)
            {
                var sources = new List<string>();
                var destinations = new List<string>();

                foreach (var warpSource in _warpSources)
                {
                    // Positions are written with Vector2i.ToString and read back with
                    // Vector2i.FromString after splitting on ';'. The text form must therefore
                    // round-trip and must not contain a semicolon.
                    sources.Add(warpSource.Position.ToString());
                }
                foreach (var warpDestination in _warpDestinations)
                {
                    destinations.Add(warpDestination.Position.ToString());
                }

                Debug.Log("*** sources " + string.Join(";", sources));
                Debug.Log("*** destinations " + string.Join(";", destinations));
                Ship.SetMapData("QuantumDisturbanceSources", string.Join(";", sources));
                Ship.SetMapData("QuantumDisturbanceDestinations", string.Join(";", destinations));
            }
            else
            {
                // Nulls overwrite pairs saved earlier, and TryParseTiles treats them as nothing
                // pending.
                Ship.SetMapData("QuantumDisturbanceSources", null);
                Ship.SetMapData("QuantumDisturbanceDestinations", null);
            }
        }

        private bool TryParseTiles(string data, List<MapTile> result)
        {
            // Returns false on null or empty input, on the first position that fails to parse, or
            // on a tile that is off the map. Tiles added before a failure stay in result, so
            // callers clear it.
            if (string.IsNullOrEmpty(data)) return false;
            foreach (var s in data.Split(new[] { ';' }, System.StringSplitOptions.RemoveEmptyEntries))
            {
                Vector2i tilePos;
                if (!Vector2i.FromString(s, out tilePos)) return false;
                var tile = GameManager.Instance.MapView.Map.GetTile(tilePos);
                if (tile == null) return false;
                result.Add(tile);
            }
            return true;
        }

        private void OnTick(int time)
        {
            // Nothing happens before the scheduled time; the first tick at or after it acts once
            // and reschedules.
            if (time < _nextTick)
            {
                return;
            }

            // Example: with 10 ticks per player turn and a clock time of 100, a warp reschedules
            // to 150–200 and a pick to 120–140. Both use Clock.Time rather than the time argument.
            if (_warpSources.Count > 0)
            {
                // warp contents of source tiles to destination tiles and vice versa
                WarpTileContents();
                // next time happens in 5-10 turns
                _nextTick = GameManager.Clock.Time + Random.Range(5, 11) * GameManager.Config.ticksPerPlayerTurn;
            }
            else
            {
                // pick warp source and destination tiles
                PickWarpTiles();
                // next warp will happen in 2-4 turns
                _nextTick = GameManager.Clock.Time + Random.Range(2, 5) * GameManager.Config.ticksPerPlayerTurn;
            }
        }

        private void PickWarpTiles()
        {
            // Clearing first keeps the lists paired even when the method returns early without a
            // pick.
            _warpSources.Clear();
            _warpDestinations.Clear();

            // all map tiles; candidates must be reachable and not a landing or habitation tile
            var tiles = GameManager.Instance.MapView.Map.Tiles;

            // One pathfinder serves every reachability check below. path is only a scratch buffer,
            // and its contents are ignored.
            TileMapPathfinder pathFinder = new TileMapPathfinder(GameManager.Instance.MapView.Map);
            List<MapTile> path = new List<MapTile>();

            // pick a random destination to find a path to (so that all reachable tiles remain valid candidates)
            MapTile randomDestination = null;
            MapTile randomCandidate = null;
            int nTries = 0;
            // Takes up to 100 random samples. A candidate must have no landing or habitation data
            // and must be reachable from the player's tile without restrictions. If every sample
            // fails, nothing is picked, and OnTick still schedules another attempt 2 to 4 turns
            // later.
            while (randomDestination == null && nTries < 100)
            {
                nTries++;
                randomCandidate = tiles[Random.Range(0, tiles.Count)];
                if (randomCandidate.GetContentData<LandingTileData>() != null) continue;
                if (randomCandidate.GetContentData<HabitationTileData>() != null) continue;
                if (pathFinder.FindPath(GameManager.Player.CurrentTile, randomCandidate, path, PathFinderOptions.NoRestrictions))
                {
                    randomDestination = randomCandidate;
                }
            }

            if (randomDestination == null)
            {
                // no tiles found
                return;
            }

            // pick distant tile (outside 6 turns distance)
            List<MapTile> distantTiles = new List<MapTile>();
            foreach (var tile in tiles)
            {
                // A Map.Distance above 6 keeps the two squares apart. If every tile lies within 6
                // of the anchor, no pick is made.
                if (GameManager.Instance.MapView.Map.Distance(tile.Position, randomDestination.Position) > 6)
                {
                    distantTiles.Add(tile);
                }
            }

            if (distantTiles.Count == 0) return;
            var distantTile = distantTiles[Random.Range(0, distantTiles.Count)];

            // dim is 2 to 5, since the integer upper bound is exclusive, so the square has 4 to 25
            // offsets. Each offset (i, j) is applied to both anchors. For example, anchors (3,4)
            // and (12,4) with offset (1,0) pair tile (4,4) with tile (13,4).
            int dim = Random.Range(2, 6);
            for (var i = 0; i < dim; i++)
            {
                for (var j = 0; j < dim; j++)
                {
                    var pos = new Vector2i(i + randomDestination.Position.x, j + randomDestination.Position.y);
                    var warpSource = GameManager.Instance.MapView.Map.GetTile(pos);
                    // A pair is added only if both tiles exist and are reachable. Skipping the
                    // whole pair keeps the lists the same length, so a pick may hold fewer than
                    // dim squared pairs, or none.
                    if (warpSource == null) continue;
                    if (!pathFinder.FindPath(GameManager.Player.CurrentTile, warpSource, path, PathFinderOptions.NoRestrictions)) continue;

                    var pos2 = new Vector2i(i + distantTile.Position.x, j + distantTile.Position.y);
                    var warpDestination = GameManager.Instance.MapView.Map.GetTile(pos2);
                    if (warpDestination == null) continue;
                    if (!pathFinder.FindPath(GameManager.Player.CurrentTile, warpDestination, path, PathFinderOptions.NoRestrictions)) continue;

                    _warpSources.Add(warpSource);
                    _warpDestinations.Add(warpDestination);
                    GameManager.Instance.MapView.FlashTile(warpSource, true, Color.cyan);
                    GameManager.Instance.MapView.FlashTile(warpDestination, true, Color.cyan);
                    // The status flag is set on both ends and cleared again in WarpTileContents.
                    warpSource.SetStatusFlag(MapTile.StatusFlags.QuantumDisturbance, true);
                    warpDestination.SetStatusFlag(MapTile.StatusFlags.QuantumDisturbance, true);
                }
            }
        }

        private void WarpTileContents()
        {
            // Pairs are handled in index order; _warpDestinations[i] is the partner of
            // _warpSources[i].
            for (int i = 0; i < _warpSources.Count; i++)
            {
                var warpSource = _warpSources[i];
                var warpDestination = _warpDestinations[i];

                // Only the first contents object of each tile is captured, before the swap, so it
                // can be moved to its tile's new world position afterwards.
                var sourceTileContents = (GameObject)null;
                var destTileContents = (GameObject)null;
                if (warpSource.HasContents())
                {
                    sourceTileContents = warpSource.Contents[0].gameObject;
                }
                if (warpDestination.HasContents())
                {
                    destTileContents = warpDestination.Contents[0].gameObject;
                }

                // A scanned tile that is not empty drops back to Covered.
                if (!warpSource.IsEmpty && warpSource.Coverage == TileCoverage.Scanned)
                {
                    warpSource.Coverage = TileCoverage.Covered;
                }
                if (!warpDestination.IsEmpty && warpDestination.Coverage == TileCoverage.Scanned)
                {
                    warpDestination.Coverage = TileCoverage.Covered;
                }

                // If the player stands on either end, movement stops and their map position moves
                // to the other end. That is where the swap below places their current tile, so the
                // player travels with it.
                if (GameManager.State.MapPosition == warpSource.Position)
                {
                    GameManager.Player.StopMoving();
                    GameManager.State.MapPosition = warpDestination.Position;
                }
                else if (GameManager.State.MapPosition == warpDestination.Position)
                {
                    GameManager.Player.StopMoving();
                    GameManager.State.MapPosition = warpSource.Position;
                }

                GameManager.Instance.MapView.FlashTile(warpSource, false, null);
                GameManager.Instance.MapView.FlashTile(warpDestination, false, null);
                // Copies of both positions are taken before the two SetTile calls, which place
                // each tile at the other's former spot.
                Vector2i sourcePosition = new Vector2i(warpSource.Position);
                Vector2i destinationPosition = new Vector2i(warpDestination.Position);
                GameManager.Instance.MapView.Map.SetTile(sourcePosition, warpDestination);
                GameManager.Instance.MapView.Map.SetTile(destinationPosition, warpSource);
                if (sourceTileContents != null)
                {
                    // Each captured object is placed at the world position computed from its own
                    // tile's Position, read after the swap.
                    sourceTileContents.transform.position = GameManager.Instance.MapView.TileToWorldPosition(warpSource.Position);
                }
                if (destTileContents != null)
                {
                    destTileContents.transform.position = GameManager.Instance.MapView.TileToWorldPosition(warpDestination.Position);
                }
                warpSource.SetStatusFlag(MapTile.StatusFlags.QuantumDisturbance, false);
                warpDestination.SetStatusFlag(MapTile.StatusFlags.QuantumDisturbance, false);
            }

            // Powered tiles are recomputed once, after all pairs have moved.
            PowerGenerator.UpdatePoweredTiles(GameManager.Instance.MapView.Map);
            AudioManager.PlayUISound("New Round", false);

            // Clearing ends the warp phase: IsActive turns false, and the next due tick picks new
            // tiles.
            _warpSources.Clear();
            _warpDestinations.Clear();

            // Reveals tiles around the player's possibly changed position, using the passive scan
            // radius.
            GameManager.Player.RevealAdjacentTiles(GameManager.Instance.MapView.Map.GetTile(GameManager.State.MapPosition), GameManager.State.GetPassiveScanRadius());
        }
    }
}
