using System;
using System.Collections.Generic;

namespace Derelicts
{
    /// <summary>
    /// A database key. IDs are registered by name with CreateID; GetID only finds registered names
    /// and gives NoID for any other. Two IDs with the same name are equal, also across ClearIDs.
    /// </summary>
    public sealed class ID : IEquatable<ID>
    {
        const string NoIDName = "NoID";

        static readonly Dictionary<string, ID> _ids = new Dictionary<string, ID>(StringComparer.Ordinal);

        public static readonly ID NoID = new ID(NoIDName);

        readonly string _name;

        ID(string name)
        {
            _name = name;
        }

        // SharpSerializer (V1 saves) makes an entry's ID empty; the entry's ID surrogate then sets the real one.
        ID() : this(NoIDName) { }

        /// <summary>
        /// A null, empty or "NoID" name gives NoID.
        /// </summary>
        public static ID GetID(string name)
        {
            ID id;
            if (string.IsNullOrEmpty(name) || !_ids.TryGetValue(name, out id))
            {
                return NoID;
            }
            return id;
        }

        /// <summary>
        /// Registers the name if it is new; an already registered name gives the same ID.
        /// </summary>
        public static ID CreateID(string name)
        {
            if (string.IsNullOrEmpty(name) || name == NoIDName)
            {
                return NoID;
            }

            ID id;
            if (!_ids.TryGetValue(name, out id))
            {
                id = new ID(name);
                _ids.Add(name, id);
            }
            return id;
        }

        public static bool IsNullOrNoID(ID id)
        {
            return ReferenceEquals(id, null) || id._name == NoIDName;
        }

        public static void ClearIDs()
        {
            _ids.Clear();
        }

        public override string ToString()
        {
            return _name;
        }

        public bool Equals(ID other)
        {
            return !ReferenceEquals(other, null) && string.Equals(_name, other._name, StringComparison.Ordinal);
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as ID);
        }

        public override int GetHashCode()
        {
            return StringComparer.Ordinal.GetHashCode(_name);
        }

        public static bool operator ==(ID a, ID b)
        {
            return ReferenceEquals(a, null) ? ReferenceEquals(b, null) : a.Equals(b);
        }

        public static bool operator !=(ID a, ID b)
        {
            return !(a == b);
        }
    }
}
