using System;
using System.Collections;
using System.Collections.Generic;
using DG.Tweening;
using PixelCrushers.DialogueSystem;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Component = UnityEngine.Component;
using Object = UnityEngine.Object;

namespace Derelicts
{
    /// <summary>
    /// Dialogue UI that keeps the scrolling conversation log, portraits and names in step with the
    /// Dialogue System, and locks the room UI while a conversation is open.
    /// </summary>
    public class DerelictsDialogueUI : StandardDialogueUI
    {
        public Canvas dialogueCanvas;
        public ConversationScrollArea conversationArea;

        /// <summary>
        /// Actor id treated as narrator: its lines are centred in the log and leave the last NPC
        /// portrait and name on screen.
        /// </summary>
        public int narratorId;

        public GameObject PCPanel;
        public GameObject NPCPanel;
        public Image PCPortrait;
        public Image NPCPortrait;
        public TextMeshProUGUI PCName;
        public TextMeshProUGUI NPCName;
        public AlertPopup alertPopup;
        public CreditsDisplay creditPanel;
        public float minAlertTime;

        public BarkUI barkUI;

        /// <summary>
        /// Null when no DialogueManager exists or when its active UI is a different dialogue UI
        /// type.
        /// </summary>
        public static DerelictsDialogueUI Instance
        {
            get
            {
                if (DialogueManager.HasInstance)
                    return DialogueManager.Instance.DialogueUI as DerelictsDialogueUI;
                return null;
            }
        }

        public bool MuteAlerts { get; set; }
        public Transform ConversationTile { get; set; }

        public ShopPanel shopPanel;
        public TextMeshProUGUI shopPanelNPCName;
        public NPCContractsPanel contractsPanel;

        /// <summary>
        /// Set by OnConversationRestart so the next OnConversationEnd keeps the log open and does
        /// not raise DialogueEnded; cleared on every end.
        /// </summary>
        private bool _restartConversation;
        /// <summary>
        /// Non-null only while a line is showing; OnCancelButton uses it to tell skipping a line
        /// apart from continuing.
        /// </summary>
        private string _cancelMessage;
        private object _cancelParameter;
        /// <summary>
        /// Tracks whether OnCancelButton is on the Select action, so HideResponses does not add it
        /// a second time.
        /// </summary>
        private bool _isSkipButtonBound;
        /// <summary>
        /// Captured at Start so the typing speed can be restored after a skip sets it to 1000
        /// characters per second.
        /// </summary>
        private float _originalSubtitleCPS;
        private float _originalSubtitleDelay;
        private List<Action> _endConversationCallbacks = new List<Action>();

        public override void Start()
        {
            base.Start();
            // Lua looks the method up by reflection, so renaming ShowAlertTimed or
            // SetQuestEntryState breaks the Lua calls in the dialogue database.
            Lua.RegisterFunction("ShowAlertTimed", this, GetType().GetMethod("ShowAlertTimed"));
            // The built-in SetQuestEntryState is unregistered first so this class's version
            // replaces it.
            Lua.UnregisterFunction("SetQuestEntryState");
            Lua.RegisterFunction("SetQuestEntryState", this, GetType().GetMethod("SetQuestEntryState"));

            _originalSubtitleCPS = DialogueManager.Instance.displaySettings.subtitleSettings.subtitleCharsPerSecond;
            _originalSubtitleDelay = DialogueManager.Instance.displaySettings.subtitleSettings.minSubtitleSeconds;
        }

        public override void Update()
        {
            if (conversationArea != null)
            {
                // Scroll input moves the log at twice its value per second, scaled by frame time;
                // vertical is subtracted because normalized position 1 is the top.
                if (InputManager.Actions.Scroll.Value.sqrMagnitude > 0)
                {
                    conversationArea.GetComponent<ScrollRect>().horizontalNormalizedPosition +=
                        InputManager.Actions.Scroll.X * 2f * Time.deltaTime;
                    conversationArea.GetComponent<ScrollRect>().verticalNormalizedPosition -=
                        InputManager.Actions.Scroll.Y * 2f * Time.deltaTime;
                }
            }
        }

