/*
 * In-memory achievement manager for testing that keeps stats and unlocks locally and logs each
 * change. A first unlock can also show an in-game alert when the Debug/Test Achievements setting
 * is on and the dialogue UI exists.
 */
using System.Collections.Generic;
using UnityEngine;
using PixelCrushers.DialogueSystem;

namespace Derelicts
{
	public class TestAchievementManager : MonoBehaviour, IAchievementManager
	{
		private Dictionary<string, int> _stats = new Dictionary<string, int>();
		private HashSet<string> _unlockedAchievements = new HashSet<string>();

		public void Initialize()
		{
			Debug.Log("TestAchievementManager.Initialize()");
			_stats.Clear();
			_unlockedAchievements.Clear();
		}

		public void UnlockAchievement(string id)
		{
			// Repeat unlocks of the same id are ignored, so each alert shows at most once until
			// Initialize or ResetStats.
			if(!_unlockedAchievements.Contains(id))
			{
				Debug.Log("TestAchievementManager: Unlock " + id);
				_unlockedAchievements.Add(id);

				if(GameManager.Settings.GetBool("Debug/Test Achievements")
					&& DialogueManager.HasInstance 
					&& DerelictsDialogueUI.Instance != null)
				{
					DerelictsDialogueUI.Instance.ShowAlert(id, 2f);
				}
			}
		}

		public void IncrementStat(string id, int value)
		{
			var curStat = GetStat(id);
			SetStat(id, curStat + value);
			// Unlocks ACH_MEDICAL_COSTS once the running total reaches 5000, e.g. 4800 plus 300
			// gives 5100.
			if(id == "TotalMedicalCosts" && GetStat(id) >= 5000)
			{
				UnlockAchievement("ACH_MEDICAL_COSTS");
			}
		}

		public void SetStat(string id, int value)
		{
			Debug.Log("TestAchievementManager: Set stat " + id + ": " + value);
			_stats[id] = value;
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
			_stats.Clear();
			_unlockedAchievements.Clear();
		}

		public void Shutdown()
		{
		}
	}
}
