/*
 * Saves and loads games through a storage backend and two format handlers. The constructor chooses
 * Steam cloud or local storage and a matching DLC manager. Reading tries the V2 handler first and
 * then V1. Loading pushes the decoded state into GameManager, the dialogue Lua environment and the
 * in-memory map blobs, and re-encodes V1 map blobs as V2. Saving stamps header fields from the
 * current game, then serializes with the V2 handler and writes compressed. `_mapSaves` is shared
 * state: SaveMap and LoadMap use it between saves, and a load replaces it. `_dlcRequired` gathers
 * DLC ids through SetDLCRequired, is copied into each save, and is replaced on load.
 */
namespace Derelicts
{
	using Polenter.Serialization;
	using Steamworks;
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.IO.Compression;
	using System.Linq;
	using Language.Lua;
	using ProtoBuf.Meta;
	using PixelCrushers.DialogueSystem;
	using UnityEngine;
	using UnityEngine.SceneManagement;

	public class SaveManager
	{
		/// <summary>
		/// Zero-padded two-digit slot pattern; for example, slot 3 formats as SavedGame_03.sav.
		/// </summary>
		public static readonly string SAVEDATA_FILENAME = "SavedGame_{0:D2}.sav";
		/// <summary>
		/// SaveDataToFile stamps this into every save it writes, and LoadFromFile accepts only
		/// versions 1 and 2.
		/// </summary>
		public const int SAVEDATA_VERSION = 2;
		public static readonly string LAST_SAVE_PREF_NAME = "LastSaveFile";

		public string InitialSaveVersion => _currentSaveInitialVersion;
		public SaveMode SaveMode { get; set; }

		public string OriginalLanguageCode { get; set; }

		/// <summary>
		/// Static, so any code can check it; SaveToFile and SaveMap raise it while they run.
		/// </summary>
		public static bool IsSaving { get; private set; }

		/// <summary>
		/// Kept in PlayerPrefs so it outlasts the session; the getter returns null until a save has
		/// set it, and only the file name part is ever stored.
		/// </summary>
		public string LastUsedSaveFile
		{
			get
			{
				return PlayerPrefs.GetString(LAST_SAVE_PREF_NAME, null);
			}
			set
			{
				PlayerPrefs.SetString(LAST_SAVE_PREF_NAME, value);
			}
		}

		/// <summary>
		/// LoadFromFile sets this to the handler that decoded the last loaded file; it stays null
		/// until a successful read.
		/// </summary>
		public ISaveFormatHandler SaveFormatter { get; private set; }

		public ISaveBackend Backend => _backend;
		public IDLCManager DLC => _dlcManager;

		public SharpSerializerSaveHandlerV1 V1Handler => _v1Handler;
		public ProtoBufSaveHandlerV2 V2Handler => _v2Handler;

		private ISaveBackend _backend;
		private IDLCManager _dlcManager;

		private SharpSerializerSaveHandlerV1 _v1Handler;
		private ProtoBufSaveHandlerV2 _v2Handler;

		/// <summary>
		/// Ids of DLC that the current game depends on; it is a set, so adding the same id twice
		/// keeps one entry.
		/// </summary>
		private HashSet<int> _dlcRequired = new HashSet<int>();

		/// <summary>
		/// Serialized map blobs keyed by map name; after ConvertMaps every blob that could be
		/// decoded is in V2 form.
		/// </summary>
		private Dictionary<string, byte[]> _mapSaves;
		/// <summary>
		/// InitialGameVersion of the loaded save; the V1 handler's CreateSaveData reads it through
		/// InitialSaveVersion, and null makes that handler fall back to its own game version.
		/// </summary>
		private string _currentSaveInitialVersion;

		public Dictionary<string, byte[]> MapSaves => _mapSaves;

