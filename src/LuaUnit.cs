/*
 * Exposes a CombatUnit to Lua scripts as a userdata object whose value is the unit. Create builds
 * one table per unit that holds snapshot fields and the bound functions, and uses that table as
 * the userdata's metatable and as its own __index and __newindex. When a script calls a method
 * with colon syntax, the userdata arrives as args[0], and each function recovers the unit from
 * args[0].Value. The functions convert Lua numbers to ints, floats or enums, then delegate to the
 * unit, its deck and hand, CombatManager.Instance or Database.Instance, and wrap results through
 * LuaWrappers. Functions that fail CheckArguments return nil.
 */
using UnityEngine;
using System.Collections.Generic;
using System;
using System.Linq;
using Language.Lua;

namespace Derelicts
{
/// <summary>
/// Holds no state of its own. The functions share data only through the unit they receive and
/// through global singletons such as CombatManager.Instance, Database.Instance and
/// LuaCombat.callbackOwner.
/// </summary>
public static class LuaUnit
{
    /// <summary>
    /// Builds a fresh table on every call, so fields that scripts assign on one unit's handle stay
    /// separate from other units. Name, ID, Level, Type and Team are copied once here. Only SetTeam
    /// refreshes its field afterwards.
    /// </summary>
    public static LuaUserdata Create(CombatUnit unit)
    {
        LuaTable t = new LuaTable();
        t.SetNameValue("Name", new LuaString(unit.Name));
        t.SetNameValue("ID", new LuaNumber(unit.ID));
        t.SetNameValue("Level", new LuaNumber(unit.Level));
        // Type and Team are stored as the integer values of their enums, so scripts compare them
        // against plain numbers.
        t.SetNameValue("Type", new LuaNumber((int)unit.Type));
        t.SetNameValue("Team", new LuaNumber((int)unit.Team));
        t.SetNameValue("Stats", LuaWrappers.Stats(unit.Stats));
        t.SetNameValue("Hand", LuaWrappers.Hand(unit.Hand));

        t.Register("SetBaseStats", new LuaFunc(SetBaseStats));
        t.Register("GetEquipment", new LuaFunc(GetEquipment));
        t.Register("IsDead", new LuaFunc(IsDead));
        t.Register("IsType", new LuaFunc(IsType));
        t.Register("GetSummoner", new LuaFunc(GetSummoner));

        t.Register("IsCovered", new LuaFunc(IsCovered));
        t.Register("RemoveCover", new LuaFunc(RemoveCover));
        t.Register("GetCoverHealth", new LuaFunc(GetCoverHealth));
        t.Register("SetCoverHealth", new LuaFunc(SetCoverHealth));

        t.Register("DrawCard", new LuaFunc(DrawCard));
        t.Register("DrawCards", new LuaFunc(DrawCards));
        t.Register("DrawMatchingCard", new LuaFunc(DrawMatchingCard));
        t.Register("Discard", new LuaFunc(Discard));
        t.Register("PeekCards", new LuaFunc(PeekCards));
        t.Register("GetCards", new LuaFunc(GetCards));
        t.Register("EnableCards", new LuaFunc(EnableCards));
        t.Register("AddEnableCardsRule", new LuaFunc(AddEnableCardsRule));
        t.Register("RemoveEnableCardsRule", new LuaFunc(RemoveEnableCardsRule));
        t.Register("AddCard", new LuaFunc(AddCard));
        t.Register("Shuffle", new LuaFunc(Shuffle));

        t.Register("GetWeaponDamage", new LuaFunc(GetWeaponDamage));
        t.Register("GetBestWeapon", new LuaFunc(GetBestWeapon));
        t.Register("Attack", new LuaFunc(Attack));
        t.Register("AttackUnits", new LuaFunc(AttackUnits));

        t.Register("GetFocus", new LuaFunc(GetFocus));
        t.Register("SetFocus", new LuaFunc(SetFocus));
        t.Register("ResetFocus", new LuaFunc(ResetFocus));

        t.Register("ApplyDamage", new LuaFunc(ApplyDamage));
        t.Register("Heal", new LuaFunc(Heal));
        t.Register("HealRaw", new LuaFunc(HealRaw));
        t.Register("ChangeShieldsHealth", new LuaFunc(ChangeShieldsHealth));

        t.Register("AddEffect", new LuaFunc(AddEffect));
        t.Register("CancelEffects", new LuaFunc(CancelEffects));
        t.Register("GetEffects", new LuaFunc(GetEffects));

        t.Register("AddHandler", new LuaFunc(AddHandler));
        t.Register("RemoveHandler", new LuaFunc(RemoveHandler));
        t.Register("IsHandlerValid", new LuaFunc(IsHandlerValid));

        t.Register("PlayAnimation", new LuaFunc(PlayAnimation));
        t.Register("SetIdleAnimation", new LuaFunc(SetIdleAnimation));

        t.Register("RollCritical", new LuaFunc(RollCritical));

        t.Register("SetMeleeEquipmentDamage", new LuaFunc(SetMeleeEquipmentDamage));
        t.Register("SetRangedEquipmentDamage", new LuaFunc(SetRangedEquipmentDamage));

        t.Register("SetTeam", new LuaFunc(SetTeam));

        // With both metamethods pointing at the table, a read of a missing key on the userdata
        // resolves to a field or function in this table. An assignment to the userdata is also
        // stored in this same table.
        t.SetNameValue("__index", t);
        t.SetNameValue("__newindex", t);

        // The unit becomes the userdata's Value, which is how every bound function finds its
        // CombatUnit through args[0].Value.
        return new LuaUserdata(unit, t);
    }

