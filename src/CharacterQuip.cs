/*
 * Keeps personality quips grouped by language code and picks a random one that matches a
 * personality and quip type in the current language. The static helpers turn strings into a
 * personality reference and a QuipType, and log bad input.
 */
using System.Xml.Serialization;
using System.Collections.Generic;
using System.Linq;

namespace Derelicts
{
	public class CharacterQuip
	{
		public DatabaseEntryRef<CharacterPersonality>	personality;
		public QuipType			quipType;
		public string			text;
	}
	
	public class CharacterQuipCollection
	{
		/// <summary>
		/// Keys are language codes, compared with Localize.CurrentLanguageCode.
		/// </summary>
		public Dictionary<string, List<CharacterQuip>>		Quips			        { get; set; }
		
		public CharacterQuipCollection()
		{
			Quips = new Dictionary<string, List<CharacterQuip>>();
		}
		
		public string GetQuip( DatabaseEntryRef<CharacterPersonality> personality, QuipType type )
		{
			// A missing language is logged. That case and the case of no matching quip both return
			// an empty string, never null.
			if ( Quips.ContainsKey(Localize.CurrentLanguageCode) == false )
			{
				UnityEngine.Debug.LogError( "Quips not found for language code: " + Localize.CurrentLanguageCode );
				return "";
			}
			List<CharacterQuip> quips = Quips[ Localize.CurrentLanguageCode ].Where( q=> q.personality.Equals(personality) && q.quipType == type ).ToList();
			if ( quips.Count > 0 )
			{
				return quips[ UnityEngine.Random.Range(0, quips.Count) ].text;
			}
			return "";
		}
		
		public static DatabaseEntryRef<CharacterPersonality> FindPersonality(string p)
		{
			CharacterPersonality c= Database.Instance.GetEntry <CharacterPersonality> (p);
			if (c != null) {
				// The returned reference is rebuilt from the entry's DatabaseID. An unknown name
				// is logged and gives null.
				return new DatabaseEntryRef<CharacterPersonality>(c.DatabaseID);
			}
			UnityEngine.Debug.LogError("Invalid personality: " + p);
			return null;
		}
		
		public static QuipType StringToQuipType( string t )
		{
			QuipType result = QuipType.None;
			try
			{
				// Enum.Parse is case-sensitive here. A null or unknown name is logged and gives
				// None.
				result = (QuipType) System.Enum.Parse( typeof( QuipType ), t );
			}
			catch
			{
				UnityEngine.Debug.LogError( "Invalid quip type: " + t );
			}
			return result;
		}
	}
}
