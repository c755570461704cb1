/*
 * Central sound service that stays alive across scene loads: one instance, set in Awake or found
 * lazily through Instance, owns a pool of AudioSource objects for effects and UI, a persistent
 * source on its own object, and two music sources that crossfade. Play calls take a pooled object
 * through NextFreeObject and configure it in GetSource. A looping sound then stays in use until
 * StopLoop, while others run PlayAndFree, which returns the object to the free list when the clip
 * ends. Settings listeners turn linear volumes into decibels on four mixers, and Update records
 * the music position so OnAudioSettingsChanged can resume after a device change.
 */
using System.Collections;
using System.Collections.Generic;

using DG.Tweening;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.SceneManagement;

namespace Derelicts
{
    public class AudioManager : MonoBehaviour
    {
        /// <summary>
        /// Sets the pool's starting size: CreateSources builds this many objects, and
        /// NextFreeObject grows the pool past it on demand.
        /// </summary>
        public int numOfPooledSources = 15;

        public AudioMixer masterMixer;
        public AudioMixer musicMixer;
        public AudioMixer effectsMixer;
        public AudioMixer uiMixer;

        public AudioMixerGroup effectsGroup;
        public AudioMixerGroup uiGroup;

        private static AudioManager _instance;
        
        private bool _isInitialized = false;

        /// <summary>
        /// Together these two lists hold every pooled object, each in exactly one of them: free
        /// ones are ready for reuse, and used ones are playing or waiting to play.
        /// </summary>
        private List<GameObject> _freeSources;
        private List<GameObject> _usedSources;

        private bool _soundsMuted;

        private AudioSource _persistentAudioSource;
        
        /// <summary>
        /// Two music sources alternate as old and new track during a crossfade, and
        /// _activeMusicGroup (0 or 1) indexes the one currently playing.
        /// </summary>
        private AudioSource[] _musicSources;
        private int _activeMusicGroup = 0;
        private float _musicVolume;

        private Tweener _inMusicTweener;
        private Tweener _outMusicTweener;

        /// <summary>
        /// The last music source started, and its playback time sampled each frame by Update; both
        /// are read back after an audio configuration change.
        /// </summary>
        private AudioSource _currentMusicSource;
        private float _currentMusicTime;
        
        /// <summary>
        /// Maps a UI sound type's hash code to its clip, filled from the UISoundLibrary resource by
        /// LoadUISounds.
        /// </summary>
        private Dictionary<int, AudioClip> _uiSounds;
        public static readonly string UISoundLibraryResourcePath = "Audio/UI Sounds";

        public static AudioManager Instance
        {
            get
            {
                // Lazy lookup for when Instance is read before any Awake has run; Initialize is
                // guarded, so calling it here and again in Awake is harmless. Returns null when no
                // AudioManager exists in the loaded scenes.
                if (_instance == null)
                {
                    _instance = FindObjectOfType<AudioManager>() as AudioManager;
                    if (_instance == null)
                    {
                        Debug.Log("There is no AudioManager!");
                        return null;
                    }

                    _instance.Initialize();
                }

                return _instance;
            }
        }

        void Awake()
        {
            // A second manager, for example one placed in a later scene, destroys itself so the
            // first instance and its pool stay the only ones.
            if (_instance != null && _instance != this)
            {
                Destroy(gameObject);
                return;
            }

            _instance = this;
            DontDestroyOnLoad(gameObject);
            
            
            Initialize();
        }

