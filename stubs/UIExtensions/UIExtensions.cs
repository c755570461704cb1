// Stands in for Unity UI Extensions' ShineEffector and UIFlippable (mirrors a graphic; kept as flags, nothing drawn).
using UnityEngine.EventSystems;

namespace UnityEngine.UI.Extensions
{
    public class ShineEffector : MonoBehaviour
    {
        [SerializeField] float yOffset = -0.5f;
        public float YOffset { get => yOffset; set => yOffset = value; }
    }
}

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    public class UIFlippable : UIBehaviour
    {
        [SerializeField] bool m_Horizontal;
        [SerializeField] bool m_Vertical;
        public bool Horizontal { get => m_Horizontal; set => m_Horizontal = value; }
        public bool Vertical { get => m_Vertical; set => m_Vertical = value; }
    }
}
