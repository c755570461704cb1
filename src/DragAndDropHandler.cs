/*
 * Runs a single drag at a time. StartDrag records the source slot and object and shows an icon
 * that follows the mouse. Slots report themselves as targets through AcceptingDrop. Update settles
 * the drop on left-button release: Accept or Swap completes it, any other status cancels. A
 * controller change cancels any drag in progress. It also keeps a set of selected slot ids and the
 * last slot announced through Events.OnSlotSelected.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Derelicts
{
    public class DragAndDropHandler : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake, so the last handler to awake becomes Instance.
        /// </summary>
        private static DragAndDropHandler _instance;

        private Canvas _canvas;
        private GameObject _dragIcon;
        private RectTransform _dragIconRT;
        private Image _dragIconRenderer;

        private IDragAndDropObject _draggedObject;
        private DragAndDropSlot _sourceSlot;
        private DragAndDropSlot _destinationSlot;
        /// <summary>
        /// Read only together with _destinationSlot when a drop completes.
        /// </summary>
        private DragAndDropAccept _destinationStatus;
        
        private bool _isMultiSelecting;
        private HashSet<int> _multiSelection;

        public event Action OnMultiSelectionUpdated;

        public static DragAndDropHandler Instance { get { return _instance; } }
        public bool DragEnabled { get; set; }
        public bool IsDragging { get { return _draggedObject != null; } }
        public DragAndDropSlot Source { get { return _sourceSlot; } }
        public IDragAndDropObject DragObject { get { return _draggedObject; } }
        public bool ClickToSelectMode { get; set; }
        /// <summary>
        /// Setting true always starts a fresh empty set; setting false keeps the old one.
        /// AddToSelection and RemoveFromSelection use the set directly, so it must exist first.
        /// </summary>
        public bool MultiSelectionEnabled
        {
            get { return _isMultiSelecting; }
            set
            {
                _isMultiSelecting = value;
                if (_isMultiSelecting)
                {
                    _multiSelection = new HashSet<int>();
                }
            }
        }
        public DragAndDropSlot LastSelectedSlot { get; set; }
        public HashSet<int> MultiSelection { get { return _multiSelection; } set { _multiSelection = value; } }

        private void Awake()
        {
            _instance = this;
        }

        /// <summary>
        /// Needs CrewUI.Instance. The icon's raycastTarget is off so the icon under the cursor does
        /// not block raycasts reaching the slots beneath it.
        /// </summary>
        private void Start()
        {
            _canvas = CrewUI.Instance.Canvas;
            _dragIcon = new GameObject("DragAndDropIcon");
            _dragIcon.transform.SetParent(_canvas.transform, false);
            _dragIconRenderer = _dragIcon.AddComponent<Image>();
            _dragIconRenderer.raycastTarget = false;
            _dragIconRT = _dragIcon.transform as RectTransform;
            _dragIcon.SetActive(false);

            DragEnabled = true;

			if (InputManager.HasInstance)
			{
                InputManager.Instance.onControllerChanged += OnControllerChanged;
            }

            Events.OnSlotSelected += OnSlotSelected;
        }

        private void OnDestroy()
        {
            Events.OnSlotSelected -= OnSlotSelected;
        }

        /// <summary>
        /// Refused while drag is disabled, during another drag, or in the combat scene. The icon is
        /// positioned immediately so it never shows at a stale spot.
        /// </summary>
        public bool StartDrag(DragAndDropSlot slot, IDragAndDropObject obj)
        {
            if (!DragEnabled || IsDragging)
            {
                return false;
            }

            if (GameSceneManager.Instance.ActiveScene == ActiveScene.Combat)
            {
                return false;
            }

            _sourceSlot = slot;
            _destinationSlot = null;
            _draggedObject = obj;
            _dragIconRenderer.sprite = obj.Icon;
            _dragIcon.SetActive(true);

            _sourceSlot.DragStarted();

            UpdateDragIconPosition();
            AudioManager.PlayUISound("Inventory Slot Drag");

            Events.DragAndDropStarted();
            return true;
        }

        public void AcceptingDrop(DragAndDropSlot slot, DragAndDropAccept accept)
        {
            _destinationSlot = slot;
            _destinationStatus = accept;
        }

        public void AddToSelection(int slotId)
        {
            _multiSelection.Add(slotId);
            OnMultiSelectionUpdated.SafeInvoke();
        }

        public void RemoveFromSelection(int slotId)
        {
            _multiSelection.Remove(slotId);
            OnMultiSelectionUpdated.SafeInvoke();
        }

        /// <summary>
        /// For a swap, the destination's current item is read before it accepts the dragged object
        /// so it can be handed back to the source. Otherwise the source is told the drag finished,
        /// which in the base slot reports it as empty.
        /// </summary>
        private void CompleteDrop()
        {
            _dragIcon.SetActive(false);
            if (_destinationStatus == DragAndDropAccept.Swap)
            {
                var tempObj = _destinationSlot.Item;
                _destinationSlot.AcceptDrop(_draggedObject, true);
                _sourceSlot.AcceptDrop(tempObj, true);
            }
            else
            {
                _destinationSlot.AcceptDrop(_draggedObject, false);
                _sourceSlot.DragFinished(_draggedObject);
            }
            _draggedObject = null;

            AudioManager.PlayUISound("Inventory Slot Drop");
            
            Events.DragAndDropFinished();
        }

        private void OnSlotSelected(DragAndDropSlot slot)
        {
            LastSelectedSlot = slot;
        }

        private void OnControllerChanged(bool controllerActive)
        {
            CancelDrag();

            if (!controllerActive)
            {
                EventSystem.current.SetSelectedGameObject(null);
            }
        }

        private void CancelDrag()
        {
            if (IsDragging)
            {
                _dragIcon.SetActive(false);
                _sourceSlot.DragCancelled(_draggedObject);
                _draggedObject = null;
                _sourceSlot = null;
                if (_destinationSlot != null)
                {
                    _destinationSlot.DragCancelled(_draggedObject);
                    _destinationSlot = null;
                }
                Events.DragAndDropFinished();
            }
        }

        /// <summary>
        /// Overlay canvas: the mouse is mapped into the canvas rect directly. Otherwise it is
        /// scaled to the reference resolution with the origin at the centre. Example: reference
        /// 1920x1080, screen 3840x2160, mouse (3840,1080) gives (960,0).
        /// </summary>
        private void UpdateDragIconPosition()
        {
            if (_canvas.renderMode == RenderMode.ScreenSpaceOverlay)
            {
                Vector2 pos;
                if (RectTransformUtility.ScreenPointToLocalPointInRectangle(_canvas.transform as RectTransform, Input.mousePosition, null, out pos))
                {
                    _dragIconRT.anchoredPosition = pos;
                }
            }
            else
            {
                var newPosition = new Vector2(Input.mousePosition.x / Screen.width * UIManager.ReferenceResolution.x - UIManager.ReferenceResolution.x / 2f,
                    Input.mousePosition.y / Screen.height * UIManager.ReferenceResolution.y - UIManager.ReferenceResolution.y / 2f);
                _dragIconRT.anchoredPosition = newPosition;
            }
        }

        private void Update()
        {
            if (!IsDragging)
            {
                return;
            }

            UpdateDragIconPosition();

            // Accept and Swap complete the drop; any other status, or no destination, cancels it
            // with the same steps as CancelDrag.
            if (Input.GetMouseButtonUp(0))
            {
                if (_destinationSlot != null && (_destinationStatus == DragAndDropAccept.Accept ||_destinationStatus == DragAndDropAccept.Swap))
                {
                    CompleteDrop();
                }
                else
                {
                    _dragIcon.SetActive(false);
                    _sourceSlot.DragCancelled(_draggedObject);
                    _draggedObject = null;
                    _sourceSlot = null;
                    if (_destinationSlot != null)
                    {
                        _destinationSlot.DragCancelled(_draggedObject);
                        _destinationSlot = null;
                    }
                    Events.DragAndDropFinished();
                }
            }
        }
    }
}
