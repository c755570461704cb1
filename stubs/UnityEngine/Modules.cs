// Stands in for the smaller Unity modules: Audio mixers, Video player, Analytics, Networking (file reads) and the post-processing volume.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { public AudioMixer audioMixer { get; internal set; } }
    public class AudioMixerSnapshot : Object
    {
        public AudioMixer audioMixer { get; internal set; }
    }
    // Any group or snapshot asked for exists (created on first request); exposed parameters are stored.
    public class AudioMixer : Object
    {
        public List<string> groupNames = new List<string> { "Master" };
        readonly List<AudioMixerGroup> groups = new List<AudioMixerGroup>();
        readonly List<AudioMixerSnapshot> snapshots = new List<AudioMixerSnapshot>();
        readonly Dictionary<string, float> values = new Dictionary<string, float>();
        internal AudioMixerSnapshot current;
        AudioMixerGroup Group(string n)
        {
            var g = groups.FirstOrDefault(x => x.name == n);
            if (g == null) { g = new AudioMixerGroup { audioMixer = this, objName = n }; groups.Add(g); if (!groupNames.Contains(n)) groupNames.Add(n); }
            return g;
        }
        public AudioMixerGroup[] FindMatchingGroups(string subPath)
        {
            var found = groupNames.Where(n => n.IndexOf(subPath ?? "", StringComparison.OrdinalIgnoreCase) >= 0).Select(Group).ToArray();
            // When no name matches, this stub creates a group named after the path and returns it,
            // where Unity returns an empty array.
            return found.Length > 0 ? found : new[] { Group(subPath) };
        }
        public AudioMixerSnapshot FindSnapshot(string name)
        {
            var s = snapshots.FirstOrDefault(x => x.name == name);
            // An unknown name creates a new snapshot here, where Unity returns null.
            if (s == null) { s = new AudioMixerSnapshot { audioMixer = this, objName = name }; snapshots.Add(s); }
            return s;
        }
        /// <summary>
        /// The heaviest-weighted snapshot becomes current at once and timeToReach is ignored, where
        /// Unity blends the snapshots over that time.
        /// </summary>
        public void TransitionToSnapshots(AudioMixerSnapshot[] snaps, float[] weights, float timeToReach)
        {
            int best = 0;
            for (int i = 1; i < snaps.Length; i++) if (weights[i] > weights[best]) best = i;
            if (snaps.Length > 0) current = snaps[best];
        }
        /// <summary>
        /// Any name is accepted, stored and answered with true, where Unity returns false for a
        /// parameter the mixer does not expose.
        /// </summary>
        public bool SetFloat(string name, float value) { values[name] = value; return true; }
        public bool GetFloat(string name, out float value) => values.TryGetValue(name, out value);
    }
}

namespace UnityEngine.Video
{
    public class VideoClip : Object
    {
        public double length { get; set; }
    }
    // Prepare makes it ready at once; playback ends after the clip's length (a placeholder clip has none).
    public class VideoPlayer : Behaviour
    {
        public VideoClip clip;
        public bool playOnAwake = true, isLooping;
        bool prepared, playing, paused;
        float startedAt;
        public bool isPrepared => prepared;
        public double length => clip?.length ?? 0;
        public double time { get => playing ? Time.unscaledTime - startedAt : 0; set => startedAt = Time.unscaledTime - (float)value; }
        public bool isPlaying
        {
            get
            {
                if (playing && !paused && !isLooping && Time.unscaledTime - startedAt >= length) playing = false;
                return playing && !paused;
            }
        }
        public void Prepare() => prepared = true;
        public void Play()
        {
            if (!prepared) Prepare();
            if (!paused) startedAt = Time.unscaledTime;
            playing = true; paused = false;
        }
        public void Pause() => paused = true;
        public void Stop() { playing = paused = false; prepared = false; }
    }
}

namespace UnityEngine.Analytics
{
    public static class Analytics
    {
        public static bool enabled { get; set; } = true;
    }
}

namespace UnityEngine.Networking
{
    public class DownloadHandler : IDisposable
    {
        internal byte[] bytes;
        public void Dispose() { }
    }
    public class DownloadHandlerTexture : DownloadHandler
    {
        internal Texture2D texture;
        public static Texture2D GetContent(UnityWebRequest www) => (www.downloadHandler as DownloadHandlerTexture)?.texture;
    }
    // Only file:// and plain paths are served; the request completes as soon as it is sent.
    public class UnityWebRequest : IDisposable
    {
        public string url { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public string error { get; private set; }
        public bool isDone { get; private set; }
        public UnityWebRequest(string url) { this.url = url; }
        public void SendWebRequest()
        {
            var path = url.StartsWith("file://") ? url.Substring(7) : url;
            if (File.Exists(path)) downloadHandler.bytes = File.ReadAllBytes(path);
            else error = path.Contains("://") ? "Cannot connect to destination host" : "Cannot open file " + path;
            if (downloadHandler is DownloadHandlerTexture t && error == null)
            {
                var b = t.bytes; int w = 100, h = 100;
                // Only the size is read, and only from a PNG header, with other files getting 100
                // by 100; Unity decodes the image into the texture.
                if (b.Length >= 24 && b[1] == 'P' && b[2] == 'N' && b[3] == 'G') { w = b[16] << 24 | b[17] << 16 | b[18] << 8 | b[19]; h = b[20] << 24 | b[21] << 16 | b[22] << 8 | b[23]; }
                t.texture = new Texture2D(w, h) { name = Path.GetFileNameWithoutExtension(path) };
            }
            isDone = true;
        }
        public void Dispose() { }
    }
    public static class UnityWebRequestTexture
    {
        public static UnityWebRequest GetTexture(string uri) => GetTexture(uri, false);
        public static UnityWebRequest GetTexture(string uri, bool nonReadable) => new UnityWebRequest(uri) { downloadHandler = new DownloadHandlerTexture() };
    }
}

namespace UnityEngine.Rendering.PostProcessing
{
    public class PostProcessProfile : ScriptableObject { }
    public class PostProcessVolume : MonoBehaviour
    {
        public PostProcessProfile sharedProfile;
        PostProcessProfile instance;
        public PostProcessProfile profile
        {
            get => instance ??= sharedProfile == null ? null : Instantiate(sharedProfile);
            set => instance = value;
        }
    }
}
