using Language.Lua;
using System.Collections.Generic;
using PixelCrushers.DialogueSystem;
using UnityEngine;

public class BindTest 
{
    /// <summary>
    /// Static, so callbacks from every BindTest instance land in one shared list.
    /// </summary>
    static List<LuaFunction> _callbacks = new List<LuaFunction>();

    string result;
    public LuaTable Initialize(string foo)
    {
        Debug.Log("init");
        result = foo;
        LuaTable tb = new LuaTable();
        // Lua calls these through the returned table, as in foo.TestCallback(...).
        tb.Register("GetResult", GetResult);
        tb.Register("TestCallback", TestCallback);
        tb.SetNameValue("__index", tb);               //This line is important when you want to add a custom table to see if there is a field.this means,you can find the field from the table figure if there is not in the custom table.
        tb.SetNameValue("tablekey", new LuaNumber(666));  //This line is important if __index has been set to self and would also let you know how to use SetNameValue.
        
        return tb;
    }
    public LuaValue Indexer(LuaValue[] key)
    {
        // Reads the second argument as the key.
        Debug.Log("Indexer: " + key[1]);
        return new LuaString("key: " + key[1].Value);
    }
    public LuaValue GetResult(LuaValue[] values)
    {
        Debug.Log("GetResult " + values.Length);
        // Returns the string given to Initialize.
        return new LuaString(result);
    }
    public static LuaValue TestCallback(LuaValue[] args)
    {
        // Only function arguments are stored; anything else is ignored and nil is returned.
        var fn = args[0] as LuaFunction;
        if (fn != null)
        {
            Debug.Log("test");
            _callbacks.Add(fn);
        }
        return LuaNil.Nil;
    }
    public static void CallCallbacks()
    {
        // Needs at least one stored callback; index 0 throws on an empty list.
        Debug.Log(_callbacks[0]);
        for (int i = 0; i < _callbacks.Count; i++)
        {
            var fn = _callbacks[i];
            // Each callback gets its list index, so the first is called with 0 and the second with
            // 1.
            fn.Invoke(new LuaValue[] { new LuaNumber(i) });
        }
    }
}
