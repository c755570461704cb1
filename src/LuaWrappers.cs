/*
 * Connects the game's C# objects to the Dialogue System's Lua environment. Initialize creates the
 * shared state and registers C# functions as Lua globals. It then lets the other Lua* classes add
 * their APIs and runs every text asset under the LuaLibraries and LuaEffects resource folders, in
 * that order. Reference objects are wrapped once per object and cached until SetupCombat clears
 * the cache. Result objects such as shots, attacks, heals and vectors are copied into fresh Lua
 * tables and parsed back by the TableTo* methods. Two stacks record the running ability and event
 * callback, so functions called from Lua without explicit context can read them.
 */
using System.Collections.Generic;
using Lua = PixelCrushers.DialogueSystem.Lua;
using UnityEngine;
using Language.Lua;
using System.Linq;
using PixelCrushers.DialogueSystem;

namespace Derelicts
{
	public static class LuaWrappers
	{
		/// <summary>
		/// Pairs an ability with the rank it was pushed at, so GetAbilityValue and GetAbilityRank
		/// can use both when Lua passes no unit.
		/// </summary>
		private struct CurrentAbility
		{
			public CharacterAbility ability;
			public int rank;
		}

		/// <summary>
		/// Cache keyed by C# object, so repeated wrapping of the same object returns the same Lua
		/// value and anything stored on that wrapper persists until SetupCombat clears it.
		/// </summary>
		private static Dictionary<object, LuaValue> _wrappers;
		/// <summary>
		/// Top entry is the ability whose script is currently running; nested pushes hide the outer
		/// ability until they are popped.
		/// </summary>
		private static Stack<CurrentAbility> _currentAbilityStack;
		/// <summary>
		/// Used as a stack with its top at the last index; CheckCurrentCallbackStack also scans
		/// every entry, not only the top.
		/// </summary>
		private static List<LuaEventCallback> _currentCallbackStack;

		/// <summary>
		/// Must run before any other member, because the fields stay null until here; calling it
		/// again discards every cached wrapper and both stacks. The C# functions are registered
		/// before any script runs, so library and effect scripts can call them at load time. Effect
		/// scripts run after library scripts and can use what the libraries define.
		/// </summary>
		public static void Initialize()
		{
			_wrappers = new Dictionary<object, LuaValue>();
			_currentAbilityStack = new Stack<CurrentAbility>();

			_currentCallbackStack = new List<LuaEventCallback>();

			// API
			Lua.Environment.Register("GetHealText", new LuaFunc(GetHealText));
			Lua.Environment.Register("GetAbilityValue", new LuaFunc(GetAbilityValue));
			Lua.Environment.Register("GetAbilityRank", new LuaFunc(GetAbilityRank));
			Lua.Environment.Register("CreateStatusEffect", new LuaFunc(LuaStatusEffect.CreateNew));
			Lua.Environment.Register("GetText", new LuaFunc(GetLocalizedText));
			Lua.Environment.Register("GetStatText", new LuaFunc(GetLocalizedStatText));
			Lua.Environment.Register("Pluralize", new LuaFunc(Pluralize));
			Lua.Environment.Register("ExpandPlurals", new LuaFunc(ExpandPlurals));
			Lua.Environment.Register("IsUnitValid", new LuaFunc(IsUnitValid));

			LuaCombat.Create(Lua.Environment);
			LuaCombatUI.Create(Lua.Environment);
			LuaEvents.Create(Lua.Environment);
			LuaSkills.Create(Lua.Environment);

			foreach (var luaFile in Resources.LoadAll<TextAsset>("LuaLibraries"))
			{
				Debug.Log("Loading " + luaFile.name);
				Lua.Run(luaFile.text);
			}

			foreach (var luaFile in Resources.LoadAll<TextAsset>("LuaEffects"))
			{
				Debug.Log("Loading " + luaFile.name);
				Lua.Run(luaFile.text);
			}
		}

		/// <summary>
		/// Validates a Lua call's arguments and logs the first problem it finds. For a method call
		/// (foo:bar), args[0] is self: it must be userdata whose value is assignable to types[0],
		/// so subclasses pass. Every later argument must match its type exactly. Example: isMethod
		/// true, types {CombatUnit, LuaNumber}, args {unit userdata, 3}: self passes, 2 &gt;= 2,
		/// and i=1 compares LuaNumber with LuaNumber, so the result is true. Arguments beyond
		/// types.Length are ignored.
		/// </summary>
		public static bool CheckArguments(string wrapper, string function, bool isMethod, LuaValue[] args, params System.Type[] types)
		{
			if (isMethod)
			{
				if (args.Length == 0)
				{
					// An empty argument list for a method usually means the call used '.' and so
					// Lua passed no self.
					Debug.LogError(string.Format("{0}: Missing argument for {1} (did you use foo.bar() instead of foo:bar()?)", wrapper, function));
					return false;
				}

				var userdata = args[0] as LuaUserdata;

				if (userdata == null || !types[0].IsAssignableFrom(userdata.Value.GetType()))
				{
					Debug.LogError(string.Format("{0}: Invalid object for {1} (did you use foo.bar() instead of foo:bar()?)", wrapper, function));
					return false;
				}
			}

			if (args.Length < types.Length)
			{
				// For methods the expected count excludes self, so it matches what the Lua caller
				// writes between the parentheses.
				Debug.LogError(string.Format("{0}: Missing arguments for {1}, expected {2}", wrapper, function, isMethod ? types.Length - 1 : types.Length));
				return false;
			}

			int start = isMethod ? 1 : 0;

			for (int i = start; i < types.Length; i++)
			{
				// Plain Lua values are compared by their Lua class (LuaNumber, LuaString and so
				// on); userdata is compared by the type of the C# object it wraps.
				var type = args[i].GetType();

				if (args[i] is LuaUserdata)
					type = ((LuaUserdata)args[i]).Value.GetType();

				// Exact equality: unlike the self check, a subclass of the expected type is
				// rejected here.
				if (type != types[i])
				{
					Debug.LogError(string.Format("{0}: Invalid argument {1} for {2}: expected {3}, got {4}", wrapper, i, function, types[i], type));
					return false;
				}
			}

			return true;
		}

