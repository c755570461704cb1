// Stands in for UnityEngine.Events: UnityEvent (0-4 arguments) and UnityAction, invoking their persistent calls (from asset JSON) and then their runtime listeners in order.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
    public delegate void UnityAction<T0, T1, T2>(T0 arg0, T1 arg1, T2 arg2);
    public delegate void UnityAction<T0, T1, T2, T3>(T0 arg0, T1 arg1, T2 arg2, T3 arg3);

    [Serializable]
    public abstract class UnityEventBase
    {
        readonly List<Delegate> listeners = new List<Delegate>();
        protected void Add(Delegate d) { if (d != null) listeners.Add(d); }
        /// <summary>
        /// Only the last equal listener is removed in this stub, unlike Unity, whose RemoveListener
        /// drops every runtime listener with the same target and method.
        /// </summary>
        protected void Remove(Delegate d) { int i = listeners.LastIndexOf(d); if (i >= 0) listeners.RemoveAt(i); }
        // As in Unity, a listener whose target object has been destroyed is skipped.
        protected IEnumerable<T> Each<T>() where T : Delegate => listeners.ToList().Where(d => !(d.Target is Object o) || o != null).Cast<T>();
        public void RemoveAllListeners() => listeners.Clear();
        // Persistent calls, as an asset's inspector holds them: a target object's method by name, with the event's arguments or one fixed argument.
        internal sealed class Call { public Object target; public string method; public bool hasArg; public object arg; }
        internal readonly List<Call> persistent = new List<Call>();
        public int GetPersistentEventCount() => persistent.Count;
        public string GetPersistentMethodName(int index) => persistent[index].method;
        protected void InvokePersistent(params object[] args)
        {
            foreach (var c in persistent.ToList())
            {
                if (c.target == null) continue;
                var m = c.target.GetType().GetMethods(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public).FirstOrDefault(x => x.Name == c.method
                    && x.GetParameters().Length == (c.hasArg ? 1 : args.Length) || x.Name == c.method && x.GetParameters().Length == 0);
                if (m == null) { Debug.LogError($"Persistent call {c.target.GetType().Name}.{c.method} not found"); continue; }
                var p = m.GetParameters().Length == 0 ? null : c.hasArg ? new[] { c.arg } : args;
                Safe(() => { try { m.Invoke(c.target, p); } catch (System.Reflection.TargetInvocationException e) { throw e.InnerException; } });
            }
        }
        internal int ListenerCount => listeners.Count;
        // A listener's exception is logged and the remaining listeners still run, as in Unity.
        protected static void Safe(Action a) { try { a(); } catch (Exception e) { Debug.LogException(e); if (Engine.RethrowExceptions) throw; } }
    }
    [Serializable]
    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) => Add(call);
        public void RemoveListener(UnityAction call) => Remove(call);
        public void Invoke() { InvokePersistent();  foreach (var l in Each<UnityAction>()) Safe(() => l()); }
    }
    [Serializable]
    public class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call) => Add(call);
        public void RemoveListener(UnityAction<T0> call) => Remove(call);
        public void Invoke(T0 a0) { InvokePersistent(a0);  foreach (var l in Each<UnityAction<T0>>()) Safe(() => l(a0)); }
    }
    [Serializable]
    public class UnityEvent<T0, T1> : UnityEventBase
    {
        public void AddListener(UnityAction<T0, T1> call) => Add(call);
        public void RemoveListener(UnityAction<T0, T1> call) => Remove(call);
        public void Invoke(T0 a0, T1 a1) { InvokePersistent(a0, a1);  foreach (var l in Each<UnityAction<T0, T1>>()) Safe(() => l(a0, a1)); }
    }
    [Serializable]
    public class UnityEvent<T0, T1, T2> : UnityEventBase
    {
        public void AddListener(UnityAction<T0, T1, T2> call) => Add(call);
        public void RemoveListener(UnityAction<T0, T1, T2> call) => Remove(call);
        public void Invoke(T0 a0, T1 a1, T2 a2) { InvokePersistent(a0, a1, a2);  foreach (var l in Each<UnityAction<T0, T1, T2>>()) Safe(() => l(a0, a1, a2)); }
    }
    [Serializable]
    public class UnityEvent<T0, T1, T2, T3> : UnityEventBase
    {
        public void AddListener(UnityAction<T0, T1, T2, T3> call) => Add(call);
        public void RemoveListener(UnityAction<T0, T1, T2, T3> call) => Remove(call);
        public void Invoke(T0 a0, T1 a1, T2 a2, T3 a3) { InvokePersistent(a0, a1, a2, a3);  foreach (var l in Each<UnityAction<T0, T1, T2, T3>>()) Safe(() => l(a0, a1, a2, a3)); }
    }
}