        private void Initialize()
        {
            // Initialize can be reached from both Instance and Awake, and the flag keeps
            // subscriptions and music sources from being created twice.
            if (_isInitialized)
            {
                return;
            }

            Debug.Log("AudioManager.Initialize");

            _isInitialized = true;

            _freeSources = new List<GameObject>(numOfPooledSources);
            _usedSources = new List<GameObject>(numOfPooledSources);

            // The AudioSource on the manager's own object serves as the single persistent source,
            // so each PlayPersistent call replaces whatever it was playing.
            _persistentAudioSource = GetComponent<AudioSource>();

            AudioSettings.OnAudioConfigurationChanged += OnAudioSettingsChanged;
            
            GameManager.Settings.AddListener("Audio/Volume", OnMasterVolumeChanged);
            GameManager.Settings.AddListener("Audio/Music", OnMusicVolumeChanged);
            GameManager.Settings.AddListener("Audio/Sound", OnSoundVolumeChanged);
            GameManager.Settings.AddListener("Audio/UI", OnUIVolumeChanged);
            
            SceneManager.activeSceneChanged += OnSceneChanged;
            
            // Each music source is routed to its own mixer group ("Music 1" or "Music 2") so
            // PlayMusic can fade the two independently through the Music1Volume and Music2Volume
            // parameters. Both are parented to the manager so they survive scene loads with it.
            AudioSource src0 = new GameObject("Music Source 1").AddComponent<AudioSource>();
            src0.outputAudioMixerGroup = musicMixer.FindMatchingGroups("Music 1")[0];
            src0.spatialize = false;
            src0.loop = true;
            src0.transform.SetParent(transform, false);
            
            AudioSource src1 = new GameObject("Music Source 2").AddComponent<AudioSource>();
            src1.outputAudioMixerGroup = musicMixer.FindMatchingGroups("Music 2")[0];
            src1.spatialize = false;
            src1.loop = true;
            src1.transform.SetParent(transform, false);

            _musicSources = new AudioSource[]{src0, src1};
            _activeMusicGroup = 0;
            
            LoadUISounds();
        }

        private void OnDestroy()
        {
            AudioSettings.OnAudioConfigurationChanged -= OnAudioSettingsChanged;
            
            // Settings listeners are removed only while a GameManager still exists.
            if (GameManager.HasInstance)
            {
                GameManager.Settings.RemoveListener("Audio/Volume", OnMasterVolumeChanged);
                GameManager.Settings.RemoveListener("Audio/Music", OnMusicVolumeChanged);
                GameManager.Settings.RemoveListener("Audio/Sound", OnSoundVolumeChanged);
                GameManager.Settings.RemoveListener("Audio/UI", OnUIVolumeChanged);
            }
            
            SceneManager.activeSceneChanged -= OnSceneChanged;
        }

        private void OnAudioSettingsChanged(bool deviceChanged)
        {
            Debug.Log("AudioSettingsChanged " + deviceChanged);
            // Restarts the current music and seeks back to the time recorded by Update, so the
            // track resumes near where it was rather than from the start.
            if (_currentMusicSource != null)
            {
                _currentMusicSource.Play();
                _currentMusicSource.time = _currentMusicTime; 
            }
        }

        private float LinearToDecibel(float linear)
        {
            // Converts a linear gain to decibels, for example 1 gives 0 dB and 0.5 gives about
            // -6.02 dB. Zero would make Log10 return negative infinity, so it maps to -144 dB
            // instead.
            if (linear != 0f)
            {
                return 20f * Mathf.Log10(linear);
            }

            return -144f;
        }

        private float DecibelToLinear(float dB)
        {
            return Mathf.Pow(10f, dB/20f);
        }
        
        /// <summary>
        /// Each settings callback receives the value boxed as object and casts it to float before
        /// converting it to decibels for its mixer's exposed parameter.
        /// </summary>
        private void OnMasterVolumeChanged(object volume)
        {
            masterMixer.SetFloat("MasterVolume", LinearToDecibel((float) volume));
        }

        private void OnMusicVolumeChanged(object volume)
        {
            musicMixer.SetFloat("MusicMasterVolume", LinearToDecibel((float) volume));
        }

        private void OnSoundVolumeChanged(object volume)
        {
            effectsMixer.SetFloat("FXMasterVolume", LinearToDecibel((float) volume));
        }
        
        private void OnUIVolumeChanged(object volume)
        {
            uiMixer.SetFloat("UIMasterVolume", LinearToDecibel((float) volume));
        }

        private void OnSceneChanged(Scene previous, Scene scene)
        {
            // Rebuilds the pooled sources whenever a scene becomes active and no object named
            // "Audio Source 0" can be found.
            if (GameObject.Find("Audio Source 0") == null)
            {
                CreateSources();
            }
        }

