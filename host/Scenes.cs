// The start's scene builders: each scene's root objects as the scene would hold them, the few values it sets, and its buttons' listeners.
using System;
using System.Collections.Generic;
using Derelicts;
using InControl;
using PixelCrushers.DialogueSystem;
using Panda;
using TMPro;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.Rendering.PostProcessing;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UnityEngine.Video;
using Object = UnityEngine.Object;

namespace Host
{
    /// <summary>Scene-held assets come from Resources: ScriptableObjects under "Config/", prefabs under "Prefabs/"
    /// ("Prefabs/&lt;Class&gt;.&lt;field&gt;" or "Prefabs/&lt;field&gt;" for any *Prefab field left empty), static and arena maps under "Maps/".</summary>
    public static partial class Scenes
    {
        /// <summary>
        /// Names both the registered arena scene and its map asset, Resources "Maps/Arena";
        /// MainMenuScene gives the same name to the menu's arenaSceneName, so the three stay in
        /// step through this one constant.
        /// </summary>
        public const string ArenaScene = "Arena";
        /// <summary>
        /// Holds the Resources paths PrefabFor is loading at this moment; a nested request for a
        /// path already in the set is skipped rather than loaded again, so a prefab that names
        /// itself cannot recurse.
        /// </summary>
        static readonly HashSet<string> loading = new HashSet<string>();

        /// <summary>
        /// Installs the reference hooks, then registers each scene by name with a builder; nothing
        /// is built here, since each builder runs only when SceneManager builds its scene.
        /// </summary>
        public static void Register()
        {
            // PrefabFor's return value tells Engine whether it answered the field: true (even with
            // a null value) for the two special fields and any *Prefab field, false for every
            // other field.
            Engine.ReferenceSource = PrefabFor;
            Engine.FillEmptyCollections = true;
            Application.cloudProjectId = "local-project";   // the project's settings: bug reports are filed under it
            // Only SplashScreen (0) and Managers (1) get build indices; every other scene is
            // registered with -1.
            Scene("SplashScreen", 0, Splash);
            Scene("Managers", 1, Managers);
            Scene("LoadingScene", -1, Loading);
            Scene("MainMenu", -1, MainMenuScene);
            Scene("Base", -1, BaseScene);
            Scene("LuaConsole", -1, LuaConsoleScene);
            Scene("ExplorationUI", -1, ExplorationUI);
            Scene("Background", -1, Background);
            Scene("Combat", -1, CombatScene);
            Scene(CombatTestScene, -1, CombatTest);
            Scene("EndGame", -1, EndGame);
            // Ship scenes: the generated ship, the arena and each static map named by the configuration.
            Scene("Ship", -1, () => Ship(null));
            // If Maps/Arena is absent, Resources.Load returns null and the arena is built exactly
            // as the generated "Ship" scene is.
            Scene(ArenaScene, -1, () => Ship(Resources.Load<TextAsset>("Maps/" + ArenaScene)));
            // The configuration is read once, at registration; if it or its starmap list is
            // missing, only the fixed scenes above are registered. Empty names and "Ship" are
            // skipped, so the generated ship keeps its own builder.
            var config = Config<GameConfiguration>("GameConfiguration");
            if (config != null && config.defaultStarmapContents != null)
                foreach (var info in config.defaultStarmapContents)
                    if (info != null && !string.IsNullOrEmpty(info.mapName) && info.mapName != "Ship")
                    {
                        // Copies the name now: the lambda runs later, when the scene is built, and
                        // must use the name as registered rather than read info.mapName again.
                        string map = info.mapName;
                        // Each static map becomes its own scene, e.g. a mapName of "Outpost"
                        // registers scene "Outpost" built from "Maps/Outpost".
                        Scene(map, -1, () => Ship(Resources.Load<TextAsset>("Maps/" + map)));
                    }
        }

        // The builder makes the roots; then every root's references are filled and its panels and controls set up, before anything wakes.
        static void Scene(string name, int buildIndex, Action build) => SceneManager.RegisterScene(name, buildIndex, () =>
        {
            // The builder runs first, so every root exists before any is finished.
            build();
            // Finish sees every root in the scene, including roots that helpers such as
            // CrewUICanvas or Canvas make alongside the builder's own; a root created after this
            // loop is not finished.
            foreach (var root in SceneManager.GetSceneByName(name).GetRootGameObjects()) Finish(root);
        });

