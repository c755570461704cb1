/*
 * Places a searchable loot asset in a generated room and shows a screen-space button that opens
 * the loot panel for the tile's LootSpawn. OnPrepareRoom picks the asset with a room-seeded
 * random, draws it through the scene generator and creates the button on the room canvas.
 * OnEnterRoom wires the button click, and OnExitRoom unhooks the input and resolution handlers and
 * destroys the button and panel. Opening the panel hides the button and unhooks the select input,
 * and OnComplete shows the button again only while loot remains. When AutoGenerateLoot is set,
 * loot is rolled as the panel is created, from stored parameters or from ship level and living
 * crew scavenging.
 */
using System;
using System.Linq;
using Prime31.TransitionKit;
using UnityEngine;
using UnityEngine.UI;

namespace Derelicts
{
    public class SearchableLootTile : TileContents
    {
        /// <summary>
        /// Serialized state exposed through SaveData: the forced asset IDs, the button prefab path
        /// and the visited flag.
        /// </summary>
        public SearchableLootTileData saveData;

        private SpriteRenderer _assetSprite;

        private LootPanel _lootPanel;

        private GameObject _lootButton;

        public override TileContentData SaveData
        {
            get { return saveData; }
            // Assigning any other TileContentData subtype throws InvalidCastException at this
            // cast.
            set { saveData = (SearchableLootTileData) value; }
        }

        public override void Initialize()
        {
            if (saveData == null)
            {
                // Created only when no saved data was loaded, so a restored tile keeps its own
                // prefab path and visited flag.
                saveData = new SearchableLootTileData();
                saveData.LootButtonPrefabPath = "Assets/Resources/MapPrefabs/LootButton.prefab";
            }
        }

        /// <summary>
        /// Keeps the select-input hook in step with the button's visibility, so select opens the
        /// panel only while the button shows; does nothing if no button exists.
        /// </summary>
        public void ShowLootButton(bool show)
        {
            if (_lootButton != null)
            {
                _lootButton.SetActive(show);
                
                if (show)
                {
                    InputManager.Instance.onSelect += OpenLootPanel;
                }
                else
                {
                    InputManager.Instance.onSelect -= OpenLootPanel;
                }
            }
        }

        public override void OnPrepareRoom()
        {
            LootSpawn lootSpawn = GetComponent<LootSpawn>();
            // With no LootSpawn, or one already emptied, the room gets neither an asset nor a
            // button.
            if (lootSpawn == null || lootSpawn.IsCleared)
            {
                return;
            }

            // Seeding from the room seed for this tile position picks the same asset each time the
            // room is prepared, as long as ForceAssets is unchanged.
            System.Random rand = new System.Random(GameSceneManager.Instance.GetRoomSeed(Tile.Position));
            string assetName = saveData.ForceAssets[rand.Next(saveData.ForceAssets.Length)];
            // The picked name is compared with each SceneAsset's DatabaseID as text; with no match
            // the room gets no asset and no button.
            var possibleAssets = Database.Instance.GetEntries<SceneAsset>().Where(a => a.DatabaseID.ToString() == assetName);
            if (!possibleAssets.Any())
            {
                return;
            }

            SceneAsset asset = possibleAssets.First();
            // SetLayer receives one less than the asset's Layer, and the returned renderer is kept
            // so the button can be placed over it.
            _assetSprite = GameSceneManager.Instance.SceneGenerator.SetLayer(asset.Layer - 1, asset);
            
            if (_lootButton != null)
            {
                // Assume the UI is already set up if a loot button exists
                return;
            }
            
            // An empty prefab path leaves the asset drawn but with no button.
            if (string.IsNullOrEmpty(saveData.LootButtonPrefabPath))
            {
                return;
            }

            GameObject lootButtonPrefab = AssetPathAttribute.AssetPath.Load<GameObject>(saveData.LootButtonPrefabPath);
            _lootButton = Instantiate(lootButtonPrefab);
            (_lootButton.transform as RectTransform).SetParent(UIManager.Instance.RoomCanvas.transform, false);
            // Both _lootButton and _assetSprite are set by this point, which SetLootPosition
            // requires.
            SetLootPosition();

            // Select input opens the panel, in addition to the button's click listener added in
            // OnEnterRoom.
            InputManager.Instance.onSelect += OpenLootPanel;

            // While the tile also holds an encounter, the button starts hidden and unhooked until
            // ShowLootButton(true) is called.
            if (Tile.GetContents<EncounterTile>() != null)
            {
                ShowLootButton(false);
            }
        }

        public override void OnEnterTile()
        {
            // Only the first entry stops the player and moves to the generated room; the flag
            // stops later entries from repeating it.
            if (!saveData.HasBeenVisited)
            {
                GameManager.Player.FullStop();
                if (GameSceneManager.Instance.ActiveScene != ActiveScene.Room)
                {
                    GameSceneManager.Instance.TransitionToGeneratedRoom(Tile.Position);
                }
                saveData.HasBeenVisited = true;
            }
        }

