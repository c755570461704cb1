/*
 * Exposes a UnitEffect to Lua scripts as a userdata whose metatable is a single table holding both
 * data fields and registered functions. Create fills that table with the wrapped unit and card,
 * the source name and flags, then registers the handlers. Each handler first passes its arguments
 * to LuaWrappers.CheckArguments with UnitEffect as the first expected type, returns nil if the
 * check fails, and otherwise reads the effect back from args[0].Value. Scripts therefore call
 * these functions with the userdata as the first argument. AddListener links a LuaEvents callback
 * to the effect through the callback's id.
 */
using System.Collections.Generic;
using Language.Lua;
using UnityEngine;

namespace Derelicts
{
  public static class LuaUnitEffect
  {
    public static LuaUserdata Create(UnitEffect effect)
    {
      LuaTable t = new LuaTable();
      // Both metamethods point at the table itself, so a script reading a field on the userdata
      // finds it in this table, and a script writing a field stores it there.
      t.SetNameValue("__index", t);
      t.SetNameValue("__newindex", t);

      // User Data
      t.SetNameValue("Unit", LuaWrappers.Unit(effect.unit));

      // Card stays null unless the effect's source is a CardModifier, and LuaWrappers.Card is
      // called with that null.
      Card c = null;
      if (effect.Source is CardModifier mod)
      {
        c = mod.card;
      }
      t.SetNameValue("Card", LuaWrappers.Card(c));
      t.SetNameValue("SourceName", new LuaString(effect.CardName));
      // The flags are passed to Lua as their integer value.
      t.SetNameValue("Flags", new LuaNumber((int)effect.flags));

      // Methods
      t.Register("GetTurns", GetTurns);
      t.Register("SetTurns", SetTurns);
      t.Register("Cancel", Cancel);
      t.Register("AddListener", AddListener);

      t.Register("SetIcon", SetIcon);
      t.Register("SetDescription", SetDescription);

      t.Register("SetTag", SetTag);
      t.Register("ClearTag", ClearTag);
      t.Register("HasTag", HasTag);

      t.Register("SetCardName", SetCardName);

      return new LuaUserdata(effect, t);
    }

    #region LuaFunctions
    private static LuaValue GetTurns(LuaValue[] args)
    {
      if (!LuaWrappers.CheckArguments("LuaUnitEffect", "GetTurns", true, args,
        typeof(UnitEffect)))
      {
        return LuaNil.Nil;
      }
      
      UnitEffect effect = args[0].Value as UnitEffect;
      return new LuaNumber(effect.TurnsLeft);
    }
    
    private static LuaValue SetTurns(LuaValue[] args)
    {
      if (!LuaWrappers.CheckArguments("LuaUnitEffect", "SetTurns", true, args,
        typeof(UnitEffect), typeof(LuaNumber)))
      {
        return LuaNil.Nil;
      }
      
      UnitEffect effect = args[0].Value as UnitEffect;
      // The cast truncates toward zero, so 2.7 from Lua sets 2 turns. The new count is then posted
      // through Events.PostEffectTick, after the assignment.
      int turns = (int)((LuaNumber)args[1]).Number;
      effect.TurnsLeft = turns;
      Events.PostEffectTick(effect);
      
      return LuaNil.Nil;
    }

    private static LuaValue Cancel(LuaValue[] args)
    {
      if (!LuaWrappers.CheckArguments("LuaUnitEffect", "Cancel", true, args,
        typeof(UnitEffect)))
      {
        return LuaNil.Nil;
      }
      
      UnitEffect effect = args[0].Value as UnitEffect;
      // Of these handlers, only Cancel checks for a null effect before using it.
      if (effect != null)
      {
        effect.Cancel();
      }

      return LuaNil.Nil;
    }

