/*
 * Keeps one persistent object that owns the global game state and drives the flow between main
 * menu, base station and ship exploration. Entry points such as StartNewGame, LoadGameFromFile,
 * StartShip and ReturnToStation set flags, subscribe a handler to GameSceneManager.OnScenesLoaded
 * and then start a scene transition. The handler unsubscribes itself when it runs. StartGame then
 * either sets up the base, or loads or generates the ship map, after which FinalizeMapLoad
 * prewarms unit bundles and chooses landing selection or a room. ResetState must run between
 * sessions, and static accessors expose the instance's subsystems, returning null before an
 * instance exists.
 */
using PixelCrushers.DialogueSystem;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.Analytics;

namespace Derelicts
{
    // @class GameManager
    //
    // Main singleton for accessing the GameConfiguration(@ref GameConfiguration).
    // Current configurations accessed with:
    // @code
    // GameManager.Instance.config
    // @endcode

    public class GameManager : MonoBehaviour
    {
        /// <summary>
        /// Set either by Awake or by the Instance getter. Whichever runs first calls Initialize;
        /// Awake then finds _instance == this and skips a second Initialize.
        /// </summary>
        static GameManager _instance;
        public GameConfiguration config;
        public GameOverPanel gameOverPanelPrefab;

        /// <summary>
        /// When true, the base path of StartGame opens the governor screen once the loading screen
        /// is hidden. StartNewGame sets it, while ResetState and LoadGameFromFile clear it.
        /// </summary>
        public bool startFromGovernor = false;
        /// <summary>
        /// When assigned, StartGame builds CurrentShip from this scene-authored info instead of
        /// keeping the ship set by StartShip.
        /// </summary>
        public SceneShipInfo sceneShipInfo;
        public bool alwaysUseGeneratedStarmap = false;

        /// <summary>
        /// Quest names copied onto a scene-authored ship in StartGame, each also flagged "Used" in
        /// Lua.
        /// </summary>
        [Header("Test Quests")]
        public string[] testQuestNames = new string[] { };

        private TileMapView _mapView;
        private PlayerController _playerController;

        private SaveManager _saveManager;

        private IAchievementManager _achievementManager;

        private QuestTracker _questTracker;

        private GameClock _gameClock;

        /// <summary>
        /// True while entering a ship from a save or arena. It stops VisitCount from being
        /// incremented and makes FinalizeMapLoad skip landing selection. FinalizeMapLoad and the
        /// base path of StartGame reset it.
        /// </summary>
        private bool _isLoading;

        private List<Character> _backupCharacters;

        public event System.Action OnGameStarted;

        public bool WindowHasFocus
        {
            get; private set;
        }

        public Ship CurrentShip { get; set; }

        /// <summary>
        /// Falls back to level 1 when there is no ship or when the ship has no ShipParameters,
        /// which is the case for static and arena maps.
        /// </summary>
        public int CurrentShipLevel
        {
            get
            {
                return CurrentShip == null || CurrentShip.Info.ShipParameters == null ? 1 : CurrentShip.Info.ShipParameters.ShipLevel;
            }
        }

        public string SaveFileName { get; set; }

        public string CrewName {get; set;}

        public bool IsGameOver { get; private set; }

        /// <summary>
        /// Only the first GameManager survives; a later copy destroys its own GameObject and
        /// returns before the frame-rate settings below.
        /// </summary>
        private void Awake()
        {
            if (_instance == null)
            {
                _instance = this;
                Initialize();
            }
            else if (_instance != this)
            {
                Destroy(gameObject);
                return;
            }

            // The frame-rate settings below are applied on every Awake of the kept instance.
            // "-no-fps-cap" sets the target to -1, which leaves the frame rate to the platform
            // default.
            string[] args = System.Environment.GetCommandLineArgs();

            // Disable vsync for performance testing.
            if (System.Array.IndexOf(args, "-no-vsync") == -1)
            {
                QualitySettings.vSyncCount = 1;
            }
            if (System.Array.IndexOf(args, "-no-fps-cap") == -1 )
            {
                Application.targetFrameRate = 60;
            }
            else
            {
                Application.targetFrameRate = -1;
            }
        }

        // Display stacktrace for errors and exceptions.
        private void LogWithStackTrace(string logString, string stackTrace, LogType type)
        {
            // The Debug.Log calls below raise logMessageReceived again, but with LogType.Log, so
            // this handler does not recurse. Environment.StackTrace shows the stack of this
            // callback, not the one that logged the error.
            if (type == LogType.Error || type == LogType.Exception)
            {
                // output line
                Debug.Log(logString);

                // output stackTrace
                Debug.Log("*** stackTrace:");
                Debug.Log(stackTrace);

                // output system stacktrace
                Debug.Log("*** system stacktrace:");
                Debug.Log(System.Environment.StackTrace);
            }
        }

