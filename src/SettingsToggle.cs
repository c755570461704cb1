using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Derelicts
{
    /// <summary>
    /// A settings control for an on/off setting; its value is a bool.
    /// </summary>
    public class SettingsToggle : MonoBehaviour, ISettingsControl
    {
        public TextMeshProUGUI title;
        public Toggle toggle;

        bool _quiet;

        public string SettingName { get; private set; }
        public object Value { get { return toggle.isOn; } }

        public void Initialize(string settingName, string titleText, object value)
        {
            SettingName = settingName;
            title.text = titleText;
            title.gameObject.AddComponent<LocalizedTMP>().fieldName = titleText;
            SetValue(value, false);
            toggle.onValueChanged.AddListener(OnToggleChanged);
        }

        public void SetValue(object value, bool sendNotifications = true)
        {
            // A quiet set changes the toggle without storing the value again.
            _quiet = !sendNotifications;
            toggle.isOn = value is bool b && b;
            _quiet = false;
        }

        void OnToggleChanged(bool isOn)
        {
            if (_quiet)
            {
                return;
            }
            GameManager.Settings.SetValue(SettingName, isOn);
        }
    }
}
