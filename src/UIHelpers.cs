/*
 * Static helpers that convert UI points and rectangles from world space, through screen pixels,
 * into the game's reference-resolution space, and that build rich-text strings for item, effect
 * and ability tooltips. The geometry methods share one path: find the Canvas on or below the
 * transform's root, and project with the canvas camera in ScreenSpaceCamera mode or with a null
 * camera otherwise. They then divide by Screen.width or Screen.height and multiply by
 * UIManager.ReferenceResolution. The text methods rely on Localize for translated formats and
 * plurals, and several of them route counts through Pluralize.
 */
using System;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;
using DG.Tweening;

namespace Derelicts {
    public static class UIHelpers {
        /// <summary>
        /// Width is the reference height times the main camera's aspect, so the height stays fixed
        /// and the width follows the screen. A reference height of 1080 at aspect 1.6 gives 1728 x
        /// 1080.
        /// </summary>
        public static Vector2 ScaledResolution() {
            return new Vector2(UIManager.ReferenceResolution.y * Camera.main.aspect, UIManager.ReferenceResolution.y);
        }

        /// <summary>
        /// Returns rt-local coordinates of a world point by first projecting that point to screen
        /// pixels.
        /// </summary>
        public static Vector2 WorldToLocalPoint(RectTransform rt, Vector3 point, Canvas canvas) {
            Vector2 localPos;
            // A canvas with a camera projects through that camera. Without one, the null-camera
            // path treats the world position's x and y as screen pixels, as an overlay canvas
            // expects.
            if(canvas.worldCamera != null) {
                Vector3 pp = canvas.worldCamera.WorldToScreenPoint(point);

                RectTransformUtility.ScreenPointToLocalPointInRectangle(
                    rt, (Vector2)pp, canvas.worldCamera, out localPos);
            } else {
                var pt = RectTransformUtility.WorldToScreenPoint(null, point);

                RectTransformUtility.ScreenPointToLocalPointInRectangle(
                    rt, pt, null, out localPos);
            }

            return localPos;
        }

        /// <summary>
        /// Works out how many whole cells fit in the grid's current on-screen size, measured in
        /// reference-resolution units rather than pixels.
        /// </summary>
        public static void CalculateGridLayoutDimensions(GridLayoutGroup grid, out int rows, out int columns, bool adjustPadding = false) {
            RectTransform rt = grid.GetComponent<RectTransform>();

            Vector3[] corners = new Vector3[4];
            // GetWorldCorners fills bottom-left, top-left, top-right and bottom-right in that
            // order. The code below reads index 1 and index 3, so screenBL holds the top-left
            // point and screenTR the bottom-right one.
            rt.GetWorldCorners(corners);

            // Requires a Canvas on the root or below it; when the root has none, the first one
            // found in its children is used.
            Canvas canvas = rt.root.GetComponent<Canvas>();
            if(canvas == null) {
                canvas = rt.root.GetComponentInChildren<Canvas>();
            }
            Vector3 screenBL, screenTR;
            if(canvas.renderMode == RenderMode.ScreenSpaceCamera) {
                Camera canvasCamera = canvas.worldCamera;
                screenBL = canvasCamera.WorldToScreenPoint(corners[1]);
                screenTR = canvasCamera.WorldToScreenPoint(corners[3]);
            } else { 
                screenBL = RectTransformUtility.WorldToScreenPoint(null, corners[1]);
                screenTR = RectTransformUtility.WorldToScreenPoint(null, corners[3]);
            }

            var refRosolution = UIManager.ReferenceResolution;
            // ppw is the reference height scaled by aspect, the same width ScaledResolution
            // returns.
            float ppw = refRosolution.y * Camera.main.aspect;
            
            // Each screen x is turned into a fraction of the screen and then into reference units,
            // so width and height do not depend on the real pixel size.
            float width = screenTR.x / Screen.width * ppw - screenBL.x / Screen.width * ppw;
            // This is the top-left y minus the bottom-right y, which is positive because screen y
            // grows upward.
            float height = screenBL.y / Screen.height * refRosolution.y - screenTR.y / Screen.height * refRosolution.y;

            // One spacing is added before dividing because n cells have only n-1 gaps. Height 500,
            // vertical padding 20, spacing 10 and cell height 100 give floor(490 / 110) = 4 rows.
            rows = Mathf.FloorToInt((height - grid.padding.vertical + grid.spacing.y) / (grid.cellSize.y + grid.spacing.y));
            float widthNoPadding = width - grid.padding.horizontal;
            columns = Mathf.FloorToInt((widthNoPadding + grid.spacing.x) / (grid.cellSize.x + grid.spacing.x));

            // Recalculate padding?
            if(adjustPadding) {
                // z is the width left over after the cells and their gaps. Width 500 with 4
                // columns of 100 and spacing 10 leaves 70, giving 35 on each side.
                float z = (width - columns * grid.cellSize.x) - (columns - 1) * grid.spacing.x;
                // The cast truncates z before the integer halving, so a leftover of 71 still
                // yields 35 per side.
                grid.padding.left = (int)z / 2;
                grid.padding.right = (int)z / 2;
            }
        }

