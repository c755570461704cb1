/*
 * Asks a ScrollController to bring this element into view when it gains selection, but not while
 * the pointer is over it, so hovering with the mouse does not trigger auto-scrolling. Pointer
 * enter and exit track that state.
 */
using UnityEngine.EventSystems;

namespace Derelicts
{
    public class ScrollButton : UnityEngine.MonoBehaviour, ISelectHandler, IPointerEnterHandler, IPointerExitHandler
    {
        public ScrollController controller;

        private bool _mouseOver;

        public void OnSelect(BaseEventData eventData)
        {
            if(! _mouseOver)
            {
                if(controller != null)
                    controller.ScrollTo(GetComponent<UnityEngine.RectTransform>());
            }
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            _mouseOver = true;
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            _mouseOver = false;
        }
    }
}
