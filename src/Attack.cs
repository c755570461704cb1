/*
 * Declares the shared combat vocabulary: enums for comic panel anchoring and effects, combat
 * outcome, team sides, card categories a disable can target and kinds of skill bonus, plus the
 * delegates and interfaces that combat code uses to reach damageable targets, lasting per-turn
 * effects and unit controllers. The interfaces hold no state of their own.
 * IUnitController.Initialize hands each controller its unit together with an action handler and an
 * end-turn handler.
 */
using Polenter.Serialization;
using System.Collections.Generic;
using System.Xml.Schema;

namespace Derelicts
{
    public enum AnchorType
    {
        Panel,
        Attacker,
        Defender,
        DefendersCenter,
        PanelFlip
    }

    public enum ComicPanelEffectType
    {
        None,
        Anchored,
        Shot
    }

    /// <summary>
    /// None is member zero, so it is the value of any CombatEnd field left unassigned.
    /// </summary>
    public enum CombatEnd
    {
        None,
        PlayerWon,
        PlayerEscaped,
        GameOver
    }

    public enum CombatTeam
    {
        None,
        Player,
        Enemy
    }

    /// <summary>
    /// Covers more than CardType: besides the five card categories it adds Ability, Melee, Attack
    /// and Ranged.
    /// </summary>
    public enum DisabledCardType
    {
        None,
        Weapon,
        Tech,
        Medical,
        Speech,
        Scavenging,
        Ability,
        Melee,
        Attack,
        Ranged
    }

    public enum SkillBonusType
    {
        None,
        Damage,
        Duration,
        WeaponryCriticalChance,
        TechShieldDamage,
        TechShieldRestore,
        MedicalBuff,
        MedicalHealth,
        ScavengingCardDraw,
        ScavengingLoot,
        SpeechBuff,
        SpeechCredits
    }

    /// <summary>
    /// Receives both the target that took damage and the ShotResult for that hit.
    /// </summary>
    public delegate void DamageReceivedDelegate(IDamageable target, ShotResult result);

    public delegate void EndUnitTurnDelegate(CombatUnit unit);

    public interface IComicPanelEffect
    {
        ComicPanelEffect EffectData { get; set; }

        /// <summary>
        /// The target view defaults to null, so a caller may place an effect on a panel without
        /// naming a unit.
        /// </summary>
        void PlaceEffect(Attack attack, ComicPanel panel, UnitView target = null);
    }

    public interface IDamageable
    {
        void ProcessAttackResult(Attack attack, AttackTarget target, AttackResult result, string prefix = "");

        DamageReceivedDelegate OnDamageReceived { get; set; }

        bool IsDead { get; }
    }

    public interface ITickEffect
    {
        CombatUnit Owner { get; set; }

        int TurnsLeft { get; set; }

        bool FreeTick { get; set; }

        bool Tick();

        bool IsPositive();

        bool IsNegative();

        void Cancel();

        string CardName { get; }

        bool HasTag(string tag);
    }

    public interface IUnitController
    {
        void Initialize(CombatUnit unit, UnitActionDelegate actionHandler, EndUnitTurnDelegate endTurnHandler);

        void SetUnitView(UnitView unitView);

        void SetHandPanel(HandPanel handPanel);

        void StartTurn();

        void Activate();

        void Deactivate();

        List<CombatUnit> GetCardTargets();

        void CardQueued(PlayCardAction action, CardType nextCardType);

        void CardFinished(bool success, PlayCardAction action);

        void CardAnimationFinished(PlayCardAction action);
    }
}
