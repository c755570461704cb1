/*
 * Implements the achievement manager on top of the Steamworks user stats API. Initialize registers
 * three Steam callbacks, and Update then requests the current stats until Steam accepts the
 * request. Once OnStatsReceived has filled the local stat cache and unlocked set, Update pushes
 * the cached stats to Steam whenever an unlock or a stat change has set _storeStats. Stat reads
 * and writes only touch the local dictionary, and Steam sees them on the next successful store.
 * Update does nothing until SteamManager reports that Steam is initialized.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Derelicts
{
	public class SteamAchievementManager : MonoBehaviour, IAchievementManager
	{
		//NOTE: These must match the achievement IDs given to Steamworks
		enum Achievement : int
		{
			/// <summary>
			/// Only the member names are used, passed to GetAchievement when stats arrive; the
			/// numeric values play no role.
			/// </summary>
			ACH_ONE_LOCATION_DATA,
			ACH_UNLOCK_TIER_2,
			ACH_UNLOCK_TIER_3,
			ACH_FINISH_GAME,
			ACH_BAD_ENDING,
			ACH_HIRE_MERCENARY,
			ACH_PICK_SPECIALIZATION,
			ACH_CHARACTER_LEVEL_10,
			ACH_CHARACTER_KILLED,
			ACH_CREW_KILLED,
			ACH_CREW_KILLED_OUT_OF_ENERGY,
			ACH_MAX_ABILITY,
			ACH_EQUIPMENT_SLOTS_FILLED,
			ACH_COMPLETE_CONTRACT,
			ACH_CREW_SAME_CLASS,
			ACH_HIGH_LEVEL_SHIP,
			ACH_ALL_SIDE_MISSIONS,
			ACH_DISMISS_CHARACTER,
			ACH_FIND_EQUIP_ILLUSTRIOUS,
			ACH_TRANSMUTE_LOOT,
			ACH_WIN_ONE_SURVIVOR,
			ACH_KILL_RIVALS,
			ACH_FRIEND_RIVALS,
			ACH_LONG_COMBAT,
			ACH_MEDICAL_COSTS,
			ACH_BIG_CASH_BALANCE,
			ACH_WIN_ONE_ROUND,
			ACH_WIN_NO_DAMAGE,
			ACH_FINISH_GAME_HARDCORE,
			ACH_CREW_AGGRESSIVE,
			ACH_BIG_DAMAGE_ATTACK,
			ACH_RETURN_NO_ENERGY,
			ACH_BIG_SKILL,
			ACH_FIND_MOTHERSHIP,
			ACH_REVIVE_CHARACTER,
			ACH_ALL_RESEARCH,
			ACH_CREW_KILLED_HARDCORE,
			ACH_BIG_SHIELD,
			ACH_ALL_CLASSES_LEVEL_2,
			ACH_ARENA_5_WINS,
			ACH_ARENA_10_WINS,
			ACH_ARENA_15_WINS,
			ACH_FINISH_ARENA,
			ACH_NECROGUARD_CLEAN,
			ACH_MULTIKILL,
			ACH_CARDS_ONE_ROUND,
			ACH_NEVER_OUT_OF_ENERGY,
			ACH_NO_RETREAT,
			ACH_DELIVER_FUNGUS,
			ACH_EATING_SPACE_SUIT,
			ACH_TRANSCEND_ESPINOCH,
			ACH_COLLECT_ALL_TRASH,
			ACH_EXPOSE_SALOME,
			ACH_KILL_PARSON_T,
		}
		
		private Steamworks.CGameID _gameID;
		/// <summary>
		/// Set once RequestCurrentStats returns true; while it stays false, Update retries every
		/// frame.
		/// </summary>
		private bool _requestedStats;
		/// <summary>
		/// Blocks stat storing in Update until a successful OnStatsReceived for this app.
		/// </summary>
		private bool _statsValid;
		/// <summary>
		/// Dirty flag set by unlocks and stat writes and cleared only when StoreStats returns true.
		/// </summary>
		private bool _storeStats;
		private Dictionary<string, int> _stats = new Dictionary<string, int>();
		private HashSet<string> _unlockedAchievements = new HashSet<string>();
		/// <summary>
		/// The callback handles are held in fields so the registrations stay alive with the
		/// manager.
		/// </summary>
		private Steamworks.Callback<Steamworks.UserStatsReceived_t> _userStatsReceived;
		private Steamworks.Callback<Steamworks.UserStatsStored_t> _userStatsStored;
		private Steamworks.Callback<Steamworks.UserAchievementStored_t> _userAchievementStored;

		public void Initialize()
		{
			if(!SteamManager.Initialized)
			{
				return;
			}

			_gameID = new Steamworks.CGameID(Steamworks.SteamUtils.GetAppID());
			
			_userStatsReceived = Steamworks.Callback<Steamworks.UserStatsReceived_t>.Create(OnStatsReceived);
			_userStatsStored = Steamworks.Callback<Steamworks.UserStatsStored_t>.Create(OnStatsStored);
			_userAchievementStored = Steamworks.Callback<Steamworks.UserAchievementStored_t>.Create(OnAchievementStored);

			_unlockedAchievements.Clear();
			_stats.Clear();
			_requestedStats = false;
			_statsValid = false;
		}

		private void Update()
		{
			if(!SteamManager.Initialized)
			{
				return;
			}

			if(!_requestedStats)
			{
				_requestedStats = Steamworks.SteamUserStats.RequestCurrentStats();
			}

			if(!_statsValid)
			{
				return;
			}

			if(_storeStats)
			{
				foreach(var kvp in _stats)
				{
					Steamworks.SteamUserStats.SetStat(kvp.Key, kvp.Value);
				}
				// If StoreStats returns false the flag stays set, so the next frame writes every
				// cached stat again and retries.
				_storeStats = !Steamworks.SteamUserStats.StoreStats();
			}
		}

		private void OnStatsReceived(Steamworks.UserStatsReceived_t callback)
		{
			if(!SteamManager.Initialized)
			{
				return;
			}

			// Callbacks for other app IDs are ignored.
			if((ulong)_gameID == callback.m_nGameID)
			{
				if(callback.m_eResult == Steamworks.EResult.k_EResultOK)
				{
        			Debug.Log("Received Steam stats");
					_statsValid = true;

					//NOTE: To keep stats in sync between Steam and local (so achievements will 
					//	possibly unlock game-wide when hitting an overall stat max), stats don't
					//	currently work from local game saves
					//As a result, there are hard-codes here to load from Steam
					SetStatFromSteam("LevelsGainedTracker");
					SetStatFromSteam("LevelsGainedBruiser");
					SetStatFromSteam("LevelsGainedScrapper");
					SetStatFromSteam("LevelsGainedLeader");
					SetStatFromSteam("LevelsGainedMedic");
					SetStatFromSteam("LevelsGainedTechnician");

					SetStatFromSteam("TotalMedicalCosts");

					SetStatFromSteam("NumGamesStarted");
					SetStatFromSteam("NumArenaGamesStarted");
					SetStatFromSteam("NumGamesWon");
					SetStatFromSteam("NumArenaGamesWon");
					SetStatFromSteam("NumGamesWonHardcore");
					SetStatFromSteam("NumShipsVisited");
					SetStatFromSteam("NumEnemiesKilled");

					// Rebuilds the unlocked set from Steam for each enum name; a lookup that fails
					// only logs a warning.
					foreach(var ach in System.Enum.GetNames(typeof(Achievement)))
					{
						bool unlocked;
						if(Steamworks.SteamUserStats.GetAchievement(ach, out unlocked))
						{
							if(unlocked)
							{
								_unlockedAchievements.Add(ach);
							}
						}
						else
						{
							Debug.LogWarning("GetAchievement failed for " + ach);
						}
					}

					// The per-class level stats only become available here, so the all-classes
					// check is run again now that they are loaded.
					GameManager.AchievementTracker.CheckAllClassesLeveledUp();
				}
				else
				{
					Debug.LogWarning("RequestStats failed: " + callback.m_eResult);
				}
			}
		}

		private void SetStatFromSteam(string stat)
		{
			Steamworks.SteamUserStats.GetStat(stat, out int value);
            _stats[stat] = value;
		}

		private void OnStatsStored(Steamworks.UserStatsStored_t callback)
		{
			if((ulong)_gameID == callback.m_nGameID)
			{
				if(callback.m_eResult == Steamworks.EResult.k_EResultOK)
				{
					Debug.Log("Stored Steam stats");
				}
				else if(callback.m_eResult == Steamworks.EResult.k_EResultInvalidParam)
				{
					Debug.Log("StoreStats - some failed to validate");

					// Runs the received handler with a synthetic OK result, reloading the cache
					// and unlocked set from Steam's current values after some stats were rejected.
					Steamworks.UserStatsReceived_t data = new Steamworks.UserStatsReceived_t();
					data.m_eResult = Steamworks.EResult.k_EResultOK;
					data.m_nGameID = (ulong)_gameID;
					OnStatsReceived(data);
				}
				else
				{
					Debug.LogWarning("StoreStats failed: " + callback.m_eResult);
				}
			}
		}

		private void OnAchievementStored(Steamworks.UserAchievementStored_t callback)
		{
			if((ulong)_gameID == callback.m_nGameID)
			{
				// A zero maximum marks a full unlock; otherwise the callback reports progress
				// toward the achievement.
				if(callback.m_nMaxProgress == 0)
				{
					Debug.Log("Achievement " + callback.m_rgchAchievementName + " unlocked");
				}
				else
				{
					Debug.Log("Achievement " + callback.m_rgchAchievementName + " progress: " + callback.m_nCurProgress + "/" + callback.m_nMaxProgress);
				}
			}
		}
		
		public void UnlockAchievement(string id)
		{
			_unlockedAchievements.Add(id);
			Steamworks.SteamUserStats.SetAchievement(id);

			//NOTE: "Bonus" achievement granting additional win
			if(id == "ACH_FINISH_ARENA")
			{
				IncrementStat("NumArenaGamesWon", 1);
			}

			// Steam commits the achievement only through the StoreStats call in Update, which this
			// flag triggers.
			_storeStats = true;
		}

		public void IncrementStat(string id, int value)
		{
			// Read-modify-write on the local cache: a stat at 3 incremented by 2 becomes 5, and a
			// missing stat starts from 0.
			var curStat = GetStat(id);
			SetStat(id, curStat + value);
		}

		public void SetStat(string id, int value)
		{
			Debug.Log("SteamAchievementManager: Set stat " + id + ": " + value);
			_stats[id] = value;
			_storeStats = true;
		}

		public int GetStat(string id)
		{
			if(!_stats.ContainsKey(id))
			{
				return 0;
			}

			return _stats[id];
		}

		public void ResetStats()
		{
			// Passing true also clears achievements; the follow-up request ends in
			// OnStatsReceived, which reloads the cache.
			Steamworks.SteamUserStats.ResetAllStats(true);
			Steamworks.SteamUserStats.RequestCurrentStats();
		}

		public void Shutdown()
		{
		}
	}
}