        private void CreateSources()
        {
            // Both lists are emptied before numOfPooledSources new objects are added to the free
            // list. The objects are created without a parent, so they belong to the active scene
            // rather than to the manager.
            _freeSources.Clear();
            _usedSources.Clear();

            for (int i = 0; i < numOfPooledSources; i++)
            {
                GameObject newSource = new GameObject("Audio Object " + i);
                AudioSource source = newSource.AddComponent<AudioSource>();
                ResetDefaults(source);
                _freeSources.Add(newSource);
            }
        }

        private void LoadUISounds()
        {
            var uiSounds = Resources.Load<UISoundLibrary>(UISoundLibraryResourcePath);

            _uiSounds = new Dictionary<int, AudioClip>();
            foreach (var s in uiSounds.buttonSounds)
            {
                // Clips are keyed by soundType.GetHashCode(), the same key PlayUISound(string)
                // computes. Two entries with the same hash make Add throw.
                _uiSounds.Add(s.soundType.GetHashCode(), s.sound);
            }
        }

        void Start()
        {
        }

        /// <summary>
        /// Puts a source back to a known 2D baseline before reuse. With spatialBlend at 0 the
        /// distance and rolloff settings have no audible effect unless a caller raises the blend.
        /// </summary>
        private void ResetDefaults(AudioSource go)
        {
            //	Set defaults for AudioSource
            go.bypassEffects = false;
            go.bypassListenerEffects = false;
            go.bypassReverbZones = false;
            go.playOnAwake = false;
            go.priority = 128;
            go.volume = 1.0f;
            go.pitch = 1.0f;
            go.dopplerLevel = 1.0f;
            go.rolloffMode = AudioRolloffMode.Linear;
            go.minDistance = 10.0f;
            go.spatialBlend = 0.0f;
            go.spread = 90.0f;
            go.maxDistance = 20.0f;
            go.panStereo = 0.0f;
        }

        public static AudioClip GetUISound(int typeHash)
        {
            return Instance.GetUIAudioClip(typeHash);
        }

        public static AudioClip GetUISound(string soundType)
        {
            return Instance.GetUIAudioClip(soundType.GetHashCode());
        }
        
        public static AudioSource PlayUISound(int typeHash)
        {
            // Returns null without playing when no clip is registered for the hash, instead of
            // reaching Play's error log.
            var clip = Instance.GetUIAudioClip(typeHash);

            if (clip == null)
            {
                return null;
            }
            
            return Instance.Play(clip, AudioMixerType.UI);
        }
        
        public static AudioSource PlayUISound(string soundType, bool persistentSource = false)
        {
            // The persistent path plays on the manager's single own source instead of a pooled
            // one, so the sound is not tied to a scene object or the pool; a missing clip makes
            // PlayPersistent log an error and return null.
            if (persistentSource)
            {
                var clip = Instance.GetUIAudioClip(soundType.GetHashCode());

                return Instance.PlayPersistent(clip, AudioMixerType.UI);
            }
            
            return PlayUISound(soundType.GetHashCode());
        }

        public AudioClip GetUIAudioClip(int typeHash)
        {
            // Returns null for an unknown hash rather than throwing, which callers such as
            // PlayUISound check for.
            if (!_uiSounds.ContainsKey(typeHash))
            {
                return null;
            }
            
            return _uiSounds[typeHash];
        }
        
        public void PlayAsset(AudioAsset asset, Vector3 position, float delay = 0f, float pan = 0f)
        {
            if (asset == null)
            {
                return;
            }
            
            AudioClip clip = null;

            // The loader bundle name matches the folder that GetResourcePath chose, with DLC1
            // clips coming from the DLC bundle.
            if (asset.BundleName == "DLC1")
            {
                clip = AssetLoader.LoadAsset("dlc1/comicpanelsounds", asset.GetResourcePath()) as AudioClip; 
            }
            else
            {
                clip = AssetLoader.LoadAsset("comicpanelsounds", asset.GetResourcePath()) as AudioClip;
            }
            if (clip == null)
            {
                Debug.LogError("AudioManager: Error loading clip for asset " + asset.AssetPath);
                return;
            }

            // Playback runs as a coroutine so the delay and repeat interval can pass without
            // blocking the caller.
            StartCoroutine(PlayRepeatAsset(asset, clip, position, delay, pan));
        }

