using Language.Lua;

namespace Derelicts
{
	public static class LuaStatusEffect
	{
		/// <summary>
		/// Snapshot of the effect for Lua. Fields are copied once, and writes go to this table, not
		/// to the effect.
		/// </summary>
		public static LuaUserdata Create(StatusEffect effect)
		{
			var tab = new LuaTable();
			tab.SetNameValue("__index", tab);
			tab.SetNameValue("__newindex", tab);

			tab.SetNameValue("ChancePct", new LuaNumber((int)effect.ChancePct));
			tab.SetNameValue("ChanceStat", new LuaNumber((int)effect.ChanceStat));
			tab.SetNameValue("AddChanceStat", LuaBoolean.From(effect.AddChanceStat));

			tab.SetNameValue("StatType", new LuaNumber((int)effect.StatType));
			tab.SetNameValue("ModifierType", new LuaNumber((int)effect.ModifierType));
			tab.SetNameValue("Value", new LuaNumber(effect.Value));
			tab.SetNameValue("Turns", new LuaNumber(effect.Turns));

			tab.SetNameValue("StartFunc", new LuaString(effect.StartFunc));
			tab.SetNameValue("PreAttackFunc", new LuaString(effect.PreAttackFunc));

			tab.SetNameValue("ModSource", new LuaUserdata(effect.ModSource));
			tab.SetNameValue("AbilitySource", new LuaUserdata(effect.AbilitySource));

			// A null or empty ItemValues becomes nil in Lua, never an empty table.
			if (effect.ItemValues != null && effect.ItemValues.Length > 0)
			{
				var arr = new LuaTable();
				for (int i = 0; i < effect.ItemValues.Length; i++)
				{
					arr.AddValue(new LuaNumber(effect.ItemValues[i]));
				}
				tab.SetNameValue("ItemValues", arr);
			}
			else
			{
				tab.SetNameValue("ItemValues", LuaNil.Nil);
			}

			tab.SetNameValue("EffectPrefabName", new LuaString(effect.EffectPrefabName));

			return new LuaUserdata(effect, tab);
		}


	/// <summary>
	/// Create a new status effect from the given arguments
	///
	/// Arguments: chance (number), chanceStat (number), addChanceStat (bool), stat (number), modifierType (number), value (number), turns (number), effectPrefabName (string)
	/// 
	/// - chance: Chance of proc
	/// - chanceStat: Stat tied to the chance of proc (StatType value)
	/// - addChanceStat: How the chance stat is applied
	/// - stat: Stat to modify
	/// - modifierType: Stat modification type
	/// - value: Value of the stat modifier
	/// - turns: Turns the effect lasts
	/// - effectPrefabName: Name of the effect prefab
	/// </summary>
	public static LuaValue CreateNew(LuaValue[] args)
		{
			// false here, unlike the methods called on an object, since no self argument comes
			// first.
			if (!LuaWrappers.CheckArguments("LuaStatusEffect", "CreateNew", false, args, typeof(LuaNumber), typeof(LuaNumber), typeof(LuaBoolean), typeof(LuaNumber), typeof(LuaNumber), typeof(LuaNumber), typeof(LuaNumber), typeof(LuaString)))
				return LuaNil.Nil;

			var newEffect = new StatusEffect
			                {
				                ChancePct = (float)((LuaNumber)args[0]).Number,
				                ChanceStat = (StatType)(int)((LuaNumber)args[1]).Number,
				                AddChanceStat = args[2].GetBooleanValue(),

				                StatType = (StatType)(int)((LuaNumber)args[3]).Number,
				                ModifierType = (StatModifierType)(int)((LuaNumber)args[4]).Number,
				                Value = (float)((LuaNumber)args[5]).Number,
				                Turns = (int)((LuaNumber)args[6]).Number,
				                EffectPrefabName = args[7].ToString(),

				                AbilitySource = LuaWrappers.GetCurrentAbility()
			                };

			return LuaStatusEffect.Create(newEffect);
		}
	}
}
