// Stands in for UnityEngine's services and plain components: Time, Debug, Application, Input, Screen, Camera, renderers, canvas, audio, physics queries and small enums.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Simulated engine services for a host that drives frames itself: Time.Advance moves the
    /// clocks and scales deltaTime by timeScale, and Input.EndFrame snapshots the held keys so that
    /// Down and Up compare against the previous frame. Debug writes to the console and forwards
    /// each allowed message through Application.RaiseLog to logMessageReceived, blanking the stack
    /// when that type's trace setting is None. The ResetAll methods clear the clocks, the quit flag
    /// and the input state between runs. Renderers and audio only hold values, and 3D raycasts find
    /// nothing.
    /// </summary>
    public static class Time
    {
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; private set; }
        internal static void Advance(float step)
        {
            frameCount++;
            unscaledDeltaTime = step; unscaledTime += step;
            deltaTime = step * timeScale; time += deltaTime;
        }
        internal static void ResetAll() { time = deltaTime = unscaledTime = unscaledDeltaTime = 0; timeScale = 1; frameCount = 0; }
    }

    public enum LogType { Error, Assert, Warning, Log, Exception }
    public enum StackTraceLogType { None, ScriptOnly, Full }

    public class Logger { public bool logEnabled { get; set; } = true; }

    public static class Debug
    {
        public static Logger unityLogger { get; } = new Logger();
        static bool Allowed(LogType t) => unityLogger.logEnabled || t == LogType.Exception;
        internal static void Write(LogType type, string text, string stack)
        {
            if (!Allowed(type)) return;
            (type == LogType.Log ? Console.Out : Console.Error).WriteLine(type == LogType.Log ? text : $"{type}: {text}");
            Application.RaiseLog(text, stack, type);
        }
        public static void Log(object message) => Write(LogType.Log, message?.ToString() ?? "Null", "");
        public static void Log(object message, Object context) => Log(message);
        public static void LogWarning(object message) => Write(LogType.Warning, message?.ToString() ?? "Null", "");
        public static void LogWarning(object message, Object context) => LogWarning(message);
        public static void LogError(object message) => Write(LogType.Error, message?.ToString() ?? "Null", Environment.StackTrace);
        public static void LogError(object message, Object context) => LogError(message);
        public static void LogException(Exception e) => Write(LogType.Exception, $"{e.GetType().Name}: {e.Message}", e.StackTrace ?? "");
        public static void LogException(Exception e, Object context) => LogException(e);
    }

    public enum SystemLanguage { Afrikaans, Arabic, Basque, Belarusian, Bulgarian, Catalan, Chinese, Czech, Danish, Dutch, English, Estonian, Faroese, Finnish, French, German, Greek, Hebrew, Hugarian, Icelandic, Indonesian, Italian, Japanese, Korean, Latvian, Lithuanian, Norwegian, Polish, Portuguese, Romanian, Russian, SerboCroatian, Slovak, Slovenian, Spanish, Swedish, Thai, Turkish, Ukrainian, Vietnamese, ChineseSimplified, ChineseTraditional, Unknown, Hungarian = 18 }
    public enum RuntimePlatform { OSXEditor = 0, OSXPlayer = 1, WindowsPlayer = 2, WindowsEditor = 7, LinuxPlayer = 13, LinuxEditor = 16 }

    public static class Application
    {
        static string dataDir, streamingDir, persistentDir;
        /// <summary>Settable by the host or a test; defaults beside the running assembly.</summary>
        public static string dataPath { get => dataDir ?? AppContext.BaseDirectory.TrimEnd('/', '\\'); set => dataDir = value; }
        public static string streamingAssetsPath { get => streamingDir ?? Path.Combine(AppContext.BaseDirectory, "StreamingAssets"); set => streamingDir = value; }
        /// <summary>
        /// Read-only in Unity. Here a setter lets the host redirect the folder, and the getter
        /// creates it on each read.
        /// </summary>
        public static string persistentDataPath
        {
            get { var d = persistentDir ?? Path.Combine(AppContext.BaseDirectory, "PersistentData"); Directory.CreateDirectory(d); return d; }
            set { persistentDir = value; PlayerPrefs.Reload(); }
        }
        public static bool isPlaying => true;
        /// <summary>
        /// Always reports LinuxPlayer, unlike Unity, which reports the platform actually running.
        /// </summary>
        public static RuntimePlatform platform => RuntimePlatform.LinuxPlayer;
        public static string version { get; set; } = "1.0";
        /// <summary>The project's cloud id (its settings); set by the host.</summary>
        public static string cloudProjectId { get; set; } = "";
        public static int targetFrameRate { get; set; } = -1;
        public static SystemLanguage systemLanguage { get; set; } = SystemLanguage.English;
        /// <summary>Set once Quit was called.</summary>
        public static bool QuitRequested { get; private set; }

        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;
        static readonly Dictionary<LogType, StackTraceLogType> traceTypes = new Dictionary<LogType, StackTraceLogType>();
        public static void SetStackTraceLogType(LogType type, StackTraceLogType st) => traceTypes[type] = st;
        internal static StackTraceLogType StackTraceFor(LogType type) => traceTypes.TryGetValue(type, out var s) ? s : StackTraceLogType.ScriptOnly;
        internal static void RaiseLog(string text, string stack, LogType type)
        {
            if (StackTraceFor(type) == StackTraceLogType.None) stack = "";
            logMessageReceived?.Invoke(text, stack, type);
        }
        public static void Quit() => Quit(0);
        /// <summary>
        /// Unlike Unity, the process keeps running and exitCode is ignored. The first call only
        /// sets QuitRequested and sends OnApplicationQuit to the MonoBehaviours found, and later
        /// calls do nothing.
        /// </summary>
        public static void Quit(int exitCode)
        {
            if (QuitRequested) return;
            QuitRequested = true;
            foreach (var mb in Object.FindObjectsOfType<MonoBehaviour>(true)) Engine.Call(mb, "OnApplicationQuit");
        }
        internal static void ResetAll() { QuitRequested = false; targetFrameRate = -1; }
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Clear = 12, Return = 13, Pause = 19, Escape = 27, Space = 32,
        Exclaim = 33, DoubleQuote, Hash, Dollar, Percent, Ampersand, Quote, LeftParen, RightParen, Asterisk, Plus, Comma, Minus, Period, Slash,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        Colon = 58, Semicolon, Less, Equals, Greater, Question, At,
        LeftBracket = 91, Backslash, RightBracket, Caret, Underscore, BackQuote,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9, KeypadPeriod, KeypadDivide, KeypadMultiply, KeypadMinus, KeypadPlus, KeypadEnter, KeypadEquals,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15,
        Numlock = 300, CapsLock, ScrollLock, RightShift, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt, RightCommand, LeftCommand,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6,
    }

    /// <summary>The host sets the input state before each frame (SetKey/SetMouseButton/mousePosition/inputString);
    /// Down/Up report the change since the previous frame.</summary>
    public static class Input
    {
        static readonly HashSet<KeyCode> held = new HashSet<KeyCode>(), prev = new HashSet<KeyCode>();
        // The pointer starts at the screen's centre.
        public static Vector3 mousePosition { get; set; } = new Vector3(Screen.width / 2f, Screen.height / 2f, 0);
        public static Vector2 mouseScrollDelta { get; set; }
        public static string inputString { get; set; } = "";

        // Called at the end of each frame: Down/Up compare the keys held now with those at the end of the last frame.
        internal static void EndFrame() { prev.Clear(); prev.UnionWith(held); inputString = ""; mouseScrollDelta = Vector2.zero; }
        // A key going down types its character into inputString, as Unity's does: Backspace '\b', Return and Enter '\n'.
        public static void SetKey(KeyCode key, bool down)
        {
            if (!down) held.Remove(key);
            else if (held.Add(key)) inputString += key == KeyCode.Backspace ? "\b" : key == KeyCode.Return || key == KeyCode.KeypadEnter ? "\n" : "";
        }
        public static void SetMouseButton(int button, bool down) => SetKey(KeyCode.Mouse0 + button, down);
        public static void ReleaseAll() => held.Clear();

        public static bool GetKey(KeyCode key) => held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => held.Contains(key) && !prev.Contains(key);
        public static bool GetKeyUp(KeyCode key) => !held.Contains(key) && prev.Contains(key);
        public static bool GetMouseButton(int b) => GetKey(KeyCode.Mouse0 + b);
        public static bool GetMouseButtonDown(int b) => GetKeyDown(KeyCode.Mouse0 + b);
        public static bool GetMouseButtonUp(int b) => GetKeyUp(KeyCode.Mouse0 + b);
        internal static void ResetAll() { held.Clear(); prev.Clear(); mousePosition = new Vector3(Screen.width / 2f, Screen.height / 2f, 0); inputString = ""; }
    }

    public static class Cursor
    {
        public static bool visible { get; set; } = true;
    }

    public enum FullScreenMode { ExclusiveFullScreen, FullScreenWindow, MaximizedWindow, Windowed }
    public struct Resolution
    {
        public int width { get; set; }
        public int height { get; set; }
        public int refreshRate { get; set; }
        public override string ToString() => $"{width} x {height} @ {refreshRate}Hz";
    }
    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
        public static bool fullScreen { get; set; } = true;
        public static FullScreenMode fullScreenMode { get; set; } = FullScreenMode.FullScreenWindow;
        public static Resolution currentResolution => new Resolution { width = width, height = height, refreshRate = 60 };
        /// <summary>
        /// A fixed list, unlike Unity, which lists the modes the display supports.
        /// </summary>
        public static Resolution[] resolutions { get; set; } =
        {
            new Resolution { width = 1280, height = 720, refreshRate = 60 }, new Resolution { width = 1600, height = 900, refreshRate = 60 },
            new Resolution { width = 1920, height = 1080, refreshRate = 60 },
        };
        public static void SetResolution(int w, int h, bool full) { width = w; height = h; fullScreen = full; }
        /// <summary>
        /// The refresh argument is ignored here and in the overload below.
        /// </summary>
        public static void SetResolution(int w, int h, FullScreenMode mode, int refresh = 0) { width = w; height = h; fullScreenMode = mode; fullScreen = mode != FullScreenMode.Windowed; }
        public static void SetResolution(int w, int h, bool full, int refresh) => SetResolution(w, h, full);
    }

    public static class QualitySettings { public static int vSyncCount { get; set; } = 1; }

    public struct Ray
    {
        public Vector3 origin, direction;
        public Ray(Vector3 origin, Vector3 direction) { this.origin = origin; this.direction = direction.normalized; }
        public Vector3 GetPoint(float d) => origin + direction * d;
    }

    public class Camera : Behaviour
    {
        public bool orthographic = true;
        public float orthographicSize = 5, fieldOfView = 60, nearClipPlane = 0.3f, farClipPlane = 1000, depth;
        public RenderTexture targetTexture;
        public static Camera main => Object.FindObjectsOfType<Camera>().FirstOrDefault(c => c.enabled && c.CompareTag("MainCamera"));
        public int pixelWidth => targetTexture != null ? targetTexture.width : Screen.width;
        public int pixelHeight => targetTexture != null ? targetTexture.height : Screen.height;
        /// <summary>
        /// Assigning aspect does nothing here, whereas in Unity it overrides the ratio until
        /// ResetAspect is called.
        /// </summary>
        public float aspect { get => (float)pixelWidth / pixelHeight; set { } }
        float HalfHeightAt(float dist) => orthographic ? orthographicSize : dist * Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);

        public Vector3 WorldToViewportPoint(Vector3 p)
        {
            var l = transform.InverseTransformPoint(p);
            float h = HalfHeightAt(l.z), w = h * aspect;
            return new Vector3(l.x / w * 0.5f + 0.5f, l.y / h * 0.5f + 0.5f, l.z);
        }
        public Vector3 ViewportToWorldPoint(Vector3 v)
        {
            float h = HalfHeightAt(v.z), w = h * aspect;
            return transform.TransformPoint(new Vector3((v.x - 0.5f) * 2 * w, (v.y - 0.5f) * 2 * h, v.z));
        }
        public Vector3 WorldToScreenPoint(Vector3 p) { var v = WorldToViewportPoint(p); return new Vector3(v.x * pixelWidth, v.y * pixelHeight, v.z); }
        public Vector3 ScreenToWorldPoint(Vector3 s) => ViewportToWorldPoint(new Vector3(s.x / pixelWidth, s.y / pixelHeight, s.z));
        public Ray ScreenPointToRay(Vector3 s)
        {
            var near = ScreenToWorldPoint(new Vector3(s.x, s.y, nearClipPlane));
            var far = ScreenToWorldPoint(new Vector3(s.x, s.y, farClipPlane));
            return new Ray(near, far - near);
        }
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        public Material sharedMaterial;
        /// <summary>
        /// Returns sharedMaterial itself and creates an empty one only when it is null, so edits
        /// reach every user of that material. Unity instead gives each renderer its own copy.
        /// </summary>
        public Material material { get => sharedMaterial ??= new Material((Shader)null); set => sharedMaterial = value; }
        public string sortingLayerName = "Default";
        public int sortingOrder, sortingLayerID;
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);
    }
    public class SpriteRenderer : Renderer
    {
        public Sprite sprite;
        public Color color = Color.white;
        public bool flipX, flipY;
        public override Bounds bounds
        {
            get
            {
                var s = sprite != null ? sprite.bounds.size : Vector3.zero;
                return new Bounds(transform.position, Vector3.Scale(s, transform.lossyScale));
            }
        }
    }
    public class MeshRenderer : Renderer { }
    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
        /// <summary>
        /// Returns sharedMesh itself rather than a per-filter copy as Unity does, and replaces only
        /// a null mesh with a new one.
        /// </summary>
        public Mesh mesh { get => sharedMesh ??= new Mesh(); set => sharedMesh = value; }
    }
    public class Mesh : Object
    {
        public Vector3[] vertices = new Vector3[0], normals = new Vector3[0];
        public Vector2[] uv = new Vector2[0];
        public int[] triangles = new int[0];
        public Color[] colors = new Color[0];
        // One colour store, as in the engine: colors32 reads and writes the same colours.
        public Color32[] colors32 { get => colors.Select(c => (Color32)c).ToArray(); set => colors = value.Select(c => (Color)c).ToArray(); }
        public Bounds bounds;
        public void Clear() { vertices = new Vector3[0]; normals = new Vector3[0]; uv = new Vector2[0]; triangles = new int[0]; colors = new Color[0]; }
        public void SetVertices(List<Vector3> v) => vertices = v.ToArray();
        public void SetColors(List<Color> c) => colors = c.ToArray();
        public void SetColors(List<Color32> c) => colors32 = c.ToArray();
        /// <summary>
        /// Only channel 0 is stored and other UV channels are dropped; SetTriangles likewise
        /// ignores the submesh index, unlike Unity.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> u) { if (channel == 0) uv = u.ToArray(); }
        public void SetTriangles(List<int> t, int submesh) => triangles = t.ToArray();
        public void SetTriangles(int[] t, int submesh) => triangles = t;
        public void RecalculateBounds()
        {
            if (vertices.Length == 0) { bounds = new Bounds(); return; }
            var b = new Bounds(vertices[0], Vector3.zero);
            foreach (var v in vertices) b.Encapsulate(v);
            bounds = b;
        }
    }

    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }
    [RequireComponent(typeof(RectTransform))]
    public class Canvas : Behaviour
    {
        public RenderMode renderMode;
        public Camera worldCamera;
        public float scaleFactor = 1, planeDistance = 100, referencePixelsPerUnit = 100;
        public int sortingOrder, sortingLayerID;
        public string sortingLayerName = "Default";
        public bool overrideSorting, pixelPerfect;
        public Canvas rootCanvas { get { var c = this; foreach (var p in GetComponentsInParent<Canvas>(true)) c = p; return c; } }
        internal override void OnAttached()
        {
            if (transform.parent == null) transform.localPosition = new Vector3(Screen.width / 2f, Screen.height / 2f, 0);
        }
    }
    public class CanvasGroup : Behaviour
    {
        public float alpha = 1;
        public bool interactable = true, blocksRaycasts = true, ignoreParentGroups;
    }
    public class CanvasRenderer : Component
    {
        Color color = Color.white;
        public Color GetColor() => color;
        public void SetAlpha(float a) => color.a = a;
        public void Clear() { }
    }

    public static class RectTransformUtility
    {
        // Overlay canvases map world units to screen pixels; a camera maps through its projection.
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint) => cam == null ? (Vector2)worldPoint : (Vector2)cam.WorldToScreenPoint(worldPoint);
        static bool ScreenPointToWorldPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector3 worldPoint)
        {
            worldPoint = cam == null ? (Vector3)screenPoint : cam.ScreenToWorldPoint(new Vector3(screenPoint.x, screenPoint.y, rect.position.z - cam.transform.position.z));
            worldPoint.z = rect.position.z;
            return true;
        }
        /// <summary>
        /// Always returns true, whereas Unity returns false when the screen ray misses the
        /// rectangle's plane.
        /// </summary>
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            ScreenPointToWorldPointInRectangle(rect, screenPoint, cam, out var w);
            localPoint = rect.InverseTransformPoint(w);
            return true;
        }
    }

    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum HorizontalWrapMode { Wrap, Overflow }
    public enum VerticalWrapMode { Truncate, Overflow }
    public struct UICharInfo { public Vector2 cursorPos; public float charWidth; }
    public struct UILineInfo { public int startCharIdx, height; public float topY, leading; }
    public struct TextGenerationSettings
    {
        public Font font; public Color color; public int fontSize; public float lineSpacing; public bool richText; public float scaleFactor;
        public FontStyle fontStyle; public TextAnchor textAnchor; public bool alignByGeometry, resizeTextForBestFit, updateBounds, generateOutOfBounds;
        public int resizeTextMinSize, resizeTextMaxSize; public HorizontalWrapMode horizontalOverflow; public VerticalWrapMode verticalOverflow;
        public Vector2 generationExtents, pivot;
    }
    // Lays text out in a fixed-width grid (0.6 em per character, 1.2 em per line), wrapping on spaces.
    public class TextGenerator
    {
        public readonly List<UICharInfo> characters = new List<UICharInfo>();
        public readonly List<UILineInfo> lines = new List<UILineInfo>();
        public int characterCount => characters.Count;
        public int lineCount => lines.Count;
        public bool Populate(string str, TextGenerationSettings s)
        {
            characters.Clear(); lines.Clear();
            int size = s.fontSize > 0 ? s.fontSize : 14; float cw = size * 0.6f, lh = size * 1.2f, maxW = s.generationExtents.x;
            bool wrap = s.horizontalOverflow == HorizontalWrapMode.Wrap && maxW > 0;
            float x = 0, y = 0; lines.Add(new UILineInfo { startCharIdx = 0, height = (int)lh, topY = 0 });
            for (int i = 0; i < (str ?? "").Length; i++)
            {
                char ch = str[i];
                if (ch != '\n' && wrap && x + cw > maxW && x > 0) NewLine(i);
                characters.Add(new UICharInfo { cursorPos = new Vector2(x, y), charWidth = ch == '\n' ? 0 : cw });
                if (ch == '\n') NewLine(i + 1); else x += cw;
            }
            return true;
            void NewLine(int start) { x = 0; y -= lh; lines.Add(new UILineInfo { startCharIdx = start, height = (int)lh, topY = y }); }
        }
        public float GetPreferredWidth(string str, TextGenerationSettings s) => (str ?? "").Split('\n').Max(l => l.Length) * (s.fontSize > 0 ? s.fontSize : 14) * 0.6f;
        public float GetPreferredHeight(string str, TextGenerationSettings s) { Populate(str, s); return lineCount * (s.fontSize > 0 ? s.fontSize : 14) * 1.2f; }
    }

    public enum AudioRolloffMode { Logarithmic, Linear, Custom }
    public class AudioSource : Behaviour
    {
        public AudioClip clip;
        public Audio.AudioMixerGroup outputAudioMixerGroup;
        public bool loop, mute, playOnAwake = true, bypassEffects, bypassListenerEffects, bypassReverbZones, spatialize;
        public float volume = 1, pitch = 1, panStereo, spatialBlend, dopplerLevel = 1, spread, minDistance = 1, maxDistance = 500, reverbZoneMix = 1;
        public int priority = 128;
        public AudioRolloffMode rolloffMode;
        float startedAt = -1;
        bool paused;
        /// <summary>
        /// Reads 0 while paused or stopped, whereas Unity's time holds the playback position during
        /// a pause.
        /// </summary>
        public float time { get => isPlaying ? Time.unscaledTime - startedAt : 0; set => startedAt = Time.unscaledTime - value; }
        public bool isPlaying => startedAt >= 0 && !paused && (loop || clip == null || Time.unscaledTime - startedAt < clip.length);
        public void Play() { startedAt = Time.unscaledTime; paused = false; }
        /// <summary>
        /// The delay is ignored, whereas Unity's Play(ulong) delays playback by that many samples.
        /// </summary>
        public void Play(ulong delay) => Play();
        public void PlayDelayed(float delay) => startedAt = Time.unscaledTime + delay;
        public void Stop() => startedAt = -1;
        public void Pause() => paused = true;
    }
    public class AudioListener : Behaviour { public static float volume { get; set; } = 1; public static bool pause { get; set; } }
    public static class AudioSettings
    {
        public delegate void AudioConfigurationChangeHandler(bool deviceWasChanged);
        public static event AudioConfigurationChangeHandler OnAudioConfigurationChanged;
        /// <summary>Host call: an audio device change.</summary>
        public static void RaiseConfigurationChanged(bool deviceWasChanged) => OnAudioConfigurationChanged?.Invoke(deviceWasChanged);
    }

    public class Animator : Behaviour
    {
        readonly HashSet<string> triggers = new HashSet<string>();
        /// <summary>
        /// Triggers are only recorded and no state machine reacts to them, unlike Unity.
        /// </summary>
        public void SetTrigger(string name) => triggers.Add(name);
        public void ResetTrigger(string name) => triggers.Remove(name);
    }

    public struct LayerMask
    {
        static readonly List<string> names = new List<string> { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI" };
        public int value;
        public static implicit operator int(LayerMask m) => m.value;
        public static implicit operator LayerMask(int v) => new LayerMask { value = v };
        /// <summary>
        /// An unknown non-empty name is appended as a new layer, so GetMask sets a bit for it.
        /// Unity returns -1 for a layer not defined in the project.
        /// </summary>
        public static int NameToLayer(string name) { int i = names.IndexOf(name); if (i < 0 && !string.IsNullOrEmpty(name)) { names.Add(name); i = names.Count - 1; } return i; }
        public static int GetMask(params string[] layerNames) { int m = 0; foreach (var n in layerNames) { int l = NameToLayer(n); if (l >= 0) m |= 1 << l; } return m; }
    }

    public class Collider : Component { public bool enabled = true; public Bounds bounds => new Bounds(transform.position, Vector3.zero); }
    public class Collider2D : Behaviour
    {
        public Vector2 offset;
        public bool isTrigger;
        public virtual Bounds bounds => new Bounds(transform.position + (Vector3)offset, Vector3.zero);
        public virtual bool OverlapPoint(Vector2 p) => false;
    }
    public class BoxCollider2D : Collider2D
    {
        public Vector2 size = Vector2.one;
        // Never inverted: a mirrored transform (negative scale) mirrors the box, it does not turn it inside out.
        public override Bounds bounds
        {
            get { var s = Vector3.Scale(size, transform.lossyScale); return new Bounds(transform.TransformPoint(offset), new Vector3(Mathf.Abs(s.x), Mathf.Abs(s.y), Mathf.Abs(s.z))); }
        }
        /// <summary>
        /// Tests the axis-aligned bounds, so a rotated box is treated as unrotated around its
        /// transformed centre. Unity tests the rotated box.
        /// </summary>
        public override bool OverlapPoint(Vector2 p) { var b = bounds; return p.x >= b.min.x && p.x <= b.max.x && p.y >= b.min.y && p.y <= b.max.y; }
    }

    public struct RaycastHit
    {
        public Vector3 point, normal;
        public float distance;
        public Collider collider;
        public Transform transform => collider?.transform;
    }
    public struct RaycastHit2D
    {
        public Vector2 point, normal;
        public float distance;
        public Collider2D collider;
        public Transform transform => collider?.transform;
        public static implicit operator bool(RaycastHit2D h) => h.collider != null;
    }
    public static class Physics
    {
        public const int DefaultRaycastLayers = -5;
        /// <summary>
        /// Always reports no hits, whereas Unity casts the ray against 3D colliders.
        /// </summary>
        public static int RaycastNonAlloc(Ray ray, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers) => 0;
    }
    // 2D queries test the active 2D colliders geometrically: a ray meets each collider in the collider's own z plane.
    public static class Physics2D
    {
        public const int DefaultRaycastLayers = -5;
        public static int GetRayIntersectionNonAlloc(Ray ray, RaycastHit2D[] results, float distance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers)
        {
            var hits = Object.FindObjectsOfType<Collider2D>().Where(c => c.enabled && (layerMask & (1 << c.gameObject.layer)) != 0)
                .Select(c => new RaycastHit2D { collider = c, distance = (c.transform.position.z - ray.origin.z) / ray.direction.z })
                .Select(h => { h.point = ray.GetPoint(h.distance); return h; })
                .Where(h => h.distance >= 0 && h.distance <= distance && h.collider.OverlapPoint(h.point)).OrderBy(h => h.distance).ToList();
            int n = Math.Min(hits.Count, results.Length);
            for (int i = 0; i < n; i++) results[i] = hits[i];
            return n;
        }
    }

    public static class Gizmos
    {
        public static void DrawLine(Vector3 a, Vector3 b) { }
    }
}
