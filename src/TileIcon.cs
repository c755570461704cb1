/*
 * Draws a map icon sprite for a tile and decides whether and how it shows from the tile's
 * coverage, status flags and other contents. UpdateMapIcon runs on each coverage change during
 * play and works through ordered checks: sandstorm flicker, unspotted hidden contents, unseen
 * coverage, locked status, moving enemies, active quest targets and cleared loot or encounters,
 * each of which can hide the renderer or set a fixed sprite and stop. Only the fog and scanned
 * cases pick a type-based icon, preferring the saved icon type, then a loot-size icon, then a
 * friendly icon for a power generator. Awake caches the renderer and derives the fog alpha from
 * its starting colour.
 */
using UnityEngine;

namespace Derelicts
{
    /// <summary>
    /// Ensures the GetComponent call in Awake finds a SpriteRenderer.
    /// </summary>
    [RequireComponent(typeof (SpriteRenderer))]
    public class TileIcon : TileContents
    {
        public TileIconData saveData;

        private SpriteRenderer _renderer;
        /// <summary>
        /// The renderer's starting colour with alpha set to 0.5; only the alpha is read, for fogged
        /// tiles.
        /// </summary>
        private Color _fogOpacity;

        public override TileContentData SaveData
        {
            get { return saveData; }
            set { saveData = (TileIconData) value; }
        }

        public Sprite Icon
        {
            // Reads as null while the renderer is missing or disabled, so callers see no icon for
            // a hidden tile.
            get { return _renderer != null && _renderer.enabled ? _renderer.sprite : null; }
            set { _renderer.sprite = value; }
        }

        protected virtual void Awake()
        {
            _renderer = GetComponent<SpriteRenderer>();
            _fogOpacity = _renderer.color;
            _fogOpacity.a = 0.5f;
        }

        protected virtual void OnDestroy()
        {
            if (_renderer != null)
            {
                Destroy(_renderer);
            }
        }

        public override void Initialize()
        {
            if (saveData == null)
            {
                saveData = new TileIconData();
            }
        }

        public override void OnCoverageChanged(TileCoverage coverage)
        {
            // Coverage changes outside play mode leave the icon untouched.
            if (Application.isPlaying)
            {
                UpdateMapIcon();
            }
        }

        protected virtual Sprite GetLootIcon()
        {
            var loot = GetComponent<LootSpawn>();
            if (loot != null && !loot.IsCleared)
            {
                MapIconType icon = MapIconType.None;
                if (loot.NumItems == 1 || loot.AutoGenerateLoot)
                {
                    icon = MapIconType.LootWeak;
                }
                else if (loot.NumItems == 2)
                {
                    icon = MapIconType.LootMedium;
                }
                else if (loot.NumItems == 3)
                {
                    icon = MapIconType.LootStrong;
                }

                return IconUtility.Instance.GetMapIcon(icon);
            }

            return null;
        }

