/*
 * Holds portrait database entries and the static helpers that load and choose them. An image comes
 * from an asset bundle when BundleName is set, or from the streaming assets folder when
 * IsStreamingAsset is set. Otherwise it comes from Resources under PortraitResourcePath. Random
 * selection splits a tag string and drops portraits already used by characters in the game state.
 * It then filters by tags and prefers paths not in an avoid list. A lazily built static map
 * resolves character map names to entries.
 */
using System;
using UnityEngine;
using System.Xml.Serialization;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Networking;

namespace Derelicts
{
	[XmlRoot]
	public class CharacterPortrait : DatabaseEntry
	{
		public static string DefaultPortraitPath = "Assets/Sprites/CharacterPortraits";
		public static string DLC1PortraitPath = "Assets/DLC1/Sprites/CharacterPortraits";

		/// <summary>
		/// AssetPath is joined under this Resources folder, then its extension is removed, because
		/// Resources.Load takes paths without extensions.
		/// </summary>
		public static string PortraitResourcePath = "CharacterPortraits";
		public static string PortraitXMLPath = "XMLDatabase/Characters";
		public static string PortraitXMLFilename = "CharacterPortraits.xml";

		public static string PlayerPortraitResourcePath = "CharacterPortraits/PlayerPortraits";
		
		/// <summary>
		/// Built from the database on the first GetPortraitForCharacterMap call and reused by every
		/// later call.
		/// </summary>
		private static Dictionary<string, CharacterPortrait> _characterMapPortraits;
		
		/// <summary>
		/// How this is read depends on the source. It may be a path inside the bundle, a path
		/// relative to the streaming assets folder, or a path under PortraitResourcePath.
		/// </summary>
		[XmlElement]
		public string AssetPath { get; set; }
		
		[XmlElement]
		public string BundleName { get; set; }
		
		[XmlElement]
		public bool IsStreamingAsset { get; set; }

		[XmlElement]
		public string MatchingCharacterMap { get; set; }
		
