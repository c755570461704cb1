/*
 * Wraps an inventory item for Lua as userdata carrying a table of its name, equipment, equipment
 * type id and numeric values, plus a GetCards function that builds the item's cards. The name, id
 * and numbers are read once when Create runs, so later changes to the item do not show up in an
 * existing wrapper.
 */
using Language.Lua;
using System.Collections.Generic;
using UnityEngine;

namespace Derelicts
{
    public static class LuaInventoryItem
    {
        public static LuaUserdata Create(InventoryItem item)
        {
            LuaTable table = new LuaTable();
            table.SetNameValue("Name", new LuaString(item.Name));
            table.SetNameValue("Equipment", LuaWrappers.Equipment(item.Equipment));
            // The equipment type is exposed as its database id string.
            table.SetNameValue("EquipmentType", new LuaString(item.EquipmentType.Entry.DatabaseID.ToString()));

            LuaTable itemValues = new LuaTable();
            // ItemValues is always a table, and it is empty when there is no stats property or no
            // value list.
            StatsProperty statsProperty = item.GetProperty<StatsProperty>(false);
            if (statsProperty != null && statsProperty.ItemValues != null)
            {
                foreach (float value in item.GetProperty<StatsProperty>(false).ItemValues)
                {
                    itemValues.AddValue(new LuaNumber(value));
                }
            }
            table.SetNameValue("ItemValues", itemValues);

            UniqueEquipmentProperty uniqueProperty = item.GetProperty<UniqueEquipmentProperty>(false);
            // Unlike ItemValues, UniqueValues is nil when absent, so scripts must test it before
            // indexing.
            if (uniqueProperty != null && uniqueProperty.Values != null)
            {
                LuaTable uniqueValues = new LuaTable();
                foreach (float value in uniqueProperty.Values)
                {
                    uniqueValues.AddValue(new LuaNumber(value));
                }
                table.SetNameValue("UniqueValues", uniqueValues);
            }
            else
            {
                table.SetNameValue("UniqueValues", LuaNil.Nil);
            }

            table.Register("GetCards", GetCards);
            table.SetNameValue("__index", table);

            return new LuaUserdata(item, table);
        }

        public static LuaValue GetCards(LuaValue[] args)
        {
            if (!LuaWrappers.CheckArguments("LuaInventoryItem", "GetCards", true, args, typeof(InventoryItem)))
            {
                return LuaNil.Nil;
            }

            InventoryItem item = args[0].Value as InventoryItem;
            if (item == null)
            {
                UnityEngine.Debug.LogError("LuaInventoryItem: item == null!");
            }

            // Optional second argument: replacements stay off unless GetBooleanValue reports true.
            bool applyReplacements = false;
            if (args.Length > 1)
            {
                applyReplacements = args[1].GetBooleanValue();
            }

            // Without a CardsProperty the result stays an empty table.
            LuaTable cards = new LuaTable();

            CardsProperty cardsProperty = item.GetProperty<CardsProperty>(false);
            if (cardsProperty != null)
            {
                Dictionary<string, string> cardReplacements = null;
                if (item.Equipment != null)
                {
                    // Without equipment the replacement map stays null and is passed to
                    // CreateCards as it is.
                    cardReplacements = item.Equipment.GetCardReplacements();
                }
                else
                {
                    UnityEngine.Debug.LogError("LuaInventoryItem: item.Equipment == null! item = " + item.Name);
                }

                foreach (Card card in item.CreateCards(cardReplacements, applyReplacements))
                {
                    cards.AddValue(LuaWrappers.Card(card));
                }
            }

            return cards;
        }
    }
}
