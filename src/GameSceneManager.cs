using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Prime31.TransitionKit;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Debug = UnityEngine.Debug;

namespace Derelicts
{
	/// <summary>
	/// Persistent singleton that drives scene loading behind the loading screen and fades between
	/// the map, room and combat views inside a loaded ship.
	/// </summary>
	public class GameSceneManager : MonoBehaviour
	{
		public ShaderVariantCollection shaderVariants;  // the shader variants we should warm up on startup
		public bool combatTestMode;
		public MapTile.StatusFlags debugRoomCondition;  // because the generated room IDs are saved in the Data object, it's difficult to debug certain rooms

		public event Action OnScenesLoaded;
		public event Action<ActiveScene> OnSceneTransitionStarted;
		public event Action<ActiveScene> OnSceneTransitionEnded;

		public SceneGenerator SceneGenerator { get { return _sceneGenerator; } }
		public SceneColorManager ColorManager { get; private set; }
		public LoadingScreen LoadingScreen { get { return _loadingScreen; } }
		public Camera RoomCamera { get; private set; }				// the camera in the scene currently being generated
		public ActiveScene ActiveScene { get; set; }
		public string ActiveSceneName { get; private set; }         // the scene currently being generated ("Train Shed / Cockpit", etc)
		public bool IsInTransition { get; private set; }

		static GameSceneManager _instance;	// singleton instance
		/// <summary>
		/// Lazily finds and initializes the instance when accessed before its Awake has run, so
		/// callers never see a half-set-up manager.
		/// </summary>
		public static GameSceneManager Instance { get { if (_instance == null) { _instance = FindObjectOfType<GameSceneManager>(); _instance.Initialize(); } return _instance; } }
		public static bool HasInstance { get { return _instance != null; } }

		List<string> _loadedBundles = new List<string>();  // tracked when we loaded bundles from scene file so we can unload

		string _explorationSceneName;
		Camera _explorationCamera;
		SceneGenerator _sceneGenerator;
		Action _transitionCallback;
		LoadingScreen _loadingScreen;

		void Awake()
		{
			// A second copy arriving with a newly loaded scene destroys itself, leaving the first
			// instance and its state in place.
			if (_instance == null)
			{
				Initialize();
			}
			else if (this != _instance)
			{
				Destroy(gameObject);
			}
		}

		void Initialize()
		{
			_instance = this;
			// Survives the Single-mode scene loads this class performs, which would otherwise
			// destroy the manager mid-coroutine.
			DontDestroyOnLoad(gameObject);

			// load loading screen
			_loadingScreen = GetComponent<LoadingScreen>();

			// load the color manager
			ColorManager = GetComponent<SceneColorManager>();

			// warm up the shaders we know will be loaded into the room
			Stopwatch sw = new Stopwatch();
			sw.Start();

			// warmup the shaders
			shaderVariants.WarmUp();

			// Elapsed time covers only the warmup call, since the stopwatch starts just before it.
			Debug.Log("Shader warmup: " + sw.ElapsedMilliseconds + " ms");
		}

		#region Configure scene data

		// route for button under CONTINUE menu option
		public void StartFromCurrentScene( )
		{
			// check if the Base is already loaded
			Scene scene = SceneManager.GetSceneByName("Base");
			// Without a loaded Base scene the current active scene is treated as the exploration
			// scene, so CONTINUE resumes where the player is.
			if( !scene.IsValid() || !scene.isLoaded)
			{
				_explorationSceneName = SceneManager.GetActiveScene().name;
				StartCoroutine(LoadExplorationScenes());
			}
			else
			{
				StartCoroutine(LoadBase());
			}
		}

		// route for NEW GAME
		public void StartFromExplorationScene(string sceneName)
		{
			_explorationSceneName = sceneName;

			// show loading screen
			ShowLoadingScreen(true, () => {
				StartCoroutine(LoadExplorationScenes( true ));
			});
		}

		// route for NEW GAME OVER
		public void StartFromBase()
		{
			// show loading screen
			ShowLoadingScreen(true, () => {
				StartCoroutine(LoadBase( true ));
			});
		}

		#endregion Configure scene data

		#region Game Scene Loading

		public void ShowLoadingScreen(bool show, System.Action callback = null, float fadeTime = 1f)
		{
			// A bark still playing is advanced before the screen fades so it does not carry over
			// into the next scene.
			if( DerelictsDialogueUI.Instance != null && DerelictsDialogueUI.Instance.barkUI.isPlaying )
			{
				DerelictsDialogueUI.Instance.barkUI.OnContinue();
			}
			_loadingScreen.Show( show, callback, fadeTime );
		}

