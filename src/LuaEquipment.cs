/*
 * Exposes an Equipment object to Lua as userdata. Create builds a table holding the item's name
 * and two functions, and each of those functions checks its arguments before turning the mods or
 * attack stats into Lua values.
 */
using Language.Lua;

namespace Derelicts
{
    public static class LuaEquipment
    {
        public static LuaUserdata Create(Equipment equipment)
        {
            var table = new LuaTable();
            table.SetNameValue("Name", new LuaString(equipment.Name));
            
            table.Register("GetMods", new LuaFunc(GetMods));
            table.Register("GetAttackStats", new LuaFunc(GetAttackStats));

            // Pointing __index at the table itself lets field and method lookups on the userdata
            // resolve through this table.
            table.SetNameValue("__index", table);

            return new LuaUserdata(equipment, table);
        }

        public static LuaValue GetMods(LuaValue[] args)
        {
            // If the argument check fails, the caller gets nil.
            if (!LuaWrappers.CheckArguments("LuaEquipment", "GetMods", true, args, typeof(Equipment)))
                return LuaNil.Nil;

            var equipment = args[0].Value as Equipment;

            var table = new LuaTable();
            
            foreach (var mod in equipment.Mods)
            {
                // Empty mod slots are skipped, so only the mods that are present are added.
                if (mod != null)
                    table.AddValue(LuaWrappers.InventoryItem(mod));
            }

            return table;
        }

        public static LuaValue GetAttackStats(LuaValue[] args)
        {
            if (!LuaWrappers.CheckArguments("LuaEquipment", "GetAttackStats", true, args, typeof(Equipment)))
                return LuaNil.Nil;

            var equipment = args[0].Value as Equipment;
            var stats = equipment.GetAttackStats();

            return LuaWrappers.Stats(stats);
        }
    }
}
