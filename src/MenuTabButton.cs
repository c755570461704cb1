/*
 * Drives the look of one tab in a toggle-based tab strip. A Toggle on the same object calls
 * OnValueChanged, which swaps the background colour, label offset and maximum font size. Only on a
 * change from false to true does it play the tab sound and report this tab's index through
 * OnTabSelected. IsSelected and SetActive read and write that Toggle directly.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Derelicts
{
    public class MenuTabButton : MonoBehaviour
    {
        public int index;
        public Image background;
        public TextMeshProUGUI label;
        public float deselectedLabelFontSize;
        public float selectedLabelFontSize;
        public float selectedLabelYOffset;

        /// <summary>
        /// Holds the last value passed to OnValueChanged, so a repeated true neither replays the
        /// sound nor fires OnTabSelected again.
        /// </summary>
        private bool _oldValue;

        public System.Action<int> OnTabSelected;

        public bool IsSelected
        {
            get => GetComponent<Toggle>().isOn;
            set => GetComponent<Toggle>().isOn = value;
        }

        public bool IsActive
        {
            get => GetComponent<Toggle>().interactable;
        }

        public void SetActive(bool active)
        {
            GetComponent<Toggle>().interactable = active;
        }

        public void OnValueChanged(bool value)
        {
            if (value)
            {
                background.color = Color.white;
                label.rectTransform.anchoredPosition = new Vector2(0, selectedLabelYOffset);
                label.fontSizeMax = selectedLabelFontSize;
                if (value != _oldValue)
                {
                    AudioManager.PlayUISound("General Menu Switch Tab", false);
                    OnTabSelected.SafeInvoke(index);
                }
            }
            else
            {
                background.color = Color.clear;
                label.rectTransform.anchoredPosition = Vector2.zero;
                label.fontSizeMax = deselectedLabelFontSize;
            }
            _oldValue = value;
        }
    }
}