        // ---------- helpers ----------
        static T Config<T>(string name) where T : Object => Resources.Load<T>("Config/" + name);

        // A *Prefab field is an asset: Resources "Prefabs/<Class>.<field>" or "Prefabs/<field>", else it stays empty.
        static bool PrefabFor(Component owner, string field, Type type, out Object value)
        {
            // Starts empty, so a true return with nothing found leaves the field null.
            value = null;
            // In game the settings panel has no dialog of its own: its code then uses the crew UI's.
            if (owner is GameSettingsPanel && field == "confirmDialog" && owner.GetComponentInParent<MainMenu>(true) == null) return true;
            // The bar's last selected rows are set by its list rows when they are selected.
            if (owner is MercenariesPanel && (field == "selectedMerc" || field == "selectedCrew")) return true;
            // The match ignores case, so "cardPrefab" and "CARDPREFAB" both qualify; any other
            // field falls back to Engine's own handling.
            if (!field.EndsWith("Prefab", StringComparison.OrdinalIgnoreCase)) return false;
            // The class-specific path is tried first, then the shared one: HandPanel's cardPrefab
            // tries "Prefabs/HandPanel.cardPrefab", then "Prefabs/cardPrefab". The class name is
            // the owner's runtime type, so a subclass looks under its own name.
            foreach (var path in new[] { "Prefabs/" + owner.GetType().Name + "." + field, "Prefabs/" + field })
            {
                if (!loading.Add(path)) continue;   // a prefab naming itself
                // The finally clears the path even if the load throws, so the set never keeps a
                // path that is no longer loading.
                try
                {
                    var g = Resources.Load<GameObject>(path);
                    // A GameObject field gets the prefab itself; any other type gets that
                    // component from the prefab's root object. A found prefab ends the search even
                    // when GetComponent returns null.
                    if (g != null) { value = type == typeof(GameObject) ? g : g.GetComponent(type); break; }
                }
                finally { loading.Remove(path); }
            }
            // Every *Prefab field counts as answered here, found or not.
            return true;
        }

        /// <summary>
        /// Makes an empty object; with a parent it is placed at the parent's origin, because
        /// SetParent keeps local values.
        /// </summary>
        static GameObject Go(string name, Transform parent = null, bool ui = false)
        {
            var g = new GameObject(name);
            // Under a RectTransform parent the child becomes a UI element even when ui is false;
            // adding RectTransform replaces the plain Transform.
            if (ui || (parent != null && parent is RectTransform)) g.AddComponent<RectTransform>();
            if (parent != null) g.transform.SetParent(parent, false);
            return g;
        }
        /// <summary>
        /// Get-or-add: calling it twice returns the same component, which lets helpers such as Btn
        /// and Label run on objects that already have them.
        /// </summary>
        static T Add<T>(GameObject g) where T : Component { var c = g.GetComponent<T>(); return c != null ? c : g.AddComponent<T>(); }
        static T Ui<T>(string name, Transform parent) where T : Component => Add<T>(Go(name, parent, true));
        /// <summary>
        /// A root-level UI object carrying both a Canvas and a CanvasGroup, so the whole canvas can
        /// be shown, hidden or faded as a unit.
        /// </summary>
        static GameObject Canvas(string name) { var g = Go(name, null, true); Add<Canvas>(g); Add<CanvasGroup>(g); return g; }
        static Camera Cam(string name, bool main = false, Transform parent = null)
        {
            var g = Go(name, parent);
            // The MainCamera tag is what Camera.main looks for; cameras built without it are never
            // returned by Camera.main.
            if (main) g.tag = "MainCamera";
            return Add<Camera>(g);
        }
        /// <summary>
        /// Reuses the first text under the parent, inactive ones included, and sets the text only
        /// when it is empty, so an existing label wins over the one passed in.
        /// </summary>
        static TextMeshProUGUI Label(Transform parent, string text)
        {
            var t = parent.GetComponentInChildren<TextMeshProUGUI>(true);
            if (t == null) t = Ui<TextMeshProUGUI>("Text", parent);
            if (string.IsNullOrEmpty(t.text)) t.text = text;
            if (t.font == null) t.font = Resources.Load<TMP_FontAsset>("Fonts/Exo");
            return t;
        }
        // A button as the scene holds it: a labelled Button whose onClick calls the scene's handler.
        // A text that follows the language: LocalizedTMP needs the text's font and material.
        static TextMeshProUGUI Localized(TextMeshProUGUI t, string field)
        {
            // Falls back to the Exo font and its normal material only when they are missing, then
            // tags the text with its localization field; a second call on the same text overwrites
            // the field name.
            if (t.font == null) t.font = Resources.Load<TMP_FontAsset>("Fonts/Exo");
            if (t.fontSharedMaterial == null) t.fontSharedMaterial = Resources.Load<Material>("Fonts/Exo Normal");
            Add<LocalizedTMP>(t.gameObject).fieldName = field;
            return t;
        }
        /// <summary>
        /// The Image gives the button a graphic; a null handler leaves onClick empty for another
        /// step to wire, as ShipParts does for the scan and wait buttons.
        /// </summary>
        static Button Btn(GameObject g, string label, UnityAction onClick)
        {
            Add<Image>(g);
            var b = Add<Button>(g);
            Label(g.transform, label);
            if (onClick != null) b.onClick.AddListener(onClick);
            return b;
        }
        static Button Btn(Transform parent, string name, string label, UnityAction onClick) => Btn(Go(name, parent, true), label, onClick);
        /// <summary>
        /// Works on a button that already exists, e.g. SaveParts labels and wires the bug report's
        /// send and cancel buttons this way.
        /// </summary>
        static Button Btn(Button b, string label, UnityAction onClick) => Btn(b.gameObject, label, onClick);

