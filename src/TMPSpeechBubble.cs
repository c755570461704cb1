/*
 * Lays out a TextMeshPro speech bubble in steps. SetText anchors and aligns the layout child, sets
 * the text, colour and padding, and hides the bubble. FinalizeLayout reads the frame size,
 * positions the layout and places or hides the optional tail. Show then reveals the bubble. Awake
 * expects this child tree: child 0 is the layout, its first child is the framed background, and
 * that frame's first child is the text; a second root child, if present, is the tail. _alignment
 * is set by SetText and read by the tail methods, so SetText must run before them.
 */
using UnityEngine.UI;
using UnityEngine;
using DG.Tweening;
using TMPro;


namespace Derelicts
{
    public class TMPSpeechBubble : MonoBehaviour
    {
        public bool flipVertical;

        RectTransform _layoutRT;
        RectTransform _frameRT;
        TextMeshProUGUI _text;
        Image _bg;
        Image _tail;
        /// <summary>
        /// Saved by SetText so SetTailPosition and FinalizeLayout can tell which side the tail goes
        /// on.
        /// </summary>
        TextAnchor _alignment;

        public Vector2 Margins { get; set; }

        void Awake()
        {
            _layoutRT = transform.GetChild(0) as RectTransform;
            _frameRT = _layoutRT.GetChild(0) as RectTransform;
            _bg = _frameRT.GetComponent<Image>();
            _text = _frameRT.GetChild(0).GetComponent<TextMeshProUGUI>();

            // The tail is optional. Without a second child, _tail stays null and FinalizeLayout
            // returns without placing a tail.
            if (transform.childCount > 1)
            {
                _tail = transform.GetChild(1).GetComponent<Image>();
            }
        }

        public void SetMaxWidth(float width)
        {
        }

        public void SetText(string text, TextAnchor alignment, Color bgColor, bool dontTouchAnchors = false)
        {
            GetComponent<CanvasGroup>().alpha = 0;

            _alignment = alignment;

            if (!dontTouchAnchors)
            {
                // All anchors sit on the top edge. A flipped bubble pivots on its top (y = 1), an
                // unflipped one on its bottom (y = 0).
                float y = flipVertical ? 1 : 0;
                // An alignment other than these three leaves anchorMin as it was, but the copy
                // below still runs.
                switch (alignment)
                {
                    case TextAnchor.MiddleLeft:
                        _layoutRT.anchorMin = new Vector2(0, 1);
                        _layoutRT.pivot = new Vector2(0, y);
                        break;

                    case TextAnchor.MiddleCenter:
                        _layoutRT.anchorMin = new Vector2(0.5f, 1);
                        _layoutRT.pivot = new Vector2(0.5f, y);
                        break;

                    case TextAnchor.MiddleRight:
                        _layoutRT.anchorMin = new Vector2(1, 1);
                        _layoutRT.pivot = new Vector2(1, y);
                        break;
                }

                // Copying anchorMin into anchorMax makes a point anchor, so sizeDelta is the
                // layout's actual size.
                _layoutRT.anchorMax = _layoutRT.anchorMin;
            }

            // The text is always shown in upper case.
            _text.text = text.ToUpper();
            _text.alignment = TextAlignmentOptions.MidlineGeoAligned;
            _bg.color = bgColor;

            VerticalLayoutGroup frameLayoutGroup = _frameRT.GetComponent<VerticalLayoutGroup>();
            // The same alignment is passed to both layout groups so the frame and the text line up
            // on the same side.
            frameLayoutGroup.childAlignment = alignment;

            VerticalLayoutGroup layoutGroup = _layoutRT.GetComponent<VerticalLayoutGroup>();
            layoutGroup.childAlignment = alignment;
            // Total padding of the outer layout group per axis, for example (20, 10) for
            // 10/10/5/5.
            Margins = new Vector2(layoutGroup.padding.left + layoutGroup.padding.right, layoutGroup.padding.top + layoutGroup.padding.bottom);
        }