		/// <summary>
		/// Callers must pair each push with PopCurrentAbility around the ability's script, or later
		/// calls will read a stale ability.
		/// </summary>
		public static void PushCurrentAbility(CharacterAbility ability, int rank)
		{
			_currentAbilityStack.Push(new CurrentAbility { ability = ability, rank = rank });
		}

		/// <summary>
		/// Returns null when no ability is active.
		/// </summary>
		public static CharacterAbility GetCurrentAbility()
		{
			if (_currentAbilityStack.Count > 0)
				return _currentAbilityStack.Peek().ability;

			return null;
		}

		/// <summary>
		/// Returns 0 when no ability is active, which looks the same as an active ability at rank
		/// 0.
		/// </summary>
		public static int GetCurrentAbilityRank()
		{
			if (_currentAbilityStack.Count > 0)
				return _currentAbilityStack.Peek().rank;

			return 0;
		}

		/// <summary>
		/// Popping an empty stack does nothing.
		/// </summary>
		public static void PopCurrentAbility()
		{
			if (_currentAbilityStack.Count > 0)
				_currentAbilityStack.Pop();
		}

		/// <summary>
		/// Must be paired with PopCurrentCallback in the same way as the ability stack.
		/// </summary>
		public static void PushCurrentCallback(LuaEventCallback handler)
		{
			_currentCallbackStack.Add(handler);
		}

		public static LuaEventCallback GetCurrentCallback()
		{
			if (_currentCallbackStack.Count > 0)
				return _currentCallbackStack[_currentCallbackStack.Count - 1];

			return null;
		}

		public static void PopCurrentCallback()
		{
			if (_currentCallbackStack.Count > 0)
				_currentCallbackStack.RemoveAt(_currentCallbackStack.Count - 1);
		}

		/// <summary>
		/// Reports whether a callback with this id is anywhere in the active chain, not only at the
		/// top.
		/// </summary>
		public static bool CheckCurrentCallbackStack(int id)
		{
			foreach (var cb in _currentCallbackStack)
			{
				if (cb.id == id)
					return true;
			}
			return false;
		}

		/// <summary>
		/// Tries the Default, ActorsQuests and Cards tables in that order, and the first non-empty
		/// text wins. If all three are empty, the key itself is returned; with no arguments the
		/// result is an empty string.
		/// </summary>
		public static LuaValue GetLocalizedText(LuaValue[] args)
		{
			string result = "";

			if (args.Length > 0)
			{
				string key = args[0].ToString();
				result = Localize.GetRawText(key, Localize.TextTable.Default);

				if (string.IsNullOrEmpty(result))
					result = Localize.GetRawText(key, Localize.TextTable.ActorsQuests);

				if (string.IsNullOrEmpty(result))
					result = Localize.GetRawText(key, Localize.TextTable.Cards);

				if (string.IsNullOrEmpty(result))
					result = key;
			}

			return new LuaString(result);
		}

		/// <summary>
		/// Looks up only the Stats table, with no fallback; no arguments gives an empty string.
		/// </summary>
		public static LuaValue GetLocalizedStatText(LuaValue[] args)
		{
			string result = "";

			if (args.Length > 0)
			{
				result = Localize.GetText(args[0].ToString(), Localize.TextTable.Stats);
			}

			return new LuaString(result);
		}

		/// <summary>
		/// Lua form: Pluralize(word, count). With fewer than two arguments it returns an empty
		/// string. The count must be a number or the cast throws; it is truncated to an int, so 2.7
		/// becomes 2.
		/// </summary>
		public static LuaValue Pluralize(LuaValue[] args)
		{
			string result = "";

			if (args.Length > 1)
			{
				string str = args[0].ToString();
				result = UIHelpers.Pluralize((int)((LuaNumber)args[1]).Number, str, false);
			}

			return new LuaString(result);
		}

