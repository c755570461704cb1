/*
 * Holds the tile grid as a dictionary keyed by tile position and raises events when tiles are
 * added, removed or changed, when a tile's status changes, or when the map is reset. Tiles are
 * serialized with protobuf through the AllTiles list. The loose MapData values are packed into
 * typed wrappers before serialization and unpacked after deserialization. A cached bounding
 * rectangle is rebuilt after every SetTile and computed lazily when cleared. Neighbor queries add
 * one of eight fixed offsets, indexed by TileDirection, to a position, and distance is the larger
 * of the x and y differences.
 */
using ProtoBuf;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using UnityEngine;

namespace Derelicts
{
    /// <summary>
    /// A closed, serializable dictionary type, so the _tiles field can carry the SerializeField
    /// attribute. It maps each grid position to its tile.
    /// </summary>
    [Serializable]
    public class MapTileDictionary : com.spacepuppy.Collections.SerializableDictionaryBase<Vector2i, MapTile>
    {
    }

    [ProtoContract]
    public class Map : IMap
    {
        public event Action<MapTile> OnTileAdded;
        public event Action<MapTile> OnTileRemoved;
        public event Action<MapTile> OnTileChanged;
        public event Action<MapTile,MapTile.StatusFlags, MapTile.StatusFlags> OnTileStatusChanged;
        public event Action OnMapReset;

        /// <summary>
        /// Cached result of RecalculateBounds. Null means it is recomputed on the next read of
        /// Bounds, as after ClearMap.
        /// </summary>
        [NonSerialized]
        private Rect? _bounds;
        public Rect Bounds { get { if (!_bounds.HasValue) { RecalculateBounds(); } return _bounds.Value; } }

        #region Serialization
        [SerializeField]
        private MapTileDictionary _tiles = new MapTileDictionary();

        /// <summary>
        /// Starts with empty tiles, landing tiles and map data, so the methods below use these
        /// collections without null checks.
        /// </summary>
        public Map()
        {
            _tiles = new MapTileDictionary();
            LandingTiles = new List<MapTile>();
            MapData = new Dictionary<string, object>();
        }
        #endregion

        #region Interface

        /// <summary>
        /// Builds a fresh list on each read, so adding to or removing from it leaves the map
        /// unchanged. The order follows the dictionary's enumeration.
        /// </summary>
        public List<MapTile> Tiles
        {
            get
            {
                var tileList = new List<MapTile>();
                tileList.AddRange(_tiles.Values);
                return tileList;
            }
        }

        /// <summary>
        /// The map tiles in a list - used in Protobuff serialization
        /// </summary>
        [ProtoMember(1, OverwriteList = true, AsReference = true)]
        public List<MapTile> AllTiles
        {
            get
            {
                return Tiles;
            }
            // Rebuilds the dictionary from the loaded list, keying each tile by its own stored
            // Position. No add events fire here.
            set
            {
                _tiles = new MapTileDictionary();
                foreach (var tile in value)
                {
                    _tiles.Add(tile.Position, tile);
                }
            }
        }

        [ProtoMember(2)]
        public int MovableIdSerial { get; set; }

        [ProtoMember(3)]
        public int RandomSeed { get; set; }

        [ProtoMember(4, OverwriteList = true, AsReference = true)]
        public List<MapTile> LandingTiles { get; set; }

        [ProtoMember(5, OverwriteList = true)]
        public Dictionary<string, MapDataObjectWrapper> MapDataWrapper { get; set; }

        /// <summary>
        /// Holds one MapData value. OnSerializing sets at most one of the three fields, and
        /// OnDeserialized reads them in the order bool, string, float.
        /// </summary>
        [ProtoContract]
        public class MapDataObjectWrapper
        {
            [ProtoMember(1)]
            public bool? BoolValue { get; set; }

            [ProtoMember(2)]
            public string StringValue { get; set; }

            [ProtoMember(3)]
            public float? FloatValue { get; set; }
        }

        public Dictionary<string, object> MapData { get => _mapData; set => _mapData = value;  }
        private Dictionary<string, object> _mapData;

