/*
 * Represents an item as a list of ItemProperty objects, and many of its getters look up one
 * property by type through GetProperty and return a default when it is absent. Static factories
 * find a database template by ID or name, clone it, pick a random icon variant and load its
 * sprite. Names, descriptions and prices are worked out on demand from localisation tables and
 * from the stats property's item values, where each named random value is paired with an item
 * value by position. Only Properties, HasBeenInspected and BaseItemID are protobuf members. The
 * equipment type is resolved on first use and then cached.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Serialization;
using Polenter.Serialization;
using ProtoBuf;
using UnityEngine;

namespace Derelicts
{
    [ProtoContract]
    public class InventoryItem : DatabaseEntry, IDragAndDropObject, IStatSource
    {
        /// <summary>
        /// Root folder that LoadItemIcon combines with the relative path stored in an IconProperty.
        /// </summary>
        public static readonly string ItemIconPath = "Assets/Sprites/UI";

        /// <summary>
        /// Sprite loaded by UpdateIcon; it stays null until UpdateIcon runs, and Clone(false)
        /// leaves it unset.
        /// </summary>
        private Sprite _icon;
        /// <summary>
        /// Records whether _equipmentType has been resolved, so the lookup runs only once even when
        /// it finds nothing.
        /// </summary>
        private bool _hasEquipmentType;
        private DatabaseEntryRef<EquipmentType> _equipmentType;

        /// <summary>
        /// Holds all of the item's data. OverwriteList makes protobuf replace the list created by
        /// the constructor instead of appending the saved entries to it.
        /// </summary>
        [ProtoMember(1, OverwriteList = true)]
        public List<ItemProperty> Properties { get; set; }

        /// <summary>
        /// Stored in the protobuf data but left out of XML serialization.
        /// </summary>
        [XmlIgnore]
        [ProtoMember(2)]
        public bool HasBeenInspected { get; set; }

        private string _baseItemID;

        /// <summary>
        /// Because this ID is persisted, loading an item passes it through the setter, which
        /// rebuilds DatabaseID.
        /// </summary>
        [ProtoMember(3)]
        public string BaseItemID
        {
            get
            {
                // When no base ID has been set, the entry's own DatabaseID is used and cached from
                // then on.
                if (string.IsNullOrEmpty(_baseItemID))
                {
                    _baseItemID = DatabaseID.ToString();
                }

                return _baseItemID;
            }
            set
            {
                _baseItemID = value;
                // Setting the base ID also rewrites DatabaseID, so the two always describe the
                // same entry.
                DatabaseID = ID.CreateID(_baseItemID);
            }
        }

        public InventoryItem()
        {
            // Starts with an empty list so that GetProperty and AddProperty work on a new item
            // before any properties are loaded.
            Properties = new List<ItemProperty>();
        }

        /// <summary>
        /// Resolves an ID or a Name to a database ID string. Input that is already an ID is
        /// returned unchanged, and null comes back when neither lookup matches. Matching goes
        /// through Name, which may be the display name, not DatabaseName, so it can pick a
        /// different entry from CreateItemNamed.
        /// </summary>
        public static string GetItemId(string itemIdOrName)
        {
            // First try to see if the name is an ID.
            var entry = Database.Instance.GetEntry<InventoryItem>(itemIdOrName);
            if (entry != null) return itemIdOrName;

            // If the item didn't exist as an ID, try to find it via DatabaseName.
            var itemByName = Database.Instance
                .GetEntries<InventoryItem>()
                .Where(i => i.Name == itemIdOrName)
                .FirstOrDefault();
            if (itemByName == null)
            {
                return null;
            }
            else
            {
                return itemByName.DatabaseID.ToString();
            }
        }
        
        /// <summary>
        /// Returns a new copy of the database entry, or null if the ID is not found. The clone
        /// skips its own icon load because PickIconPath may change the path; UpdateIcon then loads
        /// the sprite for the chosen path.
        /// </summary>
        public static InventoryItem CreateItem(string itemId)
        {
            InventoryItem item = null;
            var entry = Database.Instance.GetEntry<InventoryItem>(itemId);
            if (entry != null)
            {
                item = entry.Clone(false);
                item.PickIconPath();
                item.UpdateIcon();
            }

            return item;
        }

        public static InventoryItem CreateItemNamed(string itemName)
        {
            InventoryItem item = null;
            // Matches DatabaseName exactly. When several entries share the name, the first one
            // returned by GetEntries is used.
            var entries = Database.Instance.GetEntries<InventoryItem>().Where(i => i.DatabaseName == itemName).ToArray();
            if (entries.Length > 0)
            {
                item = entries[0].Clone(false);
                item.PickIconPath();
                item.UpdateIcon();
            }

            return item; 
        }

        /// <summary>
        /// Looks up the entry by DatabaseName and returns its LocalizedName, or null when no entry
        /// has that name.
        /// </summary>
        public static string GetLocalizedItemName(string itemName)
        {
            var entry = Database.Instance.GetEntries<InventoryItem>().FirstOrDefault(i => i.DatabaseName == itemName);
            if (entry != null) return entry.LocalizedName;
            return null;
        }

        /// <summary>
        /// Stores a random choice from UsableIconPaths as IconPath. With no IconProperty or an
        /// empty list, the current path is left as it is.
        /// </summary>
        void PickIconPath()
        {
            IconProperty iconProperty = this.GetProperty<IconProperty>();
            if (iconProperty != null && iconProperty.UsableIconPaths != null && iconProperty.UsableIconPaths.Length > 0)
            {
                // The int overload of Random.Range excludes its upper bound, so with 3 paths the
                // index is 0, 1 or 2.
                iconProperty.IconPath = iconProperty.UsableIconPaths[UnityEngine.Random.Range(0, iconProperty.UsableIconPaths.Length)];
            }
        }

        /// <summary>
        /// Null when the item has no IconProperty.
        /// </summary>
        public string IconPath
        {
            get 
            {
                IconProperty iconProperty = this.GetProperty<IconProperty>();
                if (iconProperty == null) return null;

                return iconProperty.IconPath;
            }
        }

        [XmlIgnore]
        public int Id { get; set; }

        public override string ToString()
        {
            return string.Format("{0} ({1})", DatabaseName, DatabaseID.ToString().Substring(5));
        }

        [ExcludeFromSerialization]
        public string Name
        {
            // Returns the display name only when UseDisplayName is set and that name is not empty;
            // otherwise it falls back to DatabaseName. Returns null without a NameProperty.
            get 
            {
                NameProperty nameProperty = this.GetProperty<NameProperty>();
                if (nameProperty == null) return null;

                string result = null;
                if (nameProperty.UseDisplayName)
                {
                    result = nameProperty.Name;
                }

                if (string.IsNullOrEmpty(result))
                {
                    result = nameProperty.DatabaseName;
                }

                return result;
            }
        }

        /// <summary>
        /// Consumables count as crew equipment, as does anything filed in the CrewEquipment folder.
        /// </summary>
        public bool IsCrewEquipment()
        {
            if (IsConsumable) return true;

            if (this.GetProperty<NameProperty>().FolderName == "CrewEquipment")
                return true;

            return false;
        }

        /// <summary>
        /// The same key that LocalizedName looks for in the loot table.
        /// </summary>
        public string LocalizedNameKey
        {
            get { return string.Format("Item/{0}/Name", DatabaseID); }
        }

        /// <summary>
        /// Used by Description when a DescriptionProperty has no format key of its own.
        /// </summary>
        public string LocalizedDescriptionKey
        {
            get { return string.Format("Item/{0}/Description", DatabaseID); }
        }

        [ExcludeFromSerialization]
        public string DatabaseName
        {
            get 
            {
                NameProperty nameProperty = this.GetProperty<NameProperty>();
                if (nameProperty == null) return null;

                return nameProperty.DatabaseName;
            }
        }

        [ExcludeFromSerialization]
        public string LocalizedName
        {
            // Tries these sources in order: the unique-item key built from DatabaseName, the
            // per-ID key in the loot table when it exists and is not empty, a name combined from
            // LocalizedNameParts, and finally the plain Name.
            get
            {
                var nameProperty = this.GetProperty<NameProperty>();

                // If this is a unique, use the name located in the custom text file. 
                if (this.GetProperty<UniqueEquipmentProperty>() != null)
                {
                    return Localize.GetText(string.Format("Item/Unique/{0}/Name", nameProperty.DatabaseName), Localize.TextTable.Loot);
                }

                // We use external names in their inventory for normal items.
                string key = string.Format("Item/{0}/Name", DatabaseID);
                // ContainsField is checked first so that a missing key falls through to the name
                // parts and Name.
                if (Localize.GetTable(Localize.TextTable.Loot).ContainsField(key))
                {
                    string localizedName = Localize.GetText(key, Localize.TextTable.Loot);
                    if (!string.IsNullOrEmpty(localizedName)) return localizedName;
                }

                // Fall back on combining the name's parts if there's no named version in the asset
                if (nameProperty.LocalizedNameParts != null && nameProperty.LocalizedNameParts.Length > 0)
                {
                    return Localize.GetLocalizedLootName(nameProperty.LocalizedNameParts);
                }

                return Name;
            }
        }

        [ExcludeFromSerialization]
        public Sprite Icon
        {
            get { return _icon; }
        }

        [ExcludeFromSerialization]
        public string Description
        {
            // Builds rich text in sections: a quest banner, a unique banner with its expanded stat
            // text, the description text with charges, then stat lines and status effects. A
            // DescriptionProperty with AppendOtherProperties off ends the text after its own
            // section.
            get
            {
                var description = new StringBuilder();
                if (IsNeededForQuest || IsQuestItem)
                {
                    description.Append(string.Format("<color=#a94976>{0}</color>\n\n", Localize.GetText("Inventory/QuestItem", Localize.TextTable.Default)));
                }
                
                var uniqueProperty = this.GetProperty<UniqueEquipmentProperty>();
                if (uniqueProperty != null)
                {
                    description.Append(string.Format("<color=#e19c14>{0}</color>\n\n",
                        Localize.GetText("Inventory/Unique", Localize.TextTable.Default)));

                    if (!string.IsNullOrEmpty(uniqueProperty.LocalizedFormatKey) &&
                        Localize.ContainsField(uniqueProperty.LocalizedFormatKey, Localize.TextTable.Loot))
                    {
                        string descriptionFormat = Localize.GetText(uniqueProperty.LocalizedFormatKey, Localize.TextTable.Loot);
                        description.Append("<color=#e19c14>");
                        // Fills the unique property's format string with that property's Values.
                        description.Append(UIHelpers.ExpandStatText(descriptionFormat, uniqueProperty.Values));
                        description.Append("</color>\n");
                    }
                }

                var statsProperty = this.GetProperty<StatsProperty>();
                var descriptionProperty = this.GetProperty<DescriptionProperty>();
                if (descriptionProperty != null)
                {
                    if (!string.IsNullOrEmpty(descriptionProperty.LocalizedFormatKey))
                    {
                        string format = Localize.GetText(descriptionProperty.LocalizedFormatKey, Localize.TextTable.Loot);
                        // With UseItemValuesFormat, the format is filled from the stats' item
                        // values; otherwise string.Format inserts the single LocalizedFormatValue.
                        if (descriptionProperty.UseItemValuesFormat && statsProperty != null)
                        {
                            description.Append(StatusEffect.FormatItemValuesDescription(format, statsProperty.ItemValues));
                        }
                        else
                            description.Append(string.Format(format, descriptionProperty.LocalizedFormatValue));
                    }
                    else
                    {
                        string descriptionText = Localize.GetText(LocalizedDescriptionKey, Localize.TextTable.Loot);
                        // Only items that have random values get their $Name placeholders
                        // replaced; see ExpandNamedValues.
                        if (this.GetProperty<RandomItemValuesProperty>() != null && statsProperty != null)
                        {
                            description.Append(ExpandNamedValues(descriptionText));
                        }
                        else
                            description.Append(descriptionText);
                    }

                    var chargesProperty = this.GetProperty<ChargesProperty>();
                    if (chargesProperty != null)
                    {
                        description.Append("\n\n");
                        description.Append(string.Format(Localize.GetText("UI/ChargesFormat", Localize.TextTable.Default), chargesProperty.Charges));
                        description.Append("\n");
                    }

                    // This early return skips the stat lines and the status effect lines.
                    if (!descriptionProperty.AppendOtherProperties)
                        return description.ToString();

                    description.Append("\n");
                }

                if (statsProperty != null)
                {
                    foreach (var stat in statsProperty.GetRawStats())
                    {
                        // Each stat's description receives !IsCore.
                        description.Append(stat.GetDescription(!IsCore));
                        description.Append("\n");
                    }
                }

                var statusEffectsProperty = this.GetProperty<StatusEffectsProperty>();
                if (statusEffectsProperty != null)
                {
                    foreach (var statusEffect in statusEffectsProperty.StatusEffects)
                    {
                        description.Append(statusEffect.GetDescription());
                        description.Append("\n");
                    }
                }

                return description.ToString();
            }
        }

        /// <summary>
        /// Replaces each "$Name" placeholder with the item value at the same position as that name
        /// in RandomItemValuesProperty. For example, names [Energy, Duration] with values [250, 3]
        /// turn "Restores $Energy" into "Restores 250". Text is returned unchanged when either
        /// property or the values are missing.
        /// </summary>
        public string ExpandNamedValues(string text)
        {
            string fixedText = text;

            var statsProperty = this.GetProperty<StatsProperty>();
            if (statsProperty == null || statsProperty.ItemValues == null) return fixedText;

            var randomValues = this.GetProperty<RandomItemValuesProperty>();
            if (randomValues == null) return fixedText;
            int i = 0;
            foreach (var namedValue in randomValues.Values)
            {
                // Stops when there are more named values than item values, so later placeholders
                // stay as written.
                if (statsProperty.ItemValues.Length <= i) break;
                var namedValueString = string.Format("${0}", namedValue.Name);
                fixedText = fixedText.Replace(namedValueString, statsProperty.ItemValues[i].ToString());
                i++;
            }

            return fixedText;
        }

        [ExcludeFromSerialization]
        public bool IsEquipment
        {
            get { return this.GetProperty<EquipmentTypeProperty>() != null; }
        }

        [ExcludeFromSerialization]
        public int SortOrder
        {
            get
            {
                // Non-equipment sorts under key 0; equipment uses the SortOrder of its type entry.
                if (!IsEquipment) return 0;
                return EquipmentType.Entry.SortOrder;
            }
        }

        [ExcludeFromSerialization]
        public bool IsConsumable
        {
            get
            {
                var nameProperty = this.GetProperty<NameProperty>();
                if (nameProperty == null) return false;

                return nameProperty.IsConsumable;
            }
        }

        [ExcludeFromSerialization]
        public bool IsCore
        {
            get
            {
                var isCoreProperty = this.GetProperty<IsCoreModProperty>();
                if (isCoreProperty == null) return false;

                return isCoreProperty.IsCoreMod;
            }
        }

        [ExcludeFromSerialization]
        public bool IsQuestItem
        {
            get
            {
                var nameProperty = this.GetProperty<NameProperty>();
                if (nameProperty == null) return false;
                return nameProperty.IsQuestItem;
            }

            set
            {
                var nameProperty = this.GetProperty<NameProperty>();
                if (nameProperty != null)
                {
                    nameProperty.IsQuestItem = value;
                }
            }
        }

        [ExcludeFromSerialization]
        public bool IsNotLootDrop
        {
            get
            {
                var nameProperty = this.GetProperty<NameProperty>();
                if (nameProperty == null) return false;
                return nameProperty.IsNotLootDrop;
            }
        }

        [ExcludeFromSerialization]
        public bool IsJunk
        {
            get
            {
                var nameProperty = this.GetProperty<NameProperty>();
                if (nameProperty == null) return false;
                // A quest item is never reported as junk, even when it carries the junk flag.
                return (nameProperty.IsJunk && !nameProperty.IsQuestItem);
            }
        }

        [ExcludeFromSerialization]
        public bool IsUnique
        {
            get
            {
                var nameProperty = this.GetProperty<NameProperty>();
                return nameProperty != null && nameProperty.IsUnique;
            }
        }

        [XmlIgnore]
        [ExcludeFromSerialization]
        public DatabaseEntryRef<EquipmentType> EquipmentType
        {
            // Resolved from EquipmentTypeProperty on first read and cached, so later changes to
            // the property are not seen. Without the property, the reference stays at its default
            // value. The setter replaces the cached value and marks it as resolved.
            get
            {
                if (!_hasEquipmentType)
                {
                    var typeProperty = this.GetProperty<EquipmentTypeProperty>();
                    if (typeProperty != null)
                    {
                        _equipmentType = new DatabaseEntryRef<EquipmentType>(ID.GetID(typeProperty.EquipmentTypeID));
                    }

                    // Set even when nothing was found, so the property lookup is not repeated.
                    _hasEquipmentType = true;
                }

                return _equipmentType;
            }
            set
            {
                _equipmentType = value;
                _hasEquipmentType = true;
            }
        }

        [ExcludeFromSerialization]
        public Stat[] Stats
        {
            get
            {
                var statsProperty = this.GetProperty<StatsProperty>();
                // Returns an empty array rather than null so callers can iterate without a check.
                if (statsProperty == null) return new Stat[0];
                return statsProperty.GetRawStats();
            }
        }


        [ExcludeFromSerialization]
        public int Level
        {
            get 
            {
                var levelProperty = this.GetProperty<LevelProperty>();
                // Items without a LevelProperty count as level 1.
                if (levelProperty == null) return 1;
                return levelProperty.Level;
            }
        }

        [ExcludeFromSerialization]
        public int BuyPrice
        {
            // A PriceProperty gives a base price plus the multiplier times the first item value,
            // rounded. For example, 200 plus 0.5 × 300 gives 350.
            get
            {
                var priceProperty = this.GetProperty<PriceProperty>();
                if (priceProperty != null)
                {
                    int buyPrice = priceProperty.BuyPrice;
                    if (priceProperty.ItemValueBuyMultiplier != 0)
                    {
                        StatsProperty stats = this.GetProperty<StatsProperty>();
                        if (stats != null && stats.ItemValues != null && stats.ItemValues.Length > 0)
                        {
                            buyPrice += Derelicts.Stats.RoundToInt(priceProperty.ItemValueBuyMultiplier * stats.ItemValues[0]);
                        }
                    }

                    return buyPrice;
                }

                // Without a PriceProperty, the price is 100 per level. An item with no
                // LevelProperty costs 0 here, even though Level reports 1 for it.
                var levelProperty = this.GetProperty<LevelProperty>();
                if (levelProperty == null) return 0;
                return levelProperty.Level * 100;
            }
        }

        [ExcludeFromSerialization]
        public int SellPrice
        {
            get
            {
                // The default is one fifth of the buy price using integer division, so 349 becomes
                // 69.
                int sellPrice = BuyPrice / 5;
                var priceProperty = this.GetProperty<PriceProperty>();
                // A SellPrice of 0 or less keeps that default. The sell multiplier only applies
                // together with an explicit SellPrice.
                if (priceProperty != null && priceProperty.SellPrice > 0)
                {
                    sellPrice = priceProperty.SellPrice;
                    if (priceProperty.ItemValueSellMultiplier != 0)
                    {
                        StatsProperty stats = this.GetProperty<StatsProperty>();
                        if (stats != null && stats.ItemValues != null && stats.ItemValues.Length > 0)
                        {
                            sellPrice += Derelicts.Stats.RoundToInt(priceProperty.ItemValueSellMultiplier * stats.ItemValues[0]);
                        }
                    }
                }
                return sellPrice;
            }
        }

        [ExcludeFromSerialization]
        public int Charges
        {
            get
            {
                int charges = 0;
                var chargesProperty = this.GetProperty<ChargesProperty>();
                if (chargesProperty != null)
                {
                    charges = chargesProperty.Charges;
                }
                return charges;
            }
        }

        [ExcludeFromSerialization]
        public int AdjustedBuyPrice
        {
            // The game state applies its discount; the flag is false here and true in
            // AdjustedSellPrice.
            get { return GameManager.State.GetDiscountedPrice(BuyPrice, false); }
        }

        [ExcludeFromSerialization]
        public int AdjustedSellPrice
        {
            get { return GameManager.State.GetDiscountedPrice(SellPrice, true); }
        }

        [XmlIgnore]
        [ExcludeFromSerialization]
        public Equipment Equipment { get; set; }       // Which piece of equipment is this mod attached to?

        [XmlIgnore]
        [ExcludeFromSerialization]
        public bool IsNeededForQuest { get; set; }

        [XmlIgnore]
        [ExcludeFromSerialization]
        public bool IsUsable
        {
            // True only with a non-empty OnUseScript. Use also handles the named energy cells,
            // which need no script.
            get
            {
                var scripts = this.GetProperty<ScriptsProperty>();
                return scripts != null && !string.IsNullOrEmpty(scripts.OnUseScript);
            }
        }

        /// <summary>
        /// True when both items have the same type, or when this item's type is the parent of the
        /// other's type. For a parent-type item A and a child-type item B, A.IsCompatibleWith(B) is
        /// true but B.IsCompatibleWith(A) is false.
        /// </summary>
        public bool IsCompatibleWith(InventoryItem other)
        {
            if (other == null) return false;
            if (this.EquipmentType.Equals(other.EquipmentType))
                return true;

            if (other.EquipmentType.Entry.ParentType != null && this.EquipmentType.Equals(other.EquipmentType.Entry.ParentType))
                return true;

            return false;
        }

        public bool IsCompatibleWith(Equipment equipment)
        {
            if (equipment == null) return false;
            // An empty first mod slot accepts any item; otherwise compatibility is decided against
            // the first mod.
            if (equipment.Mods[0] == null) return true;
            return IsCompatibleWith(equipment.Mods[0]);
        }

        /// <summary>
        /// Returns the first property that casts to T, so a subclass of T also matches. When none
        /// matches, it adds a new T if create is set and returns null otherwise.
        /// </summary>
        public T GetProperty<T>(bool create = false) where T : ItemProperty, new()
        {
            // Only create a new one if it doesn't already exist.
            foreach (var property in Properties)
            {
                var typedProperty = property as T;
                if (typedProperty != null)
                {
                    return typedProperty;
                }
            }

            if (create)
            {
                var newProperty = new T();
                Properties.Add(newProperty);
                return newProperty;
            }
            else
                return default(T);
        }

        public void AddProperty(ItemProperty attr)
        {
            Properties.Add(attr);
        }

        public void RemoveProperty(ItemProperty attr)
        {
            Properties.Remove(attr);
        }

        public bool Use()
        {
            // The named energy cells go to UseEnergyCell before any script is looked at.
            if (Name == "Small Energy Cell" || Name == "Medium Energy Cell" || Name == "Energy Crystals")
            {
                return UseEnergyCell();
            }

            var scripts = this.GetProperty<ScriptsProperty>();
            if (scripts != null && !string.IsNullOrEmpty(scripts.OnUseScript))
            {
                // Placeholders in the script are expanded first, and the Lua result is returned as
                // a bool.
                return PixelCrushers.DialogueSystem.Lua.Run(ExpandNamedValues(scripts.OnUseScript)).AsBool;
            }

            return false;
        }

        public bool UseEnergyCell()
        {
            // The crew ability sum is a percentage; a sum of 25 becomes a bonus of 0.25.
            float bonus = CharacterAbility.GetCrewAbilitySum("Expert Energy Extraction", "EnergyCellBonus") / 100.0f;

            if (Name == "Small Energy Cell")
            {
                GameManager.State.AddEnergy(100, bonus, true);
                AudioManager.PlayUISound("Recharging Energy", false);
                return true;
            }
            else if (Name == "Medium Energy Cell")
            {
                GameManager.State.AddEnergy(300, bonus, true);
                AudioManager.PlayUISound("Recharging Energy", false);
                return true;
            }
            else if (Name == "Energy Crystals")
            {
                // The amount comes from this item's "Energy" named value, and it is 0 when that
                // value is missing.
                var energy = GetNamedItemValue("Energy");
                GameManager.State.AddEnergy(energy, bonus, true);
                AudioManager.PlayUISound("Recharging Energy", false);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Creates each listed card as many times as its amount, or once when uniqueOnly is set.
        /// IDs found in replaceCards are swapped for their mapped IDs, and every card links back to
        /// this item as its Mod.
        /// </summary>
        public List<Card> CreateCards(Dictionary<string, string> replaceCards = null, bool uniqueOnly = false)
        {
            List<Card> createdCards = new List<Card>();

            var cardsAttr = this.GetProperty<CardsProperty>();
            if (cardsAttr == null) return createdCards;

            foreach (EquipmentCard ecard in cardsAttr.Cards)
            {
                int amount = uniqueOnly ? 1 : ecard.amount;
                for (int i = 0; i < amount; i++)
                {
                    string cardId = ecard.cardId;
                    if (replaceCards != null && replaceCards.ContainsKey(cardId))
                        cardId = replaceCards[cardId];

                    Card card = Card.CreateInstance(cardId);
                    // Source is set even when Equipment is null; Character is set only when the
                    // item is attached to equipment.
                    card.Source = Equipment;
                    if (Equipment != null)
                    {
                        card.Character = Equipment.Character;
                    }
                    card.Mod = this;
                    createdCards.Add(card);
                }
            }

            return createdCards;
        }

        /// <summary>
        /// Subtracts the charges and clamps the result at 0, then returns whether any charges
        /// remain. For example, 3 charges minus 5 gives 0 and returns false. Returns false without
        /// a ChargesProperty.
        /// </summary>
        public bool UseCharges(int charges)
        {
            var chargesProperty = this.GetProperty<ChargesProperty>();
            if (chargesProperty == null) return false;

            chargesProperty.Charges = Mathf.Max(chargesProperty.Charges - charges, 0);
            return chargesProperty.Charges > 0;
        }

        public void UpdateIcon()
        {
            // Reloads the sprite from the current IconProperty path.
            _icon = LoadItemIcon(this.GetProperty<IconProperty>().IconPath);
        }

        /// <summary>
        /// Copies Id, DatabaseID and HasBeenInspected, and adds each property's Clone to a new
        /// list. Equipment, IsNeededForQuest and the cached equipment type are not copied, so the
        /// copy resolves its type again on first use.
        /// </summary>
        public InventoryItem Clone(bool updateIcon = true)
        {
            var item = new InventoryItem();

            item.Id = Id;
            item.DatabaseID = DatabaseID;
            item.Properties = new List<ItemProperty>();
            item.HasBeenInspected = HasBeenInspected;
            foreach (var property in Properties)
            {
                item.Properties.Add((ItemProperty)property.Clone());
            }

            if (updateIcon)
            {
                item.UpdateIcon();
            }

            return item;
        }

        public static Sprite LoadItemIcon(string iconPath)
        {
            if (string.IsNullOrEmpty(iconPath)) return null;

            // Backslashes become forward slashes, so "Weapons\Gun" becomes
            // "Assets/Sprites/UI/Weapons/Gun" before the extension check.
            string iconFilePath = System.IO.Path.Combine(ItemIconPath, iconPath).Replace("\\", "/");

            // A path without an extension gets ".png".
            if (string.IsNullOrEmpty(System.IO.Path.GetExtension(iconFilePath)))
            {
                iconFilePath = System.IO.Path.ChangeExtension(iconFilePath, "png");
            }

            // Returns null when the loaded asset is not a Sprite.
            return AssetLoader.LoadAsset("itemicons", iconFilePath) as Sprite;
        }

        /// <summary>
        /// Uses the same positional pairing as ExpandNamedValues and rounds the value. Returns 0
        /// when the name, the properties or the value at that position are missing.
        /// </summary>
        public int GetNamedItemValue(string valueName)
        {
            var random = this.GetProperty<RandomItemValuesProperty>();
            var stats = this.GetProperty<StatsProperty>();
            if (random == null || stats == null || stats.ItemValues == null) return 0;

            int i = 0;
            foreach (var value in random.Values)
            {
                if (value.Name == valueName && stats.ItemValues.Length > i)
                {
                    return Derelicts.Stats.RoundToInt(stats.ItemValues[i]);
                }
                i++;
            }

            return 0;
        }
    }
}
