/*
 * Shows a pooled details panel holding the text of the TextMeshPro link under the cursor, driven
 * by hover events from the TMPLinkTracker on the same object. LinkTextProvider supplies the text
 * and is told each time focus changes. Without a provider, no popup appears. The panel goes back
 * to the pool when the hover ends or the component is disabled.
 */
using UnityEngine;
using TMPro;

namespace Derelicts
{
    [RequireComponent(typeof(TMPLinkTracker))]
    public class TMPLinkPopup : MonoBehaviour
    {
        public GameObject panelPrefab;

        public ITMPLinkTextProvider LinkTextProvider { get; set; }

        DetailsPanel _linkPopup;

        void Awake()
        {
            GetComponent<TMPLinkTracker>().OnLinkHovered += OnLinkHovered;
        }

        private void OnDisable()
        {
            if (_linkPopup != null)
            {
                // Returns the panel to the pool so a disabled component leaves no popup behind.
                ObjectPool.FreeObject(_linkPopup.gameObject);
                _linkPopup = null;
            }
        }

        /// <summary>
        /// The tracker sends null on leaving a link before it sends the next id. This frees the old
        /// panel before a new one is taken, so _linkPopup holds at most one panel.
        /// </summary>
        private void OnLinkHovered(string linkId)
        {
            if (linkId == null && _linkPopup == null)
            {
                if (LinkTextProvider != null)
                {
                    LinkTextProvider.OnTMPLinkFocus(null);
                }
                return;
            }

            if (linkId == null && _linkPopup != null)
            {
                ObjectPool.FreeObject(_linkPopup.gameObject);
                _linkPopup = null;
                if (LinkTextProvider != null)
                {
                    LinkTextProvider.OnTMPLinkFocus(null);
                }
                return;
            }

            if (LinkTextProvider == null)
            {
                return;
            }

            // The provider learns of the focus even when it has no text for this link.
            LinkTextProvider.OnTMPLinkFocus(linkId);

            // Empty or null text means no panel is shown, but the focus call above still happens.
            if (string.IsNullOrEmpty(LinkTextProvider.GetTMPLinkText(linkId)))
            {
                return;
            }

            _linkPopup = ObjectPool.GetObject(panelPrefab).GetComponent<DetailsPanel>();
            // The panel is moved under the root canvas, the same canvas MoveToScreenPoint uses to
            // place it at the cursor.
            _linkPopup.transform.SetParent(transform.root, false);
            _linkPopup.KeepOnScreen = true;
            _linkPopup.FixedWidth = 0;
            _linkPopup.MaxWidth = 500;
            _linkPopup.ShowConnector(false);
            _linkPopup.MoveToScreenPoint(InputManager.Instance.CursorPosition, transform.root.GetComponent<Canvas>());
            _linkPopup.SetDetails(null, LinkTextProvider.GetTMPLinkText(linkId));
            _linkPopup.Show();
        }
    }
}