        /// <summary>
        /// Splash, MainMenu, Base and ExplorationUI each call this, so each gets its own
        /// InputManager and an EventSystem driven by InControl's input module.
        /// </summary>
        static void InputAndEvents(Transform parent = null)
        {
            Add<InputManager>(Go("InputManager", parent));
            var es = Go("EventSystem", parent);
            Add<EventSystem>(es);
            Add<InControlInputModule>(es);
        }

        // ---------- 0: splash, loading and the persistent managers ----------
        static void Splash()
        {
            var camera = Cam("Main Camera", true);
            Add<PlatformManager>(Go("PlatformManager"));
            InputAndEvents();
            var canvas = Canvas("SplashCanvas");
            var splash = Add<SplashScreen>(canvas);
            splash.mainCamera = camera;
            splash.logoWait = 2f;
            splash.clip = Resources.Load<VideoClip>("Video/Intro");
            // The video player sits on the main camera and does not start by itself when the scene
            // wakes, leaving the splash to choose when the clip plays.
            splash.videoPlayer = Add<VideoPlayer>(camera.gameObject);
            splash.videoPlayer.playOnAwake = false;
            splash.logoCanvas = Ui<CanvasGroup>("Logo", canvas.transform);
            // The logo starts fully transparent.
            splash.logoCanvas.alpha = 0;
            splash.loadingCanvas = Ui<CanvasGroup>("Loading", canvas.transform);
        }

        static void Loading()
        {
            // This camera is not tagged MainCamera; LoadingScene receives its object directly.
            var camera = Cam("LoadingCamera");
            var canvas = Canvas("LoadingScreen");
            Add<LoadingScene>(canvas).loadingCamera = camera.gameObject;
            Label(canvas.transform, "Loading...");
        }

