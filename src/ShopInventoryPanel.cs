/*
 * Drives the shop's item grid. In buy mode it shows the shop stock as is. In sell mode it shows a
 * packed copy of the crew inventory: the non-empty slots are copied into a new inventory sized to
 * whole pages, and _shopToCrewSlotMap records each item's real index. SlotIdToInventoryIndex uses
 * that map to turn a shown slot back into a slot of the real inventory. Show(true) subscribes to
 * slot selection and page changes, and Show(false) removes both handlers. Each UpdateContents
 * reselects the remembered slot once the grid reports a valid layout, which refreshes the details
 * panel and the accept button.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Derelicts
{
    public class ShopInventoryPanel : MonoBehaviour
    {
        public ShopDetailsPanel detailsPanel;
        public GridLayoutGroup inventorySlotLayout;

        private ShopPanel _shopPanel;
        private InventoryPanel _inventoryPanel;
        /// <summary>
        /// Maps an index in the packed copy to an index in the real crew inventory. It is only
        /// filled in sell mode.
        /// </summary>
        private Dictionary<int, int> _shopToCrewSlotMap;
        /// <summary>
        /// The crew inventory itself. Sales clear slots here, and every sell-mode UpdateContents
        /// rebuilds the copy from it.
        /// </summary>
        private ItemInventory _realSellInventory;
        /// <summary>
        /// True from UpdateContents until the layout callback, so a reselection made by code plays
        /// no hover sound.
        /// </summary>
        private bool _isInLayout;

        /// <summary>
        /// -1 when nothing is selected. It is only set when a slot holding an item is selected.
        /// </summary>
        public int SelectedSlotId { get; set; }

        public InventoryPanel InventoryPanel => _inventoryPanel;

        public void Initialize(ShopPanel shop)
        {
            _shopPanel = shop;
            _inventoryPanel = GetComponent<InventoryPanel>();
            _inventoryPanel.ShowNewItemDot = false;
            _shopToCrewSlotMap = new Dictionary<int, int>();
            SelectedSlotId = -1;
        }

        /// <summary>
        /// Each Show(true) adds the handlers again, so calls must alternate with Show(false) or
        /// callbacks would fire twice.
        /// </summary>
        public void Show(bool show)
        {
            if (show)
            {
                InputManager.InventoryActions.Enabled = true;

                Events.OnSlotSelected += OnSlotSelected;
                detailsPanel.Show();

                _inventoryPanel.OnShowPage += OnPageChanged;
                
                UpdateContents();
            }
            else
            {
                InputManager.InventoryActions.Enabled = false;
                Events.OnSlotSelected -= OnSlotSelected;
                _inventoryPanel.OnShowPage -= OnPageChanged;
            }
        }

        public void SetInventory(ItemInventory inventory)
        {
            if (_shopPanel.Mode == ShopPanel.ShopMode.Sell)
            {
                // The real inventory is kept so that SlotIdToInventoryIndex can reach it; the grid
                // only ever sees the copy.
                _realSellInventory = inventory;
                CopySellInventory();
            }
            else
            {
                _inventoryPanel.SetInventory(inventory);
            }
        }

        private void CopySellInventory()
        {
            _shopToCrewSlotMap.Clear();
            
            var itemCount = _realSellInventory.GetItemCount();
            var slotsPerPage = GetSlotsPerPage();
            // Rounds the slot count up to whole pages. For example, 13 items with 12 slots per
            // page gives ceil(13/12) × 12 = 24 slots. An empty inventory still gets one page.
            itemCount = Mathf.CeilToInt((float)itemCount / (float)slotsPerPage) * slotsPerPage;
            if (itemCount == 0)
                itemCount = slotsPerPage;
            
            // copy the inventory into a clean one with one slot for each item
            var inventory = new ItemInventory(itemCount);
            var cleanInventorySlot = 0;
            // Empty slots are skipped, so the copy is packed. For example, items at real slots 0,
            // 3 and 7 give the map {0→0, 1→3, 2→7}.
            for (int i = 0; i < _realSellInventory.Length; ++i)
            {
                var item = _realSellInventory.GetItem(i);
                if (item != null)
                {
                    inventory.AddItem(_realSellInventory.GetItem(i));
                    _shopToCrewSlotMap.Add(cleanInventorySlot, i);
                    ++cleanInventorySlot;
                }
            }
            
            // The current page is passed back in, so rebuilding after a sale does not jump to
            // another page.
            var currPage = _inventoryPanel.CurrentPage;
            _inventoryPanel.SetInventory(inventory, currPage);
        }

        private void OnPageChanged(int page)
        {
            // If the remembered slot still resolves after the page change, the details stay.
            // Otherwise they are cleared and the accept button is disabled.
            if (SelectedSlotId != -1 && _inventoryPanel.GetSlot(SelectedSlotId) != null)
                return;

            _shopPanel.BuySellButtonEnabled = false;
            detailsPanel.SetItem(null);
        }

        public int GetSlotsPerPage()
        {
            // Depends on the grid's current laid-out size, so the page size used for the copy
            // follows the on-screen grid.
            UIHelpers.CalculateGridLayoutDimensions(inventorySlotLayout, out int rows, out int cols, true);
            return rows * cols;
        }
        
        public InventoryItem GetSelectedItem()
        {
            if (SelectedSlotId == -1)
                return null;
            
            return _inventoryPanel.GetSlot(SelectedSlotId).Item as InventoryItem;
        }

        public int SlotIdToInventoryIndex(int slotId)
        {
            if (_shopPanel.Mode == ShopPanel.ShopMode.Buy)
            {
                return _inventoryPanel.SlotIdToInventoryIndex(slotId);
            }

            // Sell mode translates in two steps: slot id to packed index, then packed index to
            // crew index, so packed index 2 becomes crew slot 7 in the example above. The packed
            // index must be in the map, or the dictionary lookup throws.
            var shopSlotIdx = _inventoryPanel.SlotIdToInventoryIndex(slotId);
            return _shopToCrewSlotMap[shopSlotIdx];
        }

        public void UpdateContents(bool selling = false)
        {
            // The one-shot handler is added before Show, so the layout-valid callback that Show
            // may trigger is not missed.
            _inventoryPanel.OnLayoutValid += OnInventoryLayoutValid;
            _isInLayout = true;

            if (_shopPanel.Mode == ShopPanel.ShopMode.Sell)
            {
                CopySellInventory();
            }

            _inventoryPanel.Show();
        }

        private void OnInventoryLayoutValid()
        {
            // Removing the handler first makes it run once per UpdateContents.
            _inventoryPanel.OnLayoutValid -= OnInventoryLayoutValid;

            // when the layout is valid then we have the proper layout group size for the grid slots
            // select now so that the button layout is correct
            if (SelectedSlotId != -1)
            {
                var slot = _inventoryPanel.GetSlot(SelectedSlotId);
                if (slot != null && slot.View != null)
                {
                    // OnSlotSelected is called directly as well, so the details and the accept
                    // button are refreshed even if Select alone does not raise the event.
                    slot.View.Select();
                    OnSlotSelected(slot);
                }
            }

            _isInLayout = false;
        }

        private void OnSlotSelected(DragAndDropSlot slot)
        {
            var item = slot.Item as InventoryItem;

            if (!_isInLayout)
            {
                AudioManager.PlayUISound("Inventory Slot Hover");
            }

            detailsPanel.SetItem(item);

            if (item != null)
            {
                // Quest items cannot be bought or sold, which overrides the button state that
                // SetItem just set.
                if (item.IsNeededForQuest || item.IsQuestItem)
                {
                    _shopPanel.BuySellButtonEnabled = false;
                }
                else
                {
                    _shopPanel.BuySellButtonEnabled = true;
                }

                SelectedSlotId = slot.SlotId;
            }
            else
            {
                // For an empty slot SelectedSlotId keeps its previous value; only the button is
                // disabled.
                _shopPanel.BuySellButtonEnabled = false;
            }
        }
    }
}
