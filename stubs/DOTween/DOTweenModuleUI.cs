// Stands in for DOTween's UI and TextMesh Pro shortcuts (DG.Tweening DOTweenModuleUI, ShortcutExtensionsTMPText).
using System;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace DG.Tweening
{
    public static class DOTweenModuleUI
    {
        public static Tweener DOFade(this CanvasGroup target, float endValue, float duration)
            => ShortcutExtensions.Float(() => target.alpha, a => target.alpha = a, endValue, duration, target);

        public static Tweener DOFade(this Graphic target, float endValue, float duration)
            => ShortcutExtensions.Float(() => target.color.a, a => target.color = ShortcutExtensions.WithAlpha(target.color, a), endValue, duration, target);

        public static Tweener DOColor(this Graphic target, Color endValue, float duration)
            => ShortcutExtensions.Color(() => target.color, c => target.color = c, endValue, duration, target);

        public static Tweener DOFillAmount(this Image target, float endValue, float duration)
            => ShortcutExtensions.Float(() => target.fillAmount, v => target.fillAmount = v, Math.Clamp(endValue, 0f, 1f), duration, target);

        public static Tweener DOAnchorPos(this RectTransform target, Vector2 endValue, float duration, bool snapping = false)
            => ShortcutExtensions.Vector2(() => target.anchoredPosition, v => target.anchoredPosition = Lerps.Snap(v, snapping), endValue, duration, target);

        public static Tweener DOAnchorPosX(this RectTransform target, float endValue, float duration, bool snapping = false)
            => ShortcutExtensions.Float(() => target.anchoredPosition.x, x => { var p = target.anchoredPosition; p.x = Lerps.Snap(x, snapping); target.anchoredPosition = p; }, endValue, duration, target);

        public static Tweener DOAnchorPosY(this RectTransform target, float endValue, float duration, bool snapping = false)
            => ShortcutExtensions.Float(() => target.anchoredPosition.y, y => { var p = target.anchoredPosition; p.y = Lerps.Snap(y, snapping); target.anchoredPosition = p; }, endValue, duration, target);

        public static Tweener DOSizeDelta(this RectTransform target, Vector2 endValue, float duration, bool snapping = false)
            => ShortcutExtensions.Vector2(() => target.sizeDelta, v => target.sizeDelta = Lerps.Snap(v, snapping), endValue, duration, target);

        public static Tweener DOVerticalNormalizedPos(this ScrollRect target, float endValue, float duration, bool snapping = false)
            => ShortcutExtensions.Float(() => target.verticalNormalizedPosition, v => target.verticalNormalizedPosition = Lerps.Snap(v, snapping), endValue, duration, target);
    }

    public static class ShortcutExtensionsTMPText
    {
        public static Tweener DOFade(this TMP_Text target, float endValue, float duration)
            => ShortcutExtensions.Float(() => target.color.a, a => target.color = ShortcutExtensions.WithAlpha(target.color, a), endValue, duration, target);

        public static Tweener DOColor(this TMP_Text target, Color endValue, float duration)
            => ShortcutExtensions.Color(() => target.color, c => target.color = c, endValue, duration, target);

        // Types the end text over the old one; with a scramble mode the part not yet typed shows random characters.
        public static Tweener DOText(this TMP_Text target, string endValue, float duration, bool richTextEnabled = true, ScrambleMode scrambleMode = ScrambleMode.None, string scrambleChars = null)
        {
            // The richTextEnabled argument is ignored, so rich-text tags are typed out and
            // scrambled character by character like plain text. DOTween, with that flag set, reads
            // the tags as markup while the text animates.
            string start = "", end = endValue ?? "";
            string chars = scrambleMode switch
            {
                ScrambleMode.All => "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789",
                ScrambleMode.Uppercase => "ABCDEFGHIJKLMNOPQRSTUVWXYZ",
                ScrambleMode.Lowercase => "abcdefghijklmnopqrstuvwxyz",
                ScrambleMode.Numerals => "0123456789",
                ScrambleMode.Custom => string.IsNullOrEmpty(scrambleChars) ? "ABCDEFGHIJKLMNOPQRSTUVWXYZ" : scrambleChars,
                _ => null
            };
            var random = new System.Random();
            var t = ShortcutExtensions.Float(() => 0f, p =>
            {
                int shown = (int)Math.Round(Math.Clamp(p, 0f, 1f) * end.Length);
                var sb = new StringBuilder(end, 0, shown, end.Length);
                if (chars != null)
                    for (int i = shown; i < end.Length; i++) sb.Append(chars[random.Next(chars.Length)]);
                else if (start.Length > shown)
                    sb.Append(start, shown, start.Length - shown);
                target.text = sb.ToString();
            }, 1f, duration, target);
            ((ValueTweener<float>)t).onStartup = () => start = target.text ?? "";
            return t;
        }
    }
}
