/*
 * Bridges the game's C# combat events into Lua. Create installs an Events table holding
 * AddListener, RemoveListener and numeric ids for event, handler and result types, and HookEvents
 * subscribes private relays to Derelicts.Events. Each relay wraps its C# arguments as Lua values
 * and hands them to InvokeCallbacks, which runs the listeners stored per event type in _callbacks.
 * InvokeHandlers is a separate path: it runs one unit's handler callbacks in order and threads a
 * value of type T through them. Both paths switch LuaCombat's callback owner and callbackOwnerUnit
 * to the running callback's own and restore them afterwards, and Create must run before either
 * path touches the static lists.
 */
using Language.Lua;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Derelicts
{
    public static class LuaEvents
    {
        public static void Create(LuaTable environment)
        {
            // Returns early when Events already exists, so calling Create again for the same
            // environment keeps the registered listeners and ids. The lists below are static, so a
            // fresh environment without Events replaces them and drops every listener registered
            // so far.
            if (environment.GetValue("Events") != LuaNil.Nil)
            {
                return;
            }

            LuaTable eventsTable = new LuaTable();
            LuaTable metaTable = new LuaTable();

            eventsTable.Register("AddListener", AddListener);
            eventsTable.Register("RemoveListener", RemoveListener);
            eventsTable.MetaTable = metaTable;

            // event types
            string[] eventNames = Enum.GetNames(typeof(LuaEventType));
            // Index 0 of the names is skipped, and each later name is stored with its index i.
            // AddListener casts that number straight back to LuaEventType, so the index stands for
            // the enum value; for example, the second name is exposed as 1.
            for (int i = 1; i < eventNames.Length; i++)
            {
                eventsTable.SetNameValue(eventNames[i], new LuaNumber(i));
            }
            environment.SetNameValue("Events", eventsTable);

            // callback handler types
            LuaTable handlersTable = LuaCombat.CreateEnumTable(typeof(LuaHandlerType));
            // Handler types go into a nested Events.Handlers table, while event and result names
            // sit directly on Events.
            eventsTable.SetNameValue("Handlers", handlersTable);

            // callback handler results
            string[] resultNames = Enum.GetNames(typeof(LuaHandlerResultType));
            // Uses the same scheme as the event names, with the first name skipped and index i as
            // the value, which InvokeHandlers casts back to LuaHandlerResultType when a handler
            // returns a number. These keys share the Events table with the event names, so an
            // equal name would overwrite the earlier entry.
            for (int i = 1; i < resultNames.Length; i++)
            {
                eventsTable.SetNameValue(resultNames[i], new LuaNumber(i));
            }

            // init lists
            _callbacks = new Dictionary<LuaEventType, List<LuaEventCallback>>();
            _currentHandlerStack = new List<LuaEventCallback>();
        }

        public static void HookEvents()
        {
            // Each += adds a separate subscription, so calling HookEvents twice makes every event
            // dispatch its listeners twice.
            Derelicts.Events.OnRoundStarted += OnRoundStarted;
            Derelicts.Events.OnRoundEnded += OnRoundEnded;
            Derelicts.Events.OnTurnStarted += OnTurnStarted;
            Derelicts.Events.OnTurnEnded += OnTurnEnded;
            Derelicts.Events.OnStatChanged += OnStatChanged;
            Derelicts.Events.OnStatModifierAdded += OnStatModifierAdded;
            Derelicts.Events.OnStatModifierRemoved += OnStatModifierRemoved;
            Derelicts.Events.OnUnitAdded += OnUnitAdded;
            Derelicts.Events.OnUnitAboutToBeKilled += OnUnitAboutToBeKilled;
            Derelicts.Events.OnUnitKilled += OnUnitKilled;
            Derelicts.Events.OnUnitBoosted += OnUnitBoosted;
            Derelicts.Events.OnUnitsAttacked += OnUnitsAttacked;
            Derelicts.Events.OnAttackChainFinished += OnAttackChainFinished;
            Derelicts.Events.OnUnitEffectEnded += OnUnitEffectEnded;
            Derelicts.Events.OnPlayingCard += OnPlayingCard;
            Derelicts.Events.OnHandChanged += OnHandChanged;
            Derelicts.Events.OnCardPlayed += OnCardPlayed;
            Derelicts.Events.OnCardCancelled += OnCardCancelled;
            Derelicts.Events.OnUnitSummoned += OnUnitSummoned;
            Derelicts.Events.OnCombatEnded += OnCombatEnded;
        }

        public static int GetHandlerId()
        {
            // Post-increment means the first id handed out is 1, then 2, and so on. Neither
            // RemoveAllCallbacks nor Create resets the counter, so an old id never matches a newer
            // callback.
            return _listenerId++;
        }

        public static int AddCallback(LuaEventType eventType, ref LuaEventCallback callback)
        {
            int id = GetHandlerId();
            // The id is written through the ref before the callback is stored, so the caller's
            // variable and the list entry both carry it.
            callback.id = id;

            // Lists are created lazily per event type, and InvokeEventCallbacks treats a missing
            // list as having no listeners.
            if (!_callbacks.ContainsKey(eventType))
            {
                _callbacks.Add(eventType, new List<LuaEventCallback>());
            }

            _callbacks[eventType].Add(callback);

            return id;
        }

        public static void RemoveCallback(int id)
        {
            // Every event list is searched because the id alone does not say which list holds it;
            // an unknown id removes nothing.
            foreach (LuaEventType eventType in _callbacks.Keys)
            {
                _callbacks[eventType].RemoveAll(c => { return c.id == id; });
            }
        }

        public static void RemoveAllCallbacks()
        {
            // Only the dictionary is cleared. A dispatch that is already running keeps its own
            // reference to the old list and finishes walking it.
            _callbacks.Clear();
        }

        public static void RemoveCallbacksForUnit(CombatUnit unit)
        {
            // Removes, from every event list, each listener whose ownerUnit is this unit, meaning
            // those added through AddListener while this unit was callbackOwnerUnit.
            foreach (List<LuaEventCallback> callbacks in _callbacks.Values)
            {
                callbacks.RemoveAll(c => { return c.ownerUnit == unit; });
            }
        }

        private static LuaValue AddListener(LuaValue[] args)
        {
            // Requires a number (an event id from Events) and a function. An optional third
            // argument of any type becomes userdata that is appended to every call.
            if (!LuaWrappers.CheckArguments("LuaEvents", "AddListener", false, args, typeof(LuaNumber), typeof(LuaFunction)))
            {
                return LuaNil.Nil;
            }

            // The Lua number is truncated to int and cast to LuaEventType with no range check. An
            // id that matches no relay here still gets its own list, but nothing ever dispatches
            // it.
            int eventId = (int)((LuaNumber)args[0]).Number;
            LuaFunction callback = (LuaFunction)args[1];

            LuaValue userdata = null;
            if (args.Length >= 3)
            {
                userdata = args[2];
            }

            LuaEventCallback eventCallback = new LuaEventCallback();
            eventCallback.callback = callback;
            eventCallback.userdata = userdata;
            // Owner and owner unit come from the current context, which InvokeCallbacks and
            // InvokeHandlers set while a callback runs. A listener added from inside a callback is
            // therefore attributed to that callback's owner.
            eventCallback.source = LuaCombat.callbackOwner;
            eventCallback.ownerUnit = callbackOwnerUnit;

            // The returned id is the value RemoveListener expects.
            return new LuaNumber(AddCallback((LuaEventType)eventId, ref eventCallback));
        }

        private static LuaValue RemoveListener(LuaValue[] args)
        {
            if (!LuaWrappers.CheckArguments("LuaEvents", "RemoveListener", false, args, typeof(LuaNumber)))
            {
                return LuaNil.Nil;
            }

            int id = (int)((LuaNumber)args[0]).Number;

            // Returns nil whether or not the id was found.
            RemoveCallback(id);

            return LuaNil.Nil;
        }

        public static void InvokeCallbacks(List<LuaEventCallback> callbacks, LuaValue[] args)
        {
            // The caller's context is saved here so the finally block can put it back after each
            // listener.
            IModifierSource callbackOwner = LuaCombat.callbackOwner;
            CombatUnit currentOwnerUnit = callbackOwnerUnit;

            // Works on a snapshot, so listeners added during this dispatch wait until the next
            // one, and removals from the live list do not disturb the loop.
            List<LuaEventCallback> validCallbacks = new List<LuaEventCallback>(callbacks);

            // Walks from last to first, so the most recently added listener runs first. With A, B
            // and C registered, C runs first, and if C removes A through RemoveListener, the
            // Contains check below skips A.
            for (int i = validCallbacks.Count - 1; i >= 0; i--)
            {
                LuaEventCallback eventCallback = validCallbacks[i];
                // Skips entries removed from the live list since the snapshot. It also skips any
                // whose id LuaWrappers.CheckCurrentCallbackStack flags; each callback is pushed
                // with PushCurrentCallback before it runs and popped in finally.
                if (!callbacks.Contains(eventCallback) || LuaWrappers.CheckCurrentCallbackStack(eventCallback.id))
                {
                    continue;
                }

                // The owner is switched before the call so that code run by the callback,
                // AddListener included, sees this listener's source and unit.
                LuaCombat.SetCallbackOwner(eventCallback.source);
                callbackOwnerUnit = eventCallback.ownerUnit;

                // Event args come first and userdata last, as built by BuildCallbackArgs.
                LuaValue[] callbackArgs = BuildCallbackArgs(eventCallback, args);

                LuaWrappers.PushCurrentCallback(eventCallback);
                Debug.Log("invoke callback: " + (eventCallback.source != null ? eventCallback.source.Description : "<null>"));

                try
                {
                    LuaValue returnValue = eventCallback.callback.Invoke(callbackArgs);
                    // Effect callbacks stay registered whatever they return; every other callback
                    // must return a boolean on each call.
                    if (!eventCallback.isEffect)
                    {
                        // Defaults to false, so a nil or non-boolean return also unregisters the
                        // listener once the error is logged.
                        bool result = false;
                        if (returnValue is LuaBoolean)
                        {
                            result = ((LuaBoolean)returnValue).BoolValue;
                        }
                        else
                        {
                            Debug.LogError(string.Format("LuaEvents: Invalid return value from event callback (source {0}), expected boolean", LuaCombat.GetCallbackOwnerDefaultName()));
                        }

                        if (!result)
                        {
                            // Removal happens on the live list, not the snapshot. A listener that
                            // throws never reaches this line and stays registered.
                            callbacks.Remove(validCallbacks[i]);
                        }
                    }
                }
                catch(Exception e)
                {
                    // The exception is swallowed so the remaining listeners still run.
                    Debug.LogError(e);
                    if (UIManager.HasInstance && !UIManager.Instance.pauseMenu.bugReportPanel.IsVisible)
                    {
                        UIManager.Instance.pauseMenu.ShowBugReportPanel(true);
                    }
                }
                finally
                {
                    // Restore the outer owner and owner unit after each call, also a failed one,
                    // so nested event dispatch sees the caller's context again.
                    LuaWrappers.PopCurrentCallback();
                    LuaCombat.SetCallbackOwner(callbackOwner);
                    callbackOwnerUnit = currentOwnerUnit;
                }
            }
        }

        /// <summary>
        /// Runs the unit's handlers of handlerType in list order. Each handler receives the wrapped
        /// otherArgs, then the current result, then its userdata, and returns (keep, value); keep
        /// false removes the handler from the unit. A numeric value sets resultType, and any other
        /// value becomes the new result. Example: arg is 10, handler A returns (true, 12), and
        /// handler B receives 12 and returns (false, 15); the call returns 15 and B is removed.
        /// </summary>
        public static T InvokeHandlers<T>(CombatUnit unit, LuaHandlerType handlerType, T arg, out LuaHandlerResultType resultType, params object[] otherArgs)
        {
            List<LuaValue> args = new List<LuaValue>();
            // otherArgs are wrapped once and shared by every handler, and each handler gets its
            // own copy of this list below.
            foreach (object arg2 in otherArgs)
            {
                args.Add(LuaWrappers.Wrap(arg2));
            }

            // Stays None unless some handler returns a number; a later numeric return overwrites
            // an earlier one.
            resultType = LuaHandlerResultType.None;

            T result = arg;
            IModifierSource callbackOwner = LuaCombat.callbackOwner;
            CombatUnit currentOwnerUnit = callbackOwnerUnit;
            // Works on a snapshot because RemoveHandler below, or the handlers themselves, may
            // change unit.Handlers during the loop.
            List<LuaEventCallback> handlers = new List<LuaEventCallback>(unit.Handlers);
            for (int i = 0; i < handlers.Count; i++)
            {
                LuaEventCallback eventCallback = handlers[i];

                if (eventCallback.type != handlerType)
                {
                    continue;
                }

                bool skip = false;
                // Re-entrancy guard: a handler that is still running further up this call chain,
                // through a nested InvokeHandlers, is skipped instead of being called again.
                foreach (LuaEventCallback stackCallback in _currentHandlerStack)
                {
                    if (stackCallback.id == eventCallback.id)
                    {
                        Debug.Log("alreadycalled: " + stackCallback.id + " " + stackCallback.callback);
                        skip = true;
                        break;
                    }
                }

                if (skip)
                {
                    continue;
                }

                _currentHandlerStack.Add(eventCallback);
                // The handler is pushed on the stack before this check, so a skipped Attack or
                // Defense handler on a reaction result is popped again before moving on. The
                // cast assumes T is AttackResult for these two handler types.
                if ((eventCallback.type == LuaHandlerType.Attack || eventCallback.type == LuaHandlerType.Defense) && ((AttackResult)(object)arg).isReaction)
                {
                    _currentHandlerStack.RemoveAt(_currentHandlerStack.Count - 1);
                    continue;
                }

                callbackOwnerUnit = eventCallback.ownerUnit;
                LuaCombat.SetCallbackOwner(eventCallback.source);

                // The ability and rank are pushed for the duration of the call. They are popped on
                // every path below: after an invalid return, after a valid one, or in catch when
                // they have not yet been popped.
                LuaWrappers.PushCurrentAbility(eventCallback.ability, eventCallback.abilityRank);

                List<LuaValue> callbackArgs = new List<LuaValue>(args);
                // Passes the current result, not the original arg, so each handler sees the value
                // the previous one left.
                callbackArgs.Add(LuaWrappers.Wrap(result));
                if (eventCallback.userdata != null)
                {
                    callbackArgs.Add(eventCallback.userdata);
                }

                Debug.Log("invoke " + handlerType + " handler: " + (eventCallback.source != null ? eventCallback.source.Description : "<null>"));

                bool abilityPopped = false;
                try
                {
                    // The `as` cast yields null for any return that is not a LuaMultiValue.
                    LuaMultiValue returnValue = eventCallback.callback.Invoke(callbackArgs.ToArray()) as LuaMultiValue;
                    // On an invalid return, context and stack must be restored here because
                    // continue skips the pop at the end of the loop. The handler stays registered
                    // and the result is unchanged.
                    if (returnValue == null)
                    {
                        Debug.LogError(string.Format("LuaEvents: Invalid return values from handler callback (source {0}), expected a boolean and a value", LuaCombat.GetCallbackOwnerDefaultName()));
                        LuaWrappers.PopCurrentAbility();
                        LuaCombat.SetCallbackOwner(callbackOwner);
                        callbackOwnerUnit = currentOwnerUnit;
                        if (_currentHandlerStack.Count > 0)
                        {
                            _currentHandlerStack.RemoveAt(_currentHandlerStack.Count - 1);
                        }
                        continue;
                    }

                    // Context is restored before the values are read, and abilityPopped tells
                    // catch not to pop the ability a second time if unwrapping below throws.
                    LuaWrappers.PopCurrentAbility();
                    abilityPopped = true;
                    LuaCombat.SetCallbackOwner(callbackOwner);
                    callbackOwnerUnit = currentOwnerUnit;

                    // A false first value removes the handler from the unit, but its second value
                    // is still applied for this call.
                    if (!returnValue.Values[0].GetBooleanValue())
                    {
                        unit.RemoveHandler(eventCallback.id);
                    }

                    // A number is always read as a result type, never as a new result. For
                    // example, (true, 2) sets resultType to the member with value 2 and leaves
                    // result as it was.
                    LuaNumber luaNumber = returnValue.Values[1] as LuaNumber;
                    if (luaNumber != null)
                    {
                        resultType = (LuaHandlerResultType)((int)luaNumber.Number);
                        Debug.Log("return " + resultType);
                    }
                    else
                    {
                        // Any other value, LuaNil included, goes through LuaWrappers.Unwrap<T> and
                        // replaces the result.
                        result = LuaWrappers.Unwrap<T>(returnValue.Values[1]);
                    }
                }
                catch (Exception e)
                {
                    if (!abilityPopped)
                    {
                        LuaWrappers.PopCurrentAbility();
                    }
                    LuaCombat.SetCallbackOwner(callbackOwner);
                    callbackOwnerUnit = currentOwnerUnit;
                    Debug.LogError(e);
                    if (UIManager.HasInstance && !UIManager.Instance.pauseMenu.bugReportPanel.IsVisible)
                    {
                        UIManager.Instance.pauseMenu.ShowBugReportPanel(true);
                    }
                    // Clears the whole stack, including entries pushed by outer InvokeHandlers
                    // calls, so the pops elsewhere check Count > 0 before removing.
                    _currentHandlerStack.Clear();
                    continue;
                }

                // Pops this handler's entry after a successful call.
                if (_currentHandlerStack.Count > 0)
                {
                    _currentHandlerStack.RemoveAt(_currentHandlerStack.Count - 1);
                }
            }

            // Still equals arg when no handler matched, or when every handler returned a number or
            // an invalid value.
            return result;
        }

        /// <summary>
        /// Overload for callers that ignore the result type.
        /// </summary>
        public static T InvokeHandlers<T>(CombatUnit unit, LuaHandlerType handlerType, T arg, params object[] otherArgs)
        {
            LuaHandlerResultType result;
            return InvokeHandlers(unit, handlerType, arg, out result, otherArgs);
        }

        /// <summary>
        /// Copies args so the caller's array is left unchanged. Userdata is appended only when it
        /// is set; AddListener sets it from its optional third argument.
        /// </summary>
        public static LuaValue[] BuildCallbackArgs(LuaEventCallback callback, LuaValue[] args)
        {
            List<LuaValue> callbackArgs = new List<LuaValue>();
            callbackArgs.AddRange(args);
            if (callback.userdata != null)
            {
                callbackArgs.Add(callback.userdata);
            }
            return callbackArgs.ToArray();
        }

        private static void InvokeEventCallbacks(LuaEventType eventType, LuaValue[] args)
        {
            // No list exists until a listener has been added for this event type, so events with
            // no listeners stop here.
            if (!_callbacks.ContainsKey(eventType))
            {
                return;
            }

            InvokeCallbacks(_callbacks[eventType], args);
        }

        private static void OnRoundStarted(int roundNumber)
        {
            LuaValue[] args = new LuaValue[1];
            args[0] = new LuaNumber(roundNumber);
            InvokeEventCallbacks(LuaEventType.RoundStarted, args);
        }

        private static void OnRoundEnded(int roundNumber)
        {
            LuaValue[] args = new LuaValue[1];
            args[0] = new LuaNumber(roundNumber);
            InvokeEventCallbacks(LuaEventType.RoundEnded, args);
        }

        private static void OnTurnStarted(CombatUnit unit)
        {
            LuaValue[] args = new LuaValue[1];
            args[0] = LuaWrappers.Unit(unit);
            InvokeEventCallbacks(LuaEventType.TurnStarted, args);
        }

        private static void OnTurnEnded(CombatUnit unit)
        {
            LuaValue[] args = new LuaValue[1];
            args[0] = LuaWrappers.Unit(unit);
            InvokeEventCallbacks(LuaEventType.TurnEnded, args);
        }

        private static void OnCombatEnded(CombatEnd result)
        {
            // The CombatEnd value is not passed on, so listeners receive no event arguments, only
            // their userdata if they have any.
            LuaValue[] args = new LuaValue[0];
            InvokeEventCallbacks(LuaEventType.CombatEnded, args);
        }

        private static void OnStatChanged(CombatUnit owner, StatType type, float change)
        {
            // args[0] stays a C# null, not LuaNil.Nil, when the stat has no owner.
            LuaValue unit = null;
            if (owner != null)
            {
                unit = LuaWrappers.Unit(owner);
            }
            LuaValue[] args = new LuaValue[3];
            args[0] = unit;
            // StatType is passed as its integer value.
            args[1] = new LuaNumber((int)type);
            args[2] = new LuaNumber(change);
            InvokeEventCallbacks(LuaEventType.StatChanged, args);
        }

        private static void OnStatModifierAdded(CombatUnit owner, StatModifier modifier)
        {
            LuaValue unit = null;
            if (owner != null)
            {
                unit = LuaWrappers.Unit(owner);
            }
            LuaValue[] args = new LuaValue[2];
            args[0] = unit;
            args[1] = LuaWrappers.StatModifier(modifier);
            InvokeEventCallbacks(LuaEventType.StatModifierAdded, args);
        }

        private static void OnStatModifierRemoved(CombatUnit owner, StatModifier modifier)
        {
            LuaValue unit = null;
            if (owner != null)
            {
                unit = LuaWrappers.Unit(owner);
            }
            LuaValue[] args = new LuaValue[2];
            args[0] = unit;
            args[1] = LuaWrappers.StatModifier(modifier);
            InvokeEventCallbacks(LuaEventType.StatModifierRemoved, args);
        }

        private static void OnUnitAdded(CombatUnit unit)
        {
            LuaValue[] args = new LuaValue[1];
            args[0] = LuaWrappers.Unit(unit);
            InvokeEventCallbacks(LuaEventType.UnitAdded, args);
        }

        private static void OnUnitAboutToBeKilled(CombatUnit unit)
        {
            LuaValue[] args = new LuaValue[1];
            args[0] = LuaWrappers.Unit(unit);
            InvokeEventCallbacks(LuaEventType.UnitAboutToBeKilled, args);
        }

        private static void OnUnitKilled(CombatUnit unit)
        {
            LuaValue[] args = new LuaValue[1];
            args[0] = LuaWrappers.Unit(unit);
            InvokeEventCallbacks(LuaEventType.UnitKilled, args);
        }

        private static void OnUnitBoosted(CombatUnit unit)
        {
            LuaValue[] args = new LuaValue[1];
            args[0] = LuaWrappers.Unit(unit);
            InvokeEventCallbacks(LuaEventType.UnitBoosted, args);
        }

        private static void OnUnitsAttacked(CombatUnit attacker, IEnumerable<CombatUnit> targets, Card card)
        {
            // Targets become a 1-based Lua array in enumeration order.
            LuaTable targetsTable = new LuaTable();
            foreach (CombatUnit target in targets)
            {
                targetsTable.AddValue(LuaWrappers.Unit(target));
            }

            LuaValue[] args = new LuaValue[3];
            args[0] = LuaWrappers.Unit(attacker);
            args[1] = targetsTable;
            args[2] = LuaWrappers.Card(card);

            InvokeEventCallbacks(LuaEventType.UnitsAttacked, args);
        }

        private static void OnAttackChainFinished(IEnumerable<Attack> attacks)
        {
            LuaTable attackTable = new LuaTable();

            foreach (Attack attack in attacks)
            {
                LuaTable entry = new LuaTable();
                entry.SetNameValue("attacker", LuaWrappers.Unit(attack.attacker));

                LuaTable targets = new LuaTable();
                LuaTable results = new LuaTable();
                // targets and results are filled in the same loop, so results[k] belongs to
                // targets[k].
                foreach (AttackTarget target in attack.targets)
                {
                    targets.AddValue(LuaWrappers.Unit(target.targetUnit));
                    results.AddValue(LuaWrappers.AttackResult(target.attackResult));
                }

                entry.SetNameValue("targets", targets);
                entry.SetNameValue("results", results);

                attackTable.AddValue(entry);
            }

            LuaValue[] args = new LuaValue[1];
            args[0] = attackTable;

            InvokeEventCallbacks(LuaEventType.AttackChainFinished, args);
        }

        private static void OnUnitEffectEnded(UnitEffect effect)
        {
            LuaValue[] args = new LuaValue[1];
            args[0] = LuaWrappers.UnitEffect(effect);
            InvokeEventCallbacks(LuaEventType.UnitEffectEnded, args);
        }

        private static void OnPlayingCard(CombatUnit unit, Card card)
        {
            LuaValue[] args = new LuaValue[2];
            args[0] = LuaWrappers.Unit(unit);
            args[1] = LuaWrappers.Card(card);
            InvokeEventCallbacks(LuaEventType.PlayingCard, args);
        }

        private static void OnHandChanged(CombatUnit unit, bool drawing, IEnumerable<Card> cards)
        {
            LuaTable cardsTable = new LuaTable();
            foreach (Card card in cards)
            {
                cardsTable.AddValue(LuaWrappers.Card(card));
            }

            // The current source name from LuaCombat becomes the third listener argument, after
            // the unit and the drawing flag.
            string source = LuaCombat.GetCurrentSourceName();

            LuaValue[] args = new LuaValue[4];
            args[0] = LuaWrappers.Unit(unit);
            args[1] = LuaBoolean.From(drawing);
            args[2] = new LuaString(source);
            args[3] = cardsTable;

            InvokeEventCallbacks(LuaEventType.HandChanged, args);
        }

        private static void OnCardPlayed(PlayedCard played)
        {
            // The played card is sent as one table with named fields instead of positional args.
            LuaTable playedTable = new LuaTable();
            playedTable.SetNameValue("unit", LuaWrappers.Unit(played.unit));
            playedTable.SetNameValue("card", LuaWrappers.Card(played.card));
            playedTable.SetNameValue("success", LuaBoolean.From(played.success));
            playedTable.SetNameValue("recycled", LuaBoolean.From(played.recycled));

            LuaTable attackTargetsTable = new LuaTable();
            // A null target list becomes an empty table, so scripts always receive a table for
            // both target fields.
            if (played.attackTargets != null)
            {
                foreach (CombatUnit target in played.attackTargets)
                {
                    attackTargetsTable.AddValue(LuaWrappers.Unit(target));
                }
            }
            playedTable.SetNameValue("attackTargets", attackTargetsTable);

            LuaTable otherTargetsTable = new LuaTable();
            if (played.otherTargets != null)
            {
                foreach (CombatUnit target in played.otherTargets)
                {
                    otherTargetsTable.AddValue(LuaWrappers.Unit(target));
                }
            }
            playedTable.SetNameValue("otherTargets", otherTargetsTable);

            LuaValue[] args = new LuaValue[1];
            args[0] = playedTable;
            InvokeEventCallbacks(LuaEventType.CardPlayed, args);
        }

        private static void OnCardCancelled(CombatUnit unit, Card card)
        {
            LuaValue[] args = new LuaValue[2];
            args[0] = LuaWrappers.Unit(unit);
            args[1] = LuaWrappers.Card(card);
            InvokeEventCallbacks(LuaEventType.CardCancelled, args);
        }

        private static void OnUnitSummoned(CombatUnit unit)
        {
            LuaValue[] args = new LuaValue[1];
            args[0] = LuaWrappers.Unit(unit);
            InvokeEventCallbacks(LuaEventType.UnitSummoned, args);
        }

        /// <summary>
        /// Holds listeners per event type, each list in registration order, which InvokeCallbacks
        /// walks backwards.
        /// </summary>
        private static Dictionary<LuaEventType, List<LuaEventCallback>> _callbacks;

        /// <summary>
        /// Holds the handlers now running inside InvokeHandlers, outermost first, and is used to
        /// skip re-entry.
        /// </summary>
        private static List<LuaEventCallback> _currentHandlerStack;

        /// <summary>
        /// Starts at 1 and advances only through GetHandlerId, which AddCallback uses.
        /// </summary>
        private static int _listenerId = 1;

        /// <summary>
        /// The unit owning the callback that is running now. InvokeCallbacks and InvokeHandlers set
        /// and restore it, and AddListener captures it.
        /// </summary>
        public static CombatUnit callbackOwnerUnit;
    }
}
