/*
 * Exposes combat operations to Lua scripts by building a "Combat" table of registered C#
 * functions, plus number tables for enums and flags, inside the given Lua environment. Static
 * fields hold the current unit, card and callback owner. UpdateCurrentUnit, UpdateCurrentCard and
 * SetCallbackOwner store these and mirror them into the Combat table as Unit, Card, CallbackOwner
 * and OriginalCard, so scripts can read them. Create must run before any of those update methods,
 * because they write into _combatTable. Most script functions check their arguments with
 * LuaWrappers.CheckArguments, return nil on a mismatch, and otherwise forward to
 * CombatManager.Instance, wrapping any units or cards they hand back.
 */
using Language.Lua;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Derelicts {
	public static class LuaCombat {
		public static void Create(LuaTable environment) {
			// Replaces any earlier table, so calling Create again drops the Unit, Card and
			// CallbackOwner entries written by the update methods until they are called again.
			_combatTable = new LuaTable();
			LuaTable metatable = new LuaTable();

			_combatTable.Register("EndAction", EndAction);
			_combatTable.Register("QueueAction", QueueAction);
			_combatTable.Register("GetRoundNumber", GetRoundNumber);
			_combatTable.Register("GetUnits", GetUnits);
			_combatTable.Register("GetTurnOrder", GetTurnOrder);
			_combatTable.Register("GetAdjacentUnits", GetAdjacentUnits);
			_combatTable.Register("MoveUnit", MoveUnit);
			_combatTable.Register("CanSummonUnit", CanSummonUnit);
			_combatTable.Register("SummonUnit", SummonUnit);
			_combatTable.Register("ReplaceUnit", ReplaceUnit);
			_combatTable.Register("SummonCover", SummonCover);
			_combatTable.Register("SetWideCover", SetWideCover);
			_combatTable.Register("AddDefender", AddDefender);
			_combatTable.Register("RemoveDefender", RemoveDefender);
			_combatTable.Register("SetAttackStats", SetAttackStats);
			_combatTable.Register("CreateCard", CreateCard);
			_combatTable.Register("SetCallbackUnit", SetCallbackUnit);
			
			_combatTable.MetaTable = metatable;

			// Attack, Melee and Ranged get fixed numbers after the enum-derived entries,
			// overwriting any entry of the same name the enum produced.
			LuaTable enumTable = CreateEnumTable(typeof(CardType));
			enumTable.SetNameValue("Attack", new LuaNumber(8));
			enumTable.SetNameValue("Melee", new LuaNumber(7));
			enumTable.SetNameValue("Ranged", new LuaNumber(9));
			environment.SetNameValue("CardType", enumTable);

			LuaTable statFlagsTable = new LuaTable();
			statFlagsTable.SetNameValue("PositiveEffect", new LuaNumber(8));
			statFlagsTable.SetNameValue("NegativeEffect", new LuaNumber(16));
			environment.SetNameValue("StatFlags", statFlagsTable);

			// The values are distinct bits, so scripts can add flags together, e.g. HideIcon +
			// Temporary = 5.
			LuaTable modifierFlagsTable = new LuaTable();
			modifierFlagsTable.SetNameValue("None", new LuaNumber(0));
			modifierFlagsTable.SetNameValue("HideIcon", new LuaNumber(1));
			modifierFlagsTable.SetNameValue("HideDescription", new LuaNumber(2));
			modifierFlagsTable.SetNameValue("Temporary", new LuaNumber(4));
			modifierFlagsTable.SetNameValue("IgnoreHandlers", new LuaNumber(8));
			environment.SetNameValue("StatModifierFlags", modifierFlagsTable);

			environment.SetNameValue("StatusIconType", CreateEnumTable(typeof(StatusIconType)));
			environment.SetNameValue("StatType", CreateEnumTable(typeof(StatType)));
			environment.SetNameValue("Modifier", CreateEnumTable(typeof(StatModifierType)));
			environment.SetNameValue("CombatTeam", CreateEnumTable(typeof(CombatTeam)));
			environment.SetNameValue("HitResult", CreateEnumTable(typeof(HitResult)));
			environment.SetNameValue("WeaponType", CreateEnumTable(typeof(WeaponType)));
			environment.SetNameValue("UnitType", CreateEnumTable(typeof(UnitType)));
			environment.SetNameValue("Combat", _combatTable);
		}

		/// <summary>
		/// Numbers entries by their position in Enum.GetNames, not by their declared enum values. A
		/// leading "None" is skipped so numbering still starts at 1: names {None, A, B} give A=1,
		/// B=2, and names {A, B} also give A=1, B=2. The enum needs at least one name, because
		/// names[0] is read unconditionally.
		/// </summary>
		public static LuaTable CreateEnumTable(Type type) {
			LuaTable enumTable = new LuaTable();
			string[] names = Enum.GetNames(type);
			int start = (names[0] == "None" ? 1 : 0);
			for (int i = start; i < names.Length; i++) {
				enumTable.SetNameValue(names[i], new LuaNumber(i + 1 - start));
			}
			return enumTable;
		}

		public static CombatUnit GetCurrentUnit() {
			return _currentUnit;
		}

		public static void UpdateCurrentUnit(CombatUnit unit) {
			_currentUnit = unit;
			// Lets scripts read the current unit as Combat.Unit.
			_combatTable.SetNameValue("Unit", LuaWrappers.Unit(_currentUnit));
		}

		public static void UpdateCurrentCard(Card card) {
			_currentCard = card;
			_combatTable.SetNameValue("Card", LuaWrappers.Card(_currentCard));
			// Passing a null card also clears the callback owner and sets OriginalCard to a
			// wrapped null.
			SetCallbackOwner(card != null ? new CardModifier { card = card } : null);
		}

		/// <summary>
		/// CallbackOwner is exposed as the localized description, or an empty string when source is
		/// null. OriginalCard is only a real card when source is a CardModifier; any other source
		/// exposes a wrapped null.
		/// </summary>
		public static void SetCallbackOwner(IModifierSource source) {
			callbackOwner = source;
			string callbackOwnerName = source != null ? source.LocalizedDescription : "";
			_combatTable.SetNameValue("CallbackOwner", new LuaString(callbackOwnerName));

			Card card = (source as CardModifier)?.card;
			_combatTable.SetNameValue("OriginalCard", LuaWrappers.Card(card));
		}

		/// <summary>
		/// Returns the non-localized Description, whereas GetCallbackOwnerName returns the
		/// localized one; both give "" when there is no owner.
		/// </summary>
		public static string GetCallbackOwnerDefaultName() {
			if (callbackOwner == null) {
				return "";
			}
			return callbackOwner.Description;
		}

		public static string GetCallbackOwnerName() {
			if (callbackOwner == null) {
				return "";
			}
			return callbackOwner.LocalizedDescription;
		}

		public static Card GetOriginalCard() {
			return (callbackOwner as CardModifier)?.card;
		}

		/// <summary>
		/// Picks the first available source in priority order: the ability currently run by
		/// LuaWrappers, then callbackOwner, then the card CombatManager reports as current. Returns
		/// null if none of them exists.
		/// </summary>
		public static IModifierSource GetCurrentSource() {
			IModifierSource source = null;
			if (LuaWrappers.GetCurrentAbility() != null) {
				source = LuaWrappers.GetCurrentAbility();
			}
			if (source == null && callbackOwner != null) {
				source = callbackOwner;
			}
			if (source == null) {
				Card card = CombatManager.Instance.GetCurrentCard();
				if (card != null) {
					source = card;
				}
			}
			return source;
		}

		/// <summary>
		/// Uses the same priority as GetCurrentSource, but also falls through when a candidate's
		/// name is null or empty. The result is never null; it is "" when nothing supplies a name.
		/// </summary>
		public static string GetCurrentSourceName() {
			string sourceName = null;
			if (LuaWrappers.GetCurrentAbility() != null) {
				sourceName = LuaWrappers.GetCurrentAbility().LocalizedName;
			}
			if (string.IsNullOrEmpty(sourceName) && callbackOwner != null) {
				sourceName = callbackOwner.LocalizedDescription;
			}
			if (string.IsNullOrEmpty(sourceName)) {
				Card card = CombatManager.Instance.GetCurrentCard();
				if (card != null) {
					sourceName = card.LocalizedName;
				}
			}
			if (sourceName == null) {
				sourceName = "";
			}
			return sourceName;
		}

		/// <summary>
		/// Ends the running card action, passing the script's boolean on as the success flag to
		/// CombatManager.CardFinished.
		/// </summary>
		static LuaValue EndAction(LuaValue[] args) {
			if (!LuaWrappers.CheckArguments("LuaCombat", "EndAction", false, args, typeof(LuaBoolean))) {
				return LuaNil.Nil;
			}

			LuaBoolean success = args[0] as LuaBoolean;

			if (success == null) {
				Debug.LogError("LuaCombat: Invalid parameter for EndAction(), expected boolean");
				return LuaNil.Nil;
			}

			CombatManager.Instance.CardFinished(success.BoolValue);

			return LuaNil.Nil;
		}

		/// <summary>
		/// The argument is optional: if it is missing or not a number, CardType.None is queued. A
		/// fractional number is truncated by the int cast, so 2.7 becomes 2.
		/// </summary>
		static LuaValue QueueAction(LuaValue[] args) {
			CardType cardType = CardType.None;
			if (args.Length > 0) {
				LuaNumber numCardType = args[0] as LuaNumber;
				if (numCardType != null) {
					cardType = (CardType)((int)numCardType.Number);
				}
			}
			CombatManager.Instance.CardQueued(cardType);
			return LuaNil.Nil;
		}

		static LuaValue GetRoundNumber(LuaValue[] args) {
			return new LuaNumber(CombatManager.Instance.CurrentRound);
		}

		/// <summary>
		/// Takes an optional predicate that is called with each wrapped unit. A predicate that
		/// returns a non-boolean logs an error and that unit is left out. Returns nil rather than
		/// an empty table when nothing matches, so scripts must check for nil before iterating.
		/// </summary>
		static LuaValue GetUnits(LuaValue[] args) {
			var units = CombatManager.Instance.Units;

			LuaFunction compareFunc = null;
			if (args.Length > 0) {
				if (args[0] is LuaFunction) {
					compareFunc = (LuaFunction)args[0];
				} else {
					Debug.LogError("LuaCombat: Invalid parameter for GetUnits(), expected function");
					return LuaNil.Nil;
				}
			}

			var matches = new LuaTable();
			foreach (var unit in units) {
				bool addValue = true;
				if (compareFunc != null) {
					var ret = compareFunc.Invoke(new LuaValue[] { LuaWrappers.Unit(unit) });
					if (!(ret is LuaBoolean)) {
						Debug.LogError("LuaCombat: Invalid return value from GetUnits() predicate, expected boolean");
						continue;
					}
					addValue = ret.GetBooleanValue();
				}

				if (addValue) {
					matches.AddValue(LuaWrappers.Unit(unit));
				}
			}

			if (matches.Length > 0) {
				return matches;
			} else {
				return LuaNil.Nil;
			}
		}

		/// <summary>
		/// Unlike GetUnits, this always returns a table, which is empty when the turn order is
		/// empty.
		/// </summary>
		static LuaValue GetTurnOrder(LuaValue[] args) {
			var turnOrder = CombatManager.Instance.TurnOrder;
			var table = new LuaTable();
			foreach (var unit in turnOrder) {
				table.AddValue(LuaWrappers.Unit(unit));
			}
			return table;
		}

		static LuaValue GetAdjacentUnits(LuaValue[] args) {
			if (!LuaWrappers.CheckArguments("LuaCombat", "GetAdjacentUnits", false, args, typeof(CombatUnit), typeof(LuaNumber))) {
				return LuaNil.Nil;
			}

			CombatUnit unit = (args[0] as LuaUserdata)?.Value as CombatUnit;
			int range = (int)(args[1] as LuaNumber).Number;

			var adjacent = CombatManager.Instance.Battlefield.GetAdjacentUnits(unit, range);
			var table = new LuaTable();
			foreach (var u in adjacent) {
				table.AddValue(LuaWrappers.Unit(u));
			}
			return table;
		}

		/// <summary>
		/// The second argument is a 1-based position the unit is moved in front of. Moving a unit
		/// to a later slot shifts the insert index down by one to account for its own removal. With
		/// order [A,B,C,D], moving B to 4 gives moveBefore 3, reduced to 2, which yields [A,C,B,D].
		/// Moving D to 2 gives index 1, which yields [A,D,B,C].
		/// </summary>
		static LuaValue MoveUnit(LuaValue[] args) {
			if (!LuaWrappers.CheckArguments("LuaCombat", "MoveUnit", false, args, typeof(CombatUnit), typeof(LuaNumber))) {
				return LuaNil.Nil;
			}

			CombatUnit unit = args[0].Value as CombatUnit;
			List<CombatUnit> turnOrder = CombatManager.Instance.TurnOrder;
			int unitIndex = turnOrder.IndexOf(unit);
			//Can not move the unit if it does not exist on this round or is at the start of list.
			if (unitIndex < 1) {
				Debug.Log("MoveUnit tried to move a unit that either didn't exist on the current turn or was the first unit: " + unit.Name);
				return LuaNil.Nil;
			}
			int moveBefore = (int)((LuaNumber)args[1]).Number - 1;
			if (moveBefore > unitIndex) {
				moveBefore--;
			}
			turnOrder.RemoveAt(unitIndex);
			turnOrder.Insert(moveBefore, unit);
			// Runs after the list is edited directly, so the manager can re-process the new order.
			CombatManager.Instance.TurnOrderNeedsSorting();
			return LuaNil.Nil;
		}

		/// <summary>
		/// Always uses the current unit as the summoner. The error code from CombatManager is
		/// discarded, so scripts only see true when the manager returns a non-null result.
		/// </summary>
		static LuaValue CanSummonUnit(LuaValue[] args) {
			if (!LuaWrappers.CheckArguments("LuaCombat", "CanSummonUnit", false, args, typeof(LuaString), typeof(LuaNumber), typeof(LuaNumber), typeof(LuaNumber))) {
				return LuaNil.Nil;
			}

			string unitName = (args[0] as LuaString).ToString();
			int row = (int)(args[1] as LuaNumber).Number;
			int column = (int)(args[2] as LuaNumber).Number;
			int team = (int)(args[3] as LuaNumber).Number;
			int errorMessage;
			return LuaBoolean.From(CombatManager.Instance.CanSummonUnit(unitName, _currentUnit, row, column, team, out errorMessage) != null);
		}

		/// <summary>
		/// The optional 5th to 7th arguments are positional (default false), duration (default 0,
		/// read only when it is a number) and a summoner unit. The summoner falls back to the
		/// current unit when that argument is absent or is not a CombatUnit. Returns a table of
		/// every unit the manager reports as summoned.
		/// </summary>
		static LuaValue SummonUnit(LuaValue[] args) {
			if (!LuaWrappers.CheckArguments("LuaCombat", "SummonUnit", false, args, typeof(LuaString), typeof(LuaNumber), typeof(LuaNumber), typeof(LuaNumber))) {
				return LuaNil.Nil;
			}

			string unitName = (args[0] as LuaString).ToString();
			int row = (int)(args[1] as LuaNumber).Number;
			int column = (int)(args[2] as LuaNumber).Number;
			int team = (int)(args[3] as LuaNumber).Number;
			bool positional = false;
			if (args.Length > 4) {
				positional = args[4].GetBooleanValue();
			}
			int duration = 0;
			if (args.Length > 5) {
				if (args[5] is LuaNumber) {
					duration = (int)(args[5] as LuaNumber).Number;
				}
			}

			CombatUnit summoner = _currentUnit;
			if (args.Length > 6) {
				if (args[6] is LuaUserdata) {
					CombatUnit summonerObj = (args[6].Value as CombatUnit);
					if (summonerObj != null) {
						summoner = summonerObj;
					}
				}
			}

			var summoned = CombatManager.Instance.SummonUnit(unitName, summoner, row, column, team, positional, duration);
			var table = new LuaTable();
			foreach (var u in summoned) {
				var tblUnit = LuaWrappers.Unit(u);
				table.AddValue(tblUnit);
			}
			return table;
		}

		static LuaValue ReplaceUnit(LuaValue[] args) {
			if (!LuaWrappers.CheckArguments("LuaCombat", "ReplaceUnit", false, args, typeof(CombatUnit), typeof(LuaString))) {
				return LuaNil.Nil;
			}
			CombatUnit unitToReplace = args[0].Value as CombatUnit;
			string unitName = ((LuaString)args[1]).Text;
			CombatManager.Instance.ReplaceUnit(unitToReplace, unitName);
			return LuaNil.Nil;
		}

		/// <summary>
		/// The optional 5th argument sets positional. Returns true only when CreateCover gives back
		/// a non-null cover.
		/// </summary>
		static LuaValue SummonCover(LuaValue[] args) {
			if (!LuaWrappers.CheckArguments("LuaCombat", "SummonCover", false, args, typeof(CombatUnit), typeof(LuaString), typeof(LuaNumber), typeof(LuaFunction))) {
				return LuaNil.Nil;
			}

			CombatUnit unit = ((args[0] as LuaUserdata)?.Value) as CombatUnit;
			string coverName = (args[1] as LuaString).Text;
			int duration = (int)(args[2] as LuaNumber).Number;
			LuaFunction invalidCallback = args[3] as LuaFunction;
			bool positional = false;
			if (args.Length > 4) {
				positional = args[4].GetBooleanValue();
			}

			if (CombatManager.Instance.CreateCover(coverName, unit, duration, invalidCallback, positional) != null) {
				return LuaBoolean.True;
			}

			return LuaBoolean.False;
		}

		/// <summary>
		/// Does nothing when the carrier has no cover. Setting wide makes every other unit on the
		/// carrier's team that has no Summoner share the carrier's cover, and removes any different
		/// cover those units had before. Columns are then laid out again. Setting false only clears
		/// the flag and leaves the units sharing the cover as they are.
		/// </summary>
		static LuaValue SetWideCover(LuaValue[] args) {
			if (!LuaWrappers.CheckArguments("LuaCombat", "SetWideCover", false, args, typeof(CombatUnit), typeof(LuaBoolean))) {
				return LuaNil.Nil;
			}
			CombatUnit coverCarrier = ((args[0] as LuaUserdata)?.Value) as CombatUnit;
			bool wideCover = args[1].GetBooleanValue();
			if (coverCarrier.Cover == null) {
				return LuaNil.Nil;
			}
			coverCarrier.Cover.IsWide = wideCover;
			coverCarrier.Cover.Owner = coverCarrier;
			if (wideCover) {
				var unitsOnSide = CombatManager.Instance.Units.Where(u => u != coverCarrier && u.Team == coverCarrier.Team && u.Summoner == null);
				foreach (CombatUnit unitOnSide in unitsOnSide) {
					if (unitOnSide.Cover != null && unitOnSide.Cover != coverCarrier.Cover) {
						unitOnSide.Cover.Remove();
					}
					unitOnSide.Cover = coverCarrier.Cover;
				}
				CombatManager.Instance.Battlefield.LayoutColumns(false);
			}
			return LuaNil.Nil;
		}

		/// <summary>
		/// Adds defender to the target's Defenders collection; RemoveDefender below removes it from
		/// the same collection.
		/// </summary>
		static LuaValue AddDefender(LuaValue[] args) {
			if (!LuaWrappers.CheckArguments("LuaCombat", "AddDefender", false, args, typeof(CombatUnit), typeof(CombatUnit))) {
				return LuaNil.Nil;
			}

			CombatUnit target = ((args[0] as LuaUserdata)?.Value) as CombatUnit;
			CombatUnit defender = ((args[1] as LuaUserdata)?.Value) as CombatUnit;
			target.Defenders.Add(defender);
			return LuaNil.Nil;
		}

		static LuaValue RemoveDefender(LuaValue[] args) {
			if (!LuaWrappers.CheckArguments("LuaCombat", "RemoveDefender", false, args, typeof(CombatUnit), typeof(CombatUnit))) {
				return LuaNil.Nil;
			}

			CombatUnit target = ((args[0] as LuaUserdata)?.Value) as CombatUnit;
			CombatUnit defender = ((args[1] as LuaUserdata)?.Value) as CombatUnit;
			target.Defenders.Remove(defender);
			return LuaNil.Nil;
		}

		/// <summary>
		/// Skips CheckArguments. A nil, non-table or empty first argument clears the bonus attack
		/// stats.
		/// </summary>
		static LuaValue SetAttackStats(LuaValue[] args) {
			LuaTable table = args[0].Value as LuaTable;
			if (table == null || table.Length == 0) {
				CombatManager.Instance.SetBonusAttackStats(null);
				return LuaNil.Nil;
			}

			Stats[] attackStats = new Stats[table.Length];
			// Lua tables are 1-based, so C# index i reads element i+1. A table holding two stat
			// tables therefore yields a Stats array of two.
			for (int i = 0; i < table.Length; i++) {
				attackStats[i] = new Stats(null);
				attackStats[i].AddStats(LuaStats.ParseStatTable((LuaTable)table.GetValue(i + 1)));
			}

			CombatManager.Instance.SetBonusAttackStats(attackStats);
			return LuaNil.Nil;
		}

		/// <summary>
		/// Looks up the name exactly first, then falls back to the first card whose Name matches
		/// case-insensitively. The result is wrapped even when it is null.
		/// </summary>
		static LuaValue CreateCard(LuaValue[] args) {
			if (!LuaWrappers.CheckArguments("LuaCombat", "CreateCard", false, args, typeof(LuaString))) {
				return LuaNil.Nil;
			}
			string name = ((LuaString)args[0]).Text;
			Card newCard = Database.Instance.GetEntry<Card>(name);
			if (newCard == null) {
				 newCard = Database.Instance.GetEntries<Card>().FirstOrDefault(c => c.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
			}
			// Owner and Source are set only when the optional second argument is a unit. Source
			// then becomes the ability currently being run, which may be null.
			if (newCard != null && args.Length > 1) {
				CombatUnit owner = args[1].Value as CombatUnit;
				if (owner != null) {
					newCard.Owner = owner;
					newCard.Source = LuaWrappers.GetCurrentAbility();
				}
			}
			return LuaWrappers.Card(newCard);
		}

		static LuaValue SetCallbackUnit(LuaValue[] args) {
			if (!LuaWrappers.CheckArguments("LuaCombat", "SetCallbackUnit", false, args, typeof(CombatUnit))) {
				return LuaNil.Nil;
			}

			CombatUnit unit = ((args[0] as LuaUserdata)?.Value) as CombatUnit;
			// Replaces the callback owner with a generic modifier named after the unit's display
			// name. This makes OriginalCard a wrapped null, since the new owner is not a
			// CardModifier.
			SetCallbackOwner(new GenericCallbackModifier() { LocalizedDescription = unit.DisplayName });
			return LuaNil.Nil;
		}

		private static LuaTable _combatTable;
		private static CombatUnit _currentUnit;
		private static Card _currentCard;
		/// <summary>
		/// Written by SetCallbackOwner and read by the owner-name getters, GetOriginalCard and the
		/// current-source lookups.
		/// </summary>
		public static IModifierSource callbackOwner;
	}
}