        /// <summary>
        /// Runs before protobuf writes the map and converts MapData into MapDataWrapper. Int values
        /// become floats, so 3 comes back as 3f after a round trip. A value of any other type, or
        /// null, gets an empty wrapper and is dropped on load.
        /// </summary>
        [OnSerializing]
        private void OnSerializing()
        {
            MapDataWrapper = new Dictionary<string, MapDataObjectWrapper>();
            foreach (var kv in MapData)
            {
                var d = new MapDataObjectWrapper();
                if (kv.Value is bool)
                {
                    d.BoolValue = (bool)kv.Value;
                }
                else if (kv.Value is string)
                {
                    d.StringValue = (string)kv.Value;
                }
                else if (kv.Value is float || kv.Value is int)
                {
                    d.FloatValue = Convert.ToSingle(kv.Value);
                }

                MapDataWrapper.Add(kv.Key, d);
            }
        }

        /// <summary>
        /// Rebuilds MapData from MapDataWrapper after loading. With no wrapper saved the map data
        /// ends up empty, and wrappers with no field set are skipped.
        /// </summary>
        [OnDeserialized]
        private void OnDeserialized()
        {
            MapData = new Dictionary<string, object>();
            if(MapDataWrapper != null)
            {
                foreach(var kv in MapDataWrapper)
                {
                    if (kv.Value.BoolValue.HasValue)
                    {
                        MapData.Add(kv.Key, kv.Value.BoolValue.Value);
                    }
                    else if (kv.Value.StringValue != null)
                    {
                        MapData.Add(kv.Key, kv.Value.StringValue);
                    }
                    else if (kv.Value.FloatValue.HasValue)
                    {
                        MapData.Add(kv.Key, kv.Value.FloatValue.Value);
                    }
                }
            }
        }

        public void SetData(string key, object data)
        {
            MapData[key] = data;
        }

        public bool ContainsData(string key)
        {
            return MapData.ContainsKey(key);
        }

        /// <summary>
        /// Returns null both for a missing key and for a stored null, so use ContainsData to tell
        /// them apart.
        /// </summary>
        public object GetData(string key)
        {
            if(MapData.ContainsKey(key))
            {
                return MapData[key];
            }
            return null;
        }

        /// <summary>
        /// Clear the map and reset everything about it except Random Seed
        /// </summary>
        public void ClearMap()
        {
            // Reset some internal data
            _tiles.Clear();
            LandingTiles.Clear();
            _bounds = null;

            // Listeners get this single reset event rather than one OnTileRemoved per tile.
            // MapData and MovableIdSerial are kept.
            OnMapReset.SafeInvoke();
        }

        /// <summary>
        /// Empties the contents of every tile while keeping the tiles themselves. No change events
        /// are raised, so listeners are not told.
        /// </summary>
        public void ClearTileContents()
        {
            foreach(var tile in _tiles.Values)
            {
                tile.ContentTitle = null;
                tile.ContentIndex = 0;
                tile.Contents = new TileContents[0];
                tile.ContentData = null;
            }
        }

        /// <summary>
        /// Scans every tile for the smallest and largest x and y of its grid position and caches
        /// the rectangle between them. For example, tiles at (0,0) and (3,-2) give min (0,-2), max
        /// (3,0), width 3 and height 2. With no tiles, min stays at positive infinity and max at
        /// negative infinity.
        /// </summary>
        public Rect RecalculateBounds()
        {
            var min = new Vector2(Mathf.Infinity, Mathf.Infinity);
            var max = new Vector2(Mathf.NegativeInfinity, Mathf.NegativeInfinity);

            foreach (var tile in _tiles.Values)
            {
                if (tile.Position.x < min.x)
                {
                    min.x = tile.Position.x;
                }

                if (tile.Position.x > max.x)
                {
                    max.x = tile.Position.x;
                }

                if (tile.Position.y < min.y)
                {
                    min.y = tile.Position.y;
                }

                if (tile.Position.y > max.y)
                {
                    max.y = tile.Position.y;
                }
            }

            _bounds = new Rect { min = min, max = max };
            return _bounds.Value;
        }

        /// <summary>
        /// Sets the tile information
        /// </summary>
        /// <param name="position"></param>
        /// <param name="tile"></param>
        public void SetTile(Vector2i position, MapTile tile)
        {
            // A null tile removes whatever is at the position and fires OnTileRemoved with the old
            // tile. It does nothing when the position is empty.
            if (tile == null)
            {
                if(_tiles.ContainsKey(position))
                {
                    var orgTile = _tiles[position];

                    _tiles.Remove(position);

                    OnTileRemoved.SafeInvoke(orgTile);
                    RecalculateBounds();
                }

                return;
            }
            else
            {
                // The tile's Position is overwritten with the key, keeping each tile's stored
                // position equal to its dictionary key, which the AllTiles setter relies on when
                // reloading.
                tile.Position = position;
            }

            // Replacing an existing tile raises OnTileChanged instead of OnTileAdded. Either way
            // the bounds are rescanned across all tiles.
            if (_tiles.ContainsKey(position))
            {
                _tiles[position] = tile;
                OnTileChanged.SafeInvoke(tile);
                RecalculateBounds();
                return;
            }

            _tiles[position] = tile;
            OnTileAdded.SafeInvoke(tile);
            RecalculateBounds();
        }        

