using System.IO;
using System.Linq;
using Derelicts;
using UnityEngine;
using Xunit;
using static Game.Tests.SaveJobTests;

namespace Game.Tests
{
	public class ConsoleJobTests
	{
		/// <summary>
		/// Sets the key for one frame and clears it on the next, so the game sees a press frame
		/// followed by a release frame instead of a key that stays down.
		/// </summary>
		static void Key(KeyCode key) { Input.SetKey(key, true); Engine.RunFrame(); Input.SetKey(key, false); Engine.RunFrame(); }
		/// <summary>
		/// Puts the text in inputString for a single frame, as if all of it were typed then; a "\n"
		/// inside it acts as Return, which the tests below use to submit lines.
		/// </summary>
		static void Type(string text) { Input.inputString = text; Engine.RunFrame(); }

		/// <summary>
		/// Creates a campaign, restarts, then presses Continue, so the base is reached through the
		/// main menu's Continue on the saved campaign.
		/// </summary>
		internal static void ContinueToBase()
		{
			GameBoot.ToMainMenu();
			NewCampaign();
			QuitAndRestart();
			GameBoot.Click("ContinueButton");
			RunToScene("Base");
		}

		/// <summary>
		/// Searches inactive objects too (the true argument), because a tip that is not showing is
		/// an inactive trigger; SingleOrDefault gives null when no trigger has this event and
		/// throws when two do.
		/// </summary>
		static TutorialBarkTrigger Bark() => Object.FindObjectsOfType<TutorialBarkTrigger>(true).SingleOrDefault(b => b.tutorialEvent == "11_Recharge");
		/// <summary>
		/// Leaves through the pause menu to the main menu and presses Continue, so the base scene
		/// loads again with the current settings and save; the final 60 frames pass before the
		/// caller checks the trigger.
		/// </summary>
		static void BackToBase()
		{
			GameBoot.Click("MenuButton");
			Engine.RunFrames(30);
			GameBoot.Click("mainMenuButton");
			RunToScene("MainMenu");
			GameBoot.Click("ContinueButton");
			RunToScene("Base");
			Engine.RunFrames(60);
		}

		// From the base to a derelict: the starmap, its first destination, Launch.
		internal static void LaunchToShip()
		{
			GameBoot.Click("ShipButton");
			Engine.RunFrames(120);
			// Takes the first DestinationButton that the object search returns; the 120-frame
			// waits before and after give the starmap and then the launch button time to appear.
			UnityEngine.EventSystems.EventSystem.current.Click(Object.FindObjectsOfType<UnityEngine.UI.Button>().First(b => b.name == "DestinationButton").gameObject);
			Engine.RunFrames(120);
			GameBoot.Click("launchButton");
			// Waits up to 3600 frames for the ship's UI manager, a placed player and the end of
			// the scene transition, then runs 300 more frames before anything is done in the ship.
			Engine.RunUntil(() => UIManager.HasInstance && GameManager.Player != null && !GameSceneManager.Instance.IsInTransition, 3600);
			Engine.RunFrames(300);
		}

		internal static void ClickTile(MapTile tile)
		{
			// Puts the mouse at the tile's screen position through the main camera, and
			// SetPointerOver(null) marks the pointer as over no UI object so the press reaches the
			// map; then one frame for the hover, one with the button down and one with it
			// released.
			Input.mousePosition = Camera.main.WorldToScreenPoint(GameManager.Instance.MapView.TileToWorldPosition(tile.Position));
			UnityEngine.EventSystems.EventSystem.current.SetPointerOver(null);
			Engine.RunFrame();
			Input.SetMouseButton(0, true); Engine.RunFrame();
			Input.SetMouseButton(0, false); Engine.RunFrame();
		}

		// The room's scanner button: the ship's map.
		internal static void ToMap()
		{
			GameBoot.Click("RoomUICanvas/ScannerButton");
			// Waits up to 600 frames for the map view with no transition running, then 30 more
			// frames.
			Engine.RunUntil(() => GameSceneManager.Instance.ActiveScene == ActiveScene.Map && !GameSceneManager.Instance.IsInTransition, 600);
			Engine.RunFrames(30);
		}

