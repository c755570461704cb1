/*
 * Exposes a global Lua table named Skills whose functions scale a base number supplied by a script
 * using the acting unit's stats. Create must run with the script environment before any script
 * calls a Skills function, because it fills the shared static table. Each function reads its first
 * argument as a number and picks the unit that owns the event callback, or else the combat's
 * current unit. It then passes one stat to the matching Skills formula (or, for Damage and
 * Duration, the whole Stats plus a card type) and returns the result as a Lua number.
 */
using Language.Lua;

namespace Derelicts
{
	public static class LuaSkills
	{
		/// <summary>
		/// Set by Create and replaced each time Create runs.
		/// </summary>
		static LuaTable _skillsTable;


		public static void Create(LuaTable environment)
		{
			_skillsTable = new LuaTable();

			_skillsTable.Register("Damage", GetDamage);
			_skillsTable.Register("Duration", GetDuration);
			_skillsTable.Register("Critical", GetCritical);
			_skillsTable.Register("ShieldDamage", GetShieldDamage);
			_skillsTable.Register("ShieldRestore", GetShieldRestore);
			_skillsTable.Register("Medical", GetMedical);
			_skillsTable.Register("Health", GetHealth);
			_skillsTable.Register("CardDraw", GetCardDraw);
			_skillsTable.Register("Speech", GetSpeech);

			// An empty metatable has no __index, so reading a name that is not registered above
			// yields nil.
			_skillsTable.MetaTable = new LuaTable();

			environment.SetNameValue("Skills", _skillsTable);
		}

		/// <summary>
		/// Prefers the unit that owns the running event callback and falls back to the unit whose
		/// turn it is in combat.
		/// </summary>
		static Stats GetUnitStats()
		{
			return (LuaEvents.callbackOwnerUnit ?? CombatManager.Instance.GetCurrentUnit()).Stats;
		}


		static float GetUnitStat(StatType type)
		{
			return (LuaEvents.callbackOwnerUnit ?? CombatManager.Instance.GetCurrentUnit()).Stats[type];
		}


		public static LuaValue GetDamage(LuaValue[] args)
		{
			// The first argument must be a Lua number; any other value makes the cast throw
			// instead of returning nil.
			float baseValue = (float)((LuaNumber)args[0]).Number;
			// The card type comes from the original card when LuaCombat reports one, otherwise
			// from the combat's current card.
			return new LuaNumber(Skills.Damage((LuaCombat.GetOriginalCard() ?? CombatManager.Instance.GetCurrentCard()).Type, GetUnitStats(), baseValue));
		}


		public static LuaValue GetDuration(LuaValue[] args)
		{
			float baseValue = (float)((LuaNumber)args[0]).Number;
			return new LuaNumber(Skills.Duration((LuaCombat.GetOriginalCard() ?? CombatManager.Instance.GetCurrentCard()).Type, GetUnitStats(), baseValue));
		}


		public static LuaValue GetCritical(LuaValue[] args)
		{
			float baseValue = (float)((LuaNumber)args[0]).Number;
			// Only the Weaponry stat feeds the critical chance here; the card type is not
			// consulted.
			return new LuaNumber(Skills.WeaponryCriticalChance(GetUnitStat(StatType.Weaponry), baseValue));
		}


		public static LuaValue GetShieldDamage(LuaValue[] args)
		{
			float baseValue = (float)((LuaNumber)args[0]).Number;
			return new LuaNumber(Skills.TechShieldDamage(GetUnitStat(StatType.Tech), baseValue));
		}


		public static LuaValue GetShieldRestore(LuaValue[] args)
		{
			float baseValue = (float)((LuaNumber)args[0]).Number;
			return new LuaNumber(Skills.TechShieldRestore(GetUnitStat(StatType.Tech), baseValue));
		}


		public static LuaValue GetMedical(LuaValue[] args)
		{
			float baseValue = (float)((LuaNumber)args[0]).Number;
			return new LuaNumber(Skills.MedicalBuff(GetUnitStat(StatType.Medical), baseValue));
		}


		public static LuaValue GetHealth(LuaValue[] args)
		{
			float baseValue = (float)((LuaNumber)args[0]).Number;
			return new LuaNumber(Skills.MedicalHealth(GetUnitStat(StatType.Medical), baseValue));
		}

		public static LuaValue GetCardDraw(LuaValue[] args)
		{
			float baseValue = (float)((LuaNumber)args[0]).Number;
			return new LuaNumber(Skills.ScavengingCardDraw(GetUnitStat(StatType.Scavenging), baseValue));
		}


		public static LuaValue GetSpeech(LuaValue[] args)
		{
			float baseValue = (float)((LuaNumber)args[0]).Number;
			return new LuaNumber(Skills.SpeechBuff(GetUnitStat(StatType.Speech), baseValue));
		}
	}
}