		public SaveManager(bool forceLocalSaves = false)
		{
			SaveMode = SaveMode.Normal;
			_mapSaves = new Dictionary<string, byte[]>();
			// Steam storage is used only when a SteamManager exists, its init did not fail, and
			// the caller did not force local saves.
			if (SteamManager.HasInstance && !SteamManager.InitFailed && !forceLocalSaves)
			{
				_backend = new SteamCloudSaveBackend();
				_dlcManager = new SteamDLCManager();
				Debug.Log("Using Steam cloud for save files");
			}
			else
			{
				_backend = new LocalSaveBackend();
				_dlcManager = new FileCheckDLCManager();
				Debug.Log("Using local save files");
			}
			// Called once here, before any save or load asks the manager for installed DLC.
			_dlcManager.Initialize();

			_v1Handler = new SharpSerializerSaveHandlerV1();
			_v2Handler = new ProtoBufSaveHandlerV2();

			// Fix bug where ProtoBuf-net wouldn't handle null objects
			RuntimeTypeModel.Default[typeof(EquipmentList)][1].SupportNull = true;
			RuntimeTypeModel.Default[typeof(InventoryItemList)][1].SupportNull = true;
			RuntimeTypeModel.Default[typeof(ItemInventory)][1].SupportNull = true;
		}

		/// <summary>
		/// Builds the slot subtitle. For example, level 7 with Details "arena" gives "&lt;level
		/// label&gt; 7 - Arena", with the localized arena word recased to a leading capital and the
		/// rest lower case.
		/// </summary>
		public string GetDetailsText(ISaveData data)
		{
			// SaveDataToFile stores the highest character level, so 0 means the save had no
			// character above level 0; the raw Details text is then shown unchanged.
			if (data.Level == 0) return data.Details;
			if (data.Details == "arena")
			{
				string s = Localize.GetText("MainMenu/Arena");
				s = char.ToUpper(s[0]) + s.Substring(1).ToLower();
				return string.Format("{0} {1} - {2}", Localize.GetText("Character/Level"), data.Level, s);
			}
			else
			{
				// Otherwise Details is a localization key, either a ship name or the station key,
				// looked up in the ActorsQuests table.
				return string.Format("{0} {1} - {2}", Localize.GetText("Character/Level"), data.Level, Localize.GetText(data.Details, Localize.TextTable.ActorsQuests));
			}
		}

		/// <summary>
		/// Drops every stored map and the initial version, so the next save records the current
		/// game version as its initial version.
		/// </summary>
		public void ResetMaps()
		{
			_mapSaves = new Dictionary<string, byte[]>();
			_currentSaveInitialVersion = null;
		}

		public string[] GetAllSaveFileNames()
		{
			return _backend.GetAllSaveFileNames();
		}

		/// <summary>
		/// Returns the lowest unused index. For example, with SavedGame_0.sav and SavedGame_1.sav
		/// present, it gives SavedGame_2.sav.
		/// </summary>
		public string GetNextAvailableFileName()
		{
			string[] filenames = GetAllSaveFileNames();
			// Backend names may include a directory, so they are reduced to bare file names before
			// comparing.
			filenames = filenames.Select(n => Path.GetFileName(n)).ToArray();

			int i = 0;
			string filename;
			while (true)
			{
				filename = string.Format("SavedGame_{0}.sav", i);
				if (Array.IndexOf(filenames, filename) == -1) break;
				i++;
			}
			return filename;
		}

		public bool IsNewSlotAvailable()
		{
			return _backend.IsNewSaveSlotAvailable();
		}

		/// <summary>
		/// A file is valid if it decodes fully as V2, or decodes as V1 with a stored version of
		/// exactly 1; a missing or empty file is invalid.
		/// </summary>
		public bool IsSaveFileValid(string filename)
		{
			byte[] data = _backend.ReadSaveFile(filename);
			if (data == null) return false;

			// headersOnly is false, so a file with good headers but a corrupt body still fails
			// this check.
			if (_v2Handler.DeserializeSaveData(data, false) != null)
			{
				// V2 save
				return true;
			}

			// Try V1
			var v1Data = _v1Handler.DeserializeSaveData(data);
			if (v1Data == null) return false;
			if (v1Data.Version != 1)
			{
				Debug.LogError("Invalid save data version " + v1Data.Version);
				return false;
			}
			return true;
		}

		public void SetDLCRequired(int dlcId)
		{
			Debug.Log("SetDLCRequired " + dlcId);
			_dlcRequired.Add(dlcId);
		}

		public void ClearDLCRequired()
		{
			_dlcRequired.Clear();
		}

