/*
 * Runs a console that can be shown and hidden in the game: it runs typed Lua expressions through
 * the Dialogue System's Lua and shows the results in a scrolling text view. Start caches the
 * panel's widgets and wires up the submit, dropdown, close and clear events. Update toggles the
 * panel on F8 and, while it shows, handles the history navigation keys. Each command, whether
 * submitted or picked from the dropdown, goes through RunLuaCommand, which adds to a shared output
 * string that the caller then copies into the view. Submitted commands also feed a bounded history
 * list that backs both arrow-key recall and the dropdown, which lists them newest first.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Derelicts;
using InControl;
using PixelCrushers.DialogueSystem;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace Derelicts
{
    /// <summary>
    /// Handles a simple UI-based lua console that just lets you enter lua commands and run them
    /// </summary>
    [AddComponentMenu("Miscellaneous/Lua Console")]
    public class LuaConsole : MonoBehaviour
    {
        /// <summary>
        /// Bound on the history list; AddInputToHistory trims the list once its count reaches this
        /// value, so with 20 at most 19 commands are kept.
        /// </summary>
        public int maxHistory = 20;

        public GameObject luaConsolePanel;
        
        private LuaConsolePanelScript _luaConsolePanelScript;
        /// <summary>
        /// Past commands, oldest first; the dropdown shows them in reverse order.
        /// </summary>
        private List<string> _history = new List<string>();
        /// <summary>
        /// Accumulated console text: echoes and results are appended, while exceptions are
        /// prepended; the view is refreshed from it after each run.
        /// </summary>
        private string _output = string.Empty;
        /// <summary>
        /// Recall position in _history; a value equal to _history.Count means a blank line past the
        /// newest entry.
        /// </summary>
        int _inputFieldHistoryIndex = 0;
        private GameObject _luaConsolePanelScriptObject;
        private TextMeshProUGUI _scrollViewText;
        private Dropdown _inputHistoryDropdown;
        private InputField _inputField;
        private RectTransform _luaConsolePanelScriptRectTransform;
        private Button _closeButton;
        private List<string> _tempDropdownOptionsList = new List<string>();
        private Button _clearButton;

        /// <summary>
        /// Set in Start, so Instance is null until Start has run.
        /// </summary>
        private static LuaConsole _instance;

        public static LuaConsole Instance => _instance;

        /// <summary>
        /// True only between an open and a close through ShowLuaConsole; Update reads it to decide
        /// whether to handle the console keys.
        /// </summary>
        public bool IsVisible { get; private set; }

        private void Start()
        {
            _instance = this;
            // The widgets must be cached before the positioning and listener wiring below use
            // them.
            GetPanelWindowComponents();

            _luaConsolePanelScriptRectTransform.position = DefineMiddlePoint();
            // The panel starts hidden, so the first F8 press finds it inactive and opens it.
            _luaConsolePanelScriptRectTransform.gameObject.SetActive(false);

            // add lsn to dropdown menu
            _inputHistoryDropdown.onValueChanged.AddListener(delegate {
                DropdownValueChangeHandler(_inputHistoryDropdown);
            });

            // add lsn to submit event
            InputField.SubmitEvent submitEvent = new InputField.SubmitEvent();
            submitEvent.AddListener(SubmitString);
            // Replaces the field's end-edit event, so SubmitString receives the text whenever
            // editing ends.
            _inputField.onEndEdit = submitEvent;

            // close button event
            _closeButton.onClick.AddListener(CloseConsole);

            // clear memory button event
            _clearButton.onClick.AddListener(ClearMemoryConsole);
        }

        private void Update()
        {
            // The console key opens and closes the console; its own keys are read while it shows.
            if (IsConsoleKeyEvent())
                ShowLuaConsole();
            else if (IsVisible)
                ProcessInputKeys();
        }

        private void GetPanelWindowComponents()
        {
            //panel window components
            _luaConsolePanelScript = luaConsolePanel.GetComponent<LuaConsolePanelScript>();
            _luaConsolePanelScriptRectTransform = luaConsolePanel.GetComponent<RectTransform>();
            _luaConsolePanelScriptRectTransform.localScale = Vector3.one;
            _scrollViewText = _luaConsolePanelScript.GetScrollViewText();
            _inputHistoryDropdown = _luaConsolePanelScript.GetHistoryDropdown();
            _inputField = _luaConsolePanelScript.GetInputField();
            _closeButton = _luaConsolePanelScript.GetCloseButton();
            _clearButton = _luaConsolePanelScript.GetClearButton();
        }

        private Vector2 DefineMiddlePoint() =>
            new Vector2(Screen.width / 2, Screen.height / 2);

        private bool IsConsoleKeyEvent() => Input.GetKeyDown(KeyCode.F8);

        private void ProcessInputKeys()
        {
            int change = 0;
            // Up or Ctrl+P steps back in the history, and Down or Ctrl+N steps forward; if both
            // are pressed in the same frame, the forward check runs last and wins.
            if (Input.GetKeyDown(KeyCode.UpArrow) || Input.GetKey(KeyCode.LeftControl) && Input.GetKeyDown(KeyCode.P))
                change = -1;
            if (Input.GetKeyDown(KeyCode.DownArrow) || Input.GetKey(KeyCode.LeftControl) && Input.GetKeyDown(KeyCode.N))
                change = 1;

            if (change != 0)
            {
                _inputField.ActivateInputField();
                _inputFieldHistoryIndex = _inputFieldHistoryIndex + change;
                // Clamped to the range 0..Count. With 3 entries and index 3, Up gives 2 and shows
                // the newest command; Down from 3 stays at 3 and clears the field.
                _inputFieldHistoryIndex = Mathf.Clamp(_inputFieldHistoryIndex, 0, _history.Count);
                _inputField.text = _inputFieldHistoryIndex < _history.Count ? _history[_inputFieldHistoryIndex] : "";
            }

            // Ctrl+A and Ctrl+E move the caret to the start and end of the text.
            if (Input.GetKey(KeyCode.LeftControl) && Input.GetKeyDown(KeyCode.A))
                _inputField.MoveTextStart(false);
            if (Input.GetKey(KeyCode.LeftControl) && Input.GetKeyDown(KeyCode.E))
                _inputField.MoveTextEnd(false);
        }

        private void RunLuaCommand(string cmd, bool isDropdown = false)
        {
            // The command "heal" is handled locally; any other command of two characters or fewer
            // is silently ignored.
            if (cmd == "heal") HealCharacters();
            else if (cmd.Length > 2)
            {
                try
                {
                    // The command is prefixed with "return" so that the value of an expression
                    // comes back as the result.
                    Lua.Result result = Lua.Run(string.Format("return {0}", cmd), true);
                    
                    _output += $"<color=#20f020>> {cmd}</color>\n";
                    _output += GetLuaResultString(result) + "\n";
                
                    // Commands rerun from the dropdown are not added to the history again, so
                    // picking an entry does not duplicate it.
                    if (!isDropdown)
                    {
                        AddInputToHistory(cmd);
                        SetDropdownValues(_inputHistoryDropdown);
                    }

                    _inputField.ActivateInputField();
                    // Resets recall to the blank slot past the newest entry.
                    _inputFieldHistoryIndex = _history.Count;
                }
                catch (Exception ex)
                {
                    // Errors are placed at the top of the output rather than at the end.
                    _output = "[Exception] " + ex.Message + "\n" + _output;
                }
            }
        }

        private void HealCharacters()
        {
            foreach (var c in GameManager.State.Characters)
                c.Health = c.MaxHealth;
        }

        private string GetLuaResultString(PixelCrushers.DialogueSystem.Lua.Result result)
        {
            if (!result.HasReturnValue) return "(no return value)";
            if (!result.IsTable) return result.AsString;
            return FormatTableResult(result);
        }

        private string FormatTableResult(PixelCrushers.DialogueSystem.Lua.Result result)
        {
            if (!result.IsTable) return result.AsString;
            LuaTableWrapper table = result.AsTable;
            StringBuilder builder = new StringBuilder();
            builder.Append($"Table:\n");
            foreach (var key in table.Keys)
            {
                // Each entry prints as "[key]: value", with the value looked up by the key's
                // string form.
                builder.Append(string.Format("[{0}]: {1}\n", key.ToString(), (table[key.ToString()]).ToString()));
            }
            return builder.ToString();
        }

        private void AddInputToHistory(string inputHistory)
        {
            _history.Add(inputHistory);
            if (_history.Count >= maxHistory)
                _history.RemoveAt(0);
        }

        private void DropdownValueChangeHandler(Dropdown target)
        {
            RunLuaCommand(target.options[target.value].text, true);
            _scrollViewText.text = _output;
            // The chosen command is also left in the input field so it can be edited.
            _inputField.text = target.options[target.value].text;
        }

        private void SetDropdownValues(Dropdown target)
        {
            target.ClearOptions();
            target.AddOptions(_history);
            // Reversing the options after adding them puts the newest command at the top of the
            // list.
            target.options.Reverse();
        }

        private void SubmitString(string str)
        {
            _tempDropdownOptionsList.Add(str);
            RunLuaCommand(str);
            _scrollViewText.text = _output;
            _inputField.text = string.Empty;
        }

        private void ShowLuaConsole()
        {
            // Toggles based on the panel's own active state. Opening pushes the input listener set
            // and disables other actions; closing pops the set and enables them again, so every
            // open must be matched by a close to keep that stack balanced.
            if (!_luaConsolePanelScriptRectTransform.gameObject.activeSelf)
            {
                _luaConsolePanelScriptRectTransform.gameObject.SetActive(true);
                _inputField.ActivateInputField();

                InputManager.Instance.PushListeners();
                // add listener for input system actions
                InputManager.Instance.AddListener(InputManager.Actions.Select, OnSelect);
                InputManager.Instance.DisableOtherActions();
                IsVisible = true;
            }
            else
            {
                _luaConsolePanelScriptRectTransform.gameObject.SetActive(false);
                
                InputManager.Instance.PopListeners();
                InputManager.Instance.EnableOtherActions();
                IsVisible = false;
            }
        }

        private void OnSelect()
        {
        }

        private void CloseConsole()
        {
            // The close button reuses the toggle; it can only be clicked while the panel is shown,
            // so it takes the closing branch.
            ShowLuaConsole();
        }

        private void ClearMemoryConsole()
        {
            for (int i = 0; i < _inputHistoryDropdown.options.Count; i++)
            {
                
            }
            _inputHistoryDropdown.options.Clear();
            // Updates the dropdown's caption now that its options are empty.
            _inputHistoryDropdown.RefreshShownValue();
            _history.Clear();
            _tempDropdownOptionsList.Clear();
            _output = string.Empty;
            _scrollViewText.text = _output;
            _inputFieldHistoryIndex = 0;
        }
    }
}