        /// <summary>
        /// The order matters: logging and culture come first, then bundles, the save manager and
        /// the database, and ResetState runs last because it needs config, SaveManager,
        /// QuestTracker and AchievementTracker in place.
        /// </summary>
        public void Initialize()
        {
            Debug.unityLogger.logEnabled = true;
            // This allows stack traces in exceptions for Android
            Application.SetStackTraceLogType(LogType.Log, StackTraceLogType.None);
            Application.SetStackTraceLogType(LogType.Warning, StackTraceLogType.None);
            Application.SetStackTraceLogType(LogType.Error, StackTraceLogType.ScriptOnly);
            Application.SetStackTraceLogType(LogType.Exception, StackTraceLogType.Full);
            Application.logMessageReceived += LogWithStackTrace;

            DialogueManager.DebugLevel = PixelCrushers.DialogueSystem.DialogueDebug.DebugLevel.Error;

            // Forcing en-US on all threads makes number formatting and parsing independent of the
            // player's system locale.
            CultureInfo ci = new CultureInfo("en-US");
            CultureInfo.DefaultThreadCurrentCulture = ci;
            CultureInfo.DefaultThreadCurrentUICulture = ci;

            // Casting the tick count to int keeps only its low 32 bits, which is enough for a
            // changing seed.
            Random.InitState((int)System.DateTime.Now.Ticks);

            Debug.Log("Game version: 1.2.1");

            Debug.Log("GameManager:Initialize()");

            Analytics.enabled = false;

            IsInitialized = true;
            WindowHasFocus = true;

            // Keeps this object, with QuestTracker, GameClock, GameSettings and the achievement
            // components, alive across scene loads.
            DontDestroyOnLoad(gameObject);

            AssetLoader.Initialize();
            AssetLoader.LoadBundle("itemicons");

            _saveManager = new SaveManager(false);

            // Both components are expected on this same GameObject; a missing one leaves its
            // field, and the matching static accessor, null.
            _questTracker = GetComponent<QuestTracker>();
            _gameClock = GetComponent<GameClock>();

            if (!Database.HasInstance())
            {
                DatabaseManager.Load(false);
            }

            AssetLoader.LoadBundle("cardscripts");

            GameSettings = GetComponent<GameSettings>();
            GameSettings.Initialize();
            CreateAchievementManager();

            LuaWrappers.Initialize();

            ResetState();
        }

        /// <summary>
        /// Routes by the scene that was open at launch: LoadingScene and SplashScreen go to the
        /// main menu, EndGame and MainMenu are left alone, and any other scene is started directly.
        /// </summary>
        private void Start()
        {
            GameSettings.Load();
            GameSettings.ApplyVideoSettings(false);

            if (SceneManager.GetActiveScene().name == "LoadingScene" || SceneManager.GetActiveScene().name == "SplashScreen")
            {
                ReturnToMainMenu();
                return;
            }
            else if (SceneManager.GetActiveScene().name == "EndGame")
            {
                return;
            }

            // If we've started the game without going through the title, then kill the opening scenes.
            if (SceneManager.GetActiveScene().name != "MainMenu")
            {
                // StartGame is subscribed before the transition starts, so it runs once the scenes
                // report loaded.
                GameSceneManager.Instance.OnScenesLoaded += StartGame;
                GameSceneManager.Instance.StartFromCurrentScene();
            }
        }

        private void CreateAchievementManager()
        {
            // AddComponent adds a new SteamAchievementManager each time this runs; Initialize is
            // only called when a component came back.
            _achievementManager = gameObject.AddComponent<SteamAchievementManager>();
            if (_achievementManager != null)
            {
                _achievementManager.Initialize();
            }
        }

        // Reset all global gamestate, including the PC model and the star map.
        //
        // Should be done between each load/save and between returning to title and loading/starting a new game.
        private void ResetState()
        {
            Debug.Log("ResetState");
            if (CurrentShip != null)
            {
                CurrentShip.Deactivate();
            }

            // Events are reset before Lua and the trackers re-hook, so no handlers from the
            // previous session stay attached.
            Events.ResetState();
            LuaEvents.HookEvents();

            if (AchievementTracker != null)
            {
                AchievementTracker.HookEvents();
            }

            DialogueManager.ResetDatabase(DatabaseResetOptions.KeepAllLoaded);

            startFromGovernor = false;
            SaveFileName = null;

            // Every session starts from a new GameState with the configured starting credits, full
            // energy and two starter energy cells.
            GameState = new GameState();

            GameState.Characters = new List<Character>();

            GameState.Credits = config.initialCredits;
            GameState.SetEnergy(GameState.MaxEnergy, false);

            InventoryItem e1 = InventoryItem.CreateItemNamed("Small Energy Cell");
            InventoryItem e2 = InventoryItem.CreateItemNamed("Medium Energy Cell");
            GameState.Inventory.AddItem(e1);
            GameState.Inventory.AddItem(e2);

            // Quest hooks run after the new GameState and its starting items are in place.
            if (QuestTracker != null)
            {
                QuestTracker.HookEvents();
                QuestTracker.HookInventory();
            }

            SaveManager.ResetMaps();
        }

