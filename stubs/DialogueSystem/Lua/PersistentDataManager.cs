// Stand-in for PixelCrushers.DialogueSystem.PersistentDataManager and DatabaseResetOptions: saves the Lua tables as Lua code.
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Language.Lua;

namespace PixelCrushers.DialogueSystem
{
    public enum DatabaseResetOptions
    {
        RevertToDefault,
        KeepAllLoaded
    }

    public static class PersistentDataManager
    {
        /// <summary>When false, only the quest states of the Item table are saved.</summary>
        public static bool includeAllItemData = false;

        /// <summary>Lua code that rebuilds the Variable, Actor and Item tables (Quest stays another name for Item).</summary>
        public static string GetSaveData()
        {
            // Only the Variable, Actor and Item tables are written here, while the Dialogue
            // System's save data can also hold conversation SimStatus when that is turned on.
            var sb = new StringBuilder();
            foreach (var name in new[] { "Variable", "Actor" })
            {
                sb.Append(name).Append('=');
                Write(sb, Lua.Environment.GetValue(name), new HashSet<LuaTable>());
                sb.Append('\n');
            }
            var items = Lua.Environment.GetValue("Item") as LuaTable;
            if (includeAllItemData || items == null)
            {
                sb.Append("Item=");
                Write(sb, items, new HashSet<LuaTable>());
                sb.Append("\nQuest=Item\n");
            }
            else
            {
                foreach (var item in items.KeyValuePairs)
                {
                    if (!(item.Value is LuaTable fields)) continue;
                    foreach (var field in fields.KeyValuePairs)
                    {
                        var f = field.Key.ToString();
                        if (f != "State" && !(f.StartsWith("Entry_") && f.EndsWith("_State"))) continue;
                        sb.Append("if Item[");
                        Write(sb, item.Key, null);
                        sb.Append("] then Item[");
                        Write(sb, item.Key, null);
                        sb.Append("][");
                        Write(sb, field.Key, null);
                        sb.Append("]=");
                        Write(sb, field.Value, null);
                        sb.Append(" end\n");
                    }
                }
            }
            return sb.ToString();
        }

        /// <summary>Resets the database with the given option, then runs the saved code over it.</summary>
        public static void ApplySaveData(string saveData, DatabaseResetOptions databaseResetOptions = DatabaseResetOptions.RevertToDefault)
        {
            if (string.IsNullOrEmpty(saveData)) return;
            // This stub only resets the database and runs the code; the Dialogue System's
            // ApplySaveData also sends OnApplyPersistentData to the scene's objects.
            DialogueManager.ResetDatabase(databaseResetOptions);
            Lua.Run(saveData);
        }

        private static void Write(StringBuilder sb, LuaValue v, HashSet<LuaTable> seen)
        {
            switch (v)
            {
                case LuaString s:
                    sb.Append('"');
                    foreach (var c in s.Text)
                    {
                        if (c == '"' || c == '\\') sb.Append('\\').Append(c);
                        else if (c < ' ') sb.Append('\\').Append(((int)c).ToString("000"));
                        else sb.Append(c);
                    }
                    sb.Append('"');
                    break;
                case LuaNumber n:
                    sb.Append(double.IsNaN(n.Number) ? "(0/0)" : double.IsInfinity(n.Number) ? (n.Number > 0 ? "math.huge" : "-math.huge") : n.Number.ToString("R", CultureInfo.InvariantCulture));
                    break;
                case LuaBoolean b:
                    sb.Append(b.BoolValue ? "true" : "false");
                    break;
                case LuaTable t when seen.Add(t):
                    sb.Append('{');
                    foreach (var kv in t.KeyValuePairs)
                    {
                        if (!IsSaved(kv.Key) || !IsSaved(kv.Value)) continue;
                        sb.Append('[');
                        Write(sb, kv.Key, seen);
                        sb.Append("]=");
                        Write(sb, kv.Value, seen);
                        sb.Append(',');
                    }
                    sb.Append('}');
                    seen.Remove(t);
                    break;
                default:
                    sb.Append("nil");
                    break;
            }
        }

        private static bool IsSaved(LuaValue v) => v is LuaString || v is LuaNumber || v is LuaBoolean || v is LuaTable;
    }
}
