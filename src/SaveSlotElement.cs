/*
 * A single row in the save slot list, showing either a "new save" entry or an existing save.
 * Hovering or selecting turns on highlight objects. Selecting also registers a controller delete
 * action, and a left double-click activates the slot. SaveSlotPanel supplies the select, activate
 * and delete callbacks. Deleting takes two steps: the delete action swaps the text for delete
 * buttons and pushes a listener set in which Select confirms and Cancel backs out.
 */
using System;
using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Derelicts
{
    public class SaveSlotElement : MonoBehaviour, IPointerClickHandler, IPointerEnterHandler, IPointerExitHandler, ISelectHandler, IDeselectHandler
    {
        public TextMeshProUGUI title;
        public TextMeshProUGUI timestamp;
        public TextMeshProUGUI details;
        public TextMeshProUGUI difficulty;
        public GameObject separator;
        public GameObject selectionBorder;
        /// <summary>
        /// highlights are used for existing saves and newSlotHighlights for the new save row. The
        /// handlers tell the two kinds apart by whether the title object is active.
        /// </summary>
        public GameObject[] highlights;
        public GameObject[] newSlotHighlights;
        public GameObject newSaveContainer;
        public GameObject textContainer;
        public GameObject deleteButtonContainer;
        public Button deleteButton;

        /// <summary>
        /// Callbacks passed in by SaveSlotPanel. The delete callback is null for the new save row.
        /// </summary>
        private Action _selectedCallback;
        private Action _activatedCallback;
        private Action _deleteCallback;

        // Fields / Properties --------------------------------------------------------------

        public string Title
        {
            get;
            set;
        }

        public string LanguageCode
        {
            get;
            set;
        }

        public string Timestamp
        {
            get { return timestamp.text; }
            set { timestamp.text = value; }
        }

        public string Details
        {
            get { return details.text; }
            set { details.text = value; }
        }

        public string Difficulty
        {
            get { return difficulty.text; }
            set { difficulty.text = value; }
        }

        // Public functions -----------------------------------------------------------------

        public void Initialize(bool showNewSave, Action selectedCallback, Action activatedCallback, Action deleteCallback)
        {
            _selectedCallback = selectedCallback;
            _activatedCallback = activatedCallback;
            _deleteCallback = deleteCallback;

            // Show new save or existing save
            if (showNewSave)
            {
                // For a new save row, the title, separator and text are turned off. An inactive
                // title is what the highlight handlers check to choose newSlotHighlights.
                title.gameObject.SetActive(false);
                separator.SetActive(false);
                textContainer.SetActive(false);
                newSaveContainer.SetActive(true);
            }
            else
                newSaveContainer.SetActive(false);

            // Hide selection and highlights
            selectionBorder.SetActive(false);
            // Every row starts without a border or highlights.
            foreach (GameObject highlight in highlights)
                highlight.SetActive(false);
        }

        public void SetTitle(string title, string languageCode)
        {
            // These values are only stored here. SetTitleDelayed writes the label after a frame,
            // which gives SetTitle time to run after the element is instantiated and enabled in
            // the same frame.
            Title = title;
            LanguageCode = languageCode;
        }

        private void OnEnable()
        {
            StartCoroutine(SetTitleDelayed());
        }

        private IEnumerator SetTitleDelayed()
        {
            // Waits one frame so that Title and LanguageCode, set right after Instantiate, are in
            // place before the label is written.
            yield return null;
            UIHelpers.SetCharacterName(title, Title, LanguageCode);
        }

        public void SetSelected(bool selected)
        {
            // Force a OnDeselect if selection border was set
            if (selectionBorder.activeSelf)
                OnDeselect(null);

            // The panel calls this on every row, so only the chosen row keeps its border.
            selectionBorder.SetActive(selected);
        }

        // Event handlers -------------------------------------------------------------------

        public void OnSelect(BaseEventData data)
        {
            if (title.gameObject.activeSelf)
            {
                foreach (GameObject highlight in highlights)
                    highlight.SetActive(true);
            }
            else if(newSaveContainer.activeSelf)
            {
                foreach (GameObject highlight in newSlotHighlights)
                    highlight.SetActive(true);
            }
            // This reaches SelectSlot in the panel, which records the index and shows the start
            // button.
            _selectedCallback.SafeInvoke();

            // Only existing saves listen for AlternativeAction2 to begin a delete. The new save
            // row has nothing to delete.
            if (!newSaveContainer.activeSelf)
                InputManager.Instance.AddListener(InputManager.Actions.AlternativeAction2, OnDeleteButton);
        }

        public void OnDeselect(BaseEventData data)
        {
            if (title.gameObject.activeSelf)
            {
                foreach (GameObject highlight in highlights)
                    highlight.SetActive(false);
            }
            else if(newSaveContainer.activeSelf)
            {
                foreach (GameObject highlight in newSlotHighlights)
                    highlight.SetActive(false);
            }
            // Removes the delete trigger added in OnSelect.
            RemoveListeners();

            // Reset button layout
            if (deleteButtonContainer.activeSelf)
            {
                InputManager.Instance.PopListeners();
                RemoveListeners();
                textContainer.SetActive(true);
                deleteButtonContainer.SetActive(false);
            }
        }

        private void OnSelected()
        {
            _selectedCallback.SafeInvoke();
        }

        public void OnDeleteButton()
        {
            // Each push here is matched by a pop in OnCancelDelete, OnConfirmDelete or OnDeselect.
            // While it is active, Select and Cancel act on this delete prompt.
            InputManager.Instance.PushListeners();
            InputManager.Instance.AddListener(InputManager.Actions.Cancel, OnCancelDelete);
            InputManager.Instance.AddListener(InputManager.Actions.Select, OnConfirmDelete);

            // Show delete buttons
            textContainer.SetActive(false);
            deleteButtonContainer.SetActive(true);
        }

        public void OnCancelDelete()
        {
            // The delete trigger from OnSelect is kept, so the player can start the delete again.
            InputManager.Instance.PopListeners();

            // Show highlights/text
            textContainer.SetActive(true);
            deleteButtonContainer.SetActive(false);
        }

        public void OnConfirmDelete()
        {
            InputManager.Instance.PopListeners();
            // Listeners are removed before the callback, because the panel's DeleteSlot destroys
            // and rebuilds every row.
            RemoveListeners();
            _deleteCallback.SafeInvoke();
        }

        public void RemoveListeners()
        {
            InputManager.Instance.RemoveListener(InputManager.Actions.AlternativeAction2, OnDeleteButton);
        }

        public void OnPointerClick(PointerEventData data)
        {
            // Only a left double-click activates. A single click selects the row through the
            // normal UI selection path.
            if (data.button != PointerEventData.InputButton.Left)
                return;

            if (data.clickCount >= 2)
                _activatedCallback.SafeInvoke();
        }

        public void OnPointerEnter(PointerEventData data)
        {
            // Hover uses the same highlight rules as selection but fires no callback and adds no
            // listener.
            if (title.gameObject.activeSelf)
            {
                foreach (GameObject highlight in highlights)
                    highlight.SetActive(true);
            }
            else if(newSaveContainer.activeSelf)
            {
                foreach (GameObject highlight in newSlotHighlights)
                    highlight.SetActive(true);
            }
        }

        public void OnPointerExit(PointerEventData data)
        {
            if (title.gameObject.activeSelf)
            {
                foreach (GameObject highlight in highlights)
                    highlight.SetActive(false);
            }
            else if(newSaveContainer.activeSelf)
            {
                foreach (GameObject highlight in newSlotHighlights)
                    highlight.SetActive(false);
            }
        }
    }
}
