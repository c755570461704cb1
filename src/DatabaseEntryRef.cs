using System.ComponentModel;
using System.Xml.Serialization;
using ProtoBuf;

namespace Derelicts
{
    /// <summary>
    /// A reference to a database entry by its ID. The entry is looked up in Database.Instance on
    /// each read, so a reference read from XML before its entry resolves once the entry is loaded.
    /// Two references are equal when they name the same ID.
    /// </summary>
    [ProtoContract]
    public class DatabaseEntryRef<T> where T : DatabaseEntry
    {
        ID _id;

        public DatabaseEntryRef()
        {
        }

        public DatabaseEntryRef(ID id)
        {
            _id = id;
        }

        /// <summary>
        /// Null when the ID is unset, NoID or not in the database.
        /// </summary>
        [XmlIgnore]
        public T Entry
        {
            get { return ID.IsNullOrNoID(_id) ? null : Database.Instance.GetEntry<T>(_id); }
        }

        [EditorBrowsable(EditorBrowsableState.Never)]
        [XmlAttribute("ID")]
        [ProtoMember(1)]
        public string _IDSurrogate
        {
            get { return _id == null ? null : _id.ToString(); }
            set { _id = ID.CreateID(value); }
        }

        public static implicit operator T(DatabaseEntryRef<T> entryRef)
        {
            return entryRef == null ? null : entryRef.Entry;
        }

        public override bool Equals(object obj)
        {
            var other = obj as DatabaseEntryRef<T>;
            return other != null && (ID.IsNullOrNoID(_id) ? ID.IsNullOrNoID(other._id) : _id == other._id);
        }

        public override int GetHashCode()
        {
            return ID.IsNullOrNoID(_id) ? 0 : _id.GetHashCode();
        }

        public override string ToString()
        {
            return _IDSurrogate;
        }
    }
}
