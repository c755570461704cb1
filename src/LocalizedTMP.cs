/*
 * Keeps a TextMeshPro label in step with the current language. Awake records which TextMeshPro
 * component is present and classifies its font and material by name. Start then applies the
 * matching language font and the localized text, and each language change repeats both steps. The
 * font category picks the font set from Localize.GetFont, and the material category picks which
 * material of that set to use. Text lookup uses fieldName as its key and only works on the UI
 * variant, while fonts are swapped on either variant.
 */
using TMPro;
using PixelCrushers.DialogueSystem;
using UnityEngine;
using Derelicts;
using System;
using System.Linq;

namespace Derelicts
{
    public class LocalizedTMP : MonoBehaviour
    {
        /// <summary>
        /// Key into the text table; when the lookup comes back empty, this key itself is shown.
        /// </summary>
        [LocalizedText] public string fieldName;
        public LocalizedTextTable localizedTextTable;
        /// <summary>
        /// When set, its name decides the font category instead of the component's current font.
        /// </summary>
        public TMP_FontAsset forceOriginalFont;

        TextMeshProUGUI _tmpUI;
        TextMeshPro _tmp;
        LanguageFontType _fontType;
        FontMaterialType _materialType;
        /// <summary>
        /// Last language code passed to SetFont. Start reapplies it, while a language change always
        /// calls SetFont with no override.
        /// </summary>
        string _overrideLanguageCode;

        void Awake()
        {
            TMP_FontAsset font = null;
            Material material = null;
            // The UI component is checked first, so an object that has both uses the UI one and
            // _tmp stays null.
            _tmpUI = GetComponent<TextMeshProUGUI>();
            if (_tmpUI != null)
            {
                font = _tmpUI.font;
                material = _tmpUI.fontSharedMaterial;
            }
            else
            {
                _tmp = GetComponent<TextMeshPro>();
                if (_tmp != null)
                {
                    font = _tmp.font;
                    material = _tmp.fontSharedMaterial;
                }
            }
            // Without either component, font and material stay null and setup stops. SetFont and
            // LocalizeText then find no component and change nothing.
            if (font == null || material == null)
            {
                Debug.LogError("LocalizedTMP couldn't find component: " + gameObject.name);
                return;
            }
            
            if (forceOriginalFont != null) font = forceOriginalFont;

            _overrideLanguageCode = "";
            // The prefix tests run in order and are case-sensitive, so a font name starting with
            // "KomikaTitle" does not match "KOMIKAX". A name that matches none of them leaves
            // _fontType unchanged.
            if (font.name.StartsWith("Exo")) _fontType = LanguageFontType.Exo;
            else if (font.name.StartsWith("KOMIKAX")) _fontType = LanguageFontType.Komika;
            else if (font.name.StartsWith("KomikaTitle")) _fontType = LanguageFontType.KomikaTitle;
            else if (font.name.StartsWith("Action")) _fontType = LanguageFontType.ActionMan;
            else if (font.name.StartsWith("HEAVY")) _fontType = LanguageFontType.Heavyweight;

            // The first matching substring decides, so a material whose name contains both "Active
            // Glow" and "Outline" counts as ActiveGlow. Any name with none of these substrings is
            // Normal.
            if (material.name.Contains("Active Glow")) _materialType = FontMaterialType.ActiveGlow;
            else if (material.name.Contains("Hover")) _materialType = FontMaterialType.Hover;
            else if (material.name.Contains("Outline")) _materialType = FontMaterialType.Outline;
            else if (material.name.Contains("Soft Mask")) _materialType = FontMaterialType.SoftMask;
            else _materialType = FontMaterialType.Normal;
        }

        void Start()
        {
            SetFont(_overrideLanguageCode);
            LocalizeText();

            // Subscribed in Start and removed in OnDestroy, so the label still follows language
            // changes while it is disabled. The controller event, by contrast, is tied to OnEnable
            // and OnDisable.
            Events.OnLanguageChanged += OnLanguageChanged;
        }

        void OnEnable()
        {
            // HasInstance keeps the handler from being added or removed when no InputManager
            // exists.
            if (InputManager.HasInstance) InputManager.Instance.onControllerChanged += OnControllerChanged;
        }

        void OnDisable()
        {
            if (InputManager.HasInstance) InputManager.Instance.onControllerChanged -= OnControllerChanged;
        }

        void OnDestroy()
        {
            Events.OnLanguageChanged -= OnLanguageChanged;
        }

        void OnLanguageChanged(string languageCode)
        {
            SetFont();
            LocalizeText();
        }

        void OnControllerChanged(bool isController)
        {
            // Flags the component so TextMeshPro rebuilds its text on a later update, without
            // changing the string.
            if (_tmpUI != null) _tmpUI.havePropertiesChanged = true;
            if (_tmp != null) _tmp.havePropertiesChanged = true;
        }

