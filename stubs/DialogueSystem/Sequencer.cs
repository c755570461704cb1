// Stand-in for the Dialogue System's sequencer: plays an entry's Sequence, running SequencerCommand<Name> classes found by name.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace PixelCrushers.DialogueSystem
{
    /// <summary>A command added as a component to the Dialogue Manager object; it runs until it calls Stop().</summary>
    public class SequencerCommand : MonoBehaviour
    {
        protected string[] parameters = new string[0];
        public Transform speaker { get; private set; }
        public Transform listener { get; private set; }
        public bool isPlaying { get; private set; } = true;

        internal void Initialize(string[] args, Transform speaker, Transform listener)
        {
            parameters = args; this.speaker = speaker; this.listener = listener;
        }

        public string GetParameter(int i, string defaultValue = null) => i < parameters.Length ? parameters[i] : defaultValue;

        protected void Stop()
        {
            if (!isPlaying) return;
            isPlaying = false;
            Destroy(this);
        }
    }

    /// <summary>
    /// Sequence syntax: commands separated by ';', each "Name(arg, ...)" with an optional "@seconds" start time;
    /// {{end}} is the line's default duration. Built in: None(), Delay(seconds). Others start SequencerCommand&lt;Name&gt;.
    /// </summary>
    public class Sequencer
    {
        static readonly Dictionary<string, Type> commandTypes = new Dictionary<string, Type>();

        readonly MonoBehaviour host;
        readonly List<(float at, string name, string[] args)> pending = new List<(float, string, string[])>();
        readonly List<SequencerCommand> running = new List<SequencerCommand>();
        float holdUntil;
        Transform speaker, listener;

        public Sequencer(MonoBehaviour host) { this.host = host; }

        public bool IsPlaying => pending.Count > 0 || running.Any(c => c != null && c.isPlaying) || DialogueTime.time < holdUntil;

        public void Play(string sequence, float endDuration, Transform speaker, Transform listener)
        {
            Stop();
            this.speaker = speaker; this.listener = listener;
            float now = DialogueTime.time;
            if (string.IsNullOrWhiteSpace(sequence)) { holdUntil = now + endDuration; return; }
            var endText = endDuration.ToString(CultureInfo.InvariantCulture);
            foreach (var raw in Split(sequence.Replace("{{end}}", endText), ';'))
            {
                var cmd = raw.Trim();
                // The required keyword is dropped here, so Stop discards such a command with the
                // rest; in the Dialogue System a required command still runs when the sequence is
                // cut short.
                if (cmd.StartsWith("required ")) cmd = cmd.Substring(9).Trim();
                if (cmd.Length == 0) continue;
                float at = 0;
                // Only a number of seconds after '@' is read here; the Dialogue System also takes
                // @Message(name) to wait and ->Message(name) to send, which this stub doesn't
                // handle.
                int atIndex = cmd.LastIndexOf('@');
                if (atIndex > cmd.LastIndexOf(')'))
                {
                    float.TryParse(cmd.Substring(atIndex + 1).Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out at);
                    cmd = cmd.Substring(0, atIndex).Trim();
                }
                int open = cmd.IndexOf('(');
                var name = (open < 0 ? cmd : cmd.Substring(0, open)).Trim();
                var argText = open < 0 ? "" : cmd.Substring(open + 1, Math.Max(0, cmd.LastIndexOf(')') - open - 1));
                var args = argText.Trim().Length == 0 ? new string[0] : Split(argText, ',').Select(a => a.Trim().Trim('"')).ToArray();
                pending.Add((now + at, name, args));
            }
            Update();
        }

        public void Update()
        {
            running.RemoveAll(c => c == null || !c.isPlaying);
            float now = DialogueTime.time;
            foreach (var p in pending.Where(p => p.at <= now).ToList())
            {
                pending.Remove(p);
                Run(p.name, p.args, now);
            }
        }

        public void Stop()
        {
            pending.Clear();
            holdUntil = 0;
            foreach (var c in running) if (c != null) UnityEngine.Object.Destroy(c);
            running.Clear();
        }

        void Run(string name, string[] args, float now)
        {
            // Only None and Delay are built in; the Dialogue System's other built-in commands,
            // such as Camera or Audio, are looked up here as SequencerCommand classes.
            switch (name)
            {
                case "None": return;
                case "Delay":
                    float.TryParse(args.FirstOrDefault(), NumberStyles.Float, CultureInfo.InvariantCulture, out var d);
                    holdUntil = Mathf.Max(holdUntil, now + d);
                    return;
            }
            var type = FindCommandType(name);
            if (type == null)
            {
                if (DialogueDebug.LogWarnings) Debug.LogWarning("Dialogue System: can't find sequencer command " + name + "()");
                return;
            }
            var cmd = (SequencerCommand)host.gameObject.AddComponent(type);
            if (cmd == null) return;
            cmd.Initialize(args, speaker, listener);
            running.Add(cmd);
        }

        static Type FindCommandType(string name)
        {
            lock (commandTypes)
            {
                if (commandTypes.TryGetValue(name, out var t)) return t;
                var full = "SequencerCommand" + name;
                t = AppDomain.CurrentDomain.GetAssemblies()
                    .SelectMany(a => { try { return a.GetTypes(); } catch (System.Reflection.ReflectionTypeLoadException e) { return e.Types.Where(x => x != null); } })
                    .FirstOrDefault(x => x.Name == full && typeof(SequencerCommand).IsAssignableFrom(x) && !x.IsAbstract);
                if (t != null) commandTypes[name] = t;
                return t;
            }
        }

        static IEnumerable<string> Split(string s, char separator)
        {
            int depth = 0, start = 0;
            bool quoted = false;
            for (int i = 0; i < s.Length; i++)
            {
                char ch = s[i];
                if (ch == '"') quoted = !quoted;
                else if (!quoted && ch == '(') depth++;
                else if (!quoted && ch == ')') depth--;
                else if (!quoted && depth == 0 && ch == separator) { yield return s.Substring(start, i - start); start = i + 1; }
            }
            yield return s.Substring(start);
        }
    }
}
