using DG.Tweening;
using UnityEngine;

namespace Derelicts
{
    /// <summary>
    /// Fades a CanvasGroup in or out and toggles the GameObject active around the fade.
    /// </summary>
    public class PanelFader : MonoBehaviour
    {
        public float fadeTime = 0.3f;

        public bool IsFading => _fader != null && _fader.IsActive();

        private Tweener _fader;

        public event System.Action<PanelFader, bool> OnFadeStart;
        public event System.Action<PanelFader, bool> OnFadeComplete;

        /// <summary>
        /// An overrideDuration of zero or less falls back to fadeTime. The callback runs only when
        /// a fade actually starts; showing a fully visible active panel or hiding an inactive one does nothing.
        /// </summary>
        public void Show(bool show, System.Action callback = null, float overrideDuration = 0f)
        {
            // A running fade is killed without its completion, so its callback and OnFadeComplete
            // never fire.
            if (_fader != null && _fader.IsActive())
                _fader.Kill(false);

            float duration = overrideDuration > 0 ? overrideDuration : fadeTime;

            var group = GetComponent<CanvasGroup>();
            // Fade-in starts from alpha 0 only when the object was inactive; show on an active,
            // partly faded object fades in from its current alpha.
            if (show && (!gameObject.activeSelf || group.alpha < 1))
            {
                if (!gameObject.activeSelf)
                    group.alpha = 0;
                gameObject.SetActive(true);
                OnFadeStart.SafeInvoke(this, show);
                _fader = group.DOFade(1, duration)
                    .OnComplete(() =>
                    {
                        callback.SafeInvoke();
                        OnFadeComplete.SafeInvoke(this, true);
                    });
            }
            else if (!show && gameObject.activeSelf)
            {
                OnFadeStart.SafeInvoke(this, show);
                _fader = group.DOFade(0, duration)
                    .OnComplete(() =>
                    {
                        // Deactivating after the fade keeps activeSelf as the visibility flag that
                        // the branches above rely on.
                        gameObject.SetActive(false);
                        callback.SafeInvoke();
                        OnFadeComplete.SafeInvoke(this, false);
                    });
            }
        }
    }
}