    /// <summary>
    /// Expects, in order: the unit, then max health, initiative, melee damage, ranged damage, other
    /// damage and max shield. Health and MaxHealth both get the same rounded value, so the unit
    /// starts at full health.
    /// </summary>
    private static LuaValue SetBaseStats(LuaValue[] args)
    {
        if (!args.CheckArguments("LuaUnit", "SetBaseStats", true, typeof(CombatUnit), typeof(LuaNumber), typeof(LuaNumber), typeof(LuaNumber), typeof(LuaNumber), typeof(LuaNumber), typeof(LuaNumber)))
            return LuaNil.Nil;
        CombatUnit unit = args[0].Value as CombatUnit;
        float maxHealth = (float)(args[1] as LuaNumber).Number;
        float initiative = (float)(args[2] as LuaNumber).Number;
        float meleeDamage = (float)(args[3] as LuaNumber).Number;
        float rangedDamage = (float)(args[4] as LuaNumber).Number;
        float otherDamage = (float)(args[5] as LuaNumber).Number;
        float maxShield = (float)(args[6] as LuaNumber).Number;
        unit.Stats.SetBaseValue(StatType.MaxHealth, Stats.RoundToInt(maxHealth));
        unit.Stats.SetBaseValue(StatType.Health, Stats.RoundToInt(maxHealth));
        unit.Stats.SetBaseValue(StatType.Initiative, Stats.RoundToInt(initiative));
        // The damage values are passed in the order other, melee, ranged, which differs from the
        // order of the Lua arguments.
        EnemySpawnGenerator.SetEquipmentDamage(unit, otherDamage, meleeDamage, rangedDamage);
        bool foundShields = false;
        // Looks for an existing additive MaxShields fixed stat to overwrite with the unrounded
        // maxShield. A stat near zero is always taken. A positive stat is taken only when
        // maxShield is also positive. For example, a fixed +5 with maxShield 0 is left alone, and
        // the base value is set to 0 instead. A fixed 0 with maxShield 8 becomes 8, and the base
        // value is untouched.
        foreach (var stat in unit.Stats.fixedStats)
        {
            if (stat.StatType == StatType.MaxShields && stat.ModifierType == StatModifierType.Add)
            {
                if (Mathf.Approximately(stat.Value, 0f) || (stat.Value > 0f && maxShield > 0f))
                {
                    stat.Value = maxShield;
                    foundShields = true;
                    break;
                }
            }
        }
        if (!foundShields)
            unit.Stats.SetBaseValue(StatType.MaxShields, Stats.RoundToInt(maxShield));

        return LuaNil.Nil;
    }

    /// <summary>
    /// Runs no argument check. It returns an empty table when the unit has no Character, and it
    /// skips empty slots and items whose Type is null.
    /// </summary>
    private static LuaValue GetEquipment(LuaValue[] args)
    {
        CombatUnit unit = args[0].Value as CombatUnit;
        LuaTable retVal = new LuaTable();
        if (unit.Character != null)
        {
            foreach (var item in unit.Character.Inventory.Equipment)
            {
                if (item != null && item.Type != null)
                {
                    retVal.AddValue(LuaWrappers.Equipment(item));
                }
            }
        }
        return retVal;
    }

    /// <summary>
    /// Reports true whenever the unit has a non-null Cover object.
    /// </summary>
    private static LuaValue IsCovered(LuaValue[] args)
    {
        if (!args.CheckArguments("LuaUnit", "IsCovered", true, typeof(CombatUnit)))
            return LuaNil.Nil;
        return LuaBoolean.From((args[0].Value as CombatUnit).Cover != null);
    }

    /// <summary>
    /// Does nothing when the unit has no cover.
    /// </summary>
    private static LuaValue RemoveCover(LuaValue[] args)
    {
        if (!args.CheckArguments("LuaUnit", "RemoveCover", true, typeof(CombatUnit)))
            return LuaNil.Nil;
        CombatUnit unit = args[0].Value as CombatUnit;
        if (unit.Cover != null)
            unit.Cover.Remove();
        return LuaNil.Nil;
    }

    /// <summary>
    /// Returns nil both when the unit has no cover and when the arguments fail the check.
    /// </summary>
    private static LuaValue GetCoverHealth(LuaValue[] args)
    {
        if (!args.CheckArguments("LuaUnit", "GetCoverHealth", true, typeof(CombatUnit)))
            return LuaNil.Nil;
        CombatUnit unit = args[0].Value as CombatUnit;
        if (unit.Cover != null)
            return new LuaNumber(unit.Cover.Health);
        return LuaNil.Nil;
    }

    /// <summary>
    /// The new health is rounded through Stats.RoundToInt, and the cover HUD is refreshed so the
    /// change shows at once. Units without cover are left unchanged.
    /// </summary>
    private static LuaValue SetCoverHealth(LuaValue[] args)
    {
        if (!args.CheckArguments("LuaUnit", "SetCoverHealth", true, typeof(CombatUnit), typeof(LuaNumber)))
            return LuaNil.Nil;
        CombatUnit unit = args[0].Value as CombatUnit;
        if (unit.Cover != null)
        {
            unit.Cover.Health = Stats.RoundToInt((float)(args[1] as LuaNumber).Number);
            unit.Cover.UpdateHUD(true);
        }
        return LuaNil.Nil;
    }

    private static LuaValue IsDead(LuaValue[] args)
    {
        if (!args.CheckArguments("LuaUnit", "IsDead", true, typeof(CombatUnit)))
            return LuaNil.Nil;
        return LuaBoolean.From((args[0].Value as CombatUnit).IsDead);
    }

    /// <summary>
    /// Tests flags with a bitwise AND, so a mask passed from Lua matches when it shares any bit
    /// with the unit's Type. For a Type holding bits 1 and 4, passing 5 returns true, and passing 2
    /// returns false.
    /// </summary>
    private static LuaValue IsType(LuaValue[] args)
    {
        if (!args.CheckArguments("LuaUnit", "IsType", true, typeof(CombatUnit), typeof(LuaNumber)))
            return LuaNil.Nil;
        CombatUnit unit = args[0].Value as CombatUnit;
        UnitType t = (UnitType)(int)(args[1] as LuaNumber).Number;
        return LuaBoolean.From((unit.Type & t) != 0);
    }

    private static LuaValue GetSummoner(LuaValue[] args)
    {
        if (!args.CheckArguments("LuaUnit", "GetSummoner", true, typeof(CombatUnit)))
            return LuaNil.Nil;
        // Whatever Summoner holds, including null, is handed straight to LuaWrappers.Unit.
        return LuaWrappers.Unit((args[0].Value as CombatUnit).Summoner);
    }

    /// <summary>
    /// Runs no argument check. The optional second argument counts only when it is a LuaBoolean;
    /// any other value leaves doNotAddToHand false.
    /// </summary>
    private static LuaValue DrawCard(LuaValue[] args)
    {
        CombatUnit unit = args[0].Value as CombatUnit;
        bool doNotAddToHand = false;
        if (args.Length > 1 && (args[1] as LuaBoolean) != null)
            doNotAddToHand = (args[1] as LuaBoolean).BoolValue;
        return LuaWrappers.Card(unit.DrawCard(doNotAddToHand));
    }

