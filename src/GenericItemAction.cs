/*
 * Wraps an inventory item type as a crew action, taking its name, description and icons from a
 * template item created once in the constructor. If the template has charges, stock is the sum of
 * charges left across all matching inventory items; otherwise it is the item count. Execute uses
 * the first matching item and removes it from the inventory only when its Use call returns true.
 */
using UnityEngine;

namespace Derelicts
{
    public class GenericItemAction : ICrewAction
    {
        private string _itemName;
        private string _availableIconPath;
        private string _unavailableIconPath;
        private InventoryItem _item;
        
        /// <summary>
        /// A null icon path argument falls back to the template item's own icon, so callers may
        /// pass null for either the available or the unavailable state.
        /// </summary>
        public GenericItemAction(string itemName, string availableIconPath, string unavailableIconPath) {
            _itemName = itemName;
            _item = InventoryItem.CreateItemNamed(_itemName);
            if (_item == null) {
                Debug.LogError("No item found for action: " + _itemName);
            }
            this._availableIconPath = availableIconPath;
            this._unavailableIconPath = unavailableIconPath;
            
            if (availableIconPath == null) {
                _availableIconPath = _item.IconPath;
            }
            if (unavailableIconPath == null) {
                _unavailableIconPath = _item.IconPath;
            }
        }

        public string Name
        {
            get { return _item.LocalizedName; }
        }

        public string Description
        {
            get { return _item.Description; }
        }

        public string ItemName
        {
            get { return _itemName; }
        }

        public string AvailableIconPath
        {
            get { return _availableIconPath; }
        }

        public string UnavailableIconPath
        {
            get { return _unavailableIconPath; }
        }

        public int GetStock()
        {
            // A template with zero charges counts whole items. Otherwise charges are summed: for
            // example, three items holding 2, 0 and 1 charges give a stock of 3.
            if (_item.Charges == 0) {
                return GameManager.State.Inventory.GetItemCount(_itemName);
            }
            
            var currentCharges = 0;
            var matchingItems = GameManager.State.Inventory.GetAllItems(_itemName);
            foreach (var item in matchingItems) {
                currentCharges += item.Charges;
            }

            return currentCharges;
        }

        public int GetChargesPerItem()
        {
            // Zero or negative template charges are reported as one, so this value is always at
            // least 1.
            if (_item.Charges <= 0) {
                return 1;
            }
            return _item.Charges;
        }

        public bool IsAvailable()
        {
            return true;
        }

        public bool Validate(out string text)
        {
            // Validate gives no message, and availability depends only on stock being above zero.
            text = null;
            return GetStock() > 0;
        }

        public void Execute()
        {
            var inventory = GameManager.State.Inventory;
            var index = inventory.FindIndex(_itemName);
            if (index != -1) {
                var stims = inventory.GetItem(index);
                if (stims.Use()) {
                    inventory.RemoveItem(stims);
                }
            }
        }
    }
}