        public override void OnEnterRoom()
        {
            if (_lootButton != null)
            {
                _lootButton.GetComponent<Button>().onClick.AddListener(OpenLootPanel);
            }
            // Paired with the unsubscribe in OnExitRoom, so repositioning stops once the room is
            // left.
            Events.OnResolutionChanged += OnResolutionChanged;
        }

        private void OnResolutionChanged(int width, int height)
        {
            SetLootPosition();
        }

        private void SetLootPosition()
        {
            if (_lootButton == null || _assetSprite == null)
            {
                return;
            }

            RectTransform rt = (RectTransform)_lootButton.transform;
            // Aims at a point a quarter of the sprite's height above its centre, since half of the
            // half-height extent is added.
            Vector3 assetPosition = GameSceneManager.Instance.RoomCamera.WorldToScreenPoint(
                _assetSprite.bounds.center + new Vector3(0, _assetSprite.bounds.extents.y * 0.5f, 0));
            Vector2 scaledResolution = UIHelpers.ScaledResolution();
            // Screen pixels are rescaled to the scaled UI resolution: with Screen.width 1920 and a
            // scaled width of 1280, a screen x of 960 becomes 640.
            assetPosition.x = assetPosition.x / Screen.width * scaledResolution.x;
            float buttonDistFromEdge = rt.sizeDelta.x / 2;
            // Clamping by half the button width keeps the whole button on screen horizontally,
            // e.g. a 200-wide button stays between 100 and 1180 at width 1280; y is not clamped.
            assetPosition.x = Mathf.Clamp(assetPosition.x, buttonDistFromEdge, scaledResolution.x - buttonDistFromEdge);
            assetPosition.y = assetPosition.y / Screen.height * scaledResolution.y;
            rt.anchoredPosition = assetPosition;
        }

        public override void OnExitRoom()
        {
            Events.OnResolutionChanged -= OnResolutionChanged;
            // Unhooked regardless of whether the handler is subscribed; removing a handler that is
            // not subscribed has no effect on a C# event.
            InputManager.Instance.onSelect -= OpenLootPanel;
            
            if (_lootButton != null)
            {
                Destroy(_lootButton);
                _lootButton = null;
            }
            
            if (_lootPanel != null)
            {
                Destroy(_lootPanel.gameObject);
                _lootPanel = null;
            }
        }

        /// <summary>
        /// Reached from either the button click or the select input.
        /// </summary>
        private void OpenLootPanel()
        {
            if (_lootButton != null)
            {
                _lootButton.SetActive(false);
            }
            
            // Stops further select presses from reaching this method while the panel is up.
            InputManager.Instance.onSelect -= OpenLootPanel;
            
            // An existing panel is left as it is, so a later call does not roll loot again.
            if (_lootPanel == null)
            {
                var contents = GetComponent<LootSpawn>();
                
                // If loot hasn't been rolled yet, roll it
                if (contents.AutoGenerateLoot)
                {
                    // Stored generate parameters take precedence over the ship-level roll.
                    if (contents.saveData.GenerateParameters != null && contents.saveData.GenerateParameters.Count > 0)
                    {
                        // If parameters exist, use them.
                        contents.RollLootWithParameters(contents.saveData.GenerateParameters);
                    }
                    else
                    {
                        // Otherwise roll based on ship level and scavenging
                        float scavengeTotal = GameManager.State.Characters.Sum(c => c.Health > 0 ? Skills.ScavengingLootBonus(c.Stats.GetValue(StatType.Scavenging)) : 0);
                        // The scavenging total sums ScavengingLootBonus over crew with Health
                        // above zero and truncates it to int; bonuses of 1.5 and 2.0 plus a dead
                        // crew member give 3.
                        contents.RollLoot(GameManager.Instance.CurrentShipLevel, (int)scavengeTotal);
                    }
                }

                // The panel reports each taken item and its completion through these two
                // callbacks.
                _lootPanel = contents.ShowLootPanel(OnItemTaken, OnComplete);
            }
        }

        private void OnItemTaken(InventoryItem item)
        {
            // The item is added to the player inventory only when TakeItem returns non-null.
            if (GetComponent<LootSpawn>().TakeItem(item) != null)
            {
                GameManager.State.Inventory.AddItem(item);
            }
        }

        private void OnComplete()
        {
            var contents = GetComponent<LootSpawn>();
            contents.HideLootPanel();
            // The button returns only while loot remains; once cleared it stays hidden until
            // leaving the room destroys it.
            if (_lootButton != null && !contents.IsCleared)
            {
                _lootButton.SetActive(true);
            }
        }
    }
}