        public void SetFont(string overrideLanguageCode = null)
        {
            _overrideLanguageCode = overrideLanguageCode;
            // GetFont is asked for the font and material set of this font category, with the
            // override code passed along.
            var fonts = Localize.GetFont(_fontType, overrideLanguageCode);
            if (_tmpUI != null)
            {
                SetTMPUIFont(_tmpUI, fonts);
            }
            else if (_tmp != null)
            {
                SetTMPFont(_tmp, fonts);
            }
        }

        private void SetTMPUIFont(TextMeshProUGUI tmpUI, LanguageFontMaterials materials)
        {
            tmpUI.font = materials.font;
            switch (_materialType)
            {
                case FontMaterialType.Normal: tmpUI.fontSharedMaterial = materials.normalMaterial; break;
                case FontMaterialType.ActiveGlow: tmpUI.fontSharedMaterial = materials.activeGlowMaterial; break;
                case FontMaterialType.Hover: tmpUI.fontSharedMaterial = materials.hoverMaterial; break;
                case FontMaterialType.Outline: tmpUI.fontSharedMaterial = materials.outlineMaterial; break;
                case FontMaterialType.SoftMask: tmpUI.fontSharedMaterial = materials.softMaskMaterial; break;
            }

            // ActionMan always takes the active font set's size and line spacing, and forces upper
            // case by OR-ing the flag into the existing style. The Komika sizes apply only when
            // they are above 0, so a 0 keeps the size already set on the component.
            if (_fontType == LanguageFontType.ActionMan)
            {
                tmpUI.fontSize = Localize.ActiveFonts.actionManSize;
                tmpUI.lineSpacing = Localize.ActiveFonts.actionManLineSpacing;
                tmpUI.fontStyle |= FontStyles.UpperCase;
            }
            else if (_fontType == LanguageFontType.Komika)
            {
                if (Localize.ActiveFonts.komikaSize > 0) tmpUI.fontSize = Localize.ActiveFonts.komikaSize;
            }
            else if (_fontType == LanguageFontType.KomikaTitle)
            {
                if (Localize.ActiveFonts.komikaTitleSize > 0) tmpUI.fontSize = Localize.ActiveFonts.komikaTitleSize;
            }
            // Rebuilds the mesh now, so the new font and size show without waiting for the next
            // update.
            tmpUI.ForceMeshUpdate();
        }

        private void SetTMPFont(TextMeshPro tmp, LanguageFontMaterials materials)
        {
            tmp.font = materials.font;
            switch (_materialType)
            {
                case FontMaterialType.Normal: tmp.fontSharedMaterial = materials.normalMaterial; break;
                case FontMaterialType.ActiveGlow: tmp.fontSharedMaterial = materials.activeGlowMaterial; break;
                case FontMaterialType.Hover: tmp.fontSharedMaterial = materials.hoverMaterial; break;
                case FontMaterialType.Outline: tmp.fontSharedMaterial = materials.outlineMaterial; break;
                case FontMaterialType.SoftMask: tmp.fontSharedMaterial = materials.softMaskMaterial; break;
            }

            if (_fontType == LanguageFontType.ActionMan)
            {
                tmp.fontSize = Localize.ActiveFonts.actionManSize;
                // On the world-space component, the configured spacing goes to
                // lineSpacingAdjustment instead of lineSpacing.
                tmp.lineSpacingAdjustment = Localize.ActiveFonts.actionManLineSpacing;
                tmp.fontStyle |= FontStyles.UpperCase;
            }
            else if (_fontType == LanguageFontType.Komika)
            {
                if (Localize.ActiveFonts.komikaSize > 0) tmp.fontSize = Localize.ActiveFonts.komikaSize;
            }
            else if (_fontType == LanguageFontType.KomikaTitle)
            {
                if (Localize.ActiveFonts.komikaTitleSize > 0) tmp.fontSize = Localize.ActiveFonts.komikaTitleSize;
            }
            tmp.ForceMeshUpdate();
        }

        void LocalizeText()
        {
            if (string.IsNullOrEmpty(fieldName)) return;

            // Skips the lookup until the Dialogue System reports a language, which leaves the text
            // untouched.
            if (string.IsNullOrEmpty(PixelCrushers.DialogueSystem.Localization.Language))
            {
                return;
            }

            // A table assigned on the component wins over the default table from Localize.
            var table = (localizedTextTable != null) ? localizedTextTable : Localize.GetTable(Localize.TextTable.Default);

            if (table == null)
            {
                return;
            }

            // Only the UI variant gets text; a world-space TextMeshPro keeps its authored text and
            // only has its font swapped.
            if (_tmpUI == null) return;

            var localizedString = table[fieldName];
            _tmpUI.text = string.IsNullOrEmpty(localizedString) ? fieldName : localizedString;
        }
    }
}
