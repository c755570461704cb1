using System.Collections.Generic;
using UnityEngine;
using System;
using System.Linq;
using System.Linq.Expressions;

namespace Derelicts {
	public class Character {
		public string Name { get; set; }
		public string OriginalLanguageCode { get; set;}
		public string Nickname { get; set; }
		public string PortraitID { get; set; }
		public Sprite Portrait { get; set; }
		public CharacterClass Class { get; set; }
		public DatabaseEntryRef<AbilityTree> Specialization { get; set; }
		public DatabaseEntryRef<CharacterPersonality> Personality { get; set; }
		public int Level { get; set; }
		public int Experience { get; set; }

		// Health
		private int _health;
		public int Health {
			get {
				return _health;
			}
			set {
				// Keep value from going below 0
				value = Mathf.Max(value, 0);

				if (value != _health) {
					Events.CharacterHealthChanged (this, _health, value);
					_health = value;
				}
			}
		}
		public int MaxHealth { get; set; }
		public int BaseHealth { get; set; }

		// Shields
		private int _shields;
		public int Shields {
			get {
				return _shields;
			}
			set {
				if (value != _shields) {
					Events.CharacterShieldsChanged (this, _shields, value);
					_shields = value;
				}
			}
		}
		public int MaxShields { get; set; }


		// Crew order, with natural sorting (smaller values first)
		// Negative value indicates subordinates (all negativer come first, so
		// we can have generals, captains, and subordinates).
		public int Order { get; set;}

		// A note about inventory: inventory for both the real
		// Character and the CombatUnits uses the same reference.
		public CharacterInventory Inventory { get; set; }

		public Dictionary<string,OwnedAbility> Abilities { get; set; }

	    // Persistence does not store this value. It is only used ephemerally by the game.
		public GameObject UnitView { get; set; }

		//
		// This is only used in combat as a means for referring back to what data structure
		// is used for this character.
		//
		public string CharacterMap { get; set; }


		// Cost of outfitting this character for a mission
		public int MissionCost { get; set; }

        public List<Stat> BonusStats { get; set; }

        /// <summary>
        /// Full stat set: everything from StatsWithoutBonus plus BonusStats. Each read rebuilds the
        /// set, so cache the result rather than reading it in a loop.
        /// </summary>
        public Stats Stats {
			get {
				Stats result = StatsWithoutBonus;
			    result.AddStats(BonusStats);
                return result;
			}
		}

	    /// <summary>
	    /// Specialization stats are taken at Level - 2, so a level 3 character gets specialization
	    /// stats as if at level 1, and lower levels clamp to the base values.
	    /// </summary>
	    public Stats StatsWithoutBonus {
	        get
	        {
	            var result = Inventory.GetSupportStats().Clone();
	            result.AddStats(TestStats);
	            result.modifiers.AddRange(StatModifiers);
                
	            result.AddStats(GetAbilityStats());
	            result.AddStats(GetPersonalityStats());

	            if (Class != null)
	            {
	                result.AddStats(Class.GetStatsForLevel(Level));
	            }

	            if (Specialization != null)
	            {
	                result.AddStats(Specialization.Entry.GetStatsForLevel(Level - 2));
	            }
	            return result;
	        }
	    }

		// KLUDGE: Hack for adding stats for experience values.
		public Stat[] TestStats { get; set; }

		// experimental
		public int BonusAbilityPoints { get; set; }

		// Modifier for all the character's stats. Can be positive or negative. 100% means incapacitate a unit, or give a huge bonus.
		public List<StatModifier> StatModifiers { get; set; }

		public Character() {
			BonusStats = new List<Stat> ();
			StatModifiers = new List<StatModifier> ();
		}

		/// <summary>
		/// Throws if every localized name is already used by a crew member, because Random.Range(0,
		/// 0) returns 0 and names[0] is then out of range.
		/// </summary>
		public static string GetRandomName() {
			var names = new List<string>();

			var table = Localize.GetTable(Localize.TextTable.ActorsQuests);

			foreach (var item in table.fields) {
				if(item.name.StartsWith("CharacterNames")) {
					foreach(var name in table[item.name].Split(new char[]{','}, StringSplitOptions.RemoveEmptyEntries)) {
						names.Add(name.Trim());
					}
				}
			}

			// removing names that are in use already
			foreach(var other in GameManager.State.Characters) {
				// List.Remove drops only the first match, so a name listed twice in the table can
				// still be picked once after being removed.
				names.Remove(other.Name);
			}

			return names[UnityEngine.Random.Range(0, names.Count)];
		}

