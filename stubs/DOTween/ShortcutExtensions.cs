// Stands in for DOTween's shortcut extensions on engine objects (DG.Tweening ShortcutExtensions, DOTweenModuleAudio).
using UnityEngine;
using UnityEngine.Audio;

namespace DG.Tweening
{
    public static class ShortcutExtensions
    {
        internal static Tweener Float(DG.Tweening.Core.DOGetter<float> get, DG.Tweening.Core.DOSetter<float> set, float end, float duration, object target)
            => new ValueTweener<float>(get, set, end, duration, Lerps.Float, Lerps.Add, target);
        internal static Tweener Vector2(DG.Tweening.Core.DOGetter<Vector2> get, DG.Tweening.Core.DOSetter<Vector2> set, Vector2 end, float duration, object target)
            => new ValueTweener<Vector2>(get, set, end, duration, Lerps.Vector2, Lerps.Add, target);
        internal static Tweener Vector3(DG.Tweening.Core.DOGetter<Vector3> get, DG.Tweening.Core.DOSetter<Vector3> set, Vector3 end, float duration, object target)
            => new ValueTweener<Vector3>(get, set, end, duration, Lerps.Vector3, Lerps.Add, target);
        internal static Tweener Color(DG.Tweening.Core.DOGetter<Color> get, DG.Tweening.Core.DOSetter<Color> set, Color end, float duration, object target)
            => new ValueTweener<Color>(get, set, end, duration, Lerps.Color, Lerps.Add, target);
        internal static Color WithAlpha(Color c, float a) => new Color(c.r, c.g, c.b, a);

        public static Tweener DOMove(this Transform target, Vector3 endValue, float duration, bool snapping = false)
            => Vector3(() => target.position, v => target.position = Lerps.Snap(v, snapping), endValue, duration, target);

        public static Tweener DOMoveY(this Transform target, float endValue, float duration, bool snapping = false)
            => Float(() => target.position.y, y => { var p = target.position; p.y = Lerps.Snap(y, snapping); target.position = p; }, endValue, duration, target);

        public static Tweener DOScale(this Transform target, Vector3 endValue, float duration)
            => Vector3(() => target.localScale, v => target.localScale = v, endValue, duration, target);

        public static Tweener DOScale(this Transform target, float endValue, float duration)
            => DOScale(target, new Vector3(endValue, endValue, endValue), duration);

        /// <summary>
        /// This has no RotateMode argument. Each euler axis always turns the short way round, by at
        /// most 180 degrees, so DOTween's modes that turn by 360 degrees or more, or that add to
        /// the current rotation, cannot be asked for.
        /// </summary>
        public static Tweener DORotate(this Transform target, Vector3 endValue, float duration)
            => new ValueTweener<Vector3>(() => target.eulerAngles, v => target.rotation = Quaternion.Euler(v), endValue, duration, Lerps.Euler, Lerps.Add, target);

        public static Tweener DORotateQuaternion(this Transform target, Quaternion endValue, float duration)
            => new ValueTweener<Quaternion>(() => target.rotation, q => target.rotation = q, endValue, duration, Lerps.Slerp, null, target);

        public static Tweener DOPunchPosition(this Transform target, Vector3 punch, float duration, int vibrato = 10, float elasticity = 1f, bool snapping = false)
        {
            Vector3 start = default;
            var t = new ValueTweener<float>(() => 0f, p => target.localPosition = Lerps.Snap(Lerps.Punch(start, punch, p, vibrato, elasticity), snapping), 1f, duration, Lerps.Float, null, target);
            t.onStartup = () => start = target.localPosition;
            return t;
        }

        public static Tweener DOPunchScale(this Transform target, Vector3 punch, float duration, int vibrato = 10, float elasticity = 1f)
        {
            Vector3 start = default;
            var t = new ValueTweener<float>(() => 0f, p => target.localScale = Lerps.Punch(start, punch, p, vibrato, elasticity), 1f, duration, Lerps.Float, null, target);
            t.onStartup = () => start = target.localScale;
            return t;
        }

        public static Tweener DOOrthoSize(this Camera target, float endValue, float duration)
            => Float(() => target.orthographicSize, v => target.orthographicSize = v, endValue, duration, target);

        public static Tweener DOSetFloat(this AudioMixer target, string floatName, float endValue, float duration)
            => Float(() => target.GetFloat(floatName, out float v) ? v : 0f, v => target.SetFloat(floatName, v), endValue, duration, target);

        // Kills the tweens whose target is this object; returns how many.
        public static int DOKill(this Component target, bool complete = false) => DOTween.KillTarget(target, complete);

        // Sends the tweens whose target is this object to their end; returns how many.
        public static int DOComplete(this Component target) => DOTween.CompleteTarget(target);
    }
}