		/// <summary>
		/// Reads headers only for every file, skips any that cannot be decoded, and returns the
		/// newest first.
		/// </summary>
		public ISaveData[] GetAllSaveFiles()
		{
			string[] filenames = GetAllSaveFileNames();
			List<ISaveData> result = new List<ISaveData>();
			foreach (var filename in filenames)
			{
				int version;
				ISaveData data = ReadSaveData(filename, out version, true);
				if (data != null)
				{
					// The filename is not serialized, so it is filled in from the name the backend
					// listed.
					data.Filename = filename;
					if (string.IsNullOrEmpty(data.Title))
						data.Title = Path.GetFileName(data.Filename);
					result.Add(data);
				}
			}

			// sort by timestamp
			return result.OrderByDescending(data => data.Timestamp).ToArray();
		}

		/// <summary>
		/// V2 is tried first; a file counts as V1 only when the V2 handler returns null. version
		/// stays 0 when neither handler can read the file.
		/// </summary>
		public ISaveData ReadSaveData(string filename, out int version, bool headersOnly = false)
		{
			version = 0;
			byte[] data = _backend.ReadSaveFile(filename);
			if (data == null) return null;

			var newData = _v2Handler.DeserializeSaveData(data, headersOnly);
			if (newData != null)
			{
				version = 2;
				return newData;
			}

			var oldData = _v1Handler.DeserializeSaveData(data, headersOnly);
			if (oldData != null)
			{
				version = 1;
				return oldData;
			}

			return null;
		}

		public byte[] ReadSaveFile(string filename)
		{
			return _backend.ReadSaveFile(filename);
		}

		/// <summary>
		/// Always builds fresh V2 data from the live game state.
		/// </summary>
		public bool SaveToFile(string filename)
		{
			IsSaving = true;
			var data = _v2Handler.CreateSaveData();
			bool result = SaveDataToFile(data, filename);
			IsSaving = false;
			return result;
		}

		/// <summary>
		/// Fills in the header fields from GameManager, serializes with the V2 handler whatever
		/// handler built the data, and writes the result compressed through the backend. It returns
		/// false without writing if data is null or the filename is empty.
		/// </summary>
		public bool SaveDataToFile(ISaveData data, string filename)
		{
			if (data == null || string.IsNullOrEmpty(filename)) return false;

			int level = 0;

			// Level shown for the save is the highest character level; it is 0 when there are no
			// characters.
			foreach (var character in GameManager.State.Characters)
			{
				if (character.Level > level) level = character.Level;
			}

			if (GameManager.State.ArenaMode)
			{
				data.Details = "arena";
			}
			else
			{
				string mapName = GameManager.State.MapName;
				// An empty map name is stored as the station's ship-name key; GetDetailsText later
				// localizes it.
				if (string.IsNullOrEmpty(mapName))
				{
					mapName = "ShipNames/DeepSkyStation";
				} else {
					// The ship name comes from the starmap entry for the current map, or from the
					// current ship when the starmap has no entry for it.
					var ship = GameManager.State.Starmap.Find(s => s.MapName == mapName);
					if (ship != null)
						mapName = ship.ShipName;
					else
						mapName = GameManager.Instance.CurrentShip.Info.ShipName;
				}
				data.Details = mapName;
			}

			data.Title = GameManager.Instance.CrewName;
			// An empty crew name falls back to the file name, as GetAllSaveFiles does for old
			// files.
			if (string.IsNullOrEmpty(data.Title))
				data.Title = Path.GetFileName(filename);

			data.Level = level;

			LastUsedSaveFile = Path.GetFileName(filename);

			// A copy is taken, so later SetDLCRequired calls do not change data that has already
			// been built.
			data.RequiredDLCs = new List<int>(_dlcRequired);

			data.Version = SAVEDATA_VERSION;

			// Write the save file
			bool failure = false;
			byte[] rawData = _v2Handler.SerializeSaveData(data);
			failure = rawData == null;
			if (!failure)
				failure = !_backend.WriteSaveData(filename, rawData, true);

			// A failed serialization and a failed write take the same path: a localized red alert
			// and a false result.
			if (failure)
			{
				string saveError = string.Format("<color=#ff2020>{0}</color>", Localize.GetText("Menu/SaveError"));
				DerelictsDialogueUI.Instance.ShowAlertTimed(saveError, 5);
				return false;
			}

			Debug.Log("Saved " + filename);
			return true;
		}