        /// <summary>
        /// Extension that returns the rect's on-screen width and height in reference units, using
        /// the same scaling as CalculateGridLayoutDimensions.
        /// </summary>
        public static Vector2 GetRectTransformSize(this RectTransform rt) {
            Vector3[] corners = new Vector3[4];
            rt.GetWorldCorners(corners);

            Canvas canvas = rt.root.GetComponent<Canvas>();
            if(canvas == null) {
                canvas = rt.root.GetComponentInChildren<Canvas>();
            }
            Vector3 screenBL, screenTR;
            if(canvas.renderMode == RenderMode.ScreenSpaceCamera) {
                // Corners 0 and 2 are bottom-left and top-right, so both differences come out
                // positive.
                screenBL = canvas.worldCamera.WorldToScreenPoint(corners[0]);
                screenTR = canvas.worldCamera.WorldToScreenPoint(corners[2]);
            } else { 
                screenBL = RectTransformUtility.WorldToScreenPoint(null, corners[0]);
                screenTR = RectTransformUtility.WorldToScreenPoint(null, corners[2]);
            }

            var refRosolution = UIManager.ReferenceResolution;
            float ppw = refRosolution.y * Camera.main.aspect;
            
            float width = screenTR.x / Screen.width * ppw - screenBL.x / Screen.width * ppw;
            float height = screenTR.y / Screen.height * refRosolution.y - screenBL.y / Screen.height * refRosolution.y;
            return new Vector2(width, height);
        }

        /// <summary>
        /// Projects a point to screen pixels, and p is widened to a Vector3 with z 0. The Vector2
        /// return drops the projected depth.
        /// </summary>
        public static Vector2 PointToScreenPoint(Vector2 p, Canvas canvas) {
            Vector3 screen;
            if(canvas.renderMode == RenderMode.ScreenSpaceCamera) {
                screen = canvas.worldCamera.WorldToScreenPoint(p);
            } else {
                screen = RectTransformUtility.WorldToScreenPoint(null, p);
            }

            return screen;
        }

        // Transform a world point in the given canvas space to our reference resolution space
        public static Vector2 TransformPointToRectTransform(Vector3 p, RectTransform rt, Canvas canvas = null) {
            // An explicit canvas is used first, then the root's Canvas, then the first Canvas
            // below the root.
            if(canvas == null) {
                canvas = rt.root.GetComponent<Canvas>();
            }
            if(canvas == null) {
                canvas = rt.root.GetComponentInChildren<Canvas>();
            }

            Vector3 screen;
            if(canvas.renderMode == RenderMode.ScreenSpaceCamera) {
                screen = canvas.worldCamera.WorldToScreenPoint(p);
            } else {
                screen = RectTransformUtility.WorldToScreenPoint(null, p);
            }

            var refRosolution = UIManager.ReferenceResolution;
            float ppw = refRosolution.y * Camera.main.aspect;
            
            // Unlike the Rect helpers below, x is scaled to the aspect-based width ppw. With
            // reference height 1080, aspect 1.6 and a 1280-pixel-wide screen, screen x 640 maps to
            // 864.
            var converted = new Vector2(screen.x / Screen.width * ppw, screen.y / Screen.height * refRosolution.y);
            return converted;
        }

