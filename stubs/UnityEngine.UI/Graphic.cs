// Stands in for UnityEngine.UI's Graphic, MaskableGraphic, Image, RawImage, Text and VertexHelper (state only, nothing drawn).
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class VertexHelper
    {
        public int currentVertCount { get; private set; }
        public void Clear() => currentVertCount = 0;
    }

    [RequireComponent(typeof(RectTransform))]
    public abstract class Graphic : UIBehaviour
    {
        [SerializeField] protected Material m_Material;
        [SerializeField] Color m_Color = Color.white;
        [SerializeField] bool m_RaycastTarget = true;

        public virtual Color color { get => m_Color; set => m_Color = value; }
        public virtual Material material { get => m_Material; set => m_Material = value; }
        public virtual bool raycastTarget { get => m_RaycastTarget; set => m_RaycastTarget = value; }
        public RectTransform rectTransform => transform as RectTransform;
        public Canvas canvas => GetComponentInParent<Canvas>();
        /// <summary>
        /// Unity's Graphic adds a quad over the rect here; this stub only clears, so no vertices
        /// are made.
        /// </summary>
        protected virtual void OnPopulateMesh(VertexHelper vh) => vh.Clear();
    }

    public abstract class MaskableGraphic : Graphic { }

    public class Image : MaskableGraphic
    {
        [SerializeField] Sprite m_Sprite;
        [SerializeField] float m_FillAmount = 1f;
        public Sprite sprite { get => m_Sprite; set => m_Sprite = value; }
        public float fillAmount { get => m_FillAmount; set => m_FillAmount = Mathf.Clamp01(value); }
    }

    public class RawImage : MaskableGraphic
    {
        [SerializeField] Texture m_Texture;
        public Texture texture { get => m_Texture; set => m_Texture = value; }
    }

    public class Text : MaskableGraphic, ILayoutElement
    {
        // Plain text measure: every character is this share of the font size wide, every line 1.2 × the size tall.
        public const float CharWidth = 0.5f, LineHeight = 1.2f;

        [SerializeField] protected string m_Text = "";
        [SerializeField] Font m_Font;
        [SerializeField] int m_FontSize = 14;
        [SerializeField] TextAnchor m_Alignment = TextAnchor.UpperLeft;
        [SerializeField] float m_LineSpacing = 1f;

        public virtual string text { get => m_Text; set => m_Text = value ?? ""; }
        public Font font { get => m_Font; set => m_Font = value; }
        public int fontSize { get => m_FontSize; set => m_FontSize = value; }
        public TextAnchor alignment { get => m_Alignment; set => m_Alignment = value; }
        public float lineSpacing { get => m_LineSpacing; set => m_LineSpacing = value; }
        public float pixelsPerUnit { get { var c = canvas; return c != null ? c.scaleFactor : 1f; } }

        public virtual float preferredWidth
        {
            // Unity measures width with the font's text generator; here it is the longest line's
            // length × font size × CharWidth, so "ab\ncde" at size 14 gives 3 × 14 × 0.5 = 21.
            get { float w = 0; foreach (var line in m_Text.Split('\n')) w = Mathf.Max(w, line.Length * m_FontSize * CharWidth); return w; }
        }
        public virtual float preferredHeight => m_Text.Split('\n').Length * m_FontSize * LineHeight * m_LineSpacing;
        public virtual int layoutPriority => 0;

        public TextGenerationSettings GetGenerationSettings(Vector2 extents)
        {
            return new TextGenerationSettings
            {
                generationExtents = extents, textAnchor = m_Alignment, font = m_Font, fontSize = m_FontSize,
                lineSpacing = m_LineSpacing, color = color, scaleFactor = pixelsPerUnit,
            };
        }
    }
}