    private static LuaValue AddListener(LuaValue[] args)
    {
      if (!LuaWrappers.CheckArguments("LuaUnitEffect", "AddListener", true, args,
        typeof(UnitEffect), typeof(LuaNumber), typeof(LuaFunction)))
      {
        return LuaNil.Nil;
      }
      LuaUserdata ability = args[0] as LuaUserdata;
      // The event type arrives as a Lua number and is truncated to an int before the enum cast, so
      // 3.9 selects value 3.
      LuaEventType evType = (LuaEventType)(int)((LuaNumber)args[1]).Number;
      LuaFunction func = (LuaFunction)args[2];

      LuaEventCallback cb = new LuaEventCallback();
      cb.isEffect = true;
      cb.callback = func;
      cb.userdata = ability;
      // The owner is read from LuaCombat.callbackOwner at the moment the listener is added.
      cb.source = LuaCombat.callbackOwner;

      // The callback is passed by ref, and cb.id is read only after this call. The same id is
      // recorded on the effect and returned to the script.
      LuaEvents.AddCallback(evType, ref cb);
      
      UnitEffect effect = ability.Value as UnitEffect;
      effect.AddCallback(cb.id);

      return new LuaNumber(cb.id);
    }

    private static LuaValue SetIcon(LuaValue[] args)
    {
      if (!LuaWrappers.CheckArguments("LuaUnitEffect", "SetIcon", true, args,
        typeof(UnitEffect), typeof(LuaNumber)))
      {
        return LuaNil.Nil;
      }
      
      UnitEffect effect = args[0].Value as UnitEffect;
      StatusIconType s = (StatusIconType)(int)((LuaNumber)args[1]).Number;
      
      effect.SetIcon(s);
      
      return LuaNil.Nil;
    }
    
    private static LuaValue SetDescription(LuaValue[] args)
    {
      if (!LuaWrappers.CheckArguments("LuaUnitEffect", "SetDescription", true, args,
        typeof(UnitEffect), typeof(LuaString)))
      {
        return LuaNil.Nil;
      }
      
      UnitEffect effect = args[0].Value as UnitEffect;
      // The text comes from ToString on the LuaValue, not from LuaString.Text as in the tag
      // handlers.
      string text = args[1].ToString();
      
      effect.SetDescription(text);
      
      return LuaNil.Nil;
    }

    private static LuaValue SetTag(LuaValue[] args)
    {
      if (!LuaWrappers.CheckArguments("LuaUnitEffect", "SetTag", true, args,
        typeof(UnitEffect), typeof(LuaString)))
      {
        return LuaNil.Nil;
      }
      
      UnitEffect effect = args[0].Value as UnitEffect;
      string text = ((LuaString)args[1]).Text;

      effect.Tags.Add(text);
      
      return LuaNil.Nil;
    }
    
    private static LuaValue ClearTag(LuaValue[] args)
    {
      if (!LuaWrappers.CheckArguments("LuaUnitEffect", "ClearTag", true, args,
        typeof(UnitEffect), typeof(LuaString)))
      {
        return LuaNil.Nil;
      }
      
      UnitEffect effect = args[0].Value as UnitEffect;
      string text = ((LuaString)args[1]).Text;
      effect.Tags.Remove(text);
      
      return LuaNil.Nil;
    }
    
    private static LuaValue HasTag(LuaValue[] args)
    {
      if (!LuaWrappers.CheckArguments("LuaUnitEffect", "HasTag", true, args,
        typeof(UnitEffect), typeof(LuaString)))
      {
        return LuaNil.Nil;
      }
      
      UnitEffect effect = args[0].Value as UnitEffect;
      string text = ((LuaString)args[1]).Text;
      
      // The tag lookup result is returned to the script as a Lua boolean.
      return LuaBoolean.From(effect.Tags.Contains(text));
    }

    private static LuaValue SetCardName(LuaValue[] args)
    {
      if (!LuaWrappers.CheckArguments("LuaUnitEffect", "SetCardName", true, args,
        typeof(UnitEffect), typeof(LuaString)))
      {
        return LuaNil.Nil;
      }
      
      UnitEffect effect = args[0].Value as UnitEffect;
      string t = ((LuaString)args[1]).Text;
      
      effect.SetCardName(t);
      
      return LuaNil.Nil;
    }
    #endregion
  }
}
