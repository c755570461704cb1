// Stand-in for PixelCrushers.DialogueSystem.DialogueLua: the Actor, Item (= Quest), Location, Variable and Conversation tables.
using System.Text;
using Language.Lua;

namespace PixelCrushers.DialogueSystem
{
    public static class DialogueLua
    {
        /// <summary>Fresh empty Actor, Item, Location, Variable and Conversation tables; Quest is another name for Item.</summary>
        public static void InitializeChatMapperVariables()
        {
            var env = Lua.Environment;
            foreach (var name in new[] { "Actor", "Item", "Location", "Variable", "Conversation" })
                env.SetNameValue(name, new LuaTable());
            env.SetNameValue("Quest", env.GetValue("Item"));
        }

        internal static void InitializeEnvironment()
        {
            InitializeChatMapperVariables();
            QuestLog.RegisterLuaFunctions();
        }

        public static string SpacesToUnderscores(string s) => s?.Replace(' ', '_');

        /// <summary>"Hero Quest" and "Hero-Quest" both index as Hero_Quest.</summary>
        public static string StringToTableIndex(string s)
        {
            if (string.IsNullOrEmpty(s)) return string.Empty;
            var sb = new StringBuilder(s.Length);
            foreach (var c in s) sb.Append(char.IsLetterOrDigit(c) || c == '_' ? c : '_');
            return sb.ToString();
        }

        public static Lua.Result GetActorField(string actor, string field) => GetTableField("Actor", actor, field);
        public static void SetActorField(string actor, string field, object value) => SetTableField("Actor", actor, field, value);
        public static Lua.Result GetQuestField(string quest, string field) => GetTableField("Item", quest, field);
        public static void SetQuestField(string quest, string field, object value) => SetTableField("Item", quest, field, value);

        public static Lua.Result GetConversationField(int conversationID, string field)
            => new Lua.Result(Element("Conversation", new LuaNumber(conversationID), false)?.GetValue(StringToTableIndex(field)) ?? LuaNil.Nil);

        public static void SetConversationField(int conversationID, string field, object value)
            => Element("Conversation", new LuaNumber(conversationID), true).SetNameValue(StringToTableIndex(field), ToLua(value));

        public static Lua.Result GetVariable(string variable)
            => new Lua.Result(Table("Variable", true).GetValue(StringToTableIndex(variable)));

        public static void SetVariable(string variable, object value)
            => Table("Variable", true).SetNameValue(StringToTableIndex(variable), ToLua(value));

        public static bool DoesTableElementExist(string table, string element)
            => Element(table, new LuaString(StringToTableIndex(element)), false) != null;

        public static Lua.Result GetTableField(string table, string element, string field)
            => new Lua.Result(Element(table, new LuaString(StringToTableIndex(element)), false)?.GetValue(StringToTableIndex(field)) ?? LuaNil.Nil);

        /// <summary>Creates the element's table when it doesn't exist yet.</summary>
        public static void SetTableField(string table, string element, string field, object value)
            => Element(table, new LuaString(StringToTableIndex(element)), true).SetNameValue(StringToTableIndex(field), ToLua(value));

        private static LuaTable Table(string name, bool create)
        {
            if (name == "Quest") name = "Item";
            var t = Lua.Environment.GetValue(name) as LuaTable;
            if (t == null && create)
            {
                t = new LuaTable();
                Lua.Environment.SetNameValue(name, t);
                if (name == "Item") Lua.Environment.SetNameValue("Quest", t);
            }
            return t;
        }

        private static LuaTable Element(string table, LuaValue key, bool create)
        {
            var t = Table(table, create);
            if (t == null) return null;
            var e = t.GetValue(key) as LuaTable;
            if (e == null && create)
            {
                e = new LuaTable();
                t.SetKeyValue(key, e);
            }
            return e;
        }

        private static LuaValue ToLua(object value) => LuaInterpreterExtensions.ObjectToLuaValue(value);
    }
}
