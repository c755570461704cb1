/*
 * Bridges a unit's Stats to Lua. Create returns userdata whose metatable holds the methods, and
 * each method expects the Stats as its first argument. ParseStatTable turns stat lists written by
 * scripts into Stat objects. Stat types and modifier types cross the boundary as integers cast to
 * the enums. The methods cover three areas: stat values looked up by type, the fixedStats list
 * addressed by a 1-based Lua index, and timed modifiers. New stats and modifiers get their source
 * from the running callback, the current ability or the current combat card, in an order that
 * differs per method.
 */
using System.Collections.Generic;
using Language.Lua;
using UnityEngine;

namespace Derelicts
{
	public static class LuaStats
	{
		public static LuaUserdata Create(Stats stats)
		{
			var meta = new LuaTable();

			meta.Register("GetValue", GetValue);
			meta.Register("GetBaseValue", GetBaseValue);
			meta.Register("SetBaseValue", SetBaseValue);
			meta.Register("AddToBase", AddToBase);
			meta.Register("AddStat", AddStat);

			meta.Register("GetStatCount", GetStatCount);
			meta.Register("GetStat", GetStat);
			meta.Register("SetStat", SetStat);

			meta.Register("GetModifiers", GetModifiers);
			meta.Register("AddModifier", AddModifier);
			meta.Register("RemoveModifier", RemoveModifier);
			meta.Register("RemoveModifiers", RemoveModifiers);

			// Method lookups on the userdata resolve through this table via __index.
			meta.SetNameValue("__index", meta);
			return new LuaUserdata(stats, meta);
		}



		/// <summary>
		/// Each entry is a list of three numbers {statType, modifierType, value}; for example {3,
		/// 0, 5} becomes a Stat of type 3, modifier type 0 and value 5. A null table yields an
		/// empty list, and non-table entries are logged and skipped. An entry missing any of the
		/// three numbers gets null from the as-cast and then throws on Number.
		/// </summary>
		public static List<Stat> ParseStatTable(LuaTable statTable)
		{
			var stats = new List<Stat>();
			if (statTable != null)
			{
				foreach (var stat in statTable.ListValues)
				{
					var statTab = stat as LuaTable;
					if (statTab == null)
					{
						Debug.LogError("LuaUnit.ParseStatTable: Invalid stat entry");
						continue;
					}

					var typeValue = statTab.GetValue(1) as LuaNumber;
					var modifierType = statTab.GetValue(2) as LuaNumber;
					var value = statTab.GetValue(3) as LuaNumber;

					Stat newStat = new Stat
					                {
						                StatType = (StatType)(int)typeValue.Number,
						                ModifierType = (StatModifierType)(int)modifierType.Number,
						                Value = (float)value.Number
					                };
					// The stat is credited to the card of a CardModifier callback owner, otherwise
					// to the combat's current card.
					if (LuaCombat.callbackOwner is CardModifier)
						newStat.Source = ((CardModifier)LuaCombat.callbackOwner).card;
					else
						newStat.Source = CombatManager.Instance.GetCurrentCard();

					stats.Add(newStat);
				}
			}

			return stats;
		}


		static LuaValue GetValue(LuaValue[] args)
		{
			if (!LuaWrappers.CheckArguments("LuaStats", "GetValue", true, args, typeof(Stats), typeof(LuaNumber)))
				return LuaNil.Nil;

			var stats = args[0].Value as Stats;
			var index = (int)((LuaNumber)args[1]).Number;

			// Reads through the Stats indexer, whereas GetBaseValue asks for the base value of the
			// same type.
			return new LuaNumber(stats[(StatType)index]);
		}


		static LuaValue GetBaseValue(LuaValue[] args)
		{
			if (!LuaWrappers.CheckArguments("LuaStats", "GetBaseValue", true, args, typeof(Stats), typeof(LuaNumber)))
				return LuaNil.Nil;

			var stats = args[0].Value as Stats;
			var index = (int)((LuaNumber)args[1]).Number;

			return new LuaNumber(stats.GetBaseValue((StatType)index));
		}


