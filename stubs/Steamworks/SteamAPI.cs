// Stand-in for Steamworks.NET's SteamAPI, Callback<T>, SteamUtils and SteamApps: the Steam client signs in at once; DLCs are listed but not owned.
using System;
using System.Collections.Generic;
using System.IO;

namespace Steamworks
{
	public static class SteamAPI
	{
		private static readonly Queue<Action> Pending = new Queue<Action>();

		internal static bool IsInitialized { get; private set; }

		// As with the real client, a steam_appid.txt beside the program names the app.
		internal static AppId_t AppId { get; private set; }

		/// <summary>The client already runs the game, so no relaunch through Steam is needed.</summary>
		public static bool RestartAppIfNecessary(AppId_t unOwnAppID) => false;

		public static bool Init()
		{
			uint id = 0;
			if (File.Exists("steam_appid.txt"))
				uint.TryParse(File.ReadAllText("steam_appid.txt").Trim(), out id);
			AppId = new AppId_t(id);
			IsInitialized = true;
			return true;
		}

		public static void Shutdown()
		{
			IsInitialized = false;
			Pending.Clear();
		}

		/// <summary>Delivers the callbacks queued so far; ones queued while delivering wait for the next call.</summary>
		public static void RunCallbacks()
		{
			for (int count = Pending.Count; count > 0 && IsInitialized; count--)
				Pending.Dequeue()();
		}

		internal static void Post<T>(T data) => Pending.Enqueue(() => Callback<T>.Dispatch(data));

		internal static ulong GameId => (ulong)new CGameID(AppId);
	}

	public sealed class Callback<T> : IDisposable
	{
		public delegate void DispatchDelegate(T param);

		private static readonly List<Callback<T>> Registered = new List<Callback<T>>();
		private DispatchDelegate _func;

		public Callback(DispatchDelegate func)
		{
			Register(func);
		}

		public static Callback<T> Create(DispatchDelegate func) => new Callback<T>(func);

		public void Register(DispatchDelegate func)
		{
			_func = func;
			if (!Registered.Contains(this))
				Registered.Add(this);
		}

		public void Unregister() => Registered.Remove(this);

		public void Dispose() => Unregister();

		internal static void Dispatch(T data)
		{
			foreach (Callback<T> callback in Registered.ToArray())
				callback._func?.Invoke(data);
		}
	}

	public static class SteamUtils
	{
		public static AppId_t GetAppID() => SteamAPI.IsInitialized ? SteamAPI.AppId : AppId_t.Invalid;
	}

	public static class SteamApps
	{
		/// <summary>The app's DLCs as the store lists them, by index: the game has one, DLC1.</summary>
		public static readonly List<KeyValuePair<AppId_t, string>> DlcCatalogue = new List<KeyValuePair<AppId_t, string>>
		{
			new KeyValuePair<AppId_t, string>(new AppId_t(1), "DLC1"),
		};

		private static readonly HashSet<AppId_t> Owned = new HashSet<AppId_t>();

		/// <summary>No DLC is owned; only a test may grant or take one away.</summary>
		public static void SetDlcOwnedForTest(AppId_t appID, bool owned)
		{
			if (owned)
				Owned.Add(appID);
			else
				Owned.Remove(appID);
		}

		public static int GetDLCCount() => SteamAPI.IsInitialized ? DlcCatalogue.Count : 0;

		public static bool BGetDLCDataByIndex(int iDLC, out AppId_t pAppID, out bool pbAvailable, out string pchName, int cchNameBufferSize)
		{
			pAppID = AppId_t.Invalid;
			pbAvailable = false;
			pchName = "";
			if (!SteamAPI.IsInitialized || iDLC < 0 || iDLC >= DlcCatalogue.Count)
				return false;
			pAppID = DlcCatalogue[iDLC].Key;
			pbAvailable = true;
			pchName = DlcCatalogue[iDLC].Value;
			if (pchName.Length >= cchNameBufferSize)
				pchName = pchName.Substring(0, Math.Max(0, cchNameBufferSize - 1));
			return true;
		}

		public static bool BIsDlcInstalled(AppId_t appID) => SteamAPI.IsInitialized && Owned.Contains(appID);

		public static bool BIsSubscribedApp(AppId_t appID) => SteamAPI.IsInitialized && (appID == SteamAPI.AppId || Owned.Contains(appID));
	}
}
