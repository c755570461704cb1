/*
 * Scrolls the ScrollRect on the same object in two ways. When _allowFreeScroll is set, the Scroll
 * input moves it every frame. ScrollTo maps a child's rank among its active siblings to a
 * normalized position and eases there in about a tenth of a second.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

namespace Derelicts
{
    public class ScrollController : MonoBehaviour
    {
        public bool _allowFreeScroll = true;      // scroll with control2d
        
        private ScrollRect _scrollRect;

        private Coroutine _scrollRoutine;

        private float _targetValue;

        private void Update()
        {
            if (_allowFreeScroll)
            {
                if (InputManager.Actions.Scroll.Value.sqrMagnitude > 0)
                {
                    // _scrollRect is fetched lazily here, and ScrollTo fetches it again on every
                    // call.
                    if(_scrollRect == null)
                        _scrollRect = GetComponent<ScrollRect>();
                    // Full deflection moves 2 normalized units per second; Y is subtracted, so
                    // positive Y moves toward the bottom of the content.
                    _scrollRect.horizontalNormalizedPosition += InputManager.Actions.Scroll.X * 2 * Time.deltaTime;
                    _scrollRect.verticalNormalizedPosition -= InputManager.Actions.Scroll.Y * 2 * Time.deltaTime;
                }
            }
        }

        /// <summary>
        /// Scroll to the given child
        /// </summary>
        public void ScrollTo(RectTransform target)
        {
            _scrollRect = GetComponent<ScrollRect>();
            float childPos = 0;
            // count starts at -1 so the first active child gets rank 0, and parentSize ends as the
            // last active rank. For example, with 5 active children and the third as target,
            // childPos is 2, parentSize is 4 and the target is 0.5.
            float parentSize = 0, count = -1;
            foreach (RectTransform child in target.parent)
            {
                if (child.gameObject.activeSelf)
                {
                    count++;
                    if (child == target)
                    {
                        childPos = count;
                    }
                }
                parentSize = count;
            }
            // With a single active child parentSize is 0, so the target becomes 0 and no division
            // takes place.
            float normalPos = parentSize > 0 ? childPos / parentSize : 0;
            _targetValue = normalPos;

            // Any running scroll is stopped so the new target replaces it.
            if (_scrollRoutine != null)
                StopCoroutine(_scrollRoutine);
            _scrollRoutine = StartCoroutine(ScrollRoutine());
        }
        
        private IEnumerator ScrollRoutine()
        {
            // Vertical positions are flipped with 1 minus the value, so 0 means the top, matching
            // a child order that runs from the first child downward.
            float _startValue = _scrollRect.horizontalNormalizedPosition;
            if (_scrollRect.vertical)
                _startValue = 1 - _scrollRect.verticalNormalizedPosition;
            
            var lerp = 0f;
            while(lerp < 1f)
            {
                var t = Mathf.Lerp(_startValue, _targetValue, lerp);
                if (_scrollRect.horizontal)
                    _scrollRect.horizontalNormalizedPosition = t;
                else if (_scrollRect.vertical)
                    _scrollRect.verticalNormalizedPosition = (1 - t);

                // lerp rises by 10 per second, so the ease lasts about 0.1 seconds; the
                // assignments after the loop land exactly on the target.
                lerp += 10f * Time.deltaTime;
                lerp = Mathf.Clamp(lerp, 0f, 1f);
                yield return null;
            }
            if (_scrollRect.horizontal)
                _scrollRect.horizontalNormalizedPosition = _targetValue;
            else if (_scrollRect.vertical)
                _scrollRect.verticalNormalizedPosition = (1 - _targetValue);
        }
    }
}
