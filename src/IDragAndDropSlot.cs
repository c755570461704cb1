/*
 * Models drag-and-drop slots: each slot has an id, an owner, a view and the item it holds, and it
 * gets callbacks when a drag is cancelled, finishes or drops onto it. The owner looks up slots by
 * id and is told of slot changes, item activation and right clicks.
 */
using System.Xml.Schema;

namespace Derelicts
{
    public enum DragAndDropAccept
    {
        Ignore,
        Accept,
        Swap,
        Reject
    }

    public interface IDragAndDropSlot
    {
        int SlotId { get; set; }

        IDragAndDropSlotOwner Owner { get; set; }

        DragAndDropSlotView View { get; set; }

        IDragAndDropObject Item { get; set; }

        void DragCancelled(IDragAndDropObject obj);

        void AcceptDrop(IDragAndDropObject obj, bool swap);

        void DragFinished(IDragAndDropObject obj);
    }

    public interface IDragAndDropSlotOwner
    {
        bool ShowNewItemDot { get; }

        DragAndDropSlot GetSlot(int slotId);

        void DragAndDropSlotChanged(DragAndDropSlot slot, IDragAndDropObject item);

        void DragAndDropItemActivated(DragAndDropSlot slot, IDragAndDropObject item);

        void DragAndDropSlotRightClicked(DragAndDropSlot slot);
    }
}
