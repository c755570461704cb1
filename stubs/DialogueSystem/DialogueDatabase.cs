// Stand-in for the Dialogue System's DialogueDatabase asset: actors, items/quests, variables and conversations read from a JSON file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using UnityEngine;

namespace PixelCrushers.DialogueSystem
{
    /* JSON format (the same file also loads through Resources.Load<DialogueDatabase>):
       { "actors": [ { "id": 1, "Name": "Player", "IsPlayer": true, "portraits": ["<Resources path>"], "fields": [ { "title": "X", "value": "..." } ] } ],
         "items": [ { "id": 1, "Name": "Hero Quest", "fields": [ { "title": "State", "value": "unassigned" }, { "title": "Group", "value": "Main" } ] } ],
         "variables": [ { "Name": "TimesAtShip", "InitialValue": 0 } ],
         "conversations": [ { "id": 1, "Title": "Folder/Name", "ActorID": 1, "ConversantID": 2, "fields": [...],
             "dialogueEntries": [ { "id": 0, "ActorID": 1, "ConversantID": 2, "DialogueText": "", "MenuText": "", "conditionsString": "",
                 "userScript": "", "Sequence": "", "links": [1, 2], "jumps": [ { "conversationID": 3, "id": 0 } ], "fields": [...] } ] } ] }
       Entry 0 (or the first entry) is START. A value may be a JSON string, number or boolean; "type" (Text, Number, Boolean)
       fixes its Lua type, otherwise "true"/"false" become booleans and numbers numbers. A field titled with a language
       code (e.g. "de", or "Menu Text de") holds that language's text. */
    public enum FieldType { Auto, Text, Number, Boolean }

    [Serializable]
    public class Field
    {
        public string title;
        public string value;
        public FieldType type;

        public object LuaValue()
        {
            var v = value ?? "";
            if (type == FieldType.Text) return v;
            if (type != FieldType.Number && (v == "true" || v == "false" || v == "True" || v == "False")) return v.ToLowerInvariant() == "true";
            if (type != FieldType.Boolean && double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out var d)) return d;
            return type == FieldType.Number ? 0.0 : (object)v;
        }

