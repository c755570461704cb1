// The start: plays the engine — registers the scene builders, loads the first scene, runs frames and reads the player's keyboard and mouse from stdin.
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
        const string Help =
@"commands: key K | hold K | release K | type TEXT | click NAME [right|middle] [double] | submit | move up|down|left|right
          pick NAME INDEX | mouse X Y | mclick X Y [right] | scroll D | frames N | wait S
          texts | buttons | scenes | find NAME | help | quit        (K: a KeyCode name such as F8, Return, Escape, A)";

        public static int Main(string[] args)
        {
            int startupFrames = 3600;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "-persistent" && i + 1 < args.Length) Application.persistentDataPath = args[++i];
                else if (args[i] == "-trace") Application.logMessageReceived += (text, stack, type) => { if (type == LogType.Exception) Console.Error.WriteLine(stack); };
                else if (args[i] == "-frames" && i + 1 < args.Length) startupFrames = int.Parse(args[++i], CultureInfo.InvariantCulture);
            }
            Engine.RethrowExceptions = false;
            Scenes.Register();
            SceneManager.LoadScene(0);
            // Up to the main menu (or the frame budget), then a second for its fades to settle.
            Engine.RunUntil(() => SceneManager.GetActiveScene().name == "MainMenu" || Application.QuitRequested, startupFrames);
            if (!Application.QuitRequested) Engine.RunFrames(60);

            bool echo = Console.IsInputRedirected;
            string line;
            while (!Application.QuitRequested && (line = Console.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (echo) Console.WriteLine("> " + line);
                if (line == "quit" || line == "exit") break;
                try { Run(line); }
                catch (Exception e) { Console.WriteLine("! " + e.Message); }
            }
            if (!Application.QuitRequested) Application.Quit();
            return 0;
        }

        static void Run(string line)
        {
            int sp = line.IndexOf(' ');
            string cmd = sp < 0 ? line : line.Substring(0, sp), rest = sp < 0 ? "" : line.Substring(sp + 1).Trim();
            var a = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            switch (cmd)
            {
                case "key": Input.SetKey(Key(rest), true); Engine.RunFrame(); Input.SetKey(Key(rest), false); Engine.RunFrame(); break;
                case "hold": Input.SetKey(Key(rest), true); Engine.RunFrame(); break;
                case "release": Input.SetKey(Key(rest), false); Engine.RunFrame(); break;
                case "type": Input.inputString = rest; Engine.RunFrame(); break;
                case "click":
                    var opts = a.Reverse().TakeWhile(w => w == "right" || w == "middle" || w == "double").ToList();
                    var button = opts.Contains("right") ? PointerEventData.InputButton.Right : opts.Contains("middle") ? PointerEventData.InputButton.Middle : PointerEventData.InputButton.Left;
                    EventSystem.current.Click(Named(string.Join(" ", a.Take(a.Length - opts.Count))), button, opts.Contains("double") ? 2 : 1);
                    Engine.RunFrame();
                    break;
                case "submit": EventSystem.current.Submit(); Engine.RunFrame(); break;
                case "move":
                    EventSystem.current.Move((MoveDirection)Enum.Parse(typeof(MoveDirection), rest, true));
                    Engine.RunFrame();
                    break;
                case "pick":
                    Named(string.Join(" ", a.Take(a.Length - 1))).GetComponent<Dropdown>().Pick(int.Parse(a[^1], CultureInfo.InvariantCulture));
                    Engine.RunFrame();
                    break;
                case "mouse": EventSystem.current.SetPointerOver(null); Input.mousePosition = Pos(a); Engine.RunFrame(); break;
                case "mclick":
                    int b = a.Length > 2 && a[2] == "right" ? 1 : 0;
                    EventSystem.current.SetPointerOver(null);
                    Input.mousePosition = Pos(a);
                    Input.SetMouseButton(b, true); Engine.RunFrame();
                    Input.SetMouseButton(b, false); Engine.RunFrame();
                    break;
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
                    foreach (var t in Object.FindObjectsOfType<Transform>(true).Where(t => t.name == rest))
                        Console.WriteLine($"{PathOf(t)} active={t.gameObject.activeInHierarchy} [{string.Join(", ", t.GetComponents<Component>().Select(c => c.GetType().Name))}]");
                    break;
                case "help": Console.WriteLine(Help); break;
                default: Console.WriteLine("? unknown command: " + cmd + "\n" + Help); break;
            }
        }

        static KeyCode Key(string name)
        {
            var n = name.Trim().ToLowerInvariant();
            if (n == "enter") n = "return";
            if (n == "esc") n = "escape";
            if (n.Length == 1 && char.IsDigit(n[0])) n = "alpha" + n;
            return Enum.TryParse(n, true, out KeyCode k) ? k : throw new ArgumentException("no such key: " + name);
        }

        static Vector3 Pos(string[] a) => new Vector3(float.Parse(a[0], CultureInfo.InvariantCulture), float.Parse(a[1], CultureInfo.InvariantCulture), 0);

        // An active object by name or path; among equal names, an interactable control first.
        static GameObject Named(string name)
        {
            var g = GameObject.Find(name);
            if (g != null) return g;
            var found = Object.FindObjectsOfType<Transform>()
                .Where(t => string.Equals(t.name, name, StringComparison.OrdinalIgnoreCase) || PathOf(t).EndsWith("/" + name, StringComparison.OrdinalIgnoreCase))
                .OrderBy(t => t.GetComponent<Selectable>() is Selectable s && s.IsInteractable() ? 0 : 1).FirstOrDefault();
            return found != null ? found.gameObject : throw new ArgumentException("no active object named " + name);
        }

        static string PathOf(Transform t) => t.parent == null ? t.name : PathOf(t.parent) + "/" + t.name;

        static string Label(Component c)
        {
            if (c is TMP_InputField tf) return tf.text;
            if (c is InputField f) return f.text;
            var tmp = c.GetComponentInChildren<TMP_Text>();
            if (tmp != null && !string.IsNullOrEmpty(tmp.text)) return tmp.text;
            var txt = c.GetComponentInChildren<Text>();
            return txt != null ? txt.text : "";
        }

        // Shown: active, enabled, under no disabled Canvas and no fully transparent CanvasGroup.
        static bool Shown(Behaviour b)
        {
            if (!b.isActiveAndEnabled) return false;
            foreach (var c in b.GetComponentsInParent<Canvas>()) if (!c.enabled) return false;
            foreach (var g in b.GetComponentsInParent<CanvasGroup>()) if (g.alpha <= 0) return false;
            return true;
        }

        // The texts a player would see.
        static void Texts()
        {
            var list = new List<(string path, string text)>();
            foreach (var t in Object.FindObjectsOfType<TMP_Text>()) if (Shown(t) && !string.IsNullOrWhiteSpace(t.text)) list.Add((PathOf(t.transform), t.text));
            foreach (var t in Object.FindObjectsOfType<Text>()) if (Shown(t) && !string.IsNullOrWhiteSpace(t.text)) list.Add((PathOf(t.transform), t.text));
            foreach (var f in Object.FindObjectsOfType<TMP_InputField>()) if (Shown(f)) list.Add((PathOf(f.transform), "[" + f.text + "]"));
            foreach (var f in Object.FindObjectsOfType<InputField>()) if (Shown(f)) list.Add((PathOf(f.transform), "[" + f.text + "]"));
            foreach (var (path, text) in list.OrderBy(x => x.path, StringComparer.Ordinal))
                Console.WriteLine($"{path}: {text.Replace("\n", "\n    ")}");
        }

        static void Buttons()
        {
            foreach (var s in Object.FindObjectsOfType<Selectable>().Where(s => s.IsInteractable() && Shown(s)).OrderBy(s => PathOf(s.transform), StringComparer.Ordinal))
                Console.WriteLine($"{s.name} ({s.GetType().Name}) {PathOf(s.transform)} \"{Label(s)}\"");
        }
    }
}
