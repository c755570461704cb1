/*
 * Builds a per-stat table of flags, default value and status icon once, in the static constructor,
 * and exposes it through extension methods on StatType. Flag queries and GetProperties index that
 * table directly, so any StatType passed to them must have an entry. Display names come from the
 * localization Stats table through a "Stat/" key. IsSkill ignores the table and answers from a
 * fixed switch.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Derelicts {
	/// <summary>
	/// Static description of one stat: its flags (percent, rounding, support, positive or
	/// negative), the value it starts at and the icon shown for it.
	/// </summary>
	public struct StatProperties {
		public StatFlags flags;
		public float defaultValue;
		public StatusIconType iconType;

		/// <summary>
		/// Every parameter is optional, but a call with no arguments binds to the struct's implicit
		/// zeroing constructor instead of this one. The table's entries for None, DelayTurn and
		/// OverrideWeaponDamage therefore get default (zero) fields. Those match these parameter
		/// defaults only if StatFlags.None and StatusIconType.None are zero.
		/// </summary>
		public StatProperties(
			StatFlags statFlags = StatFlags.None,
			float defValue = 0f,
			StatusIconType defaultIcon = StatusIconType.None)
		{
			flags = statFlags;
			defaultValue = defValue;
			iconType = defaultIcon;
		}
	}

	// Using a static dictionary instead of an actual enum extensions class to be able to have SharpSerializer correctly serialize and deserialize it, on CharacterInstance.StatBonuses.
	public static class StatTypeExtensions {

		/// <summary>
		/// Runs once before the first use of any member of this class, so statProperties is filled
		/// before any lookup reaches it.
		/// </summary>
		static StatTypeExtensions() {
			// Each key may appear only once: a duplicate StatType makes the initializer's Add
			// throw ArgumentException, which fails the type's static initialization for every
			// later use. Second arguments set starting values: CriticalChance starts at 5,
			// CriticalDamageMultiplier at 150, the to-hit chances at 100,
			// InvisibilityDamageMultiplier at 1.25 and SummonLimit at 1. Entries that use only the
			// named defaultIcon argument keep a default value of 0.
			statProperties = new Dictionary<StatType, StatProperties>() {
				{ StatType.None, new StatProperties() },

				// Ship stats
				{ StatType.MaxShields, new StatProperties(StatFlags.RoundToInt | StatFlags.Support | StatFlags.PositiveEffect) },
				{ StatType.Shields, new StatProperties(StatFlags.Support) },
				{ StatType.Health, new StatProperties(StatFlags.Support | StatFlags.RoundToInt) },

				// Damage
				{ StatType.Damage, new StatProperties(StatFlags.PositiveEffect) },
				{ StatType.DamageRange, new StatProperties(StatFlags.PositiveEffect) },
				{ StatType.DamageResistance, new StatProperties(StatFlags.PercentValue | StatFlags.PositiveEffect | StatFlags.Support) },

				// Crit
				{ StatType.CriticalChance, new StatProperties(StatFlags.PercentValue | StatFlags.PositiveEffect, 5) },
				{ StatType.MeleeCriticalChance, new StatProperties(StatFlags.PercentValue | StatFlags.PositiveEffect) },
				{ StatType.RangedCriticalChance, new StatProperties(StatFlags.PercentValue | StatFlags.PositiveEffect) },
				{ StatType.CriticalDamageMultiplier, new StatProperties(StatFlags.PercentValue | StatFlags.PositiveEffect, 150) },

				// Evasion
				{ StatType.Evasion, new StatProperties(StatFlags.PercentValue | StatFlags.PositiveEffect | StatFlags.Support) },

				// Energy
				{ StatType.CardEnergyCost, new StatProperties(StatFlags.NegativeEffect) },
				{ StatType.CardsToPlay, new StatProperties(StatFlags.PositiveEffect | StatFlags.Support, 1.0f, StatusIconType.Energize) },
				{ StatType.Initiative, new StatProperties(StatFlags.PositiveEffect | StatFlags.Support) },
				{ StatType.EnergyEfficiency, new StatProperties(StatFlags.PercentValue | StatFlags.PositiveEffect | StatFlags.Support) },
				{ StatType.Knockdown, new StatProperties(StatFlags.NegativeEffect) },

				// Invisibility
				{ StatType.Stun, new StatProperties(StatFlags.NegativeEffect, defaultIcon: StatusIconType.Stun) },
				{ StatType.Invisibility, new StatProperties(StatFlags.PositiveEffect) },

				// Accuracy
				{ StatType.ToHitChance, new StatProperties(StatFlags.PercentValue | StatFlags.PositiveEffect, 100, StatusIconType.MissChance) },
				{ StatType.Accurate, new StatProperties(StatFlags.PositiveEffect) },
				{ StatType.RecycleChance, new StatProperties(StatFlags.PercentValue | StatFlags.PositiveEffect | StatFlags.Support) },
				{ StatType.StaggerChance, new StatProperties(StatFlags.PercentValue | StatFlags.PositiveEffect) },
				{ StatType.StunChance, new StatProperties(StatFlags.PercentValue | StatFlags.PositiveEffect) },
				{ StatType.Overload, new StatProperties(StatFlags.NegativeEffect, defaultIcon: StatusIconType.Overload) },
				{ StatType.IgnoreDamageResistance, new StatProperties(StatFlags.PercentValue | StatFlags.PositiveEffect) },
				{ StatType.InstantKillChance, new StatProperties(StatFlags.PercentValue | StatFlags.PositiveEffect) },
				{ StatType.InvisibilityDamageMultiplier, new StatProperties(StatFlags.PositiveEffect, 1.25f) },
				{ StatType.FireChance, new StatProperties(StatFlags.PercentValue | StatFlags.PositiveEffect) },
				{ StatType.ColdChance, new StatProperties(StatFlags.PercentValue | StatFlags.PositiveEffect) },
				{ StatType.AcidChance, new StatProperties(StatFlags.PercentValue | StatFlags.PositiveEffect) },
				{ StatType.ShockChance, new StatProperties(StatFlags.PercentValue | StatFlags.PositiveEffect) },
				{ StatType.EnergyGain, new StatProperties(StatFlags.PercentValue | StatFlags.PositiveEffect) },
				{ StatType.Cold, new StatProperties(StatFlags.NegativeEffect) },
				{ StatType.Radiation, new StatProperties(StatFlags.NegativeEffect) },

				// Multihit
				{ StatType.MaxHealth, new StatProperties(StatFlags.Support | StatFlags.PositiveEffect) },
				{ StatType.PunctureChance, new StatProperties(StatFlags.PercentValue | StatFlags.PositiveEffect) },
				{ StatType.DelayTurn, new StatProperties() },
				{ StatType.NumberOfAttacks, new StatProperties(StatFlags.PositiveEffect) },
				{ StatType.DamageRangeMultiplierMin, new StatProperties(StatFlags.PositiveEffect) },
				{ StatType.DamageRangeMultiplierMax, new StatProperties(StatFlags.PositiveEffect) },
				{ StatType.DisableActions, new StatProperties(StatFlags.NegativeEffect) },
				{ StatType.OverrideWeaponDamage, new StatProperties() },
				{ StatType.ShieldDamage, new StatProperties(StatFlags.PercentValue | StatFlags.PositiveEffect) },
				{ StatType.MisfireChance, new StatProperties(StatFlags.PercentValue | StatFlags.NegativeEffect) },
				{ StatType.NumberOfShots, new StatProperties(StatFlags.PositiveEffect) },

				// Root
				{ StatType.Root, new StatProperties(StatFlags.NegativeEffect) },
				{ StatType.RootChance, new StatProperties(StatFlags.PercentValue | StatFlags.PositiveEffect) },
				{ StatType.Taunt, new StatProperties(StatFlags.PositiveEffect, defaultIcon: StatusIconType.Taunt) },
				{ StatType.Armor, new StatProperties(StatFlags.RoundToInt | StatFlags.Support | StatFlags.PositiveEffect) },

				// Mentalism
				{ StatType.ShieldDrain, new StatProperties(StatFlags.PercentValue | StatFlags.PositiveEffect) },
				{ StatType.Fear, new StatProperties(StatFlags.NegativeEffect, defaultIcon: StatusIconType.MentalDebuff) },
				{ StatType.Confusion, new StatProperties(StatFlags.NegativeEffect, defaultIcon: StatusIconType.MentalDebuff) },

				// Messing with our abilities!
				{ StatType.RangedToHitChance, new StatProperties(StatFlags.PercentValue | StatFlags.PositiveEffect, 100, StatusIconType.MissChance) },
				{ StatType.MeleeToHitChance, new StatProperties(StatFlags.PercentValue | StatFlags.PositiveEffect, 100, StatusIconType.MissChance) },
				{ StatType.RangedEvasion, new StatProperties(StatFlags.PercentValue | StatFlags.PositiveEffect | StatFlags.Support, 0, StatusIconType.EvationBuff) },
				{ StatType.MeleeEvasion, new StatProperties(StatFlags.PercentValue | StatFlags.PositiveEffect | StatFlags.Support, 0, StatusIconType.EvationBuff) },
				{ StatType.SpreadChance, new StatProperties(StatFlags.PercentValue | StatFlags.PositiveEffect | StatFlags.Support) },
				{ StatType.SpreadToHitChance, new StatProperties(StatFlags.PercentValue | StatFlags.PositiveEffect | StatFlags.Support, 100) },

				// Basic skills,
				{ StatType.FastDeployment, new StatProperties(StatFlags.PositiveEffect | StatFlags.Support) },
				{ StatType.Weaponry, new StatProperties(StatFlags.PositiveEffect | StatFlags.Support) },
				{ StatType.Tech, new StatProperties(StatFlags.PositiveEffect | StatFlags.Support) },
				{ StatType.Scavenging, new StatProperties(StatFlags.PositiveEffect | StatFlags.Support) },
				{ StatType.Medical, new StatProperties(StatFlags.PositiveEffect | StatFlags.Support) },
				{ StatType.Speech, new StatProperties(StatFlags.PositiveEffect | StatFlags.Support) },
				{ StatType.Focus, new StatProperties(StatFlags.PercentValue | StatFlags.PositiveEffect | StatFlags.Support) },
				{ StatType.PriceBonus, new StatProperties(StatFlags.PositiveEffect | StatFlags.Support) },
				{ StatType.QuestRewardBonus, new StatProperties(StatFlags.PositiveEffect | StatFlags.Support) },

				// Misc
				{ StatType.ScanRange, new StatProperties(StatFlags.PositiveEffect | StatFlags.Support) },
				{ StatType.ShieldDamageOnly, new StatProperties(StatFlags.PositiveEffect) },
				{ StatType.ShotSpread, new StatProperties(StatFlags.PercentValue) },
				{ StatType.StunResistance, new StatProperties(StatFlags.PercentValue | StatFlags.PositiveEffect | StatFlags.Support) },
				{ StatType.InitiativeToDamage, new StatProperties(StatFlags.PercentValue) },
				{ StatType.InstantKillResistance, new StatProperties(StatFlags.PercentValue | StatFlags.PositiveEffect | StatFlags.Support) },
				{ StatType.HealthDamageOnly, new StatProperties(StatFlags.PositiveEffect) },
				{ StatType.SummonLimit, new StatProperties(StatFlags.PositiveEffect | StatFlags.Support, 1) },
				{ StatType.HazardImmunity, new StatProperties(StatFlags.PositiveEffect | StatFlags.Support) },
				{ StatType.MentalResistance, new StatProperties(StatFlags.PercentValue | StatFlags.PositiveEffect | StatFlags.Support) },
				{ StatType.HealthDamage, new StatProperties(StatFlags.PercentValue | StatFlags.PositiveEffect | StatFlags.Support) },
			};
		}

		/// <summary>
		/// Public and writable, so outside code can replace or edit entries; the lookups below read
		/// whatever is stored here at call time.
		/// </summary>
		public static Dictionary<StatType, StatProperties> statProperties;

		/// <summary>
		/// Builds the key from the enum member's name, so StatType.Armor looks up "Stat/Armor" in
		/// the Stats table; renaming an enum member changes its key.
		/// </summary>
		public static string GetDisplayName(this StatType stat) {
			return Localize.GetText($"Stat/{stat}", Localize.TextTable.Stats);
		}

		// Get the string suitable for lookups into the Stats table, not a string ready for display to the user.
		public static string GetDefaultName(this StatType stat) {
			// Uses the same "Stat/<name>" key as GetDisplayName, but passes it to
			// Localize.GetDefaultText instead of GetText.
			return Localize.GetDefaultText($"Stat/{stat}", Localize.TextTable.Stats);
		}

		/// <summary>
		/// Indexes the dictionary directly, so a StatType without an entry throws
		/// KeyNotFoundException instead of returning a default StatProperties.
		/// </summary>
		public static StatProperties GetProperties(this StatType stat) {
			return statProperties[stat];
		}

		/// <summary>
		/// Tests the Support bit of the stat's flags. Armor (RoundToInt | Support | PositiveEffect)
		/// gives true and Damage (PositiveEffect) gives false. A missing entry throws
		/// KeyNotFoundException, as in GetProperties.
		/// </summary>
		public static bool IsSupport(this StatType stat) {
			return (statProperties[stat].flags & StatFlags.Support) > 0;
		}

		/// <summary>
		/// Same lookup as IsSupport, applied to the PercentValue bit: Evasion gives true and
		/// NumberOfAttacks gives false.
		/// </summary>
		public static bool IsPercentValue(this StatType stat) {
			return (statProperties[stat].flags & StatFlags.PercentValue) > 0;
		}

		/// <summary>
		/// Answers from a fixed list of five stats, not from flags. FastDeployment, Focus,
		/// PriceBonus and QuestRewardBonus carry the Support flag like these five in the table, yet
		/// they return false here.
		/// </summary>
		public static bool IsSkill(this StatType stat) {
			switch (stat) {
			case StatType.Weaponry:
			case StatType.Medical:
			case StatType.Scavenging:
			case StatType.Speech:
			case StatType.Tech:
				return true;
			}
			return false;
		}
	}
}
