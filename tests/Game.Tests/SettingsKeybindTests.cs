/*
 * Tests the main menu's settings panel through clicks and key presses. The first test rebinds
 * Input/Left on the Input tab and checks that Escape cancels listening, that a new key shows at
 * once but reaches PlayerPrefs only on Apply, and that InControl's MoveLeft action then follows
 * the new key. The second test sends a bug report from the settings and checks that the settings
 * panel comes back. Click and Press step frames in the same way as the helpers in ConsoleJobTests.
 */
using System.Linq;
using Derelicts;
using InControl;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace Game.Tests
{
	/// <summary>Rebinding a key from the settings' Input tab, as the player does.</summary>
	public class SettingsKeybindTests
	{
		static void Click(GameObject go)
		{
			UnityEngine.EventSystems.EventSystem.current.Click(go);
			Engine.RunFrame();
		}

		static void Press(KeyCode key)
		{
			Input.SetKey(key, true);
			Engine.RunFrame();
			Input.SetKey(key, false);
			Engine.RunFrame();
		}

		[Fact]
		public void AKeyChosenInTheInputTabMovesTheActionAndIsSavedOnApply()
		{
			GameBoot.ToMainMenu();
			GameBoot.Click("SettingsButton");
			Engine.RunFrames(60);
			var panel = GameSettingsPanel.ActivePanel;
			Click(panel.tabs[3].gameObject);   // Input
			Engine.RunFrames(5);

			var left = Object.FindObjectsOfType<SettingsKeybind>().Single(k => k.SettingName == "Input/Left");
			string before = left.bindingText.text;
			// The binding label starts out with the default keys.
			Assert.NotEqual("", before);

			// Escape while listening keeps the old keys and leaves the panel open.
			Click(left.button.gameObject);
			// Clicking the binding's button starts listening for a key.
			Assert.True(left.IsListening);
			Press(KeyCode.Escape);
			Assert.False(left.IsListening);
			Assert.Equal(before, left.bindingText.text);
			Assert.True(panel.IsVisible);

			Click(left.button.gameObject);
			Press(KeyCode.J);
			Assert.Contains("J", left.bindingText.text);
			Assert.True(GameManager.Settings.HasUnsavedChanges);
			Assert.DoesNotContain("Key:J", PlayerPrefs.GetString("Input/DefaultSet", ""));   // stored only on apply

			Click(panel.applyButton);
			// After Apply, the default input set saved in PlayerPrefs includes J.
			Assert.Contains("Key:J", PlayerPrefs.GetString("Input/DefaultSet", ""));
			// J is held without running a frame, and MoveLeft already reads as pressed; the key is
			// released afterwards so it does not stay down.
			Input.SetKey(KeyCode.J, true);
			Assert.True(InputManager.Actions.MoveLeft.IsPressed);
			Input.SetKey(KeyCode.J, false);
		}

		[Fact]
		public void ReportABugInTheMainMenusSettingsSendsAReportAndReturnsToTheSettings()
		{
			GameBoot.ToMainMenu();
			GameBoot.Click("SettingsButton");
			Engine.RunFrames(60);
			var panel = GameSettingsPanel.ActivePanel;
			Click(panel.bugReportButton);
			Assert.True(panel.bugReportPanel.IsVisible);

			panel.bugReportPanel.descriptionField.text = "The music never stops";
			Click(panel.bugReportPanel.sendButton.gameObject);
			Engine.RunFrames(30);
			// The new persistent folder holds exactly one report folder, the one just sent.
			var dir = System.IO.Directory.GetDirectories(System.IO.Path.Combine(Application.persistentDataPath, "UserReports")).Single();
			Assert.Contains("Summary: The music never stops", System.IO.File.ReadAllText(System.IO.Path.Combine(dir, "report.txt")));
			Assert.True(panel.gameObject.activeSelf && panel.IsVisible);   // opened by hand from the shown panel: it fades back
		}
	}
}