		static LuaValue SetBaseValue(LuaValue[] args)
		{
			if (!LuaWrappers.CheckArguments("LuaStats", "SetBaseValue", true, args, typeof(Stats), typeof(LuaNumber), typeof(LuaNumber)))
				return LuaNil.Nil;

			var stats = args[0].Value as Stats;
			var index = (int)((LuaNumber)args[1]).Number;
			var value = (float)((LuaNumber)args[2]).Number;

			stats.SetBaseValue((StatType)index, value);

			return LuaNil.Nil;
		}


		static LuaValue AddToBase(LuaValue[] args)
		{
			if (!LuaWrappers.CheckArguments("LuaStats", "AddToBase", true, args, typeof(Stats), typeof(LuaNumber), typeof(LuaNumber)))
				return LuaNil.Nil;

			var stats = args[0].Value as Stats;
			var index = (int)((LuaNumber)args[1]).Number;
			var value = (float)((LuaNumber)args[2]).Number;

			return new LuaNumber(stats.AddToBase((StatType)index, value));
		}


		static LuaValue AddStat(LuaValue[] args)
		{
			if (!LuaWrappers.CheckArguments("LuaStats", "AddStat", true, args, typeof(Stats), typeof(LuaNumber), typeof(LuaNumber)))
				return LuaNil.Nil;

			var stats = args[0].Value as Stats;
			var statType = (StatType)(int)((LuaNumber)args[1]).Number;
			var value = (float)((LuaNumber)args[2]).Number;
			// The modifier type defaults to Add; an optional fourth argument overrides it and is
			// cast without a type check.
			var modifierType = StatModifierType.Add;

			if (args.Length > 3)
				modifierType = (StatModifierType)(int)((LuaNumber)args[3]).Number;

			Stat stat = new Stat
			            {
				            StatType = statType,
				            Value = value,
				            ModifierType = modifierType
			            };
			// Here the current ability outranks the current card as the source, and
			// LuaCombat.callbackOwner is not consulted, unlike in ParseStatTable.
			if (LuaWrappers.GetCurrentAbility() != null)
				stat.Source = LuaWrappers.GetCurrentAbility();
			else
				stat.Source = CombatManager.Instance.GetCurrentCard();

			// AddStats takes a collection, so the single stat is passed as a one-element array.
			stats.AddStats(new[] { stat });
			return LuaNil.Nil;
		}

		static LuaValue GetStatCount(LuaValue[] args)
		{
			if (!LuaWrappers.CheckArguments("LuaStats", "GetStatCount", true, args, typeof(Stats)))
				return LuaNil.Nil;

			// Counts only fixedStats, which also sets the range GetStat and SetStat accept: 1
			// through this count.
			return new LuaNumber((args[0].Value as Stats).fixedStats.Count);
		}


		static LuaValue GetStat(LuaValue[] args)
		{
			if (!LuaWrappers.CheckArguments("LuaStats", "GetStat", true, args, typeof(Stats), typeof(LuaNumber)))
				return LuaNil.Nil;

			var stats = args[0].Value as Stats;
			var index = (int)((LuaNumber)args[1]).Number;
			// Lua indices are 1-based, so index 1 reads fixedStats[0]; an index of 0 or one above
			// the count throws.
			var stat = stats.fixedStats[index - 1];

			// Returns three Lua values in order: stat type, modifier type and value.
			return new LuaMultiValue(new LuaValue[] { new LuaNumber((int)stat.StatType), new LuaNumber((int)stat.ModifierType), new LuaNumber(stat.Value) });
		}


		static LuaValue SetStat(LuaValue[] args)
		{
			if (!LuaWrappers.CheckArguments("LuaStats", "SetStat", true, args, typeof(Stats), typeof(LuaNumber), typeof(LuaNumber), typeof(LuaNumber), typeof(LuaNumber)))
				return LuaNil.Nil;

			var stats = args[0].Value as Stats;
			var index = (int)((LuaNumber)args[1]).Number;

			// The entry is cloned, edited and stored back into its slot, so the previous Stat
			// object itself is left unchanged.
			Stat stat = stats.fixedStats[index - 1].Clone();
			stat.StatType = (StatType)(int)((LuaNumber)args[2]).Number;
			stat.ModifierType = (StatModifierType)(int)((LuaNumber)args[3]).Number;
			stat.Value = (float)((LuaNumber)args[4]).Number;
			stats.fixedStats[index - 1] = stat;

			return LuaNil.Nil;
		}


