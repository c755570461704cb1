// Stands in for DOTween's tween core (DG.Tweening Tween/Tweener/Sequence): tweens run on the engine's frame time.
using System;
using System.Collections.Generic;
using DG.Tweening.Core;
using UnityEngine;

namespace DG.Tweening.Core
{
    public delegate T DOGetter<out T>();
    public delegate void DOSetter<in T>(T pNewValue);
}

namespace DG.Tweening
{
    public delegate void TweenCallback();

    /// <summary>
    /// Incremental plays like Restart here: every loop starts again from the same start value.
    /// DOTween instead moves the start and end on by the full change after each loop.
    /// </summary>
    public enum LoopType { Restart, Yoyo, Incremental }

    public enum ScrambleMode { None, All, Uppercase, Lowercase, Numerals, Custom }

    // Numbered as the library numbers them (serialized fields store the number).
    public enum Ease
    {
        /// <summary>
        /// The list stops at InOutBounce. DOTween's Flash, InFlash, OutFlash and InOutFlash eases,
        /// and the internal values that follow them, are not defined in this stub.
        /// </summary>
        Unset, Linear, InSine, OutSine, InOutSine, InQuad, OutQuad, InOutQuad, InCubic, OutCubic, InOutCubic,
        InQuart, OutQuart, InOutQuart, InQuint, OutQuint, InOutQuint, InExpo, OutExpo, InOutExpo,
        InCirc, OutCirc, InOutCirc, InElastic, OutElastic, InOutElastic, InBack, OutBack, InOutBack,
        InBounce, OutBounce, InOutBounce
    }

    public abstract class Tween
    {
        internal float duration, delay, delayLeft, position;
        internal int loops = 1, completedLoops;
        internal LoopType loopType;
        internal Ease ease = Ease.OutQuad;
        internal bool active = true, playing = true, started, complete, ignoreTimeScale;
        internal Sequence parent;
        internal object target;
        internal TweenCallback onComplete, onUpdate;

        internal Tween Root => parent == null ? this : parent.Root;
        internal float Progress => completedLoops * duration + position;
        // A tween inside a sequence plays its loops once through; an endless one plays one cycle.
        internal float NestedDuration => duration * Math.Max(loops, 1);
        internal bool TargetLost => target is UnityEngine.Object o && o == null;

        // Root tweens: called by the manager each frame.
        internal void Tick(float dt)
        {
            if (!active || !playing) return;
            if (delayLeft > 0f)
            {
                delayLeft -= dt;
                if (delayLeft > 0f) return;
                dt = -delayLeft;
                delayLeft = 0f;
            }
            Advance(dt, true);
        }

        // Moves the tween forward by dt seconds (past its delay), fires its callbacks in order.
        internal void Advance(float dt, bool callbacks)
        {
            if (!active || complete) return;
            if (!started)
            {
                started = true;
                if (TargetLost) { Root.Die(); return; }
                Startup();
                if (!active) return;
            }
            int total = parent != null ? Math.Max(loops, 1) : loops;
            bool finished = false;
            while (true)
            {
                float from = position, room = duration - position;
                bool loopEnd = dt >= room - 1e-5f;
                float used = loopEnd ? room : dt;
                dt = Math.Max(dt - used, 0f);
                position = loopEnd ? duration : position + used;
                Render(from, position, callbacks);
                if (!Root.active) return;
                if (!loopEnd) break;
                completedLoops++;
                if (total >= 0 && completedLoops >= total) { finished = true; break; }
                position = 0f;
                OnLoopRestart();
                if (dt <= 0f || duration <= 0f) break;
            }
            if (callbacks) Fire(onUpdate);
            if (finished && Root.active) Finish(callbacks);
        }

        internal void Finish(bool callbacks)
        {
            complete = true;
            if (callbacks || parent == null) Fire(onComplete);
            if (parent == null && active) Die();
        }

