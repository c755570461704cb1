using UnityEngine;
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.Linq;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Derelicts {
	[XmlRoot]
	public class CharacterAbility : DatabaseEntry, IStatSource, ICardSource, IModifierSource {

		// Tree (and so character class) this ability belongs to.
		[XmlElement]
		public DatabaseEntryRef<AbilityTree> Tree { get; set; }



		[XmlElement]
		public string Name { get; set; } /* may contain ranks in the form #, where # will be replaced 
										with the rank number, so "Improved #" becomes "Improved 3" */
		public string LocalizedName {
			get {
				return Localize.GetText(string.Format("Ability/{0}/{1}/Name", Tree.Entry.DatabaseID, Name), Localize.TextTable.Default);
			}
		}



		[XmlElement]
		public string ShortName { get; set; }

		[XmlElement]
		public int Level {get; set;} // level required to learn
		[XmlElement]
		public int Order {get; set; } // order within the same level and tree


		[XmlElement]
		public int NumberOfRanks { get; set; } // total number of ranks this ability has



		[XmlElement]
		public string DetailText { get; set; } // detail text can contain HTML, with %Value% being replaced by bonusValue



		[XmlArray]
		public AbilityValue[] Values { get; set; }

		[XmlArray] [XmlArrayItem("StatBonus")]
		public AbilityStatBonus[] StatBonuses { get; set; }



		[XmlElement]
		public string CardId { get; set; } // use empty string for passive ability



		[XmlElement]
		public string LuaStartFunction { get; set; } // Function runs when the combat begins, or when ability is first learned.

		[XmlElement]
		public string LuaStatFunction { get; set; } // Function runs when a unit's stats are calculated.



		[XmlElement]
		public string Comments { get; set; } // Comments for development to do checklists

		public string Description {
			get {
				return Name;
			}
		}

		public string LocalizedDescription {
			get {
				return LocalizedName;
			}
		}


		// Returns null if the ability is not set
		public static CharacterAbility GetAbility(string abilityName) {
			if (!Database.HasInstance())
			{
				DatabaseManager.Load(false);
			}
			// Matches on the XML Name, not the DatabaseID, and returns the first match.
			return Database.Instance.GetEntries<CharacterAbility>().FirstOrDefault(a => a.Name == abilityName);
		}


		/// <summary>
		/// Crew members without the ability add 0, because GetValue returns 0 for rank 0.
		/// </summary>
		public static float GetCrewAbilitySum(string abilityName, string valueName) {
			var ability = CharacterAbility.GetAbility (abilityName);

			if (ability == null) {
				return 0;
			}

			float value = 0;
			foreach(var crew in GameManager.State.Characters) {
				int rank = crew.GetAbilityRank (ability);
				value += ability.GetValue (valueName, rank);
			}

			return value;
		}


		public SkillBonusType GetValueBonusType(string valueName) {
			foreach (AbilityValue ability in Values) {
				if (ability.Name.Equals(valueName)) {
					return ability.BonusType;
				}
			}

			return SkillBonusType.None;
		}

		// Returns zero for invalid rank or value name
		public float GetValue(string valueName, int rank) {
			
			if (rank < 1 || rank > NumberOfRanks) {
				return 0f; // invalid rank
			}

			foreach (AbilityValue ability in Values) {
				if (ability.Name.Equals(valueName)) {
					// Assumes Values holds at least NumberOfRanks entries; a shorter array throws
					// here.
					return ability.Values[rank - 1];
				}
			}

			return 0f; // value not defined
		}

		public int GetNumberOfCards(int rank) {
			if (string.IsNullOrEmpty (CardId)) {
				return 0;
			}
			return (int)GetValue("Cards", rank);
		}

		// Returns the portion of text that applies to just the rank
		public static string GetTextForRank(string text, int rank) {

			string[] lines = Regex.Split(text, "\r\n|\r|\n");
			StringBuilder sb = new StringBuilder();
			bool doneSkipping = false;
			bool done = false;

			foreach (string line in lines) {
				// The greedy .* means only the last digit of the number is captured, so "[Rank
				// 12]" parses as 2.
				Match rankMatch = Regex.Match(line, "\\[Rank.*(\\d+)\\]" , RegexOptions.IgnoreCase);

				if (rankMatch.Success) {
					int rankNum = int.Parse(rankMatch.Groups[1].Value);
					if (!doneSkipping) {
						if (rankNum > rank) {
							doneSkipping = true;
						} else {
							sb.Length = 0; // clear out the string
						}
					}
				} else {
					Match endMatch = Regex.Match(line, "\\[End\\]" , RegexOptions.IgnoreCase);
					if (endMatch.Success) {
						done = true;
					} else {
						if (!doneSkipping || done) {
							sb.Append(line);
							sb.Append("\n");
						}
					}
				}
			}

			return sb.ToString().TrimEnd('\n');
		}

		// returns the variable expanded description text
		public string ExpandValues(string text, int rank, bool roundToInt, Stats skillStats = null, CardType cardType = CardType.None) {
			// Rank is clamped so that rank 0 or an out-of-range rank still indexes Values.
			rank = Mathf.Clamp(rank, 1, NumberOfRanks); // if there's a place we forgot to use rank, don't fail horribly

			var result = text;

			foreach (var item in Values) {
				var value = item.Values[rank - 1];
				if (skillStats != null) {
					value = Skills.ApplyBonus(item.BonusType, cardType, skillStats, value);
				}
				var percent = value * 100;
				if (roundToInt) {
					percent = Stats.RoundToInt (percent); // avoids values like 29.99999999 instead of 30.
				}
				// The "%%" form is replaced before the "%" form so that the single % does not
				// consume part of it. For example, 1.3 gives "%%X" = 30 and "%X" = 130.
				result = result.Replace("%%" + item.Name, (percent - 100).ToString());
				result = result.Replace("%" + item.Name, percent.ToString());

				float rawValue = roundToInt ? Stats.RoundToInt (value) : value;
				result = result.Replace("$" + item.Name, rawValue.ToString());
				// "$(Name:word)" is replaced with a pluralized word for the integer value.
				result = new Regex(string.Format(@"\$\({0}:([^)]*)\)", item.Name)).Replace(result, m => UIHelpers.Pluralize((int)rawValue, m.Groups[1].Value, false));
			}

			return result;
		}

		// returns the RTF formatted text from the translation string tables
		public string GetDescription(int rank) {
			var text = GetTextForRank(Localize.GetText(string.Format("Ability/{0}/{1}/Details", Tree.Entry.DatabaseID, Name), Localize.TextTable.Default), rank);
			return ExpandValues(text, rank, true, null);
		}
		
		// returns the stats to be added to a unit
		public Stat[] GetStats(int rank) {
			List<Stat> stats = new List<Stat> ();
			foreach (AbilityStatBonus bonus in StatBonuses) {
				var stat = new Stat();
				stat.StatType = bonus.StatType;
				stat.ModifierType = bonus.ModifierType;
				stat.Source = this;

				float val = 0f;
				// A numeric Value is used as-is; anything else is treated as the name of an
				// ability value at this rank.
				if( float.TryParse( bonus.Value, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out val ) ) {
					stat.Value = val;
				} else {
					stat.Value = GetValue(bonus.Value, rank);
				}
				stats.Add(stat);
			}
			return stats.ToArray();
		}

		public void CopyTo(CharacterAbility copy) {
			copy.Name = Name;
			copy.ShortName = ShortName;
			copy.Level = Level;
			copy.Order = Order;
			copy.NumberOfRanks = NumberOfRanks;
			copy.DetailText = DetailText;
			copy.Comments = Comments;

			// deep copy instead of assign when it matters
			if (Values != null) {
				copy.Values = new AbilityValue[Values.Length];
				for (int i = 0; i < Values.Length; i++) {
					copy.Values[i] = Values[i].Clone();
				}
			}

			if (StatBonuses != null) {
				copy.StatBonuses = new AbilityStatBonus[StatBonuses.Length];
				for (int i = 0; i < StatBonuses.Length; i++) {
					copy.StatBonuses[i] = StatBonuses[i].Clone();
				}
			}

			copy.CardId = CardId;

			copy.LuaStartFunction = LuaStartFunction;
			copy.LuaStatFunction = LuaStatFunction;
		}
	}
}
