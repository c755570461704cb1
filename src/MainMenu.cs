/*
 * Runs the main menu screen. Its buttons open the crew creation, save slot, settings and credits
 * panels, and the callbacks from those panels start a new campaign or arena game, load a save, or
 * bring the menu back. Awake stores a static instance so SaveSlotPanel can reach the menu to
 * refresh the continue and load buttons after a delete, or to toggle the dimming overlay. Choices
 * made during the crew and save slot steps are held in private fields until StartNewGame reads
 * them. When the last input came from a device, a coroutine moves focus back to a menu button
 * whenever nothing active is selected.
 */
using DG.Tweening;
using InControl;
using PixelCrushers.DialogueSystem;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;
using System.Linq;

namespace Derelicts
{
    public class MainMenu : MonoBehaviour
    {
        /// <summary>
        /// Scene name passed to StartNewArenaGame when the arena path ends with a chosen save file.
        /// </summary>
        public string arenaSceneName;
        public CanvasGroup menuLayoutGroup;
        public CanvasGroup overlayCanvasGroup;
        public SaveSlotPanel saveSlotPanel;
        public GameSettingsPanel settingsPanel;
        public CrewCreationPanel crewPanel;
        public CreditsPanel creditsPanel;
        public ConfirmDialog confirmDialog;
        public TextMeshProUGUI buildVersion;
        public RawImage starBackground;
        public float starfieldSpeed;
        /// <summary>
        /// HideMenu disables every button in this array and ShowMenu re-enables them.
        /// GetSelectedButton also searches it by object name.
        /// </summary>
        public Button[] menuButtons;
        public Button continueButton;
        public Button campaignButton;
        public Button loadGameButton;
        /// <summary>
        /// Shown only while the save slot panel is open from the load game button, and hidden again
        /// whenever that panel closes through this menu.
        /// </summary>
        public GameObject loadGameSelectionBorder;

        /// <summary>
        /// Button that was focused when a menu action ran. SelectButtonDelay gives it focus again
        /// when the menu returns and then clears it, so it is reused only once.
        /// </summary>
        private Button selectedButton;

        /// <summary>
        /// Handle of the running SelectButtonDelay coroutine. While it is non-null, Update cannot
        /// start another one, even though it asks again every frame.
        /// </summary>
        private Coroutine _selectButton;
        /// <summary>
        /// Set in Awake and read by SaveSlotPanel through Instance.
        /// </summary>
        private static MainMenu _instance;

        /// <summary>
        /// _crewName, _saveMode and _startingArena are reset by the new game and arena buttons,
        /// filled in OnCrewPanelReady, and read in StartNewGame.
        /// </summary>
        private string _crewName;
        private SaveMode _saveMode;
        private bool _startingArena;

        // Public properties/fields ------------------------------------------------------------------------------

        public static MainMenu Instance
        {
            get { return _instance; }
        }


        // Mono behaviour -----------------------------------------------------------------------------------------

        private void Awake()
        {
            _instance = this;
        }

        private void OnDestroy()
        {
            InputManager.Actions.OnLastInputTypeChanged -= OnInputTypeChanged;
        }

        private void Start()
        {
            buildVersion.text = "1.2.1";
            AssetLoader.LoadBundle("characterclasspreviewimages");
            settingsPanel.OnHide = OnOptionsReady;

            // Subscribed here and removed in OnDestroy, so the handler does not outlive this menu.
            InputManager.Actions.OnLastInputTypeChanged += OnInputTypeChanged;

            AudioManager.Instance.PlayRandomMusic(GameManager.Config.mainMenuMusic, 2);

            // Check for Steam failure
            if (SteamManager.HasInstance)
            {
                // If Steam has already finished starting, its result is checked now. Otherwise
                // OnSteamInitialized checks it when the event fires.
                if (SteamManager.InitComplete)
                {
                    if (SteamManager.InitFailed)
                        ShowSteamFailAndExit();
                }
                else
                    SteamManager.OnInitialized += OnSteamInitialized;
            }

            // Disables continue and load at startup when there is no usable save.
            CheckContinueLoadButtonsStatus();

            // The cancel button is hidden by default. Only the new game path, or a controller on
            // the load path, turns it on.
            saveSlotPanel.ShowCancelButton = false;
        }

