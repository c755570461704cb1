// Stand-in for the Dialogue System's small helpers: DialogueDebug, DialogueTime, Localization, LocalizedTextTable, OverrideActorName, UITools, Tools, ConversationPopupAttribute.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace PixelCrushers.DialogueSystem
{
    public static class DialogueDebug
    {
        public enum DebugLevel { None, Error, Warning, Info }
        public static DebugLevel Level { get; set; } = DebugLevel.Warning;
        public static bool LogErrors => Level >= DebugLevel.Error;
        public static bool LogWarnings => Level >= DebugLevel.Warning;
        public static bool LogInfo => Level >= DebugLevel.Info;
    }

    public static class DialogueTime
    {
        public static float time => Time.time;
    }

    public static class Localization
    {
        public static string Language { get; set; } = "";
        /// <summary>When a field has no text in the current language, use the table's first (default) column.</summary>
        public static bool UseDefaultIfUndefined { get; set; } = true;

        static readonly Dictionary<SystemLanguage, string> codes = new Dictionary<SystemLanguage, string>
        {
            { SystemLanguage.English, "en" }, { SystemLanguage.German, "de" }, { SystemLanguage.Spanish, "es" },
            { SystemLanguage.French, "fr" }, { SystemLanguage.Polish, "pl" }, { SystemLanguage.Russian, "ru" },
            { SystemLanguage.Chinese, "zh" }, { SystemLanguage.ChineseSimplified, "zh" }, { SystemLanguage.ChineseTraditional, "zh-TW" },
            { SystemLanguage.Italian, "it" }, { SystemLanguage.Portuguese, "pt" }, { SystemLanguage.Japanese, "ja" },
            { SystemLanguage.Korean, "ko" }, { SystemLanguage.Dutch, "nl" }, { SystemLanguage.Swedish, "sv" },
            { SystemLanguage.Turkish, "tr" }, { SystemLanguage.Czech, "cs" }, { SystemLanguage.Ukrainian, "uk" },
        };

        /// <summary>The language code for a system language ("en" when unknown).</summary>
        public static string GetLanguage(SystemLanguage language) => codes.TryGetValue(language, out var c) ? c : "en";
    }

    /// <summary>
    /// A text table asset (JSON: { "languages": ["en", "de"], "fields": [ { "name": "Key", "values": ["Text", "Text de"] } ] }).
    /// Column 0 is the default language.
    /// </summary>
    public class LocalizedTextTable : ScriptableObject
    {
        [Serializable]
        public class LocalizedTextField
        {
            public string name;
            public List<string> values = new List<string>();
        }

        public List<string> languages = new List<string>();
        public List<LocalizedTextField> fields = new List<LocalizedTextField>();

        public bool ContainsField(string fieldName) => fields.Any(f => f.name == fieldName);

        /// <summary>The field's text in Localization.Language ("" when the field is missing).</summary>
        public string this[string fieldName]
        {
            get
            {
                var field = fields.FirstOrDefault(f => f.name == fieldName);
                if (field == null || field.values == null || field.values.Count == 0) return "";
                int i = string.IsNullOrEmpty(Localization.Language) ? 0 : languages.IndexOf(Localization.Language);
                var text = i >= 0 && i < field.values.Count ? field.values[i] : null;
                if (string.IsNullOrEmpty(text) && (i < 0 || Localization.UseDefaultIfUndefined)) text = field.values[0];
                return text ?? "";
            }
        }
    }

    /// <summary>The name shown for the actor on this object instead of its database name.</summary>
    public class OverrideActorName : MonoBehaviour
    {
        public string overrideName;
    }

    public static class UITools
    {
        public static Sprite CreateSprite(Texture2D texture)
            => texture == null ? null : Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f));
    }

    public static class Tools
    {
        public static int StringToInt(string s, int defaultValue = 0)
            => int.TryParse((s ?? "").Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var i) ? i : defaultValue;
    }

    /// <summary>Marks a string field as holding a conversation title (an editor popup in the real system).</summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class ConversationPopupAttribute : PropertyAttribute
    {
        public bool showReferenceDatabase;
        public ConversationPopupAttribute(bool showReferenceDatabase = false) { this.showReferenceDatabase = showReferenceDatabase; }
    }
}
