/*
 * Builds the rich-text stat summary in a TextMeshPro label, either for a Character through
 * SetCharacter or for a CombatUnit through SetUnit. Both setters list every stat that is not a
 * skill and not health or shields and that differs from its default, sorted by display name, then
 * pass each equipped weapon slot to AppendWeaponStats. Each setter stores the owner's inventory in
 * _inventory first, because AppendWeaponStats reads bonus attack stats from that field rather than
 * from its arguments. A null argument clears the label and leaves Unit and _inventory as they
 * were.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using TMPro;
using UnityEngine;

namespace Derelicts
{
    public class EquipmentStatsPanel : MonoBehaviour
    {
        /// <summary>
        /// Receives the whole built string; its font size also sets the smaller size used for
        /// weapon detail lines.
        /// </summary>
        public TextMeshProUGUI text;

        /// <summary>
        /// Set only by SetUnit; SetCharacter leaves it unchanged.
        /// </summary>
        public CombatUnit Unit { get; private set; }
        /// <summary>
        /// Inventory of the last character or unit shown, read by AppendWeaponStats for bonus
        /// attack stats.
        /// </summary>
        private CharacterInventory _inventory;

        /// <summary>
        /// Uses the character's stats without bonuses for the main list, then lists each bonus stat
        /// on its own line, so base values and bonuses are shown apart.
        /// </summary>
        public void SetCharacter(Character c)
        {
            if (c == null)
            {
                text.text = null;
                return;
            }

            _inventory = c.Inventory;
            Stats stats = c.StatsWithoutBonus;
            StringBuilder contents = new StringBuilder();

            // The personality line is followed by an empty line that separates it from the stat
            // list.
            if (c.Personality != null)
            {
                contents.Append(string.Format("{0}: {1}\n\n", Localize.GetText("Character/Personality", Localize.TextTable.Default), (object)c.Personality.Entry.LocalizedName));
            }

            Dictionary<StatType, float> allStats = stats.GetAllStats();
            // Ordering by display name gives a fixed order for a given language, whatever order
            // the dictionary holds its keys in.
            foreach (StatType statType in allStats.Keys.OrderBy(stat => stat.GetDisplayName()))
            {
                if (!statType.IsSkill() && statType != StatType.Shields && statType != StatType.Health && statType != StatType.MaxShields && statType != StatType.MaxHealth)
                {
                    // Only values that differ from the default get a line, and the test is exact
                    // float equality, so a stat left at its default adds nothing.
                    if (allStats[statType] != statType.GetProperties().defaultValue)
                    {
                        if (statType == StatType.CriticalDamageMultiplier)
                        {
                            string percentSign = Localize.GetPercentSign();
                            // Shows only the part above the default: a value 25 above the default
                            // reads "+25" followed by the localized percent sign.
                            contents.Append(string.Format("{0}: +{1}{2}\n", statType.GetDisplayName(), (object)(allStats[statType] - statType.GetProperties().defaultValue), percentSign));
                        }
                        else
                        {
                            contents.Append(Stat.MakeDescription(statType, allStats[statType]));
                        }

                        contents.Append("\n");
                    }
                }
            }

            // Bonus stats come after the sorted base stats and keep their stored order.
            foreach (Stat bonusStat in c.BonusStats)
            {
                contents.Append(Stat.MakeDescription(bonusStat.StatType, bonusStat.Value, signed: true));
                if (bonusStat.Source is GenericStatSource genericStatSource)
                {
                    string str = Localize.GetText(genericStatSource.LocalizedNameKey, Localize.TextTable.ActorsQuests);
                    // Keeps only the text after the first colon and one optional space, so "Ship:
                    // Reactor" becomes "Reactor"; a name with no colon does not match and stays
                    // whole.
                    str = System.Text.RegularExpressions.Regex.Replace(str, @"^.*?: ?(.*)$", "$1");
                    contents.Append($" ({str})");
                }

                contents.Append("\n");
            }

            contents.Append("\n");

            // Slot 0 only needs an item with a type, while slot 1 must also have a weapon type.
            if (c.Inventory.Equipment[0] != null && c.Inventory.Equipment[0].Type != null)
            {
                AppendWeaponStats(stats, 0, c.Inventory.Equipment[0], contents);
            }

            if (c.Inventory.Equipment[1] != null && c.Inventory.Equipment[1].Type != null && c.Inventory.Equipment[1].Type.Entry.IsWeaponType)
            {
                AppendWeaponStats(stats, 1, c.Inventory.Equipment[1], contents);
            }

            text.text = contents.ToString();
        }

        /// <summary>
        /// Same stat listing as SetCharacter, but from the unit's full Stats, with no personality
        /// line and no separate bonus list; it also records the unit in Unit.
        /// </summary>
        public void SetUnit(CombatUnit unit)
        {
            if (unit == null)
            {
                this.text.text = null;
                return;
            }

            this.Unit = unit;
            _inventory = unit.Inventory;
            StringBuilder contents = new StringBuilder();

            Dictionary<StatType, float> allStats = unit.Stats.GetAllStats();
            foreach (StatType statType in allStats.Keys.OrderBy(stat => stat.GetDisplayName()))
            {
                if (!statType.IsSkill() && statType != StatType.Shields && statType != StatType.Health && statType != StatType.MaxShields && statType != StatType.MaxHealth)
                {
                    if (allStats[statType] != statType.GetProperties().defaultValue)
                    {
                        if (statType == StatType.CriticalDamageMultiplier)
                        {
                            string percentSign = Localize.GetPercentSign();
                            contents.Append(string.Format("{0}: +{1}{2}\n", statType.GetDisplayName(), (object)(allStats[statType] - statType.GetProperties().defaultValue), percentSign));
                        }
                        else
                        {
                            contents.Append(Stat.MakeDescription(statType, allStats[statType]));
                        }

                        contents.Append("\n");
                    }
                }
            }

            contents.Append("\n");

            // Weapon
            if (unit.Inventory.Equipment[0] != null && unit.Inventory.Equipment[0].Type != null)
            {
                AppendWeaponStats(unit.Stats, 0, unit.Inventory.Equipment[0], contents);
            }

            // Weapon 2
            if (unit.Inventory.Equipment[1] != null && unit.Inventory.Equipment[1].Type != null && unit.Inventory.Equipment[1].Type.Entry.IsWeaponType)
            {
                AppendWeaponStats(unit.Stats, 1, unit.Inventory.Equipment[1], contents);
            }

            this.text.text = contents.ToString();
        }

        /// <summary>
        /// Appends the weapon name with its damage, then a smaller-font block with base damage and
        /// the weapon's other attack stats.
        /// </summary>
        private void AppendWeaponStats(Stats supportStats, int slot, Equipment equipment, StringBuilder contents)
        {
            // Writes nothing when there is no equipment or its first mod slot is empty.
            if (equipment == null || equipment.Mods[0] == null)
            {
                return;
            }

            Stats stats = equipment.GetAttackStats();
            // Base damage is read before the inventory bonuses are added, so the small base line
            // shows the weapon alone while the header includes the bonuses.
            int baseDamage = Stats.RoundToInt(stats[StatType.Damage]);
            stats.AddStats(_inventory.GetBonusAttackStats());
            Dictionary<StatType, float> allStats = stats.GetAllStats();
            // A weapon without any Damage stat is left out entirely.
            if (!allStats.ContainsKey(StatType.Damage))
            {
                return;
            }
            // Detail lines are wrapped in a size tag two points below the label's size, and the
            // tag is closed at the end of this method.
            float fontSize = text.fontSize - 2;
            // Header
            string weaponName = equipment.Type.Entry.LocalizedName;
            int damage = Stats.RoundToInt(allStats[StatType.Damage]);
            if (allStats.ContainsKey(StatType.DamageRange))
            {
                // The upper bound is damage plus the range scaled by the damage multiplier,
                // rounded: damage 10, range 4 and multiplier 1.5 give "10 - 16".
                int finalDamage = Stats.RoundToInt(damage + allStats[StatType.DamageRange] * stats.GetDamageMultiplier());
                string damageText = string.Format("{0} - {1}", damage, finalDamage);
                string damageStr = string.Format(Localize.GetText("UI/DamageFormat", Localize.TextTable.Default), damageText);
                contents.Append($"{weaponName}: {damageStr}\n");
                // The base range is not scaled: base damage 8 with range 4 shows "8 - 12".
                contents.Append(string.Format("<size={0}>{1}: {2} - {3}\n", fontSize, Localize.GetText("UI/BaseDamage", Localize.TextTable.Default), Stats.RoundToInt(baseDamage), Stats.RoundToInt(baseDamage + allStats[StatType.DamageRange])));
            }
            else
            {
                string damageStr = string.Format(Localize.GetText("UI/DamageFormat", Localize.TextTable.Default), damage);
                contents.Append($"{weaponName}: {damageStr}\n");
                contents.Append(string.Format("<size={0}>{1}: {2}\n", fontSize, Localize.GetText("UI/BaseDamage", Localize.TextTable.Default), baseDamage));
            }

            // Stats
            foreach (var stat in allStats)
            {
                // Damage and its range already appear in the header and status-effect stats are
                // skipped; the remaining stats follow dictionary order, unsorted.
                if (!StatusEffect.IsStatusEffect(stat.Key) && stat.Key != StatType.Damage && stat.Key != StatType.DamageRange)
                {
                    contents.Append(Stat.MakeDescription(stat.Key, stat.Value));
                    contents.Append("\n");
                }
            }

            // Closes the size tag and adds an empty line before the next weapon.
            contents.Append("</size>\n");
        }
    }
}
