/*
 * Stats holds all stat data for a unit, card or piece of equipment, in three layers: base values,
 * fixed stats and timed modifiers. GetValue resolves a stat by starting from the base or default,
 * returning any override directly, adding every flat entry, then scaling by one plus the summed
 * multiplier offsets. AddModifier screens new modifiers through death, resistance and Lua handlers
 * before storing them. The static combat code runs in stages: CalculateHits rolls each shot for
 * spread, misfire, hit and evasion; CalculateAttackResult turns hit shots into shield and health
 * damage with status effects; PostProcessAttack applies drain, invisibility loss and focus.
 * CalculateAttackDamage gives a roll-free min/max preview.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Xml.Serialization;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace Derelicts {
    /// <summary>
    /// A collection of stats for anything and everything that has stats.
    /// </summary>
    public class Stats {
        /// <summary>
        /// One counter shared by all instances; the constructor pre-increments it, so ids start at
        /// 1.
        /// </summary>
        private static int serial;

        public int id; // unique ID for debug purposes

        /// <summary>
        /// A stat missing here falls back to its property default in GetValue.
        /// </summary>
        public Dictionary<StatType, float>
            baseValues = new Dictionary<StatType, float>(); // the base value for each stat type (damage, armor, etc)

        public List<Stat> fixedStats; // list of fixed stats (Player/Card/Character @FixedStats)
        public IStatSource owner;

        /// <summary>
        /// Timed or status modifiers, ticked down by TickModifiers; fixed stats above never expire.
        /// </summary>
        public List<StatModifier> modifiers; // temporary modifiers to fixed stats (e.g. status effects)

        #region CLASSMETHODS

        public Stats(IStatSource s = null) {
            id = ++serial;
            owner = s;
            fixedStats = new List<Stat>();
            modifiers = new List<StatModifier>();
        }

        /// <summary>
        /// Because of Conditional, calls and their argument building are removed from builds that
        /// do not define UNITY_EDITOR.
        /// </summary>
        [Conditional("UNITY_EDITOR")]
        private static void Log(string text) {
            Debug.Log(text);
        }

        #endregion

        #region METHODS

        /// <summary>
        /// Lists are copied element by element through each Clone, so the copy can change without
        /// touching this object; owner is shared.
        /// </summary>
        public Stats Clone() {
            var copy = new Stats(owner);
            copy.baseValues = new Dictionary<StatType, float>(baseValues);
            foreach (var stat in fixedStats) {
                copy.fixedStats.Add(stat.Clone());
            }

            foreach (var mod in modifiers) {
                copy.modifiers.Add(mod.Clone());
            }

            return copy;
        }

        /// <summary>
        /// Assigns references rather than copying, so afterwards both objects share one dictionary
        /// and the same two lists, and a change through either is seen by both.
        /// </summary>
        public void CopyTo(Stats other) {
            other.baseValues = baseValues;
            other.fixedStats = fixedStats;
            other.modifiers = modifiers;
        }

        public void Clear() {
            // Base values are kept; only fixed stats and modifiers are emptied.
            fixedStats.Clear();
            modifiers.Clear();
        }

        public static int RoundToInt(float f) {
            // Rounds halves away from zero: 2.5 becomes 3 and -2.5 becomes -3, whereas
            // Math.Round's default would give 2 and -2.
            return (int) Math.Round(f, MidpointRounding.AwayFromZero);
        }


        /// <summary>
        /// Collects every stat type that appears in any layer and resolves each through GetValue. A
        /// stat known only through its property default is not included.
        /// </summary>
        public Dictionary<StatType, float> GetAllStats() {
            var values = new Dictionary<StatType, float>();
            var keyList = new HashSet<StatType>();
            foreach (var key in baseValues.Keys) {
                keyList.Add(key);
            }

            foreach (var state in fixedStats) {
                keyList.Add(state.StatType);
            }

            foreach (var mod in modifiers) {
                keyList.Add(mod.StatType);
            }

            foreach (var key in keyList) {
                values.Add(key, GetValue(key));
            }

            return values;
        }

        public float GetBaseValue(StatType type) {
            if (!baseValues.ContainsKey(type)) {
                // Returns 0 for a missing entry, not the property default that GetValue would use.
                return 0;
            }

            return baseValues[type];
        }

        public void SetBaseValue(StatType type, float value) {
            baseValues[type] = value;
        }

        /// <summary>
        /// Starts from 0 when there is no base entry, ignoring the property default. Increases to
        /// Shields and Health are trimmed so the total never goes past the current maximum, but
        /// decreases are not limited. Example: Health 8, MaxHealth 10, adding 5 trims the amount to
        /// 2 and stores 10; at Health 12 the amount becomes 0.
        /// </summary>
        public float AddToBase(StatType type, float value) {
            if (!baseValues.TryGetValue(type, out var curVal)) {
                curVal = 0;
            }

            if (type == StatType.Shields) {
                if (curVal + value > GetValue(StatType.MaxShields)) {
                    value = GetValue(StatType.MaxShields) - curVal;
                    if (value < 0) {
                        value = 0;
                    }
                }
            }

            if (type == StatType.Health) {
                if (curVal + value > GetValue(StatType.MaxHealth)) {
                    value = GetValue(StatType.MaxHealth) - curVal;
                    if (value < 0) {
                        value = 0;
                    }
                }
            }

            curVal += value;
            baseValues[type] = curVal;

            // The event receives the trimmed amount, and it is posted only when the owner is a
            // combat unit.
            if (owner is CombatUnit unit) {
                Events.StatChanged(unit, type, value);
            }

            return curVal;
        }

        public void AddStats(IEnumerable<Stat> stats) {
            if (stats != null) {
                // Appends the same Stat instances rather than copies, so later edits to them show
                // up here.
                fixedStats.AddRange(stats);
            }
        }

        /// <summary>
        /// Merges only the fixed stats and modifiers of the other object; its base values are not
        /// added.
        /// </summary>
        public void AddStats(Stats stats) {
            if (stats != null) {
                fixedStats.AddRange(stats.fixedStats);
                modifiers.AddRange(stats.modifiers);
            }
        }

        #endregion

        #region GETSTAT

        /// <summary>
        /// Shorthand for GetValue, used throughout the combat math.
        /// </summary>
        public float this[StatType key] => GetValue(key);

        /// <summary>
        /// Example: base 10, fixed add +2 and modifier add +3 give 15. A fixed ×1.2 and a modifier
        /// ×0.9 then combine additively as 1 + 0.2 - 0.1 = 1.1, giving 16.5, which rounds to 17 if
        /// the stat has the RoundToInt flag. Multipliers therefore do not compound.
        /// </summary>
        public float GetValue(StatType key) {
            var properties = key.GetProperties();
            var value = 0f;
            if (baseValues.ContainsKey(key)) {
                value = baseValues[key];
            }
            else if (properties.defaultValue != 0) {
                value = properties.defaultValue;
            }

            // Any override wins outright: the adds and multipliers are skipped, and only the
            // rounding flag is still honored.
            if (CheckOverride(key, out var overrideValue)) {
                value = overrideValue;
                if ((properties.flags & StatFlags.RoundToInt) > 0) {
                    value = RoundToInt(value);
                }

                return value;
            }

            value += fixedStats.Where(s => s.StatType == key && s.ModifierType == StatModifierType.Add).Sum(s => s.Value);
            var flatModifier = modifiers.Where(m => m.StatType == key && m.ModifierType == StatModifierType.Add).Sum(m => m.Value);
            value += flatModifier;
            var fixedpct = 0f;
            var modpct = 0f;
            var fixedpctstats = fixedStats.Where(s => s.StatType == key && s.ModifierType == StatModifierType.Multiply);
            if (fixedpctstats.Any()) {
                fixedpct = fixedpctstats.Sum(m => m.Value - 1f);
            }

            var modpctstats = modifiers.Where(s => s.StatType == key && s.ModifierType == StatModifierType.Multiply);
            if (modpctstats.Any()) {
                modpct = modpctstats.Sum(m => m.Value - 1f);
            }

            value *= 1f + fixedpct + modpct;
            if ((properties.flags & StatFlags.RoundToInt) > 0) {
                value = RoundToInt(value);
            }

            return value;
        }

        /// <summary>
        /// Fixed stats are searched before modifiers, and within each list the first override found
        /// wins.
        /// </summary>
        public bool CheckOverride(StatType statType, out float value) {
            value = 0f;
            var overrideStat = fixedStats.FirstOrDefault(m => m.StatType == statType && m.ModifierType == StatModifierType.Override);
            if (overrideStat != null) {
                value = overrideStat.Value;
                return true;
            }

            var overrideMod = modifiers.FirstOrDefault(m => m.StatType == statType && m.ModifierType == StatModifierType.Override);
            if (overrideMod != null) {
                value = overrideMod.Value;
                return true;
            }

            return false;
        }


        public float GetBaseDamage() {
            if (CheckOverride(StatType.Damage, out var value)) {
                return value;
            }

            // Only the fixed flat Damage entries count here; base values and flat Damage modifiers
            // are not part of the base damage.
            return fixedStats.Where(s => s.StatType == StatType.Damage && s.ModifierType == StatModifierType.Add).Sum(s => s.Value);
        }

        public float GetDamageMultiplier() {
            var fixedpct = 0f;
            var modpct = 0f;

            // With an override the multiplier is 1, so override damage is never scaled by Damage
            // multipliers.
            var overrideDamage = CheckOverride(StatType.Damage, out _);
            if (overrideDamage) {
                return 1;
            }

            var fixedpctstats = fixedStats.Where(s => s.StatType == StatType.Damage && s.ModifierType == StatModifierType.Multiply);
            if (fixedpctstats.Any()) {
                fixedpct = fixedpctstats.Sum(m => m.Value - 1f);
            }

            var modpctstats = modifiers.Where(s => s.StatType == StatType.Damage && s.ModifierType == StatModifierType.Multiply);
            if (modpctstats.Any()) {
                modpct = modpctstats.Sum(m => m.Value - 1f);
            }

            return 1f + fixedpct + modpct;
        }

        #endregion

        #region MODIFIERS

        /// <summary>
        /// Returns the stored or updated modifier, or null when it was resisted, blocked or the
        /// owner is dead. The order is: dead check, resistance rolls, then either merging into an
        /// existing status effect or creating a new entry.
        /// </summary>
        public StatModifier AddModifier(StatType statType, float value, int turnsLeft, IModifierSource source, string effectPrefab = null, StatModifierType modifierType = StatModifierType.Add, StatModifierFlags flags = StatModifierFlags.None, bool ignoreResists = false) {
            StatModifier resultmod = null;
            if (owner is CombatUnit unit) {
                if (unit.IsDead) {
                    return null;
                }

                // Two separate chances to resist: CheckResistance for stun and mental statuses,
                // and a MentalResistance roll for a harmful modifier from a card with the "mental"
                // property. Either one succeeding is enough.
                if (!ignoreResists) {
                    var resisted = false;
                    if (CheckResistance(unit, statType)) {
                        resisted = true;
                    }

                    if (source is CardModifier cardmod) {
                        // This throwaway modifier exists only so IsNegative can classify the
                        // incoming effect before anything is stored.
                        var testMod = new StatModifier(statType, value, turnsLeft, source, effectPrefab, modifierType, flags);
                        if (testMod.IsNegative() && cardmod.card.HasProperty("mental")) {
                            if (UnityEngine.Random.Range(0f, 100f) < unit.Stats[StatType.MentalResistance]) {
                                resisted = true;
                            }
                        }
                    }

                    if (resisted) {
                        // play resisted FX
                        if (unit.View != null) {
                            var str = Localize.GetText($"Stat/{statType}", Localize.TextTable.Stats);
                            var text = $"{Localize.GetText("Combat/Resist")}: {str}";
                            unit.View.ShowTextPopup(text, Color.cyan);
                        }

                        return null;
                    }
                }
            }

            // Searches this object's list for a modifier on the same stat. Only status effects are
            // merged; any other stat type stacks as a separate entry below.
            resultmod = modifiers.Find(m => m.StatType == statType);
            if (resultmod != null && StatusEffect.IsStatusEffect(statType)) {
                // if this status effect modifier already exists, just increase the duration
                resultmod.TurnsLeft = Mathf.Max(turnsLeft, resultmod.TurnsLeft);

                // if the effect owner is the current unit, forget this first tick
                if (resultmod.Owner == CombatManager.Instance.GetCurrentUnit()) {
                    resultmod.FreeTick = true;
                }

                var resultmodView = resultmod.Owner != null ? resultmod.Owner.View : null;
                if (resultmodView != null && resultmodView.HUD != null && resultmodView.HUD.Icons != null) {
                    resultmodView.HUD.Icons.UpdateIcons(); // notify HUD-class directly since TurnsLeft might not change
                }
            }
            else {
                if (source == null) {
                    // With no explicit source, the currently running Lua ability is named as the
                    // source, else the current callback's source; if neither exists the source
                    // stays null.
                    if (LuaWrappers.GetCurrentAbility() != null) {
                        source = new AbilityModifier {
                            Description = LuaWrappers.GetCurrentAbility().Name,
                            LocalizedDescription = LuaWrappers.GetCurrentAbility().LocalizedName,
                        };
                    }
                    else if (LuaWrappers.GetCurrentCallback() != null && LuaWrappers.GetCurrentCallback().source != null) {
                        source = LuaWrappers.GetCurrentCallback().source;
                    }
                }

                resultmod = new StatModifier(statType, value, turnsLeft, source, effectPrefab, modifierType, flags);
                // Owner is null when this Stats does not belong to a combat unit.
                resultmod.Owner = owner as CombatUnit;

                if (resultmod.Owner != null && (flags & StatModifierFlags.IgnoreHandlers) == 0) {
                    // give the active status effect a chance to modify the actual effect
                    // eg. blinding affects accuracy-increasing and crit-increasing effects
                    foreach (var unit2 in CombatManager.Instance.Units) {
                        // Every unit's AddModifier handlers may replace the modifier. A null from
                        // any handler cancels it, but BlockEffect is only honored from the owner's
                        // own handlers.
                        resultmod = LuaEvents.InvokeHandlers(unit2, LuaHandlerType.AddModifier, resultmod, out LuaHandlerResultType luaResult, resultmod.Owner);
                        if (resultmod == null) {
                            return null;
                        }

                        if (unit2 == resultmod.Owner && luaResult == LuaHandlerResultType.BlockEffect) {
                            return null;
                        }
                    }
                }

                // if the effect owner is the current unit, forget this first tick
                if (resultmod.Owner == CombatManager.Instance.GetCurrentUnit()) {
                    // Without this, an effect applied during its owner's turn would lose a turn at
                    // that same turn's tick.
                    resultmod.FreeTick = true;
                }

                (resultmod.Owner != null ? resultmod.Owner.Stats.modifiers : modifiers).Add(resultmod);
                Events.StatModifierAdded(resultmod.Owner, resultmod);
                // Marks the owner so card target displays get refreshed.
                CombatManager.Instance.CardTargets.Add(resultmod.Owner);
            }

            return resultmod;
        }

        public void RemoveModifier(StatModifier modifier) {
            // Unlike the bulk removal methods below, this also adds the owner to CombatManager's
            // CardTargets.
            modifiers.Remove(modifier);
            Events.StatModifierRemoved(owner as CombatUnit, modifier);
            CombatManager.Instance.CardTargets.Add(owner as CombatUnit);
        }

        /// <summary>
        /// Removes every modifier whose sign matches a requested flag. Passing both PositiveEffect and
        /// NegativeEffect clears both kinds, and neutral modifiers stay.
        /// </summary>
        public void RemoveAllModifiers(StatFlags flags) {
            // iterate in reverse, removing all positive/negative statuses
            for (var i = modifiers.Count - 1; i >= 0; i--) {
                // && binds tighter than ||, so each flag is paired with its own sign test.
                // Iterating backwards keeps the remaining indices valid after RemoveAt.
                var mod = modifiers[i];
                if ((flags & StatFlags.PositiveEffect) > 0 && mod.IsPositive() || (flags & StatFlags.NegativeEffect) > 0 && mod.IsNegative()) {
                    modifiers.RemoveAt(i);
                    Events.StatModifierRemoved(owner as CombatUnit, mod);
                }
            }
        }

        public void RemoveTemporaryModifiers() {
            // iterate in reverse, removing all temporary modifiers
            for (var i = modifiers.Count - 1; i >= 0; i--) {
                // Only modifiers carrying the Temporary flag are removed; the others keep their
                // turns.
                if ((modifiers[i].Flags & StatModifierFlags.Temporary) > 0) {
                    var mod = modifiers[i];
                    modifiers.RemoveAt(i);
                    Events.StatModifierRemoved(owner as CombatUnit, mod);
                }
            }
        }

        /// <summary>
        /// Negative counts are ignored. Example: NumberOfAttacks 1 and NumberOfShots 2 on a
        /// multi-hit card give (1 + 1) × (1 + 2) = 6 rolls.
        /// </summary>
        public int GetTotalNumberOfAttacks(bool isMultiHit) {
            var attacks = 1;
            var num = RoundToInt(GetValue(StatType.NumberOfAttacks));
            if (num > 0) {
                attacks += num;
            }

            if (isMultiHit) {
                var multiHit = 1;
                num = RoundToInt(GetValue(StatType.NumberOfShots));
                if (num > 0) {
                    multiHit += num;
                }

                attacks *= multiHit;
            }

            return attacks;
        }

        /// <summary>
        /// Each remaining modifier ticks exactly once per call, and expired ones are removed with a
        /// removal event.
        /// </summary>
        public void TickModifiers() {
            for (var i = modifiers.Count - 1; i >= 0; i--) {
                if (!modifiers[i].Tick()) {
                    var mod = modifiers[i];
                    modifiers.RemoveAt(i);
                    Events.StatModifierRemoved(owner as CombatUnit, mod);
                }
            }
        }

        #endregion

        #region CALCULATIONS

        /// <summary>
        /// Accurate short-circuits to a guaranteed 100. Example: ToHitChance 90 and
        /// RangedToHitChance 100 combine to 90 + 100 - 100 = 90.
        /// </summary>
        public float GetToHitChance(Card card, bool isSpread = false) {
            if (GetValue(StatType.Accurate) > 0) {
                return 100;
            }

            var chance = GetValue(StatType.ToHitChance);
            chance += card.IsMelee ? GetValue(StatType.MeleeToHitChance) : GetValue(StatType.RangedToHitChance);
            chance -= 100; // zero out the 100% default chance
            if (isSpread) {
                chance += GetValue(StatType.SpreadToHitChance);
                chance -= 100; // zero out the 100% default chance
            }

            return chance;
        }

        public float GetEvasionChance(Card card) {
            var chance = GetValue(StatType.Evasion);
            chance += card.IsMelee ? GetValue(StatType.MeleeEvasion) : GetValue(StatType.RangedEvasion);
            // Root cancels every evasion bonus, whatever its size.
            if (GetValue(StatType.Root) > 0) {
                chance = 0;
            }

            return chance;
        }

        /// <summary>
        /// Checks run in a fixed order: misfire (primary target only), then Accurate, then the
        /// attacker's to-hit roll, then the defender's evasion roll. A to-hit chance of 100 or more
        /// can never miss. High gravity lowers the defender's evasion by 33 points unless the
        /// defender is hazard-immune.
        /// </summary>
        public static HitResult CheckToHit(Stats attackerStats, Stats defenderStats, CombatUnit defender, Card card, bool isSpread = false) {
            if (!isSpread) {
                // only check misfire for primary target
                if (UnityEngine.Random.Range(0f, 100f) < attackerStats[StatType.MisfireChance]) {
                    return HitResult.Misfire;
                }
            }

            if (attackerStats[StatType.Accurate] != 0) {
                return HitResult.Hit;
            }

            var chance = attackerStats.GetToHitChance(card, isSpread);
            // see if the attack hits the target
            if (UnityEngine.Random.Range(0f, 100f) > chance) {
                return HitResult.Missed;
            }

            // see if the target is able to evade the attack
            var evadeChance = defenderStats.GetEvasionChance(card);
            if (PlayerController.RoomHasCondition(MapTile.StatusFlags.HighGravity) && defender != null && !defender.HasHazardImmunity()) {
                // consider defender's chance to hit downgraded during starship damage events
                evadeChance -= 33f;
            }

            if (UnityEngine.Random.Range(0f, 100f) < evadeChance) {
                return HitResult.Evaded;
            }

            return HitResult.Hit;
        }

        /// <summary>
        /// Gives a deterministic damage range for previews, using min and max values instead of
        /// random rolls. The order is: base × multiplier, flat range, range multipliers, initiative
        /// bonus, root, invisibility, focus, skill bonus, low gravity. Damage is then rounded,
        /// resistance and armor are subtracted, and the result is clamped at 0. Mental cards skip
        /// the range and initiative steps and use MentalResistance without armor.
        /// </summary>
        public static void CalculateAttackDamage(Attack attack, CombatUnit target, Stats attackStats, out float minDamage, out float maxDamage) {
            float damage;
            float damageMin;
            float damageMax;
            bool isMentalCard = attack.card != null && attack.card.HasProperty("mental");
            if (attackStats[StatType.OverrideWeaponDamage] > 0f) {
                if (isMentalCard) {
                    damage = attackStats[StatType.OverrideWeaponDamage]; // don't buff cards base damage with multipliers
                }
                else {
                    damage = attackStats[StatType.OverrideWeaponDamage] * attackStats.GetDamageMultiplier();
                }
            }
            else {
                damage = attackStats.GetBaseDamage() * attackStats.GetDamageMultiplier();
            }

            damageMin = damage;
            damageMax = damage;
            if (!isMentalCard) {
                if (attackStats[StatType.DamageRange] > 0f) {
                    // The range is truncated to an integer before scaling, so a DamageRange of 2.7
                    // adds 2 × multiplier.
                    damageMax += (int) attackStats[StatType.DamageRange] * attackStats.GetDamageMultiplier();
                }

                if (attackStats[StatType.DamageRangeMultiplierMax] > 0f) {
                    // The min factor applies only when a max factor is set, so a lone
                    // DamageRangeMultiplierMin has no effect.
                    damageMin *= attackStats[StatType.DamageRangeMultiplierMin];
                    damageMax *= attackStats[StatType.DamageRangeMultiplierMax];
                }

                if (attack.attacker != null && attackStats[StatType.InitiativeToDamage] > 0f) {
                    var bonusDamage = attack.attacker.Stats[StatType.Initiative] * (attackStats[StatType.InitiativeToDamage] / 100f);
                    damageMin += bonusDamage;
                    damageMax += bonusDamage;
                }
            }

            // apply target effects
            if (target != null && target.Stats[StatType.Root] > 0 && attack.card != null && attack.card.IsMelee) {
                damageMin *= 1.25f;
                damageMax *= 1.25f;
            }

            if (attackStats[StatType.Invisibility] > 0f) {
                damageMin *= attackStats[StatType.InvisibilityDamageMultiplier];
                damageMax *= attackStats[StatType.InvisibilityDamageMultiplier];
            }

            if (target != null) {
                var focus = attack.attacker.GetFocusForTarget(target);
                if (focus > 0) {
                    // Focus is a percent bonus: focus 20 scales both ends by 1.2.
                    damageMin *= 1 + focus / 100;
                    damageMax *= 1 + focus / 100;
                }
            }

            if (attack.card.Type == CardType.Weapon) {
                // Uses the same formula as Skills.WeaponryDamage, with the skill read from the
                // attack stats.
                var bonus = attackStats[StatType.Weaponry] * GameManager.Config.skillBonuses.weaponryDamage;
                damageMin *= 1 + bonus / 100;
                damageMax *= 1 + bonus / 100;
            }
            else if (attack.card.Type == CardType.Scavenging) {
                var bonus = attackStats[StatType.Scavenging] * GameManager.Config.skillBonuses.scavengingDamage;
                damageMin *= 1 + bonus / 100;
                damageMax *= 1 + bonus / 100;
            }

            if (attack.card.IsMelee) {
                if (PlayerController.RoomHasCondition(MapTile.StatusFlags.LowGravity) &&
                    attack.attacker != null &&
                    !attack.attacker.HasHazardImmunity()) {
                    // attacker's damage is reduced during starship damage events
                    damageMin *= .5f;
                    damageMax *= .5f;
                }
            }

            // Damage is rounded before resistance and again at the end, so the results are whole
            // numbers.
            damageMin = RoundToInt(damageMin);
            damageMax = RoundToInt(damageMax);
            if (target != null) {
                if (isMentalCard) {
                    var resist = target.Stats[StatType.MentalResistance];
                    damageMin -= damageMin * (resist / 100f);
                    damageMax -= damageMax * (resist / 100f);
                }
                else {
                    var resist = target.Stats[StatType.DamageResistance];
                    // IgnoreDamageResistance reduces only positive resistance. Example: resist 40
                    // and ignore 50 give 20, so 10 damage becomes 8, and 3 armor leaves 5. A
                    // negative resistance raises damage and is left unreduced.
                    var newResist = resist > 0 ? resist * (1 - attackStats[StatType.IgnoreDamageResistance] / 100f) : resist;
                    damageMin -= damageMin * (newResist / 100f);
                    damageMax -= damageMax * (newResist / 100f);
                    if (attackStats[StatType.ShieldDamageOnly] == 0) {
                        damageMin -= target.Stats[StatType.Armor];
                        damageMax -= target.Stats[StatType.Armor];
                    }
                }
            }

            if (damageMin < 0) {
                damageMin = 0;
            }

            if (damageMax < 0) {
                damageMax = 0;
            }

            minDamage = RoundToInt(damageMin);
            maxDamage = RoundToInt(damageMax);
        }

        /// <summary>
        /// Finds the weapon to preview against: the card's own equipment, else the best melee or
        /// ranged inventory weapon, else the default one. It then stacks inventory bonuses,
        /// character stats and card stats onto that equipment's attack stats. With no target,
        /// resistance, armor, focus and root are left out of the range.
        /// </summary>
        public static void CalculateBaseCardDamage(Card card, Character character, out int numAttacks, out float damageMin, out float damageMax) {
            var equipment = card.Source as Equipment;
            if (equipment == null) {
                equipment = card.IsMelee ?
                    character.Inventory.GetBestWeapon("Equipment_Weapon_Melee") :
                    character.Inventory.GetBestWeapon("Equipment_Weapon_Ranged");
                if (equipment == null) {
                    equipment = card.IsMelee ?
                        CombatManager.GetDefaultMeleeEquipment() :
                        CombatManager.GetDefaultRangedEquipment();
                }
            }

            var attackStats = equipment.GetAttackStats();
            attackStats.AddStats(character.Inventory.GetBonusAttackStats());
            attackStats.AddStats(character.Stats);
            attackStats.AddStats(card.Stats);
            var attack = new Attack();
            attack.damageValue = attackStats.GetBaseDamage();
            attack.card = card;
            numAttacks = attackStats.GetTotalNumberOfAttacks(card.IsMultiHit);
            CalculateAttackDamage(attack, null, attackStats, out damageMin, out damageMax);
        }

        /// <summary>
        /// Rolls every individual shot before any damage is computed. Spread or misfire can
        /// redirect a shot to another target. New spread and misfire targets go into separate lists
        /// and are appended only after the loop, because adding to attack.targets while iterating
        /// it with foreach would throw.
        /// </summary>
        public static void CalculateHits(Attack attack) {
            var spreadTargets = new List<AttackTarget>();
            var misfireTargets = new List<AttackTarget>();
            var isMentalCard = attack.card != null && attack.card.HasProperty("mental");
            foreach (var target in attack.targets) {
                // Each target uses its own attack stats for the shot count, so targets can receive
                // different numbers of rolls.
                var attacks = target.attackStats.GetTotalNumberOfAttacks(attack.card.IsMultiHit);
                for (int i = 0; i < attacks; i++) {
                    var hitTarget = target;
                    var shotResult = new ShotResult();

                    // check spread
                    if (!isMentalCard) {
                        if (attack.card == null || !attack.card.IsMelee) {
                            if (UnityEngine.Random.Range(0f, 100f) < hitTarget.attackStats[StatType.SpreadChance]) {
                                var newTarget = GetTargetForSpread(attack, spreadTargets, hitTarget.attackStats, hitTarget.targetUnit);
                                if (newTarget != null) {
                                    hitTarget = newTarget;
                                }
                            }
                        }
                    }

                    // check hit
                    shotResult.hit = CheckToHit(hitTarget.attackStats, hitTarget.targetUnit.Stats, hitTarget.targetUnit, attack.card, hitTarget != target);
                    if (shotResult.hit == HitResult.Misfire) {
                        // A misfire moves the shot onto the attacker and fixes its damage now.
                        // Example: base 20 with a misfire percentage of 50 gives 10. The hit stays
                        // Misfire, so CalculateAttackResult skips this shot and keeps these
                        // values.
                        hitTarget = GetMisfireTarget(attack, misfireTargets, target.attackStats);
                        CalculateBaseAttackDamage(attack, target.attackStats, shotResult);
                        shotResult.equipment = attack.equipment;
                        shotResult.attackDamage = RoundToInt(shotResult.baseAttackDamage * (GameManager.Config.misfireDamagePercentage / 100f));
                        shotResult.rawDamage = shotResult.attackDamage;
                        shotResult.damage = shotResult.rawDamage;
                    }

                    // add shot result to target
                    hitTarget.shotResults.Add(shotResult);
                }
            }

            // finalize: add spread+misfire targets to attack
            attack.targets.AddRange(spreadTargets);
            attack.targets.AddRange(misfireTargets);
        }

        /// <summary>
        /// Keeps one entry per attacker: it reuses an original target entry, then an earlier
        /// misfire entry, and only creates a new one, with the shooter's attack stats, when neither
        /// exists.
        /// </summary>
        private static AttackTarget GetMisfireTarget(Attack attack, List<AttackTarget> misfireTargets, Stats attackStats) {
            // since attack originator is the only "target" of a misfire, always use
            // their own cover/shields, and add tags if not already present
            var attackerTarget = attack.targets.Find(t => t.targetUnit == attack.attacker);
            if (attackerTarget != null) {
                return attackerTarget; // attacker was also the original target
            }

            attackerTarget = misfireTargets.Find(t => t.targetUnit == attack.attacker);
            if (attackerTarget != null) {
                return attackerTarget; // we already created a misfire target
            }

            attackerTarget = new AttackTarget();
            attackerTarget.targetUnit = attack.attacker;
            attackerTarget.attackStats = attackStats;
            attackerTarget.shotResults = new List<ShotResult>();
            misfireTargets.Add(attackerTarget);
            return attackerTarget;
        }

        private static AttackTarget GetTargetForSpread(Attack attack, List<AttackTarget> spreadTargets, Stats attackStats, CombatUnit unit) {
            AttackTarget targetForSpread = null;
            // If nothing is adjacent, null is returned and the caller keeps the original target.
            var spreadUnits = CombatManager.Instance.Battlefield.GetAdjacentUnits(unit, 0);
            if (spreadUnits.Length == 0) {
                return targetForSpread;
            }

            // The integer Random.Range excludes its upper bound, so every adjacent unit can be
            // picked.
            var targetUnit = spreadUnits[UnityEngine.Random.Range(0, spreadUnits.Length)];
            // look first for original non-spread targets by side, else create a new spread target
            targetForSpread = attack.targets.Find(at => at.targetUnit == targetUnit);
            if (targetForSpread != null) {
                return targetForSpread;
            }

            targetForSpread = spreadTargets.Find(at => at.targetUnit == targetUnit);
            if (targetForSpread != null) {
                return targetForSpread;
            }

            targetForSpread = new AttackTarget();
            targetForSpread.targetUnit = targetUnit;
            if (targetForSpread.targetUnit.Defenders.Count > 0) {
                // A newly chosen unit that has defenders passes the shot to one of them at random.
                targetForSpread.targetUnit = targetForSpread.targetUnit.Defenders[UnityEngine.Random.Range(0, targetForSpread.targetUnit.Defenders.Count)];
            }

            targetForSpread.attackStats = attackStats;
            targetForSpread.shotResults = new List<ShotResult>();
            spreadTargets.Add(targetForSpread);
            return targetForSpread;
        }

        /// <summary>
        /// Records the unrolled base in shot.baseAttackDamage, then adds a whole-number roll from 0
        /// to DamageRange inclusive. For example, DamageRange 3 rolls 0 to 3, and each point is
        /// scaled by the damage multiplier. With an override, Speech cards keep their override
        /// damage unscaled.
        /// </summary>
        public static float CalculateBaseAttackDamage(Attack attack, Stats attackStats, ShotResult shot) {
            var attackDamage = 0f;
            if (attackStats[StatType.OverrideWeaponDamage] > 0f) {
                if (attack.card != null && attack.card.Type == CardType.Speech) {
                    attackDamage = attackStats[StatType.OverrideWeaponDamage]; // don't buff cards base damage with multipliers
                }
                else {
                    attackDamage = attackStats[StatType.OverrideWeaponDamage] * attackStats.GetDamageMultiplier();
                }

                shot.baseAttackDamage = attackDamage;
                if (attackStats[StatType.DamageRange] > 0) {
                    var range = UnityEngine.Random.Range(0, (int) attackStats[StatType.DamageRange] + 1);
                    attackDamage += range * attackStats.GetDamageMultiplier();
                }
            }
            else {
                attackDamage = attackStats.GetBaseDamage() * attackStats.GetDamageMultiplier();
                shot.baseAttackDamage = attackDamage;
                if (attackStats[StatType.DamageRange] > 0) {
                    var range = UnityEngine.Random.Range(0, (int) attackStats[StatType.DamageRange] + 1);
                    attackDamage += range * attackStats.GetDamageMultiplier();
                }
            }

            return attackDamage;
        }

        /// <summary>
        /// Turns the rolled shots for one target into damage. Every shot is kept in shotResults,
        /// but only real hits are calculated. Each hit passes through cover, then skill and root
        /// bonuses, an instant-kill roll, invisibility, critical hits and focus. Resistance and
        /// armor come next, then elemental effects and the split between shields and health.
        /// </summary>
        public static AttackResult CalculateAttackResult(Attack attack, AttackTarget target) {
            var result = new AttackResult();
            result.card = attack.card;
            result.equipment = attack.equipment;
            result.target = target.targetUnit;
            result.bypassHitCheck = attack.bypassHitCheck;

            // set up focus values
            var storedFocus = 0f;
            // Focus is read once before the loop; focus gained by earlier shots is added
            // separately below, so later shots in the same attack profit from it.
            if (attack.attacker != null) {
                storedFocus = attack.attacker.GetFocusForTarget(target.targetUnit);
            }

            var hits = new List<ShotResult>();
            for (var i = 0; i < target.shotResults.Count; i++) {
                var shot = target.shotResults[i];
                hits.Add(shot);
                if (shot.hit != HitResult.Hit) {
                    continue;
                }

                var attackStats = target.attackStats;
                shot.equipment = result.equipment;
                var attackDamage = CalculateBaseAttackDamage(attack, attackStats, shot);

                // calculate attack damage
                var isMentalCard = attack.card != null && attack.card.HasProperty("mental");
                if (!isMentalCard) {
                    if (attackStats[StatType.DamageRangeMultiplierMax] > 0) {
                        // The float Random.Range includes both ends, so the full multiplier span
                        // can be rolled.
                        var damageRangeMultiplier = UnityEngine.Random.Range(attackStats[StatType.DamageRangeMultiplierMin], attackStats[StatType.DamageRangeMultiplierMax]);
                        attackDamage *= damageRangeMultiplier;
                    }

                    if (attack.attacker != null && attackStats[StatType.InitiativeToDamage] > 0) {
                        var bonusDamage = attack.attacker.Stats[StatType.Initiative] * (attackStats[StatType.InitiativeToDamage] / 100f);
                        attackDamage += bonusDamage;
                    }
                }

                if (attack.card != null && attack.card.IsMelee) {
                    if (PlayerController.RoomHasCondition(MapTile.StatusFlags.LowGravity) &&
                        attack.attacker != null &&
                        !attack.attacker.HasHazardImmunity()) {
                        // attacker's damage is reduced during starship damage events
                        attackDamage *= .5f;
                    }
                }

                shot.attackDamage = attackDamage;
                // target cover intercepts damage
                if (!isMentalCard && !attack.bypassHitCheck && target.targetUnit.Cover != null) {
                    if (attackStats[StatType.ShieldDamageOnly] > 0) {
                        // cover absorbs no damage if attack does shield damage
                        shot.attackDamage = 0;
                    }
                    else {
                        var isMelee = attack.card != null && attack.card.IsMelee;
                        // HandleShot may replace attackStats through ref, so the later checks in
                        // this shot use the stats it returns.
                        shot.attackDamage = target.targetUnit.Cover.HandleShot(shot.attackDamage, isMelee, ref attackStats);
                        attackDamage = shot.attackDamage;
                    }

                    // A shot fully absorbed by cover is skipped entirely: it adds nothing to the
                    // totals and applies no status effects.
                    if (shot.attackDamage <= 0) {
                        continue;
                    }
                }

                var resist = target.targetUnit.Stats[StatType.DamageResistance];
                // factor in class bonuses
                if (attack.card != null && attack.card.Type == CardType.Weapon) {
                    var bonus = attackStats[StatType.Weaponry] * GameManager.Config.skillBonuses.weaponryDamage;
                    attackDamage *= 1 + bonus / 100;
                }
                else if (attack.card != null && attack.card.Type == CardType.Scavenging) {
                    var bonus = attackStats[StatType.Scavenging] * GameManager.Config.skillBonuses.scavengingDamage;
                    attackDamage *= 1 + bonus / 100;
                }

                if (target.targetUnit.Stats[StatType.Root] > 0 && attack.card != null && attack.card.IsMelee) {
                    attackDamage *= 1.25f;
                }

                var doesInstaKill = false;
                var instaKillChance = attackStats[StatType.InstantKillChance];
                var instaKillResist = target.targetUnit.Stats[StatType.InstantKillResistance];
                // Two rolls: the attacker's chance, then the target's resistance. On a kill the
                // damage block below is skipped, so this method sets no raw or final damage for
                // the shot.
                if (UnityEngine.Random.Range(0f, 100f) < instaKillChance) {
                    if (UnityEngine.Random.Range(0f, 100f) < instaKillResist) {
                        shot.resistedEffects.Add(StatType.InstantKillChance);
                    }
                    else {
                        doesInstaKill = true;
                        shot.triggeredEffects.Add(StatType.InstantKillChance);
                    }
                }

                if (!doesInstaKill) {
                    shot.rawDamage = attackDamage;
                    if (attackStats[StatType.Invisibility] > 0) {
                        shot.triggeredEffects.Add(StatType.Invisibility);
                        shot.rawDamage *= attackStats[StatType.InvisibilityDamageMultiplier];
                    }

                    // add critical chance/damage
                    var critChance = attackStats[StatType.CriticalChance];
                    if (attack.card != null) {
                        if (attack.card.Type == CardType.Weapon) {
                            // Weapons get critical chance depending on skill
                            var bonus = attackStats[StatType.Weaponry] * GameManager.Config.skillBonuses.weaponryCriticalChance;
                            critChance += bonus;
                        }
                        var meleeCrit = attack.card.IsMelee ? attackStats[StatType.MeleeCriticalChance] : attackStats[StatType.RangedCriticalChance];
                        critChance += meleeCrit;
                    }

                    if (UnityEngine.Random.Range(0f, 100f) < critChance) {
                        shot.triggeredEffects.Add(StatType.CriticalChance);
                        // The critical multiplier is stored in percent, so 150 scales raw damage
                        // by 1.5.
                        shot.rawDamage *= attackStats[StatType.CriticalDamageMultiplier] / 100f;
                    }

                    // add focus bonuses
                    if (attack.attacker != null) {
                        if (storedFocus + result.focusGained > 0) {
                            // Example: stored focus 10 plus 20 gained by earlier shots gives ×1.3.
                            var bonus = 1 + (storedFocus + result.focusGained) / 100;
                            shot.rawDamage *= bonus;
                            shot.triggeredEffects.Add(StatType.Focus);
                        }

                        if (attackStats[StatType.Focus] > 0) {
                            // Each hit adds the Focus stat, truncated to an integer, to the
                            // result's running total.
                            shot.focusGained = (int) attackStats[StatType.Focus];
                            result.focusGained += shot.focusGained;
                        }
                    }

                    // calculate damage from raw
                    shot.rawDamage = RoundToInt(shot.rawDamage);
                    shot.damage = shot.rawDamage;
                    // Attacks that bypass the hit check also skip resistance, armor and the zero
                    // clamp.
                    if (!attack.bypassHitCheck) {
                        float resistVal;
                        if (isMentalCard) {
                            resistVal = target.targetUnit.Stats[StatType.MentalResistance];
                        }
                        else {
                            resistVal = resist * (1 - attackStats[StatType.IgnoreDamageResistance] / 100f);
                        }

                        shot.damage -= shot.damage * (resistVal / 100f);
                        shot.damage = RoundToInt(shot.damage);
                        if (!isMentalCard) {
                            if (attackStats[StatType.ShieldDamageOnly] == 0) {
                                shot.damage -= target.targetUnit.Stats[StatType.Armor];
                            }
                        }

                        if (shot.damage < 0) {
                            shot.damage = 0;
                        }
                    }
                }

                ApplyElementalEffects(attack, attackStats, target.targetUnit, shot);

                if (attackStats[StatType.ShieldDamageOnly] > 0) {
                    shot.triggeredEffects.Add(StatType.ShieldDamageOnly);
                }

                // Shields left after earlier shots in this result.
                var curShield = target.targetUnit.Stats[StatType.Shields] - result.totalShieldDamage;

                // check for puncture chance
                var punctureChance = attackStats[StatType.PunctureChance];
                // The branches are checked in priority order: health-only, puncture, shield
                // amplification, regular damage, then shield-only.
                if (attackStats[StatType.HealthDamageOnly] > 0) {
                    // 100% health damage
                    shot.healthDamage = shot.damage;
                    shot.shieldDamage = 0;
                    if (attackStats[StatType.HealthDamage] > 0) {
                        shot.healthDamage *= 1 + attackStats[StatType.HealthDamage] / 100f;
                    }

                    shot.triggeredEffects.Add(StatType.HealthDamageOnly);
                }
                else if (UnityEngine.Random.Range(0f, 100f) < punctureChance &&
                         attackStats[StatType.ShieldDamageOnly] == 0) {
                    // 50% damage to health
                    shot.triggeredEffects.Add(StatType.PunctureChance);
                    // Example: 9 damage puts floor(4.5) = 4 on shields, capped by the remaining
                    // shields, and the other 5 on health.
                    shot.shieldDamage = Mathf.FloorToInt(shot.damage * 0.5f);
                    shot.shieldDamage = Mathf.Min(shot.shieldDamage, curShield);
                    shot.healthDamage = shot.damage - shot.shieldDamage;
                    if (attackStats[StatType.HealthDamage] > 0) {
                        shot.healthDamage *= 1 + attackStats[StatType.HealthDamage] / 100f;
                    }
                }
                else if (attackStats[StatType.ShieldDamage] > 0) {
                    // ShieldAmp damage vs. shields
                    var shieldAmp = 1 + attackStats[StatType.ShieldDamage] / 100f;
                    var amp = shot.damage * shieldAmp;
                    shot.shieldDamage = Mathf.Min(amp, curShield);
                    if (attackStats[StatType.ShieldDamageOnly] == 0) {
                        // Example: 10 damage with ShieldDamage 50 amplifies to 15. With 6 shields
                        // left, 6 goes to shields, and health takes 10 - 6 / 1.5 = 6.
                        shot.healthDamage = Mathf.Max(shot.damage - shot.shieldDamage / shieldAmp, 0);
                        if (attackStats[StatType.HealthDamage] > 0) {
                            shot.healthDamage *= 1 + attackStats[StatType.HealthDamage] / 100f;
                        }
                    }

                    shot.triggeredEffects.Add(StatType.ShieldDamage);
                }
                else if (attackStats[StatType.ShieldDamageOnly] == 0) {
                    // regular damage
                    shot.healthDamage = Mathf.Max(shot.damage - curShield, 0);
                    if (attackStats[StatType.HealthDamage] > 0) {
                        shot.healthDamage *= 1 + attackStats[StatType.HealthDamage] / 100f;
                    }

                    shot.shieldDamage = shot.damage - shot.healthDamage;
                }
                else {
                    // shield damage only, so no health damage
                    shot.shieldDamage = Mathf.Min(shot.damage, curShield);
                    shot.healthDamage = 0;
                }

                shot.shieldDamage = RoundToInt(shot.shieldDamage);
                shot.healthDamage = RoundToInt(shot.healthDamage);
                // Status effects are rolled only for hits that reach this point, after the damage
                // split.
                AddStatusEffects(attack, attackStats, target.targetUnit, shot);

                // apply total damage
                result.totalRawDamage += shot.rawDamage;
                result.totalDamage += shot.damage;
                result.totalShieldDamage += shot.shieldDamage;
                result.totalHealthDamage += shot.healthDamage;
            }

            // finalize results
            result.shotResults = hits.ToArray();
            foreach (var shot in result.shotResults) {
                foreach (var effect in shot.triggeredEffects) {
                    result.triggeredEffects.Add(effect);
                }

                foreach (var effect in shot.resistedEffects) {
                    result.resistedEffects.Add(effect);
                }
            }

            return result;
        }

        private static void ApplyElementalEffects(Attack attack, Stats attackStats, CombatUnit target, ShotResult shot) {
            // check for shock
            if (UnityEngine.Random.Range(0f, 100f) < attackStats[StatType.ShockChance]) {
                shot.triggeredEffects.Add(StatType.ShockChance);
                shot.shieldDamage = Mathf.Min(shot.damage * 1.5f, target.Stats[StatType.Shields]);
                shot.healthDamage = Mathf.Max(shot.damage - shot.shieldDamage / 1.5f, 0);
            }

            if (attack.card != null && attack.card.Type == CardType.Tech) {
                // Tech cards scale shield damage with the Tech skill, capped at the target's total
                // shields.
                var bonus = attackStats[StatType.Tech] * GameManager.Config.skillBonuses.techShieldDamage;
                shot.shieldDamage = Mathf.Min(shot.shieldDamage * (1 + bonus / 100f), target.Stats[StatType.Shields]);
            }
        }

        /// <summary>
        /// Each status effect is cloned, so the attack's own list stays unchanged. With ChancePct
        /// set, the chance is ChancePct, plus the chance stat if AddChanceStat is set; for example
        /// 30 + 20 gives 50%. Otherwise a ChanceStat alone supplies the chance, and with neither
        /// the effect always applies. Surviving effects get a skill-scaled duration: 2 turns × 1.25
        /// = 2.5, rounded to 3.
        /// </summary>
        public static void AddStatusEffects(Attack attack, Stats attackStats, CombatUnit target, ShotResult result) {
            if (attack.statusEffects == null) {
                return;
            }

            var statusEffects = new List<StatusEffect>();
            foreach (var statusEffect in attack.statusEffects) {
                var doEffect = true;
                var effect = statusEffect.Clone();
                if (effect.ChancePct > 0) {
                    var chance = effect.ChancePct;
                    if (effect.AddChanceStat && effect.ChanceStat != StatType.None) {
                        chance += attackStats[effect.ChanceStat];
                    }

                    if (UnityEngine.Random.Range(0f, 100f) >= chance) {
                        doEffect = false;
                    }
                }
                else if (effect.ChanceStat != StatType.None &&
                         UnityEngine.Random.Range(0f, 100f) >= attackStats[effect.ChanceStat]) {
                    doEffect = false;
                }

                // Resistance is only rolled for effects that already passed their chance roll, and
                // a resist is recorded separately from a trigger.
                if (doEffect && CheckResistance(target, effect.StatType)) {
                    doEffect = false;
                    result.resistedEffects.Add(effect.StatType);
                }

                if (doEffect) {
                    if (attack.card != null) {
                        effect.Turns = RoundToInt(Skills.Duration(attack.card.Type, attackStats, effect.Turns));
                    }

                    result.triggeredEffects.Add(effect.StatType);
                    statusEffects.Add(effect);
                }
            }

            // DelayTurn and stagger are only flagged here; this method does not apply them.
            if (attackStats[StatType.DelayTurn] > 0 &&
                target.CanPlayThisTurn) {
                result.triggeredEffects.Add(StatType.DelayTurn);
            }

            if (UnityEngine.Random.Range(0f, 100f) < attackStats[StatType.StaggerChance]) {
                result.triggeredEffects.Add(StatType.StaggerChance);
            }

            result.statusEffects = statusEffects.ToArray();
        }

        /// <summary>
        /// Stun and stun chance are tested against StunResistance, and fear and confusion against
        /// MentalResistance. Every other stat is never resisted here.
        /// </summary>
        public static bool CheckResistance(CombatUnit target, StatType statType) {
            if (statType == StatType.StunChance || statType == StatType.Stun) {
                if (UnityEngine.Random.Range(0f, 100f) < target.Stats[StatType.StunResistance]) {
                    return true;
                }
            }

            if (statType == StatType.Fear || statType == StatType.Confusion) {
                if (UnityEngine.Random.Range(0f, 100f) < target.Stats[StatType.MentalResistance]) {
                    return true;
                }
            }

            return false;
        }

        public static void PostProcessAttack(Attack attack, CombatUnit target, Stats attackStats, AttackResult result) {
            // attacker heals if shields taken off target
            if (attack.attacker != null &&
                result.totalShieldDamage > 0 &&
                attackStats[StatType.ShieldDrain] > 0) {
                // ShieldDrain is a percent of the shield damage dealt: 20 shield damage with 50
                // drain heals 10.
                attack.attacker.Heal(result.totalShieldDamage * attackStats[StatType.ShieldDrain] / 100f, 0);
            }

            // lose invisibility whenever attacking
            if (attack.attacker != null &&
                result.triggeredEffects.Contains(StatType.Invisibility)) {
                // Only the first Invisibility modifier found is removed.
                var modifier = attack.attacker.Stats.modifiers.Find(m => m.StatType == StatType.Invisibility);
                if (modifier != null) {
                    attack.attacker.Stats.RemoveModifier(modifier);
                }
            }

            if (attack.attacker != null) {
                var prevFocus = attack.attacker.GetFocusForTarget(target);
                var newFocus = prevFocus + result.focusGained;
                // The attacker's focus is reset, then set on this target alone, and only while the
                // target lives and the new total is positive.
                attack.attacker.ResetFocus();
                if (!target.IsDead &&
                    newFocus > 0) {
                    attack.attacker.SetFocus(target, newFocus);

                    // Hack for 1.4: Instead of having the unit's logic for the type of effect applied to the
                    // character based on the focus gained, we can just look at the focus gained.

                    if (result.focusGained > 0) {
                        var focus = RoundToInt(result.focusGained);
                        var focusLabel = Localize.GetText("Stat/Focus", Localize.TextTable.Stats);
                        // The popup shows the bare amount when there was no earlier focus on this
                        // target, and "+amount" otherwise.
                        if (prevFocus == 0) {
                            attack.attacker.View.ShowTextPopup($"{focusLabel} {focus}", new Color(.92f, .45f, .1f));
                        }
                        else {
                            attack.attacker.View.ShowTextPopup($"{focusLabel} +{focus}", new Color(.92f, .45f, .1f));
                        }
                    }
                }
            }
        }

        #endregion

        #region DEBUG

        /// <summary>
        /// Unlike Log, these calls are not editor-only, so they run in every build. The totals are
        /// resolved through GetValue, the same as GetAllStats.
        /// </summary>
        public void Dump() {
            Debug.Log("Base values:\n-------------");
            foreach (var stat in baseValues) {
                Debug.Log($"  {stat.Key} {stat.Value}");
            }

            Debug.Log("Fixed stats:\n--------------");
            foreach (var stat in fixedStats) {
                var source = stat.Source != null ? stat.Source.Name : "";
                Debug.Log($"  {stat.StatType} {stat.ModifierType} {stat.Value}   ({source})");
            }

            Debug.Log("Modifiers:\n-----------");
            foreach (var mod in modifiers) {
                var source = mod.Source != null ? mod.Source.Description : "";
                Debug.Log($"  {mod.StatType} {mod.ModifierType} {mod.Value}  ({source})");
            }

            Debug.Log("Total:\n-----------");
            var keyList = new HashSet<StatType>();
            foreach (var key in baseValues.Keys) {
                keyList.Add(key);
            }

            foreach (var state in fixedStats) {
                keyList.Add(state.StatType);
            }

            foreach (var mod in modifiers) {
                keyList.Add(mod.StatType);
            }

            foreach (var key in keyList) {
                Debug.Log($"  {key}: {GetValue(key)}");
            }
        }

        #endregion
    }
}