        /// <summary>
        /// Portrait paths already given out in this conversation, passed to the random pick so two
        /// NPCs can be kept from sharing a face; cleared at conversation start.
        /// </summary>
        private List<string> _existingNPCPortraitPaths = new List<string>();
        /// <summary>
        /// One sprite per texture so repeated lines do not build new sprites; cleared at
        /// conversation start.
        /// </summary>
        private Dictionary<Texture2D, Sprite> _npcPortraitCache = new Dictionary<Texture2D, Sprite>();

        /// <summary>
        /// The animator is turned off during the 0.1 second fade so it cannot override the alpha,
        /// and is turned back on only after a fade in.
        /// </summary>
        public void ShowDialogueUI(bool show, Action callback)
        {
            var canvasGroup = conversationUIElements.mainPanel.GetComponent<CanvasGroup>();
            var anim = conversationUIElements.mainPanel.GetComponent<Animator>();
            anim.enabled = false;
            if (show)
            {
                canvasGroup.DOFade(1, 0.1f).OnComplete(() =>
                {
                    callback.SafeInvoke();
                    anim.enabled = true;
                });
            }
            else
            {
                canvasGroup.DOFade(0, 0.1f).OnComplete(() => { callback.SafeInvoke(); });
            }
        }

        public void EnableDialogueAnimator(bool enable)
        {
            conversationUIElements.mainPanel.GetComponent<Animator>().enabled = enable;
        }

        private bool _removeNPCAfterConversation;

        public void RemoveNPCsAfterConversation()
        {
            _removeNPCAfterConversation = true;
        }

        public void CallAfterConversationEnd(Action callback)
        {
            _endConversationCallbacks.Add(callback);
        }

        /// <summary>
        /// For entry 3 this gives "Entry_3".
        /// </summary>
        private string GetEntryFieldName(int entryNumber)
        {
            return string.Format("Entry_{0}", entryNumber);
        }

        private string GetEntryStateFieldName(int entryNumber)
        {
            return string.Format("Entry_{0}_State", entryNumber);
        }

        /// <summary>
        /// Convenience method to set the QuestEntryState as a standalone Lua function.
        /// </summary>
        /// <param name="questTitle">Quest title.</param>
        /// <param name="entryNumber">Entry number.</param>
        /// <param name="state">State: unassigned, active, success, failure, etc. See <see cref="QuestState"/>.</param>
        public void SetQuestEntryState(string questTitle, double entryNumber, string state)
        {
            // Lua passes numbers as double, so the entry number is truncated to int; 2.9 becomes
            // entry 2.
            if (DialogueLua.DoesTableElementExist("Quest", questTitle))
            {
                DialogueLua.SetQuestField(questTitle, GetEntryStateFieldName((int) entryNumber), state);
                // Refreshes quest trackers and raises the entry change event, as the built-in
                // version does.
                DialogueManager.SendUpdateTracker();
                var dse = DialogueManager.Instance.GetComponent<DialogueSystemEvents>();
                if (dse != null)
                    dse.OnQuestEntryStateChange(questTitle, (int) entryNumber);
            }
            else if (DialogueDebug.LogWarnings)
            {
                Debug.LogWarning("Dialogue System: Quest '" + questTitle + "' doesn't exist. Can't set entry " +
                                 (int) entryNumber + " state to " + state);
            }
        }

        /// <summary>
        /// The requested duration is ignored; every alert lasts minAlertTime. Use ShowAlertTimed
        /// for a set duration.
        /// </summary>
        public override void ShowAlert(string message, float duration)
        {
            if (MuteAlerts)
                return;
            alertPopup.ShowText(message, minAlertTime);
        }

        public void ShowAlertTimed(string message, double duration)
        {
            if (MuteAlerts)
                return;
            alertPopup.ShowText(message, (float) duration);
        }

        private CharacterInfo _lastNPCInfo;

