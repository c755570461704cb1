/*
 * Models one combat participant, which owns a shuffled deck, a hand, stats, ticking effects, Lua
 * event handlers and per-target focus values. Stats must be assigned before Initialize, because
 * Initialize draws the starting hand and each draw reads the Overload stat. Initialize then builds
 * the collections, draws cards and subscribes to the static Events that drive card enabling and
 * health-bar refreshes. Damage and healing change the base values in Stats, either through
 * ChangeShieldsHealth or, for attacks, through ProcessAttackResult followed by ShowAttackResults,
 * and Die is called once health reaches zero. While a card is resolving, health-bar refreshes wait
 * in _hudNeedsUpdate until a card-played event flushes them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using UnityEngine;
using PixelCrushers.DialogueSystem;
using Language.Lua;

namespace Derelicts
{
	public class CombatUnit : IDamageable, IStatSource
	{
		/// <summary>
		/// Reference-counted disable record for one card type; reason is the Lua callback owner's
		/// name taken at the first disable and shown on cards it disables.
		/// </summary>
		protected class DisabledCard
		{
			/// <summary>
			/// Outstanding disables for this type; the type only blocks cards while this is above
			/// zero, and EnableCardType never lets it go below zero.
			/// </summary>
			public int refcount;
			public string reason;
		}

		/// <summary>
		/// A Lua predicate that must return true for a card to stay enabled, stored under the id
		/// returned by AddCardEnableRule.
		/// </summary>
		protected class DisabledCardRule
		{
			public LuaFunction ruleFunc;
			public string reason;
		}

		protected CharacterInventory _inventory;
		protected UnitView _view;
		protected string _name;
		protected IUnitController _controller;
		protected Stats _stats;
		protected Deck _deck;
		protected Hand _hand;
		protected Vector2i _position;
		protected int _maxHandSize;
		protected List<ITickEffect> _effects;
		protected List<LuaEventCallback> _handlers;
		/// <summary>
		/// Set when a shield or health change happens while a card is being resolved; OnCardPlayed
		/// refreshes the bars and clears it.
		/// </summary>
		protected bool _hudNeedsUpdate;
		/// <summary>
		/// Set only by Die; it makes IsDead true even with health left and makes repeated Die calls
		/// do nothing.
		/// </summary>
		protected bool _isKilled;
		protected List<CombatUnit> _defenders;
		protected Dictionary<DisabledCardType, DisabledCard> _disabledCards;
		protected Dictionary<int, DisabledCardRule> _disabledCardRules;
		/// <summary>
		/// Per-target focus; targets with no entry read as zero in GetFocusForTarget.
		/// </summary>
		protected Dictionary<CombatUnit, float> _focus;

		public bool CanPlayThisTurn	{get; set;}
		public int NumBoosts	{get; set;}
		/// <summary>
		/// Called from ProcessAttackResult for each hit or misfire shot whose damage is above zero.
		/// </summary>
		public DamageReceivedDelegate OnDamageReceived	{get; set;}
		public event Action<Vector2i, Action> OnUnitMove;
		public Character Character	{get; set;}
		
		public string Name					
		{
			get { return _name; }
			set { _name = value; }
		}

		public string DisplayName	{get; set;}
		public UnitTemplate Template	{get; set;}
		public string TemplateName	{get; set;}
		public UnitType Type	{get; set;}

		/// <summary>
		/// The combined flag is tested first, so a type with both bits gets the biomechanical label
		/// rather than whichever single check came first; a type with neither bit gives an empty
		/// string.
		/// </summary>
		public static string UnitTypeToString(UnitType type)
		{
			if ((type & UnitType.Biological) != 0 && (type & UnitType.Mechanical) != 0)
			{
				return Localize.GetText("Unit/Biomechanical", Localize.TextTable.Default);
			}
			
			if ((type & UnitType.Biological) != 0)
			{
				return Localize.GetText("Unit/Biological", Localize.TextTable.Default);
			}
			
			if ((type & UnitType.Mechanical) != 0)
			{
				return Localize.GetText("Unit/Mechanical", Localize.TextTable.Default);
			}
			
			return "";
		}

		public int Level	{get; set;}
		
		public IUnitController Controller
		{
			get { return _controller; }
			set { _controller = value; }
		}	
		
		public UnitView View
		{
			get { return _view; }
			set { _view = value; }
		}	
		
		public TextAsset AIScript	{get; set;}
		public string CharacterMap	{get; set;}
		public Sprite Portrait	{get; set;}

		public CombatTeam Team	{get; set;}
		public int Order	{get; set;}
		public bool HasRetreated	{get; set;}
		public int ID	{get; set;}

		public CharacterInventory Inventory
		{
			get { return _inventory; }
			set { _inventory = value; }
		}

		public Stats Stats
		{
			get { return _stats; }
			// Also points the stats back at this unit, so the value must not be null or the owner
			// assignment throws.
			set
			{ 
				_stats = value; 
				_stats.owner = this;
			}
		}
		
		public List<ITickEffect> Effects
		{
			get { return _effects; }
		}
		
		public List<LuaEventCallback> Handlers
		{
			get { return _handlers; }
		}

		public List<CombatUnit> Defenders
		{
			get { return _defenders; }
		}
		
		public Vector2i Position
		{
			get { return _position; }
			set { _position = value; }
		}

		public CombatUnit Summoner	{get; set;}
		public List<CombatUnit> SummonedUnits	{get; set;}

		public UnitCover Cover	{get; set;}

		public Deck Deck
		{
			get { return _deck; }
		}

		public Hand Hand
		{
			get { return _hand; }
		}

		public int MaxHandSize
		{
			get { return _maxHandSize; }
			set { _maxHandSize = value; }
		}

		/// <summary>
		/// Health at or below zero counts as dead even before Die has run, and a unit passed to Die
		/// stays dead whatever its health.
		/// </summary>
		public bool IsDead
		{
			get
			{
				return Stats[StatType.Health] <= 0.0f || _isKilled;
			}
		}

		/// <summary>
		/// Must run before use. It creates the lists, builds the deck, draws the opening hand, and
		/// only then hooks OnCardAdded and creates _disabledCards; hooking earlier would call
		/// UpdateCardEnabledStatus on a null dictionary during the opening draws.
		/// </summary>
		public virtual void Initialize()
		{
			_focus = new Dictionary<CombatUnit, float>();
			_effects = new List<ITickEffect>();
			_handlers = new List<LuaEventCallback>();
			_defenders = new List<CombatUnit>();

			// The character's cards are used when it has an inventory; otherwise _inventory must
			// already be set.
			var cards = Character != null && Character.Inventory != null ? Character.GetAllCards() : _inventory.GetAllCards();
			if (TemplateName == "Neurone") {
				// This template keeps only the cards whose boss category is switched on; see
				// EndBossFilterCards.
				cards = EndBossFilterCards(cards);
			}
			_deck = new Deck(cards);
			foreach (var card in _deck.Cards){
				card.Owner = this;
			}
			_deck.Shuffle();
			_hand = new Hand(null);
			_hand.Unit = this;

			_maxHandSize = GameManager.Instance.config.startingHandSize;

			// Each draw raises HandChanged; while Overload is above zero every draw returns null,
			// so the opening hand can be empty.
			for (var i = 0; i < _maxHandSize; ++i)
			{
				DrawCard();
			}
			_hand.OnCardAdded += OnCardAdded;

			_disabledCards = new Dictionary<DisabledCardType, DisabledCard>();
			_disabledCardRules = new Dictionary<int, DisabledCardRule>();

			SummonedUnits = new List<CombatUnit>();

			// The static events fire for every unit, so each handler below returns early unless
			// the owner is this unit.
			Events.OnStatModifierAdded += OnStatModifierAdded;
			Events.OnStatModifierRemoved += OnStatModifierRemoved;
			Events.OnStatChanged += OnStatChanged;
			Events.OnCardPlayed += OnCardPlayed;
		}

		/// <summary>
		/// Unsubscribes from the static events; while subscribed, those events keep the unit
		/// reachable, so this only runs if they have already released it. A unit that was never
		/// initialized has no hand.
		/// </summary>
		~CombatUnit()
		{
			if (_hand != null) _hand.OnCardAdded -= OnCardAdded;
			Events.OnStatModifierAdded -= OnStatModifierAdded;
			Events.OnStatModifierRemoved -= OnStatModifierRemoved;
			Events.OnStatChanged -= OnStatChanged;
			Events.OnCardPlayed -= OnCardPlayed;
		}
	
		/// <summary>
		/// Player units go by the shared hazard protection timer; other teams need their own
		/// HazardImmunity stat above zero.
		/// </summary>
		public bool HasHazardImmunity()
		{
			if (Team == CombatTeam.Player)
			{
				return GameManager.State.HazardProtectionDuration > 0;
			}

			return Stats[StatType.HazardImmunity] > 0.0f;
		}

		public void SetEquipment(List<InventoryItem[]> equipment)
		{
			// Fills at most the first four equipment slots, so Inventory.Equipment needs at least
			// that many entries, and Character must be set for the final assignment.
			for (var i = 0; i < Mathf.Min(equipment.Count, 4); ++i)
			{
				var equip = ScriptableObject.CreateInstance<Equipment>();
				equip.Character = Character;
				equip.Mods = equipment[i];
				equip.Initialize(5);
				Inventory.Equipment[i] = equip;
			}

			Character.Inventory = Inventory;
		}

		public void AddEquipmentStats()
		{
			// Adds a clone of the inventory's support stats, so the unit's stats are not tied to
			// the inventory's own object.
			var stats = Inventory.GetSupportStats().Clone();
			Stats.AddStats(stats);
		}

		/// <summary>
		/// Sets itself as owner, raises UnitEffectAdded only for UnitEffect instances, and always
		/// marks this unit as a current card target.
		/// </summary>
		public void AddEffect(ITickEffect effect)
		{
			effect.Owner = this;
			_effects.Add(effect);
			if (effect is UnitEffect) {
				Events.UnitEffectAdded(this, (UnitEffect)effect);
			}

			CombatManager.Instance.CardTargets.Add(this);
		}

		public void RemoveEffect(ITickEffect effect)
		{
			// Removes without calling Cancel, unlike RemoveAllEffects and
			// CancelEffectsAndModifiers.
			_effects.Remove(effect);
		}
		
		public void TickEffects()
		{
			// Effects whose Tick returns false are collected and removed after the loop, and the
			// loop runs over a copy so a Tick can change _effects safely.
			var removed = new List<ITickEffect>();
			
			foreach (var effect in new List<ITickEffect>(_effects))
			{
				if (!effect.Tick())
				{
					removed.Add(effect);
				}
				// Ticking stops once the unit dies. For example, with A, B and C: if A expires and
				// B kills the unit, A is still removed and C is not ticked.
				if (IsDead)
				{
					break;
				}
			}
			
			foreach (var effect in removed)
			{
				_effects.Remove(effect);
			}
		}
		
		public void RemoveAllEffects()
		{
			// Walks backward so indices stay valid if Cancel takes the effect out of _effects;
			// this method removes nothing itself.
			for (var i = _effects.Count - 1; i >= 0; --i)
			{
				_effects[i].Cancel();
			}
		}
		
		public int AddHandler(LuaEventCallback handler)
		{
			// The id comes from the same LuaEvents counter as card-enable rule ids and is the key
			// for RemoveHandler and GetHandler.
			var handlerId = LuaEvents.GetHandlerId();
			handler.id = handlerId;
			_handlers.Add(handler);
			return handlerId;
		}
		
		public void RemoveHandler(int id)
		{
			// Removes every handler with this id; an unknown id does nothing.
			_handlers.RemoveAll(h => h.id == id);
		}
		
		public void RemoveAllHandlers()
		{
			_handlers.Clear();
		}
		
		public LuaEventCallback GetHandler(int id)
		{
			// Returns null when no handler has this id.
			return _handlers.Find(h => h.id == id);
		}

		public void Move(Vector2i position, Action onComplete = null)
		{
			Debug.Log ("unit move " + position);
			// The position is stored before listeners are told, so movement handlers already see
			// the new position.
			_position = position;
			OnUnitMove.SafeInvoke(position, onComplete);
		}

		public void EnableCardType(DisabledCardType cardType, bool enabled)
		{
			// Enabling subtracts one and disabling adds one. For example, two Root modifiers raise
			// Melee to 2, and melee cards come back only after both are removed.
			var delta = enabled ? -1 : 1;
			if (_disabledCards.ContainsKey(cardType))
			{
				_disabledCards[cardType].refcount = Mathf.Max(_disabledCards[cardType].refcount + delta, 0);
			}
			else
			{	// First disable
				_disabledCards.Add(cardType, new DisabledCard{refcount = 1, reason = LuaCombat.GetCallbackOwnerName()});
			}
			UpdateCardEnabledStatus();
		}

		/// <summary>
		/// Returns an id for RemoveCardEnableRule and checks the current hand against the new rule
		/// at once.
		/// </summary>
		public int AddCardEnableRule(LuaFunction predicate)
		{
			var handlerId = LuaEvents.GetHandlerId();
			_disabledCardRules.Add(handlerId, new DisabledCardRule{ruleFunc = predicate, reason = LuaCombat.GetCallbackOwnerName()});
			UpdateCardEnabledStatus();
			return handlerId;
		}
		
		public void RemoveCardEnableRule(int id)
		{
			_disabledCardRules.Remove(id);
			UpdateCardEnabledStatus();
		}

		/// <summary>
		/// With no cards given, the hand is checked and the Hand view is told about each card that
		/// changed; with an explicit list, only the card objects change and the view is not told.
		/// </summary>
		public void UpdateCardEnabledStatus(IEnumerable<Card> cards = null)
		{
			// Only types whose count is above zero can disable cards.
			var cardTypes = _disabledCards.Where(kv => kv.Value.refcount > 0).Select(kv => kv.Key).ToArray();
			var wasHandler = true;
			
			if (cards == null)
			{
				cards = _hand.Cards;
			}
			else
			{
				wasHandler = false;
			}

			foreach (var card in cards)
			{
				var enabled = true;
				var reason = "";
				foreach (var cardType in cardTypes)
				{
					if (cardType == DisabledCardType.None)
					{
						continue;
					}
					reason = _disabledCards[cardType].reason;

					if (cardType == DisabledCardType.Attack && card.IsAttack)
					{
						enabled = false;
					}
					else if (cardType == DisabledCardType.Melee && card.IsMelee)
					{
						enabled = false;
					}
					else if (cardType == DisabledCardType.Ranged && card.IsRanged)
					{
						enabled = false;
					}
					else if (cardType == (DisabledCardType)card.Type)
					{
						enabled = false;
					}
				}

				// Every rule runs for every card without stopping early; any false result disables
				// the card, and a failing rule's reason replaces one set by a type check.
				foreach (var rule in _disabledCardRules.Values)
				{
					if (!rule.ruleFunc.Invoke(LuaWrappers.Card(card)).GetBooleanValue())
					{
						reason = rule.reason;
						enabled = false;
					}
				}

				// Only cards whose enabled state or disable reason actually changes are touched,
				// so the view is not told about unchanged cards.
				if (enabled && !card.Enabled)
				{
					card.Enable();
					if (wasHandler)
					{
						Hand.UpdateCardEnabledStatus(card);
					}
				}
				else if (!enabled)
				{
					if (card.Enabled)
					{
						card.Disable(reason);
						if (wasHandler)
						{
							Hand.UpdateCardEnabledStatus(card);
						}
					}
					else if (reason != card.DisableReason)
					{
						card.DisableReason = reason;
						if (wasHandler)
						{
							Hand.UpdateCardEnabledStatus(card);
						}
					}
				}
			}
		}

		public float GetFocusForTarget(CombatUnit target)
		{
			if (!_focus.ContainsKey(target))
			{
				return 0.0f;
			}
			
			return _focus[target];
		}

		public void ResetFocus()
		{
			_focus.Clear();
		}

		public void SetFocus(CombatUnit target, float focus)
		{
			_focus[target] = focus;
		}

		/// <summary>
		/// With Overload above zero no card is drawn. An empty deck is shuffled and drawn once more
		/// unless noShuffle is set, and null is returned if that also fails.
		/// </summary>
		public Card DrawCard(bool noShuffle = false)
		{
			if (Stats[StatType.Overload] > 0.0f)
			{
				return null;
			}

			Card card = _deck.DrawCard();
			if (card == null && !noShuffle)
			{
				_deck.Shuffle();
				card = _deck.DrawCard();
			}

			if (card != null)
			{
				if (Team != CombatTeam.Player)
				{
					// Cards of non-player units are hidden when drawn.
					card.IsHidden = true;
				}
				// Adding to the hand fires OnCardAdded, which checks the whole hand again before
				// HandChanged is raised.
				_hand.AddCard(card);
				Events.HandChanged(this, true, new[] { card });
			}

			return card;
		}

		/// <summary>
		/// Like DrawCard, but it always reshuffles and raises one HandChanged for all drawn cards.
		/// It can return fewer than numCards if the deck runs dry, and returns an empty array with
		/// no event under Overload.
		/// </summary>
		public Card[] DrawCards(int numCards)
		{
			var drawn = new List<Card>();

			if (Stats[StatType.Overload] > 0.0f)
			{
				return drawn.ToArray();
			}

			for (int i = 0; i < numCards; ++i)
			{
				Card card = _deck.DrawCard();
				if (card == null)
				{
					_deck.Shuffle();
					card = _deck.DrawCard();
				}

				if (card != null)
				{
					if (Team != CombatTeam.Player)
					{
						card.IsHidden = true;
					}
					drawn.Add(card);
					_hand.AddCard(card);
				}
			}

			if (drawn.Count > 0)
			{
				Events.HandChanged(this, true, drawn);
			}

			return drawn.ToArray();
		}

		/// <summary>
		/// Cards with the environmental property leave the hand without reaching the discard pile;
		/// enemy cards are hidden again on discard.
		/// </summary>
		public void Discard(int index)
		{
			Card card = _hand[index];
			_hand.Discard(index);

			if (!card.HasProperty("environmental"))
			{
				if (Team == CombatTeam.Enemy)
				{
					card.IsHidden = true;
				}
				_deck.AddToDiscardPile(card);
			}

			Events.HandChanged(this, false, new[] { card });
		}

		/// <summary>
		/// HandChanged is raised only if the card was in the hand, but a non-environmental card
		/// goes to the discard pile either way.
		/// </summary>
		public void Discard(Card card)
		{
			if (Team == CombatTeam.Enemy)
			{
				card.IsHidden = true;
			}
			
			var index = _hand.Cards.IndexOf(card);
			if (index != -1)
			{
				_hand.Discard(index);
				Events.HandChanged(this, false, new[] { card });
			}
			
			if (!card.HasProperty("environmental"))
			{
				_deck.AddToDiscardPile(card);
			}
		}

		public void Discard(List<int> indexes)
		{
			// Hand.Discard returns the cards it actually removed; HandChanged is raised with that
			// list even when it is empty.
			var discarded = _hand.Discard(indexes);

			foreach (var card in discarded)
			{
				if (!card.HasProperty("environmental"))
				{
					if (Team == CombatTeam.Enemy)
					{
						card.IsHidden = true;
					}
					_deck.AddToDiscardPile(card);
				}
			}

			Events.HandChanged(this, false, discarded);
		}

		public void Discard(List<Card> cards)
		{
			// Same handling as the index overload, but for the card objects themselves.
			var discarded = _hand.Discard(cards);

			foreach (var card in discarded)
			{
				if (!card.HasProperty("environmental"))
				{
					if (Team == CombatTeam.Enemy)
					{
						card.IsHidden = true;
					}
					_deck.AddToDiscardPile(card);
				}
			}

			Events.HandChanged(this, false, discarded);
		}

		/// <summary>
		/// Any card entering the hand causes the whole hand to be checked again.
		/// </summary>
		private void OnCardAdded(Card card)
		{
			UpdateCardEnabledStatus();
		}

		/// <summary>
		/// Picks a random primary target and adds the units next to it for area cards; it returns
		/// an empty list when there are no candidates.
		/// </summary>
		public List<CombatUnit> PickRandomTargets(Card card, bool respectTeam)
		{
			var primaryCandidates = new List<CombatUnit>();
			
			if (respectTeam)
			{
				if (card.HasProperty("friendly"))
				{
					// Friendly cards consider the whole own team, this unit included, and do not
					// skip invisible units.
					primaryCandidates.AddRange(CombatManager.Instance.Units.Where(u => u.Team == Team));
				}
				else
				{
					primaryCandidates.AddRange(CombatManager.Instance.Units.Where<CombatUnit>(u => u.Team != Team && u.Stats[StatType.Invisibility] == 0.0f));
				}
			}
			else
			{
				// Without team rules, any visible unit other than this one can be picked.
				primaryCandidates.AddRange(CombatManager.Instance.Units.Where<CombatUnit>(u => u != this && u.Stats[StatType.Invisibility] == 0.0f));
			}

			if (primaryCandidates.Count == 0)
			{
				return primaryCandidates;
			}

			// If any candidate has Taunt above zero, only taunting units are eligible.
			var taunts = primaryCandidates.Where(e => e.Stats.GetValue(StatType.Taunt) > 0).ToList();
			if (taunts.Count > 0)
			{
				primaryCandidates = taunts;
			}

			var primaryTarget = primaryCandidates[UnityEngine.Random.Range(0, primaryCandidates.Count)];

			var secondaryTargets = new List<CombatUnit>();
			secondaryTargets.Add(primaryTarget);

			if (card.HasProperty("area"))
			{
				// Area cards add the units next to the primary target, with 0 passed as the range
				// argument to GetAdjacentUnits.
				secondaryTargets.AddRange(CombatManager.Instance.Battlefield.GetAdjacentUnits(primaryTarget, 0));
			}
			
			return secondaryTargets;
		}
		
		/// <summary>
		/// Shields and health change independently, so with 10 shields a -15 shield change does not
		/// spill into health. The outputs are measured from the effective stats after the base
		/// change, so they report what Stats actually applied.
		/// </summary>
		public void ChangeShieldsHealth(float shields, float health, out int shieldsChange, out int healthChange)
		{	
			shields = Stats.RoundToInt(shields);
			health = Stats.RoundToInt(health);
			
			var preShields = _stats[StatType.Shields];
			var preHealth = _stats[StatType.Health];
			float postShields = Stats.RoundToInt(preShields + shields);
			float postHealth = Stats.RoundToInt(preHealth + health);
			
			_stats.AddToBase(StatType.Shields, postShields - preShields);
			_stats.AddToBase(StatType.Health, postHealth - preHealth);
			
			postShields = _stats[StatType.Shields];
			postHealth = _stats[StatType.Health];
			
			// Convert from float to integers.
			shieldsChange = Stats.RoundToInt(postShields - preShields);
			healthChange = Stats.RoundToInt(postHealth - preHealth);
		}
		
		public void Damage(float shields, float health, string popupText = null)
		{
			int shieldsChange, healthChange;
			// Amounts are negated before being passed on. For example, Damage(3, 5) yields changes
			// of -3 and -5, and the popup shows -8.
			ChangeShieldsHealth(Stats.RoundToInt(-shields), Stats.RoundToInt(-health), out shieldsChange, out healthChange);
			
			var text = string.IsNullOrEmpty(popupText) ? "" : popupText + " ";

			var total = shieldsChange + healthChange;
			if (total < 0)
			{
				View.ShowTextPopup(text + total, Color.red);
			}
			
			View.UpdateHealthBars();
			// The bars were just refreshed, so any pending deferred refresh is dropped.
			_hudNeedsUpdate = false;
			
			if (_stats[StatType.Health] <= 0.0f)
			{
				Debug.Log(Name + " killed, callback owner: " + LuaCombat.GetCallbackOwnerDefaultName());
				Die();
			}
			else
			{
				View.UpdateIdleAnimation();
			}
		}
		
		/// <summary>
		/// Returns null and shows a popup when healing is blocked. The unit's own Radiation, or a
		/// radiated room without the player's hazard protection, blocks all healing; StarBurn
		/// removes only the shield part and blocks only if no health healing remains.
		/// </summary>
		public HealAction Heal(float shields, float health, string popupText = null, bool addTechBonus = true)
		{
			if (_stats[StatType.Radiation] > 0.0f)
			{
				View.ShowTextPopup(Localize.GetText("Combat/Radiated", Localize.TextTable.Default), HexRGB.Color("a94976"));
				return null;
			}

			if (PlayerController.RoomHasCondition(MapTile.StatusFlags.Radiation))
			{
				if (Team != CombatTeam.Player || GameManager.State.HazardProtectionDuration <= 0)
				{
					View.ShowTextPopup(Localize.GetText("Map/Hazard/Radiation/Name", Localize.TextTable.Default), HexRGB.Color("a94976"));
					return null;
				}
			}

			if (shields > 0.0f && PlayerController.RoomHasCondition(MapTile.StatusFlags.StarBurn))
			{
				if (Team != CombatTeam.Player || GameManager.State.HazardProtectionDuration <= 0)
				{
					View.ShowTextPopup(Localize.GetText("Map/Hazard/StarBurn/Name", Localize.TextTable.Default), HexRGB.Color("a94976"));
					shields = 0;
					if (health <= 0)
					{
						return null;
					}
				}
			}

			// Heal handlers may change or cancel the action, and a null result means no healing
			// happens.
			var action = PrepareHealAction(shields, health, addTechBonus, false);
			if (action == null)
			{
				return null;
			}

			int shieldsChange, healthChange;
			// The applied amounts come from healStats, which carries any tech multiplier and
			// handler edits rather than the raw arguments.
			ChangeShieldsHealth(Stats.RoundToInt(action.healStats[StatType.Shields]), Stats.RoundToInt(action.healStats[StatType.Health]), out shieldsChange, out healthChange);

			var text = string.IsNullOrEmpty(popupText) ? "" : popupText + " ";
			// Only one popup is shown: health gain if there is any, otherwise shield gain.
			if (healthChange > 0)
			{
				View.ShowTextPopup(text + healthChange, Color.green);
			}
			else if (shieldsChange > 0)
			{
				View.ShowTextPopup(text + shieldsChange, Color.cyan);
			}

			View.UpdateHealthBars();
			_hudNeedsUpdate = false;
			
			View.UpdateIdleAnimation();
			return action;
		}
		
		/// <summary>
		/// Builds the heal with rounded base values, then passes it through each unit's Heal
		/// handlers in CombatManager's unit order; each handler may replace the action. A null
		/// result, or a BlockEffect from this unit's own handlers, cancels it; dryRun is passed on
		/// to the handlers.
		/// </summary>
		public HealAction PrepareHealAction(float shields, float health, bool addTechBonus = true, bool dryRun = false)
		{
			var action = new HealAction ();
			action.shieldChange = Stats.RoundToInt(shields);
			action.healthChange = Stats.RoundToInt(health);

			action.healStats = new Stats();
			action.healStats.SetBaseValue(StatType.Shields, action.shieldChange);
			action.healStats.SetBaseValue(StatType.Health, action.healthChange);

			if (addTechBonus && shields > 0.0f)
			{
				// The multiplier uses the Tech of the unit whose turn it is, not this unit's. For
				// example, Tech 5 with techShieldRestore 10 gives 1 + 5 * 10 / 100 = 1.5.
				var tech = CombatManager.Instance.GetCurrentUnit().Stats[StatType.Tech];
				var techShieldBonus = new Stat();
				techShieldBonus.StatType = StatType.Shields;
				techShieldBonus.ModifierType = StatModifierType.Multiply;
				techShieldBonus.Value = 1.0f + (tech * GameManager.Config.skillBonuses.techShieldRestore / 100.0f);
				action.healStats.fixedStats.Add(techShieldBonus);
			}
			
			LuaHandlerResultType handlerResult;
			foreach (var unit in CombatManager.Instance.Units)
			{
				action = LuaEvents.InvokeHandlers<HealAction>(unit, LuaHandlerType.Heal, action, out handlerResult, this, dryRun);
				if (action == null)
				{
					return null;
				}
				else if (unit == this && handlerResult == LuaHandlerResultType.BlockEffect)
				{
					return null;
				}
			}

			return action;
		}

		public void SetShieldsHealth(float shields, float health)
		{
			Stats.SetBaseValue(StatType.Shields, shields);
			Stats.SetBaseValue(StatType.Health, health);
			// Adding zero leaves the values unchanged but sends both stats through the same
			// AddToBase path that other changes use.
			Stats.AddToBase(StatType.Shields, 0.0f);
			Stats.AddToBase(StatType.Health, 0.0f);

			View.UpdateHealthBars();
			_hudNeedsUpdate = false;
		}
		
		public void CancelEffectsAndModifiers(StatFlags flags)
		{
			// Walks backward since Cancel may remove entries, and marks this unit as a card target
			// for each effect it cancels.
			for (var i = _effects.Count - 1; i >= 0; --i)
			{
				var effect = _effects[i];
				if ((flags.HasFlag(StatFlags.PositiveEffect) && effect.IsPositive()) || (flags.HasFlag(StatFlags.NegativeEffect) && effect.IsNegative()))
				{
					CombatManager.Instance.CardTargets.Add(this);					
					effect.Cancel();
				}
			}

			// Stat modifiers matching the flags are removed after the effects are cancelled.
			Stats.RemoveAllModifiers(flags);
		}

		/// <summary>
		/// Applies damage only; popups and Die are left to ShowAttackResults. Only Hit and Misfire
		/// shots change stats here. Status effects are applied first because their start functions
		/// receive the shot by ref before its damage is applied.
		/// </summary>
		public void ProcessAttackResult(Attack attack, AttackTarget target, AttackResult result, string prefix = "")
		{	
			for (var j = 0; j < result.shotResults.Length; j++)
			{
				var shot = result.shotResults[j];
				
				if (shot.hit == HitResult.Missed || shot.hit == HitResult.Evaded)
				{
					continue;
				}

				if (shot.hit == HitResult.Hit || shot.hit == HitResult.Misfire)
				{
					ApplyStatusEffects(ref shot, attack);
					ProcessShotDamage(attack, target, shot);
					
					result.totalRawDamage += shot.rawDamage;
					result.totalDamage += shot.damage;
					result.totalShieldDamage += shot.shieldDamage;
					result.totalHealthDamage += shot.healthDamage;
					
					if (shot.triggeredEffects.Contains(StatType.DelayTurn) && _stats[StatType.DelayTurn] > 0.0f)
					{
						CombatManager.Instance.DelayUnit(this, (int)_stats[StatType.DelayTurn]);
					}

					// A stagger discards one random card from the hand, and only when the hand is
					// not empty.
					if (shot.triggeredEffects.Contains(StatType.StaggerChance) && Hand.Cards.Count > 0)
					{
						Discard(UnityEngine.Random.Range(0, Hand.Cards.Count));
					}
					
					if (shot.damage > 0 && OnDamageReceived != null)
					{
						OnDamageReceived(this, shot);
					}
				}
			}

			// Copies the rounded shields and health back to the persistent character.
			if (Character != null)
			{
				Character.Shields = Stats.RoundToInt(_stats[StatType.Shields]);
				Character.Health = Stats.RoundToInt(_stats[StatType.Health]);
			}
		}
		
		/// <summary>
		/// An instant kill zeroes shields and health and skips the rest of the damage logic.
		/// </summary>
		protected void ProcessShotDamage(Attack attack, AttackTarget target, ShotResult shot)
		{	
			if (shot.triggeredEffects.Contains(StatType.InstantKillChance))
			{
				_stats.SetBaseValue(StatType.Shields, 0.0f);
				_stats.SetBaseValue(StatType.Health, 0.0f);
				return;
			}

			if (!(shot.triggeredEffects.Contains(StatType.PunctureChance) || 
			      shot.triggeredEffects.Contains(StatType.HealthDamageOnly) || 
			      shot.triggeredEffects.Contains(StatType.ShieldDamage) || 
			      shot.triggeredEffects.Contains(StatType.ShieldDamageOnly)))
			{
				// Shields absorb damage first by default. For example, 12 damage against 5 shields
				// gives 5 shield damage and 7 health damage.
				shot.healthDamage = Mathf.Max(shot.damage - _stats[StatType.Shields], 0.0f);
				shot.shieldDamage = shot.damage - shot.healthDamage;
			}
			
			if (shot.triggeredEffects.Contains(StatType.ShieldDamage))
			{
				// Bonus shield damage is a percentage. For example, 10 damage with a 50 percent
				// bonus and 9 shields gives raw 15, shield damage 9, and health damage max(10 - 9
				// / 1.5, 0) = 4, unless the shot is ShieldDamageOnly.
				float shieldBonus = 1.0f + (target.attackStats[StatType.ShieldDamage] / 100.0f);
				float rawShieldDamage = shot.damage * shieldBonus;
				
				shot.shieldDamage = Stats.RoundToInt(Mathf.Min(rawShieldDamage, _stats[StatType.Shields]));
				if (!shot.triggeredEffects.Contains(StatType.ShieldDamageOnly))
				{
					shot.healthDamage = Stats.RoundToInt(Mathf.Max(shot.damage - (shot.shieldDamage / shieldBonus), 0.0f));
				}
			}

			var preShields = _stats[StatType.Shields];
			if (shot.shieldDamage > 0.0f)
			{
				_stats.AddToBase(StatType.Shields, -shot.shieldDamage);
				// Shields are clamped at zero; health is not, so it can go negative.
				if (_stats[StatType.Shields] < 0.0f)
				{
					_stats.SetBaseValue(StatType.Shields, 0.0f);
				}
			}

			var preHealth = _stats[StatType.Health];			
			if (shot.healthDamage > 0.0f)
			{
				_stats.AddToBase(StatType.Health, -shot.healthDamage);
			}

			Debug.Log(string.Format("{0}: {1} shield dmg ({2} -> {3}), {4} health dmg ({5} -> {6})",
			        Name, shot.shieldDamage, preShields, _stats[StatType.Shields], shot.healthDamage, preHealth, _stats[StatType.Health]));
		}

		/// <summary>
		/// If a modifier from the same inventory item already has the same stat and modifier type,
		/// its duration is reset instead of adding another. A matched effect also skips its start
		/// function, while effects with no stat type only run their start function.
		/// </summary>
		protected void ApplyStatusEffects(ref ShotResult shot, Attack attack)
		{	
			if (shot.statusEffects == null)
			{
				return;
			}
			
			foreach (var effect in shot.statusEffects)
			{
				if (effect.StatType != StatType.None)
				{	// Check for existing modifier
					var matched = false;
					if (effect.ModSource != null) {
						foreach (var mod in _stats.modifiers) {
							var source = mod.Source as InventoryItemSource;
							if (source != null && source.Item == effect.ModSource && effect.StatType == mod.StatType && effect.ModifierType == mod.ModifierType) {
								mod.TurnsLeft = effect.Turns;
								matched = true;
							}
						}
					}
					if (matched) {
						continue;
					}

					string effectPrefabName = null;
					if (StatusEffect.defaultStatusEffectPrefabs.ContainsKey(effect.StatType))
					{
						effectPrefabName = StatusEffect.defaultStatusEffectPrefabs[effect.StatType];
					}
					
					var effectFlags = StatModifierFlags.None;
					if (effect.Turns == 0)
					{
						// "0" signifies an unlimited duration
						// Turns 1 tells the modifier to expire at the end of the attack
						effect.Turns = 1;
						effectFlags = StatModifierFlags.HideIcon | StatModifierFlags.Temporary;
					}
					
					// Item sources take priority over ability sources, and the attacking card is
					// the fallback.
					IModifierSource modSource;
					if (effect.ModSource != null)
					{
						modSource = new InventoryItemSource { Item = effect.ModSource };
					}
					else if (effect.AbilitySource != null) {
						modSource = new AbilityModifier { Description = effect.AbilitySource.Name, LocalizedDescription = effect.AbilitySource.LocalizedName };
					}
					else
					{
						modSource = new CardModifier { card = attack.card };
					}
					
					// The effect's own prefab name wins; otherwise the default prefab for its stat
					// is used, if there is one.
					_stats.AddModifier(effect.StatType, effect.Value, effect.Turns, modSource, string.IsNullOrEmpty(effect.EffectPrefabName) ? effectPrefabName : effect.EffectPrefabName, effect.ModifierType, effectFlags, true);
				}

				if (!string.IsNullOrEmpty(effect.StartFunc))
				{
					effect.InvokeStartFunc(attack.attacker, this, ref shot);
				}
			}
		}

		/// <summary>
		/// Refreshes the bars, shows a popup for each shot and one for each resisted effect, then
		/// calls Die if health is at or below zero.
		/// </summary>
		public void ShowAttackResults(Attack attack, AttackResult result, string prefix = "")
		{
			View.UpdateHealthBars();
			_hudNeedsUpdate = false;
			View.UpdateIdleAnimation();

			for (var j = 0; j < result.shotResults.Length; j++)
			{
				var shot = result.shotResults[j];
				
				if (shot.hit == HitResult.Missed)
				{
					View.ShowTextPopup(Localize.GetText("Combat/Miss", Localize.TextTable.Default), Color.red);
				}
				else if (shot.hit == HitResult.Evaded)
				{
					View.ShowTextPopup(Localize.GetText("Combat/Evaded", Localize.TextTable.Default), Color.cyan);
				}
				else if (shot.hit == HitResult.Hit || shot.hit == HitResult.Retargeted || shot.hit == HitResult.Misfire)
				{
					var isLethal = false;
					var sb = new StringBuilder();
					if (prefix != "")
					{
						sb.Append(prefix);
						sb.Append(" ");
					}

					// A lethal shot shows its label but no damage number.
					if (shot.triggeredEffects.Contains(StatType.InstantKillChance))
					{
						sb.Append(string.Format("{0} ", Localize.GetText("Combat/Lethal", Localize.TextTable.Default)));
						isLethal = true;
					}
					
					if (shot.triggeredEffects.Contains(StatType.CriticalChance))
					{
						sb.Append(string.Format("{0} ", Localize.GetText("Combat/Critical", Localize.TextTable.Default)));
					}

					if (!attack.bypassHitCheck && shot.triggeredEffects.Contains(StatType.PunctureChance))
					{
						sb.Append(string.Format("{0} ", Localize.GetText("Combat/Puncture", Localize.TextTable.Default)));
					}

					if (shot.hit == HitResult.Misfire)
					{
						var melee = attack.card != null && attack.card.IsMelee;
						sb.Append(string.Format("{0} ", Localize.GetMisfireText(melee)));
					}
					
					if (!isLethal)
					{
						// Shield-damage shots show the larger of their shield and health damage,
						// not the raw damage value.
						if (shot.triggeredEffects.Contains(StatType.ShieldDamage) || shot.triggeredEffects.Contains(StatType.ShieldDamageOnly))
						{
							sb.Append(Mathf.Max(shot.shieldDamage, shot.healthDamage));
						}
						else
						{
							sb.Append(shot.damage);
						}
					}

					View.ShowTextPopup(sb.ToString(), Color.red);

					if (shot.triggeredEffects.Contains(StatType.StaggerChance))
					{
						View.ShowTextPopup(Localize.GetText("Combat/Stagger", Localize.TextTable.Default), Color.red);
					}
				}
			}

			if (result.resistedEffects.Count > 0)
			{
				var txtResist = Localize.GetText("Combat/Resist", Localize.TextTable.Default);
				foreach (var effect in result.resistedEffects)
				{
					var txtStat = Localize.GetText(string.Format("Stat/{0}", effect.ToString()), Localize.TextTable.Stats);
					var resistText = string.Format("{0}: {1}", txtResist, txtStat);
					View.ShowTextPopup(resistText, Color.cyan);
				}

				Debug.Log("*** RESISTED");
			}

			
			if (Cover != null)
			{
				Cover.ShowDamage();
			}

			if (_stats[StatType.Health] <= 0.0f)
			{
				Debug.Log(Name + " killed, attack card: " + (attack.card != null ? attack.card.Name : "<null>"));
				Die();
			}
		}
		
		/// <summary>
		/// Does nothing the second time. The about-to-be-killed event fires before the flag is set,
		/// and effects and handlers are cleared before UnitKilled.
		/// </summary>
		public void Die()
		{
			if (_isKilled)
			{
				return;
			}

			Events.UnitAboutToBeKilled(this);
			_isKilled = true;
			RemoveAllEffects();
			RemoveAllHandlers();
			Events.UnitKilled(this);

			if (Summoner != null)
			{
				// Takes this unit out of its summoner's list so the summoner no longer tracks it.
				Summoner.SummonedUnits.Remove(this);
			}
		}

		private void OnStatModifierAdded(CombatUnit owner, StatModifier modifier) 
		{
			if (owner != this)
			{
				return;
			}
			
			if (modifier.StatType == StatType.Root)
			{
				// Each Root modifier adds one Melee disable, which is undone when
				// OnStatModifierRemoved sees the matching removal.
				EnableCardType(DisabledCardType.Melee, false);
			}
			else if (modifier.StatType == StatType.Shields || 
			         modifier.StatType == StatType.MaxShields || 
			         modifier.StatType == StatType.Health || 
			         modifier.StatType == StatType.MaxHealth)
			{
				if (CombatManager.Instance.GetCurrentCard() != null)
				{
					_hudNeedsUpdate = true;
				}
				else
				{
					View.UpdateHealthBars();
				}
			}
		}

		/// <summary>
		/// Defers the health-bar refresh while a card is resolving; otherwise it refreshes at once.
		/// </summary>
		public void SetHUDDirty()
		{
			if (CombatManager.Instance.GetCurrentCard() != null)
			{
				_hudNeedsUpdate = true;
			}
			else
			{
				View.UpdateHealthBars();
			}
		}

		private void OnStatModifierRemoved(CombatUnit owner, StatModifier modifier)
		{
			if (owner != this)
			{
				return;
			}

			if (modifier.StatType == StatType.Root)
			{
				EnableCardType(DisabledCardType.Melee, true);
			}
			else if (modifier.StatType == StatType.Shields || 
			         modifier.StatType == StatType.MaxShields ||
			         modifier.StatType == StatType.Health || 
			         modifier.StatType == StatType.MaxHealth)
			{
				SetHUDDirty();
			}
			// Runs for every modifier removed from this unit, whatever its stat.
			View.UpdateIdleAnimation();
		}

		private void OnStatChanged(CombatUnit owner, StatType type, float change)
		{
			if (owner != this)
			{
				return;
			}
			
			if (type == StatType.Shields || 
			    type == StatType.MaxShields || 
			    type == StatType.Health || 
			    type == StatType.MaxHealth)
			{
				SetHUDDirty();
			}
		}
		
		/// <summary>
		/// Fires for every card played by any unit; each unit flushes only its own pending refresh.
		/// </summary>
		private void OnCardPlayed(PlayedCard played)
		{
			if (_hudNeedsUpdate)
			{
				View.UpdateHealthBars();
				_hudNeedsUpdate = false;
			}
		}

		/// <summary>
		/// Works on a copy of the list. For each category whose actor field on Neurone is false, it
		/// removes cards carrying the matching property; for example, Psychic set to false drops
		/// every card with "Neurone_Psychic".
		/// </summary>
		private List<Card> EndBossFilterCards(List<Card> cards) {
			var filteredCards = new List<Card>(cards);
			Debug.Log("*** boss cards: " + filteredCards.Count);
			foreach (var boss in bossCategories) {
				if (!PixelCrushers.DialogueSystem.DialogueLua.GetActorField("Neurone", boss).AsBool) {
					Debug.Log("*** boss remove " + boss);
					var propName = string.Format("Neurone_{0}", boss);
					filteredCards.RemoveAll(card => card.HasProperty(propName));
					Debug.Log(" -> cards: " + filteredCards.Count);
				}
			}
			return filteredCards;
		}

		/// <summary>
		/// Each name is used both as a Dialogue System actor field and as the suffix of a card
		/// property.
		/// </summary>
		private static readonly string[] bossCategories = new[]
			{ "Melee", "Ranged", "Explosives", "Minions", "Shields", "Hacking", "Beneficial", "Purge",
			"Toxin", "Functions", "Construction", "Magnetic", "Morale", "Presence", "Psychic" };
	}
}
