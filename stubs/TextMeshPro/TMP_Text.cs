// Stands in for TextMesh Pro's text components (TMP_Text, TextMeshProUGUI, TextMeshPro) with a plain fixed-width text measure.
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    [Flags]
    public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, Underline = 4, LowerCase = 8, UpperCase = 16, SmallCaps = 32, Strikethrough = 64, Superscript = 128, Subscript = 256, Highlight = 512 }

    public enum TextAlignmentOptions
    {
        TopLeft = 257, Top = 258, TopRight = 260, TopJustified = 264, TopFlush = 272, TopGeoAligned = 288,
        Left = 513, Center = 514, Right = 516, Justified = 520, Flush = 528, CenterGeoAligned = 544,
        BottomLeft = 1025, Bottom = 1026, BottomRight = 1028, BottomJustified = 1032, BottomFlush = 1040, BottomGeoAligned = 1056,
        BaselineLeft = 2049, Baseline = 2050, BaselineRight = 2052, BaselineJustified = 2056, BaselineFlush = 2064, BaselineGeoAligned = 2080,
        MidlineLeft = 4097, Midline = 4098, MidlineRight = 4100, MidlineJustified = 4104, MidlineFlush = 4112, MidlineGeoAligned = 4128,
        CaplineLeft = 8193, Capline = 8194, CaplineRight = 8196, CaplineJustified = 8200, CaplineFlush = 8208, CaplineGeoAligned = 8224,
        Converted = 65535
    }

    public struct TMP_LinkInfo
    {
        public TMP_Text textComponent;
        public int hashCode;
        public int linkIdFirstCharacterIndex, linkIdLength, linkTextfirstCharacterIndex, linkTextLength;
        internal string id;
        public string GetLinkID() => id ?? "";
    }

    public class TMP_TextInfo
    {
        public TMP_Text textComponent;
        public int characterCount, lineCount, linkCount;
        public TMP_LinkInfo[] linkInfo = new TMP_LinkInfo[0];
        public TMP_TextInfo(TMP_Text textComponent) { this.textComponent = textComponent; }
    }

    public abstract class TMP_Text : MaskableGraphic, ILayoutElement
    {
        // Plain text measure: each character is CharWidth × fontSize wide, each line LineHeight × fontSize tall.
        public const float CharWidth = 0.5f, LineHeight = 1.2f;
        static readonly Regex s_Tags = new Regex("<[^<>]*>");
        static readonly Regex s_Link = new Regex("<link=\"?([^\">]*)\"?>(.*?)</link>", RegexOptions.Singleline);

        [SerializeField] protected string m_text = "";
        [SerializeField] protected TMP_FontAsset m_fontAsset;
        [SerializeField] protected Material m_sharedMaterial;
        [SerializeField] protected float m_fontSize = 36, m_fontSizeMax = 72;
        [SerializeField] protected FontStyles m_fontStyle = FontStyles.Normal;
        [SerializeField] protected TextAlignmentOptions m_textAlignment = TextAlignmentOptions.TopLeft;
        [SerializeField] protected float m_lineSpacing;
        TMP_TextInfo m_textInfo;
        readonly List<Vector2> m_charPositions = new List<Vector2>();

        public virtual string text { get => m_text; set { if (m_text == value) return; m_text = value ?? ""; havePropertiesChanged = true; } }
        public TMP_FontAsset font { get => m_fontAsset; set { m_fontAsset = value; if (value != null) m_sharedMaterial = value.material; havePropertiesChanged = true; } }
        public virtual Material fontSharedMaterial { get => m_sharedMaterial != null ? m_sharedMaterial : m_fontAsset?.material; set { m_sharedMaterial = value; havePropertiesChanged = true; } }
        public float fontSize { get => m_fontSize; set { m_fontSize = value; havePropertiesChanged = true; } }
        public float fontSizeMax { get => m_fontSizeMax; set { m_fontSizeMax = value; havePropertiesChanged = true; } }
        public FontStyles fontStyle { get => m_fontStyle; set { m_fontStyle = value; havePropertiesChanged = true; } }
        public TextAlignmentOptions alignment { get => m_textAlignment; set => m_textAlignment = value; }
        public float lineSpacing { get => m_lineSpacing; set { m_lineSpacing = value; havePropertiesChanged = true; } }
        public float alpha { get => color.a; set { var c = color; c.a = value; color = c; } }
        public bool havePropertiesChanged { get; set; } = true;
        public int layoutPriority => 0;

        public TMP_TextInfo textInfo { get { Layout(); return m_textInfo; } }

        // The text as shown: tags removed, upper-cased by the UpperCase style.
        string GetParsedText()
        {
            // Any text between angle brackets is dropped as a tag here, while TMP_Text shows
            // brackets that do not form a rich-text tag it knows; SmallCaps leaves the case alone,
            // where TMP_Text shows small capitals.
            string s = s_Tags.Replace(m_text ?? "", "");
            if ((m_fontStyle & FontStyles.UpperCase) != 0) s = s.ToUpperInvariant();
            else if ((m_fontStyle & FontStyles.LowerCase) != 0) s = s.ToLowerInvariant();
            return s;
        }

        float CharW => m_fontSize * CharWidth;
        float LineH => m_fontSize * LineHeight + m_lineSpacing * 0.01f * m_fontSize;

        // Lines of the shown text, wrapped at width (0 or less: no wrapping).
        List<string> Lines(string shown, float width)
        {
            var lines = new List<string>();
            int perLine = width > 0 ? Mathf.Max(1, Mathf.FloorToInt(width / CharW)) : int.MaxValue;
            foreach (var raw in shown.Split('\n'))
            {
                string rest = raw;
                while (rest.Length > perLine)
                {
                    // A break at a space keeps the space at the end of the line, so every character keeps its index.
                    int cut = rest.LastIndexOf(' ', perLine);
                    cut = cut <= 0 ? perLine : cut + 1;
                    lines.Add(rest.Substring(0, cut));
                    rest = rest.Substring(cut);
                }
                lines.Add(rest);
            }
            return lines;
        }

        public Vector2 GetPreferredValues() => GetPreferredValues(m_text, 0, 0);
        public Vector2 GetPreferredValues(float width, float height) => GetPreferredValues(m_text, width, height);
        public Vector2 GetPreferredValues(string text, float width, float height)
        {
            string saved = m_text;
            m_text = text ?? "";
            var lines = Lines(GetParsedText(), width);
            m_text = saved;
            int longest = 0;
            foreach (var l in lines) longest = Math.Max(longest, l.TrimEnd(' ').Length);
            return new Vector2(longest * CharW, lines.Count * LineH);
        }

        public virtual float preferredWidth => GetPreferredValues().x;
        public virtual float preferredHeight => GetPreferredValues(RectWidth, 0).y;
        float RectWidth => rectTransform != null ? rectTransform.rect.width : 0;

        public Bounds textBounds
        {
            get
            {
                var size = GetPreferredValues(RectWidth, 0);
                Vector2 centre = rectTransform != null ? rectTransform.rect.center : Vector2.zero;
                return new Bounds(new Vector3(centre.x, centre.y, 0), new Vector3(size.x, size.y, 0));
            }
        }

        public void ForceMeshUpdate() { havePropertiesChanged = true; Layout(); }

        // Runs on each query, so the layout follows the text and the rect. Lays the shown characters out on the fixed grid from the top-left of the rect, and finds the links.
        void Layout()
        {
            havePropertiesChanged = false;
            if (m_textInfo == null || m_textInfo.textComponent != this) m_textInfo = new TMP_TextInfo(this);
            var info = m_textInfo;
            var shown = GetParsedText();
            var lines = Lines(shown, RectWidth);
            m_charPositions.Clear();
            // Alignment is ignored: every line starts at the rect's top-left, unlike TMP_Text,
            // which places lines by alignment.
            Vector2 origin = rectTransform != null ? new Vector2(rectTransform.rect.xMin, rectTransform.rect.yMax) : Vector2.zero;
            for (int li = 0; li < lines.Count; li++)
                for (int ci = 0; ci < lines[li].Length; ci++)
                    m_charPositions.Add(new Vector2(origin.x + ci * CharW, origin.y - li * LineH));
            // Line breaks take no character index here, so characterCount and the link indexes
            // skip them, while TMP_Text counts each line feed as a character.
            info.characterCount = m_charPositions.Count;
            info.lineCount = lines.Count;

            var links = new List<TMP_LinkInfo>();
            foreach (Match m in s_Link.Matches(m_text))
            {
                int before = s_Tags.Replace(m_text.Substring(0, m.Index), "").Replace("\n", "").Length;
                string linkText = s_Tags.Replace(m.Groups[2].Value, "").Replace("\n", "");
                links.Add(new TMP_LinkInfo
                {
                    textComponent = this, id = m.Groups[1].Value, hashCode = m.Groups[1].Value.GetHashCode(),
                    linkIdFirstCharacterIndex = m.Groups[1].Index, linkIdLength = m.Groups[1].Length,
                    linkTextfirstCharacterIndex = before, linkTextLength = linkText.Length,
                });
            }
            info.linkInfo = links.ToArray();
            info.linkCount = links.Count;
        }

        // The index of the laid-out character whose cell holds localPoint, or -1.
        internal int CharacterAt(Vector2 localPoint)
        {
            Layout();
            for (int i = 0; i < m_charPositions.Count; i++)
            {
                var p = m_charPositions[i];
                if (localPoint.x >= p.x && localPoint.x < p.x + CharW && localPoint.y <= p.y && localPoint.y > p.y - LineH) return i;
            }
            return -1;
        }
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TextMeshPro : TMP_Text
    {
        public float lineSpacingAdjustment { get => m_lineSpacing; set => lineSpacing = value; }
    }
}
