/*
 * Stores save games as files in Unity's persistent data folder. Callers list the .sav files, then
 * read, write or delete them by name, and a write can optionally gzip the bytes.
 */
using System;
using System.IO;
using UnityEngine;
using System.IO.Compression;

namespace Derelicts
{
	public class LocalSaveBackend : ISaveBackend
	{
		public string[] GetAllSaveFileNames()
		{
			// Returns full paths, not bare names. Passing one back to the other methods still
			// works, because Path.Combine returns its second argument unchanged when that argument
			// is already rooted.
			return Directory.GetFiles(Application.persistentDataPath, "*.sav");
		}

		public byte[] ReadSaveFile(string filename)
		{
			string fullPath = System.IO.Path.Combine(Application.persistentDataPath, filename);
			if (!File.Exists(fullPath)) return null;

			return File.ReadAllBytes(fullPath);
		}

		public bool WriteSaveData(string filename, byte[] data, bool compress)
		{
			string fullPath = Path.Combine(Application.persistentDataPath, filename);
			try
			{
				// The data goes to a temporary file that then replaces any existing save, so a
				// write that fails partway leaves the previous save intact.
				string tempPath = fullPath + ".tmp";
				using (var fs = File.Create(tempPath))
				{
					if (compress)
					{
						using (GZipStream GZipOutputStream = new GZipStream(fs, CompressionMode.Compress))
						{
							GZipOutputStream.Write(data, 0, data.Length);
						}
					}
					else
					{
						fs.Write(data, 0, data.Length);
					}
				}
				// File.Replace needs the destination to exist, so a first save moves the temporary
				// file into place instead.
				if (File.Exists(fullPath)) File.Replace(tempPath, fullPath, null);
				else File.Move(tempPath, fullPath);
			}
			catch (Exception e)
			{
				Debug.LogError("Error saving to file " + filename + ": " + e.Message);
				return false;
			}
			return true;
		}

		public void DeleteSaveFile(string filename)
		{
			File.Delete(Path.Combine(Application.persistentDataPath, filename));
		}

		public bool IsNewSaveSlotAvailable()
		{
			return true;
		}
	}
}