        /// <summary>
        /// The last NPC portrait and name are saved before the base call so a narrator line can put
        /// them back after the base class replaces them.
        /// </summary>
        public override void ShowSubtitle(Subtitle subtitle)
        {
            // set npc as default
            Sprite lastNPCSprite = null;
            if (_lastNPCInfo != null)
            {
                lastNPCSprite = GetNPCPortrait(_lastNPCInfo);
                Debug.Log("lastNPCinfo != null, portrait = " + lastNPCSprite);
            }

            if (lastNPCSprite == null)
            {
                lastNPCSprite = NPCPortrait.sprite;
                Debug.Log("get npcSubtitle.portraitImage.sprite: " + lastNPCSprite);
            }

            var lastNPCName = NPCName.text;
            base.ShowSubtitle(subtitle);
            if (subtitle.speakerInfo.id == narratorId)
            {
                NPCPortrait.sprite = lastNPCSprite;
                NPCName.text = lastNPCName;
            }
            else if (subtitle.speakerInfo.characterType == CharacterType.PC)
            {
                // With no GameManager or leader, the PC portrait and name stay as the base class
                // left them.
                if (!GameManager.HasInstance)
                    return;
                var leader = GameManager.State.GetLeader();
                if (leader == null)
                    return;
                PCPortrait.sprite = leader.Portrait;
                UIHelpers.SetCharacterName(PCName, leader.Name, leader.OriginalLanguageCode);
            }
            else
            {
                _lastNPCInfo = subtitle.speakerInfo;
                var sprite = GetNPCPortrait(subtitle.speakerInfo);
                NPCPortrait.sprite = sprite;
                if (lastNPCSprite == null)
                {
                    Debug.Log("*** SPRITE NULL show npc subtitle");
                }

                NPCName.text = GetConversantName(subtitle.speakerInfo);

                var flippable = NPCPortrait.GetComponent<UIFlippable>();
                if (flippable != null)
                {
                    // Portraits face the other way unless the actor field FlipPortrait is true.
                    flippable.Horizontal = !DialogueLua
                        .GetActorField(subtitle.speakerInfo.nameInDatabase, "FlipPortrait").AsBool;
                }
            }
        }

        /// <summary>
        /// Returns null for a null texture and caches each sprite made by its texture.
        /// </summary>
        public Sprite GetSpriteForPortrait(Texture2D portrait)
        {
            if (portrait == null)
                return null;
            if (_npcPortraitCache.ContainsKey(portrait))
                return _npcPortraitCache[portrait];
            var sprite = UITools.CreateSprite(portrait);
            _npcPortraitCache.Add(portrait, sprite);
            return sprite;
        }

        /// <summary>
        /// Grabs the NPC portrait sprite from character info and updates the sprite with tile sprite if
        /// tile has attached portrait
        /// </summary>
        public Sprite GetNPCPortrait(CharacterInfo characterInfo)
        {
            Sprite portrait = characterInfo.portraitSprite;
                    
            var actorName = characterInfo.nameInDatabase;
            var actor = DialogueManager.MasterDatabase.GetActor(actorName);

            var specificPortrait = DialogueLua.GetActorField(actorName, "Current Portrait").AsString;
            if (specificPortrait.StartsWith("pic="))
            {
                // "pic=2" gives picture index 2 on the database actor.
                var pictureIndex = Tools.StringToInt(specificPortrait.Substring("pic=".Length));
                portrait = actor.GetPortraitSprite(pictureIndex);
            }
            else
            {
                var npcTagsStr = DialogueLua.GetActorField(actorName, "TileNPCTags").AsString;
                if (npcTagsStr != "")
                {
                    var encounterTile = GameManager.Player.CurrentTile.GetContents<EncounterTile>();

                    // Off an encounter tile the path stays null and is passed to the loader
                    // unchanged.
                    string fullportraitPath = null;
                    if (encounterTile != null)
                    {
                        // has the actor already be assigned a portrait? If not, assign a random one
                        fullportraitPath =
                            DialogueLua.GetActorField(actorName, "RandomNPCPortrait").AsString;

                        if (string.IsNullOrEmpty(fullportraitPath))
                        {
                            fullportraitPath =
                                CharacterPortrait.GetRandomPortraitPath(npcTagsStr, false,
                                    _existingNPCPortraitPaths);
                            // Picking a portrait from the DLC1 bundle marks the save as needing
                            // that DLC.
                            if (fullportraitPath != null && fullportraitPath.Contains("DLC1"))
                            {
                                GameManager.SaveManager.SetDLCRequired(0);
                            }

                            _existingNPCPortraitPaths.Add(fullportraitPath);
                            // Stored on the actor in Lua so later lines and saves keep the same
                            // random portrait.
                            DialogueLua.SetActorField(actorName, "RandomNPCPortrait", fullportraitPath);
                        }
                    }

                    portrait = CharacterPortrait.LoadBundledPortraitSprite(fullportraitPath);
                }
                else
                {
                    portrait = characterInfo.portraitSprite;
                    // get TileNPCPortrait index if exists
                    var index = DialogueLua.GetActorField(actorName, "UseTileNPCPortrait");
                    if (index.HasReturnValue)
                    {
                        var tilePortrait = GetPortraitFromNPCOrEnemy(index.AsInt);
                        if (tilePortrait != null)
                        {
                            portrait = tilePortrait;
                        }
                    }
                }
            }

            return portrait;
        }