        /// <summary>
        /// Gives the value string of the first field with that title, or null; the Dialogue
        /// System's own Field.Lookup gives the Field itself, and its Field.LookupValue gives the
        /// string.
        /// </summary>
        public static string Lookup(List<Field> fields, string title) => fields?.FirstOrDefault(f => f.title == title)?.value;
    }

    [Serializable]
    public class Asset
    {
        public int id;
        public string Name;
        public List<Field> fields = new List<Field>();

        public string LookupValue(string title) => title == "Name" ? Name : Field.Lookup(fields, title);
        public bool LookupBool(string title) => string.Equals(LookupValue(title), "true", StringComparison.OrdinalIgnoreCase);
    }

    [Serializable]
    public class Actor : Asset
    {
        public bool IsPlayer;
        public string portraitPath;
        public List<string> portraits = new List<string>();

        /// <summary>1 is the main portrait, 2.. the alternates; null when there is none.</summary>
        public Texture2D GetPortraitTexture(int i)
        {
            if (i < 1 || portraits == null || i > portraits.Count || string.IsNullOrEmpty(portraits[i - 1])) return null;
            return Resources.Load<Texture2D>(portraits[i - 1]);
        }

        public Sprite GetPortraitSprite(int i)
        {
            var t = GetPortraitTexture(i);
            return t != null ? UITools.CreateSprite(t) : null;
        }
    }

    [Serializable] public class Item : Asset { }

    [Serializable]
    public class Variable
    {
        public string Name;
        public string InitialValue;
        public FieldType type;
        public object LuaValue() => new Field { value = InitialValue, type = type }.LuaValue();
    }

    [Serializable]
    public class Link
    {
        public int conversationID;
        public int id;
    }

    [Serializable]
    public class DialogueEntry
    {
        public int id;
        public int conversationID;
        public int ActorID;
        public int ConversantID;
        public string DialogueText;
        public string MenuText;
        public string conditionsString;
        public string userScript;
        public string Sequence;
        public List<int> links = new List<int>();
        public List<Link> jumps = new List<Link>();
        public List<Field> fields = new List<Field>();

        public IEnumerable<Link> OutgoingLinks
            => (links ?? new List<int>()).Select(i => new Link { conversationID = conversationID, id = i }).Concat(jumps ?? new List<Link>());

        /// <summary>The text in the current language, falling back to the default text.</summary>
        public string CurrentDialogueText => Localized("", DialogueText);
        public string CurrentMenuText => Localized("Menu Text ", MenuText);

        string Localized(string prefix, string fallback)
        {
            var lang = Localization.Language;
            var text = string.IsNullOrEmpty(lang) ? null : Field.Lookup(fields, prefix + lang);
            return string.IsNullOrEmpty(text) ? fallback ?? "" : text;
        }
    }

    [Serializable]
    public class Conversation
    {
        public int id;
        public string Title;
        public int ActorID;
        public int ConversantID;
        public List<Field> fields = new List<Field>();
        public List<DialogueEntry> dialogueEntries = new List<DialogueEntry>();

        public string LookupValue(string title) => title == "Title" ? Title : Field.Lookup(fields, title);
        public bool LookupBool(string title) => string.Equals(LookupValue(title), "true", StringComparison.OrdinalIgnoreCase);
        public DialogueEntry GetDialogueEntry(int entryID) => dialogueEntries.FirstOrDefault(e => e.id == entryID);
        public DialogueEntry GetFirstDialogueEntry() => GetDialogueEntry(0) ?? dialogueEntries.FirstOrDefault();
    }

    public class DialogueDatabase : ScriptableObject, ISerializationCallbackReceiver
    {
        public List<Actor> actors = new List<Actor>();
        public List<Item> items = new List<Item>();
        public List<Variable> variables = new List<Variable>();
        public List<Conversation> conversations = new List<Conversation>();

        public Actor GetActor(int id) => actors.FirstOrDefault(a => a.id == id);
        public Actor GetActor(string actorName) => actors.FirstOrDefault(a => a.Name == actorName);
        public Conversation GetConversation(int id) => conversations.FirstOrDefault(c => c.id == id);
        public Conversation GetConversation(string title) => conversations.FirstOrDefault(c => c.Title == title);

        public DialogueEntry GetDialogueEntry(Link link) => GetConversation(link.conversationID)?.GetDialogueEntry(link.id);

        public void OnBeforeSerialize() { }

        public void OnAfterDeserialize()
        {
            actors ??= new List<Actor>(); items ??= new List<Item>(); variables ??= new List<Variable>(); conversations ??= new List<Conversation>();
            foreach (var c in conversations)
                foreach (var e in c.dialogueEntries ??= new List<DialogueEntry>()) e.conversationID = c.id;
        }

        /// <summary>Adds another database's assets (the master database holds every loaded one).</summary>
        public void Add(DialogueDatabase other)
        {
            if (other == null) return;
            actors.AddRange(other.actors.Where(a => GetActor(a.id) == null));
            items.AddRange(other.items.Where(i => !items.Any(x => x.id == i.id)));
            variables.AddRange(other.variables.Where(v => !variables.Any(x => x.Name == v.Name)));
            conversations.AddRange(other.conversations.Where(c => GetConversation(c.id) == null));
        }

        static readonly JsonSerializerOptions options = new JsonSerializerOptions
        {
            IncludeFields = true, AllowTrailingCommas = true, ReadCommentHandling = JsonCommentHandling.Skip,
            Converters = { new AnyScalarAsString(), new JsonStringEnumConverter() },
        };

        /// <summary>Reads a database from the JSON format above.</summary>
        public static DialogueDatabase FromJson(string json)
        {
            var db = CreateInstance<DialogueDatabase>();
            using var doc = JsonDocument.Parse(json, new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip });
            var root = doc.RootElement;
            List<T> Read<T>(string name) => root.TryGetProperty(name, out var e) ? e.Deserialize<List<T>>(options) : new List<T>();
            db.actors = Read<Actor>("actors");
            db.items = Read<Item>("items");
            db.variables = Read<Variable>("variables");
            db.conversations = Read<Conversation>("conversations");
            db.OnAfterDeserialize();
            return db;
        }

        sealed class AnyScalarAsString : JsonConverter<string>
        {
            public override string Read(ref Utf8JsonReader reader, Type t, JsonSerializerOptions o)
                => reader.TokenType switch
                {
                    JsonTokenType.String => reader.GetString(),
                    JsonTokenType.Null => null,
                    JsonTokenType.True => "true",
                    JsonTokenType.False => "false",
                    _ => JsonDocument.ParseValue(ref reader).RootElement.GetRawText(),
                };
            public override void Write(Utf8JsonWriter writer, string value, JsonSerializerOptions o) => writer.WriteStringValue(value);
        }
    }
}
