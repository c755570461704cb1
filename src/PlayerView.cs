/*
 * Animates the player marker with DOTween. It can place the marker instantly or over a tween,
 * blink it to a new spot, or loop a flash that alternates it with an underlying icon. Initialize
 * must run first, since it caches the sprite renderer that every other method tints. IsMoving is
 * true from the start of a tweened move or blink until its completion callback. _isKillCalled and
 * _seq together let KillVisibilitySwitching stop the flash loop either before or after it has
 * started.
 */
using System;
using DG.Tweening;
using UnityEngine;

namespace Derelicts
{
    public class PlayerView : MonoBehaviour
    {
        private SpriteRenderer _spriteRenderer;

        public float moveDuration;
        public float waitBeforeBringingToVisible;
        /// <summary>
        /// Duration in seconds for the middle steps of a multi-step path.
        /// </summary>
        private float _duration = 0.5f;
        /// <summary>
        /// Resting tint that every animation returns the marker to.
        /// </summary>
        private Color _origColor = Color.black;

        public float flashDuration = 1f;
        private Color _flashColor = new Color(219f / 255f, 222f / 255f, 225f / 255f);

        /// <summary>
        /// These values and the wait after them are fractions of flashDuration, not seconds; with
        /// flashDuration at 1, a full blink lasts 0.8 seconds.
        /// </summary>
        public float goWhiteDuration = 0.15f;
        public float waitAsWhiteDuration = 0.1f;
        public float turnInvisibleDuration = 0.15f;
        public float bringToVisible = 0.25f;
        public float waitBeforeAnotherTweenDuration = 0.15f;

        public bool IsMoving { get; private set; }
        float underlyingIconFlashingVisibilityDuration = 0.6f;
        Sequence _seq;
        bool _isKillCalled = false;
        public void Initialize()
        {
            _spriteRenderer = GetComponent<SpriteRenderer>();
            _spriteRenderer.color = _origColor;
        }

        public void Move(Vector3 position, Action callback = null)
        {
            // Every target position gets a fixed z of -0.2; only x and y come from the argument.
            var realPosition = new Vector3(position.x, position.y, -0.2f);
            // Without a callback the marker snaps into place and IsMoving is left unchanged.
            if (callback == null)
            {
                transform.position = realPosition;
                return;
            }

            IsMoving = true;
            transform.DOMove(realPosition, 1f).SetEase(Ease.InOutSine).OnComplete(() =>
            {
                IsMoving = false;
                callback();
            });
        }

        public void Move(Vector3 position, int index, int last, Action callback = null)
        {
            var realPosition = new Vector3(position.x, position.y, -0.2f);
            if (callback == null)
            {
                transform.position = realPosition;
                return;
            }

            IsMoving = true;

            // The first step eases in and the last eases out over one second each, while middle
            // steps move linearly in 0.5 seconds, so a path reads as one glide; when last is 1,
            // only this first branch runs.
            if (index == 0)
            {
                transform.DOMove(realPosition, 1f).SetEase(Ease.InSine).OnComplete(() =>
                {
                    IsMoving = false;
                    callback();
                });

                return;
            }

            if (index == last - 1)
            {
                transform.DOMove(realPosition, 1f).SetEase(Ease.OutSine).OnComplete(() =>
                {
                    IsMoving = false;
                    callback();
                });

                return;
            }

            transform.DOMove(realPosition, _duration).SetEase(Ease.Linear).OnComplete(() =>
            {
                IsMoving = false;
                callback();
            });
        }

        public void VisibilitySwitchingOn(SpriteRenderer iconSR, Action callback = null)
        {
            _isKillCalled = false;
            // An icon that is already clear starts no fade and no loop.
            if (iconSR.color != Color.clear)
            {
                DOTween.To(() => iconSR.color, c => iconSR.color = c, Color.clear, underlyingIconFlashingVisibilityDuration)
                    .SetEase(Ease.InSine).OnComplete(() =>
                    {
                        // Runs after the 0.6-second fade; the kill flag is checked inside because
                        // a kill may arrive during the fade.
                        VisibilitySwitchWithIcon(iconSR);
                    });
            }
        }

        public void VisibilitySwitchWithIcon(SpriteRenderer iconSR)
        {
            if (!_isKillCalled)
            {
                // One cycle fades the marker out, the icon in, the icon out and the marker back,
                // each over 0.6 seconds, so a cycle takes 2.4 seconds and repeats until killed.
                _seq = DOTween.Sequence();
                _seq.Append(DOTween.To(() => _spriteRenderer.color, c => _spriteRenderer.color = c, Color.clear, underlyingIconFlashingVisibilityDuration)
                    .SetEase(Ease.InSine));

                _seq.Append(DOTween.To(() => iconSR.color, c => iconSR.color = c, Color.white, underlyingIconFlashingVisibilityDuration)
                    .SetEase(Ease.OutSine));

                _seq.Append(DOTween.To(() => iconSR.color, c => iconSR.color = c, Color.clear, underlyingIconFlashingVisibilityDuration)
                    .SetEase(Ease.OutSine));

                _seq.Append(DOTween.To(() => _spriteRenderer.color, c => _spriteRenderer.color = c, _origColor, underlyingIconFlashingVisibilityDuration)
                    .SetEase(Ease.OutSine));

                _seq.SetLoops(-1);
            }
            else
            {
                // A kill that arrived during the first fade lands here and restores both sprites
                // instead of starting the loop.
                _spriteRenderer.color = _origColor;
                iconSR.color = Color.white;
            }

        }

        public void KillVisibilitySwitching(SpriteRenderer iconSR)
        {
            // Set first so that a pending fade completion will not start the loop afterwards.
            _isKillCalled = true;
            // Colors are reset here only when a loop was created; otherwise
            // VisibilitySwitchWithIcon resets them.
            if (_seq != null)
            {
                iconSR.color = Color.white;
                _spriteRenderer.color = _origColor;
                _seq.Kill();
            }
        }

        /// <summary>
        /// Flashes, fades out, jumps to the position while hidden (where onHidden runs), fades back
        /// in, then calls callback; the same steps as MovingEnemy.BlinkingMovement.
        /// </summary>
        public void BlinkingMovement(Vector3 position, Action callback = null, Action onHidden = null)
        {
            var realPosition = new Vector3(position.x, position.y, -0.2f);
            IsMoving = true;
            var s = DOTween.Sequence();
            s.Append(DOTween.To(() => _spriteRenderer.color, c => _spriteRenderer.color = c, _flashColor,
                flashDuration * goWhiteDuration).SetEase(Ease.InCubic));
            s.AppendInterval(flashDuration * waitAsWhiteDuration);
            s.Append(DOTween.To(() => _spriteRenderer.color, c => _spriteRenderer.color = c, Color.clear,
                flashDuration * turnInvisibleDuration).SetEase(Ease.InCubic));
            // Runs at the midpoint, while the marker is fully transparent, so the jump is not
            // seen.
            s.AppendCallback(() =>
            {
                transform.position = realPosition;
                onHidden?.Invoke();
            });
            s.Append(DOTween.To(() => _spriteRenderer.color, c => _spriteRenderer.color = c, _origColor,
                flashDuration * bringToVisible).SetEase(Ease.OutCubic));
            // AppendInterval returns the sequence, so this OnComplete fires when the whole blink
            // ends.
            s.AppendInterval(flashDuration * waitBeforeAnotherTweenDuration).OnComplete(() =>
            {
                IsMoving = false;
                callback?.Invoke();
            });
        }

        public void ResetPlayerIcon()
        {
            _spriteRenderer.color = _origColor;
        }
    }
}