		public void TransitionToShip(string shipSceneName, bool forceReload = false)
		{
			_explorationSceneName = shipSceneName;

			// show loading screen
			ShowLoadingScreen(true, () =>
			{
				StartCoroutine(LoadExplorationScenes(forceReload));
			});
		}

		public void TransitionToMainMenu()
		{
			ShowLoadingScreen(true, () => {
				StartCoroutine(LoadMainMenu());
			});
		}

		public void TransitionToBase(bool forceReload = false)
		{
			// show loading screen
			ShowLoadingScreen(true, () =>
			{
				StartCoroutine(LoadBase( forceReload ));
			});
		}

		public void TransitionToEndGame()
		{
			// The end-game fade hides the loading text and uses a slower 2 second fade.
			LoadingScreen.ShowLoadingText(false);

			ShowLoadingScreen(true, () =>
			{
				StartCoroutine(LoadEndGameScene());
			}, 2f);
		}

		bool IsSceneLoaded(string sceneName)
		{
			Scene scene = SceneManager.GetSceneByName(sceneName);
			return scene.IsValid() && scene.isLoaded;
		}

		IEnumerator LoadMainMenu( )
		{
			// if the menu scene isn't loaded already, load it
			if( !SceneManager.GetSceneByName("MainMenu").IsValid())
			{
				SceneManager.LoadScene("MainMenu", LoadSceneMode.Single);
			}
			// LoadScene only completes on the next frame, so the wait is needed before bundles are
			// unloaded or subscribers are told.
			yield return null;

			// unload our asset bundles
			for (int i = 0; i < _loadedBundles.Count; i++)
			{
				AssetLoader.UnloadBundle(_loadedBundles[i]);
			}

			// send event so subscribers can react to the scene loading
			OnScenesLoaded.SafeInvoke();
		}

		IEnumerator LoadBase( bool forceReload = false )
		{
			// if the Base scene isn't loaded already, load it
			Scene scene = SceneManager.GetSceneByName( "Base" );
			// Reload happens when the scene is missing or the caller forces it; otherwise the
			// already loaded Base is reused.
			if( !scene.IsValid() || forceReload)
			{
				SceneManager.LoadScene( "Base", LoadSceneMode.Single );
			}

			yield return null;
			
			// The console is added on top of Base and skipped when it already exists, so it is
			// never loaded twice.
			if (!SceneManager.GetSceneByName("LuaConsole").IsValid())
			{
				SceneManager.LoadScene("LuaConsole", LoadSceneMode.Additive);
			}
			
			yield return null;

			// unload our asset bundles
			for (int i = 0; i < _loadedBundles.Count; i++)
			{
				AssetLoader.UnloadBundle(_loadedBundles[i]);
			}

            ActiveScene = ActiveScene.Base;
            ActiveSceneName = "Base";

            // send event so subscribers can react to the scene loading
            OnScenesLoaded.SafeInvoke();
		}

