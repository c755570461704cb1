/*
 * Settings screen with one tab per settings group; selecting a group builds a control for each of
 * its settings, and edits go through GameManager.Settings. Show(true) makes this the static active
 * panel, locks the other UI, pushes a new input listener set and subscribes to setting changes;
 * Show(false) undoes each step, so the two calls must come in pairs. Apply saves and applies video
 * settings, Back asks about unsaved changes, and Cancel reloads stored values. While LockUI(true)
 * is in effect, the button and tab handlers stop before doing any work.
 */
using System.Collections.Generic;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Derelicts
{
    public class GameSettingsPanel : MonoBehaviour
    {
        public MenuTabButton[] tabs;
        public RectTransform contentLayout;
        public GameObject applyButton;
        public GameObject bugReportButton;
        public ConfirmDialog confirmDialog;
        public BugReportPanel bugReportPanel;
        public TextMeshProUGUI dlcListText;

        [Header("Control Prefabs")]
        public GameObject groupButtonPrefab;
        public GameObject sliderPrefab;
        public GameObject togglePrefab;
        public GameObject buttonPrefab;
        public GameObject textDropdownPrefab;
        public GameObject keybindPrefab;
        private bool _isInitialized;
        private bool _isLocked;
        /// <summary>
        /// Group names from settings; tab i shows group i, and tabs beyond the group count are
        /// disabled.
        /// </summary>
        private string[] _groups;
        /// <summary>
        /// Index of the group whose controls are built, or -1 when none is built yet after Show.
        /// </summary>
        private int _selectedIndex = 0;
        /// <summary>
        /// Position used by next and previous tab input, clamped to 0 through 3 and kept apart from
        /// _selectedIndex.
        /// </summary>
        private int _tabIndex;

        public GameObject menuButtons;

        private List<ToggleButton> _buttons;
        private List<ISettingsControl> _controls;

        /// <summary>
        /// Whether the screen mode was "Fullscreen" when the panel opened; passed to
        /// ApplyVideoSettings on save.
        /// </summary>
        private bool _prevFullscreenMode;

        public bool IsVisible { get; private set; }

        /// <summary>
        /// Reads the flag from the active panel, which Show(true) sets.
        /// </summary>
        public static bool IsLocked
        {
            get { return _instance._isLocked; }
        }

        public System.Action OnHide { get; set; }

        private static GameSettingsPanel _instance;
        public static GameSettingsPanel ActivePanel
        {
            get { return _instance; }
        }

        public void Show(bool show)
        {
            if (show)
            {
                // Registered first so the static IsLocked and LockUI refer to this panel for the
                // rest of the show.
                _instance = this;
                if (UIManager.HasInstance)
                {
                    UIManager.Instance.Lock();
                }
                if (CombatUIManager.HasInstance)
                {
                    CombatUIManager.Instance.ShowCombatUI(false, false);
                }

                PanelFader pf = GetComponent<PanelFader>();
                pf.Show(true);
                IsVisible = true;

                applyButton.SetActive(false);

                // Paired with PopListeners in Show(false); the handlers added here are in effect
                // only while the panel is shown.
                InputManager.Instance.PushListeners();
                InputManager.Instance.AddListener(InputManager.Actions.Exit, OnBackButton);
                InputManager.Instance.AddListener(InputManager.Actions.Tab1, OnTab1Button);
                InputManager.Instance.AddListener(InputManager.Actions.Tab2, OnTab2Button);
                InputManager.Instance.AddListener(InputManager.Actions.Tab3, OnTab3Button);
                InputManager.Instance.AddListener(InputManager.Actions.Tab4, OnTab4Button);
                InputManager.Instance.AddListener(InputManager.Actions.NextTab, OnNextTab);
                InputManager.Instance.AddListener(InputManager.Actions.PreviousTab, OnPreviousTab);
                InputManager.Instance.AddListener(InputManager.Actions.AlternativeAction, OnApplyButton);
                InputManager.Instance.AddListener(InputManager.Actions.AlternativeAction2, OnBugReportButton);

                // Any setting change reveals the Apply button, which is hidden again at the start
                // of every show.
                GameManager.Settings.OnValueChanged += OnValueChanged;

                Initialize();

                // Recording an already selected tab makes OnGroupButton ignore a reselect of it.
                // If no tab is selected, -1 stays, so selecting tab 0 is not ignored.
                this._selectedIndex = -1;
                for (int i = 0; i < tabs.Length; ++i)
                {
                    if (tabs[i].IsSelected)
                    {
                        this._selectedIndex = i;
                        break;
                    }
                }

                if (this._selectedIndex == -1)
                {
                    tabs[0].IsSelected = true;
                }
            }
            else
            {
                _instance = null;
                GameManager.Settings.OnValueChanged -= OnValueChanged;

                InputManager.Instance.PopListeners();
                // OnHide runs after the input listeners are restored and before the fade-out.
                OnHide.SafeInvoke();

                PanelFader pf = GetComponent<PanelFader>();
                pf.Show(false);
                IsVisible = false;
                if (UIManager.HasInstance)
                {
                    UIManager.Instance.Unlock();
                }
                if (CombatUIManager.HasInstance)
                {
                    CombatUIManager.Instance.ShowCombatUI(true, false);
                }
            }

            if (menuButtons != null)
            {
                // The menu buttons are hidden while the panel is visible and shown again when it
                // closes.
                menuButtons.SetActive(!show);
            }
        }

        public static void LockUI(bool locked)
        {
            _instance._isLocked = locked;
        }

        /// <summary>
        /// Runs on every show: it refreshes the fullscreen settings and records the current screen
        /// mode. Tab setup runs only once; later calls refresh the existing controls and the DLC
        /// list instead.
        /// </summary>
        private void Initialize()
        {
            GameManager.Settings.UpdateFullScreenSettings();

            string screenMode = (string)GameManager.Settings.GetValue("Video/ScreenMode");
            _prevFullscreenMode = screenMode == "Fullscreen";
            if (_isInitialized)
            {
                UpdateControls();
                UpdateDLCList();
                return;
            }
            _groups = GameManager.Settings.GetGroups();
            for (int i = 0; i < tabs.Length; ++i)
            {
                if (i >= _groups.Length)
                {
                    // A tab with no matching group is disabled, and the tab hotkey handlers also
                    // check the group count.
                    tabs[i].GetComponent<Toggle>().interactable = false;
                    continue;
                }

                tabs[i].GetComponent<Toggle>().interactable = true;
                string groupName = _groups[i];
                string groupKey = string.Format("Settings/{0}", groupName);

                // Debug group doesn't have a localization
                if (groupName == "Debug")
                {
                    tabs[i].label.GetComponent<LocalizedTMP>().fieldName = "";
                    tabs[i].label.text = "Debug";
                }
                else
                {
                    tabs[i].label.GetComponent<LocalizedTMP>().fieldName = groupKey;
                }

                // Each enabled tab reports its index to OnGroupButton when selected.
                tabs[i].OnTabSelected = OnGroupButton;
            }

            // The unsaved flag is cleared only during the first initialization.
            GameManager.Settings.HasUnsavedChanges = false;

            UpdateDLCList();

            _isInitialized = true;
        }

        private void UpdateDLCList()
        {
            // Indexes are zero-based and are shown and looked up as index + 1, so index 0 uses the
            // key "UI/DLC1/DLCName".
            List<int> indexes = GameManager.SaveManager.DLC.GetInstalledDLCs();
            if (indexes.Count == 0)
            {
                // With no DLC installed the text is cleared and no heading is shown.
                dlcListText.text = "";
                return;
            }

            StringBuilder sb = new StringBuilder();
            sb.Append(Localize.GetText("UI/InstalledContent", Localize.TextTable.Default));
            sb.Append(" ");
            List<string> dlcNames = new List<string>();
            foreach (var dlcIndex in indexes)
            {
                string dlcNumberStr = string.Format(Localize.GetText("UI/DLCShortFormat", Localize.TextTable.Default), dlcIndex + 1);
                string dlcName = Localize.GetText($"UI/DLC{dlcIndex + 1}/DLCName", Localize.TextTable.Default);
                dlcNames.Add($"{dlcNumberStr} - {dlcName}");
            }
            sb.Append(string.Join(", ", dlcNames));
            dlcListText.text = sb.ToString();
        }

        private void OnValueChanged(string settingName, object value)
        {
            applyButton.SetActive(true);

            // The DLC names are localized, so a language change rebuilds the list at once.
            if (settingName == "Game/Language")
            {
                UpdateDLCList();
            }
        }

        /// <summary>
        /// Dropdowns are closed before the lock check, so they close even while the panel is
        /// locked.
        /// </summary>
        public void OnApplyButton()
        {
            HideDropdown();

            if (IsLocked)
            {
                return;
            }

            GameManager.Settings.Save();
            // Passes the screen mode recorded when the panel opened.
            GameManager.Settings.ApplyVideoSettings(this._prevFullscreenMode);

            Show(false);
        }

        public void OnCancelButton()
        {
            HideDropdown();

            if (IsLocked)
            {
                return;
            }

            // Reverts to stored values without closing the panel.
            GameManager.Settings.Load();
        }

        public void OnBackButton()
        {
            HideDropdown();

            if (IsLocked)
            {
                return;
            }

            // With unsaved changes, asks whether to apply or revert. The panel's own confirmDialog
            // is used when assigned, with the main menu overlay around it; otherwise the crew UI
            // dialog is used. Either path ends in OnConfirmDialogDone, which closes the panel.
            if (GameManager.Settings.HasUnsavedChanges)
            {
                if (confirmDialog != null)
                {
                    EventSystem.current.SetSelectedGameObject(null);
                    MainMenu.Instance.ShowOverlay(true);
                    confirmDialog.Title = Localize.GetText("UI/UnsavedChanges", Localize.TextTable.Default);
                    confirmDialog.Details = Localize.GetText("Settings/ConfirmBack", Localize.TextTable.Default);
                    confirmDialog.ConfirmButtonText = Localize.GetText("Menu/Apply", Localize.TextTable.Default);
                    confirmDialog.CancelButtonText = Localize.GetText("Menu/Revert", Localize.TextTable.Default).ToUpper();
                    AudioManager.PlayUISound("General Menu Unsaved Changes Prompt", false);
                    confirmDialog.Show((result) => {
                        MainMenu.Instance.ShowOverlay(false);
                        OnConfirmDialogDone(result);
                    });
                }
                else
                {
                    CrewUI.Instance.ShowConfirmDialog(Localize.GetText("UI/UnsavedChanges", Localize.TextTable.Default), Localize.GetText("Settings/ConfirmBack", Localize.TextTable.Default), Localize.GetText("Menu/Apply", Localize.TextTable.Default), Localize.GetText("Menu/Revert", Localize.TextTable.Default).ToUpper(), OnConfirmDialogDone);
                }
            }
            else
            {
                // With nothing unsaved, it reloads stored values and closes.
                GameManager.Settings.Load();
                Show(false);
            }
        }

        public void OnBugReportButton()
        {
            HideDropdown();

            if (IsLocked)
            {
                return;
            }

            this.ShowBugReportPanel(false);
        }

        /// <summary>
        /// Public so it can be opened with automatic set; the main menu overlay is toggled only
        /// when confirmDialog is assigned, as in OnBackButton.
        /// </summary>
        public void ShowBugReportPanel(bool automatic)
        {
            Debug.Log("*** SHOW BUG REPORT " + automatic);

            // The panel is deactivated while the bug report is open and fades back only when it was
            // shown and the report was opened by hand.
            this.gameObject.SetActive(false);

            if (this.confirmDialog != null)
            {
                MainMenu.Instance.ShowOverlay(true);
            }

            this.bugReportPanel.Show(() => {
                if (this.confirmDialog != null)
                {
                    MainMenu.Instance.ShowOverlay(false);
                }
                if (!automatic && IsVisible)
                {
                    this.GetComponent<PanelFader>().Show(true);
                }

            }, automatic);
        }

        /// <summary>
        /// Cancel reverts and Ok saves and applies; any other result does neither, and the panel
        /// closes in every case.
        /// </summary>
        private void OnConfirmDialogDone(ConfirmDialogResult result)
        {
            if (result == ConfirmDialogResult.Cancel)
            {
                GameManager.Settings.Load();
            }
            else if (result == ConfirmDialogResult.Ok)
            {
                GameManager.Settings.Save();
                GameManager.Settings.ApplyVideoSettings(this._prevFullscreenMode);
            }
            Show(false);
        }

        /// <summary>
        /// Rebuilds controls only for a new index within the group range; reselecting the current
        /// tab or an out-of-range index does nothing.
        /// </summary>
        private void OnGroupButton(int index)
        {
            if (IsLocked)
            {
                return;
            }

            if (index == this._selectedIndex)
            {
                return;
            }

            if (index < 0 || index >= _groups.Length)
            {
                return;
            }

            CreateControls(_groups[index]);
            this._selectedIndex = index;
        }

        private void OnTab1Button()
        {
            if (IsLocked)
            {
                return;
            }

            // Tab 1 needs no group-count check, while tabs 2 to 4 need at least that many groups.
            tabs[0].GetComponent<Toggle>().isOn = true;
        }

        private void OnTab2Button()
        {
            if (IsLocked)
            {
                return;
            }

            // Tabs beyond the group count are disabled, so their hotkeys do nothing either.
            if (_groups.Length < 2)
            {
                return;
            }

            tabs[1].GetComponent<Toggle>().isOn = true;
        }

        private void OnTab3Button()
        {
            if (IsLocked)
            {
                return;
            }

            if (_groups.Length < 3)
            {
                return;
            }

            tabs[2].GetComponent<Toggle>().isOn = true;
        }

        private void OnTab4Button()
        {
            if (IsLocked)
            {
                return;
            }

            if (_groups.Length < 4)
            {
                return;
            }

            tabs[3].GetComponent<Toggle>().isOn = true;
        }

        private void OnNextTab()
        {
            ChangeSelectedTab(1);
        }

        private void OnPreviousTab()
        {
            ChangeSelectedTab(-1);
        }

        /// <summary>
        /// _tabIndex is clamped to 0 through 3, so "next" at 3 stays at 3. It moves even when the
        /// target tab is skipped: with 2 groups, pressing "next" twice from 0 leaves it at 2 while
        /// tab index 1 stays selected, and "previous" then goes back to 1.
        /// </summary>
        private void ChangeSelectedTab(int direction)
        {
            HideDropdown();

            _tabIndex += direction;
            _tabIndex = Mathf.Clamp(_tabIndex, 0, 3);
            switch (_tabIndex)
            {
                case 0: OnTab1Button(); break;
                case 1: OnTab2Button(); break;
                case 2: OnTab3Button(); break;
                case 3: OnTab4Button(); break;
            }
        }

        /// <summary>
        /// Writes the current setting values into the existing controls without notifications and
        /// rebuilds navigation; it does nothing before any group has been built.
        /// </summary>
        public void UpdateControls()
        {
            if (_controls == null)
            {
                return;
            }

            foreach (ISettingsControl c in _controls)
            {
                c.SetValue(GameManager.Settings.GetValue(c.SettingName), false);
            }

            InputManager.Instance.SetupNavigation(this.contentLayout, true);
        }

        private void CreateControls(string group)
        {
            // Unity's Destroy takes effect at the end of the frame, so the old children stay under
            // contentLayout while this method runs.
            foreach (Transform child in contentLayout)
            {
                Destroy(child.gameObject);
            }

            _controls = new List<ISettingsControl>();
            foreach (GameSetting s in GameManager.Settings.GetGroupSettings(group))
            {
                // The language control appears only in the MainMenu scene.
                if (s.prefsName == "Game/Language" && SceneManager.GetActiveScene().name != "MainMenu")
                {
                    continue;
                }
                ISettingsControl control = ControlForSetting(s);
                // Uses the setting name as the title when no localization key is set.
                string title = string.IsNullOrEmpty(s.localizationKey) ? s.settingName : s.localizationKey;
                control.Initialize(s.prefsName, title, GameManager.Settings.GetValue(s.prefsName));
                _controls.Add(control);
            }

            InputManager.Instance.SetupNavigation(this.contentLayout, true);
        }

        /// <summary>
        /// Instantiates the prefab for the setting type, fills in dropdown rows and values where
        /// needed, and parents it under contentLayout; a type with no case returns null.
        /// </summary>
        private ISettingsControl ControlForSetting(GameSetting s)
        {
            GameObject controlObject = null;
            ISettingsControl control = null;
            switch (s.type)
            {
                case GameSettingType.Slider:
                    controlObject = Instantiate(sliderPrefab);
                    break;
                case GameSettingType.Toggle:
                    controlObject = Instantiate(togglePrefab);
                    break;
                case GameSettingType.Button:
                    controlObject = Instantiate(buttonPrefab);
                    break;
                case GameSettingType.Resolution:
                    controlObject = Instantiate(textDropdownPrefab);
                    SettingsTextDropdown dd = controlObject.GetComponent<SettingsTextDropdown>();
                    Resolution[] resolutions = Screen.resolutions;
                    List<string> resolutionList = new List<string>();
                    // Screen.resolutions can list the same size more than once, for example at
                    // several refresh rates, so repeated "WxH" strings are dropped and first-seen
                    // order is kept.
                    foreach (Resolution r in resolutions)
                    {
                        string rString = string.Format("{0}x{1}", r.width, r.height);
                        if (!resolutionList.Contains(rString))
                        {
                            resolutionList.Add(rString);
                        }
                    }
                    dd.Rows = resolutionList.ToArray();
                    break;
                case GameSettingType.Language:
                    controlObject = Instantiate(textDropdownPrefab);
                    SettingsTextDropdown ldd = controlObject.GetComponent<SettingsTextDropdown>();
                    ldd.Rows = Localize.supportedLanguageDisplayNames;
                    object[] values = Localize.supportedLanguageSettingValues;
                    ldd.Values = values;
                    break;
                case GameSettingType.Keybind:
                    controlObject = Instantiate(keybindPrefab);
                    break;
                case GameSettingType.FPSLimit:
                    controlObject = Instantiate(textDropdownPrefab);
                    SettingsTextDropdown fpsDD = controlObject.GetComponent<SettingsTextDropdown>();
                    fpsDD.Rows = new string[] { Localize.GetText("Settings/UnlimitedFPS", Localize.TextTable.Default), "30", "60", "90" };
                    // Rows and values match by index, and -1 is the value for the unlimited row.
                    fpsDD.Values = new object[] { -1, 30, 60, 90 };
                    break;
                case GameSettingType.ScreenMode:
                    controlObject = Instantiate(textDropdownPrefab);
                    SettingsTextDropdown screenModeDD = controlObject.GetComponent<SettingsTextDropdown>();
                    screenModeDD.Rows = new string[] { Localize.GetText("Settings/ScreenMode/Window", Localize.TextTable.Default), Localize.GetText("Settings/ScreenMode/FullscreenWindow", Localize.TextTable.Default), Localize.GetText("Settings/ScreenMode/Fullscreen", Localize.TextTable.Default) };
                    // "Fullscreen" here is the value Initialize compares against to set
                    // _prevFullscreenMode.
                    screenModeDD.Values = new object[] { "Windowed", "FullscreenWindow", "Fullscreen" };
                    break;
            }

            if (controlObject != null)
            {
                // Passing false keeps the prefab's local layout values instead of its world
                // position.
                controlObject.transform.SetParent(contentLayout, false);

                control = controlObject.GetComponent<ISettingsControl>();
            }

            return control;
        }


        /// <summary>
        /// Closes any open text dropdown among the current controls; it is called before actions
        /// that change or leave the panel.
        /// </summary>
        private void HideDropdown()
        {
            foreach (Transform child in this.contentLayout)
            {
                if (child.GetComponent<SettingsTextDropdown>() && child.GetComponent<SettingsTextDropdown>().dropdown != null)
                {
                    child.GetComponent<SettingsTextDropdown>().dropdown.Hide();
                }
            }
        }
    }
}