        /// <summary>
        /// Places the tail at tailX times the frame width, measured from the anchored bottom
        /// corner. Left-aligned bubbles use the bottom-left corner and move right; others use
        /// bottom-right and move left. For example, tailX 0.25 with a frame 200 wide gives x = 50
        /// or -50. _tail must not be null here.
        /// </summary>
        public void SetTailPosition(float tailX)
        {
            Vector2 newFrameSize = _frameRT.sizeDelta;

            RectTransform tailRT = _tail.transform as RectTransform;
            Vector2 tailSize = tailRT.sizeDelta;

            Vector2 anchor = new Vector2(_alignment == TextAnchor.MiddleLeft ? 0 : 1, 0);
            tailRT.anchorMin = anchor;
            tailRT.anchorMax = anchor;
            tailRT.pivot = anchor;

            Vector2 pos;
            pos.x = tailX * newFrameSize.x * (_alignment == TextAnchor.MiddleLeft ? 1 : -1);
            pos.y = _frameRT.sizeDelta.y - 10.0f;
            tailRT.anchoredPosition = pos;
            tailRT.GetComponent<UIFlippable>().Horizontal = (_alignment == TextAnchor.MiddleRight);
        }

        public Vector2 FinalizeLayout()
        {
            Vector2 newFrameSize = _frameRT.sizeDelta;
            // An unflipped layout moves down by the frame height. A flipped one stays at y = 0.
            _layoutRT.anchoredPosition = new Vector2(_layoutRT.anchoredPosition.x, flipVertical ? 0 : -newFrameSize.y);

            // A MiddleCenter bubble, or one with no tail, returns the bare frame size. The tail is
            // disabled if it exists.
            if (_alignment == TextAnchor.MiddleCenter || _tail == null)
            {
                if (_tail != null) _tail.enabled = false;
                return newFrameSize;
            }

            _tail.enabled = true;

            RectTransform tailRT = _tail.transform as RectTransform;
            Vector2 tailSize = tailRT.sizeDelta;
            UIFlippable flippable = tailRT.GetComponent<UIFlippable>();

            Vector2 pos;
            if (_alignment == TextAnchor.MiddleLeft)
            {
                // The tail sits a quarter of its own width in from the left edge, or in from the
                // layout's right edge. For example, a tail 40 wide gives 10.
                pos.x = tailSize.x / 4;
                flippable.Horizontal = true;
            }
            else
            {
                pos.x = _layoutRT.sizeDelta.x - tailSize.x / 4;
                flippable.Horizontal = false;
            }

            // A flipped tail sits above the frame and is mirrored vertically. Otherwise it hangs
            // below the frame, using the same offset.
            if (flipVertical)
            {
                pos.y = (tailSize.y / 2) - 11;
                flippable.Vertical = true;
            }
            else
            {
                pos.y = -newFrameSize.y - (tailSize.y / 2 - 11);
                flippable.Vertical = false;
            }

            tailRT.anchoredPosition = pos;
            // The returned height includes the tail, for example a frame 60 high plus a tail 20
            // high gives 80.
            newFrameSize.y += tailRT.sizeDelta.y;

            return newFrameSize;
        }

        public void Show(Vector2 position)
        {
            RectTransform rt = transform as RectTransform;
            rt.anchoredPosition = position;

            GetComponent<CanvasGroup>().alpha = 1;

            rt.localScale = Vector3.zero;

            // Pops in from scale zero over 0.2 seconds with a slight overshoot.
            rt.DOScale(Vector3.one, 0.2f).SetEase(Ease.OutBack);
        }

        /// <summary>
        /// Reveals the bubble where it is, with no move and no scale tween.
        /// </summary>
        public void Show()
        {
            GetComponent<CanvasGroup>().alpha = 1;
        }
    }
}