		/// <summary>
		/// Builds ability cards from ranks and selected card counts, then expands every card's
		/// description with the character's stats plus inventory attack bonuses.
		/// </summary>
		public List<Card> GetAllCards() {
			List<Card> cards = Inventory.GetAllCards ();

			Stats stats;
			stats = Stats.Clone();
			stats.AddStats(Inventory.GetBonusAttackStats());

			// Add one instance of each type available. Does not differentiate between number of cards at the moment.
			foreach(string abilityName in Abilities.Keys) {
				if (Abilities [abilityName].ability == null) {
					// The ability reference is resolved lazily from the database by its key and
					// cached on the owned entry.
					Abilities [abilityName].ability = Database.Instance.GetEntry<CharacterAbility> (abilityName);
				}
				CharacterAbility ability = Abilities [abilityName].ability;
				if (!string.IsNullOrEmpty (ability.CardId)) {
					// Never produces more cards than the current rank allows, even if more were
					// selected at a higher rank earlier.
					int numberOfCards = Mathf.Min (Abilities [abilityName].numCardsSelected, ability.GetNumberOfCards (Abilities[abilityName].rank));
					for (int i = 0; i < numberOfCards; i++) {
						Card card = Card.CreateInstance (ability.CardId);
						card.Source = ability;
						card.Character = this;

						int abilityRank = GetAbilityRank (ability);

						card.Description = CharacterAbility.GetTextForRank (card.LocalizedDescription, abilityRank);
						card.Description = ability.ExpandValues (card.Description, abilityRank, true, stats, card.Type);
						card.ExpandAbilityStats (abilityRank);
						card.AbilityRank = abilityRank;
						cards.Add(card);
					}
				}
			}

			// Handle the current combat unit vs. the actual.
			var currentUnit = LuaCombat.GetCurrentUnit();
			// Description expansion reads the current combat unit, so a temporary unit for this
			// character is swapped in and the previous one is restored afterwards; skipping the
			// restore leaves combat pointing at the wrong unit.
			LuaCombat.UpdateCurrentUnit(GetCombatUnit());

			// expand descriptions for regular cards
			foreach (Card card in cards) {
				card.Description = card.ExpandValues(card.IsAbility ? card.Description : card.LocalizedDescription, stats, true);
			}

			// Reset current unit to original reference.
			LuaCombat.UpdateCurrentUnit(currentUnit);

			return cards;
		}

		/// <summary>
		/// Shields are always refilled to the new maximum, while health is only clamped down and
		/// never raised here.
		/// </summary>
		public void UpdateMaxShieldsAndHealth() {
			int oldShields = Shields;
			int oldHealth = Health;

			// The stat set including all stats except for the unitholder.
			var stats = Inventory.GetSupportStats ().Clone ();
			stats.AddStats (BonusStats);
			stats.AddStats (TestStats);
			stats.AddStats (GetAbilityStats ());
			stats.AddStats (GetPersonalityStats ());
			// The team amplifier is included so MaxShields reflects crew-wide bonuses, unlike
			// StatsWithoutBonus.
			stats.AddStats (GetTeamShieldAmplifierStat ());

			MaxShields = Stats.RoundToInt (stats [StatType.MaxShields]);
			Shields = MaxShields;

			// Class may be null
			if (Class != null) {
				BaseHealth = (int)Class.GetStatForLevel (StatType.MaxHealth, Level);
			}
			MaxHealth = BaseHealth + Stats.RoundToInt (stats [StatType.MaxHealth]); // Sum of base + equipment stats.

			if (Shields > MaxShields) {
				Shields = MaxShields;
			}
			if (Health > MaxHealth) {
				Health = MaxHealth;
			}

			// The property setters already raise change events, so these calls report the net
			// change a second time.
			if (oldShields != Shields) {
				Events.CharacterShieldsChanged (this, oldShields, Shields);
			}
			if (oldHealth != Health) {
				Events.CharacterHealthChanged (this, oldHealth, Health);
			}
		}

