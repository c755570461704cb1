/*
 * Wraps a StatModifier as Lua userdata so scripts can read and change it. Create builds one table
 * per modifier that serves as the metatable and, through __index and __newindex, as the store for
 * field reads and writes. The table holds fields copied at creation (Card, SourceName, StatType,
 * ModifierType) plus the method functions. The copied fields do not follow later changes, while
 * the methods act on the live modifier passed as their first argument. Each method checks its
 * argument types through LuaWrappers.CheckArguments and returns nil when the check fails.
 */
using Language.Lua;

namespace Derelicts
{
	public static class LuaStatModifier
	{
		public static LuaUserdata Create(StatModifier modifier)
		{
			var meta = new LuaTable();
			// Pointing both metamethods at the table itself sends script field reads and writes to
			// this table, not to the modifier.
			meta.SetNameValue("__index", meta);
			meta.SetNameValue("__newindex", meta);

			// Card stays null unless the modifier's source is a CardModifier, in which case
			// LuaWrappers.Card receives that card.
			Card card = null;
			var cardSource = modifier.Source as CardModifier;
			if (cardSource != null)
			{
				card = cardSource.card;
			}

			meta.SetNameValue("Card", LuaWrappers.Card(card));
			// A modifier with no source exposes an empty SourceName instead of reading Description
			// from null.
			if (modifier.Source != null)
				meta.SetNameValue("SourceName", new LuaString(modifier.Source.Description));
			else
				meta.SetNameValue("SourceName", new LuaString(""));
			// Enums are exposed as their integer values, so scripts compare them against numbers.
			meta.SetNameValue("StatType", new LuaNumber((int)modifier.StatType));
			meta.SetNameValue("ModifierType", new LuaNumber((int)modifier.ModifierType));

			meta.Register("GetTurns", GetTurns);
			meta.Register("SetTurns", SetTurns);
			meta.Register("GetValue", GetValue);
			meta.Register("SetValue", SetValue);
			meta.Register("IsBuff", IsBuff);
			meta.Register("IsDebuff", IsDebuff);
			meta.Register("GetSourceName", GetSourceName);
			meta.Register("SetSourceName", SetSourceName);

			return new LuaUserdata(modifier, meta);
		}


		static LuaValue GetTurns(LuaValue[] args)
		{
			if (!LuaWrappers.CheckArguments("LuaStatModifier", "GetTurns", true, args, typeof(StatModifier)))
				return LuaNil.Nil;

			return new LuaNumber((args[0].Value as StatModifier).TurnsLeft);
		}


		static LuaValue SetTurns(LuaValue[] args)
		{
			if (!LuaWrappers.CheckArguments("LuaStatModifier", "SetTurns", true, args, typeof(StatModifier), typeof(LuaNumber)))
				return LuaNil.Nil;

			var modifier = args[0].Value as StatModifier;
			// The turn count is truncated toward zero, so 2.9 becomes 2.
			int turns = (int)((LuaNumber)args[1]).Number;

			modifier.TurnsLeft = turns;

			return LuaNil.Nil;
		}


		static LuaValue GetValue(LuaValue[] args)
		{
			if (!LuaWrappers.CheckArguments("LuaStatModifier", "GetValue", true, args, typeof(StatModifier)))
				return LuaNil.Nil;

			return new LuaNumber((args[0].Value as StatModifier).Value);
		}


		static LuaValue SetValue(LuaValue[] args)
		{
			if (!LuaWrappers.CheckArguments("LuaStatModifier", "SetValue", true, args, typeof(StatModifier), typeof(LuaNumber)))
				return LuaNil.Nil;

			var modifier = args[0].Value as StatModifier;
			var value = (float)((LuaNumber)args[1]).Number;

			modifier.Value = value;

			// Listeners are told through Events.StatsChanged only when the modifier has an owner;
			// SetTurns raises no such event.
			if (modifier.Owner != null)
			{
				Events.StatsChanged(modifier.Owner);
			}

			return LuaNil.Nil;
		}


		static LuaValue IsBuff(LuaValue[] args)
		{
			if (!LuaWrappers.CheckArguments("LuaStatModifier", "IsBuff", true, args, typeof(StatModifier)))
				return LuaNil.Nil;

			return LuaBoolean.From((args[0].Value as StatModifier).IsPositive());
		}


		static LuaValue IsDebuff(LuaValue[] args)
		{
			if (!LuaWrappers.CheckArguments("LuaStatModifier", "IsDebuff", true, args, typeof(StatModifier)))
				return LuaNil.Nil;

			return LuaBoolean.From((args[0].Value as StatModifier).IsNegative());
		}
		static LuaValue GetSourceName(LuaValue[] args)
		{
			if (!LuaWrappers.CheckArguments("LuaStatModifier", "GetSourceName", true, args, typeof(StatModifier)))
				return LuaNil.Nil;

			return new LuaString((args[0].Value as StatModifier).Source.Description);
		}
		static LuaValue SetSourceName(LuaValue[] args)
		{
			if (!LuaWrappers.CheckArguments("LuaStatModifier", "SetSourceName", true, args, typeof(StatModifier), typeof(LuaString)))
				return LuaNil.Nil;

			var modifier = args[0].Value as StatModifier;
			string name = ((LuaString)args[1]).Text;
			// Only the modifier is renamed; the SourceName field copied into the userdata's table
			// at creation keeps its old text.
			modifier.SetSourceName(name);

			return LuaNil.Nil;
		}
	}
}
