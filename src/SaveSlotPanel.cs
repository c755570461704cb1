/*
 * Lists save files as SaveSlotElement rows for either saving or loading. The chosen filename, or
 * null on cancel, goes back through the callback given to Show. In save mode a new slot row can
 * come first, backed by placeholder save data at index 0 so that row indices and save data indices
 * match. Show pushes an input listener set and Hide pops it, so each Show needs a matching Hide.
 * Selecting a row records its index; OK or a double-click activates it, overwriting asks for
 * confirmation, and deleting rebuilds the whole list.
 */
using DG.Tweening;
using InControl;
using System.Collections.Generic;
using UnityEngine;

namespace Derelicts
{
    public class SaveSlotPanel : MonoBehaviour
    {
        public GameObject saveSlotPrefab;
        public ConfirmDialog confirmDialog;
        public Transform content;
        public GameObject startButton;
        public GameObject cancelButton;

        /// <summary>
        /// Receives the chosen filename, or null when the panel is cancelled.
        /// </summary>
        private System.Action<string> _callback;
        private ISaveData[] _saveData;
        /// <summary>
        /// -1 means no row is selected. Pressing OK in that state reports null, just like cancel.
        /// </summary>
        private int _selectedSlotIndex;
        private bool _isSaveDialog;
        private bool _allowDelete;
        /// <summary>
        /// True when index 0 is the new save row rather than an existing file.
        /// </summary>
        private bool _hasNewSlot;

        private List<SaveSlotElement> _elements = new List<SaveSlotElement>();

        public bool ShowCancelButton { get; set; }
        /// <summary>
        /// When set, the start button's label key is switched to "Menu/Ok" in Show.
        /// </summary>
        public bool StartButtonIsOk { get; set; }
        public bool IsVisible { get; private set; }

        // Public functions ---------------------------------------------------------------------------------------

        public void Show(bool saving, System.Action<string> callback, bool allowDelete = true)
        {
            // Select is routed to OnOkButton for as long as this listener set is on top.
            InputManager.Instance.PushListeners();
            InputManager.Instance.AddListener(InputManager.Actions.Select, OnOkButton);

            IsVisible = true;
            _callback = callback;
            _isSaveDialog = saving;
            _allowDelete = allowDelete;

            AddButtons();
            startButton.SetActive(true);

            GetComponent<PanelFader>().Show(true, () =>
            {
                // Exit acts as cancel only after the fade-in completes.
                InputManager.Instance.AddListener(InputManager.Actions.Exit, OnCancelButton);
            });
            // Start stays hidden until a row is selected. SelectSlot turns it on.
            startButton.SetActive(false);

            // The button is inactive here, so its label is looked up among inactive children.
            if (StartButtonIsOk)
                startButton.GetComponentInChildren<LocalizedTMP>(true).fieldName = "Menu/Ok";

            // Reapplied on every Show, so callers set ShowCancelButton before calling it.
            cancelButton.SetActive(ShowCancelButton);

            // Unselect selected slat
            _selectedSlotIndex = -1;
        }

        public void Hide(System.Action callback = null)
        {
            // Workaround to fix the scroll controller, when another SaveSlotPanel is shown
            foreach (Transform child in content)
            {
                var saveSlotElement = child.GetComponent<SaveSlotElement>();
                if( saveSlotElement != null)
                    saveSlotElement.RemoveListeners();
            }

            // Pops the set pushed in Show.
            InputManager.Instance.PopListeners();
            IsVisible = false;
            // The element list is cleared at once, but the rows themselves are destroyed only
            // after the fade-out, and the optional callback runs after that.
            _elements.Clear();

            startButton.SetActive(false);

            GetComponent<PanelFader>().Show(false, () =>
            {
                // Remove all buttons
                foreach (Transform child in content)
                    Destroy(child.gameObject);

                callback.SafeInvoke();
            });
        }