		[XmlElement]
		public string[] Tags { get; set; }

		
		/// <summary>
		/// Every requested tag must appear in Tags, compared case-insensitively. An entry without
		/// Tags never matches. A null request matches any tagged entry, and so does an empty array.
		/// For example, Tags {Male, Old} accepts {male} but rejects {male, young}.
		/// </summary>
		public bool MatchesTags( string[] tags ) {
			if ( this.Tags == null ) {
				return false;
			}
			if ( tags == null ) {
				return true;
			}
			foreach ( string tag in tags ) {
				if ( Array.FindIndex( this.Tags, (p)=>{ 
					return string.Equals( p, tag, StringComparison.OrdinalIgnoreCase ); 
				} ) == -1 ) {
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// At least one requested tag must appear. Unlike MatchesTags, an empty request array gives
		/// false, while null still gives true for tagged entries.
		/// </summary>
		public bool MatchesAnyTag( string[] tags ) {
			if ( this.Tags == null ) {
				return false;
			}
			if ( tags == null ) {
				return true;
			}
			foreach ( string tag in tags ) {
				if ( Array.FindIndex( this.Tags, (p)=>{ 
					return string.Equals( p, tag, StringComparison.OrdinalIgnoreCase ); 
				} ) != -1 ) {
					return true;
				}
			}
			return false;
		}
		
		/// <summary>
		/// Returns the portrait within a bundled asset
		/// </summary>
		/// <returns>The bundled portrait.</returns>
		/// <param name="bundleName">Relative path without file extension to the bundle where the asset is </param>
		/// <param name="assetPath">Path to the asset withn the bundle. Includes sprite subasset as "Path.ext/SubAssetName"</param>
		public static Texture2D LoadBundledPortrait( string bundleName, string assetPath ) {
			Sprite s = LoadBundledPortraitSprite( bundleName, assetPath );
			if ( s == null ) {
				return null;
			}
			return s.texture;
		}
		
		public static Sprite LoadBundledPortraitSprite( string bundleName, string assetPath ) {
			// Returns the first loaded object whose exact type is Sprite. A missing bundle is
			// logged and gives null, and so does an asset with no sprite among its subassets.
			AssetBundle b = AssetLoader.LoadBundle( bundleName );
			if ( b == null ) {
				Debug.Log("LoadBundledPortraitSprite: Bundle " + bundleName + " not found" );
				return null;
			} else  {
				UnityEngine.Object[] objs = b.LoadAssetWithSubAssets( assetPath );
				foreach ( UnityEngine.Object o in objs ) {
					if ( o.GetType() == typeof(Sprite)) {
						return o as Sprite;
					}
				}
			}
			return null;
		}
		
		public static Texture2D LoadBundledPortrait( string assetPath ) {
			// The bundle name comes from the first database entry whose AssetPath is exactly equal
			// to the one given.
			CharacterPortrait match = Derelicts.Database.Instance.GetEntries<CharacterPortrait>().FirstOrDefault( p=>p.AssetPath==assetPath );
			if ( match != null ) {
				return LoadBundledPortrait( match.BundleName, match.AssetPath );
			}
			return null;
		}
		
		public static Sprite LoadBundledPortraitSprite( string assetPath ) {
			CharacterPortrait match = Derelicts.Database.Instance.GetEntries<CharacterPortrait>().FirstOrDefault( p=>p.AssetPath==assetPath );
			if ( match != null ) {
				return LoadBundledPortraitSprite( match.BundleName, match.AssetPath );
			}
			return null;
		}
		
		/// <summary>
		/// Returns the portrait within a bundled asset
		/// </summary>
		/// <returns>The streaming assets portrait.</returns>
		/// <param name="assetPath">Relative path between the streaming assets folder and the portrait. includes file extention</param>		
		public static Texture2D LoadStreamingAssetsPortrait( string assetPath ) {
			// Reads the file through a file URL request and polls isDone until it completes, so
			// the texture is ready on return. On error it logs and returns null.
			UnityWebRequest www = UnityWebRequestTexture.GetTexture("file://" + System.IO.Path.Combine( UnityEngine.Application.streamingAssetsPath, assetPath ));
			www.SendWebRequest();
			while ( !www.isDone );
			
			if (!string.IsNullOrEmpty(www.error)) {
				Debug.LogError("Error loading portrait: " + www.error);
				return null;
			}
			
			Texture2D texture = DownloadHandlerTexture.GetContent(www);
			return texture;
		}
		
		public static Sprite LoadStreamingAssetsPortraitSprite( string assetPath ) {
			UnityWebRequest www = UnityWebRequestTexture.GetTexture("file://" + System.IO.Path.Combine( UnityEngine.Application.streamingAssetsPath, assetPath ));
			www.SendWebRequest();
			while ( !www.isDone );
			
			if (!string.IsNullOrEmpty(www.error)) {
				Debug.LogError("Error loading portrait " + assetPath + ": " + www.error);
				return null;
			}
			
			Texture2D texture = DownloadHandlerTexture.GetContent(www);
			// Wraps the whole texture in a Sprite through the dialogue system's UITools helper.
			return PixelCrushers.DialogueSystem.UITools.CreateSprite( texture );
		}
		
		/// <summary>
		/// Returns a list of all valid portraits for the PC to choose from
		/// </summary>
		/// <returns>The all player portrait entries.</returns>
		public static List<CharacterPortrait> GetAllPlayerPortraitEntries() {
			List<CharacterPortrait> results = new List<CharacterPortrait>();
			// An entry counts as a player portrait when its AssetPath contains PlayerPortraits/ or
			// when it is a streaming asset. An entry that meets both conditions is listed twice.
			CharacterPortrait[] portraits = Derelicts.Database.Instance.GetEntries<CharacterPortrait>().Where( p=>p.AssetPath.Contains("PlayerPortraits/")).ToArray();
			results.AddRange( portraits );
			portraits = Derelicts.Database.Instance.GetEntries<CharacterPortrait>().Where( p=>p.IsStreamingAsset ).ToArray();
			results.AddRange( portraits );
			return results;
		}
		
		public static Sprite[] GetAllPlayerPortraits() {
			List<Sprite> results = new List<Sprite>();
			Sprite[] portraits = Resources.LoadAll<Sprite>(PlayerPortraitResourcePath);
			results.AddRange( portraits );
			// Sprites are gathered in three passes: the Resources player folder, then bundled
			// entries under PlayerPortraits/, then every streaming entry. A failed bundle or
			// streaming load adds a null element instead of being skipped.
			CharacterPortrait[] bundledPortraits = Derelicts.Database.Instance.GetEntries<CharacterPortrait>().Where( p=>!string.IsNullOrEmpty(p.BundleName)).ToArray();
			foreach ( CharacterPortrait entry in bundledPortraits ) {
				if ( entry.AssetPath.Contains("PlayerPortraits/") ) {
					results.Add( LoadBundledPortraitSprite( entry.BundleName, entry.AssetPath ) );
				}
			}
			foreach ( CharacterPortrait entry in Derelicts.Database.Instance.GetEntries<CharacterPortrait>().Where( p=>p.IsStreamingAsset ) ) {
				results.Add( LoadStreamingAssetsPortraitSprite( entry.AssetPath ) );
			}
			return results.ToArray();
		}
		
		public string GetResourcePath() {
			// For example, AssetPath Crew/A.png yields CharacterPortraits joined with Crew/A.
			return System.IO.Path.ChangeExtension( System.IO.Path.Combine( PortraitResourcePath, AssetPath ), null);
		}
		
		private Texture2D _cachedTexture;
		private Sprite _cachedSprite;
		
		public Texture2D GetPortrait() {
			Sprite s = GetPortraitSprite();
			if ( s == null ) {
				return null;
			}
			return s.texture;
		}
	
		public Sprite GetPortraitSprite() {
			// Bundles are tried first, then streaming assets, then Resources. The cache serves
			// only a non-null sprite, so a failed load is retried on the next call.
			if ( AssetPath == null ) {
				return null;
			}
			if ( _cachedSprite != null ) {
				return _cachedSprite;
			}
			if ( !string.IsNullOrEmpty( BundleName ) ) {
				// Load bundled asset
				_cachedSprite = LoadBundledPortraitSprite( BundleName, AssetPath );
				return _cachedSprite;
			}
			if ( IsStreamingAsset ) {
				_cachedSprite = LoadStreamingAssetsPortraitSprite( AssetPath );
				return _cachedSprite;
			}
			
			string path = Path.Combine( PortraitResourcePath, AssetPath );
			_cachedSprite = Resources.Load<Sprite>( Path.ChangeExtension(path,null) );
			return _cachedSprite;
		}
		
		public static Texture2D GetPortrait( string assetPath ) {
			if ( assetPath == null ) {
				return null;
			}
			// Only paths starting with Assets/ are looked up as bundled entries. Other paths, and
			// Assets/ paths with no entry, fall through to a Resources texture load. Streaming
			// entries are not handled here.
			if ( assetPath.StartsWith("Assets/") ) {
				CharacterPortrait match = Derelicts.Database.Instance.GetEntries<CharacterPortrait>().Where( p=>p.AssetPath==assetPath ).FirstOrDefault();
				if ( match != null ) {
					return LoadBundledPortrait( match.BundleName, match.AssetPath );
				}
			}
			return Resources.Load<Texture2D>( Path.ChangeExtension( Path.Combine( PortraitResourcePath, assetPath ), null) );
		}
		
		public static string GetRandomPortraitPath( string tags, bool matchAnyTag = false, List<string> avoidPaths = null ) {
			CharacterPortrait p = GetRandomPortraitEntry( tags, matchAnyTag, avoidPaths );
			if ( p == null ) {
				return null;
			}
			return p.AssetPath;
		}
		
		public static Texture2D GetRandomPortrait( string tags, bool matchAnyTag = false ) {
			// No avoid list is passed, so any eligible portrait can be chosen.
			CharacterPortrait p = GetRandomPortraitEntry( tags, matchAnyTag );
			if ( p == null ) {
				return null;
			}
			return GetPortrait( p.AssetPath );
		}
		
		public static CharacterPortrait GetRandomPortraitEntry( string tags, bool matchAnyTag = false, List<string> avoidPaths = null ) {
			CharacterPortrait result = null;
			
			string[] tagsArray = null;
			if ( tags != null ) {
				// Tags may be separated by commas, spaces or semicolons, and empty pieces are
				// dropped. For example, "male, old" gives {male, old}.
				tagsArray = tags.Split( new char[]{',', ' ', ';'}, StringSplitOptions.RemoveEmptyEntries );
			}
			
			// A portrait is excluded when its DatabaseID text equals the PortraitID of any
			// character in the current game state, so the pick is never one those characters
			// already use.
			CharacterPortrait[] portraits = Derelicts.Database.Instance.GetEntries<CharacterPortrait>().Where( p=>{ 
				foreach ( Character c in GameManager.State.Characters)
				{
					if ( p.DatabaseID.ToString() == c.PortraitID )
						return false;
				}
				return true;
			} ).ToArray();
			if ( matchAnyTag ) {
				portraits = portraits.Where( p=>p.MatchesAnyTag(tagsArray) ).ToArray();
			} else {
				portraits = portraits.Where( p=>p.MatchesTags(tagsArray) ).ToArray();
			}
			if ( portraits.Length > 0 ) {
				// Try to ignore the ones we want to avoid
				if ( avoidPaths != null ) {
					// Avoidance is soft: if every match is in avoidPaths, the full matching set is
					// kept.
					CharacterPortrait[] preferredPortraits = portraits.Where( p=>!avoidPaths.Contains(p.AssetPath) ).ToArray();
					if ( preferredPortraits.Length > 0 ) {
						portraits = preferredPortraits;
					}
				}
				// The integer Range excludes its upper bound, so any index from 0 to Length-1 can
				// be picked. When nothing matched, the result stays null.
				result = portraits[ UnityEngine.Random.Range(0, portraits.Length) ];
			}
			return result;
		}
		
		public static CharacterPortrait GetPortraitForCharacterMap( string map ) {
			if ( string.IsNullOrEmpty( map ) ) {
				return null;
			}
			if ( _characterMapPortraits == null ) {
				_characterMapPortraits = new Dictionary<string, CharacterPortrait>();
				foreach ( CharacterPortrait p in Derelicts.Database.Instance.GetEntries<CharacterPortrait>() ) {
					if ( !string.IsNullOrEmpty( p.MatchingCharacterMap ) ) {
						// When two entries share a map name, the first one found is kept and the
						// later ones are logged.
						if ( _characterMapPortraits.ContainsKey( p.MatchingCharacterMap ) ) {
							Debug.LogError("Duplicate character map: " + p.MatchingCharacterMap );
						} else {
							_characterMapPortraits.Add( p.MatchingCharacterMap, p );
						}
					}
				}
			}
			if ( !_characterMapPortraits.ContainsKey( map ) ) {
				return null;
			}
			return _characterMapPortraits[ map ];
		}
		
		public static void SaveCharacterPortraitsToXML() {
			// Passes the portrait XML folder and file name to DatabaseManager.
			DatabaseManager.SaveAssetsToXML<CharacterPortrait>( PortraitXMLPath, PortraitXMLFilename );
		}
	}
}
