/*
 * Maps the five skill stats to their card types and turns a skill level into bonuses on card
 * values. Each formula reads a per-point rate from GameManager.Config.skillBonuses. Multiplicative
 * bonuses treat that rate as a percent per skill point. Additive ones add skill × rate directly.
 * ApplyBonus dispatches by bonus kind, while Damage and Duration pick the skill from the card
 * type, so callers only need the card and the unit's Stats. GetDetailsText builds the tooltip by
 * running the same formulas on a base of 100 (or 0) and showing the difference.
 */
using System.Linq;
using System.Text;
using UnityEngine;

namespace Derelicts
{
    public static class Skills
    {
        /// <summary>
        /// Only Weaponry, Tech, Medical, Scavenging and Speech have a card type; any other stat
        /// falls through to CardType.None.
        /// </summary>
        public static CardType SkillToCardType(StatType skill)
        {
            switch (skill)
            {
                case StatType.Weaponry:
                    return CardType.Weapon;
                case StatType.Tech:
                    return CardType.Tech;
                case StatType.Medical:
                    return CardType.Medical;
                case StatType.Scavenging:
                    return CardType.Scavenging;
                case StatType.Speech:
                    return CardType.Speech;
            }

            return CardType.None;
        }

        public static string GetTitle(StatType skill)
        {
            // The colored title is reused both as the header and as argument {1} of the localized
            // format strings, so translations can place the skill name where they like.
            return $"<color=#a94976>{skill.GetDisplayName()}</color>";
        }

        public static string GetDetailsText(StatType skill, float stat)
        {
            var text = new StringBuilder();
            string title = GetTitle(skill);
            // The header shows the skill level rounded away from zero, followed by a blank line
            // before the bonus lines.
            text.Append($"{title} {Stats.RoundToInt(stat)}\n\n");

            switch (skill)
            {
                case StatType.Weaponry:
                    {
                        // Feeding a base of 100 and subtracting 100 turns a multiplier into a
                        // percent gain: with stat 20 and a rate of 1, 100 × (1 + 0.2) = 120, shown
                        // as 20.
                        text.Append(string.Format(Localize.GetText("Skill/DamageFormat"), Stats.RoundToInt(WeaponryDamage(stat, 100) - 100), title));
                        text.Append("\n");
                        text.Append(string.Format(Localize.GetText("Skill/DurationFormat"), Stats.RoundToInt(WeaponryDuration(stat, 100) - 100), title));
                        text.Append("\n");
                        // Critical chance is additive, so a base of 0 yields the bonus points
                        // themselves rather than a percent change.
                        text.Append(string.Format(Localize.GetText("Skill/CriticalChanceFormat"), Stats.RoundToInt(WeaponryCriticalChance(stat, 0)), title));
                        text.Append("\n");
                        break;
                    }
                case StatType.Tech:
                    {
                        text.Append(string.Format(Localize.GetText("Skill/ShieldDamageFormat"), Stats.RoundToInt(TechShieldDamage(stat, 100) - 100), title));
                        text.Append("\n");
                        text.Append(string.Format(Localize.GetText("Skill/ShieldRestoreFormat"), Stats.RoundToInt(TechShieldRestore(stat, 100) - 100), title));
                        text.Append("\n");
                        text.Append(string.Format(Localize.GetText("Skill/DurationFormat"), Stats.RoundToInt(TechDuration(stat, 100) - 100), title));
                        text.Append("\n");
                        break;
                    }
                case StatType.Medical:
                    {
                        text.Append(string.Format(Localize.GetText("Skill/CardBuffFormat"), Stats.RoundToInt(MedicalBuff(stat, 100) - 100), title));
                        text.Append("\n");
                        text.Append(string.Format(Localize.GetText("Skill/TempHealthBuffFormat"), Stats.RoundToInt(MedicalHealth(stat, 100) - 100), title));
                        text.Append("\n");
                        text.Append(string.Format(Localize.GetText("Skill/DurationFormat"), Stats.RoundToInt(MedicalDuration(stat, 100) - 100), title));
                        text.Append("\n");
                        break;
                    }
                case StatType.Scavenging:
                    {
                        text.Append(string.Format(Localize.GetText("Skill/DamageFormat"), Stats.RoundToInt(ScavengingDamage(stat, 100) - 100), title));
                        text.Append("\n");
                        // The card-draw line uses fixed thresholds instead of ScavengingCardDraw:
                        // stat 49 shows 0 cards, 50 to 99 shows 1, and 100 or more shows 2.
                        if (stat < 50)
                        {
                            text.Append(string.Format(Localize.GetText("Skill/CardDrawFormat"), 0, title));
                        }
                        else if (stat < 100)
                        {
                            text.Append(string.Format(Localize.GetText("Skill/CardDrawFormat"), 1, title));
                        }
                        else
                        {
                            text.Append(string.Format(Localize.GetText("Skill/CardDrawFormat"), 2, title));
                        }

                        text.Append("\n");
                        // The loot format gets only the number and no title, and the loot bonus is
                        // absolute rather than a change from a base.
                        text.Append(string.Format(Localize.GetText("Skill/LootFormat"), Stats.RoundToInt(ScavengingLootBonus(stat))));
                        text.Append("\n");
                        break;
                    }
                case StatType.Speech:
                    {
                        text.Append(string.Format(Localize.GetText("Skill/CardBuffFormat"), Stats.RoundToInt(SpeechBuff(stat, 100) - 100), title));
                        text.Append("\n");
                        text.Append(string.Format(Localize.GetText("Skill/DurationFormat"), Stats.RoundToInt(SpeechDuration(stat, 100) - 100), title));
                        text.Append("\n");
                        // Like the loot line, the credit line passes no title argument to its
                        // format string.
                        text.Append(string.Format(Localize.GetText("Skill/CreditFormat"), Stats.RoundToInt(SpeechCredits(stat, 100) - 100)));
                        text.Append("\n");
                        break;
                    }
            }

            // A skill outside the five cases produces only the header and blank line.
            return text.ToString();
        }

