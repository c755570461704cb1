/*
 * Spriter variable types, serialized through XmlEnum as the lowercase strings "string", "int" and
 * "float".
 */
using System;
using System.Xml.Serialization;

namespace SpriterDotNet
{
    [Serializable]
    public enum SpriterVarType
    {
        [XmlEnum("string")]
        String,
        [XmlEnum("int")]
        Int,
        [XmlEnum("float")]
        Float
    }
}