		// Walks to an empty unpowered tile next to the player, trying each until one is reachable, or until done.
		internal static void StepAside(System.Func<bool> done)
		{
			var start = GameManager.Player.CurrentTile;
			// The candidates are the four orthogonal neighbours that hold no content data and are
			// not powered; a candidate the player cannot reach is skipped when the player has not
			// left the start tile.
			foreach (var tile in GameManager.Instance.MapView.Map.GetNeighborsNonDiagonal(start.Position).Where(t => t.ContentData.Length == 0 && !t.HasStatus(MapTile.StatusFlags.Powered)))
			{
				ClickTile(tile);
				// Because && binds tighter than ||, the wait ends on done() or on the player
				// having left the start tile and stopped moving, with at most 600 frames per tile.
				Engine.RunUntil(() => done() || GameManager.Player.CurrentTile != start && !GameManager.Player.IsMoving, 600);
				// Returns after the first neighbour that works; if none works it returns without
				// error, and the caller's assertions report the failure.
				if (done() || GameManager.Player.CurrentTile != start) return;
			}
		}

		// In the ship with no energy and no cells, each tile walked drains the crew's health: at 1 health, one step ends the game.
		static GameOverPanel StarveCrew()
		{
			ToMap();
			// Energy is set to 0 and up to 99 of each energy cell type are removed, so nothing can
			// pay for the step, and every crew member is left at 1 health.
			GameManager.State.SetEnergy(0, false);
			GameManager.State.Inventory.RemoveItems("Small Energy Cell", 99);
			GameManager.State.Inventory.RemoveItems("Medium Energy Cell", 99);
			foreach (var c in GameManager.State.Characters) c.Health = 1;
			// Kept only for the failure message below.
			var start = GameManager.Player.CurrentTile.Position;
			// The done check is the game-over panel appearing, so the walk stops as soon as the
			// game ends, even if the player never settles on the new tile.
			StepAside(() => Object.FindObjectOfType<GameOverPanel>() != null);
			Engine.RunFrames(60);
			Assert.True(GameManager.Instance.IsGameOver, $"walked {start} -> {GameManager.Player.CurrentTile.Position}, health {string.Join(",", GameManager.State.Characters.Select(c => c.Health))}");
			var panel = Object.FindObjectOfType<GameOverPanel>();
			// The panel must give the energy reason, which is the text Localize returns for
			// UI/GameOverReasonEnergy.
			Assert.Equal(Localize.GetText("UI/GameOverReasonEnergy"), panel.reasonText.text);
			return panel;
		}

		[Fact]
		public void LuaConsoleRunsCommandsThenDeletesTheSaveAndEndsTheGame()
		{
			GameBoot.ToMainMenu();
			NewCampaign();
			// The new campaign has written exactly one save file.
			Assert.Single(SaveFiles);

			Key(KeyCode.F8);
			Assert.True(LuaConsole.Instance.IsVisible);
			var panel = Object.FindObjectOfType<LuaConsolePanelScript>();
			// Backspace erases, Return ends the edit and runs the line.
			Type("1+23");
			Key(KeyCode.Backspace);
			Key(KeyCode.Return);
			// Worked through: "1+23" with its last character erased runs as 1+2, so the log echoes
			// the command after a green "> " prompt, then prints 3, and the input field is
			// emptied.
			Assert.Equal("<color=#20f020>> 1+2</color>\n3\n", panel.scrollViewText.text);
			Assert.Equal("", panel.inputField.text);
			// Up recalls the last command; submitting runs it again.
			Key(KeyCode.UpArrow);
			Assert.Equal("1+2", panel.inputField.text);
			// A statement is not an expression: Lua logs the error and the console shows no value.
			Type("\n");
			// A line typed with its "\n" is submitted in the same frame.
			Type("x = 1\n");
			Assert.EndsWith("> x = 1</color>\n(no return value)\n", panel.scrollViewText.text);

			// The dialogue scripts' functions: deleting the current save, then the ending.
			Type("DeleteCurrentSave()\n");
			// The save is gone from disk, and the game no longer names a current save file.
			Assert.Empty(SaveFiles);
			Assert.Null(GameManager.Instance.SaveFileName);
			Type("StartEndingSequence()\n");
			RunToScene("EndGame");
			var credits = Object.FindObjectOfType<EndGameSequence>().creditsPanel;
			// Waits up to 3600 frames for the credits panel to become active.
			Engine.RunUntil(() => credits.gameObject.activeInHierarchy, 3600);
			Engine.RunFrames(30);
			Assert.All(credits.GetComponentsInParent<CanvasGroup>(), g => Assert.True(g.alpha > 0));   // shown
			Assert.NotEmpty(credits.textField.text);
			GameBoot.Click("backButton");
			RunToScene("MainMenu");
			// GetAchievement returns whether the read worked and puts the flag in its out
			// argument, and both must be true.
			Assert.True(Steamworks.SteamUserStats.GetAchievement("ACH_FINISH_GAME", out bool finished) && finished);
			// With the save deleted, Continue is disabled.
			Assert.False(Object.FindObjectOfType<MainMenu>().continueButton.interactable);
		}

