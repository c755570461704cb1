/*
 * Achievement manager that does nothing: every call is ignored and GetStat returns 0 for any id.
 */
using UnityEngine;

namespace Derelicts
{
	public class DummyAchievementManager : MonoBehaviour, IAchievementManager
	{
		public void Initialize()
		{
		}

		public void UnlockAchievement(string id)
		{
		}

		public void IncrementStat(string id, int value)
		{
		}

		public void SetStat(string id, int value)
		{
		}

		public int GetStat(string id)
		{
			return 0;
		}

		public void ResetStats()
		{
		}

		public void Shutdown()
		{
		}
	}
}
