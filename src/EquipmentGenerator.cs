/*
 * Builds randomized equipment mod items from CSV tables. `Generate` picks a mod row, either the
 * one whose Names column matches a fixed base item or a weighted pick among rows that pass the
 * equipment filters. It then creates the base item and rolls its item level, up to three base
 * stats, price, random modifiers, name and cards. `GenerateUnique` picks an unused unique row that
 * fits the loot level and runs the same pipeline with a temporarily overridden base item and
 * minimum level. It then attaches the unique modifier and records the unique as generated. All
 * steps share and mutate one `LootParameters` object, so call order matters: `ItemLevel` must be
 * set before stats, modifiers and cards read it, and modifiers must push their name prefixes and
 * credit values before the name and final price are built.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using PixelCrushers.DialogueSystem;
using UnityEngine;

namespace Derelicts
{	
	/// <summary>
	/// Each generator is bound to one `LootParameters` instance; generating items writes
	/// `ItemLevel`, `NamePrefixes`, `CreditsMultiplier` and `DatabaseItemsCache` back into it,
	/// where the caller can see them.
	/// </summary>
	public class EquipmentGenerator {
		/// <summary>
		/// Because of the Conditional attribute, calls to `Log` and the evaluation of their
		/// arguments are compiled out of any build without the UNITY_EDITOR symbol.
		/// </summary>
		[System.Diagnostics.Conditional("UNITY_EDITOR")]
		static void Log(string text) {
			Debug.Log(text);
		}

		/// <summary>
		/// Shared working state for every step; helpers read `ItemLevel` from it and append to its
		/// `NamePrefixes` and `CreditsMultiplier` instead of passing values around.
		/// </summary>
		LootParameters _loot;
		/// <summary>
		/// Captured once at construction; only its `lootValueCurve` is used, to weight every random
		/// stat and modifier roll.
		/// </summary>
		GameConfiguration _config;

		public EquipmentGenerator(LootParameters loot) {
			_loot = loot;
			_config = GameManager.Config;
		}

		// Main API
		public InventoryItem Generate() {
			// Per-item state is reset first so prefixes from a previous item never leak into this
			// name, and the multiplier starts at zero because `GenerateMod` adds 1 to it before
			// applying it to the price.
			if (_loot.NamePrefixes == null) {
				_loot.NamePrefixes = new List<string>();
			} else {
				_loot.NamePrefixes.Clear();
			}
			_loot.CreditsMultiplier = 0;

			InventoryItem mod = GenerateMod();
			// When a game session exists, an item that carries a DLC property flags the save as
			// needing that DLC.
			if (GameManager.HasInstance && mod != null) {
				DLCProperty dlcProperty = mod.GetProperty<DLCProperty>();
				if (dlcProperty != null) {
					GameManager.SaveManager.SetDLCRequired(dlcProperty.DLCRequired);
				}
			}

			return mod;
		}

		/// <summary>
		/// Returns null when no unique row is both ungenerated and in level range; falls back to a
		/// normal item when the unique's base item cannot be built.
		/// </summary>
		public InventoryItem GenerateUnique() {
			if (_loot.NamePrefixes == null) {
				_loot.NamePrefixes = new List<string>();
			} else {
				_loot.NamePrefixes.Clear();
			}
			_loot.CreditsMultiplier = 0;

			CSVTable uniqueTable = CSVReader.GetTable("UniqueMods");
			List<int> validUniqueWeapons = new List<int>();
			// A row qualifies only if its key is not yet in the game state's generated set
			// (checked only when `GameManager` exists) and `_loot.Level` lies inclusively in
			// LevelMin..LevelMax; e.g. Level 5 fits a row with 3..6 but not one with 6..8.
			for (int i = 0; i < uniqueTable.Count; i++) {
				string generatedIdKey = string.Format("UniqueEquipment_{0}", uniqueTable[i]["Name"]);
				if (GameManager.HasInstance && GameManager.State.GeneratedUniqueItemIds.Contains(generatedIdKey)) {
					continue;
				}

				if (_loot.Level >= uniqueTable.GetInt(i, "LevelMin") && _loot.Level <= uniqueTable.GetInt(i, "LevelMax")) {
					validUniqueWeapons.Add(i);
				}
			}
			if (validUniqueWeapons.Count == 0) {
				return null;
			}

			// The integer `Random.Range` excludes its upper bound, so this is a uniform pick over
			// the qualifying rows.
			int row = validUniqueWeapons[UnityEngine.Random.Range(0, validUniqueWeapons.Count)];
			// `BaseItem` and `MinLevel` are overridden only for the `GenerateMod` call and
			// restored afterwards, so later calls with the same parameters are unaffected.
			var prevBaseItem = _loot.BaseItem;
			var prevMinLevel = _loot.MinLevel;
			_loot.BaseItem = uniqueTable[row]["BaseItem"];
			// Raising `MinLevel` to the unique's LevelMin keeps the rolled item level from
			// dropping below the level the unique is meant for; e.g. MinLevel 0 and LevelMin 4
			// gives 4.
			_loot.MinLevel = Mathf.Max(_loot.MinLevel, uniqueTable.GetInt(row, "LevelMin"));

			InventoryItem mod = GenerateMod();
			_loot.BaseItem = prevBaseItem;
			_loot.MinLevel = prevMinLevel;
			// The fallback clears `BaseItem` so `Generate` uses the weighted pick; the returned
			// item gets no unique modifier and no generated-id record.
			if (mod == null) { // Failed to find a matching unique mod type
				_loot.BaseItem = null;
				return Generate();
			}
			// The unique stat is added after `GenerateMod` has already applied `CreditsMultiplier`
			// to the price, so the amount this call adds to the multiplier does not change this
			// item's price.
			AddUniqueModifier(mod, uniqueTable, row);
			mod.GetProperty<NameProperty>().DatabaseName = uniqueTable[row]["Name"];

			// Mark unique item as generated
			if (GameManager.HasInstance) {
				// Recording the key makes the filter above skip this unique in all later
				// `GenerateUnique` calls in the same game state.
				string generatedIdKey = string.Format("UniqueEquipment_{0}", uniqueTable[row]["Name"]);
				GameManager.State.GeneratedUniqueItemIds.Add(generatedIdKey);
			}

			if (GameManager.HasInstance) {
				DLCProperty dlcProperty = mod.GetProperty<DLCProperty>();
				if (dlcProperty != null) {
					GameManager.SaveManager.SetDLCRequired(dlcProperty.DLCRequired);
				}
			}

			return mod;
		}

		// Picks an item level from -2 to +2 around the given loot level.
		public static int RollItemLevel(int lootLevel) {
			// Weights for offsets -2, -1, 0, +1, +2; every variant sums to 100, so the 0..99 roll
			// always lands in a bucket. The edge-level variants zero out offsets that would leave
			// the 1..10 range.
			int[] chances = new int[] { 5, 10, 75, 8, 2 };
			if (lootLevel == 1) {
				chances[0] = 0;
				chances[1] = 0;
				chances[3] = 15;
				chances[4] = 10;
			} else if (lootLevel == 2) {
				chances[0] = 0;
				chances[1] = 12;
				chances[3] = 10;
				chances[4] = 3;
			} else if (lootLevel == 9) {
				chances[3] = 10;
				chances[4] = 0;
			} else if (lootLevel == 10) {
				chances[0] = 10;
				chances[1] = 15;
				chances[3] = 0;
				chances[4] = 0;
			}

			// Trace: roll 12 → 12-5=7 (not below 0) → 7-10=-3 → index 1 → returns lootLevel-1.
			int roll = UnityEngine.Random.Range(0, 100);
			int index = -1;
			for (int i = 0; i < 5; i++) {
				roll -= chances[i];
				if (roll < 0) {
					index = i;
					break;
				}
			}
			if (index == -1) {
				Debug.LogError("Invalid index - this shouldn't happen???");
				return 0;
			}
			// Index 2 is the 75% no-change bucket; e.g. lootLevel 1 can only give 1, 2 or 3 since
			// its first two weights are zero.
			return lootLevel + (index - 2);
		}

		// Internals
		InventoryItem GenerateMod() {
			// Pick mod type
			CSVTable table = CSVReader.GetTable("EquipmentMods");
			
			// A fixed `BaseItem` is matched against the Names column, not the BaseItem column,
			// which holds the database item name used further down.
			int modRow = -1;
			if (!string.IsNullOrEmpty(_loot.BaseItem)) {
				for (int i = 0; i < table.Count; i++) {
					if (table[i]["Names"] == _loot.BaseItem) {
						modRow = i;
						break;
					}
				}
				if (modRow == -1) {
					Debug.LogError("BaseItem " + _loot.BaseItem + " not found");
				}
			} else {
				modRow = PickModRow(table);
			}
			if (modRow == -1) {
				Debug.LogError("No matching mods found for loot criteria: " + _loot.BaseItem + ", " + _loot.ItemLevel + ", " + (_loot.EquipmentType != null ? _loot.EquipmentType.DatabaseID.ToString() : "<null>"));
				return null;
			}

			// Construct base mod item
			string modName = table[modRow]["BaseItem"];
			// The item itself is created from the row's BaseItem column; a name missing from the
			// database aborts generation with null.
			InventoryItem mod = InventoryItem.CreateItemNamed(modName);
			if (mod == null) {
				Debug.LogError("Loot base mod with name " + modName + " not found");
				return null;
			}

			// Do stat roll and assign item level
			_loot.ItemLevel = RollItemLevel(_loot.Level);
			if (_loot.MinLevel > 0) {
				_loot.ItemLevel = Mathf.Max(_loot.ItemLevel, _loot.MinLevel);
			}
			if (_loot.MaxLevel > 0) {
				_loot.ItemLevel = Mathf.Min(_loot.ItemLevel, _loot.MaxLevel);
			}
			mod.GetProperty<LevelProperty>().Level = _loot.ItemLevel;

			List<float> resultingStats = new List<float>();

			// Stats whose column is empty or that fail to parse are left out, so `ItemValues`
			// holds only the stats that produced a value, in BaseStat1..3 order.
			float? parsedStat = ParseBaseStat(mod, table, modRow, 1);
			if (parsedStat.HasValue) {
				resultingStats.Add(parsedStat.Value);
			}
			parsedStat = ParseBaseStat(mod, table, modRow, 2);
			if (parsedStat.HasValue) {
				resultingStats.Add(parsedStat.Value);
			}
			parsedStat = ParseBaseStat(mod, table, modRow, 3);
			if (parsedStat.HasValue) {
				resultingStats.Add(parsedStat.Value);
			}

			// `ItemValues` must be assigned before the "M:" extension below, because
			// `AddExtensionStatusEffect` resolves its $n references against this array.
			mod.GetProperty<StatsProperty>().ItemValues = resultingStats.ToArray();

			string baseStat1 = table[modRow]["BaseStat1"];
			// For an "M:" stat, `ParseBaseStat` adds no stat and returns the rounded value, which
			// therefore sits at index 0 and is passed on as the modifier's base value.
			if (baseStat1.StartsWith("M:")) {
				AddExtensionModifier(mod, baseStat1.Substring(2), resultingStats[0], table[modRow]);
			}

			// Adjust price based on item level
			int price = table.GetInt(modRow, "BaseCredits") + table.GetInt(modRow, "CreditsPerLevel") * (_loot.ItemLevel - 1);
			PriceProperty priceProp = mod.GetProperty<PriceProperty>();
			if (priceProp == null) {
				priceProp = new PriceProperty();
				mod.AddProperty(priceProp);
			}
			priceProp.BuyPrice = price;

			// Add special modifiers
			GenerateModifiers(mod, table[modRow]);

			// Name mod
			_loot.CreditsMultiplier += 1;
			PriceProperty finalPriceProp = mod.GetProperty<PriceProperty>();
			finalPriceProp.BuyPrice = Stats.RoundToInt(finalPriceProp.BuyPrice * _loot.CreditsMultiplier);
			
			NameProperty nameProperty = mod.GetProperty<NameProperty>();
			// Picks one of the localization keys under the row's Names value; if there are none,
			// an empty key is localized.
			string modBaseName = PickLocalizedName(table[modRow]["Names"]);
			StringBuilder sb = new StringBuilder();
			// The display name is the localized prefixes in the order modifiers added them, each
			// followed by a space, then the localized base name.
			foreach (string prefix in _loot.NamePrefixes) {
				sb.Append(Localize.GetText(prefix, Localize.TextTable.Loot));
				sb.Append(" ");
			}
			sb.Append(Localize.GetText(modBaseName, Localize.TextTable.Loot));
			nameProperty.DatabaseName = sb.ToString();
			
			// The unlocalized keys are also stored, so the name can be rebuilt in another language
			// later.
			List<string> localizedNameParts = new List<string>(_loot.NamePrefixes);
			localizedNameParts.Add(modBaseName);
			nameProperty.LocalizedNameParts = localizedNameParts.ToArray();

			GenerateCards(mod, table[modRow]);

			return mod;
		}

		/// <summary>
		/// Interpolates between per-level-scaled min and max using the loot curve. Example: Min 10,
		/// Max 20, MinIncrease 2, MaxIncrease 3 at ItemLevel 4 gives a range of 16..29; a curve
		/// output of 0.5 gives 22.5, and a plain Add stat stores the rounded value.
		/// </summary>
		float? ParseBaseStat(InventoryItem mod, CSVTable modTable, int row, int statIndex) {
			string statName = modTable[row][string.Format("BaseStat{0}", statIndex)];
			// An empty BaseStat{n} column means the row has no stat at that position; returning
			// null keeps it out of `ItemValues`.
			if (string.IsNullOrEmpty(statName)) {
				return null;
			}

			float min = modTable.GetFloat(row, string.Format("BaseStat{0}Min", statIndex));
			float max = modTable.GetFloat(row, string.Format("BaseStat{0}Max", statIndex));
			min += modTable.GetFloat(row, string.Format("BaseStat{0}MinIncrease", statIndex)) * (_loot.ItemLevel - 1);
			max += modTable.GetFloat(row, string.Format("BaseStat{0}MaxIncrease", statIndex)) * (_loot.ItemLevel - 1);
			var curve = _config.lootValueCurve;
			float roll = curve.Evaluate(UnityEngine.Random.value);
			float resultingStat = min + roll * (max - min);

			// "EE:" is not caught by the "E:" test, since its second character is 'E'. Both forms
			// pass the rounded value to an extension modifier, but the unrounded value is what
			// gets returned into `ItemValues`.
			if (statName.StartsWith("E:")) {
				statName = statName.Substring(2);
				AddExtensionModifier(mod, statName, Stats.RoundToInt(resultingStat), modTable[row]);
			} else if (statName.StartsWith("EE:")) {
				statName = statName.Substring(3);
				AddExtensionModifier(mod, statName, Stats.RoundToInt(resultingStat), modTable[row], true);
			} else {
				StatModifierType modifierType = StatModifierType.Add;
				// "*" marks a Multiply stat and keeps its fractional value; unprefixed names
				// become rounded Add stats.
				if (statName.StartsWith("*")) {
					statName = statName.Substring(1);
					modifierType = StatModifierType.Multiply;
				} else if (statName.StartsWith("M:")) {
					// "M:" stats add nothing here; `GenerateMod` applies them as an extension
					// modifier once `ItemValues` is complete.
					return (float)Stats.RoundToInt(resultingStat);
				} else {
					resultingStat = Stats.RoundToInt(resultingStat);
				}
				
				// `Enum.Parse` throws on a name that is not a `StatType`; the catch logs and
				// returns null, so that stat is dropped from `ItemValues` as well.
				try {
					StatType statType = (StatType)System.Enum.Parse(typeof(StatType), statName);
					// A stat named None still returns its value into `ItemValues` but attaches no
					// `Stat`.
					if (statType != StatType.None) {
						var stat = new Stat { StatType = statType, ModifierType = modifierType, Value = resultingStat, Source = mod };
						var statsList = new List<Stat>();
						// The stats array is rebuilt with the new stat appended, keeping any stats
						// the base item already had.
						var existingStats = mod.GetProperty<StatsProperty>().Stats;
						if (existingStats != null) {
							statsList.AddRange(existingStats);
						}
						statsList.Add(stat);
						mod.GetProperty<StatsProperty>().Stats = statsList.ToArray();
					}
				} catch {
					if (!string.IsNullOrEmpty(statName)) {
						Debug.LogError("Invalid base stat for " + modTable[row]["Names"]);
						return null;
					}
				}
			}

			return resultingStat;
		}

		/// <summary>
		/// Returns a full key (e.g. "X/2") chosen uniformly from all Loot table fields starting
		/// with the given key plus "/", or an empty string when none exist.
		/// </summary>
		string PickLocalizedName(string nameKey) {
			LocalizedTextTable table = Localize.GetTable(Localize.TextTable.Loot);
			string searchPrefix = nameKey + "/";
			List<string> keys = new List<string>();
			
			foreach (LocalizedTextTable.LocalizedTextField field in table.fields) {
				if (field.name.StartsWith(searchPrefix)) {
					keys.Add(field.name);
				}
			}

			if (keys.Count > 0) {
				return keys[UnityEngine.Random.Range(0, keys.Count)];
			}

			return "";
		}

		/// <summary>
		/// Weighted pick among mod rows that pass the filters; returns -1 when none pass.
		/// </summary>
		int PickModRow(CSVTable modTable) {
			List<int> results = new List<int>();
			int totalWeights = 0;

			for (int i = 0; i < modTable.Count; i++) {
				// Skip excluded mods
				string modName = modTable[i]["BaseItem"];
				// A leading "-" on the BaseItem column excludes the row from random picks, though
				// a fixed `BaseItem` lookup by Names can still select it.
				if (modName.StartsWith("-")) {
					continue;
				}

				// Check mod level ranges
				if (_loot.DatabaseItemsCache == null) {
					_loot.DatabaseItemsCache = Database.Instance.GetEntries<InventoryItem>();
				}
				InventoryItem item = _loot.DatabaseItemsCache.FirstOrDefault((InventoryItem it) => { return it.DatabaseName == modName; });
				// Rows whose BaseItem has no database entry are skipped without logging.
				if (item != null) {
					bool equipmentTypeOk = true;

					if (_loot.UseWeaponTypes && !item.EquipmentType.Entry.IsWeaponType) {
						equipmentTypeOk = false;
					}
					if (_loot.EquipmentType != null && !item.EquipmentType.Entry.IsCompatibleWith(_loot.EquipmentType)) {
						equipmentTypeOk = false;
					}
					// `FixedModType` restricts the pick to core items or to non-core (extension)
					// items.
					if (_loot.FixedModType == LootParameters.ModType.Core && !item.IsCore) {
						equipmentTypeOk = false;
					}
					if (_loot.FixedModType == LootParameters.ModType.Extension && item.IsCore) {
						equipmentTypeOk = false;
					}

					if (equipmentTypeOk) {
						results.Add(i);
						totalWeights += modTable.GetInt(i, "Weight");
					}
				}
			}

			if (results.Count == 0) {
				return -1;
			}

			// Roll is 1..total; weights are subtracted in list order until the roll reaches zero
			// or below. Example: weights 3 and 5 (total 8) with roll 4 → 4-3=1 → 1-5=-4 → second
			// row.
			int roll = UnityEngine.Random.Range(0, totalWeights) + 1;
			int index = -1;
			do {
				index++;
				roll -= modTable.GetInt(results[index], "Weight");
			} while (roll > 0);
			return results[index];
		}

		/// <summary>
		/// Looks up the modifier by name in ModifierTypes and dispatches on its type; types other
		/// than StatusEffect and StartFunc add nothing.
		/// </summary>
		void AddExtensionModifier(InventoryItem item, string modifier, float baseValue, Dictionary<string, string> row, bool useItemValuesFormat = false) {
			CSVTable modifierTypesTable = CSVReader.GetTable("ModifierTypes");
			Dictionary<string, string> modifierRow = null;
			foreach (Dictionary<string, string> r in modifierTypesTable) {
				if (r["ModifierName"] == modifier) {
					modifierRow = r;
					break;
				}
			}
			if (modifierRow == null) {
				Debug.LogError("Extension modifier " + modifier + " not found");
				return;
			}

			if (modifierRow["ModifierType"] == "StatusEffect") {
				AddExtensionStatusEffect(item, baseValue, modifierRow);
			} else if (modifierRow["ModifierType"] == "StartFunc") {
				AddExtensionStartFunc(item, baseValue, modifierRow, useItemValuesFormat);
			}
		}

		/// <summary>
		/// The StatType column holds comma-separated fields: chance, chance stat (a leading "+"
		/// sets `AddChanceStat`), affected stat, value, turns, and an optional function where a
		/// "P:" prefix selects `PreAttackFunc` over `StartFunc`.
		/// </summary>
		void AddExtensionStatusEffect(InventoryItem item, float baseValue, Dictionary<string, string> modifierRow)
		{
			string[] statTypeParams = modifierRow["StatType"].Split(',');
			if (statTypeParams.Length < 5) {
				Debug.LogError("Invalid format for extension status effect " + modifierRow["ModifierName"]);
				return;
			}

			float[] itemValues = item.GetProperty<StatsProperty>().ItemValues;

			StatusEffect se = new StatusEffect();
			// When the item already has `ItemValues`, $n fields index into them; otherwise any $
			// field resolves to the single base value.
			if (itemValues != null && itemValues.Length > 0) {
				se.ChancePct = ParseValue(statTypeParams[0], itemValues);
			} else {
				se.ChancePct = ParseExtensionValue(statTypeParams[0], baseValue);
			}
			if (statTypeParams[1].StartsWith("+")) {
				se.AddChanceStat = true;
				se.ChanceStat = (StatType)System.Enum.Parse(typeof(StatType), statTypeParams[1].Substring(1));
			} else {
				se.ChanceStat = (StatType)System.Enum.Parse(typeof(StatType), statTypeParams[1]);
			}
			se.StatType = (StatType)System.Enum.Parse(typeof(StatType), statTypeParams[2]);
			se.ModifierType = (StatModifierType)System.Enum.Parse(typeof(StatModifierType), modifierRow["StatModifierType"]);
			if (itemValues != null && itemValues.Length > 0) {
				se.ChancePct = ParseValue(statTypeParams[0], itemValues);
				se.Value = ParseValue(statTypeParams[3], itemValues);
				se.Turns = (int)ParseValue(statTypeParams[4], itemValues);
				// The status effect gets its own copy of the values, so later changes to the
				// item's array do not affect it.
				se.ItemValues = new float[itemValues.Length];
				System.Array.Copy(itemValues, se.ItemValues, se.ItemValues.Length);
			} else {
				se.ChancePct = ParseExtensionValue(statTypeParams[0], baseValue);
				se.Value = ParseExtensionValue(statTypeParams[3], baseValue);
				se.Turns = (int)ParseExtensionValue(statTypeParams[4], baseValue);
				se.ItemValues = new float[] { baseValue };
			}
			// A sixth field is optional; any fields after it are ignored.
			if (statTypeParams.Length > 5) {
				if (statTypeParams[5].StartsWith("P:")) {
					se.PreAttackFunc = statTypeParams[5].Substring(2);
				} else {
					se.StartFunc = statTypeParams[5];
				}
			}

			// The description key is attached only if the Loot table defines it.
			string descriptionKey = string.Format("Modifier/{0}/Description", modifierRow["ModifierName"]);
			if (Localize.ContainsField(descriptionKey, Localize.TextTable.Loot)) {
				se.DescriptionFormatKey = descriptionKey;
			}

			var statusEffectsProp = item.GetProperty<StatusEffectsProperty>();
			if (statusEffectsProp == null) {
				statusEffectsProp = new StatusEffectsProperty();
				// A new property starts with an empty array so the `AddRange` below works on the
				// first effect.
				statusEffectsProp.StatusEffects = new StatusEffect[0];
				item.AddProperty(statusEffectsProp);
			}

			List<StatusEffect> statusEffects = new List<StatusEffect>();
			statusEffects.AddRange(statusEffectsProp.StatusEffects);
			statusEffects.Add(se);
			statusEffectsProp.StatusEffects = statusEffects.ToArray();
		}

		/// <summary>
		/// Only the combat-start function name from the StatType column is set on the item;
		/// `baseValue` is used solely as the rounded description value.
		/// </summary>
		void AddExtensionStartFunc(InventoryItem item, float baseValue, Dictionary<string, string> modifierRow, bool useItemValuesformat = false) {
			ScriptsProperty scriptsProp = item.GetProperty<ScriptsProperty>(true);
			scriptsProp.OnStartCombatFunction = modifierRow["StatType"];

			string descriptionKey = string.Format("Modifier/{0}/Description", modifierRow["ModifierName"]);
			if (Localize.ContainsField(descriptionKey, Localize.TextTable.Loot)) {
				DescriptionProperty descriptionProp = item.GetProperty<DescriptionProperty>(true);
				descriptionProp.LocalizedFormatKey = descriptionKey;
				descriptionProp.LocalizedFormatValue = Stats.RoundToInt(baseValue).ToString();
				descriptionProp.UseItemValuesFormat = useItemValuesformat;
				descriptionProp.AppendOtherProperties = true;
			}
		}

		/// <summary>
		/// Looks up the unique row's modifier in ModifierTypes; if it is missing, the method logs
		/// and returns before any unique property is set on the item.
		/// </summary>
		void AddUniqueModifier(InventoryItem item, CSVTable uniqueTable, int rowIndex) {
			Dictionary<string, string> uniqueRow = uniqueTable[rowIndex];

			CSVTable modifierTypesTable = CSVReader.GetTable("ModifierTypes");
			int modifierIndex = -1;
			for (int i = 0; i < modifierTypesTable.Count; i++) {
				if (modifierTypesTable[i]["ModifierName"] == uniqueRow["UniqueModifierName"]) {
					modifierIndex = i;
					break;
				}
			}
			if (modifierIndex == -1) {
				Debug.LogError("Unique modifier not found: " + uniqueRow["UniqueModifierName"]);
				return;
			}

			UniqueEquipmentProperty uniqueProp = item.GetProperty<UniqueEquipmentProperty>(true);
			uniqueProp.Name = uniqueRow["Name"];
			// A custom icon path is set only when the item already has an `IconProperty`, but
			// `UpdateIcon` runs whenever the Icon column is non-empty.
			if (!string.IsNullOrEmpty(uniqueRow["Icon"])) {
				IconProperty iconProp = item.GetProperty<IconProperty>();
				if (iconProp != null) {
					iconProp.IconPath = string.Format("ItemIcons/ModIcons/{0}", uniqueRow["Icon"]);
				}
				item.UpdateIcon();
			}
			uniqueProp.LocalizedFormatKey = string.Format("Modifier/Unique/{0}/Description", uniqueProp.Name);

			Dictionary<string, string> modifierRow = modifierTypesTable[modifierIndex];
			if (modifierRow["ModifierType"] == "Stat") {
				Stat stat = new Stat();
				string statTypeValue = modifierRow["StatType"];
				// A leading "-" on the stat type negates the rolled value; it is stripped first so
				// `Enum.Parse` sees a valid name.
				string actualStatTypeValue = statTypeValue.TrimStart('-');
				stat.StatType = (StatType)System.Enum.Parse(typeof(StatType), actualStatTypeValue);
				stat.ModifierType = (StatModifierType)System.Enum.Parse(typeof(StatModifierType), modifierRow["StatModifierType"]);
				stat.Source = item;

				float statValue = uniqueTable.GetWeightedRangedFloat(rowIndex, "Value1", _config.lootValueCurve);
				
				// Non-core items scale the value. Multiply stats scale their distance from 1 (1.2
				// with multiplier 0.5 → 1.1); Add stats scale directly (10 → 5).
				if (!item.IsCore) {
					float statsMultiplier = modifierTypesTable.GetFloat(modifierIndex, "ExtensionStatMultiplier");
					if (stat.ModifierType == StatModifierType.Multiply) {
						statValue = 1f + (statValue - 1f) * statsMultiplier;
					} else {
						statValue *= statsMultiplier;
					}
				}

				if (statTypeValue.StartsWith("-")) {
					statValue = -statValue;
				}

				StatsProperty statsProp = item.GetProperty<StatsProperty>();
				
				stat.Value = statValue;
				stat.ExtraFlags = StatFlags.UniqueItem;
				// The unique stat is inserted ahead of the existing stats.
				List<Stat> stats = new List<Stat>();
				stats.Add(stat);
				stats.AddRange(statsProp.Stats);
				statsProp.Stats = stats.ToArray();
				// The final value is stored on the unique property for the description, after
				// scaling and negation.
				uniqueProp.Values = new float[] { stat.Value };
			} else if (modifierRow["ModifierType"] == "StartFunc") {
				uniqueProp.OnStartCombatFunction = modifierRow["StatType"];
				// StartFunc uniques roll two values from Value1 and Value2 for the combat function
				// and description.
				float value1 = uniqueTable.GetWeightedRangedFloat(rowIndex, "Value1", _config.lootValueCurve);
				float value2 = uniqueTable.GetWeightedRangedFloat(rowIndex, "Value2", _config.lootValueCurve);
				uniqueProp.Values = new float[] { value1, value2 };
			}

			// With a StartFunc modifier, `Values` holds both rolls; with any other type it is left
			// as it was, and `GetModifierValue` resolves the CreditsMultiplier reference against
			// it.
			_loot.CreditsMultiplier += GetModifierValue(item, modifierIndex, uniqueProp.Values);
		}

		/// <summary>
		/// The multiplier reset happens only after at least one modifier index is picked, so zero
		/// rolled modifiers leave the multiplier at the value `Generate` set.
		/// </summary>
		void GenerateModifiers(InventoryItem item, Dictionary<string, string> row) {
			int numMods = RollNumModifiers(row);
			if (numMods == 0) {
				return;
			}

			string[] groups = row["ModifierGroups"].Split(',');
			List<int> mods = PickModifierIndexes(item, numMods, groups);
			if (mods.Count == 0) {
				return;
			}

			CSVTable modifierData = CSVReader.GetTable("ModifierTypes");
			_loot.CreditsMultiplier = 0;
			for (int i = 0; i < mods.Count; i++) {
				Dictionary<string, string> entry = modifierData[mods[i]];
				float[] resultingValues = null;
				// Types other than Stat and StatusEffect still contribute credits, but with null
				// values; a $n reference in their CreditsMultiplier field would then index a null
				// array.
				if (entry["ModifierType"] == "Stat") {
					resultingValues = MakeStatModifier(item, modifierData, mods[i]);
				} else if (entry["ModifierType"] == "StatusEffect") {
					resultingValues = MakeStatusEffect(item, modifierData, mods[i]);
				}
				_loot.CreditsMultiplier += GetModifierValue(item, mods[i], resultingValues);
			}
		}

		int RollNumModifiers(Dictionary<string, string> itemRow) {
			// `WeightedChoice` is given the number of levels above 1, scaling the chance columns
			// by level; `MinModifiers` only raises the result.
			int numMods = LootGenerator.WeightedChoice(itemRow["NumModifiersChances"], itemRow["NumModifiersChanceIncrease"], _loot.ItemLevel - 1);
			if (_loot.MinModifiers > 0) {
				numMods = Mathf.Max(numMods, _loot.MinModifiers);
			}
			return numMods;
		}

		/// <summary>
		/// Weighted draw without replacement among ModifierTypes rows that share at least one group
		/// with the mod row; returns fewer indexes than requested once the candidates run out.
		/// </summary>
		List<int> PickModifierIndexes(InventoryItem item, int numModifiers, string[] allowedGroups) {
			// Build list of indexes with match criteria, then we'll remove entries from there as we iterate so we don't repeat modidfiers
			CSVTable table = CSVReader.GetTable("ModifierTypes");
			List<int> validIndexes = new List<int>();
			int totalAppearWeights = 0;
			for (int i = 0; i < table.Count; i++) {
				// Rows with an empty StatType are never offered as random modifiers.
				if (string.IsNullOrEmpty(table[i]["StatType"])) {
					continue;
				}

				string[] modifierGroups = table[i]["ModifierGroup"].Split(new char[]{','}, System.StringSplitOptions.RemoveEmptyEntries);
				bool matchesAllowedGroups = false;
				foreach (string m in modifierGroups) {
					if (System.Array.IndexOf(allowedGroups, m) != -1) {
						matchesAllowedGroups = true;
						break;
					}
				}

				// Temporary hack to prevent explosive mods on melee
				if (matchesAllowedGroups && table[i]["ModifierName"] == "Explosive" && !item.EquipmentType._IDSurrogate.StartsWith("Equipment_Ranged")) {
					continue;
				}

				if (matchesAllowedGroups) {
					validIndexes.Add(i);
					totalAppearWeights += table.GetInt(i, "AppearWeight");
				}
			}

			List<int> results2 = new List<int>();

			for (int n = 0; n < numModifiers && validIndexes.Count > 0; n++) {
				// Select a random entry from the remaining ones
				int roll = UnityEngine.Random.Range(0, totalAppearWeights) + 1;
				int index = -1;
				do {
					index++;
					roll -= table.GetInt(validIndexes[index], "AppearWeight");
				} while (roll > 0);
				int selectedTableRow = validIndexes[index];

				// Save the result
				results2.Add(selectedTableRow);

				// Remove entry from list so we don't have any repeats
				totalAppearWeights -= table.GetInt(selectedTableRow, "AppearWeight");
				validIndexes.RemoveAt(index);

				// Remove other elemental modifiers as well
				if (table[selectedTableRow]["ModifierGroup"].Contains("Elemental")) {
					for (int i = validIndexes.Count - 1; i >= 0; i--) {
						if (table[validIndexes[i]]["ModifierGroup"] == "Elemental") {
							totalAppearWeights -= table.GetInt(validIndexes[i], "AppearWeight");
							validIndexes.RemoveAt(i);
						}
					}
				}
			}
			return results2;
		}

		/// <summary>
		/// Card groups name CSV tables whose rows are pooled with their weights. Cards are drawn
		/// with replacement and duplicates are counted per card id; an empty group list returns
		/// before the item's cards are touched.
		/// </summary>
		void GenerateCards(InventoryItem item, Dictionary<string, string> row) {
			int numCards = LootGenerator.WeightedChoice(row["NumCardsChances"], row["NumCardsChanceIncrease"], _loot.ItemLevel - 1);
			
			string[] groups = row["CardGroups"].Split(new char[]{','}, System.StringSplitOptions.RemoveEmptyEntries);
			if (groups.Length == 0) {
				return;
			}

			// Build a list of available cards
			List<CardWeight> allowedCards = new List<CardWeight>();
			int totalWeight = 0;
			foreach (string group in groups) {
				CSVTable table = CSVReader.GetTable(group);
				// A missing group table is logged and skipped, so its cards are simply absent from
				// the pool.
				if (table == null) {
					Debug.LogError("Card group not found: " + group);
					continue;
				}

				for (int i = 0; i < table.Count; i++) {
					var cardWeight = new CardWeight {
						name = table[i]["CardName"],
						weight = table.GetInt(i, "Weight")
					};
					allowedCards.Add(cardWeight);
					totalWeight += cardWeight.weight;
				}
			}

			// Pick card type(s) then aggregate results
			Dictionary<string, int> resultCardIds = new Dictionary<string, int>();
			for (int i = 0; i < numCards; i++) {
				int roll = UnityEngine.Random.Range(0, totalWeight) + 1;
				int index = -1;
				do {
					index++;
					roll -= allowedCards[index].weight;
				} while (roll > 0);

				// Card names are matched case-insensitively against the database; unmatched draws
				// are logged and add nothing.
				Card card = Database.Instance.GetEntries<Card>()
					.Where((Card c) => { return c.Name.Equals(allowedCards[index].name, System.StringComparison.InvariantCultureIgnoreCase); })
					.FirstOrDefault();
				if (card != null) {
					int cardAmount = 1;
					if (resultCardIds.ContainsKey(card.CardID)) {
						cardAmount = resultCardIds[card.CardID] + 1;
					}
					resultCardIds[card.CardID] = cardAmount;
				} else {
					Debug.LogError("Card name not found: " + allowedCards[index].name);
				}
			}

			CardsProperty cardsProp = item.GetProperty<CardsProperty>();
			// Any cards already on the item are replaced by the rolled set.
			cardsProp.Cards = new List<EquipmentCard>();
			foreach (KeyValuePair<string, int> pair in resultCardIds) {
				cardsProp.Cards.Add(new EquipmentCard { cardId = pair.Key, amount = pair.Value });
			}
		}

		/// <summary>
		/// The CreditsMultiplier column is "flat,valueRef". Multiply modifiers give (v-1)*100*flat,
		/// e.g. flat 0.01 and v 1.25 → 0.25; others give v*flat, e.g. 0.02 and 10 → 0.2. A field
		/// with fewer than two parts or an unparseable flat value contributes 0.
		/// </summary>
		float GetModifierValue(InventoryItem item, int modifierIndex, float[] itemValues) {
			CSVTable modifierData = CSVReader.GetTable("ModifierTypes");

			string modifierName = modifierData[modifierIndex]["ModifierName"];
			string[] args = modifierData[modifierIndex]["CreditsMultiplier"].Split(',');
			if (args.Length < 2) {
				Debug.LogError("Invalid CreditsMultiplier field for modifier: " + modifierName);
				return 0;
			}
			float flatBonus;
			if (CSVReader.TryParseFloat(args[0], out flatBonus)) {
				float multiplier = ParseValue(args[1], itemValues);
				float result;
				if (modifierData[modifierIndex]["StatModifierType"] == "Multiply") {
					result = (multiplier - 1) * 100 * flatBonus;
				} else {
					result = multiplier * flatBonus;
				}
				
				return result;
			}

			return 0;
		}

		// Single stat, with the minimum and maximum value picked from the CSV, and both the modifier name & value chosen based on item level
		float[] MakeStatModifier(InventoryItem item, CSVTable modifierData, int index) {
			CSVTable stats = CSVReader.GetTable(modifierData[index]["ModifierName"]);
			if (stats == null) {
				return null;
			}

			var stat = new Stat();
			string statTypeValue = modifierData[index]["StatType"];
			string actualStatTypeValue = statTypeValue.TrimStart('-');
			stat.StatType = (StatType)System.Enum.Parse(typeof(StatType), actualStatTypeValue);
			stat.ModifierType = (StatModifierType)System.Enum.Parse(typeof(StatModifierType), modifierData[index]["StatModifierType"]);
			stat.Source = item;

			// Pick value
			float value = stats.GetWeightedRangedFloat(_loot.ItemLevel - 1, "Value1", _config.lootValueCurve);
			// Same extension scaling and "-" negation as in `AddUniqueModifier`.
			if (!item.IsCore) {
				float statsMultiplier = modifierData.GetFloat(index, "ExtensionStatMultiplier");
				if (stat.ModifierType == StatModifierType.Multiply) {
					value = 1f + (value - 1f) * statsMultiplier;
				} else {
					value *= statsMultiplier;
				}
			}
			
			if (statTypeValue.StartsWith("-")) {
				value = -value;
			}
			
			stat.Value = value;

			// Add it to the item's stat list
			float addedNumber = AddStat(item, stat);

			// Add it to the item name
			string itemName = stats[_loot.ItemLevel - 1]["PrefixName"];
			_loot.NamePrefixes.Add(itemName);

			return new float[] { addedNumber };
		}

		/// <summary>
		/// An Add stat merges into the first existing Add stat of the same type by mutating it, and
		/// returns the new total; a Multiply stat, or an Add stat with no match, is appended and
		/// returns its own value.
		/// </summary>
		float AddStat(InventoryItem item, Stat stat) {
			float result = stat.Value;
			StatsProperty statsProp = item.GetProperty<StatsProperty>();
			bool statModified = false;
			if (stat.ModifierType == StatModifierType.Add) {
				// Does a stat of the same type already exist? If so, combine it
				foreach (Stat s in statsProp.Stats) {
					if (s.StatType == stat.StatType && s.ModifierType == StatModifierType.Add) {
						s.Value += stat.Value;
						result = s.Value;
						statModified = true;
						break;
					}
				}
			}

			if (!statModified) {
				List<Stat> statsList = new List<Stat>();
				statsList.AddRange(statsProp.Stats);
				statsList.Add(stat);
				statsProp.Stats = statsList.ToArray();
			}

			return result;
		}

		// Special effect, with various behaviors defined in the CSV
		float[] MakeStatusEffect(InventoryItem item, CSVTable modifierData, int index) {
			string modifierName = modifierData[index]["ModifierName"];
			CSVTable stats = CSVReader.GetTable(modifierName);
			if (stats == null) {
				Debug.LogError("Loot: modifier table not found: " + modifierName);
				return null;
			}

			var se = new StatusEffect();

			string[] statTypeParams = modifierData[index]["StatType"].Split(',');
			if (statTypeParams.Length < 5) {
				Debug.LogError("Invalid format for status effect " + modifierName);
				return null;
			}

			// Pick values for all statuseffect params during loot generation, so they're end up the same in the name and the description
			int itemValueIndex = 1;
			List<float> itemValues = new List<float>();
			string valueKey = string.Format("Value{0}", itemValueIndex);
			while (stats[_loot.ItemLevel - 1].ContainsKey(valueKey)) {
				itemValues.Add(stats.GetWeightedRangedFloat(_loot.ItemLevel - 1, valueKey, _config.lootValueCurve));
				itemValueIndex++;
				valueKey = string.Format("Value{0}", itemValueIndex);
			}
			if (itemValues.Count > 0) {
				se.ItemValues = itemValues.ToArray();
			}

			// Each field resolves a $n reference into the rolled values or is taken as a literal
			// number.
			se.ChancePct = ParseValue(statTypeParams[0], se.ItemValues);
			if (statTypeParams[1].StartsWith("+")) {
				se.AddChanceStat = true;
				se.ChanceStat = (StatType)System.Enum.Parse(typeof(StatType), statTypeParams[1].Substring(1));
			} else {
				se.ChanceStat = (StatType)System.Enum.Parse(typeof(StatType), statTypeParams[1]);
			}
			se.StatType = (StatType)System.Enum.Parse(typeof(StatType), statTypeParams[2]);
			se.ModifierType = (StatModifierType)System.Enum.Parse(typeof(StatModifierType), modifierData[index]["StatModifierType"]);
			se.Value = ParseValue(statTypeParams[3], se.ItemValues);
			se.Turns = (int)ParseValue(statTypeParams[4], se.ItemValues);
			// A sixth field is optional; a "P:" prefix stores it as `PreAttackFunc`, otherwise as
			// `StartFunc`.
			if (statTypeParams.Length > 5) {
				if (statTypeParams[5].StartsWith("P:")) {
					se.PreAttackFunc = statTypeParams[5].Substring(2);
				} else {
					se.StartFunc = statTypeParams[5];
				}
			}

			string descriptionKey = string.Format("Modifier/{0}/Description", modifierName);
			if (Localize.ContainsField(descriptionKey, Localize.TextTable.Loot)) {
				se.DescriptionFormatKey = descriptionKey;
			}

			var statusEffectsProp = item.GetProperty<StatusEffectsProperty>();
			if (statusEffectsProp == null) {
				statusEffectsProp = new StatusEffectsProperty();
				statusEffectsProp.StatusEffects = new StatusEffect[0];
				item.AddProperty(statusEffectsProp);
			}

			List<StatusEffect> statusEffects = new List<StatusEffect>();
			statusEffects.AddRange(statusEffectsProp.StatusEffects);
			statusEffects.Add(se);
			statusEffectsProp.StatusEffects = statusEffects.ToArray();

			// Add it to the item name
			string prefix = stats[_loot.ItemLevel - 1]["PrefixName"];
			_loot.NamePrefixes.Add(prefix);

			return se.ItemValues;
		}

		/// <summary>
		/// "$n" returns itemValues[n-1] (1-based), "-$n" returns its negation, and anything else is
		/// parsed as a literal number. Example: "$2" with values {5, 8} gives 8. Unparseable text
		/// logs and gives 0.
		/// </summary>
		float ParseValue(string arg, float[] itemValues) {
			string numberStr = arg;
			bool negative = false;
			if (arg.StartsWith("$")) {
				numberStr = arg.Substring(1);
			} else if (arg.StartsWith("-$")) {
				numberStr = arg.Substring(2);
				negative = true;
			}
			float number;
			if (!CSVReader.TryParseFloat(numberStr, out number)) {
				Debug.LogError("Error parsing value: " + numberStr);
				return 0;
			}
			if (arg.StartsWith("$") || arg.StartsWith("-$")) {
				float value = itemValues[(int)number - 1];
				if (negative) {
					return -value;
				} else {
					return value;
				}
			} else {
				return number;
			}
		}

		/// <summary>
		/// Mirrors `ParseValue` for a single base value: the number after "$" is only checked to be
		/// parseable, and "$n" or "-$n" returns baseValue or -baseValue whatever n is.
		/// </summary>
		float ParseExtensionValue(string arg, float baseValue) {
			string numberStr = arg;
			bool negative = false;
			if (arg.StartsWith("$")) {
				numberStr = arg.Substring(1);
			} else if (arg.StartsWith("-$")) {
				numberStr = arg.Substring(2);
				negative = true;
			}
			float number;
			if (!CSVReader.TryParseFloat(numberStr, out number)) {
				Debug.LogError("Error parsing value: " + numberStr);
				return 0;
			}
			if (arg.StartsWith("$") || arg.StartsWith("-$")) {
				if (negative) {
					return -baseValue;
				} else {
					return baseValue;
				}
			} else {
				return number;
			}
		}

		/// <summary>
		/// Pairs a card name with its draw weight from the card group table.
		/// </summary>
		struct CardWeight {
			public string name;
			public int weight;
		}
	}
}
