using System.Linq;
using UnityEngine;
using System.Collections.Generic;
using System;
using System.Diagnostics;
using Debug = UnityEngine.Debug;

namespace Derelicts
{
    /// <summary>
    /// Generates loot that can be found throughout the game, such as from enemy drops
    /// and from exploring abandoned ships
    /// </summary>
    public class LootGenerator
    {
        [Conditional("UNITY_EDITOR")]
        static void Log(string text) {
            Debug.Log(text);
        }

        /// <summary>
        /// Returns the index of the first bucket whose running sum of chance plus level times
        /// increase exceeds a roll in 0 to 99.999. For example, base "50,50" with increase "-5,5"
        /// at level 2 gives buckets of 40 and 60, so a roll of 45 returns 1.
        /// </summary>
        public static int WeightedChoice(string baseChances, string increasePerLevel, int level, int bonus = 0) {
            string[] baseArray = baseChances.Split(',');
            string[] increaseArray = increasePerLevel.Split(',');

            float sum = 0;
            float value = UnityEngine.Random.Range(0.0f, 99.999f);
            // A bonus shifts the roll toward later buckets, and clamping keeps it inside the 0 to
            // 99.999 range that the table chances are written for.
            value = Mathf.Min(value + bonus, 99.999f);
            for (int i = 0; i < baseArray.Length; ++i) {
                float baseChance;
                float increase;
                // A pair that fails to parse is skipped and adds nothing to the sum. The increase
                // list must have at least as many entries as the base list, or the index runs past
                // its end.
                if (float.TryParse(baseArray[i], out baseChance) && float.TryParse(increaseArray[i], out increase)) {
                    float chance = baseChance;
                    chance += level * increase;
                    sum += chance;
                    if (value < sum) {
                        return i;
                    }
                }
            }

            Debug.LogError("Chances don't sum up to 100? " + baseChances + "; " + increasePerLevel);
            // If the chances fall short of the roll, the result falls back to the first bucket.
            return 0;
        }


        public LootGenerator() {
            // The database has to be loaded before the consumable cache below can be built.
            if (!Database.HasInstance()) {
                DatabaseManager.Load(false);
            }
            // Built once per generator, so the set of installed content packs is fixed when the
            // generator is created.
            _consumableItems = Database.Instance.GetEntries<InventoryItem>()
                .Where(i => i.IsConsumable && ItemDLCCheck(i)).Select(i => i.DatabaseID.ToString()).ToArray();
        }

        private string[] _consumableItems;

        /// <summary>
        /// Check items for DLC drops. If found, mark the corresponding DLC as required
        /// in the save manager.
        /// </summary>
        /// <param name="items">Items have chance to have DLCProperty component</param>
        public void UpdateDLCRequired(IEnumerable<InventoryItem> items) {
            if (GameManager.HasInstance) {
                foreach (var item in items) {
                    var dlc = item.GetProperty<DLCProperty>();
                    if (dlc != null) {
                        GameManager.SaveManager.SetDLCRequired(dlc.DLCRequired);
                    }
                }
            }
        }

        /// <summary>
        /// Figures out if there are loot table entries for the given string. Used to desire either
        /// loot by name (for legacy natives) or by loot table (for rngs)
        /// </summary>
        /// <param name="enemyName">Name of enemy to search for</param>
        /// <returns>True if there is a named loot table entry</returns>
        public bool LootTableExistsForName(string enemyName) {
            // Matches the enemy name without regard to case, the same lookup EnemyDrop uses.
            return CSVReader.GetTable("UnitDrops").Find(l => l["UnitName"].Equals(enemyName, StringComparison.OrdinalIgnoreCase)) != null;
        }

        /// <summary>
        /// Generates an item drop from an enemy
        /// </summary>
        /// <param name="loot">Loot parameters; EnemyName selects the drop table</param>
        /// <returns>A list of items dropped from the designated enemy, or null if it has no drop table</returns>
        public List<InventoryItem> EnemyDrop(LootParameters loot) {
            var item = CSVReader.GetTable("UnitDrops").Find(l => l["UnitName"].Equals(loot.EnemyName, StringComparison.OrdinalIgnoreCase));

            if (item == null) {
                return null;
            }

            // The weighted index is itself the number of drops, so bucket 0 means no drops at all.
            int num = WeightedChoice(item["NumDropChances"], item["NumDropIncrease"], loot.Level, loot.NumDropsRollBonus);
            List<InventoryItem> droppedItems = new List<InventoryItem>();

            for (int i = 0; i < num; ++i) {
                InventoryItem drop = GetDropFromTable(loot, item["DropTypeTable"]);
                // Each roll may return null and is then dropped, so the list can be shorter than
                // the rolled count.
                if (drop != null) {
                    droppedItems.Add(drop);
                }
            }

            UpdateDLCRequired(droppedItems);

            return droppedItems;
        }

