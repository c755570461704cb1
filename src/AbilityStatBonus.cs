using UnityEngine;
using System.Xml.Serialization;

namespace Derelicts {
	[System.Serializable]
	public class AbilityStatBonus {
		[XmlElement]
		public StatType StatType { get; set; }
		[XmlElement]
		public StatModifierType ModifierType { get; set; }
		[XmlElement]
		public string Value { get; set; } /* may get replaced with an ability value name starting with "$", 
										or a reference to a character stat starting with "{}" */

		public AbilityStatBonus Clone() {
			return new AbilityStatBonus() {
				StatType = this.StatType,
				ModifierType = this.ModifierType,
				Value = this.Value
			};
		}
	}
}
