// Stands in for the Unity player loop: object registry, messages (Awake/OnEnable/Start/Update/...), coroutines, Invoke, Destroy, Instantiate, the frame call and filling of inspector references.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;

namespace UnityEngine
{
    public static class Engine
    {
        internal sealed class SceneData { public string name, path; public int buildIndex = -1, handle; public bool loaded, valid = true; }
        internal sealed class Invocation { public string method; public float at, repeat; }

        /// <summary>Game time added by each RunFrame (scaled by Time.timeScale).</summary>
        public static float FrameStep = 1f / 60f;
        /// <summary>When true, an exception thrown by a game message/coroutine is rethrown after being logged (tests).</summary>
        public static bool RethrowExceptions;
        public static bool InFrame { get; private set; }

        static readonly List<GameObject> all = new List<GameObject>();
        static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        static readonly List<Coroutine> routines = new List<Coroutine>();
        static readonly List<Object> pendingDestroy = new List<Object>();
        static readonly List<(Object obj, float at)> timedDestroy = new List<(Object, float)>();
        static readonly List<List<MonoBehaviour>> awakeScopes = new List<List<MonoBehaviour>>();
        static readonly HashSet<MonoBehaviour> pendingWake = new HashSet<MonoBehaviour>();
        internal static readonly List<Action> frameStartActions = new List<Action>();
        internal static SceneData building;
        internal static int assetMode;

        // ---------- frame loop ----------
        public static void RunFrames(int count) { for (int i = 0; i < count; i++) RunFrame(); }
        /// <summary>Runs frames until the condition holds; returns false if it didn't within maxFrames.</summary>
        public static bool RunUntil(Func<bool> condition, int maxFrames = 10000)
        {
            for (int i = 0; i < maxFrames; i++) { if (condition()) return true; RunFrame(); }
            return condition();
        }
        public static void RunSeconds(float seconds) { float end = Time.time + seconds; while (Time.time < end - 1e-6f) RunFrame(); }

        public static void RunFrame()
        {
            if (InFrame) throw new InvalidOperationException("Engine.RunFrame called from inside a frame");
            InFrame = true;
            try
            {
                Time.Advance(FrameStep);
                var starts = frameStartActions.ToList(); frameStartActions.Clear();
                foreach (var a in starts) a();
                SceneManagement.SceneManager.Tick();
                // This frame calls no FixedUpdate and steps no physics, unlike Unity, which calls
                // FixedUpdate on a fixed timestep before Update; the only per-frame messages here
                // are Start, Update and LateUpdate.
                foreach (var mb in behaviours.ToList())
                    if (!mb.started && mb.enableCalled && Alive(mb)) { mb.started = true; Call(mb, "Start"); }
                foreach (var mb in behaviours.ToList())
                    if (mb.started && Running(mb)) Call(mb, "Update");
                foreach (var mb in behaviours.ToList()) RunInvokes(mb);
                foreach (var co in routines.ToList())
                    if (!co.done && !co.endOfFrame && Ready(co)) Step(co);
                foreach (var mb in behaviours.ToList())
                    if (mb.started && Running(mb)) Call(mb, "LateUpdate");
                foreach (var co in routines.ToList())
                    if (!co.done && co.endOfFrame) { co.endOfFrame = false; Step(co); }
                ProcessDestroys();
                Input.EndFrame();
            }
            finally { InFrame = false; }
        }

        static bool Alive(Object o) => !ReferenceEquals(o, null) && !o.destroyed;
        static bool Running(MonoBehaviour mb) => Alive(mb) && mb.enabledFlag && mb.go.activeInHierarchy;

        /// <summary>Destroys every object and scene, clears scene builders, time and input: a clean engine for the next test.</summary>
        public static void Reset()
        {
            foreach (var g in all) { g.destroyed = true; foreach (var c in g.comps) c.destroyed = true; }
            all.Clear(); behaviours.Clear(); routines.Clear(); pendingDestroy.Clear(); timedDestroy.Clear();
            awakeScopes.Clear(); pendingWake.Clear(); frameStartActions.Clear(); building = null; assetMode = 0;
            SceneManagement.SceneManager.ResetAll();
            Time.ResetAll(); Input.ResetAll(); Resources.ClearCache(); Application.ResetAll(); AssetBundle.ResetAll(); Random.InitState(0);
        }