    /// <summary>
    /// The count is truncated by the int cast, so 2.9 draws 2. The table gets one entry per card
    /// that unit.DrawCards returns.
    /// </summary>
    private static LuaValue DrawCards(LuaValue[] args)
    {
        if (!args.CheckArguments("LuaUnit", "DrawCards", true, typeof(CombatUnit), typeof(LuaNumber)))
            return LuaNil.Nil;
        CombatUnit unit = args[0].Value as CombatUnit;
        int count = (int)(args[1] as LuaNumber).Number;
        Card[] cards = unit.DrawCards(count);
        LuaTable retVal = new LuaTable();
        foreach (Card card in cards)
            retVal.AddValue(LuaWrappers.Card(card));
        return retVal;
    }

    /// <summary>
    /// Draws the first deck card that the predicate accepts. When nothing matches and the card is
    /// headed for the hand, the deck is shuffled and searched once more. The same flag also stops
    /// the deck from being reshuffled once the draw empties it. The card is added to the hand and
    /// HandChanged is raised only when doNotAddToHand is false.
    /// </summary>
    private static LuaValue DrawMatchingCard(LuaValue[] args)
    {
        if (!args.CheckArguments("LuaUnit", "DrawMatchingCard", true, typeof(CombatUnit), typeof(LuaFunction)))
            return LuaNil.Nil;
        CombatUnit unit = (CombatUnit)args[0].Value;
        LuaFunction pred = (LuaFunction)args[1];
        bool doNotAddToHand = false;
        if (args.Length > 2 && args[2] as LuaBoolean != null)
            doNotAddToHand = (args[2] as LuaBoolean).BoolValue;

        // The first search runs on the deck in its current order. The retry after a shuffle runs
        // the predicate over every card again, so any side effects in the script predicate can
        // happen twice per card.
        int index = FindMatchingCardIndex(unit.Deck.Cards, pred);
        if (index == -1 && !doNotAddToHand)
        {
            unit.Deck.Shuffle();
            index = FindMatchingCardIndex(unit.Deck.Cards, pred);
        }
        if (index != -1)
        {
            Card card = unit.Deck.DrawCard(index);
            if (unit.Deck.Count == 0 && !doNotAddToHand)
                unit.Deck.Shuffle();
            if (card != null && !doNotAddToHand)
            {
                // HandChanged is raised before the card is actually added to the hand.
                Events.HandChanged(unit, true, new[] { card });
                unit.Hand.AddCard(card);
            }
            // The wrapped card is returned whether or not it was put into the hand.
            return LuaWrappers.Card(card);
        }
        return LuaNil.Nil;
    }

    /// <summary>
    /// Calls the Lua predicate once per card, in list order, and stops at the first true result.
    /// Results that are not booleans are logged and count as no match. An empty list, or no match
    /// at all, gives -1.
    /// </summary>
    private static int FindMatchingCardIndex(List<Card> cards, LuaFunction predicate)
    {
        for (int i = 0; i < cards.Count; i++)
        {
            Card card = cards[i];
            LuaValue result = predicate.Invoke(LuaWrappers.Card(card));
            if (!(result is LuaBoolean))
            {
                Debug.LogError("LuaCombat: Invalid return value from FindMatchingCardindex() predicate, expected boolean");
                continue;
            }
            if (result.GetBooleanValue())
                return i;
        }
        return -1;
    }

    /// <summary>
    /// The second argument may be a single value or a table used as a list. Numbers are 1-based
    /// hand positions. Card userdata values are looked up in the hand. Values of any other type are
    /// skipped without a message.
    /// </summary>
    private static LuaValue Discard(LuaValue[] args)
    {
        if (!args.CheckArguments("LuaUnit", "Discard", true, typeof(CombatUnit)))
            return LuaNil.Nil;
        CombatUnit unit = args[0].Value as CombatUnit;
        List<LuaValue> values = new List<LuaValue>();
        if (args[1] is LuaTable)
        {
            LuaTable t = (LuaTable)args[1];
            if (t.ListValues != null)
                values.AddRange(t.ListValues);
        }
        else
            values.Add(args[1]);

        List<int> indices = new List<int>();
        foreach (LuaValue value in values)
        {
            if (value is LuaNumber)
            {
                int index = (int)(value as LuaNumber).Number;
                // A hand position outside 1..Hand.Count aborts the whole call before the batch
                // discard. For example, {1, 3} on a three-card hand gives indices 0 and 2, while
                // {4} logs an error and returns nil.
                if (index < 1 || index > unit.Hand.Count)
                {
                    Debug.LogError(string.Format("LuaUnit: Invalid index ({0}) for Discard()", index));
                    return LuaNil.Nil;
                }
                indices.Add(index - 1);
            }
            else if (value is LuaUserdata)
            {
                // Cards that are not in the hand go to unit.Discard(card) at once, inside the
                // loop. Hand positions wait for the single batch call at the end, so an invalid
                // number later in the list returns only after such immediate discards have already
                // happened.
                Card card = ((value as LuaUserdata) as LuaValue).Value as Card;
                if (card != null)
                {
                    int index = unit.Hand.Cards.IndexOf(card);
                    if (index != -1)
                        indices.Add(index);
                    else
                        unit.Discard(card);
                }
                else
                {
                    Debug.LogWarning("Invalid card for Discard()");
                }
            }
        }

        // All positions are passed together, so each one refers to the hand as it was before any
        // removal.
        if (indices.Count > 0)
            unit.Discard(indices);
        return LuaNil.Nil;
    }

    /// <summary>
    /// The count is rounded through Stats.RoundToInt. A null result from Deck.PeekCards yields an
    /// empty table rather than nil.
    /// </summary>
    private static LuaValue PeekCards(LuaValue[] args)
    {
        if (!args.CheckArguments("LuaUnit", "PeekCards", true, typeof(CombatUnit), typeof(LuaNumber)))
            return LuaNil.Nil;
        CombatUnit unit = args[0].Value as CombatUnit;
        int count = Stats.RoundToInt((float)(args[1] as LuaNumber).Number);
        LuaTable retVal = new LuaTable();
        Card[] cards = unit.Deck.PeekCards(count);
        if (cards != null)
        {
            foreach (Card card in cards)
                retVal.AddValue(LuaWrappers.Card(card));
        }
        return retVal;
    }