        /// <summary>
        /// Maps a rect given in rt's local space to reference-resolution space, with y measured
        /// from the bottom of the screen.
        /// </summary>
        public static Rect TransformRectToReferenceResolution(Rect rect, RectTransform rt, Canvas canvas = null) {
            if(canvas == null) {
                canvas = rt.root.GetComponent<Canvas>();
            }
            if(canvas == null) {
                canvas = rt.root.GetComponentInChildren<Canvas>();
            }

            Rect converted = new Rect(rect);

            // bl pairs the left edge with y plus height, and tr pairs the right edge with y. After
            // projection, the result's y comes from tr and its height from bl.y minus tr.y.
            Vector2 bl = new Vector2(converted.x, converted.y + converted.height);
            Vector2 tr = new Vector2(converted.x + converted.width, converted.y);

            // TransformPoint takes local units to world space before the projection.
            bl = rt.TransformPoint(bl);
            tr = rt.TransformPoint(tr);

            if(canvas.renderMode == RenderMode.ScreenSpaceCamera) {
                bl = canvas.worldCamera.WorldToScreenPoint(bl);
                tr = canvas.worldCamera.WorldToScreenPoint(tr);
            } else {
                bl = RectTransformUtility.WorldToScreenPoint(null, bl);
                tr = RectTransformUtility.WorldToScreenPoint(null, tr);
            }

            var refRosolution = UIManager.ReferenceResolution;

            // Horizontal values are scaled by the reference width itself rather than by the
            // aspect-based width used in TransformPointToRectTransform. The two agree only when
            // the screen's aspect matches the reference resolution.
            converted.x = bl.x / Screen.width * refRosolution.x;
            converted.y = tr.y / Screen.height * refRosolution.y;
            converted.width = (tr.x - bl.x) / Screen.width * refRosolution.x;
            converted.height = (bl.y - tr.y) / Screen.height * refRosolution.y;

            return converted;
        }

        /// <summary>
        /// Returns rt's own bounds in reference-resolution space: x from its left edge and y from
        /// its bottom edge, both measured from the screen's lower-left.
        /// </summary>
        public static Rect RectTransformToReferenceResolution(RectTransform rt, Canvas canvas = null) {
            if(canvas == null) {
                canvas = rt.root.GetComponent<Canvas>();
            }
            if(canvas == null) {
                canvas = rt.root.GetComponentInChildren<Canvas>();
            }

            Rect r = new Rect();

            Vector3[] corners = new Vector3[4];
            rt.GetWorldCorners(corners);

            Vector3 screenBL, screenTR;
            if(canvas.renderMode == RenderMode.ScreenSpaceCamera) {
                // Corner 1 is top-left and corner 3 bottom-right, so screenTR.y is the bottom edge
                // used for r.y, and screenBL.y minus it gives the height.
                screenBL = canvas.worldCamera.WorldToScreenPoint(corners[1]);
                screenTR = canvas.worldCamera.WorldToScreenPoint(corners[3]);
            } else {
                screenBL = RectTransformUtility.WorldToScreenPoint(null, corners[1]);
                screenTR = RectTransformUtility.WorldToScreenPoint(null, corners[3]);
            }

            var refRosolution = UIManager.ReferenceResolution;

            r.x = screenBL.x / Screen.width * refRosolution.x;
            r.y = screenTR.y / Screen.height * refRosolution.y;
            r.width = (screenTR.x - screenBL.x) / Screen.width * refRosolution.x;
            r.height = (screenBL.y - screenTR.y) / Screen.height * refRosolution.y;

            return r;
        }

        /// <summary>
        /// Fills a stat format in two passes. First each $(n:word) token becomes a pluralized count
        /// of that word, then {n} placeholders are filled by String.Format with the same rounded
        /// values.
        /// </summary>
        public static string ExpandStatText(string format, float[] values) {
            string text = format;
            // The index group matches a single digit, so tokens can address values 0 to 9. An
            // index past the end of the array throws.
            text = new Regex(@"\$\((?<index>\d):(?<singular>[^)]*)\)").Replace(text, m => {
                // For "Lasts $(1:turn), deals {0}" with values {4.6, 2}, the token becomes
                // Pluralize(2, "turn"), and {0} is then filled with Stats.RoundToInt(4.6).
                int index = int.Parse(m.Groups["index"].Value);
                return Pluralize(Stats.RoundToInt(values[index]), m.Groups["singular"].Value);
            });
            // Values are rounded and turned into strings before formatting, so the placeholders
            // show whole numbers.
            var roundedValues = values.Select(v => Stats.RoundToInt(v).ToString()).ToArray();
            text = String.Format(text, roundedValues);
            return text;
        }

