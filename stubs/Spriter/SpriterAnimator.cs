// Stands in for SpriterDotNet's Animator, asset provider and frame data provider: plays named animations over time, raises their events, keeps character maps.
using System;
using System.Collections.Generic;
using System.Linq;

namespace SpriterDotNet
{
    public interface IAssetProvider<T>
    {
        SpriterCharacterMap CharacterMap { get; }
        T Get(int folderId, int fileId);
        void Set(int folderId, int fileId, T asset);
        void PushCharMap(SpriterCharacterMap charMap);
        void PopCharMap();
    }

    public class DefaultAssetProvider<T> : IAssetProvider<T>
    {
        readonly Dictionary<(int, int), T> _assets = new Dictionary<(int, int), T>();
        readonly List<SpriterCharacterMap> _charMaps = new List<SpriterCharacterMap>();

        public SpriterCharacterMap CharacterMap => _charMaps.Count > 0 ? _charMaps[_charMaps.Count - 1] : null;
        public void PushCharMap(SpriterCharacterMap charMap) => _charMaps.Add(charMap);
        public void PopCharMap() { if (_charMaps.Count > 0) _charMaps.RemoveAt(_charMaps.Count - 1); }
        public void Set(int folderId, int fileId, T asset) => _assets[(folderId, fileId)] = asset;

        // The asset after the pushed character maps, oldest first, have replaced it.
        public T Get(int folderId, int fileId)
        {
            foreach (var map in _charMaps)
                foreach (var m in map.Maps)
                    if (m.FolderId == folderId && m.FileId == fileId)
                    {
                        if (m.TargetFileId < 0) return default;
                        folderId = m.TargetFolderId; fileId = m.TargetFileId;
                        break;
                    }
            return _assets.TryGetValue((folderId, fileId), out var a) ? a : default;
        }
    }

    // Events whose keys fall in the time span that has just passed.
    public class DefaultFrameDataProvider : IFrameDataProvider
    {
        /// <summary>
        /// Here factor and second are ignored, so there is no blending, and only Events is filled.
        /// SpriterDotNet's own provider also computes sprite, point and box data.
        /// </summary>
        public FrameData GetFrameData(float time, float deltaTime, float factor, SpriterAnimation first, SpriterAnimation second = null)
        {
            var data = new FrameData();
            if (first == null) return data;
            float from = time - deltaTime;
            foreach (var line in first.Eventlines)
                foreach (var key in line.Keys)
                {
                    bool passed = from >= 0 ? key.Time > from && key.Time <= time
                        : key.Time <= time || key.Time > from + first.Length;
                    if (passed && deltaTime > 0) data.Events.Add(line.Name);
                }
            return data;
        }
    }

    public class Animator<TSprite, TSound>
    {
        public Animator(SpriterEntity entity, IFrameDataProvider dataProvider = null)
        {
            Entity = entity ?? new SpriterEntity();
            DataProvider = dataProvider ?? new DefaultFrameDataProvider();
            foreach (var a in Entity.Animations) Animations[a.Name] = a;
        }

        public SpriterEntity Entity { get; }
        public Dictionary<string, SpriterAnimation> Animations { get; } = new Dictionary<string, SpriterAnimation>();
        public IAssetProvider<TSprite> SpriteProvider { get; set; } = new DefaultAssetProvider<TSprite>();
        public IAssetProvider<TSound> SoundProvider { get; set; } = new DefaultAssetProvider<TSound>();
        public IFrameDataProvider DataProvider { get; set; }
        public SpriterAnimation CurrentAnimation { get; private set; }
        public FrameData FrameData { get; private set; }
        public string Name => CurrentAnimation?.Name;
        // Milliseconds into the current animation.
        public float Time { get; set; }
        public float Length => CurrentAnimation?.Length ?? 0;
        public float Progress { get => Length > 0 ? Time / Length : 0; set => Time = value * Length; }
        public event Action<string> EventTriggered;
        public event Action<SpriterAnimation> AnimationFinished;

        public IEnumerable<string> GetAnimations() => Animations.Keys;
        public bool HasAnimation(string name) => Animations.ContainsKey(name);

        public virtual void Play(string name)
        {
            if (!Animations.TryGetValue(name, out var animation)) throw new ArgumentException("No animation named " + name);
            Play(animation);
        }

        public virtual void Play(SpriterAnimation animation)
        {
            CurrentAnimation = animation;
            Time = 0;
        }

        // Advances by deltaTime milliseconds: a looping animation wraps, another stops at its end and reports it finished.
        public virtual void Update(float deltaTime)
        {
            if (CurrentAnimation == null) return;
            float elapsed = deltaTime;
            Time += elapsed;
            bool finished = false;
            if (Time >= Length)
            {
                if (CurrentAnimation.Looping && Length > 0) Time %= Length;
                else { Time = Length; finished = true; }
            }
            FrameData = DataProvider.GetFrameData(Time, elapsed, 0, CurrentAnimation);
            foreach (var e in FrameData.Events) EventTriggered?.Invoke(e);
            if (finished) AnimationFinished?.Invoke(CurrentAnimation);
        }
    }
}
