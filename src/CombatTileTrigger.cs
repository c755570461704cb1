/*
 * Stores the outcome of a combat on a tile along with a completion callback, then runs a coroutine
 * that invokes that callback; subclasses can override the coroutine to act on the result first.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

namespace Derelicts {
  public class CombatTileTrigger : TileContents {
    protected System.Action _callback;
    protected CombatResult _result;
    protected bool _startAfterRetreat = false;

    protected void Start(){
    }
    public virtual bool StartAfterRetreat {
      get {
        return _startAfterRetreat;
      }
      set {
        _startAfterRetreat = value;
      }
    }

    public virtual void EndCombat(CombatResult result, System.Action callback){
      _result = result;
      // The callback must be stored before StartCoroutine, because the coroutine runs up to its
      // first yield at once and reads _callback.
      _callback = callback;
      StartCoroutine(PostCombatAction(result));
    }

    protected virtual IEnumerator PostCombatAction(CombatResult result){
      _callback.SafeInvoke();
      yield break;
    }
  }
}