        /// <summary>
        /// Builds item tooltip text: equipment gets its colored title line first, then every item
        /// gets its description. Equipment with card replacements also gets one localized line per
        /// replaced pair, followed by a blank line.
        /// </summary>
        public static string GetItemDetailsText(InventoryItem item) {
            StringBuilder sb = new StringBuilder();

            if(item.IsEquipment) {
                sb.Append(GetLocalizedItemTitle(item));
            }

            sb.Append(item.Description);

            // Get any card replacement properties
            if(item.IsEquipment) {
                var rep = item.GetProperty<ReplaceCardsProperty>(false);
                if(rep != null && rep.ReplaceCards.Count > 0) {
                    sb.Append("\n");
                    foreach(var replaceCard in rep.ReplaceCards) {
                        var card1 = Card.GetCardName(replaceCard.cardId1);
                        var card2 = Card.GetCardName(replaceCard.cardId2);

                        // The Inventory/ChangeCardFormat text receives the first card's name as
                        // {0} and the second card's name as {1}.
                        sb.Append(string.Format(Localize.GetText("Inventory/ChangeCardFormat"), card1, card2));
                        sb.Append("\n");
                    }
                    sb.Append("\n");
                }
            }

            return sb.ToString();
        }

        public static string GetLocalizedItemTitle(InventoryItem item) {
            string code = Localize.CurrentLanguageCode;

            // Special case for languages where character levels come before they type of item
            if(code == "de" || code == "es" || code == "fr") {
                string modText = item.IsCore ? "" : string.Format("{0} ", Localize.GetText("Inventory/Mod"));
                string levelText = string.Format(Localize.GetText("Character/LevelFormat"), item.Level);
                // Both branches wrap the title in one color tag and end with a newline, so
                // GetItemDetailsText can append the description straight after it.
                return string.Format("<color=#a94976>{0}{1} {2}</color>\n", 
                    modText, item.EquipmentType.Entry.LocalizedName, levelText);
            } else {
                return string.Format("<color=#a94976>{0} {1} {2} {3}</color>\n", 
                    Localize.GetText("Character/Level"), item.Level, item.EquipmentType.Entry.LocalizedName, item.IsCore ? "" : Localize.GetText("Inventory/Mod"));
            }
        }