		/// <summary>
		/// Lua form: ExpandPlurals(template, n1, n2, ...). Each $(i:word) in the template is
		/// replaced by UIHelpers.Pluralize(ni, word). Example: "$(1:card) and $(2:ship)" with 3 and
		/// 1 calls Pluralize(3, "card") and Pluralize(1, "ship"). Placeholders whose index has no
		/// argument stay as written. If any argument is not a number, nil is returned and
		/// replacements already made are discarded.
		/// </summary>
		public static LuaValue ExpandPlurals(LuaValue[] args)
		{
			if (args.Length < 2)
			{
				Debug.LogError("ExpandPlurals: not enough arguments");
				return LuaNil.Nil;
			}

			string result = args[0].ToString();

			for (int i = 1; i < args.Length; i++)
			{
				// For i=2 the pattern is \$\(2:([^)]*)\); group 1 is the text between the colon
				// and the first closing parenthesis.
				var argRegex = new System.Text.RegularExpressions.Regex(string.Format(@"\$\({0}:([^)]*)\)", i));
				Debug.Log(argRegex);

				var num = args[i] as LuaNumber;
				if (num == null)
				{
					Debug.Log("ExpandPlurals: arg " + i + " is not a number");
					return LuaNil.Nil;
				}

				// num is declared inside the loop, and Replace runs the lambda at once, so each
				// placeholder uses the count for its own index.
				result = argRegex.Replace(
					result,
					m => UIHelpers.Pluralize((int)num.Number, m.Groups[1].Value, false)
				);
			}

			return new LuaString(result);
		}

		/// <summary>
		/// Lua form: GetHealText(target, points, percentage[, forceHealth]), with forceHealth
		/// defaulting to true. It returns four strings: shield text, shield colour as hex, health
		/// text and health colour. Hazard labels override the numeric preview, and an empty string
		/// means nothing is shown for that line.
		/// </summary>
		public static LuaValue GetHealText(LuaValue[] args)
		{
			if (args.Length < 3)
			{
				Debug.LogError("GetHealText: not enough arguments");
				return LuaNil.Nil;
			}

			var target = (CombatUnit)args[0].Value;
			float points = (float)((LuaNumber)args[1]).Number;
			float percentage = (float)((LuaNumber)args[2]).Number;
			bool forceHealth = true;

			if (args.Length > 3)
				forceHealth = args[3].GetBooleanValue();

			string shieldHealText = "";
			string shieldHealTextColor = "";
			string healthHealText = "";
			string healthHealTextColor = "";

			// Protection
			if (PlayerController.RoomHasCondition(MapTile.StatusFlags.StarBurn))
			{
				// Star burn sets only the shield label and zeroes points, unless the target is on
				// the player team with hazard protection left. The preview below then heals by
				// percentage only, and if that still yields shields, the number replaces this
				// label.
				if (target.Team != CombatTeam.Player || GameManager.State.HazardProtectionDuration <= 0)
				{
					shieldHealText = Localize.GetText("Map/Hazard/StarBurn/Name", Localize.TextTable.Default);
					shieldHealTextColor = "a94976";
					points = 0;
				}
			}
			// A target with positive Radiation puts the radiated label on both lines and skips the
			// preview, whatever hazard protection remains.
			if (target.Stats[StatType.Radiation] > 0)
			{
				shieldHealText = Localize.GetText("Combat/Radiated", Localize.TextTable.Default);
				shieldHealTextColor = "a94976";
				healthHealText = shieldHealText;
				healthHealTextColor = shieldHealTextColor;
			}
			else if (PlayerController.RoomHasCondition(MapTile.StatusFlags.Radiation)
				&& (target.Team != CombatTeam.Player || GameManager.State.HazardProtectionDuration <= 0))
			{
				// Room radiation always blocks non-player units, and blocks player units only when
				// hazard protection has run out.
				shieldHealText = Localize.GetText("Map/Hazard/Radiation/Name", Localize.TextTable.Default);
				shieldHealTextColor = "a94976";
				healthHealText = shieldHealText;
				healthHealTextColor = shieldHealTextColor;
			}
			else
			{
				// Preview how the unit would be healed
				var heal = target.PrepareHealAction(points, percentage, forceHealth, true);
				// A null preview counts as zero. Only amounts above zero after rounding produce
				// text and a colour, so a zero heal leaves both strings empty.
				int shieldAmt = heal != null ? Derelicts.Stats.RoundToInt(heal.healStats.GetValue(StatType.Shields)) : 0;
				int healthAmt = heal != null ? Derelicts.Stats.RoundToInt(heal.healStats.GetValue(StatType.Health)) : 0;

				if (shieldAmt > 0)
				{
					shieldHealText = shieldAmt.ToString();
					shieldHealTextColor = "00ffff";
				}

				if (healthAmt > 0)
				{
					healthHealText = healthAmt.ToString();
					healthHealTextColor = "00ff00";
				}
			}

			// A LuaMultiValue lets Lua receive four separate results, as in local s, sc, h, hc =
			// GetHealText(...).
			return new LuaMultiValue(new LuaValue[] { new LuaString(shieldHealText), new LuaString(shieldHealTextColor), new LuaString(healthHealText), new LuaString(healthHealTextColor) });
		}

