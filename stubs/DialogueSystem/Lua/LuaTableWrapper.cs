// Stand-in for PixelCrushers.DialogueSystem.LuaTableWrapper: a read view of a Lua table with plain C# values.
using System.Collections.Generic;
using System.Globalization;
using Language.Lua;

namespace PixelCrushers.DialogueSystem
{
    public class LuaTableWrapper
    {
        public LuaTable luaTable;
        public LuaTableWrapper(LuaTable luaTable) { this.luaTable = luaTable; }

        public IEnumerable<string> Keys
        {
            get
            {
                var keys = new List<string>();
                if (luaTable != null) foreach (var kv in luaTable.KeyValuePairs) keys.Add(kv.Key.ToString());
                return keys;
            }
        }

        /// <summary>The field's C# value (string, double, bool, or a LuaTableWrapper for a table), or null. A numeric key also finds list slots.</summary>
        public object this[string key]
        {
            get
            {
                if (luaTable == null) return null;
                var v = luaTable.GetValue(key);
                if (v == LuaNil.Nil && double.TryParse(key, NumberStyles.Float, CultureInfo.InvariantCulture, out var n)) v = luaTable.GetValue(new LuaNumber(n));
                return v is LuaTable t ? new LuaTableWrapper(t) : LuaInterpreterExtensions.LuaValueToObject(v);
            }
        }
    }
}