		IEnumerator LoadExplorationScenes(bool forceReload = false)
		{
			if( !combatTestMode)
			{
				Debug.Log("Loading scene " + _explorationSceneName);

				// if the exploration scene isn't loaded, load it
				Scene scene = SceneManager.GetSceneByName(_explorationSceneName);
				if( !scene.IsValid() || forceReload)
				{
					SceneManager.LoadScene(_explorationSceneName, LoadSceneMode.Single);
				}
			}
			// Waits a frame so the Single-mode load has replaced the old scenes before the
			// additive scenes are added.
			yield return null;

			// we're loading a ship, so unload the bundles loaded by the Map
			for (int i = 0; i < _loadedBundles.Count; i++)
			{
				AssetLoader.UnloadBundle(_loadedBundles[i]);
			}

			Scene uiScene = SceneManager.GetSceneByName("ExplorationUI");
			if (!uiScene.IsValid())
			{
				SceneManager.LoadScene("ExplorationUI", LoadSceneMode.Additive);
			}

			// if the background scene isn't loaded, load it
			Scene bgScene = SceneManager.GetSceneByName("Background");
			// The supporting scenes are loaded additively and only when missing, so repeat visits
			// keep their existing instances.
			if (!bgScene.IsValid()) SceneManager.LoadScene("Background", LoadSceneMode.Additive);

			// if the combat scene isn't loaded, load it
			if( !combatTestMode)
			{
				Scene combatScene = SceneManager.GetSceneByName("Combat");
				if( !combatScene.IsValid()) SceneManager.LoadScene("Combat", LoadSceneMode.Additive);
			}

			// load the lua scene
			Scene sceneLua = SceneManager.GetSceneByName("LuaConsole");
			if( !sceneLua.IsValid()) SceneManager.LoadScene("LuaConsole", LoadSceneMode.Additive);

			// One more frame is needed before the additive scenes' root objects and cameras can be
			// searched.
			yield return null;

			// find the main camera in the exploration scene
			_explorationCamera = FindSceneCamera(_explorationSceneName);

			// find the scene generator in the background scene
			bgScene = SceneManager.GetSceneByName("Background");
			GameObject[] rootObjects = bgScene.GetRootGameObjects();
			for (int i = 0; i < rootObjects.Length; i++)
			{
				SceneGenerator sg = rootObjects[i].GetComponent<SceneGenerator>();

				if( sg != null)
				{
					_sceneGenerator = sg;
					break;
				}
			}

			// find the camera in the background scene
			RoomCamera = FindSceneCamera("Background");

			// save the active scene
			ActiveSceneName = _explorationSceneName;
			
			// if we're not in combat test mode, turn on the exploration camera, turn off the combat UI, and hide the scene generator
			if( !combatTestMode)
			{
				CombatUIManager.Instance.ShowCombatScene(false);
				CombatUIManager.Instance.ShowCombatUI(false);
				_explorationCamera.enabled = true;
				// Exploration starts on the map, with the combat scene and the generated room
				// hidden.
				_sceneGenerator.Hide();
				ActiveScene = ActiveScene.Map;
			}
			else
			{
				CombatUIManager.Instance.ShowCombatScene(true);
				CombatUIManager.Instance.ShowCombatUI(true);
				_sceneGenerator.Show();
				// Combat test mode skips the exploration scene and builds a room with no tags and
				// a seed of -1.
				_sceneGenerator.Generate(null, -1);
				ActiveScene = ActiveScene.Combat;
			}
			
			// send event so subscribers can react to the scene loading
			OnScenesLoaded.SafeInvoke();
		}

		IEnumerator LoadEndGameScene()
		{
			SceneManager.LoadScene("EndGame", LoadSceneMode.Single);
			yield return null;

			// unload our asset bundles
			for (int i = 0; i < _loadedBundles.Count; i++)
			{
				AssetLoader.UnloadBundle(_loadedBundles[i]);
			}
		}

		public void SetShipOutline(string outlinePath, Vector2 outlinePosition)
		{
			// Paths stored under Resources are remapped to the sprite folder used as keys in the
			// bundle.
			outlinePath = outlinePath.Replace("Assets/Resources/Ship Outlines", "Assets/Sprites/Ship Outlines");
			Sprite shipOutline = (Sprite)AssetLoader.LoadAsset("shipoutlines", outlinePath);
			GameObject shipLayout = GameObject.Find("ShipLayout");
			if (shipLayout != null)
			{
				SpriteRenderer renderer = shipLayout.GetComponent<SpriteRenderer>();
				if (renderer != null)
				{
					// Z of -0.1 places the outline just in front of anything at depth 0.
					shipLayout.transform.position = (Vector3)outlinePosition + new Vector3(0, 0, -0.1f);
					renderer.sprite = shipOutline;
				}
			}
		}

		Camera FindSceneCamera(string sceneName)
		{
			Scene scene = SceneManager.GetSceneByName(sceneName);
			if (!scene.IsValid())
			{
				return null;
			}
			else
			{
				GameObject[] rootObjects = scene.GetRootGameObjects();
				foreach (GameObject rootObject in rootObjects)
				{
					// Only root objects tagged MainCamera are checked; a camera nested under
					// another object is not found.
					if( rootObject.CompareTag("MainCamera"))
					{
						return rootObject.GetComponent<Camera>();
					}
				}
			}

			return null;
		}
		#endregion Game Scene Loading

		#region Active Scene Transitions

		public void EnterTile( MapTile tile )
		{
			// we don't care about tiles being entered if we're not on the map
			if (ActiveScene != ActiveScene.Map) return;

			// tell the tile we're entering it
			tile.OnEnterTile();
		}

		public void TransitionToMap( Action callback = null )
		{
			// Each transition returns early when already in its target view, so repeated calls do
			// not stack handlers.
			if (ActiveScene == ActiveScene.Map) return;
			IsInTransition = true;

			// setup the fade transition
			var transition = new FadeTransition()
			{
				duration = 0.5f,
				fadeToColor = Color.clear
			};

			// save the active scene
			ActiveScene = ActiveScene.Map;

			// save the callback
			_transitionCallback = callback;
			// Both handlers are subscribed per transition and each removes itself when it fires,
			// so every transition triggers them once.
			TransitionKit.onScreenObscured += OnTransitionStart;
			TransitionKit.onTransitionComplete += OnTransitionComplete;
			TransitionKit.instance.transitionWithDelegate( transition );
		}