        /// <summary>Same as SceneManager.RegisterScene: the builder creates the scene's root objects when it loads.</summary>
        public static void RegisterScene(string name, int buildIndex, Action build) => SceneManagement.SceneManager.RegisterScene(name, buildIndex, build);

        // ---------- registry ----------
        internal static void Register(GameObject g)
        {
            all.Add(g);
            if (assetMode > 0) g.isAsset = true;
            else g.sceneData = building ?? SceneManagement.SceneManager.ActiveData;
        }
        internal static IEnumerable<GameObject> LiveObjects() => all.Where(g => !g.destroyed && !g.isAsset);
        internal static SceneData SceneOf(GameObject g) => g.isAsset ? null : g.tr.root.go.sceneData;
        internal static IEnumerable<GameObject> Roots(SceneData s) => LiveObjects().Where(g => g.tr.parentT == null && g.sceneData == s);
        internal static int RootIndex(GameObject g) => Roots(g.sceneData).ToList().IndexOf(g);
        internal static IEnumerable<Transform> Subtree(Transform t)
        {
            if (t.destroyed) yield break;
            yield return t;
            foreach (var c in t.children.ToList()) foreach (var d in Subtree(c)) yield return d;
        }
        internal static IEnumerable<Component> InChildren(GameObject g, Type type, bool inactive) =>
            Subtree(g.tr).Where(t => inactive || t.go.activeInHierarchy).SelectMany(t => t.go.comps).Where(c => !c.destroyed && type.IsInstanceOfType(c));
        internal static IEnumerable<Component> InParent(GameObject g, Type type, bool inactive)
        {
            for (var t = g.tr; t != null; t = t.parentT)
                if (inactive || t.go.activeInHierarchy)
                    foreach (var c in t.go.comps) if (!c.destroyed && type.IsInstanceOfType(c)) yield return c;
        }
        internal static IEnumerable<Object> FindObjects(Type type, bool inactive)
        {
            if (type == typeof(GameObject)) return LiveObjects().Where(g => inactive || g.activeInHierarchy);
            if (typeof(Component).IsAssignableFrom(type) || type.IsInterface || type == typeof(Object))
                return LiveObjects().Where(g => inactive || g.activeInHierarchy).SelectMany(g => g.comps).Where(c => !c.destroyed && type.IsInstanceOfType(c));
            return Resources.Cached().Where(o => !o.destroyed && type.IsInstanceOfType(o));
        }
        static readonly Dictionary<string, Type> typeCache = new Dictionary<string, Type>();
        // By full name, else by short name, over all loaded assemblies.
        internal static Type FindType(string name)
        {
            if (name == null) return null;
            if (typeCache.TryGetValue(name, out var t) && t != null) return t;
            var types = AppDomain.CurrentDomain.GetAssemblies().SelectMany(a => { try { return a.GetTypes(); } catch (ReflectionTypeLoadException e) { return e.Types.Where(x => x != null); } }).ToList();
            return typeCache[name] = types.FirstOrDefault(x => x.FullName == name) ?? types.FirstOrDefault(x => x.Name == name);
        }

        internal static void DontDestroyOnLoad(Object target)
        {
            var g = target as GameObject ?? (target as Component)?.go;
            if (!Alive(g)) return;
            if (g.tr.parentT != null) { Debug.LogWarning("DontDestroyOnLoad only works for root GameObjects or components on root GameObjects."); return; }
            g.sceneData = SceneManagement.SceneManager.DdolData;
        }