        private void OnSteamInitialized(bool success)
        {
            // Unsubscribing first means this handler runs only once.
            SteamManager.OnInitialized -= OnSteamInitialized;
            if (!success)
                ShowSteamFailAndExit();
        }

        private void ShowSteamFailAndExit()
        {
            ShowOverlay(true);
            confirmDialog.Title = Localize.GetText("Menu/SteamError", Localize.TextTable.Default);
            confirmDialog.Details = Localize.GetText("Menu/SteamErrorDetails", Localize.TextTable.Default);
            confirmDialog.ConfirmButtonText = Localize.GetText("Menu/Ok", Localize.TextTable.Default);
            confirmDialog.CancelButtonText = null;
            // Any result from the dialog quits the application.
            confirmDialog.Show(result => Application.Quit());
        }

        private void Update()
        {
            // Focus is lost when the selected object is cleared or deactivated, for example after
            // a panel closes. It is restored only for device input and only while the menu layout
            // is active, so a hidden menu never takes focus.
            if (EventSystem.current.currentSelectedGameObject == null || !EventSystem.current.currentSelectedGameObject.activeInHierarchy)
            {
                if (InputManager.Actions.LastInputType == BindingSourceType.DeviceBindingSource && menuLayoutGroup.gameObject.activeSelf)
                    SelectButton();
            }
        }

        private void OnInputTypeChanged(BindingSourceType type)
        {
            if (type == BindingSourceType.DeviceBindingSource)
                SelectButton();
        }

        public void SelectButton()
        {
            // The null check stops coroutines from stacking, because Update can ask for a refocus
            // on every frame until one finishes.
            if (_selectButton == null)
                _selectButton = StartCoroutine(SelectButtonDelay());
        }

        private IEnumerator SelectButtonDelay()
        {
            // Wait for the player to release the select button so the menu doesn't jump right away
            while (InputManager.Actions.Select.IsPressed)
                yield return null;
            
            // Select the previously used button, otherwise the continue button if available, otherwise the campaign button
            if (selectedButton != null)
            {
                selectedButton.Select();
                selectedButton.OnSelect(null);
                // Cleared so that later refocus requests fall back to the continue or campaign
                // button.
                selectedButton = null;
            }
            else if (continueButton.interactable)
            {
                continueButton.Select();
                continueButton.OnSelect(null);
            }
            else
            {
                campaignButton.Select();
                campaignButton.OnSelect(null);
            }
            // Releasing the handle lets the next SelectButton call start a fresh coroutine.
            _selectButton = null;
        }

        /// <summary>
        /// This method only ever disables the two buttons. ShowMenu re-enables all buttons first
        /// and then calls it, so the result always reflects the current save files.
        /// </summary>
        public void CheckContinueLoadButtonsStatus()
        {
            // Enable/disable the continue and load game button
            if (string.IsNullOrEmpty(GameManager.SaveManager.LastUsedSaveFile) || !GameManager.SaveManager.IsSaveFileValid(GameManager.SaveManager.LastUsedSaveFile))
            {
                continueButton.interactable = false;
                // Clearing the stored name keeps a missing or invalid file from being offered
                // again.
                GameManager.SaveManager.LastUsedSaveFile = null;
            }

            // The load button is disabled only when no save files exist at all.
            if (GameManager.SaveManager.GetAllSaveFiles().Length == 0)
                loadGameButton.interactable = false;
        }

