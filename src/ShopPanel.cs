/*
 * Runs the shop screen: it switches between buying the shop's stock and selling the crew
 * inventory, and applies each trade to GameManager.State. Initialize wires the two subpanels to
 * this panel and must come before Show. Show(true) pushes a fresh set of input listeners and
 * subscribes to slot clicks; Hide pops the listeners and unsubscribes, so the two must pair.
 * Layout and mode setup run a frame later in a coroutine. In NPC mode the partner has its own
 * credits, which grow when the player buys and shrink when the player sells. Selling is refused if
 * the partner is short, and every NPC trade reports the new total and raises the encounter's
 * relationship value at a habitation.
 */
using InControl;
using System.Collections;
using System.Collections.Generic;
using System;
using UnityEngine;
using UnityEngine.UI;
using DG.Tweening;

namespace Derelicts
{
    public class ShopPanel : MonoBehaviour
    {
        public enum ShopMode
        {
            Buy,
            Sell
        }

        public ToggleButton buyButton;
        public ToggleButton sellButton;
        public Button acceptButton;
        public GameObject sellJunkButtonFrame;
        public ShopInventoryPanel inventoryPanel;
        public ShopDetailsPanel detailsPanel;
        public TMPro.TextMeshProUGUI fillEnergyButtonText;
        public TMPro.TextMeshProUGUI sellJunkButtonText;
        public CreditsDisplay creditsDisplay;
        public CreditsDisplay NPCCreditsDisplay;
        public Vector2 normalCreditsPosition;
        public Vector2 creditsPositionWithNPC;
        public PanelFader panelFader;

        [Space]
        public GameObject[] effects;

        public Action OnLayout;
        public Action OnHide;
        public Action<int> OnNPCCreditsChanged;

        /// <summary>
        /// The shop's stock. A purchase clears the bought item's slot here.
        /// </summary>
        private ItemInventory _inventory;
        private ShopMode _mode;

        public ItemInventory Inventory => _inventory;
        public ShopMode Mode => _mode;
        public bool SellJunkAvailable { get; set; }
        public bool NPCMode { get; private set; }
        public int NPCCredits { get; set; }
        public bool IsVisible { get; private set; }
        /// <summary>
        /// Setting this changes both the button's interactable state and its label colour, so the
        /// label shows whether a trade is possible.
        /// </summary>
        public bool BuySellButtonEnabled
        {
            get => acceptButton.interactable;
            set
            {
                acceptButton.interactable = value;
                acceptButton.GetComponentInChildren<TMPro.TextMeshProUGUI>().color = value ? HexRGB.Color("b0b0b0") : HexRGB.Color("b0b0b000");
            }
        }
        public bool SellJunkButtonEnabled
        {
            get { return sellJunkButtonFrame.activeSelf; }
            set { sellJunkButtonFrame.SetActive(value); }
        }

        public void Initialize()
        {
            inventoryPanel.Initialize(this);
            detailsPanel.Initialize(this);
            // The energy panel is shown by default; SetNPCMode hides it, so it must be called
            // after Initialize.
            transform.Find("EnergyPanel").gameObject.SetActive(true);
            _mode = ShopMode.Buy;
        }

        public void SetInventory(ItemInventory inventory)
        {
            _inventory = inventory;
        }

        public void SetNPCMode()
        {
            NPCMode = true;
            // The player's credits display moves aside to make room for the NPC's credits display.
            creditsDisplay.transform.GetComponent<RectTransform>().anchoredPosition = creditsPositionWithNPC;
            NPCCreditsDisplay.gameObject.SetActive(true);
            NPCCreditsDisplay.SetNPCMode();
            transform.Find("EnergyPanel").gameObject.SetActive(false);
        }
        
        public void Show(bool show)
        {
            // The fader is fetched on first use if it was not assigned.
            if (panelFader == null)
            {
                panelFader = GetComponent<PanelFader>();
            }
            
            if (show)
            {
                IsVisible = true;

                DragAndDropHandler.Instance.ClickToSelectMode = true;
                Events.OnSlotClicked += OnSlotClicked;

                EnableEffects(true);
                panelFader.Show(true);
                // Everything in DelayedLayout runs on the next frame, after the rest of this
                // block.
                StartCoroutine(DelayedLayout());
                creditsDisplay.SetCredits(GameManager.State.Credits, false);
                UpdateEnergyButton();

                // The previous listener set is saved before the shop's own are added; Hide pops it
                // back. Tab1 and PreviousTab both switch to buying, and Tab2 and NextTab both
                // switch to selling.
                InputManager.Instance.PushListeners();
                InputManager.Instance.AddListener(InputManager.Actions.Tab1, OnBuyButton);
                InputManager.Instance.AddListener(InputManager.Actions.Tab2, OnSellButton);
                InputManager.Instance.AddListener(InputManager.Actions.PreviousTab, OnBuyButton);
                InputManager.Instance.AddListener(InputManager.Actions.NextTab, OnSellButton);
                InputManager.Instance.AddListener(InputManager.Actions.Select, OnAcceptButton);
                InputManager.Instance.AddListener(InputManager.Actions.AlternativeAction3, OnSellJunkButton);
                InputManager.Instance.AddListener(InputManager.Actions.Exit, OnCloseButton);
            }
            else
            {
                Hide();

                EnableEffects(false);
                panelFader.Show(false);
            }
        }

