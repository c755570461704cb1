/*
 * Records combat as a tree of Event entries by listening to the static Events hooks while enabled.
 * Round, turn, kill and custom entries are stored at once. A card play builds a pending
 * _currentEvent: chained attacks nest child events and move the pointer down, and finished attacks
 * fill per-target results and move it back up. Stat modifiers and unit effects land on the current
 * event's per-unit results. OnCardPlayed commits the pending tree only when the play succeeded,
 * then clears it, and round 1 wipes the log and restarts ids.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Derelicts
{
	public class CombatLog : MonoBehaviour
	{
		/// <summary>
		/// One modifier or effect applied to a unit, with its source and the turns remaining as
		/// read when it was added.
		/// </summary>
		public class ResultEffect
		{
			public ITickEffect effect;
			public IModifierSource source;
			public int turns;
		}

		/// <summary>
		/// Outcome for one unit within one event; GetUnitResult keeps at most one per unit per
		/// event.
		/// </summary>
		public class UnitResult
		{
			public CombatUnit unit;
			public HitResult bestHit;
			public bool isMelee;
			public int shieldDamage;
			public int healthDamage;
			public List<ResultEffect> effects = new List<ResultEffect>();
			/// <summary>
			/// Both sets are replaced wholesale by CollectAttackResults for each attack result
			/// naming this unit.
			/// </summary>
			public HashSet<StatType> triggeredShotEffects = new HashSet<StatType>();
			public HashSet<StatType> resistedShotEffects = new HashSet<StatType>();
		}

		public enum EventType
		{
			None,
			StartRound,
			StartTurn,
			EndTurn,
			Action,
			UnitKilled,
			Custom
		}

		/// <summary>
		/// One log entry; GetEvents lists only root entries without a parent, while every committed
		/// entry, child or not, can be looked up by id.
		/// </summary>
		public class Event
		{
			public int id;
			public Event parent;
			public EventType type;

			public int roundOrTurnId; // specific for rounds and turn events
			public string freeText; // used for custom events
			public bool bypassHitCheck;

			public List<Event> children = new List<Event>();
			public CombatUnit unit;
			public IModifierSource action;
			public List<UnitResult> results = new List<UnitResult>();
		}

		/// <summary>
		/// _events holds roots only, and _eventIndex maps the id of every committed event, children
		/// included.
		/// </summary>
		private List<Event> _events = new List<Event>();
		private Dictionary<int, Event> _eventIndex = new Dictionary<int, Event>();

		/// <summary>
		/// Pending action event built between OnPlayingCard or OnUnitsAttacked and OnCardPlayed;
		/// during a chain it points to the open child event.
		/// </summary>
		private Event _currentEvent = null;
		private int _eventSerial = 0;

		public Action OnEventsCleared;
		public Action<Event> OnEventAdded;

		public List<Event> GetEvents()
		{
			return _events;
		}

		private void OnEnable()
		{
			Events.OnRoundStarted += OnRoundStarted;
			Events.OnTurnStarted += OnTurnStarted;
			Events.OnTurnEnded += OnTurnEnded;
			Events.OnPlayingCard += OnPlayingCard;
			Events.OnUnitsAttacked += OnUnitsAttacked;
			Events.OnStatChanged += OnStatChanged;
			Events.OnStatModifierAdded += OnStatModifierAdded;
			Events.OnUnitEffectAdded += OnUnitEffectAdded;
			Events.OnAttackFinished += OnAttackFinished;
			Events.OnAttackChainFinished += OnAttackChainFinished;
			Events.OnCardPlayed += OnCardPlayed;
			Events.OnUnitKilled += OnUnitKilled;
			Events.OnCombatEnded += OnCombatEnded;
		}

		private void OnDisable()
		{
			Events.OnRoundStarted -= OnRoundStarted;
			Events.OnTurnStarted -= OnTurnStarted;
			Events.OnTurnEnded -= OnTurnEnded;
			Events.OnPlayingCard -= OnPlayingCard;
			Events.OnUnitsAttacked -= OnUnitsAttacked;
			Events.OnStatChanged -= OnStatChanged;
			Events.OnStatModifierAdded -= OnStatModifierAdded;
			Events.OnUnitEffectAdded -= OnUnitEffectAdded;
			Events.OnAttackFinished -= OnAttackFinished;
			Events.OnAttackChainFinished -= OnAttackChainFinished;
			Events.OnCardPlayed -= OnCardPlayed;
			Events.OnUnitKilled -= OnUnitKilled;
			Events.OnCombatEnded -= OnCombatEnded;
		}

		public Event GetEvent(int id)
		{
			if (!_eventIndex.ContainsKey(id))
			{
				return null;
			}
			return _eventIndex[id];
		}

		public void AddCustomEvent(CombatUnit unit, string text)
		{
			var e = new Event
			{
				id = _eventSerial++,
				unit = unit,
				type = EventType.Custom,

				freeText = text,
			};

			AddEvent(e);
		}

		/// <summary>
		/// Indexes the event, raises OnEventAdded, then recurses into children, so listeners see a
		/// parent before its children. Dictionary.Add throws if an id is already indexed, so each
		/// event may be committed only once.
		/// </summary>
		private void AddEvent(Event e)
		{
			if (e.parent == null)
			{
				_events.Add(e);
			}
			_eventIndex.Add(e.id, e);
			OnEventAdded.SafeInvoke(e);

			foreach (var c in e.children)
			{
				AddEvent(c);
			}
		}

		private void OnRoundStarted(int round)
		{
			// Round 1 starts a new combat: the log is emptied and the next id handed out is 1,
			// which this StartRound event takes.
			if (round == 1)
			{
				_eventSerial = 1; // reset id counter
				_events.Clear();
				_eventIndex.Clear();
				OnEventsCleared.SafeInvoke();
			}

			var e = new Event
			{
				id = _eventSerial++,
				type = EventType.StartRound,
				roundOrTurnId = round
			};
			AddEvent(e);
		}

		private void OnTurnStarted(CombatUnit unit)
		{
			var e = new Event
			{
				id = _eventSerial++,
				type = EventType.StartTurn,
				unit = unit
			};
			AddEvent(e);
		}

		private void OnTurnEnded(CombatUnit unit)
		{
			var e = new Event
			{
				id = _eventSerial++,
				type = EventType.EndTurn,
				unit = unit
			};
			AddEvent(e);
		}

		private void OnPlayingCard(CombatUnit unit, Card card)
		{
			// Held uncommitted until OnCardPlayed decides whether to keep it.
			_currentEvent = new Event
			{
				id = _eventSerial++,
				type = EventType.Action,
				unit = unit,
				action = new CardModifier { card = card },
			};
		}

		private void OnUnitsAttacked(CombatUnit attacker, IEnumerable<CombatUnit> targets, Card card)
		{
			// An attack with no preceding OnPlayingCard still gets a pending action event.
			if (_currentEvent == null)
			{
				_currentEvent = new Event
				{
					id = _eventSerial++,
					type = EventType.Action,
					unit = attacker,
					action = new CardModifier { card = card },
				};
			}

			// From the second attack of a chain on, each attack gets its own child event and
			// becomes current. OnAttackFinished moves back to the parent, so later attacks attach
			// to whatever event is current then.
			if (CombatManager.Instance.AttacksInChain > 1)
			{
				// make the current event a children of currentevent and make it the new current event
				var e = new Event
				{
					id = _eventSerial++,
					parent = _currentEvent,
					type = EventType.Action,
					unit = attacker,
					action = new CardModifier { card = card },
				};
				_currentEvent.children.Add(e);
				_currentEvent = e;
			}
		}

		private void OnStatChanged(CombatUnit unit, StatType statType, float value)
		{
		}

		private void OnStatModifierAdded(CombatUnit unit, StatModifier modifier)
		{
			// Effects applied outside a pending action are not logged, and neither are modifiers
			// flagged HideDescription.
			if (_currentEvent == null)
			{
				return;
			}
			if ((modifier.Flags & StatModifierFlags.HideDescription) != 0)
			{
				return;
			}

			var unitResult = GetUnitResult(_currentEvent, unit);

			var resultEffect = new ResultEffect
			{
				effect = modifier,
				source = modifier.Source,
				turns = modifier.TurnsLeft,
			};

			unitResult.effects.Add(resultEffect);
		}

		private void OnUnitEffectAdded(CombatUnit unit, UnitEffect unitEffect)
		{
			if (_currentEvent == null)
			{
				return;
			}

			var unitResult = GetUnitResult(_currentEvent, unit);

			var resultEffect = new ResultEffect
			{
				effect = unitEffect,
				source = unitEffect.Source,
				turns = unitEffect.TurnsLeft,
			};

			unitResult.effects.Add(resultEffect);
		}

		private void OnAttackFinished(Attack attack, List<AttackResult> results)
		{
			// Normal attacks write into the current event, then step back up one level if that
			// event is a chained child.
			if (!attack.bypassHitCheck)
			{
				if (_currentEvent == null)
				{
					Debug.LogError("currentEvent is null??");
					return;
				}

				CollectAttackResults(_currentEvent, results);

				if (_currentEvent.parent != null)
				{
					_currentEvent = _currentEvent.parent;
				}
			}
			else
			{
				// Attacks that bypass the hit check get a separate event, named after the card or
				// else after LuaCombat's current source. It joins the pending action as a child,
				// or is committed directly as a root when none is pending.
				IModifierSource action = null;
				if (attack.card != null)
				{
					action = new CardModifier { card = attack.card };
				}
				else
				{
					action = new GenericCallbackModifier { LocalizedDescription = LuaCombat.GetCurrentSourceName() };
				}

				var e = new Event
				{
					id = _eventSerial++,
					parent = _currentEvent,
					type = EventType.Action,
					unit = attack.attacker,
					bypassHitCheck = true,
					action = action,
				};

				CollectAttackResults(e, results);

				if (_currentEvent != null)
				{
					_currentEvent.children.Add(e);
				}
				else
				{
					AddEvent(e);
				}
			}
		}

		/// <summary>
		/// For each target, ranks all shots and keeps the best: None 0, Misfire 1, Missed 2, Evaded
		/// 3, Hit 4, so shots Missed and Hit give Hit and no shots give None. Damage and
		/// shot-effect sets are overwritten, so a target listed twice keeps the last entry's
		/// values; isMelee, once set, stays true.
		/// </summary>
		private void CollectAttackResults(Event e, List<AttackResult> results)
		{
			foreach (var result in results)
			{
				var triggeredShotEffects = new HashSet<StatType>();
				var resistedShotEffects = new HashSet<StatType>();

				var unitResult = GetUnitResult(e, result.target);

				if (result.card != null && result.card.IsMelee)
				{
					unitResult.isMelee = true;
				}

				var hitResultValue = 0;
				foreach (var shotResult in result.shotResults)
				{
					hitResultValue = Mathf.Max(hitResultValue, GetHitResultValue(shotResult.hit));
					triggeredShotEffects.UnionWith(shotResult.triggeredEffects);
					resistedShotEffects.UnionWith(shotResult.resistedEffects);
				}
				switch (hitResultValue)
				{
					default:
						unitResult.bestHit = HitResult.None;
						break;

					case 1:
						unitResult.bestHit = HitResult.Misfire;
						break;

					case 2:
						unitResult.bestHit = HitResult.Missed;
						break;

					case 3:
						unitResult.bestHit = HitResult.Evaded;
						break;

					case 4:
						unitResult.bestHit = HitResult.Hit;
						break;
				}

				unitResult.shieldDamage = Stats.RoundToInt(result.totalShieldDamage);
				unitResult.healthDamage = Stats.RoundToInt(result.totalHealthDamage);
				unitResult.triggeredShotEffects = triggeredShotEffects;
				unitResult.resistedShotEffects = resistedShotEffects;
			}
		}

		private int GetHitResultValue(HitResult hit)
		{
			switch (hit)
			{
				default:
					return 0;

				case HitResult.Misfire:
					return 1;

				case HitResult.Missed:
					return 2;

				case HitResult.Evaded:
					return 3;

				case HitResult.Hit:
					return 4;
			}
		}

		private void OnAttackChainFinished(IEnumerable<Attack> attacks)
		{

		}

		private void OnCardPlayed(PlayedCard card)
		{
			// A failed play discards the pending event and its children; either way the pointer is
			// cleared for the next play.
			if (card.success && _currentEvent != null)
			{
				AddEvent(_currentEvent);
				Debug.Log("*** LOG " + _currentEvent.unit.Name + " " + _currentEvent.action.Description);
			}
			_currentEvent = null;
		}

		private void OnUnitKilled(CombatUnit unit)
		{
			var e = new Event
			{
				id = _eventSerial++,
				type = EventType.UnitKilled,
				unit = unit
			};

			// A kill during a pending action becomes its child and is dropped with it if the play
			// fails; otherwise it is committed as a root at once.
			if (_currentEvent != null)
			{
				_currentEvent.children.Add(e);
			}
			else
			{
				AddEvent(e);
			}
		}

		private void OnCombatEnded(CombatEnd result)
		{
		}

		/// <summary>
		/// Finds the result by searching for the unit reference, and creates and attaches one on
		/// first use. Returns null only for a null event, which every caller here rules out
		/// beforehand.
		/// </summary>
		private UnitResult GetUnitResult(Event e, CombatUnit unit)
		{
			if (e == null)
			{
				return null;
			}

			foreach (var result in e.results)
			{
				if (result.unit == unit)
				{
					return result;
				}
			}

			var newResult = new UnitResult { unit = unit };
			e.results.Add(newResult);

			return newResult;
		}
	}
}
