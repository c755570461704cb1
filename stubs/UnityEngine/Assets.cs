// Stands in for UnityEngine's assets: Resources, AssetBundle, TextAsset, textures, sprites, materials, fonts, audio clips, PlayerPrefs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace UnityEngine
{
    public class TextAsset : Object
    {
        readonly byte[] data;
        public TextAsset() : this("") { }
        public TextAsset(string text) { data = Encoding.UTF8.GetBytes(text ?? ""); }
        internal TextAsset(byte[] bytes) { data = bytes; }
        public string text => Encoding.UTF8.GetString(data.Length >= 3 && data[0] == 0xEF && data[1] == 0xBB && data[2] == 0xBF ? data.AsSpan(3) : data);
        public byte[] bytes => data;
        public override string ToString() => text;
    }

    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, ARGBHalf = 2, Default = 7 }
    public class Texture : Object
    {
        public virtual int width { get; set; } = 64;
        public virtual int height { get; set; } = 64;
    }
    public class Texture2D : Texture
    {
        public Texture2D(int width, int height) { this.width = width; this.height = height; }
        /// <summary>
        /// Apply does nothing in this stub; in Unity it uploads the texture's changed pixels to the
        /// GPU.
        /// </summary>
        public void Apply() { }
        public void Apply(bool updateMipmaps) { }
    }
    public class RenderTexture : Texture
    {
        /// <summary>
        /// The depth argument, and the format passed through the other constructor, are dropped
        /// here, while Unity keeps both on the texture.
        /// </summary>
        public RenderTexture(int width, int height, int depth) { this.width = width; this.height = height; }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) : this(width, height, depth) { }
        /// <summary>
        /// Release has no effect in this stub; Unity frees the texture's hardware resources.
        /// </summary>
        public void Release() { }
    }
    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; } = 100;
        public Vector4 border { get; private set; }
        public Bounds bounds => new Bounds(new Vector3(rect.width / 2 - pivot.x, rect.height / 2 - pivot.y) / pixelsPerUnit, new Vector3(rect.width, rect.height) / pixelsPerUnit);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100);
        /// <summary>
        /// extrude and meshType are ignored here; Unity uses them when it builds the sprite's mesh.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude = 0, int meshType = 1, Vector4 border = default)
            => new Sprite { texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), pixelsPerUnit = pixelsPerUnit, border = border, objName = texture?.name ?? "" };
    }
    public class Shader : Object
    {
        /// <summary>
        /// Any name gives a new Shader in this stub, whereas Unity returns null when no shader of
        /// that name exists.
        /// </summary>
        public static Shader Find(string name) => new Shader { objName = name };
    }
    public class ShaderVariantCollection : Object
    {
        /// <summary>
        /// WarmUp does nothing here; Unity prewarms the collection's shader variants.
        /// </summary>
        public void WarmUp() { }
    }
    public class Material : Object
    {
        readonly Dictionary<string, object> props = new Dictionary<string, object>();
        public Shader shader { get; set; }
        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source) { shader = source.shader; foreach (var kv in source.props) props[kv.Key] = kv.Value; objName = source.objName; }
        public Color color { get => props.TryGetValue("_Color", out var v) ? (Color)v : Color.white; set => props["_Color"] = value; }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        T Get<T>(string n) => props.TryGetValue(n, out var v) && v is T t ? t : default;
        /// <summary>
        /// True only for a property already set on this material, where Unity answers by whether
        /// the shader declares it.
        /// </summary>
        public bool HasProperty(string n) => props.ContainsKey(n);
        public void SetTexture(string n, Texture t) => props[n] = t;
        public Texture GetTexture(string n) => Get<Texture>(n);
        public void SetVector(string n, Vector4 v) => props[n] = v;
        public void SetFloat(string n, float f) => props[n] = f;
        public float GetFloat(string n) => Get<float>(n);
        public void SetInt(string n, int i) => props[n] = i;
        public int GetInt(string n) => Get<int>(n);
    }
    public class Font : Object
    {
        public Material material { get; set; }
        public Font() { }
        public Font(string name) { objName = name; }
    }
    public class AudioClip : Object
    {
        /// <summary>
        /// A clip reports one second unless set internally, while Unity reports the length of the
        /// loaded audio.
        /// </summary>
        public float length { get; internal set; } = 1f;
    }

    public class AssetBundleCreateRequest : AsyncOperation { public AssetBundle assetBundle { get; internal set; } }

    // Reads asset files: text → TextAsset; ".json" → ScriptableObject or prefab (format in AssetJson); images, audio, video → blank placeholders.
    internal static class AssetFiles
    {
        static readonly string[] images = { ".png", ".jpg", ".jpeg", ".psd", ".tga", ".gif", ".bmp", ".tif", ".tiff", ".exr" };
        static readonly string[] audio = { ".wav", ".ogg", ".mp3", ".aif", ".aiff", ".flac" };
        static readonly string[] video = { ".mp4", ".webm", ".mov", ".avi" };
        internal static bool IsImage(string f) => images.Contains(Path.GetExtension(f).ToLowerInvariant());
        internal static bool IsAudio(string f) => audio.Contains(Path.GetExtension(f).ToLowerInvariant());
        internal static bool IsVideo(string f) => video.Contains(Path.GetExtension(f).ToLowerInvariant());
        internal static bool IsText(string f) => !IsImage(f) && !IsAudio(f) && !IsVideo(f);

        // Best file for the requested type among files sharing one path-without-extension.
        internal static Object Load(IEnumerable<string> files, Type type)
        {
            foreach (var f in files.OrderBy(x => x, StringComparer.Ordinal))
            {
                var o = LoadFile(f, type);
                if (o != null && type.IsInstanceOfType(o)) return o;
            }
            return null;
        }
        static Object LoadFile(string file, Type type)
        {
            string name = Path.GetFileNameWithoutExtension(file);
            Object o = null;
            // Sprites, textures, audio, video, fonts and materials come back as blank placeholders
            // that ignore the file's contents, unlike Unity, which loads the imported data.
            if (type == typeof(TextAsset)) { if (IsText(file)) o = new TextAsset(File.ReadAllBytes(file)); }
            else if (typeof(Sprite).IsAssignableFrom(type)) o = Sprite.Create(new Texture2D(100, 100) { objName = name }, new Rect(0, 0, 100, 100), new Vector2(0.5f, 0.5f));
            else if (typeof(Texture).IsAssignableFrom(type)) o = new Texture2D(100, 100);
            else if (typeof(AudioClip).IsAssignableFrom(type)) o = new AudioClip();
            else if (typeof(Video.VideoClip).IsAssignableFrom(type)) o = new Video.VideoClip();
            else if (typeof(Font).IsAssignableFrom(type)) o = new Font();
            else if (typeof(Material).IsAssignableFrom(type)) o = new Material((Shader)null);
            else if (type == typeof(Object))
                o = IsImage(file) ? new Texture2D(100, 100) : IsAudio(file) ? new AudioClip() : IsVideo(file) ? new Video.VideoClip()
                    : (Path.GetExtension(file).ToLowerInvariant() == ".json" ? AssetJson.Read(File.ReadAllText(file), type) : null) ?? new TextAsset(File.ReadAllBytes(file));
            else if (Path.GetExtension(file).ToLowerInvariant() == ".json" && (typeof(ScriptableObject).IsAssignableFrom(type) || typeof(GameObject) == type || typeof(Component).IsAssignableFrom(type) || type == typeof(Object)))
                o = AssetJson.Read(File.ReadAllText(file), type);
            if (o != null) o.objName = name;
            if (o is Sprite s) s.texture.objName = name;
            return o;
        }
    }

    public static class Resources
    {
        static string folder;
        /// <summary>Folder that Resources.Load reads; default: "Resources" beside the running assembly.</summary>
        public static string Folder { get => folder ?? Path.Combine(AppContext.BaseDirectory, "Resources"); set { folder = value; ClearCache(); } }
        static Dictionary<string, List<string>> index;
        static readonly Dictionary<(string, Type), Object> cache = new Dictionary<(string, Type), Object>();
        internal static void ClearCache() { index = null; cache.Clear(); }
        internal static IEnumerable<Object> Cached() => cache.Values.Where(v => v != null);
        static string Key(string path) => (path ?? "").Replace('\\', '/').Trim('/').ToLowerInvariant();
        static Dictionary<string, List<string>> Index()
        {
            if (index != null) return index;
            index = new Dictionary<string, List<string>>();
            if (Directory.Exists(Folder))
                foreach (var f in Directory.EnumerateFiles(Folder, "*", SearchOption.AllDirectories))
                {
                    if (f.EndsWith(".meta", StringComparison.OrdinalIgnoreCase)) continue;
                    var rel = Path.GetRelativePath(Folder, f);
                    var k = Key(Path.Combine(Path.GetDirectoryName(rel), Path.GetFileNameWithoutExtension(rel)));
                    if (!index.TryGetValue(k, out var l)) index[k] = l = new List<string>();
                    l.Add(f);
                }
            return index;
        }

        public static Object Load(string path) => Load(path, typeof(Object));
        public static T Load<T>(string path) where T : Object => (T)Load(path, typeof(T));
        public static Object Load(string path, Type systemTypeInstance)
        {
            var k = Key(path);
            if (cache.TryGetValue((k, systemTypeInstance), out var o) && o != null) return o;
            if (!Index().TryGetValue(k, out var files)) return null;
            var load = typeof(Component).IsAssignableFrom(systemTypeInstance) ? typeof(GameObject) : systemTypeInstance;
            o = AssetFiles.Load(files, load);
            if (o is GameObject g && load != systemTypeInstance) { cache[(k, load)] = g; o = g.GetComponent(systemTypeInstance); }
            return cache[(k, systemTypeInstance)] = o;
        }
        public static T[] LoadAll<T>(string path) where T : Object => LoadAll(path, typeof(T)).Cast<T>().ToArray();
        public static Object[] LoadAll(string path) => LoadAll(path, typeof(Object));
        public static Object[] LoadAll(string path, Type systemTypeInstance)
        {
            var k = Key(path);
            return Index().Keys.Where(x => x == k || k.Length == 0 || x.StartsWith(k + "/")).OrderBy(x => x, StringComparer.Ordinal)
                .Select(x => Load(x, systemTypeInstance)).Where(o => o != null).ToArray();
        }
    }

    /// <summary>An asset bundle is a folder (Application.streamingAssetsPath/AssetBundles/&lt;name&gt;) whose files are its assets.</summary>
    public class AssetBundle : Object
    {
        static readonly List<AssetBundle> loaded = new List<AssetBundle>();
        readonly string dir;
        readonly Dictionary<(string, Type), Object> cache = new Dictionary<(string, Type), Object>();
        AssetBundle(string dir) { this.dir = dir; }

        /// <summary>
        /// Unity reads an archive file here; this stub treats the path as a folder and logs an
        /// error and returns null if it is not a directory.
        /// </summary>
        public static AssetBundle LoadFromFile(string path)
        {
            var full = Path.GetFullPath(path);
            var b = loaded.FirstOrDefault(x => x.dir == full);
            if (b != null) { Debug.LogError($"The AssetBundle '{path}' can't be loaded because another AssetBundle with the same files is already loaded."); return null; }
            if (!Directory.Exists(full)) { Debug.LogError($"Unable to open archive file: {path}"); return null; }
            var root = Path.GetFullPath(Path.Combine(Application.streamingAssetsPath, "AssetBundles"));
            var rel = Path.GetRelativePath(root, full);
            var name = rel.StartsWith("..") || Path.IsPathRooted(rel) ? Path.GetFileName(full) : rel.Replace('\\', '/');
            b = new AssetBundle(full) { objName = name.ToLowerInvariant() };
            loaded.Add(b);
            return b;
        }
        public static AssetBundleCreateRequest LoadFromFileAsync(string path) { var r = new AssetBundleCreateRequest { assetBundle = LoadFromFile(path) }; r.CompleteNextFrame(); return r; }
        /// <summary>Bundles loaded and not unloaded; each is named by its lower-case path under AssetBundles.</summary>
        public static IEnumerable<AssetBundle> GetAllLoadedAssetBundles() => loaded.ToList();
        internal static void ResetAll() { foreach (var b in loaded) b.destroyed = true; loaded.Clear(); }
        /// <summary>
        /// unloadAllLoadedObjects is ignored; in Unity, true also destroys the assets already
        /// loaded from the bundle.
        /// </summary>
        public void Unload(bool unloadAllLoadedObjects) { loaded.Remove(this); destroyed = true; }

        IEnumerable<string> Files() => Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories).Where(f => !f.EndsWith(".meta", StringComparison.OrdinalIgnoreCase));
        string Rel(string f) => Path.GetRelativePath(dir, f).Replace('\\', '/').ToLowerInvariant();
        public string[] GetAllAssetNames() => Files().Select(Rel).OrderBy(x => x, StringComparer.Ordinal).ToArray();
        public bool Contains(string name) => Matching(name).Any();
        // An asset is named by its file name or its path inside the folder, with or without extension, any case.
        IEnumerable<string> Matching(string name)
        {
            var n = (name ?? "").Replace('\\', '/').Trim('/').ToLowerInvariant();
            return Files().Where(f =>
            {
                var r = Rel(f); var noExt = r.Substring(0, r.Length - Path.GetExtension(r).Length);
                var nn = n.Substring(0, n.Length - Path.GetExtension(n).Length);
                return r == n || noExt == n || noExt == nn || Path.GetFileName(r) == n || Path.GetFileNameWithoutExtension(r) == n
                    || Path.GetFileNameWithoutExtension(r) == nn || n.EndsWith("/" + r) || n.EndsWith("/" + noExt) || nn.EndsWith("/" + noExt);
            });
        }
        Object Get(IEnumerable<string> files, Type type)
        {
            var key = (string.Join("|", files), type);
            if (cache.TryGetValue(key, out var o) && o != null) return o;
            var load = typeof(Component).IsAssignableFrom(type) ? typeof(GameObject) : type;
            o = AssetFiles.Load(files, load);
            if (o is GameObject g && load != type) o = g.GetComponent(type);
            return cache[key] = o;
        }
        public Object LoadAsset(string name) => LoadAsset(name, typeof(Object));
        public T LoadAsset<T>(string name) where T : Object => (T)LoadAsset(name, typeof(T));
        public Object LoadAsset(string name, Type type) => Get(Matching(name), type);
        public Object[] LoadAssetWithSubAssets(string name) => LoadAssetWithSubAssets(name, typeof(Object));
        public T[] LoadAssetWithSubAssets<T>(string name) where T : Object => LoadAssetWithSubAssets(name, typeof(T)).Cast<T>().ToArray();
        // An image's sub-asset is its Sprite, as an imported sprite texture has.
        public Object[] LoadAssetWithSubAssets(string name, Type type)
        {
            var o = LoadAsset(name, type);
            if (o == null) return new Object[0];
            return o is Texture2D && type.IsAssignableFrom(typeof(Sprite)) ? new[] { o, LoadAsset(name, typeof(Sprite)) } : new[] { o };
        }
        public Object[] LoadAllAssets() => LoadAllAssets(typeof(Object));
        public T[] LoadAllAssets<T>() where T : Object => LoadAllAssets(typeof(T)).Cast<T>().ToArray();
        public Object[] LoadAllAssets(Type type) =>
            Files().GroupBy(f => f.Substring(0, f.Length - Path.GetExtension(f).Length)).OrderBy(g => g.Key, StringComparer.Ordinal)
                .Select(g => Get(g, type)).Where(o => o != null).ToArray();
    }

    /// <summary>Kept in memory and written through to PlayerPrefs.json under Application.persistentDataPath.</summary>
    public static class PlayerPrefs
    {
        sealed class Store { public Dictionary<string, int> ints { get; set; } = new(); public Dictionary<string, float> floats { get; set; } = new(); public Dictionary<string, string> strings { get; set; } = new(); }
        static Store store;
        static string FilePath => Path.Combine(Application.persistentDataPath, "PlayerPrefs.json");
        internal static void Reload() => store = null;
        static Store S()
        {
            if (store != null) return store;
            try { store = File.Exists(FilePath) ? JsonSerializer.Deserialize<Store>(File.ReadAllText(FilePath)) : new Store(); }
            catch (Exception e) { Debug.LogWarning("PlayerPrefs unreadable: " + e.Message); store = new Store(); }
            return store;
        }
        static void Clear(string key) { S().ints.Remove(key); store.floats.Remove(key); store.strings.Remove(key); }
        /// <summary>
        /// Unlike Unity, which writes prefs to disk on Save or on quit, each setter here rewrites
        /// the file at once.
        /// </summary>
        public static void SetInt(string key, int value) { Clear(key); store.ints[key] = value; Save(); }
        public static void SetFloat(string key, float value) { Clear(key); store.floats[key] = value; Save(); }
        public static void SetString(string key, string value) { Clear(key); store.strings[key] = value; Save(); }
        public static int GetInt(string key, int defaultValue = 0) => S().ints.TryGetValue(key, out var v) ? v : defaultValue;
        public static float GetFloat(string key, float defaultValue = 0) => S().floats.TryGetValue(key, out var v) ? v : defaultValue;
        public static string GetString(string key, string defaultValue = "") => S().strings.TryGetValue(key, out var v) ? v : defaultValue;
        public static void Save()
        {
            Directory.CreateDirectory(Application.persistentDataPath);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(S(), new JsonSerializerOptions { WriteIndented = true }));
        }
    }
}
