// Stand-in for Steamworks.NET's id types, result codes and callback structs.
using System;

namespace Steamworks
{
	/// <summary>
	/// Only three of Steam's result codes are defined here, numbered as in Steamworks.NET.
	/// </summary>
	public enum EResult
	{
		k_EResultOK = 1,
		k_EResultFail = 2,
		k_EResultInvalidParam = 8,
	}

	public struct AppId_t : IEquatable<AppId_t>
	{
		public static readonly AppId_t Invalid = new AppId_t(0);

		public uint m_AppId;

		public AppId_t(uint value)
		{
			m_AppId = value;
		}

		public bool Equals(AppId_t other) => m_AppId == other.m_AppId;
		public override bool Equals(object obj) => obj is AppId_t other && Equals(other);
		public override int GetHashCode() => m_AppId.GetHashCode();
		public override string ToString() => m_AppId.ToString();
		public static bool operator ==(AppId_t a, AppId_t b) => a.m_AppId == b.m_AppId;
		public static bool operator !=(AppId_t a, AppId_t b) => a.m_AppId != b.m_AppId;
	}

	/// <summary>A game id; for a plain Steam app it is just the app id.</summary>
	public struct CGameID : IEquatable<CGameID>
	{
		public ulong m_GameID;

		public CGameID(AppId_t appId)
		{
			m_GameID = appId.m_AppId;
		}

		public bool Equals(CGameID other) => m_GameID == other.m_GameID;
		public override bool Equals(object obj) => obj is CGameID other && Equals(other);
		public override int GetHashCode() => m_GameID.GetHashCode();
		public override string ToString() => m_GameID.ToString();
		public static explicit operator ulong(CGameID id) => id.m_GameID;
	}

	public struct UserStatsReceived_t
	{
		public ulong m_nGameID;
		public EResult m_eResult;
	}

	public struct UserStatsStored_t
	{
		public ulong m_nGameID;
		public EResult m_eResult;
	}

	public struct UserAchievementStored_t
	{
		public ulong m_nGameID;
		public bool m_bGroupAchievement;
		public string m_rgchAchievementName;
		public uint m_nCurProgress;
		public uint m_nMaxProgress;
	}
}
