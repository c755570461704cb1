/*
 * Exposes a CombatUI table to Lua scripts. Its functions let scripts ask for unit, card and list
 * choices, show popups, prompts and status lines, and queue text, animations, tags and sounds for
 * the next comic panel. Create must run first: it registers each function on a new table and
 * publishes that table, plus a SceneType enum table, into the given environment. The selection
 * functions mark the current combat action as asynchronous and return nil at once. The result
 * reaches Lua later through a callback, either straight away when no choice is needed (one target,
 * a confused unit) or from a UI event. Static fields hold the callbacks of the current selection
 * so they can be detached or re-invoked later, and each new request overwrites them.
 */
using Language.Lua;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Derelicts
{
	public static class LuaCombatUI
	{
		/// <summary>
		/// The table handed to Lua as the CombatUI global; it is rebuilt on each Create call.
		/// </summary>
		static LuaTable _combatUITable;

		// Maintain the click callbacks as member variables since we need to unsubscribe when done
		static Action<int> _handPanelCallback;
		/// <summary>
		/// Set by SelectCard together with the hand panel callback. A later SelectCard call
		/// overwrites both, so OnCardSelected can only detach the most recent pair.
		/// </summary>
		static Action _cancelCallback;

		/// <summary>
		/// Optional Lua function taken from SelectUnit's third argument and called by
		/// OnSelectionChanged with the units currently selected. It is cleared at the start of each
		/// SelectUnit call and again when a selector result arrives.
		/// </summary>
		static LuaFunction _targetChangeCallback;

		/// <summary>
		/// Registers fifteen functions, each mapped to a static method below that takes the Lua
		/// argument array, then stores the table and the SceneType enum table in the environment
		/// under fixed global names.
		/// </summary>
		public static void Create(LuaTable environment)
		{
			// Create the CombatUI table and define functions
			_combatUITable = new LuaTable();

			// The metatable is attached empty; nothing is set on it here.
			LuaTable myMetaTable = new LuaTable();
			_combatUITable.Register("SelectUnit", new LuaFunc(SelectUnit));
			_combatUITable.Register("SelectCard", new LuaFunc(SelectCard));
			_combatUITable.Register("SelectCards", new LuaFunc(SelectCards));
			_combatUITable.Register("ShowPopup", new LuaFunc(ShowPopup));
			_combatUITable.Register("ShowPrompt", new LuaFunc(ShowPrompt));
			_combatUITable.Register("ShowEnemyCards", new LuaFunc(ShowEnemyCards));
			_combatUITable.Register("AddStatusText", new LuaFunc(AddStatusText));
			_combatUITable.Register("UpdateStatusText", new LuaFunc(UpdateStatusText));
			_combatUITable.Register("RemoveStatusText", new LuaFunc(RemoveStatusText));
			_combatUITable.Register("AddPanelText", new LuaFunc(AddPanelText));
			_combatUITable.Register("ShowComicPanel", new LuaFunc(ShowComicPanel));
			_combatUITable.Register("ShowListBox", new LuaFunc(ShowListBox));
			_combatUITable.Register("SetNextPanelAnimations", new LuaFunc(SetNextPanelAnimations));
			_combatUITable.Register("AddEffectTags", new LuaFunc(AddEffectTags));
			_combatUITable.Register("SetNextPanelSounds", new LuaFunc(SetNextPanelSounds));

			_combatUITable.MetaTable = myMetaTable;

			// Create enums
			LuaTable enumTable = LuaCombat.CreateEnumTable(typeof(ComicSceneDirector.SceneType));
			// assign them to the global environment
			environment.SetNameValue("SceneType", enumTable);

			// Store it in the global environment
			environment.SetNameValue("CombatUI", _combatUITable);
		}

		/// <summary>
		/// Arguments are a callback, an optional params table and an optional change callback. The
		/// callback gets (true, unit) or (true, table of units) at once when the controller
		/// supplies targets; otherwise it gets (isValid, unit or table) from the selector UI. The
		/// function itself always returns nil.
		/// </summary>
		static LuaValue SelectUnit(LuaValue[] args)
		{
			// A bad callback or params table is logged and returns before SetAsyncAction, so no
			// asynchronous action is started for a rejected call.
			LuaFunction callback = args[0] as LuaFunction;
			if (callback == null)
			{
				Debug.LogError("LuaCombatUI: Invalid argument for SelectUnit(), expected function");
				return LuaNil.Nil;
			}

			// Becomes true when params contain adjacent greater than zero, e.g. {adjacent = 1}. It
			// stops the one-target shortcut below, so even a single target is delivered inside a
			// table.
			bool adjacentAndFront = false;
			Dictionary<string, object> selectionParams = null;

			// Check for additional params
			if (args.Length > 1)
			{
				LuaTable paramTable = args[1] as LuaTable;
				if (paramTable == null)
				{
					Debug.LogError("LuaCombatUI: Invalid type for SelectUnit() params, expected table");
					return LuaNil.Nil;
				}

				selectionParams = ParseSelectionArgs(paramTable);
				// The int cast matches ParseSelectionArgs, which stores adjacent as an int.
				if (selectionParams != null && selectionParams.ContainsKey("adjacent") && (int)selectionParams["adjacent"] > 0)
				{
					adjacentAndFront = true;
				}
			}



			// Get the possible targets, and if there's only one we don't need to ask, just choose that!
			CombatManager.Instance.SetAsyncAction();

			// Cleared before the optional third argument is read, so a callback from an earlier
			// SelectUnit call cannot fire for this one. A third argument that is not a function
			// also leaves it null.
			_targetChangeCallback = null;
			if (args.Length > 2)
			{
				_targetChangeCallback = args[2] as LuaFunction;
			}

			// When the current unit's controller supplies its own targets (non-null), no selector
			// UI is shown. The list, after defender redirection, goes to the selector and the
			// callback runs synchronously before this function returns.
			List<CombatUnit> possibleTargets = CombatManager.Instance.GetCurrentUnit().Controller.GetCardTargets();
			if (possibleTargets != null)
			{
				possibleTargets = ApplyDefendersToTargetList(possibleTargets);
				CombatUIManager.Instance.SetSelectorTargets(possibleTargets);

				List<CombatUnit> selectedUnits = new List<CombatUnit>();
				// Example: one target with no adjacent flag gives (true, unit); two targets, or
				// one target with adjacent = 1, give (true, {unit1, unit2}). In both cases the
				// change callback receives the same units first.
				if (possibleTargets.Count == 1 && !adjacentAndFront)
				{
					selectedUnits.Add(possibleTargets[0]);
					OnSelectionChanged(selectedUnits);
					callback.Invoke(new LuaValue[] { LuaBoolean.True, LuaWrappers.Unit(possibleTargets[0]) });
				}
				else
				{
					// Present the possible targets as a table
					LuaTable unitTable = new LuaTable();
					foreach (CombatUnit unit in possibleTargets)
					{
						selectedUnits.Add(unit);
						unitTable.AddValue(LuaWrappers.Unit(unit));
					}
					OnSelectionChanged(selectedUnits);
					callback.Invoke(new LuaValue[] { LuaBoolean.True, unitTable });
				}

				return LuaNil.Nil;
			}



			// Otherwise the player picks through CombatUIManager. The adjacent form asks for
			// several units and answers with a table; the plain form answers with one unit.
			if (selectionParams != null && selectionParams.ContainsKey("adjacent") && (int)selectionParams["adjacent"] > 0)
            {
				CombatUIManager.Instance.SelectUnits(delegate (TargetSelectorResult result)
				{
					// The change callback is dropped once a result arrives, so later selection
					// changes do not reach Lua for this request.
					_targetChangeCallback = null;
					List<CombatUnit> units = ApplyDefendersToTargetList(result.units);

					LuaTable unitTable = new LuaTable();
					foreach (CombatUnit unit in units)
					{
						unitTable.AddValue(LuaWrappers.Unit(unit));
					}

					// Redirection can shorten the list, because several targets may resolve to the
					// same defender.
					callback.Invoke(new LuaValue[] { LuaBoolean.From(result.isValid), unitTable });
				}, selectionParams);
			}
			else
			{
				CombatUIManager.Instance.SelectUnit(delegate (TargetSelectorResult result)
				{
					_targetChangeCallback = null;
					CombatUnit newTarget = null;
					if (result.isValid)
					{
						// Only the first entry of the redirected list is used; if the picked unit
						// has defenders, a random defender takes its place.
						newTarget = ApplyDefendersToTargetList(result.units)[0];
					}
					// On an invalid result the second callback argument is null rather than a
					// unit.
					LuaValue unit = result.isValid ? LuaWrappers.Unit(newTarget) : null;
					callback.Invoke(new LuaValue[] { LuaBoolean.From(result.isValid), unit });
				}, selectionParams);
			}


			return LuaNil.Nil;
		}

		/// <summary>
		/// Copies the keys team, adjacent, units, minions and filter into a dictionary and ignores
		/// all other keys. Numbers are truncated to int, and booleans and functions are kept as
		/// they are. Each key must be a string and each value the expected Lua type, because they
		/// are cast directly. Example: {team = 2.7, units = true} gives team = 2, units = true.
		/// </summary>
		static Dictionary<string, object> ParseSelectionArgs(LuaTable paramTable)
		{
			Dictionary<string, object> selectionParams = new Dictionary<string, object>();

			foreach (KeyValuePair<LuaValue, LuaValue> entry in paramTable.KeyValuePairs)
			{
				string key = ((LuaString)entry.Key).Text;
				// Since we have no way of know whether a key exists without checking opening the whole table, and since SelectUnit would have to
				// check all these possibilities anyway, we just pass the whole table which can be checked for certain values
				switch (key)
				{
					case "team":
						selectionParams.Add("team", (int)((LuaNumber)entry.Value).Number);
						break;
					case "adjacent":
						selectionParams.Add("adjacent", (int)((LuaNumber)entry.Value).Number);
						break;
					case "units":
						selectionParams.Add("units", ((LuaBoolean)entry.Value).BoolValue);
						break;
					case "minions":
						selectionParams.Add("minions", ((LuaBoolean)entry.Value).BoolValue);
						break;
					case "filter":
						selectionParams.Add("filter", (LuaFunction)entry.Value);
						break;
					default:
						break;
				}

			}

			return selectionParams;
		}

		/// <summary>
		/// Builds a new list in the original order. Each target with defenders is replaced by one
		/// of them, picked uniformly (the int Random.Range excludes its upper bound), and a
		/// defender is added only once. Targets without defenders are kept as they are. Example: A
		/// (defenders X, Y) and B (none) may give [Y, B].
		/// </summary>
		static List<CombatUnit> ApplyDefendersToTargetList(List<CombatUnit> targets)
        {
			List<CombatUnit> newTargetList = new List<CombatUnit>();
			foreach(CombatUnit oldTarget in targets)
            {
				// If there are defenders, pick one and ignore the original target
				if (oldTarget.Defenders.Count > 0)
				{
					int index = UnityEngine.Random.Range(0, oldTarget.Defenders.Count);
					CombatUnit finalTarget = oldTarget.Defenders[index];

					// Add it to the new list (if we didn't already add it)
					if (!newTargetList.Contains(finalTarget))
					{
						newTargetList.Add(finalTarget);
					}
				}
				else
				{
					// Otherwise, it stays in the list
					newTargetList.Add(oldTarget);
				}
			}
			return newTargetList;
		}

		/// <summary>
		/// Forwards a selection change to the change callback registered by SelectUnit and does
		/// nothing when none is set. A null list calls it with no arguments; otherwise it receives
		/// one table of wrapped units, which may be empty.
		/// </summary>
		public static void OnSelectionChanged(List<CombatUnit> units)
        {
			// Hack to note if selection changes
			if (_targetChangeCallback != null)
            {
				if (units == null)
                {
					_targetChangeCallback.Invoke(new LuaValue[0]);
                }
                else
                {
					LuaTable unitTable = new LuaTable();
					foreach (CombatUnit unit in units)
					{
						unitTable.AddValue(LuaWrappers.Unit(unit));
					}
					_targetChangeCallback.Invoke(new LuaValue[] { unitTable });
				}
			}
        }

		/// <summary>
		/// Asks for one card from the current unit's hand. An unconfused unit chooses on the hand
		/// panel, and cancelling reports index -1; a confused unit gets a random card at once.
		/// OnCardSelected delivers (true, index, card) or (false, -1, nil).
		/// </summary>
		static LuaValue SelectCard(LuaValue[] args)
		{
			LuaFunction callback = args[0] as LuaFunction;
			if (callback == null)
			{
				Debug.LogError("LuaCombatUI: Invalid argument for SelectCard(), expected function");
				return LuaNil.Nil;
			}

			CombatManager.Instance.SetAsyncAction();

			// If the unit is a player, ask them
			IModifierSource owner = LuaCombat.callbackOwner;
			// A Confusion of 0 takes the interactive path, which reaches the hand panel through
			// the controller cast as PlayerUnitController.
			if (CombatManager.Instance.GetCurrentUnit().Stats[StatType.Confusion] == 0)
			{
				HandPanel panel = (CombatManager.Instance.GetCurrentUnit().Controller as PlayerUnitController).HandPanel;
				// Picking and cancelling both route through OnCardSelected, which detaches both
				// handlers, so whichever event fires first ends the request.
				_handPanelCallback = delegate (int index)
				{
					OnCardSelected(index, callback, owner);
				};

				_cancelCallback = delegate ()
				{
					OnCardSelected(-1, callback, owner);
				};

				panel.OnCardSelected += _handPanelCallback;
				CombatUIManager.Instance.OnCancelPressed += _cancelCallback;
			}
			else
			{
				// The unit is confused, just pick a random card
				Hand hand = CombatManager.Instance.GetCurrentUnit().Hand;
				// With an empty hand this passes -1, which OnCardSelected treats as no selection.
				OnCardSelected(hand.Cards.Count > 0 ? UnityEngine.Random.Range(0, hand.Cards.Count) : -1, callback, owner);
			}

			// Always return nil, because the reovery is asynchronous
			return LuaNil.Nil;
		}


		/// <summary>
		/// Arguments are a table of card userdata, a count to pick, a callback and an optional
		/// prompt string. An unconfused unit chooses through CombatUIManager.SelectCards. A
		/// confused unit gets one random card from the given list, whatever count was requested.
		/// The callback receives (isValid, table of cards) through OnCardsSelected.
		/// </summary>
		static LuaValue SelectCards(LuaValue[] args)
		{
			if (!LuaWrappers.CheckArguments("LuaCombatUI", "SelectCards", false, args, typeof(LuaTable), typeof(LuaNumber), typeof(LuaFunction)))
			{
				return LuaNil.Nil;
			}

			CombatManager.Instance.SetAsyncAction();

			// Convert the cards to a list
			LuaTable cardTable = args[0] as LuaTable;
			// Lua tables are 1-based, so element i + 1 fills array slot i; each element must be
			// userdata wrapping a Card.
			Card[] cards = new Card[cardTable.Length];
			for (int i = 0; i < cardTable.Length; i++)
			{
				LuaUserdata card = cardTable.GetValue(i + 1) as LuaUserdata;
				cards[i] = card.Value as Card;
			}
			
			int numberOfCardsToPick = Stats.RoundToInt((float)((LuaNumber)args[1]).Number);
			LuaFunction callback = args[2] as LuaFunction;
			IModifierSource owner = LuaCombat.callbackOwner;

			// The current source name and the optional fourth-argument prompt go to the selector
			// UI; a fourth argument that is not a string is ignored.
			string name = LuaCombat.GetCurrentSourceName();
			string customPrompt = null;
			if (args.Length > 3 && args[3] is LuaString)
			{
				customPrompt = ((LuaString)args[3]).Text;
			}


			if (CombatManager.Instance.GetCurrentUnit().Stats[StatType.Confusion] == 0)
			{
				CombatUIManager.Instance.SelectCards(cards, numberOfCardsToPick, name, customPrompt, delegate (bool isValid, List<Card> picked) {
					OnCardsSelected(isValid, picked, callback, owner);
				}, true);
			}
			else
			{
				// The unit is confused, just pick a random card
				List<Card> confusedCards = new List<Card>();
				
				// It might not have enough cards in their hand
				if (cards.Length != 0)
                {
					// With an empty list nothing is added, and OnCardsSelected then marks the
					// result invalid.
					confusedCards.Add(cards[UnityEngine.Random.Range(0, cards.Length)]);
				}

				OnCardsSelected(true, confusedCards, callback, owner);
			}

			// Always return nil, because the reovery is asynchronous
			return LuaNil.Nil;
		}


		/// <summary>
		/// Finishes a SelectCard request. It detaches both handlers, installs the owner captured at
		/// request time for the duration of the Lua callback, then restores the previous owner.
		/// Index -1 means cancelled or no card; any other index is read from the current unit's
		/// hand, so it must still be in range when the event fires.
		/// </summary>
		static void OnCardSelected(int index, LuaFunction callback, IModifierSource originalCallbackOwner)
		{
			// Don't keep listening to the events anymore
			(CombatManager.Instance.GetCurrentUnit().Controller as PlayerUnitController).HandPanel.OnCardSelected -= _handPanelCallback;
			CombatUIManager.Instance.OnCancelPressed -= _cancelCallback;

			IModifierSource tempOwner = LuaCombat.callbackOwner; // probably null anyway
			LuaCombat.SetCallbackOwner(originalCallbackOwner);

			if (index != -1)
			{
				callback.Invoke(new LuaValue[] { LuaBoolean.True, new LuaNumber(index), LuaWrappers.Card(CombatManager.Instance.GetCurrentUnit().Hand[index]) });
			}
			else
			{
				// The cancel case still passes the index, so Lua sees -1 as the second value.
				callback.Invoke(new LuaValue[] { LuaBoolean.False, new LuaNumber(index), LuaNil.Nil });
			}

			LuaCombat.SetCallbackOwner(tempOwner);
		}


		/// <summary>
		/// Finishes a SelectCards request. A null or empty list forces isValid to false, and an
		/// invalid result yields an empty table even if cards were given. Example: (true, []) gives
		/// (false, {}), and (true, [c1, c2]) gives (true, {c1, c2}). The callback owner is swapped
		/// in and restored around the call, as in OnCardSelected.
		/// </summary>
		static void OnCardsSelected(bool isValid, List<Card> cards, LuaFunction callback, IModifierSource originalCallbackOwner)
		{
			LuaTable selectedCards = new LuaTable();

			if (cards == null || cards.Count == 0)
			{
				isValid = false;
			}

			if (isValid)
			{
				for (int i = 0; i < cards.Count; i++)
				{
					selectedCards.AddValue(LuaWrappers.Card(cards[i]));
				}
			}

			IModifierSource tempOwner = LuaCombat.callbackOwner; // probably null anyway
			LuaCombat.SetCallbackOwner(originalCallbackOwner);

			callback.Invoke(new LuaValue[] { LuaBoolean.From(isValid), selectedCards });
			LuaCombat.SetCallbackOwner(tempOwner);
		}


		/// <summary>
		/// Shows floating text over a unit. Arguments are the unit, the text and an optional colour
		/// as a hex string, which must be a string when given; the default is a light grey with
		/// each channel at 0.76.
		/// </summary>
		static LuaValue ShowPopup(LuaValue[] args)
		{
			if (!LuaWrappers.CheckArguments("LuaCombatUI", "ShowPopup", false, args, typeof(CombatUnit), typeof(LuaString)))
			{
				return LuaNil.Nil;
			}

			CombatUnit unit = args[0].Value as CombatUnit;
			string text = ((LuaString)args[1]).Text;
			Color color = new Color(0.76f, 0.76f, 0.76f);

			if (args.Length > 2)
			{
				color = HexRGB.Color(((LuaString)args[2]).Text);
			}
			unit.View.ShowTextPopup(text, color);

			return LuaNil.Nil;
		}

		/// <summary>
		/// Sets the card prompt text; when CheckArguments fails, nothing is changed.
		/// </summary>
		static LuaValue ShowPrompt(LuaValue[] args)
		{
			if (!LuaWrappers.CheckArguments("LuaCombatUI", "ShowPrompt", false, args, typeof(LuaString)))
			{
				return LuaNil.Nil;
			}

			string text = ((LuaString)args[0]).Text;

			CombatUIManager.Instance.SetCardPrompt(text);

			return LuaNil.Nil;
		}


		/// <summary>
		/// Toggles the display of enemy cards from a single boolean argument.
		/// </summary>
		static LuaValue ShowEnemyCards(LuaValue[] args)
		{
			if (!LuaWrappers.CheckArguments("LuaCombatUI", "ShowEnemyCards", false, args, typeof(LuaBoolean)))
			{
				return LuaNil.Nil;
			}

			bool show = args[0].GetBooleanValue();

			CombatUIManager.Instance.ShowEnemyCards(show);


			return LuaNil.Nil;
		}


		/// <summary>
		/// Returns the index given by CombatUIManager.AddStatusText; scripts pass it to
		/// UpdateStatusText and RemoveStatusText to address the same line.
		/// </summary>
		static LuaValue AddStatusText(LuaValue[] args)
		{
			if (!LuaWrappers.CheckArguments("LuaCombatUI", "AddStatusText", false, args, typeof(LuaString)))
			{
				return LuaNil.Nil;
			}

			string text = ((LuaString)args[0]).Text;

			int index = CombatUIManager.Instance.AddStatusText(text);

			return new LuaNumber(index);
		}


		static LuaValue UpdateStatusText(LuaValue[] args)
		{
			if (!LuaWrappers.CheckArguments("LuaCombatUI", "UpdateStatusText", false, args, typeof(LuaNumber), typeof(LuaString)))
			{
				return LuaNil.Nil;
			}

			// The Lua number is truncated to int, so 2.9 addresses index 2; it should be a value
			// that AddStatusText returned.
			int index = (int)((LuaNumber)args[0]).Number;
			string text = ((LuaString)args[1]).Text;

			CombatUIManager.Instance.UpdateStatusText(index, text);

			return LuaNil.Nil;
		}

		static LuaValue RemoveStatusText(LuaValue[] args)
		{
			if (!LuaWrappers.CheckArguments("LuaCombatUI", "RemoveStatusText", false, args, typeof(LuaNumber)))
			{
				return LuaNil.Nil;
			}

			int index = (int)((LuaNumber)args[0]).Number;
			CombatUIManager.Instance.RemoveStatusText(index);

			return LuaNil.Nil;
		}


		/// <summary>
		/// Queues extra popup text for a unit on the next comic panel rather than showing it now.
		/// Only the unit is type-checked. The second argument may be a string, a number converted
		/// with Stats.RoundToInt (5.0 gives "5"), or anything else, which leaves the text empty.
		/// The default colour is red, and an optional hex string replaces it.
		/// </summary>
		static LuaValue AddPanelText(LuaValue[] args)
		{
			if (!LuaWrappers.CheckArguments("LuaCombatUI", "AddPanelText", false, args, typeof(CombatUnit)))
			{
				return LuaNil.Nil;
			}

            CombatUnit unit = (CombatUnit)args[0].Value;
            String text = "";
            if (args[1] is LuaString)
            {
                text = ((LuaString)args[1]).Text;
            }
            else if (args[1] is LuaNumber)
            {
                text = Stats.RoundToInt((float)((LuaNumber)args[1]).Number).ToString();
            }
			
			Color color = Color.red;
			if (args.Length > 2)
			{
                color = HexRGB.Color(((LuaString)args[2]).Text);
			}
			ComicSceneDirector.ExtraPopupText extraText = new ComicSceneDirector.ExtraPopupText();
            extraText.unit = unit;
            extraText.text = text;
			extraText.color = color;
            // ExtraPopups accumulates, so several calls made before a panel queue several texts.
            ComicSceneDirector.Instance.ExtraPopups.Add(extraText);
    
			return LuaNil.Nil;
		}

		/// <summary>
		/// Four or more arguments select the full form: attacker, one defender or a table of
		/// defenders, a scene type number and an exit callback. Fewer arguments go to
		/// ShowSimpleComicPanel. The action is marked asynchronous and an animation block is
		/// started before the scene, and the exit callback receives a single nil when the scene
		/// ends.
		/// </summary>
		static LuaValue ShowComicPanel(LuaValue[] args)
        {
			if (args.Length > 3)
			{
				CombatUnit attacker = args[0].Value as CombatUnit;
				List<CombatUnit> defenders = new List<CombatUnit>();
                // A single userdata becomes a one-element defender list; otherwise the argument is
                // read as a list table, and entries that are not units are skipped.
                if (args[1] is LuaUserdata)
                {
					defenders.Add(args[1].Value as CombatUnit);
				}
				else
				{
					foreach(LuaValue item in (args[1] as LuaTable).ListValues)
					{
						CombatUnit defender = item.Value as CombatUnit;
						if (defender != null)
                        {
							defenders.Add(defender);
                        }
					}
				}
				CombatManager.Instance.SetAsyncAction();

				// The number is truncated to int and then cast to SceneType by its integer value.
				ComicSceneDirector.SceneType size = (ComicSceneDirector.SceneType)(int)((LuaNumber)args[2]).Number;
				LuaFunction exitCallback = args[3] as LuaFunction;
				
				AnimationManager.Instance.StartAnimationBlock();
  
				ComicSceneDirector.Instance.ShowBuffScene(CombatManager.Instance.GetCurrentCard(), attacker, defenders.ToArray(), size, () => { exitCallback.Invoke(new LuaValue[] { LuaNil.Nil }); });

				return LuaNil.Nil;
			}
			else
            {
				return ShowSimpleComicPanel(args);
			}
		}

		/// <summary>
		/// Arguments are a defender unit, an exit callback and an optional scene type number, which
		/// defaults to SmallMedium. An invalid unit is logged and returns before the action is
		/// marked asynchronous.
		/// </summary>
		static LuaValue ShowSimpleComicPanel(LuaValue[] args)
        {
			CombatUnit defender = args[0].Value as CombatUnit;
			if (defender == null)
            {
				Debug.LogError("ShowSimpleComicPanel: invalid unit");
				return LuaNil.Nil;
			}
			CombatManager.Instance.SetAsyncAction();

			ComicSceneDirector.SceneType size = ComicSceneDirector.SceneType.SmallMedium;

			LuaFunction exitCallback = args[1] as LuaFunction;

			if (args.Length > 2)
			{
				size = (ComicSceneDirector.SceneType)(int)((LuaNumber)args[2]).Number;
			}

			AnimationManager.Instance.StartAnimationBlock();

            ComicSceneDirector.Instance.ShowBuffScene(CombatManager.Instance.GetCurrentCard(), size, defender, () => { exitCallback.Invoke(new LuaValue[] { LuaNil.Nil }); });

			return LuaNil.Nil;
		}

		/// <summary>
		/// Arguments are prompt text, an options table, a callback and an optional passthrough
		/// value. Options are converted to strings in list order. The callback receives the chosen
		/// index and, when a passthrough value was given, that value second. A confused unit gets a
		/// random index in 0 to count - 1 at once instead of the list box.
		/// </summary>
		static LuaValue ShowListBox(LuaValue[] args)
		{
			if (args.Length < 3)
			{
				Debug.LogError("ShowListBox called with too few arguments");
				return LuaNil.Nil;
			}
			// The prompt uses ToString, so a first argument that is not a string is still
			// accepted.
			string text = args[0].ToString();
			LuaTable options = args[1] as LuaTable;
			if (options == null)
			{
				Debug.LogError("Invalid arg 1 for ShowListBox, expected table");
				return LuaNil.Nil;
			}
			
			LuaFunction callback = args[2] as LuaFunction;
			if (callback == null)
			{
				Debug.LogError("Invalid arg 2 for ShowListBox, expected function");
				return LuaNil.Nil;
			}
			CombatManager.Instance.SetAsyncAction();
			// Passthrough stays null when it is omitted, which selects the one-argument callback
			// form. An explicit Lua nil arrives as a LuaNil value, not as null, so it is still
			// passed back.
			LuaValue passthroughData = null;

			// Optional passthrough data to be delivered back to the callback as the second argument
			if (args.Length >= 4)
			{
				passthroughData = args[3];
			}


			// Convert the options to a list of strings
			List<string> stringOptions = new List<string>();
			foreach (LuaValue value in options.ListValues)
			{
				stringOptions.Add(value.ToString());
			}

            // The unit is confused, just pick a random
            if (CombatManager.Instance.GetCurrentUnit().Stats[StatType.Confusion] > 0)
            {
                int index = UnityEngine.Random.Range(0, stringOptions.Count);
                if (passthroughData == null)
                {
                    callback.Invoke(new LuaValue[] { new LuaNumber(index) });
                }
                else
                {
                    callback.Invoke(new LuaValue[] { new LuaNumber(index), passthroughData });
                }
                return LuaNil.Nil;
            }

			CombatUIManager.Instance.ShowListBox(text, stringOptions, delegate(int index)
				{
					if (passthroughData == null)
					{
						callback.Invoke(new LuaValue[] { new LuaNumber(index) });
					}
					else
					{
						callback.Invoke(new LuaValue[] { new LuaNumber(index), passthroughData });
					}
				});

			return LuaNil.Nil;
		}

		/// <summary>
		/// Forces animation names for the attacker and the defender on the next comic panel. For
		/// each side, a table replaces the forced list with its string entries and skips other
		/// values; a value that is not a table, such as nil, clears that override to null. Both
		/// arguments must be present, though either may be nil.
		/// </summary>
		static LuaValue SetNextPanelAnimations(LuaValue[] args)
		{
			if (args.Length < 2)
			{
				Debug.LogError("SetNextPanelAnimations called with too few arguments");
				return LuaNil.Nil; 
			}

			LuaTable attackerValues = args[0] as LuaTable;
			LuaTable defenderValues = args[1] as LuaTable;
			if (attackerValues == null)
			{
				ComicSceneDirector.Instance.ForceAttackerAnimations = null;
			}
			else
			{
				List<string> strings = new List<string>();
				foreach (LuaValue value in attackerValues.ListValues)
				{
					if (value is LuaString)
                    {
						strings.Add(((LuaString)value).Text);
					}
				}
				ComicSceneDirector.Instance.ForceAttackerAnimations = strings.ToArray();
			}

			if (defenderValues == null)
			{
				ComicSceneDirector.Instance.ForceDefenderAnimations = null;
			}
			else
			{
				List<string> strings = new List<string>();
				foreach (LuaValue value in defenderValues.ListValues)
				{
					if (value is LuaString)
					{
						strings.Add(((LuaString)value).Text);
					}
				}
				ComicSceneDirector.Instance.ForceDefenderAnimations = strings.ToArray();
			}


			return LuaNil.Nil;
		}

		/// <summary>
		/// Appends one tag array per side to ExtraAttackerTags and ExtraDefenderTags, so repeated
		/// calls accumulate; a side that is not a table adds nothing rather than clearing. Optional
		/// third and fourth booleans set ReplaceAttackerTags and ReplaceDefenderTags; when they are
		/// omitted, the flags keep their previous values.
		/// </summary>
		static LuaValue AddEffectTags(LuaValue[] args)
		{
			if (args.Length < 2)
			{
				Debug.LogError("AddEffectTags called with too few arguments");
				return LuaNil.Nil;
			}

			LuaTable attackerValues = args[0] as LuaTable;
			LuaTable defenderValues = args[1] as LuaTable;
			if (attackerValues != null)
			{
				List<string> strings = ParseListValues(attackerValues);
				ComicSceneDirector.Instance.ExtraAttackerTags.Add(strings.ToArray());
			}
			
			if (defenderValues != null)
			{
				List<string> strings = ParseListValues(defenderValues);
				ComicSceneDirector.Instance.ExtraDefenderTags.Add(strings.ToArray());
			}

			// For future proofing cases where this is used in a non-attacking card, we allow it to be toggled from nothing to something
			if (args.Length > 2)
			{
				ComicSceneDirector.Instance.ReplaceAttackerTags = args[2].GetBooleanValue();
			}

			if (args.Length > 3)
			{
				ComicSceneDirector.Instance.ReplaceDefenderTags = args[3].GetBooleanValue();
			}

			return LuaNil.Nil;
		}


		/// <summary>
		/// Sets forced sound tags for each side as a single comma-joined string, e.g. {"a", "b"}
		/// becomes ["a,b"]. A side that is not a table leaves that side's existing setting
		/// unchanged rather than clearing it.
		/// </summary>
		static LuaValue SetNextPanelSounds(LuaValue[] args)
		{
			if (args.Length < 2)
			{
				Debug.LogError("SetNextPanelSounds called with too few arguments");
				return LuaNil.Nil;
			}

			LuaTable attackerValues = args[0] as LuaTable;
			LuaTable defenderValues = args[1] as LuaTable;
			if (attackerValues != null)
			{
				// SceneSound expects from XML, which is comma delimited inside a single string
				List<string> strings = ParseListValues(attackerValues);
				string concatenatedString = string.Join(",", strings);
				ComicSceneDirector.Instance.ForceAttackerSoundTags = new string[] { concatenatedString };
			}

			if (defenderValues != null)
			{
				List<string> strings = ParseListValues(defenderValues);
				string concatenatedString = string.Join(",", strings);
				ComicSceneDirector.Instance.ForceDefenderSoundTags = new string[] { concatenatedString };
			}

			return LuaNil.Nil;
		}


		/// <summary>
		/// Collects the string entries of a table's list part in order and skips values that are
		/// not strings; a null table gives an empty list.
		/// </summary>
		static List<string> ParseListValues(LuaTable table)
        {
			List<string> strings = new List<string>();
			if (table != null)
			{
				foreach (LuaValue value in table.ListValues)
				{
					if (value is LuaString)
					{
						strings.Add(((LuaString)value).Text);
					}
				}
			}

			return strings;
		}
	}

}
