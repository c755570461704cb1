// Stand-in for Language.Lua's value classes (the Dialogue System's Lua interpreter), carried by MoonSharp.
using System.Globalization;
using MoonSharp.Interpreter;

namespace Language.Lua
{
    public delegate LuaValue LuaFunc(LuaValue[] args);

    public abstract class LuaValue
    {
        public abstract object Value { get; }
        public virtual bool GetBooleanValue() => true;
        internal abstract DynValue ToDyn();
        public override string ToString() => Value == null ? "nil" : Value.ToString();
        public override bool Equals(object obj) => obj is LuaValue v && GetType() == v.GetType() && Equals(Value, v.Value);
        public override int GetHashCode() => Value == null ? 0 : Value.GetHashCode();
    }

    public class LuaNil : LuaValue
    {
        public static readonly LuaNil Nil = new LuaNil();
        private LuaNil() { }
        public override object Value => null;
        public override bool GetBooleanValue() => false;
        internal override DynValue ToDyn() => DynValue.Nil;
        public override bool Equals(object obj) => ReferenceEquals(this, obj);
        public override int GetHashCode() => 0;
    }

    public class LuaBoolean : LuaValue
    {
        public static readonly LuaBoolean True = new LuaBoolean(true);
        public static readonly LuaBoolean False = new LuaBoolean(false);
        public bool BoolValue { get; }
        private LuaBoolean(bool b) { BoolValue = b; }
        public static LuaBoolean From(bool b) => b ? True : False;
        public override object Value => BoolValue;
        public override bool GetBooleanValue() => BoolValue;
        internal override DynValue ToDyn() => DynValue.NewBoolean(BoolValue);
        public override string ToString() => BoolValue ? "true" : "false";
    }

    public class LuaNumber : LuaValue
    {
        public double Number { get; set; }
        public LuaNumber(double number) { Number = number; }
        public override object Value => Number;
        internal override DynValue ToDyn() => DynValue.NewNumber(Number);
        public override string ToString() => Format(Number);

        internal static string Format(double d)
        {
            if (double.IsNaN(d)) return "nan";
            if (double.IsInfinity(d)) return d > 0 ? "inf" : "-inf";
            return d.ToString("G14", CultureInfo.InvariantCulture).Replace("E+", "e+").Replace("E-", "e-");
        }
    }

    public class LuaString : LuaValue
    {
        public string Text { get; set; }
        public LuaString(string text) { Text = text ?? ""; }
        public override object Value => Text;
        internal override DynValue ToDyn() => DynValue.NewString(Text);
        public override string ToString() => Text;
    }

    public class LuaFunction : LuaValue
    {
        internal readonly DynValue Function;
        public LuaFunction(LuaFunc func) { Function = DynValue.NewCallback((ctx, args) => LuaEngine.CallClr(func, args)); }
        internal LuaFunction(DynValue function) { Function = function; }

        public override object Value => (LuaFunc)(args => Invoke(args));
        internal override DynValue ToDyn() => Function;

        /// <summary>One result gives that value, none gives Nil, several give a LuaMultiValue.</summary>
        public LuaValue Invoke(params LuaValue[] args)
        {
            var dyns = new DynValue[args == null ? 0 : args.Length];
            for (int i = 0; i < dyns.Length; i++) dyns[i] = LuaEngine.ToDyn(args[i]);
            return LuaEngine.FromDyn(LuaEngine.Script.Call(Function, dyns));
        }

        private object Target => (object)Function.Function ?? Function.Callback;
        public override bool Equals(object obj) => obj is LuaFunction f && ReferenceEquals(Target, f.Target);
        public override int GetHashCode() => Target.GetHashCode();
        public override string ToString() => "function";
    }

    public class LuaUserdata : LuaValue
    {
        private readonly object _value;
        private readonly DynValue _dyn;
        public LuaTable MetaTable { get; set; }

        public LuaUserdata(object value) : this(value, null) { }
        public LuaUserdata(object value, LuaTable metaTable)
        {
            _value = value;
            MetaTable = metaTable;
            _dyn = UserData.Create(this, LuaEngine.UserdataDescriptor);
        }

        public override object Value => _value;
        internal override DynValue ToDyn() => _dyn;
        public override bool Equals(object obj) => ReferenceEquals(this, obj);
        public override int GetHashCode() => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);
        public override string ToString() => "userdata";
    }

    public class LuaMultiValue : LuaValue
    {
        public LuaValue[] Values { get; set; }
        public LuaMultiValue(LuaValue[] values) { Values = values ?? new LuaValue[0]; }
        public override object Value => Values.Length > 0 ? Values[0].Value : null;
        public override bool GetBooleanValue() => Values.Length > 0 && Values[0].GetBooleanValue();
        internal override DynValue ToDyn() => Values.Length > 0 ? LuaEngine.ToDyn(Values[0]) : DynValue.Nil;
        public override string ToString() => Values.Length > 0 ? Values[0].ToString() : "nil";
    }

    public static class LuaInterpreterExtensions
    {
        /// <summary>Plain C# value of a Lua value: string, double, bool, null, the LuaTable, the userdata's object, a LuaFunc.</summary>
        public static object LuaValueToObject(LuaValue value) => value?.Value;

        public static LuaValue ObjectToLuaValue(object obj)
        {
            switch (obj)
            {
                case null: return LuaNil.Nil;
                case LuaValue v: return v;
                case string s: return new LuaString(s);
                case bool b: return LuaBoolean.From(b);
                case System.Enum e: return new LuaNumber(System.Convert.ToDouble(e));
                case System.IConvertible c when c.GetTypeCode() >= System.TypeCode.SByte && c.GetTypeCode() <= System.TypeCode.Decimal:
                    return new LuaNumber(c.ToDouble(CultureInfo.InvariantCulture));
                case LuaFunc f: return new LuaFunction(f);
                default: return new LuaUserdata(obj);
            }
        }
    }
}