		[Fact]
		public void BugReportFromThePauseMenuIsSent()
		{
			ContinueToBase();
			var sent = new System.Collections.Generic.List<string>();
			// Counts only log messages that are exactly "*** sent"; the test takes one such
			// message as proof that the report went out.
			Application.logMessageReceived += (text, stack, type) => { if (text == "*** sent") sent.Add(text); };
			GameBoot.Click("MenuButton");
			Engine.RunFrames(30);
			GameBoot.Click("bugReportButton");
			Engine.RunFrames(5);
			var panel = Object.FindObjectOfType<PauseMenu>().bugReportPanel;
			Assert.True(panel.IsVisible);
			// An alpha of 1 on the parent canvas group means the panel has fully faded in within
			// the 5 frames.
			Assert.Equal(1, panel.transform.parent.GetComponent<CanvasGroup>().alpha);
			Assert.Equal(Localize.GetText("BugReport/InfoText"), panel.infoText.text);

			panel.descriptionField.text = "The shop ate my credits";
			GameBoot.Click("sendButton");
			Engine.RunFrames(5);
			Assert.Single(sent);
			Assert.False(panel.IsVisible);
			// Sending both hides the panel and deactivates its parent object.
			Assert.False(panel.transform.parent.gameObject.activeSelf);
			Engine.RunFrames(30);
			Assert.False(Object.FindObjectOfType<PauseMenu>().settingsPanel.gameObject.activeSelf);   // never opened, so not faded in
			// The sent report can be read: its description, the game's log and the save.
			var dir = Directory.GetDirectories(Path.Combine(Application.persistentDataPath, "UserReports")).Single();
			Assert.Contains("Summary: The shop ate my credits", File.ReadAllText(Path.Combine(dir, "report.txt")));
			// The game's log that is saved with the report includes the screenshot step.
			Assert.Contains("*** take screenshot", File.ReadAllText(Path.Combine(dir, "output_log.txt")));
			// A copy of the current save, under the same file name, is in the report folder.
			Assert.True(File.Exists(Path.Combine(dir, Path.GetFileName(GameManager.Instance.SaveFileName))));
		}

		[Fact]
		public void RechargeTutorialShowsOnceAndOnlyWithTipsOn()
		{
			GameBoot.ToMainMenu();
			NewCampaign();
			// Energy is set to half the maximum and tips are turned off and saved before the
			// restart; with tips off, the bark must stay inactive in the reloaded base.
			GameManager.State.SetEnergy(GameManager.State.MaxEnergy / 2, false);
			GameManager.Settings.SetValue("Game/Show Tutorial Tips", false);
			GameManager.Settings.Save();
			QuitAndRestart();
			GameBoot.Click("ContinueButton");
			RunToScene("Base");
			Engine.RunFrames(60);
			Assert.False(Bark().gameObject.activeSelf);

			GameManager.Settings.SetValue("Game/Show Tutorial Tips", true);
			GameManager.Settings.Save();
			BackToBase();
			var bark = Bark();
			Assert.True(bark.gameObject.activeSelf);
			// The speech bubble shows the localized tip in upper case.
			Assert.Equal(Localize.GetText("Tutorial/11_Recharge", Localize.TextTable.TutorialTips).ToUpper(), 
				bark.GetComponentInChildren<TMPSpeechBubble>().transform.Find("Layout/Frame/Text").GetComponent<TMPro.TextMeshProUGUI>().text);
			GameBoot.Click("DismissButton");
			Engine.RunFrames(60);
			// Unity's == counts a destroyed object as null, so this checks that Dismiss destroyed
			// the trigger.
			Assert.True(bark == null);

			// Shown once: the flag is kept in the save.
			BackToBase();
			// After another reload the trigger exists again but stays inactive.
			Assert.False(Bark().gameObject.activeSelf);
		}

		[Fact]
		public void GameOverReloadsTheSaveAndQuittingAfterItDoesNotSave()
		{
			ContinueToBase();
			LaunchToShip();
			var panel = StarveCrew();
			// Outside hardcore mode, the game-over panel offers Load.
			Assert.True(panel.loadButton.activeSelf);
			GameBoot.Click("LoadButton");
			RunToScene("Base");
			Assert.False(GameManager.Instance.IsGameOver);
			// The reloaded save dates from before the starving, so every character has more than 1
			// health again.
			Assert.All(GameManager.State.Characters, c => Assert.True(c.Health > 1));

			LaunchToShip();
			StarveCrew();
			// The save is read before Quit and compared byte for byte after it: quitting from game
			// over must not rewrite it.
			byte[] saved = File.ReadAllBytes(Path.Combine(Cloud, "SavedGame_0.sav"));
			GameBoot.Click("QuitButton");
			Assert.True(Application.QuitRequested);
			Assert.Equal(saved, File.ReadAllBytes(Path.Combine(Cloud, "SavedGame_0.sav")));
		}

