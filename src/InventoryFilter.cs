/*
 * Serializes an inventory filter with protobuf and turns it into an index map over an
 * ItemInventory. InventorySlotMap rebuilds a dense map from view index to inventory index when it
 * is constructed, on SetFilter and on each UpdateMap call. With no filter, or an inactive one, the
 * map is the identity over every inventory slot, empty slots included. GetItem and GetIndex read
 * through the map, and GetIndexReverse searches it linearly.
 */
using System.Collections.Generic;
using ProtoBuf;

namespace Derelicts
{
	[ProtoContract]
	public class InventoryFilter
	{
		[ProtoMember(1)]
		public bool IsActive;

		[ProtoMember(2)]
		public string EquipmentSlotType;

		[ProtoMember(3)]
		public string EquipmentType;

		[ProtoMember(4)]
		public bool? IsCore;

		[ProtoMember(5)]
		public bool? IsLoot;

		[ProtoMember(6)]
		public bool KeepSorted;

		/// <summary>
		/// Copies IsActive, EquipmentType, IsCore and IsLoot; EquipmentSlotType and KeepSorted on
		/// the copy keep their defaults, null and false.
		/// </summary>
		public InventoryFilter Clone()
		{
			return new InventoryFilter
			{
				IsActive = IsActive,
				EquipmentType = EquipmentType,
				IsCore = IsCore,
				IsLoot = IsLoot
			};
		}
	}

	public class InventorySlotMap
	{
		private ItemInventory _inventory;
		private Dictionary<int, int> _map;
		private InventoryFilter _filter;

		// Properties.
		public int Length => _map == null ? 0 : _map.Count;
		public InventoryFilter Filter => _filter;

		public InventorySlotMap(ItemInventory inventory)
		{
			_inventory = inventory;
			_map = new Dictionary<int, int>();
			_filter = null;

			// Start with a full map.
			UpdateMap();
		}

		public int GetIndex(int mapIndex)
		{
			if (!_map.ContainsKey(mapIndex))
				return -1;

			return _map[mapIndex];
		}

		public int GetIndexReverse(int inventoryIndex)
		{
			foreach (var index in _map)
				if (index.Value == inventoryIndex)
					return index.Key;

			return -1;
		}

		public InventoryItem GetItem(int mapIndex)
		{
			if (!_map.ContainsKey(mapIndex))
				return null;

			return _inventory.GetItem(_map[mapIndex]);
		}

		public void SetFilter(InventoryFilter filter)
		{
			_filter = filter;

			// Find the new list of matching indexes.
			UpdateMap();
		}

		public void UpdateMap()
		{
			_map.Clear();

			// Note: if we are not using a filter, our map is a 1-1 mapping, not a sub-set.
			if (_filter == null || !_filter.IsActive)
			{
				// Straight 1-1 map.
				for (int i = 0; i < _inventory.Length; i++)
					_map.Add(i, i);

				return;
			}

			// A non-empty slot type wins over the plain equipment type, and if both are empty the
			// lookup uses Equipment_None.
			string equipmentType = !string.IsNullOrEmpty(_filter.EquipmentSlotType) ? _filter.EquipmentSlotType : _filter.EquipmentType;
			bool flexibleWeaponMode = equipmentType == "Equipment_AnyWeapon";
			string lookupType = string.IsNullOrEmpty(equipmentType) ? "Equipment_None" : equipmentType;
			var matchingEquipmentType = Database.Instance.GetEntry<EquipmentType>(lookupType);
			int mapIndex = 0;

			for (int index = 0; index < _inventory.Length; index++)
			{
				var item = _inventory.GetItem(index);
				if (item != null)
				{
					bool match = false;

					// When IsLoot is set, an item matches if its IsEquipment differs from it, so
					// IsLoot true selects items that are not equipment.
					if (_filter.IsLoot != null)
					{
						if (item.IsEquipment != _filter.IsLoot)
							match = true;
					}

					if (flexibleWeaponMode)
					{
						if (item.IsEquipment && item.EquipmentType.Entry.IsWeaponType)
							match = true;
					}

					// If we have an equipment type, then match equipment types.
					if (item.IsEquipment && _filter.EquipmentSlotType != null)
					{
						// Reading Value needs IsCore to be set whenever EquipmentSlotType is not
						// null. A non-core filter accepts compatibility in either direction; a
						// core filter accepts only an item compatible with the filter type.
						if (!_filter.IsCore.Value)
						{
							if (item.EquipmentType.Entry.IsCompatibleWith(matchingEquipmentType) || matchingEquipmentType.IsCompatibleWith(item.EquipmentType.Entry))
								match = true;
						}
						else if (item.EquipmentType.Entry.IsCompatibleWith(matchingEquipmentType))
							match = true;
					}

					if (item.IsEquipment && _filter.EquipmentType != null)
					{
						if (matchingEquipmentType == EquipmentType.None.Entry || item.EquipmentType.Entry.IsCompatibleWith(matchingEquipmentType))
							match = true;
					}

					// Equipment must match the core setting of the filter.
					if (item.IsEquipment && _filter.IsCore.HasValue && item.IsCore != _filter.IsCore.Value)
						match = false;

					// Add the subset entry if it matched?
					if (match)
					{
						// Null items never reach this point, so for example matches at inventory
						// slots 1 and 4 give {0→1, 1→4} and Length 2.
						_map.Add(mapIndex, index);
						mapIndex++;
					}
				}
			}
		}
	}
}