        /// <summary>
        /// When contents are added to a tile, we want to do some initialization
        /// </summary>
        /// <param name="position"></param>
        /// <param name="contents"></param>
        public void RegisterContents(Vector2i position, TileContents[] contents)
        {
            // Replaces the tile's whole contents array and then initializes each entry. An unknown
            // position only logs an error, and contents must not be null since it is enumerated.
            var tile = GetTile(position);
            if(tile == null)
            {
                Debug.LogError("Invalid position for tile contents " + contents + ": " + position);
                return;
            }
            tile.Contents = contents;

            foreach (var c in tile.Contents)
            {
                c.Initialize();
            }
        }

        /// <summary>
        /// The tile must exist, since GetTile returns null for an empty position. A new, longer
        /// array replaces the old one, and only the added content is initialized.
        /// </summary>
        public void AddTileContent(Vector2i position, TileContents c)
        {
            var tile = GetTile(position);

            if (tile.Contents == null)
            {
                tile.Contents = new TileContents[] { c };
            }
            else
            {
                var contentsList = new List<TileContents>();
                contentsList.AddRange(tile.Contents);
                contentsList.Add(c);
                tile.Contents = contentsList.ToArray();
            }

            c.Initialize();
        }

        /// <summary>
        /// Removes the first matching content from a copied list and stores the result as a new
        /// array. The tile and its contents array must exist.
        /// </summary>
        public void RemoveTileContent(Vector2i position, TileContents c)
        {
            var tile = GetTile(position);
            var contentsList = new List<TileContents>();
            contentsList.AddRange(tile.Contents);
            contentsList.Remove(c);
            tile.Contents = contentsList.ToArray();
        }

        /// <summary>
        /// Empty positions are ignored. Otherwise both highlight colors are stored and
        /// OnTileChanged is raised.
        /// </summary>
        public void SetHighlightColors(Vector2i position, Color? color, Color? edgeColor)
        {
            if (!_tiles.ContainsKey(position))
            {
                return;
            }
            _tiles[position].HighlightColor = color;
            _tiles[position].HighlightEdgeColor = edgeColor;
            OnTileChanged.SafeInvoke(_tiles[position]);
        }

        public void SetColors(Vector2i position, Color color, Color edgeColor)
        {
            if(!_tiles.ContainsKey(position))
            {
                return;
            }
            _tiles[position].Color = color;
            _tiles[position].EdgeColor = edgeColor;
            OnTileChanged.SafeInvoke(_tiles[position]);
        }

        /// <summary>
        /// Returns the tile object at the given position.  If there's no object at the position, this returns null.
        /// </summary>
        /// <param name="position"></param>
        /// <returns></returns>
        public MapTile GetTile(Vector2i position)
        {
            MapTile tile = null;
            if(_tiles.ContainsKey(position))
            {
                tile = _tiles[position];
            }

            return tile;
        }

        /// <summary>
        /// Returns the tile object at the given position.  If there's no object at the position, this returns null.
        /// </summary>
        /// <param name="x"></param>
        /// <param name="y"></param>
        /// <returns></returns>
        public MapTile GetTile(int x, int y)
        {
            return GetTile(new Vector2i(x, y));
        }

        /// <summary>
        /// Linear scan that returns the first tile, in dictionary order, whose ContentTitle equals
        /// the given title, or null if none does.
        /// </summary>
        public MapTile GetTile(string title)
        {
            foreach(var tile in _tiles.Values)
            {
                if(tile.ContentTitle == title)
                {
                    return tile;
                }
            }
            return null;
        }

        /// <summary>
        /// When no landing tile is recorded yet, the first tile carrying LandingTileData is marked
        /// unlocked and recorded. If none exists the list stays empty and the scan repeats on the
        /// next call. The live list is returned, so changes made by callers change the map.
        /// </summary>
        public List<MapTile> GetLandingTiles()
        {
            if (LandingTiles.Count == 0)
            {
                var spawnTile = Tiles.Find(t => t.GetContentData<LandingTileData>() != null);
                if (spawnTile != null)
                {
                    spawnTile.GetContentData<LandingTileData>().Unlocked = true;
                    LandingTiles.Add(spawnTile);
                }
            }
            return LandingTiles;
        }