		/// <summary>
		/// Returns false for a value that is not a CombatUnit, a unit missing from CombatManager's
		/// unit list, or a unit that is dead or has retreated. With no arguments it logs an error
		/// and returns nil.
		/// </summary>
		private static LuaValue IsUnitValid(LuaValue[] args)
		{
			if (args.Length < 1)
			{
				Debug.LogError("IsUnitValid: not enough arguments");
				return LuaNil.Nil;
			}

			var unit = args[0].Value as CombatUnit;
			if (unit == null || !CombatManager.Instance.Units.Contains(unit) || unit.IsDead || unit.HasRetreated)
				return LuaBoolean.False;

			return LuaBoolean.True;
		}

		/// <summary>
		/// Lua forms: GetAbilityValue(key), or GetAbilityValue(key, unitOrCharacter, abilityName).
		/// The short form reads the ability and rank from the top of the ability stack and uses
		/// LuaEvents.callbackOwnerUnit as the unit. The long form takes the first ability the
		/// character owns whose name matches, ignoring case. When an ability is found, a skill
		/// bonus is applied to the raw value using the unit's or character's stats.
		/// </summary>
		private static LuaValue GetAbilityValue(LuaValue[] args)
		{
			CharacterAbility ability = null;

			CombatUnit unit = null;
			Character character = null;

			float result = 0;

			string key = ((args[0] as LuaString)).ToString();

			if (args.Length < 2)
			{
				// If we're inside an event and no unit is specified, check the source ability.
				// If valid, don't check the character's abilities
				if (_currentAbilityStack.Count == 0)
				{
					Debug.LogError("No current ability set, bug???");
					return new LuaNumber(0);
				}
				else
				{
					ability = GetCurrentAbility();
					int rank = GetCurrentAbilityRank();
					// If the event owner unit is null, no bonus is applied, because character also
					// stays null in this branch.
					unit = LuaEvents.callbackOwnerUnit;
					result = ability.GetValue(key, rank);
				}
			}
			else
			{
				// The long form reads args[1] and args[2]; args[1] may be a CombatUnit or a
				// Character.
				string abilityName = ((LuaString)args[2]).Text;
				// as CombatUnit
				unit = args[1].Value as CombatUnit;
				if (unit != null)
				{
					character = unit.Character;
				}
				else
				{
					// as Character
					character = args[1].Value as Character;
				}

				// Check ability of this character
				foreach (var owned in character.Abilities.Values)
				{
					if (owned.ability.Name.Equals(abilityName, System.StringComparison.OrdinalIgnoreCase))
					{
						ability = owned.ability;
						result = owned.ability.GetValue(key, owned.rank);
						break;
					}
				}
			}

			// No matching ability: the raw result is returned without a bonus. In the long form
			// that is always 0.
			if (ability == null)
				return new LuaNumber(result);

			// Apply skill bonus if unit is assigned
			if (unit != null)
			{
				// The bonus sees the unit's stats plus its inventory's bonus attack stats. The
				// bonus type comes from the key, and the card type comes from the ability tree's
				// primary skill stat.
				Stats stats = unit.Stats.Clone();
				stats.AddStats(unit.Inventory.GetBonusAttackStats());
				result = Skills.ApplyBonus(ability.GetValueBonusType(key), Skills.SkillToCardType(ability.Tree.Entry.PrimarySkillStat), stats, result);
			}
			else if (character != null)
			{
				// Used when args[1] was a Character rather than a CombatUnit, with the same bonus
				// calculation based on the character's own stats and inventory.
				Stats stats = character.Stats.Clone();
				stats.AddStats(character.Inventory.GetBonusAttackStats());
				result = Skills.ApplyBonus(ability.GetValueBonusType(key), Skills.SkillToCardType(ability.Tree.Entry.PrimarySkillStat), stats, result);

			}

			return new LuaNumber(result);
		}
		/// <summary>
		/// Lua forms: GetAbilityRank() reads the top of the ability stack. GetAbilityRank(unit,
		/// name) returns the rank of the first owned ability whose name matches, ignoring case, or
		/// 0 if there is none. The two-argument form needs a CombatUnit, not a Character.
		/// </summary>
		private static LuaValue GetAbilityRank(LuaValue[] args)
		{
			if (args.Length == 0)
			{
				if (_currentAbilityStack.Count == 0)
				{
					Debug.LogError("GetAbilityRank: no current ability set");
					return new LuaNumber(0);
				} else {
					return new LuaNumber(GetCurrentAbilityRank());
				}
			}
			else
			{
				CombatUnit unit = args[0].Value as CombatUnit;
				string abilityName = ((LuaString)args[1]).Text;

				int rank = 0;
				foreach (var owned in unit.Character.Abilities.Values)
				{
					if (owned.ability.Name.Equals(abilityName, System.StringComparison.OrdinalIgnoreCase))
					{
						rank = owned.rank;
						break;
					}
				}

				return new LuaNumber(rank);
			}
		}

		/// <summary>
		/// Empties the wrapper cache, so objects from the last combat are no longer held by it and
		/// the next lookups create fresh wrappers.
		/// </summary>
		public static void SetupCombat()
		{
			_wrappers.Clear();
		}

