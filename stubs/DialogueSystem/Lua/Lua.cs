// Stand-in for PixelCrushers.DialogueSystem.Lua: runs code in the one Language.Lua environment.
using System;
using System.Globalization;
using System.Reflection;
using System.Runtime.ExceptionServices;
using Language.Lua;
using UnityEngine;

namespace PixelCrushers.DialogueSystem
{
    public static class Lua
    {
        public struct Result
        {
            public LuaValue luaValue;
            public Result(LuaValue value) { luaValue = value; }

            public bool HasReturnValue => luaValue != null && luaValue != LuaNil.Nil;
            public bool IsTable => luaValue is LuaTable;
            public string AsString => HasReturnValue ? luaValue.ToString() : "";
            public bool AsBool => luaValue is LuaBoolean b ? b.BoolValue : string.Equals(AsString, "true", StringComparison.OrdinalIgnoreCase);
            public float AsFloat => (float)AsDouble;
            public int AsInt => (int)AsDouble;
            public LuaTableWrapper AsTable => new LuaTableWrapper(luaValue as LuaTable);

            private double AsDouble => luaValue is LuaNumber n ? n.Number
                : double.TryParse(AsString, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : 0;

            public override string ToString() => AsString;
        }

        public static readonly Result NoResult = new Result(null);

        public static LuaTable Environment => LuaEngine.Globals;

        /// <summary>Errors are logged and give NoResult, unless allowExceptions is set: then they throw.</summary>
        public static Result Run(string luaCode, bool debug = false, bool allowExceptions = false)
        {
            if (string.IsNullOrEmpty(luaCode)) return NoResult;
            if (debug) Debug.Log("Dialogue System: Lua(" + luaCode + ")");
            try
            {
                return new Result(LuaEngine.Run(luaCode));
            }
            catch (Exception e)
            {
                if (allowExceptions) throw;
                Debug.LogError("Dialogue System: Lua code '" + luaCode + "' threw exception '" + e.Message + "'");
                return NoResult;
            }
        }

        public static bool IsTrue(string luaCondition, bool debug = false, bool allowExceptions = false)
            => string.IsNullOrEmpty(luaCondition) || Run("return " + luaCondition, debug, allowExceptions).AsBool;

        /// <summary>Lua arguments are converted to the method's parameter types; missing ones get the type's default.</summary>
        public static void RegisterFunction(string functionName, object target, MethodInfo method)
        {
            if (method == null)
            {
                Debug.LogError("Dialogue System: Can't register Lua function " + functionName + ": no method");
                return;
            }
            var parameters = method.GetParameters();
            Environment.Register(functionName, args =>
            {
                var call = new object[parameters.Length];
                for (int i = 0; i < call.Length; i++)
                    call[i] = ToParameter(i < args.Length ? args[i] : LuaNil.Nil, parameters[i].ParameterType);
                object result;
                try { result = method.Invoke(method.IsStatic ? null : target, call); }
                catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); throw; }
                return method.ReturnType == typeof(void) ? LuaNil.Nil : LuaInterpreterExtensions.ObjectToLuaValue(result);
            });
        }

        public static void UnregisterFunction(string functionName) => Environment.SetNameValue(functionName, LuaNil.Nil);

        /// <summary>Throws the whole environment away and builds a fresh one (with empty Dialogue System tables).</summary>
        public static void ResetEnvironment() => LuaEngine.Reset();

        private static object ToParameter(LuaValue v, Type type)
        {
            if (typeof(LuaValue).IsAssignableFrom(type)) return type.IsInstanceOfType(v) ? v : null;
            if (type == typeof(string)) return v == LuaNil.Nil ? null : v.ToString();
            if (type == typeof(bool)) return v is LuaBoolean b ? b.BoolValue : v is LuaNumber n ? n.Number != 0 : string.Equals(v.ToString(), "true", StringComparison.OrdinalIgnoreCase);
            if (type == typeof(object)) return LuaInterpreterExtensions.LuaValueToObject(v);
            if (type.IsPrimitive || type == typeof(decimal) || type.IsEnum)
            {
                double d = v is LuaNumber n ? n.Number : v is LuaBoolean b ? (b.BoolValue ? 1 : 0)
                    : double.TryParse(v.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var p) ? p : 0;
                return type.IsEnum ? Enum.ToObject(type, (long)d) : Convert.ChangeType(d, type, CultureInfo.InvariantCulture);
            }
            var value = v.Value;
            return value != null && type.IsInstanceOfType(value) ? value : (type.IsValueType ? Activator.CreateInstance(type) : null);
        }
    }
}
