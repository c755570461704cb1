// Stands in for DOTween's manager and entry points (DG.Tweening DOTween, DOVirtual), driven by the engine's frame loop.
using System;
using System.Collections;
using System.Collections.Generic;
using DG.Tweening.Core;
using UnityEngine;

namespace DG.Tweening
{
    // The hidden object whose Update moves every tween once a frame.
    internal sealed class DOTweenComponent : MonoBehaviour
    {
        /// <summary>
        /// Tweens move only in this Update pass, on scaled or unscaled delta time. DOTween can also
        /// run a tween in LateUpdate, in FixedUpdate or by manual update, and this stub gives no
        /// way to choose those.
        /// </summary>
        void Update() => TweenManager.Update(Time.deltaTime, Time.unscaledDeltaTime);

        void OnDestroy() { if (TweenManager.component == this) TweenManager.Clear(); }

        internal static IEnumerator WaitFor(Tween t)
        {
            while (t.active && !t.complete) yield return null;
        }
    }

    internal static class TweenManager
    {
        internal static DOTweenComponent component;
        static readonly List<Tween> tweens = new List<Tween>();

        internal static DOTweenComponent Component
        {
            get
            {
                if (component == null)
                {
                    // A new engine world (the old hidden object is gone): the old world's tweens go with it.
                    if (!ReferenceEquals(component, null)) Clear();
                    var go = new GameObject("[DOTween]");
                    UnityEngine.Object.DontDestroyOnLoad(go);
                    component = go.AddComponent<DOTweenComponent>();
                }
                return component;
            }
        }

        internal static void Add(Tween t)
        {
            _ = Component;
            tweens.Add(t);
        }

        internal static void Update(float dt, float unscaledDt)
        {
            // Tweens made by callbacks during this pass start moving next frame.
            int count = tweens.Count;
            for (int i = 0; i < count; i++)
            {
                var t = tweens[i];
                if (t.active && t.parent == null) t.Tick(t.ignoreTimeScale ? unscaledDt : dt);
            }
            tweens.RemoveAll(t => !t.active || t.parent != null);
        }

        internal static void Clear()
        {
            foreach (var t in tweens) t.Die();
            tweens.Clear();
        }

        // Root tweens that are alive now (a snapshot, so callbacks may change the list).
        internal static List<Tween> Alive() => tweens.FindAll(t => t.active && t.parent == null);
    }

    public static class DOTween
    {
        public static Tweener To(DOGetter<float> getter, DOSetter<float> setter, float endValue, float duration)
            => new ValueTweener<float>(getter, setter, endValue, duration, Lerps.Float, Lerps.Add, null);

        public static Tweener To(DOGetter<int> getter, DOSetter<int> setter, int endValue, float duration)
            => new ValueTweener<int>(getter, setter, endValue, duration, (a, b, t) => (int)Math.Round(a + (b - a) * t), (a, b) => a + b, null);

        public static Tweener To(DOGetter<Color> getter, DOSetter<Color> setter, Color endValue, float duration)
            => new ValueTweener<Color>(getter, setter, endValue, duration, Lerps.Color, Lerps.Add, null);

        public static Sequence Sequence() => new Sequence();

        // Kills every tween except those whose target is one of idsOrTargetsToExclude.
        public static int KillAll(bool complete = false, params object[] idsOrTargetsToExclude)
        {
            int n = 0;
            foreach (var t in TweenManager.Alive())
            {
                // Each excluded entry is compared only with a tween's target, because these tweens
                // carry no id. DOTween also skips a tween whose id is in the list.
                if (idsOrTargetsToExclude != null && t.target != null && Array.IndexOf(idsOrTargetsToExclude, t.target) >= 0) continue;
                t.Kill(complete);
                n++;
            }
            return n;
        }

        internal static int KillTarget(object target, bool complete)
        {
            int n = 0;
            foreach (var t in TweenManager.Alive())
            {
                if (!ReferenceEquals(t.target, target) || !t.active) continue;
                t.Kill(complete);
                n++;
            }
            return n;
        }

