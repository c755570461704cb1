/*
 * Stores saves in Steam Remote Storage. Every file in the cloud store counts as a save, and new
 * slots are refused once the store holds 50 files. Files are read whole with no decompression, and
 * on write they are optionally gzip-compressed.
 */
namespace Derelicts
{
	using UnityEngine;

	using System.Collections.Generic;
	using System.IO;
	using System.IO.Compression;

	using Steamworks;

	public class SteamCloudSaveBackend: ISaveBackend
	{
		public const int MaxSaveFiles = 50;

		public string[] GetAllSaveFileNames()
		{
			List<string> result = new List<string>();

			int fileCount = SteamRemoteStorage.GetFileCount();
			int size;
			for (int i = 0; i < fileCount; i++)
			{
				string filename = SteamRemoteStorage.GetFileNameAndSize(i, out size);
				if (!string.IsNullOrEmpty(filename))
					result.Add(filename);
			}
			return result.ToArray();
		}

		public byte[] ReadSaveFile(string filename)
		{
			Debug.Log("*** ReadSaveFile " + filename);
			// A missing file and a short read both log an error and return null.
			if (!SteamRemoteStorage.FileExists(filename))
			{
				Debug.LogError("File not found in Steam cloud: " + filename);
				return null;
			}
			int fileSize = SteamRemoteStorage.GetFileSize(filename);
			byte[] data = new byte[fileSize];
			int readCount = SteamRemoteStorage.FileRead(filename, data, fileSize);
			if (readCount<fileSize)
			{
				Debug.LogError("Read error for Steam file: " + filename);
				return null;
			}
			Debug.Log("Read " + fileSize + " bytes");

			// An empty file is treated like a missing one, so callers see null.
			if (fileSize==0) return null;

			return data;
		}

		public bool WriteSaveData(string filename, byte[] data, bool compress)
		{
			byte[] writeData = data;
			// When compressing, the bytes written to the cloud are the gzip output; ReadSaveFile
			// returns stored bytes as they are.
			if (compress)
			{
				using (MemoryStream stream = new MemoryStream())
				{
					using (GZipStream gzipstream = new GZipStream(stream, CompressionMode.Compress))
					{
						gzipstream.Write(data, 0, data.Length);
					}
					writeData = stream.ToArray();
				}
			}
			bool success = SteamRemoteStorage.FileWrite(filename, writeData, writeData.Length);
			if (!success)
			{
				Debug.LogError("Error writing Steam cloud file: " + filename);
				return false;
			}
			return true;
		}

		public void DeleteSaveFile(string filename)
		{
			SteamRemoteStorage.FileDelete(filename);
		}

		public bool IsNewSaveSlotAvailable()
		{
			// Counts every file in cloud storage, not only save files.
			int numFiles = SteamRemoteStorage.GetFileCount();
			return numFiles < MaxSaveFiles;
		}
	}
}
