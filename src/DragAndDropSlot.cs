/*
 * Abstract slot model holding an item, an owner and an optional view. Assigning Item notifies the
 * owner and refreshes the icon, while SetItem only refreshes the icon. DragAndDropHandler calls
 * the drag hooks during a drag.
 */
using UnityEngine;
using UnityEngine.EventSystems;

namespace Derelicts
{
    public abstract class DragAndDropSlot : IDragAndDropSlot
    {
        protected int _id;

        protected IDragAndDropSlotOwner _owner;
        protected IDragAndDropObject _item;

        public int SlotId { get { return _id; } set { _id = value; } }
        public IDragAndDropSlotOwner Owner { get { return _owner; } set { _owner = value; } }
        public DragAndDropSlotView View { get; set; }
        /// <summary>
        /// The setter calls the owner, so Initialize or Owner must have supplied one first.
        /// </summary>
        public IDragAndDropObject Item
        {
            get { return _item; }
            set
            {
                _item = value;
                _owner.DragAndDropSlotChanged(this, value);
                UpdateIcon();
            }
        }

        public abstract DragAndDropAccept CanAcceptItem(IDragAndDropObject item);

        public virtual void UpdateIcon()
        {
            if (View != null)
            {
                View.UpdateIcon();
            }
        }

        public virtual void Initialize(IDragAndDropSlotOwner owner)
        {
            _owner = owner;
            if (View != null)
            {
                View.Initialize(this);
            }
        }

        public virtual void SetItem(IDragAndDropObject item)
        {
            _item = item;
            UpdateIcon();
        }

        public virtual void DragStarted(){}
        /// <summary>
        /// Refreshes the icon only when this slot is the handler's current source.
        /// </summary>
        public virtual void DragCancelled(IDragAndDropObject obj)
        {
            if (DragAndDropHandler.Instance.Source == this)
            {
                UpdateIcon();
            }
        }
        /// <summary>
        /// The base version only reports obj to the owner and does not store it in _item.
        /// </summary>
        public virtual void AcceptDrop(IDragAndDropObject obj, bool swap) { _owner.DragAndDropSlotChanged(this, obj); }
        /// <summary>
        /// Reports null to the owner, marking this slot as emptied by the drag.
        /// </summary>
        public virtual void DragFinished(IDragAndDropObject obj)
        {
            _owner.DragAndDropSlotChanged(this, null);
        }
    }
}