        private IEnumerator DelayedLayout()
        {
            yield return null;
            if (NPCMode)
                NPCCreditsDisplay.SetCredits(NPCCredits, false);
            OnLayout.SafeInvoke();
            inventoryPanel.Show(true);
            inventoryPanel.InventoryPanel.ShowNewItemDot = false;
            // Reapplies the stored mode, so reopening the shop returns to the last tab used.
            SetMode(_mode);
        }

        public void Hide()
        {
            InputManager.Instance.PopListeners();
            IsVisible = false;
            DragAndDropHandler.Instance.ClickToSelectMode = false;
            Events.OnSlotClicked -= OnSlotClicked;
            inventoryPanel.Show(false);
            OnHide.SafeInvoke();
        }

        /// <summary>
        /// Both branches clear the details, point the grid at the right inventory and rebuild it.
        /// Sell mode builds the packed copy of GameManager.State.Inventory.
        /// </summary>
        public void SetMode(ShopMode mode)
        {
            _mode = mode;
            if (mode == ShopMode.Buy)
            {
                buyButton.SetSelected(true);
                sellButton.SetSelected(false);
                detailsPanel.SetItem(null);
                inventoryPanel.SetInventory(_inventory);
                inventoryPanel.UpdateContents();
            }
            else
            {
                buyButton.SetSelected(false);
                sellButton.SetSelected(true);
                detailsPanel.SetItem(null);
                inventoryPanel.SetInventory(GameManager.State.Inventory);
                inventoryPanel.UpdateContents(true);
            }

            UpdateSellJunkButton();
        }

        private void UpdateEnergyButton()
        {
            // Example: MaxEnergy 100 and Energy 70 give a refill of 30 points. At 1.5 credits per
            // point the cost is 45, shown in the button text. When energy is full the text says so
            // instead.
            var maxRefill = GameManager.State.MaxEnergy - GameManager.State.Energy;
            var creditsCost = Stats.RoundToInt(maxRefill * GameManager.Config.energyRefillCostPerPoint);
            if (maxRefill > 0)
            {
                fillEnergyButtonText.text = string.Format(Localize.GetText("Shop/FillEnergyFormat"), creditsCost);
            }
            else
            {                
                fillEnergyButtonText.text = Localize.GetText("Shop/EnergyFull");
            }
        }

        private void UpdateSellJunkButton()
        {
            // Sell-junk only appears in sell mode, and only when SellJunkAvailable was set.
            if (!SellJunkAvailable || _mode == ShopMode.Buy)
            {
                SellJunkButtonEnabled = false;
                return;
            }

            // Adds up the sell prices of junk items, skipping quest-needed ones. An item counts as
            // junk if it is flagged itself or if its database entry is flagged.
            var inventory = GameManager.State.Inventory.GetAllItems();
            var totalJunkValue = 0;
            foreach (var item in inventory)
            {
                if (item.IsNeededForQuest)
                    continue;

                if (item.IsJunk || IsBaseItemJunk(item))
                {
                    totalJunkValue += item.AdjustedSellPrice;
                }
            }

            if (totalJunkValue > 0)
            {
                SellJunkButtonEnabled = true;
                sellJunkButtonText.text = string.Format(Localize.GetText("Shop/SellJunkFormat"), totalJunkValue);
            }
            else
            {
                SellJunkButtonEnabled = false;
            }
        }

        /// <summary>
        /// Looks up the database entry whose id comes from the item's Name. When no id is found,
        /// the item is not junk.
        /// </summary>
        private bool IsBaseItemJunk(InventoryItem item)
        {
            var itemId = InventoryItem.GetItemId(item.Name);
            
            if (itemId == null)
                return false;
            
            return Database.Instance.GetEntry<InventoryItem>(itemId).IsJunk;
        }

        private void EnableEffects(bool enable)
        {
            foreach (var fx in effects)
                fx.SetActive(enable);
        }

        public void OnBuyButton()
        {
            SetMode(ShopMode.Buy);
        }

        public void OnSellButton()
        {
            SetMode(ShopMode.Sell);
        }

