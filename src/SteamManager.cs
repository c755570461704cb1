using System;
using Steamworks;
using UnityEngine;

/// <summary>
/// Starts the Steam API once for the whole run and keeps it alive across scenes. PlatformManager
/// adds it; SplashScreen, MainMenu, SaveManager and SteamAchievementManager read its static state.
/// </summary>
public class SteamManager : MonoBehaviour
{
	private static SteamManager _instance;

	public static bool HasInstance { get { return _instance != null; } }

	/// <summary>True once initialisation has been tried, whatever its outcome.</summary>
	public static bool InitComplete { get; private set; }

	public static bool InitFailed { get; private set; }

	public static bool Initialized { get; private set; }

	/// <summary>Raised once when initialisation ends; the argument is whether it succeeded.</summary>
	public static event Action<bool> OnInitialized;

	private void Awake()
	{
		// Only the first manager runs Steam; a later one (e.g. from a reloaded scene) removes itself.
		if (_instance != null)
		{
			Destroy(this);
			return;
		}
		_instance = this;
		DontDestroyOnLoad(gameObject);

		bool success = false;
		try
		{
			// An invalid id makes Steam use steam_appid.txt. A relaunch through the client quits this run.
			if (SteamAPI.RestartAppIfNecessary(AppId_t.Invalid))
			{
				Application.Quit();
				return;
			}
			success = SteamAPI.Init();
		}
		catch (DllNotFoundException e)
		{
			Debug.LogError("[Steamworks] Could not load the Steam API library: " + e.Message);
		}

		if (!success)
		{
			Debug.LogError("[Steamworks] SteamAPI.Init() failed. Is the Steam client running?");
		}

		Initialized = success;
		InitFailed = !success;
		InitComplete = true;

		if (OnInitialized != null)
		{
			OnInitialized(success);
		}
	}

	private void Update()
	{
		if (Initialized)
		{
			SteamAPI.RunCallbacks();
		}
	}

	private void OnDestroy()
	{
		if (_instance != this)
		{
			return;
		}
		_instance = null;

		if (Initialized)
		{
			SteamAPI.Shutdown();
			Initialized = false;
		}
	}
}