        // Build index 1: Awake order DialogueManager → GameManager → GameSceneManager → AudioManager.
        static void Managers()
        {
            // Created in the Awake order noted above: the dialogue manager first, then the game
            // manager, scene manager and audio manager.
            var dm = Go("DialogueManager");
            var controller = Add<DialogueSystemController>(dm);
            Add<DialogueSystemEvents>(dm);
            Add<DialogueHelpers>(dm);
            var ui = Canvas("Dialogue UI");
            ui.transform.SetParent(dm.transform, false);
            var dialogue = Add<DerelictsDialogueUI>(ui);
            dialogue.dialogueCanvas = ui.GetComponent<Canvas>();
            // The dialogue system is pointed at the canvas object that carries
            // DerelictsDialogueUI.
            controller.displaySettings.dialogueUI = ui;
            // The conversation panel (log, portraits, names, credits, subtitle and response panels) stays closed until a conversation opens it.
            var main = Ui<PixelCrushers.UIPanel>("Main Panel", ui.transform);
            var elements = dialogue.conversationUIElements;
            elements.mainPanel = main;
            elements.defaultNPCSubtitlePanel = Ui<StandardUISubtitlePanel>("NPC Subtitle Panel", main.transform);
            elements.defaultPCSubtitlePanel = Ui<StandardUISubtitlePanel>("PC Subtitle Panel", main.transform);
            elements.defaultMenuPanel = Ui<StandardUIMenuPanel>("Response Menu Panel", main.transform);
            dialogue.conversationArea = Ui<ConversationScrollArea>("Conversation Area", main.transform);
            dialogue.PCPanel = Go("PC Panel", main.transform);
            dialogue.NPCPanel = Go("NPC Panel", main.transform);
            dialogue.PCPortrait = Ui<Image>("Portrait", dialogue.PCPanel.transform);
            dialogue.NPCPortrait = Ui<Image>("Portrait", dialogue.NPCPanel.transform);
            dialogue.PCName = Ui<TextMeshProUGUI>("Name", dialogue.PCPanel.transform);
            dialogue.NPCName = Ui<TextMeshProUGUI>("Name", dialogue.NPCPanel.transform);
            dialogue.creditPanel = Ui<CreditsDisplay>("Credits", main.transform);
            // Deactivated only after all its children are built, so the whole panel tree exists,
            // hidden, when a conversation first opens it.
            main.gameObject.SetActive(false);

            var gm = Go("GameManager");
            var manager = Add<GameManager>(gm);
            manager.config = Config<GameConfiguration>("GameConfiguration");
            Add<QuestTracker>(gm); Add<GameClock>(gm); Add<GameSettings>(gm); Add<AchievementTracker>(gm);
            Add<GridShipGenerator>(gm); Add<ShipGenerator>(gm); Add<QuestContentGenerator>(gm);
            Add<PandaBehaviour>(gm).enabled = false;   // QuestContentGenerator enables it to run a recipe
            Add<Localize>(gm).languageFonts = Config<LanguageFonts>("LanguageFonts");
            // Pooled UI pieces for every scene (hand cards, combat text popups, tooltip and link details panels, comic result texts), keyed by
            // the very prefab objects their users' fields hold: Resources hands back the same one.
            Add<ObjectPool>(gm).poolInfo = Array.ConvertAll(new[] { ("HandPanel.cardPrefab", 10), ("CombatUIManager.textPopupPrefab", 4), ("detailsPanelPrefab", 2), ("ComicPanel.resultTextPrefab", 4) },
                p => new ObjectPool.PoolInfo { prefab = Resources.Load<GameObject>("Prefabs/" + p.Item1), preload = p.Item2 });
            Add<BugReportLogCollector>(gm);   // the log a bug report carries

            // The scene manager lives on a canvas so its loading screen can draw; the canvas is
            // disabled at the end, keeping the loading text hidden until something enables it.
            var sm = Canvas("GameSceneManager");
            var scenes = Add<GameSceneManager>(sm);
            scenes.shaderVariants = new ShaderVariantCollection();
            // The loading text is the label's object on this canvas.
            Add<LoadingScreen>(sm).loadingText = Label(sm.transform, "Loading...").gameObject;
            Add<SceneColorManager>(sm).colorThemes = Config<ShipColorThemes>("ShipColorThemes");
            Add<PostProcessVolume>(Go("PostProcess", sm.transform));
            sm.GetComponent<Canvas>().enabled = false;

            var am = Go("AudioManager");
            var audio = Add<AudioManager>(am);
            Add<AudioSource>(am);
            // Four new, empty mixers, one per channel: master, music, effects and UI.
            audio.masterMixer = new AudioMixer(); audio.musicMixer = new AudioMixer(); audio.effectsMixer = new AudioMixer(); audio.uiMixer = new AudioMixer();
            // The first group whose path matches "Effects" (then "UI") in its own mixer becomes
            // the target group for those sounds.
            audio.effectsGroup = audio.effectsMixer.FindMatchingGroups("Effects")[0];
            audio.uiGroup = audio.uiMixer.FindMatchingGroups("UI")[0];
        }