		public void TransitionToGeneratedRoom(Vector2i position, Action callback = null)
		{
			// The room is generated before the fade starts, so it is ready when the screen is
			// obscured.
			if (ActiveScene == ActiveScene.Room) return;

			MapTile tile = GameManager.Instance.MapView.Map.GetTile(position);

			// generate procedurally
			_sceneGenerator.Generate(tile.Tags, GetRoomSeed(position));

			TransitionToRoom(callback);
		}

		public void TransitionToRoom( Action callback = null )
		{
			if (ActiveScene == ActiveScene.Room) return;
			IsInTransition = true;
			
			// setup the wind transition
			var transition = new WindTransition()
			{
				duration = 0.5f,
				size = 0.3f
			};

			// save the active scene
			ActiveScene = ActiveScene.Room;

			// save the callback
			_transitionCallback = callback;
			TransitionKit.onScreenObscured += OnTransitionStart;
			TransitionKit.onTransitionComplete += OnTransitionComplete;
			TransitionKit.instance.transitionWithDelegate( transition );
		}

		public void TransitionToCombat(Vector2i position, Action callback = null )
		{
			if (ActiveScene == ActiveScene.Combat)
			{
				// When combat is already showing, a one-frame transition with no fade resets
				// combat and re-adds the party.
				StartCoroutine(QuickCombatTransition(callback, true));
				return;
			}
			else if (ActiveScene == ActiveScene.Room)
			{
				// Going from room to combat keeps the existing units and only switches the UI into
				// combat mode.
				StartCoroutine(QuickCombatTransition(callback, false));
				return;
			}

			IsInTransition = true;
			
			MapTile tile = GameManager.Instance.MapView.Map.GetTile(position);

			// generate procedurally
			_sceneGenerator.Generate(tile.Tags, GetRoomSeed(position));

			// setup the wind transition
			var transition = new WindTransition()
			{
				duration = 0.5f,
				size = 0.3f
			};

			// save the active scene
			ActiveScene = ActiveScene.Combat;

			// save the callback
			_transitionCallback = callback;
			TransitionKit.onScreenObscured += OnTransitionStart;
			TransitionKit.onTransitionComplete += OnTransitionComplete;
			TransitionKit.instance.transitionWithDelegate( transition );
		}

		IEnumerator QuickCombatTransition(Action callback, bool reset)
		{
			yield return null;

			ActiveScene = ActiveScene.Combat;

			UIManager.Instance.Show(ActiveScene);
			if (reset)
			{
				CombatManager.Instance.Reset();
				ShowPlayerCharacters();
			}
			CombatUIManager.Instance.ShowCombatScene(true);
			CombatUIManager.Instance.ShowCombatUI(true);
			UIManager.Instance.TopEnergyDisplay.SetActive(false);

			callback.SafeInvoke();
		}

		public int GetRoomSeed( Vector2i position )
		{
			// The map seed combined with the tile position gives each tile a repeatable room
			// layout.
			return GameManager.Instance.MapView.Map.RandomSeed + position.GetHashCode();
		}

		/// <summary>
		/// Runs while the screen is fully obscured, so the view switches happen out of sight.
		/// </summary>
		void OnTransitionStart()
		{
			switch( ActiveScene )
			{
				case ActiveScene.Map:
					CombatManager.Instance.Reset();
					
					// reset the combat and show the exploration camera
					CombatUIManager.Instance.ShowCombatScene(false);
					CombatUIManager.Instance.ShowCombatUI(false);
					_explorationCamera.enabled = true;

					// reset the scene generator
					_sceneGenerator.Hide();
					
					// tell the current tile we're leaving it
					if( GameManager.Player.CurrentTile.Contents != null)
					{
						GameManager.Player.CurrentTile.OnExitRoom();
					}
					
					break;

				case ActiveScene.Room:
					
					// hide combat and exploration camera	
					CombatUIManager.Instance.ShowCombatScene(true);
					CombatUIManager.Instance.ShowCombatUI(false);
					UIManager.Instance.TopEnergyDisplay.SetActive(true);
					_explorationCamera.enabled = false;

					_sceneGenerator.Show();

					// add a player unit to the combat scene
					ShowPlayerCharacters();
					
					// tell the current tile we're preparing for combat
					GameManager.Player.CurrentTile.OnPrepareRoom();
					
					break;

				case ActiveScene.Combat:
					
					// show the combat UI and turn off the exploration camera
					CombatUIManager.Instance.ShowCombatScene(true);
					CombatUIManager.Instance.ShowCombatUI(true);
					UIManager.Instance.TopEnergyDisplay.SetActive(false);
					_explorationCamera.enabled = false;

					_sceneGenerator.Show();

					ShowPlayerCharacters();
					
					GameManager.Player.CurrentTile.OnPrepareRoom();
					
					break;
			}

			UIManager.Instance.Show(ActiveScene);
			
			OnSceneTransitionStarted.SafeInvoke(ActiveScene);

			TransitionKit.onScreenObscured -= OnTransitionStart;
		}

