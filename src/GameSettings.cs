/*
 * Keeps the game's settings in memory, reads and writes them through PlayerPrefs, and applies
 * video settings to the screen. The constructor fixes the list of setting definitions. Load builds
 * the value dictionary from PlayerPrefs or the defaults, firing per-setting listeners as it goes,
 * and Save writes the values back. Initialize must run before Load or AddListener, and Load must
 * run before GetValue, SetValue or Save, because both dictionaries start out null. Keybinds are
 * stored apart from the other settings, as five JSON action sets exchanged with InputManager.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;

namespace Derelicts
{
    public class GameSettings : MonoBehaviour
    {
        /// <summary>
        /// Setting definitions, built once in the constructor. Their order sets the order of
        /// GetGroups and GetGroupSettings, and it is the order in which Load fires callbacks.
        /// </summary>
        private readonly List<GameSetting> _settings;

        /// <summary>
        /// Current values keyed by prefsName. The dictionary is recreated empty by each Load, and
        /// SetValue can only overwrite keys it already holds.
        /// </summary>
        private Dictionary<string, object> _values;
        /// <summary>
        /// One multicast delegate per setting name. After the last handler is removed the entry
        /// stays in the dictionary with a null value, which is why callers check for null before
        /// invoking.
        /// </summary>
        private Dictionary<string, GameSettingChangedHandler> _valueChangedCallbacks;

        /// <summary>
        /// Fires for any setting changed through SetValue with callbacks on, after that setting's
        /// own handler has run. Load does not raise it for values it reads from PlayerPrefs.
        /// </summary>
        public Action<string, object> OnValueChanged;

        /// <summary>
        /// Set by SetValue only when callbacks are invoked, and cleared at the end of both Load and
        /// Save.
        /// </summary>
        public bool HasUnsavedChanges { get; set; }

        public void Initialize()
        {
            _valueChangedCallbacks = new Dictionary<string, GameSettingChangedHandler>();
        }

        /// <summary>
        /// Adding a second handler for the same name combines it into the existing delegate, so
        /// both handlers run in the order they were added.
        /// </summary>
        public void AddListener(string settingName, GameSettingChangedHandler callback)
        {
            if (_valueChangedCallbacks.ContainsKey(settingName))
            {
                _valueChangedCallbacks[settingName] += callback;
            }
            else
            {
                _valueChangedCallbacks.Add(settingName, callback);
            }
        }

        /// <summary>
        /// Unknown names are ignored. Removing a handler that was never added leaves the delegate
        /// unchanged.
        /// </summary>
        public void RemoveListener(string settingName, GameSettingChangedHandler callback)
        {
            if (_valueChangedCallbacks.ContainsKey(settingName))
            {
                _valueChangedCallbacks[settingName] -= callback;
            }
        }

        /// <summary>
        /// Distinct keeps first-seen order, so the groups come back as Game, Video, Audio, Input,
        /// matching the constructor.
        /// </summary>
        public string[] GetGroups()
        {
            return (from s in _settings select s.groupName).Distinct().ToArray();
        }

        public GameSetting[] GetGroupSettings(string group)
        {
            // Keeps list order. An unknown group gives an empty array, not null.
            return (from s in _settings where s.groupName == @group select s).ToArray();
        }

        public bool GetBool(string settingName)
        {
            // A missing setting reads as false. A stored value that is not a bool throws on the
            // unboxing cast.
            object result = GetValue(settingName);
            if (result == null)
            {
                return false;
            }
            return (bool)result;
        }

        /// <summary>
        /// Looks up the loaded value first and otherwise falls back to the first definition whose
        /// prefsName matches. Returns null when neither exists, so callers that unbox must expect
        /// that case.
        /// </summary>
        public object GetValue(string settingName)
        {
            object result = null;
            if (_values.ContainsKey(settingName))
            {
                result = _values[settingName];
            }
            else
            {
                foreach (GameSetting setting in _settings)
                {
                    if (setting.prefsName == settingName)
                    {
                        result = setting.defaultValue;
                        break;
                    }
                }
            }
            return result;
        }

        public void SetValue(string settingName, object value, bool invokeCallbacks = true)
        {
            // Names that Load never stored are silently ignored: nothing is stored, no callback
            // runs and the unsaved flag is left alone.
            if (_values.ContainsKey(settingName))
            {
                _values[settingName] = value;

                // With invokeCallbacks false the value changes quietly and does not mark the
                // settings dirty. UpdateFullScreenSettings relies on this to mirror the screen
                // state without re-triggering anything.
                if (invokeCallbacks)
                {
                    if (_valueChangedCallbacks.ContainsKey(settingName) && _valueChangedCallbacks[settingName] != null)
                    {
                        _valueChangedCallbacks[settingName](value);
                    }
                    OnValueChanged.SafeInvoke(settingName, value);
                }

                if (invokeCallbacks)
                {
                    HasUnsavedChanges = true;
                }
            }
        }

        public void Load()
        {
            // Starting from an empty dictionary drops any unsaved edits, and it makes the next
            // lookup see only the defaults.
            _values = new Dictionary<string, object>();
            // Because _values was just emptied, this reads a default from _settings (or null), not
            // any value from an earlier Load.
            string previousLanguage = (string)GetValue("Game/Language");

            InputManager.Instance.ResetAllKeybinds();

            foreach (GameSetting setting in _settings)
            {
                object result = null;
                switch (setting.type)
                {
                    case GameSettingType.Slider:
                        result = PlayerPrefs.GetFloat(setting.prefsName, (float)setting.defaultValue);
                        break;
                    case GameSettingType.Toggle:
                        // -1 marks a key that is absent from PlayerPrefs, so the default is used.
                        // Any other stored int means true only when it is positive; for example 1
                        // gives true and 0 gives false.
                        int toggleValue = PlayerPrefs.GetInt(setting.prefsName, -1);
                        result = toggleValue == -1 ? setting.defaultValue : toggleValue > 0;
                        break;
                    case GameSettingType.Button:
                        // Buttons keep a placeholder 0. The result stays null, so no listener
                        // fires for them.
                        _values[setting.prefsName] = 0;
                        break;
                    case GameSettingType.Resolution:
                        // Resolution is stored directly, with result left null, so no listener
                        // fires here. An absent key yields an empty string, which the fallback
                        // after the loop handles.
                        _values[setting.prefsName] = PlayerPrefs.GetString(setting.prefsName);
                        break;
                    case GameSettingType.Language:
                        _values[setting.prefsName] = PlayerPrefs.GetString(setting.prefsName);
                        result = _values[setting.prefsName];
                        break;
                    case GameSettingType.Keybind:
                        // Keybinds get their own prefsName as the value, so listeners receive the
                        // name. The Header entry stores the empty string under the key "".
                        result = setting.prefsName;
                        break;
                    case GameSettingType.FPSLimit:
                        // Unboxing the default requires it to be a boxed int; FPSLimit's default
                        // is -1.
                        result = PlayerPrefs.GetInt(setting.prefsName, (int)setting.defaultValue);
                        break;
                    case GameSettingType.ScreenMode:
                        result = PlayerPrefs.GetString(setting.prefsName, (string)setting.defaultValue);
                        break;
                    case GameSettingType.None:
                        Debug.Log("GameSettingType.None???");
                        break;
                }

                if (result != null)
                {
                    _values[setting.prefsName] = result;

                    // The language listener is skipped when the loaded value equals the one read
                    // before the loop. Every other setting always notifies its listener.
                    if (setting.prefsName != "Game/Language" || previousLanguage != (string)result)
                    {
                        if (_valueChangedCallbacks.ContainsKey(setting.prefsName) && _valueChangedCallbacks[setting.prefsName] != null)
                        {
                            _valueChangedCallbacks[setting.prefsName](result);
                        }
                    }
                }
            }
            // Keybinds are reloaded from their JSON sets after the per-setting pass.
            LoadKeybinds();

            string res = (string)GetValue("Video/Resolution");
            // When nothing was saved, the current screen size is recorded as "WxH", for example
            // "1920x1080". SetValue only stores it if Load created that key.
            if (string.IsNullOrEmpty(res))
            {
                SetValue("Video/Resolution", $"{Screen.width}x{Screen.height}");
            }

            string lang = (string)GetValue("Game/Language");
            // An empty or unsupported language falls back to English, and LanguageChanged is
            // raised with "en" so listeners switch too.
            if (string.IsNullOrEmpty(lang) || !Localize.supportedLanguages.ContainsKey(lang))
            {
                Debug.Log("unsupported language " + lang + ", fall back to English");
                SetValue("Game/Language", "English");
                Events.LanguageChanged("en");
            }

            // Clears the flag that the fallback SetValue calls above may have set, so a fresh load
            // never counts as unsaved.
            HasUnsavedChanges = false;
            Debug.Log("Settings loaded");
        }

        /// <summary>
        /// The caller passes whether the previous mode was exclusive, because Screen.fullScreen is
        /// true for both exclusive and windowed fullscreen and cannot tell them apart.
        /// </summary>
        public void ApplyVideoSettings(bool previousExclusiveFullscreenMode = false)
        {
            int width = Screen.width;
            int height = Screen.height;
            int refreshRate = Screen.currentResolution.refreshRate;

            string res = (string)GetValue("Video/Resolution");
            if (!string.IsNullOrEmpty(res))
            {
                int w = 0, h = 0, hz = 0;
                // Match searches anywhere in the string. "1920x1080@60" gives w=1920 and h=1080; a
                // string without "@", such as "1280x720", fails here and is handled by the simpler
                // pattern.
                Match result = new Regex("(\\d*)x(\\d*)@(\\d*)").Match(res);
                if (result.Success)
                {
                    int.TryParse(result.Groups[1].Value, out w);
                    int.TryParse(result.Groups[2].Value, out h);
                    int.TryParse(result.Groups[3].Value, out hz);
                }
                else
                {
                    result = new Regex("(\\d*)x(\\d*)").Match(res);
                    if (result.Success)
                    {
                        int.TryParse(result.Groups[1].Value, out w);
                        int.TryParse(result.Groups[2].Value, out h);
                    }
                }
                // Since \d* can match nothing, empty groups fail TryParse and leave 0. A zero or
                // negative value keeps the current screen dimension.
                if (w > 0)
                {
                    width = w;
                }
                if (h > 0)
                {
                    height = h;
                }
            }

            SetVSyncAndFPS();

            string screenMode = (string)GetValue("Video/ScreenMode");
            bool fullscreen = false;
            bool exclusive = false;

            // Any value other than these two strings, including null, means windowed.
            if (screenMode == "Fullscreen")
            {
                fullscreen = true;
                exclusive = true;
            }
            else if (screenMode == "FullscreenWindow")
            {
                fullscreen = true;
                exclusive = false;
            }

            // The resolution change is only scheduled when size, the fullscreen flag or
            // exclusivity differs, so calling this repeatedly with unchanged settings does
            // nothing.
            if (width != Screen.width || height != Screen.height || fullscreen != Screen.fullScreen || previousExclusiveFullscreenMode != exclusive)
            {
                Debug.Log("Set resolution: " + width + "x" + height + " fullscreen: " + fullscreen + " exclusive: " + exclusive);

                StartCoroutine(ChangeResolution(width, height, fullscreen, exclusive));
            }
        }

        private IEnumerator ChangeResolution(int width, int height, bool fullscreen, bool exclusive)
        {
            FullScreenMode fullScreenMode = Screen.fullScreenMode;
            if (fullscreen)
            {
                // Non-exclusive fullscreen is applied as MaximizedWindow. UpdateFullScreenSettings
                // maps that mode back to "FullscreenWindow".
                if (exclusive)
                    fullScreenMode = FullScreenMode.ExclusiveFullScreen;
                else
                    fullScreenMode = FullScreenMode.MaximizedWindow;
            }
            else
                fullScreenMode = FullScreenMode.Windowed;

            Screen.SetResolution(width, height, fullScreenMode);

            // Screen.SetResolution takes effect at the end of a frame. Waiting two frame ends lets
            // Screen report the new size before ResolutionChanged listeners run.
            yield return new WaitForEndOfFrame();
            yield return new WaitForEndOfFrame();

            Events.ResolutionChanged(width, height);
        }

        public void UpdateFullScreenSettings()
        {
            FullScreenMode fullScreenMode = Screen.fullScreenMode;
            string settingValue = "Windowed";
            // FullScreenWindow and MaximizedWindow both map to "FullscreenWindow"; any other mode
            // maps to "Windowed".
            if (fullScreenMode == FullScreenMode.ExclusiveFullScreen)
            {
                settingValue = "Fullscreen";
            }
            else if (fullScreenMode == FullScreenMode.FullScreenWindow || fullScreenMode == FullScreenMode.MaximizedWindow)
            {
                settingValue = "FullscreenWindow";
            }

            Debug.Log("UpdateFullScreenSettings: " + settingValue);

            SetValue("Video/ScreenMode", settingValue, false);
        }

        public void SetVSyncAndFPS()
        {
            // The "-no-vsync" command-line argument overrides the VSync setting.
            if (Array.IndexOf(Environment.GetCommandLineArgs(), "-no-vsync") != -1)
            {
                QualitySettings.vSyncCount = 0;
            }
            else
            {
                // Unboxing throws if the value is null or not a bool.
                QualitySettings.vSyncCount = (bool)GetValue("Video/VSync") ? 1 : 0;
            }

            int fpslimit = (int)GetValue("Video/FPSLimit");
            // 0 is turned into -1, which Unity treats as the platform's default frame rate rather
            // than a cap of zero.
            if (fpslimit == 0)
            {
                fpslimit = -1;
            }
            Application.targetFrameRate = fpslimit;

            Debug.Log("Set vsync = " + QualitySettings.vSyncCount + ", max fps = " + fpslimit);
        }

        public void Save()
        {
            foreach (GameSetting setting in _settings)
            {
                // Only values that Load stored are written. Button and Keybind types have no case
                // here, so they are not written as individual prefs.
                if (_values.ContainsKey(setting.prefsName))
                {
                    switch (setting.type)
                    {
                        case GameSettingType.Slider:
                            PlayerPrefs.SetFloat(setting.prefsName, (float)_values[setting.prefsName]);
                            break;
                        case GameSettingType.Toggle:
                            PlayerPrefs.SetInt(setting.prefsName, (bool)_values[setting.prefsName] ? 1 : 0);
                            break;
                        case GameSettingType.Resolution:
                            PlayerPrefs.SetString(setting.prefsName, (string)_values[setting.prefsName]);
                            break;
                        case GameSettingType.Language:
                            PlayerPrefs.SetString(setting.prefsName, (string)_values[setting.prefsName]);
                            break;
                        case GameSettingType.FPSLimit:
                            int fpslimit = (int)_values[setting.prefsName];
                            // A limit of 0 is saved as -1, matching how SetVSyncAndFPS treats it.
                            if (fpslimit == 0)
                            {
                                fpslimit = -1;
                            }
                            PlayerPrefs.SetInt(setting.prefsName, fpslimit);
                            break;
                        case GameSettingType.ScreenMode:
                            PlayerPrefs.SetString(setting.prefsName, (string)_values[setting.prefsName]);
                            break;
                        case GameSettingType.None:
                            Debug.Log("GameSettingType.None???");
                            break;
                    }
                }
            }
            // Keybinds are persisted separately as JSON sets, then reprocessed so the saved
            // bindings are the ones in force.
            SaveKeybinds();
            InputManager.Instance.ProcessKeybinds();
            HasUnsavedChanges = false;
            Debug.Log("Settings saved");
        }

        public void LoadKeybinds()
        {
            Debug.Log("LoadKeybinds");
            // Resetting first means any set with no saved JSON stays at its defaults instead of
            // keeping earlier bindings.
            InputManager.Instance.ResetAllKeybinds();

            string jsonString;
            // An absent key returns the null default, and IsNullOrEmpty skips both that and an
            // empty string.
            jsonString = PlayerPrefs.GetString("Input/DefaultSet", null);
            if (!string.IsNullOrEmpty(jsonString))
            {
                InputManager.Actions.Load(jsonString);
            }

            jsonString = PlayerPrefs.GetString("Input/MapSet", null);
            if (!string.IsNullOrEmpty(jsonString))
            {
                InputManager.MapActions.Load(jsonString);
            }

            jsonString = PlayerPrefs.GetString("Input/RoomSet", null);
            if (!string.IsNullOrEmpty(jsonString))
            {
                InputManager.RoomActions.Load(jsonString);
            }

            jsonString = PlayerPrefs.GetString("Input/InventorySet", null);
            if (!string.IsNullOrEmpty(jsonString))
            {
                InputManager.InventoryActions.Load(jsonString);
            }

            jsonString = PlayerPrefs.GetString("Input/CombatSet", null);
            if (!string.IsNullOrEmpty(jsonString))
            {
                InputManager.CombatActions.Load(jsonString);
            }

            // Runs once after all five sets are loaded.
            InputManager.Instance.ProcessKeybinds();
        }

        public void SaveKeybinds()
        {
            Debug.Log("SaveKeybinds");

            string jsonString;

            // These five keys must stay identical to the ones LoadKeybinds reads, or saved
            // bindings will not come back.
            jsonString = InputManager.Actions.Save();
            PlayerPrefs.SetString("Input/DefaultSet", jsonString);

            jsonString = InputManager.MapActions.Save();
            PlayerPrefs.SetString("Input/MapSet", jsonString);

            jsonString = InputManager.RoomActions.Save();
            PlayerPrefs.SetString("Input/RoomSet", jsonString);

            jsonString = InputManager.InventoryActions.Save();
            PlayerPrefs.SetString("Input/InventorySet", jsonString);

            jsonString = InputManager.CombatActions.Save();
            PlayerPrefs.SetString("Input/CombatSet", jsonString);
        }

        public GameSettings()
        {
            List<GameSetting> settings = new List<GameSetting>();
            settings.Add(new GameSetting("Game", "Show Tutorial Tips", "Settings/GameTutorial", GameSettingType.Toggle, true));
            settings.Add(new GameSetting("Game", "Language", "Settings/GameLanguage", GameSettingType.Language, "English"));
            settings.Add(new GameSetting("Game", "Edge Scrolling", "Settings/EdgeScrolling", GameSettingType.Toggle, true));
            settings.Add(new GameSetting("Game", "Show Combat Dialogue", "Settings/ShowCombatDialogue", GameSettingType.Toggle, true));
            settings.Add(new GameSetting("Video", "Resolution", "Settings/VideoResolution", GameSettingType.Resolution, ""));
            settings.Add(new GameSetting("Video", "ScreenMode", "Settings/ScreenMode", GameSettingType.ScreenMode, "FullscreenWindow"));
            settings.Add(new GameSetting("Video", "VSync", "Settings/VSync", GameSettingType.Toggle, true));
            settings.Add(new GameSetting("Video", "FPSLimit", "Settings/FPSLimit", GameSettingType.FPSLimit, -1));
            settings.Add(new GameSetting("Audio", "Volume", "Settings/AudioVolume", GameSettingType.Slider, 1.0f));
            settings.Add(new GameSetting("Audio", "Music", "Settings/AudioMusic", GameSettingType.Slider, 0.562f));
            settings.Add(new GameSetting("Audio", "Sound", "Settings/AudioSound", GameSettingType.Slider, 0.708f));
            settings.Add(new GameSetting("Audio", "UI", "Settings/AudioUI", GameSettingType.Slider, 0.708f));

            // Header has an empty prefsName and no default. Load still stores "" under the key ""
            // for it, since its result is not null.
            settings.Add(new GameSetting("Input", "Header", "", GameSettingType.Keybind, null));
            settings.Add(new GameSetting("Input", "Left", "Keybinds/Left", GameSettingType.Keybind, null));
            settings.Add(new GameSetting("Input", "Right", "Keybinds/Right", GameSettingType.Keybind, null));
            settings.Add(new GameSetting("Input", "Up", "Keybinds/Up", GameSettingType.Keybind, null));
            settings.Add(new GameSetting("Input", "Down", "Keybinds/Down", GameSettingType.Keybind, null));
            settings.Add(new GameSetting("Input", "Select", "Keybinds/Select", GameSettingType.Keybind, null));
            settings.Add(new GameSetting("Input", "OpenClosePDA", "Keybinds/OpenClosePDA", GameSettingType.Keybind, null));
            settings.Add(new GameSetting("Input", "Tab1", "Keybinds/Tab1", GameSettingType.Keybind, null));
            settings.Add(new GameSetting("Input", "Tab2", "Keybinds/Tab2", GameSettingType.Keybind, null));
            settings.Add(new GameSetting("Input", "Tab3", "Keybinds/Tab3", GameSettingType.Keybind, null));
            settings.Add(new GameSetting("Input", "Tab4", "Keybinds/Tab4", GameSettingType.Keybind, null));
            settings.Add(new GameSetting("Input", "PrevCharacter", "Keybinds/PrevCharacter", GameSettingType.Keybind, null));
            settings.Add(new GameSetting("Input", "NextCharacter", "Keybinds/NextCharacter", GameSettingType.Keybind, null));
            settings.Add(new GameSetting("Input", "PrevPage", "Keybinds/PrevPage", GameSettingType.Keybind, null));
            settings.Add(new GameSetting("Input", "NextPage", "Keybinds/NextPage", GameSettingType.Keybind, null));
            settings.Add(new GameSetting("Input", "Scan", "Keybinds/Scan", GameSettingType.Keybind, null));
            // This keybind's prefsName uses the "Actions/" prefix, unlike the "Keybinds/" prefix
            // of the others.
            settings.Add(new GameSetting("Input", "FocusedScan", "Actions/FocusedScan", GameSettingType.Keybind, null));
            settings.Add(new GameSetting("Input", "Boost", "Keybinds/Boost", GameSettingType.Keybind, null));
            settings.Add(new GameSetting("Input", "CombatLog", "Keybinds/CombatLog", GameSettingType.Keybind, null));
            settings.Add(new GameSetting("Input", "EndTurn", "Keybinds/EndTurn", GameSettingType.Keybind, null));
            // ResetKeys is the one Button setting. Load stores 0 for it and Save writes nothing
            // for it.
            settings.Add(new GameSetting("Input", "ResetKeys", "Keybinds/ResetToDefault", GameSettingType.Button, null));

            // Assigned only here; the readonly field is never replaced afterwards.
            _settings = settings;
        }
    }
}
