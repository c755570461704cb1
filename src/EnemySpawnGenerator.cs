/*
 * Builds groups of enemy units for a map and sets up their stats. PlaceSpawns calls
 * CreateEnemySpawn for each group: GetAllowedSpawns filters rows of the "EnemySpawns" CSV table by
 * level and tags, PickSpawn chooses one by weight, and SpawnFromTable expands that row's spawn
 * table into unit templates. The templates are matched by regex against the static _templates
 * cache, which every instance shares and which must be loaded before SpawnFromTable runs. Each
 * group is then placed on a random eligible tile and given a move behaviour by PickMoveType. A
 * separate static path prepares individual units: RollSpawnLevelsAndEquipment writes rolled levels
 * and equipment back into the spawn's save data, and SetEnemyStatsForLevel scales stats, damage,
 * shields and cards from CSV tables.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;

namespace Derelicts
{
    public class EnemySpawnGenerator
    {
        /// <summary>
        /// Result of CreateEnemySpawn or CreateSpawnFromTable. Only CreateEnemySpawn fills
        /// allowedMoveTypes, tags and a non-default contentTitle. tags stays null when the row's
        /// Tags column is empty. enemies is null when the named spawn table is missing.
        /// </summary>
        public class EnemySpawn
        {
            public string conversationTitle;
            public string contentTitle;
            public List<UnitTemplate> enemies;
            public HashSet<MovingEnemy.BehaviourType> allowedMoveTypes;
            public string[] tags;
        }

        public static readonly string TemplatePath = "UnitTemplates/Enemies";
		/// <summary>
		/// Filled from Resources the first time an instance is built, or earlier through
		/// PreloadTemplates. It is shared by all instances and searched by SpawnFromTable.
		/// </summary>
		static UnitTemplate[] _templates;
        IMap _map;

        /// <summary>
        /// Keeps the map for PlaceSpawns. Templates are loaded only while the static cache is still
        /// null, so building many generators loads them once.
        /// </summary>
        public EnemySpawnGenerator(IMap map, ShipGraph graph)
        {
            _map = map;
            if (_templates == null)
            {
                PreloadTemplates();
            }
        }

        public static void PreloadTemplates()
        {
            _templates = Resources.LoadAll<UnitTemplate>(TemplatePath);
        }

        /// <summary>
        /// On ghost ships the level is the ship level plus a random offset: +0 for rolls below 0.3
        /// (30%), +1 below 0.58 (28%), +2 below 0.84 (26%), +3 below 0.98 (14%), and +4 otherwise
        /// (2%). The result is capped at 10. For example, ship level 8 with a roll of 0.9 gives 11,
        /// which is capped to 10. On other ships the item level roll is reused.
        /// </summary>
        public int RollEnemyLevel(int shipLevel, bool isGhostShip) 
        {
			// Ghost ships
			if (isGhostShip)
			{
				float roll = Random.value;
				int level = 0;
				if (roll < 0.3f)
				{
					level = shipLevel; // level same as the ship level
				}
				else if (roll < 0.58f)
				{
					level = shipLevel + 1;
				}
				else if (roll < 0.84f)
				{
					level = shipLevel + 2;
				}
				else if (roll < 0.98f)
				{
					level = shipLevel + 3;
				}
				else
				{
					level = shipLevel + 4;
				}
				// The cap of 10 matches the upper bound of the level clamp used when stats are
				// applied.
				return Mathf.Min(level, 10);
			}
			else
			{
				return EquipmentGenerator.RollItemLevel(shipLevel);
			}
		}

        /// <summary>
        /// Loads each path in order into the out list. It returns that list's indices reordered so
        /// that big units come after the others. If any path fails to load, it returns null and the
        /// out list holds only the templates loaded before the failure.
        /// </summary>
        public static int[] GetSortedTemplates(string[] templatePaths, out List<UnitTemplate> templates)
        {
            templates = new List<UnitTemplate>();
            foreach (string path in templatePaths)
            {
                UnitTemplate template = AssetPathAttribute.AssetPath.Load<UnitTemplate>(path);
                if (template == null)
                {
                    Debug.Log("Unit template not found, path: " + path);
                    return null;
                }
                templates.Add(template);
            }
            // sort the unit starting indices:
            // sort to have big monsters in the end
            return templates.Select((t, index) => new { Template = t, Index = index }).OrderBy(t =>
            {
                var view = t.Template.GetUnitView().GetComponent<UnitView>();
                if (view != null && view.bigUnit)
                {
                    return 10 + t.Index;
                }
                return t.Index;
            }).Select(t => t.Index).ToArray();
        }

        // roll random levels if not set, and equipment by using the template's randomEquipment
        public static UnitTemplate[] RollSpawnLevelsAndEquipment(Derelicts.EnemySpawn spawn, Map map, int baseLevel)
        {
            // This instance exists only to call RollEnemyLevel. Building it also loads the
            // template cache if that has not happened yet.
            EnemySpawnGenerator spawnGenerator = new EnemySpawnGenerator(map, null);
            List<int> rolledLevels = new List<int>();
            // Levels are stored per template path index. A positive entry means the level was
            // already rolled or set and is reused.
            int[] overrideLevels = spawn.saveData.OverrideLevels;
            List<UnitTemplate> unitTemplates = new List<UnitTemplate>();
            List<List<InventoryItem[]>> rolledEquipment = new List<List<InventoryItem[]>>();
            // Ghost-ship status comes from the current ship's conditions, not from the map passed
            // in, so GameManager must hold a current ship.
            bool isGhostShip = GameManager.Instance.CurrentShip.Info.ShipConditions != null && GameManager.Instance.CurrentShip.Info.ShipConditions.Contains("GhostShip");

            // A path that fails to load is logged and skipped. Its template gets no level and no
            // equipment entry.
            for (int i = 0; i < spawn.saveData.UnitTemplatePaths.Length; i++)
            {
                string templatePath = spawn.saveData.UnitTemplatePaths[i];
                var unitTemplate = AssetPathAttribute.AssetPath.Load<UnitTemplate>(templatePath);
                if (unitTemplate == null)
                {
                    Debug.LogError("Unit template not found in EnemySpawn, path: " + templatePath);
                    continue;
                }

                unitTemplates.Add(unitTemplate);
                // if we settled the overrideLevels, don't need to re-roll
                var rolledLevel = 1;
                // Example: with OverrideLevels [3, 0] and two paths, the first unit keeps level 3
                // and the second is rolled fresh. With OverrideLevels null, every unit is rolled.
                if (overrideLevels != null && overrideLevels.Length > i && overrideLevels[i] > 0)
                {
                    rolledLevel = overrideLevels[i];
                }
                else
                {
                    rolledLevel = spawnGenerator.RollEnemyLevel(baseLevel, isGhostShip);
                }

                rolledLevels.Add(rolledLevel);

                // Equipment is rolled only when none has been saved yet, or when extra spawn
                // template paths exist. Otherwise the saved equipment is kept and this list stays
                // empty.
                if (spawn.saveData.RolledEquipment == null || (spawn.saveData.ExtraSpawnTemplatePaths != null  && spawn.saveData.ExtraSpawnTemplatePaths.Count > 0))
                {
                    // assign rolled equipments
                    if (unitTemplate.randomEquipment != null && unitTemplate.randomEquipment.Length > 0)
                    {
                        rolledEquipment.Add(RollRandomEquipment(unitTemplate, rolledLevel));
                        Debug.Log("rolled equipment for " + unitTemplate.unitName);
                    }
                    else
                    {
                        // A null entry keeps this list aligned with the loaded templates when a
                        // template has no random equipment.
                        rolledEquipment.Add(null);
                    }
                }
            }//each unit template

            // Writing the levels back makes a later call on the same save data take the override
            // branch for every level above zero. The same enemies then keep their levels across
            // loads.
            spawn.saveData.OverrideLevels = rolledLevels.ToArray();
            // Uses the same condition as inside the loop, so the list is stored only when it was
            // actually built.
            if (spawn.saveData.RolledEquipment == null || (spawn.saveData.ExtraSpawnTemplatePaths != null  && spawn.saveData.ExtraSpawnTemplatePaths.Count > 0))
            {
                spawn.saveData.RolledEquipment = rolledEquipment;
            }
            return unitTemplates.ToArray();
        }

        /// <summary>
        /// Rolls one item per randomEquipment entry, but for no more than the first four entries.
        /// Each item goes into slot 0 of a new three-slot array, and the other slots stay null.
        /// Example: six entries give four arrays. The caller checks that randomEquipment is not
        /// null or empty before calling.
        /// </summary>
        public static List<InventoryItem[]> RollRandomEquipment(UnitTemplate template, int level)
        {
            List<InventoryItem[]> equipment = new List<InventoryItem[]>();
            int numEquipment = Mathf.Min(template.randomEquipment.Length, 4);
            for (int i = 0; i < numEquipment; ++i)
            {
                InventoryItem[] mods = new InventoryItem[3];
                LootSpawnParameters parameters = template.randomEquipment[i];
                InventoryItem mod = DialogueHelpers.RollMod(level, parameters.EquipmentType, parameters.ModType, parameters.MinEquipmentModifiers, level, 10);
                mods[0] = mod;
                Debug.Log(string.Format("Equipment {0} for unit {1}: {2}", i, template.unitName, mod.Name));
                equipment.Add(mods);
            }
            return equipment;
        }

        /// <summary>
        /// Case-insensitive whole-name comparison against each entry. An empty array never matches.
        /// This lets one CSV row or table name cover several templates.
        /// </summary>
        static bool ExactMatchTemplateName(string templateName, string[] splitNames)
        {
            for (int i = 0; i < splitNames.Length; i++)
            {
                if (templateName.Equals(splitNames[i], System.StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Prefix form of the comparison above. For example, the entry "drone" matches a template
        /// named "DroneHeavy", ignoring case.
        /// </summary>
        static bool MatchTemplateName(string templateName, string[] splitNames)
        {
            for (int i = 0; i < splitNames.Length; i++)
            {
                if (templateName.StartsWith(splitNames[i], System.StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        // update enemy stats for the unit's level from the Enemies table
        public static void SetEnemyStatsForLevel(CombatUnit unit)
        {
            Debug.Log("*** set level " + unit.Name + " " + unit.TemplateName + " " + unit.Level);
            // Clamping keeps levels from save data or overrides inside the range the table's
            // increases are designed for.
            var level = Mathf.Clamp(unit.Level, 1, 10);
            CSVTable table = CSVReader.GetTable("Enemies");
            int idx = -1;
            for (int i = 0; i < table.Count; ++i)
            {
                var templateNames = table[i]["Name"].Split(new char[] { ',' }, System.StringSplitOptions.RemoveEmptyEntries);
                if (ExactMatchTemplateName(unit.TemplateName, templateNames))
                {
                    idx = i;
                    break;
                }
            }

            if (idx != -1)
            {
                var health = (float)table.GetInt(idx, "BaseHealth");
                health += table.GetFloat(idx, "HealthIncrease") * (level - 1);
                unit.Stats.SetBaseValue(StatType.MaxHealth, Stats.RoundToInt(health));
                unit.Stats.SetBaseValue(StatType.Health, Stats.RoundToInt(health));

                var initiative = (float)table.GetInt(idx, "BaseInitiative");
                initiative += table.GetFloat(idx, "InitiativeIncrease") * (level - 1);
                unit.Stats.SetBaseValue(StatType.Initiative, Stats.RoundToInt(initiative));

                var damage = table.GetFloat(idx, "BaseDamage");
                var damageInc = table.GetFloat(idx, "DamageIncrease");
                var unitDamage = damage + damageInc * (level - 1);

                // Melee and ranged values replace the general damage only when they are above
                // zero, as checked in SetEquipmentDamage.
                var meleeDamage = table.GetFloat(idx, "MeleeDamage") + table.GetFloat(idx, "MeleeIncrease") * (level - 1);
                var rangedDamage = table.GetFloat(idx, "RangedDamage") + table.GetFloat(idx, "RangedIncrease") * (level - 1);
                SetEquipmentDamage(unit, unitDamage, meleeDamage, rangedDamage);

                var shields = table.GetFloat(idx, "BaseShields");
                shields += table.GetFloat(idx, "ShieldsIncrease") * (level - 1);
                // assign shields
                foreach (Stat s in unit.Stats.fixedStats)
                {
                    if (s.StatType == StatType.MaxShields && s.ModifierType == StatModifierType.Add)
                    {
                        // Only Add-type MaxShields stats are changed. The table value overwrites a
                        // stat that is about zero, or a positive stat when the new value is also
                        // positive (&& binds before ||). Example: stat 5 with table 0 keeps 5, and
                        // stat 0 with table 12 becomes 12. Negative stats are left as they are.
                        if (Mathf.Approximately(s.Value, 0) || s.Value > 0 && shields > 0)
                        {
                            s.Value = shields;
                        }
                    }
                }

                // The Cards column names another CSV table that lists the cards to put on this
                // unit's items.
                if (!string.IsNullOrEmpty(table[idx]["Cards"]))
                {
                    SetEnemyCards(unit, table[idx]["Cards"]);
                }
            }

            // Runs after the Enemies values are set, so its MaxHealth, shield and damage bonuses
            // add to those values instead of being overwritten by them.
            AddExtraSheetStats(unit);
        }

        /// <summary>
        /// Scans every loaded table whose name starts with "EnemyStats/". The rest of the name is a
        /// comma-separated list of template names. The rows of each matching table are added up per
        /// StatType and then applied to the unit.
        /// </summary>
        private static void AddExtraSheetStats(CombatUnit unit)
        {
            char[] C = new char[] { ',' };
            Dictionary<StatType, float> overrideStats = new Dictionary<StatType, float>();

            foreach (var pair in CSVReader.GetAllTables())
            {
                if (pair.Key.StartsWith("EnemyStats/"))
                {
                    var templateNames = pair.Key.Substring("EnemyStats/".Length).Split(C, System.StringSplitOptions.RemoveEmptyEntries);

                    if (ExactMatchTemplateName(unit.TemplateName, templateNames))
                    {
                        var level = Mathf.Clamp(unit.Level, 1, 10);
                        CSVTable table = pair.Value;

                        for (int i = 0; i < table.Count; ++i)
                        {
                            var minLevel = table.GetInt(i, "MinLevel");
                            var maxLevel = table.GetInt(i, "MaxLevel");
                            // A MaxLevel of 0 means no upper bound within the 1..10 level range.
                            if (maxLevel == 0)
                                maxLevel = 10;

                            var cappedLevel = level;
                            if (cappedLevel < minLevel)
                                continue;
                            if (cappedLevel > maxLevel)
                                cappedLevel = maxLevel;

                            // The value grows only between MinLevel and MaxLevel. Example:
                            // MinLevel 2, MaxLevel 5, Base 10, Increase 3 and unit level 7 give
                            // capped level 5, diff 3 and value 19. A level-1 unit skips this row.
                            // If MaxLevel is below MinLevel, the negative diff is clamped to 0 and
                            // the value is just Base.
                            var diff = Mathf.Clamp(cappedLevel - minLevel, 0, 10);

                            var BaseValue = table.GetFloat(i, "Base");
                            var increase = table.GetFloat(i, "Increase");
                            var realValue = BaseValue + increase * diff;

                            StatType statType = StatType.None;
                            try
                            {
                                // Enum.Parse here is case-sensitive. A name that does not parse is
                                // logged and only that row is skipped.
                                statType = (StatType)System.Enum.Parse(typeof(StatType), table[i]["StatType"]);
                            }
                            catch
                            {
                                Debug.LogError("Invalid StatType in table " + pair.Key + ": " + table[i]["StatType"]);
                                continue;
                            }


                            // Rows and tables that name the same StatType are summed into one
                            // bonus.
                            if (overrideStats.ContainsKey(statType))
                            {
                                overrideStats[statType] += realValue;
                            }
                            else
                            {
                                overrideStats.Add(statType, realValue);
                            }
                        }
                    }
                }
            }

            foreach (var pair in overrideStats)
            {
                // Enemies are given these stats as extra.
                if (pair.Key == StatType.MaxHealth)
                {
                    // MaxHealth grows by the bonus, and Health is reset to the new maximum.
                    var maxHealth = unit.Stats.GetBaseValue(StatType.MaxHealth);
                    maxHealth = Stats.RoundToInt(maxHealth + pair.Value);
                    unit.Stats.SetBaseValue(StatType.MaxHealth, maxHealth);
                    unit.Stats.SetBaseValue(StatType.Health, maxHealth);
                }
                else if (pair.Key == StatType.MaxShields)
                {
                    // The bonus is added to every existing Add-type MaxShields stat. A unit with
                    // none gets none of this bonus.
                    foreach (Stat s in unit.Stats.fixedStats)
                    {
                        if (s.StatType == StatType.MaxShields && s.ModifierType == StatModifierType.Add)
                        {
                            s.Value = s.Value + pair.Value;
                        }
                    }
                }
                else if (pair.Key == StatType.Damage)
                {
                    // The damage bonus goes onto each piece of equipment's Add-type Damage stats,
                    // not onto the unit's own stats.
                    foreach (Equipment eq in unit.Inventory.Equipment)
                    {
                        if (eq == null)
                            continue;

                        foreach (Stat s in eq.Stats.fixedStats)
                        {
                            if (s.StatType == StatType.Damage && s.ModifierType == StatModifierType.Add)
                            {
                                s.Value = s.Value + pair.Value;
                            }
                        }
                    }
                }
                else
                {
                    // Any other stat type is added to the unit as a new Add modifier holding the
                    // summed value.
                    var stat = new Stat();
                    stat.StatType = pair.Key;
                    stat.ModifierType = StatModifierType.Add;
                    stat.Value = pair.Value;
                    unit.Stats.fixedStats.Add(stat);
                }
            }
        }

        /// <summary>
        /// For each piece of equipment, the damage defaults to the general value. It switches to
        /// the melee or ranged value when the first mod's equipment type ID starts with the
        /// matching prefix and that value is above zero. This needs each equipment's Mods to have
        /// at least one slot.
        /// </summary>
        public static void SetEquipmentDamage(CombatUnit unit, float damage, float meleeDamage, float rangedDamage)
        {
            foreach (Equipment eq in unit.Inventory.Equipment)
            {
                if (eq == null)
                    continue;

                var selectedDamage = damage;
                if (eq.Mods[0] != null)
                {
                    Debug.Log(eq.Mods[0].Name);

                    if (eq.Mods[0].EquipmentType._IDSurrogate.StartsWith("Equipment_Weapon_Melee"))
                    {
                        if (meleeDamage > 0)
                        {
                            selectedDamage = meleeDamage;
                        }
                    }
                    else if (eq.Mods[0].EquipmentType._IDSurrogate.StartsWith("Equipment_Weapon_Ranged"))
                    {
                        if (rangedDamage > 0)
                        {
                            selectedDamage = rangedDamage;
                        }
                    }
                }


                // assign damage to equipment
                foreach (Stat s in eq.Stats.fixedStats)
                {
                    if (s.StatType == StatType.Damage && s.ModifierType == StatModifierType.Add)
                    {
                        // Same overwrite rule as for shields: a stat of about zero is always set,
                        // and a positive stat is replaced only by a positive value.
                        if (Mathf.Approximately(s.Value, 0) || s.Value > 0 && selectedDamage > 0)
                        {
                            s.Value = selectedDamage;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Rows apply when the unit's unclamped level lies in their LevelRange. Each applying row
        /// needs a known card, a card count above zero and an item of that name on the unit.
        /// </summary>
        public static void SetEnemyCards(CombatUnit unit, string cardTableName)
        {
            CSVTable cardTable = CSVReader.GetTable(cardTableName);
            if (cardTable == null)
            {
                Debug.LogError("Enemy card table not found: " + cardTableName);
                return;
            }

            //make enemy unit's card list empty, then each item once
            HashSet<InventoryItem> listed = new HashSet<InventoryItem>();

            for (int i = 0; i < cardTable.Count; ++i)
            {
                int minLevel, maxLevel;
                cardTable.GetIntRange(i, "LevelRange", out minLevel, out maxLevel);

                if (unit.Level >= minLevel && unit.Level <= maxLevel)
                {
                    Card c = Card.CreateInstanceWithName(cardTable[i]["Card"]);
                    if (c == null)
                    {
                        Debug.LogError(string.Format("Card not found for {0} in EnemyCards: {1}", unit.Name, cardTable[i]["Card"]));
                        continue;
                    }

                    int nCards = cardTable.GetInt(i, "NumberOfCards");
                    if (nCards <= 0)
                        continue;


                    InventoryItem item = FindEnemyItem(unit, cardTable[i]["ItemName"]);
                    if (item == null)
                    {
                        Debug.LogError(string.Format("Item not found for {0} in EnemyCards: {1}", unit.Name, cardTable[i]["ItemName"]));
                        continue;
                    }
                    CardsProperty cardsProp = item.GetProperty<CardsProperty>(true);

                    // The first applying row for an item clears that item's card list, and later
                    // rows append to it. Items the table never names keep their cards. Example:
                    // rows (Pistol, CardA, 2) and (Pistol, CardB, 1) leave Pistol with exactly A×2
                    // and B×1.
                    if (!listed.Contains(item))
                    {
                        cardsProp.Cards = new List<EquipmentCard>();
                        listed.Add(item);
                    }

                    cardsProp.Cards.Add(new EquipmentCard() { cardId = c.DatabaseID.ToString(), amount = nCards });

                }
            }
        }

        /// <summary>
        /// Searches equipment in inventory order and each equipment's mods in slot order. It
        /// returns the first mod whose name matches ignoring case, or null when none does.
        /// </summary>
        public static InventoryItem FindEnemyItem(CombatUnit unit, string itemName)
        {
            foreach (Equipment eq in unit.Inventory.Equipment)
            {
                if (eq == null)
                    continue;

                foreach (InventoryItem item in eq.Mods)
                {
                    if (item == null)
                        continue;

                    if (item.Name.Equals(itemName, System.StringComparison.OrdinalIgnoreCase))
                    {
                        return item;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Returns null when no EnemySpawns row fits the level and tags. Planetary-grid maps
        /// exclude rows tagged "ship", and all other maps exclude rows tagged "planetary". The
        /// chosen row supplies the conversation and content titles, tags, allowed move types and
        /// the unit spawn table.
        /// </summary>
        public EnemySpawn CreateEnemySpawn(int level, string[] requiredTags, ShipParameters shipParams, bool updateRequiredDLC = true)
        {
            // The row indices from GetAllowedSpawns and PickSpawn refer to this same table, which
            // GetAllowedSpawns reads again by name.
            CSVTable spawns = CSVReader.GetTable("EnemySpawns");

			string[] excludeTags = null;
			if (shipParams.PieceSet == "PlanetaryGrid")
			{
				excludeTags = new string[] { "ship" };
			}
			else
			{
				excludeTags = new string[] { "planetary" };
			}
            List<int> allowedSpawns = GetAllowedSpawns(level, requiredTags, excludeTags);
            if (allowedSpawns.Count == 0)
            {
                return null;
            }

            EnemySpawn spawn = new EnemySpawn();
            int index = PickSpawn(spawns, allowedSpawns, shipParams);
            spawn.conversationTitle = spawns[index]["ConversationTitle"];
            spawn.contentTitle = "Enemy";
            if (spawns[index].ContainsKey("ContentTitle") && !string.IsNullOrEmpty(spawns[index]["ContentTitle"]))
            {
                spawn.contentTitle = spawns[index]["ContentTitle"];
            }

            string tableName = spawns[index]["SpawnTable"];
            string tags = spawns[index]["Tags"];
            if (!string.IsNullOrEmpty(tags))
            {
                // Tags are split on both commas and spaces here, so "ship, necrotic" yields two
                // clean tags.
                spawn.tags = tags.Split(new char[] { ',', ' ' }, System.StringSplitOptions.RemoveEmptyEntries);
            }

            spawn.allowedMoveTypes = new HashSet<MovingEnemy.BehaviourType>();
            string moveTypesString = spawns[index]["MoveTypes"];
            if (!string.IsNullOrEmpty(moveTypesString))
            {
                // Names are parsed ignoring case. An unknown name is logged and skipped. If every
                // name is unknown, the set stays empty, and PickMoveType can then choose no
                // behaviour type.
                var moveTypes = moveTypesString.Split(new char[] { ',', ' ' }, System.StringSplitOptions.RemoveEmptyEntries);
                foreach (string moveType in moveTypes)
                {
                    try
                    {
                        var behaviourType = (MovingEnemy.BehaviourType)System.Enum.Parse(typeof(MovingEnemy.BehaviourType), moveType, true);
                        spawn.allowedMoveTypes.Add(behaviourType);
                    }
                    catch
                    {
                        Debug.Log("Invalid MoveType column for enemy spawn " + tableName);
                        continue;
                    }
                }
            }
            else
            {
                // allow everything
                foreach (MovingEnemy.BehaviourType type in System.Enum.GetValues(typeof(MovingEnemy.BehaviourType)))
                {
                    spawn.allowedMoveTypes.Add(type);
                }
            }

            spawn.enemies = SpawnFromTable(tableName);
            // PlaceSpawns passes false and collects DLC numbers into its own set instead of
            // marking them in the save here.
            if (GameManager.HasInstance && updateRequiredDLC)
            {
                foreach (UnitTemplate e in spawn.enemies)
                {
                    if (e.dlcRequired != -1)
                    {
                        GameManager.SaveManager.SetDLCRequired(e.dlcRequired);
                    }
                }
            }

            return spawn;
        }

        /// <summary>
        /// On plague ships, rows whose Tags text contains "necrotic" get three times their weight.
        /// Example: weight 4 becomes 12. The check is a case-sensitive substring test on the raw
        /// column.
        /// </summary>
        int GetSpawnWeight(CSVTable table, int line, ShipParameters shipParams)
        {
            int weight = table.GetInt(line, "Weight");
            if (shipParams.ShipConditions != null && shipParams.ShipConditions.Contains("PlagueShip") && table[line]["Tags"].Contains("necrotic"))
            {
                weight = weight * 3;
                Debug.Log(table[line]["SpawnTable"] + " weight " + weight);
            }
            return weight;
        }

        /// <summary>
        /// Returns a row index into the spawns table, not a position in allowedSpawns. The weights
        /// are read twice, and both passes give the same values because GetSpawnWeight has no
        /// randomness. CreateEnemySpawn only calls this when allowedSpawns is non-empty.
        /// </summary>
        public int PickSpawn(CSVTable spawns, List<int> allowedSpawns, ShipParameters shipParams)
        {
            int totalWeight = 0;
            foreach (int index in allowedSpawns)
            {
                totalWeight += GetSpawnWeight(spawns, index, shipParams);
            }

            // Roll is in 1..totalWeight; subtracting weights in list order stops on the first
            // spawn whose running sum reaches the roll. Example: weights 2,5,3 (total 10), roll 7
            // picks the second, roll 8 the third. If totalWeight is 0, Random.Range(0,0) returns
            // 0, roll is 1 and the loop only ends once a subtraction brings it to 0 or below.
            int roll = Random.Range(0, totalWeight) + 1;
            int spawnIndex = -1;
            do
            {
                spawnIndex++;
                roll -= GetSpawnWeight(spawns, allowedSpawns[spawnIndex], shipParams);
            } while (roll > 0);

            return allowedSpawns[spawnIndex];
        }

        /// <summary>
        /// Builds a spawn from a named unit table without level, tag or weight filtering. The
        /// conversation title comes from the first EnemySpawns row whose SpawnTable equals the name
        /// exactly, case-sensitive. If no row matches, the title stays null. Move types and tags
        /// are not set.
        /// </summary>
        public EnemySpawn CreateSpawnFromTable(string tableName)
        {
            if (CSVReader.GetTable(tableName) == null)
            {
                Debug.LogError("Enemy spawn table " + tableName + " not found");
                return null;
            }
            EnemySpawn spawn = new EnemySpawn();
            CSVTable spawns = CSVReader.GetTable("EnemySpawns");
            foreach (Dictionary<string, string> line in spawns)
            {
                if (line["SpawnTable"].Equals(tableName))
                {
                    spawn.conversationTitle = line["ConversationTitle"];
                    break;
                }
            }
            spawn.enemies = SpawnFromTable(tableName);
            return spawn;
        }

        /// <summary>
        /// Each row adds its Number of units. For each unit, one of the row's comma-separated
        /// patterns is picked at random. That pattern is used as an unanchored, case-insensitive
        /// regex against the cached template asset names, skipping any name containing "Arena". One
        /// match is then picked at random. Example: "drone" matches both "ScoutDrone" and
        /// "DroneHeavy".
        /// </summary>
        public List<UnitTemplate> SpawnFromTable(string spawnTable)
        {
            CSVTable table = CSVReader.GetTable(spawnTable);
            if (table == null)
            {
                Debug.LogError("Spawn table " + spawnTable + " not found");
                return null;
            }
            List<UnitTemplate> templates = new List<UnitTemplate>();
            var splitChars = new char[] { ',' };
            for (int i = 0; i < table.Count; ++i)
            {
                int number = table.GetRangedInt(i, "Number");
                string[] parts = table[i]["UnitTemplate"].Split(splitChars, System.StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length <= 0)
                    continue;
                for (int j = 0; j < number; ++j)
                {
                    // The integer Random.Range excludes its upper bound, so every pattern index is
                    // valid.
                    string part = parts[Random.Range(0, parts.Length)];

                    UnitTemplate[] candidates = _templates.Where(t => !t.name.Contains("Arena") && Regex.IsMatch(t.name, part, RegexOptions.IgnoreCase)).ToArray();
                    if (candidates.Length == 0)
                    {
                        Debug.LogError("No match for unit template regex " + table[i]["UnitTemplate"]);
                        // A pattern with no match loses only that unit, so the group can come out
                        // smaller than the table's Number.
                        continue;
                    }
                    templates.Add(candidates[Random.Range(0, candidates.Length)]);
                }
            }

            return templates;
        }

        /// <summary>
        /// Candidate tiles exclude tiles tagged "nospawn" and hull-breached tiles, and must pass
        /// the optional predicate. Up to numSpawns groups are placed, each on a different tile, and
        /// the tiles are returned. Distance is measured from the first landing tile, so the map
        /// must have at least one.
        /// </summary>
        public List<MapTile> PlaceSpawns(ShipParameters shipParams, int numSpawns, string[] tags = null, System.Func<MapTile, bool> tilePredicate = null, HashSet<int> dlcRequired = null)
        {
            var landingTile = _map.GetLandingTiles()[0];
            MapTile[] candidates = null;

            if (tilePredicate != null)
            {
                candidates = _map.Tiles.Where(t => !t.HasTag("nospawn") && !t.HasStatus(MapTile.StatusFlags.HullBreach) && tilePredicate(t)).ToArray();
            }
            else
            {
                candidates = _map.Tiles.Where(t => !t.HasTag("nospawn") && !t.HasStatus(MapTile.StatusFlags.HullBreach)).ToArray();
            }

            var spawnedTiles = new List<MapTile>();
            if (candidates.Length == 0)
            {
                return spawnedTiles;
            }

            bool isGhostShip = shipParams.ShipConditions != null && shipParams.ShipConditions.Contains("GhostShip");
            for (int i = 0; i < numSpawns; ++i)
            {
                // A null spawn means no row fits. That iteration then places nothing, but the loop
                // goes on.
                EnemySpawn spawn = CreateEnemySpawn(shipParams.ShipLevel, tags, shipParams, updateRequiredDLC: false);
                if (spawn != null)
                {
                    // Collects DLC numbers into the caller's set in place of CreateEnemySpawn
                    // marking them in the save.
                    if (GameManager.HasInstance && dlcRequired != null)
                    {
                        foreach (UnitTemplate e in spawn.enemies)
                        {
                            if (e.dlcRequired != -1)
                            {
                                dlcRequired.Add(e.dlcRequired);
                            }
                        }
                    }

                    var fp = new TileMapPathfinder(_map);
                    var path = new List<MapTile>();
                    MapTile selectedTile = null;
                    // Draws random candidate tiles, each at most once, until one has no enemy
                    // spawn, no landing content and a path of 4 or more tiles to the landing tile;
                    // when none qualifies, no more spawns are placed. An unreachable tile passes
                    // the distance check, because FindPath returns false for it.
                    var untried = candidates.ToList();
                    while (selectedTile == null && untried.Count > 0)
                    {
                        selectedTile = untried[UnityEngine.Random.Range(0, untried.Count)];
                        untried.Remove(selectedTile);
                        if (selectedTile.GetContentData<EnemySpawnData>() != null)
                        {
                            selectedTile = null;
                            continue;
                        }
                        // don't place too close to the landing tile
                        if (fp.FindPath(selectedTile, landingTile, path, PathFinderOptions.NoRestrictions)
                            && path.Count < 4)
                        {
                            selectedTile = null;
                            continue;
                        }
                        if (selectedTile.GetContentData<LandingTileData>() != null)
                        {
                            selectedTile = null;
                            continue;
                        }
                    }
                    if (selectedTile == null)
                    {
                        // Stops placing all remaining groups, not just this one, since no
                        // candidate tile is left for any of them.
                        break;
                    }

                    // The pre-increment stores the new serial on the map first. The same ID then
                    // links the spawn content, the optional hidden marker and the move data.
                    int movableObjectId = ++_map.MovableIdSerial;
                    ShipContentGenerator.CreateEnemySpawn(selectedTile, spawn.conversationTitle, spawn.contentTitle, spawn.enemies.ToArray(), movableObjectId);
                    spawnedTiles.Add(selectedTile);
                    // On ghost ships, each placed group has a 50% chance to be hidden.
                    if (isGhostShip)
                    {
                        if (Random.value < 0.5f)
                        {
                            selectedTile.AddContentData(new HiddenContentData() { MovableObjectId = movableObjectId });
                        }
                    }

                    MovingEnemyData moveData = PickMoveType(spawn, shipParams, movableObjectId);
                    if (moveData != null)
                    {
                        selectedTile.AddContentData(moveData);
                    }
                }
            }

            return spawnedTiles;
        }

        /// <summary>
        /// A roll of 0–99 is split into bands. The first 10 values mean static, which returns null
        /// so no move data is added. Next comes the roaming percentage, then the guarding
        /// percentage, and the rest is patrolling. Example: with roaming 20 and guarding 30, roll
        /// 25 gives roaming, 45 gives guarding and 70 gives patrolling. Once the roll is negative
        /// it stays negative, so a disallowed band passes to the next allowed type.
        /// </summary>
        public MovingEnemyData PickMoveType(EnemySpawn spawn, ShipParameters shipParams, int serial)
        {
            var roll = Random.Range(0, 100);
            roll -= 10;
            if (roll < 0 && spawn.allowedMoveTypes.Contains(MovingEnemy.BehaviourType.Static))
            {
                return null;
            }

            MovingEnemyData data = new MovingEnemyData()
            {
                MoveTurnCost = 5,
                PatrolLength = 3,
                MovableObjectId = serial,
                Tags = spawn.tags
            };

            roll -= shipParams.RoamingEnemyPercentage;
            if (roll < 0 && spawn.allowedMoveTypes.Contains(MovingEnemy.BehaviourType.Roaming))
            {
                data.BehaviourType = MovingEnemy.BehaviourType.Roaming;
                return data;
            }

            roll -= shipParams.GuardingEnemyPercentage;
            if (roll < 0 && spawn.allowedMoveTypes.Contains(MovingEnemy.BehaviourType.Guarding))
            {
                data.BehaviourType = MovingEnemy.BehaviourType.Guarding;
                return data;
            }

            // everything else is patrolling (unless not allowed)
            if (spawn.allowedMoveTypes.Contains(MovingEnemy.BehaviourType.Patrolling))
            {
                // When patrolling is not allowed either, the data is returned with BehaviourType
                // left at its default value.
                data.BehaviourType = MovingEnemy.BehaviourType.Patrolling;
            }

            return data;
        }

        /// <summary>
        /// Returns the indices of EnemySpawns rows whose LevelRange includes the level. Each row
        /// must also carry every required tag and none of the excluded tags, compared ignoring
        /// case. Tags are split on commas only here, so a space after a comma stays part of the
        /// next tag in this comparison.
        /// </summary>
        List<int> GetAllowedSpawns(int level, string[] requiredTags, string[] excludeTags)
        {
            CSVTable table = CSVReader.GetTable("EnemySpawns");
            List<int> indices = new List<int>();
            for (int i = 0; i < table.Count; ++i)
            {
                int minLevel, maxLevel;
                table.GetIntRange(i, "LevelRange", out minLevel, out maxLevel);
                if (level >= minLevel && level <= maxLevel)
                {
                    // With both tag arrays null, every row in the level range is accepted.
                    // CreateEnemySpawn always passes exclude tags.
                    if (requiredTags != null || excludeTags != null)
                    {
                        bool addToResults = true;
                        var entryTags = table[i]["Tags"].Split(new char[] { ',' }, System.StringSplitOptions.RemoveEmptyEntries);
                        if (requiredTags != null)
                        {
                            foreach (string s in requiredTags)
                            {
                                int index = System.Array.FindIndex(entryTags, (tag) => string.Equals(tag, s, System.StringComparison.OrdinalIgnoreCase));
                                if (index == -1)
                                {
                                    addToResults = false;
                                    break;
                                }
                            }
                        }

                        if (excludeTags != null)
                        {
                            foreach (string t in excludeTags)
                            {
                                int index = System.Array.FindIndex(entryTags, (tag) => string.Equals(tag, t, System.StringComparison.OrdinalIgnoreCase));
                                if (index != -1)
                                {
                                    addToResults = false;
                                    break;
                                }
                            }
                        }

                        if (!addToResults)
                            continue;
                    }

                    indices.Add(i);
                }
            }

            return indices;
        }
    }
}
