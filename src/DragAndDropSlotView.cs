/*
 * Drives one slot on screen. It keeps a background and an icon image in step with the
 * DragAndDropSlot model it is given, and turns pointer and selection events into calls on the
 * shared DragAndDropHandler, the Events hub and the slot's owner. Hovering selects the slot unless
 * a controller is active or click-to-select mode is on. While a drag is in progress, selection
 * colours the background by whether this slot would take the dragged object. A left press on a
 * filled slot starts a per-frame CheckDrag coroutine that begins the drag once the pointer has
 * moved far enough, and releasing the button cancels it.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Derelicts
{
    // Base view class that can be used for any slot.
    // Controls slot image, responds to mouse interaction, etc.
    public class DragAndDropSlotView : Selectable, ISelectHandler, IDeselectHandler, IPointerDownHandler, IPointerUpHandler, IPointerEnterHandler, IPointerExitHandler, IPointerClickHandler
    {
        /// <summary>
        /// Distance in screen pixels, measured with Input.mousePosition, that the pointer must
        /// travel from the press point before CheckDrag starts a drag.
        /// </summary>
        protected static float itemDragThreshold = 20;

        protected static Color bgColor = new Color(35 / 255f, 42 / 255f, 56 / 255f);
        protected static Color highlightColor = new Color(119 / 255f, 110 / 255f, 83 / 255f);
        protected static Color rejectColor = new Color(160, 0, 0);


        protected int _id;
        protected DragAndDropSlot _slot;
        protected Image _background;
        protected Image _icon;
        /// <summary>
        /// Set by SetHighlight and cleared by ResetHighlight; while it is set, UpdateFrameColor
        /// shows it instead of the requested colour, so selection changes don't erase a pinned
        /// highlight.
        /// </summary>
        protected Color? _highlightColor;
        protected Vector3 _clickStartPosition;
        /// <summary>
        /// Non-null only while a press is being watched for drag movement; OnPointerDown checks it
        /// so a second watcher is not started.
        /// </summary>
        protected Coroutine _checkDragRoutine;

        protected override void Awake()
        {
            _background = transform.GetComponent<Image>();
            // The icon must be the Image on the first child of the slot's transform; the
            // background is the Image on the slot itself.
            _icon = transform.GetChild(0).GetComponent<Image>();
        }

        public virtual void Initialize(DragAndDropSlot slot)
        {
            _slot = slot;
        }

        public IDragAndDropObject Item => _slot.Item;

        public virtual void UpdateIcon()
        {
            // An empty slot, or an item with no icon, hides the image by making it transparent
            // rather than disabling it, and the old sprite stays assigned.
            if (_slot.Item != null && _slot.Item.Icon != null)
            {
                _icon.sprite = _slot.Item.Icon;
                _icon.color = Color.white;
            }
            else
            {
                _icon.color = Color.clear;
            }
        }

        // Used to highlight the slot when an item has got focus
        public virtual void SetHighlight(Color color)
        {
            _highlightColor = color;
            _background.color = color;
        }

        public virtual void ResetHighlight()
        {
            _highlightColor = null;
            _background.color = bgColor;
        }

        protected virtual void UpdateFrameColor(Color color)
        {
            // A pinned highlight wins over the passed colour; for example, a slot pinned as a
            // filter keeps its highlight colour when it is deselected.
            _background.color = _highlightColor != null ? _highlightColor.Value : color;
        }

        public virtual Vector3 GetWorldAnchor(bool rightSide = false)
        {
            var rt = (RectTransform)transform;
            var corners = new Vector3[4];
            // Unity fills the corners as bottom-left, top-left, top-right, bottom-right, so
            // averaging 0 and 1 gives the middle of the left edge and averaging 2 and 3 gives the
            // middle of the right edge.
            rt.GetWorldCorners(corners);
            if (rightSide)
                return (corners[2] + corners[3]) / 2f;
            return (corners[0] + corners[1]) / 2f;
        }
        
        public override void OnSelect(BaseEventData data)
        {
            base.OnSelect(data);
            var dragAndDropHandler = DragAndDropHandler.Instance;
            if (dragAndDropHandler.IsDragging)
            {
                DragAndDropAccept acceptDrop;
                // Hovering the slot the drag started from counts as no target, so the frame stays
                // at the plain background colour.
                if (dragAndDropHandler.Source == _slot)
                    acceptDrop = DragAndDropAccept.Ignore;
                else
                    acceptDrop = _slot.CanAcceptItem(dragAndDropHandler.DragObject);

                // The handler is told this slot's verdict on hover so it knows where the current
                // drag would land; OnDeselect withdraws the verdict by passing Ignore.
                dragAndDropHandler.AcceptingDrop(_slot, acceptDrop);
                switch (acceptDrop)
                {
                    case DragAndDropAccept.Ignore:
                        _background.color = bgColor;
                        break;

                    case DragAndDropAccept.Accept:
                    case DragAndDropAccept.Swap:
                        _background.color = highlightColor;
                        break;

                    case DragAndDropAccept.Reject:
                        _background.color = rejectColor;
                        break;
                }
            }
            else if(!dragAndDropHandler.MultiSelectionEnabled)
            {
                // Outside a drag, this goes through UpdateFrameColor so a pinned highlight is
                // kept; in multi-selection mode the frame is left as the selection toggle set it.
                UpdateFrameColor(highlightColor);
            }

            Events.SlotSelected(_slot);
        }

        public override void OnDeselect(BaseEventData data)
        {
            base.OnDeselect(data);
            // Slots in the multi-selection keep the highlight when focus moves away; all other
            // slots fall back to the background colour.
            if (DragAndDropHandler.Instance.MultiSelectionEnabled && DragAndDropHandler.Instance.MultiSelection.Contains(_slot.SlotId))
            {
                UpdateFrameColor(highlightColor);
            }
            else
            {
                UpdateFrameColor(bgColor);
            }
            DragAndDropHandler.Instance.AcceptingDrop(_slot, DragAndDropAccept.Ignore);
            Events.SlotDeselected(_slot);
        }

        public override void OnPointerEnter(PointerEventData data)
        {
            base.OnPointerEnter(data);
            // When a controller is driving focus, pointer hover must not move the selection.
            if (InputManager.HasInstance && InputManager.Instance.IsControllerActive) return;

            // In hover mode the selection follows the pointer, and that is what runs OnSelect's
            // drop feedback during a drag.
            if (!DragAndDropHandler.Instance.ClickToSelectMode) 
                EventSystem.current.SetSelectedGameObject(gameObject);
        }

        public override void OnPointerExit(PointerEventData data)
        {
            base.OnPointerExit(data);
            if (InputManager.HasInstance && InputManager.Instance.IsControllerActive) return;

            if (!DragAndDropHandler.Instance.ClickToSelectMode)
                EventSystem.current.SetSelectedGameObject(null);
        }

        public override void OnPointerDown(PointerEventData data)
        {
            base.OnPointerDown(data);
            if (data.button != PointerEventData.InputButton.Left) return;
            
            // Only a filled slot can start a drag, and the null check keeps repeated presses from
            // stacking watchers.
            if (_slot.Item != null && _checkDragRoutine == null)
            {
                _clickStartPosition = Input.mousePosition;
                _checkDragRoutine = StartCoroutine(CheckDrag());
            }
        }

        public override void OnPointerUp(PointerEventData data)
        {
            base.OnPointerUp(data);
            if (data.button != PointerEventData.InputButton.Left) return;
            
            // Releasing before the pointer has moved past the threshold cancels the pending drag,
            // so the press stays a plain click.
            if (_checkDragRoutine != null)
            {
                StopCoroutine(_checkDragRoutine);
                _checkDragRoutine = null;
            }
        }

        public virtual void OnPointerClick(PointerEventData data)
        {
            if (data.button == PointerEventData.InputButton.Right)
            {
                OnMenuClick();
                return;
            }

            if (data.button != PointerEventData.InputButton.Left) return;

            var dragAndDropHandler = DragAndDropHandler.Instance;

            // Multi-selection toggles the slot by its SlotId and recolours it: the first click
            // adds and highlights it, the next click removes it and resets the colour.
            if(dragAndDropHandler.MultiSelectionEnabled)
            {
                if (dragAndDropHandler.MultiSelection.Contains(_slot.SlotId))
                {
                    dragAndDropHandler.RemoveFromSelection(_slot.SlotId);
                    UpdateFrameColor(bgColor);
                }
                else
                {
                    dragAndDropHandler.AddToSelection(_slot.SlotId);
                    UpdateFrameColor(highlightColor);
                }
            }
            else
            {
                // Only a first click made outside a drag acts here; on a double click,
                // Events.SlotClicked with a count of 2 follows, which the equipment panel uses to
                // cancel its pending single-click handling.
                if (data.clickCount == 1 && !DragAndDropHandler.Instance.IsDragging)
                {
                    // non-multi-select. select the slot if in click-to-select mode
                    if (DragAndDropHandler.Instance.ClickToSelectMode)
                    {
                        EventSystem.current.SetSelectedGameObject(_slot.View.gameObject);
                    }
                    else
                    {
                        Events.SlotClicked(_slot, 1);
                        // The owner is told about an activation only when the slot holds an item.
                        if (!DragAndDropHandler.Instance.IsDragging && _slot.Item != null)
                            _slot.Owner.DragAndDropItemActivated(_slot, _slot.Item);
                    }
                }
                else if (data.clickCount == 2)
                {
                    Events.SlotClicked(_slot, 2);
                }
            }
        }

        public virtual void OnMenuClick()
        {
            _slot.Owner.DragAndDropSlotRightClicked(_slot);
        }

        protected virtual IEnumerator CheckDrag()
        {
            var maybeDragging = true;
            while (maybeDragging)
            {
                // Example with a threshold of 20: after a press at (100, 100), a pointer at (112,
                // 116) is exactly 20 away and keeps waiting, while (113, 117) is about 21.4 away
                // and triggers the drag.
                if ((Input.mousePosition - _clickStartPosition).magnitude > itemDragThreshold)
                {
                    // The watcher stops after one attempt whether or not StartDrag succeeds; only
                    // a successful start blanks the icon and plays the sound.
                    if (DragAndDropHandler.Instance.StartDrag(_slot, _slot.Item))
                    {
                        _icon.sprite = null;    // Don't show icon under drag item
                        _icon.color = Color.clear;

                        AudioManager.PlayUISound("Inventory Slot Drag");
                    }
                    maybeDragging = false;
                }
                yield return null;
            }

            // Clearing the field lets the next press start a new watcher.
            _checkDragRoutine = null;
        }
    }
}
