/*
 * Builds the new-crew screen. It loads the classes whose DLC is available, the personalities,
 * portraits and name pools, and each class's preview sprites. It then randomizes each character
 * panel, gives each a distinct name, and picks a random crew name. Mouse input uses the buttons,
 * while controller input uses listener actions plus a coroutine that polls the stick every 0.1 s.
 * The stick moves a cursor over seven rows on one of three panels. Start turns each panel into a
 * Character in GameManager.State.Characters, then passes the title-cased crew name to the callback
 * after the fade; Back passes null. Both call RemoveListeners first, which stops the coroutine and
 * undoes the listeners added in Show.
 */
using DG.Tweening;
using InControl;
using PixelCrushers.DialogueSystem;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Derelicts
{
    public class CrewCreationPanel : MonoBehaviour
    {
        /// <summary>
        /// Maps each class to the preview sprites found for its character maps. A class whose
        /// sprites are all missing gets an empty array.
        /// </summary>
        public Dictionary<CharacterClass, CharacterMapPreview[]> CharacterPreviews { get; private set; }
        public List<string> CharacterNames { get; private set; }
        public CharacterClass[] Classes { get; private set; }
        public CharacterPersonality[] Personalities { get; private set; }
        public List<CharacterPortrait> Portraits { get; private set; }

        /// <summary>
        /// In this class, only GetPreviewImagePathForCharacterMap combines this folder path;
        /// runtime loading goes through the asset bundle instead.
        /// </summary>
        public const string CharacterPreviewImagesPath = "Assets/Sprites/CharacterClassPreviewImages";

        // Fields

        public CharacterCreationPanel[] characterPanels;
        public ClassInfoPanel classInfoPanel;
        public DifficultyPanel difficultyPanel;

        public TMP_InputField crewName;
        public Button backButton;
        public Button startButton;

        private List<string> _crewNames;
        private Action<string> _callback;
        /// <summary>
        /// Lets the extra OnRandomizeButton pass run only on the first Show.
        /// </summary>
        private bool _isInitialized;

        // Controller stuff

        private int _characterIndex;
        /// <summary>
        /// Selection rows: 0 crew name, 1 character name, 2 class, 3 portrait, 4 personality, 5
        /// preview, 6 difficulty.
        /// </summary>
        private int _selectionIndex;
        public GameObject difficultyIcons;
        private Coroutine _controllerSelector;

        // Unity Methods

        private void Awake()
        {
            foreach (var panel in characterPanels)
            {
                // Panels report name edits so the start button's enabled state is rechecked.
                panel.onNameChanged = OnNameChanged;
            }

            crewName.onValueChanged.AddListener(n => UpdateStartButtonStatus());
        }

        // Public Methods

        public void Show(Action<string> callback)
        {
            _callback = callback;
            backButton.interactable = true;

            // The database must be loaded before any GetEntries call below.
            if (!Database.HasInstance())
            {
                DatabaseManager.Load(false);
            }

            // Only classes whose DLC is installed.
            Classes = Database.Instance.GetEntries<CharacterClass>().Where((c) => c.DLCRequired == -1 || GameManager.SaveManager.DLC.IsDLCInstalled(c.DLCRequired)).ToArray();
            
            // Sorting by name gives personalities a stable cycling order.
            Personalities = Database.Instance.GetEntries<CharacterPersonality>().OrderBy(p => p.Name).ToArray();

            Portraits = CharacterPortrait.GetAllPlayerPortraitEntries();

            CharacterNames = GetNameList("CharacterNames");
            _crewNames = GetNameList("CrewNames");

            LoadCharacterPreviews();

            // Remove duplicate character names.

            List<string> characterNames = new List<string>();
            // Each name is picked from a copy of the pool and then removed from it, so the panels
            // never share a name. The pool needs at least as many names as there are panels, or
            // indexing the emptied list fails.
            characterNames.AddRange(CharacterNames);
            foreach (var panel in characterPanels)
            {
                panel.Initialize(this);
                panel.Randomize();

                int index = UnityEngine.Random.Range(0, characterNames.Count);
                panel.Name = characterNames[index];
                characterNames.RemoveAt(index);
            }

            // The crew name pool must not be empty.
            crewName.text = _crewNames[UnityEngine.Random.Range(0, _crewNames.Count)];

            crewName.Select();

            UpdateStartButtonStatus();

            // The first Show randomizes everything a second time through OnRandomizeButton, which
            // also picks new names.
            if (!_isInitialized)
            {
                OnRandomizeButton();
                _isInitialized = true;
            }

            // Init input
            InputManager.Instance.AddListener(InputManager.Actions.Select, OnStartButtonController);
            InputManager.Instance.AddListener(InputManager.Actions.Cancel, OnBackButtonController);
            InputManager.Instance.AddListener(InputManager.Actions.AlternativeAction, OnShowClass);
            InputManager.Instance.AddListener(InputManager.Actions.AlternativeAction2, OnRandomizeButton);
            InputManager.Instance.AddListener(InputManager.Actions.NextTab, OnNextCharacter);
            InputManager.Instance.AddListener(InputManager.Actions.PreviousTab, OnPreviousCharacter);

            GetComponent<PanelFader>().Show(true);

            // The handle is kept so RemoveListeners can stop the polling loop.
            _controllerSelector = StartCoroutine(ControllerSelector());
        }

        public void Fade(bool fadeIn)
        {
            GetComponent<PanelFader>().Show(fadeIn, null, 0.1f);
        }

        // Private Methods

        private void LoadCharacterPreviews()
        {
            CharacterPreviews = new Dictionary<CharacterClass, CharacterMapPreview[]>();

            // Loads the atlas from the same bundle before the individual sprites are requested by
            // name.
            AssetLoader.LoadAsset("characterclasspreviewimages", "_CharacterClassPreviewImagesAtlas");

            foreach (var c in Classes)
            {
                List<CharacterMapPreview> previews = new List<CharacterMapPreview>();
                foreach (string map in c.CharacterMaps)
                {
                    string spriteName = GetSpriteNameForCharacterMap(c, map);
                    Sprite image = (Sprite)AssetLoader.LoadAsset("characterclasspreviewimages", spriteName);
                    // A missing sprite is logged and skipped, so a class can end up with fewer
                    // previews than maps.
                    if (image == null)
                    {
                        Debug.LogError("Character preview image not found: " + spriteName);
                        continue;
                    }

                    previews.Add(new CharacterMapPreview() { image = image, map = map });
                }

                CharacterPreviews.Add(c, previews.ToArray());
            }
        }

        private string GetSpriteNameForCharacterMap(CharacterClass c, string map)
        {
            // Spaces become underscores; for example, class "Medic" with map "Light Armor" gives
            // "class-pose-Medic-Light_Armor".
            string m = map.Replace(' ', '_');
            return string.Format("class-pose-{0}-{1}", c.Name, m);
        }

        private string GetPreviewImagePathForCharacterMap(CharacterClass c, string map)
        {
            string spriteName = GetSpriteNameForCharacterMap(c, map);
            return Path.Combine(CharacterPreviewImagesPath, spriteName) + ".png";
        }

        public void ShowClassInfo(int classIndex, CharacterCreationPanel characterPanel)
        {
            // This panel fades out while the class info is shown; that panel's back action fades
            // this one back in.
            Fade(false);
            classInfoPanel.Show(classIndex, characterPanel);
        }

        private void OnBackButtonController()
        {
            // Controller-only wrapper: the action is ignored unless the last input came from a
            // device, so keyboard use doesn't trigger it.
            if (InputManager.Actions.LastInputType != BindingSourceType.DeviceBindingSource) return;
            OnBackButton();
        }

        public void OnBackButton()
        {
            RemoveListeners();

            EventSystem.current.SetSelectedGameObject(null);
            backButton.interactable = false;
            // A null name tells the caller that crew creation was cancelled.
            _callback.SafeInvoke(null);

            GetComponent<PanelFader>().Show(false);
        }

        private void OnStartButtonController()
        {
            if (InputManager.Actions.LastInputType != BindingSourceType.DeviceBindingSource) return;
            OnStartButton();
        }

        public void OnStartButton()
        {
            RemoveListeners();
            List<Character> characters = new List<Character>();

            // This is where we create characters for a new game
            foreach (var panel in characterPanels)
            {
                // Each character starts from the configured default for its class, looked up by
                // the class's DatabaseID as a string.
                Character c = GameManager.Config.GetDefaultCharacterForClass(panel.GetClass().DatabaseID.ToString()).GetCharacter();
                c.Inventory.Initialize();
                c.Name = CultureInfo.CurrentCulture.TextInfo.ToTitleCase(panel.Name);
                c.OriginalLanguageCode = Localize.CurrentLanguageCode;
                c.PortraitID = panel.GetPortrait().DatabaseID.ToString();
                c.Portrait = panel.GetPortrait().GetPortraitSprite();
                c.CharacterMap = panel.GetClassPreview().map;
                c.Personality = new DatabaseEntryRef<CharacterPersonality>(panel.GetPersonality().DatabaseID);
                
                // Each class's tree needs a level-1 ability, because First throws when nothing
                // matches.
                CharacterAbility startingAbility = Database.Instance.GetEntries<CharacterAbility>().Where((a) => a.Tree.Equals(c.Class.AbilityTree)).First((a) => a.Level == 1);
                if (startingAbility != null)
                {
                    c.SetAbilityRank(startingAbility, 1);
                }
                
                // Max shields and health are recomputed before health is set, so each character
                // starts at full health for its class.
                c.UpdateMaxShieldsAndHealth();
                c.Health = c.MaxHealth;
                characters.Add(c);
            }
            // Replaces the whole character list in the game state.
            GameManager.State.Characters = characters;
            // The crew name is captured before the fade, so the callback receives the name as it
            // was at the click.
            string saveName = CultureInfo.CurrentCulture.TextInfo.ToTitleCase(crewName.text);
            GetComponent<PanelFader>().Show(false, () =>
            {
                _callback.SafeInvoke(saveName);
            });
        }

        private void RemoveListeners()
        {
            if (_controllerSelector != null) StopCoroutine(_controllerSelector);
            InputManager.Instance.RemoveListener(InputManager.Actions.Select, OnStartButtonController);
            InputManager.Instance.RemoveListener(InputManager.Actions.Cancel, OnBackButtonController);
            InputManager.Instance.RemoveListener(InputManager.Actions.AlternativeAction, OnShowClass);
            InputManager.Instance.RemoveListener(InputManager.Actions.AlternativeAction2, OnRandomizeButton);
            InputManager.Instance.RemoveListener(InputManager.Actions.NextTab, OnNextCharacter);
            InputManager.Instance.RemoveListener(InputManager.Actions.PreviousTab, OnPreviousCharacter);
        }

        public void OnRandomizeButton()
        {
            // Rerolls the same values Show sets up, but without calling Initialize on the panels.
            crewName.text = _crewNames[UnityEngine.Random.Range(0, _crewNames.Count)];

            // Remove duplicate character names.
            List<string> characterNames = new List<string>();
            characterNames.AddRange(CharacterNames);

            foreach (var panel in characterPanels)
            {
                panel.Randomize();

                int index = UnityEngine.Random.Range(0, characterNames.Count);
                panel.Name = characterNames[index];
                characterNames.RemoveAt(index);
            }
        }

        private void UpdateStartButtonStatus()
        {
            // Start is enabled only when every character panel has a non-empty name and the crew
            // name is also non-empty.
            bool status = true;

            foreach (var panel in characterPanels)
            {
                if (string.IsNullOrEmpty(panel.Name))
                {
                    status = false;
                    break;
                }
            }

            if (string.IsNullOrEmpty(crewName.text))
            {
                status = false;
            }

            startButton.interactable = status;
        }

        /// <summary>
        /// Collects the entries of every ActorsQuests field whose name starts with the prefix. Each
        /// value is split on commas, with empty pieces dropped and whitespace trimmed; for example,
        /// "Ada, Bo,,Cy" gives Ada, Bo and Cy. Duplicates across fields are kept.
        /// </summary>
        private List<string> GetNameList(string fieldName)
        {
            List<string> names = new List<string>();
            LocalizedTextTable nameTable = Localize.GetTable(Localize.TextTable.ActorsQuests);
            foreach (LocalizedTextTable.LocalizedTextField i in nameTable.fields)
            {
                if (i.name.StartsWith(fieldName))
                {
                    string[] nameList = nameTable[i.name].Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                    foreach (string n in nameList)
                    {
                        names.Add(n.Trim());
                    }
                }
            }
            return names;
        }

        private void OnNameChanged(CharacterCreationPanel panel, string newName)
        {
            UpdateStartButtonStatus();
        }

        #region Controller index

        /// <summary>
        /// Runs until stopped. It polls every 0.1 s, so a held stick repeats about ten steps per
        /// second, and it acts only when the last input was a device.
        /// </summary>
        IEnumerator ControllerSelector()
        {
            while (true)
            {
                if (InputManager.Actions.LastInputType == BindingSourceType.DeviceBindingSource)
                {
                    if (InputManager.Actions.MoveUp.Value >= InputManager.Instance.controllerDeadzone.y) OnMovementUp();
                    if (InputManager.Actions.MoveDown.Value >= InputManager.Instance.controllerDeadzone.y) OnMovementDown();
                    if (InputManager.Actions.MoveLeft.Value >= InputManager.Instance.controllerDeadzone.x) OnMovementLeft();
                    if (InputManager.Actions.MoveRight.Value >= InputManager.Instance.controllerDeadzone.x) OnMovementRight();
                }
                yield return new WaitForSeconds(0.1f);
            }
        }

        private void OnNextCharacter()
        {
            ChangeSelectedCharacter(1);
        }

        private void OnPreviousCharacter()
        {
            ChangeSelectedCharacter(-1);
        }

        private void ChangeSelectedCharacter(int direction)
        {
            HideSelectionDisplay();

            _characterIndex += direction;
            // Wraps over the fixed range 0 to 2, which assumes exactly three character panels.
            if (_characterIndex > 2) _characterIndex = 0;
            if (_characterIndex < 0) _characterIndex = 2;
            _characterIndex = Mathf.Clamp(_characterIndex, 0, 2);

            ShowSelectionDisplay();
        }

        private void OnMovementUp()
        {
            _selectionIndex--;
            // Rows are clamped rather than wrapped, so pressing up on row 0 stays on row 0.
            _selectionIndex = Mathf.Clamp(_selectionIndex, 0, 6);

            ShowSelectionDisplay();
        }

        private void OnMovementDown()
        {
            _selectionIndex++;
            _selectionIndex = Mathf.Clamp(_selectionIndex, 0, 6);

            ShowSelectionDisplay();
        }

        void OnMovementLeft()
        {
            // Rows 0 and 1 are text fields and ignore left/right. On row 6, left selects Normal
            // and right selects Hardcore.
            switch (_selectionIndex)
            {
                case 2:
                    GetPanel().OnPreviousClass();
                    break;

                case 3:
                    GetPanel().OnPreviousPortrait();
                    break;

                case 4:
                    GetPanel().OnPreviousPersonality();
                    break;

                case 5:
                    GetPanel().OnPreviousCharacterMap();
                    break;

                case 6:
                    difficultyPanel.OnNormal();
                    break;
            }
        }

        void OnMovementRight()
        {
            switch (_selectionIndex)
            {
                case 2:
                    GetPanel().OnNextClass();
                    break;

                case 3:
                    GetPanel().OnNextPortrait();
                    break;

                case 4:
                    GetPanel().OnNextPersonality();
                    break;

                case 5:
                    GetPanel().OnNextCharacterMap();
                    break;

                case 6:
                    difficultyPanel.OnHardcore();
                    break;
            }
        }

        private CharacterCreationPanel GetPanel()
        {
            return characterPanels[_characterIndex].GetComponent<CharacterCreationPanel>();
        }

        private void ShowSelectionDisplay()
        {
            // Clears the UI selection so that only rows 0 and 1 end up with a focused input field.
            EventSystem.current.SetSelectedGameObject(null);

            if (_selectionIndex == 0)
            {
                crewName.Select();
            }
            if (_selectionIndex == 1)
            {
                GetPanel().nameField.Select();
            }

            // Each panel needs ControllerDisplay children named Class, Portrait, Personality and
            // Preview.
            characterPanels[_characterIndex].transform.Find("ControllerDisplay/Class").gameObject.SetActive(_selectionIndex == 2);
            characterPanels[_characterIndex].transform.Find("ControllerDisplay/Portrait").gameObject.SetActive(_selectionIndex == 3);
            characterPanels[_characterIndex].transform.Find("ControllerDisplay/Personality").gameObject.SetActive(_selectionIndex == 4);
            characterPanels[_characterIndex].transform.Find("ControllerDisplay/Preview").gameObject.SetActive(_selectionIndex == 5);

            difficultyIcons.gameObject.SetActive(_selectionIndex == 6);
        }

        private void HideSelectionDisplay()
        {
            for (var i = 0; i < characterPanels.Length; i++)
            {
                // Clears the highlights on every panel, because ShowSelectionDisplay only updates
                // the current one.
                foreach (Transform child in characterPanels[i].transform.Find("ControllerDisplay"))
                {
                    child.gameObject.SetActive(false);
                }
            }
        }

        #endregion Controller index

        private void OnShowClass()
        {
            // The class info opens from the controller only while the class row is selected.
            if (_selectionIndex == 2)
            {
                GetPanel().OnClassButton();
            }
        }

        /// <summary>
        /// Pairs a character map name with its preview sprite; the map name is copied onto the
        /// Character at start.
        /// </summary>
        public class CharacterMapPreview
        {
            public string map;
            public Sprite image;
        }
    }
}