        public virtual void UpdateMapIcon()
        {
            if (_renderer == null)
            {
                return;
            }

            // In a sandstorm without hazard protection, each refresh hides the icon with a
            // one-in-three chance, because UnityEngine.Random rolls again on every call.
            if (PlayerController.RoomHasCondition(MapTile.StatusFlags.Sandstorm) &&
                GameManager.State.HazardProtectionDuration <= 0 && Random.value < 0.33f)
            {
                _renderer.enabled = false;
                return;
            }

            var hiddenContents = Tile.GetContentData<HiddenContentData>();
            // Hidden contents not yet spotted keep the icon off whatever the coverage.
            if (hiddenContents != null && !hiddenContents.HasBeenSpotted)
            {
                _renderer.enabled = false;
                return;
            }

            if (Tile.Coverage == TileCoverage.Invisible || Tile.Coverage == TileCoverage.Covered)
            {
                _renderer.enabled = false;
                return;
            }

            // Locked tiles show the locked icon before enemies, quest targets or loot are
            // considered.
            if (Tile.HasStatus(MapTile.StatusFlags.Locked) && Tile.Coverage != TileCoverage.Invisible)
            {
                _renderer.enabled = true;
                _renderer.sprite = IconUtility.Instance.GetMapIcon(MapIconType.Locked);
                return;
            }

            bool hideMovable = false;
            // Only the first MovingEnemy in the tile's contents is considered.
            MovingEnemy enemy = System.Array.Find(Tile.Contents, c => c is MovingEnemy) as MovingEnemy;
            // hideMovable marks that this icon belongs to that same enemy, matched by
            // MovableObjectId.
            if (enemy != null && SaveData.MovableObjectId == enemy.SaveData.MovableObjectId)
            {
                hideMovable = true;
            }

            // Any other icon on the tile gives way while the enemy there is visible.
            if (!hideMovable && enemy != null && enemy.IsTileVisible())
            {
                _renderer.enabled = false;
                return;
            }
            
            // The enemy's own icon shows only while the enemy's tile is visible.
            if (hideMovable && !enemy.IsTileVisible())
            {
                _renderer.enabled = false;
                return;
            }

            QuestTargetLocation questTargetLocation = Tile.GetContents<QuestTargetLocation>();
            if (questTargetLocation != null && questTargetLocation.saveData.IsActive)
            {
                _renderer.enabled = true;
                _renderer.sprite = IconUtility.Instance.GetMapIcon(MapIconType.QuestTarget);
                return;
            }

            // Cleared loot hides the icon; an encounter is checked only when there is no
            // LootSpawn, so uncleared loot keeps the icon even if an encounter is cleared.
            var loot = Tile.GetContents<LootSpawn>();
            if (loot != null)
            {
                if (loot.IsCleared)
                {
                    _renderer.enabled = false;
                    return;
                }
            }
            else
            {
                var encounter = Tile.GetContents<EncounterTile>();
                if (encounter != null)
                {
                    if (encounter.IsCleared)
                    {
                        _renderer.enabled = false;
                        return;
                    }
                }
            }
            
            Sprite newIcon = null;

            // Scanned overrides coverage
            TileCoverage coverage = Tile.Coverage;
            // A scanned tile goes into the switch as Scanned whatever its coverage.
            if (Tile.HasStatus(MapTile.StatusFlags.Scanned))
            {
                coverage = TileCoverage.Scanned;
            }
            // Coverages without a case leave the renderer's enabled state alone and reach the end
            // with newIcon still null, which clears the sprite.
            switch (coverage)
            {
                case TileCoverage.Invisible:
                    _renderer.enabled = false;
                    break;
                
                case TileCoverage.Fog:
                case TileCoverage.Scanned:
                    _renderer.enabled = true;
                    // Alpha follows the real coverage rather than the switch value, so a scanned
                    // tile still in fog gets 0.5 and any other gets 1.
                    float fog = Tile.Coverage == TileCoverage.Fog ? _fogOpacity.a : 1f;
                    if (!hideMovable)
                    {
                        _renderer.color = new Color(_renderer.color.r, _renderer.color.g, _renderer.color.b, fog);
                    }
                    else
                    {
                        // For the enemy's own icon, the colour is left to the enemy's
                        // UpdateVisibility.
                        enemy.UpdateVisibility();
                    }

                    if (saveData != null)
                    {
                        MapIconType icon = saveData.MapIconType;
                        // Unexplored tiles use UnexploredIconType when it is not None.
                        if (!Tile.IsExplored && saveData.UnexploredIconType != MapIconType.None)
                        {
                            icon = saveData.UnexploredIconType;
                        }

                        newIcon = IconUtility.Instance.GetMapIcon(icon);
                    }

                    // Check for loot in tile
                    if (newIcon == null)
                    {
                        // The fallback order is loot icon first, then the friendly icon when the
                        // tile holds a power generator.
                        newIcon = GetLootIcon();
                    }
                    
                    if (newIcon == null && TileContainsEquipment())
                    {
                        newIcon = IconUtility.Instance.GetMapIcon(MapIconType.Friendly);
                    }

                    break;
            }
            
            // Every path reaching here writes the sprite, so an empty fallback chain clears the
            // previous sprite.
            _renderer.sprite = newIcon;
        }

        /// <summary>
        /// True when any of the tile's contents is a PowerGenerator.
        /// </summary>
        private bool TileContainsEquipment()
        {
            foreach (var contents in Tile.Contents)
            {
                if (contents is PowerGenerator)
                {
                    return true;
                }
            }

            return false;
        }

        public SpriteRenderer ReturnSpriteRenderer()
        {
            return _renderer;
        }
    }
}
