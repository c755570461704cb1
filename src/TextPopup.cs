/*
 * Places a TextMeshPro label, sets its text and colour, and when animated floats it up by
 * floatHeight over floatDuration while fading it out over the second half of that time, returning
 * the object to ObjectPool when the rise ends.
 */
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.UI;


namespace Derelicts
{
    public class TextPopup : MonoBehaviour
    {
        public float floatHeight;
        public float floatDuration;

        private RectTransform _transform;
        private TextMeshProUGUI _text;

        public string Text
        {
            set { _text.text = value; }
        }

        void Awake()
        {
            _transform = transform as RectTransform;
            _text = GetComponent<TextMeshProUGUI>();
        }

        public void Popup(string text, Color color, Vector2 position, bool animated = true)
        {
            _transform.anchoredPosition = position;
            _text.text = text;
            _text.color = color;

            if (animated)
            {
                _transform.DOAnchorPosY(position.y + floatHeight, floatDuration).SetEase(Ease.OutQuad)
                    .OnComplete(() => ObjectPool.FreeObject(gameObject));
                // Example: with floatDuration 1 the fade starts at 0.5 s and ends at 1 s, together
                // with the rise.
                _text.DOFade(0, floatDuration * 0.5f).SetDelay(floatDuration * 0.5f);
            }
        }
    }
}
