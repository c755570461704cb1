/*
 * Boots the game to the main menu and checks that the active scene, the database, the game state
 * with its configured starting credits, and a menu object all exist.
 */
using Derelicts;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace Game.Tests
{
	public class StartupTests
	{
		[Fact]
		public void SplashLoadsTheManagersAndReachesTheMainMenu()
		{
			GameBoot.ToMainMenu();

			Assert.Equal("MainMenu", SceneManager.GetActiveScene().name);
			Assert.True(Database.HasInstance());
			Assert.NotNull(GameManager.State);
			Assert.Equal(GameManager.Config.initialCredits, GameManager.State.Credits);
			Assert.NotNull(Object.FindObjectOfType<MainMenu>());
		}
	}
}
