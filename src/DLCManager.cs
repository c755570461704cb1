/*
 * Two IDLCManager implementations report which DLC ids are present. FileCheckDLCManager probes the
 * streaming asset bundle folders once in Initialize and caches the ids it finds. SteamDLCManager
 * only records each Steam DLC index with its app id in Initialize, and it asks Steam again on
 * every query. Both query methods read fields that Initialize creates, so Initialize must run
 * first.
 */
using System.IO;
using System.Collections.Generic;
using UnityEngine;
using Steamworks;

namespace Derelicts
{
/// <summary>
/// The DLC ids that IDLCManager takes: folder DLCn is n-1.
/// </summary>
public static class DLCManager
{
	public enum DLCType
	{
		DLC1 = 0
	}
}

public interface IDLCManager
{
	void Initialize();
	bool IsDLCInstalled(int dlc);
	List<int> GetInstalledDLCs();
}

public class FileCheckDLCManager : IDLCManager 
{
	private List<int> _installedDLCs;

	public void Initialize()
	{
		_installedDLCs = new List<int>();
		int index;
		// Only bundles DLC1 to DLC9 are probed. For example, index 3 gives the bundle name
		// "DLC3/dlc3".
		for (index = 1; index < 10; index++)
		{
			string dlcName = string.Format("DLC{0}/dlc{1}", index, index);
			string path = Path.Combine(Path.Combine(Application.streamingAssetsPath, "AssetBundles"), dlcName);

			// A bundle may be a file or a folder of assets.
			if (File.Exists(path) || Directory.Exists(path))
			{
				// The bundle existing is not enough; the bundle must also load. It is unloaded right
				// after the check.
				var bundle = AssetLoader.LoadBundle(dlcName);
				if (bundle != null)
				{
					// The stored id is zero-based, so the DLC1 folder is recorded as 0, which
					// matches DLCType.DLC1.
					_installedDLCs.Add(index - 1);
					Debug.Log("Found DLC " + index);
					AssetLoader.UnloadBundle(dlcName);
				}
			}
		}
	}

	public bool IsDLCInstalled(int dlc)
	{
		return _installedDLCs.Contains(dlc);
	}
		
	public List<int> GetInstalledDLCs()
	{
		// The cached list itself is returned, so a caller that changes it also changes what
		// IsDLCInstalled answers afterwards.
		return _installedDLCs;
	}
}

public class SteamDLCManager : IDLCManager 
{
	private Dictionary<int, AppId_t> _dlcAppIds;

	public void Initialize()
	{
		_dlcAppIds = new Dictionary<int, AppId_t>();

		// Keys are Steam's own DLC indexes, starting at 0. They are not derived from bundle folder
		// names.
		for (int index = 0; index < SteamApps.GetDLCCount(); index++)
		{
			if (SteamApps.BGetDLCDataByIndex(index, out AppId_t appID, out bool available, out string name, 1024))
			{
				_dlcAppIds.Add(index, appID);
                // The install state is only logged here and is not cached; the query methods ask
                // Steam each time.
                if (SteamApps.BIsDlcInstalled(appID))
                {
                    Debug.Log("Found DLC " + index);
                }
            }
		}
	}

	public bool IsDLCInstalled(int dlc)
	{
		if (!_dlcAppIds.ContainsKey(dlc))
		{
			Debug.LogError("No appid for dlc index " + dlc);
			return false;
		}
		
		return SteamApps.BIsDlcInstalled(_dlcAppIds[dlc]);
	}
		
	public List<int> GetInstalledDLCs()
	{
		var results = new List<int>();

		foreach (var kvp in _dlcAppIds)
		{
			if (SteamApps.BIsDlcInstalled(kvp.Value))
			{
				results.Add(kvp.Key);
			}
		}

		return results;
	}
}
}
