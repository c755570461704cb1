// Stand-in for Language.Lua.LuaTable: a handle on a MoonSharp table (one handle per table, so identity holds).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using MoonSharp.Interpreter;

namespace Language.Lua
{
    public class LuaTable : LuaValue
    {
        private static ConditionalWeakTable<Table, LuaTable> _handles = new ConditionalWeakTable<Table, LuaTable>();
        internal readonly Table Table;

        public LuaTable() : this(new Table(LuaEngine.Script)) { }
        private LuaTable(Table table) { Table = table; _handles.AddOrUpdate(table, this); }

        internal static LuaTable Of(Table table) => table == null ? null : _handles.TryGetValue(table, out var t) ? t : new LuaTable(table);
        internal static void ClearHandles() => _handles = new ConditionalWeakTable<Table, LuaTable>();

        public override object Value => this;
        internal override DynValue ToDyn() => DynValue.NewTable(Table);
        public override bool Equals(object obj) => ReferenceEquals(this, obj);
        public override int GetHashCode() => RuntimeHelpers.GetHashCode(Table);
        public override string ToString() => "table";

        public int Length => Table.Length;

        public LuaTable MetaTable
        {
            get => Of(Table.MetaTable);
            set => Table.MetaTable = value?.Table;
        }

        public LuaValue GetValue(string name) => Get(DynValue.NewString(name ?? ""));
        public LuaValue GetValue(int index) => Get(DynValue.NewNumber(index));
        public LuaValue GetValue(LuaValue key) => key == null || key == LuaNil.Nil ? LuaNil.Nil : Get(LuaEngine.ToDyn(key));

        // A raw read, then the metatable's __index table (as a script's read would).
        private LuaValue Get(DynValue key)
        {
            var v = Table.RawGet(key);
            if (v != null && !v.IsNil()) return LuaEngine.FromDyn(v);
            var index = Table.MetaTable?.RawGet("__index");
            return index != null && index.Type == DataType.Table && index.Table != Table ? Of(index.Table).Get(key) : LuaNil.Nil;
        }

        public void SetNameValue(string name, LuaValue value) => Table.Set(name ?? "", LuaEngine.ToDyn(value));

        public void SetKeyValue(LuaValue key, LuaValue value)
        {
            if (key == null || key == LuaNil.Nil) return;
            Table.Set(LuaEngine.ToDyn(key), LuaEngine.ToDyn(value));
        }

        public void Register(string name, LuaFunc function) => SetNameValue(name, new LuaFunction(function));

        public void AddValue(LuaValue value)
        {
            if (value != null && value != LuaNil.Nil) Table.Set(Table.Length + 1, LuaEngine.ToDyn(value));
        }

        public void RemoveAt(int index)
        {
            int n = Table.Length;
            if (index < 1 || index > n) return;
            for (int i = index; i < n; i++) Table.Set(i, Table.RawGet(i + 1));
            Table.Set(n, DynValue.Nil);
        }

        public bool ContainsKey(LuaValue key)
        {
            if (key == null || key == LuaNil.Nil) return false;
            var v = Table.RawGet(LuaEngine.ToDyn(key));
            return v != null && !v.IsNil();
        }

        /// <summary>Slots 1..Length, or null when the list part is empty.</summary>
        public IEnumerable<LuaValue> ListValues
        {
            get
            {
                int n = Table.Length;
                if (n == 0) return null;
                var list = new List<LuaValue>(n);
                for (int i = 1; i <= n; i++) list.Add(LuaEngine.FromDyn(Table.RawGet(i)));
                return list;
            }
        }

        public IEnumerable<KeyValuePair<LuaValue, LuaValue>> KeyValuePairs
        {
            get
            {
                var list = new List<KeyValuePair<LuaValue, LuaValue>>();
                foreach (var p in Table.Pairs)
                    if (!p.Value.IsNil()) list.Add(new KeyValuePair<LuaValue, LuaValue>(LuaEngine.FromDyn(p.Key), LuaEngine.FromDyn(p.Value)));
                return list;
            }
        }
    }
}
