using UnityEngine;
using System;
using System.Xml.Serialization;

namespace Derelicts {
	[System.Serializable]
	public class AbilityValue {
		[XmlElement]
		public string Name { get; set; } // Macro variable for word replacement

		[XmlArray]
		public float[] Values { get; set; } // Amount for each rank

		[XmlElement]
		public SkillBonusType BonusType { get; set; }


		public AbilityValue() {
			Values = new float[0];
		}


		// Returns a new instance with the same settings as this one
		public AbilityValue Clone() {
			var clone = new AbilityValue ();

			clone.Name = Name;

			// Values are copied into a new array so that edits to the clone do not change the
			// original.
			clone.Values = new float[Values.Length];
			Array.Copy (Values, clone.Values, Values.Length);

			clone.BonusType = BonusType;

			return clone;
		}
	}
}
