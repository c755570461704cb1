// Stands in for Panda BT's runtime: PandaBehaviour, Task, TaskAttribute, Status and BehaviourTree types.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace Panda
{
    public enum Status { Running, Succeeded, Failed }

    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Field)]
    public class TaskAttribute : Attribute
    {
    }

    /// <summary>
    /// Panda BT's own Task also has members such as Complete(bool) and debugInfo, while this stub's
    /// Task offers only Succeed, Fail, isStarting and current.
    /// </summary>
    public sealed class Task
    {
        public static Task current { get; internal set; }

        internal Status? result;
        public bool isStarting { get; internal set; }

        public void Succeed() => result = Status.Succeeded;
        public void Fail() => result = Status.Failed;
    }

    public class BehaviourTree
    {
        /// <summary>
        /// Panda BT's UpdateOrder also has LateUpdate and FixedUpdate, but this stub has only
        /// Update and Manual, and PandaBehaviour ticks by itself only from Update.
        /// </summary>
        public enum UpdateOrder { Update, Manual }

        public class InspectorGuiData
        {
        }
    }

    public class PandaBehaviour : MonoBehaviour
    {
        public TextAsset[] scripts;
        public BehaviourTree.InspectorGuiData[] sourceInfos;
        public BehaviourTree.UpdateOrder tickOn = BehaviourTree.UpdateOrder.Update;
        public event Action OnTicked;

        string[] _sources;
        BTNode _root;
        bool _compiled, _broken;

        public Status status => _broken ? Status.Failed : _root == null || !_root.started ? Status.Running : _root.status;

        // Takes the current scripts as the source to compile.
        public void Apply()
        {
            _sources = (scripts ?? new TextAsset[0]).Where(s => s != null).Select(s => s.text).ToArray();
            _compiled = false;
        }

        public void Compile()
        {
            if (_sources == null) Apply();
            _compiled = true;
            _broken = false;
            _root = null;
            try
            {
                _root = new BTCompiler(gameObject).Compile(_sources);
            }
            catch (BTException e)
            {
                _broken = true;
                Debug.LogError("Panda BT: " + e.Message);
            }
        }

        public void Reset() => _root?.Reset();

        public void Tick()
        {
            if (!_compiled) Compile();
            if (_root != null)
            {
                // The root tree is repeated: once it has completed, the next tick starts it again.
                if (_root.started && _root.status != Status.Running) _root.Reset();
                _root.Tick();
            }
            OnTicked?.Invoke();
        }

        void Update()
        {
            if (tickOn == BehaviourTree.UpdateOrder.Update) Tick();
        }

        [Task] void Succeed() => Task.current.Succeed();
        [Task] void Fail() => Task.current.Fail();
        [Task] void Running() { }
    }

    public class BTException : Exception
    {
        public BTException(string message) : base(message) { }
    }

    abstract class BTNode
    {
        public Status status;
        public bool started;
        public readonly List<BTNode> children = new List<BTNode>();

        public Status Tick()
        {
            bool starting = !started;
            started = true;
            status = DoTick(starting);
            return status;
        }

        public virtual void Reset()
        {
            started = false;
            status = Status.Running;
            foreach (var c in children) c.Reset();
        }

        protected abstract Status DoTick(bool starting);
    }

    sealed class SequenceNode : BTNode
    {
        readonly bool _fallback;
        int _index;
        public SequenceNode(bool fallback) { _fallback = fallback; }
        public override void Reset() { base.Reset(); _index = 0; }

        protected override Status DoTick(bool starting)
        {
            var stop = _fallback ? Status.Succeeded : Status.Failed;
            for (; _index < children.Count; _index++)
            {
                var s = children[_index].Tick();
                if (s == Status.Running || s == stop) return s;
            }
            return _fallback ? Status.Failed : Status.Succeeded;
        }
    }

    // parallel: fails when any child fails, succeeds when all succeed. race: the reverse.
    sealed class ParallelNode : BTNode
    {
        readonly bool _race;
        public ParallelNode(bool race) { _race = race; }

        protected override Status DoTick(bool starting)
        {
            var decisive = _race ? Status.Succeeded : Status.Failed;
            bool allDone = true;
            foreach (var c in children)
            {
                var s = c.started && c.status != Status.Running ? c.status : c.Tick();
                if (s == decisive) return s;
                if (s == Status.Running) allDone = false;
            }
            return allDone ? (_race ? Status.Failed : Status.Succeeded) : Status.Running;
        }
    }

    sealed class RandomNode : BTNode
    {
        readonly float[] _weights;
        int _pick;
        public RandomNode(float[] weights) { _weights = weights; }

        protected override Status DoTick(bool starting)
        {
            if (starting)
            {
                var w = _weights != null && _weights.Length == children.Count ? _weights : children.Select(_ => 1f).ToArray();
                float r = UnityEngine.Random.value * w.Sum();
                _pick = children.Count - 1;
                for (int i = 0; i < w.Length; i++)
                {
                    if (r < w[i]) { _pick = i; break; }
                    r -= w[i];
                }
            }
            return children[_pick].Tick();
        }
    }

    // repeat [n] restarts its child after each success (fails on failure); retry [n] after each failure.
    // Unbounded ones restart on the next tick, so a child that completes at once cannot loop within one tick.
    sealed class LoopNode : BTNode
    {
        readonly bool _retry;
        readonly int _times;
        int _count;
        public LoopNode(bool retry, int times) { _retry = retry; _times = times; }
        public override void Reset() { base.Reset(); _count = 0; }

        protected override Status DoTick(bool starting)
        {
            var again = _retry ? Status.Failed : Status.Succeeded;
            var child = children[0];
            while (true)
            {
                if (child.started && child.status == again) child.Reset();
                var s = child.Tick();
                if (s != again) return s;
                _count++;
                if (_times > 0 && _count >= _times) return s;
                if (_times <= 0) return Status.Running;
            }
        }
    }

    sealed class WhileNode : BTNode
    {
        protected override Status DoTick(bool starting)
        {
            var condition = children[0];
            if (condition.started && condition.status != Status.Running) condition.Reset();
            var c = condition.Tick();
            if (c != Status.Succeeded) return c;
            return children[1].Tick();
        }
    }

    sealed class DecoratorNode : BTNode
    {
        readonly string _kind;
        public DecoratorNode(string kind) { _kind = kind; }

        protected override Status DoTick(bool starting)
        {
            var s = children[0].Tick();
            if (s == Status.Running || _kind == "tree") return s;
            if (_kind == "mute") return Status.Succeeded;
            return s == Status.Succeeded ? Status.Failed : Status.Succeeded;
        }
    }

    // A call of another tree: its body is built on first use, so each call site keeps its own state
    // and a tree may call itself.
    sealed class TreeCallNode : BTNode
    {
        readonly BTCompiler _compiler;
        readonly string _name;
        public TreeCallNode(BTCompiler compiler, string name) { _compiler = compiler; _name = name; }

        protected override Status DoTick(bool starting)
        {
            if (children.Count == 0) children.Add(_compiler.Instantiate(_name));
            return children[0].Tick();
        }
    }

    sealed class TaskNode : BTNode
    {
        readonly object _target;
        readonly MemberInfo _member;
        readonly object[] _args;
        readonly Task _task = new Task();

        public TaskNode(object target, MemberInfo member, object[] args) { _target = target; _member = member; _args = args; }

        public override void Reset() { base.Reset(); _task.result = null; }

        protected override Status DoTick(bool starting)
        {
            var previous = Task.current;
            Task.current = _task;
            _task.isStarting = starting;
            if (starting) _task.result = null;
            try
            {
                object value = _member switch
                {
                    MethodInfo m => m.Invoke(_target, _args),
                    PropertyInfo p => p.GetValue(_target),
                    FieldInfo f => f.GetValue(_target),
                    _ => null,
                };
                if (value is bool b) return b ? Status.Succeeded : Status.Failed;
                return _task.result ?? Status.Running;
            }
            catch (TargetInvocationException e) when (e.InnerException != null)
            {
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                throw;
            }
            finally
            {
                _task.isStarting = false;
                Task.current = previous;
            }
        }
    }
}