        /// <summary>
        /// Writes the new save file before leaving the menu, then starts the base scene;
        /// startFromGovernor makes StartGame open the governor screen there.
        /// </summary>
        public void StartNewGame()
        {
            SaveManager.ClearDLCRequired();

            State.ArenaMode = false;
            CurrentShip = null;
            startFromGovernor = true;

            // The DLC-required flag is cleared above and set again only when some character has
            // the Class_Miner class ID, so the save records whether it needs DLC 0.
            foreach (Character character in GameState.Characters)
            {
                if (character.Class.DatabaseID == ID.GetID("Class_Miner"))
                {
                    SaveManager.SetDLCRequired(0);
                }
            }

            SaveManager.SaveToFile(SaveFileName);

            GameSceneManager.Instance.OnScenesLoaded += StartGame;

            GameSceneManager.Instance.StartFromBase();
        }

        /// <summary>
        /// Arena games build a placeholder ship named "Arena" over the given scene. _isLoading is
        /// set, so StartGame leaves VisitCount alone and FinalizeMapLoad goes straight to a room.
        /// </summary>
        public void StartNewArenaGame(string arenaSceneName)
        {
            SaveManager.ClearDLCRequired();

            State.ArenaMode = true;
            State.ArenaScore = new ArenaScore();
            SavedShipInfo newShipInfo = new SavedShipInfo
            {
                ShipName = "Arena",
                MapName = arenaSceneName
            };
            CurrentShip = new Ship(newShipInfo);
            
            foreach (Character character in GameState.Characters)
            {
                if (character.Class.DatabaseID == ID.GetID("Class_Miner"))
                {
                    SaveManager.SetDLCRequired(0);
                }
            }

            _isLoading = true;

            // Stores the arena scene in the save so that LoadGameFromFile can route back here
            // through StartFromArena.
            State.MapName = arenaSceneName;

            SaveManager.SaveToFile(SaveFileName);

            GameSceneManager.Instance.OnScenesLoaded += StartGame;

            GameSceneManager.Instance.StartFromExplorationScene(arenaSceneName);
        }

        public void ReturnToMainMenu()
        {
            if (CurrentShip != null)
            {
                CurrentShip.Deactivate();
            }

            // ResetState runs before the menu scene loads, so the menu starts from a blank
            // GameState.
            ResetState();

            GameSceneManager.Instance.OnScenesLoaded += StartMainMenu;

            GameSceneManager.Instance.TransitionToMainMenu();
        }

        public void StartFromBase()
        {
            GameSceneManager.Instance.OnScenesLoaded += StartGame;
            
            GameSceneManager.Instance.TransitionToBase(true);
        }

        /// <summary>
        /// Rebuilds the arena ship from the MapName kept in the loaded state and reopens that scene
        /// as a loaded game.
        /// </summary>
        public void StartFromArena()
        {
            var newShipInfo = new SavedShipInfo
            {
                ShipName = "Arena",
                MapName = State.MapName
            };
            CurrentShip = new Ship(newShipInfo);

            _isLoading = true;

            GameSceneManager.Instance.OnScenesLoaded += StartGame;

            GameSceneManager.Instance.StartFromExplorationScene(State.MapName);
        }

        /// <summary>
        /// Runs once per ReturnToMainMenu; it unsubscribes first and then hides the loading screen.
        /// </summary>
        void StartMainMenu()
        {
            GameSceneManager.Instance.OnScenesLoaded -= StartMainMenu;
            GameSceneManager.Instance.ShowLoadingScreen(false);
        }

