/*
 * Keeps a response panel and its scroll area as tall as their content, capped at maxHeight, and
 * recomputes this every frame. The container also gets margin added. On enable the container stays
 * at alpha 0 until the next frame.
 */
using System.Collections;
using UnityEngine;

namespace Derelicts
{
    public class ResponsePanelScrollAdjuster : MonoBehaviour
    {
        public int margin;
        public int maxHeight;
        public RectTransform container;
        public RectTransform content;

        private RectTransform _rt;

        private void Awake()
        {
            _rt = (RectTransform)transform;
        }

        private void OnEnable()
        {
            container.GetComponent<CanvasGroup>().alpha = 0;
            AdjustSize();
            StartCoroutine(DelayedShow());
        }

        private IEnumerator DelayedShow()
        {
            yield return null;
            container.GetComponent<CanvasGroup>().alpha = 1;
        }

        private void Update()
        {
            AdjustSize();
        }

        private void AdjustSize()
        {
            // For example, content 500, maxHeight 300 and margin 20 give a 300-high scroll area
            // and a 320-high container.
            var height = Mathf.Min(content.sizeDelta.y, maxHeight);

            // Adjust panel
            container.sizeDelta = new Vector2(container.sizeDelta.x, height + margin);

            // Adjust scroll area
            _rt.sizeDelta = new Vector2(_rt.sizeDelta.x, Mathf.Min(content.sizeDelta.y, maxHeight));
        }
    }
}
