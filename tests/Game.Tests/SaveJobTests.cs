/*
 * Drives saving and loading end to end through the UI, with GameBoot.Click and frame stepping.
 * Each test reaches the main menu, starts or continues a campaign and changes some state. It then
 * quits and restarts with QuitAndRestart, which resets the engine but keeps the data folder, so
 * only what was written to the Cloud folder survives. Results are checked against string snapshots
 * from Party and Starmap, against file names in Cloud, and against save files read straight back
 * through SaveManager.ReadSaveData.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Derelicts;
using PixelCrushers.DialogueSystem;
using UnityEngine;
using UnityEngine.SceneManagement;
using Steamworks;
using Xunit;

namespace Game.Tests
{
	public class SaveJobTests
	{
		// The local saves of the Steam cloud stand-in.
		internal static string Cloud => Path.Combine(Application.persistentDataPath, "SteamCloud");
		/// <summary>
		/// A missing folder gives an empty array rather than an exception. Names are sorted as
		/// plain strings, so SavedGame_10.sav would come before SavedGame_2.sav.
		/// </summary>
		internal static string[] SaveFiles => Directory.Exists(Cloud) ? Directory.GetFiles(Cloud, "*.sav").Select(Path.GetFileName).OrderBy(n => n).ToArray() : new string[0];
		internal static string Scene => SceneManager.GetActiveScene().name;

		// From the main menu to the base as a new campaign: the crew as offered, the first free slot.
		internal static void NewCampaign(SaveMode mode = SaveMode.Normal)
		{
			GameBoot.Click("CampaignButton");
			Engine.RunFrames(30);
			if (mode == SaveMode.Hardcore) GameBoot.Click("HardcoreToggle");
			GameBoot.Click("StartButton");
			// Click throws when no active object has the name, so these frames give the slot list
			// time to appear before its clone is looked up.
			Engine.RunFrames(30);
			GameBoot.Click("saveSlotPrefab(Clone)");
			GameBoot.Click("startButton");
			RunToScene("Base");
		}

		internal static void RunToScene(string name)
		{
			// RunUntil gives up after 3600 frames without failing, so the assertion is what
			// reports a scene that never arrived. The 120 frames after it let the new scene finish
			// starting.
			Engine.RunUntil(() => Scene == name, 3600);
			Assert.Equal(name, Scene);
			Engine.RunFrames(120);
		}

		// The player quits (the game saves on quit) and starts the program again: same data folder, fresh engine.
		internal static void QuitAndRestart(Action whileClosed = null)
		{
			// The path is read before the reset and written back after it, so the restarted
			// program sees the same save folder.
			string persistent = Application.persistentDataPath;
			Application.Quit();
			Engine.Reset();
			// The callback runs between shutdown and relaunch, so any files it changes are what
			// the new program finds when it starts.
			whileClosed?.Invoke();
			Engine.RethrowExceptions = false;
			Application.persistentDataPath = persistent;
			// As in GameBoot.ToMainMenu, the scene builders are registered before scene 0 is
			// loaded.
			Host.Scenes.Register();
			SceneManager.LoadScene(0);
			RunToScene("MainMenu");
		}

		// The crew as the save must keep it: name, class, level, health, abilities with ranks, equipment with its mods.
		static string Party() => string.Join("\n", GameManager.State.Characters.Select(c => string.Join("|", c.Name, c.Class.DatabaseID, c.Level, c.Health,
			string.Join(",", c.Abilities.Values.Select(a => a.ability.DatabaseID + ":" + a.rank)), string.Join(",", c.Inventory.Equipment.Select(Mods)))));
		/// <summary>
		/// An empty equipment slot prints "-" and an empty mod slot prints nothing, so mods 3 and
		/// an empty slot give "3+" and the gaps stay visible.
		/// </summary>
		static string Mods(Equipment e) => e == null ? "-" : string.Join("+", e.Mods.Select(m => m == null ? "" : m.DatabaseID.ToString()));
		static string Starmap() => string.Join(",", GameManager.State.Starmap.Select(s => s.MapName + "/" + s.ShipName));

		[Fact]
		public void SaveOnQuitAndFromPauseMenuThenContinue()
		{
			GameBoot.ToMainMenu();
			NewCampaign();
			string crew = GameManager.Instance.CrewName;
			Assert.Equal(3, GameManager.State.Characters.Count);
			// Starting the campaign saves at once into the first slot and remembers it.
			Assert.Equal(new[] { "SavedGame_0.sav" }, SaveFiles);
			Assert.Equal("SavedGame_0.sav", GameManager.SaveManager.LastUsedSaveFile);

			// One change each to game state, a dialogue variable and a quest, so each kind of
			// saved data is checked after the reload.
			GameManager.State.Credits = 1234;
			DialogueLua.SetVariable("TimesAtShip", 1);
			QuestLog.SetQuestState("Salvage_Contract", QuestState.Active);
			string party = Party(), starmap = Starmap();
			QuitAndRestart();
			// Right after a restart nothing is loaded yet, which proves that the 1234 seen later
			// comes from the file.
			Assert.True(GameManager.State.Credits != 1234);

			GameBoot.Click("ContinueButton");
			RunToScene("Base");
			Assert.Equal(1234, GameManager.State.Credits);
			Assert.Equal(1, DialogueLua.GetVariable("TimesAtShip").AsInt);
			Assert.Equal(QuestState.Active, QuestLog.GetQuestState("Salvage_Contract"));
			Assert.Equal(party, Party());
			Assert.Equal(starmap, Starmap());
			Assert.Equal(crew, GameManager.Instance.CrewName);
			Assert.Equal("SavedGame_0.sav", GameManager.Instance.SaveFileName);

			// Pause menu → Save, then Main Menu (which saves too) and Continue again.
			GameManager.State.Credits = 77;
			GameBoot.Click("MenuButton");
			Engine.RunFrames(30);
			GameBoot.Click("saveButton");
			// Saving from the pause menu rewrites the current slot instead of adding a file.
			Assert.Equal(new[] { "SavedGame_0.sav" }, SaveFiles);
			Assert.Equal(77, GameManager.SaveManager.ReadSaveData("SavedGame_0.sav", out _).State.Credits);
			GameManager.State.Credits = 78;
			var exceptions = new List<string>();
			// Exceptions logged while returning to the menu, which also saves, are collected here
			// and must be none. The 78 read after Continue shows that this save happened.
			Application.logMessageReceived += (text, stack, type) => { if (type == LogType.Exception) exceptions.Add(text); };
			GameBoot.Click("mainMenuButton");
			RunToScene("MainMenu");
			Assert.Empty(exceptions);
			GameBoot.Click("ContinueButton");
			RunToScene("Base");
			Assert.Equal(78, GameManager.State.Credits);
		}

		/// <summary>
		/// Waits a fixed number of frames instead of waiting for a scene, so callers can check that
		/// a refused load leaves the game on the main menu.
		/// </summary>
		static void LoadFromMainMenu(string button)
		{
			GameBoot.Click(button);
			Engine.RunFrames(60);
		}

		[Fact]
		public void CorruptAndNewerVersionSavesAreRefused()
		{
			GameBoot.ToMainMenu();
			NewCampaign();
			var manager = GameManager.SaveManager;
			// A save from a newer format: its header reads, so it is listed, but the load refuses it.
			var newer = manager.CreateSaveData();
			newer.Version = 3;
			// The file is written with the current serializer, so only its version number marks it
			// as newer.
			manager.Backend.WriteSaveData("SavedGame_1.sav", manager.V2Handler.SerializeSaveData(newer), true);
			// The last save is overwritten with junk while the game is closed.
			QuitAndRestart(() => File.WriteAllText(Path.Combine(Cloud, "SavedGame_0.sav"), "not a save"));

			var menu = UnityEngine.Object.FindObjectOfType<MainMenu>();
			Assert.False(menu.continueButton.interactable);
			// With the last save unreadable, no last-used file is kept and Continue is disabled;
			// the corrupt file is also left out of the list.
			Assert.Null(GameManager.SaveManager.LastUsedSaveFile);
			Assert.Equal(new[] { "SavedGame_1.sav" }, GameManager.SaveManager.GetAllSaveFiles().Select(d => d.Filename));
			Assert.False(GameManager.Instance.LoadGameFromFile("SavedGame_0.sav", out string corrupt));
			Assert.Equal(Localize.GetText("MainMenu/LoadError"), corrupt);

			LoadFromMainMenu("LoadGameButton");
			GameBoot.Click("saveSlotPrefab(Clone)");
			GameBoot.Click("startButton");
			Engine.RunFrames(60);
			Assert.Equal("MainMenu", Scene);
			Assert.False(GameManager.Instance.LoadGameFromFile("SavedGame_1.sav", out string newerError));
			Assert.Equal(Localize.GetText("MainMenu/LoadError"), newerError);
			// A refused load leaves no characters behind.
			Assert.Empty(GameManager.State.Characters);
		}

		[Fact]
		public void SaveThatNeedsADlcLoadsOnlyWhenItIsOwned()
		{
			GameBoot.ToMainMenu();
			NewCampaign();
			// As when DLC content is rolled or used during the game.
			GameManager.SaveManager.SetDLCRequired(0);
			QuitAndRestart();

			LoadFromMainMenu("ContinueButton");
			Assert.Equal("MainMenu", Scene);
			Assert.False(GameManager.Instance.LoadGameFromFile("SavedGame_0.sav", out string error));
			// The message is formatted with 1, the same number as the AppId made owned below.
			Assert.Equal(string.Format(Localize.GetText("UI/DLCRequired"), 1), error);
			// DLC ownership is global, so the finally block makes it unowned again even if an
			// assertion fails.
			try
			{
				SteamApps.SetDlcOwnedForTest(new AppId_t(1), true);
				LoadFromMainMenu("ContinueButton");
				RunToScene("Base");
				Assert.Equal(3, GameManager.State.Characters.Count);
			}
			finally { SteamApps.SetDlcOwnedForTest(new AppId_t(1), false); }
		}

		[Fact]
		public void Version1SaveLoadsAndIsWrittenBackAsVersion2()
		{
			GameBoot.ToMainMenu();
			NewCampaign();
			GameManager.State.Credits = 4321;
			string party = Party();
			var manager = GameManager.SaveManager;
			var map = new Map { RandomSeed = 5 };
			map.SetTile(new Vector2i(0, 0), new MapTile { ContentTitle = "Hold" });
			// A save as the first format wrote it: SharpSerializer XML headers, the game in a gzipped container, maps in SharpSerializer.
			var old = new SaveData { Version = 1, Title = "Old Crew", GameVersion = "1.0", InitialGameVersion = "1.0", Timestamp = DateTime.Now, V1Container = new SaveContainerV1() };
			old.State = GameManager.State;
			old.Characters = GameManager.State.Characters.Select(c => new SavedCharacter(c)).ToList();
			old.Mercenaries = new List<SavedMercenary>();
			old.DialogueSystem = PersistentDataManager.GetSaveData();
			old.Maps = new Dictionary<string, byte[]> { ["Ship_Old_1_0"] = manager.V1Handler.SerializeMap(map) };
			// The game state is packed into the V1 container before the whole save is serialized
			// in the first format.
			manager.WriteContainerToSaveData(old.V1Container, old);
			manager.Backend.WriteSaveData("Old.sav", manager.V1Handler.SerializeSaveData(old), false);
			QuitAndRestart();

			// On failure, the load's error text becomes the assertion message.
			Assert.True(GameManager.Instance.LoadGameFromFile("Old.sav", out string error), error);
			RunToScene("Base");
			Assert.Equal(4321, GameManager.State.Credits);
			Assert.Equal(party, Party());
			Assert.Equal("Old Crew", GameManager.Instance.CrewName);
			Assert.Equal("Hold", GameManager.SaveManager.LoadMap("Ship_Old_1_0").GetTile(0, 0).ContentTitle);

			// Saving again rewrites Old.sav in format 2 but keeps the version the campaign started
			// on.
			Assert.True(GameManager.Instance.SaveGame());
			GameManager.SaveManager.ReadSaveData("Old.sav", out int version);
			Assert.Equal(2, version);
			Assert.Equal("1.0", GameManager.SaveManager.ReadSaveData("Old.sav", out _).InitialGameVersion);
		}

		/// <summary>
		/// Clicks a given object instead of searching by name, because the slot elements share
		/// names.
		/// </summary>
		static void Click(GameObject go) { UnityEngine.EventSystems.EventSystem.current.Click(go); Engine.RunFrame(); }
		static SaveSlotElement[] Slots(SaveSlotPanel panel) => panel.content.GetComponentsInChildren<SaveSlotElement>();

		// Clicks a pause menu button that opens the save slot panel, and gives the panel.
		static SaveSlotPanel OpenSlotPanel(string menuButton)
		{
			GameBoot.Click(menuButton);
			Engine.RunFrames(30);
			// Single throws unless exactly one slot panel is visible.
			return UnityEngine.Object.FindObjectsOfType<SaveSlotPanel>().Single(p => p.IsVisible);
		}

		[Fact]
		public void LoadListDeletesASlotAndLoadsAnother()
		{
			GameBoot.ToMainMenu();
			NewCampaign();
			GameManager.State.Credits = 111;
			QuitAndRestart();
			// After the restart, the second campaign takes SavedGame_1.sav as the first free slot.
			NewCampaign();
			GameManager.State.Credits = 222;
			QuitAndRestart();
			Assert.Equal(new[] { "SavedGame_0.sav", "SavedGame_1.sav" }, SaveFiles);

			LoadFromMainMenu("LoadGameButton");
			var panel = UnityEngine.Object.FindObjectOfType<MainMenu>().saveSlotPanel;
			var slots = Slots(panel);
			Assert.Equal(2, slots.Length);
			// The newest save is listed first: delete it, and confirm.
			Click(slots[0].deleteButton.gameObject);
			// The confirm button only exists inside the slot's delete container, so it is found
			// there instead of by a global name lookup.
			Click(slots[0].deleteButtonContainer.transform.Find("ConfirmButton").gameObject);
			Assert.Equal(new[] { "SavedGame_0.sav" }, SaveFiles);
			// It was the last save: Continue goes off; the list is rebuilt with the other one.
			Assert.False(UnityEngine.Object.FindObjectOfType<MainMenu>().continueButton.interactable);
			slots = Slots(panel);
			Assert.Single(slots);

			Click(slots[0].gameObject);
			Click(panel.startButton);
			RunToScene("Base");
			Assert.Equal(111, GameManager.State.Credits);
			Assert.Equal("SavedGame_0.sav", GameManager.Instance.SaveFileName);
		}

		[Fact]
		public void PauseMenuSavesToANewSlotAndLoadsIt()
		{
			GameBoot.ToMainMenu();
			NewCampaign();
			QuitAndRestart();
			GameBoot.Click("ContinueButton");
			RunToScene("Base");

			GameManager.State.Credits = 555;
			GameBoot.Click("MenuButton");
			Engine.RunFrames(30);
			var panel = OpenSlotPanel("saveToFileButton");
			var slots = Slots(panel);
			// Two slots are shown: the new one first, then the existing save.
			Assert.Equal(2, slots.Length);
			// In game a slot has no delete button; the first slot is the new one.
			Assert.All(slots, s => Assert.False(s.deleteButton.gameObject.activeSelf));
			Click(slots[0].gameObject);
			Click(panel.startButton);
			Engine.RunFrames(60);
			Assert.Equal(new[] { "SavedGame_0.sav", "SavedGame_1.sav" }, SaveFiles);
			Assert.Equal("SavedGame_1.sav", GameManager.Instance.SaveFileName);

			GameManager.State.Credits = 1;
			// The load list puts the newest save first, so slots[0] is SavedGame_1 with its 555
			// credits, replacing the 1 set above.
			panel = OpenSlotPanel("loadButton");
			slots = Slots(panel);
			Assert.Equal(2, slots.Length);
			Click(slots[0].gameObject);
			Click(panel.startButton);
			Engine.RunFrames(10);
			RunToScene("Base");
			Assert.Equal(555, GameManager.State.Credits);
			Assert.Equal("SavedGame_1.sav", GameManager.SaveManager.LastUsedSaveFile);
		}

		[Fact]
		public void WithNoNewSlotLeftSavingOverTheFirstSlotAsksFirst()
		{
			GameBoot.ToMainMenu();
			NewCampaign();
			// The cloud is full: copies of the first save take it up to its file limit.
			QuitAndRestart(() =>
			{
				// The loop counts every file in every subfolder, not just .sav files, until the
				// backend's limit is reached. Copies are numbered from 1 so that SavedGame_0.sav
				// is kept.
				for (int i = 1; Directory.GetFiles(Cloud, "*", SearchOption.AllDirectories).Length < SteamCloudSaveBackend.MaxSaveFiles; i++)
					File.Copy(Path.Combine(Cloud, "SavedGame_0.sav"), Path.Combine(Cloud, "SavedGame_" + i + ".sav"));
			});
			GameBoot.Click("ContinueButton");
			RunToScene("Base");

			GameManager.State.Credits = 555;
			GameBoot.Click("MenuButton");
			Engine.RunFrames(30);
			var panel = OpenSlotPanel("saveToFileButton");
			var slots = Slots(panel);
			// One slot per existing file means no new slot is offered.
			Assert.Equal(SaveFiles.Length, slots.Length);
			// The first slot is an existing save: nothing is written until the overwrite is confirmed.
			Click(slots[0].gameObject);
			Click(panel.startButton);
			Engine.RunFrames(60);
			// Counts the files that hold the 555 credits; each call reads every save again.
			Func<int> saved = () => SaveFiles.Count(f => GameManager.SaveManager.ReadSaveData(f, out _).State.Credits == 555);
			Assert.Equal(0, saved());
			Click(CrewUI.Instance.confirmDialog.transform.Find("ConfirmButton").gameObject);
			Engine.RunFrames(60);
			// Exactly one file took the overwrite, and only after the confirmation.
			Assert.Equal(1, saved());
		}

		[Fact]
		public void AppliedSettingsAreKeptAcrossARestartAndUnappliedOnesAreNot()
		{
			GameBoot.ToMainMenu();
			var settings = GameManager.Settings;
			settings.SetValue("Audio/Music", 0.25f);
			settings.SetValue("Game/Show Tutorial Tips", false);
			settings.SetValue("Video/FPSLimit", 0);
			// What the settings panel's Apply does.
			settings.Save();
			// Changed after the last Save, so the restart brings back the default 0.708.
			settings.SetValue("Audio/Sound", 0.1f);
			QuitAndRestart();

			settings = GameManager.Settings;
			Assert.Equal(0.25f, settings.GetValue("Audio/Music"));
			Assert.False(settings.GetBool("Game/Show Tutorial Tips"));
			// No limit is stored as -1.
			Assert.Equal(-1, settings.GetValue("Video/FPSLimit"));
			Assert.Equal(0.708f, settings.GetValue("Audio/Sound"));
			// A setting that was never touched comes back as its default.
			Assert.True(settings.GetBool("Game/Edge Scrolling"));
		}

		[Fact]
		public void BackAtTheStationTheGameIsSavedWithTheShipsMap()
		{
			ConsoleJobTests.ContinueToBase();
			ConsoleJobTests.LaunchToShip();
			string mapName = GameManager.Instance.CurrentShip.Info.MapName;
			// Positions of explored tiles, recorded before leaving so they can be compared with
			// the saved map.
			var explored = GameManager.Instance.MapView.Map.Tiles.Where(t => t.IsExplored).Select(t => t.Position).ToArray();
			Assert.NotEmpty(explored);
			GameManager.State.Credits = 999;
			GameBoot.Click("ReturnToStationButton(Clone)");
			RunToScene("Base");

			// The station autosave, read back as the next load would: the state and the ship's map as it was left.
			var saved = GameManager.SaveManager.ReadSaveData(GameManager.Instance.SaveFileName, out int version);
			Assert.Equal(2, version);
			// Back at the station, the saved state names no current map.
			Assert.Null(saved.State.MapName);
			Assert.Equal(999, saved.State.Credits);
			var map = GameManager.SaveManager.V2Handler.DeserializeMap(saved.Maps[mapName], out Exception error);
			Assert.Null(error);
			Assert.Equal(explored, map.Tiles.Where(t => t.IsExplored).Select(t => t.Position).ToArray());
		}

		[Fact]
		public void SavingDuringAConversationWritesTheLastSafePointAndLoadsBackAboard()
		{
			ConsoleJobTests.ContinueToBase();
			ConsoleJobTests.LaunchToShip();
			ConsoleJobTests.ToMap();
			var start = GameManager.Player.CurrentTile;
			// A move is a safe point: the dialogue state is taken before it.
			int timesAtShip = DialogueLua.GetVariable("TimesAtShip").AsInt;
			// The player must end up on another tile, as the next assertion checks, for the move
			// to count as a safe point.
			ConsoleJobTests.StepAside(() => false);
			Assert.NotEqual(start, GameManager.Player.CurrentTile);
			string mapName = GameManager.Instance.CurrentShip.Info.MapName;
			// Each tile's position and content, used to show that the reloaded map is the one that
			// was left.
			var tiles = GameManager.Instance.MapView.Map.Tiles.Select(t => t.Position + t.ContentTitle).ToArray();

			DialogueLua.SetVariable("TimesAtShip", 42);
			DialogueManager.StartConversation("Governor/Intro");
			Assert.True(DialogueManager.IsConversationActive);
			Assert.True(GameManager.Instance.SaveGame());
			QuitAndRestart();

			GameBoot.Click("ContinueButton");
			RunToScene("Ship");
			// Waits until the player is placed on a tile and the scene transition has ended,
			// within 1200 frames.
			Engine.RunUntil(() => GameManager.Player != null && GameManager.Player.CurrentTile != null && !GameSceneManager.Instance.IsInTransition, 1200);
			Assert.Equal(mapName, GameManager.Instance.CurrentShip.Info.MapName);
			// The value loaded back is the one from before the move, not the 42 set during the
			// conversation.
			Assert.Equal(timesAtShip, DialogueLua.GetVariable("TimesAtShip").AsInt);
			Assert.Equal(tiles, GameManager.Instance.MapView.Map.Tiles.Select(t => t.Position + t.ContentTitle).ToArray());
		}
	}
}
