using System;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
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
			Derelicts.DatabaseManager.Load(true);
			Host.Scenes.Register();
			SceneManager.LoadScene(0);
			Engine.RunUntil(() => SceneManager.GetActiveScene().name == "MainMenu", 3600);
			Engine.RunFrames(60);
			return persistent;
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