        /// <summary>
        /// Seeds the list the same way as GetLandingTiles, then returns a new list of the tiles
        /// marked unlocked. Every recorded tile must carry LandingTileData.
        /// </summary>
        public List<MapTile> GetUnlockedLandingTiles()
        {
            if (LandingTiles.Count == 0)
            {
                var spawnTile = Tiles.Find(t => t.GetContentData<LandingTileData>() != null);
                if (spawnTile != null)
                {
                    spawnTile.GetContentData<LandingTileData>().Unlocked = true;
                    LandingTiles.Add(spawnTile);
                }
            }
            return LandingTiles.Where(t => t.GetContentData<LandingTileData>().Unlocked).ToList();
        }

        /// <summary>
        /// Gets the position of the tile given relative to this tile
        /// </summary>
        /// <param name="position"></param>
        /// <param name="direction"></param>
        /// <returns></returns>
        public Vector2i GetNeighborPosition(Vector2i position, TileDirection direction)
        {
            // The direction's numeric value indexes _neighborOffsets, so TileDirection values must
            // follow that array's order.
            return position + _neighborOffsets[(int)direction];
        }

        /// <summary>
        /// Gets the tile relative to the given position by the given direction.  
        /// If no tile exists in that direction, this returns null;
        /// </summary>
        /// <param name="position"></param>
        /// <param name="direction"></param>
        /// <returns></returns>
        public MapTile GetNeighbor(Vector2i position, TileDirection direction)
        {
            var tileCoordinate = position + _neighborOffsets[(int)direction];
            return GetTile(tileCoordinate);
        }

        /// <summary>
        /// Gets the tile relative to the given tile by the given direction.  
        /// If no tile exists in that direction, this returns null;
        /// </summary>
        /// <param name="tile"></param>
        /// <param name="direction"></param>
        /// <returns></returns>
        public MapTile GetNeighbor(MapTile tile, TileDirection direction)
        {
            return GetNeighbor(tile.Position, direction);
        }

        /// <summary>
        /// Checks all eight offsets and returns only the positions that hold a tile, so tiles at
        /// the map's edge get fewer than eight neighbors.
        /// </summary>
        public MapTile[] GetNeighbors(Vector2i position)
        {
            var result = new List<MapTile>();
            for (int i = 0; i < _neighborOffsets.Length; i++)
            {
                var neighborPos = GetNeighborPosition(position, (TileDirection)i);
                if (_tiles.ContainsKey(neighborPos))
                {
                    result.Add(_tiles[neighborPos]);
                }
            }
            return result.ToArray();
        }

        /// <summary>
        /// Fills a caller-supplied list, cleared first, so the same list can be reused across calls
        /// instead of allocating a new array.
        /// </summary>
        public void GetNeighborsList(MapTile tile, List<MapTile> result)
        {
            result.Clear();
            for (int i = 0; i < _neighborOffsets.Length; i++)
            {
                var neighborPos = GetNeighborPosition(tile.Position, (TileDirection)i);
                if (_tiles.ContainsKey(neighborPos))
                {
                    result.Add(_tiles[neighborPos]);
                }
            }
        }

        /// <summary>
        /// Only the four directions N, E, S and W are checked, in that order.
        /// </summary>
        public MapTile[] GetNeighborsNonDiagonal(Vector2i position)
        {
            var result = new List<MapTile>();
            var directions = new TileDirection[] { TileDirection.N, TileDirection.E, TileDirection.S, TileDirection.W };
            foreach (var dir in directions)
            {
                var neighborPos = GetNeighborPosition(position, dir);
                if (_tiles.ContainsKey(neighborPos))
                {
                    result.Add(_tiles[neighborPos]);
                }
            }
            return result.ToArray();
        }

        /// <summary>
        /// With diagonalCheck set, a neighbor is kept only if IsDiagonalTileReachable allows it.
        /// For diagonals that requires a tile on at least one of the two orthogonal steps.
        /// </summary>
        public MapTile[] GetNeighbors(Vector2i position, bool diagonalCheck)
        {
            var result = new List<MapTile>();
            for(int i = 0; i < _neighborOffsets.Length; i++)
            {
                var neighborPos = GetNeighborPosition(position, (TileDirection)i);
                if (diagonalCheck)
                {
                    if (IsDiagonalTileReachable(position, neighborPos) && _tiles.ContainsKey(neighborPos))
                    {
                        result.Add(_tiles[neighborPos]);
                    }
                }
                else if (_tiles.ContainsKey(neighborPos))
                {
                    result.Add(_tiles[neighborPos]);
                }
            }
            return result.ToArray();
        }