        // Called after new game, load game, pressing 'start' in overload menu.
        void StartGame()
        {
            // Unsubscribing first keeps each entry point's subscription to a single run, even
            // though several methods add this same handler.
            GameSceneManager.Instance.OnScenesLoaded -= StartGame;

            CSVReader.LoadTables();

            // With no characters, as when a gameplay scene is played directly, the player-team
            // templates placed in the scene become the crew.
            if (State.Characters.Count == 0)
            {
                FindTestCharacters();
            }

            if (UIManager.HasInstance)
            {
                UIManager.Instance.InitCharacters();
            }

            // In combat test mode, setup stops after the characters, with no quests, map or music.
            if (GameSceneManager.Instance.combatTestMode)
            {
                return;
            }

            _questTracker.CheckQuestItems();
            AchievementTracker.CheckAllSideQuests();

            // Base branch: it fills the starmap only when it is empty, clears MapName so the save
            // records the player as docked, and returns before any ship-map work.
            if (GameSceneManager.Instance.ActiveScene == ActiveScene.Base)
            {
                if (State.Starmap.Count == 0)
                {
                    StarmapGenerator.PopulateStarmap();
                }

                State.MapName = null;

                AudioManager.Instance.PlayRandomMusic(config.baseMusic);

                if (startFromGovernor)
                {
                    var governorScreen = BaseUIManager.Instance.governorScreen.GetComponent<GovernorOfficeScreen>();
                    BaseUIManager.Instance.VisitGovernor(false);
                    // The governor screen is started in the loading screen's completion callback,
                    // so it begins only after the loading screen is hidden.
                    GameSceneManager.Instance.ShowLoadingScreen(false, delegate()
                    {
                        governorScreen.StartGovernor();
                    });
                }
                else
                {
                    GameSceneManager.Instance.ShowLoadingScreen(false);
                }
                _isLoading = false;
                return;
            }

            // A scene-authored ship replaces any CurrentShip set earlier; its quest list is
            // overwritten only when testQuestNames is non-empty.
            if (sceneShipInfo != null)
            {
                var newShipInfo = new SavedShipInfo(sceneShipInfo);
                CurrentShip = new Ship(newShipInfo);
                if (testQuestNames.Length > 0)
                {
                    CurrentShip.Info.Quests = new string[testQuestNames.Length];
                    System.Array.Copy(testQuestNames, CurrentShip.Info.Quests, testQuestNames.Length);
                    foreach (string qname in testQuestNames)
                    {
                        DialogueLua.SetQuestField(qname, "Used", true);
                    }
                }
            }

            if (string.IsNullOrEmpty(State.MapName))
            {
                State.MapName = CurrentShip != null ? CurrentShip.Info.MapName : null;
            }

            bool needsGenerate = false;
            _mapView = FindObjectOfType<TileMapView>();
            bool mapLoaded = false;

            // A saved map is used only if it has at least one unlocked landing tile; otherwise the
            // map is rebuilt below.
            var map = _saveManager.LoadMap(CurrentShip.Info.MapName);
            if (map != null && map.GetUnlockedLandingTiles().Count > 0)
            {
                Debug.Log("loaded map");
                _mapView.SetMap(map);
                _mapView.CreateTileContentsFromMap();
                _mapView.Initialize();

                mapLoaded = true;
            }

            // Rebuilding prefers the scene's XML map asset. Otherwise it generates a procedural
            // map, but only when the ship has ShipParameters, and then covers the whole map.
            if (!mapLoaded)
            {
                needsGenerate = true;

                if (_mapView.xmlMapAsset != null)
                {
                    _mapView.LoadXmlMap(_mapView.xmlMapAsset);
                }
                else
                {
                    Debug.Log("generating map");
                    if (CurrentShip.Info.ShipParameters != null)
                    {
                        var newmap = GenerateMap();
                        _mapView.SetMap(newmap);
                        _mapView.CreateTileContentsFromMap();
                    }
                }

                _mapView.Initialize();
                _mapView.CoverMap();
            }

            CurrentShip.Initialize();
            CurrentShip.Activate();

            if (CurrentShip.Info.ShipParameters != null)
            {
                var shipNameString = string.Format(Localize.GetText("Starmap/ShipFormat"), CurrentShip.Info.Registry, CurrentShip.Info.LocalizedShipName);
                UIManager.Instance.shipNameText.text = shipNameString;

                // Ships saved with no outline path get a default outline texture and offsets;
                // paths that are present go through SaveFixes.FixOldShipOutlinePath.
                if (string.IsNullOrEmpty(CurrentShip.Info.ShipParameters.OutlineTexturePath))
                {
                    // this is a temporary bug fix
                    CurrentShip.Info.ShipParameters.OutlineTexturePath = "Assets/Sprites/Ship Outlines/derelict-outlines-3x5-grid.png";
                    CurrentShip.Info.ShipParameters.OutlineTextureOffsetX = 2.82f;
                    CurrentShip.Info.ShipParameters.OutlineTextureOffsetY = -2.56f;

                }
                // This is a temporary 1.1.5 bug fix ...
                else
                {
                    SaveFixes.FixOldShipOutlinePath(CurrentShip.Info.ShipParameters);
                }
                
                Vector2 shipOutlineOffset = new Vector2(CurrentShip.Info.ShipParameters.OutlineTextureOffsetX, CurrentShip.Info.ShipParameters.OutlineTextureOffsetY);
                GameSceneManager.Instance.SetShipOutline(CurrentShip.Info.ShipParameters.OutlineTexturePath, shipOutlineOffset);

            }
            else
            {
                if (State.ArenaMode)
                {
                    // a lie, until we have the metadata for arena maps
                    GameSceneManager.Instance.SetShipOutline("Assets/Sprites/Ship Outlines/derelict-outlines-3x5-grid.png", new Vector2(-0.22f, 2.8f));
                }
            }
            _mapView.RefreshTileColors();
            _mapView.UpdateIcons();

            _playerController = FindObjectOfType<PlayerController>();
            
            // needsGenerate tells the player controller that this map was built now rather than
            // loaded from a save.
            _playerController.StartingNewMap = needsGenerate;
            _playerController.Initialize(_isLoading);

            // A visit is counted only when entering fresh, not when resuming from a save or arena,
            // so the stat below rises once per ship on its first visit.
            if (!_isLoading)
            {
                CurrentShip.Info.VisitCount += 1;
            }

            // IndexOf gives -1 when this ship's info is not in the starmap, as with arena and
            // scene-authored ships.
            State.LastVisitedStarmapIndex = State.Starmap.IndexOf(CurrentShip.Info);
            Debug.Log("visit count: " + CurrentShip.Info.VisitCount);
            if (CurrentShip.Info.VisitCount == 1)
            {
                Achievements.IncrementStat("NumShipsVisited", 1);
            }

            SaveFixes.FixHeroQuest(_mapView.Map);
            SaveFixes.FixGhostInTheMachineQuest(_mapView.Map);
            AudioManager.Instance.PlayRandomMusic(config.explorationMusic);

            StartCoroutine(FinalizeMapLoad());
        }

