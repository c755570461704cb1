/*
 * Holds the runtime stat modifiers applied to combat units and the source objects that say where
 * each one came from. Every IModifierSource gives a plain and a localized description for display,
 * and CardModifier takes its description from a card. A StatModifier records a stat, a value, how
 * it combines and how many turns remain. Tick counts those turns down, and Stats.TickModifiers
 * drops a modifier once Tick returns false. IsPositive and IsNegative classify a modifier from its
 * stat's flags so dispels can pick buffs or debuffs. Cancel removes it from its owner's Stats.
 */
using System;
using DG.Tweening;
using UnityEngine;

namespace Derelicts
{
    public static class ModifierSourceExtensions
    {
        /// <summary>
        /// Equality holds only when both sources are CardModifiers for cards with the same
        /// DatabaseID; any other pair of sources, even two references to one object, compares as
        /// not equal.
        /// </summary>
        public static bool IsEqual(this IModifierSource s1, IModifierSource s2)
        {
            return s1 is CardModifier card
                && s2 is CardModifier card2
                && card.card.DatabaseID == card2.card.DatabaseID;
        }
    }

    public class CardModifier : IModifierSource
    {
        public Card card;

        /// <summary>
        /// A card-less CardModifier reports empty descriptions rather than throwing.
        /// </summary>
        public string Description => card == null ? "" : card.Name;
        public string LocalizedDescription => card == null ? "" :card.LocalizedName;
    }

    public class AbilityModifier : IModifierSource
    {
        public string Description { get; set; }
        public string LocalizedDescription { get; set; }
    }

    public class GenericCallbackModifier : IModifierSource
    {
        public string Description { get; set; }
        public string LocalizedDescription { get; set; }
    }

    public class InventoryItemSource : IModifierSource
    {
        public InventoryItem Item { get; set; }
        /// <summary>
        /// The setters discard assignments, so the descriptions always follow the current item's
        /// names.
        /// </summary>
        public string Description { get => Item.Name; set { } }
        public string LocalizedDescription { get => Item.LocalizedName; set { } }
    }

    public class StatModifier : ITickEffect
    {
        public StatType StatType { get; private set; }
        public float Value { get; set; }
        public StatModifierType ModifierType { get; private set; }
        /// <summary>
        /// -1 marks a permanent modifier that never counts down.
        /// </summary>
        public int TurnsLeft { get; set; }
        /// <summary>
        /// When set, the next Tick does not consume a turn; it is used when an effect lands on the
        /// unit whose turn it currently is.
        /// </summary>
        public bool FreeTick { get; set; }
        public IModifierSource Source { get; private set; }
        public CombatUnit Owner { get; set; }
        public string EffectPrefabName { get; set; }
        public StatModifierFlags Flags { get; set; }
        public string CardName { get; private set; }

        public StatModifier(StatType statType, float value, int turnsLeft, IModifierSource source, string prefabName, StatModifierType modifierType = StatModifierType.Add, StatModifierFlags flags = StatModifierFlags.None)
        {
            StatType = statType;
            Value = value;
            TurnsLeft = turnsLeft;
            Source = source;
            EffectPrefabName = prefabName;
            ModifierType = modifierType;
            Flags = flags;

            // CardName is captured once here, so a later SetSourceName replaces Source but leaves
            // CardName unchanged.
            CardName = Source != null ? Source.LocalizedDescription : "";
        }

        public void SetSourceName(string name)
        {
            // The given name is used as a localization key for the localized description.
            Source = new GenericCallbackModifier() { Description = name, LocalizedDescription = Localize.GetText(name) };
        }

        public bool Tick()
        {
            if (TurnsLeft == -1)
            {
                // Permanent modifier
                Events.PostEffectTick(this);
                return true;
            }

            // Example: with TurnsLeft 2 and FreeTick set, the first tick keeps 2, the second
            // leaves 1, and the third reaches 0 and expires.
            if (!FreeTick)
            {
                TurnsLeft -= 1;
            }

            FreeTick = false;
            Events.PostEffectTick(this);

            // Returning false tells the caller to remove the modifier; the tick event has already
            // been posted by this point.
            if (TurnsLeft == 0)
            {
                return false;
            }

            return true;
        }

        public bool IsPositive()
        {
            // For a stat flagged as a positive effect, any gain is good: a factor above 1 or a
            // flat amount above 0. A factor of exactly 1 or an amount of exactly 0 counts as
            // neither.
            if ((StatType.GetProperties().flags & StatFlags.PositiveEffect) > 0)
            {
                if (ModifierType == StatModifierType.Multiply)
                {
                    return Value > 1f;
                }
                else
                {
                    return Value > 0f;
                }
            }
            else if ((StatType.GetProperties().flags & StatFlags.NegativeEffect) > 0)
            {
                if (ModifierType == StatModifierType.Multiply)
                {
                    return Value < 1f;
                }
                else
                {
                    return Value < 0f;
                }
            }

            // A stat with neither flag is never treated as positive.
            return false;
        }

        /// <summary>
        /// Mirrors IsPositive, so a modifier on a flagged stat is positive, negative, or neutral
        /// when its value is exactly neutral.
        /// </summary>
        public bool IsNegative()
        {
            if ((StatType.GetProperties().flags & StatFlags.PositiveEffect) > 0)
            {
                if (ModifierType == StatModifierType.Multiply)
                {
                    return Value < 1f;
                }
                else
                {
                    return Value < 0f;
                }
            }
            else if ((StatType.GetProperties().flags & StatFlags.NegativeEffect) > 0)
            {
                if (ModifierType == StatModifierType.Multiply)
                {
                    return Value > 1f;
                }
                else
                {
                    return Value > 0f;
                }
            }

            return false;
        }

        public void Cancel()
        {
            // Only a modifier with an owning unit can be cancelled; otherwise nothing happens.
            if (Owner != null)
            {
                Owner.Stats.RemoveModifier(this);
            }
        }

        public StatModifier Clone()
        {
            // The copy keeps the same Source and Owner references and its remaining turns, but is
            // built with the constructor's default flags.
            return new StatModifier(StatType, Value, TurnsLeft, Source, EffectPrefabName, ModifierType) { Owner = Owner };
        }

        public override string ToString()
        {
            if (StatusEffect.IsStatusEffect(StatType))
            {
                return StatType.GetDisplayName();
            }

            if (ModifierType == StatModifierType.Multiply)
            {
                // Multiply modifiers are shown as a signed percent change, so a factor of 0.75
                // prints -25%.
                return $"{(Value - 1f) * 100f:+#;-#;0}% {StatType.GetDisplayName()}";
            }
            else
            {
                string unit = StatType.IsPercentValue() ? "%" : "";
                return $"{Stats.RoundToInt(Value):+#;-#;0}{unit} {StatType.GetDisplayName()}";
            }
        }

        public bool HasTag(string tag)
        {
            // Tags are not supported here; every query answers false.
            return false;
        }
    }
}
