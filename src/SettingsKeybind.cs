using System.Linq;
using InControl;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Derelicts
{
    /// <summary>
    /// A settings control for one input action: shows its keys, and a click listens for a new key
    /// that replaces the first of them. Its value is its own prefs name, as GameSettings keeps for
    /// keybinds; the bindings themselves live in the InputManager's action sets, which the settings
    /// save on apply and reload on revert.
    /// </summary>
    public class SettingsKeybind : MonoBehaviour, ISettingsControl
    {
        public TextMeshProUGUI title;
        public TextMeshProUGUI bindingText;
        public Button button;

        PlayerAction _action;
        bool _listening;
        bool _unlockPending;

        public string SettingName { get; private set; }
        public object Value { get { return SettingName; } }

        public bool IsListening { get { return _listening; } }

        public void Initialize(string settingName, string titleText, object value)
        {
            SettingName = settingName;
            title.text = titleText;
            title.gameObject.AddComponent<LocalizedTMP>().fieldName = titleText;
            // A name without an action (the Input header row) shows only its title.
            _action = InputManager.GetActionForBind(settingName);
            button.interactable = _action != null;
            button.onClick.AddListener(OnButtonClicked);
            SetValue(value, false);
        }

        public void SetValue(object value, bool sendNotifications = true)
        {
            UpdateLabel();
            if (sendNotifications)
            {
                GameManager.Settings.SetValue(SettingName, SettingName);
            }
        }

        void UpdateLabel()
        {
            if (_action == null)
            {
                bindingText.text = "";
                return;
            }
            bindingText.text = string.Join(" / ", InputManager.GetKeyBindings(_action).Select(b => b.Control.ToString()));
        }

        public void OnButtonClicked()
        {
            // The panel stays locked while a key is awaited, so a second click waits too.
            if (_action == null || _listening || GameSettingsPanel.IsLocked)
            {
                return;
            }

            _listening = true;
            GameSettingsPanel.LockUI(true);
            bindingText.text = "...";

            _action.ListenOptions = new BindingListenOptions
            {
                OnBindingFound = OnBindingFound,
                OnBindingAdded = OnBindingAdded,
                OnBindingEnded = OnBindingEnded,
            };
            KeyBindingSource[] keys = InputManager.GetKeyBindings(_action);
            if (keys.Length > 0)
            {
                _action.ListenForBindingReplacing(keys[0]);
            }
            else
            {
                _action.ListenForBinding();
            }
        }

        bool OnBindingFound(PlayerAction action, BindingSource binding)
        {
            // Escape cancels and keeps the old keys.
            if (binding.Equals(new KeyBindingSource(Key.Escape)))
            {
                action.StopListeningForBinding();
                return false;
            }
            return true;
        }

        void OnBindingAdded(PlayerAction action, BindingSource binding)
        {
            // Marks the settings changed, so apply saves the sets and revert reloads them.
            GameManager.Settings.SetValue(SettingName, SettingName);
        }

        void OnBindingEnded(PlayerAction action)
        {
            _listening = false;
            action.ListenOptions = null;
            // Unlocked after this frame's updates, so the key just pressed does not also reach
            // the panel's own shortcuts.
            _unlockPending = true;
            UpdateLabel();
        }

        void Update()
        {
            // Reading the action lets it take a key that went down this frame.
            if (_listening)
            {
                _ = _action.IsListeningForBinding;
            }
        }

        void LateUpdate()
        {
            if (_unlockPending)
            {
                _unlockPending = false;
                if (GameSettingsPanel.ActivePanel != null)
                {
                    GameSettingsPanel.LockUI(false);
                }
            }
        }

        void OnDestroy()
        {
            if (_listening)
            {
                _action.StopListeningForBinding();
                if (GameSettingsPanel.ActivePanel != null)
                {
                    GameSettingsPanel.LockUI(false);
                }
            }
        }
    }
}