        /// <summary>
        /// Gives each crew member the unit view from the configured default template for its class
        /// ID. It is called after the bundles are prewarmed.
        /// </summary>
        void InitCharacters()
        {
            foreach (Character character in State.Characters)
            {
                var unitTemplatePath = Config.GetDefaultCharacterForClass(character.Class.DatabaseID.ToString());
                character.UnitView = unitTemplatePath.GetUnitView();
            }
        }

        /// <summary>
        /// Collects the bundle names for every enemy and NPC template on the map, adds the fixed
        /// crew bundles and the DLC crew bundle when DLC 0 is installed, and waits for the ship
        /// scene to prewarm them. The HashSet means a bundle shared by many templates is loaded
        /// once.
        /// </summary>
        IEnumerator FinalizeMapLoad()
        {
            HashSet<string> bundles = new HashSet<string>();
            HashSet<string> loaded = new HashSet<string>();

            System.Diagnostics.Stopwatch watch = new System.Diagnostics.Stopwatch();
            watch.Start();
            foreach (var tile in _mapView.Map.Tiles)
            {
                EnemySpawnData spawnData = tile.GetContentData<EnemySpawnData>();
                if (spawnData != null)
                {
                    foreach (string path in spawnData.UnitTemplatePaths)
                    {
                        if (!loaded.Contains(path))
                        {
                            UnitTemplate unitTemplate = AssetPathAttribute.AssetPath.Load<UnitTemplate>(path);
                            bundles.Add(UnitTemplate.TemplatePathToBundleName(unitTemplate.unitView));
                        }
                    }
                }

                TileNPCData npcData = tile.GetContentData<TileNPCData>();
                if (npcData != null)
                {
                    foreach (string path in npcData.UnitTemplatePaths)
                    {
                        if (!loaded.Contains(path))
                        {
                            UnitTemplate unitTemplate = AssetPathAttribute.AssetPath.Load<UnitTemplate>(path);
                            loaded.Add(path);
                            bundles.Add(UnitTemplate.TemplatePathToBundleName(unitTemplate.unitView));
                        }
                    }
                }
            }
            Debug.Log("preload " + bundles.Count + " templates");
            // ElapsedMilliseconds / 1000 gives seconds, e.g. 1500 ms logs 1.5.
            Debug.Log("gathered templates " + watch.ElapsedMilliseconds / 1000.0f);
            watch.Reset();
            watch.Start();

            string[] basePath = new string[]
            {
                "UnitViews/s02_assnavs",
                "UnitViews/s03_batwreckers",
                "UnitViews/s06___caps",
                "UnitViews/s01_scrapper",
                "UnitViews/s04_suptechs",
            };
            foreach (var path in basePath)
            {
                bundles.Add(path);
            }
            if (SaveManager.DLC.IsDLCInstalled(0))
            {
                bundles.Add("DLC1/UnitViews/s07_bigguns");
            }
            yield return GameSceneManager.Instance.PrewarmShipScene(new List<string>(bundles));
            
            InitCharacters();
            Debug.Log("prewarm done " + watch.ElapsedMilliseconds / 1000.0f);
            watch.Reset();
            watch.Start();
            // A fresh visit with two or more unlocked landing tiles opens landing selection;
            // loads, arenas and single-landing maps go straight to a room. Both continue 0.25 s
            // later through Invoke by method name, so renaming StartFromMap or StartFromRoom
            // breaks this silently.
            if (!_isLoading && _mapView.Map.GetUnlockedLandingTiles().Count > 1)
            {
                _playerController.StartLandingSelection();
                Invoke("StartFromMap", 0.25f);
            }
            else
            {
                _playerController.InitializeMap();
                Invoke("StartFromRoom", 0.25f);
            }
            _isLoading = false;
        }