    /// <summary>
    /// Draws up to count cards from the deck without adding them to the hand, and stops early when
    /// Deck.DrawCard returns null. With a count of 3 and only two cards returned, the table has 2
    /// entries. Only the cards actually drawn are passed to UpdateCardEnabledStatus.
    /// </summary>
    private static LuaValue GetCards(LuaValue[] args)
    {
        if (!args.CheckArguments("LuaUnit", "GetCards", true, typeof(CombatUnit), typeof(LuaNumber)))
            return LuaNil.Nil;
        CombatUnit unit = args[0].Value as CombatUnit;
        int count = Stats.RoundToInt((float)(args[1] as LuaNumber).Number);
        List<Card> cards = new List<Card>();
        LuaTable retVal = new LuaTable();
        for (int i = 0; i < count; i++)
        {
            Card card = unit.Deck.DrawCard();
            if (card == null)
                break;
            cards.Add(card);
            retVal.AddValue(LuaWrappers.Card(card));
        }
        unit.UpdateCardEnabledStatus(cards);
        return retVal;
    }

    /// <summary>
    /// The number is cast straight to DisabledCardType, and the third argument chooses whether that
    /// card type is enabled or disabled.
    /// </summary>
    private static LuaValue EnableCards(LuaValue[] args)
    {
        if (!args.CheckArguments("LuaUnit", "EnableCards", true, typeof(CombatUnit), typeof(LuaNumber), typeof(LuaBoolean)))
            return LuaNil.Nil;
        CombatUnit unit = args[0].Value as CombatUnit;
        DisabledCardType c = (DisabledCardType)(int)(args[1] as LuaNumber).Number;
        bool flag = args[2].GetBooleanValue();
        unit.EnableCardType(c, flag);
        return LuaNil.Nil;
    }

    /// <summary>
    /// Returns the numeric id that unit.AddCardEnableRule produces. Scripts keep this id so they
    /// can later remove the rule with RemoveEnableCardsRule.
    /// </summary>
    private static LuaValue AddEnableCardsRule(LuaValue[] args)
    {
        if (!args.CheckArguments("LuaUnit", "AddEnableCardsRule", true, typeof(CombatUnit), typeof(LuaFunction)))
            return LuaNil.Nil;
        CombatUnit unit = args[0].Value as CombatUnit;
        LuaFunction f = (LuaFunction)args[1];
        return new LuaNumber(unit.AddCardEnableRule(f));
    }

    private static LuaValue RemoveEnableCardsRule(LuaValue[] args)
    {
        if (!args.CheckArguments("LuaUnit", "AddEnableCardsRule", true, typeof(CombatUnit), typeof(LuaNumber)))
            return LuaNil.Nil;
        CombatUnit unit = args[0].Value as CombatUnit;
        int id = (int)(args[1] as LuaNumber).Number;
        unit.RemoveCardEnableRule(id);
        return LuaNil.Nil;
    }

    /// <summary>
    /// Accepts either a card userdata or a card name or ID string as the second argument. An
    /// optional third argument chooses the hand over the deck. Any other type of second argument
    /// adds nothing and returns the wrapper of a null card.
    /// </summary>
    private static LuaValue AddCard(LuaValue[] args)
    {
        if (!args.CheckArguments("LuaUnit", "AddCard", true, typeof(CombatUnit)))
            return LuaNil.Nil;
        CombatUnit unit = args[0].Value as CombatUnit;
        if (args.Length < 2)
        {
            Debug.LogError("Invalid number of arguments for Unit:AddCard()");
            return LuaNil.Nil;
        }
        bool addToHand = false;
        if (args.Length > 2)
            addToHand = args[2].GetBooleanValue();
        Card card = null;
        if (args[1] is LuaUserdata)
        {
            // The source card is copied into a new Card, so the script's original card is never
            // placed anywhere. Unlike the string branch, this branch sets no Owner or Source on
            // the copy.
            Card src = (args[1] as LuaUserdata).Value as Card;
            Card dest = new Card();
            src.CopyTo(dest);
            if (addToHand)
                unit.Hand.AddCard(dest);
            else
                unit.Deck.AddCard(dest);
            card = dest;
        }
        else if (args[1] is LuaString)
        {
            string id = (args[1] as LuaString).Text;
            string idOrName = id;
            // The text is first matched case-insensitively against card names. On a hit it is
            // replaced by that card's CardID; otherwise it is used as an ID unchanged.
            Card match = Database.Instance.GetEntries<Card>().FirstOrDefault((Card c) => c.Name.Equals(idOrName, StringComparison.OrdinalIgnoreCase));
            if (match != null)
                id = match.CardID;
            var newCard = Card.CreateInstance(id);
            if (newCard != null)
            {
                newCard.Owner = unit;
                if (newCard.IsAbility)
                {
                    // An ability card needs a CharacterAbility with the same CardId. Without one,
                    // the call returns nil before the card is added anywhere.
                    var ability = Database.Instance.GetEntries<CharacterAbility>().FirstOrDefault(a => a.CardId == newCard.CardID);
                    if (ability == null)
                    {
                        Debug.LogError("AddCard: no matching ability for ability card???");
                        return LuaNil.Nil;
                    }
                    newCard.Source = ability;
                    int rank = unit.Character.GetAbilityRank(ability);
                    newCard.Description = CharacterAbility.GetTextForRank(newCard.Description, rank);
                    // The description is expanded with a clone of the unit's stats plus the
                    // inventory's bonus attack stats, so the unit's own Stats are never modified.
                    // The rank is applied to the text first, and then to the card's stats.
                    Stats stats = unit.Stats.Clone();
                    stats.AddStats(unit.Inventory.GetBonusAttackStats());
                    newCard.Description = ability.ExpandValues(newCard.Description, rank, true, stats, newCard.Type);
                    newCard.ExpandAbilityStats(rank);
                    newCard.AbilityRank = rank;
                }
                else
                    newCard.Source = CombatManager.Instance.GetCurrentCard().Source;
                if (addToHand)
                    unit.Hand.AddCard(newCard);
                else
                    unit.Deck.AddCard(newCard);
                card = newCard;
            }
        }
        return LuaWrappers.Card(card);
    }

    /// <summary>
    /// Runs no argument check and shuffles the unit's deck in place.
    /// </summary>
    private static LuaValue Shuffle(LuaValue[] args)
    {
        CombatUnit unit = args[0].Value as CombatUnit;
        unit.Deck.Shuffle();
        return LuaNil.Nil;
    }