        private IEnumerator PlayRepeatAsset(AudioAsset asset, AudioClip clip, Vector3 position, float delay = 0f,
            float pan = 0f)
        {
            if (delay > 0f)
            {
                yield return new WaitForSeconds(delay);
            }

            // One WaitForSeconds instance is created and reused for every repeat.
            WaitForSeconds repeatDelay = new WaitForSeconds(asset.RepeatInterval);

            // Zero or negative RepeatCount still plays once, and a Pitch of 0 is treated as normal
            // pitch 1. For example, RepeatCount 3 with RepeatInterval 0.5 plays at 0, 0.5 and 1.0
            // seconds after the delay.
            int repeat = asset.RepeatCount > 0 ? asset.RepeatCount : 1;
            float pitch = asset.Pitch != 0f ? asset.Pitch : 1f;

            for (var i = 0; i < repeat; i++)
            {
                // Volume and pan are applied right after Play returns, in the same frame playback
                // starts. A non-zero pan argument overrides the asset's own Pan.
                var source = Play(clip, asset.Mixer, position, false, pitch);
                source.volume = asset.Volume;
                source.panStereo = pan != 0f ? pan : asset.Pan;

                yield return repeatDelay;
            }
        }

        private IEnumerator WaitAndPlay(AudioSource source, float delay, bool loop)
        {
            yield return new WaitForSeconds(delay);

            // As in Play, a looping source starts directly and stays in the used list until
            // StopLoop, while a one-shot goes through PlayAndFree so it returns to the pool.
            if (loop)
            {
                source.Play();
            }
            else
            {
                StartCoroutine(PlayAndFree(source.gameObject));
            }
        }

        public AudioSource Play(AudioClip clip, AudioMixerType mixer, Transform parent = null, bool loop = false,
            float pitch = 1f)
        {
            if (clip == null)
            {
                Debug.LogError("AudioClip is null!");
                return null;
            }

            var source = GetSource(clip, mixer, loop, pitch);

            // With a parent the source is attached and follows it. Without one it is attached to
            // the main camera, so the sound stays with the listener.
            if (parent != null)
            {
                source.transform.position = parent.position;
                source.transform.parent = parent;
            }
            else
            {
                source.transform.position = Camera.main.transform.position;
                source.transform.parent = Camera.main.transform;
            }

            if (loop)
            {
                source.Play();
            }
            else
            {
                StartCoroutine(PlayAndFree(source.gameObject));
            }

            return source;
        }
        
        /// <summary>
        /// Reconfigures the single persistent source on each call: defaults are reset, then clip,
        /// mute state, no loop, pitch 1 and start time 0 are set. UI sounds go to uiGroup and every
        /// other mixer type to effectsGroup.
        /// </summary>
        public AudioSource PlayPersistent(AudioClip clip, AudioMixerType mixer)
        {
            if (clip == null)
            {
                Debug.LogError("AudioClip is null!");
                return null;
            }

            var source = _persistentAudioSource;
            
            ResetDefaults(source);
            source.clip = clip;
            source.mute = _soundsMuted;
            source.loop = false;
            source.pitch = 1f;
            source.time = 0f;
            source.outputAudioMixerGroup = mixer != AudioMixerType.UI ? effectsGroup : uiGroup;
            
            source.Play();

            return source;
        }

        // Play with a delay
        public AudioSource PlayDelayed(AudioClip clip, AudioMixerType mixer, float delay, Transform parent = null,
            bool loop = false, float pitch = 1f)
        {
            if (clip == null)
            {
                Debug.LogError("AudioClip is null!");
                return null;
            }

            // Unlike Play, the source is configured and placed at once, but WaitAndPlay starts it
            // only after the delay. The returned source is already taken from the pool and not yet
            // playing.
            var source = GetSource(clip, mixer, loop, pitch);

            if (parent != null)
            {
                source.transform.position = parent.position;
                source.transform.parent = parent;
            }
            else
            {
                source.transform.position = Camera.main.transform.position;
                source.transform.parent = Camera.main.transform;
            }

            StartCoroutine(WaitAndPlay(source, delay, loop));

            return source;
        }

