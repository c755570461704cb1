/*
 * Drives the player's pawn on the hex map and its hand-off into rooms and combat. Initialize
 * places the pawn, at the saved position or else the first unlocked landing tile, and wires UI,
 * Lua and scene events. It leaves the pawn in the Loading state until OnGameStarted; from then on
 * Update reads input each frame and, depending on _pawnState, builds a path, starts the MovePath
 * coroutine, and scrolls and zooms the camera. MovePath spends energy, runs the game clock and
 * reveals tiles one step at a time, and shares _moveState with StopMoving, PauseMoving and the
 * cancel input. Combat is requested through the Lua StartCombat function and begins when the
 * conversation ends; EndCombat then leads through PostCombat, loot rewards and post-combat
 * triggers back to the map.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using DG.Tweening;
using InControl;
using Language.Lua;
using PixelCrushers.DialogueSystem;

namespace Derelicts
{
	/// <summary>
	/// Position and _currentTile are kept in step with GameManager.State.MapPosition on every
	/// landing, step, teleport and retreat, so both sides name the same tile after each move.
	/// </summary>
	public class PlayerController : MonoBehaviour
	{
		public PlayerController()
		{
		}

		public Vector2i Position { get; private set; }

		public MapTile CurrentTile
		{
			get
			{
				return this._currentTile;
			}
		}

		public bool IsMoving
		{
			get
			{
				// True for Moving, Stopping and Paused alike, so a pawn that has been asked to
				// stop still counts as moving until MovePath or WaitOneTurn sets Stopped.
				return this._moveState != PlayerController.MovementState.Stopped;
			}
		}

		public AmbushState AmbushState
		{
			get
			{
				return this._ambushState;
			}
		}

		public float AnimationSpeed { get; set; }

		public bool StartingNewMap { get; set; }

		public ISaveData SafeSaveData { get; set; }

		public ExplorationState PlayerState
		{
			get
			{
				return this._pawnState;
			}
		}

		public bool IsLanding
		{
			get
			{
				// Covers both the tile-picking phase started by StartLandingSelection and the wait
				// for the landing transition to finish, which ends in FinishLanding.
				return this._pawnState == ExplorationState.PreLanding || this._pawnState == ExplorationState.Landing;
			}
		}

		public bool IsInCombat { get; private set; }

		public bool LockCamera { get; set; }

		/// <summary>
		/// Callbacks are queued in order and RunTransitionCallbacks runs each one once, the next
		/// time a scene transition ends on the Map scene, then empties the list.
		/// </summary>
		public void CallAfterExitingRoom(Action callback)
		{
			this._onExitRoomCallbacks.Add(callback);
		}

		public void Initialize(bool gameWasLoaded)
		{
			// The Lua StartCombat function only records the request in PrepareStartCombat; the
			// fight itself begins in OnConversationEnd once the dialogue closes.
			Lua.Environment.Register("StartCombat", new LuaFunc(this.PrepareStartCombat));
			this.IsInCombat = false;
			this._mapView = GameManager.Instance.MapView;
			this._playerView = UnityEngine.Object.Instantiate<GameObject>(this.playerViewPrefab).GetComponent<PlayerView>();
			this._mainCamera = Camera.main;
			MapTile mapTile = null;
			// Prefers the first unlocked landing tile; when none is unlocked it falls back to the
			// first landing tile of any kind.
			List<MapTile> unlockedLandingTiles = this._mapView.Map.GetUnlockedLandingTiles();
			if (unlockedLandingTiles != null && unlockedLandingTiles.Count > 0)
			{
				mapTile = unlockedLandingTiles[0];
			}
			if (mapTile == null)
			{
				mapTile = this._mapView.Map.GetLandingTiles()[0];
				if (mapTile == null)
				{
					Debug.Log("No landing tile");
					return;
				}
			}
			Vector2i vector2i = mapTile.Position;
			// A loaded game resumes at the saved map position unless a new map is being started.
			// The flag is consumed here, so a later Initialize goes back to the landing tile.
			if (!this.StartingNewMap && gameWasLoaded)
			{
				vector2i = GameManager.State.MapPosition;
			}
			this.StartingNewMap = false;
			// A saved position that no longer names a tile on this map falls back to the landing
			// tile and is logged as an error.
			if (this._mapView.Map.GetTile(vector2i) == null)
			{
				Debug.LogError("Invalid start position after load: " + vector2i);
				vector2i = mapTile.Position;
			}
			GameManager.State.MapPosition = vector2i;
			// The camera starts fully zoomed in, at the smallest orthographic size Update's zoom
			// clamp allows.
			this._mainCamera.orthographicSize = this.cameraSizeMin;
			this._playerView.Initialize();
			this._playerView.Move(this._mapView.TileToWorldPosition(vector2i), null);
			this.MoveCamera(this._playerView.transform.position, false);
			this.Position = vector2i;
			this._currentTile = this._mapView.Map.GetTile(vector2i);
			UIManager.Instance.OnScanButton += new Action(this.OnScanButtonClicked);
			UIManager.Instance.OnWaitButton += new Action(this.OnWaitButtonClicked);
			this._pathController = base.GetComponent<PathController>();
			this._pathController.SetMapView(this._mapView);
			this._pathfinder = new TileMapPathfinder(this._mapView.Map);
			this._pathController.SetPathFinder(this._pathfinder);
			this._lowEnergyBark = base.GetComponentInChildren<LowEnergyBark>();
			// Loading keeps Update's state switch from handling Standing input until GameManager
			// raises OnGameStarted.
			this._pawnState = ExplorationState.Loading;
			DialogueLua.SetVariable("LandingBarkShown", LuaBoolean.False);
			// Update returns at once until this flag is set, so input is ignored while the fields
			// above are still being filled.
			this._isInitialized = true;
			Events.OnOutOfEnergyStatusChanged += new Action<bool>(this.OnOutOfEnergy);
			GameManager.Instance.OnGameStarted += new Action(this.OnGameStarted);
			GameSceneManager.Instance.OnSceneTransitionEnded += new Action<ActiveScene>(this.RunTransitionCallbacks);
		}

		/// <summary>
		/// Runs once: it moves the pawn to Standing, takes the first safe save and then
		/// unsubscribes itself.
		/// </summary>
		private void OnGameStarted()
		{
			this._pawnState = ExplorationState.Standing;
			this.MakeSafeSave();
			GameManager.Instance.OnGameStarted -= new Action(this.OnGameStarted);
		}

		/// <summary>
		/// On a landing tile, the tile is flagged Scanned. On the ship's first visit (VisitCount 0
		/// or 1) its neighbours within radius 1 are also scanned, without the discovery sound. The
		/// current tile always ends up explored.
		/// </summary>
		public void InitializeMap()
		{
			if (this._currentTile.GetContentData<LandingTileData>() != null)
			{
				this._currentTile.SetStatusFlag(MapTile.StatusFlags.Scanned, true);
				if (GameManager.Instance.CurrentShip.Info.VisitCount <= 1)
				{
					base.StartCoroutine(this.ScanSurroundingHexes(this._currentTile, 1, false));
				}
			}
			this._mapView.RefreshTileColors();
			this.SetTileExplored(this._currentTile);
		}

		public void StartLandingSelection()
		{
			Debug.Log("start landing");
			// PreLanding hides the pawn and disables the scanner buttons and top menu;
			// LandingTileSelected turns all of them back on.
			this._pawnState = ExplorationState.PreLanding;
			this._mapView.UpdateTileCoverage();
			this._mapView.RefreshTileColors();
			UIManager.Instance.EnableScannerButtons(false);
			UIManager.Instance.EnableTopMenu(false);
			this._playerView.gameObject.SetActive(false);
			// The unlocked landing tiles are copied into an array so that the same set is flagged
			// here and offered to the picker.
			MapTile[] landingTiles = this._mapView.Map.GetUnlockedLandingTiles().ToArray<MapTile>();
			foreach (MapTile mapTile in landingTiles)
			{
				mapTile.SetStatusFlag(MapTile.StatusFlags.Scanned, true);
			}
			string text = string.Format("<color=#beb4b4>{0}</color>", Localize.GetText("UI/SelectLandingZone", Localize.TextTable.Default));
			// A picked tile first brings up the loading screen and is only applied in
			// LandingTileSelected through the screen's callback.
			UIManager.TilePicker.PickTile(landingTiles, text, delegate(MapTile tile)
			{
				GameSceneManager.Instance.ShowLoadingScreen(true, delegate
				{
					this.LandingTileSelected(tile);
				}, 0.5f);
			}, true);
			// Zooms out to GetMaxCameraSize and centres on the middle of the clamped camera
			// bounds, so the whole map is in view while picking.
			this._mainCamera.orthographicSize = this.GetMaxCameraSize();
			this.MoveCamera(this.GetCameraBounds().center, false);
		}

		/// <summary>
		/// Scans the tile for one turn, then starts the ring scan out to distance. A position that
		/// has no tile is ignored.
		/// </summary>
		public void ScanTile(Vector2i position, int distance)
		{
			MapTile tile = this._mapView.Map.GetTile(position);
			if (tile != null)
			{
				this.ScanTile(tile, 1);
				base.StartCoroutine(this.ScanSurroundingHexes(tile, distance, true));
			}
		}

		/// <summary>
		/// Static so that other code can ask without holding a controller. With no active player it
		/// returns the debug condition set on GameSceneManager, or None.
		/// </summary>
		public static MapTile.StatusFlags GetRoomCondition()
		{
			if (GameManager.Player != null)
			{
				MapTile currentTile = GameManager.Player.CurrentTile;
				if (currentTile == null)
				{
					return MapTile.StatusFlags.None;
				}
				return GameManager.Instance.CurrentShip.GetRoomConditions(currentTile);
			}
			else
			{
				if (GameSceneManager.Instance.debugRoomCondition != MapTile.StatusFlags.None)
				{
					return GameSceneManager.Instance.debugRoomCondition;
				}
				return MapTile.StatusFlags.None;
			}
		}

		public static bool RoomHasCondition(MapTile.StatusFlags flags)
		{
			// True when any of the given flags is present; for example, asking for
			// Radiation|Sandstorm is true in a room with only Sandstorm.
			return (PlayerController.GetRoomCondition() & flags) != MapTile.StatusFlags.None;
		}

		private void SetScanButtonStatus()
		{
			// Magnetic interference disables both scan buttons, unless hazard protection still has
			// turns left.
			if (!PlayerController.RoomHasCondition(MapTile.StatusFlags.MagneticInterference) || GameManager.State.HazardProtectionDuration > 0)
			{
				UIManager.Instance.scanButton.interactable = true;
				UIManager.Instance.focusedScanButton.interactable = true;
				return;
			}
			UIManager.Instance.scanButton.interactable = false;
			UIManager.Instance.focusedScanButton.interactable = false;
		}

		private void OnDisable()
		{
			// Undoes the Lua and event registrations made in Initialize; the scene manager may
			// already be gone at teardown, hence the HasInstance check.
			Lua.UnregisterFunction("StartCombat");
			Events.OnOutOfEnergyStatusChanged -= new Action<bool>(this.OnOutOfEnergy);
			if (GameSceneManager.HasInstance)
			{
				GameSceneManager.Instance.OnSceneTransitionEnded -= new Action<ActiveScene>(this.RunTransitionCallbacks);
			}
		}

		private void OnOutOfEnergy(bool outOfEnergy)
		{
			// Running out of energy drops every character's shields to 0 and counts the event;
			// getting energy back refills each character's shields to MaxShields.
			if (outOfEnergy)
			{
				UIManager.Instance.ShowOutOfEnergyHint(true);
				using (List<Character>.Enumerator enumerator = GameManager.State.Characters.GetEnumerator())
				{
					while (enumerator.MoveNext())
					{
						enumerator.Current.Shields = 0;
					}
				}
				GameManager.State.NumOutOfEnergy++;
				return;
			}
			UIManager.Instance.ShowOutOfEnergyHint(false);
			using (List<Character>.Enumerator enumerator = GameManager.State.Characters.GetEnumerator())
			{
				while (enumerator.MoveNext())
				{
					Character character = enumerator.Current;
					character.Shields = character.MaxShields;
				}
			}
		}

		/// <summary>
		/// Each call removes the configured percentage of MaxHealth from every character. For
		/// example, MaxHealth 50 at 10% loses 5 per step. If nobody is left above 0 health,
		/// GameOver(true) is called.
		/// </summary>
		private void OutOfEnergyHealthDrain()
		{
			int aliveCount = 0;
			using (List<Character>.Enumerator enumerator = GameManager.State.Characters.GetEnumerator())
			{
				while (enumerator.MoveNext())
				{
					Character character = enumerator.Current;
					character.Health -= Stats.RoundToInt((float)character.MaxHealth * (GameManager.Config.outOfEnergyHealthDrainPercentage / 100f));
					if (character.Health > 0)
					{
						aliveCount++;
					}
				}
			}
			if (aliveCount == 0)
			{
				GameManager.Instance.GameOver(true);
			}
		}

		/// <summary>
		/// Returns whether anyone is alive; with no living crew it calls GameOver(false) before
		/// returning false.
		/// </summary>
		public bool CheckCrewHealthGameOver()
		{
			int livingCount = Enumerable.Count<Character>(GameManager.State.Characters, (Character c) => c.Health > 0);
			if (livingCount == 0)
			{
				GameManager.Instance.GameOver(false);
			}
			return livingCount > 0;
		}

		/// <summary>
		/// Locks the UI and lets the cancel input stop the clock for the whole run. Both are undone
		/// only after the clock stops.
		/// </summary>
		private IEnumerator AdvanceTime(int numTicks)
		{
			UIManager.Instance.Lock();
			InputManager.Instance.onCancel += new Action(GameManager.Clock.Cancel);
			GameManager.Clock.Run(numTicks, null);
			while (GameManager.Clock.IsRunning)
			{
				yield return null;
			}
			InputManager.Instance.onCancel -= new Action(GameManager.Clock.Cancel);
			UIManager.Instance.Unlock();
			yield break;
		}

		/// <summary>
		/// Sets Stopping rather than Stopped: a running MovePath sees that it is no longer Moving,
		/// breaks its loop and sets Stopped itself when it finishes.
		/// </summary>
		public void StopMoving()
		{
			UIManager.Instance.ShowMoveHint(false);
			this._moveState = PlayerController.MovementState.Stopping;
			this._pathController.RemoveAllFromPath(ref this._mapPath);
			this._isEnteringRoom = false;
			this.ResetCameraTarget();
			UIManager.Instance.EnableScannerButtons(true);
			this.SetScanButtonStatus();
		}

		/// <summary>
		/// Forces Stopped immediately, for callers that must not wait for the coroutine to wind
		/// down.
		/// </summary>
		public void FullStop()
		{
			this.StopMoving();
			this._moveState = PlayerController.MovementState.Stopped;
		}

		private void OnCancelButton()
		{
			// The cancel input only acts on an active walk; paused or stopping moves are left
			// alone.
			if (this._moveState == PlayerController.MovementState.Moving)
			{
				this.StopMoving();
			}
		}

		public void PauseMoving()
		{
			this._moveState = PlayerController.MovementState.Paused;
		}

		public void ResumeMoving()
		{
			// Only a paused move resumes, so this cannot restart a stopped or stopping walk.
			if (this._moveState == PlayerController.MovementState.Paused)
			{
				this._moveState = PlayerController.MovementState.Moving;
			}
		}

		private void Update()
		{
			// The checks run in order: not initialized, a conversation, a locked camera, a scene
			// transition or another scene, then the crew UI or quest log. Any one of them skips
			// all input and camera work for this frame.
			if (!this._isInitialized)
			{
				return;
			}
			if (DialogueManager.IsConversationActive)
			{
				return;
			}
			if (this.LockCamera || GameSceneManager.Instance.IsInTransition || GameSceneManager.Instance.ActiveScene != ActiveScene.Map)
			{
				return;
			}
			if (UIManager.Instance.CrewUI.IsVisible || UIManager.Instance.IsQuestLogVisible)
			{
				return;
			}
			// F9 snaps the camera back onto the pawn, still clamped to the map bounds.
			if (Input.GetKeyDown(KeyCode.F9))
			{
				this.MoveCamera(this._playerView.transform.position, false);
			}
			// While a tile picker (landing or retreat) is open, only scrolling and zooming are
			// handled; path building and camera following wait until it closes.
			if (UIManager.TilePicker.IsActive)
			{
				this.CheckMapScroll();
				this.CheckZoomInput();
				return;
			}
			switch (this._pawnState)
			{
			case ExplorationState.Standing:
			{
				if (!EventSystem.current.IsPointerOverGameObject())
				{
					MapTile tileUnderMouseCursor = this.GetTileUnderMouseCursor();
					if (tileUnderMouseCursor != null)
					{
						this._pathController.UpdateCurrentTile(this._currentTile);
						// Hovering a visible, locked habitation tile shows the energy-usage popup
						// for that tile.
						if (tileUnderMouseCursor.IsVisible() && tileUnderMouseCursor.HasStatus(MapTile.StatusFlags.Locked) && tileUnderMouseCursor.GetContents<HabitationTile>(0) != null)
						{
							UIManager.Instance.energyUsagePopUp.SetText("");
							UIManager.Instance.energyUsagePopUp.SetTile(tileUnderMouseCursor);
							UIManager.Instance.energyUsagePopUp.Show(true);
						}
						// Hovering another tile rebuilds the planned path through PathController;
						// hovering the pawn's own tile hides the popup, and Select there enters
						// the room generated for that tile.
						if (this._currentTile.Position != tileUnderMouseCursor.Position)
						{
							this._mapPath = this._pathController.MakePath(tileUnderMouseCursor, this._mapPath);
						}
						else
						{
							UIManager.Instance.energyUsagePopUp.Show(false);
							if (InputManager.MapActions.Select.WasPressed)
							{
								GameSceneManager.Instance.TransitionToGeneratedRoom(this._currentTile.Position, null);
							}
						}
					}
					else
					{
						UIManager.Instance.energyUsagePopUp.Show(false);
					}
				}
				// As soon as a planned path exists and AlternativeAction is not held, the path is
				// confirmed and walked. The coroutine reference keeps a second MovePath from
				// starting while one is running.
				if (!InputManager.Actions.AlternativeAction && this._mapPath.Count > 0)
				{
					this._mapView.ClearPath();
					this._mapView.ChangeHighlightPathToConfirmed();
					this._mapView.BlinkTile(this._mapPath[0]);
					if (this._movePathRoutine == null)
					{
						this._movePathRoutine = base.StartCoroutine(this.MovePath(this._mapPath));
					}
					this._pawnState = ExplorationState.Moving;
				}
				// The scan shortcut obeys the button's interactable state, so magnetic
				// interference blocks it just as it blocks the click.
				if (InputManager.MapActions.Scan.WasPressed && UIManager.Instance.scanButton.interactable)
				{
					this.OnScanButtonClicked();
				}
				this.CheckUnderlyingIcon(true);
				break;
			}
			// While walking, a second Select on the goal tile is latched in _isEnteringRoom. Once
			// the walk reaches Stopped, the unwalked path is trimmed and, if the latch is set, the
			// room is entered.
			case ExplorationState.Moving:
			{
				this.CheckUnderlyingIcon(false);
				this._pathController.UpdateCurrentTile(this._currentTile);
				this._mapView.ReturnColorToNormal(this._currentTile);
				if (!this._isEnteringRoom)
				{
					this._isEnteringRoom = this.DoubleClickEnterRoom(this._isEnteringRoom);
				}
				if (this._moveState == PlayerController.MovementState.Stopped)
				{
					// _movedPath holds the tiles left behind during this walk; it is emptied here
					// so the next walk starts fresh.
					this._pathController.RemoveCurrentTileFromPath(this._currentTile, this._movedPath, ref this._mapPath);
					this._movedPath.Clear();
					if (this._isEnteringRoom)
					{
						GameSceneManager.Instance.TransitionToGeneratedRoom(this._currentTile.Position, null);
						this._isEnteringRoom = false;
					}
					this._pawnState = ExplorationState.Standing;
				}
				break;
			}
			}
			// Camera following, scrolling and zooming run after the state switch every frame that
			// reaches this point.
			this.CameraFollow();
			this.CheckMapScroll();
			this.CheckZoomInput();
		}

		/// <summary>
		/// Places the pawn on the chosen tile, re-enables the UI, and asks GameManager to start
		/// from the room. The Landing state lasts until FinishLanding runs on the next transition
		/// end.
		/// </summary>
		private void LandingTileSelected(MapTile landing)
		{
			this._pawnState = ExplorationState.Landing;
			AudioManager.PlayUISound("Recharging Energy", false);
			foreach (MapTile mapTile in this._mapView.Map.GetUnlockedLandingTiles())
			{
				this._mapView.FlashTile(mapTile, false, null);
			}
			Vector2i position = landing.Position;
			GameManager.State.MapPosition = position;
			this._mainCamera.orthographicSize = this.cameraSizeMin;
			this._playerView.gameObject.SetActive(true);
			this._playerView.Move(this._mapView.TileToWorldPosition(position), null);
			this.MoveCamera(this._playerView.transform.position, false);
			this.Position = position;
			this._currentTile = landing;
			this.InitializeMap();
			this._mapView.UpdateIcons();
			UIManager.Instance.EnableScannerButtons(true);
			this.SetScanButtonStatus();
			UIManager.Instance.EnableTopMenu(true);
			// FinishLanding unsubscribes itself, so it handles exactly one transition end.
			GameSceneManager.Instance.OnSceneTransitionEnded += new Action<ActiveScene>(this.FinishLanding);
			GameManager.Instance.StartFromRoom();
		}

		private void FinishLanding(ActiveScene scene)
		{
			GameSceneManager.Instance.OnSceneTransitionEnded -= new Action<ActiveScene>(this.FinishLanding);
			this._pawnState = ExplorationState.Standing;
		}

		/// <summary>
		/// While standing, the pawn's sprite alternates visibility with the tile's icon renderer,
		/// which is looked up once and cached. When that tile's loot is cleared the alternation
		/// stops. While moving, the alternation is stopped and the cache cleared, so the next tile
		/// is looked up again.
		/// </summary>
		private void CheckUnderlyingIcon(bool isActive)
		{
			if (isActive)
			{
				if (this._currentTile.Contents != null)
				{
					if (this._underlyingIconSpriteRenderer == null)
					{
						TileIcon icon = this._currentTile.GetContents<TileIcon>(0);
						if (icon != null)
						{
							this._underlyingIconSpriteRenderer = icon.ReturnSpriteRenderer();
							this._playerView.VisibilitySwitchingOn(this._underlyingIconSpriteRenderer, null);
							return;
						}
						this._playerView.ResetPlayerIcon();
						return;
					}
					else
					{
						LootSpawn lootSpawn = this._currentTile.GetContents<LootSpawn>(0);
						if (lootSpawn != null && lootSpawn.IsCleared)
						{
							this._playerView.KillVisibilitySwitching(this._underlyingIconSpriteRenderer);
							return;
						}
					}
				}
			}
			else if (this._underlyingIconSpriteRenderer != null)
			{
				this._playerView.KillVisibilitySwitching(this._underlyingIconSpriteRenderer);
				this._underlyingIconSpriteRenderer = null;
			}
		}

		public MapTile GetTileUnderMouseCursor()
		{
			// Converts the cursor to world space and then to tile coordinates; the result is null
			// when the cursor is off the map.
			Vector3 cursorWorldPosition = Camera.main.ScreenToWorldPoint(InputManager.Instance.CursorPosition);
			Vector2i tilePosition = this._mapView.WorldToTilePosition(cursorWorldPosition);
			return this._mapView.Map.GetTile(tilePosition);
		}

		/// <summary>
		/// Returns true only when Select is pressed during a walk while the cursor is on the path's
		/// goal tile; otherwise the passed value is returned unchanged.
		/// </summary>
		private bool DoubleClickEnterRoom(bool isDoubleClick)
		{
			MapTile tile = this.GetTileUnderMouseCursor();
			if (this._mapPath.Count > 0 && !this._isEnteringRoom && InputManager.MapActions.Select.WasPressed)
			{
				isDoubleClick = this._pathController.IsThisGoalTile(tile);
			}
			return isDoubleClick;
		}

		private Rect GetCameraBounds()
		{
			Rect result = default(Rect);
			Vector2 padding = new Vector2(6f, 6f);
			Rect bounds = this._mapView.Map.Bounds;
			Rect rect = default(Rect);
			rect.min = this._mapView.TileToWorldPosition(new Vector2i(bounds.min));
			rect.max = this._mapView.TileToWorldPosition(new Vector2i(bounds.max));
			// The camera half-extents in world units are the orthographic size times the aspect
			// ratio, and the orthographic size. panelWidth reserves the part of the screen covered
			// by a 356-pixel panel on the reference resolution.
			Vector2 viewSize = new Vector2(this._mainCamera.orthographicSize * this._mainCamera.aspect, this._mainCamera.orthographicSize);
			float panelWidth = viewSize.x * (356f / UIHelpers.ScaledResolution().x);
			// The map rectangle is widened by 6 world units of padding, shrunk by half the view on
			// each axis, and shifted right by panelWidth. Example: size 5, aspect 1.6 and a scaled
			// width of 1920 give viewSize (8, 5) and panelWidth of about 1.48.
			result.min = rect.min - padding + new Vector2(viewSize.x / 2f + panelWidth, viewSize.y / 2f);
			result.max = rect.max + padding - new Vector2(viewSize.x / 2f - panelWidth, viewSize.y / 2f);
			return result;
		}

		/// <summary>
		/// Clamping against the bounds for the current zoom keeps the view over the map on every
		/// camera move.
		/// </summary>
		private Vector3 ClampCameraPosition(Vector3 pos)
		{
			Rect cameraBounds = this.GetCameraBounds();
			pos.x = Mathf.Clamp(pos.x, cameraBounds.min.x, cameraBounds.max.x);
			pos.y = Mathf.Clamp(pos.y, cameraBounds.min.y, cameraBounds.max.y);
			return pos;
		}

		/// <summary>
		/// Example: a map 20 tiles high with tile size 1 gives 20 × 1 × 1.25 / 2 = 12.5, which is
		/// both the zoom ceiling and the landing-selection zoom.
		/// </summary>
		private float GetMaxCameraSize()
		{
			return this._mapView.Map.Bounds.size.y * this._mapView.MapMesh.GetTileSize() * 1.25f / 2f;
		}

		/// <summary>
		/// Only works in the map UI state.
		/// </summary>
		private void CheckZoomInput()
		{
			if (UIManager.HasInstance && UIManager.Instance.State != UIManager.UIState.Map)
			{
				return;
			}
			float cameraSize = this._mainCamera.orthographicSize;
			if (InputManager.MapActions.Zoom.Value != 0f)
			{
				// Trigger zoom is scaled by deltaTime, so it changes the size smoothly while held.
				cameraSize -= InputManager.MapActions.Zoom.Value * this.triggerZoomSensitivity * Time.deltaTime;
			}
			else if (InputManager.MapActions.ZoomWheel.Value != 0f && !EventSystem.current.IsPointerOverGameObject())
			{
				// The wheel applies a fixed step per frame and is ignored while the pointer is
				// over UI.
				cameraSize -= InputManager.MapActions.ZoomWheel.Value * this.zoomSensitivity;
			}
			cameraSize = Mathf.Clamp(cameraSize, this.cameraSizeMin, this.GetMaxCameraSize());
			this._mainCamera.orthographicSize = cameraSize;
			// The bounds depend on the orthographic size, so the position is clamped again after
			// every zoom change.
			this._mainCamera.transform.position = this.ClampCameraPosition(this._mainCamera.transform.position);
		}

		private void MoveCamera(Vector3 position, bool animated = true)
		{
			// The camera sits 10 units back along z from the target, then is clamped to the
			// bounds. Animated moves take a 1.5 second DOTween.
			Vector3 targetPosition = position - Vector3.forward * 10f;
			targetPosition = this.ClampCameraPosition(targetPosition);
			if (animated)
			{
				this._mainCamera.transform.DOMove(targetPosition, 1.5f, false).SetEase(Ease.InOutSine);
				return;
			}
			this._mainCamera.transform.position = targetPosition;
		}

		/// <summary>
		/// Eases the first leg in, the last leg out and the middle legs linearly; last is a count,
		/// so the final leg is index last - 1. Durations scale with AnimationSpeed.
		/// </summary>
		private void MoveCamera(Vector3 position, int index, int last, bool animated = true)
		{
			Vector3 targetPosition = position - Vector3.forward * 10f;
			targetPosition = this.ClampCameraPosition(targetPosition);
			if (animated)
			{
				if (index == 0)
				{
					this._mainCamera.transform.DOMove(targetPosition, 1f * this.AnimationSpeed, false).SetEase(Ease.InSine);
					return;
				}
				if (index == last - 1)
				{
					this._mainCamera.transform.DOMove(targetPosition, 1f * this.AnimationSpeed, false).SetEase(Ease.OutSine);
					return;
				}
				this._mainCamera.transform.DOMove(targetPosition, 0.5f * this.AnimationSpeed, false).SetEase(Ease.Linear);
				return;
			}
			else
			{
				this._mainCamera.transform.position = targetPosition;
			}
		}

		/// <summary>
		/// Pans the camera only when the target leaves a dead zone around the camera position. The
		/// pan is smoothed with SmoothDamp over about one second, and the target is dropped once
		/// the camera is within 0.1 units of where it should be.
		/// </summary>
		private void CameraFollow()
		{
			if (this._cameraTarget == null)
			{
				return;
			}
			Vector3 position = this._mainCamera.transform.position;
			float viewWidth = this._mainCamera.orthographicSize * this._mainCamera.aspect;
			float viewHeight = this._mainCamera.orthographicSize;
			// Example: size 5 and aspect 2 give viewWidth 10; with a margin x of 0.2, minX = pos.x
			// − 5 + 1 = pos.x − 4.
			float minX = position.x - viewWidth / 2f + viewWidth * this.followCameraMargins.x * 0.5f;
			float maxX = position.x + viewWidth / 2f - viewWidth * this.followCameraMargins.x * 0.5f;
			float minY = position.y - viewHeight / 2f + viewHeight * this.followCameraMargins.y * 0.5f;
			float maxY = position.y + viewHeight / 2f - viewHeight * this.followCameraMargins.y * 0.5f;
			Vector2 value = this._cameraTarget.Value;
			Vector3 targetPosition = this._mainCamera.transform.position;
			if (minX > value.x)
			{
				targetPosition.x -= minX - value.x;
			}
			else if (maxX < value.x)
			{
				targetPosition.x += value.x - maxX;
			}
			if (minY > value.y)
			{
				targetPosition.y -= minY - value.y;
			}
			else if (maxY < value.y)
			{
				targetPosition.y += value.y - maxY;
			}
			this._mainCamera.transform.position = Vector3.SmoothDamp(this._mainCamera.transform.position, targetPosition, ref this._cameraVelocity, 1f);
			if (Vector3.Distance(this._mainCamera.transform.position, targetPosition) < 0.1f)
			{
				this.ResetCameraTarget();
			}
		}

		/// <summary>
		/// The inputs are tried in order: gamepad look, then a held map drag, then edge scrolling.
		/// Each one cancels camera following so the pan is not pulled back.
		/// </summary>
		private void CheckMapScroll()
		{
			if (this._moveState == PlayerController.MovementState.Paused)
			{
				return;
			}
			if (!GameManager.Instance.WindowHasFocus)
			{
				return;
			}
			if (UIManager.HasInstance && UIManager.Instance.State != UIManager.UIState.Map)
			{
				return;
			}
			Vector2 value = InputManager.MapActions.Look.Value;
			if (value != Vector2.zero)
			{
				this.MoveCamera((Vector3)((Vector2)this._mainCamera.transform.position + value * this.stickScrollSensitivity * Time.deltaTime), false);
				this.ResetCameraTarget();
				return;
			}
			if (InputManager.MapActions.ScrollMap.IsPressed)
			{
				this.MoveCamera((Vector3)((Vector2)this._mainCamera.transform.position + InputManager.Instance.MouseDelta * this.mouseScrollSensitivity * Time.deltaTime), false);
				this.ResetCameraTarget();
				return;
			}
			if (!GameManager.Settings.GetBool("Game/Edge Scrolling"))
			{
				return;
			}
			// With a mouse, edge scrolling stops while the pointer is over an active object that
			// has an EdgeScrollingBlocker or a Button.
			if (!InputManager.Instance.IsControllerActive)
			{
				if (EventSystem.current.IsPointerOverGameObject())
				{
					PointerEventData pointerEventData = new PointerEventData(EventSystem.current);
					pointerEventData.position = Input.mousePosition;
					List<RaycastResult> raycastResults = new List<RaycastResult>();
					EventSystem.current.RaycastAll(pointerEventData, raycastResults);
					if (raycastResults.Count > 0)
					{
						using (List<RaycastResult>.Enumerator enumerator = raycastResults.GetEnumerator())
						{
							while (enumerator.MoveNext())
							{
								RaycastResult raycastResult = enumerator.Current;
								if (raycastResult.gameObject.activeSelf)
								{
									if (raycastResult.gameObject.GetComponent<EdgeScrollingBlocker>() != null || raycastResult.gameObject.GetComponent<Button>() != null)
									{
										return;
									}
								}
							}
						}
					}
				}
			}
			Vector2 cursorPosition = InputManager.Instance.CursorPosition;
			// Example: a 1920-pixel width at 5% gives edgeWidth 96. A cursor at x = 48 gives
			// maxEdgeScrollSpeed.x × (48 − 96) / 96, which is half speed to the left.
			float edgeWidth = (float)Screen.width * this.edgeScrollAreaPct.x / 100f;
			float edgeHeight = (float)Screen.height * this.edgeScrollAreaPct.y / 100f;
			Vector2 scrollVelocity = Vector2.zero;
			cursorPosition.x = Mathf.Clamp(cursorPosition.x, 0f, (float)Screen.width);
			cursorPosition.y = Mathf.Clamp(cursorPosition.y, 0f, (float)Screen.height);
			if (cursorPosition.x < edgeWidth)
			{
				scrollVelocity.x = this.maxEdgeScrollSpeed.x * ((cursorPosition.x - edgeWidth) / edgeWidth);
			}
			else if (cursorPosition.x > (float)Screen.width - edgeWidth)
			{
				scrollVelocity.x = this.maxEdgeScrollSpeed.x * Mathf.Clamp01((cursorPosition.x - ((float)Screen.width - edgeWidth)) / edgeWidth);
			}
			if (cursorPosition.y < edgeHeight)
			{
				scrollVelocity.y = this.maxEdgeScrollSpeed.y * ((cursorPosition.y - edgeHeight) / edgeHeight);
			}
			else if (cursorPosition.y > (float)Screen.height - edgeHeight / 4f)
			{
				scrollVelocity.y = this.maxEdgeScrollSpeed.y * Mathf.Clamp01((cursorPosition.y - ((float)Screen.height - edgeHeight / 4f)) / (edgeHeight / 4f));
			}
			if (scrollVelocity != Vector2.zero)
			{
				// scrollVelocity is in world units per second, turned into this frame's step by
				// deltaTime.
				this.MoveCamera((Vector3)((Vector2)this._mainCamera.transform.position + scrollVelocity * Time.deltaTime), false);
				this.ResetCameraTarget();
			}
		}

		/// <summary>
		/// Scans only while stopped, without unprotected magnetic interference, and with enough
		/// energy. It spends the energy and then scans out to the state's scan radius around the
		/// pawn.
		/// </summary>
		private void OnScanButtonClicked()
		{
			if (this._moveState != PlayerController.MovementState.Stopped)
			{
				return;
			}
			if (PlayerController.RoomHasCondition(MapTile.StatusFlags.MagneticInterference) && GameManager.State.HazardProtectionDuration <= 0)
			{
				return;
			}
			int scanEnergyCost = GameManager.State.GetScanEnergyCost();
			if (!GameManager.State.EnergyAvailable(scanEnergyCost))
			{
				return;
			}
			AudioManager.PlayUISound("Scan", false);
			GameManager.State.UseEnergyRaw(GameManager.State.GetScanEnergyCost(), true, false);
			base.StartCoroutine(this.ScanSurroundingHexes(this._currentTile, GameManager.State.GetScanRadius(), true));
		}

		private void OnWaitButtonClicked()
		{
			if (this._moveState != PlayerController.MovementState.Stopped)
			{
				return;
			}
			// Waiting costs half the move cost, rounded by Stats.RoundToInt and passed through
			// GetEnergyCost.
			int baseCost = Stats.RoundToInt((float)GameManager.State.GetMoveEnergyCost() / 2f);
			int energyCost = GameManager.State.GetEnergyCost(baseCost, 0f);
			if (!GameManager.State.EnergyAvailable(energyCost))
			{
				return;
			}
			base.StartCoroutine(this.WaitOneTurn(energyCost));
		}

		/// <summary>
		/// Skips the stopped and energy checks that the wait button does.
		/// </summary>
		public void Wait(int energyCost)
		{
			base.StartCoroutine(this.WaitOneTurn(energyCost));
		}

		/// <summary>
		/// Marks the pawn Moving and locks the UI for one player turn of clock ticks. If the clock
		/// moved the pawn, it teleports there and waits for the animation, then unlocks and
		/// finishes the turn.
		/// </summary>
		private IEnumerator WaitOneTurn(int energy)
		{
			UIManager.Instance.EnableScannerButtons(false);
			GameManager.State.UseEnergy(energy, 0f, true);
			this._moveState = PlayerController.MovementState.Moving;
			UIManager.Instance.Lock();
			GameManager.Clock.Run(GameManager.Config.ticksPerPlayerTurn, null);
			while (GameManager.Clock.IsRunning)
			{
				yield return null;
			}
			if (GameManager.State.MapPosition != this.Position)
			{
				this.Teleport(this._mapView.Map.GetTile(GameManager.State.MapPosition));
				while (this._playerView.IsMoving)
				{
					yield return null;
				}
			}
			UIManager.Instance.Unlock();
			UIManager.Instance.EnableScannerButtons(true);
			this.SetScanButtonStatus();
			this._moveState = PlayerController.MovementState.Stopped;
			this.TurnComplete();
			this._mapView.UpdateTileCoverage();
			this._mapView.RefreshTileColors();
			this._mapView.UpdateIcons();
			yield break;
		}

		/// <summary>
		/// Clears each planned tile's highlight before emptying the list.
		/// </summary>
		private void ClearPath()
		{
			using (List<MapTile>.Enumerator enumerator = this._mapPath.GetEnumerator())
			{
				while (enumerator.MoveNext())
				{
					enumerator.Current.HighlightColor = null;
				}
			}
			this._mapPath.Clear();
		}

		private void DrawPath()
		{
			using (List<MapTile>.Enumerator enumerator = this._mapPath.GetEnumerator())
			{
				while (enumerator.MoveNext())
				{
					MapTile mapTile = enumerator.Current;
					this._mapView.Map.SetHighlightColors(mapTile.Position, new Color?(this._mapView.TileColors.highlighted), null);
				}
			}
		}

		/// <summary>
		/// Builds a spline through the world positions of the path's tiles; UpdateCameraTarget
		/// samples it.
		/// </summary>
		private void SetCameraPath(List<MapTile> path)
		{
			this._cameraPath = new CatmullRomSpline(path.Select((MapTile t) => (Vector2)this._mapView.TileToWorldPosition(t.Position)).ToList<Vector2>(), false);
		}

		/// <summary>
		/// The distance is a fraction of the path; MovePath passes nextTileIndex / path.Count,
		/// which is 0, 0.25, 0.5 and 0.75 on a four-tile path.
		/// </summary>
		private void UpdateCameraTarget(float distance)
		{
			this._cameraTarget = new Vector2?(this._cameraPath.GetPoint(distance));
		}

		private void ResetCameraTarget()
		{
			// Zeroing the velocity keeps SmoothDamp from carrying momentum into the next follow.
			this._cameraTarget = null;
			this._cameraVelocity = Vector2.zero;
		}

		/// <summary>
		/// Walks the path one tile per clock turn, with the UI locked. It ends when the goal is
		/// reached, the path is used up, or _moveState leaves Moving. The cleanup after the loop
		/// always runs, resetting speed, hints, cancel input, UI and the coroutine reference.
		/// </summary>
		private IEnumerator MovePath(List<MapTile> path)
		{
			this._moveState = PlayerController.MovementState.Moving;
			int nextTileIndex = 0;
			UIManager.Instance.Lock();
			UIManager.Instance.EnableScannerButtons(false);
			InputManager.Instance.onCancel += new Action(this.OnCancelButton);
			MapTile goalTile = path[path.Count - 1];
			this.SetCameraPath(path);
			// The safe save is taken before any energy is spent on this walk.
			this.MakeSafeSave();
			UIManager.Instance.energyUsagePopUp.Show(false);
			if (path.Count > 1)
			{
				UIManager.Instance.ShowMoveHint(true);
			}
			while (this._currentTile != goalTile && this._moveState != PlayerController.MovementState.Stopped && nextTileIndex < path.Count)
			{
				// PauseMoving holds the walk here and again after OnBeforeMoveToTile; a stop
				// requested meanwhile breaks the loop below.
				while (this._moveState == PlayerController.MovementState.Paused)
				{
					yield return null;
				}
				MapTile nextTile = path[nextTileIndex];
				nextTile.OnBeforeMoveToTile();
				while (this._moveState == PlayerController.MovementState.Paused)
				{
					yield return null;
				}
				if (this._moveState != PlayerController.MovementState.Moving)
				{
					break;
				}
				// Recorded before paying for this step, to tell whether energy ran out on this
				// step or had already run out.
				bool wasOutOfEnergy = GameManager.State.OutOfEnergy();
				// The low-energy bark can refuse the step, which fully stops the pawn without
				// spending energy.
				if (this._lowEnergyBark != null && this._lowEnergyBark.CheckMove(GameManager.State.GetMoveEnergyCost()))
				{
					this.FullStop();
					break;
				}
				GameManager.State.UseEnergy(GameManager.State.GetMoveEnergyCost(), 0f, true);
				// Spending energy can change _moveState through event handlers, so the state is
				// checked again before the pawn moves.
				if (this._moveState != PlayerController.MovementState.Moving)
				{
					break;
				}
				this._previousTile = this._currentTile;
				// Example: with 3 tiles before speedup, 0.1 per tile and a 0.5 minimum, index 3
				// gives 0.9, index 7 gives 0.5, and index 8 stays at 0.5.
				if (nextTileIndex >= this.tilesToMoveBeforeSpeedup)
				{
					this.AnimationSpeed = Mathf.Max(1f - this.speedIncreasePerTile * (float)(nextTileIndex - this.tilesToMoveBeforeSpeedup + 1), this.minSpeed);
				}
				else
				{
					this.AnimationSpeed = 1f;
				}
				this._mapView.BlinkTile(nextTile);
				// Cleared by the movement's completion callback; the loop later waits for it so
				// that the clock and the animation both finish.
				bool viewMoving = true;
				MapTile oldTile = this._currentTile;
				this._playerView.BlinkingMovement(this._mapView.TileToWorldPosition(nextTile.Position), delegate()
				{
					viewMoving = false;
				}, delegate()
				{
					this._mapView.UpdateTileOverlay(oldTile);
					this._mapView.UpdateTileOverlay(nextTile);
				});
				this.UpdateCameraTarget((float)nextTileIndex / (float)path.Count);
				this._movedPath.Add(this._currentTile);
				// The pawn's tile and the saved position change before the clock runs, so
				// clock-driven events see the new tile.
				this._currentTile = nextTile;
				this.RechargeShields();
				GameManager.State.MapPosition = this._currentTile.Position;
				this.Position = GameManager.State.MapPosition;
				GameManager.Clock.Run(GameManager.Config.ticksPerPlayerTurn, null);
				while (GameManager.Clock.IsRunning)
				{
					yield return null;
				}
				// A clock run that did not succeed ends the walk on the tile just entered.
				if (!GameManager.Clock.Success)
				{
					this.StopMoving();
					break;
				}
				while (viewMoving)
				{
					yield return null;
				}
				// If the clock moved the pawn, it teleports there instead of raising PlayerMoved
				// for the planned tile.
				if (GameManager.State.MapPosition != this.Position)
				{
					this.Teleport(this._mapView.Map.GetTile(GameManager.State.MapPosition));
					while (this._playerView.IsMoving)
					{
						yield return null;
					}
				}
				else
				{
					Events.PlayerMoved(this.Position);
				}
				this._mapView.UpdateTileCoverage();
				this._mapView.RefreshTileColors();
				this.TurnComplete();
				GameSceneManager.Instance.EnterTile(this._currentTile);
				// Entering a tile reveals tiles within the passive scan radius and marks the tile
				// explored.
				this.RevealAdjacentTiles(this._currentTile, GameManager.State.GetPassiveScanRadius());
				this.SetTileExplored(this._currentTile);
				this._mapView.RefreshTileColors();
				this._mapView.UpdateIcons();
				// Out of energy: a Powered tile restores shields; energy that ran out on this step
				// stops the walk; energy that was already gone drains health.
				if (GameManager.State.OutOfEnergy())
				{
					if (this._currentTile.HasStatus(MapTile.StatusFlags.Powered))
					{
						this.OnOutOfEnergy(false);
					}
					else if (!wasOutOfEnergy)
					{
						this.StopMoving();
					}
					else
					{
						this.OutOfEnergyHealthDrain();
					}
				}
				nextTileIndex++;
			}
			this.AnimationSpeed = 1f;
			UIManager.Instance.ShowMoveHint(false);
			InputManager.Instance.onCancel -= new Action(this.OnCancelButton);
			this._moveState = PlayerController.MovementState.Stopped;
			UIManager.Instance.EnableScannerButtons(true);
			this.SetScanButtonStatus();
			UIManager.Instance.Unlock();
			this._movePathRoutine = null;
			yield break;
		}

		/// <summary>
		/// The pawn's position, the state, exploration and EnterTile are updated only in the
		/// animation's completion callback, so they are not current until it fires. The other
		/// callback refreshes the overlays of the old and new tile.
		/// </summary>
		public void Teleport(MapTile tile)
		{
			Vector3 pos = this._mapView.TileToWorldPosition(tile.Position);
			MapTile oldTile = this._currentTile;
			this._playerView.BlinkingMovement(this._mapView.TileToWorldPosition(tile.Position), delegate()
			{
				this.Position = tile.Position;
				GameManager.State.MapPosition = this.Position;
				this._currentTile = tile;
				Events.PlayerMoved(this.Position);
				this.SetTileExplored(this._currentTile);
				this._mapView.UpdateTileCoverage();
				this._mapView.RefreshTileColors();
				GameSceneManager.Instance.EnterTile(this._currentTile);
				this.MoveCamera(pos, false);
			}, delegate()
			{
				this._mapView.UpdateTileOverlay(oldTile);
				this._mapView.UpdateTileOverlay(tile);
			});
		}

		/// <summary>
		/// A single step used by retreats. It spends move energy, locks the UI, and in the
		/// completion callback applies the move, advances State.Time and ends the turn, with the
		/// same out-of-energy handling as MovePath minus the first-step stop.
		/// </summary>
		private void MoveToTile(MapTile tile)
		{
			this._previousTile = this._currentTile;
			GameManager.State.UseEnergy(GameManager.State.GetMoveEnergyCost(), 0f, true);
			this._moveState = PlayerController.MovementState.Moving;
			UIManager.Instance.Lock();
			this._playerView.BlinkingMovement(this._mapView.TileToWorldPosition(tile.Position), delegate()
			{
				this._moveState = PlayerController.MovementState.Stopped;
				UIManager.Instance.Unlock();
				this._currentTile = tile;
				this.Position = tile.Position;
				GameManager.State.MapPosition = this.Position;
				GameManager.State.Time++;
				Events.PlayerMoved(this.Position);
				this.RechargeShields();
				this.SetScanButtonStatus();
				GameSceneManager.Instance.EnterTile(this._currentTile);
				this.SetTileExplored(this._currentTile);
				this.TurnComplete();
				if (GameManager.State.OutOfEnergy())
				{
					if (this._currentTile.HasStatus(MapTile.StatusFlags.Powered))
					{
						this.OnOutOfEnergy(false);
					}
					else
					{
						this.OutOfEnergyHealthDrain();
					}
				}
				this._mapView.RefreshTileColors();
			}, delegate()
			{
				// The overlay callback reads _currentTile, which at that point still holds the
				// tile the pawn is leaving.
				this._mapView.UpdateTileOverlay(this._currentTile);
				this._mapView.UpdateTileOverlay(tile);
			});
		}

		/// <summary>
		/// Only living characters get their shields back, and only while there is energy and no
		/// unprotected Radiation, StarBurn or Sandstorm.
		/// </summary>
		private void RechargeShields()
		{
			if (GameManager.State.OutOfEnergy())
			{
				return;
			}
			if ((PlayerController.RoomHasCondition(MapTile.StatusFlags.Radiation) || PlayerController.RoomHasCondition(MapTile.StatusFlags.StarBurn) || PlayerController.RoomHasCondition(MapTile.StatusFlags.Sandstorm)) && GameManager.State.HazardProtectionDuration <= 0)
			{
				return;
			}
			foreach (Character character in GameManager.State.Characters)
			{
				if (character.Health > 0)
				{
					character.Shields = character.MaxShields;
				}
			}
		}

		private void TurnComplete()
		{
			RoomConditions.ProcessTurn();
		}

		private void SetTileExplored(MapTile tile)
		{
			tile.Coverage = TileCoverage.Scanned;
			tile.IsExplored = true;
		}

		/// <summary>
		/// Scans outward ring by ring, pausing 1/radius seconds between rings, so a full scan takes
		/// about one second. Locked tiles are scanned but not expanded. Afterwards, hidden locked
		/// tiles next to scanned ones get a one-turn scan, and every other still-hidden neighbour
		/// is drawn as Covered.
		/// </summary>
		private IEnumerator ScanSurroundingHexes(MapTile tile, int radius, bool playDiscoverSound = true)
		{
			UIManager.Instance.EnableScannerButtons(false);
			List<MapTile> scanned = new List<MapTile>();
			List<MapTile> tiles = new List<MapTile>();
			int duration = GameManager.State.GetScanDuration();
			// Example: a base duration of 2 with radius 5 gives 4 at the centre and the first
			// ring, then 3, 2, 1 and 1 for the outer rings. A radius of 0 scans only the centre
			// and never reaches the division.
			if (radius > 3)
			{
				duration += radius - 3;
			}
			tiles.Add(tile);
			this.ScanTile(tile, duration);
			scanned.Add(tile);
			List<MapTile> nextTiles = new List<MapTile>();
			bool discover = false;
			for (int i = 1; i <= radius; i++)
			{
				nextTiles.Clear();
				using (List<MapTile>.Enumerator enumerator = tiles.GetEnumerator())
				{
					while (enumerator.MoveNext())
					{
						MapTile neighbor = enumerator.Current;
						using (IEnumerator<MapTile> enumerator2 = Enumerable.Where<MapTile>(this._mapView.Map.GetNeighbors(neighbor, true), (MapTile tt) => tt != null && !scanned.Contains(tt)).GetEnumerator())
						{
							while (enumerator2.MoveNext())
							{
								MapTile mapTile = enumerator2.Current;
								if (this.ScanTile(mapTile, duration))
								{
									discover = true;
								}
								// Locked tiles stay out of the next ring and out of scanned, so a
								// scan does not pass through them.
								if (mapTile == null || !mapTile.HasStatus(MapTile.StatusFlags.Locked))
								{
									nextTiles.Add(mapTile);
									scanned.Add(mapTile);
								}
							}
						}
					}
				}
				tiles.Clear();
				tiles.AddRange(nextTiles);
				duration = Mathf.Max(duration - 1, 1);
				if (discover && playDiscoverSound)
				{
					AudioManager.PlayUISound("Scan Spotting", false);
				}
				// The discovery sound plays after each ring once anything has been found, not only
				// after the ring that found it.
				yield return new WaitForSeconds(1f / (float)radius);
			}
			foreach (MapTile scannedTile in scanned)
			{
				using (IEnumerator<MapTile> enumerator2 = Enumerable.Where<MapTile>(this._mapView.Map.GetNeighbors(scannedTile), (MapTile tt) => tt != null && tt.Coverage == TileCoverage.Invisible).GetEnumerator())
				{
					while (enumerator2.MoveNext())
					{
						MapTile hiddenNeighbor = enumerator2.Current;
						if (hiddenNeighbor.HasStatus(MapTile.StatusFlags.Locked))
						{
							this.ScanTile(hiddenNeighbor, 1);
						}
					}
				}
			}
			foreach (MapTile scannedTile in scanned)
			{
				using (IEnumerator<MapTile> enumerator2 = Enumerable.Where<MapTile>(this._mapView.Map.GetNeighbors(scannedTile, true), (MapTile tt) => tt != null && tt.Coverage == TileCoverage.Invisible).GetEnumerator())
				{
					while (enumerator2.MoveNext())
					{
						MapTile hiddenNeighbor = enumerator2.Current;
						this.ScanShipShape(hiddenNeighbor);
					}
				}
			}
			this._mapView.RefreshTileColors();
			UIManager.Instance.UpdateThreatDisplay(true);
			UIManager.Instance.EnableScannerButtons(true);
			yield break;
		}

		/// <summary>
		/// Returns true only when the tile was hidden or covered and holds an uncleared loot spawn
		/// or encounter. The tile is marked Scanned for durationInTurns × ticksPerPlayerTurn ticks,
		/// flashes white for 0.1 seconds, then fades over 0.3 seconds to its new colour.
		/// </summary>
		private bool ScanTile(MapTile tile, int durationInTurns = 1)
		{
			bool result = false;
			if (tile.Coverage == TileCoverage.Invisible || tile.Coverage == TileCoverage.Covered)
			{
				LootSpawn lootSpawn = tile.GetContents<LootSpawn>(0);
				if (lootSpawn != null && !lootSpawn.IsCleared)
				{
					result = true;
				}
				EncounterTile encounter = tile.GetContents<EncounterTile>(0);
				if (encounter != null && !encounter.IsCleared)
				{
					result = true;
				}
			}
			tile.Coverage = TileCoverage.Scanned;
			tile.ScanDurationRemaining = durationInTurns * GameManager.Config.ticksPerPlayerTurn;
			// The target colour is read after the coverage change, so it already shows the tile as
			// scanned.
			Color colorForTile = this._mapView.GetColorForTile(tile, null);
			Sequence sequence = DOTween.Sequence();
			sequence.Append(DOTween.To(() => tile.Color, delegate(Color c)
			{
				tile.Color = c;
				this._mapView.RefreshColors();
			}, Color.white, 0.1f));
			sequence.Append(DOTween.To(() => tile.Color, delegate(Color c)
			{
				tile.Color = c;
				this._mapView.RefreshColors();
			}, colorForTile, 0.3f));
			this._mapView.MapMesh.SetTileTexture(tile.Position, tile.TextureIndex, false);
			this._mapView.UpdateTileOverlay(tile);
			return result;
		}

		/// <summary>
		/// Reveals only the tile's outline state, Covered, with the same white flash; loot and
		/// encounters are not reported.
		/// </summary>
		private void ScanShipShape(MapTile tile)
		{
			tile.Coverage = TileCoverage.Covered;
			Color colorForTile = this._mapView.GetColorForTile(tile, null);
			this._mapView.MapMesh.SetTileTexture(tile.Position, tile.TextureIndex, true);
			this._mapView.UpdateTileOverlay(tile);
			Sequence sequence = DOTween.Sequence();
			sequence.Append(DOTween.To(() => tile.Color, delegate(Color c)
			{
				tile.Color = c;
				this._mapView.RefreshColors();
			}, Color.white, 0.1f));
			sequence.Append(DOTween.To(() => tile.Color, delegate(Color c)
			{
				tile.Color = c;
				this._mapView.RefreshColors();
			}, colorForTile, 0.3f));
		}

		/// <summary>
		/// Scans rings 1 to radius for one turn each, then marks ring radius + 1 as Covered without
		/// scanning it. The centre is scanned only when its scan time has run out, and locked tiles
		/// stop the spread as in ScanSurroundingHexes.
		/// </summary>
		public void RevealAdjacentTiles(MapTile currentTile, int radius)
		{
			List<MapTile> list = new List<MapTile>();
			List<MapTile> tiles = new List<MapTile>();
			List<MapTile> nextTiles = new List<MapTile>();
			tiles.Add(currentTile);
			if (currentTile.ScanDurationRemaining == 0)
			{
				this.ScanTile(currentTile, 1);
			}
			list.Add(currentTile);
			for (int i = 1; i <= radius + 1; i++)
			{
				nextTiles.Clear();
				using (List<MapTile>.Enumerator enumerator = tiles.GetEnumerator())
				{
					while (enumerator.MoveNext())
					{
						MapTile neighbor = enumerator.Current;
						using (IEnumerator<MapTile> enumerator2 = Enumerable.Where<MapTile>(this._mapView.Map.GetNeighbors(neighbor), (MapTile tt) => tt != null && !list.Contains(tt)).GetEnumerator())
						{
							while (enumerator2.MoveNext())
							{
								MapTile mapTile = enumerator2.Current;
								if (i == radius + 1)
								{
									this.RevealCoveredTile(mapTile);
								}
								else
								{
									this.ScanTile(mapTile, 1);
								}
								if (mapTile == null || !mapTile.HasStatus(MapTile.StatusFlags.Locked))
								{
									nextTiles.Add(mapTile);
								}
							}
						}
					}
				}
				tiles.Clear();
				tiles.AddRange(nextTiles);
			}
			UIManager.Instance.UpdateThreatDisplay(true);
			this._mapView.RefreshTileColors();
		}

		/// <summary>
		/// Empty tiles stay hidden, and only Invisible tiles are promoted, so a scanned tile is
		/// never downgraded.
		/// </summary>
		private void RevealCoveredTile(MapTile tile)
		{
			if (tile.IsEmpty)
			{
				return;
			}
			if (tile.Coverage == TileCoverage.Invisible)
			{
				tile.Coverage = TileCoverage.Covered;
			}
		}

		private void RunTransitionCallbacks(ActiveScene scene)
		{
			// Transitions into other scenes leave the queue untouched.
			if (scene != ActiveScene.Map)
			{
				return;
			}
			using (List<Action>.Enumerator enumerator = this._onExitRoomCallbacks.GetEnumerator())
			{
				while (enumerator.MoveNext())
				{
					ActionExtension.SafeInvoke(enumerator.Current);
				}
			}
			this._onExitRoomCallbacks.Clear();
		}

		public void StartUnlockAnimation(IEnumerable<MapTile> tiles, Vector2i mapPosition)
		{
			base.StartCoroutine(this.AnimateUnlock(tiles, mapPosition));
		}

		/// <summary>
		/// With the camera locked and the UI disabled, the camera pans to the unlock point and the
		/// tiles show a locked icon while they are scanned. The icon is cleared, the camera pans
		/// back, and everything is re-enabled, with waits matched to the 1.5 second camera tweens.
		/// </summary>
		private IEnumerator AnimateUnlock(IEnumerable<MapTile> tiles, Vector2i mapPosition)
		{
			UIManager.Instance.EnableScannerButtons(false);
			UIManager.Instance.EnableTopMenu(false);
			this.LockCamera = true;
			Vector3 tilePosition = this._mapView.TileToWorldPosition(mapPosition);
			this.MoveCamera(tilePosition, true);
			yield return new WaitForSeconds(1.5f);
			AudioManager.PlayUISound("Scan Spotting", false);
			foreach (MapTile mapTile in tiles)
			{
				mapTile.GetContents<TileIcon>(0).saveData.MapIconType = MapIconType.Locked;
				// A distance of 0 scans just the tile itself plus the neighbour passes that follow
				// a ring scan.
				this.ScanTile(mapTile.Position, 0);
			}
			yield return new WaitForSeconds(0.5f);
			foreach (MapTile mapTile in tiles)
			{
				mapTile.GetContents<TileIcon>(0).saveData.MapIconType = MapIconType.None;
			}
			this._mapView.UpdateIcons();
			yield return new WaitForSeconds(0.5f);
			this.MoveCamera(this._playerView.transform.position, true);
			yield return new WaitForSeconds(1.5f);
			this._mapView.UpdateTileCoverage();
			this._mapView.RefreshTileColors();
			this.LockCamera = false;
			UIManager.Instance.EnableScannerButtons(true);
			UIManager.Instance.EnableTopMenu(true);
			yield break;
		}

		/// <summary>
		/// Unspotted hidden content on the tile means the enemy gets the ambush roll; otherwise the
		/// usual ambush check runs. The result is kept until EndCombat resets it.
		/// </summary>
		public AmbushState CheckAmbush()
		{
			if (this._currentTile.GetContents<HiddenContent>(0) != null && !this._currentTile.GetContents<HiddenContent>(0).HasBeenSpotted)
			{
				this._ambushState = MovementStances.CheckEnemyAmbush();
			}
			else
			{
				this._ambushState = MovementStances.CheckAmbush();
			}
			return this._ambushState;
		}

		/// <summary>
		/// Flags combat to begin after the conversation and always returns nil to Lua. An index
		/// above 0 selects extra wave index − 1, which is copied into UnitTemplatePaths; index 2
		/// uses the second extra list. An index beyond the extra count logs an error but leaves the
		/// flag set.
		/// </summary>
		public LuaValue PrepareStartCombat(LuaValue[] args)
		{
			Debug.Log("PrepareStartCombat");
			this._startCombatAfterConversation = true;
			if (args != null && args.Length != 0)
			{
				if (args[0] is LuaNumber)
				{
					int spawnIndex = (int)((LuaNumber)args[0]).Number;
					EnemySpawn enemySpawn = Array.Find<TileContents>(this._currentTile.Contents, (TileContents c) => c is EnemySpawn) as EnemySpawn;
					if (spawnIndex > 0)
					{
						if (enemySpawn == null || enemySpawn.saveData.ExtraSpawnTemplatePaths.Count < spawnIndex)
						{
							Debug.LogError("Spawn not found or spawn index out of bounds for StartCombat: " + spawnIndex);
							return LuaNil.Nil;
						}
						Debug.Log("copy spawn " + spawnIndex);
						string[] templatePaths = enemySpawn.saveData.ExtraSpawnTemplatePaths[spawnIndex - 1];
						enemySpawn.saveData.UnitTemplatePaths = new string[templatePaths.Length];
						Array.Copy(templatePaths, enemySpawn.saveData.UnitTemplatePaths, templatePaths.Length);
					}
					// Clearing CharacterMaps makes StartCombat pick fresh character maps for a new
					// wave or an auto-advancing spawn.
					if (enemySpawn != null && (spawnIndex > 0 || enemySpawn.saveData.AutoAdvanceWaves))
					{
						enemySpawn.saveData.CharacterMaps = null;
					}
					if (enemySpawn != null)
					{
						Debug.Log("set spawn index  " + spawnIndex);
						enemySpawn.saveData.LastCombatSpawnIndex = spawnIndex;
					}
				}
			}
			return LuaNil.Nil;
		}

		private void OnConversationEnd(Transform actor)
		{
			// A conversation that was open when loot finished defers the post-combat triggers to
			// here. Otherwise a Lua StartCombat request begins the fight, and with neither, the
			// encounter's talk button comes back.
			if (this._postCombatConversation)
			{
				this._postCombatConversation = false;
				base.StartCoroutine(this.RunPostCombatTriggers());
				return;
			}
			if (this._startCombatAfterConversation)
			{
				this.StartCombat();
				return;
			}
			EncounterTile encounter = this._currentTile.GetContents<EncounterTile>(0);
			if (encounter != null)
			{
				encounter.ShowTalkButton();
			}
		}

		private IEnumerator TutorialBarkCoroutine()
		{
			yield return new WaitForSeconds(2.5f);
			Events.Tutorial("06_Battle");
			yield break;
		}

		/// <summary>
		/// Without an EnemySpawn on the tile nothing happens beyond the tutorial bark. Otherwise
		/// the room UI is locked and, once the combat scene is loaded, leftover enemy units are
		/// removed and the spawn's units are rolled and added.
		/// </summary>
		public void StartCombat()
		{
			base.StartCoroutine(this.TutorialBarkCoroutine());
			EnemySpawn spawn = Array.Find<TileContents>(this._currentTile.Contents, (TileContents c) => c is EnemySpawn) as EnemySpawn;
			if (spawn == null)
			{
				Debug.LogError("No spawn found for StartCombat()");
				return;
			}
			EncounterTile encounter = this._currentTile.GetContents<EncounterTile>(0);
			if (encounter != null)
			{
				encounter.HideTalkButton();
			}
			this.IsInCombat = true;
			UIManager.Instance.LockRoomUI();
			GameSceneManager.Instance.TransitionToCombat(this._currentTile.Position, delegate
			{
				List<CombatUnit> units = new List<CombatUnit>();
				units.AddRange(CombatManager.Instance.Units);
				foreach (CombatUnit combatUnit in units)
				{
					if (combatUnit.Team == CombatTeam.Enemy)
					{
						CombatManager.Instance.RemoveUnit(combatUnit);
					}
				}
				UnitTemplate[] templates = EnemySpawnGenerator.RollSpawnLevelsAndEquipment(spawn, this._mapView.Map, GameManager.Instance.CurrentShipLevel);
				// Large units are sorted after the others by adding 10 to their key, and stable
				// ordering keeps the rest in template order. For example, [big A, B, C] gives keys
				// 10, 1, 2, so they spawn as B, C, A.
				int[] spawnOrder = templates.Select((UnitTemplate t, int index) => new
				{
					Template = t,
					Index = index
				}).OrderBy(t =>
				{
					UnitView component = t.Template.GetUnitView().GetComponent<UnitView>();
					if (component != null && component.bigUnit)
					{
						return 10 + t.Index;
					}
					return t.Index;
				}).Select(t => t.Index).ToArray<int>();
				// The stored character maps are reallocated when there are none or too few, and a
				// slot is picked again when empty or when a later wave is being fought.
				if (spawn.saveData.CharacterMaps == null || spawn.saveData.CharacterMaps.Length < spawnOrder.Length)
				{
					spawn.saveData.CharacterMaps = new string[spawnOrder.Length];
				}
				foreach (int unitIndex in spawnOrder)
				{
					if (spawn.saveData.CharacterMaps[unitIndex] == null || spawn.saveData.LastCombatSpawnIndex > 0)
					{
						spawn.saveData.CharacterMaps[unitIndex] = templates[unitIndex].PickCharacterMap();
					}
					CombatUnit spawnedUnit;
					// Units with equipment rolled earlier get that exact equipment and its stats;
					// the rest are created with the other GetUnit option.
					if (spawn.saveData.RolledEquipment.Count <= unitIndex || spawn.saveData.RolledEquipment[unitIndex] == null || spawn.saveData.RolledEquipment[unitIndex].Count <= 0)
					{
						spawnedUnit = templates[unitIndex].GetUnit(spawn.saveData.OverrideLevels[unitIndex], true);
					}
					else
					{
						spawnedUnit = templates[unitIndex].GetUnit(spawn.saveData.OverrideLevels[unitIndex], false);
						spawnedUnit.SetEquipment(spawn.saveData.RolledEquipment[unitIndex]);
						spawnedUnit.AddEquipmentStats();
					}
					CombatManager.Instance.AddUnit(spawnedUnit, templates[unitIndex].GetUnitView(), spawn.saveData.CharacterMaps[unitIndex]);
				}
				// The request flag is cleared only inside the transition callback, once the units
				// are in place.
				this._startCombatAfterConversation = false;
				CombatManager.Instance.StartCombat();
			});
		}

		/// <summary>
		/// A game-over result ends the run; in arena mode the current tile's portrait name is
		/// recorded as the killer first. Every other result goes through PostCombat.
		/// </summary>
		public void EndCombat(CombatResult result)
		{
			this._lastCombatResult = result;
			this._ambushState = AmbushState.None;
			if (result.result == CombatEnd.GameOver)
			{
				if (GameManager.State.ArenaMode)
				{
					GameManager.State.ArenaScore.KilledBy = GameManager.Player.CurrentTile.GetPortraitName();
				}
				GameManager.Instance.GameOver(false);
				return;
			}
			base.StartCoroutine(this.PostCombat());
		}

		private IEnumerator PostCombat()
		{
			yield return new WaitForSeconds(0.5f);
			// Boss fights skip loot, XP and room cleanup and go straight to the post-combat
			// triggers.
			if (CombatManager.Instance.BossFight)
			{
				base.StartCoroutine(this.RunPostCombatTriggers());
				yield break;
			}
			RoomConditions.PostCombat(this._lastCombatResult);
			AudioManager.Instance.PlayRandomMusic(GameManager.Instance.config.explorationMusic, 2f);
			EnemySpawnData spawnData = this._currentTile.GetContentData<EnemySpawnData>();
			// On retreat, the defeated list is discarded and the triggers marked StartAfterRetreat
			// run one at a time, each awaited. The encounter is told to stop the player and open
			// its conversation next time, and the map transition ends in the retreat picker.
			if (this._lastCombatResult.result == CombatEnd.PlayerEscaped)
			{
				this._defeatedEnemies.Clear();
				GameManager.State.NumRetreats++;
				foreach (TileContents tileContents in this._currentTile.Contents)
				{
					CombatTileTrigger combatTileTrigger = tileContents as CombatTileTrigger;
					if (combatTileTrigger != null && combatTileTrigger.enabled && combatTileTrigger.StartAfterRetreat)
					{
						bool finished = false;
						combatTileTrigger.EndCombat(this._lastCombatResult, delegate()
						{
							finished = true;
						});
						while (!finished)
						{
							yield return null;
						}
					}
				}
				UIManager.Instance.UnlockRoomUI();
				EncounterTile encounter = this._currentTile.GetContents<EncounterTile>(0);
				if (encounter != null)
				{
					encounter.saveData.StopPlayer = true;
					encounter.saveData.AutoStartConversation = true;
				}
				this.RechargeShields();
				// In a habitation, retreating resets both spawn indices to -1.
				if (this._currentTile.GetContents<HabitationTile>(0) != null && spawnData != null)
				{
					spawnData.LastDefeatedSpawnIndex = -1;
					spawnData.LastCombatSpawnIndex = -1;
				}
				GameSceneManager.Instance.TransitionToMap(new Action(this.StartRetreat));
				this.IsInCombat = false;
			}
			else if (this._lastCombatResult.result != CombatEnd.GameOver)
			{
				if (GameManager.State.ArenaMode)
				{
					GameManager.State.ArenaScore.RoomsCleared++;
					GameManager.AchievementTracker.CheckArena();
				}
				this._defeatedEnemies.AddRange(this._lastCombatResult.defeatedEnemies);
				// Defeated enemies pile up across waves, so the rewards at the end count every
				// wave.
				if (spawnData == null || !spawnData.AutoAdvanceWaves)
				{
					this.ShowCombatResults();
				}
				else
				{
					yield return this.ContinueToNextWave();
				}
			}
			yield break;
		}

		/// <summary>
		/// Moves on to wave LastCombatSpawnIndex + 1, or shows the results once the last extra wave
		/// is beaten. With 2 extra waves: after 0 start 1, after 1 start 2, after 2 the results.
		/// </summary>
		private IEnumerator ContinueToNextWave()
		{
			EnemySpawn spawn = this._currentTile.GetContents<EnemySpawn>(0);
			Debug.Log("set defeated index " + spawn.saveData.LastCombatSpawnIndex);
			spawn.saveData.LastDefeatedSpawnIndex = spawn.saveData.LastCombatSpawnIndex;
			if (spawn.saveData.LastCombatSpawnIndex >= spawn.saveData.ExtraSpawnTemplatePaths.Count)
			{
				this.ShowCombatResults();
				yield break;
			}
			this.RechargeShields();
			UIManager.Instance.UnlockRoomUI();
			LuaValue[] args = new LuaNumber[]
			{
				new LuaNumber((double)(spawn.saveData.LastCombatSpawnIndex + 1))
			};
			this.PrepareStartCombat(args);
			this.StartCombat();
			yield break;
		}

		private void StartRetreat()
		{
			if (GameManager.State.ArenaMode)
			{
				this.RetreatToTile(this._previousTile);
				return;
			}
			UIManager.Instance.EnableScannerButtons(false);
			UIManager.Instance.EnableTopMenu(false);
			this._pawnState = ExplorationState.Retreating;
			MapTile[] retreatTiles = Enumerable.ToArray<MapTile>(Enumerable.Where<MapTile>(this._mapView.Map.GetNeighbors(this._currentTile.Position, true), (MapTile t) => !t.HasStatus(MapTile.StatusFlags.Locked)));
			UIManager.TilePicker.PickTile(retreatTiles, Localize.GetText("UI/ChooseRetreatDirection", Localize.TextTable.Default), new Action<MapTile>(this.RetreatToTile), true);
		}

		private void RetreatToTile(MapTile tile)
		{
			UIManager.Instance.EnableScannerButtons(true);
			UIManager.Instance.EnableTopMenu(true);
			this._mapView.ClearHighlight(this._currentTile);
			this._pawnState = ExplorationState.Moving;
			this.MoveToTile(tile);
		}

		public void RetreatToPreviousTile()
		{
			this.RetreatToTile(this._previousTile);
		}

		/// <summary>
		/// Computes XP from the enemies defeated in this fight, collects loot only after the final
		/// wave, and opens the rewards panel with OnLootTaken and OnLootComplete as its callbacks.
		/// </summary>
		private void ShowCombatResults()
		{
			AudioManager.PlayUISound("Combat End", false);
			int averageLevel = 0;
			using (List<Character>.Enumerator enumerator = GameManager.State.Characters.GetEnumerator())
			{
				while (enumerator.MoveNext())
				{
					Character character = enumerator.Current;
					averageLevel += character.Level;
				}
			}
			// Integer truncation: levels 3, 4 and 4 sum to 11, and 11 / 3 = 3.67 becomes 3.
			averageLevel = (int)((float)averageLevel / (float)GameManager.State.Characters.Count);
			this._lastCombatResult.xpGained = 0;
			foreach (CombatUnit combatUnit in this._defeatedEnemies)
			{
				// Summoned units give no XP, and enemy levels are clamped to 1–10 before scaling.
				if (combatUnit.Summoner == null)
				{
					Debug.Log(combatUnit.Template.name + " " + combatUnit.Level);
					this._lastCombatResult.xpGained += GameConfiguration.CalculateScaledEnemyXP(combatUnit.Template.XP, averageLevel, Mathf.Clamp(combatUnit.Level, 1, 10));
				}
			}
			GameManager.Achievements.IncrementStat("NumEnemiesKilled", this._defeatedEnemies.Count);
			this._defeatedEnemies.Clear();
			this._lastCombatResult.loot = new List<InventoryItem>();
			this._lootSpawn = null;
			// A moving enemy's loot is the loot spawn sharing its MovableObjectId; otherwise the
			// tile's first loot spawn is used.
			MovingEnemy movingSpawn = this._currentTile.GetContents<MovingEnemy>(0);
			if (movingSpawn != null)
			{
				this._lastCombatResult.lootSpawnIsMovable = true;
				this._lootSpawn = (from c in this._currentTile.Contents
				where c is LootSpawn && ((LootSpawn)c).SaveData.MovableObjectId == movingSpawn.SaveData.MovableObjectId
				select c).FirstOrDefault<TileContents>() as LootSpawn;
			}
			else
			{
				this._lootSpawn = (Array.Find<TileContents>(this._currentTile.Contents, (TileContents c) => c is LootSpawn) as LootSpawn);
			}
			EnemySpawn combatSpawn = this._currentTile.GetContents<EnemySpawn>(0);
			Debug.Log("set defeated index " + combatSpawn.saveData.LastCombatSpawnIndex);
			combatSpawn.saveData.LastDefeatedSpawnIndex = combatSpawn.saveData.LastCombatSpawnIndex;
			if (combatSpawn.saveData.ExtraSpawnTemplatePaths == null || combatSpawn.saveData.ExtraSpawnTemplatePaths.Count == 0 || combatSpawn.saveData.LastCombatSpawnIndex >= combatSpawn.saveData.ExtraSpawnTemplatePaths.Count)
			{
				if (this._lootSpawn != null)
				{
					// Empty auto-generating loot is rolled once: from its own parameters when it
					// has them, otherwise from the enemy templates with the crew's summed
					// scavenging bonus truncated to an int.
					if (this._lootSpawn.NumItems == 0 && this._lootSpawn.saveData.AutoGenerateLoot)
					{
						float scavengingBonus = (float)Enumerable.Sum<Character>(GameManager.State.Characters, (Character c) => (float)Skills.ScavengingLootBonus(c.Stats.GetValue(StatType.Scavenging)));
						if (this._lootSpawn.saveData.GenerateParameters != null && this._lootSpawn.saveData.GenerateParameters.Count > 0)
						{
							this._lootSpawn.RollLootWithParameters(this._lootSpawn.saveData.GenerateParameters);
						}
						else
						{
							EnemySpawn enemySpawn = Array.Find<TileContents>(this._currentTile.Contents, (TileContents c) => c is EnemySpawn) as EnemySpawn;
							this._lootSpawn.RollEnemyLoot(enemySpawn.saveData.UnitTemplatePaths, GameManager.Instance.CurrentShipLevel, (int)scavengingBonus);
						}
					}
					if (this._lootSpawn.NumItems > 0)
					{
						this._lastCombatResult.loot.AddRange(this._lootSpawn.Items);
					}
				}
			}
			// The panel is created on first use under the room canvas; OnLootComplete drops the
			// reference again.
			if (this._combatRewardsPanel == null)
			{
				this._combatRewardsPanel = UnityEngine.Object.Instantiate<GameObject>(this.combatRewardsPanelPrefab).GetComponent<CombatRewardsPanel>();
				this._combatRewardsPanel.transform.SetParent(UIManager.Instance.RoomCanvas.transform, false);
			}
			this._combatRewardsPanel.Show(this._lastCombatResult.xpGained, this._lastCombatResult.loot, new Action<InventoryItem>(this.OnLootTaken), new Action(this.OnLootComplete));
		}

		private void OnLootTaken(InventoryItem item)
		{
			// The item comes from _lootSpawn, so this needs the loot spawn chosen in
			// ShowCombatResults.
			InventoryItem inventoryItem = this._lootSpawn.TakeItem(item);
			if (inventoryItem != null)
			{
				GameManager.State.Inventory.AddItem(inventoryItem);
			}
		}

		private void OnLootComplete()
		{
			this._combatRewardsPanel.Hide();
			this._combatRewardsPanel = null;
			MovingEnemy movingSpawn = this._currentTile.GetContents<MovingEnemy>(0);
			if (movingSpawn != null)
			{
				// Removes and destroys everything that moved with the enemy except its combat
				// triggers, which RunPostCombatTriggers still needs.
				List<TileContents> movingContents = this._currentTile.Contents.Where((TileContents c) => c.SaveData.MovableObjectId == movingSpawn.SaveData.MovableObjectId && !(c is CombatTileTrigger)).ToList<TileContents>();
				foreach (TileContents tileContents in movingContents)
				{
					this._currentTile.RemoveContent(tileContents, true);
					UnityEngine.Object.Destroy(tileContents);
				}
			}
			HabitationTile habitation = this._currentTile.GetContents<HabitationTile>(0);
			if (habitation != null)
			{
				DialogueHelpers.DestroyHabitation();
			}
			using (List<Character>.Enumerator enumerator2 = GameManager.State.Characters.GetEnumerator())
			{
				while (enumerator2.MoveNext())
				{
					Character character = enumerator2.Current;
					if (character.Health > 0)
					{
						// Only surviving characters receive the XP.
						character.AddXP(this._lastCombatResult.xpGained);
					}
				}
			}
			// An open conversation delays the triggers until OnConversationEnd.
			if (DialogueManager.IsConversationActive)
			{
				this._postCombatConversation = true;
				return;
			}
			base.StartCoroutine(this.RunPostCombatTriggers());
		}

		/// <summary>
		/// Runs the enabled triggers not reserved for retreats, one at a time. If one of them
		/// requested a new fight through Lua, the room UI is just unlocked and the map is not
		/// returned to.
		/// </summary>
		private IEnumerator RunPostCombatTriggers()
		{
			foreach (TileContents tileContents in this._currentTile.Contents)
			{
				CombatTileTrigger combatTileTrigger = tileContents as CombatTileTrigger;
				if (combatTileTrigger != null && combatTileTrigger.enabled && !combatTileTrigger.StartAfterRetreat)
				{
					bool finished = false;
					combatTileTrigger.EndCombat(this._lastCombatResult, delegate()
					{
						finished = true;
					});
					while (!finished)
					{
						yield return null;
					}
				}
			}
			if (!this._startCombatAfterConversation)
			{
				this.ReturnFromCombat();
			}
			else
			{
				UIManager.Instance.UnlockRoomUI();
			}
			yield break;
		}

		private void ReturnFromCombat()
		{
			EnemySpawn enemySpawn = this._currentTile.GetContents<EnemySpawn>(0);
			// Encounter, icon, spawn and loot content is removed only for spawns without extra
			// waves; moving-enemy markers are always removed.
			if (enemySpawn == null || enemySpawn.saveData.ExtraSpawnTemplatePaths == null || enemySpawn.saveData.ExtraSpawnTemplatePaths.Count == 0)
			{
				EncounterTile encounter = this._currentTile.GetContents<EncounterTile>(0);
				if (encounter != null && !encounter.saveData.DontDeleteAfterCombat)
				{
					this._currentTile.DeleteContents<EncounterTile>(true);
					this._currentTile.DeleteContents<TileIcon>(true);
				}
				this._currentTile.DeleteContents<EnemySpawn>(true);
				if (!this._lastCombatResult.lootSpawnIsMovable)
				{
					this._currentTile.DeleteContents<LootSpawn>(true);
				}
			}
			this._currentTile.DeleteContents<MovingEnemy>(true);
			this._mapView.RefreshTileColors();
			UIManager.Instance.UnlockRoomUI();
			// Uncleared searchable loot keeps the player in the room with its loot button;
			// otherwise the scene returns to the map.
			SearchableLootTile searchableLoot = this._currentTile.GetContents<SearchableLootTile>(0);
			if (searchableLoot != null)
			{
				LootSpawn lootSpawn = this._currentTile.GetContents<LootSpawn>(0);
				if (lootSpawn != null && !lootSpawn.IsCleared)
				{
					searchableLoot.ShowLootButton(true);
				}
				else
				{
					GameSceneManager.Instance.TransitionToMap(null);
				}
			}
			else
			{
				GameSceneManager.Instance.TransitionToMap(null);
			}
			this.IsInCombat = false;
			this.RechargeShields();
		}

		/// <summary>
		/// Returns the path with the fewest tiles to any unlocked landing tile through uncovered
		/// tiles, or an empty list when none is reachable. The path list is reused for each
		/// FindPath call and copied out when shorter.
		/// </summary>
		public List<MapTile> GetPathToLandingTile()
		{
			List<MapTile> shortestPath = new List<MapTile>();
			List<MapTile> unlockedLandingTiles = this._mapView.Map.GetUnlockedLandingTiles();
			int shortestLength = 100000;
			List<MapTile> path = new List<MapTile>();
			foreach (MapTile mapTile in unlockedLandingTiles)
			{
				this._pathfinder.FindPath(this._currentTile, mapTile, path, PathFinderOptions.UncoveredOnly);
				if (path.Count > 0 && path.Count < shortestLength)
				{
					shortestLength = path.Count;
					shortestPath.Clear();
					shortestPath.AddRange(path);
				}
			}
			return shortestPath;
		}

		/// <summary>
		/// Saves the map under the current ship's map name, then keeps a full save snapshot in
		/// SafeSaveData.
		/// </summary>
		private void MakeSafeSave()
		{
			if (this._mapView.Map != null)
			{
				GameManager.SaveManager.SaveMap(GameManager.Instance.CurrentShip.Info.MapName, this._mapView.Map);
			}
			this.SafeSaveData = GameManager.SaveManager.CreateSaveData();
		}

		public GameObject playerViewPrefab;

		public GameObject combatRewardsPanelPrefab;

		/// <summary>
		/// Smallest orthographic size: the zoom floor, and the size used at start and after
		/// landing.
		/// </summary>
		public float cameraSizeMin;

		public float cameraSizeMax;

		/// <summary>
		/// Fraction of the view, per axis, kept as a margin inside which the follow target may move
		/// before the camera pans.
		/// </summary>
		public Vector2 followCameraMargins;

		public float zoomSensitivity;

		public float triggerZoomSensitivity;

		public float scrollSensitivity;

		public float mouseScrollSensitivity;

		public float stickScrollSensitivity;

		/// <summary>
		/// Depth of the edge-scroll bands as a percentage of the screen size; the top band uses a
		/// quarter of the y value.
		/// </summary>
		public Vector2 edgeScrollAreaPct;

		/// <summary>
		/// Edge-scroll speed in world units per second at the outer edge of a band.
		/// </summary>
		public Vector2 maxEdgeScrollSpeed;

		/// <summary>
		/// Steps taken at normal speed before AnimationSpeed starts to drop by speedIncreasePerTile
		/// per step, down to minSpeed.
		/// </summary>
		public int tilesToMoveBeforeSpeedup;

		public float speedIncreasePerTile;

		public float minSpeed;

		private bool _isInitialized;

		private Camera _mainCamera;

		private MapTile _currentTile;

		private PlayerView _playerView;

		private TileMapView _mapView;

		private Vector2 _dragStartPosition;

		/// <summary>
		/// The planned path; Update fills it, MovePath walks it, and StopMoving empties it.
		/// </summary>
		private List<MapTile> _mapPath = new List<MapTile>();

		/// <summary>
		/// Tiles left behind during the current walk; Update uses them to trim the walked part of
		/// the path, then clears them.
		/// </summary>
		private List<MapTile> _movedPath = new List<MapTile>();

		private CatmullRomSpline _cameraPath;

		/// <summary>
		/// Null means the camera is not following the pawn.
		/// </summary>
		private Vector2? _cameraTarget;

		private Vector3 _cameraVelocity;

		/// <summary>
		/// Non-null while MovePath runs; stops Update from starting a second walk.
		/// </summary>
		private Coroutine _movePathRoutine;

		/// <summary>
		/// Set by the Lua request; read when a conversation ends and by RunPostCombatTriggers, and
		/// cleared once the combat units are spawned.
		/// </summary>
		private bool _startCombatAfterConversation;

		private CombatResult _lastCombatResult;

		/// <summary>
		/// Set when loot finished during a conversation, so OnConversationEnd runs the post-combat
		/// triggers.
		/// </summary>
		private bool _postCombatConversation;

		private TileMapPathfinder _pathfinder;

		private LowEnergyBark _lowEnergyBark;

		private PlayerController.MovementState _moveState;

		private ExplorationState _pawnState;

		private PathController _pathController;

		/// <summary>
		/// The tile before the last step; retreats go back to it.
		/// </summary>
		private MapTile _previousTile;

		/// <summary>
		/// Enemies defeated over all waves of the current fight, cleared on retreat and after the
		/// rewards are counted.
		/// </summary>
		private List<CombatUnit> _defeatedEnemies = new List<CombatUnit>();

		private List<Action> _onExitRoomCallbacks = new List<Action>();

		private AmbushState _ambushState;

		private LootSpawn _lootSpawn;

		private CombatRewardsPanel _combatRewardsPanel;

		/// <summary>
		/// Cached icon renderer the pawn's sprite alternates with while standing.
		/// </summary>
		private SpriteRenderer _underlyingIconSpriteRenderer;

		/// <summary>
		/// Latched when Select hits the goal tile during a walk; the room is entered when the walk
		/// stops.
		/// </summary>
		private bool _isEnteringRoom;

		private enum MovementState
		{
			Stopped,
			Moving,
			/// <summary>
			/// Stop requested while a walk or wait is still running; the running coroutine turns it
			/// into Stopped.
			/// </summary>
			Stopping,
			Paused
		}
	}
}