        /// <summary>
        /// Grid ships use GridShipGenerator and other ships use ShipGenerator. Either map is saved
        /// under the ship's MapName so that later visits load it instead of generating it again.
        /// </summary>
        Map GenerateMap()
        {
            if (CurrentShip.Info.ShipParameters.GridPositions != null)
            {
                var gridShipGenerator = GetComponent<GridShipGenerator>();
                gridShipGenerator.Initialize();
                gridShipGenerator.ShipInfo = CurrentShip.Info;
                gridShipGenerator.shipParameters = CurrentShip.Info.ShipParameters;
                bool success = false;
                // Generate is repeated until it reports success, with no limit on attempts.
                while (!success)
                {
                    success = gridShipGenerator.Generate(gridShipGenerator.shipParameters.PieceSet);
                }
                _saveManager.SaveMap(CurrentShip.Info.MapName, gridShipGenerator.Map);
                return gridShipGenerator.Map;
            }
            else
            {
                var shipGenerator = GetComponent<ShipGenerator>();
                shipGenerator.Initialize();
                shipGenerator.shipParameters = CurrentShip.Info.ShipParameters;
                shipGenerator.Generate("");
                _saveManager.SaveMap(CurrentShip.Info.MapName, shipGenerator.Map);
                return shipGenerator.Map;
            }
        }

        /// <summary>
        /// Ships without ShipParameters have their own scene named by MapName; procedural ships all
        /// share the "Ship" scene. loadingGame feeds _isLoading for StartGame.
        /// </summary>
        public void StartShip(SavedShipInfo ship, bool loadingGame = false)
        {
            GameSceneManager.Instance.OnScenesLoaded += StartGame;
            _isLoading = loadingGame;
            CurrentShip = new Ship(ship);

            // Is this a static map?
            if (CurrentShip.Info.ShipParameters == null)
            {
                GameSceneManager.Instance.TransitionToShip(ship.MapName, true);
            }
            // Procedural map.
            else
            {
                GameSceneManager.Instance.TransitionToShip("Ship", true);
            }
        }

        /// <summary>
        /// Ship data and the map are saved before Deactivate. Clearing MapName marks the player as
        /// docked, which LoadGameFromFile reads to start at the base.
        /// </summary>
        public void ReturnToStation()
        {
            CurrentShip.SaveData();
            _saveManager.SaveMap(CurrentShip.Info.MapName, _mapView.Map);
            CurrentShip.Deactivate();
            State.MapName = null;
            GameSceneManager.Instance.OnScenesLoaded += StationLoaded;
            GameSceneManager.Instance.TransitionToBase(false);
        }

        // handle UI stuff after station loaded
        public void StationLoaded()
        {
            AudioManager.Instance.PlayRandomMusic(config.baseMusic);
            CurrentShip = null;
            State.RestBonusDuration = 0;
            State.HazardProtectionDuration = 0;
            GameSceneManager.Instance.OnScenesLoaded -= StationLoaded;
            if (State.OutOfEnergy())
            {
                Achievements.UnlockAchievement("ACH_RETURN_NO_ENERGY");
            }
            SaveGame();
            GameSceneManager.Instance.ShowLoadingScreen(false);
        }
        
        // heal all characters to max Health
        public void HealCharacters()
        {
            foreach (Character character in GameState.Characters)
            {
                character.Heal(-1);
            }
        }

        /// <summary>
        /// Returns true without writing when there is no save file name. During combat or a
        /// conversation it writes the player controller's SafeSaveData and skips the map save;
        /// otherwise it saves the current map and then the full state.
        /// </summary>
        public bool SaveGame()
        {
            bool result = true;
            if (!string.IsNullOrEmpty(SaveFileName))
            {
                if (CurrentShip != null && MapView != null)
                {
                    CurrentShip.SaveData();
                    if (Player.IsInCombat || DialogueManager.IsConversationActive)
                    {
                        result = SaveManager.SaveDataToFile(Player.SafeSaveData, SaveFileName);
                    }
                    else
                    {
                        if (MapView.Map != null)
                        {
                            SaveManager.SaveMap(CurrentShip.Info.MapName, MapView.Map);
                        }
                        result = SaveManager.SaveToFile(SaveFileName);
                    }
                }
                else
                {
                    result = SaveManager.SaveToFile(SaveFileName);
                }
                
            }
            Debug.Log(" * * * * GameManager >> SaveGame: Is called!");
            return result;
        }

        // Transition to landing selection map.
        public void StartFromMap()
        {
            MapView.UpdateTileCoverage();
            MapView.RefreshTileColors();

            // ActiveScene is reset to None before the transition to the map.
            GameSceneManager.Instance.ActiveScene = ActiveScene.None;

            GameSceneManager.Instance.TransitionToMap(delegate() { GameSceneManager.Instance.ShowLoadingScreen(false); });
        }

        // Transition to random room layout.
        public void StartFromRoom()
        {
            MapView.UpdateTileCoverage();
            MapView.RefreshTileColors();

            GameSceneManager.Instance.TransitionToGeneratedRoom(_playerController.Position, 
                delegate() { GameSceneManager.Instance.ShowLoadingScreen(false); });

            // The first room entry sets TimesAtShip to 1. Every later entry, while it is still 1,
            // plays the mission-check tutorial 3.5 s after arriving.
            if (DialogueLua.GetVariable("TimesAtShip").AsInt == 1)
            {
                StartCoroutine(TutorialBarkCoroutine());
            }
            else
            {
                DialogueLua.SetVariable("TimesAtShip", 1);
            }
            OnGameStarted.SafeInvoke();
        }