        public override void ShowResponses(Subtitle subtitle, Response[] responses, float timeout)
        {
            // While responses show, Select must pick a response, not skip, so the skip listener is
            // removed.
            InputManager.Instance.RemoveListener(InputManager.Actions.Select, OnCancelButton);
            _isSkipButtonBound = false;
            base.ShowResponses(subtitle, responses, timeout);
        }

        public override void HideResponses()
        {
            if (!_isSkipButtonBound)
            {
                InputManager.Instance.AddListener(InputManager.Actions.Select, OnCancelButton);
                _isSkipButtonBound = true;
            }

            base.HideResponses();
        }

        public static string GetLocalizedActorName(string actorName)
        {
            var nameKey = Localize.GetActorNameKey(actorName);
            if (Localize.ContainsField(nameKey, Localize.TextTable.ActorsQuests))
            {
                return Localize.GetText(nameKey, Localize.TextTable.ActorsQuests);
            }

            return actorName;
        }

        /// <summary>
        /// Name order: the conversation tile's override name, then a saved override name, then the
        /// current tile's display name, then the localized actor name.
        /// </summary>
        private string GetConversantName(CharacterInfo conversant)
        {
            Debug.Log("GetConversantName: " + conversant.Name);
            string displayName = null;

            if (ConversationTile != null)
            {
                var overrideActorName = ConversationTile.GetComponent<OverrideActorName>();
                if (overrideActorName != null)
                {
                    displayName = GetLocalizedActorName(overrideActorName.overrideName);

                    // save this name on the show version so it doesn't get changed if the tile name changes later
                    DialogueLua.SetActorField(conversant.nameInDatabase, "OverrideName",
                        overrideActorName.overrideName);
                    Debug.Log("overrideName: " + overrideActorName.overrideName + " LocalizedActorName: " +
                              displayName);
                }
                else
                {
                    // check for saved override name
                    var fieldName = DialogueLua.GetActorField(conversant.nameInDatabase, "OverrideName").AsString;
                    if (!string.IsNullOrEmpty(fieldName))
                    {
                        displayName = fieldName;
                        // dont lcoalize since it was set with localized name
                    }
                }
            }

            if (string.IsNullOrEmpty(displayName) && GameManager.Player != null &&
                GameManager.Player.CurrentTile != null)
            {
                var tile = GameManager.Player.CurrentTile;
                if (tile != null)
                {
                    if (!string.IsNullOrEmpty(tile.DisplayName))
                    {
                        displayName = GetLocalizedActorName(tile.DisplayName);
                        Debug.Log("tile.DisplayName: " + tile.DisplayName + " localized: " + displayName);
                    }
                }
            }

            if (string.IsNullOrEmpty(displayName))
            {
                displayName = GetLocalizedActorName(conversant.Name);
                Debug.Log("GetLocalizedActorName: " + displayName);
            }

            return displayName;
        }

