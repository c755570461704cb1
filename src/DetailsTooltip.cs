/*
 * Shows a hover tooltip by borrowing a DetailsPanel from the object pool on pointer enter and
 * returning it on exit or disable. Text set through SetText takes priority over the localized key;
 * if both are empty, nothing is shown. The panel goes under the UIManager's tooltip canvas when
 * one exists, otherwise under this object's root.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;


namespace Derelicts
{
    public class DetailsTooltip : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        [LocalizedTextAttribute]
        public string localizedTextKey;
        public GameObject detailsPanelPrefab;
        public bool moveToCursor;
        public int maxWidth = 400;
        public DetailsPanel.PanelSide forceSide;

        private DetailsPanel _details;
        private string _detailsText;
        private bool _isVisible;

        /// <summary>
        /// Returns the pooled panel when this object is disabled mid-hover, so it is not left on
        /// screen or out of the pool.
        /// </summary>
        private void OnDisable()
        {
            if (_details != null && _isVisible)
            {
                _isVisible = false;
                _details.Hide();
                ObjectPool.FreeObject(_details.gameObject);
                _details = null;
            }
        }

        public void SetText(string text)
        {
            _detailsText = text;
        }

        /// <summary>
        /// Non-interactable buttons show no tooltip.
        /// </summary>
        public void OnPointerEnter(PointerEventData data)
        {
            var button = GetComponent<Button>();
            if (button != null && !button.interactable)
            {
                return;
            }

            var text = _detailsText;
            if (string.IsNullOrEmpty(text))
            {
                text = Localize.GetText(localizedTextKey);
            }
            if (string.IsNullOrEmpty(text))
            {
                return;
            }

            _isVisible = true;
            var detailsGo = ObjectPool.GetObject(detailsPanelPrefab);
            _details = detailsGo.GetComponent<DetailsPanel>();
            if (UIManager.HasInstance)
            {
                _details.transform.SetParent(UIManager.Instance.TooltipCanvas.transform, false);
            }
            else
            {
                _details.transform.SetParent(transform.root, false);
            }
            _details.transform.SetAsLastSibling();

            // MaxWidth and ForceSide are set before positioning because the Move methods read
            // ForceSide. SetDetails comes last and triggers Show and sizing.
            _details.ShowConnector(false);
            _details.MaxWidth = maxWidth;
            _details.ForceSide = forceSide;
            if (moveToCursor)
            {
                _details.MoveToScreenPoint(InputManager.Instance.CursorPosition, transform.root.GetComponent<Canvas>());
            }
            else
            {
                _details.MoveToRectTransform((RectTransform)transform);
            }
            
            if (!string.IsNullOrEmpty(_detailsText))
            {
                _details.SetDetails("", _detailsText);
            }
            else
            {
                _details.SetDetails("", Localize.GetText(localizedTextKey));
            }
        }

        public void OnPointerExit(PointerEventData data)
        {
            _isVisible = false;
            if (_details != null)
            {
                _details.Hide();
                ObjectPool.FreeObject(_details.gameObject);
                _details = null;
            }
        }
    }
}
