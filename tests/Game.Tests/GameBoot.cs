using System;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using Derelicts;
using PixelCrushers.DialogueSystem;
using Object = UnityEngine.Object;

namespace Game.Tests
{
	/// <summary>Starts the game as the host does (its scene builders, the first scene, frames) and acts as the player.</summary>
	public static class GameBoot
	{
		public static string ToMainMenu()
		{
			Engine.Reset();
			Engine.RethrowExceptions = false;
			string persistent = Path.Combine(Path.GetTempPath(), "game-tests-" + Guid.NewGuid().ToString("N"));
			Application.persistentDataPath = persistent;
			Application.streamingAssetsPath = null;
			// A fresh process has no database yet; the game loads it only when none is there.
			DatabaseManager.Load(true);
			Host.Scenes.Register();
			SceneManager.LoadScene(0);
			Engine.RunUntil(() => SceneManager.GetActiveScene().name == "MainMenu", 3600);
			Engine.RunFrames(60);
			return persistent;
		}

		/// <summary>New campaign with the randomized crew, the first save slot, and the governor's intro played to its end.</summary>
		public static void NewCampaignToBase(bool hardcore = false)
		{
			ToMainMenu();
			Click("CampaignButton");
			Engine.RunFrames(30);
			if (hardcore) Click("HardcoreToggle");
			Click("StartButton");
			Engine.RunFrames(120);
			Click("startButton");
			Engine.RunUntil(() => DialogueManager.IsConversationActive, 1200);
			Engine.RunFrames(60);
			Click("Conversation Area");
			Engine.RunFrames(60);
			Click("Response 1");
			Engine.RunFrames(200);
			Click("Conversation Area");
			Engine.RunUntil(() => BaseUIManager.Instance.State == BaseUIManager.UIState.Base, 1200);
			Engine.RunFrames(30);
		}

		/// <summary>Clicks the active object with this name (or path ending), as the player's mouse would, then runs a frame.</summary>
		public static void Click(string name)
		{
			var go = GameObject.Find(name) ?? Object.FindObjectsOfType<Transform>()
				.FirstOrDefault(t => t.name == name && t.gameObject.activeInHierarchy)?.gameObject;
			if (go == null) throw new ArgumentException("no active object named " + name);
			EventSystem.current.Click(go);
			Engine.RunFrame();
		}
	}
}