        // ---------- menus and base ----------
        static void MainMenuScene()
        {
            Cam("Main Camera", true);
            InputAndEvents();
            var canvas = Canvas("MainMenuCanvas");
            var menu = Add<MainMenu>(canvas);
            menu.arenaSceneName = ArenaScene;
            menu.starfieldSpeed = 0.01f;
            menu.menuLayoutGroup = Ui<CanvasGroup>("MenuButtons", canvas.transform);
            var t = menu.menuLayoutGroup.transform;
            // These three are kept as fields and also lead menuButtons, which holds all seven
            // buttons in the order they are created.
            menu.continueButton = Btn(t, "ContinueButton", "Continue", menu.OnContinueButton);
            menu.campaignButton = Btn(t, "CampaignButton", "New Campaign", menu.OnNewGameButton);
            menu.loadGameButton = Btn(t, "LoadGameButton", "Load Game", menu.OnLoadGameButton);
            menu.menuButtons = new[]
            {
                menu.continueButton, menu.campaignButton, menu.loadGameButton,
                Btn(t, "ArenaButton", "Arena", menu.OnArenaButton),
                Btn(t, "SettingsButton", "Settings", menu.OnOptionsButton),
                Btn(t, "CreditsButton", "Credits", menu.OnCreditsButton),
                Btn(t, "QuitButton", "Quit", menu.OnQuitButton),
            };

            var crew = Ui<CrewCreationPanel>("CrewPanel", canvas.transform);
            menu.crewPanel = crew;
            // Always three character panels, Character1 to Character3.
            crew.characterPanels = new CharacterCreationPanel[3];
            for (int i = 0; i < 3; i++)
            {
                // Personality and the five skill values are texts whose parent carries their tooltip.
                var c = crew.characterPanels[i] = Ui<CharacterCreationPanel>("Character" + (i + 1), crew.transform);
                c.personalityText = Ui<TextMeshProUGUI>("Text", Ui<DetailsTooltip>("Personality", c.transform).transform);
                // Skill labels come in this fixed order: index 0 is Weaponry, and index 4 is
                // Speech.
                c.skillLabels = Array.ConvertAll(new[] { "Weaponry", "Tech", "Medical", "Scavenging", "Speech" },
                    skill => Ui<TextMeshProUGUI>("Value", Ui<DetailsTooltip>(skill, c.transform).transform));
                c.nameField = Ui<TMP_InputField>("NameField", c.transform);
                c.nameField.onValueChanged.AddListener(c.OnNameChanged);
                // Arrows beside the portrait, the class and the personality.
                Btn(c.transform, "PreviousPortraitButton", "<", c.OnPreviousPortrait); Btn(c.transform, "NextPortraitButton", ">", c.OnNextPortrait);
                Btn(c.transform, "PreviousClassButton", "<", c.OnPreviousClass); Btn(c.transform, "NextClassButton", ">", c.OnNextClass);
                Btn(c.transform, "PreviousPersonalityButton", "<", c.OnPreviousPersonality); Btn(c.transform, "NextPersonalityButton", ">", c.OnNextPersonality);
            }
            crew.startButton = Btn(crew.transform, "StartButton", "Start", crew.OnStartButton);
            crew.backButton = Btn(crew.transform, "BackButton", "Back", crew.OnBackButton);
            Btn(crew.transform, "RandomizeButton", "Randomize", crew.OnRandomizeButton);
            var difficulty = Ui<DifficultyPanel>("DifficultyPanel", crew.transform);
            crew.difficultyPanel = difficulty;
            // The group makes the two difficulty toggles exclusive; Normal is switched on first,
            // so it is the starting choice.
            var group = Add<ToggleGroup>(difficulty.gameObject);
            difficulty.normalToggle = Ui<Toggle>("NormalToggle", difficulty.transform);
            difficulty.hardcoreToggle = Ui<Toggle>("HardcoreToggle", difficulty.transform);
            difficulty.normalToggle.isOn = true;
            foreach (var toggle in new[] { difficulty.normalToggle, difficulty.hardcoreToggle })
            {
                toggle.group = group;
                Label(toggle.transform, toggle == difficulty.normalToggle ? "Normal" : "Hardcore");
                // The listener ignores the new value, and ToggleGroup switches the other toggle
                // off when one is chosen, so one switch calls OnToggleValueChanged once for each
                // of the two toggles.
                toggle.onValueChanged.AddListener(on => difficulty.OnToggleValueChanged());
            }
        }

