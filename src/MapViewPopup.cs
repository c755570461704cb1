/*
 * Shows a hover popup for one map tile. SetTile fills the condition label and the tooltip text at
 * once; if the tile holds a visited encounter or has been scanned, it schedules ShowDetails
 * through a DOTween delayed call after detailsDelay. ShowDetails picks which unit template paths
 * to show: tile NPC templates, a random enemy spawn, or one dialogue actor. It fills the unit
 * panel through SetUnitInfo, or else the loot panel through SetLootInfo. UpdatePosition keeps the
 * popup beside the tile while it is visible, but it needs _mapView, which is only set after the
 * game-started event. Hiding the popup kills any pending details call.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using TMPro;
using DG.Tweening;
using System.Xml.Serialization;
using System.Collections.Generic;
using System.Linq;
using System;
using PixelCrushers.DialogueSystem;
using UnityEngine.UI;

namespace Derelicts {
	public class MapViewPopup : MonoBehaviour {
		public TextMeshProUGUI roomConditionText;
		public TextMeshProUGUI additionalText;

		public GameObject unitInfoPanel;
		public Transform unitInfoPortraits;
		public GameObject unitInfoPrefab;

		public GameObject lootInfoPanel;
		public Transform lootIcons;
		public GameObject lootInfoPrefab;

		public float detailsDelay = 0.5f;

		/// <summary>
		/// Offset in UI units added to both axes of the anchored position, so the popup sits next
		/// to the tile point rather than on it.
		/// </summary>
		private Vector2 _safeMargin = new Vector2 (40, 15);
		private TileMapView _mapView;
		private RectTransform _rt;
		private TextMeshProUGUI _popupText;
		private UIManager.UIState _state;
		private MapTile _tile;
		private Vector2i _tilePosition;
		private bool _isVisible;
		/// <summary>
		/// The pending delayed call to ShowDetails. It is kept so that a second qualifying hover
		/// doesn't schedule another call, and so that CancelDetails can kill it.
		/// </summary>
		private Tween _detailsTween;
		/// <summary>
		/// Holds the tooltip lines joined as given, with no separator added; the additionalText
		/// label always shows the whole string.
		/// </summary>
		private string _additionalText;

		void Awake () {
			_rt = (RectTransform)transform;
			// The main text label is taken from the popup's first child, so the popup hierarchy
			// must keep that child first.
			_popupText = _rt.GetChild (0).GetComponent<TextMeshProUGUI> ();
		}

		void Start () {
			// OnGameStarted unsubscribes itself once it has the map view. Until then
			// UpdatePosition returns without moving the popup.
			GameManager.Instance.OnGameStarted += OnGameStarted;
			Events.OnUIStateChanged += OnUIStateChanged;
			_state = UIManager.Instance.State;

			// Every section starts hidden; SetTile and ShowDetails turn on only the ones a tile
			// needs.
			roomConditionText.gameObject.SetActive (false);
			additionalText.gameObject.SetActive (false);
			unitInfoPanel.SetActive (false);
			lootInfoPanel.SetActive (false);

			_popupText.text = "";
			_additionalText = "";
		}

		void OnDestroy () {
			Events.OnUIStateChanged -= OnUIStateChanged;
		}

		void OnGameStarted () {
			GameManager.Instance.OnGameStarted -= OnGameStarted;
			_mapView = GameManager.Instance.MapView;
		}

		void Update () {
			// While the pointer is over any UI element, the popup is hidden every frame, and
			// Show(false) also kills a pending details call.
			if (EventSystem.current.IsPointerOverGameObject ()) {
				Show (false);
				return;
			}

			if (_isVisible) {
				UpdatePosition ();
			}
		}

		public void SetText (string text) {
			_popupText.text = text;
		}

		public void AddInfoText (string text) {
			_additionalText += text;
			additionalText.text = _additionalText;
			additionalText.gameObject.SetActive (true);
		}

		public void SetTile (MapTile tile) {
			// Returns early when the tile is the same and the popup is already visible, so
			// repeated hovers don't rebuild it, or when both tiles are null. The same tile while
			// hidden falls through and is rebuilt without moving the popup.
			if (_tile == tile && (_isVisible || tile == null)) {
				return;
			}

			// A null tile is stored and then returns at once, so the previous labels and panels
			// stay as they were.
			if (_tile != tile) {
				_tile = tile;
				if(tile == null) {
					return;
				}
				UpdatePosition ();
			}

			// The room condition name is hidden on Covered tiles, even when the tile has a
			// condition.
			if (tile.HasRoomCondition () && tile.Coverage != TileCoverage.Covered) {
				roomConditionText.gameObject.SetActive (true);
				roomConditionText.text = tile.LocalizedConditionName;
			}
			else {
				roomConditionText.gameObject.SetActive (false);
			}

			// The previous tile's tooltip text is cleared first. New tooltips are gathered only
			// when coverage is neither Invisible nor Covered, and empty ones are skipped.
			additionalText.gameObject.SetActive (false);
			_additionalText = "";
			if (tile.Coverage != TileCoverage.Invisible && tile.Coverage != TileCoverage.Covered) {
				foreach (TileContents c in tile.Contents) {
					string text = c.GetTooltip ();
					if(!string.IsNullOrEmpty(text)) {
						AddInfoText (text);
					}
				}
			}

			// Both detail panels stay hidden until ShowDetails turns one on after the delay.
			unitInfoPanel.SetActive (false);
			lootInfoPanel.SetActive (false);

			EncounterTileData encounter = tile.GetContentData<EncounterTileData> ();
			// Details need either a visited encounter or a Scanned tile; for example, an unvisited
			// encounter on a scanned tile still qualifies. Otherwise any call scheduled for an
			// earlier tile is killed here.
			if ((encounter == null || encounter.HasBeenVisited == false) && tile.Coverage != TileCoverage.Scanned) {
				CancelDetails ();
				return;
			}

			ShowDetailsAfterDelay ();
		}

		void ShowDetailsAfterDelay () {
			// A call that is already pending is kept, not restarted. ShowDetails reads _tile when
			// it fires, so it shows whichever tile is current at the end of the first delay.
			if (_detailsTween != null && _detailsTween.IsActive ()) {
				return;
			}
			_detailsTween = DOVirtual.DelayedCall (detailsDelay, ShowDetails);
		}

		void CancelDetails () {
			if (_detailsTween != null && _detailsTween.IsActive ()) {
				_detailsTween.Kill ();
				_detailsTween = null;
			}
		}

        /// <summary>
        /// Looks up the encounter conversation's conversant actor. The result is true if that actor
        /// has a portrait texture at index 1, or if it has TileNPCTags. In the tags case it also
        /// stores a random portrait path in the actor's RandomNPCPortrait Lua field the first time.
        /// Later calls and GetNPCInfo then reuse that same pick.
        /// </summary>
        bool ActorHasPortrait(EncounterTileData encounter) {
            bool hasPortrait = false;
            Conversation conv = DialogueManager.MasterDatabase.GetConversation(encounter.ConversationTitle);
            Actor conversant = DialogueManager.MasterDatabase.GetActor(conv.ConversantID);
            if(conversant != null) {
                // room has an actor with a portrait defined in the detective UI dialogue editor
                if (conversant.GetPortraitTexture(1) != null) {
                    hasPortrait = true;
                } else {
                    // otherwise see if we have a tile NPC though that picks a random portrait
                    string tileNPCTags = DialogueLua.GetActorField(conversant.Name, "TileNPCTags").AsString;
                    if (conversant.GetPortraitTexture(1) == null && tileNPCTags != "") {
                        if (string.IsNullOrEmpty(DialogueLua.GetActorField(conversant.Name, "RandomNPCPortrait").AsString)) {
                            DialogueLua.SetActorField(conversant.Name, "RandomNPCPortrait", CharacterPortrait.GetRandomPortraitPath(tileNPCTags));
                            Debug.Log("MapViewPopup.ActorHasPortrait: set RandomNPCPortrait for " + conversant.Name + ": " + DialogueLua.GetActorField(conversant.Name, "RandomNPCPortrait"));
                        }
                        hasPortrait = true;
                    }
                }
            }
            return hasPortrait;
        }

		/// <summary>
		/// Because ShowDetails runs from the delayed call, it uses _tile as it is when the delay
		/// ends. Each early return leaves both panels hidden.
		/// </summary>
		void ShowDetails () {
			MovingEnemyData enemyData = _tile.GetContentData<MovingEnemyData>();
            if(enemyData != null && _tile.Coverage != TileCoverage.Scanned) {
                // don't show portraits for moving enemies until player scans tile
                return;
			}
			HiddenContentData hiddenContent = _tile.GetContentData<HiddenContentData>();
			if(hiddenContent != null && !hiddenContent.HasBeenSpotted) {
				// don't reveal content until it's been spotted
				return;
			}
			EncounterTileData encounter = _tile.GetContentData<EncounterTileData>();


            bool hasPortrait = false;

            string[] templatePaths = null;                

            // A template path counts only if it loads, but once at least one loads, the full
            // original array is used. For example, paths [A, broken] give validEnemies [A] while
            // templatePaths keeps both.
            TileNPCData tileNPCData = _tile.GetContentData<TileNPCData>();
            if(tileNPCData != null) {
                List<string> validEnemies = new List<string>();
                foreach(string unitTemplatePath in tileNPCData.UnitTemplatePaths) {
                    UnitTemplate template = AssetPathAttribute.AssetPath.Load<UnitTemplate> (unitTemplatePath);
                    if(template != null) {
                        validEnemies.Add(unitTemplatePath);
                        if (template.GetPortrait() != null) {
                            hasPortrait = true;
                        }
                    }
                }
                if(validEnemies.Count > 0) {
                    templatePaths = tileNPCData.UnitTemplatePaths;

                    // If no "real" unit templates have a portrait, look for a portrait in the dialogue system actors' texture list
                    if (!hasPortrait) {
                        // Encounter may be null here; ActorHasPortrait is then
                        // skipped.
                        hasPortrait = encounter != null && ActorHasPortrait(encounter);
                        if (hasPortrait) {
                            // only pick the first unit template when using the dialogue actors
                            templatePaths = new string [] { tileNPCData.UnitTemplatePaths[0] };
                        }
                    }
                } 
            }

            // Captured before the spawn branch, so paths from a random enemy spawn count as NPCs
            // only if the dialogue-actor fallback below marks them.
            bool usingNPCs = templatePaths != null;

			bool hasBeenVisited = false;
			if(encounter != null) {
				hasBeenVisited = encounter.HasBeenVisited;
				// for random spawns we need to spawn them here so we can show portraits
				if (templatePaths == null && !encounter.IsCleared) {
					EnemySpawn enemySpawn = _tile.GetContents<EnemySpawn>();
					if (enemySpawn != null) {
						// Setting hasPortrait here makes the dialogue-actor fallback below skip
						// spawn templates.
						templatePaths = enemySpawn.saveData.UnitTemplatePaths;
						hasPortrait = true;
						EnemySpawnGenerator.RollSpawnLevelsAndEquipment(enemySpawn, _mapView.Map, GameManager.Instance.CurrentShipLevel);
					}
				}
			 } 

            // no unit templates with portraits and didn't use NPCs, check for generated random enemies and dialogue portraits
            if(templatePaths != null && !hasPortrait && encounter != null) {
                // If the conversant has a portrait, only the first template path is kept and is
                // shown as an NPC. If not, all paths are dropped, and the loot panel is considered
                // instead of the unit panel.
                hasPortrait = ActorHasPortrait(encounter);
                if (hasPortrait && templatePaths != null) {
                    templatePaths = new string [] { templatePaths[0] };
					usingNPCs = true;
                } else {
                    templatePaths = null;
                }
            }

			if(templatePaths != null) {
				// This research reveals details even for an unvisited encounter, but the
				// encounter's HideMapDetails flag overrides both that and a real visit.
				if(GameManager.State.HasResearch("Research_Scan_Detail_2")) {
					// research allows us to see details
					hasBeenVisited = true;
				}
				if (encounter != null && encounter.HideMapDetails) {
					hasBeenVisited = false;
				}
				SetUnitInfo (templatePaths, hasBeenVisited, usingNPCs);
				unitInfoPanel.SetActive (true);
                UpdatePosition();
				// Returning here means the loot panel stays hidden whenever units are shown.
				return;
			} else {
                unitInfoPanel.SetActive (false);
			}

			LootSpawnData lootData = _tile.GetContentData<LootSpawnData> ();
			// Loot is shown only while the spawn is uncleared. Searchable loot must also have been
			// visited.
			if (lootData != null && !lootData.IsCleared) {
				SearchableLootTileData search = _tile.GetContentData<SearchableLootTileData> ();
				if (search != null && search.HasBeenVisited == false) {
					// don't show loot until it's been identified
					return;
				}
				SetLootInfo (lootData);
				lootInfoPanel.SetActive (true);
            }
            UpdatePosition();
        }

		/// <summary>
		/// Acts only when the state changes. Hiding also kills the pending details call, so details
		/// never appear on a hidden popup.
		/// </summary>
		public void Show (bool show) {
			if(show && !_isVisible) {
				gameObject.SetActive (true);
				UpdatePosition ();
				_isVisible = true;
			} else if(!show && _isVisible) {
				CancelDetails ();
				gameObject.SetActive (false);
				UpdatePosition ();
				_isVisible = false;
			}
		}

		/// <summary>
		/// Chooses the vertical pivot from the tile's viewport y: bottom below 0.2, top above 0.75,
		/// middle otherwise, so the popup grows away from the nearer screen edge. On the right half
		/// the pivot is the right edge, measured from the tile one column to the left. For example,
		/// a tile at viewport x 0.8 puts the popup's right side at its left neighbour.
		/// </summary>
		void UpdatePosition () {
			if (_tile == null || _mapView == null) {
				return;
			}

			Vector3 tilePos = _mapView.TileToWorldPosition (_tile.Position);
			Vector3 screenPos = Camera.main.WorldToViewportPoint (tilePos);

			Vector2 uiScale = UIHelpers.ScaledResolution();
			// The scaled UI width is derived as scaled height times the camera aspect. For
			// example, 1080 × 16/9 = 1920, so viewport x 0.5 becomes 960 before the margin is
			// added.
			float aspect = uiScale.y * Camera.main.aspect;
			Vector2 pivot = Vector2.zero;

			if (screenPos.y < 0.2f) {
				pivot.y = 0;
			} else if (screenPos.y > 0.75f) {
				pivot.y = 1;
			} else {
				pivot.y = 0.5f;
			}

			if (screenPos.x < 0.5f) {
				pivot.x = 0;
			} else {
				pivot.x = 1;
				tilePos = _mapView.TileToWorldPosition (new Vector2i (_tile.Position.x - 1, _tile.Position.y));
				screenPos = Camera.main.WorldToViewportPoint (tilePos);
			}

			_rt.pivot = pivot;
			_rt.anchoredPosition = new Vector2 (
				screenPos.x * aspect + _safeMargin.x,
				screenPos.y * uiScale.y + _safeMargin.y);
		}

		void OnUIStateChanged (UIManager.UIState state) {
			_state = state;
			// Any UI state other than Map hides the popup.
			if (_state != UIManager.UIState.Map) {
				Show (false);
			}
		}

        /// <summary>
        /// Builds one portrait entry per template path after clearing the old ones. Each entry's
        /// index also selects its character map and override level. A hazard can skip an entry, so
        /// entries and indices may not line up one to one on screen.
        /// </summary>
        void SetUnitInfo(string[] unitTemplatePaths, bool showDetails, bool usingNPCs) {
            DestroyOldPortraits();

            Sprite npcPortrait = null;
            string npcName = "";
            // The NPC name and portrait are looked up only when details are shown for an NPC
            // encounter; otherwise npcName stays empty.
            if(usingNPCs & showDetails) {
                GetNPCInfo(out npcName, out npcPortrait);
            }
            
			// make sure if two enemies of same type are spawned, they have the same character map
			EnemySpawn enemySpawn = _tile.GetContents<EnemySpawn>();
			if (enemySpawn != null) {
				var retCM = new List<UnitTemplate>();
				enemySpawn.EnsureCharacterMaps(ref retCM);
			}

			int[] enemyLevels = null;
			EnemySpawnData enemySpawnData = _tile.GetContentData<EnemySpawnData>();
			if (enemySpawnData != null) {
				// OverrideLevels is indexed in the same order as the template paths. A missing
				// entry leaves the level text empty.
				enemyLevels = enemySpawnData.OverrideLevels;
			}

            unitInfoPanel.SetActive (true);

            bool foundUnit = false;
            for(int i = 0; i < unitTemplatePaths.Length; i++) {
                bool showFullDetails = showDetails;
                // In a sandstorm or blizzard without hazard protection, each entry gets its own
                // roll. Below 0.25 it is skipped entirely; from 0.25 to 0.5 it shows as unknown;
                // above that it shows normally. For example, r = 0.3 shows a question mark.
                if(PlayerController.RoomHasCondition (MapTile.StatusFlags.Sandstorm) || PlayerController.RoomHasCondition (MapTile.StatusFlags.Blizzard)) {
                    if(GameManager.State.HazardProtectionDuration <= 0) {
                        float r = UnityEngine.Random.value;
                        if (r < 0.25f) {
                            continue;
                        } else if(r < 0.5f) {
                            showFullDetails = false;
                        }
                    }
                }

                string unitTemplatePath = unitTemplatePaths[i];
                Transform unit = UnityEngine.Object.Instantiate<GameObject>(unitInfoPrefab).transform;
                unit.SetParent(unitInfoPortraits, false);

                Image portrait = unit.Find("Portrait").GetComponent<Image>();

                string characterMapPath = null;
                // A character map is used only when CharacterMaps is long enough to have index i;
                // otherwise the path stays null.
                if(_tile.GetContentData<EnemySpawnData>() != null) {
                    if(_tile.GetContentData<EnemySpawnData>().CharacterMaps != null && _tile.GetContentData<EnemySpawnData>().CharacterMaps.Length > i) {
                        characterMapPath = _tile.GetContentData<EnemySpawnData>().CharacterMaps[i];
                    }
                }
        
                Transform questionMark = unit.Find("QuestionMark");
                TextMeshProUGUI description = unit.Find ("Description").GetComponent<TextMeshProUGUI>();
				TextMeshProUGUI levelText = unit.Find ("Level").GetComponent<TextMeshProUGUI>();

                if(showFullDetails) {
					// foundUnit is set before the template loads, so a template that fails to load
					// still enables the ambush line below.
					foundUnit = true;
					UnitTemplate template = AssetPathAttribute.AssetPath.Load<UnitTemplate> (unitTemplatePath);
					if (template == null) {
						Debug.LogError ("Unit template not found, path: " + unitTemplatePath);
						continue;
					}

                    questionMark.gameObject.SetActive (false);
					// There are three portrait sources, checked in order: the template's own
					// portrait, the dialogue actor's portrait, and a portrait built from the
					// spawn's character map. The level is hidden only for the dialogue actor.
					if (template.GetPortrait () == null) {
						if (npcPortrait != null) {
							// use dialogue system actor
							description.text = npcName;
							portrait.sprite = npcPortrait;
							levelText.gameObject.SetActive (false);
						} else {
							// pull portrait from the character map generated for instance description
                            if(string.IsNullOrEmpty(npcName)) {
                                description.text = template.GetLocalizedName ();
                            } else {
                                description.text = npcName;
                            }
                            if(characterMapPath != null) {
                                CharacterPortrait portraitSprites = CharacterPortrait.GetPortraitForCharacterMap(characterMapPath);
                                if (portraitSprites != null) {
                                    portrait.sprite = portraitSprites.GetPortraitSprite();
                                }
                            } else {
                                Debug.LogError ("Couldn't find a portrait for " + template.unitName + ", tile content: " + _tile.ContentTitle);
                            }
                            if (enemyLevels != null && enemyLevels.Length > i) {
                                levelText.text = string.Format (Localize.GetText ("Character/LevelFormat"), enemyLevels[i]);
                            } else {
                                levelText.text = "";
                            }
						}
					} else {
						string displayName = template.GetLocalizedName ();
						description.text = displayName;
						portrait.sprite = template.GetPortrait ();
						levelText.gameObject.SetActive (true);
                        if (enemyLevels != null && enemyLevels.Length > i) {
                            levelText.text = string.Format (Localize.GetText ("Character/LevelFormat"), enemyLevels[i]);
                        } else {
                            levelText.text = "";
                        }
					}
                } else {
                    // An unknown entry shows a question mark and "???", with no portrait or level.
                    portrait.gameObject.SetActive (false);
                    questionMark.gameObject.SetActive (true);
					levelText.gameObject.SetActive (false);
                    description.text = "???";
                }
            }

			// The ambush chance is shown only in stealth, and only for a plain enemy spawn with no
			// TileNPC data and known levels. For example, levels [3, 4, 6] average 13/3 ≈ 4.33
			// before Stats.RoundToInt. The returned chance is a fraction, so 0.35 prints as 35.
			if (foundUnit && GameManager.State.Stance == MovementStance.Stealth && enemySpawn != null && _tile.GetContentData<TileNPCData> () == null && enemyLevels != null && enemyLevels.Length > 0) {
				float avgEnemyLevel = 0;
				foreach (int enemyLevel in enemyLevels) {
					avgEnemyLevel += enemyLevel;
				}
				avgEnemyLevel /= enemyLevels.Length;
				float ambushChance = MovementStances.GetAmbushChance (GameManager.State.GetAverageCharacterLevel (), Stats.RoundToInt (avgEnemyLevel));
				AddInfoText (string.Format (Localize.GetText ("Combat/Ambush/AmbushChanceFormat"), Stats.RoundToInt (ambushChance * 100)));
			}
        }

        /// <summary>
        /// Gets the actor's localized name and its portraitPath sprite. For actors with
        /// TileNPCTags, that sprite is replaced by the random portrait stored in RandomNPCPortrait,
        /// picked once, so every hover shows the same face that ActorHasPortrait chose. A missing
        /// conversation logs an error and returns an empty name and a null portrait.
        /// </summary>
        void GetNPCInfo(out string npcName, out Sprite npcPortrait) {
            npcPortrait = null;
            EncounterTileData encounter = _tile.GetContentData<EncounterTileData>();
            if(encounter == null || string.IsNullOrEmpty(encounter.ConversationTitle)) {
                Debug.LogError ("No conversation for TileNPCs? " + _tile.Position);
                npcName = "";
                return;
            }
            Conversation conv = DialogueManager.MasterDatabase.GetConversation(encounter.ConversationTitle);
            Actor conversant = DialogueManager.MasterDatabase.GetActor(conv.ConversantID);
            npcName = DerelictsDialogueUI.GetLocalizedActorName(conversant.Name);

            if(!string.IsNullOrEmpty(conversant.portraitPath)) {
                npcPortrait = CharacterPortrait.LoadBundledPortraitSprite(conversant.portraitPath);
            }

            string tileNPCTags = DialogueLua.GetActorField(conversant.Name, "TileNPCTags").AsString;
            if(tileNPCTags != "") {
                Debug.Log("MapViewPopup: GetNPCInfo " + npcName + ": tags " + tileNPCTags);
                if(string.IsNullOrEmpty(DialogueLua.GetActorField(conversant.Name, "RandomNPCPortrait").AsString)) {
                    string portraitPath = CharacterPortrait.GetRandomPortraitPath(tileNPCTags);
                    Debug.Log("set RandomNPCPortrait: " + portraitPath);
                    DialogueLua.SetActorField(conversant.Name, "RandomNPCPortrait", portraitPath);
                }
				npcPortrait = CharacterPortrait.LoadBundledPortraitSprite (DialogueLua.GetActorField (conversant.Name, "RandomNPCPortrait").AsString);
                Debug.Log("portrait " + npcPortrait);
            }
        }

		/// <summary>
		/// Unity's Destroy takes effect at the end of the frame, so the old entries still exist
		/// while the new ones are added.
		/// </summary>
		void DestroyOldPortraits () {
			foreach (Transform child in unitInfoPortraits) {
				Destroy (child.gameObject);
			}
		}

		/// <summary>
		/// Merges the items already held by the spawn, skipping nulls, with items created from loot
		/// IDs, skipping ones that fail to create. Each item gets one icon entry, and the panel is
		/// turned on only if at least one item remains.
		/// </summary>
		void SetLootInfo (LootSpawnData loot) {
			DestroyOldLootIcons ();

			List<InventoryItem> loots = new List<InventoryItem> ();
			if (loot.Items != null) {
				foreach (InventoryItem item in loot.Items) {
					if (item != null) {
						loots.Add (item);
					}
				}
			}
			if (loot.LootIds != null) {
				foreach (string id in loot.LootIds) {
					InventoryItem item = InventoryItem.CreateItem (id);
					if (item != null) {
						// Items created from IDs get UpdateIcon before their Icon is read; items
						// taken from loot.Items do not.
						item.UpdateIcon ();
						loots.Add (item);
					}
				}
			}

			if (loots.Count > 0) {
				lootInfoPanel.SetActive (true);
				foreach (InventoryItem item in loots) {
					GameObject loot2 = UnityEngine.Object.Instantiate<GameObject>(lootInfoPrefab);
					loot2.transform.SetParent (lootIcons, false);
					loot2.GetComponentInChildren<TextMeshProUGUI> ().text = item.LocalizedName;
					// The prefab's Icon child is optional; the name label is set either way.
					Transform iconChild = loot2.transform.Find ("Icon");
					if (iconChild != null) {
						iconChild.GetComponent<Image> ().sprite = item.Icon;
					}
				}
			}
		}

		void DestroyOldLootIcons () {
			foreach (Transform child in lootIcons) {
				Destroy (child.gameObject);
			}
		}
	}
}
