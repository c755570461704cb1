/*
 * Keeps one table per concrete entry type, keyed by entry ID. ReadFromAssetBundle loads the bundle
 * and passes each .xml asset to ReadXML, which maps every element's local name to a DatabaseEntry
 * subtype found by reflection, deserializes it with a cached XmlSerializer and stores it through
 * AddEntry. GetEntry tries the requested type's own table first, then any table whose type derives
 * from it. The type map and serializer cache are static and shared by every instance; the tables
 * belong to the instance, and Clear empties them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Serialization;
using UnityEngine;

namespace Derelicts
{
    /// <summary>
    /// Holds every DatabaseEntry, one table per entry type. Entries are read from the XML files in
    /// the database asset bundle, as DatabaseManager writes them: a "Database" root holding entries
    /// whose element names are their type names (an array file, or one card or item per file).
    /// </summary>
    public class Database
    {
        public const string DefaultBundleName = "database";

        static Database _instance;

        /// <summary>
        /// Created empty on first use; DatabaseManager.Load fills it.
        /// </summary>
        public static Database Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new Database();
                }
                return _instance;
            }
        }

        /// <summary>
        /// Lets callers test for a database without the Instance getter creating an empty one.
        /// </summary>
        public static bool HasInstance()
        {
            return _instance != null;
        }

        /// <summary>
        /// Built once by EntryTypes, then reused; maps a type's short name to the type.
        /// </summary>
        static Dictionary<string, Type> _entryTypes;
        /// <summary>
        /// One serializer per entry type, made on first need and kept for later files.
        /// </summary>
        static readonly Dictionary<Type, XmlSerializer> _serializers = new Dictionary<Type, XmlSerializer>();

        /// <summary>
        /// Keyed by each entry's exact runtime type, so a subtype never shares a table with its
        /// base type.
        /// </summary>
        readonly Dictionary<Type, DatabaseTable> _tables = new Dictionary<Type, DatabaseTable>();

        public void Clear()
        {
            _tables.Clear();
        }

        /// <summary>
        /// Reads every XML file in the bundle, then calls PostLoad on each entry read, so PostLoad
        /// can already look up the other entries. A file that fails to parse is logged and skipped.
        /// An entry whose ID is already present replaces it.
        /// </summary>
        public void ReadFromAssetBundle(string bundleName = DefaultBundleName)
        {
            AssetBundle bundle = AssetLoader.LoadBundle(bundleName);
            if (bundle == null)
            {
                Debug.LogError("Database bundle not found: " + bundleName);
                return;
            }

            var loaded = new List<DatabaseEntry>();
            foreach (string assetName in bundle.GetAllAssetNames())
            {
                // The suffix test ignores case, so ".XML" files are read too.
                if (!assetName.EndsWith(".xml", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                TextAsset asset = bundle.LoadAsset<TextAsset>(assetName);
                if (asset == null)
                {
                    continue;
                }

                try
                {
                    // If a file throws partway, the elements read before the failing one stay in
                    // the tables and in loaded.
                    ReadXML(asset.text, loaded);
                }
                catch (Exception e)
                {
                    Debug.LogError(string.Format("Database: cannot read {0}: {1}", assetName, e.Message));
                }
            }
            // The bundle is unloaded after all files are read and before any PostLoad call.
            AssetLoader.UnloadBundle(bundleName);

            // loaded also keeps entries that a later duplicate ID replaced in the table, so those
            // still get PostLoad.
            foreach (DatabaseEntry entry in loaded)
            {
                entry.PostLoad(this);
            }
        }

        void ReadXML(string xml, List<DatabaseEntry> loaded)
        {
            XElement root = XDocument.Parse(xml).Root;
            // A root named Database is an array file whose children are entries; any other root is
            // itself one entry, such as a lone Card element.
            IEnumerable<XElement> elements = root.Name.LocalName == "Database" ? root.Elements() : new[] { root };
            foreach (XElement element in elements)
            {
                Type type;
                // Matching uses the short name only, with no namespace; unknown names are skipped
                // with a warning.
                if (!EntryTypes().TryGetValue(element.Name.LocalName, out type))
                {
                    Debug.LogWarning("Database: unknown entry type " + element.Name.LocalName);
                    continue;
                }

                DatabaseEntry entry;
                using (XmlReader reader = element.CreateReader())
                {
                    entry = (DatabaseEntry)Serializer(type).Deserialize(reader);
                }
                // The ID is checked after deserializing, so an entry without one is skipped rather
                // than raising an error.
                if (ID.IsNullOrNoID(entry.DatabaseID))
                {
                    Debug.LogWarning("Database: " + type.Name + " entry without ID skipped");
                    continue;
                }
                AddEntry(entry);
                loaded.Add(entry);
            }
        }

        void AddEntry(DatabaseEntry entry)
        {
            DatabaseTable table;
            if (!_tables.TryGetValue(entry.GetType(), out table))
            {
                table = new DatabaseTable();
                _tables.Add(entry.GetType(), table);
            }
            // Duplicates are found only within the same exact type; one ID in two type tables
            // gives no warning.
            if (table.ContainsKey(entry.DatabaseID))
            {
                Debug.LogWarning("Database: duplicate ID " + entry.DatabaseID + " replaced");
            }
            table[entry.DatabaseID] = entry;
        }

        /// <summary>
        /// Entries of T and of its subtypes, in load order.
        /// </summary>
        public T[] GetEntries<T>() where T : DatabaseEntry
        {
            return _tables.Where(t => typeof(T).IsAssignableFrom(t.Key)).SelectMany(t => t.Value.Values).Cast<T>().ToArray();
        }

        public T GetEntry<T>(ID id) where T : DatabaseEntry
        {
            if (ID.IsNullOrNoID(id))
            {
                return null;
            }

            DatabaseEntry entry;
            DatabaseTable table;
            // A hit in T's own table wins; otherwise the first table in dictionary order whose
            // type derives from T and holds the ID is used.
            if (_tables.TryGetValue(typeof(T), out table) && table.TryGetValue(id, out entry))
            {
                return (T)entry;
            }
            foreach (var t in _tables)
            {
                if (typeof(T).IsAssignableFrom(t.Key) && t.Value.TryGetValue(id, out entry))
                {
                    return (T)entry;
                }
            }
            return null;
        }

        /// <summary>
        /// Null when no entry of T has this ID.
        /// </summary>
        public T GetEntry<T>(string id) where T : DatabaseEntry
        {
            return GetEntry<T>(ID.GetID(id));
        }

        static Dictionary<string, Type> EntryTypes()
        {
            if (_entryTypes == null)
            {
                Type[] types;
                try
                {
                    types = typeof(DatabaseEntry).Assembly.GetTypes();
                }
                catch (System.Reflection.ReflectionTypeLoadException e)
                {
                    // When some types fail to load, the ones that did load are used and the null
                    // slots are dropped.
                    types = e.Types.Where(t => t != null).ToArray();
                }
                _entryTypes = types
                    .Where(t => typeof(DatabaseEntry).IsAssignableFrom(t) && !t.IsAbstract && !t.IsGenericTypeDefinition)
                    .GroupBy(t => t.Name)
                    .ToDictionary(g => g.Key, g => g.First());
            }
            return _entryTypes;
        }

        static XmlSerializer Serializer(Type type)
        {
            XmlSerializer serializer;
            if (!_serializers.TryGetValue(type, out serializer))
            {
                // The root name is the short type name, matching the element names that EntryTypes
                // maps, so an element named Card deserializes against root Card.
                serializer = new XmlSerializer(type, new XmlRootAttribute(type.Name));
                _serializers.Add(type, serializer);
            }
            return serializer;
        }
    }
}
