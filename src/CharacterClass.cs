/*
 * Defines character class data: each class stat has a base value plus a per-level increase.
 * GetStatForLevel looks up one stat type, and GetStatsForLevel builds additive Stat entries for
 * all of them, then appends the linked ability tree's stats for the same level.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Derelicts {
	public class CharacterClassPropertyAttribute : PropertyAttribute {}


	public class CharacterClassStat {
		[XmlElement]
		public StatType StatType { get; set; }
		[XmlElement]
		public float BaseValue { get; set; }
		[XmlElement]
		public float IncreasePerLevel { get; set; }
	}

	[XmlRoot]
	public class CharacterClass : DatabaseEntry {

		[XmlElement]
		public string Name { get; set;}

		public string LocalizedName {
			get {
				return Localize.GetText(string.Format("Character/{0}", DatabaseID), Localize.TextTable.Default);
			}
		}

		[XmlElement]
		public string Description { get; set; }

		[XmlElement]
		public DatabaseEntryRef<AbilityTree> AbilityTree { get; set; }

        [XmlArray]
        [XmlArrayItem(ElementName = "EquipmentType", IsNullable = true)]
        public DatabaseEntryRef<EquipmentType>[] EquipmentSlotTypes { get; set; }

        [XmlArray]
		[XmlArrayItem("ClassStat")]
		public CharacterClassStat[] Stats{ get; set; }

		[XmlArray]
		[XmlArrayItem("Map")]
		public string[] CharacterMaps { get; set; }


		/// <summary>
		/// Returns the first matching stat, or 0 if none matches; for example, BaseValue 20 and
		/// IncreasePerLevel 4 give 28 at level 3. Unlike AbilityTree, the level is not clamped, so
		/// level 0 yields 16.
		/// </summary>
		public float GetStatForLevel(StatType statType, int level) {
			foreach (var stat in Stats) {
				if (stat.StatType == statType) {
					return stat.BaseValue + stat.IncreasePerLevel * (level - 1);
				}
			}

			return 0f;
		}

		public List<Stat> GetStatsForLevel(int level) {
			var stats = new List<Stat> ();
			foreach (var stat in Stats) {
				stats.Add(new Stat() { StatType = stat.StatType, ModifierType = StatModifierType.Add, Value = stat.BaseValue + stat.IncreasePerLevel * (level - 1)});
			}
			// Uses the same level as the class stats, so AbilityTree must reference an entry; the
			// result holds class entries first, then tree entries.
			stats.AddRange(AbilityTree.Entry.GetStatsForLevel(level));
			return stats;
		}

        // DLC, is this character class locked behind a DLC?
        [XmlElement]
        public int DLCRequired { get; set; }
    }
}