        // The crew screen's canvas, with the panels CrewUI finds by name.
        static GameObject CrewUICanvas()
        {
            var canvas = Canvas("CrewUICanvas");
            Add<DragAndDropHandler>(canvas);
            var g = Go("CrewUI", canvas.transform);
            var crewUI = Add<CrewUI>(g);
            var layout = Go("PanelLayout", g.transform);
            Ui<AbilityPanel>("AbilityPanel", layout.transform);
            var character = Ui<CharacterPanel>("CharacterPanel", layout.transform);
            // The skills panel is nested under a Frame inside the character panel, not directly
            // under the layout.
            Ui<SkillsPanel>("SkillsPanel", Go("Frame", character.transform).transform);
            Ui<EquipmentPanel>("EquipmentPanel", layout.transform);
            Ui<InventoryPanel>("InventoryPanel", layout.transform);
            Ui<HandPanel>("HandPanel", g.transform);
            // Despite its name this is a plain UI object with a CanvasGroup, not a Canvas; the
            // confirm dialog sits under it.
            crewUI.confirmPanelCanvas = Go("ConfirmPanelCanvas", canvas.transform);
            Add<CanvasGroup>(crewUI.confirmPanelCanvas);
            crewUI.confirmDialog = Ui<ConfirmDialog>("ConfirmDialog", crewUI.confirmPanelCanvas.transform);
            // These toggle buttons sit on the canvas itself, outside the CrewUI object.
            crewUI.crewButton = Ui<ToggleButton>("CrewButton", canvas.transform);
            crewUI.inventoryButton = Ui<ToggleButton>("InventoryButton", canvas.transform);
            return canvas;
        }

        static void BaseScene()
        {
            Cam("Main Camera", true);
            InputAndEvents();
            var canvas = Canvas("BaseCanvas");
            var ui = Add<BaseUIManager>(canvas);
            ui.crewUICanvas = CrewUICanvas();
            // This scanner button is not kept in a field and has no handler here.
            Btn(canvas.transform, "ScannerButton", "Scanner", null);
            ui.menuButton = Btn(canvas.transform, "MenuButton", "Menu", null);
            ui.crewButton = Btn(canvas.transform, "CrewButton", "Crew", null);
            ui.inventoryButton = Btn(canvas.transform, "InventoryButton", "Inventory", null);
            ui.closeScannerButton = Btn(canvas.transform, "CloseScannerButton", "Close", null);
            ui.questLogButton = Ui<ToggleButton>("QuestLogButton", canvas.transform);
            ui.starmapTitle = Go("StarmapTitle", canvas.transform);
            Add<CanvasGroup>(ui.starmapTitle);
            ui.starmapScreen = Ui<StarmapScreen>("StarmapScreen", canvas.transform);
            ui.governorScreen = Ui<GovernorOfficeScreen>("GovernorScreen", canvas.transform);
            ui.governorScreen.introConversation = "Governor/Intro";
            ui.barScreen = Ui<BarScreen>("BarScreen", canvas.transform);
            ui.baseShop = Ui<BaseShop>("BaseShop", canvas.transform);
            ui.medicalScreen = Ui<MedicalScreen>("MedicalScreen", canvas.transform);
            ui.researchScreen = Ui<ResearchScreen>("ResearchScreen", canvas.transform);
            var buttons = Go("BaseButtons", canvas.transform);
            Add<CanvasGroup>(buttons);
            // The menu button moves under BaseButtons to share that CanvasGroup, but it is not
            // part of the baseButtons array.
            ui.menuButton.transform.SetParent(buttons.transform, false);
            ui.baseButtons = new[]
            {
                Btn(buttons.transform, "ShipButton", "Ship", ui.OnShipButton),
                Btn(buttons.transform, "GovernorButton", "Governor", ui.OnGovernorButton),
                Btn(buttons.transform, "BarButton", "Bar", ui.OnBarButton),
                Btn(buttons.transform, "ShopButton", "Shop", ui.OnShopButton),
                Btn(buttons.transform, "MedicalButton", "Medical", ui.OnMedicalButton),
                Btn(buttons.transform, "ResearchButton", "Research", ui.OnResearchButton),
            };
            BaseParts(ui);
        }

        static void LuaConsoleScene()
        {
            // The console scene has no camera and no EventSystem of its own.
            var canvas = Canvas("LuaConsoleCanvas");
            var console = Add<LuaConsole>(canvas);
            console.luaConsolePanel = Go("LuaConsolePanel", canvas.transform, true);
            Add<LuaConsolePanelScript>(console.luaConsolePanel);
        }