        /// <summary>
        /// Tweens complete with their nested sequence callbacks always skipped, and nothing can ask
        /// for them. DOTween's complete calls take a withCallbacks flag that fires those callbacks
        /// when it is true.
        /// </summary>
        internal static int CompleteTarget(object target)
        {
            int n = 0;
            foreach (var t in TweenManager.Alive())
            {
                if (!ReferenceEquals(t.target, target) || !t.active) continue;
                t.CompleteNow();
                n++;
            }
            return n;
        }
    }

    public static class DOVirtual
    {
        public static Tween DelayedCall(float delay, TweenCallback callback, bool ignoreTimeScale = true)
        {
            var s = new Sequence { ignoreTimeScale = ignoreTimeScale, onComplete = callback };
            s.duration = Math.Max(delay, 0f);
            return s;
        }

        public static float EasedValue(float from, float to, float lifetimePercentage, Ease easeType)
            => from + (to - from) * EaseFunctions.Evaluate(easeType, lifetimePercentage);
    }

    internal static class Lerps
    {
        internal static float Float(float a, float b, float t) => a + (b - a) * t;
        internal static float Add(float a, float b) => a + b;
        internal static Vector2 Vector2(Vector2 a, Vector2 b, float t) => new Vector2(a.x + (b.x - a.x) * t, a.y + (b.y - a.y) * t);
        internal static Vector2 Add(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
        internal static Vector3 Vector3(Vector3 a, Vector3 b, float t) => new Vector3(a.x + (b.x - a.x) * t, a.y + (b.y - a.y) * t, a.z + (b.z - a.z) * t);
        internal static Vector3 Add(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        internal static Color Color(Color a, Color b, float t) => new Color(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t);
        internal static Color Add(Color a, Color b) => new Color(a.r + b.r, a.g + b.g, a.b + b.b, a.a + b.a);
        internal static float Snap(float v, bool snapping) => snapping ? (float)Math.Round(v) : v;
        internal static Vector2 Snap(Vector2 v, bool snapping) => snapping ? new Vector2(Snap(v.x, true), Snap(v.y, true)) : v;
        internal static Vector3 Snap(Vector3 v, bool snapping) => snapping ? new Vector3(Snap(v.x, true), Snap(v.y, true), Snap(v.z, true)) : v;

        // Shortest turn per axis, as euler angles.
        internal static Vector3 Euler(Vector3 a, Vector3 b, float t) => new Vector3(a.x + Turn(a.x, b.x) * t, a.y + Turn(a.y, b.y) * t, a.z + Turn(a.z, b.z) * t);
        static float Turn(float from, float to)
        {
            float d = (to - from) % 360f;
            if (d > 180f) d -= 360f;
            if (d < -180f) d += 360f;
            return d;
        }

        internal static Quaternion Slerp(Quaternion a, Quaternion b, float t)
        {
            double dot = a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w;
            float sign = 1f;
            if (dot < 0) { dot = -dot; sign = -1f; }
            double wa = 1 - t, wb = t;
            if (dot < 0.9995)
            {
                double theta = Math.Acos(dot), sin = Math.Sin(theta);
                wa = Math.Sin((1 - t) * theta) / sin;
                wb = Math.Sin(t * theta) / sin;
            }
            float fa = (float)wa, fb = (float)wb * sign;
            var q = new Quaternion(a.x * fa + b.x * fb, a.y * fa + b.y * fb, a.z * fa + b.z * fb, a.w * fa + b.w * fb);
            float len = (float)Math.Sqrt(q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w);
            return len > 0f ? new Quaternion(q.x / len, q.y / len, q.z / len, q.w / len) : b;
        }

        // A shake about the start that dies away to nothing at the end; elasticity scales the back swings.
        internal static Vector3 Punch(Vector3 start, Vector3 punch, float t, int vibrato, float elasticity)
        {
            float wave = (float)Math.Sin(t * Math.Max(vibrato, 1) * Math.PI) * (1f - t);
            if (wave < 0f) wave *= elasticity;
            return new Vector3(start.x + punch.x * wave, start.y + punch.y * wave, start.z + punch.z * wave);
        }
    }
}
