using UnityEngine;
using SpriterDotNet;
using SpriterDotNetUnity;

namespace Derelicts
{
    /// <summary>
    /// Plays a unit view's Spriter animations by name, through the SpriterDotNetBehaviour on the
    /// same object. With UpdateColliders set, each sprite's BoxCollider2D follows its sprite's size
    /// every frame, so clicks hit the pose being shown.
    /// </summary>
    public class UnitAnimator : MonoBehaviour
    {
        public bool UpdateColliders { get; set; }

        SpriterDotNetBehaviour _behaviour;

        UnityAnimator SpriterAnimator
        {
            get
            {
                if (_behaviour == null)
                {
                    _behaviour = GetComponent<SpriterDotNetBehaviour>();
                }
                return _behaviour != null ? _behaviour.Animator : null;
            }
        }

        public IAssetProvider<Sprite> SpriteProvider
        {
            get { return SpriterAnimator != null ? SpriterAnimator.SpriteProvider : null; }
        }

        public SpriterEntity Entity
        {
            get { return SpriterAnimator != null ? SpriterAnimator.Entity : null; }
        }

        public void Play(string anim)
        {
            Play(anim, 0f);
        }

        /// <summary>
        /// normalizedTime is the start point as a fraction of the animation's length. An unknown
        /// animation is logged and the current one keeps playing; a rig without animations plays
        /// nothing.
        /// </summary>
        public void Play(string anim, float normalizedTime)
        {
            UnityAnimator animator = SpriterAnimator;
            if (animator == null || animator.Animations.Count == 0)
            {
                return;
            }
            if (string.IsNullOrEmpty(anim) || !animator.HasAnimation(anim))
            {
                Debug.LogWarning(string.Format("{0}: no animation '{1}'", name, anim));
                return;
            }
            animator.Play(anim);
            animator.Progress = Mathf.Clamp01(normalizedTime);
        }

        void LateUpdate()
        {
            if (!UpdateColliders)
            {
                return;
            }

            foreach (SpriteRenderer r in GetComponentsInChildren<SpriteRenderer>())
            {
                BoxCollider2D box = r.GetComponent<BoxCollider2D>();
                if (box == null)
                {
                    continue;
                }
                box.enabled = r.enabled && r.sprite != null;
                if (r.sprite != null)
                {
                    Bounds b = r.sprite.bounds;
                    box.size = b.size;
                    box.offset = b.center;
                }
            }
        }
    }
}
