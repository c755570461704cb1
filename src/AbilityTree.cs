/*
 * Holds an attribute carrying a specializationsOnly flag, and a database entry for an ability tree
 * whose level-scaled skill stats come out as additive Stat entries, with the display name looked
 * up in the localization table by database ID.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.Linq;
using System.CodeDom;

namespace Derelicts{
	public class AbilityTreePropertyAttribute : PropertyAttribute {
		public bool specializationsOnly;
	}

	[XmlRoot]
	public class AbilityTree : DatabaseEntry {
		[XmlElement]
		public string Name { get;set;}


		public string LocalizedName {
			get {
				return Localize.GetText(string.Format("Ability/{0}/Name", DatabaseID), Localize.TextTable.Default);
			}
		}


		[XmlElement]
		public string ClassName { get;set;}  // Which class (if any) this tree is a specialization for


		[XmlElement]
		public StatType PrimarySkillStat { get;set;}

		[XmlArray] [XmlArrayItem("SkillStat")]
		public CharacterClassStat[] Skills { get;set;}


		public List<Stat> GetStatsForLevel(int level) {
			var stats = new List<Stat> ();
			foreach (var stat in Skills) {
				// Mathf.Max clamps levels below 1 to the base value; for example, BaseValue 5 and
				// IncreasePerLevel 2 give 5 at level 1 or lower and 9 at level 3, so Character's
				// Level - 2 for specializations stays non-negative.
				stats.Add(new Stat() { StatType = stat.StatType, ModifierType = StatModifierType.Add, Value = stat.BaseValue + stat.IncreasePerLevel * Mathf.Max(level-1,0)});
			}
			return stats;
		}
	}
}
