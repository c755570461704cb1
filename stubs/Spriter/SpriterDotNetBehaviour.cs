// Stands in for SpriterDotNetUnity's behaviour, animator and child data: the rig's child objects, sorting and its animator.
using System;
using System.Linq;
using SpriterDotNet;
using UnityEngine;

namespace SpriterDotNetUnity
{
    public class SpriterData : ScriptableObject
    {
        public Spriter Spriter;
    }

    [Serializable]
    public class ChildData
    {
        public GameObject[] Sprites = new GameObject[0];
        public GameObject[] SpritePivots = new GameObject[0];
        public GameObject[] Boxes = new GameObject[0];
        public GameObject[] Points = new GameObject[0];
    }

    public class UnityAnimator : Animator<Sprite, AudioClip>
    {
        public UnityAnimator(SpriterEntity entity, ChildData childData, AudioSource audioSource = null) : base(entity)
        {
            ChildData = childData;
            AudioSource = audioSource;
        }
        public ChildData ChildData { get; }
        public AudioSource AudioSource { get; }
    }

    public class SpriterDotNetBehaviour : MonoBehaviour
    {
        public SpriterData SpriterData;
        public int EntityIndex;
        public string DefaultAnimation;
        public ChildData ChildData = new ChildData();
        [SerializeField] string sortingLayer = "Default";
        [SerializeField] int sortingOrder;
        UnityAnimator _animator;
        int _animatorOwner;

        // Built from SpriterData on first use; without data it has no animations.
        public UnityAnimator Animator
        {
            get
            {
                // A copied behaviour (Instantiate) builds its own animator over its own children.
                if (_animator == null || _animatorOwner != GetInstanceID())
                {
                    _animatorOwner = GetInstanceID();
                    var entities = SpriterData?.Spriter?.Entities;
                    var entity = entities != null && EntityIndex >= 0 && EntityIndex < entities.Length ? entities[EntityIndex] : null;
                    _animator = new UnityAnimator(entity, ChildData, GetComponent<AudioSource>());
                    if (!string.IsNullOrEmpty(DefaultAnimation) && _animator.HasAnimation(DefaultAnimation)) _animator.Play(DefaultAnimation);
                    else if (_animator.Animations.Count > 0) _animator.Play(_animator.Animations.Values.First());
                }
                return _animator;
            }
        }

        public string SortingLayer { get => sortingLayer; set { sortingLayer = value; ApplySorting(); } }
        public int SortingOrder { get => sortingOrder; set { sortingOrder = value; ApplySorting(); } }

        // Each sprite draws at SortingOrder plus its index in the rig.
        void ApplySorting()
        {
            for (int i = 0; i < ChildData.Sprites.Length; i++)
            {
                var r = ChildData.Sprites[i] != null ? ChildData.Sprites[i].GetComponent<SpriteRenderer>() : null;
                if (r == null) continue;
                r.sortingLayerName = sortingLayer;
                r.sortingOrder = sortingOrder + i;
            }
        }

        void Start() => ApplySorting();

        void Update() => Animator.Update(Time.deltaTime * 1000f);
    }
}