    private static LuaValue GetWeaponDamage(LuaValue[] args)
    {
        if (!args.CheckArguments("LuaUnit", "GetWeaponDamage", true, typeof(CombatUnit)))
            return LuaNil.Nil;
        CombatUnit unit = args[0].Value as CombatUnit;
        // The stats come from the equipment that is the Source of the card currently being played,
        // combined with the unit's own stats.
        Equipment e = (CombatManager.Instance.GetCurrentCard().Source as Equipment);
        Stats attackStats = e.GetAttackStats();
        attackStats.AddStats(unit.Stats);
        // Base damage is Damage times the damage multiplier. An optional boolean second argument
        // can turn off the random range. A second argument that is not a boolean logs an error and
        // returns nil.
        float damage = attackStats[StatType.Damage] * attackStats.GetDamageMultiplier();
        bool applyDamageRange = true;
        if (args.Length > 1)
        {
            LuaBoolean b = args[1] as LuaBoolean;
            if (b == null)
            {
                Debug.LogError("LuaUnit.GetWeaponDamage: Invalid argument, expected boolean");
                return LuaNil.Nil;
            }
            applyDamageRange = b.BoolValue;
        }
        if (applyDamageRange && attackStats[StatType.DamageRange] > 0)
        {
            // The integer Random.Range excludes its upper bound, so adding 1 makes the roll run
            // from 0 to DamageRange inclusive. A fractional DamageRange is truncated first, so 2.7
            // rolls 0 to 2. With Damage 10, multiplier 1.5 and range 4, the result is between 15
            // and 21.
            float addDmg = UnityEngine.Random.Range(0, (int)attackStats[StatType.DamageRange] + 1);
            damage += addDmg * attackStats.GetDamageMultiplier();
        }
        return new LuaNumber(damage);
    }

    /// <summary>
    /// The type string must resolve through ID.GetID. An item matches when its own type or its
    /// parent type has that ID. The highest Damage wins, and because the comparison is strict, ties
    /// keep the item found first.
    /// </summary>
    private static LuaValue GetBestWeapon(LuaValue[] args)
    {
        if (!args.CheckArguments("LuaUnit", "GetBestWeapon", true, typeof(CombatUnit), typeof(LuaString)))
            return LuaNil.Nil;
        CombatUnit unit = args[0].Value as CombatUnit;
        string eqType = (args[1] as LuaString).Text;
        ID eqTypeID = ID.GetID(eqType);
        if (eqTypeID == null)
        {
            Debug.LogError("Invalid equipment type for GetBestWeapon: " + eqType);
            return LuaNil.Nil;
        }
        Equipment best = null;
        float bestDmg = 0f;
        foreach (Equipment e in unit.Inventory.Equipment)
        {
            if (e == null || e.Type == null)
                continue;
            bool match = string.IsNullOrEmpty(eqType);
            if (!match)
                match = e.Type.Entry.DatabaseID.Equals(eqTypeID) || (e.Type.Entry.ParentType != null && e.Type.Entry.ParentType.Entry.DatabaseID.Equals(eqTypeID));
            // The first match is always taken, even with 0 damage, because best is still null at
            // that point.
            if (match && (best == null || e.Stats.GetValue(StatType.Damage) > bestDmg))
            {
                bestDmg = e.Stats.GetValue(StatType.Damage);
                best = e;
            }
        }
        if (best != null)
            return LuaWrappers.Equipment(best);
        else
            return LuaNil.Nil;
    }

    /// <summary>
    /// Wraps CombatManager.AttackUnits for a single target and returns only the first result. The
    /// optional arguments are a stat table, a source card and a weapon type number. Nil in any of
    /// those slots skips it, and then null or WeaponType.None is passed.
    /// </summary>
    private static LuaValue Attack(LuaValue[] args)
    {
        if (!args.CheckArguments("LuaUnit", "Attack", true, typeof(CombatUnit), typeof(CombatUnit)))
            return LuaNil.Nil;
        CombatUnit attacker = args[0].Value as CombatUnit;
        CombatUnit target = args[1].Value as CombatUnit;
        Stats[] attackStats = null;
        if (args.Length > 2 && args[2] != LuaNil.Nil)
        {
            LuaTable t = args[2] as LuaTable;
            if (t == null)
            {
                Debug.LogError("LuaUnit.Attack: Invalid stats argument, expected array");
                return LuaNil.Nil;
            }
            Stats fixedStats = new Stats();
            // The script's stat table is parsed into one Stats object that becomes the only entry
            // of the array.
            fixedStats.AddStats(LuaStats.ParseStatTable(t));
            attackStats = new Stats[1] { fixedStats };
        }
        Card source = null;
        if (args.Length > 3 && args[3] != LuaNil.Nil)
        {
            source = (((args[3] as LuaUserdata) as LuaValue).Value as Card);
            if (source == null)
            {
                Debug.LogError("LuaUnit.Attack: Invalid Card argument");
                return LuaNil.Nil;
            }
        }
        WeaponType wt = WeaponType.None;
        if (args.Length > 4 && args[4] != LuaNil.Nil)
            wt = (WeaponType)(int)(args[4] as LuaNumber).Number;
        AttackResult result = CombatManager.Instance.AttackUnits(attacker, new CombatUnit[] { target }, attackStats, source, wt)[0];
        return LuaWrappers.AttackResult(result);
    }

    /// <summary>
    /// Every entry in the target list must be a unit; one invalid entry logs an error and aborts
    /// the whole attack.
    /// </summary>
    private static LuaValue AttackUnits(LuaValue[] args)
    {
        if (!args.CheckArguments("LuaUnit", "AttackUnits", true, typeof(CombatUnit), typeof(LuaTable)))
            return LuaNil.Nil;
        CombatUnit attacker = args[0].Value as CombatUnit;
        List<CombatUnit> targets = new List<CombatUnit>();
        List<Stats> attackStats = null;
        LuaTable tg = args[1].Value as LuaTable;
        if (tg != null && tg.ListValues == null)
        {
            Debug.LogError("LuaUnit.AttackUnits: Null target list");
            return LuaNil.Nil;
        }
        foreach (LuaValue value in tg.ListValues)
        {
            CombatUnit target = value.Value as CombatUnit;
            if (target == null)
            {
                Debug.LogError("LuaUnit.AttackUnits: Invalid target in list");
                return LuaNil.Nil;
            }
            targets.Add(target);
        }
        if (args.Length > 2 && args[2] != LuaNil.Nil)
        {
            LuaTable ast = args[2].Value as LuaTable;
            if (ast == null)
            {
                Debug.LogError("LuaUnit.AttackUnits: Invalid stats argument, expected array");
                return LuaNil.Nil;
            }
            // Without a stats argument, null is passed on. A stats table with no list entries
            // gives an empty array instead. Each list entry is parsed into its own Stats.
            attackStats = new List<Stats>();
            if (ast.ListValues != null)
            {
                foreach (LuaValue value in ast.ListValues)
                {
                    Stats fixedStats = new Stats();
                    fixedStats.AddStats(LuaStats.ParseStatTable((value as LuaTable)));
                    attackStats.Add(fixedStats);
                }
            }
        }
        Card source = null;
        if (args.Length > 3 && args[3] != LuaNil.Nil)
        {
            source = (((args[3] as LuaUserdata) as LuaValue).Value as Card);
            if (source == null)
            {
                Debug.LogError("LuaUnit.Attack: Invalid Card argument");
                return LuaNil.Nil;
            }
        }
        WeaponType wt = WeaponType.None;
        if (args.Length > 4 && args[4] != LuaNil.Nil)
            wt = (WeaponType)(int)(args[4] as LuaNumber).Number;
        // The result table holds one wrapped AttackResult per result, in the order CombatManager
        // returns them.
        AttackResult[] results = CombatManager.Instance.AttackUnits(attacker, targets.ToArray(), attackStats != null ? attackStats.ToArray() : null, source, wt);
        LuaTable t = new LuaTable();
        foreach (AttackResult r in results)
            t.AddValue(LuaWrappers.AttackResult(r));
        return t;
    }

