// Stands in for Panda BT's script compiler: parses indented tree scripts and binds task calls to [Task] members.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using UnityEngine;

namespace Panda
{
    sealed class BTCompiler
    {
        sealed class Ast
        {
            public string Name;
            public List<object> Args = new List<object>();
            public List<Ast> Children = new List<Ast>();
            public int Line;
            public bool IsDefinition;
        }

        static readonly HashSet<string> Composites = new HashSet<string> { "sequence", "fallback", "parallel", "race", "random", "while" };
        static readonly HashSet<string> Decorators = new HashSet<string> { "not", "mute", "repeat", "retry", "tree" };

        readonly Dictionary<string, List<(object target, MemberInfo member)>> _tasks = new Dictionary<string, List<(object, MemberInfo)>>();
        readonly Dictionary<string, Ast> _trees = new Dictionary<string, Ast>();

        public BTCompiler(GameObject host)
        {
            foreach (var component in host.GetComponents<MonoBehaviour>())
            {
                for (var t = component.GetType(); t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                {
                    foreach (var m in t.GetMembers(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (!m.IsDefined(typeof(TaskAttribute), false)) continue;
                        if (!_tasks.TryGetValue(m.Name, out var list)) _tasks[m.Name] = list = new List<(object, MemberInfo)>();
                        list.Add((component, m));
                    }
                }
            }
        }

        public BTNode Compile(IEnumerable<string> sources)
        {
            Ast first = null;
            foreach (var source in sources)
            {
                foreach (var tree in Parse(source))
                {
                    var name = tree.Args.FirstOrDefault() as string ?? throw new BTException($"line {tree.Line}: a tree needs a name");
                    if (_trees.ContainsKey(name)) throw new BTException($"line {tree.Line}: tree \"{name}\" is defined twice");
                    _trees[name] = tree;
                    first ??= tree;
                }
            }
            if (first == null) throw new BTException("no tree defined");
            foreach (var tree in _trees.Values) Check(tree);
            return Build(_trees.TryGetValue("Root", out var root) ? root : first);
        }

        public BTNode Instantiate(string name) => Build(_trees[name]);

        // Checks the shapes and binds every task once at compile time so errors show before the first tick.
        void Check(Ast a)
        {
            int n = a.Children.Count;
            bool ok = a.Name switch
            {
                "while" => n == 2,
                "not" or "mute" or "repeat" or "retry" => n == 1,
                "tree" => a.IsDefinition ? n == 1 : n == 0,
                "sequence" or "fallback" or "parallel" or "race" or "random" => n >= 1,
                _ => n == 0,
            };
            if (!ok) throw new BTException($"line {a.Line}: '{a.Name}' has {n} child node(s)");
            if (a.Name == "tree" && !a.IsDefinition && !_trees.ContainsKey(a.Args.FirstOrDefault() as string ?? ""))
                throw new BTException($"line {a.Line}: no tree named \"{a.Args.FirstOrDefault()}\"");
            if (!Composites.Contains(a.Name) && !Decorators.Contains(a.Name)) Bind(a);
            foreach (var c in a.Children) Check(c);
        }

        BTNode Build(Ast a)
        {
            BTNode node;
            switch (a.Name)
            {
                case "sequence": node = new SequenceNode(false); break;
                case "fallback": node = new SequenceNode(true); break;
                case "parallel": node = new ParallelNode(false); break;
                case "race": node = new ParallelNode(true); break;
                case "random": node = new RandomNode(a.Args.Count > 0 ? a.Args.Select(x => Convert.ToSingle(x)).ToArray() : null); break;
                case "repeat":
                case "retry": node = new LoopNode(a.Name == "retry", a.Args.Count > 0 ? Convert.ToInt32(a.Args[0]) : 0); break;
                case "while": node = new WhileNode(); break;
                case "not":
                case "mute": node = new DecoratorNode(a.Name); break;
                case "tree":
                    if (!a.IsDefinition) return new TreeCallNode(this, (string)a.Args[0]);
                    node = new DecoratorNode("tree");
                    break;
                default:
                    var (target, member, args) = Bind(a);
                    return new TaskNode(target, member, args);
            }
            foreach (var c in a.Children) node.children.Add(Build(c));
            node.Reset();
            return node;
        }

        (object, MemberInfo, object[]) Bind(Ast a)
        {
            if (!_tasks.TryGetValue(a.Name, out var candidates)) throw new BTException($"line {a.Line}: no [Task] named {a.Name}");
            foreach (var (target, member) in candidates)
            {
                if (member is PropertyInfo p && a.Args.Count == 0 && p.PropertyType == typeof(bool) && p.GetGetMethod(true) != null) return (target, p, null);
                if (member is FieldInfo f && a.Args.Count == 0 && f.FieldType == typeof(bool)) return (target, f, null);
                if (member is MethodInfo m && TryArgs(m.GetParameters(), a.Args, out var args)) return (target, m, args);
            }
            throw new BTException($"line {a.Line}: no [Task] {a.Name} takes ({string.Join(", ", a.Args.Select(x => x.GetType().Name))})");
        }

        static bool TryArgs(ParameterInfo[] ps, List<object> given, out object[] args)
        {
            args = null;
            if (given.Count > ps.Length) return false;
            var result = new object[ps.Length];
            for (int i = 0; i < ps.Length; i++)
            {
                var t = ps[i].ParameterType;
                if (i >= given.Count)
                {
                    if (!ps[i].HasDefaultValue) return false;
                    result[i] = ps[i].DefaultValue;
                    continue;
                }
                var v = given[i];
                if (v.GetType() == t) result[i] = v;
                else if (v is int k && (t == typeof(float) || t == typeof(double))) result[i] = Convert.ChangeType(k, t);
                else if (v is float f && t == typeof(double)) result[i] = (double)f;
                else return false;
            }
            args = result;
            return true;
        }

        // ---- parsing ----

        static List<Ast> Parse(string source)
        {
            var trees = new List<Ast>();
            var stack = new List<(int indent, Ast open)>();
            var lines = StripComments(source ?? "").Replace("\r", "").Split('\n');
            for (int ln = 0; ln < lines.Length; ln++)
            {
                var line = lines[ln];
                if (line.Trim().Length == 0) continue;
                int indent = 0, pos = 0;
                for (; pos < line.Length && (line[pos] == ' ' || line[pos] == '\t'); pos++) indent += line[pos] == '\t' ? 4 : 1;
                var nodes = Tokenize(line.Substring(pos), ln + 1);
                // Leaf nodes side by side on one line are siblings.
                var heads = new List<Ast>();
                for (int used = 0; used < nodes.Count;) heads.Add(Chain(nodes, used, out used));

                while (stack.Count > 0 && stack[^1].indent >= indent) stack.RemoveAt(stack.Count - 1);
                bool definition = stack.Count == 0;
                if (definition)
                {
                    if (heads.Count != 1 || heads[0].Name != "tree") throw new BTException($"line {ln + 1}: expected tree(\"Name\")");
                    heads[0].IsDefinition = true;
                    trees.Add(heads[0]);
                }
                else
                {
                    var parent = stack[^1].open ?? throw new BTException($"line {ln + 1}: '{heads[0].Name}' cannot have children");
                    parent.Children.AddRange(heads);
                }
                stack.Add((indent, OpenNode(heads[^1], definition)));
            }
            return trees;
        }

        // The node of a line that takes the indented lines below it: the last container on the line.
        static Ast OpenNode(Ast head, bool definition)
        {
            Ast open = null;
            for (var a = head; a != null; a = a.Children.LastOrDefault())
            {
                bool container = Composites.Contains(a.Name) || (Decorators.Contains(a.Name) && (a.Name != "tree" || (a == head && definition)));
                if (container) open = a;
            }
            return open;
        }

        // Nodes written on one line: a decorator takes the next node, a composite all that follow.
        static Ast Chain(List<Ast> nodes, int i, out int next)
        {
            var a = nodes[i++];
            if (Composites.Contains(a.Name))
                while (i < nodes.Count) a.Children.Add(Chain(nodes, i, out i));
            else if (Decorators.Contains(a.Name) && a.Name != "tree" && i < nodes.Count)
                a.Children.Add(Chain(nodes, i, out i));
            else if (a.Name == "tree" && i == 1 && i < nodes.Count)
                a.Children.Add(Chain(nodes, i, out i));
            next = i;
            return a;
        }

        static List<Ast> Tokenize(string text, int line)
        {
            var result = new List<Ast>();
            int i = 0;
            while (true)
            {
                while (i < text.Length && char.IsWhiteSpace(text[i])) i++;
                if (i >= text.Length) return result;
                int start = i;
                while (i < text.Length && (char.IsLetterOrDigit(text[i]) || text[i] == '_' || text[i] == '.' || text[i] == '-')) i++;
                if (i == start) throw new BTException($"line {line}: unexpected '{text[i]}'");
                var word = text.Substring(start, i - start);
                if (char.IsDigit(word[0]) || word[0] == '-')
                {
                    // "repeat 3": a bare count after a loop node.
                    if (result.Count == 0 || result[^1].Args.Count > 0) throw new BTException($"line {line}: unexpected '{word}'");
                    result[^1].Args.Add(Literal(word, line));
                    continue;
                }
                var ast = new Ast { Name = word, Line = line };
                while (i < text.Length && text[i] == ' ') i++;
                if (i < text.Length && text[i] == '(')
                {
                    i++;
                    while (true)
                    {
                        while (i < text.Length && char.IsWhiteSpace(text[i])) i++;
                        if (i >= text.Length) throw new BTException($"line {line}: missing ')'");
                        if (text[i] == ')') { i++; break; }
                        if (text[i] == ',') { i++; continue; }
                        if (text[i] == '"')
                        {
                            var sb = new StringBuilder();
                            for (i++; i < text.Length && text[i] != '"'; i++)
                                sb.Append(text[i] == '\\' && i + 1 < text.Length ? text[++i] : text[i]);
                            if (i >= text.Length) throw new BTException($"line {line}: unterminated string");
                            i++;
                            ast.Args.Add(sb.ToString());
                            continue;
                        }
                        int s = i;
                        while (i < text.Length && text[i] != ',' && text[i] != ')' && !char.IsWhiteSpace(text[i])) i++;
                        ast.Args.Add(Literal(text.Substring(s, i - s), line));
                    }
                }
                result.Add(ast);
            }
        }

        static object Literal(string s, int line)
        {
            var c = CultureInfo.InvariantCulture;
            if (s == "true") return true;
            if (s == "false") return false;
            if (int.TryParse(s, NumberStyles.Integer, c, out int k)) return k;
            if (float.TryParse(s.TrimEnd('f', 'F'), NumberStyles.Float, c, out float f)) return f;
            throw new BTException($"line {line}: bad argument '{s}'");
        }

        static string StripComments(string s)
        {
            var sb = new StringBuilder();
            bool inString = false;
            for (int i = 0; i < s.Length; i++)
            {
                if (inString)
                {
                    if (s[i] == '\\' && i + 1 < s.Length) sb.Append(s[i++]);
                    else if (s[i] == '"' || s[i] == '\n') inString = false;
                }
                else if (s[i] == '"') inString = true;
                else if (s[i] == '/' && i + 1 < s.Length && s[i + 1] == '/')
                {
                    while (i < s.Length && s[i] != '\n') i++;
                    if (i < s.Length) sb.Append('\n');
                    continue;
                }
                else if (s[i] == '/' && i + 1 < s.Length && s[i + 1] == '*')
                {
                    int end = s.IndexOf("*/", i + 2, StringComparison.Ordinal);
                    int stop = end < 0 ? s.Length : end + 2;
                    sb.Append('\n', s.Substring(i, stop - i).Count(ch => ch == '\n'));
                    i = stop - 1;
                    continue;
                }
                sb.Append(s[i]);
            }
            return sb.ToString();
        }
    }
}