        /// <summary>
        /// The portrait cache and used-path list are reset here, so a random portrait is unique
        /// only within one conversation.
        /// </summary>
        public void OnConversationStart(Transform actor)
        {
            InputManager.Instance.AddListener(InputManager.Actions.Select, OnCancelButton);
            _isSkipButtonBound = true;

            _endConversationCallbacks.Clear();
            _existingNPCPortraitPaths.Clear();
            _npcPortraitCache.Clear();
            _lastNPCInfo = null;

            conversationArea.SkipAhead = false;
            PCPanel.SetActive(true);
            NPCPanel.SetActive(true);
            if (InputManager.HasInstance)
            {
                InputManager.Instance.onCancel += OnCancelButton;

                InputManager.Instance.AddListener(InputManager.RoomActions.MoveUp, MoveResponseUp);
                InputManager.Instance.AddListener(InputManager.RoomActions.MoveDown, MoveResponseDown);
            }

            if (UIManager.HasInstance)
            {
                UIManager.Instance.LockRoomUI();
                UIManager.Instance.pauseMenu.EnableLoad(false);
                UIManager.Instance.Lock();
            }

            var leader = GameManager.State.GetLeader();
            PCPortrait.sprite = leader.Portrait;
            UIHelpers.SetCharacterName(PCName, leader.Name, leader.OriginalLanguageCode);

            var conversant = DialogueManager.Instance.ConversationModel.ConversantInfo;
            if (conversant != null)
            {
                var npcTagsStr = DialogueLua.GetActorField(conversant.nameInDatabase, "TileNPCTags").AsString;
                if (npcTagsStr != "")
                {
                    var encounterTile = GameManager.Player.CurrentTile.GetContents<EncounterTile>();

                    string fullportraitPath = null;
                    if (encounterTile != null)
                    {
                        // has the actor already be assigned a portrait? If not, assign a random one
                        fullportraitPath =
                            DialogueLua.GetActorField(conversant.nameInDatabase, "RandomNPCPortrait").AsString;

                        if (string.IsNullOrEmpty(fullportraitPath))
                        {
                            fullportraitPath =
                                CharacterPortrait.GetRandomPortraitPath(npcTagsStr, false,
                                    _existingNPCPortraitPaths);
                            if (fullportraitPath != null && fullportraitPath.Contains("DLC1"))
                            {
                                GameManager.SaveManager.SetDLCRequired(0);
                            }

                            _existingNPCPortraitPaths.Add(fullportraitPath);
                            DialogueLua.SetActorField(conversant.nameInDatabase, "RandomNPCPortrait",
                                fullportraitPath);
                        }
                    }

                    var portrait = CharacterPortrait.LoadBundledPortraitSprite(fullportraitPath);
                    NPCPortrait.sprite = portrait;

                    if (NPCPortrait.sprite == null)
                    {
                        Debug.Log("*** SPRITE NULL");
                    }

                    NPCName.text = GetConversantName(conversant);

                    // Storing the loaded sprite on the conversant makes later lines reuse it
                    // through characterInfo.portraitSprite.
                    conversant.portraitSprite = portrait;
                }
                else // no token/tag
                {
                    var portrait = conversant.portraitSprite;
                    Debug.Log("no npc tags, conversant.portrait " + portrait);
                    var displayname = GetConversantName(conversant);
                    // get TileNPCPortrait index if exists
                    var index = DialogueLua.GetActorField(conversant.nameInDatabase, "UseTileNPCPortrait");
                    if (index.HasReturnValue)
                    {
                        Debug.Log("UseTileNPCPortrait has return value: " + index.AsInt);
                        var tilePortrait = GetPortraitFromNPCOrEnemy(index.AsInt);
                        Debug.Log("tilePortrait " + tilePortrait);
                        if (tilePortrait != null)
                        {
                            // Only the conversant info gets the tile portrait; the sprite shown
                            // here stays the one read before this check.
                            conversant.portraitSprite = tilePortrait;
                        }
                    }

                    NPCPortrait.sprite = portrait;

                    if (NPCPortrait.sprite == null)
                    {
                        Debug.Log("*** SPRITE NULL 2");
                    }

                    NPCName.text = displayname;
                }


                var flippable = NPCPortrait.GetComponent<UIFlippable>();
                if (flippable != null)
                {
                    flippable.Horizontal = !DialogueLua
                        .GetActorField(conversant.nameInDatabase, "FlipPortrait").AsBool;
                }
            }

            Events.DialogueStarted();
        }

