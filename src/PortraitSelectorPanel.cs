/*
 * Shows every player portrait as a button in a scrollable grid and returns the chosen sprite's
 * name through a callback. Show builds the buttons fresh each time, and Hide destroys them after
 * the fade-out. Releasing the left mouse button while the pointer is outside the panel closes it
 * without a choice.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Derelicts
{
    public class PortraitSelectorPanel : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        public GameObject portraitButtonPrefab;
        public RectTransform scrollView;
        public RectTransform content;
        /// <summary>
        /// rowHeight and maxRows set the scroll view height in Show. Extra rows beyond maxRows are
        /// reached by scrolling.
        /// </summary>
        public int rowHeight;
        public int maxRows;

        private Sprite[] _portraits;
        private System.Action<string> _callback;

        private bool _isVisible;
        private bool _hasFocus;

        // Public functions ---------------------------------------------------------------------------------------

        public void Show(System.Action<string> callback)
        {
            _callback = callback;
            _portraits = CharacterPortrait.GetAllPlayerPortraits();

            GridLayoutGroup grid = content.GetComponent<GridLayoutGroup>();
            // Example: with 10 portraits and a constraint count of 4, this gives ceil(2.5) = 3
            // rows. If maxRows is 2, the height becomes 2 × rowHeight. With no portraits, the
            // clamp still gives one row.
            int rows = Mathf.CeilToInt(_portraits.Length / (float)grid.constraintCount);
            rows = Mathf.Clamp(rows, 1, maxRows);
            scrollView.sizeDelta = new Vector2(scrollView.sizeDelta.x, rowHeight * rows);


            foreach (Sprite portrait in _portraits)
            {
                Button button = Instantiate(portraitButtonPrefab).GetComponent<Button>();
                button.transform.SetParent(content, false);
                button.GetComponent<Image>().sprite = portrait;

                // The name is copied into a local so each button's listener captures its own
                // portrait.
                string portraitName = portrait.name;
                button.onClick.AddListener(() => OnPortraitSelected(portraitName));
            }

            GetComponent<PanelFader>().Show(true, null, 0);
            _isVisible = true;
        }

        public void Hide()
        {
            _isVisible = false;
            // Buttons are destroyed only in the fade-out callback, so they stay visible while the
            // panel fades.
            GetComponent<PanelFader>().Show(false, () =>
            {
                // Remove all buttons
                foreach (Transform child in content)
                    Destroy(child.gameObject);
            }, 0);
        }

        public void OnPortraitSelected(string portraitName)
        {
            // The callback runs before Hide, so the caller gets the name while the panel is still
            // shown.
            _callback.SafeInvoke(portraitName);
            Hide();
        }

        private void Update()
        {
            // _hasFocus is kept by the pointer enter and exit handlers below. A release inside the
            // panel leaves it open so a button click can register.
            if(_isVisible && Input.GetMouseButtonUp(0) && !_hasFocus)
                Hide();
        }

        public void OnPointerEnter(PointerEventData data)
        {
            _hasFocus = true;
        }

        public void OnPointerExit(PointerEventData data)
        {
            _hasFocus = false;
        }
    }
}