		/// <summary>
		/// Returns null with a localized error when the file can't be read, has an unknown version,
		/// or needs missing DLC. On success it rebuilds the game state and records the save's mode,
		/// language, crew name and initial version.
		/// </summary>
		public ISaveData LoadFromFile(string filename, out string error)
		{
			error = null;
			int version;
			var data = ReadSaveData(filename, out version);
			if (data == null)
			{
				error = Localize.GetText("MainMenu/LoadError");
				return null;
			}

			// The formatter is chosen from the handler that decoded the file, before the Version
			// field stored in the data is checked.
			if (version==1)
				SaveFormatter = _v1Handler;
			else if (version==2)
				SaveFormatter = _v2Handler;

			data.Filename = filename;
			if (data.Version!=1 && data.Version!=2)
			{
				Debug.LogError("Invalid save data version " + data.Version);
				error = Localize.GetText("MainMenu/LoadError");
				return null;
			}

			// Check that the required DLCs are installed
			var installedDLC = DLC.GetInstalledDLCs();
			if (data.RequiredDLCs!=null)
			{
				foreach (int dlcId in data.RequiredDLCs)
				{
					if (!installedDLC.Contains(dlcId))
					{
						error = string.Format(Localize.GetText("UI/DLCRequired"), dlcId+1);
						return null;
					}
				}
			}

			// The set is replaced, not merged, so it matches the loaded save exactly.
			_dlcRequired.Clear();
			if (data.RequiredDLCs!=null)
			{
				foreach (int dlcId in data.RequiredDLCs)
					_dlcRequired.Add(dlcId);
			}

			// This must run before ConvertMaps, because ApplySaveData fills `_mapSaves` from
			// data.Maps and ConvertMaps then rewrites those blobs in place.
			ApplySaveData(data);
			// swap out converted maps if necessary
			if (data.Version==1)
				ConvertMaps(data);

			GameManager.Instance.CrewName = data.Title;
			SaveMode = data.SaveMode;
			OriginalLanguageCode = data.OriginalLanguageCode;

			// An empty stored version is kept as null, which makes the V1 CreateSaveData use its
			// own game version.
			if (!string.IsNullOrEmpty(data.InitialGameVersion))
				_currentSaveInitialVersion = data.InitialGameVersion;
			else
				_currentSaveInitialVersion = null;

			return data;
		}

		public void DeleteSaveFile(string filename)
		{
			_backend.DeleteSaveFile(filename);
		}

		public ISaveData CreateSaveData()
		{
			return _v2Handler.CreateSaveData();
		}