        /// <summary>
        /// Index is a character map slot on the current tile's TileNPC, or on its EnemySpawn when
        /// there is no TileNPC with maps; an out-of-range or empty slot gives null.
        /// </summary>
        private Sprite GetPortraitFromNPCOrEnemy(int index)
        {
            var curTile = GameManager.Player.CurrentTile;
            var npc = curTile.GetContents<TileNPC>();
            if (npc != null && npc.saveData.CharacterMaps != null && npc.saveData.CharacterMaps.Length > 0)
            {
                // Past the end gives null; the clamp below then only raises a negative index to 0.
                if (index > npc.saveData.CharacterMaps.Length - 1)
                    return null;
                index = Mathf.Clamp(index, 0, npc.saveData.CharacterMaps.Length - 1);
                if (npc.saveData.CharacterMaps[index] != null)
                {
                    Debug.Log("character map " + index + ": " + npc.saveData.CharacterMaps[index]);
                    var portrait = CharacterPortrait.GetPortraitForCharacterMap(npc.saveData.CharacterMaps[index]);
                    Debug.Log("-> portrait " + portrait);
                    if (portrait != null && portrait.BundleName.Contains("DLC1"))
                    {
                        GameManager.SaveManager.SetDLCRequired(0);
                    }

                    if (portrait == null)
                        return null;

                    return portrait.GetPortraitSprite();
                }
            }
            else
            {
                var enemy = curTile.GetContents<EnemySpawn>();
                if (enemy != null && enemy.saveData.CharacterMaps != null && enemy.saveData.CharacterMaps.Length > 0)
                {
                    if (index > enemy.saveData.CharacterMaps.Length - 1)
                        return null;
                    index = Mathf.Clamp(index, 0, enemy.saveData.CharacterMaps.Length - 1);
                    if (enemy.saveData.CharacterMaps[index] != null)
                    {
                        var portrait = CharacterPortrait.GetPortraitForCharacterMap(enemy.saveData.CharacterMaps[index]);
                        if (portrait != null && portrait.BundleName.Contains("DLC1"))
                        {
                            GameManager.SaveManager.SetDLCRequired(0);
                        }

                        if (portrait == null)
                            return null;
                        return portrait.GetPortraitSprite();
                    }
                }
            }

            return null;
        }

        private void MoveResponseUp()
        {
            var obj = UnityEngine.EventSystems.EventSystem.current.currentSelectedGameObject;
            if (obj != null)
            {
                var button = obj.GetComponent<Button>();
                if (button != null)
                {
                    //Find the Selectable UI element behind the Button
                    Selectable nextSelectable = button.FindSelectableOnUp();
                    // if the next selectable exists, proceed
                    if (nextSelectable != null)
                    {
                        // select the next selectable
                        UnityEngine.EventSystems.EventSystem.current.SetSelectedGameObject(nextSelectable.gameObject);
                    }
                }
            }
        }

        private void MoveResponseDown()
        {
            var obj = UnityEngine.EventSystems.EventSystem.current.currentSelectedGameObject;
            if (obj != null)
            {
                var button = obj.GetComponent<Button>();
                if (button != null)
                {
                    //Find the Selectable UI element behind the Button
                    Selectable nextSelectable = button.FindSelectableOnDown();
                    // if the next selectable exists, proceed
                    if (nextSelectable != null)
                    {
                        // select the next selectable
                        UnityEngine.EventSystems.EventSystem.current.SetSelectedGameObject(nextSelectable.gameObject);
                    }
                }
            }
        }

