using UnityEngine;
using UnityEngine.UI;

namespace Derelicts
{
	public class InventoryPanelSlotView : DragAndDropSlotView
	{
		private GameObject _newItemIndicator;

		protected override void Awake()
		{
			base.Awake();
			// Child 1 of the slot prefab must be the new-item dot.
			_newItemIndicator = transform.GetChild(1).gameObject;
		}

		public override void UpdateIcon()
		{
			base.UpdateIcon();

			// Show the new inventory dot if this item hasn't ever been inspected.
			var item = _slot.Item as InventoryItem;
			// The dot only shows when the owner panel enables it and the item has not been
			// inspected.
			if (item != null && _slot.Owner.ShowNewItemDot)
				_newItemIndicator.SetActive(!item.HasBeenInspected);
			else
				_newItemIndicator.SetActive(false);
		}
	}
}