		static LuaValue GetModifiers(LuaValue[] args)
		{
			var stats = args[0].Value as Stats;
			var result = new LuaTable();

			// Each modifier is wrapped afresh, so the returned table is a snapshot of the list in
			// its current order.
			foreach (var modifier in stats.modifiers)
			{
				result.AddValue(LuaWrappers.StatModifier(modifier));
			}

			return result;
		}


		static LuaValue AddModifier(LuaValue[] args)
		{
			if (!LuaWrappers.CheckArguments("LuaStats", "AddModifier", true, args, typeof(Stats), typeof(LuaNumber), typeof(LuaNumber), typeof(LuaNumber)))
				return LuaNil.Nil;

			var stats = args[0].Value as Stats;
			var owner = stats.owner as CombatUnit;
			var statType = (StatType)(int)((LuaNumber)args[1]).Number;
			var value = (float)((LuaNumber)args[2]).Number;
			// The duration goes through Stats.RoundToInt instead of the plain integer cast used by
			// SetTurns.
			var turnsDuration = Stats.RoundToInt((float)((LuaNumber)args[3]).Number);
			IModifierSource source;

			// The source is chosen in this order: the running callback owner, then a new
			// AbilityModifier named after the current ability, then a new CardModifier for the
			// combat's current card.
			if (LuaCombat.callbackOwner != null)
				source = LuaCombat.callbackOwner;
			else if (LuaWrappers.GetCurrentAbility() != null)
				source = new AbilityModifier
				{
					Description = LuaWrappers.GetCurrentAbility().Name,
					LocalizedDescription = LuaWrappers.GetCurrentAbility().LocalizedName
				};
			else
				source = new CardModifier
				{
					card = CombatManager.Instance.GetCurrentCard()
				};

			var type = StatModifierType.Add;
			var flags = StatModifierFlags.None;
			string sourceName = null;

			// Optional trailing arguments are read by position: a string fifth argument names the
			// source, a sixth sets the type (default Add) and a seventh the flags (default None).
			// The sixth and seventh are cast without type checks.
			if (args.Length >= 5 && args[4] is LuaString)
				sourceName = ((LuaString)args[4]).Text;
			if (args.Length >= 6)
				type = (StatModifierType)(int)((LuaNumber)args[5]).Number;
			if (args.Length >= 7)
				flags = (StatModifierFlags)(int)((LuaNumber)args[6]).Number;

			var mod = new StatModifier(statType, value, turnsDuration, source, sourceName, type, flags);
			if (mod.IsNegative() && owner != null && owner.Defenders.Count > 0)
				owner = owner.Defenders[UnityEngine.Random.Range(0, owner.Defenders.Count)];
			// The script receives a wrapper around the modifier that Stats.AddModifier returns.
			return LuaWrappers.StatModifier(stats.AddModifier(statType, value, turnsDuration, source, sourceName, type, flags, false));
		}


		static LuaValue RemoveModifier(LuaValue[] args)
		{
			if (!LuaWrappers.CheckArguments("LuaStats", "RemoveModifier", true, args, typeof(Stats), typeof(StatModifier)))
				return LuaNil.Nil;

			var stats = args[0].Value as Stats;
			var modifier = args[1].Value as StatModifier;

			stats.RemoveModifier(modifier);

			return LuaNil.Nil;
		}


		static LuaValue RemoveModifiers(LuaValue[] args)
		{
			if (!LuaWrappers.CheckArguments("LuaStats", "RemoveModifiers", true, args, typeof(Stats), typeof(LuaFunction)))
				return LuaNil.Nil;

			var stats = args[0].Value as Stats;
			var func = (LuaFunction)args[1];
			var modifiers = new List<StatModifier>();

			// Looping over a copy means that removals inside the loop do not alter the sequence
			// being enumerated.
			modifiers.AddRange(stats.modifiers);

			foreach (StatModifier modifier in modifiers)
			{
				LuaValue result = func.Invoke(new LuaValue[] { LuaWrappers.StatModifier(modifier) });

				// If the predicate returns a non-boolean, that modifier is logged and kept; only a
				// true result removes it.
				if (!(result is LuaBoolean))
				{
					Debug.LogError("LuaStats: Invalid return value from RemoveModifiers() predicate, expected boolean");
				}
				else if (result.GetBooleanValue())
				{
					stats.RemoveModifier(modifier);
				}
			}

			return LuaNil.Nil;
		}
	}
}