        IEnumerator TutorialBarkCoroutine()
        {
            yield return new WaitForSeconds(3.5f);
            Events.Tutorial("12_MissionCheck");
        }

        /// <summary>
        /// Looks in the "Base" scene when at the base and in the active scene otherwise, and does
        /// nothing if that scene is not loaded.
        /// </summary>
        void FindTestCharacters()
        {
            var scene = SceneManager.GetSceneByName(GameSceneManager.Instance.ActiveScene == ActiveScene.Base ? "Base" :
                GameSceneManager.Instance.ActiveSceneName);

            if (!scene.IsValid())
            {
                return;
            }

            List<UnitTemplate> unitTemplates = new List<UnitTemplate>();

            foreach (GameObject gameObject in scene.GetRootGameObjects())
            {
                UnitTemplate[] templates = gameObject.GetComponentsInChildren<UnitTemplate>();
                foreach (UnitTemplate ut in templates)
                {
                    // Only active player-team templates count; they are sorted by their order
                    // field so the crew order is stable.
                    if (ut != null && ut.gameObject.activeSelf && ut.team == CombatTeam.Player)
                    {
                        unitTemplates.Add(ut);
                    }
                }
            }

            unitTemplates.Sort((UnitTemplate a, UnitTemplate b) => { return a.order.CompareTo(b.order); });

            foreach (UnitTemplate unitTemplate in unitTemplates)
            {
                State.Characters.Add(unitTemplate.GetCharacter());
            }

            // New characters get an initialized inventory and recalculated maximums, and start at
            // full health.
            foreach (Character c in State.Characters)
            {
                c.Inventory.Initialize();
                c.UpdateMaxShieldsAndHealth();
                c.Health = c.MaxHealth;
            }
        }

        /// <summary>
        /// ResetState runs before loading so the file fills a clean GameState. On success the saved
        /// location picks the entry point: arena, base when MapName is empty or names no starmap
        /// ship, or that ship as a loaded game.
        /// </summary>
        public bool LoadGameFromFile(string filename, out string error)
        {
            error = null;
            if (!SaveManager.IsSaveFileValid(filename))
            {
                error = Localize.GetText("MainMenu/LoadError");
                return false;
            }
            startFromGovernor = false;
            ResetState();
            if (SaveManager.LoadFromFile(filename, out error) != null)
            {
                LuaEvents.RemoveAllCallbacks();
                SaveManager.LastUsedSaveFile = filename;
                SaveFileName = filename;

                if (State.ArenaMode)
                {
                    StartFromArena();
                }
                else if (string.IsNullOrEmpty(State.MapName))
                {
                    StartFromBase();
                }
                else
                {
                    var shipInfo = State.Starmap.Find(s => s.MapName == State.MapName);
                    if (shipInfo != null)
                    {
                        SaveFileName = filename;
                        StartShip(shipInfo, true);
                    }
                    else
                    {
                        StartFromBase();
                    }
                }
                return true;
            }
            return false;
        }

        public void SwitchToRoomOrMap()
        {
            // Ignored while the player is moving; otherwise it toggles between the map and the
            // room at the player's position.
            if (Player.IsMoving)
            {
                return;
            }

            if (GameSceneManager.Instance.ActiveScene == ActiveScene.Map)
            {
                GameSceneManager.Instance.TransitionToGeneratedRoom(_playerController.Position);
            }
            else
            {
                GameSceneManager.Instance.TransitionToMap();
                Events.Tutorial("03_Inside_PDA");
            }
        }

        void OnScannerButton()
        {
            if (GameSceneManager.Instance.ActiveScene == ActiveScene.Room)
            {
                GameSceneManager.Instance.TransitionToMap();
            }
        }

        public void GameOver(bool outOfEnergy = false)
        {
            IsGameOver = true;
            UIManager.Instance.HideUI();
            UIManager.Instance.pauseMenuButton.gameObject.SetActive(false);
            // In hardcore mode the save is deleted and forgotten at game over, so neither Reload
            // nor OnApplicationQuit can bring it back.
            if (SaveManager.SaveMode == SaveMode.Hardcore && !string.IsNullOrEmpty(SaveFileName))
            {
                SaveManager.DeleteSaveFile(SaveFileName);
                SaveManager.LastUsedSaveFile = null;
                SaveFileName = null;
            }
            GameOverPanel panel = Instantiate(gameOverPanelPrefab).GetComponent<GameOverPanel>();
            if (State.ArenaMode)
            {
                panel.ShowArenaScore = true;
            }
            panel.OutOfEnergy = outOfEnergy;
            panel.OnButtonPressed += OnGameOverReady;
        }