        // ---------- a ship: the map scene and its companions ----------
        static void Ship(TextAsset xmlMap)
        {
            Cam("Main Camera", true);
            var view = Go("TileMapView");
            Add<MeshFilter>(view); Add<MeshRenderer>(view);
            // A null map asset is the generated ship; the arena and static maps pass their XML
            // here.
            Add<TileMapView>(view).xmlMapAsset = xmlMap;
            Go("Contents", view.transform);
            var pc = Go("PlayerController");
            var player = Add<PlayerController>(pc);
            Add<PathController>(pc);
            Add<LowEnergyBark>(Go("LowEnergyBark", pc.transform));
            // The player's camera zoom is bounded to sizes 3 through 12.
            player.cameraSizeMin = 3; player.cameraSizeMax = 12; player.followCameraMargins = new Vector2(0.2f, 0.2f);
            player.zoomSensitivity = player.triggerZoomSensitivity = 1;
            player.scrollSensitivity = player.mouseScrollSensitivity = player.stickScrollSensitivity = 1;
            player.edgeScrollAreaPct = new Vector2(0.02f, 0.02f); player.maxEdgeScrollSpeed = new Vector2(10, 10);
            player.tilesToMoveBeforeSpeedup = 3; player.speedIncreasePerTile = 0.5f; player.minSpeed = 4;
            Add<SpriteRenderer>(Go("ShipLayout"));
            Add<EnemyRespawner>(Go("EnemyRespawner"));
            Add<MapBorder>(Go("MapBorder"));
        }

        static void ExplorationUI()
        {
            InputAndEvents();
            // The UI camera is not tagged MainCamera.
            Cam("UICamera");
            var map = Canvas("MapCanvas");
            var ui = Add<UIManager>(map);
            Add<TilePicker>(map);
            ui.mapIcons = Config<MapIconList>("MapIcons");
            ui.closeButton = Btn(map.transform, "CloseButton", "Close", null);
            Go("ScannerConsolePanel", map.transform, true);
            ui.waitButton = Btn(map.transform, "WaitButton", "Wait", null);
            // The wait button's energy cost text sits in a Layout child of the button.
            Ui<TextMeshProUGUI>("EnergyCostText", Go("Layout", ui.waitButton.transform, true).transform);
            ui.scanButton = Btn(map.transform, "ScanButton", "Scan", null);
            ui.focusedScanButton = Btn(map.transform, "FocusedScanButton", "Focused Scan", null);
            ui.pauseMenuButton = Btn(map.transform, "PauseMenuButton", "Menu", null);
            ui.crewButton = Ui<ToggleButton>("CrewButton", map.transform);
            ui.inventoryButton = Ui<ToggleButton>("InventoryButton", map.transform);
            ui.questLogButton = Ui<ToggleButton>("QuestLogButton", map.transform);
            ui.scannerButton = Ui<ToggleButton>("ScannerButton", map.transform);
            ui.characterHealthPanels = new CharacterScannerHealthPanel[3];
            for (int i = 0; i < 3; i++) ui.characterHealthPanels[i] = Ui<CharacterScannerHealthPanel>("CharacterHealthPanel" + (i + 1), map.transform);
            // The crew's energy over the map, and the path-cost popup whose first child is its text.
            var energy = Add<EnergyDisplay>(ui.topEnergyDisplay = Go("TopEnergyDisplay", map.transform, true));
            energy.energyText = Ui<TextMeshProUGUI>("EnergyText", energy.transform);
            // A composite format with two placeholders: values 7 and 10 would read "7/10".
            energy.format = "{0}/{1}";
            ui.energyUsagePopUp = Ui<MapViewPopup>("EnergyUsagePopUp", map.transform);
            // Made immediately after the popup, so this text is the popup's first child.
            Ui<TextMeshProUGUI>("Text", ui.energyUsagePopUp.transform);
            ui.stanceButtonsPanel = Go("StanceButtons", map.transform, true);
            ui.stanceButtons = new Toggle[3];
            // Three stance toggles, made without a toggle group.
            for (int i = 0; i < 3; i++) ui.stanceButtons[i] = Ui<Toggle>("Stance" + (i + 1), ui.stanceButtonsPanel.transform);
            // Room UI gets its own root canvas, apart from the map canvas.
            var room = Canvas("RoomUICanvas");
            // The room's hazards show in the room and in combat, each with its name and description as a tooltip.
            ui.hazardIcons = new[] { Ui<Image>("HazardIcon1", room.transform), Ui<Image>("HazardIcon2", room.transform) };
            foreach (var icon in ui.hazardIcons) Add<DetailsTooltip>(icon.gameObject);
            Add<ButtonShiner>(Btn(room.transform, "ScannerButton", "CIMS", null).gameObject);   // its shine, which the pause menu stops and restores
            // The pause menu is drawn over both the map and the room: a canvas of its own.
            ui.pauseMenu = Ui<PauseMenu>("PauseMenu", Canvas("PauseMenuCanvas").transform);
            // The returned canvas is not kept here; it is still a scene root, so Scene's loop
            // finishes it.
            CrewUICanvas();
        }

