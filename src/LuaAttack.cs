/*
 * Exposes an Attack to Lua as userdata that carries its card, equipment and attacker, plus
 * functions to read or change base stats, targets and status effects. Each function takes the
 * Attack as its first argument. If LuaWrappers.CheckArguments rejects the arguments, the function
 * returns nil. Lua target numbers start at 1 and are shifted to 0-based list indices; an
 * out-of-range number gives nil or leaves the attack unchanged. Each target holds its own
 * additionalStats and an attackStats that is built as a clone of the base stats plus those extras.
 */
using System.Collections.Generic;
using System.Linq;

using Language.Lua;

using UnityEngine;

namespace Derelicts
{

	public static class LuaAttack
	{
		public static LuaUserdata Create(Attack attack)
		{
			var table = new LuaTable();			

			table.SetNameValue("Card", LuaWrappers.Card(attack.card));
			table.SetNameValue("Equipment", LuaWrappers.Equipment(attack.equipment));
			table.SetNameValue("Attacker", LuaWrappers.Unit(attack.attacker));

			table.Register("GetBaseStats", GetBaseStats);
			table.Register("SetBaseStats", SetBaseStats);

			table.Register("GetTargetCount", GetTargetCount);
			table.Register("GetTarget", GetTarget);
			table.Register("GetTargetStats", GetTargetStats);
			table.Register("SetTarget", SetTarget);
			table.Register("AddTarget", AddTarget);
			table.Register("RemoveTarget", RemoveTarget);
			table.Register("SetTargetStats", SetTargetStats);

			table.Register("GetStatusEffects", GetStatusEffects);
			table.Register("SetStatusEffects", SetStatusEffects);



			// Pointing __index at this same table lets field and method lookups on the userdata
			// resolve to the entries above.
			table.SetNameValue("__index", table);

			return new LuaUserdata(attack, table);
		}



		public static LuaValue GetBaseStats(LuaValue[] args)
		{
			if (!LuaWrappers.CheckArguments("LuaAttack", "GetBaseStats", true, args, typeof(Attack)))
				return LuaNil.Nil;
			var attack = args[0].Value as Attack;

			return LuaWrappers.Stats(attack.baseAttackStats);
		}

		public static LuaValue SetBaseStats(LuaValue[] args)
		{
			if (!LuaWrappers.CheckArguments("LuaAttack", "SetBaseStats", true, args, typeof(Attack), typeof(Stats)))
				return LuaNil.Nil;
			var attack = args[0].Value as Attack;
			var stats = args[1].Value as Stats;

			// Stores the given object without copying it. Targets that already exist keep the
			// attackStats they were built with.
			attack.baseAttackStats = stats;

			return LuaNil.Nil;
		}

		public static LuaValue GetTargetCount(LuaValue[] args)
		{
			if (!LuaWrappers.CheckArguments("LuaAttack", "GetTargetCount", true, args, typeof(Attack)))
				return LuaNil.Nil;
			var attack = args[0].Value as Attack;

			return new LuaNumber(attack.targets.Count);
		}

		public static LuaValue GetTarget(LuaValue[] args)
		{
			if (!LuaWrappers.CheckArguments("LuaAttack", "GetTarget", true, args, typeof(Attack), typeof(LuaNumber)))
				return LuaNil.Nil;
			var attack = args[0].Value as Attack;
			// The number is truncated and shifted, so Lua 1 maps to targets[0]. Asking for 3 when
			// there are two targets gives index 2, which is out of range and returns nil.
			var number = (int)(args[1] as LuaNumber).Number - 1;

			if (number < 0 || number >= attack.targets.Count)
				return LuaNil.Nil;

			return LuaWrappers.Unit(attack.targets[number].targetUnit);
		}

		public static LuaValue GetTargetStats(LuaValue[] args)
		{
			if (!LuaWrappers.CheckArguments("LuaAttack", "GetTargetStats", true, args, typeof(Attack)))
				return LuaNil.Nil;
			var attack = args[0].Value as Attack;
			var number = (int)(args[1] as LuaNumber).Number - 1;

			if (number < 0 || number >= attack.targets.Count)
				return LuaNil.Nil;

			return LuaWrappers.Stats(attack.targets[number].additionalStats);
		}

		public static LuaValue SetTarget(LuaValue[] args)
		{
			if (!LuaWrappers.CheckArguments("LuaAttack", "SetTarget", true, args, typeof(Attack), typeof(LuaNumber), typeof(CombatUnit)))
				return LuaNil.Nil;
			var attack = args[0].Value as Attack;
			var number = (int)(args[1] as LuaNumber).Number - 1;

			if (number >= 0 && number < attack.targets.Count)
			{
				var unit = args[2].Value as CombatUnit;

				attack.targets[number].targetUnit = unit;
			}

			return LuaNil.Nil;
		}