        private void AddButtons()
        {
            _elements.Clear();
            _saveData = GameManager.SaveManager.GetAllSaveFiles();
            int first = 0;

            // Check if we add a new save file
            if (_isSaveDialog && GameManager.SaveManager.IsNewSlotAvailable())
            {
                SaveSlotElement saveSlot = Instantiate(saveSlotPrefab).GetComponent<SaveSlotElement>();
                _elements.Add(saveSlot);
                saveSlot.transform.SetParent(content, false);
                // The new save row always uses index 0 and gets no delete callback.
                saveSlot.Initialize(true, () => SelectSlot(0), () => ActivateSlot(0), null);

                // The placeholder carries only the next free filename, which is what activating
                // index 0 returns.
                ProtoSaveData_V2 saveData = new ProtoSaveData_V2();
                saveData.Filename = GameManager.SaveManager.GetNextAvailableFileName();

                // Remove delete button on new save slot
                saveSlot.deleteButton.gameObject.SetActive(false);

                // Example: with 3 saves, the new array has length 4, the old entries move to 1–3,
                // and the placeholder sits at 0. The loop below then starts at 1, so row i always
                // maps to _saveData[i].
                ISaveData[] newData = new ISaveData[_saveData.Length + 1];
                System.Array.Copy(_saveData, 0, newData, 1, _saveData.Length);
                newData[0] = saveData;
                _saveData = newData;
                first = 1;

                //Hide delete container if !_allowDelete
                if (saveSlot.transform.Find("ControllerDisplay"))
                    saveSlot.transform.Find("ControllerDisplay").gameObject.SetActive(_allowDelete);

                //Add the scroll button and controller properly
                if (saveSlot.GetComponent<ScrollButton>() && content.parent.parent.GetComponent<ScrollController>())
                    saveSlot.GetComponent<ScrollButton>().controller = content.parent.parent.GetComponent<ScrollController>();
            }

            _hasNewSlot = first == 1;
            for (int i = first; i < _saveData.Length; i++)
            {
                SaveSlotElement saveSlot = Instantiate(saveSlotPrefab).GetComponent<SaveSlotElement>();
                _elements.Add(saveSlot);
                saveSlot.transform.SetParent(content, false);
                // Copying i gives each row's callbacks their own index instead of the loop's final
                // value.
                int slotIndex = i;
                saveSlot.Initialize(false, () => SelectSlot(slotIndex), () => ActivateSlot(slotIndex), () => DeleteSlot(slotIndex));

                saveSlot.SetTitle(_saveData[i].Title, _saveData[i].OriginalLanguageCode);
                // Shown as, for example, "2024-03-05 14:07", using 24-hour time.
                saveSlot.Timestamp = _saveData[i].Timestamp.ToString("yyyy-MM-dd HH:mm");
                saveSlot.Details = GameManager.SaveManager.GetDetailsText(_saveData[i]);
                // Builds the label as "<Difficulty> - <mode>". Any mode other than Hardcore is
                // shown as Normal.
                string difficulty = _saveData[i].SaveMode == SaveMode.Hardcore ? Localize.GetText("Menu/SaveModeHardcore", Localize.TextTable.Default) : Localize.GetText("Menu/SaveModeNormal", Localize.TextTable.Default);
                saveSlot.Difficulty = string.Format("{0} - {1}", Localize.GetText("Menu/Difficulty", Localize.TextTable.Default), difficulty);
                if (_allowDelete)
                    saveSlot.deleteButton.gameObject.SetActive(true);
                else
                    saveSlot.deleteButton.gameObject.SetActive(false);

                //Add the scroll button and controller properly
                if (saveSlot.GetComponent<ScrollButton>() && content.parent.parent.GetComponent<ScrollController>())
                    saveSlot.GetComponent<ScrollButton>().controller = content.parent.parent.GetComponent<ScrollController>();
            }

            // Setup controller nagivation for the buttons
            InputManager.Instance.SetupNavigation(content, true);
        }

        private void SelectSlot(int index)
        {
            _selectedSlotIndex = index;
            // Marks only the row at index as selected and clears the border on all others.
            for (int i = 0; i < _elements.Count; i++)
                _elements[i].SetSelected(i == index);

            AudioManager.PlayUISound("Main Menu Button");
            startButton.SetActive(true);
        }

        private void ActivateSlot(int index)
        {
            // Reached when OK is pressed with nothing selected. It reports null, just like cancel.
            if (index == -1)
            {
                _callback.SafeInvoke(null);
                return;
            }

            // New game
            if (index == 0 && _hasNewSlot)
            {
                AudioManager.PlayUISound("Main Menu Button");
                DOVirtual.DelayedCall(0.05f, () => _callback.SafeInvoke(_saveData[index].Filename), ignoreTimeScale: true);
            }
            // Regular save
            else
            {
                // Overwriting an existing save needs confirmation. If the player cancels, no
                // callback runs and the panel stays open.
                if (_isSaveDialog)
                {
                    string title = UIHelpers.GetTextWithFontTags(_saveData[index].Title, _saveData[index].OriginalLanguageCode, LanguageFontType.Exo);
                    AudioManager.PlayUISound("General Menu Unsaved Changes Prompt");
                    ShowConfirmDialog(Localize.GetText("Menu/ConfirmSave"), string.Format(Localize.GetText("Menu/OverwriteFormat"), title), Localize.GetText("Menu/Ok"), Localize.GetText("Menu/Cancel"), result =>
                    {
                        if (result == ConfirmDialogResult.Ok)
                            _callback.SafeInvoke(_saveData[index].Filename);
                    });
                }
                else
                {
                    // In loading mode the save is activated right away, with the same short delay.
                    AudioManager.PlayUISound("Main Menu Button");
                    DOVirtual.DelayedCall(0.05f, () => _callback.SafeInvoke(_saveData[index].Filename), ignoreTimeScale: true);
                }
            }
        }

        private void DeleteSlot(int index)
        {
            // Deletes the file and then refreshes the main menu buttons, which relies on
            // MainMenu.Instance being set.
            GameManager.SaveManager.DeleteSaveFile(_saveData[index].Filename);
            // Check continue and load button in the main menu
            MainMenu.Instance.CheckContinueLoadButtonsStatus();
            _selectedSlotIndex = -1;

            // Remove all buttons and re-add to update the layout
            foreach (Transform child in content)
                Destroy(child.gameObject);
            AddButtons();
        }

        private void ShowConfirmDialog(string title, string details, string confirmText, string cancelText, System.Action<ConfirmDialogResult> resultCallback)
        {
            // Without a dialog of its own, the panel falls back to CrewUI's dialog. Only its own
            // dialog path toggles the main menu overlay.
            if (confirmDialog != null)
            {
                MainMenu.Instance.ShowOverlay(true);
                confirmDialog.Title = title;
                confirmDialog.Details = details;
                confirmDialog.ConfirmButtonText = confirmText;
                confirmDialog.CancelButtonText = cancelText;
                confirmDialog.Show(result =>
                {
                    MainMenu.Instance.ShowOverlay(false);
                    resultCallback.SafeInvoke(result);
                });
            }
            else
                CrewUI.Instance.ShowConfirmDialog(title, details, confirmText, cancelText, resultCallback);

        }

        public void OnCancelButton()
        {
            // Cancel always reports null, whatever row is selected.
            _callback.SafeInvoke(null);
        }

        public void OnOkButton()
        {
            // Activates the selected row, or reports null if none is selected.
            ActivateSlot(_selectedSlotIndex);
        }
    }
}
