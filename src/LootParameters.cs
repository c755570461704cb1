using System;
using System.Collections.Generic;
using System.Linq;

namespace Derelicts {
    /// <summary>
    /// Contains parameters used for loot generation and the final list of loot after generation
    /// </summary>
    public class LootParameters {
        /// <summary>
        /// Name of enemy pool where the loot came from
        /// </summary>
        public string EnemyName { get; set; }

        /// <summary>
        /// Type of equipment that will be generated
        /// </summary>
        public EquipmentType EquipmentType { get; set; }

        /// <summary>
        /// Whether or not to use weapon types
        /// </summary>
        public bool UseWeaponTypes { get; set; }

        /// <summary>
        /// Name of the item that the equipment will spawn from instead of using
        /// random generation. null for random generation
        /// </summary>
        public string BaseItem { get; set; }

        /// <summary>
        /// FixedModType uses Any when no type is forced; Core and Extension pick the modifier type
        /// the item must carry.
        /// </summary>
        public enum ModType {
            Any,
            Core,
            Extension,
        }

        /// <summary>
        /// Forces a certain modifier type. Must be a core or an extension
        /// </summary>
        public ModType FixedModType { get; set; }

        /// <summary>
        /// Minimum number of modifiers this item will have
        /// </summary>
        public int MinModifiers { get; set; }

        /// <summary>
        /// Derelict level where the item was picked up
        /// </summary>
        public int Level { get; set; }

        /// <summary>
        /// Minimum derelict level where the item was picked up. This is effectively a minimum for Level. Ignored if its 0
        /// </summary>
        public int MinLevel { get; set; }

        /// <summary>
        /// Maximum derelict level where the item was picked up. This is effectively a maximum for Level. Ignored if its 0
        /// </summary>
        public int MaxLevel { get; set; }

        /// <summary>
        /// Bonus to add when rolling how many drops an enemy will have. All drop chances are rolled from 0-99.999
        /// </summary>
        public int NumDropsRollBonus { get; set; }

        /// <summary>
        /// The level of the drop. This is generally the level of the enemy that it dropped from
        /// </summary>
        public int ItemLevel { get; set; }

        /// <summary>
        /// Credits dropped for an enemy will be multiplied by this number
        /// </summary>
        public float CreditsMultiplier { get; set; }

        /// <summary>
        /// List of possible prefixes when naming an item
        /// </summary>
        public List<string> NamePrefixes { get; set; }

        /// <summary>
        /// If set picks items only from this array
        /// </summary>
        public InventoryItem[] DatabaseItemsCache { get; set; }
    }
}
