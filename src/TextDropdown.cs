/*
 * Builds a temporary list of buttons from strings, links them into explicit up/down navigation
 * below a parent button, and reports the chosen entry's index through a callback. Show creates the
 * entries, sizes the panel if asked and fades it in. Hide destroys the entries, fades the panel
 * out, restores the parent's saved navigation and selects the parent again. A mouse release while
 * this object has neither pointer nor selection focus closes the list. _hasFocus is kept up to
 * date by the pointer and selection event handlers at the end.
 */
using System.Collections.Generic;
using UnityEngine.UI;
using UnityEngine.Events;
using UnityEngine.Serialization;
using UnityEngine.EventSystems;
using UnityEngine;
using System;
using TMPro;

namespace Derelicts
{
    public class TextDropdown : MonoBehaviour, IPointerEnterHandler, ISelectHandler, IDeselectHandler, IPointerExitHandler
    {
        public GameObject buttonPrefab;
        public Transform content;
        /// <summary>
        /// When true, Show sets the panel height to fit the entries.
        /// </summary>
        public bool autoResize = false;
        /// <summary>
        /// Upper limit for the fitted height. It applies only when greater than zero.
        /// </summary>
        public float maxHeight = 0.0f;

        public bool DisableLocalizedTMP { get; set; }

        public bool IsVisible
        {
            get { return _isVisible; }
        }

        List<Button> _buttons;

        bool _hasFocus;
        bool _isVisible;
        Action<int> _callback;
        Button _parentButton;
        /// <summary>
        /// The parent's navigation as it was before Show changed it. Hide restores it.
        /// </summary>
        Navigation _parentButtonNavigation;

        public void Show(IEnumerable<string> entries, Action<int> callback, Button newParentButton)
        {
            _callback = callback;

            // Create entries
            _buttons = new List<Button>();
            // The content's VerticalLayoutGroup spacing is needed to add up the height of the
            // entries.
            float spacing = content.GetComponent<VerticalLayoutGroup>().spacing;
            float totalHeight = 0.0f;
            int index = 0;
            foreach (var entry in entries)
            {
                Button button = Instantiate(buttonPrefab).GetComponent<Button>();
                RectTransform rt = button.transform as RectTransform;
                rt.SetParent(content, false);
                // Each entry object is named after its index, starting at 0.
                rt.gameObject.name = index.ToString();
                _buttons.Add(button);
                // Each entry adds its height plus the spacing. For example, three entries 30 high
                // with spacing 2 give 96.
                totalHeight += rt.sizeDelta.y + spacing;

                var child = rt.GetChild(0).GetComponent<TextMeshProUGUI>();
                // When set, the LocalizedTMP on each entry is disabled so the text set below is
                // kept as it is.
                if (DisableLocalizedTMP)
                {
                    var localized = child.GetComponent<LocalizedTMP>();
                    if (localized != null)
                    {
                        localized.enabled = false;
                    }
                }
                child.text = entry;
                // A fresh local copy per entry gives each click handler its own index. Capturing
                // index itself would make every handler see its final value.
                int i = index;
                button.onClick.AddListener(() => OnEntrySelected(i));

                // The scroll controller is looked for two levels above the content. It is linked
                // only when both it and the entry's ScrollButton exist.
                if (button.GetComponent<ScrollButton>() && content.parent.parent.GetComponent<ScrollController>())
                {
                    button.GetComponent<ScrollButton>().controller = content.parent.parent.GetComponent<ScrollController>();
                }

                index++;
            }

            // Setup navigation
            _parentButton = newParentButton;
            _parentButtonNavigation = _parentButton.navigation;

            // Down from the parent leads into the list only when there is at least one entry. An
            // empty list leaves the parent's navigation unchanged.
            if (_buttons.Count > 0)
            {
                Navigation newNav = _parentButton.navigation;
                newNav.mode = Navigation.Mode.Explicit;
                newNav.selectOnDown = _buttons[0];
                _parentButton.navigation = newNav;
            }

            for (int i = 0; i < _buttons.Count; i++)
            {
                Navigation nav = _buttons[i].navigation;
                nav.mode = Navigation.Mode.Explicit;

                // The first entry's up goes back to the parent. The last entry keeps the
                // selectOnDown it already had.
                if (i > 0)
                {
                    nav.selectOnUp = _buttons[i - 1];
                }
                else
                {
                    nav.selectOnUp = _parentButton;
                }
                if (i < _buttons.Count - 1)
                {
                    nav.selectOnDown = _buttons[i + 1];
                }

                _buttons[i].navigation = nav;
            }

            // Resize to fit
            if (autoResize)
            {
                RectTransform rt = transform as RectTransform;
                // Adds 4 to the total, then caps it at maxHeight. For example, 96 becomes 100, or
                // 80 if maxHeight is 80.
                float height = totalHeight + 4.0f;
                if (maxHeight > 0.0f && height > maxHeight)
                    height = maxHeight;
                rt.sizeDelta = new Vector2(rt.sizeDelta.x, height);
            }

            GetComponent<PanelFader>().Show(true, null, 0.0f);
            _isVisible = true;
        }

        public void Hide()
        {
            // This guard lets both OnEntrySelected and Update call Hide without tearing things
            // down twice.
            if (!_isVisible)
                return;

            _isVisible = false;

            foreach (var button in _buttons)
            {
                Destroy(button.gameObject);
            }

            GetComponent<PanelFader>().Show(false, null, 0.0f);

            // Restore navigation
            if (_parentButton != null)
            {
                _parentButton.navigation = _parentButtonNavigation;
                _parentButton.Select();
            }
        }

        public void OnEntrySelected(int index)
        {
            // The callback runs before Hide, so during it the entries still exist and the parent's
            // navigation has not been restored yet.
            _callback.SafeInvoke(index);
            Hide();
        }

        private void Update()
        {
            if (_isVisible)
            {
                // A left-button release closes the list unless the pointer is over this object or
                // it holds selection.
                if (Input.GetMouseButtonUp(0) && !_hasFocus)
                {
                    Hide();
                }
            }
        }

        public void OnSelect(BaseEventData data)
        {
            _hasFocus = true;
        }

        public void OnDeselect(BaseEventData data)
        {
            _hasFocus = false;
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