        /// <summary>
        /// Unsubscribes first so the panel's callback is handled once. Restart resets state and,
        /// after the loading screen has been shown for 1 s, tears everything down.
        /// </summary>
        void OnGameOverReady(GameOverPanel panel, GameOverPanel.GameOverResult result)
        {
            panel.OnButtonPressed -= OnGameOverReady;
            switch (result)
            {
                case GameOverPanel.GameOverResult.Quit:
                    Application.Quit();
                    break;
                case GameOverPanel.GameOverResult.Restart:
                    IsGameOver = false;
                    ResetState();
                    GameSceneManager.Instance.ShowLoadingScreen(true);
                    Invoke("RestartAfterGameOver", 1f);
                    break;
                case GameOverPanel.GameOverResult.Reload:
                    IsGameOver = false;
                    string error;
                    if (LoadGameFromFile(SaveFileName, out error))
                    {
                        break;
                    }
                    // A save that can't be loaded restarts the game instead.
                    Debug.LogError(error);
                    goto case GameOverPanel.GameOverResult.Restart;
                default:
                    Debug.Log("Unhandled GameOverResult: " + result + "???");
                    break;
            }
        }

        // handles unclean shutdown of GameManager and all of it's attendant systems
        void RestartAfterGameOver()
        {
            // Destroy takes effect at the end of the frame, so the code below still runs. After
            // that, the destroyed objects compare equal to null, which lets the GameManager in
            // LoadingScene become the new instance and route to the main menu.
            Destroy(DialogueManager.Instance.gameObject);
            Destroy(GameSceneManager.Instance.gameObject);
            Destroy(AudioManager.Instance.gameObject);
            Destroy(gameObject);
            Camera[] cameras = FindObjectsOfType<Camera>();
            foreach (Camera camera in cameras)
            {
                if (camera.gameObject.name != "GameOverCanvas(Clone)")
                {
                    camera.enabled = false;
                }
            }
            SceneManager.LoadScene("LoadingScene");
        }

        void OnApplicationFocus(bool hasFocus)
        {
            WindowHasFocus = hasFocus;
        }

        /// <summary>
        /// Skipping the save after game over keeps the final defeated state from being written.
        /// </summary>
        void OnApplicationQuit()
        {
            Debug.Log(" * * * * GameManager >> OnApplicationQuit: Is called!");

            if (_achievementManager != null)
            {
                _achievementManager.Shutdown();
            }

            if (!IsGameOver)
            {
                SaveGame();
            }
        }

        // Main singleton.
        public static GameManager Instance
        {
            // Unlike the accessors below, this finds and initializes a scene GameManager on first
            // use; it assumes one exists in the loaded scenes.
            get
            {
                if (_instance == null)
                {
                    _instance = (GameManager)FindObjectOfType(typeof(GameManager));
                    _instance.Initialize();
                }
                return _instance;
            }
        }

        /// <summary>
        /// The static accessors below return null, and their setters do nothing, while no instance
        /// is assigned; none of them creates one.
        /// </summary>
        public static bool HasInstance
        {
            get
            {
                return _instance != null;
            }
        }

        public static GameConfiguration Config
        {
            get
            {
                return _instance == null ? null : _instance.config;
            }
        }

        public static GameState State
        {
            get
            {
                return _instance == null ? null : _instance.GameState;
            }
            set
            {
                if (_instance != null)
                {
                    _instance.GameState = value;
                }
            }
        }

        public static GameSettings Settings
        {
            get
            {
                return _instance == null ? null : _instance.GameSettings;
            }
        }

        public static SaveManager SaveManager
        {
            get
            {
                return _instance == null ? null : _instance._saveManager;
            }
        }

        public static IAchievementManager Achievements
        {
            get
            {
                return _instance == null ? null : _instance._achievementManager;
            }
            set
            {
                if (_instance != null)
                {
                    _instance._achievementManager = value;
                }
            }
        }

        public static AchievementTracker AchievementTracker
        {
            get
            {
                // Looked up with GetComponent on every access instead of being cached.
                return _instance == null ? null : _instance.GetComponent<AchievementTracker>();
            }
        }

        public static QuestTracker QuestTracker
        {
            get
            {
                return _instance == null ? null : _instance._questTracker;
            }
        }

        public static PlayerController Player
        {
            get
            {
                return _instance == null ? null : _instance.PlayerController;
            }
        }

        public static GameClock Clock
        {
            get
            {
                return _instance == null ? null : _instance._gameClock;
            }
        }

        public bool IsInitialized { get; private set; }
        public GameState GameState { get; private set; }
        public GameSettings GameSettings { get; private set; }

        public TileMapView MapView
        {
            get { return _mapView; }
        }

        public PlayerController PlayerController
        {
            get { return _playerController; }
        }
    }

    public static class GameParameters
    {
        /// <summary>
        /// Cost grows as (n + 1) to the power 1.5, rounded: 0 cards drawn costs 1 and 3 cards drawn
        /// costs 4^1.5 = 8.
        /// </summary>
        public static int CardDrawCost(int numberOfCardsDrawn)
        {
            return Stats.RoundToInt(Mathf.Pow(numberOfCardsDrawn + 1, 1.5f));
        }
    }
}