		[Fact]
		public void GameOverReloadOfADamagedSaveRestartsAtTheMainMenu()
		{
			ContinueToBase();
			LaunchToShip();
			StarveCrew();
			// The save's contents are replaced with plain text, so Load cannot read it and the
			// game goes back through the loading scene to the main menu.
			File.WriteAllText(Path.Combine(Cloud, "SavedGame_0.sav"), "not a save");
			GameBoot.Click("LoadButton");
			RunToScene("LoadingScene");
			RunToScene("MainMenu");
			Assert.False(Object.FindObjectOfType<MainMenu>().continueButton.interactable);
		}

		[Fact]
		public void HardcoreGameOverDeletesTheSaveAndRestartsAtTheMainMenu()
		{
			GameBoot.ToMainMenu();
			NewCampaign(SaveMode.Hardcore);
			QuitAndRestart();
			GameBoot.Click("ContinueButton");
			RunToScene("Base");
			Assert.Equal(SaveMode.Hardcore, GameManager.SaveManager.SaveMode);
			LaunchToShip();

			var panel = StarveCrew();
			// In hardcore mode, game over deletes the save, clears the last-used save file, hides
			// Load and unlocks the hardcore achievement.
			Assert.Empty(SaveFiles);
			Assert.Null(GameManager.SaveManager.LastUsedSaveFile);
			Assert.False(panel.loadButton.activeSelf);
			Assert.True(Steamworks.SteamUserStats.GetAchievement("ACH_CREW_KILLED_HARDCORE", out bool achieved) && achieved);

			GameBoot.Click("RestartButton");
			RunToScene("LoadingScene");
			RunToScene("MainMenu");
			var menu = Object.FindObjectOfType<MainMenu>();
			Assert.False(menu.continueButton.interactable);
			// With no save left, neither Continue nor Load is offered.
			Assert.False(menu.loadGameButton.interactable);
		}

		[Fact]
		public void AScriptErrorInCombatOpensTheBugReportByItself()
		{
			// Boots the combat test scene directly instead of the main menu: a new temporary
			// persistent folder, the host's scenes registered, and the two unit templates to fight
			// with.
			Engine.Reset();
			Engine.RethrowExceptions = false;
			Application.persistentDataPath = Path.Combine(Path.GetTempPath(), "game-tests-" + System.Guid.NewGuid().ToString("N"));
			Host.Scenes.Register();
			Host.Scenes.CombatTestUnits = new[] { "UnitTemplates/Combat/Combat Test Merc", "UnitTemplates/Enemies/Scrapper Drone" };
			UnityEngine.SceneManagement.SceneManager.LoadScene(Host.Scenes.CombatTestScene);
			// Waits up to 1500 frames for active combat, on a player unit's turn, with End Turn
			// clickable.
			Engine.RunUntil(() => CombatManager.HasInstance && CombatManager.Instance.IsCombatActive
				&& CombatManager.Instance.GetCurrentUnit()?.Team == CombatTeam.Player && CombatUIManager.Instance.EndTurnButton.interactable, 1500);
			Engine.RunFrames(60);
			var report = UIManager.Instance.pauseMenu.bugReportPanel;
			Assert.False(report.IsVisible);

			// A script's listener that fails: the game logs it and opens the bug report, saying a bug happened.
			Key(KeyCode.F8);
			// The registered listener raises a Lua error every time a turn ends.
			Type("Events.AddListener(Events.TurnEnded, function() error('boom') end)\n");
			Key(KeyCode.F8);
			// Ending the turn fires TurnEnded, and with it the failing listener.
			UnityEngine.EventSystems.EventSystem.current.Click(CombatUIManager.Instance.EndTurnButton.gameObject);
			Engine.RunUntil(() => report.IsVisible, 600);
			Assert.True(report.IsVisible);
			Assert.StartsWith(Localize.GetText("BugReport/BugHappened"), report.infoText.text);
			GameBoot.Click("cancelButton");
			// Cancel hides the panel at once, before any frame runs.
			Assert.False(report.IsVisible);
		}
	}
}