		/// <summary>
		/// Installs data.State as the live GameManager state and rebuilds what depends on it. It
		/// refreshes inventory items, characters and mercenaries, the map blobs and the dialogue
		/// Lua variables, then runs version-based fixes and re-hooks the quest tracker.
		/// </summary>
		private void ApplySaveData(ISaveData data)
		{
			GameManager.State = data.State;

			// A MaxTierUnlocked of 0 is raised to 1.
			if (GameManager.State.MaxTierUnlocked == 0)
				GameManager.State.MaxTierUnlocked = 1;

			SaveFixes.FixPunctureAndCriticalDamageMultipliers(data);
			SaveFixes.UpgradeScannerDetail(data);

			// Update all the item icons in case the item list changed
			ItemInventory inventory = GameManager.State.Inventory;
			inventory.CanStretch = true;
			for (int i=0; i<inventory.Length; i++)
			{
				var inventoryItem = inventory.GetItem(i);
				if (inventoryItem != null)
				{
					inventoryItem.UpdateIcon();

					var stats = inventoryItem.GetProperty<StatsProperty>();
					if (stats != null)
						stats.FinalStats = null;
				}
			}

			// Apply character data
			GameManager.State.Characters.Clear();
			foreach (SavedCharacter savedCharacter in data.Characters)
			{
				Character c = savedCharacter.GetCharacter();
				SaveFixes.FixExtraMinerShield(c);
				c.Inventory.Initialize();
				GameManager.State.Characters.Add(c);
			}

			// Update max hp
			foreach (var character in GameManager.State.Characters)
			{
				character.UpdateMaxShieldsAndHealth();
			}

			// Apply merc data
			GameManager.State.MercenaryInventory.Clear();
			if (data.Mercenaries!=null)
			{
				foreach (SavedMercenary savedMerc in data.Mercenaries)
				{
					Mercenary merc = savedMerc.GetMercenary();
					merc.Character.Inventory.Initialize();
					merc.Character.UpdateMaxShieldsAndHealth();
					// Mercenaries are restored at full health, after their maximum has been
					// recomputed.
					merc.Character.Health = merc.Character.MaxHealth;
					GameManager.State.MercenaryInventory.Add(merc);
				}
			}

			// A save without maps leaves an empty dictionary, so IsMapSaved and LoadMap can rely
			// on `_mapSaves` not being null.
			_mapSaves = data.Maps;
			if (_mapSaves==null)
				_mapSaves = new Dictionary<string, byte[]>();

			// The default Actor and Item tables are captured after the reset and before the save's
			// Lua data is applied, so AddMissingActorsAndItems can restore entries the save lacks.
			DialogueManager.ResetDatabase(DatabaseResetOptions.KeepAllLoaded);
			LuaTable defaultActors = Lua.Environment.GetValue("Actor") as LuaTable;
			LuaTable defaultItems = Lua.Environment.GetValue("Item") as LuaTable;

			// Overwrite lua variables with lua data from save file
			PersistentDataManager.ApplySaveData(data.DialogueSystem, DatabaseResetOptions.RevertToDefault);

			AddMissingActorsAndItems(defaultActors, defaultItems);

			SaveFixes.FixMissingQuestShipFields();

			// Look to see if this is an old save with a missing tier count
			Version saveVersion;
			// Version throws on a null or badly formed string, and such saves count as 0.0. For
			// example, "0.5.2" compares below "0.6", so if all three tier counts are 0,
			// FindTierData runs.
			try
			{
				saveVersion = new Version(data.InitialGameVersion);
			}
			catch
			{
				// Can happen if there's no game version
				saveVersion = new Version("0.0");
			}

			Version minVersion = new Version("0.6");

			if ((saveVersion.CompareTo(minVersion) < 0) &&
			    (GameManager.State.Tier1DataFound == 0) &&
			    (GameManager.State.Tier2DataFound == 0) &&
			    (GameManager.State.Tier3DataFound == 0))
			{
				SaveFixes.FindTierData();
			}

			// Skipped when there is no GameManager instance or no quest tracker.
			if (GameManager.HasInstance && GameManager.QuestTracker != null)
			{
				// Make sure hooks are properly in place following a load
				GameManager.QuestTracker.HookInventory();
			}

			Debug.Log("Loaded " + data.Filename);
		}

		// Ensure that ingame LUA has all the values from the current default LUA, if not
		// present in the current save file. This usually shouldn't be needed, but is a
		// safety if someone tries loading a save from a modded game
		private void AddMissingActorsAndItems(LuaTable defaultActors, LuaTable defaultItems)
		{
			// Only keys missing from the live tables are copied from the defaults, so values
			// loaded from the save are never overwritten. If either table is missing, that table
			// is skipped.
			LuaTable currentActors = Lua.Environment.GetValue("Actor") as LuaTable;
			int numActorsAdded = 0;
			if ((currentActors != null) && (defaultActors != null))
			{
				foreach (var kv in defaultActors.KeyValuePairs)
				{
					if (!currentActors.ContainsKey(kv.Key))
					{
						currentActors.SetKeyValue(kv.Key, kv.Value);
						numActorsAdded += 1;
					}
				}
			}

			LuaTable currentItems = Lua.Environment.GetValue("Item") as LuaTable;
			int numItemsAdded = 0;
			if ((currentItems != null) && (defaultItems != null))
			{
				foreach (var kv in defaultItems.KeyValuePairs)
				{
					if (!currentItems.ContainsKey(kv.Key))
					{
						currentItems.SetKeyValue(kv.Key, kv.Value);
						numItemsAdded += 1;
					}
				}
			}

			Debug.Log($"Added {numActorsAdded} missing actors and {numItemsAdded} items");
		}

