/*
 * Sizes and shows a speech bubble built on a legacy Text component. SetText measures the string
 * with a TextGenerator, fits the text, background and root rects to it plus the layout padding,
 * then places the tail or hides it. Show then places the bubble and pops it in with a scale tween.
 * Awake finds the children by index: child 0 is the background with the text as its first child,
 * and child 1 is the tail. SetText leaves the CanvasGroup at alpha 0, so the bubble stays
 * invisible until Show runs.
 */
using UnityEngine.UI;
using UnityEngine;
using DG.Tweening;


namespace Derelicts
{
    public class SpeechBubble : MonoBehaviour
    {
        public bool flipVertical;

        RectTransform _rt;
        Text _text;
        Image _bg;
        Image _tail;
        /// <summary>
        /// The tail's y position as set up in the scene, read once in Awake. SetText always starts
        /// from this value, so calling it again does not add offsets on top of earlier ones.
        /// </summary>
        float _tailY;

        public Vector2 Margins { get; set; }

        void Awake()
        {
            _rt = transform as RectTransform;
            _bg = transform.GetChild(0).GetComponent<Image>();
            _text = _bg.transform.GetChild(0).GetComponent<Text>();
            _tail = transform.GetChild(1).GetComponent<Image>();
            _tailY = _tail.GetComponent<RectTransform>().anchoredPosition.y;
        }

        public Vector2 SetText(string text, TextAnchor alignment, Color bgColor)
        {
            GetComponent<CanvasGroup>().alpha = 0;

            _text.text = text;
            _text.alignment = alignment;
            _bg.color = bgColor;

            HorizontalLayoutGroup layoutGroup = _bg.GetComponent<HorizontalLayoutGroup>();
            // Total padding per axis. For example, left 10, right 10, top 5 and bottom 5 give (20,
            // 10).
            Margins = new Vector2(layoutGroup.padding.left + layoutGroup.padding.right, layoutGroup.padding.top + layoutGroup.padding.bottom);

            TextGenerator tg = new TextGenerator();

            // The text is laid out inside a fixed 600x500 box, so lines wrap at that width no
            // matter how big the bubble ends up.
            TextGenerationSettings tgSettings = _text.GetGenerationSettings(new Vector2(600, 500));
            tg.Populate(text, tgSettings);

            // The width is the span between the smallest and largest character start positions
            // across all lines.
            float xMin = Mathf.Infinity;
            float xMax = Mathf.NegativeInfinity;

            for (int i = 0; i < tg.characterCount; i++)
            {
                UICharInfo info = tg.characters[i];

                xMin = Mathf.Min(info.cursorPos.x, xMin);
                xMax = Mathf.Max(info.cursorPos.x, xMax);
            }

            // The height assumes every line is as tall as the first one.
            float height = tg.lines[0].height * tg.lineCount;
            Vector2 exactSize = new Vector2(xMax - xMin, height);

            RectTransform bgRT = _bg.transform as RectTransform;

            RectTransform textRT = _text.transform as RectTransform;
            textRT.sizeDelta = new Vector2(xMax - xMin, height);

            // Divides by pixelsPerUnit to turn the generator's pixel size into rect units, then
            // adds the padding. For example, (180, 40) at 1 pixel per unit with margins (20, 10)
            // gives (200, 50).
            bgRT.sizeDelta = exactSize / _text.pixelsPerUnit + Margins;

            Vector2 resultingSize = bgRT.sizeDelta;

            RectTransform tailRT = _tail.transform as RectTransform;            

            // Only bubbles with a tail grow the root by the tail's height. A MiddleCenter bubble
            // has no tail.
            if (alignment != TextAnchor.MiddleCenter)
                resultingSize += new Vector2(0, tailRT.sizeDelta.y);

            _rt.sizeDelta = resultingSize;

            // When flipped, the background moves down by the tail height. For example, a
            // background 40 high with a total of 55 gives y = -15.
            if (flipVertical)
                bgRT.anchoredPosition = new Vector2(0, bgRT.sizeDelta.y - resultingSize.y);

            UIFlippable flippable = tailRT.GetComponent<UIFlippable>();

            if (alignment == TextAnchor.MiddleCenter)
            {
                _tail.gameObject.SetActive(false);
            }
            else
            {
                // Distance from the bubble's centre to the tail's centre. For example, a
                // background 200 wide and a tail 20 wide give 90.
                float tailXOffset = (bgRT.sizeDelta.x / 2) - (tailRT.sizeDelta.x / 2);
                float tailYOffset = _tailY;

                if (flipVertical)
                {
                    // A flipped tail is measured from the top of the whole bubble, so the base y
                    // plus the tail height is subtracted from the total height.
                    tailYOffset = resultingSize.y - (_tailY - tailRT.sizeDelta.y);
                    bgRT.anchoredPosition = new Vector2(0, bgRT.sizeDelta.y - resultingSize.y);
                    flippable.Vertical = true;
                }
                else
                {
                    bgRT.anchoredPosition = new Vector2(0, 0);
                    flippable.Vertical = false;
                }

                // MiddleLeft puts the tail on the left and mirrors it. Any other alignment that is
                // not centred puts it on the right.
                if (alignment == TextAnchor.MiddleLeft)
                {
                    tailRT.anchoredPosition = new Vector2(-tailXOffset, tailYOffset);
                    flippable.Horizontal = true;
                }
                else
                {
                    tailRT.anchoredPosition = new Vector2(tailXOffset, tailYOffset);
                    flippable.Horizontal = false;
                }
            }

            // For bubbles with a tail, the returned size includes the tail height.
            return resultingSize;
        }

        public void Show(Vector2 position)
        {
            RectTransform rt = transform as RectTransform;
            rt.anchoredPosition = position;

            GetComponent<CanvasGroup>().alpha = 1;
            // Starts at scale zero and grows to full size over 0.2 seconds. OutBack overshoots
            // slightly before it settles.
            rt.localScale = Vector3.zero;

            rt.DOScale(Vector3.one, 0.2f).SetEase(Ease.OutBack);
        }
    }
}