		/// <summary>
		/// Points the Hand entry of the unit wrapper's metatable at the wrapper for the unit's
		/// current Hand. Unit creates the unit wrapper if none is cached; a null unit gives nil, so
		/// nothing is set.
		/// </summary>
		public static void ResetUnitHand(CombatUnit unit)
		{
			var luaUnit = Unit(unit) as LuaUserdata;

			if (luaUnit != null)
				luaUnit.MetaTable.SetNameValue("Hand", Hand(unit.Hand));
		}

		/// <summary>
		/// Picks a wrapper by runtime type, and the first matching branch wins. Reference types go
		/// through the cached helpers, while results and vectors become new tables on each call. An
		/// unlisted type returns C# null, not LuaNil.
		/// </summary>
		public static LuaValue Wrap(object obj)
		{
			LuaValue result = null;

			if (obj is Card)
				result = Card((Card)obj);
			else if (obj is Hand)
				result = Hand((Hand)obj);
			else if (obj is StatModifier)
				result = StatModifier((StatModifier)obj);
			else if (obj is Stats)
				result = Stats((Stats)obj);
			else if (obj is CombatUnit)
				result = Unit((CombatUnit)obj);
			else if (obj is Character)
				result = Character((Character)obj);
			else if (obj is Equipment)
				result = Equipment((Equipment)obj);
			else if (obj is InventoryItem)
				result = InventoryItem((InventoryItem)obj);
			else if (obj is UnitEffect)
				result = UnitEffect((UnitEffect)obj);
			else if (obj is ShotResult)
				result = ShotResult((ShotResult)obj);
			else if (obj is AttackResult)
				result = AttackResult((AttackResult)obj);
			else if (obj is Attack)
				result = Attack((Attack)obj);
			else if (obj is StatusEffect)
				result = StatusEffect((StatusEffect)obj);
			else if (obj is HealAction)
				result = HealAction((HealAction)obj);
			else if (obj is Vector2)
				result = LuaVector2((Vector2)obj);
			else if (obj is Vector2i)
				result = LuaVector2i((Vector2i)obj);
			else if (obj is bool)
				result = LuaBoolean.From((bool)obj);

			return result;
		}

		/// <summary>
		/// Reverses Wrap for one target type. Nil gives default(T). Result types are parsed from
		/// tables, and Vector2i is read from an x/y table. Any other T expects userdata and casts
		/// its wrapped value, which throws if v is not userdata or the value is not a T.
		/// </summary>
		public static T Unwrap<T>(LuaValue v)
		{
			if (v == null || v == LuaNil.Nil)
				return default(T);

			object obj;

			if (typeof(T) == typeof(ShotResult))
				obj = TableToShotResult((LuaTable)v);
			else if (typeof(T) == typeof(AttackResult))
				obj = TableToAttackResult((LuaTable)v);
			else if (typeof(T) == typeof(StatusEffect))
				obj = TableToStatusEffect((LuaTable)v);
			else if (typeof(T) == typeof(HealAction))
				obj = TableToHealAction((LuaTable)v);
			else if (typeof(T) == typeof(Vector2i))
				obj = UnwrapVector2((LuaValue)v);
			else
				obj = ((LuaUserdata)v).Value;

			return (T)obj;
		}

		/// <summary>
		/// Every cached wrapper below follows this pattern: null becomes LuaNil, and otherwise one
		/// wrapper is created per object and returned on every later call.
		/// </summary>
		public static LuaValue Card(Card card)
		{
			if (card == null)
				return LuaNil.Nil;

			if (!_wrappers.ContainsKey(card))
				_wrappers[card] = LuaCard.Create(card);

			return _wrappers[card];
		}

		/// <summary>
		/// Cached like Card, so ResetUnitHand and other callers get the same Hand wrapper for a
		/// given Hand.
		/// </summary>
		public static LuaValue Hand(Hand hand)
		{
			if (hand == null)
				return LuaNil.Nil;

			if (!_wrappers.ContainsKey(hand))
				_wrappers[hand] = LuaHand.Create(hand);

			return _wrappers[hand];
		}

		public static LuaValue StatModifier(StatModifier modifier)
		{
			if (modifier == null)
				return LuaNil.Nil;

			if (!_wrappers.ContainsKey(modifier))
				_wrappers[modifier] = LuaStatModifier.Create(modifier);

			return _wrappers[modifier];
		}

		public static LuaValue Stats(Stats stats)
		{
			if (stats == null)
				return LuaNil.Nil;

			if (!_wrappers.ContainsKey(stats))
				_wrappers[stats] = LuaStats.Create(stats);

			return _wrappers[stats];
		}

		public static LuaValue Unit(CombatUnit unit)
		{
			if (unit == null)
				return LuaNil.Nil;

			if (!_wrappers.ContainsKey(unit))
				_wrappers[unit] = LuaUnit.Create(unit);

			return _wrappers[unit];
		}

		public static LuaValue Character(Character character)
		{
			if (character == null)
				return LuaNil.Nil;

			if (!_wrappers.ContainsKey(character))
				_wrappers[character] = LuaCharacter.Create(character);

			return _wrappers[character];
		}

		public static LuaValue Equipment(Equipment equipment)
		{
			if (equipment == null)
				return LuaNil.Nil;

			if (!_wrappers.ContainsKey(equipment))
				_wrappers[equipment] = LuaEquipment.Create(equipment);

			return _wrappers[equipment];
		}