        /// <summary>
        /// Uses the same junk rules as UpdateSellJunkButton, but also clears each junk slot.
        /// Example: junk priced 15 and 10 gives UseCredits(-25), which adds 25 credits. NPCCredits
        /// is neither checked nor changed here.
        /// </summary>
        public void OnSellJunkButton()
        {
            if (!SellJunkAvailable || _mode == ShopMode.Buy)
                return;

            var junkValue = 0;
            for (int i = 0; i < GameManager.State.Inventory.Length; ++i)
            {
                var item = GameManager.State.Inventory.GetItem(i);
                if (item != null)
                {
                    if (item.IsNeededForQuest)
                        continue;

                    if (item.IsJunk || IsBaseItemJunk(item))
                    {
                        junkValue += item.AdjustedSellPrice;
                        GameManager.State.Inventory.SetItem(i, null);
                    }
                }
            }
            GameManager.State.UseCredits(-junkValue);
            AudioManager.PlayUISound("Shop Transaction");

            SellJunkButtonEnabled = false;
            inventoryPanel.UpdateContents(true);
        }

        public void OnEnergyButton()
        {
            // GetEnergyRefillCost returns the credit cost and outputs the number of points. A
            // negative UseEnergy adds those points, then the cost is charged.
            var maxRefill = GameManager.State.GetEnergyRefillCost(out var refillAmount);
            if (refillAmount > 0)
            {
                GameManager.State.UseEnergy(-refillAmount);
                GameManager.State.UseCredits(maxRefill);
                UpdateEnergyButton();
            }
        }

        public void OnAcceptButton()
        {
            var selectedItem = inventoryPanel.GetSelectedItem();
            if (selectedItem == null)
                return;

            if (_mode == ShopMode.Buy)
            {
                // A purchase needs enough credits and one free slot; otherwise nothing changes,
                // and a full inventory shows an alert.
                if (GameManager.State.Credits < selectedItem.AdjustedBuyPrice)
                    return;

                if (!GameManager.State.Inventory.HasRoom(1))
                {
                    DerelictsDialogueUI.Instance.ShowAlert(Localize.GetText("UI/InventoryFull"), 2f);
                    return;
                }

                GameManager.State.UseCredits(selectedItem.AdjustedBuyPrice);
                if (NPCMode)
                {
                    NPCCredits += selectedItem.AdjustedBuyPrice;
                    NPCCreditsDisplay.SetCredits(NPCCredits);
                    OnNPCCreditsChanged.SafeInvoke(NPCCredits);
                    UpdateHabitationRelationship(selectedItem.AdjustedBuyPrice);
                }

                // The crew receives a clone, and the shop's slot is cleared through the buy-mode
                // index, which maps slots directly.
                var itemClone = selectedItem.Clone(true);

                GameManager.State.Inventory.AddItem(itemClone);
                _inventory.SetItem(inventoryPanel.SlotIdToInventoryIndex(inventoryPanel.SelectedSlotId), null);
                inventoryPanel.detailsPanel.SetItem(null);
            }
            else
            {
                // Quest-needed items cannot be sold.
                if (selectedItem.IsNeededForQuest)
                    return;

                if (NPCMode)
                {
                    if (NPCCredits < selectedItem.AdjustedSellPrice)
                        return;
                    NPCCredits -= selectedItem.AdjustedSellPrice;
                    NPCCreditsDisplay.SetCredits(NPCCredits);
                    OnNPCCreditsChanged.SafeInvoke(NPCCredits);
                    UpdateHabitationRelationship(selectedItem.AdjustedSellPrice);
                }

                // A negative UseCredits pays the player; the same call with a positive amount
                // charges for purchases.
                GameManager.State.UseCredits(-selectedItem.AdjustedSellPrice);

                inventoryPanel.detailsPanel.SetItem(null);
                // The slot is translated through the sell map, so the item is removed from the
                // real crew inventory rather than from the packed copy.
                GameManager.State.Inventory.SetItem(inventoryPanel.SlotIdToInventoryIndex(inventoryPanel.SelectedSlotId), null);
                UpdateSellJunkButton();
            }

            // Rebuilds the grid; in sell mode this repacks the crew inventory without the sold
            // item.
            inventoryPanel.UpdateContents();
        }

        public void OnCloseButton()
        {
            EnableEffects(false);
            Hide();
            panelFader.Show(false);
        }

        private void OnSlotClicked(DragAndDropSlot slot, int clickCount)
        {
            // A double-click trades only while the accept button is enabled. The sound plays
            // before OnAcceptButton, which can still return without trading.
            if (clickCount == 2 && BuySellButtonEnabled)
            {
                AudioManager.PlayUISound("Shop Transaction");
                OnAcceptButton();
            }
        }

        /// <summary>
        /// Needs both an EncounterTile and a HabitationTile on the player's tile. The relationship
        /// rises by credits times the configured per-credit rate, so 40 credits at a rate of 0.5
        /// adds 20.
        /// </summary>
        private void UpdateHabitationRelationship(int credits)
        {
            var encounterTile = GameManager.Player.CurrentTile.GetContents<EncounterTile>();
            if (encounterTile == null)
            {
                return;
            }
            var habitation = GameManager.Player.CurrentTile.GetContents<HabitationTile>();
            if (habitation == null)
            {
                return;
            }
            encounterTile.IncreaseEV("Relationship", credits * GameManager.Config.habitationRelationshipIncreasePerCredit);
        }
    }
}
