using System.Collections.Generic;
using UnityEngine;
namespace Derelicts
{
    /// <summary>
    /// Per-target state of one attack, built up step by step while the attack's scripts run.
    /// </summary>
    public class AttackTarget
    {
        public CombatUnit targetUnit;                         // target being attacked
        public Stats additionalStats;                         // additional attack stats applied after initial scripts are run
        public Stats attackStats;                             // combined attack stats during other scripts, stats from the attack are added back in before damage calc

        public List<ShotResult> shotResults;                  // results from hit checks before damage scripts
        public AttackResult attackResult;                     // final results

        /// <summary>
        /// Both fields are set and read only by code outside this file.
        /// </summary>
        public float spreadMultiplier;
        public bool secondaryTarget;

    }
    /// <summary>
    /// One card or equipment attack by one attacker against one or more targets.
    /// </summary>
    public class Attack
    {
        public float damageValue;                   // base attack damage from cards
        public bool bypassHitCheck;
        public Card card;                           // source card
        public Equipment equipment;                 // source equipment
        public CombatUnit attacker;                 // attacking unit
        public List<AttackTarget> targets;          // units being attacked
        public Stats baseAttackStats;               // base stats of unit involved in the attack, modifications start from this
        public StatusEffect[] statusEffects;        // status effects to be applied by the attack
    }

    /// <summary>
    /// Outcome of a single shot; the damage fields below are filled in the order listed, each
    /// building on the one before.
    /// </summary>
    public class ShotResult
    {
        public Equipment equipment;                                                                                 // equipment source for extra stats, triggers
        public HitResult hit;
        public HashSet<StatType> triggeredEffects = new HashSet<StatType>();                                        // triggered effects for display
        /// <summary>
        /// Kept apart from triggeredEffects so the display can show which effects were resisted.
        /// </summary>
        public HashSet<StatType> resistedEffects = new HashSet<StatType>();                                         // triggered effects that were cancelled by resistances                  

        public StatusEffect[] statusEffects = new StatusEffect[0];                                                  // status effects added to shot after onAttack scripts

        public float baseAttackDamage;                                                                              // base damage of attack before card scripts and rawAutoIncreases
        public float attackDamage;                                                                                  // base damage of attack after card scripts
        public float rawDamage;                                                                                     // attack damage + raw damage increases
        public float damage;                                                                                        // final damage to be applied, after increase multipliers
        public float shieldDamage;                                                                                  // shield portion of damage
        public float healthDamage;                                                                                  // health portion of damage
        public int focusGained;
    }

    /// <summary>
    /// Totals for one target across all of its shots; the totals are expected to be sums of the
    /// matching ShotResult fields.
    /// </summary>
    public class AttackResult
    {
        public CombatUnit target;
        public Card card;
        public Equipment equipment;
        public ShotResult[] shotResults;
        public bool isReaction;                     // is out of turn attack
        public bool bypassHitCheck;

        public bool skipComicPanel;
        public HashSet<StatType> triggeredEffects = new HashSet<StatType>();                                        // overall triggered effects set
        public HashSet<StatType> resistedEffects = new HashSet<StatType>();

        public float totalRawDamage;
        public float totalDamage;                   // sum of damage over all shots
        public float totalShieldDamage;             // shield part of damage
        public float totalHealthDamage;             // health part of damage
        public int focusGained;
    }

}