		public static LuaValue InventoryItem(InventoryItem item)
		{
			if (item == null)
				return LuaNil.Nil;

			if (!_wrappers.ContainsKey(item))
				_wrappers[item] = LuaInventoryItem.Create(item);

			return _wrappers[item];
		}

		public static LuaValue UnitEffect(UnitEffect effect)
		{
			if (effect == null)
				return LuaNil.Nil;

			if (!_wrappers.ContainsKey(effect))
				_wrappers[effect] = LuaUnitEffect.Create(effect);

			return _wrappers[effect];
		}

		/// <summary>
		/// Status effects inside ShotResult tables are created with LuaStatusEffect.Create
		/// directly, so they bypass this cache and are new on each conversion.
		/// </summary>
		public static LuaValue StatusEffect(StatusEffect effect)
		{
			if (effect == null)
				return LuaNil.Nil;

			if (!_wrappers.ContainsKey(effect))
				_wrappers[effect] = LuaStatusEffect.Create(effect);

			return _wrappers[effect];
		}

		public static LuaValue Attack(Attack effect)
		{
			if (effect == null)
				return LuaNil.Nil;

			if (!_wrappers.ContainsKey(effect))
				_wrappers[effect] = LuaAttack.Create(effect);

			return _wrappers[effect];
		}

		/// <summary>
		/// Builds a new, uncached table on each call, and TableToShotResult reads it back. Enum
		/// values are stored as ints, and effect sets become 1-based Lua lists.
		/// </summary>
		public static LuaValue ShotResult(ShotResult result)
		{
			if (result == null)
				return LuaNil.Nil;

			LuaTable lua = new LuaTable();
			lua.SetNameValue("equipment", Equipment(result.equipment));
			lua.SetNameValue("hit", new LuaNumber((int)result.hit));

			lua.SetNameValue("baseAttackDamage", new LuaNumber(result.baseAttackDamage));
			lua.SetNameValue("attackDamage", new LuaNumber(result.attackDamage));
			lua.SetNameValue("rawDamage", new LuaNumber(result.rawDamage));
			lua.SetNameValue("damage", new LuaNumber(result.damage));
			lua.SetNameValue("shieldDamage", new LuaNumber(result.shieldDamage));
			lua.SetNameValue("healthDamage", new LuaNumber(result.healthDamage));
			lua.SetNameValue("focusGained", new LuaNumber(result.focusGained));

			var triggered = new LuaTable();

			// HashSet order is not defined, so Lua should not rely on the order of this list.
			foreach (var effect in result.triggeredEffects)
				triggered.AddValue(new LuaNumber((int)effect));

			lua.SetNameValue("effects", triggered);

			var resisted = new LuaTable();

			foreach (var effect in result.resistedEffects)
				resisted.AddValue(new LuaNumber((int)effect));

			lua.SetNameValue("resistedEffects", resisted);

			var statusEffects = new LuaTable();

			foreach (var effect in result.statusEffects)
				statusEffects.AddValue(LuaStatusEffect.Create(effect));

			lua.SetNameValue("statusEffects", statusEffects);

			return lua;
		}

		/// <summary>
		/// Every numeric field must be present as a number, or its cast throws. A missing equipment
		/// entry gives null, and missing effect lists give empty sets. statusEffects is left unset
		/// when the table has no statusEffects list.
		/// </summary>
		public static ShotResult TableToShotResult(LuaTable table)
		{
			ShotResult result = new ShotResult();

			var equipment = table.GetValue("equipment") as LuaUserdata;
			if (equipment != null)
				result.equipment = (Equipment)equipment.Value;
			else
				result.equipment = null;

			result.hit = (HitResult)((int)((LuaNumber)table.GetValue("hit")).Number);

			result.baseAttackDamage = (float)((LuaNumber)table.GetValue("baseAttackDamage")).Number;
			result.attackDamage = (float)((LuaNumber)table.GetValue("attackDamage")).Number;
			result.rawDamage = (float)((LuaNumber)table.GetValue("rawDamage")).Number;
			result.damage = (float)((LuaNumber)table.GetValue("damage")).Number;
			result.shieldDamage = (float)((LuaNumber)table.GetValue("shieldDamage")).Number;
			result.healthDamage = (float)((LuaNumber)table.GetValue("healthDamage")).Number;
			result.focusGained = ((int)((LuaNumber)table.GetValue("focusGained")).Number);

			result.triggeredEffects = new HashSet<StatType>();
			var triggered = table.GetValue("effects") as LuaTable;
			if (triggered != null && triggered.ListValues != null)
			{
				foreach (var effect in triggered.ListValues)
					result.triggeredEffects.Add((StatType)((int)((LuaNumber)effect).Number));
			}

			result.resistedEffects = new HashSet<StatType>();
			var resisted = table.GetValue("resistedEffects") as LuaTable;
			if (resisted != null && resisted.ListValues != null)
			{
				foreach (var effect in resisted.ListValues)
					result.resistedEffects.Add((StatType)((int)((LuaNumber)effect).Number));
			}

			var sEffs = table.GetValue("statusEffects") as LuaTable;
			if (sEffs != null)
			{
				// Lua indices 1..Length map to array slots 0..Length-1. Each entry is userdata
				// whose metatable holds the effect's fields.
				result.statusEffects = new StatusEffect[sEffs.Length];
				for (int i = 0; i < sEffs.Length; i++)
				{
					LuaUserdata eff = (LuaUserdata)sEffs.GetValue(i + 1);
					result.statusEffects[i] = TableToStatusEffect(eff.MetaTable);
				}
			}

			return result;
		}