        internal void Fire(TweenCallback cb)
        {
            if (cb == null) return;
            try { cb(); }
            catch (Exception e) { Report(e); }
        }

        // Logged like an engine message's exception (and rethrown when the engine is set to rethrow).
        internal static void Report(Exception e)
        {
            Debug.LogException(e);
            if (Engine.RethrowExceptions) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e).Throw();
        }

        // Kills this tween and everything inside it without callbacks.
        internal virtual void Die() => active = false;

        // Goes to the end of the last loop (an endless tween to the end of one cycle), without the
        // callbacks inside a sequence; then fires OnComplete.
        internal void CompleteNow()
        {
            if (!active || complete) return;
            if (!started) { started = true; if (TargetLost) { Root.Die(); return; } Startup(); }
            int total = Math.Max(loops, 1);
            completedLoops = total - 1;
            float from = position;
            position = duration;
            Render(from, duration, false);
            if (!active) return;
            completedLoops = total;
            Finish(false);
        }

        internal virtual void Startup() { }
        internal virtual void OnLoopRestart() { }
        internal virtual void Rewind() { position = 0f; completedLoops = 0; complete = false; }

        // Shows the state at the loop position `to` (having been at `from`).
        internal abstract void Render(float from, float to, bool callbacks);
    }

    public abstract class Tweener : Tween
    {
        internal bool Forward => !(loopType == LoopType.Yoyo && completedLoops % 2 == 1);

        internal override void Render(float from, float to, bool callbacks)
        {
            float t = duration > 0f ? to / duration : 1f;
            if (!Forward) t = 1f - t;
            if (TargetLost) { Root.Die(); return; }
            try { Apply(EaseFunctions.Evaluate(ease, t)); }
            catch (NullReferenceException e)
            {
                // The library's safe mode: a tween whose target went missing is killed.
                Debug.LogWarning("DOTween: a tween's target is missing, the tween is killed: " + e.Message);
                Root.Die();
            }
        }

        internal override void Rewind()
        {
            base.Rewind();
            if (started && !TargetLost) Render(0f, 0f, false);
        }

        internal abstract void Apply(float easedTime);
        internal abstract void SetFrom(bool relative);
    }

    // A tween of one value through a getter and a setter.
    internal sealed class ValueTweener<T> : Tweener
    {
        readonly DOGetter<T> _getter;
        readonly DOSetter<T> _setter;
        readonly Func<T, T, float, T> _lerp;
        readonly Func<T, T, T> _add;
        T _start, _end;
        bool _fromSet;
        internal Action onStartup;

        internal ValueTweener(DOGetter<T> getter, DOSetter<T> setter, T endValue, float duration, Func<T, T, float, T> lerp, Func<T, T, T> add, object target)
        {
            _getter = getter; _setter = setter; _end = endValue; _lerp = lerp; _add = add;
            this.duration = Math.Max(duration, 0f);
            this.target = target;
            TweenManager.Add(this);
        }

        internal override void Startup()
        {
            onStartup?.Invoke();
            if (!_fromSet) _start = _getter();
        }

        internal override void Apply(float e) => _setter(_lerp(_start, _end, e));

        internal override void SetFrom(bool relative)
        {
            if (TargetLost) return;
            T current = _getter();
            _start = relative && _add != null ? _add(current, _end) : _end;
            _end = current;
            _fromSet = true;
            _setter(_start);
        }
    }

    public sealed class Sequence : Tween
    {
        sealed class Item { public float start; public Tween tween; public TweenCallback callback; public bool fired; }

        readonly List<Item> _items = new List<Item>();
        internal float lastInsertTime;

        internal Sequence() { ease = Ease.Linear; TweenManager.Add(this); }

        internal void InsertAt(float at, Tween t)
        {
            if (t == null || !t.active || t.parent != null || t == this) return;
            t.parent = this;
            float start = at + t.delay;
            t.delay = t.delayLeft = 0f;
            if (target == null) target = t.target;
            Add(new Item { start = start, tween = t });
            duration = Math.Max(duration, start + t.NestedDuration);
        }

        internal void InsertCallbackAt(float at, TweenCallback cb)
        {
            Add(new Item { start = at, callback = cb });
            duration = Math.Max(duration, at);
        }

        internal void Prepend(float interval)
        {
            foreach (var item in _items) item.start += interval;
            duration += interval;
            lastInsertTime += interval;
        }

        void Add(Item item)
        {
            int i = _items.Count;
            while (i > 0 && _items[i - 1].start > item.start) i--;
            _items.Insert(i, item);
        }

        internal override void Render(float from, float to, bool callbacks)
        {
            foreach (var item in _items)
            {
                if (item.start > to) break;
                if (item.callback != null)
                {
                    if (item.fired) continue;
                    item.fired = true;
                    if (callbacks) Fire(item.callback);
                }
                else
                {
                    var t = item.tween;
                    if (t.complete) continue;
                    float local = Math.Min(to - item.start, t.NestedDuration);
                    t.Advance(Math.Max(local - t.Progress, 0f), callbacks);
                }
                if (!Root.active) return;
            }
        }

        internal override void OnLoopRestart()
        {
            for (int i = _items.Count - 1; i >= 0; i--)
            {
                _items[i].fired = false;
                _items[i].tween?.Rewind();
            }
        }

        internal override void Rewind()
        {
            base.Rewind();
            OnLoopRestart();
        }

        internal override void Die()
        {
            active = false;
            foreach (var item in _items) item.tween?.Die();
        }
    }

    internal static class EaseFunctions
    {
        /// <summary>
        /// Back eases always use this overshoot, which is DOTween's default. Unlike DOTween's
        /// SetEase overloads, this stub gives no way to set another overshoot, or an elastic
        /// amplitude and period, for a tween.
        /// </summary>
        const float BackOvershoot = 1.70158f;

        internal static float Evaluate(Ease ease, float t)
        {
            if (ease == Ease.Linear) return t;
            if (ease == Ease.Unset) ease = Ease.OutQuad;
            int index = (int)ease - (int)Ease.InSine;
            int family = index / 3, kind = index % 3;
            switch (kind)
            {
                case 0: return In(family, t);
                case 1: return 1f - In(family, 1f - t);
                default: return t < 0.5f ? In(family, 2f * t) * 0.5f : 1f - In(family, 2f - 2f * t) * 0.5f;
            }
        }

        // The "in" form of each family: sine, quad, cubic, quart, quint, expo, circ, elastic, back, bounce.
        static float In(int family, float t)
        {
            switch (family)
            {
                case 0: return 1f - (float)Math.Cos(t * Math.PI / 2);
                case 1: return t * t;
                case 2: return t * t * t;
                case 3: return t * t * t * t;
                case 4: return t * t * t * t * t;
                case 5: return t <= 0f ? 0f : (float)Math.Pow(2, 10 * (t - 1));
                case 6: return 1f - (float)Math.Sqrt(Math.Max(0f, 1f - t * t));
                case 7: return t <= 0f || t >= 1f ? t : -(float)(Math.Pow(2, 10 * (t - 1)) * Math.Sin((t - 1.075f) * 2 * Math.PI / 0.3f));
                case 8: return t * t * ((BackOvershoot + 1f) * t - BackOvershoot);
                default: return 1f - OutBounce(1f - t);
            }
        }

        static float OutBounce(float t)
        {
            if (t < 1f / 2.75f) return 7.5625f * t * t;
            if (t < 2f / 2.75f) { t -= 1.5f / 2.75f; return 7.5625f * t * t + 0.75f; }
            if (t < 2.5f / 2.75f) { t -= 2.25f / 2.75f; return 7.5625f * t * t + 0.9375f; }
            t -= 2.625f / 2.75f; return 7.5625f * t * t + 0.984375f;
        }
    }
}
