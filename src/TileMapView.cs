/*
 * Renders a tile map in Unity and keeps the scene objects for its tile contents in step with the
 * map. LoadXmlMap deserializes a map from an XML text asset with SharpSerializer and binds it to
 * the TileMapMesh on the same object. Each tile's saved content data is then turned into
 * GameObjects carrying TileContents components. GetColorForTile weighs player position, coverage,
 * locks, room conditions and fog to pick each tile's color, and RefreshTileColors pushes those
 * colors and the status overlays into the mesh. Highlights, paths, per-frame flashing and DOTween
 * blinks draw temporary colors on top. Bind a map with LoadXmlMap or SetMap before calling
 * Initialize.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Polenter.Serialization;
using UnityEngine;
using UnityEngine.Events;
using DG.Tweening;
using System;

namespace Derelicts
{
    [ExecuteInEditMode]
    [RequireComponent(typeof(TileMapMesh))]
    public class TileMapView : MonoBehaviour
    {
        /// <summary>
        /// Maps a status flag to lit and fogged tile colors and an inclusive range of overlay
        /// texture indices. UpdateTileOverlay rolls an index inside the range. GetColorForTile uses
        /// the room condition value itself as the key, so every value GetRoomConditionForIcon can
        /// return with a RoomConditionFlags bit needs its own entry here, or the dictionary indexer
        /// throws.
        /// </summary>
        public static Dictionary<MapTile.StatusFlags, TileStatusTexture> TileStatusTextures = new Dictionary<MapTile.StatusFlags, TileStatusTexture>()
        {
            {
                MapTile.StatusFlags.Powered, new TileStatusTexture()
                {
                    tileColor = HexRGB.Color("7e95aa"),
                    tileFogColor = HexRGB.Color("485a73"),
                    textureIndexMin = 0,
                    textureIndexMax = 7
                }
            },
            {
                MapTile.StatusFlags.MagneticInterference, new TileStatusTexture()
                {
                    tileColor = HexRGB.Color("3f4474"),
                    tileFogColor = HexRGB.Color("232346"),
                    textureIndexMin = 16,
                    textureIndexMax = 23
                }
            },
            {
                MapTile.StatusFlags.EnergySurge, new TileStatusTexture()
                {
                    tileColor = HexRGB.Color("366c9f"),
                    tileFogColor = HexRGB.Color("0e2e56"),
                    textureIndexMin = 40,
                    textureIndexMax = 47
                }
            },
            {
                MapTile.StatusFlags.EnergyFlux, new TileStatusTexture()
                {
                    tileColor = HexRGB.Color("366c9f"),
                    tileFogColor = HexRGB.Color("0e2e56"),
                    textureIndexMin = 40,
                    textureIndexMax = 47
                }
            },
            {
                MapTile.StatusFlags.Radiation, new TileStatusTexture()
                {
                    tileColor = HexRGB.Color("5a8c80"),
                    tileFogColor = HexRGB.Color("25403f"),
                    textureIndexMin = 24,
                    textureIndexMax = 31
                }
            },
            {
                MapTile.StatusFlags.Toxic, new TileStatusTexture()
                {
                    tileColor = HexRGB.Color("565e46"),
                    tileFogColor = HexRGB.Color("313325"),
                    textureIndexMin = 32,
                    textureIndexMax = 39
                }
            },
            {
                MapTile.StatusFlags.HullBreach, new TileStatusTexture()
                {
                    tileColor = HexRGB.Color("583a4a"),
                    tileFogColor = HexRGB.Color("331d2f"),
                    textureIndexMin = 8,
                    textureIndexMax = 15
                }
            },
            {
                MapTile.StatusFlags.StarBurn, new TileStatusTexture()
                {
                    tileColor = HexRGB.Color("896b36"),
                    tileFogColor = HexRGB.Color("3e3016"),
                    textureIndexMin = 80,
                    textureIndexMax = 87
                }
            },
            {
                MapTile.StatusFlags.Sandstorm, new TileStatusTexture()
                {
                    tileColor = HexRGB.Color("998e76"),
                    tileFogColor = HexRGB.Color("4a4437"),
                    textureIndexMin = 72,
                    textureIndexMax = 79
                }
            },
            {
                MapTile.StatusFlags.LowGravity, new TileStatusTexture()
                {
                    tileColor = HexRGB.Color("896b36"),
                    tileFogColor = HexRGB.Color("3e3016"),
                    textureIndexMin = 96,
                    textureIndexMax = 103
                }
            },
            {
                MapTile.StatusFlags.HighGravity, new TileStatusTexture()
                {
                    tileColor = HexRGB.Color("998e76"),
                    tileFogColor = HexRGB.Color("4a4437"),
                    textureIndexMin = 88,
                    textureIndexMax = 95
                }
            },
            {
                MapTile.StatusFlags.QuantumDisturbance, new TileStatusTexture()
                {
                    tileColor = HexRGB.Color("947c8b"),
                    tileFogColor = HexRGB.Color("655760"),
                    textureIndexMin = 64,
                    textureIndexMax = 71
                }
            },
            {
                MapTile.StatusFlags.Blizzard, new TileStatusTexture()
                {
                    tileColor = HexRGB.Color("998e76"),
                    tileFogColor = HexRGB.Color("4a4437"),
                    textureIndexMin = 72,
                    textureIndexMax = 79
                }
            },
        };

        public Map mapAsset;

        /// <summary>
        /// The serialized map. OnEnable loads it in edit mode, and Initialize loads it when no map
        /// is bound yet.
        /// </summary>
        public TextAsset xmlMapAsset;

        /// <summary>
        /// Palette for every tile state. The highlight methods compare a tile's HighlightColor
        /// against its highlighted and highlightedDarker entries to tell whether the tile is
        /// already highlighted.
        /// </summary>
        public MapTileColors tileColors;

        /// <summary>
        /// Unity does not serialize this field, so it is rebuilt from xmlMapAsset or supplied
        /// through SetMap each time.
        /// </summary>
        [NonSerialized]
        public Map map;

        /// <summary>
        /// Fetched lazily in OnEnable and SetMap. RequireComponent ensures the component is
        /// present.
        /// </summary>
        TileMapMesh _mesh;
        /// <summary>
        /// The tile currently pulsing under _tileTweener. Only SetActiveTile replaces it.
        /// </summary>
        MapTile _activeTile;
        Tweener _tileTweener;
        /// <summary>
        /// Move path drawn in highlightedDarker. The list is stored by reference, not copied, and
        /// ClearPath leaves it set.
        /// </summary>
        List<MapTile> _movePath;
        /// <summary>
        /// Preview path drawn in the plain highlighted color. ClearHighlights reads it.
        /// </summary>
        List<MapTile> _highlightedPath;
        MapTile _cursorTargetTile;
        /// <summary>
        /// Child transform named "Contents" that parents the content containers. GetContentRoot
        /// finds or creates it, and CreateTileContentsFromMap replaces it.
        /// </summary>
        Transform _contentRoot;

        public TileMapMesh MapMesh
        {
            get
            {
                return _mesh;
            }
        }

        public MapTileColors TileColors { get { return tileColors; } }

        /// <summary>
        /// Tiles animated every frame in Update. Because it is a set, flashing the same tile twice
        /// adds it only once.
        /// </summary>
        HashSet<MapTile> _flashingTiles = new HashSet<MapTile>();

        public Map Map { get { return map; } }

        public int Seed { get; set; }

        /// <summary>
        /// Raised at the end of LoadXmlMap, after the map is bound and its content objects exist.
        /// </summary>
        public event System.Action OnMapLoaded;

        #region Unity Overrides

        /// <summary>
        /// ExecuteInEditMode makes this run in the editor as well. Outside play mode the XML map
        /// loads at once so the scene view shows it; in play mode loading waits for Initialize.
        /// </summary>
        public void OnEnable()
        {
            _mesh = GetComponent<TileMapMesh>();
            if (!Application.isPlaying && xmlMapAsset != null)
            {
                LoadXmlMap(xmlMapAsset);
            }
        }

        /// <summary>
        /// Clears the mesh from the MeshFilter and unsubscribes from status changes. OnEnable does
        /// not subscribe again; only SetMap adds the handler.
        /// </summary>
        public void OnDisable()
        {
            MeshFilter mf = GetComponent<MeshFilter>();
            if (mf != null)
                mf.mesh = null;

            if (map != null)
            {
                map.OnTileStatusChanged -= OnTileStatusChanged;
            }
        }

        #endregion

        /// <summary>
        /// Binds the map to both the view and the mesh, fills in a seed if the map has none,
        /// subscribes to status changes and gives every tile a back-reference to this view.
        /// </summary>
        public void SetMap(Map _map) {
            map = _map;
            if (_mesh == null)
                _mesh = GetComponent<TileMapMesh>();
            _mesh.Map = map;

            // A seed of zero counts as unset, so a new one is drawn from the whole int range, with
            // int.MaxValue excluded by Random.Range.
            if (_map.RandomSeed == 0)
                _map.RandomSeed = UnityEngine.Random.Range(int.MinValue, int.MaxValue);

            if (map != null)
            {
                map.OnTileStatusChanged += OnTileStatusChanged;
                foreach (MapTile tile in map.Tiles)
                {
                    tile.MapView = this;
                }
            }
        }

        /// <summary>
        /// The three coordinate conversions forward to TileMapMesh, which owns the grid layout.
        /// </summary>
        public Vector2i WorldToTilePosition(Vector3 worldPosition)
        {
            return _mesh.WorldToTilePosition(worldPosition);
        }

        public Vector3 TileToWorldPosition(Vector2i tilePosition)
        {
            return _mesh.TileToWorldPosition(tilePosition);
        }

        public Vector3 TileToLocalPosition(Vector2i tilePosition)
        {
            return _mesh.TileToLocalPosition(tilePosition);
        }

        /// <summary>
        /// For each tile, recomputes the base color, writes its texture and updates its overlay.
        /// Colors reach the mesh once, after the loop, rather than once per tile.
        /// </summary>
        public void RefreshTileColors()
        {
            foreach (MapTile tile in map.Tiles) {
                tile.Color = GetColorForTile(tile);

                // The flag is true only for a Covered tile that lacks the Scanned status; a
                // covered tile with Scanned passes false.
                _mesh.SetTileTexture(tile.Position, tile.TextureIndex, tile.Coverage == TileCoverage.Covered && 
                    !tile.HasStatus(MapTile.StatusFlags.Scanned));

                UpdateTileOverlay(tile);
            }

            RefreshColors();

            // Guarded by HasInstance so the refresh also works in the editor or before the UI
            // exists.
            if (UIManager.HasInstance)
                UIManager.Instance.actionsMenu.UpdateMenu();
        }

        /// <summary>
        /// Shows a status overlay only when a player exists, the tile is not the player's, the tile
        /// has no TileIcon showing an icon, and its coverage is neither Covered nor Invisible.
        /// Enum.GetValues yields the flags in ascending value order, and the first held flag with a
        /// TileStatusTextures entry wins.
        /// </summary>
        public void UpdateTileOverlay(MapTile tile)
        {
            TileIcon icon = tile.GetContents<TileIcon>();
            if (GameManager.Player != null && tile != GameManager.Player.CurrentTile &&
                (icon == null || icon.Icon == null))
            {
                if (tile.Coverage != TileCoverage.Covered && tile.Coverage != TileCoverage.Invisible)
                {
                    foreach (MapTile.StatusFlags status in Enum.GetValues(typeof(MapTile.StatusFlags)))
                    {
                        if (tile.HasStatus(status) && TileStatusTextures.ContainsKey(status))
                        {
                            TileStatusTexture texture = TileStatusTextures[status];
                            tile.OverlayColor = Color.white;

                            // An index already inside the status range is kept, so the overlay
                            // stays the same across refreshes. Otherwise a new index is rolled:
                            // for Radiation (24–31), an index of 5 becomes Random.Range(24, 32).
                            // The int upper bound is exclusive, hence the +1.
                            if (tile.OverlayTextureIndex < texture.textureIndexMin ||
                                tile.OverlayTextureIndex > texture.textureIndexMax)
                            {
                                tile.OverlayTextureIndex = UnityEngine.Random.Range(
                                    texture.textureIndexMin,
                                    texture.textureIndexMax + 1);
                            }

                            _mesh.SetOverlayTileTexture(tile.Position, tile.OverlayTextureIndex);
                            return;
                        }
                    }
                }
            }

            // Every other case clears the overlay to a transparent color with index 0.
            tile.OverlayColor = Color.clear;
            tile.OverlayTextureIndex = 0;
            _mesh.SetOverlayTileTexture(tile.Position, 0);
        }

        public void RefreshColors()
        {
            _mesh.RefreshColors();
        }

        /// <summary>
        /// Lets each TileIcon refresh itself, then blanks the status overlay under any tile that
        /// now shows an icon. This matches UpdateTileOverlay, which skips such tiles.
        /// </summary>
        public void UpdateIcons()
        {
            foreach (MapTile tile in map.Tiles)
            {
                TileIcon icon = tile.GetContents<TileIcon>();
                if (icon != null)
                {
                    icon.UpdateMapIcon();
                    if (icon.Icon != null)
                    {
                        _mesh.SetOverlayTileTexture(tile.Position, 0);
                    }
                }
            }
        }

        /// <summary>
        /// A map already bound through SetMap to both the view and the mesh is kept. Otherwise the
        /// XML asset is loaded. Contents are then initialized and colors computed.
        /// </summary>
        public void Initialize()
        {
            if (map == null || _mesh.Map == null)
            {
                LoadXmlMap(xmlMapAsset);
            }

            InitializeTileContents();
        }

        /// <summary>
        /// Writes the asset text into a memory stream with a StreamWriter and hands the stream to
        /// SharpSerializer. Content objects are spawned here, but their Initialize calls wait for
        /// Initialize.
        /// </summary>
        public void LoadXmlMap(TextAsset xmlAsset)
        {
            SharpSerializer _serializer = new SharpSerializer();

            using (MemoryStream mem = new MemoryStream())
            {
                StreamWriter writer = new StreamWriter(mem);
                writer.Write(xmlAsset.text);
                writer.Flush();
                // Rewinds the stream after the write; otherwise the deserializer would start
                // reading at the end.
                mem.Position = 0;

                map = (Map)_serializer.Deserialize(mem);
                SetMap(map);
                CreateTileContentsFromMap();

                OnMapLoaded.SafeInvoke();
            }
        }

        /// <summary>
        /// Gives each Locked tile a TileIcon and initializes every content. Powered tiles are then
        /// recomputed before colors are refreshed, because GetColorForTile reads the Powered
        /// status.
        /// </summary>
        void InitializeTileContents()
        {
            foreach (MapTile tile in map.Tiles)
            {
                if (tile.HasStatus(MapTile.StatusFlags.Locked))
                {
                    EnsureTileContent<TileIcon>(tile);
                }

                foreach (TileContents content in tile.Contents)
                    content.Initialize();
            }

            PowerGenerator.UpdatePoweredTiles(map);
            RefreshTileColors();
        }

        /// <summary>
        /// With cover true, every tile becomes Invisible with a clear color. With false, only power
        /// and mesh colors refresh. Tile colors are not recomputed here; the mesh is refreshed
        /// directly.
        /// </summary>
        public void CoverMap(bool cover = true)
        {
            if (cover)
            {
                foreach (MapTile tile in map.Tiles)
                {
                    tile.Coverage = TileCoverage.Invisible;
                    tile.Color = Color.clear;
                }
            }

            PowerGenerator.UpdatePoweredTiles(map);
            _mesh.RefreshColors();
        }

        /// <summary>
        /// Passing the tile that is already active does nothing. Otherwise the old tween stops
        /// without completing and the old tile's highlight clears. An endless yoyo then runs from
        /// the tile's color to the highlighted color, 0.3 s each way.
        /// </summary>
        public void SetActiveTile(MapTile tile)
        {
            if (tile != _activeTile)
            {
                if (_activeTile != null)
                {
                    _tileTweener.Kill(false);
                    map.SetHighlightColors(_activeTile.Position, null, null);
                }

                _activeTile = tile;

                // The setter reads _activeTile rather than the captured tile. The field changes
                // only after the previous tween is killed, so the two match for as long as this
                // tween runs.
                _tileTweener = DOTween.To(() => tile.Color,
                    c => map.SetHighlightColors(_activeTile.Position, c, _activeTile.EdgeColor),
                    tileColors.highlighted, 0.3f).SetLoops(-1, LoopType.Yoyo);
            }
        }

        /// <summary>
        /// Removes the highlight from each move-path tile and resets its base and edge colors to
        /// the computed color. _movePath stays assigned, so GetPath still returns it.
        /// </summary>
        public void ClearPath()
        {
            if (_movePath != null)
            {
                foreach (MapTile tile in _movePath)
                {
                    map.SetHighlightColors(tile.Position, null, null);
                    Color c = GetColorForTile(tile);
                    map.SetColors(tile.Position, c, c);
                }
            }
        }

        /// <summary>
        /// Priority: the player's own tile (unless landing) shows self; a revealed Locked tile
        /// shows enemy; otherwise coverage decides. Pass neighbors when coloring many tiles so the
        /// fog test does not fetch them again for each tile.
        /// </summary>
        public Color GetColorForTile(MapTile tile, MapTile[] neighbors = null)
        {
            MapTile.StatusFlags roomStatus = MapTile.StatusFlags.None;
            if (GameManager.HasInstance && GameManager.Player != null)
                roomStatus = GameManager.Instance.CurrentShip.GetRoomConditionForIcon(tile);

            if (GameManager.HasInstance && GameManager.Player != null &&
                !GameManager.Player.IsLanding && tile == GameManager.Player.CurrentTile)
            {
                return TileColors.self;
            }
            else if (tile.Coverage != TileCoverage.Invisible && tile.Coverage != TileCoverage.Covered &&
                tile.HasStatus(MapTile.StatusFlags.Locked))
            {
                return TileColors.enemy;
            }
            else 
            {
                switch (tile.Coverage)
                {
                    case TileCoverage.Covered:
                        return TileColors.covered;
                    case TileCoverage.Scanned:
                        // An unfogged Scanned tile holding a MovingEnemy shows enemy color, unless
                        // its hidden content has not been spotted or the sandstorm roll hides it.
                        if (!IsTileFogged(tile, neighbors) && tile.GetContents<MovingEnemy>() != null)
                        {
                            bool revealEnemyOnlyWhenFlashing = false;
                            // In an active Sandstorm without hazard protection, each call has a
                            // 33% chance to hide the enemy, so repeated refreshes make it flicker.
                            if (PlayerController.RoomHasCondition(MapTile.StatusFlags.Sandstorm) &&
                                GameManager.State.HazardProtectionDuration <= 0 &&
                                UnityEngine.Random.value < 0.33f)
                            {
                                revealEnemyOnlyWhenFlashing = true;
                            }

                            HiddenContent hiddenContent = tile.GetContents<HiddenContent>();
                            if (revealEnemyOnlyWhenFlashing == false &&
                                (hiddenContent == null || hiddenContent.HasBeenSpotted == true))
                            {
                                return TileColors.enemy;
                            }
                        }
                        // A room condition outranks Powered and Scanned. For example, a Toxic
                        // condition returns the Toxic entry's lit color, or its fog color when the
                        // tile is fogged.
                        if ((roomStatus & MapTile.RoomConditionFlags) != MapTile.StatusFlags.None)
                        {
                            TileStatusTexture texture = TileStatusTextures[roomStatus];
                            if (!IsTileFogged(tile, neighbors))
                            {
                                return texture.tileColor;
                            }
                            else
                            {
                                return texture.tileFogColor;
                            }
                        }
                        else if (tile.HasStatus(MapTile.StatusFlags.Powered))
                        {
                            return TileColors.powered;
                        }
                        else if (tile.HasStatus(MapTile.StatusFlags.Scanned))
                        {
                            return TileColors.scanned;
                        }
                        else if (!IsTileFogged(tile, neighbors))
                        {
                            return TileColors.scanned;
                        }
                        else
                        {
                            return TileColors.scannedFog;
                        }
                    case TileCoverage.Fog:
                        // In Fog coverage, the Powered bit is read from the room condition rather
                        // than from the tile's own status.
                        if ((roomStatus & MapTile.StatusFlags.Powered) != MapTile.StatusFlags.None)
                        {
                            return TileColors.poweredFog;
                        }
                        else
                        {
                            return TileColors.scannedFog;
                        }
                    // Invisible and any other coverage render transparent.
                    default:
                        return Color.clear;
                }
            }
        }

        /// <summary>
        /// Without a player, nothing is fogged, as in the editor. Under Magnetic Interference
        /// without hazard protection, every tile outside the player's neighbors is fogged before
        /// scans are considered, so interference overrides scanning.
        /// </summary>
        public bool IsTileFogged(MapTile tile, MapTile[] neighbors = null)
        {
            if (GameManager.Player == null)
                return false;

            if (tile == GameManager.Player.CurrentTile)
                return false;

            if (PlayerController.RoomHasCondition(MapTile.StatusFlags.MagneticInterference) &&
                GameManager.State.HazardProtectionDuration <= 0)
            {
                if (neighbors == null)
                {
                    // Neighbors are fetched only when needed. UpdateTileCoverage passes them in so
                    // the lookup is not repeated for every tile.
                    neighbors = map.GetNeighbors(GameManager.Player.CurrentTile);
                }
                if (Array.IndexOf(neighbors, tile) == -1)
                {
                    return true;
                }
            }

            if (tile.ScanDurationRemaining > 0 || tile.HasStatus(MapTile.StatusFlags.Scanned))
            {
                return false;
            }

            // The 0.5 slack widens the circle. With a radius of 2, tile offset (2,1) at distance
            // 2.24 stays clear, while (3,0) at 3 and (2,2) at 2.83 are fogged.
            if (Vector2.Distance(tile.Position.ToVector2(), GameManager.Player.CurrentTile.Position.ToVector2()) >
                GameManager.State.GetPassiveScanRadius() + 0.5f)
            {
                return true;
            }
            
            return false;
        }

        /// <summary>
        /// Requires a current player tile. Only tiles already revealed, neither Invisible nor
        /// Covered, change; each call ages their scan timers by one player turn.
        /// </summary>
        public void UpdateTileCoverage()
        {
            MapTile[] neighbors = map.GetNeighbors(GameManager.Player.CurrentTile);
            
            foreach (MapTile tile in map.Tiles)
            {
                if (tile.Coverage != TileCoverage.Invisible && tile.Coverage != TileCoverage.Covered)
                {
                    if (tile.HasStatus(MapTile.StatusFlags.Scanned))
                    {
                        tile.Coverage = TileCoverage.Scanned;
                    }
                    else
                    {
                        // Clamped at zero. For example, 5 remaining with 3 ticks per turn leaves 2
                        // and the tile stays Scanned; the next call clamps -1 to 0, and the tile
                        // turns to Fog unless it lies within passive range.
                        tile.ScanDurationRemaining = Mathf.Max(tile.ScanDurationRemaining - GameManager.Config.ticksPerPlayerTurn, 0);
                        if (!IsTileFogged(tile, neighbors) || tile.ScanDurationRemaining > 0)
                        {
                            tile.Coverage = TileCoverage.Scanned;
                        }
                        else
                        {
                            tile.Coverage = TileCoverage.Fog;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Only tiles still in the plain highlighted color are cleared, so move-path tiles that
        /// SetPath switched to highlightedDarker keep their highlight.
        /// </summary>
        public void ClearHighlights()
        {
            if (_highlightedPath != null)
            {
                foreach (MapTile tile in _highlightedPath)
                {
                    if (tile.HighlightColor == tileColors.highlighted)
                        map.SetHighlightColors(tile.Position, null, null);
                }
            }
        }

        /// <summary>
        /// Acts only when the tile still shows the plain highlighted color.
        /// </summary>
        public void ClearHighlight(MapTile tile)
        {
            if (tile != null)
            {
                if (tile.HighlightColor == tileColors.highlighted)
                {
                    map.SetHighlightColors(tile.Position, null, null);
                    tile.Color = Color.clear;   //necessary so we can temporarily highlight the same tile 
                                                //if the player did not create a new path 
                                                //(e.g. cancel -> view actions -> cancel) 
                }
            }
        }

        /// <summary>
        /// Removes the highlight unconditionally, unlike ClearHighlight, which checks the color
        /// first.
        /// </summary>
        public void ReturnColorToNormal(MapTile tile)
        {
            if (tile != null)
                map.SetHighlightColors(tile.Position, null, null);
        }

        /// <summary>
        /// Leaves tiles that are already highlighted, in either shade, untouched, so a move-path
        /// tile is not downgraded to the lighter color.
        /// </summary>
        public void SetTileHighlighted(MapTile tile)
        {
            if (tile.HighlightColor != tileColors.highlighted && tile.HighlightColor != tileColors.highlightedDarker)
            {
                map.SetHighlightColors(tile.Position, tileColors.highlighted, tile.EdgeColor);
            }
        }

        /// <summary>
        /// While flashing, the tile is redrawn in every Update. A null flashColor keeps any earlier
        /// FlashColor, and Update falls back to the self color. Stopping the flash clears
        /// FlashColor and the highlight.
        /// </summary>
        public void FlashTile(MapTile tile, bool flash, Color? flashColor = null)
        {
            if (flash)
            {
                _flashingTiles.Add(tile);
                if (flashColor != null)
                    tile.FlashColor = flashColor;
            }
            else
            {
                _flashingTiles.Remove(tile);
                tile.FlashColor = null;
                ReturnColorToNormal(tile);
            }
        }

        void Update()
        {
			// flashT swings between 0 and 1 with sin(4t), a period of about 1.57 s; at t = 0 it is
			// 0.5, halfway between the base and flash colors.
			float flashT = Mathf.Sin(Time.time * 4f) * 0.5f + 0.5f;
            foreach (MapTile tile in _flashingTiles)
            {
                Color c = Color.Lerp(tile.Color, tile.FlashColor ?? tileColors.self, flashT);
                map.SetHighlightColors(tile.Position, c, tile.EdgeColor);
            }
        }

        /// <summary>
        /// Fades the tile to white and back to the color computed at call time, 0.2 s each leg,
        /// played twice for about 0.8 s in all. It writes tile.Color directly rather than the
        /// highlight layer.
        /// </summary>
        public void BlinkTile(MapTile targetTile)
        {
            if (targetTile == null) return;

            Color notTargetColor = GetColorForTile(targetTile);
            Sequence seq = DOTween.Sequence();
            seq.Append(DOTween.To(() => targetTile.Color,
                    c => targetTile.Color = c,
                    Color.white, 0.2f).SetEase(Ease.OutSine));
            seq.Append(DOTween.To(() => targetTile.Color,
                    c => targetTile.Color = c,
                    notTargetColor, 0.2f).SetEase(Ease.OutSine));
            seq.SetLoops(2);
        }

        /// <summary>
        /// Same as BlinkTile, but blinks toward the enemy color.
        /// </summary>
        public void EnemyBlinkTile(MapTile targetTile)
        {
            if (targetTile == null) return;

            Color notTargetColor = GetColorForTile(targetTile);
            Sequence seq = DOTween.Sequence();
            seq.Append(DOTween.To(() => targetTile.Color,
                    c => targetTile.Color = c,
                    TileColors.enemy, 0.2f).SetEase(Ease.OutSine));
            seq.Append(DOTween.To(() => targetTile.Color,
                    c => targetTile.Color = c,
                    notTargetColor, 0.2f).SetEase(Ease.OutSine));
            seq.SetLoops(2);
        }

        /// <summary>
        /// Writes confirmedPath as each move-path tile's base color through SetColors, not the
        /// highlight layer. ClearPath later restores the computed colors.
        /// </summary>
        public void ChangeHighlightPathToConfirmed()
        {
            if (_movePath != null)
            {
                foreach (MapTile tile in _movePath)
                {
                    map.SetColors(tile.Position, TileColors.confirmedPath, tile.EdgeColor);
                }
            }
        }

        /// <summary>
        /// Stores the list by reference and highlights its tiles, skipping any that are already
        /// highlighted in either shade so the move path keeps its darker color.
        /// </summary>
        public void SetHighlightedPath(List<MapTile> path)
        {
            _highlightedPath = path;
            if (_highlightedPath != null)
            {
                foreach (MapTile tile in _highlightedPath)
                {
                    if (tile.HighlightColor != tileColors.highlighted &&
                        tile.HighlightColor != tileColors.highlightedDarker)
                    {
                        map.SetHighlightColors(tile.Position, tileColors.highlighted, tile.EdgeColor);
                    }
                }
            }
        }

        public List<MapTile> GetPath()
        {
            return _movePath;
        }

        /// <summary>
        /// Stores the list by reference and marks each tile with highlightedDarker. GetPath,
        /// ClearPath and ChangeHighlightPathToConfirmed all use this list.
        /// </summary>
        public void SetPath(List<MapTile> path)
        {
            _movePath = path;
            if (_movePath != null)
            {
                foreach (MapTile tile in _movePath)
                {
                    if (tile.Color != tileColors.highlightedDarker)
                        map.SetHighlightColors(tile.Position, tileColors.highlightedDarker, tile.EdgeColor);
                }
            }
        }

        /// <summary>
        /// Looks the root up by name once, creating it if absent. SetParent with false keeps the
        /// new root's local transform at identity under the view.
        /// </summary>
        public Transform GetContentRoot()
        {
            if (_contentRoot == null)
            {
                _contentRoot = transform.Find("Contents");
                if (_contentRoot == null)
                {
                    GameObject go = new GameObject("Contents");
                    _contentRoot = go.transform;
                    _contentRoot.SetParent(transform, false);
                }
            }

            return _contentRoot;
        }

        /// <summary>
        /// Reuses the GameObject of the tile's first content, or creates one at the tile's
        /// position.
        /// </summary>
        private GameObject FindOrAddTileContainer(MapTile tile)
        {
            if (tile.Contents != null && tile.Contents.Length > 0)
            {
                return tile.Contents[0].gameObject;
            }
            else
            {
                GameObject go = new GameObject("Tile Content");
                Vector3 pos = _mesh.TileToWorldPosition(tile.Position);
                // z = -0.2 gives content objects the same depth as those made by
                // CreateContainerObject and GetTileContainer.
                go.transform.position = new Vector3(pos.x, pos.y, -0.2f);
                return go;
            }
        }

        /// <summary>
        /// Returns an existing component of type T if the tile has one. Otherwise it adds T to the
        /// tile's container, wires Tile and View, and registers the component with the map.
        /// Initialize is not called here.
        /// </summary>
        private T EnsureTileContent<T>(MapTile tile) where T : TileContents
        {
            T t = tile.GetContents<T>();
            if (t != null)
                return t;

            GameObject go = FindOrAddTileContainer(tile);
            t = go.AddComponent<T>();
            t.Tile = tile;
            t.View = this;
            map.AddTileContent(tile.Position, t);
            return t;
        }

        /// <summary>
        /// Only a change in the Locked bit touches icons. Every status change triggers a full
        /// RefreshTileColors over all tiles.
        /// </summary>
        private void OnTileStatusChanged(MapTile tile, MapTile.StatusFlags old, MapTile.StatusFlags status)
        {
            // Compares only the Locked bit. For example, old = Locked|Powered and new = Powered
            // differ there, so the unlock branch runs.
            if ((old & MapTile.StatusFlags.Locked) != (status & MapTile.StatusFlags.Locked))
            {
                if ((status & MapTile.StatusFlags.Locked) != 0)
                {
                    TileIcon icon = EnsureTileContent<TileIcon>(tile);
                    icon.Tile = tile;
                    icon.View = this;
                }
                else
                {
                    TileIcon icon = tile.GetContents<TileIcon>();
                    icon.UpdateMapIcon();
                }
            }

            RefreshTileColors();
        }

        #region EDITOR
        /// <summary>
        /// Saves the scene back into the map: each child of the content root is one tile's content
        /// group. Its position picks the tile, and the save data of all TileContents beneath it is
        /// stored. Its name and sibling index are kept so CreateTileContentsFromMap can restore the
        /// group. Tiles whose data include LandingTileData are listed as landing tiles.
        /// </summary>
        public void RegisterEditorContents()
        {
            int movableId = 1;

            // Starts from empty contents and landing tiles so data from earlier passes is not
            // duplicated.
            map.ClearTileContents();
            map.LandingTiles = new List<MapTile>();

            Transform contentRoot = GetContentRoot();
            if (contentRoot != null)
            {
                foreach (Transform child in contentRoot)
                {
                    TileContents[] tileContentsAtPosition = child.GetComponentsInChildren<TileContents>();
                    if (tileContentsAtPosition != null)
                    {
                        List<TileContentData> list = new List<TileContentData>();

                        Vector2i tilePosition = _mesh.WorldToTilePosition(child.transform.position);
                        MovableObject movable = null;

                        MapTile tile = map.GetTile(tilePosition);
                        if (tile == null)
                        {
                            // Contents placed off the grid are logged and skipped.
                            Debug.LogError("TILE NOT FOUND FOR CONTENTS: " + child.name);
                            continue;
                        }

                        foreach (TileContents contents in tileContentsAtPosition)
                        {
                            if (contents is MovableObject)
                            {
                                movable = (MovableObject)contents;
                            }

                            list.Add(contents.SaveData);
                        }

                        tile.ContentTitle = child.name;
                        tile.ContentIndex = child.GetSiblingIndex();
                        tile.ContentData = list.ToArray();

                        // Each group with a MovableObject gets the next id, 1, 2 and so on, on
                        // every record. CreateTileContents later puts records with the same id
                        // into one container.
                        if (movable != null)
                        {
                            foreach (TileContentData data in list)
                                data.MovableObjectId = movableId;
                            movableId++;
                        }

                        if (tile.GetContentData<LandingTileData>() != null)
                        {
                            map.LandingTiles.Add(tile);
                        }
                    }
                }
            }
        }
        #endregion

        /// <summary>
        /// Play mode uses Destroy, which is deferred until the end of the frame; edit mode needs
        /// DestroyImmediate. A fresh root is built, contents are spawned for every tile that has
        /// data, and sibling order is restored last, once all containers exist.
        /// </summary>
        public void CreateTileContentsFromMap()
        {
            Transform contentRoot = GetContentRoot();
            if (contentRoot != null)
            {
                if (Application.isPlaying)
                    Destroy(contentRoot.gameObject);
                else
                    DestroyImmediate(contentRoot.gameObject);
            }
            GameObject crgo = new GameObject("Contents");
            contentRoot = crgo.transform;
            contentRoot.SetParent(transform, false);
            _contentRoot = contentRoot;

            Dictionary<MapTile, Transform> contentObjects = new Dictionary<MapTile, Transform>();

            foreach (MapTile tile in map.Tiles)
            {
                if (tile.ContentData != null)
                {                    
                    CreateTileContents(tile, contentObjects);
                }
            }
            foreach (KeyValuePair<MapTile, Transform> kv in contentObjects)
            {
                kv.Value.SetSiblingIndex(kv.Key.ContentIndex);
            }
        }

        /// <summary>
        /// Groups the tile's data by MovableObjectId, one container per id, named by ContentTitle
        /// at the tile's position. tile.Contents is replaced outright. contentObjects records only
        /// the first container made for each tile.
        /// </summary>
        public void CreateTileContents(MapTile tile, Dictionary<MapTile, Transform> contentObjects = null)
        {
            Dictionary<int, GameObject> containers = new Dictionary<int, GameObject>();
            var list = new List<TileContents>();

            foreach (TileContentData data in tile.ContentData)
            {
                System.Type attrType = GetContentAttributeType(data);
                if (attrType == null)
                {
                    // Fallback when no attribute is present: every "Data" in the full type name is
                    // removed, including in the namespace. For example, NS.FooData becomes NS.Foo.
                    attrType = System.Type.GetType(data.GetType().ToString().Replace("Data", ""));
                }

                GameObject container;
                if (!containers.ContainsKey(data.MovableObjectId))
                {
                    container = CreateContainerObject(_contentRoot, tile, tile.ContentTitle);
                    if (contentObjects != null && !contentObjects.ContainsKey(tile))
                    {
                        contentObjects.Add(tile, container.transform);
                    }
                    containers.Add(data.MovableObjectId, container);
                }
                // Records that share an id are added to the same GameObject.
                TileContents contents = (TileContents)containers[data.MovableObjectId].AddComponent(attrType);
                contents.Tile = tile;
                contents.View = this;
                contents.SaveData = data;
                list.Add(contents);
            }

            tile.Contents = list.ToArray();
        }

        /// <summary>
        /// Reads the first TileContentAttribute on the data type, including inherited ones, and
        /// returns null when there is none.
        /// </summary>
        System.Type GetContentAttributeType(TileContentData data)
        {
            var customAttributes = data.GetType().GetCustomAttributes(typeof(TileContentAttribute), true);
            if (customAttributes != null && customAttributes.Length > 0)
            {
                TileContentAttribute attribute = (TileContentAttribute)customAttributes[0];
                return attribute.ContentType;
            }

            return null;
        }

        /// <summary>
        /// Returns the GameObject of the tile's first content whose id is 0, or otherwise a new
        /// object under the content root at the tile's position. A new object is not added to the
        /// tile; callers fill it through AddContents.
        /// </summary>
        public GameObject GetTileContainer(MapTile tile, string title)
        {
            if (tile.Contents != null && tile.Contents.Length > 0)
            {
                foreach (TileContents contents in tile.Contents)
                {
                    if (contents.SaveData.MovableObjectId == 0)
                    {
                        return contents.gameObject;
                    }
                }
            }

            GameObject go = new GameObject(title);
            go.transform.SetParent(GetContentRoot(), false);
            Vector3 wp = _mesh.TileToWorldPosition(tile.Position);
            go.transform.position = new Vector3(wp.x, wp.y, -0.2f);
            return go;
        }

        public GameObject CreateContainerObject(Transform contentRoot, MapTile tile, string title)
        {
            GameObject go = new GameObject(title);
            go.transform.SetParent(contentRoot, false);
            // Sets the world position, then Translate moves the object 0.2 toward -z along its
            // local axes.
            go.transform.position = TileToWorldPosition(tile.Position);
            go.transform.Translate(0f, 0f, -0.2f);
            return go;
        }

        /// <summary>
        /// Adds content at runtime. Unlike CreateTileContents, it appends to the tile's contents
        /// and content data rather than replacing them, and it calls Initialize immediately.
        /// </summary>
        public TileContents AddContents(MapTile tile, GameObject container, TileContentData data)
        {
            System.Type attributeType = GetContentAttributeType(data);
            if (attributeType == null)
            {
                attributeType = System.Type.GetType(data.GetType().ToString().Replace("Data", ""));
            }

            TileContents contents = (TileContents)(container.AddComponent(attributeType));
            contents.Tile = tile;
            contents.View = this;
            contents.SaveData = data;

            tile.AddContents(contents);
            tile.AddContentData(contents.SaveData);

            contents.Initialize();

            return contents;
        }

        /// <summary>
        /// Colors for lit and fogged tiles, and an inclusive range of overlay texture indices, for
        /// one status.
        /// </summary>
        public class TileStatusTexture
        {
            public Color tileColor;
            public Color tileFogColor;
            public int textureIndexMin;
            public int textureIndexMax;
        }
    }
}
