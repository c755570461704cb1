/*
 * Serializable, protobuf-tagged settings that ShipOutline.Generate reads to size and shape a
 * random hull outline.
 */
using System;
using ProtoBuf;

namespace Derelicts
{
    [ProtoContract]
    [Serializable]
    public class ShipOutlineParameters
    {
        [ProtoMember(1)]
        public float minWidth;

        [ProtoMember(2)]
        public float maxWidth;

        [ProtoMember(3)]
        public float minHeight;

        [ProtoMember(4)]
        public float maxHeight;

        [ProtoMember(5)]
        public float leftStretchFactor;

        [ProtoMember(6)]
        public float rightStretchFactor;

        [ProtoMember(7)]
        public bool horizontalSymmetry;

        [ProtoMember(8)]
        public bool verticalSymmetry;

        /// <summary>
        /// Passed to Unity's integer Random.Range, so maxControlPoints itself is never picked.
        /// </summary>
        [ProtoMember(9)]
        public int minControlPoints;

        [ProtoMember(10)]
        public int maxControlPoints;

        /// <summary>
        /// ShipOutline.GetHullPoints turns this into a sampling argument from 1 to 11.
        /// </summary>
        [ProtoMember(11)]
        [UnityEngine.Range(0, 1)]
        public float smoothness;
    }
}