		void ShowPlayerCharacters()
		{
			// Units are added only when combat has none, which stops party members being
			// duplicated on repeated entries.
			if(CombatManager.Instance.Units.Count == 0){
				foreach (Character derelictChar in GameManager.State.Characters)
				{
					// Characters with zero health are left out of combat.
					if( derelictChar.Health > 0)
					{
						CombatUnit unit = CombatManager.Instance.AddUnit(derelictChar.GetCombatUnit(), derelictChar.UnitView, derelictChar.CharacterMap);
						unit.View.ShowHUD(false);
					}
				}
			}
		}

		void OnTransitionComplete()
		{
			TransitionKit.onTransitionComplete -= OnTransitionComplete;
			// The callback runs before the ended event, so the caller's setup is finished before
			// subscribers react.
			_transitionCallback.SafeInvoke();
			OnSceneTransitionEnded.SafeInvoke(ActiveScene);

			IsInTransition = false;

			// tell the current tile we've entered it
			if( ActiveScene == ActiveScene.Room)
			{
				// The room entry hook runs only once the fade has finished, so room dialogue
				// starts on a visible scene.
				DerelictsDialogueUI.Instance.EnableDialogueAnimator(true);
				GameManager.Player.CurrentTile.OnEnterRoom();
			}
		}

		#endregion Active Scene Transitions

		#region Preloading

		// Preload the bundles for the scenes, so when we get there it'll be quick
		public IEnumerator PrewarmShipScene( List<String> preloadBundles = null )
		{
			// Forget the bundles we tracked before
			_loadedBundles.Clear();

			Stopwatch sw = new Stopwatch();
			sw.Start();

			// Get all the possible scenes from the database
			HashSet<string> relevantBundles = new HashSet<string>();
			SceneAsset[] dbSceneEntries = Database.Instance.GetEntries<SceneAsset>();

			// Our map needs all these shits to be ready
			foreach ( var tile in GameManager.Instance.MapView.Map.Tiles)
			{
				if (tile.Tags != null)
				{
					foreach (var scene in dbSceneEntries.Where(a => a.MatchesTags(tile.Tags)))
					{
						relevantBundles.Add(scene.GetAssetBundleName());
					}
				}
			}

			// Unique them
			_loadedBundles.AddRange(relevantBundles);

			// Other resources that we know get loaded in the room. No reason to keep this whole list in memory because
			// we only use it to Unload in OnSceneTransitionEnded.
			List<string> extraBundles = _loadedBundles;
			extraBundles.Add("shipoutlines");
			extraBundles.Add("comicpaneleffects");
			extraBundles.Add("comicpanelsounds");
			if( GameManager.SaveManager.DLC.IsDLCInstalled( (int)DLCManager.DLCType.DLC1))
			{
				extraBundles.Add("dlc1/comicpaneleffects");
				extraBundles.Add("dlc1/comicpanelsounds");
			}

			// extraBundles is the original list beginning from _loadedBundles, so this AddRange just adds to this instance too, but it's okay.
			if (preloadBundles != null)
				preloadBundles.AddRange(extraBundles.ToArray());
			EnemySpawnGenerator.PreloadTemplates();

			IEnumerator enumerator = null;
			// No bundles are loaded when the caller passes no list or an empty one.
			if ( preloadBundles != null && preloadBundles.Count > 0 )
			{
				enumerator = AssetLoader.LoadBundlesAsync( preloadBundles );
				Debug.Log( "preloading " + preloadBundles.Count + " bundles" );
			}

			// Yielding the enumerator makes this coroutine wait until every bundle has loaded.
			if (enumerator != null)
				yield return enumerator;

			// Preload things that are scene-independent
			AssetLoader.LoadAsset("comicpaneleffects", "_ComicPanelEffectsAtlas");
			if (GameManager.SaveManager.DLC.IsDLCInstalled((int)DLCManager.DLCType.DLC1))
			{
				AssetLoader.LoadAsset("dlc1/comicpaneleffects", "_ComicPanelEffectsAtlas");
			}

			yield return null;
		}

		#endregion Preloading
	}
}
