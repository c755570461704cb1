namespace Derelicts
{
	/// <summary>
	/// Decides how a drop onto an inventory slot is handled from the drag source and the occupant.
	/// </summary>
	public class InventoryPanelSlot : DragAndDropSlot
	{
		public override DragAndDropAccept CanAcceptItem(IDragAndDropObject item)
		{
			if (_item == null)
				return DragAndDropAccept.Accept;

			// Between two inventory slots, an occupied target always swaps.
			if (DragAndDropHandler.Instance.Source is InventoryPanelSlot)
				return DragAndDropAccept.Swap;

			// If we're a mod item, we need to do some checks.
			if (DragAndDropHandler.Instance.Source is EquipmentModSlot modSlot)
			{
				var inventoryItem = _item as InventoryItem;
				if (inventoryItem.IsEquipment)
				{
					// Don't swap core and mods.
					if (inventoryItem.IsCore != modSlot.IsCoreSlot)
						return DragAndDropAccept.Reject;

					// Core check.
					if (inventoryItem.IsCore)
					{
						// If we're core and there's no allowed type, then swap.
						if (modSlot.AllowedType == null)
							return DragAndDropAccept.Swap;

						// Specific type is allowed.
						if (modSlot.AllowedType.Equals(inventoryItem.EquipmentType))
							return DragAndDropAccept.Swap;

						// Compatible types can be swapped.
						if (inventoryItem.EquipmentType.Entry.IsCompatibleWith(modSlot.AllowedType.Entry) || modSlot.AllowedType.Entry.IsCompatibleWith(inventoryItem.EquipmentType.Entry))
							return DragAndDropAccept.Swap;
					}
					// Mod check.
					else
					{
						// Grab the core equipment from the slot.
						InventoryItem coreEquipment = null;
						// Mods[0] holds the element's core; a mod can only be checked against it,
						// so with no core the drop is ignored.
						if (modSlot.Element != null && modSlot.Element.Equipment != null && modSlot.Element.Equipment.Mods[0] != null)
							coreEquipment = modSlot.Element.Equipment.Mods[0];

						// No core equipment!
						if (coreEquipment == null)
							return DragAndDropAccept.Ignore;

						// The mod must be compatible with the core equipment.
						if (inventoryItem.EquipmentType.Entry.IsCompatibleWith(coreEquipment.EquipmentType.Entry) || coreEquipment.EquipmentType.Entry.IsCompatibleWith(inventoryItem.EquipmentType.Entry))
							return DragAndDropAccept.Swap;
					}

					return DragAndDropAccept.Reject;
				}
			}

			// Also reached for sources other than inventory and mod slots, and for non-equipment
			// items dropped from a mod slot.
			return DragAndDropAccept.Ignore;
		}

		public override void AcceptDrop(IDragAndDropObject obj, bool swap)
		{
			base.AcceptDrop(obj, swap);
			AudioManager.PlayUISound("Inventory Slot Drop", false);
		}
	}
}
