/*
 * Shows a one-off quip bubble, flipped vertically, at a position and schedules Hide after the
 * configured quip duration. Hide may also be called earlier: it kills the pending timer, notifies
 * CombatUIManager and destroys the bubble.
 */
using DG.Tweening;
using PixelCrushers.DialogueSystem;
using UnityEngine;

namespace Derelicts
{
    public class QuipSpeechBubble : MonoBehaviour
    {
        private Tween _hide;

        public void Show(Vector2 pos, string text, TextAnchor anchor)
        {
            var speechBubble = GetComponent<TMPSpeechBubble>();
            speechBubble.flipVertical = true;
            speechBubble.SetText(text, anchor, Color.white, false);
            speechBubble.FinalizeLayout();

            speechBubble.Show(pos);

            _hide = DOVirtual.DelayedCall(GameManager.Config.quipDuration, Hide);
        }

        public void Hide()
        {
            if (_hide != null && _hide.IsActive())
                _hide.Kill();

            CombatUIManager.Instance.OnHideQuip();

            Destroy(gameObject);
        }
    }
}
