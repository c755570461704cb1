/*
 * Localizes game text in Unity. It loads seven Dialogue System text tables from Resources and
 * per-language quip files from StreamingAssets, picks the active language and its fonts, and
 * builds language-specific strings such as plurals, punctuation and loot names. The static tables
 * load lazily on the first GetTable or GetQuip call that finds the default table null, so the
 * static helpers work before any instance starts. An instance's Start copies its inspector font
 * list into static state, applies the stored language setting, and subscribes to later changes.
 * OnLanguageChanged then updates the Dialogue System language, CurrentLanguageCode and the fonts,
 * and raises the language-changed event.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using System.IO;
using UnityEngine;
using PixelCrushers;
using PixelCrushers.DialogueSystem;

namespace Derelicts
{
    /// <summary>
    /// Needs a scene instance with languageFonts assigned, because Start indexes that list's first
    /// entry and the static font getters read the copy Start makes.
    /// </summary>
    public class Localize : MonoBehaviour
    {
        /// <summary>
        /// Selects which cached table GetTable returns; Default maps to the table loaded from
        /// "Localized Texts/General".
        /// </summary>
        public enum TextTable { Default, Cards, Stats, Loot, ActorsQuests, CardTips, TutorialTips }

        // Relative path to text files specifying character quips.
        public static string PersonalityQuipPath = "CharacterQuips";

        /// <summary>
        /// Holds the code last applied by OnLanguageChanged, such as "fr". It is null until that
        /// first runs, and then the French punctuation helpers take their default branch.
        /// </summary>
        public static string CurrentLanguageCode { get; private set; }

        // Supported languages and corresponding ISO 639-2 codes:
        // https://www.loc.gov/standards/iso639-2/php/code_list.php
        // To add a new language here,
        // - Go to Cards, Loot, and Stats text tables.
        // - Find out what ISO 639-2 feature value they're using in Defaults tab (should be en, fr, etc.) and add it to the supportedLanguages dictionary.
        // - Download the proper font for the language: https://fonts.google.com/noto/tools/download-all?query=
        //      and link it to the material in the language fonts npcModel.
        // - Check the displayName is correct and doesn't clip outside its button (fonts are imported on the Localize GameObject).
        // - Also add a call to Articles:CreateIndefiniteArticleReplacements (compare to (German/de) to add any custom grammar rules for this language.
        public static Dictionary<string, string> supportedLanguages = new Dictionary<string, string>()
        {
            { "English", "en" },
            { "French", "fr" },
            { "German", "de" },
            { "Spanish", "es" },
            { "Polish", "pl" },
            { "Russian", "ru" },
            { "Chinese", "zh" },
        };
        /// <summary>
        /// Setting values in display order. Each entry needs to be a key of supportedLanguages,
        /// because OnLanguageChanged falls back to English for any value that isn't.
        /// supportedLanguageDisplayNames below is parallel by index, so a new language goes into
        /// both arrays at the same position.
        /// </summary>
        public static string[] supportedLanguageSettingValues = { "English", "German", "Spanish", "French", "Polish", "Russian", "Chinese" };
        /// <summary>
        /// TextMeshPro rich-text labels, each naming the font asset that renders its native name;
        /// entry i labels supportedLanguageSettingValues[i].
        /// </summary>
        public static string[] supportedLanguageDisplayNames =
        {
            "<font=\"Exo-Medium SDF\">English</font>",
            "<font=\"Exo-Medium SDF\">Deutsch</font>",
            "<font=\"Exo-Medium SDF\">Español</font>",
            "<font=\"Exo-Medium SDF\">Français</font>",
            "<font=\"Exo-Medium SDF\">Polski</font>",
            "<font=\"exo-20-medium SDF\">Русский</font>",
            "<font=\"Zcool Literary Open Source Font – Simplified Chinese Fonts SDF\">简体中文</font>",
        };

        // For storing plural forms of words, this dictionary maps from language ISO 639-2 codes to a function taking a count and returning a plural form number to look up.
        // Plurals converted from CLDR rules https://unicode-org.github.io/cldr-staging/charts/41/supplemental/language_plural_rules.html#id
        public static Dictionary<string, Func<int, int>> pluralForms = new Dictionary<string, Func<int, int>>
        {
            { "ar"    , n => n == 0 ? 0 : n == 1 ? 1 : n == 2 ? 2 : n % 100 >= 3 && n % 100 <= 10 ? 3 : n % 100 >= 11 ? 4 : 5},
            { "bg"    , n => n == 1 ? 0 : 1},
            { "ca"    , n => n == 1 ? 0 : 1},
            { "zh-CHS", n => 0},
            { "cs"    , n => n == 1 ? 0 : n >= 2 && n <= 4 ? 1 : 2},
            { "da"    , n => n == 1 ? 0 : 1},
            { "de"    , n => n == 1 ? 0 : 1},
            { "el"    , n => n == 1 ? 0 : 1},
            { "en"    , n => n == 1 ? 0 : 1},
            { "es"    , n => n == 1 ? 0 : 1},
            { "fi"    , n => n == 1 ? 0 : 1},
            { "fr"    , n => n <= 1 ? 0 : 1},
            { "he"    , n => n == 1 ? 0 : 1},
            { "hu"    , n => n == 1 ? 0 : 1},
            { "is"    , n => n % 10 == 1 && n % 100 != 11 ? 0 : 1},
            { "it"    , n => n == 1 ? 0 : 1},
            { "ja"    , n => 0},
            { "ko"    , n => 0},
            { "nl"    , n => n == 1 ? 0 : 1},
            { "no"    , n => n == 1 ? 0 : 1},
            { "pl"    , n => n == 1 ? 0 : n % 10 >= 2 && n % 10 <= 4 && (n % 100 < 10 || n % 100 >= 20) ? 1 : 2},
            { "pt"    , n => n == 1 ? 0 : 1},
            { "ro"    , n => n == 1 ? 0 : n == 0 || (n % 100 > 0 && n % 100 < 20) ? 1 : 2},
            { "ru"    , n => n % 10 == 1 && n % 100 != 11 ? 0 : n % 10 >= 2 && n % 10 <= 4 && (n % 100 < 10 || n % 100 >= 20) ? 1 : 2},
            { "hr"    , n => n % 10 == 1 && n % 100 != 11 ? 0 : n % 10 >= 2 && n % 10 <= 4 && (n % 100 < 10 || n % 100 >= 20) ? 1 : 2},
            { "sk"    , n => n == 1 ? 0 : n >= 2 && n <= 4 ? 1 : 2},
            { "sq"    , n => n == 1 ? 0 : 1},
            { "sv"    , n => n == 1 ? 0 : 1},
            { "th"    , n => 0},
            { "tr"    , n => n <= 1 ? 0 : 1},
            { "id"    , n => 0},
            { "uk"    , n => n % 10 == 1 && n % 100 != 11 ? 0 : n % 10 >= 2 && n % 10 <= 4 && (n % 100 < 10 || n % 100 >= 20) ? 1 : 2},
            { "be"    , n => n % 10 == 1 && n % 100 != 11 ? 0 : n % 10 >= 2 && n % 10 <= 4 && (n % 100 < 10 || n % 100 >= 20) ? 1 : 2},
            { "sl"    , n => n % 100 == 1 ? 1 : n % 100 == 2 ? 2 : n % 100 == 3 || n % 100 == 4 ? 3 : 0},
            { "et"    , n => n == 1 ? 0 : 1},
            { "lv"    , n => n % 10 == 1 && n % 100 != 11 ? 0 : n != 0 ? 1 : 2},
            { "lt"    , n => n % 10 == 1 && n % 100 != 11 ? 0 : n % 10 >= 2 && (n % 100 < 10 || n % 100 >= 20) ? 1 : 2},
            { "fa"    , n => 0},
            { "vi"    , n => 0},
            { "hy"    , n => n == 1 ? 0 : 1},
            { "eu"    , n => n == 1 ? 0 : 1},
            { "mk"    , n => n == 1 || n % 10 == 1 ? 1 : n == 2 || n % 10 == 2 ? 2 : 0},
            { "af"    , n => n == 1 ? 0 : 1},
            { "ka"    , n => 0},
            { "fo"    , n => n == 1 ? 0 : 1},
            { "hi"    , n => n == 1 ? 0 : 1},
            { "sw"    , n => n == 1 ? 0 : 1},
            { "gu"    , n => n == 1 ? 0 : 1},
            { "ta"    , n => n == 1 ? 0 : 1},
            { "te"    , n => n == 1 ? 0 : 1},
            { "kn"    , n => n == 1 ? 0 : 1},
            { "mr"    , n => n == 1 ? 0 : 1},
            { "gl"    , n => n == 1 ? 0 : 1},
            { "kok"   , n => n == 1 ? 0 : 1},
            { "ar-SA" , n => n == 0 ? 0 : n == 1 ? 1 : n == 2 ? 2 : n % 100 >= 3 && n % 100 <= 10 ? 3 : n % 100 >= 11 ? 4 : 5},
            { "bg-BG" , n => n == 1 ? 0 : 1},
            { "ca-ES" , n => n == 1 ? 0 : 1},
            { "zh-TW" , n => 0},
            { "cs-CZ" , n => n == 1 ? 0 : n >= 2 && n <= 4 ? 1 : 2},
            { "da-DK" , n => n == 1 ? 0 : 1},
            { "de-DE" , n => n == 1 ? 0 : 1},
            { "el-GR" , n => n == 1 ? 0 : 1},
            { "en-US" , n => n == 1 ? 0 : 1},
            { "fi-FI" , n => n == 1 ? 0 : 1},
            { "fr-FR" , n => n <= 1 ? 0 : 1},
            { "he-IL" , n => n == 1 ? 0 : 1},
            { "hu-HU" , n => n == 1 ? 0 : 1},
            { "is-IS" , n => n % 10 == 1 && n % 100 != 11 ? 0 : 1},
            { "it-IT" , n => n == 1 ? 0 : 1},
            { "ja-JP" , n => 0},
            { "ko-KR" , n => 0},
            { "nl-NL" , n => n == 1 ? 0 : 1},
            { "nb-NO" , n => n == 1 ? 0 : 1},
            { "pl-PL" , n => n == 1 ? 0 : n % 10 >= 2 && n % 10 <= 4 && (n % 100 < 10 || n % 100 >= 20) ? 1 : 2},
            { "pt-BR" , n => n <= 1 ? 0 : 1},
            { "ro-RO" , n => n == 1 ? 0 : n == 0 || (n % 100 > 0 && n % 100 < 20) ? 1 : 2},
            { "ru-RU" , n => n % 10 == 1 && n % 100 != 11 ? 0 : n % 10 >= 2 && n % 10 <= 4 && (n % 100 < 10 || n % 100 >= 20) ? 1 : 2},
            { "hr-HR" , n => n % 10 == 1 && n % 100 != 11 ? 0 : n % 10 >= 2 && n % 10 <= 4 && (n % 100 < 10 || n % 100 >= 20) ? 1 : 2},
            { "sk-SK" , n => n == 1 ? 0 : n >= 2 && n <= 4 ? 1 : 2},
            { "sq-AL" , n => n == 1 ? 0 : 1},
            { "sv-SE" , n => n == 1 ? 0 : 1},
            { "th-TH" , n => 0},
            { "tr-TR" , n => n <= 1 ? 0 : 1},
            { "id-ID" , n => 0},
            { "uk-UA" , n => n % 10 == 1 && n % 100 != 11 ? 0 : n % 10 >= 2 && n % 10 <= 4 && (n % 100 < 10 || n % 100 >= 20) ? 1 : 2},
            { "be-BY" , n => n % 10 == 1 && n % 100 != 11 ? 0 : n % 10 >= 2 && n % 10 <= 4 && (n % 100 < 10 || n % 100 >= 20) ? 1 : 2},
            { "sl-SI" , n => n % 100 == 1 ? 1 : n % 100 == 2 ? 2 : n % 100 == 3 || n % 100 == 4 ? 3 : 0},
            { "et-EE" , n => n == 1 ? 0 : 1},
            { "lv-LV" , n => n % 10 == 1 && n % 100 != 11 ? 0 : n != 0 ? 1 : 2},
            { "lt-LT" , n => n % 10 == 1 && n % 100 != 11 ? 0 : n % 10 >= 2 && (n % 100 < 10 || n % 100 >= 20) ? 1 : 2},
            { "fa-IR" , n => 0},
            { "vi-VN" , n => 0},
            { "hy-AM" , n => n == 1 ? 0 : 1},
            { "eu-ES" , n => n == 1 ? 0 : 1},
            { "mk-MK" , n => n == 1 || n % 10 == 1 ? 1 : n == 2 || n % 10 == 2 ? 2 : 0},
            { "af-ZA" , n => n == 1 ? 0 : 1},
            { "ka-GE" , n => 0},
            { "fo-FO" , n => n == 1 ? 0 : 1},
            { "hi-IN" , n => n == 1 ? 0 : 1},
            { "sw-KE" , n => n == 1 ? 0 : 1},
            { "gu-IN" , n => n == 1 ? 0 : 1},
            { "ta-IN" , n => n == 1 ? 0 : 1},
            { "te-IN" , n => n == 1 ? 0 : 1},
            { "kn-IN" , n => n == 1 ? 0 : 1},
            { "mr-IN" , n => n == 1 ? 0 : 1},
            { "gl-ES" , n => n == 1 ? 0 : 1},
            { "kok-IN", n => n == 1 ? 0 : 1},
            { "ar-IQ" , n => n == 0 ? 0 : n == 1 ? 1 : n == 2 ? 2 : n % 100 >= 3 && n % 100 <= 10 ? 3 : n % 100 >= 11 ? 4 : 5},
            { "zh-CN" , n => 0},
            { "de-CH" , n => n == 1 ? 0 : 1},
            { "en-GB" , n => n == 1 ? 0 : 1},
            { "es-MX" , n => n == 1 ? 0 : 1},
            { "fr-BE" , n => n <= 1 ? 0 : 1},
            { "it-CH" , n => n == 1 ? 0 : 1},
            { "nl-BE" , n => n == 1 ? 0 : 1},
            { "nn-NO" , n => n == 1 ? 0 : 1},
            { "pt-PT" , n => n == 1 ? 0 : 1},
            { "sv-FI" , n => n == 1 ? 0 : 1},
            { "ar-EG" , n => n == 0 ? 0 : n == 1 ? 1 : n == 2 ? 2 : n % 100 >= 3 && n % 100 <= 10 ? 3 : n % 100 >= 11 ? 4 : 5},
            { "zh-HK" , n => 0},
            { "de-AT" , n => n == 1 ? 0 : 1},
            { "en-AU" , n => n == 1 ? 0 : 1},
            { "es-ES" , n => n == 1 ? 0 : 1},
            { "fr-CA" , n => n <= 1 ? 0 : 1},
            { "ar-LY" , n => n == 0 ? 0 : n == 1 ? 1 : n == 2 ? 2 : n % 100 >= 3 && n % 100 <= 10 ? 3 : n % 100 >= 11 ? 4 : 5},
            { "zh-SG" , n => 0},
            { "de-LU" , n => n == 1 ? 0 : 1},
            { "en-CA" , n => n == 1 ? 0 : 1},
            { "es-GT" , n => n == 1 ? 0 : 1},
            { "fr-CH" , n => n <= 1 ? 0 : 1},
            { "ar-DZ" , n => n == 0 ? 0 : n == 1 ? 1 : n == 2 ? 2 : n % 100 >= 3 && n % 100 <= 10 ? 3 : n % 100 >= 11 ? 4 : 5},
            { "zh-MO" , n => 0},
            { "en-NZ" , n => n == 1 ? 0 : 1},
            { "es-CR" , n => n == 1 ? 0 : 1},
            { "fr-LU" , n => n <= 1 ? 0 : 1},
            { "ar-MA" , n => n == 0 ? 0 : n == 1 ? 1 : n == 2 ? 2 : n % 100 >= 3 && n % 100 <= 10 ? 3 : n % 100 >= 11 ? 4 : 5},
            { "en-IE" , n => n == 1 ? 0 : 1},
            { "es-PA" , n => n == 1 ? 0 : 1},
            { "ar-TN" , n => n == 0 ? 0 : n == 1 ? 1 : n == 2 ? 2 : n % 100 >= 3 && n % 100 <= 10 ? 3 : n % 100 >= 11 ? 4 : 5},
            { "en-ZA" , n => n == 1 ? 0 : 1},
            { "es-DO" , n => n == 1 ? 0 : 1},
            { "ar-OM" , n => n == 0 ? 0 : n == 1 ? 1 : n == 2 ? 2 : n % 100 >= 3 && n % 100 <= 10 ? 3 : n % 100 >= 11 ? 4 : 5},
            { "es-VE" , n => n == 1 ? 0 : 1},
            { "ar-YE" , n => n == 0 ? 0 : n == 1 ? 1 : n == 2 ? 2 : n % 100 >= 3 && n % 100 <= 10 ? 3 : n % 100 >= 11 ? 4 : 5},
            { "es-CO" , n => n == 1 ? 0 : 1},
            { "ar-SY" , n => n == 0 ? 0 : n == 1 ? 1 : n == 2 ? 2 : n % 100 >= 3 && n % 100 <= 10 ? 3 : n % 100 >= 11 ? 4 : 5},
            { "es-PE" , n => n == 1 ? 0 : 1},
            { "ar-JO" , n => n == 0 ? 0 : n == 1 ? 1 : n == 2 ? 2 : n % 100 >= 3 && n % 100 <= 10 ? 3 : n % 100 >= 11 ? 4 : 5},
            { "en-TT" , n => n == 1 ? 0 : 1},
            { "es-AR" , n => n == 1 ? 0 : 1},
            { "ar-LB" , n => n == 0 ? 0 : n == 1 ? 1 : n == 2 ? 2 : n % 100 >= 3 && n % 100 <= 10 ? 3 : n % 100 >= 11 ? 4 : 5},
            { "en-ZW" , n => n == 1 ? 0 : 1},
            { "es-EC" , n => n == 1 ? 0 : 1},
            { "ar-KW" , n => n == 0 ? 0 : n == 1 ? 1 : n == 2 ? 2 : n % 100 >= 3 && n % 100 <= 10 ? 3 : n % 100 >= 11 ? 4 : 5},
            { "en-PH" , n => n == 1 ? 0 : 1},
            { "es-CL" , n => n == 1 ? 0 : 1},
            { "ar-AE" , n => n == 0 ? 0 : n == 1 ? 1 : n == 2 ? 2 : n % 100 >= 3 && n % 100 <= 10 ? 3 : n % 100 >= 11 ? 4 : 5},
            { "es-UY" , n => n == 1 ? 0 : 1},
            { "ar-BH" , n => n == 0 ? 0 : n == 1 ? 1 : n == 2 ? 2 : n % 100 >= 3 && n % 100 <= 10 ? 3 : n % 100 >= 11 ? 4 : 5},
            { "es-PY" , n => n == 1 ? 0 : 1},
            { "ar-QA" , n => n == 0 ? 0 : n == 1 ? 1 : n == 2 ? 2 : n % 100 >= 3 && n % 100 <= 10 ? 3 : n % 100 >= 11 ? 4 : 5},
            { "es-BO" , n => n == 1 ? 0 : 1},
            { "es-SV" , n => n == 1 ? 0 : 1},
            { "es-HN" , n => n == 1 ? 0 : 1},
            { "es-NI" , n => n == 1 ? 0 : 1},
            { "es-PR" , n => n == 1 ? 0 : 1},
            { "zh-CHT", n => 0},
            { "zh"    , n => 0},
            { "ms"    , n => 0},
        };

        /// <summary>
        /// Name-part prefixes that mark a loot key as slot 1 in GetLocalizedLootName; matching uses
        /// StartsWith, so any key under Modifier/Tech/ qualifies.
        /// </summary>
        public static string[] Slot1LootPrefixes = new string[] { "Modifier/EnergyUpkeep/", "Modifier/Medical/", "Modifier/Mental/", "Modifier/Scavenging/", "Modifier/Tech/", "Modifier/Weaponry/" };

        /// <summary>
        /// Static caches filled by LoadTables. Only _defaultTable is tested for null to decide
        /// whether loading is needed, so all seven are loaded together.
        /// </summary>
        private static LocalizedTextTable _defaultTable;
        private static LocalizedTextTable _cardTable;
        private static LocalizedTextTable _statTable;
        private static LocalizedTextTable _lootTable;
        private static LocalizedTextTable _actorsQuestsTable;
        private static LocalizedTextTable _cardTipsTable;
        private static LocalizedTextTable _tutorialTipsTable;
        /// <summary>
        /// Quips keyed by language code; LoadQuips replaces this collection on every call.
        /// </summary>
        private static CharacterQuipCollection _quipCollection;

        /// <summary>
        /// Static copy of the inspector languageFonts, set in Start so that static methods can
        /// reach it.
        /// </summary>
        private static LanguageFonts _languageFonts;
        /// <summary>
        /// Font set for the current language, chosen in OnLanguageChanged with the first
        /// languageFonts entry as fallback.
        /// </summary>
        private static LanguageFont _activeFonts;

        /// <summary>
        /// Inspector list pairing languageCodes[i] with languageFonts[i]; index 0 serves as the
        /// fallback for codes with no entry.
        /// </summary>
        public LanguageFonts languageFonts;

        public static LanguageFont ActiveFonts { get { return _activeFonts; } }

        /// <summary>
        /// Loads every table on first use, then returns the cached asset for the requested kind. A
        /// table whose asset Resources.Load did not find comes back null.
        /// </summary>
        public static LocalizedTextTable GetTable(TextTable table = TextTable.Default)
        {
            if (_defaultTable == null)
            {
                LoadTables();
            }

            switch (table)
            {
                case TextTable.Cards:
                    return _cardTable;
                case TextTable.Stats:
                    return _statTable;
                case TextTable.Loot:
                    return _lootTable;
                case TextTable.ActorsQuests:
                    return _actorsQuestsTable;
                case TextTable.CardTips:
                    return _cardTipsTable;
                case TextTable.TutorialTips:
                    return _tutorialTipsTable;
                default:
                    return _defaultTable;
            }
        }

        /// <summary>
        /// Replaces all seven cached tables with the assets under Resources/Localized Texts and
        /// then reloads quips, so calling it again refreshes both.
        /// </summary>
        public static void LoadTables()
        {
            Debug.Log("Localize: load tables");
            _defaultTable = Resources.Load<LocalizedTextTable>("Localized Texts/General");
            _cardTable    = Resources.Load<LocalizedTextTable>("Localized Texts/Cards");
            _statTable    = Resources.Load<LocalizedTextTable>("Localized Texts/Stats");
            _lootTable    = Resources.Load<LocalizedTextTable>("Localized Texts/Loot");
            _actorsQuestsTable = Resources.Load<LocalizedTextTable>("Localized Texts/Actors and Quests");
            _cardTipsTable = Resources.Load<LocalizedTextTable>("Localized Texts/Card Tips");
            _tutorialTipsTable = Resources.Load<LocalizedTextTable>("Localized Texts/Tutorial Tips");

            LoadQuips();
        }

        public static void LoadQuips()
        {
            // Make sure our database is loaded, since quips reference personalities.
            if (!Database.HasInstance())
            {
                DatabaseManager.Load();
            }

            // A new collection is built on each call, so quips from an earlier load are dropped
            // rather than merged.
            _quipCollection = new CharacterQuipCollection();
            // Looks for StreamingAssets/CharacterQuips/<code>.txt for each supported code, for
            // example de.txt for German. A missing file is skipped without logging, leaving that
            // language with no quips.
            foreach (var languageCode in supportedLanguages.Values)
            {
                string filename = Path.Combine(Application.streamingAssetsPath, PersonalityQuipPath);
                filename = Path.Combine(filename, string.Format("{0}.txt", languageCode));
                if (File.Exists(filename))
                {
                    List<CharacterQuip> quips = LoadQuipFile(filename);
                    if (quips != null)
                    {
                        // The keys come from supportedLanguages values, which are distinct, so Add
                        // sees each code once. A file that failed to read returns null and adds no
                        // entry.
                        _quipCollection.Quips.Add(languageCode, quips);
                    }
                }
            }
        }

        /// <summary>
        /// Parses one quip file line by line. A "[Name]" line selects the personality for the lines
        /// that follow, and a "type|text" line adds a quip for that personality. Lines matching
        /// neither pattern, such as blank lines, are ignored.
        /// </summary>
        private static List<CharacterQuip> LoadQuipFile(string filename)
        {
            string[] lines;

            try
            {
                lines = File.ReadAllLines(filename);
            }
            catch (Exception e)
            {
                Debug.LogError("Error reading " + filename + ": " + e.Message);
                // Returns null on any read failure, so LoadQuips skips this language instead of
                // storing a partial list.
                return null;
            }

            var allQuips = new List<CharacterQuip>();
            // Quips that appear before the first resolved header get a null personality.
            DatabaseEntryRef<CharacterPersonality> currentPersonality = null;
            // Matches a whole line of the form [Name], allowing whitespace around it; group 1 is
            // the name.
            var personalityRegex = new Regex(@"^\s*\[(.*)\]\s*$");
            // Group 1 is lazy, so the line splits at the first bar: "a|b|c" gives type "a" and
            // text "b|c". Header lines never reach this pattern because of the continue below.
            var typeAndQuipRegex = new Regex(@"^\s*(.*?)\|(.*)\s*$");

            foreach (var line in lines)
            {
                var personalityMatch = personalityRegex.Match(line);
                if (personalityMatch.Success)
                {
                    var personality = CharacterQuipCollection.FindPersonality(personalityMatch.Groups[1].Value);
                    if (personality != null)
                    {
                        // Stores a reference by database ID rather than the personality object
                        // itself.
                        currentPersonality = new DatabaseEntryRef<CharacterPersonality>(ID.GetID(personality._IDSurrogate));
                    }
                    else
                    {
                        // For an unknown name, currentPersonality keeps its previous value, so the
                        // lines that follow attach to the personality set before it.
                        Debug.LogError("Error reading " + filename);
                    }

                    continue;
                }

                var typeAndQuipMatch = typeAndQuipRegex.Match(line);
                if (typeAndQuipMatch.Success)
                {
                    var type = CharacterQuipCollection.StringToQuipType(typeAndQuipMatch.Groups[1].Value);
                    // A type string that StringToQuipType maps to None is logged, and that line
                    // adds no quip.
                    if (type != QuipType.None)
                    {
                        var text = typeAndQuipMatch.Groups[2].Value;
                        allQuips.Add(new CharacterQuip
                        {
                            personality = currentPersonality,
                            quipType = type,
                            text = text,
                        });
                    }
                    else
                    {
                        Debug.LogError("Error reading " + filename);
                    }
                }
            }

            Debug.Log("Read " + allQuips.Count + " quips from " + filename);

            return allQuips;
        }

        /// <summary>
        /// Returns one material set from the active fonts, or from the named language's fonts when
        /// languageCode is non-empty. Exo and any font type without its own case get exoFont.
        /// </summary>
        public static LanguageFontMaterials GetFont(LanguageFontType fontType, string languageCode = null)
        {
            LanguageFont fonts = _activeFonts;
            if (!string.IsNullOrEmpty(languageCode))
            {
                fonts = GetLanguageFont(languageCode);
            }
            switch (fontType)
            {
                case LanguageFontType.Komika:
                    return fonts.komikaFont;
                case LanguageFontType.KomikaTitle:
                    return fonts.komikaTitleFont;
                case LanguageFontType.ActionMan:
                    return fonts.actionManFont;
                case LanguageFontType.Heavyweight:
                    return fonts.heavyweightFont;
                case LanguageFontType.Exo:
                default:
                    return fonts.exoFont;
            }
        }

        public static LanguageFont GetLanguageFont(string languageCode)
        {
            // Starts from the first entry as the fallback and scans every code without breaking,
            // so if a code appears twice the last match wins. Relies on Start having set
            // _languageFonts.
            LanguageFont f = _languageFonts.languageFonts[0];
            for (int i = 0; i < _languageFonts.languageCodes.Length; i++)
            {
                if (_languageFonts.languageCodes[i] == languageCode)
                {
                    f = _languageFonts.languageFonts[i];
                }
            }
            return f;
        }

        void Start()
        {
            // Don't persist per-table default languages among game sessions (otherwise cards won't display in different language  after language setting changes).
            Localization.UseDefaultIfUndefined = false;
            // The setting holds a supportedLanguages key such as "English", not a code. A null or
            // non-string value reaches OnLanguageChanged as null and is resolved there.
            string language = GameManager.Settings.GetValue("Game/Language") as string;
            _languageFonts = languageFonts;
            // Gives the font getters a valid set even before OnLanguageChanged picks one.
            _activeFonts = languageFonts.languageFonts[0];
            // Applies the stored language immediately, so it takes effect without waiting for a
            // setting change; the listener added next handles later changes.
            OnLanguageChanged(language);
            GameManager.Settings.AddListener("Game/Language", OnLanguageChanged);
        }

        void OnDestroy()
        {
            // Only unsubscribes while a GameManager instance exists.
            if (GameManager.HasInstance)
            {
                GameManager.Settings.RemoveListener("Game/Language", OnLanguageChanged);
            }
        }

        /// <summary>
        /// Resolves a setting name to a language code and picks that language's fonts. It then
        /// pushes the code to the Dialogue System, CurrentLanguageCode and the event in that order,
        /// so LanguageChanged handlers already see the new code.
        /// </summary>
        private void OnLanguageChanged(object languageValue)
        {
            var languageSetting = languageValue as string;
            string languageCode;
            if (string.IsNullOrEmpty(languageSetting))
            {
                // If user hasn't set a language, choose a value based on the operating system.
                languageCode = Localization.GetLanguage(Application.systemLanguage);
                // Reverse lookup from code to setting name. If GetLanguage returns "fr",
                // languageSetting becomes "French"; a code with no supported entry leaves it
                // empty.
                foreach (var pair in supportedLanguages)
                {
                    if (pair.Value == languageCode)
                    {
                        languageSetting = pair.Key;
                        break;
                    }
                }
            }
            // Also catches names that aren't keys, so the dictionary lookup below cannot throw.
            if (string.IsNullOrEmpty(languageSetting) || !supportedLanguages.ContainsKey(languageSetting))
            {
                // It's not an error here if language setting is empty--it's fine to save the slot and start the game with no language specified.
                // If for some reason no language was specified (shouldn't happen), default to English.
                languageSetting = "English";
            }

            languageCode = supportedLanguages[languageSetting];
            // Cleared so the check after the loop can tell whether any entry matched. The loop
            // doesn't break, so the last matching entry is used.
            _activeFonts = null;
            // Set the corresponding language
            for (int i = 0; i < languageFonts.languageCodes.Length; i++)
            {
                if (languageFonts.languageCodes[i] == languageCode)
                {
                    _activeFonts = languageFonts.languageFonts[i];
                }
            }
            if (_activeFonts == null)
            {
                // Backup if language's font not defined
                _activeFonts = languageFonts.languageFonts[0];
            }

            Debug.Log("Set language: " + languageCode);
            // Plural later reads this language back through Localization.Language.
            DialogueManager.Instance.SetLanguage(languageCode);
            CurrentLanguageCode = languageCode;
            Events.LanguageChanged(languageCode);
        }

        /// <summary>
        /// Never returns empty: a missing or blank entry yields the key itself, so an untranslated
        /// "Combat/Misfire" displays as "Combat/Misfire".
        /// </summary>
        public static string GetText(string fieldName, TextTable tableType = TextTable.Default)
        {
            var text = GetTable(tableType)[fieldName];
            return string.IsNullOrEmpty(text) ? fieldName : text;
        }

        /// <summary>
        /// Returns the table value as is, which may be null or empty, for callers that need to
        /// detect a missing translation.
        /// </summary>
        public static string GetRawText(string fieldName, TextTable tableType = TextTable.Default)
        {
            return GetTable(tableType)[fieldName];
        }

        /// <summary>
        /// Scans the fields in order for the named field's first stored value, ignoring the current
        /// language. Returns null when the field is absent or has no values.
        /// </summary>
        public static string GetDefaultText(string fieldName, TextTable tableType = TextTable.Default)
        {
            foreach (var field in GetTable(tableType).fields)
            {
                if (field.name == fieldName && field.values.Count > 0) return field.values[0];
            }
            return null;
        }

        /// <summary>
        /// Ranged attacks get the misfire line and melee attacks the fumble line.
        /// </summary>
        public static string GetMisfireText(bool isMeleeAttack)
        {
            if (!isMeleeAttack)
            {
                return GetText("Combat/Misfire");
            }
            else
            {
                return GetText("Combat/Fumble");
            }
        }

        /// <summary>
        /// Builds the key "Plural/&lt;word&gt;/&lt;form&gt;", where form is the pluralForms index
        /// for the current language and count. In Russian, count 22 gives 22 % 10 = 2 and 22 % 100
        /// = 22, so form 1. Count 11 gives form 2, because 11 % 100 is 11. A key missing from the
        /// Default table returns word unchanged.
        /// </summary>
        public static string Plural(string word, int count)
        {
		    var languageCode = Localization.Language;
            // An unset language is treated as English, where a count of 1 gives form 0 and any
            // other count gives form 1.
            if (string.IsNullOrEmpty(languageCode)) languageCode = "en";
            // The dictionary indexer throws KeyNotFoundException for a code with no pluralForms
            // entry; each of the seven supported codes has one.
            var fieldName = string.Format("Plural/{0}/{1}", word, pluralForms[languageCode](count)); // t = count # Plural/Tip/3
            if (!ContainsField(fieldName)) return word;
            return GetText(fieldName);
        }

        /// <summary>
        /// French gets a space before the percent sign; every other language, including an unset
        /// code, gets none.
        /// </summary>
        public static string GetPercentSign()
        {
            if (CurrentLanguageCode == "fr")
            {
                return " %";
            }
            else
            {
                return "%";
            }
        }

        /// <summary>
        /// Applies the same French spacing rule to colons.
        /// </summary>
        public static string GetColon()
        {
            if (CurrentLanguageCode == "fr")
            {
                return " :";
            }
            else
            {
                return ":";
            }
        }

        /// <summary>
        /// Triggers the same lazy load as GetTable, since LoadTables is what calls LoadQuips to
        /// build the quip collection.
        /// </summary>
        public static string GetQuip(DatabaseEntryRef<CharacterPersonality> personality, QuipType type)
        {
            if (_defaultTable == null)
            {
                LoadTables();
            }
            return _quipCollection.GetQuip(personality, type);
        }

        /// <summary>
        /// Checks only the given table, which is Default unless a table is passed.
        /// </summary>
        public static bool ContainsField(string fieldName, TextTable tableType = TextTable.Default)
        {
            return GetTable(tableType).ContainsField(fieldName);
        }

        /// <summary>
        /// Returns a lookup key, not localized text; pass it to GetText to get the name.
        /// </summary>
        public static string GetActorNameKey(string actorName)
        {
            return string.Format("Actor/{0}/Name", actorName); // t = actorName # Actor/JillGrayson/Name
        }

        public static string GetEnemyNameKey(string enemyName)
        {
            return string.Format("Enemy/{0}/Name", enemyName);
        }

        /// <summary>
        /// Joins localized loot name parts with single spaces, in an order set per language, and
        /// returns null for null or empty input. Each part goes through GetText on the Loot table,
        /// so an untranslated part shows its key.
        /// </summary>
        public static string GetLocalizedLootName(string[] nameParts)
        {
            if (nameParts == null || nameParts.Length == 0) return null;

            var builder = new StringBuilder();

            // English and Chinese keep the given order: parts A, B, C produce "A B C" after
            // trimming.
            if (CurrentLanguageCode == "en" || CurrentLanguageCode == "zh")
            {
                foreach (var key in nameParts)
                {
                    builder.Append(GetText(key, TextTable.Loot));
                    builder.Append(" ");
                }
            }
            else if (CurrentLanguageCode == "es")
            {
                // Spanish moves the last part to the front: parts A, B, C produce "C A B".
                var lastPart = nameParts[nameParts.Length - 1];
                builder.Append(GetText(lastPart, TextTable.Loot));
                builder.Append(" ");

                for (int i = 0; i < nameParts.Length - 1; i++)
                {
                    builder.Append(GetText(nameParts[i], TextTable.Loot));
                    builder.Append(" ");
                }
            }
            else
            {
                // Other languages sort parts into slot 1 (a Slot1LootPrefixes match), the base
                // item (BaseItem/ prefix) and the remaining parts in input order, then reassemble
                // them by language. If several keys fall into slot 1 or the base item, the last
                // one wins.
                string firstPartTranslation = "";
                var remainingPartTranslations = new List<string>();
                string baseItemTranslation = "";
                foreach (var key in nameParts)
                {
                    bool foundSlot1 = false;

                    // Slot 1. If this starts with one of the Slot1LootPrefixes it's the first slot.
                    foreach (var slot1Prefix in Slot1LootPrefixes)
                    {
                        if (key.StartsWith(slot1Prefix))
                        {
                            firstPartTranslation = GetText(key, TextTable.Loot);
                            foundSlot1 = true;
                        }
                    }
                    if (foundSlot1) continue;

                    // Slot 6.
                    if (key.StartsWith("BaseItem/"))
                    {
                        baseItemTranslation = GetText(key, TextTable.Loot);
                        continue;
                    }

                    // Slots 2-5.
                    remainingPartTranslations.Add(GetText(key, TextTable.Loot));
                }

                // Adjust order.
                // Translators need to make sure the below table lines up with the loot translation table.
                // Format: Language: order of the slots.
                //   German:  Slots 2-5, Slot 1, BaseItem
                //   French:  BaseItem, Slots 2-5, Slot 1
                //   Polish:  Slots 2-5, BaseItem, Slot 1
                //   Russian: Slots 2-5, BaseItem, Slot 1
                Action<string> append = (translation) => { if (!string.IsNullOrEmpty(translation)) { builder.Append(translation); if (!translation.EndsWith("-")) builder.Append(" "); } };
                // append skips empty parts, such as an absent slot 1 or base item, and adds no
                // space after a part ending in "-", so that part joins the next word. In German,
                // keys Modifier/Tech/T, M, BaseItem/B give the translations of M, T, B in that
                // order. A code with no case, including a null CurrentLanguageCode, appends
                // nothing and yields an empty string.
                switch (CurrentLanguageCode)
                {
		            case "de":
			            foreach (var translation in remainingPartTranslations) append(translation);
			            append(firstPartTranslation);
			            append(baseItemTranslation);
			            break;

		            case "fr":
                        append(baseItemTranslation);
			            foreach (var translation in remainingPartTranslations) append(translation);
                        append(firstPartTranslation);
			            break;

		            case "pl":
			            foreach (var translation in remainingPartTranslations) append(translation);
			            append(baseItemTranslation);
			            append(firstPartTranslation);
			            break;

		            case "ru":
			            foreach (var translation in remainingPartTranslations) append(translation);
                        append(baseItemTranslation);
                        append(firstPartTranslation);
                        break;
                }
            }

            // Removes the separator left after the last part.
            return builder.ToString().TrimEnd(' ');
        }

        /// <summary>
        /// Formats a hazard as a colored "Name:" label followed by its description. Both come from
        /// the Default table under Map/Hazard/&lt;condition&gt;/.
        /// </summary>
        public static string GetRoomConditionDescription(string condition)
        {
            var nameKey = string.Format("Map/Hazard/{0}/Name", condition);
            var descriptionKey = string.Format("Map/Hazard/{0}/Description", condition);
            return string.Format("<color=#a94976>{0}:</color> {1}",
                Localize.GetText(nameKey, Localize.TextTable.Default),
                Localize.GetText(descriptionKey, Localize.TextTable.Default));
        }
    }
}