    /// <summary>
    /// Returns the attacker's focus value for the given target, as computed by GetFocusForTarget.
    /// </summary>
    private static LuaValue GetFocus(LuaValue[] args)
    {
        if (!args.CheckArguments("LuaUnit", "GetFocus", true, typeof(CombatUnit), typeof(CombatUnit)))
            return LuaNil.Nil;
        CombatUnit unit = args[0].Value as CombatUnit;
        CombatUnit target = args[1].Value as CombatUnit;
        return new LuaNumber(unit.GetFocusForTarget(target));
    }

    /// <summary>
    /// The focus value is passed through as a float, without rounding.
    /// </summary>
    private static LuaValue SetFocus(LuaValue[] args)
    {
        if (!args.CheckArguments("LuaUnit", "SetFocus", true, typeof(CombatUnit), typeof(CombatUnit), typeof(LuaNumber)))
            return LuaNil.Nil;
        CombatUnit unit = args[0].Value as CombatUnit;
        CombatUnit target = args[1].Value as CombatUnit;
        float f = (float)(args[2] as LuaNumber).Number;
        unit.SetFocus(target, f);
        return LuaNil.Nil;
    }

    private static LuaValue ResetFocus(LuaValue[] args)
    {
        if (!args.CheckArguments("LuaUnit", "ResetFocus", true, typeof(CombatUnit)))
            return LuaNil.Nil;
        CombatUnit unit = args[0].Value as CombatUnit;
        unit.ResetFocus();
        return LuaNil.Nil;
    }

    /// <summary>
    /// An optional third argument holds a stat table, and its stats are added only when parsing
    /// yields at least one stat.
    /// </summary>
    private static LuaValue ApplyDamage(LuaValue[] args)
    {
        if (!args.CheckArguments("LuaUnit", "ApplyDamage", true, typeof(CombatUnit), typeof(LuaNumber)))
            return LuaNil.Nil;
        CombatUnit u = args[0].Value as CombatUnit;
        float dmg = (float)(args[1] as LuaNumber).Number;
        Stats s = new Stats();
        if (args.Length > 2)
        {
            var stats = LuaStats.ParseStatTable(args[2] as LuaTable);
            if (stats.Count > 0)
                s.AddStats(stats);
        }
        Debug.Log("LuaUnit.ApplyDamage: " + u.Name + " source: " + LuaCombat.GetCallbackOwnerDefaultName() + " damage: " + dmg);
        // Damage is attributed to the card from LuaCombat.GetOriginalCard when there is one, and
        // otherwise to the card currently being played.
        Card card = LuaCombat.GetOriginalCard() ?? CombatManager.Instance.GetCurrentCard();
        CombatManager.Instance.ApplyDamage(u, card, dmg, s);
        return LuaNil.Nil;
    }

    /// <summary>
    /// Takes base and extra heal amounts and an optional icon name. A fourth argument that is not a
    /// string is ignored.
    /// </summary>
    private static LuaValue Heal(LuaValue[] args)
    {
        if (!args.CheckArguments("LuaUnit", "Heal", true, typeof(CombatUnit), typeof(LuaNumber), typeof(LuaNumber)))
            return LuaNil.Nil;
        CombatUnit u = args[0].Value as CombatUnit;
        float baseHeal = (float)(args[1] as LuaNumber).Number;
        float extraHeal = (float)(args[2] as LuaNumber).Number;
        string icon = null;
        if (args.Length > 3 && args[3] is LuaString)
            icon = (args[3] as LuaString).Text;
        u.Heal(baseHeal, extraHeal, icon);
        return LuaNil.Nil;
    }

    /// <summary>
    /// Takes the same arguments as Heal and passes them to the same method, differing only in the
    /// extra false argument.
    /// </summary>
    private static LuaValue HealRaw(LuaValue[] args)
    {
        if (!args.CheckArguments("LuaUnit", "HealRaw", true, typeof(CombatUnit), typeof(LuaNumber), typeof(LuaNumber)))
            return LuaNil.Nil;
        CombatUnit u = args[0].Value as CombatUnit;
        float baseHeal = (float)(args[1] as LuaNumber).Number;
        float extraHeal = (float)(args[2] as LuaNumber).Number;
        string icon = null;
        if (args.Length > 3 && args[3] is LuaString)
            icon = (args[3] as LuaString).Text;
        u.Heal(baseHeal, extraHeal, icon, false);
        return LuaNil.Nil;
    }

    /// <summary>
    /// The unit adjusts shield and max shield health and reports the values it actually applied
    /// through out parameters. Health bars update at once, while the idle animation is refreshed
    /// 0.1 seconds later through a DOTween delayed call. Lua receives the two applied values as
    /// multiple return values.
    /// </summary>
    private static LuaValue ChangeShieldsHealth(LuaValue[] args)
    {
        if (!args.CheckArguments("LuaUnit", "ChangeShieldsHealth", true, typeof(CombatUnit), typeof(LuaNumber), typeof(LuaNumber)))
            return LuaNil.Nil;
        CombatUnit unit = args[0].Value as CombatUnit;
        float shieldHealth = (float)(args[1] as LuaNumber).Number;
        float maxShieldHealth = (float)(args[2] as LuaNumber).Number;
        int outShieldHealth, outMaxShieldHealth;
        unit.ChangeShieldsHealth(shieldHealth, maxShieldHealth, out outShieldHealth, out outMaxShieldHealth);
        unit.View.UpdateHealthBars();
        DG.Tweening.DOVirtual.DelayedCall(0.1f, () =>
       {
            unit.View.UpdateIdleAnimation();
       });
        LuaValue[] retVal = new LuaValue[] { new LuaNumber(outShieldHealth), new LuaNumber(outMaxShieldHealth) };
        return new LuaMultiValue(retVal);
    }