        // ---------- components and messages ----------
        internal static Component AddComponent(GameObject g, Type type)
        {
            if (type == null || !typeof(Component).IsAssignableFrom(type) || type.IsAbstract)
            { Debug.LogError($"AddComponent asking for invalid type '{type}'"); return null; }
            if (typeof(Transform).IsAssignableFrom(type)) return type.IsInstanceOfType(g.tr) ? g.tr : ReplaceTransform(g, type);
            foreach (RequireComponent r in type.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (var t in new[] { r.m_Type0, r.m_Type1, r.m_Type2 })
                    if (t != null && !t.IsAbstract && g.GetComponent(t) == null) AddComponent(g, t);
            var c = (Component)Activator.CreateInstance(type, true);
            Attach(g, c);
            if (c is MonoBehaviour mb) Created(mb);
            return c;
        }
        static void Attach(GameObject g, Component c)
        {
            c.go = g; g.comps.Add(c);
            if (c is MonoBehaviour mb) behaviours.Add(mb);
            c.OnAttached();
        }
        static Transform ReplaceTransform(GameObject g, Type type)
        {
            var old = g.tr; var t = (Transform)Activator.CreateInstance(type, true);
            t.go = g; t.CopyFrom(old); t.parentT = old.parentT;
            if (old.parentT != null) old.parentT.children[old.parentT.children.IndexOf(old)] = t;
            foreach (var ch in old.children) { ch.parentT = t; t.children.Add(ch); }
            g.comps[g.comps.IndexOf(old)] = t; g.tr = t; old.destroyed = true;
            return t;
        }
        static void Created(MonoBehaviour mb)
        {
            if (awakeScopes.Count > 0) { awakeScopes[^1].Add(mb); pendingWake.Add(mb); }
            else if (mb.go.activeInHierarchy) Wake(mb);
        }
        internal static List<MonoBehaviour> BeginScope() { var l = new List<MonoBehaviour>(); awakeScopes.Add(l); return l; }
        internal static void EndScope(List<MonoBehaviour> scope)
        {
            awakeScopes.Remove(scope);
            if (awakeScopes.Count > 0) { awakeScopes[^1].AddRange(scope); return; }   // an enclosing scene build wakes them
            foreach (var mb in scope) pendingWake.Remove(mb);
            foreach (var mb in scope) if (Alive(mb) && mb.go.activeInHierarchy) Wake(mb);
        }
        static void Wake(MonoBehaviour mb)
        {
            if (!mb.awoken) { mb.awoken = true; Call(mb, "Awake"); }
            if (mb.enabledFlag && !mb.enableCalled && Alive(mb) && mb.go.activeInHierarchy) { mb.enableCalled = true; Call(mb, "OnEnable"); }
        }
        static void Sleep(MonoBehaviour mb)
        {
            if (mb.enableCalled) { mb.enableCalled = false; Call(mb, "OnDisable"); }
        }
        internal static void ActivityChanged(GameObject g, bool was)
        {
            bool now = g.activeInHierarchy;
            if (was == now) return;
            foreach (var t in Subtree(g.tr).ToList())
                foreach (var mb in t.go.comps.OfType<MonoBehaviour>().ToList())
                {
                    if (pendingWake.Contains(mb) || !Alive(mb)) continue;
                    if (now) { if (t.go.activeInHierarchy) Wake(mb); }
                    else { Sleep(mb); StopCoroutines(mb, c => true); }
                }
        }
        internal static void EnabledChanged(Behaviour b)
        {
            if (!(b is MonoBehaviour mb) || pendingWake.Contains(mb) || !Alive(mb) || !mb.go.activeInHierarchy) return;
            if (mb.enabledFlag) Wake(mb); else Sleep(mb);
        }

        static readonly Dictionary<(Type, string, int), MethodInfo> methodCache = new Dictionary<(Type, string, int), MethodInfo>();
        internal static MethodInfo FindMethod(Type type, string name, int argc)
        {
            if (methodCache.TryGetValue((type, name, argc), out var m)) return m;
            for (var k = type; m == null && k != null && k != typeof(MonoBehaviour) && k != typeof(ScriptableObject) && k != typeof(object); k = k.BaseType)
                m = k.GetMethods(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    .FirstOrDefault(x => x.Name == name && !x.IsGenericMethodDefinition && x.GetParameters().Length == argc);
            return methodCache[(type, name, argc)] = m;
        }
        internal static void Call(MonoBehaviour mb, string message) { var m = FindMethod(mb.GetType(), message, 0); if (m != null) Invoke(mb, m, null); }
        internal static void CallScriptable(ScriptableObject so, string message) { var m = FindMethod(so.GetType(), message, 0); if (m != null) Invoke(so, m, null); }
        static void Invoke(Object target, MethodInfo m, object[] args)
        {
            try
            {
                var r = m.Invoke(target, args);
                if (r is IEnumerator e && target is MonoBehaviour mb && Alive(mb) && mb.go.activeInHierarchy) StartCoroutine(mb, e, m.Name);
            }
            catch (TargetInvocationException ex) { Report(ex.InnerException); }
            catch (ArgumentException ex) { Report(ex); }
        }
        static void Report(Exception e)
        {
            Debug.LogException(e);
            if (RethrowExceptions) ExceptionDispatchInfo.Capture(e).Throw();
        }
        internal static void SendMessage(GameObject g, string name, object value, bool hasValue, SendMessageOptions options)
        {
            bool any = false;
            if (!g.activeInHierarchy) return;
            foreach (var mb in g.comps.OfType<MonoBehaviour>().ToList())
            {
                if (!Alive(mb)) continue;
                var m1 = FindMethod(mb.GetType(), name, 1); var m0 = FindMethod(mb.GetType(), name, 0);
                var m = hasValue ? m1 ?? m0 : m0 ?? m1;
                if (m == null) continue;
                any = true;
                Invoke(mb, m, m.GetParameters().Length == 1 ? new[] { value } : null);
            }
            if (!any && options == SendMessageOptions.RequireReceiver) Debug.LogError($"SendMessage {name} has no receiver!");
        }

        // ---------- coroutines and Invoke ----------
        internal static Coroutine StartCoroutine(MonoBehaviour mb, IEnumerator routine, string methodName)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (!Alive(mb) || !mb.go.activeInHierarchy)
            { Debug.LogError($"Coroutine couldn't be started because the the game object '{mb?.name}' is inactive!"); return null; }
            var co = new Coroutine { owner = mb, root = routine, methodName = methodName };
            co.stack.Push(routine);
            mb.routines.Add(co); routines.Add(co);
            Step(co);
            return co;
        }
        static bool Ready(Coroutine co) => co.waitFor switch
        {
            Coroutine c => c.done,
            AsyncOperation op => op.isDone,
            WaitForSeconds _ => Time.frameCount > co.yieldFrame && Time.time >= co.resumeAt - 1e-5f,
            _ => Time.frameCount >= co.resumeAt,
        };
        static void Step(Coroutine co)
        {
            co.waitFor = null;
            while (!co.done)
            {
                var top = co.stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Finish(co); Report(e); return; }
                if (co.done) return;
                if (!more) { co.stack.Pop(); if (co.stack.Count == 0) Finish(co, true); continue; }
                switch (top.Current)
                {
                    case WaitForSeconds w: co.waitFor = w; co.resumeAt = Time.time + w.seconds; co.yieldFrame = Time.frameCount; return;
                    case WaitForEndOfFrame _: co.endOfFrame = true; return;
                    case IEnumerator e: co.stack.Push(e); continue;
                    case Coroutine c: co.waitFor = c; return;
                    case AsyncOperation op: co.waitFor = op; return;
                    default: co.resumeAt = Time.frameCount + 1; return;
                }
            }
        }
        static void Finish(Coroutine co, bool completed = false)
        {
            co.done = true; co.owner.routines.Remove(co); routines.Remove(co);
            if (completed) foreach (var w in routines.Where(w => w.waitFor == co).ToList()) if (!w.done) Step(w);
        }
        internal static void StopCoroutines(MonoBehaviour mb, Func<Coroutine, bool> which) { foreach (var co in mb.routines.Where(which).ToList()) Finish(co); }

