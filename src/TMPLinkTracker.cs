/*
 * Checks the cursor each LateUpdate and reports which TextMeshPro link it is over. OnLinkHovered
 * fires only when that changes: null when a link is left, then the new link's id. OnEnable picks
 * the camera for the hit tests and resets the tracked link.
 */
using System;
using TMPro;
using UnityEngine;

namespace Derelicts
{
    [RequireComponent(typeof(TextMeshProUGUI))]
    public class TMPLinkTracker : MonoBehaviour
    {
        public Action<string> OnLinkHovered;

        TextMeshProUGUI _tmp;
        Camera _camera;
        int _linkIndex;

        private void Awake()
        {
            _tmp = GetComponent<TextMeshProUGUI>();
        }

        private void OnEnable()
        {
            Canvas canvas = transform.root.GetComponent<Canvas>();

            // A Screen Space - Camera canvas needs its camera for hit tests. For any other case
            // the camera is null, which TextMeshPro treats as screen-space overlay.
            if (canvas != null && canvas.renderMode == RenderMode.ScreenSpaceCamera)
            {
                _camera = canvas.worldCamera;
            }
            else
            {
                _camera = null;
            }

            // Resetting to -1 lets a link that is already under the cursor be reported on the
            // first frame after the component is enabled.
            _linkIndex = -1;
        }

        void LateUpdate()
        {
            // The cheap rect test runs first, so the link search happens only while the cursor is
            // inside the text's rect.
            int linkIndex = TMP_TextUtilities.IsIntersectingRectTransform(_tmp.rectTransform, InputManager.Instance.CursorPosition, _camera) ?
                TMP_TextUtilities.FindIntersectingLink(_tmp, InputManager.Instance.CursorPosition, _camera) :
                -1;

            if (linkIndex != _linkIndex)
            {
                // Moving straight from link 2 to link 3 fires twice: first null, then link 3's id.
                if (_linkIndex != -1)
                {
                    OnLinkHovered.SafeInvoke(null);
                }

                if (linkIndex != -1)
                {
                    TMP_LinkInfo linkInfo = _tmp.textInfo.linkInfo[linkIndex];
                    OnLinkHovered.SafeInvoke(linkInfo.GetLinkID());
                }

                _linkIndex = linkIndex;
            }
        }

    }
}
