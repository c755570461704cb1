/*
 * Shows a list of loot items in a grid and hands them out one at a time or all at once. Show
 * copies the items into a fresh ItemInventory, binds it to the inventory view, creates a floating
 * details panel and then listens for slot select, deselect and click events. Each item taken is
 * reported through OnTakeItem before its slot is cleared, and OnAllItemsTaken fires when a single
 * click empties the loot. With CheckInventorySpace on, the room left in the player's inventory
 * limits what can be taken, and a full inventory raises an alert. Hide and OnDisable both remove
 * the event handlers, but only OnDisable destroys the details panel.
 */
using System;
using System.Collections.Generic;
using DG.Tweening;
using PixelCrushers.DialogueSystem;
using UnityEngine;

namespace Derelicts
{
    public class LootInventoryPanel : MonoBehaviour
    {
        public event Action<InventoryItem> OnTakeItem;
        public event Action OnAllItemsTaken;

        public GameObject detailsPanelPrefab;
        public bool CheckInventorySpace { get; set; }
        public InventoryPanel inventoryPanel;

        ItemInventory _inventory;
        DetailsPanel _detailsPanel;

        public void Show(List<InventoryItem> items)
        {
            GetComponent<CanvasGroup>().DOFade(1f, 0.15f);
            
            _inventory = new ItemInventory();
            // The caller's list is only read, so clearing slots later does not change it.
            foreach (var item in items) _inventory.AddItem(item);

            inventoryPanel.ShowNewItemDot = false;
            inventoryPanel.SetInventory(_inventory, 0);
            inventoryPanel.Show();

            _detailsPanel = Instantiate(detailsPanelPrefab).GetComponent<DetailsPanel>();
            // Parented to the root rather than to this panel, keeping the local values it has in
            // the prefab.
            _detailsPanel.transform.SetParent(transform.root, false);

            InputManager.InventoryActions.Enabled = true;
            Events.OnSlotSelected += OnSlotSelected;
            Events.OnSlotDeselected += OnSlotDeselected;
            Events.OnSlotClicked += OnSlotClicked;
        }

        public void Hide()
        {
            // Alpha drops to 0 at once with no fade, and the details panel stays alive until
            // OnDisable.
            GetComponent<CanvasGroup>().alpha = 0f;
            InputManager.InventoryActions.Enabled = false;
            Events.OnSlotSelected -= OnSlotSelected;
            Events.OnSlotDeselected -= OnSlotDeselected;
            Events.OnSlotClicked -= OnSlotClicked;
        }

        public bool TakeAll()
        {
            if (CheckInventorySpace)
            {
                // Items are taken in slot order until availableSpace places are used; empty slots
                // use up no place.
                var availableSpace = GameManager.State.Inventory.GetAvailableSpace();
                for (int i = 0; i < _inventory.Length && availableSpace > 0; i++)
                {
                    if (_inventory.GetItem(i) != null)
                    {
                        OnTakeItem.SafeInvoke(_inventory.GetItem(i));
                        _inventory.SetItem(i, null);
                        availableSpace--;
                    }
                }

                // Example: with 5 items and 3 free places, the first 3 are taken and 2 stay
                // behind, so the alert shows and false is returned. This method does not raise
                // OnAllItemsTaken in either branch.
                if (_inventory.GetItemCount() > 0)
                {
                    DerelictsDialogueUI.Instance.ShowAlert(Localize.GetText("UI/InventoryFull"), 2f);
                    return false;
                }

            }
            else
            {
                // Without the space check, every item is taken and the result is always true.
                for (int i = 0; i < _inventory.Length; i++)
                {
                    if (_inventory.GetItem(i) != null)
                    {
                        OnTakeItem.SafeInvoke(_inventory.GetItem(i));
                        _inventory.SetItem(i, null);
                    }                
                }
            }
            return true;
        }

        void OnDisable()
        {
            InputManager.InventoryActions.Enabled = false;
            if (_detailsPanel != null)
            {
                Destroy(_detailsPanel.gameObject);
                _detailsPanel = null;
            }

            Events.OnSlotSelected -= OnSlotSelected;
            Events.OnSlotDeselected -= OnSlotDeselected;
            Events.OnSlotClicked -= OnSlotClicked;
        }

        void OnSlotSelected(DragAndDropSlot slot)
        {
            if (slot.Item == null) return;

            _detailsPanel.SetItem((InventoryItem)slot.Item);
            _detailsPanel.FixedWidth = 0f;
            _detailsPanel.ShowConnector(false);
            _detailsPanel.SetRightSide(false);

            // move the details panel to the slot's position
            var position = slot.View.GetWorldAnchor();
            // The slot's world anchor is turned into screen pixels and then scaled into root
            // canvas units. A screen-space-camera canvas uses its camera for this; any other mode
            // uses no camera.
            var root = transform.root as RectTransform;
            var rootCanvas = root.GetComponent<Canvas>();
            Vector3 screenPosition;
            if (rootCanvas.renderMode == RenderMode.ScreenSpaceCamera)
            {
                screenPosition = rootCanvas.worldCamera.WorldToScreenPoint(position);
            }
            else
            {
                screenPosition = RectTransformUtility.WorldToScreenPoint(null, position);
            }

            // Example: an x of 960 on a 1920-pixel-wide screen with a 1600-unit-wide root gives
            // 800.
            var targetPosition = new Vector2(screenPosition.x / Screen.width * root.rect.width, screenPosition.y / Screen.height * root.rect.height);
            (_detailsPanel.transform as RectTransform).anchoredPosition = targetPosition;

            AudioManager.PlayUISound("Inventory Slot Hover");
            _detailsPanel.Show();
        }

        void OnSlotDeselected(DragAndDropSlot slot)
        {
            _detailsPanel.Hide();
        }

        void OnSlotClicked(DragAndDropSlot slot, int clickCount)
        {
            if (slot.Item == null) return;
            // HasRoom(1) is checked on each click, because a click takes one item.
            if (CheckInventorySpace && !GameManager.State.Inventory.HasRoom(1))
            {
                DerelictsDialogueUI.Instance.ShowAlert(Localize.GetText("UI/InventoryFull"), 2f);
            }
            else
            {
                _detailsPanel.Hide();
                AudioManager.PlayUISound("Inventory Slot Drop");
                // The listener is told first and the slot is cleared after. The slot id is mapped
                // through the view to find the matching inventory index.
                OnTakeItem.SafeInvoke(slot.Item as InventoryItem);
                _inventory.SetItem(inventoryPanel.SlotIdToInventoryIndex(slot.SlotId), null);
                // Only this click path raises the event once the loot is empty.
                if (_inventory.GetItemCount() == 0) OnAllItemsTaken.SafeInvoke();
            }
        }
    }
}
