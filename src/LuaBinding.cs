/*
 * Registers test functions with the Dialogue System's Lua environment and exercises them at
 * startup: Start registers TestLua and GetTestObject, sets a global, runs two Lua snippets that
 * each fetch a new object and pass a callback to its TestCallback, then calls
 * BindTest.CallCallbacks.
 */
using PixelCrushers.DialogueSystem;
using UnityEngine;
using Language.Lua;

public class LuaBinding : MonoBehaviour
{
    // Use this for initialization
    void Start()
    {
        PixelCrushers.DialogueSystem.Lua.RegisterFunction("TestLua", this, typeof(LuaBinding).GetMethod("TestLua"));
 
        PixelCrushers.DialogueSystem.Lua.RegisterFunction("GetTestObject", this, typeof(LuaBinding).GetMethod("GetTestObject"));

        PixelCrushers.DialogueSystem.Lua.Environment.SetNameValue("bar", new LuaString("envtest"));

        //======打印lua code 测试 =============================================
        PixelCrushers.DialogueSystem.Lua.Run("local foo = GetTestObject(); foo.TestCallback(function(i) print(\"foo \"..i) end)");
        PixelCrushers.DialogueSystem.Lua.Run("local bar = GetTestObject(); bar.TestCallback(function(i) print(\"bar \"..i) end)");
        // Must follow both Run calls, because the callbacks enter BindTest's static list only as
        // the snippets run; each one is invoked with its list index, 0 then 1.
        BindTest.CallCallbacks();
    }
    public LuaUserdata GetTestObject()
    {
        BindTest foo = new BindTest();
        LuaTable fooMetaTable = foo.Initialize("result123");
        // The Initialize table becomes the metatable, and its __index is itself, so
        // foo.TestCallback in Lua resolves to the registered function.
        return new LuaUserdata(foo, fooMetaTable);
    }
    public void TestLua(object foo)
    {
        if (foo is string)
        {
            Debug.Log("string " + foo.ToString());
        }
        else if (foo is float)
        {          
            Debug.Log("number " + foo);
        }
        else if (foo is LuaTable)
        {
            Debug.Log((foo as LuaTable).GetValue("c"));
        }
        else if (foo is LuaFunc)
        {
            (foo as LuaFunc)(new LuaValue[]{new LuaNumber(666)});
        }
        else
        {
            Debug.Log(foo.GetType());
        }
            
    }
}