        /// <summary>
        /// Renders one line for a UnitEffect or StatModifier, prefixed by the source's localized
        /// description unless that source equals skipSource or has no description. Any other effect
        /// type, or a hidden one, gives an empty string.
        /// </summary>
        public static string GetEffectDetailsText(ITickEffect effect, IModifierSource skipSource = null) {
            StringBuilder sb = new StringBuilder();
            if(effect is UnitEffect) {
                UnitEffect ue = (UnitEffect)effect;
                // A unit effect is listed only when it has both a description and a status icon.
                if(!string.IsNullOrEmpty(ue.description) && ue.iconType != StatusIconType.None) {
                    if(ModifierSourceExtensions.IsEqual(ue.Source, skipSource) || string.IsNullOrEmpty(ue.Source.LocalizedDescription)) {
                        sb.Append(ue.description);
                    } else {
                        sb.Append(string.Format("{0}: <color=#768fac>{1}</color>", ue.Source.LocalizedDescription, ue.description));
                    }
                    // A TurnsLeft of -1 suppresses the turn count. Any other value is passed to
                    // Pluralize as at least 1, so 0 is shown as 1.
                    if(ue.TurnsLeft != -1) {
                        var num = Mathf.Max(ue.TurnsLeft, 1);
                        sb.Append(string.Format(" ({0})", Pluralize( num, "turn")));
                    }
                    sb.Append("\n");
                }
            } else if(effect is StatModifier) {
                StatModifier sm = (StatModifier)effect;
                // Either hide flag keeps the modifier out of the text.
                if((sm.Flags & StatModifierFlags.HideDescription) == 0 &&
                    (sm.Flags & StatModifierFlags.HideIcon) == 0) {
                    if(ModifierSourceExtensions.IsEqual(sm.Source, skipSource) || string.IsNullOrEmpty(sm.Source.LocalizedDescription)) {
                        // The modifier itself is formatted here, so its ToString supplies the
                        // text.
                        sb.Append(string.Format("{0}", sm));
                    } else {
                        sb.Append(string.Format("{0}: <color=#768fac>{1}</color>", sm.Source.LocalizedDescription, sm));
                    }
                    if(sm.TurnsLeft != -1) {
                        var num = Mathf.Max(sm.TurnsLeft, 1);
                        sb.Append(string.Format(" ({0})", Pluralize( num, "turn")));
                    }
                    sb.Append("\n");
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Builds the ability tooltip: a colored block with the class-specific header and, when
        /// rank is above 0, a rank line. The description for that rank follows, outside the color
        /// tag.
        /// </summary>
        public static string GetAbilityDetailsText(CharacterAbility ability, int rank, bool nextRank, bool showNumberOfCards = false) {
            StringBuilder sb = new StringBuilder();
            sb.Append("<color=#a94976>");
            // The header format is looked up by the ability tree's class name and receives the
            // ability level as {0}.
            string formatString = Localize.GetText(string.Format("Ability/DescriptionFormat/{0}", ability.Tree.Entry.ClassName));
            sb.Append(string.Format(formatString, ability.Level));
            sb.Append("\n");
            if(rank > 0) {
                string rankText = Localize.GetText(nextRank ? "Ability/NextRank" : "Ability/Rank");
                // Produces text such as "Rank: 2/3", using the next-rank label when nextRank is
                // set.
                sb.Append(string.Format("{0}: {1}/{2}", rankText, rank, ability.NumberOfRanks));

                // The card count is appended only when it is requested and nonzero.
                if(showNumberOfCards && ability.GetNumberOfCards(rank) > 0) {
                    sb.Append(string.Format("   {0}", Pluralize(ability.GetNumberOfCards(rank), "card")));
                }

                sb.Append("\n");
            }
            sb.Append("\n</color>");
            sb.Append(ability.GetDescription(rank));
            return sb.ToString();
        }

        /// <summary>
        /// Sets the name text and, if the label has a LocalizedTMP, lets it pick the font for
        /// languageCode.
        /// </summary>
        public static void SetCharacterName(TMPro.TextMeshProUGUI text, string name, string languageCode = null) {
            text.text = name;
            LocalizedTMP ltmp = text.GetComponent<LocalizedTMP>();
            if(ltmp != null) {
                ltmp.SetFont(languageCode);
            }
        }

        /// <summary>
        /// Wraps the character name in a TextMeshPro font tag chosen from the character's original
        /// language, so the name keeps that language's font inside other text.
        /// </summary>
        public static string GetCharacterNameWithFontTags(Character character, LanguageFontType fontType = LanguageFontType.Exo) {
            LanguageFontMaterials lfm = Localize.GetFont(fontType, character.OriginalLanguageCode);
            return string.Format("<font=\"{0}\">{1}</font>", lfm.font.name, character.Name);
        }

        public static string GetTextWithFontTags(string text, string languageCode, LanguageFontType fontType = LanguageFontType.Exo) {
            LanguageFontMaterials lfm = Localize.GetFont(fontType, languageCode);
            return string.Format("<font=\"{0}\">{1}</font>", lfm.font.name, text);
        }

        /// <summary>
        /// Returns the number followed by the plural form from Localize.Plural. caps upper-cases
        /// only the word, so Pluralize(3, "card", true) still starts with "3 ".
        /// </summary>
        public static string Pluralize(int number, string text, bool caps = false) {
            string plural = Localize.Plural(text, number);
            if(caps) {
                plural = plural.ToUpper();
            }
            return string.Format("{0} {1}", number, plural);
        }

        /// <summary>
        /// Extension that wraps text in a rich-text color tag. color is a hex string given without
        /// the leading #, since the format adds it.
        /// </summary>
        public static string Colorize(this string text, string color) {
            return string.Format("<color=#{0}>{1}</color>", color, text);
        }
    }
}