        internal static void AddInvoke(MonoBehaviour mb, string method, float time, float repeat) =>
            mb.invokes.Add(new Invocation { method = method, at = Time.time + time, repeat = repeat });
        static void RunInvokes(MonoBehaviour mb)
        {
            foreach (var inv in mb.invokes.OrderBy(i => i.at).ToList())
            {
                if (!Alive(mb) || !mb.invokes.Contains(inv) || Time.time < inv.at - 1e-5f) continue;
                if (inv.repeat > 0) inv.at += inv.repeat; else mb.invokes.Remove(inv);
                var m = FindMethod(mb.GetType(), inv.method, 0);
                if (m == null) Debug.LogError($"Trying to Invoke method: {mb.GetType().Name}.{inv.method} couldn't be called.");
                else Invoke(mb, m, null);
            }
        }

        // ---------- destroy ----------
        internal static void Destroy(Object obj, float t)
        {
            if (!Alive(obj)) return;
            if (t > 0) timedDestroy.Add((obj, Time.time + t));
            else if (!pendingDestroy.Contains(obj)) pendingDestroy.Add(obj);
        }
        static void ProcessDestroys()
        {
            foreach (var d in timedDestroy.Where(d => Time.time >= d.at - 1e-5f).ToList()) { timedDestroy.Remove(d); Destroy(d.obj, 0); }
            while (pendingDestroy.Count > 0)
            {
                var list = pendingDestroy.ToList(); pendingDestroy.Clear();
                foreach (var o in list) DestroyNow(o);
            }
        }
        internal static void DestroyNow(Object obj)
        {
            if (!Alive(obj)) return;
            switch (obj)
            {
                case GameObject g:
                    var gos = Subtree(g.tr).Select(t => t.go).ToList();
                    foreach (var x in gos) foreach (var mb in x.comps.OfType<MonoBehaviour>().ToList()) if (Alive(mb)) Sleep(mb);
                    foreach (var x in gos) foreach (var mb in x.comps.OfType<MonoBehaviour>().ToList()) if (Alive(mb) && mb.awoken) Call(mb, "OnDestroy");
                    foreach (var x in gos) { foreach (var c in x.comps) Kill(c); x.destroyed = true; }
                    g.tr.parentT?.children.Remove(g.tr);
                    all.RemoveAll(x => x.destroyed);
                    break;
                case Transform _: Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead."); break;
                case Component c:
                    if (c is MonoBehaviour m) { Sleep(m); if (m.awoken) Call(m, "OnDestroy"); }
                    Kill(c); c.go.comps.RemoveAll(x => ReferenceEquals(x, c));
                    break;
                case ScriptableObject so: CallScriptable(so, "OnDisable"); CallScriptable(so, "OnDestroy"); so.destroyed = true; break;
                default: obj.destroyed = true; break;
            }
        }
        static void Kill(Component c)
        {
            c.destroyed = true;
            if (c is MonoBehaviour mb) { StopCoroutines(mb, x => true); mb.invokes.Clear(); behaviours.RemoveAll(x => ReferenceEquals(x, mb)); pendingWake.Remove(mb); }
        }

