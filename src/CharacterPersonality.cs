/*
 * Describes a character personality loaded from XML. Its stat bonuses become Stat objects that
 * name the personality as their source. Those stats also head the localized description, one line
 * each, before the free-text details.
 */
using System.Xml.Serialization;
using System.Text;
using System.Collections.Generic;
using UnityEngine;

namespace Derelicts {
	public class CharacterPersonalityPropertyAttribute : PropertyAttribute
	{
		
	}
	
	public class CharacterPersonality : DatabaseEntry, IStatSource {
		[XmlElement]
		public string Name { get; set; }
		public string LocalizedName {
			get {
				// The text key is built from DatabaseID, so it follows the entry's ID and not its
				// Name.
				return Localize.GetText( string.Format("Personality/{0}/Name", DatabaseID ), Localize.TextTable.Default );
			}
		}
		public string LocalizedDescription {
			get {
				
				StringBuilder sB = new StringBuilder();

				Stat[] stats = GetStats();
				foreach ( Stat stat in stats ) {
					sB.Append( stat.GetDescription(true) );
					sB.Append("\n");
				}

				sB.Append( Localize.GetRawText( string.Format( "Personality/{0}/Details", DatabaseID ), Localize.TextTable.Default ) );
				return sB.ToString();
			}
		}
		[XmlArray, XmlArrayItem("StatBonus" )]
		public AbilityStatBonus[] StatBonuses { get; set; }
		[XmlElement]
		public string LuaStartFunction { get; set; }
		
		public Stat[] GetStats()
		{
			List<Stat> localStats = new List<Stat>();
			foreach ( AbilityStatBonus bonusDescriptor in StatBonuses )
			{
				Stat localStat = new Stat();
				localStat.StatType = bonusDescriptor.StatType;
				localStat.ModifierType = bonusDescriptor.ModifierType;
				// Setting the source lets each stat be traced back to this personality.
				localStat.Source = this;
				float val = 0f;
				// A Value string that fails to parse leaves the Stat's own default value, but the
				// stat is still added.
				if ( float.TryParse( bonusDescriptor.Value, out val ) )
				{
					localStat.Value = val;
				}
				localStats.Add( localStat );
			}
			return localStats.ToArray();
		}
	}
}
