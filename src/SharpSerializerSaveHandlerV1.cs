/*
 * Reads and writes version-1 saves with SharpSerializer. The outer SaveData holds the headers, and
 * the game body is a SaveContainerV1 serialized in binary form and gzip-compressed into
 * SaveData.Container. Reading tries the default serializer settings and then binary, for both
 * containers and maps. CreateSaveData snapshots the live game and SaveManager fields into that
 * two-layer form.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.IO.Compression;

using PixelCrushers.DialogueSystem;

using Language.Lua;

using Polenter.Serialization;

using UnityEngine;

namespace Derelicts
{
	public class SharpSerializerSaveHandlerV1: ISaveFormatHandler
	{
		public const int SAVEDATA_VERSION = 1;

		/// <summary>
		/// With headersOnly the container is not decoded, so the V1 helper properties of the result
		/// can't be used.
		/// </summary>
		public ISaveData DeserializeSaveData(byte[] data, bool headersOnly = false)
		{
			SaveData saveData = null;
			try
			{
				SharpSerializer serializer = new SharpSerializer();
				using (MemoryStream stream = new MemoryStream(data))
				{
					saveData = (SaveData)serializer.Deserialize(stream);
				}
			}
			catch
			{
				// Any decode failure returns null, which lets SaveManager treat the bytes as
				// unreadable.
				return null;
			}

			if (saveData != null && !headersOnly)
			{
				// The container is decoded with the default settings first and with the binary
				// serializer second; if both fail, the whole result is null.
				if (!DeserializeV1Container(saveData.Container, out SaveContainerV1 container, out Exception ex, false))
				{
					// Try again, with the binary serializer
					if (!DeserializeV1Container(saveData.Container, out container, out ex, true))
					{
						Debug.LogError("Error reading V1 container: " + ex);
						saveData = null;
					}
				}
				if (container != null)
					saveData.V1Container = container;
			}
			return saveData;
		}

		public bool DeserializeV1Container(byte[] data, out SaveContainerV1 container, out Exception exception, bool binary)
		{
			bool success = false;
			container = null;
			exception = null;
			using (MemoryStream stream = new MemoryStream(data))
			{
				using (GZipStream gzipstream = new GZipStream(stream, CompressionMode.Decompress))
				{
					try
					{
						SharpSerializer serializer = new SharpSerializer(binary);
						container = (SaveContainerV1)serializer.Deserialize(gzipstream);
						success = true;
					}
					catch (Exception e)
					{
						exception = e;
					}
				}
			}
			return success;
		}

		/// <summary>
		/// Builds V1 data from the live game. RequiredDLCs is set to every installed DLC, which
		/// SaveManager.SaveDataToFile overwrites with its tracked set.
		/// </summary>
		public ISaveData CreateSaveData()
		{
			var saveData = new SaveData();

			saveData.Version = 1;
			saveData.GameVersion = "1.2.1";

			// Keeps the initial version of the loaded game when there is one, otherwise uses this
			// handler's game version.
			if (!string.IsNullOrEmpty(GameManager.SaveManager.InitialSaveVersion))
				saveData.InitialGameVersion = GameManager.SaveManager.InitialSaveVersion;
			else
				saveData.InitialGameVersion = saveData.GameVersion;

			saveData.Timestamp = DateTime.Now;
			saveData.SaveMode = GameManager.SaveManager.SaveMode;
			saveData.OriginalLanguageCode = GameManager.SaveManager.OriginalLanguageCode;

			saveData.RequiredDLCs = GameManager.SaveManager.DLC.GetInstalledDLCs();

			// Copy non-level data into the container
			var container = new SaveContainerV1();
			// This stores a reference to SaveManager's dictionary, not a copy.
			container.Maps = GameManager.SaveManager.MapSaves;

			// Scan through characters

			container.Characters = new List<SavedCharacter>();
			foreach (Character c in GameManager.State.Characters)
			{
				container.Characters.Add(new SavedCharacter(c));
			}

			// Scan through mercs

			container.Mercenaries = new List<SavedMercenary>();
			foreach (Mercenary m in GameManager.State.MercenaryInventory)
			{
				container.Mercenaries.Add(new SavedMercenary(m));
			}

			// Set before GetSaveData so that the returned dialogue data includes item data.
			PersistentDataManager.includeAllItemData = true;
			container.DialogueSystem = PersistentDataManager.GetSaveData();

			container.State = GameManager.State;

			WriteContainerToSaveData(container, saveData);

			return saveData;
		}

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
		/// Accepts only SaveData instances and writes them with default settings, not binary; the
		/// container inside is already compressed bytes.
		/// </summary>
		public byte[] SerializeSaveData(ISaveData data)
		{
			var saveData = data as SaveData;
			if (saveData==null)
			{
				Debug.LogError("Tried to pass non-V1 data to a V1 handler");
				return null;
			}
			MemoryStream stream = new MemoryStream();
			SharpSerializer serializer = new SharpSerializer(false);
			serializer.Serialize(saveData, stream);
			return stream.ToArray();
		}

		/// <summary>
		/// Tries the default settings, then binary; e is set only when both attempts fail, and map
		/// is then null.
		/// </summary>
		public Map DeserializeMap(byte[] mapData, out Exception e)
		{
			Map map = null;
			e = null;

			try
			{
				using (MemoryStream stream = new MemoryStream(mapData))
				{
					SharpSerializer binarySerializer = new SharpSerializer();
					map = (Map)binarySerializer.Deserialize(stream);
				}
			}
			catch
			{
				try
				{
					using (MemoryStream stream = new MemoryStream(mapData))
					{
						SharpSerializer binarySerializer = new SharpSerializer(true);
						map = (Map)binarySerializer.Deserialize(stream);
					}
				}
				catch (Exception ex)
				{
					e = ex;
				}
			}

			return map;
		}

		/// <summary>
		/// Maps are always written in binary form.
		/// </summary>
		public byte[] SerializeMap(Map map)
		{
			var binarySerializer = new SharpSerializer(true);
			using (MemoryStream stream = new MemoryStream())
			{
				binarySerializer.Serialize(map, stream);
				return stream.ToArray();
			}
		}
	}
}