        // ---------- instantiate ----------
        internal static Object Instantiate(Object original, Transform parent, bool worldStays, (Vector3 pos, Quaternion rot)? pose)
        {
            if (!Alive(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            if (original is ScriptableObject so)
            {
                var copy = (ScriptableObject)Activator.CreateInstance(so.GetType(), true);
                CopyFields(so, copy, new Dictionary<Object, Object>());
                copy.objName = so.objName + "(Clone)";
                CallScriptable(copy, "Awake"); CallScriptable(copy, "OnEnable");
                return copy;
            }
            var srcGo = original as GameObject ?? (original as Component)?.go;
            if (srcGo == null) { var o = original.CloneShallow(); o.objName = original.objName + "(Clone)"; return o; }
            var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            var scope = BeginScope();
            int savedAsset = assetMode; assetMode = 0;
            GameObject root;
            try
            {
                root = CloneGo(srcGo, null, map);
                foreach (var kv in map.ToList())
                    if (kv.Key is Component c && !(c is Transform))
                    {
                        (c as ISerializationCallbackReceiver)?.OnBeforeSerialize();
                        CopyFields(c, kv.Value, map);
                        (kv.Value as ISerializationCallbackReceiver)?.OnAfterDeserialize();
                    }
                root.objName = srcGo.objName + "(Clone)";
                if (parent != null) root.tr.SetParent(parent, false);
                if (pose != null) { root.tr.position = pose.Value.pos; root.tr.rotation = pose.Value.rot; }
                else if (worldStays && parent != null && !srcGo.isAsset) { root.tr.position = srcGo.tr.position; root.tr.rotation = srcGo.tr.rotation; }
            }
            finally { assetMode = savedAsset; EndScope(scope); }
            return map[original];
        }
        static GameObject CloneGo(GameObject src, GameObject parent, Dictionary<Object, Object> map)
        {
            var g = new GameObject(src.objName) { tag = src.tag, layer = src.layer, hideFlags = src.hideFlags };
            g.activeSelfFlag = src.activeSelfFlag;
            map[src] = g;
            if (src.tr.GetType() != typeof(Transform)) ReplaceTransform(g, src.tr.GetType());
            g.tr.CopyFrom(src.tr); map[src.tr] = g.tr;
            if (parent != null) { g.tr.parentT = parent.tr; parent.tr.children.Add(g.tr); g.sceneData = null; }
            foreach (var c in src.comps.ToList())
            {
                if (c is Transform || c.destroyed) continue;
                var n = (Component)Activator.CreateInstance(c.GetType(), true);
                if (c is Behaviour b) ((Behaviour)n).enabledFlag = b.enabledFlag;
                map[c] = n;
                Attach(g, n);
                if (n is MonoBehaviour mb) Created(mb);
            }
            foreach (var ch in src.tr.children.ToList()) if (!ch.destroyed) CloneGo(ch.go, g, map);
            return g;
        }

        // ---------- serialized fields ----------
        // The stand-ins' own assembly (when the game is compiled into it, as in a single-assembly check, nothing counts as a stand-in).
        static readonly Assembly engineAsm = typeof(Object).Assembly.GetName().Name == "Stubs" ? typeof(Object).Assembly : null;
        static readonly Dictionary<Type, FieldInfo[]> fieldCache = new Dictionary<Type, FieldInfo[]>();
        static readonly Type[] baseTypes = { typeof(Object), typeof(Component), typeof(Behaviour), typeof(MonoBehaviour), typeof(ScriptableObject), typeof(Transform), typeof(object), typeof(ValueType) };

        /// <summary>The fields Unity would serialize: public or [SerializeField], non-static, not readonly or [NonSerialized], of a serializable type.
        /// Types of the stand-in assembly copy all their instance fields.</summary>
        internal static FieldInfo[] SerializedFields(Type type)
        {
            if (fieldCache.TryGetValue(type, out var fs)) return fs;
            var list = new List<FieldInfo>();
            for (var k = type; k != null && !baseTypes.Contains(k); k = k.BaseType)
                foreach (var f in k.GetFields(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    if (f.IsLiteral) continue;
                    if (k.Assembly == engineAsm) { list.Add(f); continue; }
                    if (f.IsInitOnly || f.IsDefined(typeof(NonSerializedAttribute))) continue;
                    if ((f.IsPublic || f.IsDefined(typeof(SerializeField))) && Serializable(f.FieldType, true)) list.Add(f);
                }
            return fieldCache[type] = list.ToArray();
        }
#pragma warning disable SYSLIB0050
        internal static bool Serializable(Type t, bool allowCollections)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t)) return true;
            if (t.IsArray) return allowCollections && t.GetArrayRank() == 1 && Serializable(t.GetElementType(), false);
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return allowCollections && Serializable(t.GetGenericArguments()[0], false);
            if (t.Assembly == engineAsm) return t.IsValueType || (t.Attributes & TypeAttributes.Serializable) != 0 || typeof(Events.UnityEventBase).IsAssignableFrom(t);
            return (t.Attributes & TypeAttributes.Serializable) != 0 && !t.IsAbstract && !t.IsInterface && t.Assembly != typeof(object).Assembly && !typeof(Delegate).IsAssignableFrom(t);
        }
#pragma warning restore SYSLIB0050
        static void CopyFields(object src, object dst, Dictionary<Object, Object> map, int depth = 0)
        {
            foreach (var f in SerializedFields(src.GetType())) f.SetValue(dst, CopyValue(f.GetValue(src), map, depth));
        }
        static object CopyValue(object v, Dictionary<Object, Object> map, int depth)
        {
            // A null field value stays null in the clone, unlike Unity, where the serialization
            // behind Instantiate gives a null serialized array or list field an empty one and a
            // null [Serializable] class field a new instance.
            if (v == null) return null;
            if (v is Object o) return map.TryGetValue(o, out var m) ? m : o;
            var t = v.GetType();
            if (t.IsPrimitive || t.IsEnum || v is string || v is decimal) return v;
            if (v is Events.UnityEventBase ev)
            {
                var evCopy = (Events.UnityEventBase)Activator.CreateInstance(t, true);
                foreach (var c in ev.persistent)
                    evCopy.persistent.Add(new Events.UnityEventBase.Call { target = c.target != null && map.TryGetValue(c.target, out var mt) ? mt : c.target, method = c.method, hasArg = c.hasArg, arg = c.arg });
                return evCopy;
            }
            if (depth > 10) return t.IsValueType ? v : null;
            if (v is Array a)
            {
                var n = Array.CreateInstance(t.GetElementType(), a.Length);
                for (int i = 0; i < a.Length; i++) n.SetValue(CopyValue(a.GetValue(i), map, depth + 1), i);
                return n;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var n = (IList)Activator.CreateInstance(t);
                foreach (var x in (IList)v) n.Add(CopyValue(x, map, depth + 1));
                return n;
            }
            if (t.IsValueType)
            {
                if (t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).All(f => f.FieldType.IsPrimitive || f.FieldType.IsEnum || f.FieldType.IsValueType && f.FieldType.Namespace == "UnityEngine")) return v;
                var box = RuntimeHelpers.GetObjectValue(v);
                CopyFields(v, box, map, depth + 1);
                return box;
            }
            if (!Serializable(t, false)) return v;
            var copy = t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null
                ? Activator.CreateInstance(t, true) : RuntimeHelpers.GetUninitializedObject(t);
            CopyFields(v, copy, map, depth + 1);
            return copy;
        }

