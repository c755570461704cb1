// Stand-in for the Language.Lua interpreter core: the one MoonSharp script and the value conversions.
using System;
using MoonSharp.Interpreter;
using MoonSharp.Interpreter.Interop;

namespace Language.Lua
{
    internal static class LuaEngine
    {
        private static Script _script;
        internal static readonly IUserDataDescriptor UserdataDescriptor = new Descriptor();

        internal static Script Script
        {
            get
            {
                if (_script != null) return _script;
                _script = Create();
                PixelCrushers.DialogueSystem.DialogueLua.InitializeEnvironment();
                return _script;
            }
        }

        internal static LuaTable Globals => LuaTable.Of(Script.Globals);
        internal static LuaValue Run(string code) => FromDyn(Script.DoString(code));

        /// <summary>Drops the whole environment; the next use builds a fresh one.</summary>
        internal static void Reset()
        {
            _script = null;
            LuaTable.ClearHandles();
        }

        private static Script Create()
        {
            // MoonSharp takes the stand-in engine for Unity and prints a loader warning once: keep it quiet.
            var output = Console.Out;
            Console.SetOut(System.IO.TextWriter.Null);
            try { System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(Script).TypeHandle); }
            finally { Console.SetOut(output); }
            var s = new Script(CoreModules.Preset_Complete);
            s.Options.DebugPrint = text => UnityEngine.Debug.Log(text);
            s.Options.ColonOperatorClrCallbackBehaviour = ColonOperatorBehaviour.TreatAsColon;
            // Lua 5.1 names the interpreter also knew.
            s.DoString("table.getn = table.getn or function(t) return #t end\nmath.mod = math.mod or math.fmod\n" +
                       "unpack = unpack or table.unpack\nloadstring = loadstring or load");
            return s;
        }

        internal static DynValue ToDyn(LuaValue v) => v == null ? DynValue.Nil : v.ToDyn();

        internal static LuaValue FromDyn(DynValue d)
        {
            if (d == null) return LuaNil.Nil;
            switch (d.Type)
            {
                case DataType.Boolean: return LuaBoolean.From(d.Boolean);
                case DataType.Number: return new LuaNumber(d.Number);
                case DataType.String: return new LuaString(d.String);
                case DataType.Table: return LuaTable.Of(d.Table);
                case DataType.Function:
                case DataType.ClrFunction: return new LuaFunction(d);
                case DataType.UserData: return d.UserData.Object as LuaUserdata ?? new LuaUserdata(d.UserData.Object);
                case DataType.Tuple:
                    if (d.Tuple.Length == 0) return LuaNil.Nil;
                    if (d.Tuple.Length == 1) return FromDyn(d.Tuple[0]);
                    var values = new LuaValue[d.Tuple.Length];
                    for (int i = 0; i < values.Length; i++) values[i] = FromDyn(d.Tuple[i]);
                    return new LuaMultiValue(values);
                default: return LuaNil.Nil;
            }
        }

        internal static DynValue CallClr(LuaFunc func, CallbackArguments args)
        {
            var a = new LuaValue[args.Count];
            for (int i = 0; i < a.Length; i++) a[i] = FromDyn(args[i]);
            LuaValue r;
            try { r = func(a); }
            catch (Exception e) when (!(e is InterpreterException)) { throw new ScriptRuntimeException(e); }
            if (r is LuaMultiValue m)
            {
                var t = new DynValue[m.Values.Length];
                for (int i = 0; i < t.Length; i++) t[i] = ToDyn(m.Values[i]);
                return DynValue.NewTuple(t);
            }
            return ToDyn(r);
        }

        // Userdata reads and writes go through the LuaUserdata's own metatable (__index / __newindex).
        private class Descriptor : IUserDataDescriptor
        {
            public string Name => "userdata";
            public Type Type => typeof(LuaUserdata);

            public DynValue Index(Script script, object obj, DynValue index, bool isDirectIndexing)
            {
                var ud = (LuaUserdata)obj;
                var h = ud.MetaTable?.Table.RawGet("__index");
                if (h == null || h.IsNil()) return null;
                if (h.Type == DataType.Table) return ToDyn(LuaTable.Of(h.Table).GetValue(FromDyn(index)));
                return script.Call(h, ud.ToDyn(), index).ToScalar();
            }

            public bool SetIndex(Script script, object obj, DynValue index, DynValue value, bool isDirectIndexing)
            {
                var ud = (LuaUserdata)obj;
                var h = ud.MetaTable?.Table.RawGet("__newindex");
                if (h == null || h.IsNil()) return false;
                if (h.Type == DataType.Table) h.Table.Set(index, value);
                else script.Call(h, ud.ToDyn(), index, value);
                return true;
            }

            public string AsString(object obj) => "userdata";

            public DynValue MetaIndex(Script script, object obj, string metaname)
            {
                var v = ((LuaUserdata)obj).MetaTable?.Table.RawGet(metaname);
                return v == null || v.IsNil() ? null : v;
            }

            public bool IsTypeCompatible(Type type, object obj) => type.IsInstanceOfType(obj);
        }
    }
}
