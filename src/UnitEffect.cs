using System.Collections.Generic;
using Language.Lua;
using UnityEngine;

namespace Derelicts {
	/// <summary>
	/// A timed effect on a combat unit, with optional Lua callbacks on tick and on cancel.
	/// </summary>
	public class UnitEffect : ITickEffect {
		public CombatUnit unit;
		public string effectResourceName;
		public LuaFunction onTick; // Callback to invoke when the effect ticks at the start of a unit's turn.
		public LuaFunction onCancel;  // Callback to invoke if the effect expires or is cancelled.
		public UnitEffectView view;
		// The effect is sourced from this card.  Null for non card effects
		public Card card;
		public StatFlags flags;
		public StatusIconType iconType;
		public string description;

		public CombatUnit Owner { get; set; }
		public int TurnsLeft { get; set; }
		public bool FreeTick { get; set; }
		public IModifierSource Source { get; set; }
		public string CardName { get; private set; }

		// Tags can be used to validate that an effect is being cancelled by the callback that originally set it.
		public HashSet<string> Tags { get; set; }

		private List<int> _luaCallbackIds;  // Event ids to remove when the effect is canceled
		public LuaUserdata luaEffect;

		public UnitEffect(CombatUnit u, string resource, int turns, IModifierSource source, LuaFunction tickCallback, LuaFunction cancelCallback, StatFlags statFlags) {
			unit = u;
			effectResourceName = resource;
			TurnsLeft = turns;
			onTick = tickCallback;
			onCancel = cancelCallback;
			Source = source;
			CardName = Source != null ? Source.LocalizedDescription : "";
			// Captures whichever card CombatManager reports as current when the effect is created.
			// Tick later uses it as the callback owner.
			card = CombatManager.Instance.GetCurrentCard();
			flags = statFlags;
			Tags = new HashSet<string>();
			_luaCallbackIds = new List<int>();
			if (!string.IsNullOrEmpty(effectResourceName)) {
				SetEffectPrefab(effectResourceName);
			}
		}

		internal void AddCallback(int id) {
			_luaCallbackIds.Add(id);
		}

		public void SetEffectPrefab(string prefabName) {
			// Clean up the old view first to avoid having more than one floating around
			if (view != null) {
				view.Cleanup();
			}

			view = UnitEffectView.CreateEffect(prefabName, unit);
		}

		public void SetIcon(StatusIconType icon) {
			iconType = icon;
			// Edge case where effects are operating on dead units
			if (unit == null || unit.IsDead || unit.View == null) {
				return;
			}
			unit.View.HUD.Icons.SetIcon(this, iconType);
		}

		public void SetDescription(string desc) {
			description = desc;
		}

		/// <summary>
		/// Replaces Source, which is also the callback owner used while onCancel runs.
		/// </summary>
		public void SetCardName(string name) {
			Source = new GenericCallbackModifier() { LocalizedDescription = name };
			CardName = name;
		}

		/// <summary>
		/// Returns false only when the effect has just expired and cancelled itself. A TurnsLeft of
		/// -1 never counts down or expires. FreeTick spares one decrement and then clears, so an
		/// effect with 1 turn left and FreeTick set survives one extra tick.
		/// </summary>
		public bool Tick() {
			if (luaEffect != null && onTick != null) {
				// Force the callbackOwner to be ourself -- this causes events registered during the tick to be owned by this effect.
				var saveOwner = LuaCombat.callbackOwner;
				LuaCombat.SetCallbackOwner(new CardModifier() { card = this.card });
				onTick.Invoke(luaEffect);
				LuaCombat.SetCallbackOwner(saveOwner);
			}

			if (TurnsLeft == -1) {
				Events.PostEffectTick(this);
				return true;
			}

			if (!FreeTick) {
				TurnsLeft--;
			}
			FreeTick = false;


			Events.PostEffectTick(this);
			if (TurnsLeft <= 0) {
				CancelEffect(false);
				return false;
			}

			return true;
		}

		public bool IsPositive() {
			return (flags & StatFlags.PositiveEffect) > 0;
		}

		public bool IsNegative() {
			return (flags & StatFlags.NegativeEffect) > 0;
		}

		public void Cancel() {
			CancelEffect();
		}

		// When called by an effect being cancelled by itself, removeFromUnit will be false because the effect has already
		// been removed.
		public void CancelEffect(bool removeFromUnit = true) {
			if (onCancel != null) {
				// Do cancel with whoever set this effect as the current owner, in case some lua script requires access
				// to these things.
				var saveOwner = LuaCombat.callbackOwner;
				LuaCombat.SetCallbackOwner(Source);
				onCancel.Invoke(luaEffect);
				LuaCombat.SetCallbackOwner(saveOwner);
			}
			Events.UnitEffectEnded(this);

			// Removes the Lua event callbacks registered through AddCallback, so they stop firing
			// after the effect ends.
			foreach (var id in _luaCallbackIds) {
				LuaEvents.RemoveCallback(id);
			}

			if (view != null) {
				view.Cleanup();
			}

			if (removeFromUnit) {
				unit.RemoveEffect(this);
			}
		}

		// true if 'tag' is contained in the set of tags, case insensitive.
		public bool HasTag(string tag) {
			// Search for string without regard to case.
			bool found = false;
			foreach (var t in Tags) {
				if (string.Equals(tag, t, System.StringComparison.OrdinalIgnoreCase)) {
					found = true;
				}
			}
			return found;
		}
	}
}
