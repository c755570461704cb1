// Stand-in for Steamworks.NET's SteamRemoteStorage (Steam Cloud): files kept in a local folder.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Steamworks
{
	public static class SteamRemoteStorage
	{
		private const int MaxFileSize = 100 * 1024 * 1024;
		private const string TempSuffix = ".writing";
		private static string _folder;

		/// <summary>Where the cloud files live; by default "SteamCloud" under the persistent data path.</summary>
		public static string Folder
		{
			get { return _folder ?? Path.Combine(Application.persistentDataPath, "SteamCloud"); }
			set { _folder = value; }
		}

		// Cloud names are relative paths with '/' separators; anything that could leave the folder is refused.
		private static string PathOf(string name)
		{
			// Before SteamAPI is initialized this stub treats every name as invalid, so calls give
			// false, 0 or an empty list, unlike Steamworks.NET, whose wrappers throw
			// InvalidOperationException.
			if (!SteamAPI.IsInitialized || string.IsNullOrEmpty(name) || name.Contains("\\") || name.StartsWith("/")
				|| Path.IsPathRooted(name) || Array.Exists(name.Split('/'), p => p == ".." || p == "." || p == "")
				|| name.EndsWith(TempSuffix))
				return null;
			return Path.Combine(Folder, name.Replace('/', Path.DirectorySeparatorChar));
		}

		private static List<string> ListFiles()
		{
			var names = new List<string>();
			if (!SteamAPI.IsInitialized || !Directory.Exists(Folder))
				return names;
			foreach (string file in Directory.GetFiles(Folder, "*", SearchOption.AllDirectories))
			{
				if (!file.EndsWith(TempSuffix))
					names.Add(Path.GetRelativePath(Folder, file).Replace(Path.DirectorySeparatorChar, '/'));
			}
			names.Sort(StringComparer.Ordinal);
			return names;
		}

		public static int GetFileCount() => ListFiles().Count;

		public static string GetFileNameAndSize(int iFile, out int pnFileSizeInBytes)
		{
			List<string> names = ListFiles();
			pnFileSizeInBytes = 0;
			if (iFile < 0 || iFile >= names.Count)
				return "";
			pnFileSizeInBytes = GetFileSize(names[iFile]);
			return names[iFile];
		}

		public static bool FileExists(string pchFile)
		{
			string path = PathOf(pchFile);
			return path != null && File.Exists(path);
		}

		public static int GetFileSize(string pchFile) => FileExists(pchFile) ? (int)new FileInfo(PathOf(pchFile)).Length : 0;

		/// <summary>Reads up to cubDataToRead bytes; returns how many were read (0 when the file is missing).</summary>
		public static int FileRead(string pchFile, byte[] pvData, int cubDataToRead)
		{
			if (!FileExists(pchFile) || pvData == null || cubDataToRead < 0)
				return 0;
			byte[] data = File.ReadAllBytes(PathOf(pchFile));
			int count = Math.Min(data.Length, Math.Min(cubDataToRead, pvData.Length));
			Array.Copy(data, pvData, count);
			return count;
		}

		public static bool FileWrite(string pchFile, byte[] pvData, int cubData)
		{
			string path = PathOf(pchFile);
			if (path == null || pvData == null || cubData < 0 || cubData > pvData.Length || cubData > MaxFileSize)
				return false;
			try
			{
				Directory.CreateDirectory(Path.GetDirectoryName(path));
				byte[] data = new byte[cubData];
				Array.Copy(pvData, data, cubData);
				File.WriteAllBytes(path + TempSuffix, data);
				File.Move(path + TempSuffix, path, true);
				return true;
			}
			catch (IOException)
			{
				return false;
			}
			catch (UnauthorizedAccessException)
			{
				return false;
			}
		}

		public static bool FileDelete(string pchFile)
		{
			if (!FileExists(pchFile))
				return false;
			File.Delete(PathOf(pchFile));
			return true;
		}
	}
}