		/// <summary>
		/// Combines every crew member's rank in the amplifier as one multiplier. For example, two
		/// members whose Shields values are 1.2 and 1.1 give 1 + 0.2 + 0.1 = 1.3.
		/// </summary>
		private Stat[] GetTeamShieldAmplifierStat() {
			Stat statOutput = new Stat ();
			statOutput.StatType = StatType.MaxShields;
			statOutput.ModifierType = StatModifierType.Multiply;
			float baseValue = 1.0f;

			// gather value
			var source = CharacterAbility.GetAbility ("Team Shield Amplifier");
			// player might not have unlocked it yet
			if (source != null) {
				statOutput.Source = source;
				foreach (Character character in GameManager.State.Characters) {
					int rank = character.GetAbilityRank (source);
					if (rank > 0) {
						baseValue += source.GetValue ("Shields", rank) - 1;
					}
				}
			}

			statOutput.Value = baseValue;

			// use
			return new Stat[]{statOutput};
		}

		public void ApplyDamage(int damage) {
			var oldShields = Shields;
			var oldHealth = Health;

			// Shields first. Then health.
			if (damage > Shields) {
				damage -= Shields;
				Shields = 0;
				Health -= damage;
				if (Health < 0) {
					Health = 0;
				}
			} else {
				Shields -= damage;
			}
			// Events fire even when nothing changed, for example on zero damage, on top of the
			// events raised by the setters.
			Events.CharacterShieldsChanged (this, oldShields, Shields);
			Events.CharacterHealthChanged (this, oldHealth, Health);
		}

		// Reduce health, but not shields.
		public void DamageHealth(int damage) {
			var oldHealth = Health;

			Health -= damage;
			if (Health < 0) {
				Health = 0;
			}
			Events.CharacterHealthChanged (this, oldHealth, Health);
		}


		/// <summary>
		/// Pass -1 to heal to full. Any other value is capped at MaxHealth, and a negative value
		/// other than -1 lowers health.
		/// </summary>
		public void Heal(int heal) {
			var oldHealth = Health;

			// -1 means a complete heal
			if (heal == -1) {
				if (Health != MaxHealth) {
					Health = MaxHealth;
					Events.CharacterHealthChanged (this, oldHealth, Health);
				}
			} else {
				if (Health < MaxHealth) {
					Health = Mathf.Min (Health + heal, MaxHealth);
					Events.CharacterHealthChanged (this, oldHealth, Health);
				}
			}
		}

		/// <summary>
		/// Divides by zero, giving infinity or NaN, if two consecutive levels need the same XP.
		/// </summary>
		public float GetFractionToNextLevel() {
			int lastLevelXP = GameManager.Instance.config.GetLevelXP(Level);
			int currentLevelXP = GameManager.Instance.config.GetLevelXP(Level + 1);

			return (float)(Experience - lastLevelXP)/(float)(currentLevelXP - lastLevelXP);
		}

		// Returns the new xp
		public int AddXP(int xp) {

			Experience = Experience + xp;

			// Cap
			Experience = Mathf.Min (Experience, GameManager.Config.GetLevelXP (10));
			Events.XPGained(this, xp);

			// Check for level up
			int oldLevel = Level;
			Level = GameManager.Instance.config.GetLevelForXP(Experience);
			if (Level > oldLevel) {
				// Check if health gets updated (true if at full health before leveling).
				bool upgradeHealth = Health == MaxHealth;
				UpdateMaxShieldsAndHealth ();
				if (upgradeHealth && Health < MaxHealth) {
					Heal (MaxHealth - Health);
				}

				Events.LevelUp (this, oldLevel, Level);
			}

			return Experience;
		}

		public int GetAbilityRank(CharacterAbility ability) {
			// Abilities are keyed by DatabaseID as a string, not by ability name.
			if (Abilities.ContainsKey (ability.DatabaseID.ToString())) {
				return Abilities [ability.DatabaseID.ToString()].rank;
			}
			return 0;
		}

		public List<Stat> GetAbilityStats() {
			var stats = new List<Stat> ();
			foreach (var entry in Abilities) {
				var skill = entry.Value;
				if (skill.ability == null) {
					skill.ability = Database.Instance.GetEntry<CharacterAbility> (entry.Key);
				}
				stats.AddRange (skill.ability.GetStats(skill.rank));
			}
			return stats;
		}


