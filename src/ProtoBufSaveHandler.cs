/*
 * Turns the running game into a protobuf-net save record and back. CreateSaveData gathers header
 * fields, characters, mercenaries, dialogue state and the GameState into a ProtoSaveData_V2.
 * SerializeSaveData writes that record as plain protobuf bytes, while DeserializeSaveData reads
 * only gzip-wrapped input, so the bytes must be compressed in between. Maps are serialized
 * separately into byte arrays, which the record holds in its Maps dictionary.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ProtoBuf;
using UnityEngine;
using System.IO.Compression;
using System.Linq;
using PixelCrushers.DialogueSystem;

namespace Derelicts
{
	[ProtoContract]
	public class ProtoSaveData_V2 : ISaveData
	{
		/// <summary>
		/// Carries no ProtoMember attribute, so it is never written to the stream and comes back
		/// null after deserialization.
		/// </summary>
		public string Filename { get; set; }

		[ProtoMember(50)]
		public int Version { get; set; }

		[ProtoMember(51)]
		public string Title { get; set; }

		[ProtoMember(52)]
		public DateTime Timestamp { get; set; }

		[ProtoMember(53)]
		public int Level { get; set; }

		[ProtoMember(54)]
		public string Details { get; set; }

		[ProtoMember(55)]
		public string GameVersion { get; set; }

		[ProtoMember(56)]
		public string InitialGameVersion { get; set; }

		[ProtoMember(57)]
		public SaveMode SaveMode { get; set; }

		[ProtoMember(58)]
		public string OriginalLanguageCode { get; set; }

		/// <summary>
		/// OverwriteList makes protobuf-net replace the collection rather than add to one already
		/// present on the instance being filled.
		/// </summary>
		[ProtoMember(59, OverwriteList = true)]
		public Dictionary<string, byte[]> Maps { get; set; }

		[ProtoMember(60, OverwriteList = true)]
		public List<int> RequiredDLCs { get; set; }



		[ProtoMember(1, OverwriteList = true)]
		public List<SavedCharacter> Characters { get; set; }

		[ProtoMember(2, OverwriteList = true)]
		public List<SavedMercenary> Mercenaries { get; set; }

		[ProtoMember(3)]
		public GameState State { get; set; }

		[ProtoMember(4)]
		public string DialogueSystem { get; set; }
	}

	public class ProtoBufSaveHandlerV2 : ISaveFormatHandler
	{
		public const int SAVEDATA_VERSION = 1;

		public ISaveData DeserializeSaveData(byte[] data, bool headersOnly = false)
		{
			ProtoSaveData_V2 saveData = null;
			try
			{
				using (MemoryStream stream = new MemoryStream(data))
				{
					using (GZipStream gzip = new GZipStream(stream, CompressionMode.Decompress))
					{
						// Any failure, including input that is not gzip, leaves saveData null, so
						// callers get null rather than an exception.
						saveData = Serializer.Deserialize<ProtoSaveData_V2>(gzip);
					}
				}
			}
			catch { }
			return saveData;
		}

		public ISaveData CreateSaveData()
		{
			var data = new ProtoSaveData_V2();
			data.Version = SAVEDATA_VERSION;
			data.GameVersion = "1.2.1";

			// An earlier InitialSaveVersion is carried forward; a game with none records the
			// current GameVersion instead.
			if (!string.IsNullOrEmpty(GameManager.SaveManager.InitialSaveVersion))
				data.InitialGameVersion = GameManager.SaveManager.InitialSaveVersion;
			else
				data.InitialGameVersion = data.GameVersion;

			data.Timestamp = DateTime.Now;
			data.SaveMode = GameManager.SaveManager.SaveMode;
			data.OriginalLanguageCode = GameManager.SaveManager.OriginalLanguageCode;
			
			data.RequiredDLCs = GameManager.SaveManager.DLC.GetInstalledDLCs();
			data.Maps = GameManager.SaveManager.MapSaves;

			// Before saving, make sure all party is in state.Characters, so that each can find the dialogue data it needs to save!
			data.Characters = new List<SavedCharacter>();
			foreach (var character in GameManager.State.Characters)
				data.Characters.Add(new SavedCharacter(character));

			data.Mercenaries = new List<SavedMercenary>();
			foreach (var merc in GameManager.State.MercenaryInventory)
				data.Mercenaries.Add(new SavedMercenary(merc));

			// Set before GetSaveData so that the dialogue snapshot includes all item data.
			PersistentDataManager.includeAllItemData = true;
			data.DialogueSystem = PersistentDataManager.GetSaveData();

			// Noting the GameState object still holds onto some objects that aren't included in the save file, like map data, character stats, uncollected loot etc. 
			// So it's important that stuff needed to load the game was already put into the save file, and that the GameState object is replaced with that data later.
			data.State = GameManager.State;

			return data;
		}

		public byte[] SerializeSaveData(ISaveData data)
		{
			var proto = data as ProtoSaveData_V2;
			if (proto == null)
			{
				Debug.LogError("Tried to pass non-V2 data to a V2 handler");
				return null;
			}

			MemoryStream mem = new MemoryStream();
			// The result carries no gzip layer. WriteSaveData adds one when its compress flag is
			// true, and DeserializeSaveData needs that layer to read the bytes back.
			Serializer.Serialize(mem, proto);
			byte[] bytes = mem.ToArray();
			return bytes;
		}

		public Map DeserializeMap(byte[] mapData, out Exception e)
		{
			Map map = null;
			e = null;
			using (Stream stream = new MemoryStream(mapData))
			{
				try
				{
					// A failed parse is handed back through e with a null map, so the caller
					// decides how to report it.
					map = Serializer.Deserialize<Map>(stream);
				}
				catch (Exception ex)
				{
					e = ex;
				}
			}
			return map;
		}

		public byte[] SerializeMap(Map map)
		{
			using (Stream mem = new MemoryStream())
			{
				Serializer.Serialize(mem, map);
				return (mem as MemoryStream).ToArray();
			}
		}
	}
}
