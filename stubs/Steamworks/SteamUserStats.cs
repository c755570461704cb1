// Stand-in for Steamworks.NET's SteamUserStats: stats and achievements kept in memory, results reported through callbacks.
using System.Collections.Generic;

namespace Steamworks
{
	public static class SteamUserStats
	{
		private static readonly Dictionary<string, int> Stats = new Dictionary<string, int>();
		private static readonly HashSet<string> Achieved = new HashSet<string>();
		private static readonly List<string> NewlyAchieved = new List<string>();

		/// <summary>
		/// Before initialization, calls here return false instead of throwing
		/// InvalidOperationException as in Steamworks.NET; any non-empty name counts as a stat or
		/// achievement, where Steam returns false for names the app does not define.
		/// </summary>
		private static bool Ready(string name) => SteamAPI.IsInitialized && !string.IsNullOrEmpty(name);

		/// <summary>Queues UserStatsReceived_t for the next RunCallbacks.</summary>
		public static bool RequestCurrentStats()
		{
			if (!SteamAPI.IsInitialized)
				return false;
			SteamAPI.Post(new UserStatsReceived_t { m_nGameID = SteamAPI.GameId, m_eResult = EResult.k_EResultOK });
			return true;
		}

		public static bool GetStat(string pchName, out int pData)
		{
			pData = 0;
			if (!Ready(pchName))
				return false;
			Stats.TryGetValue(pchName, out pData);
			return true;
		}

		public static bool SetStat(string pchName, int nData)
		{
			if (!Ready(pchName))
				return false;
			Stats[pchName] = nData;
			return true;
		}

		public static bool GetAchievement(string pchName, out bool pbAchieved)
		{
			pbAchieved = Ready(pchName) && Achieved.Contains(pchName);
			return Ready(pchName);
		}

		public static bool SetAchievement(string pchName)
		{
			if (!Ready(pchName))
				return false;
			if (Achieved.Add(pchName))
				NewlyAchieved.Add(pchName);
			return true;
		}

		/// <summary>Queues UserStatsStored_t, and UserAchievementStored_t for each achievement set since the last store.</summary>
		public static bool StoreStats()
		{
			if (!SteamAPI.IsInitialized)
				return false;
			ulong gameId = SteamAPI.GameId;
			SteamAPI.Post(new UserStatsStored_t { m_nGameID = gameId, m_eResult = EResult.k_EResultOK });
			foreach (string name in NewlyAchieved)
				SteamAPI.Post(new UserAchievementStored_t { m_nGameID = gameId, m_rgchAchievementName = name });
			NewlyAchieved.Clear();
			return true;
		}

		public static bool ResetAllStats(bool bAchievementsToo)
		{
			if (!SteamAPI.IsInitialized)
				return false;
			Stats.Clear();
			if (bAchievementsToo)
			{
				Achieved.Clear();
				NewlyAchieved.Clear();
			}
			return true;
		}
	}
}
