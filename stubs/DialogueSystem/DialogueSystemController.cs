// Stand-in for the Dialogue System's DialogueManager / DialogueSystemController: database, Lua tables, conversations and barks.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace PixelCrushers.DialogueSystem
{
    public enum CharacterType { PC, NPC }

    public class CharacterInfo
    {
        public int id;
        public string nameInDatabase;
        public string Name;
        public CharacterType characterType;
        public Transform transform;
        public Sprite portraitSprite;

        public CharacterInfo(int id, string nameInDatabase, Transform transform, CharacterType characterType, Sprite portraitSprite)
        {
            this.id = id; this.nameInDatabase = nameInDatabase; this.transform = transform;
            this.characterType = characterType; this.portraitSprite = portraitSprite;
            var over = transform != null ? transform.GetComponent<OverrideActorName>() : null;
            Name = over != null && !string.IsNullOrEmpty(over.overrideName) ? over.overrideName : nameInDatabase;
        }
    }

    public class FormattedText
    {
        public string text;
        public FormattedText(string text = "") { this.text = text ?? ""; }

        /// <summary>Replaces [var=Name] with the Lua variable's value and [lua(code)] with the code's result.</summary>
        public static FormattedText Parse(string rawText)
        {
            // Only [var=...] and [lua(...)] tags are replaced here; the Dialogue System's
            // FormattedText.Parse also handles other markup, such as emphasis and picture tags.
            var s = rawText ?? "";
            int i;
            while ((i = s.IndexOf("[var=", StringComparison.Ordinal)) >= 0)
            {
                int j = s.IndexOf(']', i);
                if (j < 0) break;
                s = s.Substring(0, i) + DialogueLua.GetVariable(s.Substring(i + 5, j - i - 5)).AsString + s.Substring(j + 1);
            }
            while ((i = s.IndexOf("[lua(", StringComparison.Ordinal)) >= 0)
            {
                int j = s.IndexOf(")]", i);
                if (j < 0) break;
                s = s.Substring(0, i) + Lua.Run("return " + s.Substring(i + 5, j - i - 5)).AsString + s.Substring(j + 2);
            }
            return new FormattedText(s);
        }
    }

    public class Subtitle
    {
        public CharacterInfo speakerInfo;
        public CharacterInfo listenerInfo;
        public FormattedText formattedText;
        public string sequence;
        public DialogueEntry dialogueEntry;

        public Subtitle(CharacterInfo speakerInfo, CharacterInfo listenerInfo, FormattedText formattedText, string sequence, DialogueEntry dialogueEntry)
        {
            this.speakerInfo = speakerInfo; this.listenerInfo = listenerInfo; this.formattedText = formattedText ?? new FormattedText();
            this.sequence = sequence; this.dialogueEntry = dialogueEntry;
        }
    }

    public class Response
    {
        public FormattedText formattedText;
        public DialogueEntry destinationEntry;
        public bool enabled;
        public Response(FormattedText formattedText, DialogueEntry destinationEntry, bool enabled = true)
        {
            this.formattedText = formattedText; this.destinationEntry = destinationEntry; this.enabled = enabled;
        }
    }

    /// <summary>The participants of the running conversation.</summary>
    public class ConversationModel
    {
        readonly DialogueDatabase database;
        public Conversation conversation;
        public CharacterInfo ActorInfo { get; }
        public CharacterInfo ConversantInfo { get; }
        readonly Dictionary<int, CharacterInfo> infos = new Dictionary<int, CharacterInfo>();

        public ConversationModel(DialogueDatabase database, Conversation conversation, Transform actor, Transform conversant)
        {
            this.database = database; this.conversation = conversation;
            ActorInfo = GetCharacterInfo(conversation.ActorID, actor);
            ConversantInfo = GetCharacterInfo(conversation.ConversantID, conversant);
        }

        public CharacterInfo GetCharacterInfo(int actorID, Transform transform = null)
        {
            if (infos.TryGetValue(actorID, out var info)) return info;
            var a = database.GetActor(actorID);
            if (a == null) return null;
            return infos[actorID] = new CharacterInfo(a.id, a.Name, transform, a.IsPlayer ? CharacterType.PC : CharacterType.NPC, a.GetPortraitSprite(1));
        }
    }

    [Serializable]
    public class SubtitleSettings
    {
        /// <summary>
        /// Only two modes exist in this stub; the Dialogue System's ContinueButtonMode has further
        /// ones, such as optional modes and modes that act differently before the response menu or
        /// for the player.
        /// </summary>
        public enum ContinueButtonMode { Never, Always }
        public bool showNPCSubtitlesDuringLine = true;
        public bool showPCSubtitlesDuringLine = true;
        public float subtitleCharsPerSecond = 30;
        public float minSubtitleSeconds = 2;
        public ContinueButtonMode continueButton = ContinueButtonMode.Always;
    }

    [Serializable]
    public class DisplaySettings
    {
        public GameObject dialogueUI;
        public SubtitleSettings subtitleSettings = new SubtitleSettings();
    }

    public static class DialogueManager
    {
        public static DialogueSystemController Instance
            => DialogueSystemController.instance != null ? DialogueSystemController.instance : (DialogueSystemController.instance = UnityEngine.Object.FindObjectOfType<DialogueSystemController>());
        public static bool HasInstance => Instance != null;
        public static DialogueDatabase MasterDatabase => Instance?.MasterDatabase;
        public static DisplaySettings DisplaySettings => Instance?.displaySettings;
        public static IDialogueUI DialogueUI { get => Instance?.DialogueUI; set { if (HasInstance) Instance.DialogueUI = value; } }
        public static bool IsConversationActive => HasInstance && Instance.IsConversationActive;
        public static string LastConversationStarted => Instance?.LastConversationStarted;
        public static Transform CurrentActor => Instance?.CurrentActor;
        public static DialogueDebug.DebugLevel DebugLevel { get => DialogueDebug.Level; set => DialogueDebug.Level = value; }

        public static void ResetDatabase(DatabaseResetOptions options) => Instance?.ResetDatabase(options);
        public static void AddDatabase(DialogueDatabase database) => Instance?.AddDatabase(database);
        public static void SendUpdateTracker() => Instance?.SendUpdateTracker();
        public static void SetLanguage(string language) { if (HasInstance) Instance.SetLanguage(language); else Localization.Language = language; }
        public static void StartConversation(string title) => Instance?.StartConversation(title, null, null, -1);
        public static void StartConversation(string title, Transform actor) => Instance?.StartConversation(title, actor, null, -1);
        public static void StartConversation(string title, Transform actor, Transform conversant) => Instance?.StartConversation(title, actor, conversant, -1);
        public static void StartConversation(string title, Transform actor, Transform conversant, int initialDialogueEntryID) => Instance?.StartConversation(title, actor, conversant, initialDialogueEntryID);
        public static void StopConversation() => Instance?.StopConversation();
        public static void Bark(string conversationTitle, Transform speaker, Transform listener = null) => Instance?.Bark(conversationTitle, speaker, listener);
    }

    /// <summary>
    /// Lives on the Dialogue Manager object. Its database comes from initialDatabase, or else from the JSON file
    /// Resources/&lt;initialDatabaseResource&gt; (see DialogueDatabase); Awake fills the Lua tables from it.
    /// </summary>
    public class DialogueSystemController : MonoBehaviour
    {
        internal static DialogueSystemController instance;

        public DialogueDatabase initialDatabase;
        public string initialDatabaseResource = "Dialogue Database";
        public DisplaySettings displaySettings = new DisplaySettings();
        public bool allowOnlyOneInstance = true;
        public bool dontDestroyOnLoad = true;

        public DialogueDatabase MasterDatabase { get; private set; }
        public bool IsConversationActive => active != null;
        public string LastConversationStarted { get; private set; }
        public Transform CurrentActor { get; private set; }
        public Transform CurrentConversant { get; private set; }
        public ConversationModel ConversationModel => active?.model;
        /// <summary>The line showing now, or null between lines and while responses show.</summary>
        public Subtitle CurrentSubtitle => active?.line;
        public Response[] CurrentResponses => active?.responses;

        readonly List<DialogueDatabase> loaded = new List<DialogueDatabase>();
        IDialogueUI dialogueUI;
        RunningConversation active;
        readonly List<RunningBark> barks = new List<RunningBark>();

        public IDialogueUI DialogueUI
        {
            get
            {
                if (dialogueUI is UnityEngine.Object o && o == null) dialogueUI = null;
                if (dialogueUI == null)
                {
                    dialogueUI = (displaySettings.dialogueUI != null ? displaySettings.dialogueUI.GetComponentInChildren<AbstractDialogueUI>(true) : null)
                        ?? GetComponentInChildren<AbstractDialogueUI>(true) ?? FindObjectOfType<AbstractDialogueUI>(true);
                    if (dialogueUI != null) dialogueUI.SelectedResponseHandler += OnSelectedResponse;
                }
                return dialogueUI;
            }
            set
            {
                if (dialogueUI != null) dialogueUI.SelectedResponseHandler -= OnSelectedResponse;
                dialogueUI = value;
                if (value != null) { value.SelectedResponseHandler -= OnSelectedResponse; value.SelectedResponseHandler += OnSelectedResponse; }
            }
        }

        void Awake()
        {
            if (allowOnlyOneInstance && instance != null && instance != this) { Destroy(gameObject); return; }
            instance = this;
            if (dontDestroyOnLoad && transform.parent == null) DontDestroyOnLoad(gameObject);
            if (initialDatabase == null)
            {
                var text = Resources.Load<TextAsset>(initialDatabaseResource);
                if (text != null) initialDatabase = DialogueDatabase.FromJson(text.text);
                else if (DialogueDebug.LogWarnings) Debug.LogWarning("Dialogue System: no dialogue database (Resources/" + initialDatabaseResource + ")");
            }
            ResetDatabase(DatabaseResetOptions.RevertToDefault);
            QuestLog.QuestStateChanged -= OnQuestStateChanged;
            QuestLog.QuestStateChanged += OnQuestStateChanged;
            QuestLog.QuestEntryStateChanged -= OnQuestEntryStateChanged;
            QuestLog.QuestEntryStateChanged += OnQuestEntryStateChanged;
        }

        // QuestLog's changes reach DialogueSystemEvents (and trackers) on the Dialogue Manager.
        static void OnQuestStateChanged(string quest)
        {
            if (!DialogueManager.HasInstance) return;
            Broadcast(DialogueManager.Instance, "OnQuestStateChange", quest);
            DialogueManager.SendUpdateTracker();
        }

        static void OnQuestEntryStateChanged(string quest, int entry)
        {
            if (!DialogueManager.HasInstance) return;
            foreach (var e in DialogueManager.Instance.GetComponentsInChildren<DialogueSystemEvents>(true)) e.OnQuestEntryStateChange(quest, entry);
            DialogueManager.SendUpdateTracker();
        }

        void OnDestroy()
        {
            if (instance == this) instance = null;
        }

        void Update()
        {
            active?.Update();
            foreach (var b in barks.ToList()) if (b.Update()) barks.Remove(b);
        }

        // ---------- database ----------

        public void AddDatabase(DialogueDatabase database)
        {
            if (database == null || loaded.Contains(database)) return;
            loaded.Add(database);
            MasterDatabase.Add(database);
            FillLua(database);
        }

        /// <summary>Rebuilds the master database (RevertToDefault keeps only the initial database) and refills the Lua Actor, Item/Quest, Variable and Conversation tables.</summary>
        public void ResetDatabase(DatabaseResetOptions options)
        {
            if (options == DatabaseResetOptions.RevertToDefault) loaded.Clear();
            if (initialDatabase != null && !loaded.Contains(initialDatabase)) loaded.Insert(0, initialDatabase);
            MasterDatabase = ScriptableObject.CreateInstance<DialogueDatabase>();
            foreach (var db in loaded) MasterDatabase.Add(db);
            DialogueLua.InitializeChatMapperVariables();
            FillLua(MasterDatabase);
        }

        static void FillLua(DialogueDatabase db)
        {
            foreach (var a in db.actors)
            {
                DialogueLua.SetActorField(a.Name, "Name", a.Name);
                foreach (var f in a.fields) DialogueLua.SetActorField(a.Name, f.title, f.LuaValue());
            }
            foreach (var i in db.items)
            {
                DialogueLua.SetQuestField(i.Name, "Name", i.Name);
                foreach (var f in i.fields) DialogueLua.SetQuestField(i.Name, f.title, f.LuaValue());
            }
            foreach (var v in db.variables) DialogueLua.SetVariable(v.Name, v.LuaValue());
            foreach (var c in db.conversations)
            {
                DialogueLua.SetConversationField(c.id, "Title", c.Title ?? "");
                foreach (var f in c.fields) DialogueLua.SetConversationField(c.id, f.title, f.LuaValue());
            }
        }

        public void SetLanguage(string language) => Localization.Language = language;

        public void SendUpdateTracker() => Broadcast(this, "UpdateTracker", null);

        // ---------- conversations ----------

        public void StartConversation(string title) => StartConversation(title, null, null, -1);
        public void StartConversation(string title, Transform actor) => StartConversation(title, actor, null, -1);
        public void StartConversation(string title, Transform actor, Transform conversant) => StartConversation(title, actor, conversant, -1);

        public void StartConversation(string title, Transform actor, Transform conversant, int initialDialogueEntryID)
        {
            // Only one conversation can run in this stub; the Dialogue System's controller can run
            // several at once when its allow-simultaneous-conversations setting is on, and
            // otherwise refuses as here.
            if (active != null)
            {
                if (DialogueDebug.LogWarnings) Debug.LogWarning("Dialogue System: another conversation is already active; not starting '" + title + "'");
                return;
            }
            var conversation = MasterDatabase?.GetConversation(title);
            var entry = conversation == null ? null
                : initialDialogueEntryID >= 0 ? conversation.GetDialogueEntry(initialDialogueEntryID) : conversation.GetFirstDialogueEntry();
            if (entry == null)
            {
                if (DialogueDebug.LogWarnings) Debug.LogWarning("Dialogue System: conversation '" + title + "' (entry " + initialDialogueEntryID + ") not found in the database");
                return;
            }
            LastConversationStarted = title;
            CurrentActor = actor;
            CurrentConversant = conversant;
            var run = active = new RunningConversation(this, new ConversationModel(MasterDatabase, conversation, actor, conversant));
            Send("OnConversationStart", actor);
            if (active != run) return;
            DialogueUI?.Open();
            run.Enter(entry, false);
        }

        public void StopConversation() => active?.End();

        /// <summary>The player cancels: OnConversationCancelled, then the normal end.</summary>
        public void CancelConversation()
        {
            if (active == null) return;
            Send("OnConversationCancelled", CurrentActor);
            StopConversation();
        }

        /// <summary>Called by the dialogue UI's continue: ends the showing line.</summary>
        public void OnConversationContinue() => active?.Continue();

        void OnSelectedResponse(object sender, SelectedResponseEventArgs e) => active?.Choose(e.response);

        /// <summary>Sends a message to the participants, the Dialogue Manager and the dialogue UI (each object and its children once).</summary>
        internal void Send(string message, object arg)
        {
            var targets = new List<GameObject>();
            void Add(Component c) { if (c != null && !targets.Contains(c.gameObject)) targets.Add(c.gameObject); }
            Add(CurrentActor); Add(CurrentConversant); Add(this); Add(DialogueUI as Component);
            bool Covered(GameObject g) => targets.Any(o => o != g && g.transform.IsChildOf(o.transform));
            foreach (var g in targets.Where(g => !Covered(g)).ToList())
                if (g != null) Broadcast(g.transform, message, arg);
        }

        /// <summary>SendMessage to the object and all its children.</summary>
        internal static void Broadcast(Component root, string message, object arg)
        {
            foreach (var t in root.GetComponentsInChildren<Transform>(true))
                t.gameObject.SendMessage(message, arg, SendMessageOptions.DontRequireReceiver);
        }

        internal static float DefaultDuration(string text)
        {
            var s = DialogueManager.DisplaySettings?.subtitleSettings ?? new SubtitleSettings();
            if (string.IsNullOrEmpty(text)) return 0;
            return Mathf.Max(s.minSubtitleSeconds, text.Length / Mathf.Max(1f, s.subtitleCharsPerSecond));
        }

        class RunningConversation
        {
            readonly DialogueSystemController c;
            public readonly ConversationModel model;
            public Subtitle line;
            public Response[] responses;
            Subtitle lastLine;
            bool lineShown, waitForContinue;
            readonly Sequencer sequencer;

            public RunningConversation(DialogueSystemController c, ConversationModel model)
            {
                this.c = c; this.model = model; sequencer = new Sequencer(c);
            }

            bool Alive => c.active == this;
            DialogueDatabase Db => c.MasterDatabase;

            public void Enter(DialogueEntry entry, bool fromResponse)
            {
                if (entry.conversationID != model.conversation.id) model.conversation = Db.GetConversation(entry.conversationID) ?? model.conversation;
                Lua.Run(entry.userScript, DialogueDebug.LogInfo);
                if (!Alive) return;
                var speaker = model.GetCharacterInfo(entry.ActorID) ?? model.ActorInfo;
                var listener = model.GetCharacterInfo(entry.ConversantID) ?? model.ConversantInfo;
                var subtitle = line = new Subtitle(speaker, listener, FormattedText.Parse(entry.CurrentDialogueText), entry.Sequence, entry);
                c.Send("OnConversationLine", subtitle);
                if (!Alive || line != subtitle) return;
                var s = c.displaySettings.subtitleSettings;
                bool isPC = speaker != null && speaker.characterType == CharacterType.PC;
                bool hasText = subtitle.formattedText.text.Length > 0;
                lineShown = hasText && (isPC ? s.showPCSubtitlesDuringLine : s.showNPCSubtitlesDuringLine);
                if (lineShown) c.DialogueUI?.ShowSubtitle(subtitle);
                if (!Alive || line != subtitle) return;
                // A shown NPC line waits for the continue button; other lines end with their sequence.
                waitForContinue = lineShown && !(isPC && fromResponse) && s.continueButton == SubtitleSettings.ContinueButtonMode.Always;
                sequencer.Play(subtitle.sequence, DefaultDuration(hasText ? subtitle.formattedText.text : null), speaker?.transform, listener?.transform);
                if (!waitForContinue && !sequencer.IsPlaying) EndLine();
            }

            public void Update()
            {
                sequencer.Update();
                if (line != null && !waitForContinue && !sequencer.IsPlaying) EndLine();
            }

            public void Continue() { if (line != null) EndLine(); }

            void EndLine()
            {
                var subtitle = line;
                line = null;
                sequencer.Stop();
                if (lineShown) c.DialogueUI?.HideSubtitle(subtitle);
                c.Send("OnConversationLineEnd", subtitle);
                if (!Alive) return;
                lastLine = subtitle;
                FollowLinks(subtitle.dialogueEntry);
            }

            void FollowLinks(DialogueEntry entry)
            {
                var npc = new List<DialogueEntry>();
                var pc = new List<Response>();
                foreach (var link in entry.OutgoingLinks)
                {
                    var dest = Db.GetDialogueEntry(link);
                    if (dest == null || !Lua.IsTrue(dest.conditionsString, DialogueDebug.LogInfo)) continue;
                    if (!Alive) return;
                    var a = Db.GetActor(dest.ActorID);
                    if (a != null && a.IsPlayer)
                    {
                        var menu = dest.CurrentMenuText;
                        pc.Add(new Response(FormattedText.Parse(string.IsNullOrEmpty(menu) ? dest.CurrentDialogueText : menu), dest));
                    }
                    else npc.Add(dest);
                }
                if (npc.Count > 0) Enter(npc[0], false);
                else if (pc.Count > 0)
                {
                    responses = pc.ToArray();
                    c.Send("OnConversationResponseMenu", responses);
                    if (Alive && responses != null) c.DialogueUI?.ShowResponses(lastLine, responses, 0);
                }
                else End();
            }

            public void Choose(Response response)
            {
                if (responses == null || response == null || !response.enabled) return;
                responses = null;
                c.DialogueUI?.HideResponses();
                if (Alive) Enter(response.destinationEntry, true);
            }

            public void End()
            {
                if (!Alive) return;
                sequencer.Stop();
                line = null; responses = null;
                c.active = null;
                c.DialogueUI?.Close();
                c.Send("OnConversationEnd", c.CurrentActor);
            }
        }

        // ---------- barks ----------

        /// <summary>Speaks one line of a conversation through the speaker's IBarkUI: the first entry linked from START whose condition holds.</summary>
        public void Bark(string conversationTitle, Transform speaker, Transform listener = null)
        {
            var conversation = MasterDatabase?.GetConversation(conversationTitle);
            if (conversation == null || speaker == null)
            {
                if (DialogueDebug.LogWarnings) Debug.LogWarning("Dialogue System: can't bark '" + conversationTitle + "'");
                return;
            }
            var start = conversation.GetFirstDialogueEntry();
            var entry = start?.OutgoingLinks.Select(MasterDatabase.GetDialogueEntry)
                .FirstOrDefault(e => e != null && Lua.IsTrue(e.conditionsString, DialogueDebug.LogInfo));
            if (entry == null) return;
            var model = new ConversationModel(MasterDatabase, conversation, speaker, listener);
            Lua.Run(entry.userScript, DialogueDebug.LogInfo);
            var subtitle = new Subtitle(model.GetCharacterInfo(entry.ActorID, speaker), model.GetCharacterInfo(entry.ConversantID, listener),
                FormattedText.Parse(entry.CurrentDialogueText), entry.Sequence, entry);
            var ui = speaker.GetComponentsInChildren<MonoBehaviour>(true).OfType<IBarkUI>().FirstOrDefault();
            // The Dialogue System also sends OnBarkLine with the subtitle during a bark; this stub
            // sends only OnBarkStart here and OnBarkEnd when the bark's sequence stops.
            Broadcast(speaker, "OnBarkStart", listener);
            ui?.Bark(subtitle);
            var bark = new RunningBark { speaker = speaker, listener = listener, sequencer = new Sequencer(this) };
            bark.sequencer.Play(subtitle.sequence, DefaultDuration(subtitle.formattedText.text), speaker, listener);
            barks.Add(bark);
        }

        class RunningBark
        {
            public Transform speaker, listener;
            public Sequencer sequencer;
            public bool Update()
            {
                sequencer.Update();
                if (sequencer.IsPlaying) return false;
                if (speaker != null) Broadcast(speaker, "OnBarkEnd", listener);
                return true;
            }
        }
    }
}