        public void ShowOverlay(bool show)
        {
            // The overlay object is activated before it fades in. On hide it is deactivated only
            // after the 0.3 second fade-out completes, so it stays visible during the fade.
            if (show)
            {
                overlayCanvasGroup.gameObject.SetActive(true);
                overlayCanvasGroup.DOFade(1, 0.3f);
            }
            else
            {
                overlayCanvasGroup.DOFade(0, 0.3f).OnComplete(() => overlayCanvasGroup.gameObject.SetActive(false));
            }
        }

        // General stuff ------------------------------------------------------------------------------------------

        private void HideMenu(float fadeDuration = 0.1f)
        {
            // A save slot panel left open from the load button is closed together with the menu.
            if (saveSlotPanel.IsVisible)
                saveSlotPanel.Hide();

            loadGameSelectionBorder.SetActive(false);

            // Disabling the buttons blocks further clicks while the fade runs.
            foreach (Button button in menuButtons)
                button.interactable = false;
            // Alpha is forced to 1 so the fade always starts from fully visible, even if an
            // earlier fade was still running.
            menuLayoutGroup.alpha = 1;
            menuLayoutGroup.DOFade(0, fadeDuration).OnComplete(() =>
            {
                menuLayoutGroup.gameObject.SetActive(false);
            });
        }

        private void ShowMenu(float fadeDuration = 0.1f)
        {
            // The object is activated before the fade-in starts, so the fade can be seen. Continue
            // and load are then checked again after every button is enabled.
            menuLayoutGroup.gameObject.SetActive(true);
            menuLayoutGroup.DOFade(1, fadeDuration);

            foreach (Button button in menuButtons)
                button.interactable = true;

            CheckContinueLoadButtonsStatus();
        }

        // Button callbacks

        public void OnContinueButton()
        {
            selectedButton = GetSelectedButton("continue");

            HideMenu();
            // Loads the file remembered as last used. This button is only interactable when
            // CheckContinueLoadButtonsStatus found that file valid.
            StartLoadedGame(GameManager.SaveManager.LastUsedSaveFile);
        }

        public void OnNewGameButton()
        {
            selectedButton = GetSelectedButton("campaign");

            HideMenu();

            // Clears leftovers from an earlier attempt. The crew panel later calls
            // OnCrewPanelReady with a crew name, or with an empty value when the player backs out.
            _startingArena   = false;
            _crewName        = null;
            _saveMode        = SaveMode.Normal;
            crewPanel.Show(OnCrewPanelReady);
        }

        public void OnArenaButton()
        {
            selectedButton = GetSelectedButton("arena");

            HideMenu();

            // Same flow as the new game button, except the flag sends StartNewGame down the arena
            // path.
            _startingArena      = true;
            _crewName           = null;
            _saveMode           = SaveMode.Normal;
            crewPanel.Show(OnCrewPanelReady);
        }

        private void OnCrewPanelReady(string crewName)
        {
            // A null or empty name means the player left the crew panel, so nothing is stored.
            if (string.IsNullOrEmpty(crewName))
            {
                // Back arrow clicked, cancel and show menu
                ShowMenu();
                return;
            }

            // Get values from the panel
            _crewName           = crewName;
            _saveMode           = crewPanel.difficultyPanel.SaveMode;

            saveSlotPanel.ShowCancelButton = true;
            // Opened in saving mode, so a new slot row can appear. StartNewGame receives the
            // chosen filename, or null on cancel.
            saveSlotPanel.Show(true, StartNewGame);
        }