        /// <summary>
        /// Damage and Duration choose the skill from the card type, while every other case is tied
        /// to a single skill. An unrecognized bonus type returns the value unchanged.
        /// ScavengingLoot ignores the value and returns the absolute loot bonus.
        /// </summary>
        public static float ApplyBonus(SkillBonusType bonusType, CardType cardType, Stats stats, float value)
        {
            switch (bonusType)
            {
                case SkillBonusType.Damage:
                    return Damage(cardType, stats, value);
                case SkillBonusType.Duration:
                    return Duration(cardType, stats, value);
                case SkillBonusType.WeaponryCriticalChance:
                    return WeaponryCriticalChance(stats[StatType.Weaponry], value);
                case SkillBonusType.TechShieldDamage:
                    return TechShieldDamage(stats[StatType.Tech], value);
                case SkillBonusType.TechShieldRestore:
                    return TechShieldRestore(stats[StatType.Tech], value);
                case SkillBonusType.MedicalBuff:
                    return MedicalBuff(stats[StatType.Medical], value);
                case SkillBonusType.MedicalHealth:
                    return MedicalHealth(stats[StatType.Medical], value);
                case SkillBonusType.ScavengingCardDraw:
                    return ScavengingCardDraw(stats[StatType.Scavenging], value);
                case SkillBonusType.ScavengingLoot:
                    return ScavengingLootBonus(stats[StatType.Scavenging]);
                case SkillBonusType.SpeechBuff:
                    return SpeechBuff(stats[StatType.Speech], value);
                case SkillBonusType.SpeechCredits:
                    return SpeechCredits(stats[StatType.Speech], value);
            }

            return value;
        }

