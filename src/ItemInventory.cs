/*
 * Stores items in a fixed-length array of slots, where null marks an empty slot, and fires events
 * when slots change, are added, resized or sorted. When CanStretch is set, adding to a full
 * inventory grows the array by one slot. Removals then move items from slots beyond the
 * research-based capacity (UpgradedSize) back into gaps below it and shrink the array. Items,
 * KeepSorted and CanStretch are the protobuf members.
 */
using System;
using System.Linq;
using ProtoBuf;
using UnityEngine;

namespace Derelicts
{
    [ProtoContract]
    public class ItemInventory
    {
        /// <summary>
        /// A slot's index is the position passed with OnItemChanged and OnItemAdded.
        /// </summary>
        private InventoryItem[] _items;
        private const int InitialSize = 100;

        [ProtoMember(1, OverwriteList = true)]
        public InventoryItem[] Items
        {
            get { return _items; }
            set { _items = value; }
        }

        public event Action<int, InventoryItem> OnItemChanged;
        public event Action<int, InventoryItem> OnItemAdded;
        public event Action<int> OnInventoryResized;
        public event Action OnInventorySorted;

        [ProtoMember(2)]
        public bool KeepSorted { get; set; }

        [ProtoMember(3)]
        public bool CanStretch { get; set; }

        public int Length
        {
            get 
            {
                if (_items == null) return 0;
                return _items.Length; 
            }
        }

        public int UpgradedSize
        {
            get
            {
                // The higher research tier is checked first, so it wins when both tiers are owned.
                if (GameManager.State.HasResearch("Research_Inventory_Size_2")) return 150;
                if (GameManager.State.HasResearch("Research_Inventory_Size_1")) return 125;
                return InitialSize;
            }
        }

        public ItemInventory()
        {
            _items = new InventoryItem[InitialSize];
        }

        public ItemInventory(int size = 100)
        {
            _items = new InventoryItem[size];
        }

        public InventoryItem GetItem(int index)
        {
            // An out-of-range index returns null instead of throwing.
            if (index < 0 || index >= _items.Length) return null;
            return _items[index];
        }

        public int FindIndex(string itemName, bool useDatabaseName = false)
        {
            if (useDatabaseName)
            {
                return Array.FindIndex(_items, item => item != null && item.DatabaseName == itemName);
            }
            else
            {
                return Array.FindIndex(_items, item => item != null && item.Name == itemName);
            }
        }

        public void SetItem(int index, InventoryItem item, bool checkExcess = true)
        {
            // OnItemChanged fires for every write, including clearing a slot. Passing checkExcess
            // false lets bulk removals compact only once at the end.
            _items[index] = item;
            OnItemChanged.SafeInvoke(index, item);

            if (checkExcess && CanStretch)
            {
                CheckExcessItems();
            }
        }

        public int GetAvailableSpace()
        {
            return _items.Count(i => i == null);
        }

        public bool HasRoom(int numItems = 1)
        {
            return _items.Count(i => i == null) >= numItems;
        }

        public int AddItem(InventoryItem item)
        {
            // Grows by one slot only when the inventory is full and stretchable. Without
            // stretching, a full inventory returns -1.
            if (!HasRoom() && CanStretch)
            {
                Resize(_items.Length + 1);
            }

            for (int i = 0; i < _items.Length; ++i)
            {
                if (_items[i] == null)
                {
                    // Junk, crew equipment and small or medium energy cells are marked as
                    // inspected when they are added.
                    if (item.IsJunk)
                    {
                        item.HasBeenInspected = true;
                    }
                    
                    if (item.GetProperty<NameProperty>().FolderName == "CrewEquipment")
                    {
                        item.HasBeenInspected = true;
                    }
                    
                    if (item.Name == "Small Energy Cell" || item.Name == "Medium Energy Cell")
                    {
                        item.HasBeenInspected = true;
                    }

                    _items[i] = item;
                    OnItemChanged.SafeInvoke(i, item);
                    OnItemAdded.SafeInvoke(i, item);
                    return i;
                }
            }

            return -1;
        }

        public InventoryItem[] GetAllItems(string itemName = null)
        {
            if (string.IsNullOrEmpty(itemName))
            {
                return _items.Where(item => item != null).ToArray();
            }
            else
            {
                return _items.Where(item => item != null && item.Name == itemName).ToArray();
            }
        }

