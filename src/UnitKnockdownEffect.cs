/*
 * Effect view that tips a unit's view onto its side when set up and rotates it back during
 * cleanup. The return tween is bracketed by AnimationManager calls, and base cleanup runs only
 * after the tween completes.
 */
using UnityEngine;
using DG.Tweening;

namespace Derelicts {
    public class UnitKnockdownEffect : UnitEffectView {

        private Quaternion _oldRotation;

        public override void Setup(CombatUnit unit) {
            base.Setup(unit);

            // The rotation is saved here so Cleanup can restore the exact prior rotation.
            _oldRotation = _unit.View.transform.rotation;
            _unit.View.transform.DORotate(new Vector3(0f, 0f, 90f), 1f).SetEase(Ease.OutBounce);
        }

        public override void Cleanup() {
            AnimationManager.Instance.AnimationStart(gameObject);
            _unit.View.transform.DORotateQuaternion(_oldRotation, 1.25f).SetEase(Ease.InQuart).OnComplete(() => {
                AnimationManager.Instance.AnimationComplete(gameObject);
                base.Cleanup();
            });
        }
    }
}
