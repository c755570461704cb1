// Stands in for UnityEngine.UI's layout components (groups, LayoutElement, LayoutUtility): settings kept, preferred sizes summed.
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public interface ILayoutElement
    {
        float preferredWidth { get; }
        float preferredHeight { get; }
        int layoutPriority { get; }
    }

    [RequireComponent(typeof(RectTransform))]
    public class LayoutElement : UIBehaviour, ILayoutElement
    {
        [SerializeField] bool m_IgnoreLayout;
        [SerializeField] float m_PreferredWidth = -1, m_PreferredHeight = -1;
        [SerializeField] int m_LayoutPriority = 1;
        public bool ignoreLayout { get => m_IgnoreLayout; set => m_IgnoreLayout = value; }
        public float preferredWidth { get => m_PreferredWidth; set => m_PreferredWidth = value; }
        public float preferredHeight { get => m_PreferredHeight; set => m_PreferredHeight = value; }
        public int layoutPriority { get => m_LayoutPriority; set => m_LayoutPriority = value; }
    }

    [RequireComponent(typeof(RectTransform))]
    public abstract class LayoutGroup : UIBehaviour, ILayoutElement
    {
        [SerializeField] protected RectOffset m_Padding = new RectOffset();
        [SerializeField] protected TextAnchor m_ChildAlignment = TextAnchor.UpperLeft;
        public RectOffset padding { get => m_Padding; set => m_Padding = value; }
        public TextAnchor childAlignment { get => m_ChildAlignment; set => m_ChildAlignment = value; }
        public virtual int layoutPriority => 0;
        public abstract float preferredWidth { get; }
        public abstract float preferredHeight { get; }

        // The active children that take part in the layout.
        protected List<RectTransform> rectChildren
        {
            get
            {
                var list = new List<RectTransform>();
                for (int i = 0; i < transform.childCount; i++)
                {
                    var rt = transform.GetChild(i) as RectTransform;
                    if (rt == null || !rt.gameObject.activeInHierarchy) continue;
                    var le = rt.GetComponent<LayoutElement>();
                    if (le == null || !le.ignoreLayout) list.Add(rt);
                }
                return list;
            }
        }
    }

    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        [SerializeField] protected float m_Spacing;
        public float spacing { get => m_Spacing; set => m_Spacing = value; }

        // Along the axis the children's sizes and spacings add up; across it the largest child counts.
        protected float Preferred(bool alongAxis, bool horizontal)
        {
            var children = rectChildren;
            float total = 0;
            foreach (var c in children)
            {
                // This stub always counts each child's preferred size, where Unity's group may use
                // the child's current rect size when it does not control child size; widths 30 and
                // 50 with spacing 10 and horizontal padding 4 give 30 + 50 + 10 + 4 = 94.
                float size = horizontal ? LayoutUtility.GetPreferredWidth(c) : LayoutUtility.GetPreferredHeight(c);
                total = alongAxis ? total + size : Mathf.Max(total, size);
            }
            if (alongAxis && children.Count > 1) total += m_Spacing * (children.Count - 1);
            return total + (horizontal ? m_Padding.horizontal : m_Padding.vertical);
        }
    }

    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
        public override float preferredWidth => Preferred(true, true);
        public override float preferredHeight => Preferred(false, false);
    }

    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
        public override float preferredWidth => Preferred(false, true);
        public override float preferredHeight => Preferred(true, false);
    }

    public class GridLayoutGroup : LayoutGroup
    {
        public enum Constraint { Flexible, FixedColumnCount, FixedRowCount }
        [SerializeField] Vector2 m_CellSize = new Vector2(100, 100);
        [SerializeField] Vector2 m_Spacing = Vector2.zero;
        [SerializeField] Constraint m_Constraint = Constraint.Flexible;
        [SerializeField] int m_ConstraintCount = 2;
        public Vector2 cellSize { get => m_CellSize; set => m_CellSize = value; }
        public Vector2 spacing { get => m_Spacing; set => m_Spacing = value; }
        public int constraintCount { get => m_ConstraintCount; set => m_ConstraintCount = Mathf.Max(1, value); }

        int Columns(int n) => m_Constraint == Constraint.FixedColumnCount ? m_ConstraintCount
            : m_Constraint == Constraint.FixedRowCount ? Mathf.CeilToInt(n / (float)m_ConstraintCount) : Mathf.CeilToInt(Mathf.Sqrt(n));
        public override float preferredWidth
        {
            get { int n = rectChildren.Count, c = Mathf.Max(1, Columns(n)); return m_Padding.horizontal + c * m_CellSize.x + (c - 1) * m_Spacing.x; }
        }
        public override float preferredHeight
        {
            // Unity takes the flexible row count from the group's current width; this stub divides
            // by the preferred column count instead, so 5 children give ceil(√5) = 3 columns and 2
            // rows.
            get { int n = rectChildren.Count, r = Mathf.Max(1, Mathf.CeilToInt(n / (float)Mathf.Max(1, Columns(n)))); return m_Padding.vertical + r * m_CellSize.y + (r - 1) * m_Spacing.y; }
        }
    }

    public static class LayoutUtility
    {
        // The value of the highest-priority layout element that sets one (a negative value sets none).
        static float Get(RectTransform rect, System.Func<ILayoutElement, float> pick)
        {
            if (rect == null) return 0;
            float value = 0;
            int priority = int.MinValue;
            foreach (var c in rect.GetComponents<Component>())
            {
                if (!(c is ILayoutElement e) || (c is Behaviour b && !b.isActiveAndEnabled)) continue;
                float v = pick(e);
                if (v < 0) continue;
                if (e.layoutPriority > priority) { priority = e.layoutPriority; value = v; }
                else if (e.layoutPriority == priority && v > value) value = v;
            }
            return value;
        }

        /// <summary>
        /// Unity returns the larger of the min and preferred size; this stub has no min size.
        /// </summary>
        public static float GetPreferredWidth(RectTransform rect) => Get(rect, e => e.preferredWidth);
        public static float GetPreferredHeight(RectTransform rect) => Get(rect, e => e.preferredHeight);
    }
}
