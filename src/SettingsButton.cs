/*
 * A settings control shown as a clickable button: it keeps no value, since Value returns 0 and
 * SetValue ignores its input, and each click writes 1 to its setting through GameManager.Settings.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Derelicts
{
    public class SettingsButton : MonoBehaviour, ISettingsControl
    {
        public TextMeshProUGUI title;
        public Button button;

        public string SettingName { get; private set; }
        public object Value { get { return 0;  } }

        public void Initialize(string settingName, string titleText, object value)
        {
            this.SettingName = settingName;
            this.title.text = titleText;

            // CreateControls passes the localization key as the title when one exists, so every
            // title except "Debug" is also used as a LocalizedTMP key.
            if (titleText != "Debug")
            {
                this.title.gameObject.AddComponent<LocalizedTMP>().fieldName = titleText;
            }
        }

        public void SetValue(object value, bool sendNotifications = true)
        {
        }

        public void OnButtonClicked()
        {
            GameManager.Settings.SetValue(SettingName, 1);
        }
    }
}