        // ---------- filling of inspector references ----------
        /// <summary>Gives every serialized Component/GameObject field still null under root (game types only, not [HideInInspector])
        /// a new child object named after the field, recursively, stopping at a type already being filled higher up.</summary>
        public delegate bool ReferenceHook(Component owner, string field, Type type, out Object value);
        /// <summary>Host hook, asked before a child is made for a null reference: true = handled, the field gets value
        /// (e.g. a prefab asset, or null to leave it empty); false = make the child.</summary>
        public static ReferenceHook ReferenceSource;
        /// <summary>Host: filling also gives null serialized arrays and lists an empty one, as Unity's deserialization does.</summary>
        public static bool FillEmptyCollections;
        public static void FillReferences(GameObject root)
        {
            var path = new List<Type>();
            foreach (var t in Subtree(root.tr).ToList()) foreach (var c in t.go.comps.ToList()) Fill(c, path);
        }
        static void Fill(Component c, List<Type> path)
        {
            if (c.GetType().Assembly == engineAsm || c is Transform || c.destroyed) return;
            path.Add(c.GetType());
            foreach (var f in SerializedFields(c.GetType()))
            {
                var ft = f.FieldType;
                if (FillEmptyCollections && (ft.IsArray || ft.IsGenericType && ft.GetGenericTypeDefinition() == typeof(List<>)) && f.GetValue(c) == null)
                { f.SetValue(c, ft.IsArray ? Array.CreateInstance(ft.GetElementType(), 0) : Activator.CreateInstance(ft)); continue; }
                // A [Serializable] class field is never null once Unity has deserialized it.
                if (FillEmptyCollections && ft.IsClass && ft.IsDefined(typeof(SerializableAttribute), false) && !typeof(Object).IsAssignableFrom(ft)
                    && !typeof(Delegate).IsAssignableFrom(ft) && ft.GetConstructor(Type.EmptyTypes) != null && f.GetValue(c) == null)
                { f.SetValue(c, Activator.CreateInstance(ft)); continue; }
                if (ft != typeof(GameObject) && !typeof(Component).IsAssignableFrom(ft)) continue;
                if (ft.IsAbstract || ft == typeof(Component) || ft == typeof(Behaviour) || ft == typeof(MonoBehaviour) || path.Contains(ft)) continue;
                if (f.IsDefined(typeof(HideInInspector)) || (Object)f.GetValue(c) != null) continue;
                if (ReferenceSource != null && ReferenceSource(c, f.Name, ft, out var given))
                { if (given != null && ft.IsInstanceOfType(given)) f.SetValue(c, given); continue; }
                var child = new GameObject(f.Name);
                if (c.transform is RectTransform) child.AddComponent<RectTransform>();
                child.tr.SetParent(c.transform, false);
                Object value = ft == typeof(GameObject) ? child : typeof(Transform).IsAssignableFrom(ft) ? child.AddComponent(ft) : child.AddComponent(ft);
                f.SetValue(c, value);
                if (value is Component) foreach (var nc in child.comps.ToList()) Fill(nc, path);
            }
            path.RemoveAt(path.Count - 1);
        }
    }
}
