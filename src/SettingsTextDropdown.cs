using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Derelicts
{
    /// <summary>
    /// A settings control that picks one of several rows from a TextDropdown. Values, if set,
    /// holds the setting value of the row at the same index; otherwise the row text is the value
    /// (e.g. a resolution "1920x1080").
    /// </summary>
    public class SettingsTextDropdown : MonoBehaviour, ISettingsControl
    {
        public TextMeshProUGUI title;
        public Button button;
        public TextMeshProUGUI valueText;
        public TextDropdown dropdown;

        public string[] Rows { get; set; }
        public object[] Values { get; set; }

        public string SettingName { get; private set; }
        public object Value { get; private set; }

        public void Initialize(string settingName, string titleText, object value)
        {
            SettingName = settingName;
            title.text = titleText;
            title.gameObject.AddComponent<LocalizedTMP>().fieldName = titleText;

            if (button != null)
            {
                button.onClick.AddListener(ToggleDropdown);
            }
            SetValue(value, false);
        }

        /// <summary>
        /// A value that matches no row is kept and shown as is.
        /// </summary>
        public void SetValue(object value, bool sendNotifications = true)
        {
            Value = value;
            int row = RowOf(value);
            if (valueText != null)
            {
                valueText.text = row >= 0 ? Rows[row] : Convert.ToString(value);
            }
            if (sendNotifications)
            {
                GameManager.Settings.SetValue(SettingName, value);
            }
        }

        int RowOf(object value)
        {
            if (Rows == null || value == null)
            {
                return -1;
            }
            for (int i = 0; i < Rows.Length; i++)
            {
                object rowValue = Values != null && i < Values.Length ? Values[i] : Rows[i];
                if (value.Equals(rowValue))
                {
                    return i;
                }
            }
            return -1;
        }

        void ToggleDropdown()
        {
            if (dropdown == null || Rows == null)
            {
                return;
            }
            if (dropdown.IsVisible)
            {
                dropdown.Hide();
                return;
            }
            // The rows are already display text, so the entries must not be localized again.
            dropdown.DisableLocalizedTMP = true;
            dropdown.Show(Rows, OnRowSelected, button);
        }

        void OnRowSelected(int row)
        {
            SetValue(Values != null && row < Values.Length ? Values[row] : Rows[row]);
        }
    }
}
