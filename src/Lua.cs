/*
 * Enumerates script event types, grouped as round and turn, stats, units, attacks, effects, cards
 * and combat end, plus handler result kinds and handler kinds. BlockEffect is the only handler
 * result besides None.
 */
using System.Xml.Schema;

namespace Derelicts
{
    public enum LuaEventType
    {
        None,

        RoundStarted,
        RoundEnded,
        TurnStarted,
        TurnEnded,

        StatChanged,

        StatModifierAdded,
        StatModifierRemoved,

        UnitAdded,

        UnitAboutToBeKilled,
        UnitKilled,

        UnitBoosted,

        UnitsAttacked,
        AttackChainFinished,

        UnitEffectEnded,

        PlayingCard,

        HandChanged,

        CardPlayed,
        CardCancelled,

        CombatEnded,

        UnitSummoned
    }

    public enum LuaHandlerResultType
    {
        None,

        BlockEffect
    }

    public enum LuaHandlerType
    {
        None,

        PreAttack,
        ModifyAttack,
        Attack,
        Defense,
        AddModifier,
        AddEffect,
        Heal
    }
}
