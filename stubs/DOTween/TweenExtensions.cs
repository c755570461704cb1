// Stands in for DOTween's settings and control extensions (DG.Tweening TweenSettingsExtensions, TweenExtensions).
using System;
using UnityEngine;

namespace DG.Tweening
{
    public static class TweenSettingsExtensions
    {
        /// <summary>
        /// Only a null tween is skipped here, whereas DOTween also leaves a tween that is no longer
        /// active (killed) unchanged; OnComplete and OnUpdate below differ from DOTween in the same
        /// way.
        /// </summary>
        public static T SetEase<T>(this T t, Ease ease) where T : Tween { if (t != null) t.ease = ease; return t; }

        public static T SetDelay<T>(this T t, float delay) where T : Tween
        {
            if (t != null && !t.started && t.parent == null) t.delay = t.delayLeft = Math.Max(delay, 0f);
            return t;
        }

        public static T SetLoops<T>(this T t, int loops, LoopType loopType = LoopType.Restart) where T : Tween
        {
            if (t != null && !t.started) { t.loops = loops == 0 ? 1 : loops < 0 ? -1 : loops; t.loopType = loopType; }
            return t;
        }

        public static T OnComplete<T>(this T t, TweenCallback action) where T : Tween { if (t != null) t.onComplete = action; return t; }

        public static T OnUpdate<T>(this T t, TweenCallback action) where T : Tween { if (t != null) t.onUpdate = action; return t; }

        // Plays from the given value (or current + value when relative) to the current one; the
        // target takes the start value at once.
        public static T From<T>(this T t, bool isRelative = false) where T : Tweener
        {
            if (t != null && t.active && !t.started) t.SetFrom(isRelative);
            return t;
        }

        public static Sequence Append(this Sequence s, Tween t)
        {
            if (s == null || t == null) return s;
            s.lastInsertTime = s.duration;
            s.InsertAt(s.duration, t);
            return s;
        }

        public static Sequence Join(this Sequence s, Tween t)
        {
            s?.InsertAt(s.lastInsertTime, t);
            return s;
        }

        public static Sequence Insert(this Sequence s, float atPosition, Tween t)
        {
            if (s == null) return s;
            s.lastInsertTime = atPosition;
            s.InsertAt(atPosition, t);
            return s;
        }

        public static Sequence AppendCallback(this Sequence s, TweenCallback callback)
        {
            if (s == null || callback == null) return s;
            s.lastInsertTime = s.duration;
            s.InsertCallbackAt(s.duration, callback);
            return s;
        }

        public static Sequence AppendInterval(this Sequence s, float interval)
        {
            if (s == null) return s;
            s.lastInsertTime = s.duration;
            s.duration += Math.Max(interval, 0f);
            return s;
        }

        public static Sequence PrependInterval(this Sequence s, float interval)
        {
            s?.Prepend(Math.Max(interval, 0f));
            return s;
        }
    }

    public static class TweenExtensions
    {
        public static bool IsActive(this Tween t) => t != null && t.active;

        // A tween inside a sequence is controlled by the sequence and is not killed on its own.
        public static void Kill(this Tween t, bool complete = false)
        {
            if (t == null || !t.active) return;
            if (t.parent != null) { Debug.LogWarning("DOTween: a tween inside a sequence can't be killed on its own."); return; }
            if (complete) t.CompleteNow();
            t.Die();
        }

        public static T Play<T>(this T t) where T : Tween { if (t != null) t.playing = true; return t; }

        // Yields until the tween completes or is killed.
        public static Coroutine WaitForCompletion(this Tween t)
        {
            if (t == null || !t.active) return null;
            return TweenManager.Component.StartCoroutine(DOTweenComponent.WaitFor(t));
        }
    }
}
