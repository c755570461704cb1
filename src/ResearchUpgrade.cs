/*
 * Defines XML-loaded database entries for research: groups that can sit under a parent group, and
 * upgrades that belong to a group, carry an unlock cost and can name another upgrade as a
 * prerequisite.
 */
using System.Xml.Serialization;

namespace Derelicts {
    public class ResearchGroup : DatabaseEntry {
        [XmlElement]
        public string Name { get; set; }

        [XmlElement]
        public DatabaseEntryRef<ResearchGroup> ParentGroup { get; set; }

        /// <summary>
        /// The key is built from DatabaseID, not Name, so renaming keeps the text and changing the
        /// ID does not; a group and an upgrade with the same ID share one key.
        /// </summary>
        public string LocalizedNameKey { get { return string.Format("Research/{0}/Name", DatabaseID); } }
        /// <summary>
        /// The text is looked up on every read; nothing is cached.
        /// </summary>
        public string LocalizedName { get { return Localize.GetText(LocalizedNameKey, Localize.TextTable.Default); } }
    }

    public class ResearchUpgrade : DatabaseEntry {
        [XmlElement]
        public string Name { get; set; }
        [XmlElement]
        public int UnlockCost { get; set; }
        [XmlElement]
        public DatabaseEntryRef<ResearchGroup> Group { get; set; }
        [XmlElement]
        public DatabaseEntryRef<ResearchUpgrade> Prerequisite { get; set; }

        public string LocalizedNameKey { get { return string.Format("Research/{0}/Name", DatabaseID); } }
        public string LocalizedDescriptionKey { get { return string.Format("Research/{0}/Description", DatabaseID); } }
        public string LocalizedName { get { return Localize.GetText(LocalizedNameKey, Localize.TextTable.Default); } }
        public string LocalizedDescription { get { return Localize.GetText(LocalizedDescriptionKey, Localize.TextTable.Default); } }
    }
}
