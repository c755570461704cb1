/*
 * Spriter file kinds for XML serialization; Sound maps to "sound", while Image keeps its member
 * name.
 */
using System;
using System.Xml.Serialization;

namespace SpriterDotNet
{
    [Serializable]
    public enum SpriterFileType
    {
        Image,
        [XmlEnum("sound")]
        Sound
    }
}
