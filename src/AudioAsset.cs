/*
 * Describes one sound effect entry for XML serialization: where its clip lives, plus playback
 * settings (volume, mixer, repeats, pitch, pan) and tags for lookup. MatchesTags checks that
 * requested tags are present, and GetResourcePath picks the clip's folder from the bundle name.
 */
using System;
using System.IO;
using System.Xml.Serialization;

namespace Derelicts
{
    [XmlRoot]
    public class AudioAsset : DatabaseEntry
    {
        [XmlElement]
        public string BundleName { get; set; }

        [XmlElement]
        public string AssetPath { get; set; }

        [XmlElement]
        public float Volume { get; set; }

        [XmlElement]
        public AudioMixerType Mixer { get; set; }

        [XmlElement]
        public bool AutoRepeat { get; set; }

        [XmlElement]
        public int RepeatCount { get; set; }

        [XmlElement]
        public float RepeatInterval { get; set; }

        [XmlElement]
        public float Pitch { get; set; }

        [XmlElement]
        public float Pan { get; set; }

        [XmlArray]
        public string[] Tags { get; set; }

        /// <summary>
        /// Returns true only if every requested tag appears in Tags, compared case-insensitively.
        /// An empty request returns true even when Tags is null, while any non-empty request
        /// against null Tags returns false. The argument must be non-null.
        /// </summary>
        public bool MatchesTags(string[] tags)
        {
            foreach (string t in tags)
            {
                if (Tags == null || Array.FindIndex(Tags, (tag) => String.Equals(tag, t, StringComparison.OrdinalIgnoreCase)) == -1)
                {
                    return false;
                }
            }
            return true;
        }

        public string GetResourcePath()
        {
            string resourcePath = null;

            // Only the exact, case-sensitive bundle name "DLC1" selects the DLC audio folder; any
            // other value, including null, falls back to the base folder.
            if (BundleName == "DLC1")
            {
                resourcePath = Path.Combine("Assets/DLC1/Audio/ComicPanelSounds", AssetPath);
            }
            else
            {
                resourcePath = Path.Combine("Assets/Audio/ComicPanelSounds", AssetPath);
            }

            return resourcePath;
        }
    }
}
