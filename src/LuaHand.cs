/*
 * Exposes a combat Hand to Lua as userdata, with functions for reading the hand's cards, adding
 * cards and disabling or enabling one card. Each function takes the hand userdata as its first
 * argument, checked by LuaWrappers.CheckArguments, and card positions from Lua are 1-based while
 * the hand's are 0-based. Adding cards raises Events.HandChanged, which reaches Lua listeners
 * through LuaEvents' HandChanged relay.
 */
using Language.Lua;
using System.Collections.Generic;
using UnityEngine;

namespace Derelicts
{
    public static class LuaHand
    {
        /// <summary>
        /// A new method table is built on each call. Setting __index to the table itself lets
        /// method lookups on the userdata find the registered functions.
        /// </summary>
        public static LuaUserdata Create(Hand hand)
        {
            LuaTable table = new LuaTable();
            table.Register("GetCards", GetCards);
            table.Register("AddCards", AddCards);
            table.Register("DisableCard", DisableCard);
            table.Register("EnableCard", EnableCard);
            table.SetNameValue("__index", table);

            return new LuaUserdata(hand, table);
        }

        private static LuaValue GetCards(LuaValue[] args)
        {
            if (!LuaWrappers.CheckArguments("LuaHand", "GetCards", true, args, typeof(Hand)))
            {
                return LuaNil.Nil;
            }

            Hand hand = args[0].Value as Hand;

            // The result is a 1-based Lua array of wrapped cards in hand order.
            LuaTable cards = new LuaTable();
            cards.AddValue(LuaNil.Nil);
            cards.RemoveAt(1);
            foreach (Card card in hand.Cards)
            {
                cards.AddValue(LuaWrappers.Card(card));
            }

            return cards;
        }

        private static LuaValue AddCards(LuaValue[] args)
        {
            if (!LuaWrappers.CheckArguments("LuaHand", "AddCards", true, args, typeof(Hand)))
            {
                return LuaNil.Nil;
            }

            Hand hand = args[0].Value as Hand;

            // The second argument is expected to be a Lua array of Card userdata.
            LuaTable cards = args[1] as LuaTable;
            List<Card> addedCards = new List<Card>();
            // Lua arrays are 1-based, hence GetValue(i + 1). The logged index is i, so a bad third
            // entry is reported as index 2.
            for (int i = 0; i < cards.Length; i++)
            {
                LuaUserdata userdata = cards.GetValue(i + 1) as LuaUserdata;
                if (userdata == null)
                {
                    UnityEngine.Debug.LogError("LuaHand.AddCards: invalid entry at index " + i);
                    // Cards before the bad entry are already in the hand, and the HandChanged call
                    // below is not reached for them.
                    return LuaNil.Nil;
                }
                Card card = userdata.Value as Card;
                if (card == null)
                {
                    UnityEngine.Debug.LogError("LuaHand.AddCards: invalid entry at index " + i);
                    return LuaNil.Nil;
                }

                addedCards.Add(card);

                hand.AddCard(card);
            }

            // drawing is true here, and LuaEvents passes it to listeners as their second argument
            // alongside a table of the added cards.
            Events.HandChanged(hand.Unit, true, addedCards);
            return LuaNil.Nil;
        }

        private static LuaValue DisableCard(LuaValue[] args)
        {
            // verify args
            if (!LuaWrappers.CheckArguments("LuaHand", "DisableCard", true, args, typeof(Hand)))
            {
                return LuaNil.Nil;
            }

            Hand hand = args[0].Value as Hand;

            if (args.Length < 2)
            {
                UnityEngine.Debug.LogError("LuaHand.DisableCard: Missing argument");
                return LuaNil.Nil;
            }

            // allow card index (1-based) or card object
            Card disabledCard = null;
            // A number is a 1-based position, so 1 disables hand position 0.
            if (args[1] is LuaNumber)
            {
                int cardIndex = (int)((LuaNumber)args[1]).Number;
                disabledCard = hand.DisableCard(cardIndex - 1);
                Debug.Log("disabled " + cardIndex + ": " + disabledCard);
            }
            else if (args[1] is LuaUserdata)
            {
                Card card = ((LuaUserdata)args[1]).Value as Card;
                if (card != null)
                {
                    disabledCard = hand.DisableCard(card);
                }
                else
                {
                    UnityEngine.Debug.LogError("LuaHand.DisableCard: Invalid argument, expected number or Card");
                }
            }
            else
            {
                UnityEngine.Debug.LogError("LuaHand.DisableCard: Invalid argument, expected number or Card");
            }

            // disabledCard is still null here when the argument was neither a number nor a Card.
            return LuaWrappers.Card(disabledCard);
        }

        private static LuaValue EnableCard(LuaValue[] args)
        {
            // verify args
            if (!LuaWrappers.CheckArguments("LuaHand", "EnableCard", true, args, typeof(Hand)))
            {
                return LuaNil.Nil;
            }

            Hand hand = args[0].Value as Hand;

            if (args.Length < 2)
            {
                UnityEngine.Debug.LogError("LuaHand.EnableCard: Missing argument");
                return LuaNil.Nil;
            }

            // allow card index (1-based) or card object
            if (args[1] is LuaNumber)
            {
                int cardIndex = (int)((LuaNumber)args[1]).Number;
                // Takes 1-based positions like DisableCard, but returns nothing to Lua.
                hand.EnableCard(cardIndex - 1, false);
            }
            else if (args[1] is LuaUserdata)
            {
                Card card = ((LuaUserdata)args[1]).Value as Card;
                if (card != null)
                {
                    hand.EnableCard(card, false);
                }
                else
                {
                    UnityEngine.Debug.LogError("LuaHand.EnableCard: Invalid argument, expected number or Card");
                }
            }
            else
            {
                UnityEngine.Debug.LogError("LuaHand.EnableCard: Invalid argument, expected number or Card");
            }

            return LuaNil.Nil;
        }
    }
}
