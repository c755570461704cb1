/*
 * Drives the in-game HUD: Awake finds the canvases, buttons and crew UI, then click, input and
 * game events are wired so the code can switch which canvas and panels are shown as play moves
 * between map, room, combat, the crew screens and the pause menu. A UIState value records the
 * current screen, and the State setter keeps the previous one so that closing the crew UI or the
 * pause menu can return to where the player was. Two counters, the state-change lock and the
 * room-UI lock, gate keyboard shortcuts, opening the crew screens and the Exit key. Most
 * navigation handlers first check the ability panel for unsaved changes and act only after the
 * player applies them in a confirm dialog.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using DG.Tweening;
using InControl;
using PixelCrushers.DialogueSystem;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using Button = UnityEngine.UI.Button;
using Random = UnityEngine.Random;
using Toggle = UnityEngine.UI.Toggle;

namespace Derelicts {
    // Player HUD and interface, including the pause menu.
    public class UIManager : MonoBehaviour {
        /// <summary>
        /// Which screen the HUD is showing. SetState and the Update shortcuts branch on it, and
        /// PauseMenu is entered only through the menu button handler.
        /// </summary>
        public enum UIState {
            None,
            Map,
            CrewUI,
            Room,
            Combat,
            PauseMenu
        }

        // UI runs at a constant resolution.
        private static Vector2 _referenceResolution = new Vector2(1920, 1080);

        /// <summary>
        /// Lazily resolves the singleton with a scene search when Awake has not yet stored one.
        /// Once found, the value is cached for later calls.
        /// </summary>
        public static UIManager Instance {
            get {
                if (_instance == null) {
                    _instance = FindObjectOfType<UIManager>();
                }
                return _instance;
            }
        }

        /// <summary>
        /// Reads the backing field directly, so unlike Instance it never triggers a scene search
        /// and is false until an instance has been stored.
        /// </summary>
        public static bool HasInstance => _instance != null;

        public static Vector2 ReferenceResolution => _referenceResolution;

        /// <summary>
        /// Every assignment, even one that repeats the current state, moves the old value into
        /// _previousState. Callers that want to keep the earlier screen recoverable must avoid
        /// setting the same state twice.
        /// </summary>
        public UIState State {
            get => _state;
            set {
                _previousState = _state;
                _state = value;
            }
        }

        public CrewUI CrewUI => _crewUI;
        public Camera UICamera => _camera;
        public Canvas MapCanvas => _mapCanvas;
        public Canvas RoomCanvas => _roomCanvas;
        public Canvas TooltipCanvas => tooltipCanvas;
        public Button CIMSButton => _roomScannerButton;
        public GameObject TopEnergyDisplay => topEnergyDisplay;
        /// <summary>
        /// Dereferences _instance directly, so this is only usable after Awake has assigned the
        /// singleton.
        /// </summary>
        public static IconUtility IconUtility => _instance._iconUtility;
        public static TilePicker TilePicker => _instance.GetComponent<TilePicker>();
        public bool IsQuestLogVisible { get; private set; }

        /// <summary>
        /// True if either the base UI manager's pause menu or this manager's pause menu is open.
        /// Each manager is checked only when it exists, so the property works in scenes that have
        /// just one of them.
        /// </summary>
        public static bool IsPauseMenuVisible {
            get {
                if (BaseUIManager.HasInstance && BaseUIManager.Instance.pauseMenu.IsVisible) {
                    return true;
                }

                if (HasInstance && Instance.pauseMenu.IsVisible) {
                    return true;
                }

                return false;
            }
        }

        public MapIconList mapIcons;

        /// <summary>
        /// Backing field for Instance. It is set in Awake or by the lazy lookup.
        /// </summary>
        private static UIManager _instance;
        private Camera _camera;
        private Canvas _mapCanvas;
        private Canvas _roomCanvas;
        private Button _closeButton;
        private Button _roomScannerButton;
        private CrewUI _crewUI;
        private RectTransform _scannerConsolePanel;
        private Tweener _scannerConsoleTweener;
        private Tweener _scannerGroupTweener;
        /// <summary>
        /// Anchored on-screen position of the scanner console, captured in Awake.
        /// ShowScannerConsole slides relative to this value, so it must be read before any tween
        /// moves the panel.
        /// </summary>
        private Vector2 _scannerConsolePosition;
        private UIState _state;
        /// <summary>
        /// The state held before the last State assignment. HideCrewUI and OnPauseMenuHide restore
        /// it.
        /// </summary>
        private UIState _previousState;

        // Semaphore
        private int _stateChangeSemaphore;
        /// <summary>
        /// Nesting counters: each Lock or LockRoomUI adds one and each unlock subtracts one.
        /// Actions are allowed only when both are zero.
        /// </summary>
        private int _roomUISemaphore;

        // Pause menu
        private bool _cimsButtonBlinking;

        /// <summary>
        /// Energy-cost label inside the wait button. It is looked up in Start by a child path and
        /// filled by UpdateButtonEnergyTexts.
        /// </summary>
        private TextMeshProUGUI _waitButtonEnergyText;
        /// <summary>
        /// Every text registered here receives the same string from SetControlHint. List.Add
        /// accepts duplicates, and Remove drops only the first match.
        /// </summary>
        private List<TextMeshProUGUI> _controlHints = new List<TextMeshProUGUI>();

        // UI items
        public CanvasGroup loadingScreenGroup;
        public GameObject scannerFrames;
        public Canvas tooltipCanvas;
        public PauseMenu pauseMenu;
        public QuestLogPanel questLogPanel;
        public Button pauseMenuButton;
        public ToggleButton crewButton;
        public ToggleButton inventoryButton;
        public ToggleButton questLogButton;
        public ToggleButton scannerButton;
        public Button closeButton;

        // Scanner
        public CanvasGroup scannerGroup;
        public CharacterScannerHealthPanel[] characterHealthPanels;
        public GameObject stanceButtonsPanel;
        public Toggle[] stanceButtons;
        public RoomConditionsPanel roomConditionsPanel;
        public ActionsMenu actionsMenu;
        public Button scanButton;
        public Button focusedScanButton;
        public Button waitButton;
        public GameObject talkButtonPrefab;
        public TextMeshProUGUI outOfEnergyHint;
        public TextMeshProUGUI topPrompt;
        public GameObject topEnergyDisplay;
        public GameObject bottomEnergyDisplay;
        public GameObject bottomCreditsDisplay;
        public TextMeshProUGUI shipNameText;
        public TextMeshProUGUI mapCoordinatesText;
        public ThreatDisplay threatDisplay;
        public Image[] hazardIcons;
        public MapStatusIconRow statusIconRow;
        public MapViewPopup energyUsagePopUp;

        /// <summary>
        /// Looping color pulse on the out-of-energy hint. Non-null means the pulse is running.
        /// </summary>
        private Tweener _outOfEnergyTweener;
        private IconUtility _iconUtility;

        public event Action OnScanButton;
        public event Action OnWaitButton;

        /// <summary>
        /// The first instance claims the singleton and any later one destroys its GameObject. The
        /// remaining setup finds child objects by fixed names, so renaming UICamera, RoomUICanvas,
        /// CloseButton, ScannerButton, CrewUICanvas, CrewUI or ScannerConsolePanel in the scene
        /// breaks these lookups.
        /// </summary>
        private void Awake() {
            if (_instance == null) {
                _instance = this;
            } else if (this != _instance) {
                Destroy(gameObject);
            }

            _camera = GameObject.Find("UICamera").GetComponent<Camera>();

            // The map UI is always present.
            _mapCanvas = GetComponent<Canvas>();

            _roomCanvas = GameObject.Find("RoomUICanvas")
                      .GetComponent<Canvas>();

            _closeButton = _mapCanvas.transform.Find("CloseButton")
                                     .GetComponent<Button>();
            _closeButton.onClick.AddListener(OnCloseButtonClicked);

            _roomScannerButton = _roomCanvas.transform.Find("ScannerButton")
                                            .GetComponent<Button>();
            _roomScannerButton.onClick.AddListener(OnRoomScannerButtonClicked);

            pauseMenuButton.onClick.AddListener(OnRoomMenuButtonClicked);
            // Gives the pause menu a reference to the button that opened it.
            pauseMenu.MenuButton = pauseMenuButton.gameObject;

            // When the pause menu closes, OnPauseMenuHide restores the state held before the menu
            // opened.
            pauseMenu.OnHide += OnPauseMenuHide;

            // The inventory UI has its own canvas.
            Canvas inventoryCanvas = GameObject.Find("CrewUICanvas").GetComponent<Canvas>();
            _crewUI = inventoryCanvas.transform.Find("CrewUI").GetComponent<CrewUI>();
            _scannerConsolePanel = _mapCanvas.transform.Find("ScannerConsolePanel").transform as RectTransform;

            // Stores the resting position before any tween runs, so that showing the console later
            // slides it back to exactly this X.
            _scannerConsolePosition = _scannerConsolePanel.anchoredPosition;
            _iconUtility = IconUtility.Instance;
            // Hands the serialized map icon list to the shared icon utility, which later serves
            // hazard icons from it.
            _iconUtility.SetMapIcons(mapIcons);

            // Subscribes ScenesLoaded, which unsubscribes itself on its first call.
            GameSceneManager.Instance.OnScenesLoaded += ScenesLoaded;
            
            Events.OnCombatEnded += OnEndCombat;
        }

        /// <summary>
        /// Hides the hint and prompt texts, hooks the four top-menu buttons and the Exit action,
        /// and picks the first scene mode. Combat test mode starts straight in the combat layout
        /// instead of the map.
        /// </summary>
        public void Start() {
            outOfEnergyHint.gameObject.SetActive(false);
            topPrompt.gameObject.SetActive(false);
            crewButton.Button.onClick.AddListener(OnCrewButtonClicked);
            inventoryButton.Button.onClick.AddListener(OnInventoryButtonClicked);
            questLogButton.Button.onClick.AddListener(OnQuestLogButtonClicked);
            scannerButton.Button.onClick.AddListener(OnScannerButtonClicked);

            // The wait button must have a Layout/EnergyCostText child holding a TextMeshProUGUI,
            // or this lookup fails.
            _waitButtonEnergyText = waitButton.transform.Find("Layout/EnergyCostText").GetComponent<TextMeshProUGUI>();

            GameManager.Instance.OnGameStarted += OnGameStarted;

            // If we're testing combat, don't show the map.
            if (GameSceneManager.Instance.combatTestMode) {
                Show(ActiveScene.Combat);
            } else {
                Show(ActiveScene.Map);
            }

            InputManager.Instance.AddListener(InputManager.Actions.Exit, OnExitPressed);
        }

        /// <summary>
        /// Runs once: it removes itself from the event before doing any work. Stance buttons are
        /// synced only when the first DLC is installed; otherwise their whole panel is hidden.
        /// </summary>
        private void OnGameStarted() {
            GameManager.Instance.OnGameStarted -= OnGameStarted;

            UpdateButtonEnergyTexts();

            if (GameManager.SaveManager.DLC.IsDLCInstalled((int)DLCManager.DLCType.DLC1)) {
                UpdateStanceButtons();
            } else {
                stanceButtonsPanel.SetActive(false);
            }

            roomConditionsPanel.UpdateIcons();
            actionsMenu.Initialize();
        }

        /// <summary>
        /// Adds a text to the hint list. Before any instance exists the call does nothing, so texts
        /// registered that early never receive hints.
        /// </summary>
        public static void RegisterControlHint(TextMeshProUGUI text) {
            if (_instance != null) {
                _instance._controlHints.Add(text);
            }
        }

        public static void UnregisterControlHint(TextMeshProUGUI text) {
            if (_instance != null) {
                _instance._controlHints.Remove(text);
            }
        }

        /// <summary>
        /// Writes one string into every registered hint text. Passing null clears them all, which
        /// is how ShowMoveHint hides the hint.
        /// </summary>
        public static void SetControlHint(string text) {
            if (_instance != null) {
                foreach (TextMeshProUGUI hintText in _instance._controlHints) {
                    hintText.text = text;
                }
            }
        }

        /// <summary>
        /// Fills a fixed three health panels from the crew list. With two characters, for example,
        /// panels 0 and 1 are initialized and shown, and panel 2 is disabled and hidden. The
        /// inspector array must hold at least three panels.
        /// </summary>
        public void InitCharacters() {
            for (int i = 0; i < 3; i++) {
                if (GameManager.State.Characters.Count > i) {
                    characterHealthPanels[i].gameObject.SetActive(true);
                    characterHealthPanels[i].Initialize(GameManager.State.Characters[i]);
                } else {
                    characterHealthPanels[i].Disable();
                    characterHealthPanels[i].gameObject.SetActive(false);
                }
            }
        }

        /// <summary>
        /// Sets the crew, inventory, quest log, scanner and close buttons to the same interactable
        /// state.
        /// </summary>
        public void EnableTopMenu(bool enable) {
            crewButton.Button.interactable = enable;
            inventoryButton.Button.interactable = enable;
            questLogButton.Button.interactable = enable;
            scannerButton.Button.interactable = enable;
            closeButton.interactable = enable;
        }

        /// <summary>
        /// Toggles the whole root canvas that holds the status icon row, so everything else under
        /// that canvas is shown or hidden with it. If the root has no Canvas, nothing changes.
        /// </summary>
        public void EnableStatusIcons(bool enable) {
            Canvas canvas = statusIconRow.transform.root.GetComponent<Canvas>();

            if (canvas != null) {
                canvas.gameObject.SetActive(enable);
            }
        }

        /// <summary>
        /// Space the HUD takes up at the screen edges. Combat returns all zeros; every other state
        /// reserves 120 units at the top and 63 at the bottom.
        /// </summary>
        public RectOffset GetMargins() {
            RectOffset margins = new RectOffset();

            if (_state == UIState.Combat) {
                return margins;
            }

            // Make room for the top bar.
            margins.top = 120;

            // Make room for the scanner.
            margins.bottom = 63;

            return margins;
        }

        /// <summary>
        /// The wait button shows half the energy cost of one move, rounded by Stats.RoundToInt; a
        /// move costing 6 shows 3. Unlock and the stance handler call this again after the state
        /// they read may have changed.
        /// </summary>
        public void UpdateButtonEnergyTexts() {
            int halfTimeEP = Stats.RoundToInt(GameManager.State.GetEnergyCost(GameManager.State.GetMoveEnergyCost()) / 2.0f);
            _waitButtonEnergyText.text = string.Format(Localize.GetText("UI/EPFormat"), halfTimeEP);
        }

        /// <summary>
        /// Turns on the toggle that matches the current stance: index 0 is Stealth, 1 Normal and 2
        /// Rush, the same mapping OnStanceButtonClicked uses. Any other stance selects Normal.
        /// Nothing happens without the first DLC.
        /// </summary>
        public void UpdateStanceButtons() {
            if (!GameManager.SaveManager.DLC.IsDLCInstalled((int)DLCManager.DLCType.DLC1)) {
                return;
            }

            switch (GameManager.State.Stance) {
                case MovementStance.Normal:
                {
                    stanceButtons[1].isOn = true;
                }
                    break;
                case MovementStance.Stealth:
                {
                    stanceButtons[0].isOn = true;
                }
                    break;
                case MovementStance.Rush:
                {
                    stanceButtons[2].isOn = true;
                }
                    break;
                default:
                    stanceButtons[1].isOn = true;
                    break;
            }
        }

        /// <summary>
        /// With show set, it walks every value of the status flag enum in declaration order and
        /// fills one icon per flag present in the room, stopping after two. For example, three
        /// active flags fill only the two that come first in the enum. A zero-valued flag never
        /// matches, because condition &amp; 0 is 0.
        /// </summary>
        public void UpdateHazardIcon(bool show) {
            if (show) {
                // Figure out what conditions are here and show them.
                MapTile.StatusFlags condition = PlayerController.GetRoomCondition();
                int numActive = 0;

                foreach (MapTile.StatusFlags flag in Enum.GetValues(typeof(MapTile.StatusFlags))) {
                    if ((condition & flag) != 0) {
                        // Turn on the icon and update it.
                        hazardIcons[numActive].gameObject.SetActive(true);
                        SetHazardIcon(hazardIcons[numActive], condition & flag);
                        numActive++;

                        // We assume there will only be two hazards to display.
                        if (numActive > 1) {
                            break;
                        }
                    }
                }

                // Turn off unused icons.
                for (int active = numActive; active < 2; active++) {
                    hazardIcons[active].gameObject.SetActive(false);
                }
            } else {
                // Disable icons.
                foreach (Image icon in hazardIcons) {
                    icon.gameObject.SetActive(false);
                }
            }
        }

        /// <summary>
        /// Sets the icon's sprite and builds its tooltip from localization keys formed from the
        /// flag's enum name. The immunity line is added while hazard protection lasts, except for
        /// the three energy and quantum conditions listed.
        /// </summary>
        private void SetHazardIcon(Image icon, MapTile.StatusFlags condition) {
            icon.sprite = IconUtility.Instance.GetHazardIcon(condition);
            string key = $"Map/Hazard/{condition}/Name";
            string description = $"Map/Hazard/{condition}/Description";
            string text = $"<color=#a94976>{Localize.GetText(key)}:</color> {Localize.GetText(description)}";

            // Show hazard immunity for armor.
            if (GameManager.State.HazardProtectionDuration > 0
                && condition != MapTile.StatusFlags.EnergySurge
                && condition != MapTile.StatusFlags.EnergyFlux
                && condition != MapTile.StatusFlags.QuantumDisturbance) {
                text += "\n\n";
                text += UIHelpers.Colorize(Localize.GetText("Combat/Immune"), "10a010");
            }

            icon.GetComponent<DetailsTooltip>().SetText(text);
        }

        /// <summary>
        /// Refreshes hazard icons and the color theme only when the active scene is combat or a
        /// room. On the map it does nothing.
        /// </summary>
        public void UpdateColorTheme() {
            ActiveScene activeScene = GameSceneManager.Instance.ActiveScene;

            if (activeScene == ActiveScene.Combat || activeScene == ActiveScene.Room) {
                UpdateHazardIcon(true);
                GameSceneManager.Instance.ColorManager.UpdateColorTheme();
            }    
        }

        /// <summary>
        /// Skips the refresh while the player is loading or landing. With no player object, the
        /// display is always updated.
        /// </summary>
        public void UpdateThreatDisplay(bool playSound = true) {
            if (GameManager.Player != null) {
                // Don't display threats in the scanner while we're moving between planets or have just
                // arrived. It looks kind of odd for the level to drop back to 0 - Security then to jump back
                // up to something higher.
                if (GameManager.Player.PlayerState == ExplorationState.Loading || GameManager.Player.IsLanding) {
                    return;
                }
            }

            threatDisplay.UpdateDisplay(playSound);
        }

        public void ShowMoveHint(bool show) {
            if (show) {
                SetControlHint(Localize.GetText("Map/StopActionHint"));
            } else {
                SetControlHint(null);
            }
        }

        /// <summary>
        /// Showing starts the yoyo pulse only if none is running, so repeated calls do not stack
        /// tweens. Hiding kills the pulse and clears the field, so the next show restarts from the
        /// base color.
        /// </summary>
        public void ShowOutOfEnergyHint(bool show) {
            if (show) {
                outOfEnergyHint.gameObject.SetActive(true);

                if (_outOfEnergyTweener == null) {
                    outOfEnergyHint.color = HexRGB.Color("a94976");
                    _outOfEnergyTweener = outOfEnergyHint.DOColor(HexRGB.Color("833a5c"), 1.5f)
                                                         .SetLoops(-1, LoopType.Yoyo);
                }
            } else {
                outOfEnergyHint.gameObject.SetActive(false);
                
                if (_outOfEnergyTweener != null) {
                    _outOfEnergyTweener.Kill();
                    _outOfEnergyTweener = null;
                }
            }
        }

        /// <summary>
        /// A null or empty string hides the prompt; any other text shows it.
        /// </summary>
        public void ShowPrompt(string text) {
            if (string.IsNullOrEmpty(text)) {
                topPrompt.text = null;
                topPrompt.gameObject.SetActive(false);
            } else {
                topPrompt.gameObject.SetActive(true);
                topPrompt.text = text;
            }
        }

        private void ScenesLoaded() {
            GameSceneManager.Instance.OnScenesLoaded -= ScenesLoaded;
        }

        /// <summary>
        /// Removes the button and combat-end listeners that Awake and Start added.
        /// </summary>
        public void OnDisable() {
            crewButton.Button.onClick.RemoveListener(OnCrewButtonClicked);
            inventoryButton.Button.onClick.RemoveListener(OnInventoryButtonClicked);
            questLogButton.Button.onClick.RemoveListener(OnQuestLogButtonClicked);
            scannerButton.Button.onClick.RemoveListener(OnScannerButtonClicked);
            _closeButton.onClick.RemoveListener(OnCloseButtonClicked);
            _roomScannerButton.onClick.RemoveListener(OnRoomScannerButtonClicked);
            pauseMenuButton.onClick.RemoveListener(OnRoomMenuButtonClicked);
            Events.OnCombatEnded -= OnEndCombat;
        }

        /// <summary>
        /// Entry point for changing the HUD's scene mode. If the ability panel has unsaved changes,
        /// the switch waits on the confirm dialog: Apply saves them, hides the crew UI and
        /// switches, while Cancel calls CancelChanges and leaves the current mode in place.
        /// </summary>
        public void Show(ActiveScene sceneMode) {
            // If we're on the char sheet and are making changes, remind the user to hit apply,
            // since it won't be saved.
            if (CrewUI.Instance.AbilityPanel.HasUnsavedChanges()) {
                CrewUI.Instance.ShowConfirmDialog(Localize.GetText("Ability/AbilityChanges"), Localize.GetText("Ability/Confirm"),
                                                  Localize.GetText("Menu/Apply"), Localize.GetText("Menu/Cancel"), (result) => {
                                                      if (result == ConfirmDialogResult.Ok) {
                                                          CrewUI.Instance.AbilityPanel.ApplyChanges();
                                                          _crewUI.Hide();
                                                          SwitchSceneMode(sceneMode);
                                                      } else {
                                                          CrewUI.Instance.AbilityPanel.CancelChanges();
                                                      }
                                                  });
            } else {
                _crewUI.Hide();
                SwitchSceneMode(sceneMode);
            }
        }

        /// <summary>
        /// Enables at most one of the map and room canvases, refreshes or clears hazard icons, and
        /// sets the matching UIState. Map mode also slides the scanner console in and enables the
        /// cursor; room and combat modes disable the cursor. ActiveScene values not listed are
        /// ignored.
        /// </summary>
        private void SwitchSceneMode(ActiveScene sceneMode) {
            switch (sceneMode) {
                case ActiveScene.None:
                {
                    // No UI is visible.
                    _mapCanvas.enabled = false;
                    _roomCanvas.enabled = false;
                    UpdateHazardIcon(false);
                    SetState(UIState.None);
                }
                    break;
                case ActiveScene.Map:
                {
                    // Show the map UI canvas elements; hide room UI elements.
                    _mapCanvas.enabled = true;
                    _roomCanvas.enabled = false;
                    UpdateHazardIcon(false);
                    SetState(UIState.Map);
                    ShowScannerConsole(true);
                    scannerButton.SetSelected(true);
                    InputManager.Instance.SetCursorEnabled(true);
                }
                    break;
                case ActiveScene.Room:
                {
                    // Show the room UI canvas elements.
                    _mapCanvas.enabled = false;
                    _roomCanvas.enabled = true;
                    SetState(UIState.Room);
                    UpdateHazardIcon(true);
                    InputManager.Instance.SetCursorEnabled(false);
                }
                    break;
                case ActiveScene.Combat:
                {
                    // Show the combat UI canvas elements.
                    _mapCanvas.enabled = false;
                    _roomCanvas.enabled = true;
                    UpdateHazardIcon(true);
                    SetState(UIState.Combat);
                    InputManager.Instance.SetCursorEnabled(false);
                }
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Goes to the room layout directly through SwitchSceneMode, so the unsaved-ability check
        /// in Show is not applied here.
        /// </summary>
        private void OnEndCombat(CombatEnd result) {
            // We should always be going back to the room afterwards.
            SwitchSceneMode(ActiveScene.Room);
        }

        /// <summary>
        /// Each Lock needs a matching Unlock. While the count is above zero, crew screens cannot
        /// open, the Exit key is ignored and the room exit shortcut is blocked.
        /// </summary>
        public void Lock() {
            _stateChangeSemaphore++;
        }

        /// <summary>
        /// Clamps at zero so an extra Unlock cannot leave a negative count that would swallow a
        /// later Lock. It also refreshes the wait-button cost.
        /// </summary>
        public void Unlock() {
            _stateChangeSemaphore--;

            if (_stateChangeSemaphore < 0) {
                _stateChangeSemaphore = 0;
            }

            UpdateButtonEnergyTexts();
        }

        /// <summary>
        /// Disables the room scanner button and the pause menu's save and quit on every call.
        /// UnlockRoomUI re-enables them only when the count returns to zero.
        /// </summary>
        public void LockRoomUI() {
            _roomUISemaphore++;

            _roomScannerButton.interactable = false;
            pauseMenu.EnableSaveQuit(false);
        }

        /// <summary>
        /// With two LockRoomUI calls and one unlock, the count is 1 and the controls stay disabled;
        /// the second unlock re-enables them.
        /// </summary>
        public void UnlockRoomUI() {
            _roomUISemaphore--;

            if (_roomUISemaphore <= 0) {
                _roomUISemaphore = 0;
                _roomScannerButton.interactable = true;
                pauseMenu.EnableSaveQuit(true);
            }
        }

        public void ShowRoomUI(bool show) {
            _roomCanvas.enabled = show;
        }

        /// <summary>
        /// Hides the scanner frames, top-menu buttons and scanner console panel.
        /// </summary>
        public void HideUI() {
            scannerFrames.SetActive(false);
            crewButton.gameObject.SetActive(false);
            inventoryButton.gameObject.SetActive(false);
            questLogButton.gameObject.SetActive(false);
            scannerButton.gameObject.SetActive(false);
            closeButton.gameObject.SetActive(false);
            _scannerConsolePanel.gameObject.SetActive(false);
        }

        /// <summary>
        /// Applies the visibility rules for a state and then broadcasts it through
        /// Events.UIStateChanged, even when the state is the same as before. The CrewUI branch
        /// swaps the ship name, threat display, prompt and actions menu for the bottom energy and
        /// credit displays. Every other state reverses that swap, resets the equipment filter and
        /// shows the status icon canvas only on the map.
        /// </summary>
        private void SetState(UIState state) {
            State = state;

            if (State == UIState.CrewUI) {
                // Special case: some elements we need to turn on that were off to create 
                // a nicer transition between this and the map screen.
                bottomEnergyDisplay.SetActive(true);
                bottomCreditsDisplay.SetActive(true);
                threatDisplay.gameObject.SetActive(false);
                topPrompt.gameObject.SetActive(false);
                shipNameText.gameObject.SetActive(false);
                actionsMenu.gameObject.SetActive(false);
            } else {
                EnableStatusIcons(State == UIState.Map);

                bottomEnergyDisplay.SetActive(false);
                bottomCreditsDisplay.SetActive(false);
                shipNameText.gameObject.SetActive(true);
                actionsMenu.gameObject.SetActive(true);
                CrewUI.Instance.EquipmentPanel.ResetFilter();

                // If we're landing and immediately open the menu, the threat display will show
                // the default security value.
                if (GameManager.Player != null && GameManager.Player.PlayerState != ExplorationState.Loading
                                               && GameManager.Player.IsLanding) {
                    UpdateThreatDisplay(false);
                }
            }

            Events.UIStateChanged(state);
        }

        /// <summary>
        /// Polls keyboard shortcuts each frame. The early returns skip all input during scene
        /// transitions, while the pause menu or tile picker is active, and in any state other than
        /// Map, Room or CrewUI.
        /// </summary>
        private void Update() {
            // We can't mess with the UI when in the process of transitioning.
            if (GameSceneManager.Instance.IsInTransition) {
                return;
            }

            // Disable when the pause menu is open.
            if (pauseMenu.IsVisible) {
                return;
            }

            if (TilePicker.IsActive) {
                return;
            }

            if (State != UIState.Map && State != UIState.Room && State != UIState.CrewUI) {
                return;
            }

            // Room shortcuts need both lock counters at zero. Map and crew shortcuts call the
            // button handlers, which apply their own checks.
            bool isActionAllowed = (_stateChangeSemaphore == 0) && (_roomUISemaphore == 0);

            if (State == UIState.Map) {
                // Shortcut to return to the room.
                if (InputManager.MapActions.EnterRoom.WasPressed) {
                    OnCloseButtonClicked();
                } else if (InputManager.Actions.Tab1.WasPressed) {
                    OnCrewButtonClicked();
                } else if (InputManager.Actions.Tab2.WasPressed) {
                    OnInventoryButtonClicked();
                } else if (InputManager.Actions.Tab3.WasPressed) {
                    OnQuestLogButtonClicked();
                } else if (InputManager.Actions.Tab4.WasPressed) {
                    OnScannerButtonClicked();
                }
            } else if (State == UIState.Room) {
                // Enter the map view.
                if (InputManager.RoomActions.ExitRoom.WasPressed && !DialogueManager.IsConversationActive && isActionAllowed) {
                    OnRoomScannerButtonClicked();
                }
            } else if (State == UIState.CrewUI) {
                if (InputManager.Actions.Tab3.WasPressed) {
                    OnQuestLogButtonClicked();
                } else if (InputManager.Actions.Tab4.WasPressed) {
                    OnScannerButtonClicked();
                }
            }
        }

        /// <summary>
        /// Opening the crew or inventory screens, or toggling the quest log, is refused while the
        /// state lock is held or a scene transition is running.
        /// </summary>
        private bool CanShowInventory() {
            if (_stateChangeSemaphore > 0 || GameSceneManager.Instance.IsInTransition) {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Kills any running group fade before starting a new one. Showing fades the group in over
        /// 0.1 s after a 0.75 s delay while the panel slides back to its stored X in 0.75 s. Hiding
        /// fades at once and slides right by half the screen width; at 1920 pixels wide that is
        /// 960.
        /// </summary>
        public void ShowScannerConsole(bool show) {
            if (_scannerGroupTweener != null) {
                _scannerGroupTweener.Kill();
                _scannerGroupTweener = null;
            }

            if (show) {
                // Animate onto the screen.
                _scannerGroupTweener = scannerGroup.DOFade(1.0f, 0.1f).SetDelay(0.75f);

                _scannerConsoleTweener = _scannerConsolePanel.DOAnchorPosX(_scannerConsolePosition.x, 0.75f)
                                          .SetEase(Ease.OutBack);
            } else {
                _scannerGroupTweener = scannerGroup.DOFade(0.0f, 0.1f);

                // Animate off the screen.
                _scannerConsoleTweener = _scannerConsolePanel.DOAnchorPosX(_scannerConsolePosition.x + Screen.width / 2.0f, 0.75f)
                                                             .SetEase(Ease.InBack);
            }
        }

        /// <summary>
        /// Returns from the crew UI to the state held before it. The cursor is disabled when that
        /// state is Room or Combat and enabled otherwise; for example, Room to CrewUI and back ends
        /// in Room with no cursor.
        /// </summary>
        private void HideCrewUI() {
            _crewUI.Hide();
            ShowScannerConsole(true);

            if (_previousState == UIState.Room || _previousState == UIState.Combat) {
                InputManager.Instance.SetCursorEnabled(false);
            } else {
                InputManager.Instance.SetCursorEnabled(true);
            }

            SetState(_previousState);
            scannerButton.SetSelected(true);
        }

        /// <summary>
        /// Pressing the crew button while the character sheet is already shown closes the crew UI,
        /// after the unsaved-changes dialog when needed. Otherwise, if allowed, it opens the
        /// character sheet.
        /// </summary>
        private void OnCrewButtonClicked() {
            HideQuestLog();

            if (State == UIState.CrewUI && _crewUI.Mode == CrewUI.UIMode.Character) {
                // If we're on the char sheet and are making changes, remind the user to hit apply,
                // since it won't be saved.
                if (CrewUI.Instance.AbilityPanel.HasUnsavedChanges()) {
                    CrewUI.Instance.ShowConfirmDialog(Localize.GetText("Ability/AbilityChanges"), Localize.GetText("Ability/Confirm"),
                                                      Localize.GetText("Menu/Apply"), Localize.GetText("Menu/Cancel"), (result) => {
                                                          if (result == ConfirmDialogResult.Ok) {
                                                              CrewUI.Instance.AbilityPanel.ApplyChanges();
                                                              HideCrewUI();
                                                          } else {
                                                              CrewUI.Instance.AbilityPanel.CancelChanges();
                                                          }
                                                      });
                } else {
                    HideCrewUI();
                }
            } else if (CanShowInventory()) {
                _crewUI.gameObject.SetActive(true);
                ShowScannerConsole(false);
                // Setting CrewUI only when not already in it keeps _previousState pointing at the
                // screen to return to. Switching from inventory to character would otherwise
                // overwrite it with CrewUI.
                if (State != UIState.CrewUI) {
                    SetState(UIState.CrewUI);
                }
                scannerButton.SetSelected(false);
                topPrompt.gameObject.SetActive(false);
                InputManager.Instance.SetCursorEnabled(false);
                _crewUI.ShowCharacter();
            }
        }

        /// <summary>
        /// Works like the crew button but for the inventory tab: a second press while inventory is
        /// showing closes the crew UI, and otherwise inventory opens.
        /// </summary>
        private void OnInventoryButtonClicked() {
            HideQuestLog();

            if (State == UIState.CrewUI && _crewUI.Mode == CrewUI.UIMode.Inventory) {
                // If we're on the char sheet and are making changes, remind the user to hit apply,
                // since it won't be saved.
                if (CrewUI.Instance.AbilityPanel.HasUnsavedChanges()) {
                    CrewUI.Instance.ShowConfirmDialog(Localize.GetText("Ability/AbilityChanges"), Localize.GetText("Ability/Confirm"),
                                                      Localize.GetText("Menu/Apply"), Localize.GetText("Menu/Cancel"), (result) => {
                                                          if (result == ConfirmDialogResult.Ok) {
                                                              CrewUI.Instance.AbilityPanel.ApplyChanges();
                                                              HideCrewUI();
                                                          } else {
                                                              CrewUI.Instance.AbilityPanel.CancelChanges();
                                                          }
                                                      });
                } else {
                    HideCrewUI();
                }
            } else if (CanShowInventory()) {
                _crewUI.gameObject.SetActive(true);
                ShowScannerConsole(false);

                if (State != UIState.CrewUI) {
                    SetState(UIState.CrewUI);
                }
                
                scannerButton.SetSelected(false);
                InputManager.Instance.SetCursorEnabled(false);
                _crewUI.ShowInventory();
            }
        }

        /// <summary>
        /// Toggles the quest log, but only when the crew screens could open.
        /// </summary>
        private void OnQuestLogButtonClicked() {
            if (!CanShowInventory()) {
                return;
            }

            if (!IsQuestLogVisible) {
                ShowQuestLog();
            } else {
                HideQuestLog();
            }
        }

        /// <summary>
        /// Returns at once if the log is already open. Otherwise the show steps run now, or after
        /// Apply in the unsaved-changes dialog. Showing the log sets the Map state, hides the crew
        /// UI and scanner console, disables the scanner buttons and pauses the hand panel.
        /// </summary>
        public void ShowQuestLog() {
            if (IsQuestLogVisible) {
                return;
            }

            System.Action showLog = () => {
                CrewUI.Instance.HandPanel.IsActive = false;
                questLogPanel.Show();
                IsQuestLogVisible = true;
                questLogButton.SetSelected(true);
                SetState(UIState.Map);
                _crewUI.Hide();
                scannerButton.SetSelected(false);
                ShowScannerConsole(false);
                EnableScannerButtons(false);
                InputManager.Instance.SetCursorEnabled(true);
            };

            // If we're on the char sheet and are making changes, remind the user to hit apply,
            // since it won't be saved.
            if (CrewUI.Instance.AbilityPanel.HasUnsavedChanges()) {
                CrewUI.Instance.ShowConfirmDialog(Localize.GetText("Ability/AbilityChanges"), Localize.GetText("Ability/Confirm"),
                                                  Localize.GetText("Menu/Apply"), Localize.GetText("Menu/Cancel"), (result) => {
                                                      if (result == ConfirmDialogResult.Ok) {
                                                          CrewUI.Instance.AbilityPanel.ApplyChanges();
                                                          showLog();
                                                      } else {
                                                          CrewUI.Instance.AbilityPanel.CancelChanges();
                                                      }
                                                  });
            } else {
                showLog();
            }
        }

        /// <summary>
        /// Returns at once when the log is closed, so callers can use it whatever the log's state.
        /// It reverses ShowQuestLog: hand panel active again, scanner tab selected, console shown
        /// and scanner buttons enabled.
        /// </summary>
        public void HideQuestLog() {
            if (!IsQuestLogVisible) {
                return;
            }

            questLogPanel.Hide();
            CrewUI.Instance.HandPanel.IsActive = true;
            questLogButton.SetSelected(false);
            scannerButton.SetSelected(true);
            IsQuestLogVisible = false;
            ShowScannerConsole(true);
            EnableScannerButtons(true);
        }

        /// <summary>
        /// Returns to the map view from the crew UI or quest log, after the unsaved-changes dialog
        /// when needed. Each completed return also starts the delayed tutorial event.
        /// </summary>
        private void OnScannerButtonClicked() {
            System.Action hideCrewUI = () => {
                _crewUI.Hide();
                HideQuestLog();
                ShowScannerConsole(true);
                SetState(UIState.Map);
                scannerButton.SetSelected(true);
                StartCoroutine(TutorialBarkCoroutine());
                InputManager.Instance.SetCursorEnabled(true);
            };

            // If we're on the char sheet and are making changes, remind the user to hit apply,
            // since it won't be saved.
            if (CrewUI.Instance.AbilityPanel.HasUnsavedChanges()) {
                CrewUI.Instance.ShowConfirmDialog(Localize.GetText("Ability/AbilityChanges"), Localize.GetText("Ability/Confirm"),
                                                  Localize.GetText("Menu/Apply"), Localize.GetText("Menu/Cancel"), (result) => {
                                                      if (result == ConfirmDialogResult.Ok) {
                                                          CrewUI.Instance.AbilityPanel.ApplyChanges();
                                                          hideCrewUI();
                                                      } else {
                                                          CrewUI.Instance.AbilityPanel.CancelChanges();
                                                      }
                                                  });
            } else {
                hideCrewUI();
            }
        }

        /// <summary>
        /// Waits two seconds before raising the tutorial event.
        /// </summary>
        private IEnumerator TutorialBarkCoroutine() {
            yield return new WaitForSeconds(2.0f);
            Events.Tutorial("03_Inside_PDA");
        }

        /// <summary>
        /// Leaves the HUD through the game manager's room-or-map switch. The unsaved-changes dialog
        /// is shown only in the CrewUI state; the quest log is closed only on the path without a
        /// dialog.
        /// </summary>
        private void OnCloseButtonClicked() {
            // If we're on the char sheet and are making changes, remind the user to hit apply,
            // since it won't be saved.
            if (State == UIState.CrewUI && CrewUI.Instance.AbilityPanel.HasUnsavedChanges()) {
                CrewUI.Instance.ShowConfirmDialog(Localize.GetText("Ability/AbilityChanges"), Localize.GetText("Ability/Confirm"),
                                                  Localize.GetText("Menu/Apply"), Localize.GetText("Menu/Cancel"), (result) => {
                                                      if (result == ConfirmDialogResult.Ok) {
                                                          CrewUI.Instance.AbilityPanel.ApplyChanges();
                                                          GameManager.Instance.SwitchToRoomOrMap();
                                                      } else {
                                                          CrewUI.Instance.AbilityPanel.CancelChanges();
                                                      }
                                                  });
            } else {
                HideQuestLog();
                GameManager.Instance.SwitchToRoomOrMap();
            }
        }

        /// <summary>
        /// The room's scanner button uses the same room-or-map switch as the close button, without
        /// any checks.
        /// </summary>
        private void OnRoomScannerButtonClicked() {
            GameManager.Instance.SwitchToRoomOrMap();
        }

        /// <summary>
        /// Toggles the pause menu. Opening it saves the scanner button shiner's blinking flag,
        /// stops the blink, sets the PauseMenu state and ends any playing bark. Closing restores
        /// the saved blink flag.
        /// </summary>
        public void OnRoomMenuButtonClicked() {
            ButtonShiner shiner = CIMSButton.GetComponent<ButtonShiner>();

            if (!pauseMenu.IsVisible) {
                _cimsButtonBlinking = shiner.IsBlinking;
                shiner.SetBlinking(false);
                pauseMenu.Show(true);
                SetState(UIState.PauseMenu);

                // If there's a bark going, turn it off.
                if (DerelictsDialogueUI.Instance != null && DerelictsDialogueUI.Instance.barkUI.isPlaying) {
                    DerelictsDialogueUI.Instance.barkUI.OnContinue();
                }
            } else {
                pauseMenu.Show(false);
                shiner.SetBlinking(_cimsButtonBlinking);
            }
        }

        /// <summary>
        /// Matches the clicked button by reference; buttons other than scan and wait are ignored.
        /// </summary>
        public void OnScannerPanelButtonsClicked(Button button) {
            if (button == scanButton) {
                OnScanButton.SafeInvoke();
            } else if (button == waitButton) {
                OnWaitButton.SafeInvoke();
            }
        }

        /// <summary>
        /// Maps toggle indices to stances, using the same mapping as UpdateStanceButtons. An
        /// unknown index leaves the stance unchanged but still plays the sound and refreshes the
        /// wait cost. The click sound is muted in the None state.
        /// </summary>
        public void OnStanceButtonClicked(int stance) {
            switch (stance) {
                case 0:
                {
                    GameManager.State.Stance = MovementStance.Stealth;
                }
                    break;
                case 1:
                {
                    GameManager.State.Stance = MovementStance.Normal;
                }
                    break;
                case 2:
                {
                    GameManager.State.Stance = MovementStance.Rush;
                }
                    break;
                default:
                    break;
            }

            if (State != UIState.None) {
                AudioManager.PlayUISound("General Apply Click");
            }

            UpdateButtonEnergyTexts();
        }

        /// <summary>
        /// Sets the scan, focused scan, wait and every stance toggle to the same interactable
        /// state. ShowQuestLog disables them and HideQuestLog enables them again.
        /// </summary>
        public void EnableScannerButtons(bool enable) {
            scanButton.interactable = enable;
            focusedScanButton.interactable = enable;

            foreach (Toggle stanceToggle in stanceButtons) {
                stanceToggle.interactable = enable;
            }

            waitButton.interactable = enable;
        }

        /// <summary>
        /// The Exit action opens or closes the pause menu, except during a conversation, while the
        /// state lock is held, or in combat.
        /// </summary>
        public void OnExitPressed() {
            // If we're in a conversation or are transitioning between scenes, don't bring up the menu.
            // Otherwise when we exit that transition, it will be frozen.
            if (DialogueManager.IsConversationActive || _stateChangeSemaphore > 0) {
                return;
            }

            if (_state == UIState.Combat) {
                return;
            }

            OnRoomMenuButtonClicked();
        }

        /// <summary>
        /// Restores the state held before the menu opened, because opening it set PauseMenu through
        /// the State setter.
        /// </summary>
        private void OnPauseMenuHide() {
            SetState(_previousState);
        }
    }
}