    /// <summary>
    /// Expects a name and a duration, which is rounded. Optional arguments are apply and remove
    /// functions and a StatFlags mask. An optional function argument that is not a function becomes
    /// null.
    /// </summary>
    private static LuaValue AddEffect(LuaValue[] args)
    {
        if (!args.CheckArguments("LuaUnit", "AddEffect", true, typeof(CombatUnit), typeof(LuaString), typeof(LuaNumber)))
            return LuaNil.Nil;
        CombatUnit unit = args[0].Value as CombatUnit;
        string effectName = (args[1] as LuaString).Text;
        int duration = Stats.RoundToInt((float)(args[2] as LuaNumber).Number);
        LuaFunction apply = null;
        if (args.Length > 3)
            apply = args[3] as LuaFunction;
        LuaFunction remove = null;
        if (args.Length > 4)
            remove = args[4] as LuaFunction;
        StatFlags flags = StatFlags.None;
        if (args.Length > 5)
            flags = (StatFlags)(int)(args[5] as LuaNumber).Number;

        // The modifier source is chosen in priority order. The current ability comes first, as an
        // AbilityModifier; then LuaCombat.callbackOwner if it is set; otherwise a CardModifier for
        // the card currently being played.
        IModifierSource source = LuaCombat.callbackOwner;
        if (LuaWrappers.GetCurrentAbility() != null)
            source = new AbilityModifier()
            {
                Description = LuaWrappers.GetCurrentAbility().Name,
                LocalizedDescription = LuaWrappers.GetCurrentAbility().LocalizedName,
            };
        else if (LuaCombat.callbackOwner == null)
            source = new CardModifier()
            {
                card = CombatManager.Instance.GetCurrentCard()
            };
        var cardSource = source as CardModifier;
        // Only negative effects from a card source with the mental property can be resisted. They
        // are resisted when a 0 to 100 roll falls below MentalResistance; for example, with
        // resistance 30, a roll of 25.4 resists the effect and shows the popup.
        if (cardSource != null && cardSource.card.HasProperty("mental") && (flags & StatFlags.NegativeEffect) != 0 && UnityEngine.Random.Range(0f, 100f) < unit.Stats[StatType.MentalResistance])
        {
            if (unit.View != null)
                unit.View.ShowTextPopup(Localize.GetText("Combat/Resist"), Color.cyan);
            return LuaNil.Nil;
        }

        UnitEffect effect = new UnitEffect(unit, effectName, duration, source, apply, remove, flags);
        LuaHandlerResultType handlertype;
        // Each unit's AddEffect handlers may replace the effect, and a null result cancels it. A
        // BlockEffect result cancels it only when it comes from the target's own handlers.
        foreach (var u in CombatManager.Instance.Units)
        {
            effect = LuaEvents.InvokeHandlers(u, LuaHandlerType.AddEffect, effect, out handlertype, unit);
            if (effect == null)
                return LuaNil.Nil;
            if (u == unit && handlertype == LuaHandlerResultType.BlockEffect)
                return LuaNil.Nil;
        }
        // A negative effect on a unit with defenders moves to a random defender. The handlers
        // above have already run against the original target.
        if ((flags & StatFlags.NegativeEffect) != 0 && unit != null && unit.Defenders.Count > 0)
            unit = unit.Defenders[UnityEngine.Random.Range(0, unit.Defenders.Count)];
        // FreeTick is set when the unit receiving the effect is the current unit.
        if (unit == CombatManager.Instance.GetCurrentUnit())
        {
            effect.FreeTick = true;
        }
        unit.AddEffect(effect);
        Debug.Log("add effect: " + unit.Name + " " + effect.CardName);

        var retVal = LuaWrappers.UnitEffect(effect);
        // The wrapper is stored back on the effect so later code can hand the same Lua object to
        // scripts.
        effect.luaEffect = retVal as LuaUserdata;
        return retVal;
    }

    private static LuaValue CancelEffects(LuaValue[] args)
    {
        if (!args.CheckArguments("LuaUnit", "CancelEffects", true, typeof(CombatUnit), typeof(LuaNumber)))
            return LuaNil.Nil;
        CombatUnit unit = args[0].Value as CombatUnit;
        // The number is cast to a StatFlags mask that selects which effects and modifiers are
        // cancelled.
        StatFlags flags = (StatFlags)(int)(args[1] as LuaNumber).Number;
        unit.CancelEffectsAndModifiers(flags);
        return LuaNil.Nil;
    }

    /// <summary>
    /// Only entries that are UnitEffect instances are wrapped. Any other kind of entry in
    /// unit.Effects is skipped.
    /// </summary>
    private static LuaValue GetEffects(LuaValue[] args)
    {
        if (!args.CheckArguments("LuaUnit", "GetEffects", true, typeof(CombatUnit)))
            return LuaNil.Nil;
        CombatUnit unit = args[0].Value as CombatUnit;
        LuaTable t = new LuaTable();
        foreach (var src in unit.Effects)
        {
            UnitEffect e = src as UnitEffect;
            if (e != null)
            {
                t.AddValue(LuaWrappers.UnitEffect(e));
            }
        }
        return t;
    }

    /// <summary>
    /// The callback owner, current ability and ability rank are captured when the handler is added,
    /// not when it fires. The optional fourth argument can be any Lua value and is stored as
    /// userdata. The returned id is what RemoveHandler and IsHandlerValid take.
    /// </summary>
    private static LuaValue AddHandler(LuaValue[] args)
    {
        if (!args.CheckArguments("LuaUnit", "AddHandler", true, typeof(CombatUnit), typeof(LuaNumber), typeof(LuaFunction)))
            return LuaNil.Nil;
        CombatUnit unit = args[0].Value as CombatUnit;
        LuaHandlerType t = (LuaHandlerType)(int)(args[1] as LuaNumber).Number;
        LuaFunction f = (LuaFunction)args[2];
        LuaValue ud = null;
        if (args.Length > 3)
            ud = args[3];
        return new LuaNumber(unit.AddHandler(new LuaEventCallback()
        {
            type = t,
            source = LuaCombat.callbackOwner,
            ability = LuaWrappers.GetCurrentAbility(),
            abilityRank = LuaWrappers.GetCurrentAbilityRank(),
            callback = f,
            userdata = ud
        }));
    }