        public MapTile[] GetNeighbors(MapTile tile)
        {
            return GetNeighbors(tile.Position);
        }

        public MapTile[] GetNeighbors(MapTile tile, bool diagonalCheck)
        {
            return GetNeighbors(tile.Position, diagonalCheck);
        }

        /// <summary>
        /// Skips unreachable diagonals before the tile lookup, and calls the predicate only for
        /// positions that hold a tile.
        /// </summary>
        public MapTile[] GetNeighbors(MapTile tile, Func<MapTile, bool> predicate, bool diagonalCheck = false)
        {
            var result = new List<MapTile>();
            for (int i = 0; i < _neighborOffsets.Length; i++)
            {
                var neighborPos = GetNeighborPosition(tile.Position, (TileDirection)i);
                if (diagonalCheck && !IsDiagonalTileReachable(tile.Position, neighborPos))
                {
                    continue;
                }
                if (_tiles.ContainsKey(neighborPos) && predicate(_tiles[neighborPos]))
                {
                    result.Add(_tiles[neighborPos]);
                }
            }
            return result.ToArray();
        }

        public MapTile[] GetNeighborsNonDiagonal(MapTile tile, Func<MapTile, bool> predicate)
        {
            var result = new List<MapTile>();
            var directions = new TileDirection[] { TileDirection.N, TileDirection.E, TileDirection.S, TileDirection.W };
            foreach (var dir in directions)
            {
                var neighborPos = GetNeighborPosition(tile.Position, dir);
                if (_tiles.ContainsKey(neighborPos) && predicate(_tiles[neighborPos]))
                {
                    result.Add(_tiles[neighborPos]);
                }
            }
            return result.ToArray();
        }

        /// <summary>
        /// Scans every tile and uses Distance, so the result is a square around the position that
        /// includes the tile at the position itself at distance 0.
        /// </summary>
        public MapTile[] GetTilesWithinDistance(Vector2i position, int distance)
        {
            return _tiles.Values.Where(t => Distance(t.Position, position) <= distance).ToArray();
        }

        /// <summary>
        /// Replaces the whole flag set, not just the given flags, and passes both the previous and
        /// the new flags to listeners.
        /// </summary>
        public void ChangeTileStatus(MapTile tile, MapTile.StatusFlags flags)
        {
            var oldStatus = tile.Status;
            tile.Status = flags;
            OnTileStatusChanged.SafeInvoke(tile, oldStatus, flags);
        }             

        /// <summary>
        /// A diagonal step counts as one here, so (1,1) to (4,3) gives max(3, 2) = 3.
        /// </summary>
        public int Distance(Vector2i p1, Vector2i p2)
        {
            return Mathf.Max(Mathf.Abs(p2.x - p1.x), Mathf.Abs(p2.y - p1.y));
        }

        /// <summary>
        /// Offsets of length at most 1 (the same position or an orthogonal step) are always
        /// reachable. Otherwise the tiles one offset component away are looked up. For (0,0) to
        /// (1,1) these are (1,0) and (0,1), and the move is refused only if both are missing.
        /// </summary>
        public bool IsDiagonalTileReachable(Vector2i currentTilePos, Vector2i otherTilePos)
        {
            var diffX = otherTilePos - currentTilePos;
            if(diffX.ToVector2().magnitude <= 1.0f)
            {
                return true;
            }
            var vertPos = new Vector2i(diffX.x, 0);
            var horPos = new Vector2i(0, diffX.y);
            var vert = GetTile(currentTilePos + vertPos);
            var hor = GetTile(currentTilePos + horPos);
            
            if(vert == null && hor == null)
            {
                // Can't get to this tile from currentTilePos because we can't move vertically and horizontally to get there
                return false;
            }

            // You can get at this tile diagonally from currentTilePos
            return true;
        }

        #endregion

        #region Static

        // Static offsets
        private static Vector2i[] _neighborOffsets = new Vector2i[]
        {
            new Vector2i(0, 1),     
            new Vector2i(0, -1),    
            new Vector2i(1, 0),     
            new Vector2i(1, 1),     
            new Vector2i(1, -1),    
            new Vector2i(-1, 0),    
            new Vector2i(-1, 1),    
            new Vector2i(-1, -1),   
        };
        #endregion
    }
}