		/// <summary>
		/// The gzip stream is disposed before ToArray so its final compressed block is flushed into
		/// the memory stream; MemoryStream.ToArray still works after the stream is closed.
		/// </summary>
		public void WriteContainerToSaveData(SaveContainerV1 container, SaveData data)
		{
			using (MemoryStream stream = new MemoryStream())
			{
				using (GZipStream gzipstream = new GZipStream(stream, CompressionMode.Compress))
				{
					SharpSerializer serializer = new SharpSerializer(true);
					serializer.Serialize(container, gzipstream);
				}
				data.Container = stream.ToArray();
			}
		}

		/// <summary>
		/// Replaces any blob already stored under this name. The blob is only kept in memory here
		/// and is not written to the backend.
		/// </summary>
		public void SaveMap(string mapName, Map map)
		{
			IsSaving = true;
			_mapSaves[mapName] = _v2Handler.SerializeMap(map);
			IsSaving = false;
		}

		public bool IsMapSaved(string mapName)
		{
			return _mapSaves.ContainsKey(mapName);
		}

		/// <summary>
		/// Returns null when the map was never saved or its blob can't be decoded. The listed fixes
		/// run on every load, so they apply to each map read back.
		/// </summary>
		public Map LoadMap(string mapName)
		{
			if (!_mapSaves.ContainsKey(mapName))
				return null;

			Map map = _v2Handler.DeserializeMap(_mapSaves[mapName], out Exception e);
			if (map == null)
			{
				Debug.LogError($"Invalid map data for {mapName}: {e}");
				return null;
			}

			// Do some quick fixes
			SaveFixes.FixReminiscenceQuest(map);
			SaveFixes.FixFoulPlayQuest(map);
			SaveFixes.ImportVisibilityToCoverage(map);
			SaveFixes.CheckMultipleDebris(map);
			SaveFixes.FixCobraConversationName(map);
			return map;
		}

		// Normally in V1 when saving we would store a serialized copy of each map in the save container.
		// In the interest of trimming down data import, when we load a V1 save we'll convert each of
		// the maps to V2, then save it in V2 format the next save (and load it as V2 in the future)
		private void ConvertMaps(ISaveData data)
		{
			Debug.Log("Converting maps");
			foreach (string mapName in _mapSaves.Keys.ToArray())
			{
				var map = _v1Handler.DeserializeMap(_mapSaves[mapName], out _);
				if (map!=null)
				{
					_mapSaves[mapName] = _v2Handler.SerializeMap(map);
				}
			}
		}
	}

	/// <summary>
	/// Header record of a save. The V1 helper properties forward to V1Container and are excluded
	/// from serialization. They throw if V1Container is null, which happens after a headers-only
	/// read.
	/// </summary>
	public class SaveData : ISaveData
		{
			[ExcludeFromSerialization] // Filename is set in code
			public string Filename { get; set; }

		public int Version { get; set; }

		public string Title { get; set; }

		public DateTime Timestamp { get; set; }

		public int Level { get; set; }

		public string Details { get; set; }

		public string GameVersion { get; set; }

		public string InitialGameVersion { get; set; }

		/// <summary>
		/// For V1 saves, holds the gzip-compressed SharpSerializer bytes of a SaveContainerV1.
		/// </summary>
		public byte[] Container { get; set; }

		public SaveMode SaveMode { get; set; }

		public string OriginalLanguageCode { get; set; }

		public List<int> RequiredDLCs { get; set; }

		#region V1 container helpers
		[ExcludeFromSerialization]
		public SaveContainerV1 V1Container { get; set; }

		[ExcludeFromSerialization]
		public Dictionary<string, byte[]> Maps
		{
			get { return V1Container.Maps; }
			set { V1Container.Maps = value; }
		}

		[ExcludeFromSerialization]
		public List<SavedCharacter> Characters
		{
			get { return V1Container.Characters; }
			set { V1Container.Characters = value; }
		}

		[ExcludeFromSerialization]
		public List<SavedMercenary> Mercenaries
		{
			get { return V1Container.Mercenaries; }
			set { V1Container.Mercenaries = value; }
		}

		[ExcludeFromSerialization]
		public GameState State
		{
			get { return V1Container.State; }
			set { V1Container.State = value; }
		}

		[ExcludeFromSerialization]
		public string DialogueSystem
		{
			get { return V1Container.DialogueSystem; }
			set { V1Container.DialogueSystem = value; }
		}
		#endregion

	}
}
