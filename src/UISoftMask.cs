/*
 * Puts a mask material on every non-TextMeshPro Graphic under a rect and passes that rect's screen
 * area to the material as 0 to 1 coordinates, so the mask texture lines up with the rect. It also
 * runs in the editor, and recomputes when enabled and when its children change.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Derelicts
{
    [ExecuteInEditMode]
    public class UISoftMask : MonoBehaviour
    {
        public RectTransform rectTransform;
        public Texture2D maskTexture;
        public Material maskMaterial;

        private RectTransform _rt;
        private Canvas _canvas;
        private Vector2 _bl;
        private Vector2 _tr;

        private Vector3 _lastPosition;

        void OnEnable()
        {
            if (rectTransform == null)
            {
                _rt = transform as RectTransform;
            }
            else
            {
                _rt = rectTransform;
            }

            _canvas = null;
            // Walks upward from the parent and stops at the first Canvas; a Canvas on this same
            // object is not found.
            for (Transform t = transform.parent; _canvas == null && t != null; t = t.parent)
            {
                _canvas = t.GetComponent<Canvas>();
            }

            if (_canvas == null)
            {
                Debug.LogWarning("No canvas found in UISoftMask parents");
                return;
            }

            UpdateChildren();
        }

        void OnTransformChildrenChanged()
        {
            if (!enabled)
            {
                return;
            }
            UpdateChildren();
        }

        void UpdateChildren()
        {
            var corners = new Vector3[4];
            // GetWorldCorners fills bottom-left, top-left, top-right, bottom-right, so indices 0
            // and 2 are the rect's min and max corners.
            _rt.GetWorldCorners(corners);

            if (_canvas.renderMode == RenderMode.ScreenSpaceCamera)
            {
                _bl = _canvas.worldCamera.WorldToViewportPoint(corners[0]);
                _tr = _canvas.worldCamera.WorldToViewportPoint(corners[2]);
            }
            else
            {
                // For other render modes the points come in pixels with no camera and are divided
                // by the screen size: on 1920x1080, (480, 270) becomes (0.25, 0.25).
                _bl = RectTransformUtility.WorldToScreenPoint(null, corners[0]);
                _tr = RectTransformUtility.WorldToScreenPoint(null, corners[2]);

                var r = UIManager.ReferenceResolution;
                _bl = new Vector2(_bl.x / Screen.width, _bl.y / Screen.height);
                _tr = new Vector2(_tr.x / Screen.width, _tr.y / Screen.height);
            }

            // Hack: This doesn't work with TextMeshPro text so we skip it
            foreach (Graphic g in _rt.GetComponentsInChildren<Graphic>())
            {
                if (g is TMPro.TextMeshProUGUI)
                {
                    continue;
                }

                // Graphic.material returns the assigned material, so the calls below write to
                // maskMaterial itself, which every Graphic here shares.
                g.material = maskMaterial;
                var text = g as Text;
                if (text != null)
                {
                    Texture fontTex = text.font.material.mainTexture;
                    g.material.SetTexture("_MainTex", fontTex);
                }
                g.material.SetTexture("_MaskTex", maskTexture);
                // Packs the rect as (minX, minY, maxX, maxY) in viewport units.
                g.material.SetVector("_MaskRect", new Vector4(_bl.x, _bl.y, _tr.x, _tr.y));
            }
        }
    }
}
