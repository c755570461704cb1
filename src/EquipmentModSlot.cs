/*
 * Models a core or extension slot inside an equipment row. CanAcceptItem decides whether the
 * dragged item is ignored, rejected, accepted or swapped. It judges by the core flag,
 * compatibility with the row's core, the slot's AllowedType and the drag source. AcceptDrop
 * returns any displaced item to the inventory unless the drop is a swap, then reselects the view
 * so its colour is refreshed.
 */
using UnityEngine;
using UnityEngine.EventSystems;

namespace Derelicts
{
    public class EquipmentModSlot : DragAndDropSlot
    {
        bool _isCoreSlot;

        public DatabaseEntryRef<EquipmentType> AllowedType { get; set; }

        public bool IsCoreSlot => _isCoreSlot;
        public EquipmentElement Element => _owner as EquipmentElement;

        public void Initialize(EquipmentElement owner, bool isCore)
        {
            base.Initialize(owner);
            Owner = owner;
            _isCoreSlot = isCore;
            // The view is bound only if one was assigned before Initialize, as EquipmentElement
            // does.
            if (View != null) View.Initialize(this);
        }

        public override void AcceptDrop(IDragAndDropObject obj, bool swap)
        {
            Debug.Log($"accept: {obj}");

            var item = _item as InventoryItem;
            if (item != null)
            {
                // For a core slot, the row's extensions are checked against the current core
                // before the base drop replaces it.
                if (_isCoreSlot)
                    (_owner as EquipmentElement).CheckExtensionMods();

                // Sending mods to the inventory
                if (!swap)
                    GameManager.State.Inventory.AddItem(item);
            }
            
            base.AcceptDrop(obj, swap);

            AudioManager.PlayUISound("Mod Equipped");

            EventSystem.current.SetSelectedGameObject(null);
            // Clearing the selection first makes the event system deliver a fresh deselect and
            // select, because reselecting the object that is already selected raises no events.
            EventSystem.current.SetSelectedGameObject(View.gameObject);
        }

        public override DragAndDropAccept CanAcceptItem(IDragAndDropObject item)
        {
            var mod = item as InventoryItem;
            // Non-equipment items are ignored rather than rejected, so the frame shows no reject
            // colour.
            if (mod == null || !mod.IsEquipment) return DragAndDropAccept.Ignore;
            // Cores fit only the core slot, and extensions fit only the two extension slots.
            if (mod.IsCore != _isCoreSlot) return DragAndDropAccept.Reject;
            if (!mod.IsCore && !mod.IsCompatibleWith((_owner as EquipmentElement).Equipment.Mods[0])) return DragAndDropAccept.Reject;

            // Check the type is allowed at this slot
            if (AllowedType != null)
            {
                // A slot whose allowed type is None takes nothing.
                if (AllowedType.Equals(EquipmentType.None))
                    return DragAndDropAccept.Reject;

                // A heavy weapon is refused while the panel's second row has an allowed type other
                // than None; a null type there does not block it.
                if (mod.EquipmentType.Entry.IsHeavyWeapon && ((EquipmentElement)_owner).Panel.elements[1].AllowedType?.Equals(EquipmentType.None) == false)
                {
                    return DragAndDropAccept.Reject;
                }

                // The type matches when the item's type is compatible with the allowed type, or
                // when it equals the allowed type's parent; for example, a slot that allows a
                // subtype also takes items of its parent type.
                bool typeMatches = false;
                if (mod.EquipmentType.Entry.IsCompatibleWith((EquipmentType)AllowedType))
                {
                    typeMatches = true;
                }

                // If the base type is directly allowed, we have to check for parent types too
                if (AllowedType.Entry.ParentType != null && mod.EquipmentType.Equals(AllowedType.Entry.ParentType))
                {
                    typeMatches = true;
                }
                
                if (!typeMatches)
                    return DragAndDropAccept.Reject;
            }

            // Allow swapping compatible weapons
            if (_item != null)
            {
                // Swap rules apply only when the slot is occupied and the drag comes from another
                // equipment slot. The occupant must fit the source's allowed type or its parent,
                // and a source with no allowed type takes anything. A drag from elsewhere into an
                // occupied slot is a plain Accept, and the occupant goes to the inventory.
                var otherSlot = DragAndDropHandler.Instance.Source as EquipmentModSlot;
                if (otherSlot != null)
                {
                    if (otherSlot.AllowedType == null) return DragAndDropAccept.Swap; // Others like tool are free

                    var invItem = (InventoryItem)_item;
                    if (invItem.EquipmentType.Equals(otherSlot.AllowedType) ||
                        (otherSlot.AllowedType.Entry.ParentType != null && invItem.EquipmentType.Equals(otherSlot.AllowedType.Entry.ParentType)))
                    {
                        return DragAndDropAccept.Swap;
                    }
                    return DragAndDropAccept.Reject;
                }
            }

            return DragAndDropAccept.Accept;
        }

        private bool IsTypeOkForPanelRow(InventoryItem mod, int row)
        {
            if (row < 2)
            {
                return mod.EquipmentType.Entry.IsWeaponType;
            }
            else
            {
                var parent = mod.EquipmentType.Entry.ParentType;
                if (row == 2)
                {
                    if (mod.EquipmentType.Entry.DatabaseID == ID.GetID("Equipment_Shield"))
                        return true;
                    return parent != null && parent.Entry.DatabaseID == ID.GetID("Equipment_Shield");
                }
                else
                {
                    if (mod.EquipmentType.Entry.DatabaseID == ID.GetID("Equipment_Tool"))
                        return true;
                    return parent != null && parent.Entry.DatabaseID == ID.GetID("Equipment_Tool");
                }

            }
        }
    }
}
