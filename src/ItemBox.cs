/*
 * Shows an inventory item's icon in the first child Image and reports the pointer entering and
 * leaving the box to onHover, with the item and true or false.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Derelicts
{
	public class ItemBox : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
	{
		private InventoryItem _item;

		public Action<InventoryItem, bool> onHover;

		public void SetItem(InventoryItem item)
		{
			_item = item;
			// SetItem expects a non-null item, since it reads Icon directly.
			transform.GetChild(0).GetComponent<Image>().sprite = item.Icon;
		}

		public void OnPointerEnter(PointerEventData data)
		{
			onHover.SafeInvoke(_item, true);
		}

		public void OnPointerExit(PointerEventData data)
		{
			onHover.SafeInvoke(_item, false);
		}
	}
}