        static void Background()
        {
            Cam("Main Camera", true);
            var g = Go("SceneGenerator");
            var generator = Add<SceneGenerator>(g);
            // Layer objects are named from 1, "Layer 1" up to "Layer " plus NumLayers, and are
            // made before the two cameras, so they are the generator's first children.
            for (int i = 1; i <= SceneGenerator.NumLayers; i++) Go("Layer " + i, g.transform);
            generator.backgroundCamera = Cam("BackgroundCamera", false, g.transform);
            generator.foregroundCamera = Cam("ForegroundCamera", false, g.transform);
        }

        static void CombatScene()
        {
            var cm = Go("CombatManager");
            Add<CombatManager>(cm); Add<CombatLog>(cm);
            // Four columns about the centre (2 apart, a gap between the sides), rows 6 deep.
            var field = Add<Battlefield>(Go("Battlefield"));
            field.origin = new Vector2(-4, -3); field.lineSize = new Vector2(2, 6);
            CombatParts(Add<CombatUIManager>(Canvas("CombatUIManager")));
            Add<AnimationManager>(Go("AnimationManager"));
            ComicParts(Add<ComicSceneDirector>(Canvas("ComicSceneDirector")));
            // The combat camera carries this scene's audio listener.
            Add<AudioListener>(Cam("CombatCamera").gameObject);
            // Looks down at 30 degrees on the field's centre, so depth shows.
            var view = Cam("BattlefieldCamera").transform;
            // Euler(30,0,0) points the camera 30 degrees down, along (0, -0.5, 0.866); the camera
            // sits 10 units back on that line (10·sin30 = 5 up, 10·cos30 ≈ 8.66 back), so its view
            // centres on the origin.
            view.position = new Vector3(0, 5, -8.66f); view.rotation = Quaternion.Euler(30, 0, 0);
        }

        static void EndGame()
        {
            Cam("Main Camera", true);
            var canvas = Canvas("EndGameCanvas");
            var end = Add<EndGameSequence>(canvas);
            end.fadeInTime = 1; end.scrollDuration = 5; end.panelFadeInTime = end.panelFadeOutTime = 0.5f;
            end.speechBubbleTimeOffset = 0.5f; end.waitAfterScrollTime = 1; end.endSequenceFadeOutTime = 1; end.waitBeforeCreditsTime = 1;
            // The panel start times step by 2 (1, 3, 5, 7), and the first two panels each last 2,
            // so panel 1 runs from 1 to 3 as panel 2 begins at 3.
            end.panel1Time = 1; end.panel1Duration = 2; end.panel2Time = 3; end.panel2Duration = 2; end.panel3Time = 5; end.panel4Time = 7;
            end.scrollRect = Ui<ScrollRect>("Scroll", canvas.transform);
            var panels = new CanvasGroup[4];
            for (int i = 0; i < 4; i++)
            {
                // Each of the four panels sits inside the scroll view and holds its own Speech
                // group.
                panels[i] = Ui<CanvasGroup>("Panel" + (i + 1), end.scrollRect.transform);
                Ui<CanvasGroup>("Speech", panels[i].transform);
            }
            end.panel1 = panels[0]; end.panel2 = panels[1]; end.panel3 = panels[2]; end.panel4 = panels[3];
            // The credits sit on a canvas of their own: the sequence's canvas fades out before they show.
            end.creditsPanel = Ui<CreditsPanel>("CreditsPanel", Canvas("CreditsCanvas").transform);
        }
    }
}
