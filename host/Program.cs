// The start: plays the engine — registers the scene builders, loads the first scene, runs frames and reads the player's keyboard and mouse from stdin.
using Derelicts;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace Host
{
    public static class Program
    {
        /// <summary>
        /// Printed by "help" and after any unknown command.
        /// </summary>
        const string Help =
@"commands: key K | hold K | release K | type TEXT | click NAME [right|middle] [double] | submit | move up|down|left|right
          pick NAME INDEX | drag FROM TO | mouse X Y | mclick X Y [right] | scroll D | frames N | wait S
          map | tile X Y | unit NAME | texts | buttons | scenes | find NAME | help | quit
          (K: a KeyCode name such as F8, Return, Backspace, Escape, A; NAME#2: the second of that name, as buttons numbers them)";

        /// <summary>
        /// Reads options, starts the engine up to the main menu, then runs one command per input
        /// line until quit, end of input or a quit request; it returns 0 in every case.
        /// </summary>
        public static int Main(string[] args)
        {
            // Without -frames, start-up runs at most 3600 frames before the command loop begins,
            // even if the main menu never appears.
            int startupFrames = 3600;
            for (int i = 0; i < args.Length; i++)
            {
                // Options that take a value consume the next argument with ++i; one given last
                // with no value, and any unknown argument, is ignored.
                if (args[i] == "-persistent" && i + 1 < args.Length) Application.persistentDataPath = args[++i];
                else if (args[i] == "-trace") Application.logMessageReceived += (text, stack, type) => { if (type == LogType.Exception) Console.Error.WriteLine(stack); };
                else if (args[i] == "-frames" && i + 1 < args.Length) startupFrames = int.Parse(args[++i], CultureInfo.InvariantCulture);
            }
            Engine.RethrowExceptions = false;
            // Scene builders are registered before scene 0 is loaded.
            Scenes.Register();
            SceneManager.LoadScene(0);
            // Up to the main menu (or the frame budget), then a second for its fades to settle.
            Engine.RunUntil(() => SceneManager.GetActiveScene().name == "MainMenu" || Application.QuitRequested, startupFrames);
            // Skipped when a quit was already requested during start-up.
            if (!Application.QuitRequested) Engine.RunFrames(60);

            // With redirected input, each command is echoed with "> " so the output reads as a
            // transcript.
            bool echo = Console.IsInputRedirected;
            string line;
            while (!Application.QuitRequested && (line = Console.ReadLine()) != null)
            {
                line = line.Trim();
                // Blank lines and lines starting with "#" are skipped before the echo, so they
                // never show in the output.
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (echo) Console.WriteLine("> " + line);
                if (line == "quit" || line == "exit") break;
                // A failing command prints "! " and its message, and the loop goes on with the
                // next line.
                try { Run(line); }
                catch (Exception e) { Console.WriteLine("! " + e.Message); }
            }
            // Quit is called only when nothing has requested it yet.
            if (!Application.QuitRequested) Application.Quit();
            return 0;
        }

        /// <summary>
        /// The first word is the command; rest is the trimmed remainder, and a is that remainder
        /// split into words, with runs of spaces collapsed.
        /// </summary>
        static void Run(string line)
        {
            int sp = line.IndexOf(' ');
            string cmd = sp < 0 ? line : line.Substring(0, sp), rest = sp < 0 ? "" : line.Substring(sp + 1).Trim();
            var a = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            switch (cmd)
            {
                // Each key press takes two frames: one with the key down and one with it up.
                case "key": Input.SetKey(Key(rest), true); Engine.RunFrame(); Input.SetKey(Key(rest), false); Engine.RunFrame(); break;
                case "hold": Input.SetKey(Key(rest), true); Engine.RunFrame(); break;
                case "release": Input.SetKey(Key(rest), false); Engine.RunFrame(); break;
                case "type": Input.inputString = rest; Engine.RunFrame(); break;
                case "click":
                    // Option words are taken from the end only; "click Load Game right double"
                    // gives the name "Load Game", the right button and a click count of 2.
                    var opts = a.Reverse().TakeWhile(w => w == "right" || w == "middle" || w == "double").ToList();
                    var button = opts.Contains("right") ? PointerEventData.InputButton.Right : opts.Contains("middle") ? PointerEventData.InputButton.Middle : PointerEventData.InputButton.Left;
                    EventSystem.current.Click(Named(string.Join(" ", a.Take(a.Length - opts.Count))), button, opts.Contains("double") ? 2 : 1);
                    Engine.RunFrame();
                    break;
                case "submit": EventSystem.current.Submit(); Engine.RunFrame(); break;
                case "move":
                    // Case is ignored, so "move up" maps to MoveDirection.Up; an unknown direction
                    // throws, and Main reports it.
                    EventSystem.current.Move((MoveDirection)Enum.Parse(typeof(MoveDirection), rest, true));
                    Engine.RunFrame();
                    break;
                case "pick":
                    // The last word is the index and all earlier words form the name, so "pick
                    // Resolution Dropdown 2" picks 2 on "Resolution Dropdown"; without a Dropdown
                    // on it, the null reference reaches Main's catch.
                    Named(string.Join(" ", a.Take(a.Length - 1))).GetComponent<Dropdown>().Pick(int.Parse(a[^1], CultureInfo.InvariantCulture));
                    Engine.RunFrame();
                    break;
                case "drag":
                    // Press on FROM, move past the drag threshold, hover TO, release over it.
                    var start = Input.mousePosition;
                    Input.SetMouseButton(0, true);
                    var press = EventSystem.current.Press(Named(a[0]));
                    Engine.RunFrame();
                    // A 100-pixel move to the right for one frame passes the drag threshold; the
                    // pointer then returns to where it started.
                    Input.mousePosition = start + new Vector3(100, 0, 0); Engine.RunFrame();
                    Input.mousePosition = start;
                    EventSystem.current.SetPointerOver(Named(a[1])); Engine.RunFrame();
                    Input.SetMouseButton(0, false);
                    // The release uses the press data returned when FROM was pressed.
                    EventSystem.current.Release(press);
                    Engine.RunFrame();
                    break;
                // Any object marked as hovered, for example by a drag, is cleared so the raw mouse
                // position counts.
                case "mouse": EventSystem.current.SetPointerOver(null); Input.mousePosition = Pos(a); Engine.RunFrame(); break;
                // "mclick X Y right" uses mouse button 1; anything else uses button 0.
                case "mclick": MouseClick(Pos(a), a.Length > 2 && a[2] == "right" ? 1 : 0); break;
                case "tile":
                    var view = GameManager.HasInstance ? GameManager.Instance.MapView : null;
                    if (view == null) throw new ArgumentException("no map");
                    // The tile goes from map coordinates to world space, then to the screen
                    // through the main camera, and is left-clicked there.
                    MouseClick(Camera.main.WorldToScreenPoint(view.TileToWorldPosition(new Vector2i(int.Parse(a[0], CultureInfo.InvariantCulture), int.Parse(a[1], CultureInfo.InvariantCulture)))), 0);
                    break;
                case "unit":   // a combat unit, clicked where the battlefield camera shows it (NAME#2: the second of that name)
                    string name = Numbered(rest, out int n);
                    // Dead units are skipped before counting, so "unit Grunt#2" is the second
                    // living unit named Grunt.
                    var unit = CombatManager.Instance.Units.Where(u => u.Name == name && !u.IsDead).Skip(n - 1).FirstOrDefault() ?? throw new ArgumentException("no unit named " + name);
                    var at = CombatUIManager.Instance.BattlefieldCamera.WorldToScreenPoint(unit.View.transform.position);
                    // The pointer hovers the unit for two frames before the click.
                    Input.mousePosition = at; Engine.RunFrames(2);
                    MouseClick(at, 0);
                    break;
                case "map": Map(); break;
                case "scroll": Input.mouseScrollDelta = new Vector2(0, float.Parse(rest, CultureInfo.InvariantCulture)); Engine.RunFrame(); break;
                case "frames": Engine.RunFrames(int.Parse(rest, CultureInfo.InvariantCulture)); break;
                case "wait": Engine.RunSeconds(float.Parse(rest, CultureInfo.InvariantCulture)); break;
                case "texts": Texts(); break;
                case "buttons": Buttons(); break;
                case "scenes":
                    for (int i = 0; i < SceneManager.sceneCount; i++)
                        Console.WriteLine("scene " + SceneManager.GetSceneAt(i).name + (SceneManager.GetSceneAt(i) == SceneManager.GetActiveScene() ? " (active)" : ""));
                    break;
                case "find":
                    // Unlike click, find includes inactive objects and needs an exact,
                    // case-sensitive name match.
                    foreach (var t in Object.FindObjectsOfType<Transform>(true).Where(t => t.name == rest))
                        Console.WriteLine($"{PathOf(t)} active={t.gameObject.activeInHierarchy} [{string.Join(", ", t.GetComponents<Component>().Select(c => c.GetType().Name))}]");
                    break;
                case "help": Console.WriteLine(Help); break;
                default: Console.WriteLine("? unknown command: " + cmd + "\n" + Help); break;
            }
        }

        /// <summary>
        /// A click takes two frames: button down, then button up.
        /// </summary>
        static void MouseClick(Vector3 pos, int b)
        {
            EventSystem.current.SetPointerOver(null);
            Input.mousePosition = pos;
            Input.SetMouseButton(b, true); Engine.RunFrame();
            Input.SetMouseButton(b, false); Engine.RunFrame();
        }

        /// <summary>
        /// Case is ignored; "enter" and "esc" are aliases, and a single digit maps to its Alpha
        /// key, so "5" becomes Alpha5.
        /// </summary>
        static KeyCode Key(string name)
        {
            var n = name.Trim().ToLowerInvariant();
            if (n == "enter") n = "return";
            if (n == "esc") n = "escape";
            if (n.Length == 1 && char.IsDigit(n[0])) n = "alpha" + n;
            return Enum.TryParse(n, true, out KeyCode k) ? k : throw new ArgumentException("no such key: " + name);
        }

        /// <summary>
        /// Fewer than two words makes the index throw, and Main reports the error.
        /// </summary>
        static Vector3 Pos(string[] a) => new Vector3(float.Parse(a[0], CultureInfo.InvariantCulture), float.Parse(a[1], CultureInfo.InvariantCulture), 0);

        // An active object by name or path; among equal names, a listed control first (NAME#2: the second, as buttons numbers them).
        static GameObject Named(string name)
        {
            // An exact name or path tried through GameObject.Find wins, even over a "#n" suffix.
            var g = GameObject.Find(name);
            if (g != null) return g;
            name = Numbered(name, out int n);
            // Only active objects are found; names match without regard to case, and paths match
            // by their ending, so "Frame/Close" finds any Close under a Frame.
            var found = Object.FindObjectsOfType<Transform>()
                .Where(t => string.Equals(t.name, name, StringComparison.OrdinalIgnoreCase) || PathOf(t).EndsWith("/" + name, StringComparison.OrdinalIgnoreCase))
                .OrderBy(t => t.GetComponents<Selectable>().Any(Listed) ? 0 : 1).ThenBy(t => PathOf(t), StringComparer.Ordinal).Skip(n - 1).FirstOrDefault();
            return found != null ? found.gameObject : throw new ArgumentException("no active object named " + name);
        }

        // "NAME#2": the name and which of that name (1 when no number follows).
        static string Numbered(string name, out int n)
        {
            // hash > 0 leaves a leading '#' in the name, and NumberStyles.None accepts digits
            // only: "Save#2" gives ("Save", 2), while "Save#x" stays whole with 1; "#0" acts as 1
            // because Skip with a negative count skips nothing.
            int hash = name.LastIndexOf('#');
            if (hash > 0 && int.TryParse(name.Substring(hash + 1), NumberStyles.None, CultureInfo.InvariantCulture, out n)) return name.Substring(0, hash);
            n = 1;
            return name;
        }

        /// <summary>
        /// Builds the root-first path by recursion, such as "Canvas/Menu/OK".
        /// </summary>
        static string PathOf(Transform t) => t.parent == null ? t.name : PathOf(t.parent) + "/" + t.name;

        /// <summary>
        /// Checked in order: input field text, TextMeshPro text, legacy Text, then a shown icon,
        /// else an empty string.
        /// </summary>
        static string Label(Component c)
        {
            if (c is TMP_InputField tf) return tf.text;
            if (c is InputField f) return f.text;
            var tmp = c.GetComponentInChildren<TMP_Text>();
            if (tmp != null && !string.IsNullOrEmpty(tmp.text)) return tmp.text;
            var txt = c.GetComponentInChildren<Text>();
            if (txt != null && !string.IsNullOrEmpty(txt.text)) return txt.text;
            // No text: the icon it shows (a stash or equipment slot's item), by its sprite's name.
            var icon = c.GetComponentsInChildren<Image>().FirstOrDefault(i => i.gameObject != c.gameObject && i.sprite != null && i.color.a > 0);
            // An icon counts only if it sits on another object than the control, has a sprite and
            // has alpha above zero.
            return icon != null ? "icon: " + icon.sprite.name : "";
        }

        // Shown: active, enabled, under no disabled Canvas and no fully transparent CanvasGroup.
        static bool Shown(Behaviour b)
        {
            // GetComponentsInParent includes the behaviour's own object, so a disabled Canvas or a
            // transparent group on it counts too.
            if (!b.isActiveAndEnabled) return false;
            foreach (var c in b.GetComponentsInParent<Canvas>()) if (!c.enabled) return false;
            foreach (var g in b.GetComponentsInParent<CanvasGroup>()) if (g.alpha <= 0) return false;
            return true;
        }

        // The texts a player would see.
        static void Texts()
        {
            // TextMeshPro and legacy texts are gathered together, then sorted by path with ordinal
            // comparison.
            var list = new List<(string path, string text)>();
            foreach (var t in Object.FindObjectsOfType<TMP_Text>()) if (Shown(t) && !string.IsNullOrWhiteSpace(t.text)) list.Add((PathOf(t.transform), t.text));
            foreach (var t in Object.FindObjectsOfType<Text>()) if (Shown(t) && !string.IsNullOrWhiteSpace(t.text)) list.Add((PathOf(t.transform), t.text));
            // Input fields are listed even when empty, shown as "[]".
            foreach (var f in Object.FindObjectsOfType<TMP_InputField>()) if (Shown(f)) list.Add((PathOf(f.transform), "[" + f.text + "]"));
            foreach (var f in Object.FindObjectsOfType<InputField>()) if (Shown(f)) list.Add((PathOf(f.transform), "[" + f.text + "]"));
            foreach (var (path, text) in list.OrderBy(x => x.path, StringComparer.Ordinal))
                Console.WriteLine($"{path}: {text.Replace("\n", "\n    ")}");
        }

        /// <summary>
        /// Named orders its matches the same way, listed controls first and then by path, so NAME#n
        /// there picks the control that buttons printed as NAME#n.
        /// </summary>
        static bool Listed(Selectable s) => s.IsInteractable() && Shown(s);

        // Controls that share a name are numbered NAME#1, NAME#2, … in this order.
        static void Buttons()
        {
            var list = Object.FindObjectsOfType<Selectable>().Where(Listed).OrderBy(s => PathOf(s.transform), StringComparer.Ordinal).ToList();
            foreach (var s in list)
            {
                // Distinct counts each game object once even when it carries several Selectables,
                // and the number is shown only when the name occurs more than once.
                var same = list.Select(o => o.gameObject).Distinct().Where(o => string.Equals(o.name, s.name, StringComparison.OrdinalIgnoreCase)).ToList();
                Console.WriteLine($"{s.name}{(same.Count > 1 ? "#" + (same.IndexOf(s.gameObject) + 1) : "")} ({s.GetType().Name}) {PathOf(s.transform)} \"{Label(s)}\"");
            }
        }

        // The ship's map as the player sees it, top row first: '@' the crew, 'X' a tile drawn in the enemy colour, '*' a tile showing
        // an icon (listed below), '.' scanned, '~' fog, '#' covered, blank: no tile or not seen.
        static void Map()
        {
            var view = GameManager.HasInstance ? GameManager.Instance.MapView : null;
            if (view == null || view.Map == null) { Console.WriteLine("no map"); return; }
            var tiles = view.Map.Tiles;
            // Bounds cover every tile; an empty tile list makes Min throw, and Main reports it.
            int x0 = tiles.Min(t => t.Position.x), x1 = tiles.Max(t => t.Position.x), y0 = tiles.Min(t => t.Position.y), y1 = tiles.Max(t => t.Position.y);
            var crew = GameManager.Player != null ? GameManager.Player.CurrentTile : null;
            var icons = new List<string>();
            Console.WriteLine($"map x {x0}..{x1}, y {y1}..{y0}; crew at {crew?.Position}");
            // The header shows the last digit of |x|; for x from -2 to 11 it reads
            // "21012345678901".
            Console.WriteLine("     " + string.Concat(Enumerable.Range(x0, x1 - x0 + 1).Select(x => (char)('0' + Math.Abs(x) % 10))));
            // Rows run from the highest y down to the lowest, so the top row is printed first.
            for (int y = y1; y >= y0; y--)
            {
                var row = "";
                for (int x = x0; x <= x1; x++)
                {
                    var t = view.Map.GetTile(x, y);
                    var icon = t?.GetContents<TileIcon>()?.Icon;
                    // Icons are listed even for tiles drawn blank or as '@'.
                    if (icon != null) icons.Add($"({x},{y}) {icon.name}");
                    // The first test that matches wins: unseen or missing, then crew, enemy
                    // colour, icon, covered, fog, and otherwise scanned.
                    row += t == null || t.Coverage == TileCoverage.Invisible ? ' ' : t == crew ? '@' : t.Color == view.TileColors.enemy ? 'X' : icon != null ? '*'
                        : t.Coverage == TileCoverage.Covered ? '#' : t.Coverage == TileCoverage.Fog ? '~' : '.';
                }
                // The four-wide row number plus its space lines up with the five-space header
                // prefix.
                Console.WriteLine($"{y,4} {row}");
            }
            if (icons.Count > 0) Console.WriteLine(string.Join("  ", icons));
        }
    }
}
