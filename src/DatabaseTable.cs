/*
 * Base for records held in a Database: each one carries a key that round-trips through XML as the
 * string attribute "ID". It gains a back-reference to its owning Database only once PostLoad runs
 * after loading.
 */
using System.Xml.Serialization;
using System.ComponentModel;

namespace Derelicts
{
    public abstract class DatabaseEntry
    {
        [XmlIgnore]
        public ID DatabaseID { get; set; }

        [XmlIgnore]
        public Database Database { get; private set; }

        [EditorBrowsable(EditorBrowsableState.Never)]
        [XmlAttribute("ID")]
        public string _DatabaseIDSurrogate
        {
            get { return !ID.IsNullOrNoID(DatabaseID) ? DatabaseID.ToString() : ID.NoID.ToString(); }
            set { DatabaseID = ID.CreateID(value); }
        }

        /// <summary>
        /// Sets Database before running the hook, so overrides of OnPostLoad can already read it.
        /// </summary>
        public void PostLoad(Database db)
        {
            Database = db;
            OnPostLoad();
        }

        protected virtual void OnPostLoad()
        {
        }
    }

    internal class DatabaseTable : System.Collections.Generic.Dictionary<ID, DatabaseEntry>
    {
    }
}
