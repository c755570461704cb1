/*
 * Exercises Steam start-up, DLC lookup and the cloud save backend against a temporary cloud folder
 * for each test. Each test gets a fresh instance: the constructor points SteamRemoteStorage at a
 * new folder and adds PlatformManager to bring Steam up, and Dispose destroys that object, clears
 * the folder setting and deletes the folder. The DLC test marks the first DLC as owned and resets
 * it in a finally block, so later tests again see no DLC owned.
 */
using System;
using System.IO;
using System.IO.Compression;
using Derelicts;
using Steamworks;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
	// Steam's state is global, so these run alone, never beside other tests.
	[CollectionDefinition("Steam", DisableParallelization = true)]
	public class SteamCollection { }

	[Collection("Steam")]
	public class SteamTests : IDisposable
	{
		private readonly GameObject _platform;
		private readonly string _cloudFolder;

		public SteamTests()
		{
			// A new GUID per test keeps each test's cloud files apart; the "N" format gives the
			// hex digits without dashes.
			_cloudFolder = Path.Combine(Path.GetTempPath(), "steam-tests-" + Guid.NewGuid().ToString("N"));
			SteamRemoteStorage.Folder = _cloudFolder;
			// As at start-up: PlatformManager adds SteamManager, which brings Steam up.
			_platform = new GameObject("PlatformManager");
			_platform.AddComponent<PlatformManager>();
		}

		public void Dispose()
		{
			UnityEngine.Object.DestroyImmediate(_platform);
			SteamRemoteStorage.Folder = null;
			// The folder may not exist if a test wrote nothing to it, so it is checked before the
			// recursive delete.
			if (Directory.Exists(_cloudFolder))
				Directory.Delete(_cloudFolder, true);
		}

		[Fact]
		public void SteamComesUpThroughPlatformManager()
		{
			Assert.True(SteamManager.HasInstance);
			Assert.True(SteamManager.InitComplete);
			Assert.True(SteamManager.Initialized);
			Assert.False(SteamManager.InitFailed);
		}

		[Fact]
		public void WithSteamUpNoDlcIsInstalled()
		{
			var fileCheck = new FileCheckDLCManager();
			fileCheck.Initialize();
			var steam = new SteamDLCManager();
			steam.Initialize();

			Assert.False(fileCheck.IsDLCInstalled(0));
			Assert.Empty(fileCheck.GetInstalledDLCs());
			Assert.False(steam.IsDLCInstalled(0));
			Assert.Empty(steam.GetInstalledDLCs());
		}

		[Fact]
		public void SteamDlcIsAskedOnEveryCallAndUnknownIndexIsNotInstalled()
		{
			var steam = new SteamDLCManager();
			steam.Initialize();
			// Reads only the app id of the DLC at index 0; the availability flag and name are
			// discarded, and 1024 is the name buffer size.
			SteamApps.BGetDLCDataByIndex(0, out AppId_t dlc1, out bool _, out string _, 1024);
			try
			{
				SteamApps.SetDlcOwnedForTest(dlc1, true);
				Assert.True(steam.IsDLCInstalled(0));
				Assert.Equal(new[] { 0 }, steam.GetInstalledDLCs());
			}
			finally
			{
				SteamApps.SetDlcOwnedForTest(dlc1, false);
			}
			Assert.False(steam.IsDLCInstalled(0));
			// Valid indexes run from 0 to one less than GetDLCCount, so the count itself is out of
			// range and must report not installed.
			Assert.False(steam.IsDLCInstalled(SteamApps.GetDLCCount()));
		}

		[Fact]
		public void SaveWrittenToSteamCloudReadsBack()
		{
			var backend = new SteamCloudSaveBackend();
			byte[] save = { 1, 2, 3, 250, 0, 42 };

			Assert.True(backend.WriteSaveData("slot1.sav", save, false));
			Assert.Equal(new[] { "slot1.sav" }, backend.GetAllSaveFileNames());
			Assert.Equal(save, backend.ReadSaveFile("slot1.sav"));
			Assert.True(backend.IsNewSaveSlotAvailable());

			// A compressed save is stored gzipped and reads back as the gzip bytes.
			Assert.True(backend.WriteSaveData("slot2.sav", save, true));
			using (var gzip = new GZipStream(new MemoryStream(backend.ReadSaveFile("slot2.sav")), CompressionMode.Decompress))
			using (var plain = new MemoryStream())
			{
				gzip.CopyTo(plain);
				Assert.Equal(save, plain.ToArray());
			}

			backend.DeleteSaveFile("slot1.sav");
			Assert.Null(backend.ReadSaveFile("slot1.sav"));
			Assert.Equal(new[] { "slot2.sav" }, backend.GetAllSaveFileNames());
		}

		[Fact]
		public void SaveNameLeavingTheCloudFolderIsRefused()
		{
			var backend = new SteamCloudSaveBackend();
			Assert.False(backend.WriteSaveData("../outside.sav", new byte[] { 1 }, false));
			// The cloud folder sits directly under the temp path, so "../outside.sav" would
			// resolve to this file if the write had escaped the folder.
			Assert.False(File.Exists(Path.Combine(Path.GetTempPath(), "outside.sav")));
		}
	}
}