        private void StartNewGame(string filename)
        {
            Debug.Log("new game: " + filename);
            // A null or empty filename means the save slot choice was cancelled, which leads to
            // the else branch that restores the menu.
            if (!string.IsNullOrEmpty(filename))
            {
                GameManager.Instance.SaveFileName = filename;                                 // Set the save file name
                GameManager.SaveManager.SaveMode = _saveMode;
                GameManager.SaveManager.OriginalLanguageCode = Localize.CurrentLanguageCode; // Reset the Original Language to the current language

                GameManager.Instance.CrewName = _crewName;


                // If any character's portrait comes from a bundle whose name contains "DLC1",
                // requirement 0 is recorded on the save. This check runs once per character.
                foreach (var player in GameManager.State.Characters)
                {
                    if(Database.Instance.GetEntry<CharacterPortrait>(player.PortraitID).BundleName.Contains("DLC1"))
                        GameManager.SaveManager.SetDLCRequired(0);
                }
                
                if (_startingArena)
                {
                    GameManager.Achievements.IncrementStat("NumArenaGamesStarted", 1);
                    GameManager.Instance.StartNewArenaGame(arenaSceneName);
                }
                else
                {
                    GameManager.Instance.CurrentShip = null;        // reset ship
                    GameManager.Achievements.IncrementStat("NumGamesStarted", 1);
                    GameManager.Instance.StartNewGame();
                }
            }
            else
            {
                // Puts the cancel button flag back to its hidden default before the menu returns.
                saveSlotPanel.ShowCancelButton = false;
                saveSlotPanel.Hide();
                ShowMenu();
            }
        }

        public void OnLoadGameButton()
        {
            selectedButton = GetSelectedButton("loadgame");

            // The load button toggles the panel: a second press closes it.
            if (saveSlotPanel.IsVisible)
            {
                saveSlotPanel.Hide();
                loadGameSelectionBorder.SetActive(false); 
            }
            else
            {
                // The cancel button is shown only when a controller is active.
                if (InputManager.Instance.IsControllerActive)
                    saveSlotPanel.ShowCancelButton = true;

                loadGameSelectionBorder.SetActive(true);
                // Opened in loading mode, so no new slot row is offered. StartLoadedGame receives
                // the chosen filename, or null.
                saveSlotPanel.Show(false, StartLoadedGame);
            }
        }

        private void StartLoadedGame(string filename)
        {
            Debug.Log("load game: " + filename);
            // The border and panel are hidden first on every path, including continue, where the
            // panel is already closed.
            loadGameSelectionBorder.SetActive(false);
            saveSlotPanel.Hide();

            //Only play game if file is not a corrupted save
            if (filename != null)
            {
                // On failure, the result message is shown as an alert for 3 seconds, and the menu
                // returns after 0.2 seconds measured in unscaled time. On success nothing more
                // happens here.
                if (!GameManager.Instance.LoadGameFromFile(filename, out string result))
                {
                    DerelictsDialogueUI.Instance.ShowAlert(result, 3f);
                    DOVirtual.DelayedCall(0.2f, () => ShowMenu(), ignoreTimeScale: true);
                }
            }
            else
                ShowMenu();
        }

        public void OnOptionsButton()
        {
            selectedButton = GetSelectedButton("settings");
            if (saveSlotPanel.IsVisible)
                saveSlotPanel.Hide();
            // The settings panel opens on top of the menu without hiding it.
            settingsPanel.Show(true);
        }

        public void OnCreditsButton()
        {
            selectedButton = GetSelectedButton("credits");
            // Credits use a slower 0.3 second fade both ways. The menu comes back through the
            // callback passed to the credits panel.
            HideMenu(0.3f);
            creditsPanel.Show(() => ShowMenu(0.3f));
        }


        private void OnOptionsReady()
        {
        }

        public void OnQuitButton()
        {
            Debug.Log(" * * * * MainMenu >> OnQuitButton: Is called!");
            Application.Quit();
        }

        private Button GetSelectedButton(string button)
        {
            // Matches the object name case-insensitively against the key plus "button". For
            // example, "loadgame" finds a button named "LoadGameButton". If nothing matches it
            // returns null, and refocus then falls back to continue or campaign.
            for (int i = 0; i < menuButtons.Length; i++)
            {
                if (menuButtons[i].name.ToLower() == button.ToLower() + "button")
                    return menuButtons[i];
            }

            return null;
        }

    }
}
