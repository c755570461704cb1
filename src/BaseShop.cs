/*
 * Sets up the base shop and keeps its stock in the shared game state. Initialize connects the shop
 * panel and creates ShopInventory if the state has none. When useItemList is set, it fills that
 * new inventory from shopItems. Each time the panel lays out, a randomly stocked shop whose
 * restock time has passed gets a fresh inventory from GenerateItems; otherwise any missing item
 * icons are rebuilt. AddItem grows the inventory by one page of slots whenever it has no free
 * space.
 */
using UnityEngine;
using System.Collections.Generic;

namespace Derelicts {
    public class BaseShop : MonoBehaviour {
        public ShopPanel shopPanel;

        [Space]
        public int equipmentMin;
        public int equipmentMax;
        public int coreModMin;
        public int energyCellMin;
        public int energyCellMax;
        public int mapEquipmentMin;
        public int mapEquipmentMax;

        [Space]
        public bool useItemList;
        [InventoryItem] public string[] shopItems;

        /// <summary>
        /// Map equipment is picked at random from this list; with one entry, every pick is the
        /// same.
        /// </summary>
        List<string> _mapEquipmentNames = new List<string> {
            "Power Generator Mk1",
        };

        public void Initialize() {
            shopPanel.panelFader = GetComponent<PanelFader>();
            shopPanel.SellJunkAvailable = true;
            shopPanel.Initialize();

            bool isNewInventory = false;
            if (GameManager.State.ShopInventory == null) {
                // Starts at one page of slots and is allowed to stretch.
                GameManager.State.ShopInventory = new ItemInventory(shopPanel.inventoryPanel.GetSlotsPerPage());
                GameManager.State.ShopInventory.CanStretch = true;
                isNewInventory = true;
            }

            shopPanel.SetInventory(GameManager.State.ShopInventory);

            // The fixed item list is added only when the inventory is first made.
            if (useItemList && isNewInventory) {
                foreach (var itemName in shopItems) {
                    AddItem(InventoryItem.CreateItem(itemName));
                }
            }

            // Stays inactive after setup until it is shown.
            gameObject.SetActive(false);
        }

        public void Show(bool show) {
            shopPanel.Show(show);
        }

        /// <summary>
        /// Handlers are attached only while the shop is enabled.
        /// </summary>
        void OnEnable() {
            shopPanel.OnLayout += OnShopPanelLayout;
            shopPanel.OnHide += OnShopPanelHide;
        }

        void OnDisable() {
            shopPanel.OnLayout -= OnShopPanelLayout;
            shopPanel.OnHide -= OnShopPanelHide;
        }

        void OnShopPanelLayout() {
            // Restocking applies only when useItemList is off and the game time has reached the
            // restock time. The next restock is then set to now plus the configured interval.
            if (!useItemList && GameManager.State.Time >= GameManager.State.NextShopRestockTime) {
                GameManager.State.ShopInventory = new ItemInventory(shopPanel.inventoryPanel.GetSlotsPerPage());
                GameManager.State.ShopInventory.CanStretch = true;
                GenerateItems();
                shopPanel.SetInventory(GameManager.State.ShopInventory);

                GameManager.State.NextShopRestockTime = GameManager.State.Time + GameManager.Config.shopRestockTime;
            } else {
                // Items whose Icon is null get it rebuilt before they are displayed.
                foreach (InventoryItem item in GameManager.State.ShopInventory.GetAllItems()) {
                    if (item.Icon == null) {
                        item.UpdateIcon();
                    }
                }
            }
        }

        void OnShopPanelHide() {
            BaseUIManager.Instance.ReturnToBase();
        }

        void GenerateItems() {
            // Loot is generated at the highest character level.
            var lootParams = new LootParameters {
                Level = GameManager.State.GetMaxCharacterLevel(),
            };

            // Equipment
            var generator = new EquipmentGenerator(lootParams);

            // The count is shared, so core items count toward the equipment total. With coreModMin
            // 2 and a roll of 6, two core items come first and then four of any kind.
            int count = 0;
            // Items that are not core are discarded, and generation repeats until coreModMin core
            // items have been added.
            while(count < coreModMin) {
                InventoryItem item = generator.Generate();
                if (item.IsCore) {
                    AddItem(item);
                    count++;
                }
            }

            // Integer Random.Range excludes its maximum, so the +1 makes equipmentMax reachable.
            int max = Random.Range(equipmentMin, equipmentMax + 1);
            while (count < max) {
                InventoryItem item = generator.Generate();

                // Stocking a DLC item marks the save as needing that DLC.
                DLCProperty dlcProperty = item.GetProperty<DLCProperty>();
                if (dlcProperty != null) {
                    GameManager.SaveManager.SetDLCRequired(dlcProperty.DLCRequired);
                }

                AddItem(item);
                count++;
            }

            // Energy Cells
            max = Random.Range(energyCellMin, energyCellMax + 1);
            for (int i = 0; i < max; i++) {
                InventoryItem item;
                if (Random.value < 0.5) {
                    item = InventoryItem.CreateItemNamed("Small Energy Cell");
                } else {
                    item = InventoryItem.CreateItemNamed("Medium Energy Cell");
                }
                AddItem(item);
            }

            // Map Equipment.
            int equipCount = Random.Range(mapEquipmentMin, mapEquipmentMax + 1);
            for (int i = 0; i < equipCount; i++) {
                InventoryItem item = InventoryItem.CreateItemNamed(_mapEquipmentNames[Random.Range(0, _mapEquipmentNames.Count)]);
                AddItem(item);
            }

            // Scavenging Kit.
            int kitCount = Random.Range(1, 4);
            for (int i = 0; i < kitCount; i++) {
                InventoryItem item = InventoryItem.CreateItemNamed("Scavenging Kit");
                AddItem(item);
            }

            // Extraction Beacon.
            int beaconCount = Random.Range(1, 3);
            for (int i = 0; i < beaconCount; i++) {
                InventoryItem item = InventoryItem.CreateItemNamed("Extraction Beacon");
                AddItem(item);
            }

            // DLC Items:

            // Field Treatment Kit.
            if (GameManager.SaveManager.DLC.IsDLCInstalled((int)DLCManager.DLCType.DLC1)) {
                // The integer range 1 to 2 (exclusive) gives one kit.
                int fieldKitCount = Random.Range(1, 2);
                for (int i = 0; i < fieldKitCount; i++) {
                    InventoryItem item = InventoryItem.CreateItemNamed("Field Treatment Kit");
                    AddItem(item);
                }

                // The save is marked as needing the DLC whenever it is installed.
                GameManager.SaveManager.SetDLCRequired((int)DLCManager.DLCType.DLC1);
            }

            // Hazard Protection.
            if (GameManager.State.MaxTierUnlocked >= 2) {
                var hazardCount = Random.Range(1, 4);
                for (int i = 0; i < hazardCount; i++) {
                    InventoryItem item = InventoryItem.CreateItemNamed("Hazard Protection");
                    AddItem(item);
                }
            }
        }

        void AddItem(InventoryItem item) {
            ItemInventory inventory = GameManager.State.ShopInventory;
            // When the inventory is full, it grows by one page: with 20 slots per page, a full 20
            // becomes 40.
            if (inventory.GetAvailableSpace() == 0) {
                inventory.Resize(inventory.Length + shopPanel.inventoryPanel.GetSlotsPerPage());
            }
            inventory.AddItem(item);
        }
    }
}