		/// <summary>
		/// target, card and equipment go through the cached wrappers, so Lua sees the same userdata
		/// as elsewhere. Each shot becomes its own table through ShotResult.
		/// </summary>
		public static LuaValue AttackResult(AttackResult result)
		{
			if (result == null)
				return LuaNil.Nil;

			LuaTable lua = new LuaTable();
			LuaTable shotResults = new LuaTable();
			foreach (var shot in result.shotResults)
				shotResults.AddValue(ShotResult(shot));

			lua.SetNameValue("target", Unit(result.target));
			lua.SetNameValue("card", Card(result.card));
			lua.SetNameValue("equipment", Equipment(result.equipment));
			lua.SetNameValue("shotResults", shotResults);

			lua.SetNameValue("isReaction", LuaBoolean.From(result.isReaction));
			lua.SetNameValue("bypassHitCheck", LuaBoolean.From(result.bypassHitCheck));
			lua.SetNameValue("skipComicPanel", LuaBoolean.From(result.skipComicPanel));

			lua.SetNameValue("totalRawDamage", new LuaNumber(result.totalRawDamage));
			lua.SetNameValue("totalDamage", new LuaNumber(result.totalDamage));
			lua.SetNameValue("totalShieldDamage", new LuaNumber(result.totalShieldDamage));
			lua.SetNameValue("totalHealthDamage", new LuaNumber(result.totalHealthDamage));
			lua.SetNameValue("focusGained", new LuaNumber(result.focusGained));

			var triggered = new LuaTable();

			foreach (var effect in result.triggeredEffects)
				triggered.AddValue(new LuaNumber((int)effect));

			lua.SetNameValue("effects", triggered);

			var resisted = new LuaTable();

			foreach (var effect in result.resistedEffects)
				resisted.AddValue(new LuaNumber((int)effect));

			lua.SetNameValue("resistedEffects", resisted);

			return lua;
		}

		/// <summary>
		/// target must be userdata wrapping a CombatUnit. card and equipment are read only when
		/// they are not nil, and the booleans are read with GetBooleanValue.
		/// </summary>
		public static AttackResult TableToAttackResult(LuaTable table)
		{
			AttackResult result = new AttackResult();
			var target = table.GetValue("target");
			result.target = (CombatUnit)((LuaUserdata)target).Value;

			var card = table.GetValue("card");
			if (card != LuaNil.Nil)
				result.card = (Card)((LuaUserdata)card).Value;

			List<ShotResult> shots = new List<ShotResult>();
			foreach (LuaValue luaObj in ((LuaTable)table.GetValue("shotResults")).ListValues)
				shots.Add(TableToShotResult((LuaTable)luaObj));

			result.shotResults = shots.ToArray();

			result.triggeredEffects = new HashSet<StatType>();
			var triggered = (LuaTable)table.GetValue("effects");
			if (triggered != null && triggered.ListValues != null)
			{
				foreach (var effect in triggered.ListValues)
					result.triggeredEffects.Add((StatType)((int)((LuaNumber)effect).Number));
			}

			result.resistedEffects = new HashSet<StatType>();
			var resisted = (LuaTable)table.GetValue("resistedEffects");
			if (resisted != null && resisted.ListValues != null)
			{
				foreach (var effect in resisted.ListValues)
					result.resistedEffects.Add((StatType)((int)((LuaNumber)effect).Number));
			}

			var equipment = table.GetValue("equipment");
			if (equipment != LuaNil.Nil)
				result.equipment = (Equipment)((LuaUserdata)equipment).Value;

			result.isReaction = table.GetValue("isReaction").GetBooleanValue();
			result.bypassHitCheck = table.GetValue("bypassHitCheck").GetBooleanValue();
			result.skipComicPanel = table.GetValue("skipComicPanel").GetBooleanValue();

			result.totalRawDamage = (float)((LuaNumber)table.GetValue("totalRawDamage")).Number;
			result.totalDamage = (float)((LuaNumber)table.GetValue("totalDamage")).Number;
			result.totalShieldDamage = (float)((LuaNumber)table.GetValue("totalShieldDamage")).Number;
			result.totalHealthDamage = (float)((LuaNumber)table.GetValue("totalHealthDamage")).Number;
			result.focusGained = ((int)((LuaNumber)table.GetValue("focusGained")).Number);

			return result;
		}

