using AssetPathAttribute;
using PixelCrushers.DialogueSystem;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Derelicts
{
    // Base template for all enemy or party member units
    public class UnitTemplate : MonoBehaviour
    {
        public string unitName;
        [UnityEngine.Serialization.FormerlySerializedAs("testTemplateName")]
        public string sheetTemplateName;
        [EnumFlags("Type")]
        public UnitType unitType;
        public CombatTeam team;
        public int order;
        public int maxHealth;
        public Equipment[] inventory;
        public LootSpawnParameters[] randomEquipment;

        // Random stats
        [HideInInspector]
        public Stat[] stats = new Stat[0];

        // Non-basic starting abilities
        [HideInInspector]
        public AbilityRank[] abilities = new AbilityRank[0];

        // Ignore the enemy sheet stats
        public bool ignoreSheetStats;
        
        // Always apply the enemy sheet stats
        public bool forceSheetStats;

        // Unit prefab asset path
        [AssetPath.Attribute(typeof(GameObject))]
        public string unitView;

        // The level this unit should be
        public int level;

        // The random set of available character maps - normally defined by
        // classID, personality, etc. but they can be overriden with this field
        [SpriterCharacterMap]
        public string[] characterMaps;

        // The portrait associated with this unit - will be a random model
        // portrait if not set
        [AssetPath.Attribute(typeof(Sprite))]
        public string portraitPath;

        // The AI script this unit should follow
        public TextAsset AIScript;

        // The mission cost of this unit
        public int missionCost;

        // The starting hire cost of this party member
        public int hireCost;

        // The XP to start with - normally 0 for enemies
        public int XP;

        // Which dlc is this character for, -1 if not dlc 
        [Tooltip("-1 = none, 0 = DLC1, 1 = DLC2")]
        public int dlcRequired = -1;
        
        // The character's race and class id
        [CharacterClassProperty]
        public string classID;

        // The character's specialization, if any
        [AbilityTreeProperty(specializationsOnly = true)]
        public string specialization;

        // Which personality the character uses
        [CharacterPersonalityProperty]
        public string personality;

        private GameObject _unitView;
        private Sprite _portraitCache;

        // Return the localized name of the enemy or character
        public string GetLocalizedName()
        {
            return GetLocalizedName(unitName);
        }

        public static string GetLocalizedName(string unitName)
        {
            // The enemy name key is checked first, then the actor name key; if neither is found,
            // the raw unitName is returned unchanged.
            string enemyKey = Localize.GetEnemyNameKey(unitName);
            if (Localize.ContainsField(enemyKey, Localize.TextTable.ActorsQuests))
            {
                return Localize.GetText(enemyKey, Localize.TextTable.ActorsQuests);
            }
            string actorKey = Localize.GetActorNameKey(unitName);
            if (Localize.ContainsField(actorKey, Localize.TextTable.ActorsQuests))
            {
                return Localize.GetText(actorKey, Localize.TextTable.ActorsQuests);
            }
            return unitName;
        }

        // Convert a FBX file path the name of an on-disk asset bundle it should be found in
        public static string TemplatePathToBundleName(string path)
        {
            // These two summon prefabs share a bundle with their base prefab, so " Summon" is
            // dropped before the bundle name is built.
            if (path.EndsWith("antcocoon Summon.prefab") || path.EndsWith("ants Summon.prefab"))
            {
                path = path.Replace(" Summon", "");
            }
            // Example: "Assets/DLC1/Big Ant-Queen.prefab" becomes "DLC1/UnitViews/big_ant_queen".
            string assetFile = Path.GetFileNameWithoutExtension(path).ToLowerInvariant().Replace(' ', '_').Replace('-', '_');
            if (path.Contains("DLC1"))
            {
                return string.Format("DLC1/UnitViews/{0}", assetFile);
            }
            else
            {
                return string.Format("UnitViews/{0}", assetFile);
            }
        }

        // Load the unit view from disk, managing a cache
        public GameObject GetUnitView()
        {
            if (_unitView == null)
            {
                string bundle = TemplatePathToBundleName(unitView);
                Debug.Log("Loading unitview " + unitView + " from bundle " + bundle);
                // Cached per template instance; a null result is loaded again on the next call.
                _unitView = AssetPath.LoadFromBundle<GameObject>(bundle, unitView);
            }

            return _unitView;
        }

        // Load the unit's portrait from disk, managing a cache
        public Sprite GetPortrait()
        {
            if (_portraitCache != null)
            {
                return _portraitCache;
            }

            if (!string.IsNullOrEmpty(portraitPath))
            {
                // Linear scan of all portraits; a miss is not cached, so the scan repeats every
                // call.
                var portrait = System.Linq.Enumerable.FirstOrDefault(Database.Instance.GetEntries<CharacterPortrait>(), p => p.AssetPath == portraitPath);
                if (portrait != null)
                {
                    _portraitCache = portrait.GetPortraitSprite();
                    return _portraitCache;
                }
            }
            return null;
        }

        // Pick a random character map for the unit
        public string PickCharacterMap()
        {
            // Character map picked at random
            if (characterMaps != null && characterMaps.Length > 0)
            {
                return characterMaps[Random.Range(0, characterMaps.Length)];
            }
            return null;
        }

        // Set a random unit portrait, if available
        public void SetUnitPortrait(CombatUnit unit)
        {
            Sprite sprite = GetPortrait();
            if (sprite != null)
            {
                unit.Portrait = sprite;
                return;
            }

            // Get any random portrait for that character map
            var map = CharacterPortrait.GetPortraitForCharacterMap(unit.CharacterMap);
            if (map != null)
            {
                unit.Portrait = map.GetPortraitSprite();
            }
        }

        // Return an instance of this unit for combat
        public CombatUnit GetUnit(int overrideLevel = 0, bool initializeEquipment = true)
        {
            CombatUnit unit = new CombatUnit();
            unit.Template = this;
            unit.TemplateName = string.IsNullOrEmpty(sheetTemplateName) ? gameObject.name : sheetTemplateName;
            unit.CharacterMap = PickCharacterMap();
            unit.Team = team;
            unit.Name = GetLocalizedName();
            unit.DisplayName = unit.Name;
            unit.Type = unitType;
            // Zero or a negative value means no override, so the template level is used.
            unit.Level = ((overrideLevel > 0) ? overrideLevel : level);
            unit.Order = order;
            unit.Portrait = GetPortrait();
            unit.AIScript = AIScript;

            // Setup equipment
            unit.Inventory = new CharacterInventory();
            if (initializeEquipment)
            {
                for (int i = 0; i < inventory.Length; i++)
                {
                    if (inventory[i] == null)
                    {
                        continue;
                    }
                    var equipment = inventory[i].Clone();
                    // unit.Character is not assigned yet at this point, so this is the field's
                    // current value, not the character built below.
                    equipment.Character = unit.Character;
                    unit.Inventory.Equipment[i] = equipment;

                    // Max out weapon mods
                    equipment.InitializeTemplateMods(5);
                }
                // Stats read the inventory next, so equipment has to be set up before the support
                // stats are cloned.
                unit.Inventory.Initialize();
            }

            // Setup stats
            unit.Stats = unit.Inventory.GetSupportStats().Clone();
            unit.Stats.AddStats(stats);

            // Setup character data
            unit.Character = GetCharacter(unit.Inventory, initializeEquipment);

            // Apply ability and personality stats
            unit.Stats.AddStats(unit.Character.GetAbilityStats());
            unit.Stats.AddStats(unit.Character.GetPersonalityStats());

            // For now, just apply some basic stats based on level
            if (unit.Character.Class != null)
            {
                unit.Stats.AddStats(unit.Character.Class.GetStatsForLevel(unit.Character.Level));
                unit.Inventory.AllowedEquipmentTypes = unit.Character.Class.EquipmentSlotTypes;
            }
            else
            {
                // Units without a class take their health from the template field; units with a
                // class use class stats for their level.
                unit.Stats.SetBaseValue(StatType.MaxHealth, maxHealth);
            }

            // Load stats from the enemy sheet
            if (unit.Team == CombatTeam.Enemy && (initializeEquipment || forceSheetStats))
            {
                if (!ignoreSheetStats)
                {
                    EnemySpawnGenerator.SetEnemyStatsForLevel(unit);
                }
            }

            // Set combat only stats in case effects or helpers depend on them
            unit.Stats.SetBaseValue(StatType.Health, Stats.RoundToInt(unit.Stats[StatType.MaxHealth]));
            int maxShields = Stats.RoundToInt(unit.Stats[StatType.MaxShields]);
            unit.Stats.SetBaseValue(StatType.Shields, maxShields);

            return unit;
        }

        // Return an instance of this unit's associated character
        public Character GetCharacter(CharacterInventory unitInventory = null, bool initializeEquipment = true)
        {
            Character character = new Character();
            character.Name = unitName;

            // Setup abilities
            character.Abilities = new Dictionary<string, OwnedAbility>();
            foreach (var abilityRank in abilities)
            {
                var ability = Database.Instance.GetEntry<CharacterAbility>(abilityRank.abilityId);
                if (ability != null)
                {
                    OwnedAbility owned = new OwnedAbility();
                    owned.ability = ability;
                    owned.rank = abilityRank.rank;
                    owned.numCardsSelected = ability.GetNumberOfCards(abilityRank.rank);
                    // Add throws on a duplicate abilityId, so each ability may appear only once in
                    // the list.
                    character.Abilities.Add(abilityRank.abilityId, owned);
                }
            }

            // Setup equipment
            character.Inventory = new CharacterInventory();
            if (initializeEquipment)
            {
                if (unitInventory != null)
                {
                    // When a unit inventory is given, it is reused and equipment is written into
                    // it again here.
                    character.Inventory = unitInventory;
                }
                for (int i = 0; i < inventory.Length; i++)
                {
                    if (inventory[i] == null)
                    {
                        continue;
                    }
                    var equipment = inventory[i].Clone();
                    equipment.Character = character;
                    character.Inventory.Equipment[i] = equipment;

                    // Max out weapon mods
                    equipment.InitializeTemplateMods(5);
                }
                character.Inventory.Initialize();

                var shields = Stats.RoundToInt(character.Inventory.GetSupportStats().GetValue(StatType.MaxShields));
                character.Shields = shields;
                character.MaxShields = shields;
            }

            // Character-specific stats will be calculated elsewhere, so don't apply anything here

            // Setup base state field values
            if (!string.IsNullOrEmpty(personality))
            {
                character.Personality = new DatabaseEntryRef<CharacterPersonality>(ID.GetID(personality));
            }
            character.Order = order;
            character.UnitView = GetUnitView();
            character.CharacterMap = PickCharacterMap();
            character.Portrait = GetPortrait();
            character.MissionCost = missionCost;

            // Setup level
            character.Level = Mathf.Clamp(level, 1, 10);
            // Only an XP value of zero triggers the level-based default; a nonzero XP field is
            // assigned as is.
            if (XP == 0)
            {
                character.Experience = GameManager.Config.GetLevelXP(character.Level);
            }
            else
            {
                character.Experience = XP;
            }
            if (!string.IsNullOrEmpty(classID))
            {
                character.Class = Database.Instance.GetEntry<CharacterClass>(classID);
                // Throws if classID does not match a class in the database, because Class is used
                // without a null check.
                character.BaseHealth = (int)character.Class.GetStatForLevel(StatType.MaxHealth, character.Level);
                character.Inventory.AllowedEquipmentTypes = character.Class.EquipmentSlotTypes;
            }
            else
            {
                character.BaseHealth = maxHealth;
            }

            // Setup specialization, if available
            if (!string.IsNullOrEmpty(specialization))
            {
                character.Specialization = new DatabaseEntryRef<AbilityTree>(ID.GetID(specialization));
            }

            // Setup health and max health
            character.MaxHealth = character.BaseHealth;
            character.Health = character.MaxHealth;

            // Setup stats
            character.TestStats = this.stats;

            return character;
        }

        // An ability and its selected rank
        [System.Serializable]
        public class AbilityRank
        {
            // The id of the ability
            public string abilityId;

            // The selected level of the ability
            public int rank;
        }
    }
}