        /// <summary>
        /// Generates loot inside a ship
        /// </summary>
        /// <param name="ship">The ship parameters of the specific ship being looted</param>
        /// <param name="loot">List of required data that affects loot generation</param>
        public List<InventoryItem> LootSpawn(ShipParameters ship, LootParameters loot)
        {
            var lootSpawn = new List<InventoryItem>();
            string lootTable = (ship == null || string.IsNullOrEmpty(ship.LootTable)) ? "GenericShipLoot" : ship.LootTable;

            string dropTable = RollDropType(loot, lootTable);

            var ships = CSVReader.GetTable(lootTable);
            // The loot table has to contain a row for every drop type it can roll; a missing row
            // leaves item null and the next line throws.
            var item = ships.Find(l => l["DropType"] == dropTable);
            int num = WeightedChoice(item["NumDropChances"], item["NumDropIncrease"], loot.Level, loot.NumDropsRollBonus);
            if (GameManager.HasInstance) {
                var conditions = GameManager.Instance.CurrentShip.Info.ShipConditions;
                // Ships with the TouristTrap condition get 1.5 times the drops, for example 3
                // becomes 5 after rounding.
                if (conditions?.Contains("TouristTrap") == true) {
                    num = Stats.RoundToInt(num * 1.5f);
                }
            }
            for (int i = 0; i < num; ++i) {
                InventoryItem drop = GetDropFromTable(loot, dropTable);
                if (drop != null) {
                    lootSpawn.Add(drop);
                }
            }

            UpdateDLCRequired(lootSpawn);

            return lootSpawn;
        }

        /// <summary>
        /// Returns the last row reached once the running sum passes the roll, and the last row if
        /// the sum never does. An empty table makes the indexer fail.
        /// </summary>
        private string RollDropType(LootParameters loot, string table) {
            CSVTable t = CSVReader.GetTable(table);

            float roll = UnityEngine.Random.Range(0, 100f);
            float sum = 0f;
            int index = 0;
            // The loop stops after the first row whose sum exceeds the roll, and index keeps that
            // row.
            for (int i = 0; i < t.Count && sum <= roll; ++i) {
                float chance = t.GetFloat(i, "Chance");
                chance += t.GetFloat(i, "ChangePerLevel") * loot.Level;
                sum += chance;
                index = i;
            }

            return t[index]["DropType"];
        }

        public InventoryItem GetDropFromTable(LootParameters loot, string table) {
            InventoryItem drop = null;

            string dropType = RollDropType(loot, table);
            if (dropType == "AnyItem") {
                drop = AnyItem(loot);
            }
            else if (dropType == "AnyJunk") {
                drop = AnyJunk(loot);
            }
            else if (dropType == "AnyEquipment") {
                drop = AnyEquipment(loot);
            }
            else if (dropType == "AnyConsumable") {
                drop = AnyConsumable(loot);
            }
            else if (dropType == "NonUniqueEquipment") {
                drop = AnyEquipment(loot, false);
            }
            else if (dropType == "UniqueEquipment") {
                drop = UniqueEquipment(loot);
            }
            else if (CSVReader.GetTable(dropType) != null) {
                drop = GetDropFromTable(loot, dropType);
            }
            else if (Database.Instance.GetEntry<InventoryItem>(dropType) != null) {
                drop = InventoryItem.CreateItem(dropType);
            }
            else {
                var items = Database.Instance.GetEntries<InventoryItem>().Where(i => i.Name == dropType);
                if (items.Any()) {
                    drop = items.First().Clone(true);
                }
            }
            // Values are rolled on every drop path that returns an item carrying the random-values
            // property.
            if (drop != null && drop.GetProperty<RandomItemValuesProperty>() != null) {
                RollRandomValues(drop);
            }
            return drop;
        }
        /// <summary>
        /// Picks any non-unique, non-equipment item from the database
        /// </summary>
        public InventoryItem AnyItem(LootParameters loot, bool includeUniques = true) {
            var items = Database.Instance.GetEntries<InventoryItem>()
                .Where(i => i.GetProperty<EquipmentTypeProperty>() == null && !i.IsNotLootDrop && !i.IsUnique
                && ItemDLCCheck(i));
            var unique = Database.Instance.GetEntries<InventoryItem>()
    .Where(i => i.GetProperty<EquipmentTypeProperty>() == null && !i.IsNotLootDrop && i.IsUnique
    && ItemDLCCheck(i));

            // Without a game manager no unique items are tracked, so a unique can repeat. An empty
            // unique set makes the index range empty.
            if (!GameManager.HasInstance) {
                if (includeUniques && UnityEngine.Random.value < 0.05) {
                    return unique.ToArray()[UnityEngine.Random.Range(0, unique.Count())].Clone(true);
                }
                return RollWeightedAnyItem(items.ToArray()).Clone(true);
            }

            // Uniques already handed out in this save are excluded, so each unique drops at most
            // once.
            unique = unique.Where(i => !GameManager.State.GeneratedUniqueItemIds.Contains(i.DatabaseID.ToString()));

            InventoryItem rolledItem;
            // There is a 5% chance to give a unique. The chosen ID is recorded at once so it
            // cannot be rolled again.
            if (includeUniques && UnityEngine.Random.value < 0.05 && unique.Count() > 0) {
                rolledItem = unique.ToArray()[UnityEngine.Random.Range(0, unique.Count())];
                GameManager.State.GeneratedUniqueItemIds.Add(rolledItem.DatabaseID.ToString());
            } else {
                rolledItem = RollWeightedAnyItem(items.ToArray());
            }
        
            var item = rolledItem.Clone(true);
            UpdateDLCRequired(new[] { item });
            return item;
        }

