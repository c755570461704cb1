/*
 * Integer 2D coordinate value type with arithmetic, equality and hashing, so it can serve as a
 * dictionary key. It serializes three ways: Unity's [Serializable] fields, protobuf through the X
 * and Y properties, and XML as "x,y" text parsed back by FromString.
 */
using System;
using System.Xml;
using System.Xml.Serialization;
using System.Xml.Schema;
using ProtoBuf;
using UnityEngine;

namespace Derelicts {

    [Serializable]
    [ProtoContract]
    public struct Vector2i : IXmlSerializable {
        public int x;
        public int y;

        [ProtoMember(1)]
        public int X { get { return x; } set { x = value; } }
        [ProtoMember(2)]
        public int Y { get { return y; } set { y = value; } }

        public Vector2i(int x_, int y_) { x = x_; y = y_; }
        public Vector2i(Vector2i other) { x = other.x; y = other.y; }
        /// <summary>
        /// The casts truncate toward zero, so (2.7, -1.5) becomes (2, -1).
        /// </summary>
        public Vector2i(Vector2 v) {
            x = (int)v.x;
            y = (int)v.y;
        }

        public static Vector2i operator + (Vector2i p1, Vector2i p2) {
            return new Vector2i(p1.x + p2.x, p1.y + p2.y);
        }

        public static Vector2i operator - (Vector2i p1, Vector2i p2) {
            return new Vector2i(p1.x - p2.x, p1.y - p2.y);
        }

        public static bool operator == (Vector2i p1, Vector2i p2) {
            return p1.x == p2.x && p1.y == p2.y;
        }

        public static bool operator != (Vector2i p1, Vector2i p2) {
            return p1.x != p2.x || p1.y != p2.y;
        }

        public override string ToString() { return string.Format("{0},{1}", x, y); }
        public override bool Equals(object obj) {
            return obj is Vector2i && this == (Vector2i)obj;
        }
        /// <summary>
        /// x and y are combined with the 17/31 pattern, and unchecked lets the product wrap instead
        /// of throwing. For example, (1, 2) hashes to 16370.
        /// </summary>
        public override int GetHashCode() {
            unchecked {
                int hash = 17;
                hash = hash * 31 + x.GetHashCode();
                hash = hash * 31 + y.GetHashCode();
                return hash;
            }
        }

        public Vector2 ToVector2() { return new UnityEngine.Vector2(x, y); }

        public XmlSchema GetSchema() { return null; }
        public void WriteXml(XmlWriter writer) {
            writer.WriteString(string.Format("{0},{1}", x, y));
        }

        public void ReadXml(XmlReader reader) {
            // Parses the element's text and writes the result over this struct.
            FromString(reader.ReadElementContentAsString(), out this);
        }

        public static bool FromString(string s, out Vector2i result) {
            result = new Vector2i();
            // Empty pieces are dropped, so "3,,4" still reads as (3, 4), and any pieces past the
            // second are ignored.
            string[] values = s.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            if(values.Length < 2) {
                Debug.LogError("Invalid position on deserializing Vector2i: " + s);
                return false;
            }

            // If x fails to parse, y is never parsed. If only y fails, result keeps the parsed x
            // and y is set to 0.
            if(!int.TryParse(values[0], out result.x) ||
                !int.TryParse(values[1], out result.y)) {
                Debug.LogError("Error parsing Vector2i position" + s);
                return false;
            }

            return true;
        }
    }
}