        public int GetItemCount(string name = null)
        {
            if (name == null)
            {
                return _items.Count(item => item != null);
            }
            else
            {
                return _items.Count(item => item != null && item.DatabaseName == name);
            }
        }

        /// <summary>
        /// Clears slots matching DatabaseName, starting from the front, and returns how many were
        /// cleared. An amount of 0 or less removes every match.
        /// </summary>
        public int RemoveItems(string itemName, int amount)
        {
            int amountRemoved = 0;

            for (int i = 0; i < Length; i++)
            {
                if (_items[i] != null && _items[i].DatabaseName == itemName)
                {
                    SetItem(i, null, false);
                    amountRemoved++;
                    if (amount > 0 && amountRemoved >= amount) break;
                }
            }

            if (CanStretch)
            {
                CheckExcessItems();
            }

            return amountRemoved;
        }

        public bool RemoveItem(InventoryItem item)
        {
            for (int i = 0; i < Length; i++)
            {
                // Matches by reference and clears only the first slot holding that instance.
                if (_items[i] == item)
                {
                    SetItem(i, null, false);
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Our inventory can start at a larger than initial size. 
        /// We should shift all items to the front of the inventory and delete empty spaces to reduce the inventory size.
        /// </summary>
        public void CheckExcessItems()
        {
            int excessSlots = _items.Length - UpgradedSize;
            if (excessSlots <= 0) return; // No excess slots.

            int originalExcessSlots = excessSlots;
            // Each empty base slot receives the item from the last remaining overflow slot. With
            // 105 slots, UpgradedSize 100 and gaps at 3 and 7, slot 104 moves to 3 and slot 103
            // moves to 7, and the array shrinks to 103. An overflow slot that is already empty
            // still counts as freed.
            for (int i = 0; i < UpgradedSize && excessSlots > 0; i++)
            {
                if (_items[i] == null)
                {
                    SetItem(i, _items[UpgradedSize + excessSlots - 1], false);
                    SetItem(UpgradedSize + excessSlots - 1, null, false);
                    excessSlots--;
                }
            }

            if (originalExcessSlots != excessSlots)
            {
                // We were able to shrink down the inventory a bit.
                Resize(UpgradedSize + excessSlots);
            }
        }

        public void Resize(int numItems)
        {
            if (_items == null)
            {
                // A missing array is created at UpgradedSize rather than at numItems.
                _items = new InventoryItem[UpgradedSize];
                OnInventoryResized.SafeInvoke(numItems);
                return;
            }

            if (numItems != _items.Length)
            {
                // Array.Resize keeps items up to the new length; shrinking drops whatever was in
                // the removed slots.
                Array.Resize(ref _items, numItems);
                OnInventoryResized.SafeInvoke(numItems);
            }
        }

        public int GetEnergyReserve()
        {
            if (_items == null) return 0;

            // Each small cell counts as 100 and each medium cell as 300, the base amounts
            // UseEnergyCell adds before its bonus.
            return (_items.Count(item => item != null && item.Name == "Small Energy Cell") * 100 +
                        _items.Count(item => item != null && item.Name == "Medium Energy Cell") * 300);
        }

        public void SortByTypeAndLevel()
        {
            // GroupBy keeps items in their earlier order and OrderBy is stable, so within each
            // type core mods come first, then higher levels, then names. Only OnInventorySorted
            // fires; no per-slot events are raised.
            InventoryItem[] newItems = _items
                // Filter out empty slots
                .Where(item => item != null)

                // Order items by level and name
                // Core mods go before non-core.
                .OrderByDescending(i => i.IsCore)
                .ThenByDescending(i => i.Level)
                .ThenBy(i => i.Name)

                // Group by type
                .GroupBy(i => GetItemType(i))

                // Order groups by sort value
                .OrderBy(g => g.Key.SortOrder)
                .SelectMany(g => g)
                .ToArray();

            // Fill the slots with the sorted items, leaving the rest empty
            for (int i = 0; i < _items.Length; i++)
            {
                _items[i] = i < newItems.Length ? newItems[i] : null;
            }

            // Send event of sorted items.
            OnInventorySorted.SafeInvoke();
        }

        private EquipmentType GetItemType(InventoryItem item)
        {
            // Non-equipment items are grouped under the entry of EquipmentType.None.
            if (!item.IsEquipment) return EquipmentType.None.Entry;
            return item.EquipmentType.Entry;
        }
    }
}
