// Stands in for UnityEngine.SceneManagement and AsyncOperation: scenes come from builders the host registers by name and build index.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public class AsyncOperation : YieldInstruction
    {
        internal static readonly List<AsyncOperation> running = new List<AsyncOperation>();
        internal Func<AsyncOperation, bool> step;   // called once per frame; true when finished
        public bool isDone { get; private set; }
        public float progress { get; internal set; }
        public bool allowSceneActivation { get; set; } = true;
        /// <summary>
        /// The stub stores this value but never reads it, where Unity uses it to order queued async
        /// operations.
        /// </summary>
        public int priority { get; set; }
        /// <summary>
        /// A handler added after completion never runs here, while Unity calls it at once.
        /// </summary>
        public event Action<AsyncOperation> completed;
        internal void Complete()
        {
            if (isDone) return;
            progress = 1; isDone = true; running.Remove(this);
            completed?.Invoke(this);
        }
        internal void CompleteNextFrame() { step = _ => true; running.Add(this); }
        internal static void TickAll()
        {
            foreach (var op in running.ToList())
                if (!op.isDone && op.step(op)) op.Complete();
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }
    public enum UnloadSceneOptions { None, UnloadAllEmbeddedSceneObjects }

    public struct Scene : IEquatable<Scene>
    {
        internal readonly Engine.SceneData d;
        internal Scene(Engine.SceneData data) { d = data; }
        public string name => d?.name;
        public string path => d?.path;
        public int buildIndex => d?.buildIndex ?? -1;
        public int handle => d?.handle ?? 0;
        public bool isLoaded => d != null && d.loaded;
        public bool isDirty => false;
        public int rootCount => GetRootGameObjects().Length;
        public bool IsValid() => d != null && d.valid;
        public GameObject[] GetRootGameObjects() => d == null ? new GameObject[0] : Engine.Roots(d).ToArray();
        public void GetRootGameObjects(List<GameObject> roots) { roots.Clear(); roots.AddRange(GetRootGameObjects()); }
        public static bool operator ==(Scene a, Scene b) => a.d == b.d;
        public static bool operator !=(Scene a, Scene b) => a.d != b.d;
        public bool Equals(Scene o) => d == o.d;
        public override bool Equals(object o) => o is Scene s && Equals(s);
        public override int GetHashCode() => handle;
        public override string ToString() => name;
    }

    public static class SceneManager
    {
        sealed class Entry { public string name; public int index; public Action build; }
        static readonly List<Entry> entries = new List<Entry>();
        static readonly List<Engine.SceneData> loaded = new List<Engine.SceneData>();
        static int handles;
        static Engine.SceneData active, ddol;

        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        public static event Action<Scene> sceneUnloaded;
        public static event Action<Scene, Scene> activeSceneChanged;

        static SceneManager() => ResetAll();
        internal static void ResetAll()
        {
            foreach (var s in loaded) s.valid = s.loaded = false;
            entries.Clear(); loaded.Clear(); AsyncOperation.running.Clear();
            sceneLoaded = null; sceneUnloaded = null; activeSceneChanged = null;
            ddol = new Engine.SceneData { name = "DontDestroyOnLoad", handle = ++handles, loaded = true };
            active = new Engine.SceneData { name = "Untitled", path = "", handle = ++handles, loaded = true };
            loaded.Add(active);
        }
        internal static Engine.SceneData ActiveData => active;
        internal static Engine.SceneData DdolData => ddol;

        /// <summary>Host/test: the builder creates the scene's root objects (buildIndex -1: loadable by name only).</summary>
        public static void RegisterScene(string name, int buildIndex, Action build)
        {
            entries.RemoveAll(e => e.name == name || (buildIndex >= 0 && e.index == buildIndex));
            entries.Add(new Entry { name = name, index = buildIndex, build = build });
        }
        public static void RegisterScene(string name, Action build) => RegisterScene(name, -1, build);

        public static int sceneCount => loaded.Count;
        public static int sceneCountInBuildSettings => entries.Count(e => e.index >= 0);
        public static Scene GetActiveScene() => new Scene(active);
        public static Scene GetSceneAt(int index) => new Scene(loaded[index]);
        public static Scene GetSceneByName(string name) => new Scene(loaded.FirstOrDefault(s => s.name == name || s.path == name));
        public static Scene GetSceneByBuildIndex(int buildIndex) => new Scene(loaded.FirstOrDefault(s => s.buildIndex == buildIndex));
        public static bool SetActiveScene(Scene scene)
        {
            if (!scene.isLoaded) return false;
            var old = active; active = scene.d;
            if (old != active) activeSceneChanged?.Invoke(new Scene(old), scene);
            return true;
        }
        /// <summary>
        /// A child object is silently left where it is, where Unity rejects it with an error.
        /// </summary>
        public static void MoveGameObjectToScene(GameObject go, Scene scene) { if (go.transform.parent == null && scene.isLoaded) go.sceneData = scene.d; }

        static Entry Find(string name) => entries.FirstOrDefault(e => e.name == name) ?? entries.FirstOrDefault(e => name != null && name.EndsWith("/" + e.name + ".unity"));
        static Entry Find(int index) => entries.FirstOrDefault(e => e.index == index && index >= 0);
        static Entry Missing(object id)
        {
            Debug.LogError($"Scene '{id}' couldn't be loaded because it has not been added to the build settings or the AssetBundle has not been loaded.");
            return null;
        }

        public static void LoadScene(string sceneName) => LoadScene(sceneName, LoadSceneMode.Single);
        public static void LoadScene(int sceneBuildIndex) => LoadScene(sceneBuildIndex, LoadSceneMode.Single);
        public static void LoadScene(string sceneName, LoadSceneMode mode) => Load(Find(sceneName) ?? Missing(sceneName), mode);
        public static void LoadScene(int sceneBuildIndex, LoadSceneMode mode) => Load(Find(sceneBuildIndex) ?? Missing(sceneBuildIndex), mode);
        // Inside a frame the load happens at the start of the next frame, as in Unity; from host code it happens at once.
        static void Load(Entry e, LoadSceneMode mode)
        {
            if (e == null) return;
            if (Engine.InFrame) Engine.frameStartActions.Add(() => DoLoad(e, mode));
            else DoLoad(e, mode);
        }

        public static AsyncOperation LoadSceneAsync(string sceneName) => LoadSceneAsync(sceneName, LoadSceneMode.Single);
        public static AsyncOperation LoadSceneAsync(int sceneBuildIndex) => LoadSceneAsync(sceneBuildIndex, LoadSceneMode.Single);
        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode) => LoadAsync(Find(sceneName) ?? Missing(sceneName), mode);
        public static AsyncOperation LoadSceneAsync(int sceneBuildIndex, LoadSceneMode mode) => LoadAsync(Find(sceneBuildIndex) ?? Missing(sceneBuildIndex), mode);
        // Progress climbs to 0.9 over two frames, then the scene is built once allowSceneActivation is true.
        static AsyncOperation LoadAsync(Entry e, LoadSceneMode mode)
        {
            if (e == null) return null;
            var op = new AsyncOperation();
            op.step = o =>
            {
                if (o.progress < 0.9f) { o.progress = Math.Min(0.9f, o.progress + 0.45f); return false; }
                if (!o.allowSceneActivation) return false;
                DoLoad(e, mode);
                return true;
            };
            AsyncOperation.running.Add(op);
            return op;
        }

        static void DoLoad(Entry e, LoadSceneMode mode)
        {
            var old = active;
            if (mode == LoadSceneMode.Single) foreach (var s in loaded.ToList()) Unload(s);
            // The path always places the scene under Assets/Scenes, where Unity gives the scene
            // asset's real path.
            var scene = new Engine.SceneData { name = e.name, path = "Assets/Scenes/" + e.name + ".unity", buildIndex = e.index, handle = ++handles };
            loaded.Add(scene);
            var prev = Engine.building; Engine.building = scene;
            var scope = Engine.BeginScope();
            bool built = false;
            try
            {
                e.build?.Invoke();
                foreach (var root in Engine.Roots(scene).ToList()) Engine.FillReferences(root);
                built = true;
            }
            finally { Engine.building = prev; scene.loaded = true; if (!built) Engine.EndScope(scope); }
            if (mode == LoadSceneMode.Single || active == null || !active.loaded) active = scene;
            Engine.EndScope(scope);
            if (active != old) activeSceneChanged?.Invoke(new Scene(old), new Scene(active));
            sceneLoaded?.Invoke(new Scene(scene), mode);
        }

        static void Unload(Engine.SceneData s)
        {
            if (!loaded.Contains(s)) return;
            foreach (var root in Engine.Roots(s).ToList()) Engine.DestroyNow(root);
            loaded.Remove(s); s.loaded = false; s.valid = false;
            if (active == s) active = loaded.FirstOrDefault();
            sceneUnloaded?.Invoke(new Scene(s));
        }

        public static AsyncOperation UnloadSceneAsync(string sceneName) => UnloadAsync(GetSceneByName(sceneName));
        public static AsyncOperation UnloadSceneAsync(int sceneBuildIndex) => UnloadAsync(GetSceneByBuildIndex(sceneBuildIndex));
        public static AsyncOperation UnloadSceneAsync(Scene scene) => UnloadAsync(scene);
        /// <summary>
        /// The options argument is ignored here, unlike Unity.
        /// </summary>
        public static AsyncOperation UnloadSceneAsync(Scene scene, UnloadSceneOptions options) => UnloadAsync(scene);
        static AsyncOperation UnloadAsync(Scene scene)
        {
            if (!scene.isLoaded || loaded.Count <= 1) { Debug.LogError("Unloading the last loaded scene or an invalid scene is not supported."); return null; }
            var op = new AsyncOperation { step = _ => { Unload(scene.d); return true; } };
            AsyncOperation.running.Add(op);
            return op;
        }

        internal static void Tick() => AsyncOperation.TickAll();
    }
}