        /// <summary>
        /// Every new line, empty or not, arms the skip and keeps the subtitle as the cancel
        /// parameter.
        /// </summary>
        public void OnConversationLine(Subtitle subtitle)
        {
            _cancelMessage = "OnCancelSubtitle";
            _cancelParameter = subtitle;
            if (subtitle == null || string.IsNullOrEmpty(subtitle.formattedText.text))
                return;
            ConversationLine _convoLineActive = default(ConversationLine);
            _convoLineActive.text = subtitle.formattedText.text;
            // A PC line ends any skip from earlier NPC lines and restores the normal typing speed
            // and minimum delay.
            if (subtitle.speakerInfo.characterType == CharacterType.PC)
            {
                conversationArea.SkipAhead = false;
                DialogueManager.Instance.displaySettings.subtitleSettings.subtitleCharsPerSecond =
                    _originalSubtitleCPS;
                DialogueManager.Instance.displaySettings.subtitleSettings.minSubtitleSeconds = _originalSubtitleDelay;
                // PC lines go left, narrator lines centre, others right.
                _convoLineActive.alignment = TextAnchor.MiddleLeft;
            }
            else if (subtitle.speakerInfo.id == narratorId)
            {
                _convoLineActive.alignment = TextAnchor.MiddleCenter;
            }
            else
            {
                _convoLineActive.alignment = TextAnchor.MiddleRight;
            }

            _convoLineActive.dialogue = subtitle.dialogueEntry;
            conversationArea.ShowConversationLine(_convoLineActive);
        }

        public void OnConversationLineEnd(Subtitle subtitle)
        {
            _cancelMessage = null;
        }

        public void OnConversationResponseMenu(Response[] responses)
        {
            _cancelParameter = null;
        }

        /// <summary>
        /// A skip makes later lines type out at once until the next PC line restores the speed.
        /// </summary>
        public void OnConversationLineCancelled(Subtitle subtitle)
        {
            conversationArea.SkipAhead = true;
            DialogueManager.Instance.displaySettings.subtitleSettings.subtitleCharsPerSecond = 1000f;
            DialogueManager.Instance.displaySettings.subtitleSettings.minSubtitleSeconds = 0;
        }

        public void OnConversationEnd(Transform actor)
        {
            ConversationTile = null;
            _cancelMessage = null;
            _cancelParameter = null;
            _lastNPCInfo = null;

            InputManager.Instance.RemoveListener(InputManager.Actions.Select, OnCancelButton);
            _isSkipButtonBound = false;

            if (InputManager.HasInstance)
            {
                InputManager.Instance.onCancel -= OnCancelButton;
                InputManager.Instance.RemoveListener(InputManager.RoomActions.MoveUp, MoveResponseUp);
                InputManager.Instance.RemoveListener(InputManager.RoomActions.MoveDown, MoveResponseDown);
            }

            // On restart the log and the DialogueEnded event are kept so the conversation carries
            // on seamlessly.
            if (!_restartConversation)
            {
                conversationArea.EndConversation();
                Events.DialogueEnded();
            }

            _restartConversation = false;

            // RemoveNPCsAfterConversation is one-shot; the flag is cleared after enemy units are
            // removed.
            if (_removeNPCAfterConversation)
            {
                CombatManager.Instance.RemoveEnemyUnits();
                _removeNPCAfterConversation = false;
            }

            if (creditPanel != null && creditPanel.IsVisible)
            {
                creditPanel.MovePanel(false);
            }

            StartCoroutine(UnlockAfterConversation(false));
        }

        /// <summary>
        /// Callbacks from CallAfterConversationEnd run only on a normal end, not on cancel.
        /// </summary>
        public void OnConversationCancelled(Transform actor)
        {
            conversationArea.EndConversation();
            Events.DialogueEnded();
            StartCoroutine(UnlockAfterConversation(true));
        }

        IEnumerator UnlockAfterConversation(bool wasCancelled)
        {
            // delay for a frame to prevent opening of pause menu
            yield return null;

            if (UIManager.HasInstance)
            {
                UIManager.Instance.UnlockRoomUI();
                UIManager.Instance.pauseMenu.EnableLoad(true);
                UIManager.Instance.Unlock();
            }

            if (!wasCancelled)
            {
                // The list is cleared only when the next conversation starts, so callbacks run
                // once per end.
                foreach (var callback in _endConversationCallbacks)
                {
                    callback.SafeInvoke();
                }
            }
        }

