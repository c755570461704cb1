/*
 * Spriter object kinds, each mapped by XmlEnum to a lowercase XML value, so the XML serializer
 * reads and writes "sprite", "bone" and so on rather than the member names.
 */
using System;
using System.Xml.Serialization;

namespace SpriterDotNet
{
    [Serializable]
    public enum SpriterObjectType
    {
        [XmlEnum("sprite")]
        Sprite,
        [XmlEnum("bone")]
        Bone,
        [XmlEnum("box")]
        Box,
        [XmlEnum("point")]
        Point,
        [XmlEnum("sound")]
        Sound,
        [XmlEnum("entity")]
        Entity,
        [XmlEnum("variable")]
        Variable
    }
}
