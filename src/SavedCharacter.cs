/*
 * Saves a Character with protobuf-net by exposing its data as properties that read from and write
 * straight into one wrapped Character. The parameterless constructor, which protobuf-net uses when
 * loading, creates a fresh Character for the setters to fill; the other constructor wraps an
 * existing one, so serializing later captures its state at that moment. References such as
 * portrait, class and abilities are stored as ID strings and looked up again through
 * Database.Instance on load. Equipment is not written directly: OnSerializing copies it into
 * InventoryWrapper first, and OnDeserialized rebuilds the inventory from that wrapper once every
 * member has been read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ProtoBuf;
using UnityEngine;
using System.Runtime.Serialization;

namespace Derelicts {
    /// <summary>
    /// Easily serializable version of Character.  Constructing these
    /// classes should not create a Character, only serializing one.
    /// </summary>
    [ProtoContract]
    public class SavedCharacter {
        /// <summary>
        /// Assigning these runs the setters, so the new Character starts with an empty ability
        /// dictionary and modifier list before any saved data is applied.
        /// </summary>
        public SavedCharacter() {
            _character = new Character();

            Abilities = new List<SavedAbility>();
            StatModifiers = new List<SavedStatModifier>();
        }

        /// <summary>
        /// Null is replaced with a fresh Character so the accessors always have an instance;
        /// abilities and modifiers are left as the given Character holds them.
        /// </summary>
        public SavedCharacter(Character character) {
            _character = character ?? new Character();
        }

        public Character GetCharacter() {
            return _character;
        }

        private Character _character;

        [ProtoMember(50)]
        public string Name { get { return _character.Name; } set { _character.Name = value; } }

        [ProtoMember(51)]
        public string OriginalLanguageCode { get { return _character.OriginalLanguageCode; } set { _character.OriginalLanguageCode = value; } }

        [ProtoMember(52)]
        public string Nickname { get { return _character.Nickname; } set { _character.Nickname = value; } }

        /// <summary>
        /// Reading prefers the stored portrait ID, falls back to the sprite's name, and gives an
        /// empty string when neither is set.
        /// </summary>
        [ProtoMember(53)]
        public string PortraitName {
            get {
                if (!string.IsNullOrEmpty(_character.PortraitID)) {
                    return _character.PortraitID;
                }
                if (_character.Portrait != null) {
                    return _character.Portrait.name;
                }
                return "";
            }
            // The value is tried first as a portrait database ID and then as the path
            // PlayerPortraits/{value}.png, so X is tried as PlayerPortraits/X.png; if both lookups
            // fail, the portrait fields keep their previous values.
            set {
                var portraitEntry = Database.Instance.GetEntry<CharacterPortrait>(value);
                if (portraitEntry != null) {
                    _character.Portrait = portraitEntry.GetPortraitSprite();
                    _character.PortraitID = portraitEntry.DatabaseID.ToString();
                } else {
                    // legacy, for select characters
                    var legacyPortraitEntryPath = $"PlayerPortraits/{value}.png";
                    portraitEntry = Database.Instance.GetEntry<CharacterPortrait>(legacyPortraitEntryPath);
                    if (portraitEntry != null) {
                        _character.Portrait = portraitEntry.GetPortraitSprite();
                        _character.PortraitID = portraitEntry.DatabaseID.ToString();
                    }
                }
            }
        }

        [ProtoMember(54)]
        public string ClassID {
            get { return _character.Class == null ? null : _character.Class.DatabaseID.ToString(); }
            set {
                // Null leaves the class unchanged. An unknown ID sets the class to null, and the
                // inventory's slot types are then left as they are.
                if (value != null) {
                    _character.Class = Database.Instance.GetEntry<CharacterClass>(value);
                    if (_character.Inventory != null && _character.Class != null) {
                        _character.Inventory.AllowedEquipmentTypes = _character.Class.EquipmentSlotTypes;
                    }
                }
            }
        }

        [ProtoMember(55)]
        public string SpecializationID {
            // Only the referenced ID is saved; the setter builds a new reference from the string
            // with ID.GetID and leaves the specialization unchanged on null.
            get { return _character.Specialization == null ? null : _character.Specialization.Entry.DatabaseID.ToString(); }
            set {
                if (value != null) {
                    _character.Specialization = new DatabaseEntryRef<AbilityTree>(ID.GetID(value));
                }
            }
        }

        [ProtoMember(56)]
        public string PersonalityID {
            // Same scheme as SpecializationID: null keeps the current personality, anything else
            // becomes a new reference from ID.GetID.
            get { return _character.Personality == null ? null : _character.Personality.Entry.DatabaseID.ToString(); }
            set {
                if (value != null) {
                    _character.Personality = new DatabaseEntryRef<CharacterPersonality>(ID.GetID(value));
                }
            }
        }

        /// <summary>
        /// The level is clamped to 1 through 10 on load, so a stored 0 becomes 1 and a stored 12
        /// becomes 10.
        /// </summary>
        [ProtoMember(57)]
        public int Level { get { return _character.Level; } set { _character.Level = Mathf.Clamp(value, 1, 10); } }

        [ProtoMember(58)]
        public int Experience { get { return _character.Experience; } set { _character.Experience = value; } }

        [ProtoMember(59)]
        public int Health { get { return _character.Health; } set { _character.Health = value; } }

        [ProtoMember(60)]
        public int Shields { get { return _character.Shields; } set { _character.Shields = value; } }

        [ProtoMember(61)]
        public int Order { get { return _character.Order; } set { _character.Order = value; } }

        /// <summary>
        /// Proto field numbers identify each value in saved data, so an existing number must keep
        /// its meaning; they are not in declaration order, and 62 and 63 appear further down.
        /// </summary>
        [ProtoMember(64)]
        public int BonusAbilityPoints { get { return _character.BonusAbilityPoints; } set { _character.BonusAbilityPoints = value; } }
        /// <summary>
        /// Not a proto member; each equipment slot becomes its own mod array, or null for an empty
        /// slot or one with no mods, and OnSerializing and OnDeserialized go through this property.
        /// </summary>
        public List<InventoryItem[]> Inventory {
            get {
                var result = new List<InventoryItem[]>();
                foreach (var e in _character.Inventory.Equipment) {
                    if (e != null && e.Mods != null) {
                        var items = new InventoryItem[e.Mods.Length];
                        // The array is copied, but the items in it are the same objects the
                        // equipment holds.
                        Array.Copy(e.Mods, items, e.Mods.Length);
                        result.Add(items);
                    } else {
                        result.Add(null);
                    }
                }
                return result;
            }
            // Replaces the whole inventory with a new one of four equipment slots, so the value is
            // expected to hold at most four entries, one per slot in order.
            set {
                var inventory = new CharacterInventory();
                // OnDeserialized calls this after all members are read, so ClassID has already set
                // the class; when the class is set later, the ClassID setter updates the slot
                // types instead.
                if (_character.Class != null) {
                    inventory.AllowedEquipmentTypes = _character.Class.EquipmentSlotTypes;
                }
                var equipment = new Equipment[4];
                int index = 0;
                foreach (var itemsArray in value) {
                    if (itemsArray != null) {
                        // Each non-null entry gets a new Equipment object tied to this character,
                        // holding a copy of the given mod array.
                        var e = ScriptableObject.CreateInstance<Equipment>();
                        e.Mods = new InventoryItem[itemsArray.Length];
                        e.Character = _character;
                        Array.Copy(itemsArray, e.Mods, itemsArray.Length);

                        equipment[index] = e;
                    } else {
                        equipment[index] = null;
                    }
                    ++index;
                }
                inventory.Equipment = equipment;
                _character.Inventory = inventory;
            }
        }
        /// <summary>
        /// Field 1 holds the equipment; only OnSerializing fills it, and OnDeserialized reads it
        /// back.
        /// </summary>
        [ProtoMember(1)]
        public EquipmentList InventoryWrapper { get; set; }

        /// <summary>
        /// Each ability is saved as its ID, rank and number of selected cards.
        /// </summary>
        [ProtoMember(2, OverwriteList = true)]
        public List<SavedAbility> Abilities {
            get {
                var result = new List<SavedAbility>();
                foreach (var a in _character.Abilities.Values) {
                    result.Add(new SavedAbility() {
                        AbilityID = a.ability.DatabaseID.ToString(),
                        Rank = a.rank,
                        NumCards = a.numCardsSelected
                    });
                }
                return result;
            }
            set {
                _character.Abilities = new Dictionary<string, OwnedAbility>();
                foreach (var a in value) {
                    var ability = Database.Instance.GetEntry<CharacterAbility>(a.AbilityID);
                    // An ability that is no longer in the database is logged and dropped, so the
                    // loaded character simply lacks it.
                    if (ability == null) {
                        Debug.LogError("Invalid abilityID for saved character: " + a.AbilityID);
                        continue;
                    }
                    // Dictionary.Add throws if the same AbilityID appears twice in the saved list.
                    _character.Abilities.Add(a.AbilityID, new OwnedAbility() {
                        ability = ability,
                        rank = a.Rank,
                        numCardsSelected = a.NumCards
                    });
                }
            }
        }

        [ProtoMember(62)]
        public string CharacterMap { get { return _character.CharacterMap; } set { _character.CharacterMap = value; } }

        [ProtoMember(63)]
        public int MissionCost { get { return _character.MissionCost; } set { _character.MissionCost = value; } }

        /// <summary>
        /// Each modifier keeps its stat, modifier type, value, remaining turns and the source's
        /// description.
        /// </summary>
        [ProtoMember(3, OverwriteList = true)]
        public List<SavedStatModifier> StatModifiers {
            get {
                var result = new List<SavedStatModifier>();
                foreach (var s in _character.StatModifiers) {
                    result.Add(new SavedStatModifier() {
                        StatType = s.StatType,
                        StatModifierType = s.ModifierType,
                        Value = s.Value,
                        TurnsLeft = s.TurnsLeft,
                        SourceName = s.Source.Description
                    });
                }
                return result;
            }
            set {
                _character.StatModifiers = new List<StatModifier>();
                foreach (var s in value) {
                    // The original source object is not restored; a GenericCallbackModifier stands
                    // in, carrying the saved description and its localized text.
                    var source = new GenericCallbackModifier()
                    {
                        Description = s.SourceName,
                        LocalizedDescription = Localize.GetText(s.SourceName, Localize.TextTable.Default)
                    };
                    // An empty string and StatModifierFlags.None fill the remaining arguments, so
                    // flags set before saving are not kept.
                    var savedStat = new StatModifier(s.StatType, s.Value, s.TurnsLeft, source, "", s.StatModifierType, StatModifierFlags.None);
                    _character.StatModifiers.Add(savedStat);
                }
            }
        }

        [ProtoMember(4, OverwriteList = true)]
        public List<SavedStatModifier> BonusStats {
            get {
                var result = new List<SavedStatModifier>();
                foreach (var s in _character.BonusStats) {
                    var temp = new SavedStatModifier() {
                        StatType = s.StatType,
                        StatModifierType = s.ModifierType,
                        Value = s.Value
                    };
                    // Only a GenericStatSource contributes a SourceName, its LocalizedNameKey;
                    // stats from any other source are saved without one.
                    if (s.Source is GenericStatSource) {
                        temp.SourceName = ((GenericStatSource)s.Source).LocalizedNameKey;
                    }
                    result.Add(temp);
                }
                return result;
            }
            set {
                _character.BonusStats = new List<Stat>();
                foreach (var s in value) {
                    var savedStat = new Stat() {
                        StatType = s.StatType,
                        ModifierType = s.StatModifierType,
                        Value = s.Value
                    };
                    // A null or empty SourceName leaves the stat without a source; otherwise the
                    // name is used as both Name and LocalizedNameKey.
                    if (!string.IsNullOrEmpty(s.SourceName)) {
                        savedStat.Source = new GenericStatSource() { Name = s.SourceName, LocalizedNameKey = s.SourceName };
                    }
                    _character.BonusStats.Add(savedStat);
                }
            }
        }


        /// <summary>
        /// protobuf-net calls this before writing: every equipment slot becomes an
        /// InventoryItemList in a new EquipmentList, and empty slots are added as null entries.
        /// </summary>
        [OnSerializing]
        void OnSerializing() {
            InventoryWrapper = new EquipmentList();
            foreach (var items in Inventory) {
                if (items != null) {
                    var itemsList = new InventoryItemList();
                    itemsList.Items.AddRange(items);
                    InventoryWrapper.Equipment.Add(itemsList);
                } else {
                    InventoryWrapper.Equipment.Add(null);
                }
            }
        }
        /// <summary>
        /// Called after every member is read; turns each wrapper list back into an array and
        /// assigns Inventory, whose setter builds the new CharacterInventory. Nothing in the
        /// constructor sets InventoryWrapper, so it has to come from the saved data.
        /// </summary>
        [OnDeserialized]
        void OnDeserialized() {
            var h = new List<InventoryItem[]>();
            foreach (var items in InventoryWrapper.Equipment) {
                if (items != null) {
                    h.Add(items.Items.ToArray());
                } else {
                    h.Add(null);
                }
            }
            Inventory = h;
        }

        [ProtoContract]
        public class SavedAbility {
            [ProtoMember(1)]
            public string AbilityID { get; set; }
            [ProtoMember(2)]
            public int Rank { get; set; }
            [ProtoMember(3)]
            public int NumCards { get; set; }

            public SavedAbility() {
            }
        }

        /// <summary>
        /// Used by both modifier lists, but BonusStats neither writes nor reads TurnsLeft.
        /// </summary>
        [ProtoContract]
        public class SavedStatModifier {
            [ProtoMember(1)]
            public StatType StatType { get; set; }

            [ProtoMember(2)]
            public float Value { get; set; }

            [ProtoMember(3)]
            public StatModifierType StatModifierType { get; set; }

            [ProtoMember(4)]
            public int TurnsLeft { get; set; }

            [ProtoMember(5)]
            public string SourceName { get; set; }
        }
    }
}
