/*
 * Runs the in-game pause menu. Show(true) scales and fades the menu in, brings up the overlay and
 * pushes its own input listeners. Show(false) pops those listeners, reverts unsaved settings and
 * fades everything out. Codex, settings and save or load slots open by fading this menu and
 * MenuButton away. Each has a completion path that fades the menu back and reselects the button
 * that opened it after a delay. A new save slot panel is instantiated for each use and destroyed
 * once its hide fade ends.
 */
using System.Collections;
using DG.Tweening;
using PixelCrushers.DialogueSystem;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Derelicts
{
    public class PauseMenu : MonoBehaviour
    {
        public CanvasGroup overlay;
        public Button bugReportButton;
        public Button settingsButton;
        public Button saveButton;
        public Button saveToFileButton;
        public Button loadButton;
        public Button mainMenuButton;
        public Button saveQuitButton;
        public BugReportPanel bugReportPanel;
        public GameSettingsPanel settingsPanel;
        public CodexPanel codexPanel;
        public Button codexButton;
        public GameObject saveSlotPanelPrefab;

        public System.Action OnHide;

        /// <summary>
        /// Optional; every visibility change made to it here is null-checked.
        /// </summary>
        public GameObject MenuButton { get; set; }
        public bool IsVisible { get; private set; }

        private SaveSlotPanel _saveSlotPanel;
        /// <summary>
        /// Remembers which button opened a sub-panel, so SelectButton can return focus to it; when
        /// unset it falls back to codexButton.
        /// </summary>
        private Button selectedButton;

        public void Show(bool show)
        {
            if (show)
            {
                UpdateButtonSet();
                IsVisible = true;
                overlay.gameObject.SetActive(true);
                overlay.DOFade(1, 0.2f);
                // Starting from zero height lets DOScale with OutBack grow the menu to full size
                // over 0.2 seconds with a slight overshoot.
                transform.localScale = new Vector3(1, 0, 1);
                transform.DOScale(Vector3.one, 0.2f).SetEase(Ease.OutBack);
                GetComponent<PanelFader>().Show(true);
                // These listeners are paired with the PopListeners call in Show(false), so each
                // show must be matched by exactly one hide.
                InputManager.Instance.PushListeners();
                InputManager.Instance.AddListener(InputManager.Actions.Cancel, OnCancel);
                InputManager.Instance.AddListener(InputManager.Actions.Menu, OnMenuButton);
                SelectButton();
            }
            else
            {
                InputManager.Instance.PopListeners();
                if (settingsPanel.IsVisible)
                {
                    GameManager.Settings.Load();            // make sure to revert changes
                    settingsPanel.Show(false);
                }

                if (BaseUIManager.HasInstance)
                    BaseUIManager.Instance.ToggleBaseButtons(true);

                IsVisible = false;
                GetComponent<PanelFader>().Show(false);
                // The overlay is deactivated only after its 0.2 second fade has finished.
                overlay.DOFade(0, 0.2f).OnComplete(() => { overlay.gameObject.SetActive(false); });
                OnHide.SafeInvoke();
            }
        }

        private void OnMenuButton()
        {
            if (BaseUIManager.HasInstance)
            {
                BaseUIManager.Instance.OnMenuButton();
            }
        }

        public void UpdateButtonSet()
        {
            // Hardcore mode hides saving to file and loading, and any other mode shows both, so
            // this runs on every Show to follow the current mode.
            if (GameManager.SaveManager.SaveMode == SaveMode.Hardcore)
            {
                saveToFileButton.gameObject.SetActive(false);
                loadButton.gameObject.SetActive(false);
            }
            else
            {
                saveToFileButton.gameObject.SetActive(true);
                loadButton.gameObject.SetActive(true);
            }
        }

        public void EnableSaveQuit(bool enable)
        {
            // In Hardcore mode saveToFileButton is left as it is, because UpdateButtonSet has
            // already hidden it.
            if (GameManager.SaveManager.SaveMode == SaveMode.Hardcore)
            {
                mainMenuButton.interactable = enable;
                saveQuitButton.interactable = enable;
                saveButton.interactable = enable;
            }
            else
            {
                mainMenuButton.interactable = enable;
                saveQuitButton.interactable = enable;
                saveButton.interactable = enable;
                saveToFileButton.interactable = enable;
            }
        }

        public void EnableLoad(bool enable)
        {
            loadButton.interactable = enable;
        }

        /// <summary>
        /// Cancel is ignored while settings, bug report or a save slot panel is visible, so it does
        /// not close the menu underneath them; an open codex is closed instead of the menu.
        /// </summary>
        private void OnCancel()
        {
            if (settingsPanel.IsVisible || bugReportPanel.IsVisible)
                return;

            if(codexPanel.IsVisible)
            {
                codexPanel.Show(false);
                return;
            }

            if (_saveSlotPanel != null && _saveSlotPanel.IsVisible)
                return;

            Show(false);
        }

        public void OnBugReportButton()
        {
            ShowBugReportPanel(false);
        }

        public void ShowBugReportPanel(bool automatic)
        {
            settingsPanel.ShowBugReportPanel(automatic);
        }

        public void OnCodexButton()
        {
            selectedButton = codexButton;

            GetComponent<PanelFader>().Show(false);
            if (MenuButton != null)
                MenuButton.SetActive(false);

            // OnCodexDone removes itself when it runs, so each press leaves at most one pending
            // handler.
            codexPanel.OnHide += OnCodexDone;
            codexPanel.Show(!codexPanel.IsVisible);
        }

        public void OnOptionsButton()
        {
            selectedButton = settingsButton;

            GetComponent<PanelFader>().Show(false);
            if (MenuButton != null)
                MenuButton.SetActive(false);
            settingsPanel.OnHide += OnSettingsDone;
            settingsPanel.Show(!settingsPanel.IsVisible);
        }

        private void OnSettingsDone()
        {
            settingsPanel.OnHide -= OnSettingsDone;

            // Deactivating first makes PanelFader.Show(true) reset alpha to 0 and fade in from
            // there, rather than from whatever alpha it currently has.
            if (gameObject.activeSelf)
                gameObject.SetActive(false);    // DOTween issue with CanvasGroup??

            GetComponent<PanelFader>().Show(true);
            if (MenuButton != null)
                MenuButton.SetActive(true);
            SelectButton();
        }

        private void OnCodexDone()
        {
            codexPanel.OnHide -= OnCodexDone;

            GetComponent<PanelFader>().Show(true);
            if (MenuButton != null)
                MenuButton.SetActive(true);
            SelectButton();
        }

        public void OnSaveButton()
        {
            if (GameManager.Instance.SaveGame())
            {
                DerelictsDialogueUI.Instance.ShowAlertTimed(Localize.GetText("Menu/GameSaved"), 2);
            }
        }

        public void OnSaveToFileButton()
        {
            selectedButton = saveToFileButton;

            GetComponent<PanelFader>().Show(false);
            if (MenuButton != null)
                MenuButton.SetActive(false);
            CreateSaveSlotPanel();
            // Only the save path sets StartButtonIsOk; the load path does not touch it.
            _saveSlotPanel.StartButtonIsOk = true;
            _saveSlotPanel.Show(true, SaveToSlot, false);
        }

        public void OnLoadButton()
        {
            selectedButton = loadButton;

            GetComponent<PanelFader>().Show(false);
            if (MenuButton != null)
                MenuButton.SetActive(false);
            CreateSaveSlotPanel();
            _saveSlotPanel.Show(false, StartLoadedGame, false);
        }

        private void CreateSaveSlotPanel()
        {
            // The panel is created inactive, parented beside this menu and centred through middle
            // anchors at zero offset; the hide callbacks in SaveToSlot and StartLoadedGame destroy
            // it.
            _saveSlotPanel = Instantiate(saveSlotPanelPrefab).GetComponent<SaveSlotPanel>();
            _saveSlotPanel.gameObject.SetActive(false);
            _saveSlotPanel.ShowCancelButton = true;

            var rt = (RectTransform)_saveSlotPanel.transform;
            // With worldPositionStays false the prefab's local layout values are kept, instead of
            // its world position being preserved.
            rt.SetParent(transform.parent, false);
            rt.anchorMin = new Vector2(0.5f, 0.5f);
            rt.anchorMax = rt.anchorMin;
            rt.anchoredPosition = Vector2.zero;
        }

        private void SaveToSlot(string filename)
        {
            Debug.Log($"save game: {filename}");
            // Destroy and the null reset run only once the panel's hide fade completes, so
            // _saveSlotPanel is still set for the rest of this method.
            _saveSlotPanel.Hide(() =>
            {
                Destroy(_saveSlotPanel.gameObject);
                _saveSlotPanel = null;
            });
            // A null filename skips saving; either way the menu fades back and focus returns to
            // saveToFileButton.
            if (filename != null)
            {
                GameManager.Instance.SaveFileName = filename;
                if (GameManager.Instance.SaveGame())
                {
                    DerelictsDialogueUI.Instance.ShowAlertTimed(Localize.GetText("Menu/GameSaved"), 2);
                }
            }
            GetComponent<PanelFader>().Show(true);
            if (MenuButton != null)
                MenuButton.SetActive(true);
            SelectButton();
        }

        private void StartLoadedGame(string filename)
        {
            Debug.Log($"load game: {filename}");
            _saveSlotPanel.Hide(() =>
            {
                Destroy(_saveSlotPanel.gameObject);
                _saveSlotPanel = null;
            });

            if (filename != null)
            {
                // If the load fails, the menu fades back and the error text is shown for 3
                // seconds, and the method returns early.
                if (!GameManager.Instance.LoadGameFromFile(filename, out string errorText))
                {
                    GetComponent<PanelFader>().Show(true);
                    if (MenuButton != null)
                        MenuButton.SetActive(true);
                    DerelictsDialogueUI.Instance.ShowAlert(errorText, 3f);
                    return;
                }
            }
            GetComponent<PanelFader>().Show(true);
            if (MenuButton != null)
                MenuButton.SetActive(true);
            SelectButton();
        }

        public void OnMainMenuButton()
        {
            // The current game is saved before returning to the main menu.
            GameManager.Instance.SaveGame();
            GameManager.Instance.ReturnToMainMenu();
        }

        public void OnSaveAndQuitButton() { Application.Quit(); }

        public void SelectButton()
        {
            // Selection is cleared at once, and selectedButton is selected after a 0.5 second wait
            // in SelectButtonDelay.
            EventSystem.current.SetSelectedGameObject(null);
            if (selectedButton == null)
                selectedButton = codexButton;
            StartCoroutine(SelectButtonDelay());
        }

        private IEnumerator SelectButtonDelay()
        {
            yield return new WaitForSeconds(0.5f);
            selectedButton.Select();
        }
    }
}
