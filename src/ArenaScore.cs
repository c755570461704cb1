/*
 * Protobuf contract holding an arena result: a rooms-cleared count as field 1 and a KilledBy
 * string as field 2.
 */
using System.Diagnostics.CodeAnalysis;
using ProtoBuf;
using UnityEngine;

namespace Derelicts
{
    [ProtoContract]
    public class ArenaScore
    {
        [ProtoMember(1)]
        public int RoomsCleared { get; set; }

        [ProtoMember(2)]
        public string KilledBy { get; set; }
    }
}