        public void OnConversationRestart()
        {
            _restartConversation = true;
        }

        /// <summary>
        /// Does nothing while the shop is visible. With a line showing it skips ahead; otherwise it
        /// continues.
        /// </summary>
        public void OnCancelButton()
        {
            if (shopPanel.IsVisible)
                return;
            if (_cancelMessage != null && !shopPanel.gameObject.activeSelf)
            {
                if (_cancelMessage == "OnCancelSubtitle")
                {
                    conversationArea.SkipAhead = true;
                    OnContinue();
                }
                else
                {
                    DialogueManager.Instance.SendMessage(_cancelMessage, _cancelParameter,
                        SendMessageOptions.DontRequireReceiver);
                }
            }
            else
            {
                OnContinue();
            }
        }

        public void HideBark()
        {
            if (barkUI.gameObject.activeSelf)
            {
                barkUI.Hide();
            }
        }

        public void ShowNPCShop()
        {
            conversationUIElements.defaultMenuPanel.panel.gameObject.SetActive(false);

            shopPanel.SellJunkAvailable = false;
            // Initialize rolls a new random shop item each time the shop opens.
            shopPanel.Initialize(); // generate a new 'random' item

            var tile = GameManager.Player.CurrentTile;
            var loot = tile.GetContents<LootSpawn>();
            // Loot is rolled again on every opening when AutoGenerateLoot is set.
            if (loot.AutoGenerateLoot)
            {
                loot.RollLootWithParameters(loot.saveData.GenerateParameters);
            }

            // Sized to one page of slots and allowed to stretch, so all loot items fit.
            ItemInventory inventory = new ItemInventory(shopPanel.inventoryPanel.GetSlotsPerPage());
            inventory.CanStretch = true;
            foreach (var item in loot.Items)
            {
                inventory.AddItem(item);
            }

            shopPanel.SetInventory(inventory);
            shopPanel.SetNPCMode();

            var encounter = tile.GetContents<EncounterTile>();
            var encounterVar = encounter.GetEV("Credits");
            // Credits saved from a previous trade take priority over the conversation or actor
            // InitialCredits fields.
            if (encounterVar is float)
            {
                shopPanel.NPCCredits = Stats.RoundToInt((float) encounterVar);
            }
            else
            {
                // look up conversation to see if there's an initial credit value
                var conversation = DialogueManager.MasterDatabase.GetConversation(encounter.saveData.ConversationTitle);
                var field = DialogueLua.GetConversationField(conversation.id, "InitialCredits");
                if (field.HasReturnValue)
                {
                    shopPanel.NPCCredits = field.AsInt;
                }
                else
                {
                    var actor = DialogueManager.MasterDatabase.GetActor(conversation.ConversantID);
                    shopPanel.NPCCredits = DialogueLua.GetActorField(actor.Name, "InitialCredits").AsInt;
                }
            }

            shopPanelNPCName.text = NPCName.text;
            // Unsubscribed in OnNPCShopHide so each opening adds one handler.
            shopPanel.OnHide += OnNPCShopHide;
            shopPanel.Show(true);
        }

        /// <summary>
        /// Writes the shop stock back to the tile loot and saves the NPC's credits as a float
        /// encounter variable, read back on the next opening.
        /// </summary>
        void OnNPCShopHide()
        {
            shopPanel.OnHide -= OnNPCShopHide;
            var tile = GameManager.Player.CurrentTile;
            var loot = tile.GetContents<LootSpawn>();

            loot.saveData.Items = new List<InventoryItem>(shopPanel.Inventory.GetAllItems());
            tile.GetContents<EncounterTile>().SetEV("Credits", (float) shopPanel.NPCCredits);
        }

        public void ShowContractsPanel()
        {
            // Tiles without a HabitationTile pass null quests to the contracts panel.
            string[] quests = null;
            var tile = GameManager.Player.CurrentTile.GetContents<HabitationTile>();
            if (tile != null)
            {
                quests = tile.saveData.Quests;
            }

            conversationUIElements.defaultMenuPanel.panel.gameObject.SetActive(false);
            contractsPanel.Show(quests);
        }
    }
}