    private static LuaValue RemoveHandler(LuaValue[] args)
    {
        if (!args.CheckArguments("LuaUnit", "RemoveHandler", true, typeof(CombatUnit), typeof(LuaNumber)))
            return LuaNil.Nil;
        CombatUnit unit = args[0].Value as CombatUnit;
        int id = (int)(args[1] as LuaNumber).Number;
        unit.RemoveHandler(id);
        return LuaNil.Nil;
    }

    private static LuaValue IsHandlerValid(LuaValue[] args)
    {
        if (!args.CheckArguments("LuaUnit", "IsHandlerValid", true, typeof(CombatUnit)))
            return LuaNil.Nil;
        CombatUnit unit = args[0].Value as CombatUnit;
        if (args.Length < 2)
        {
            Debug.LogError("LuaEvents.IsHandlerValid: missing id argument");
            return LuaNil.Nil;
        }
        // A nil id becomes -1 for the lookup. The second argument must still be present, or the
        // call logs an error and returns nil.
        int id = -1;
        if (args[1] != LuaNil.Nil)
            id = (int)(args[1] as LuaNumber).Number;
        return LuaBoolean.From((unit.GetHandler(id) != null));
    }

    /// <summary>
    /// Passes the animation name unchanged to unit.View.PlayAnimation.
    /// </summary>
    private static LuaValue PlayAnimation(LuaValue[] args)
    {
        if (!args.CheckArguments("LuaUnit", "PlayAnimation", true, typeof(CombatUnit), typeof(LuaString)))
            return LuaNil.Nil;
        CombatUnit unit = args[0].Value as CombatUnit;
        string anim = (args[1] as LuaString).Text;
        unit.View.PlayAnimation(anim);
        return LuaNil.Nil;
    }

    private static LuaValue SetIdleAnimation(LuaValue[] args)
    {
        if (!args.CheckArguments("LuaUnit", "SetIdleAnimation", true, typeof(CombatUnit), typeof(LuaString)))
            return LuaNil.Nil;
        CombatUnit unit = args[0].Value as CombatUnit;
        string anim = (args[1] as LuaString).Text;
        // The override is stored first so that UpdateIdleAnimation can pick it up straight away.
        unit.View.OverrideIdleAnimation = anim;
        unit.View.UpdateIdleAnimation();
        return LuaNil.Nil;
    }

    private static LuaValue RollCritical(LuaValue[] args)
    {
        if (!args.CheckArguments("LuaUnit", "RollCritical", true, typeof(CombatUnit)))
            return LuaNil.Nil;
        CombatUnit unit = args[0].Value as CombatUnit;
        float bonus = 0f;
        if (args.Length > 1)
        {
            bonus = (float)(args[1] as LuaNumber).Number;
        }
        // The optional bonus is added to CriticalChance before the roll; with 15 plus a bonus of
        // 10, about a quarter of rolls succeed.
        return LuaBoolean.From(UnityEngine.Random.Range(0f, 100f) < (unit.Stats.GetValue(StatType.CriticalChance) + bonus));
    }

    private static LuaValue SetMeleeEquipmentDamage(LuaValue[] args)
    {
        if (!args.CheckArguments("LuaUnit", "SetMeleeEquipmentDamage", true, typeof(CombatUnit), typeof(LuaNumber)))
            return LuaNil.Nil;
        CombatUnit unit = args[0].Value as CombatUnit;
        float f = (float)(args[1] as LuaNumber).Number;
        // The damage value is passed unrounded, with the fixed melee weapon type name.
        ReplaceEquipmentDamage(unit, "Equipment_Weapon_Melee", f);
        return LuaNil.Nil;
    }

    private static LuaValue SetRangedEquipmentDamage(LuaValue[] args)
    {
        if (!args.CheckArguments("LuaUnit", "SetRangedEquipmentDamage", true, typeof(CombatUnit), typeof(LuaNumber)))
            return LuaNil.Nil;
        CombatUnit unit = args[0].Value as CombatUnit;
        float f = (float)(args[1] as LuaNumber).Number;
        // The damage value is passed unrounded, with the fixed ranged weapon type name.
        ReplaceEquipmentDamage(unit, "Equipment_Weapon_Ranged", f);
        return LuaNil.Nil;
    }

    /// <summary>
    /// Searches only the mods of each equipped item, not the item's own stats. It overwrites the
    /// first additive Damage stat on a mod compatible with the requested type, recalculates that
    /// item's stats and stops. It returns false when nothing matched; both callers ignore the
    /// result.
    /// </summary>
    private static bool ReplaceEquipmentDamage(CombatUnit unit, string equipmentType, float damage)
    {
        EquipmentType type = Database.Instance.GetEntry<EquipmentType>(equipmentType);
        foreach (Equipment e in unit.Inventory.Equipment)
        {
            if (e == null || e.Type == null)
                continue;
            foreach (InventoryItem it in e.Mods)
            {
                if (it != null && it.EquipmentType.Entry.IsCompatibleWith(type))
                {
                    foreach (Stat s in it.Stats)
                    {
                        if (s.StatType == StatType.Damage && s.ModifierType == StatModifierType.Add)
                        {
                            Debug.Log("*** set " + equipmentType + " damage: " + it.Name + " " + damage);
                            s.Value = damage;
                            e.RecalculateStats();
                            return true;
                        }
                    }
                }
            }
        }
        return false;
    }
    private static LuaValue SetTeam(LuaValue[] args)
    {
        if (!args.CheckArguments("LuaUnit", "SetTeam", true, typeof(CombatUnit), typeof(LuaNumber)))
            return LuaNil.Nil;
        CombatUnit unit = args[0].Value as CombatUnit;
        CombatTeam team = (CombatTeam)(int)(args[1] as LuaNumber).Number;
        // The Team field in the metatable was copied in Create, so it is rewritten here to keep
        // the scripts' view in step with the unit.
        unit.Team = team;
        (args[0] as LuaUserdata).MetaTable.SetNameValue("Team", new LuaNumber((int)unit.Team));
        return LuaNil.Nil;
    }
}

}