		public static LuaValue RemoveTarget(LuaValue[] args)
		{
			if (!LuaWrappers.CheckArguments("LuaAttack", "RemoveTarget", true, args, typeof(Attack), typeof(LuaNumber)))
				return LuaNil.Nil;
			var attack = args[0].Value as Attack;
			var number = (int) (args[1] as LuaNumber).Number - 1;
			CombatUnit removedTarget = null;

			if (number >= 0 && number < attack.targets.Count)
			{
				removedTarget = attack.targets[number].targetUnit;
				// RemoveAt shifts later targets down, so the target that was number 3 becomes
				// number 2 after number 2 is removed.
				attack.targets.RemoveAt(number);
			}
			else
			{
				return LuaNil.Nil;
			}

			return LuaWrappers.Unit(removedTarget);
		}

		public static LuaValue AddTarget(LuaValue[] args)
		{
			if (!LuaWrappers.CheckArguments("LuaAttack", "AddTarget", true, args, typeof(Attack), typeof(CombatUnit)))
				return LuaNil.Nil;
			var attack = args[0].Value as Attack;
			var unit = args[1].Value as CombatUnit;
			var target = new AttackTarget();

			target.targetUnit = unit;

			// If the chosen unit has defenders, one of them becomes the target instead. Unity's
			// integer Random.Range excludes its upper bound, so any index from 0 to Count-1 can be
			// picked.
			if (target.targetUnit.Defenders.Count > 0)
			{
				target.targetUnit = target.targetUnit.Defenders[Random.Range(0, target.targetUnit.Defenders.Count)];
			}

			// The base stats are cloned so that the extras for this target do not change
			// baseAttackStats.
			var stats = attack.baseAttackStats.Clone();
			var additionalStats = new Stats();

			// The optional third argument can be Stats userdata or a plain Lua table, which is
			// parsed with LuaStats.ParseStatTable. Any other value adds no extras.
			if (args.Length > 2)
			{
				var newStats = args[2].Value as Stats;

				if (newStats == null)
				{
					var table = args[2] as LuaTable;

					if (table != null)
					{
						newStats = new Stats();
						newStats.AddStats(LuaStats.ParseStatTable(table));
					}
				}
				
				if (newStats != null)
				{
					additionalStats.AddStats(newStats);
					stats.AddStats(newStats);
				}
			}

			target.additionalStats = additionalStats;
			target.attackStats = stats;
			// The new target is appended with an empty list of shot results. Its number is the new
			// target count.
			target.shotResults = new List<ShotResult>();

			attack.targets.Add(target);

			return LuaNil.Nil;
		}

		public static LuaValue SetTargetStats(LuaValue[] args)
		{
			if (!LuaWrappers.CheckArguments("LuaAttack", "SetTargetStats", true, args, typeof(Attack), typeof(LuaNumber), typeof(Stats)))
				return LuaNil.Nil;
			var attack = args[0].Value as Attack;
			var number = (int)(args[1] as LuaNumber).Number - 1;

			if (number >= 0 && number < attack.targets.Count)
			{
				var newStats = args[2].Value as Stats;

				// This replaces additionalStats and rebuilds attackStats as base plus extra.
				attack.targets[number].additionalStats = newStats;
				var stats = attack.baseAttackStats.Clone();
				stats.AddStats(newStats);
				attack.targets[number].attackStats = stats;
			}

			return LuaNil.Nil;
		}

		public static LuaValue GetStatusEffects(LuaValue[] args)
		{
			if (!LuaWrappers.CheckArguments("LuaAttack", "GetStatusEffects", true, args, typeof(Attack)))
				return LuaNil.Nil;
			var attack = args[0].Value as Attack;
			var table = new LuaTable();

			// Builds a Lua list with one wrapped entry per status effect, in array order.
			foreach (var status in attack.statusEffects)
			{
				table.AddValue(LuaWrappers.StatusEffect(status));
			}

			return table;
		}

		public static LuaValue SetStatusEffects(LuaValue[] args)
		{
			if (!LuaWrappers.CheckArguments("LuaAttack", "SetStatusEffects", true, args, typeof(Attack), typeof(LuaTable)))
				return LuaNil.Nil;
			var attack = args[0].Value as Attack;
			var table = (LuaTable) args[1];
			var statuses = new List<StatusEffect>();

			// Entries that are not StatusEffect objects are skipped. The result replaces the whole
			// array, so an empty table clears every effect.
			foreach (var val in table.ListValues)
			{
				var status = val.Value as StatusEffect;

				if (status != null)
				{
					statuses.Add(status);
				}				
			}

			attack.statusEffects = statuses.ToArray();

			return LuaNil.Nil;
		}
	}
}