        public AudioSource PlayDelayed(AudioClip clip, AudioMixerType mixer, float delay, Vector3 position,
            bool loop = false, float pitch = 1f)
        {
            if (clip == null)
            {
                Debug.LogError("AudioClip is null!");
                return null;
            }

            var source = GetSource(clip, mixer, loop, pitch);
            // Detached from any parent, the source stays at the given world position.
            source.transform.position = position;
            source.transform.parent = null;

            StartCoroutine(WaitAndPlay(source, delay, loop));

            return source;
        }

        public AudioSource Play(AudioClip clip, AudioMixerType mixer, Vector3 position, bool loop = false,
            float pitch = 1f)
        {
            if (clip == null)
            {
                Debug.LogError("AudioClip is null!");
                return null;
            }
            var source = GetSource(clip, mixer, loop, pitch);
            source.transform.position = position;
            source.transform.parent = null;

            if (loop)
            {
                source.Play();
            }
            else
            {
                StartCoroutine(PlayAndFree(source.gameObject));
            }

            return source;
        }

        /// <summary>
        /// Every pooled playback goes through this method: it takes an object from NextFreeObject,
        /// which has already moved it to the used list, resets it, and applies the current mute
        /// flag so sounds started while muted stay silent.
        /// </summary>
        private AudioSource GetSource(AudioClip clip, AudioMixerType mixer, bool loop, float pitch)
        {
            GameObject newSource = NextFreeObject();
            var source = newSource.GetComponent<AudioSource>();
            ResetDefaults(source);

            source.clip = clip;
            source.mute = _soundsMuted;
            source.loop = loop;
            source.pitch = pitch;
            // A negative pitch plays the clip backwards, so playback starts 0.05 seconds before
            // the end instead of at 0.
            source.time = pitch < 0f ? clip.length - 0.05f : 0f;
            source.outputAudioMixerGroup = mixer != AudioMixerType.UI ? effectsGroup : uiGroup;
            return source;
        }

        public void StopLoop(AudioSource source)
        {
            if (source == null)
            {
                Debug.Log("AudioController: Tried to StopLoop a null source.");
                return;
            }

            if (!source.loop)
            {
                Debug.Log("AudioController: Tried to StopLoop something that is not looping.");
                return;
            }

            if (!_usedSources.Contains(source.gameObject))
            {
                Debug.Log("AudioController: Tried to StopLoop something funky, dunno what");
                return;
            }

            source.Stop();

            GameObject n = source.gameObject;
            n.transform.parent = null;

            _usedSources.Remove(n);
            _freeSources.Add(n);
        }

        public void PlayRandomMusic(AudioClip[] clips, float fadeInDuration = 2f)
        {
            if (clips != null)
            {
                // Picks a uniformly random clip; the integer overload of Random.Range excludes
                // Length, so every index is valid. A non-null empty array is not filtered out.
                PlayMusic(clips[Random.Range(0, clips.Length)], fadeInDuration);
            }
        }
        
        public void PlayMusic(AudioClip clip, float fadeInDuration = 2f)
        {
            if (clip == null)
            {
                Debug.LogWarning("AudioManager: null clip passed to PlayMusic");
                return;
            }
            
            // Any fade still running from a previous call is killed without completing, so two
            // fades never drive the same mixer parameter.
            if (_outMusicTweener != null && _outMusicTweener.IsActive())
            {
                _outMusicTweener.Kill(false);
            }
            
            if (_inMusicTweener != null && _inMusicTweener.IsActive())
            {
                _inMusicTweener.Kill(false);
            }

            // Trace with _activeMusicGroup 0: source 0 fades out through "Music1Volume", source 1
            // fades in through "Music2Volume" (2 - 0 = 2), and afterwards the active group becomes
            // 1.
            var outSource = _musicSources[_activeMusicGroup];
            var inSource = _musicSources[1 - _activeMusicGroup];
            
            var outVolumeParam = string.Format("Music{0}Volume", _activeMusicGroup + 1);
            var inVolumeParam = string.Format("Music{0}Volume", 2 - _activeMusicGroup);
            
            // The outgoing fade always lasts 2 seconds to -80 dB, independent of fadeInDuration,
            // and stops its source once it completes.
            _outMusicTweener = musicMixer.DOSetFloat(outVolumeParam, -80f, 2f).SetEase(Ease.InCubic).OnComplete(() =>
            {
                outSource.Stop();
            });
            
            inSource.clip = clip;
            _currentMusicSource = inSource;
            inSource.Play();
            
            // The incoming group is forced to -80 dB before fading up to 0 dB, so the new track
            // always starts silent.
            musicMixer.SetFloat(inVolumeParam, -80f);
            _inMusicTweener = musicMixer.DOSetFloat(inVolumeParam, 0f, fadeInDuration).SetEase(Ease.OutCubic);

            _activeMusicGroup = 1 - _activeMusicGroup;
        }
        