        /// <summary>
        /// Only Weapon and Scavenging cards get a damage bonus; every other card type keeps its
        /// value.
        /// </summary>
        public static float Damage(CardType cardType, Stats stats, float value)
        {
            if (cardType == CardType.Weapon)
            {
                return WeaponryDamage(stats[StatType.Weaponry], value);
            }
            else if (cardType == CardType.Scavenging)
            {
                return ScavengingDamage(stats[StatType.Scavenging], value);
            }

            return value;
        }

        /// <summary>
        /// Scavenging cards and other unlisted types get no duration bonus and return the value as
        /// given.
        /// </summary>
        public static float Duration(CardType cardType, Stats stats, float value)
        {
            switch (cardType)
            {
                case CardType.Weapon:
                    return WeaponryDuration(stats[StatType.Weaponry], value);
                case CardType.Tech:
                    return TechDuration(stats[StatType.Tech], value);
                case CardType.Medical:
                    return MedicalDuration(stats[StatType.Medical], value);
                case CardType.Speech:
                    return SpeechDuration(stats[StatType.Speech], value);
            }

            return value;
        }

        public static float WeaponryDamage(float skill, float value)
        {
            // Multiplicative pattern shared by the percent bonuses: with skill 10 and a rate of 2,
            // the value is scaled by 1 + 10 × 2 / 100 = 1.2. Skill 0 leaves the value unchanged.
            return value * (1f + skill * GameManager.Config.skillBonuses.weaponryDamage / 100f);
        }

        public static float WeaponryDuration(float skill, float value)
        {
            return value * (1f + skill * GameManager.Config.skillBonuses.weaponryDuration / 100f);
        }

        public static float WeaponryCriticalChance(float skill, float value)
        {
            // Additive: the rate is points per skill level, so skill 10 at rate 0.5 adds 5 to the
            // incoming chance.
            return value + (skill * GameManager.Config.skillBonuses.weaponryCriticalChance);
        }

        public static float TechShieldDamage(float skill, float value)
        {
            return value * (1f + skill * GameManager.Config.skillBonuses.techShieldDamage / 100f);
        }

        public static float TechShieldRestore(float skill, float value)
        {
            return value * (1f + skill * GameManager.Config.skillBonuses.techShieldRestore / 100f);
        }

        public static float TechDuration(float skill, float value)
        {
            return value * (1f + skill * GameManager.Config.skillBonuses.techDuration / 100f);
        }

        public static float MedicalBuff(float skill, float value)
        {
            return value * (1f + skill * GameManager.Config.skillBonuses.medicalBuff / 100f);
        }

        public static float MedicalHealth(float skill, float value)
        {
            return value * (1f + skill * GameManager.Config.skillBonuses.medicalTemporaryHealth / 100f);
        }

        public static float MedicalDuration(float skill, float value)
        {
            return value * (1f + skill * GameManager.Config.skillBonuses.medicalDuration / 100f);
        }

        public static float ScavengingDamage(float skill, float value)
        {
            return value * (1f + skill * GameManager.Config.skillBonuses.scavengingDamage / 100f);
        }

        public static float ScavengingCardDraw(float skill, float value)
        {
            // Additive like critical chance, so the result can be fractional and is left for the
            // caller to round.
            return value + (skill * GameManager.Config.skillBonuses.scavengingCardDraw);
        }

        public static float ScavengingLootBonus(float skill)
        {
            // Returns the bonus itself rather than scaling an input, which is why ApplyBonus drops
            // its value for this case.
            return skill * GameManager.Config.skillBonuses.scavengingLoot;
        }

        public static float SpeechBuff(float skill, float value)
        {
            return value * (1f + skill * GameManager.Config.skillBonuses.speechBuff / 100f);
        }

        public static float SpeechDuration(float skill, float value)
        {
            return value * (1f + skill * GameManager.Config.skillBonuses.speechDuration / 100f);
        }

        public static float SpeechCredits(float skill, float value)
        {
            return value * (1f + skill * GameManager.Config.skillBonuses.speechCredits / 100f);
        }
    }
}
