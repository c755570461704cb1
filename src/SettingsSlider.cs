using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Derelicts
{
    /// <summary>
    /// A settings control for a 0 to 1 setting such as a volume; its value is a float.
    /// </summary>
    public class SettingsSlider : MonoBehaviour, ISettingsControl
    {
        public TextMeshProUGUI title;
        public Slider slider;

        bool _quiet;

        public string SettingName { get; private set; }
        public object Value { get { return slider.value; } }

        public void Initialize(string settingName, string titleText, object value)
        {
            SettingName = settingName;
            title.text = titleText;
            title.gameObject.AddComponent<LocalizedTMP>().fieldName = titleText;
            SetValue(value, false);
            slider.onValueChanged.AddListener(OnSliderChanged);
        }

        public void SetValue(object value, bool sendNotifications = true)
        {
            // A quiet set moves the slider without storing the value again.
            _quiet = !sendNotifications;
            slider.value = value is float f ? f : 0f;
            _quiet = false;
        }

        void OnSliderChanged(float value)
        {
            if (_quiet)
            {
                return;
            }
            GameManager.Settings.SetValue(SettingName, value);
        }
    }
}