        public void SetMusicVolume(float volume)
        {
            // Maps 0..1 linearly onto -80..0 dB, for example 0.5 gives -40 dB, writing the same
            // parameter as OnMusicVolumeChanged.
            musicMixer.SetFloat("MusicMasterVolume", -80f + Mathf.Clamp01(volume) * 80f);
        }

        public void MuteSounds()
        {
            // The flag also covers sources fetched later, since GetSource and PlayPersistent copy
            // it into each source they configure.
            _soundsMuted = true;

            foreach (GameObject go in _usedSources)
            {
                go.GetComponent<AudioSource>().mute = true;
            }
            
            // Switching the UI mixer to its "Muted" snapshot with a transition time of 0 takes
            // effect at once.
            var snapshot = uiGroup.audioMixer.FindSnapshot("Muted");
            var snapshots = new AudioMixerSnapshot[] {snapshot};
            uiGroup.audioMixer.TransitionToSnapshots(snapshots, new float[] {1f}, 0f);
        }

        public void UnMuteSounds()
        {
            _soundsMuted = false;

            foreach (GameObject go in _usedSources)
            {
                go.GetComponent<AudioSource>().mute = false;
            }

            var snapshot = uiGroup.audioMixer.FindSnapshot("Default");
            var snapshots = new AudioMixerSnapshot[] {snapshot};
            uiGroup.audioMixer.TransitionToSnapshots(snapshots, new float[] {1f}, 0f);
        }

        /// <summary>
        /// Plays a one-shot sound and returns its object to the free list after the clip has
        /// finished.
        /// </summary>
        private IEnumerator PlayAndFree(GameObject go)
        {
            AudioSource source = go.GetComponent<AudioSource>();
            source.Play();

            // The wait scales with pitch and adds 0.1 seconds of margin, for example a 2-second
            // clip at pitch 0.5 waits 4.1 seconds.
            yield return new WaitForSeconds(source.clip.length / Mathf.Abs(source.pitch) + 0.1f);

            // Unity reports a destroyed object as null, for example when the parent it was
            // attached to was destroyed. In that case the object is not returned to the free list.
            if (source != null)
            {
                source.Stop();
                go.transform.parent = null;
                _usedSources.Remove(go);
                _freeSources.Add(go);
            }
        }

        private GameObject NextFreeObject()
        {
            // Takes the first free object and moves it to the used list before returning it.
            if (_freeSources.Count > 0)
            {
                //Grab the first free source
                _usedSources.Add(_freeSources[0]);
                _freeSources.RemoveAt(0);
                if (_usedSources[_usedSources.Count - 1] == null)
                {
                    Debug.LogError(
                        "NextFreeObject returned null ! AudioController broke down !");
                }

                return _usedSources[_usedSources.Count - 1];
            }

            // When the pool is exhausted it grows by one object named after the current used
            // count, for example "Audio Object 15" when 15 are in use. Its settings are applied
            // later by GetSource.
            int num = _usedSources.Count;
            GameObject newSource = new GameObject("Audio Object " + num);
            newSource.AddComponent<AudioSource>();
            _usedSources.Add(newSource);
            Debug.Log("No free audio sources available, creating a new one. (Audio Object " + num + ")");
            if (_usedSources[num] == null)
            {
                Debug.LogError("NextFreeObject returned null ! AudioController broke down!");
            }

            return _usedSources[num];
        }

        void Update()
        {
            // Records the music position every frame, but only while it is playing, so the last
            // known time survives a device change that halts playback.
            if (_currentMusicSource != null)
            {
                if (_currentMusicSource.isPlaying)
                {
                    _currentMusicTime = _currentMusicSource.time; 
                }
            }
        }
    }
}