		/// <summary>
		/// The numeric and string fields listed first are required. ModSource, AbilitySource and
		/// ItemValues are optional and are left unset when absent or of the wrong type. ItemValues
		/// maps from 1-based to 0-based.
		/// </summary>
		public static StatusEffect TableToStatusEffect(LuaTable table)
		{
			StatusEffect effect = new StatusEffect();
			effect.ChancePct = (float)((LuaNumber)table.GetValue("ChancePct")).Number;
			effect.ChanceStat = (StatType)((int)((LuaNumber)table.GetValue("ChanceStat")).Number);
			effect.AddChanceStat = table.GetValue("AddChanceStat").GetBooleanValue();
			effect.StatType = (StatType)((int)((LuaNumber)table.GetValue("StatType")).Number);
			effect.ModifierType = (StatModifierType)((int)((LuaNumber)table.GetValue("ModifierType")).Number);
			effect.Value = (float)((LuaNumber)table.GetValue("Value")).Number;
			effect.Turns = (int)((LuaNumber)table.GetValue("Turns")).Number;
			effect.EffectPrefabName = ((LuaString)table.GetValue("EffectPrefabName")).Text;
			effect.StartFunc = ((LuaString)table.GetValue("StartFunc")).Text;
			effect.PreAttackFunc = ((LuaString)table.GetValue("PreAttackFunc")).Text;

			LuaUserdata itemSource = table.GetValue("ModSource") as LuaUserdata;
			if (itemSource != null)
				effect.ModSource = itemSource.Value as InventoryItem;

			LuaUserdata sourceAbility = table.GetValue("AbilitySource") as LuaUserdata;
			if (sourceAbility != null)
				effect.AbilitySource = sourceAbility.Value as CharacterAbility;

			var curved = table.GetValue("ItemValues") as LuaTable;
			if (curved != null)
			{
				float[] vals = new float[curved.Length];
				for (int i = 0; i < curved.Length; i++)
					vals[i] = (float)((LuaNumber)curved.GetValue(i + 1)).Number;
				effect.ItemValues = vals;
			}

			return effect;
		}

		/// <summary>
		/// The Stats entry is the cached wrapper for heal.healStats.
		/// </summary>
		public static LuaValue HealAction(HealAction heal)
		{
			if (heal == null)
				return LuaNil.Nil;

			LuaTable healAction = new LuaTable();
			healAction.SetNameValue("Shields", new LuaNumber(heal.shieldChange));
			healAction.SetNameValue("Health", new LuaNumber(heal.healthChange));
			healAction.SetNameValue("Stats", Stats(heal.healStats));
			return healAction;
		}

		/// <summary>
		/// Shields and Health are truncated to int, so 2.9 becomes 2. Stats must be userdata.
		/// </summary>
		public static HealAction TableToHealAction(LuaTable table)
		{
			var heal = new HealAction();
			heal.shieldChange = (int)((LuaNumber)table.GetValue("Shields")).Number;
			heal.healthChange = (int)((LuaNumber)table.GetValue("Health")).Number;
			heal.healStats = (Stats)((LuaUserdata)table.GetValue("Stats")).Value;

			return heal;
		}

		/// <summary>
		/// Makes the global Vector2 table the metatable, so Lua looks up missing keys through that
		/// table's __index entry, if the library scripts define one. The same table is also stored
		/// under the vector's own __index key.
		/// </summary>
		public static LuaTable LuaVector2(Vector2 v)
		{
			LuaTable lv = new LuaTable();
			LuaTable proto = Lua.Environment.GetValue("Vector2") as LuaTable;
			lv.MetaTable = proto;
			lv.SetNameValue("__index", proto);

			lv.SetNameValue("x", new LuaNumber(v.x));
			lv.SetNameValue("y", new LuaNumber(v.y));

			return lv;
		}

		/// <summary>
		/// Uses the same Vector2 prototype, so Lua cannot tell the two vector kinds apart; both are
		/// read back by UnwrapVector2 as a Vector2i.
		/// </summary>
		public static LuaTable LuaVector2i(Vector2i v)
		{
			LuaTable lv = new LuaTable();
			LuaTable proto = Lua.Environment.GetValue("Vector2") as LuaTable;
			lv.MetaTable = proto;
			lv.SetNameValue("__index", proto);

			lv.SetNameValue("x", new LuaNumber(v.x));
			lv.SetNameValue("y", new LuaNumber(v.y));

			return lv;
		}

		/// <summary>
		/// Coordinates are truncated toward zero, so x=2.9 gives 2 and y=-1.5 gives -1. A value
		/// that is not a table logs an error and yields a default Vector2i.
		/// </summary>
		public static Vector2i UnwrapVector2(LuaValue arg)
		{
			LuaTable vec = arg as LuaTable;
			if (vec == null)
			{
				Debug.LogError("UnwrapVector2: argument is not a LuaTable");
				return new Vector2i();
			}

			int x = (int)(((LuaNumber)vec.GetValue("x")).Number);
			int y = (int)(((LuaNumber)vec.GetValue("y")).Number);

			return new Vector2i(x, y);
		}
	}

	/// <summary>
	/// Lets wrappers write args.CheckArguments(...) and forwards the parameters in the order
	/// LuaWrappers.CheckArguments expects.
	/// </summary>
	public static class LuaValueArrayExtensions
	{
		public static bool CheckArguments(this LuaValue[] args, string wrapper, string function, bool isMethod, params System.Type[] types)
		{
			return LuaWrappers.CheckArguments(wrapper, function, isMethod, args, types);
		}
	}
}
