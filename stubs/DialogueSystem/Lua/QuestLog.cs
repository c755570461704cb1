// Stand-in for PixelCrushers.DialogueSystem.QuestLog and QuestState: quest states kept in the Lua Item table.
using System;
using System.Collections.Generic;
using Language.Lua;

namespace PixelCrushers.DialogueSystem
{
    [Flags]
    public enum QuestState
    {
        Unassigned = 1,
        Active = 2,
        Success = 4,
        Failure = 8,
        Abandoned = 16,
        Grantable = 32,
        ReturnToNPC = 64
    }

    public static class QuestLog
    {
        /// <summary>Raised with the quest's name after SetQuestState.</summary>
        public static event Action<string> QuestStateChanged;
        /// <summary>Raised with the quest's name and entry number after SetQuestEntryState.</summary>
        public static event Action<string, int> QuestEntryStateChanged;

        public static string StateToString(QuestState state)
        {
            switch (state)
            {
                case QuestState.Active: return "active";
                case QuestState.Success: return "success";
                case QuestState.Failure: return "failure";
                case QuestState.Abandoned: return "abandoned";
                case QuestState.Grantable: return "grantable";
                case QuestState.ReturnToNPC: return "returnToNPC";
                default: return "unassigned";
            }
        }

        public static QuestState StringToState(string s)
        {
            switch ((s ?? "").ToLowerInvariant())
            {
                case "active": return QuestState.Active;
                case "success": case "done": return QuestState.Success;
                case "failure": return QuestState.Failure;
                case "abandoned": return QuestState.Abandoned;
                case "grantable": return QuestState.Grantable;
                case "returntonpc": return QuestState.ReturnToNPC;
                default: return QuestState.Unassigned;
            }
        }

        public static QuestState GetQuestState(string questName) => StringToState(DialogueLua.GetQuestField(questName, "State").AsString);

        public static void SetQuestState(string questName, QuestState state)
        {
            // Here only the State field is set and the C# event raised; the Dialogue System's
            // SetQuestState also sends OnQuestStateChange and updates the quest tracker.
            DialogueLua.SetQuestField(questName, "State", StateToString(state));
            QuestStateChanged?.Invoke(questName);
        }

        public static void StartQuest(string questName) => SetQuestState(questName, QuestState.Active);

        public static int GetQuestEntryCount(string questName) => DialogueLua.GetQuestField(questName, "Entry_Count").AsInt;

        public static QuestState GetQuestEntryState(string questName, int entryNumber)
            => StringToState(DialogueLua.GetQuestField(questName, "Entry_" + entryNumber + "_State").AsString);

        public static void SetQuestEntryState(string questName, int entryNumber, QuestState state)
        {
            DialogueLua.SetQuestField(questName, "Entry_" + entryNumber + "_State", StateToString(state));
            QuestEntryStateChanged?.Invoke(questName, entryNumber);
        }

        /// <summary>Names of the quests (Item entries that aren't plain items) in any of the given states, optionally of one Group.</summary>
        public static string[] GetAllQuests(QuestState flags, bool sortByName = true, string group = null)
        {
            var list = new List<string>();
            if (Lua.Environment.GetValue("Item") is LuaTable items)
            {
                foreach (var kv in items.KeyValuePairs)
                {
                    if (!(kv.Value is LuaTable fields) || fields.GetValue("Is_Item").GetBooleanValue()) continue;
                    if (group != null && (fields.GetValue("Group") as LuaString)?.Text != group) continue;
                    var state = StringToState(fields.GetValue("State") is LuaString s ? s.Text : null);
                    if ((flags & state) == 0) continue;
                    var name = fields.GetValue("Name");
                    list.Add(name is LuaString n && n.Text.Length > 0 ? n.Text : kv.Key.ToString());
                }
            }
            if (sortByName) list.Sort(StringComparer.Ordinal);
            return list.ToArray();
        }

        // The functions the Dialogue System gives conditions and scripts.
        internal static void RegisterLuaFunctions()
        {
            var env = Lua.Environment;
            env.Register("CurrentQuestState", a => new LuaString(StateToString(GetQuestState(Arg(a, 0)))));
            env.Register("CurrentQuestEntryState", a => new LuaString(StateToString(GetQuestEntryState(Arg(a, 0), (int)Num(a, 1)))));
            env.Register("SetQuestState", a => { SetQuestState(Arg(a, 0), StringToState(Arg(a, 1))); return LuaNil.Nil; });
            env.Register("SetQuestEntryState", a => { SetQuestEntryState(Arg(a, 0), (int)Num(a, 1), StringToState(Arg(a, 2))); return LuaNil.Nil; });
        }

        private static string Arg(LuaValue[] a, int i) => i < a.Length && a[i] != LuaNil.Nil ? a[i].ToString() : "";
        private static double Num(LuaValue[] a, int i) => i < a.Length && a[i] is LuaNumber n ? n.Number : 0;
    }
}