		public Stat[] GetPersonalityStats() {
			if (Personality != null) {
				return Personality.Entry.GetStats ();
			} else {
				return new Stat[] { };
			}
		}

		public int GetAvailableAbilityPoints() {
			int points = GameManager.Config.GetTotalAbilityPointsForLevel (Level);
			points += BonusAbilityPoints;

			foreach (var ability in Abilities.Values) {
				points -= ability.rank;
			}
			return points;
		}

		public bool CanUpgradeAbility(CharacterAbility ability) {
			// Ability points can go negative if ranks were set directly, and this check also
			// blocks upgrades in that case.
			if (GetAvailableAbilityPoints () <= 0) {
				return false;
			}
			if (GetAbilityRank (ability) >= ability.NumberOfRanks) {
				return false;
			}
			// Throws if Class is null. Specialization is compared as a DatabaseEntryRef.
			return ability.Tree.Equals(Class.AbilityTree) || ability.Tree.Equals(Specialization);
		}

		public void SetAbilityRank(CharacterAbility ability, int rank) {
			if (Abilities.ContainsKey (ability.DatabaseID.ToString())) {
				// An existing rank is overwritten without clamping, while a new entry clamps to
				// the range 1..NumberOfRanks. The card count uses the unclamped rank.
				Abilities [ability.DatabaseID.ToString()].rank = rank;
			} else {
				var owned = new OwnedAbility { ability = ability };
				owned.rank = Mathf.Clamp (rank, 1, ability.NumberOfRanks);

				// Passive abilities have no cards.
				if (!string.IsNullOrEmpty (ability.CardId)) {
					owned.numCardsSelected = ability.GetNumberOfCards (rank);
				}

				Abilities.Add (ability.DatabaseID.ToString (), owned);
			}
		}

		public CombatUnit GetCombatUnit() {
			var unit = new CombatUnit ();

			unit.Character = this;

			unit.CharacterMap = CharacterMap;
			unit.Team = CombatTeam.Player;
			unit.Type = UnitType.Biological | UnitType.Mechanical;
			unit.Name = Name;
			unit.DisplayName = UIHelpers.GetCharacterNameWithFontTags(this, LanguageFontType.Exo);
			unit.Level = Level;
			unit.Order = Order;
			unit.Portrait = Portrait;

			// Hm, this actually can be copied by reference I think. Since changes will be applied to the source inventory.
			unit.Inventory = Inventory;

			// Reset stats
			UpdateUnitStats(unit);

			return unit;
		}

		public void UpdateUnitStats(CombatUnit unit) {

			// Copy of the stats for the character.
			unit.Stats = Inventory.GetSupportStats().Clone();
			unit.Stats.owner = unit;

			unit.Stats.AddStats(BonusStats);
			unit.Stats.AddStats(TestStats);

			unit.Stats.modifiers.AddRange(StatModifiers);
			// Rebinds the shared StatModifier objects to this unit, which also affects any other
			// unit built from the same character.
			foreach (var modifier in unit.Stats.modifiers) {
				modifier.Owner = unit;
			}

        	unit.Stats.AddStats(GetAbilityStats());
            unit.Stats.AddStats(GetPersonalityStats());
        	unit.Stats.AddStats(GetTeamShieldAmplifierStat());
			if (Class != null) {
				unit.Stats.AddStats(Class.GetStatsForLevel(Level));
			}

			if (Specialization != null)
			{
				unit.Stats.AddStats(Specialization.Entry.GetStatsForLevel(Level - 2));
			}

			// Units start combat with full shields but with the character's current health.
			unit.Stats.SetBaseValue(StatType.Shields, unit.Stats[StatType.MaxShields]);
			unit.Stats.SetBaseValue(StatType.Health, Health);

			// Default MaxHealth depending on CombatUnit.
			var currentMaxHealth = unit.Stats [StatType.MaxHealth];
			// If nothing else supplies MaxHealth, fall back to the stat-set value and then to the
			// character's stored MaxHealth.
			if (unit.Stats.GetValue (StatType.MaxHealth) <= 0) {
				if (currentMaxHealth > 0) {
					unit.Stats.SetBaseValue (StatType.MaxHealth, currentMaxHealth);
				} else {
					unit.Stats.SetBaseValue (StatType.MaxHealth, MaxHealth);	
				}
			}
		}
	}
}