        /// <summary>
        /// Gets any junk from the database
        /// </summary>
        /// <param name="loot">Loot Parameters that control the generation</param>
        public InventoryItem AnyJunk(LootParameters loot)
        {
            InventoryItem[] items = Database.Instance.GetEntries<InventoryItem>().
                Where(i => !i.IsNotLootDrop && i.IsJunk && ItemDLCCheck(i)).ToArray();
            InventoryItem rolledItem = RollWeightedAnyItem(items);
            UpdateDLCRequired(new[] { rolledItem });
            // The original entry is returned as a clone, so the database entry is never changed by
            // the caller.
            return rolledItem.Clone(true);
        }

        /// <summary>
        /// Checks to see if an item's DLCRequired flag has been enabled
        /// </summary>
        /// <param name="item">An InvenotyItem</param>
        /// <returns>True if the item does not have a DLCRequired flag or it's DLCRequired flag is set and you have the DLC</returns>
        private bool ItemDLCCheck(InventoryItem item) {
            // With no game manager, every item counts as available.
            if (!GameManager.HasInstance) {
                return true;
            }

            //Get the DLCRequired property off the item
            var dlcProperty = item.GetProperty<DLCProperty>();
            if (dlcProperty == null) {
                //this item has no DLCRequired property, is made available always
                return true;
            }
            //We have items we should not see anymore, check to see if the user has the flag enabled
            return GameManager.SaveManager.DLC.IsDLCInstalled(dlcProperty.DLCRequired);
        }

        /// <summary>
        /// Picks an item with chance proportional to its RollWeight. For example, weights 1 and 3
        /// give a target of 1 to 4, and targets 2 to 4 land on the second item. The item array must
        /// be non-empty with a positive total weight.
        /// </summary>
        private InventoryItem RollWeightedAnyItem(InventoryItem[] items) {
            int sumWeight = items.Sum(i => i.GetProperty<NameProperty>().RollWeight);
            int itemIndex = UnityEngine.Random.Range(0, sumWeight) + 1;
            int index = -1;
            do {
                ++index;
                itemIndex -= items[index].GetProperty<NameProperty>().RollWeight;
            } while (itemIndex > 0);
            return items[index];
        }

        /// <summary>
        /// Get either unique equipment or regular equipment from the database
        /// </summary>
        /// <param name="loot">Loot Parameters that control the generation</param>
        /// <param name="allowUniques">If false, AnyEquipment cannot return unique equipment</param>
        public InventoryItem AnyEquipment(LootParameters loot, bool allowUniques = true)
        {
            // The config value is a percentage, so 10 means a 10% chance. The single & still
            // evaluates both sides, and it reads the config only after HasInstance has been
            // checked.
            if (GameManager.HasInstance & allowUniques && UnityEngine.Random.value < GameManager.Config.uniqueEquipmentPercentage / 100f) {
                return UniqueEquipment(loot);
            } else {
                EquipmentGenerator generator = new EquipmentGenerator(loot);
                return generator.Generate();
            }
        }

        public InventoryItem AnyConsumable(LootParameters loot)
        {
            // A random pick from the cache built in the constructor, which only holds items whose
            // content pack is installed. An empty cache gives an empty index range.
            var item = InventoryItem.CreateItem(_consumableItems[UnityEngine.Random.Range(0, _consumableItems.Length)]);
            UpdateDLCRequired(new[] { item });
            return item;
        }

        public InventoryItem UniqueEquipment(LootParameters loot)
        {
            EquipmentGenerator generator = new EquipmentGenerator(loot);
            var item = generator.GenerateUnique();
            // With no unique available, this falls back to AnyEquipment, which can roll for a
            // unique again.
            if (item == null) {
                return AnyEquipment(loot);
            } else {
                return item; 
            }
        }

        public void RollRandomValues(InventoryItem item) {
            // should be no way for this to return null since its validated based on the existence of RandomIemValuesProperty
            var randomItemValues = item.GetProperty<RandomItemValuesProperty>();
            if (randomItemValues == null) {
                return;
            }

            var globalConfig = GameManager.Config;
            var stats = item.GetProperty<StatsProperty>(true);
            List<float> itemValues = new List<float>();
            foreach (var value in randomItemValues.Values) {
                // The curve reshapes a uniform 0 to 1 roll into a 0 to 1 position between the
                // bounds. For example, min 10, max 20 and a mapped value of 0.35 gives 13.5, which
                // is stored as a rounded whole number.
                float map = globalConfig.lootValueCurve.Evaluate(UnityEngine.Random.value);
                float finalValue = value.MinValue + map * (value.MaxValue - value.MinValue);
                itemValues.Add(Stats.RoundToInt(finalValue));
            }

            stats.ItemValues = itemValues.ToArray();
        }
    }
}
