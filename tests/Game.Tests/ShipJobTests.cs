/*
 * Plays the derelict-ship side of the game end to end. Most tests boot a new campaign to the base
 * with GameBoot, fly with Launch or Fly, switch to the map with ToMap, then act by clicking tiles
 * and buttons or by teleporting the player. Settled is the shared wait condition for the game
 * being ready for the next input, and every wait is capped by a frame count so a stuck game fails
 * instead of hanging. Some tests call the generators directly (EnemySpawnGenerator,
 * StarmapGenerator, GridShipGenerator) and then check the map the game builds.
 */
using System.IO;
using System.Linq;
using Derelicts;
using PixelCrushers.DialogueSystem;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

namespace Game.Tests
{
	/// <summary>The ship jobs, reached as the player does: a new campaign, the star map, then the derelict's map and rooms.</summary>
	public class ShipJobTests
	{
		/// <summary>
		/// Ready for input: no scene transition, a player that is standing, and no open
		/// conversation.
		/// </summary>
		static bool Settled => !GameSceneManager.Instance.IsInTransition && GameManager.Player != null
			&& GameManager.Player.PlayerState == ExplorationState.Standing && !DialogueManager.IsConversationActive;

		/// <summary>Opens the star map, picks a destination and launches.</summary>
		static void Fly(int shipIndex)
		{
			GameBoot.Click("ShipButton");
			Engine.RunFrames(150);   // the new ships' buttons appear one after another
			var screen = Object.FindObjectOfType<StarmapScreen>();
			// GetComponentsInChildren lists buttons in hierarchy order, which is what shipIndex
			// counts in; an index past the last button throws.
			var destinations = screen.GetComponentsInChildren<Button>().Where(b => b.name == "DestinationButton").ToArray();
			EventSystem.current.Click(destinations[shipIndex].gameObject);
			Engine.RunFrames(120);
			GameBoot.Click("launchButton");
		}

		/// <summary>Flies to a ship on a first visit and waits for the landing's room.</summary>
		static void Launch(int shipIndex = 0)
		{
			Fly(shipIndex);
			// Waits up to 3000 frames for the Ship scene in room view with everything settled.
			Engine.RunUntil(() => SceneManager.GetActiveScene().name == "Ship" && GameSceneManager.Instance.ActiveScene == ActiveScene.Room && Settled, 3000);
		}

		static void ToMap()
		{
			GameBoot.Click("RoomUICanvas/ScannerButton");
			// Unlike ConsoleJobTests.ToMap, this waits for Settled, which also covers the player
			// and any conversation.
			Engine.RunUntil(() => GameSceneManager.Instance.ActiveScene == ActiveScene.Map && Settled, 600);
		}

		static void WalkTo(MapTile tile)
		{
			ConsoleJobTests.ClickTile(tile);
			// Waits up to 1200 frames until the player is on the tile, not moving and out of any
			// transition, then 30 more frames.
			Engine.RunUntil(() => GameManager.Player.CurrentTile == tile && !GameManager.Player.IsMoving && !GameSceneManager.Instance.IsInTransition, 1200);
			Engine.RunFrames(30);
		}

		static Map CurrentMap => GameManager.Instance.MapView.Map;

		/// <summary>
		/// The first orthogonal neighbour that is empty and not locked; First throws if there is
		/// none.
		/// </summary>
		static MapTile FreeNeighbor(MapTile tile) => CurrentMap.GetNeighborsNonDiagonal(tile.Position)
			.First(t => t.ContentData.Length == 0 && !t.HasStatus(MapTile.StatusFlags.Locked));

		[Fact]
		public void StarmapLaunchRefillsTheEnergyForCreditsAndFliesToTheChosenShip()
		{
			GameBoot.NewCampaignToBase();
			Assert.Equal(2, GameManager.State.Starmap.Count);   // the first tier: one level-1 and one level-2 ship
			Assert.All(GameManager.State.Starmap, s => Assert.StartsWith("ShipNames/Level" + s.ShipParameters.ShipLevel + "/", s.ShipName));
			// 300 energy below the maximum.
			GameManager.State.SetEnergy(GameManager.State.MaxEnergy - 300);
			int refillCost = GameManager.State.GetEnergyRefillCost(out int refill), credits = GameManager.State.Credits;
			Assert.Equal(250, refill);   // 500 credits at 2 per point buy 250 of the 300 missing

			Launch(1);   // the refill box starts ticked

			var chosen = GameManager.State.Starmap[1];
			Assert.Same(chosen, GameManager.Instance.CurrentShip.Info);
			// Worked through: 300 were missing and the refill bought 250, so the ship is reached
			// 50 short of the maximum.
			Assert.Equal(GameManager.State.MaxEnergy - 50, GameManager.State.Energy);
			Assert.Equal(0, GameManager.State.Credits);
			// The refill cost every credit held before launch, leaving 0.
			Assert.Equal(credits, refillCost);
			Assert.Equal(1, GameManager.State.LastVisitedStarmapIndex);
			Assert.Equal(1, chosen.VisitCount);
			Assert.Equal(chosen.MapName, GameManager.State.MapName);
		}

		[Fact]
		public void ShipGenerationBuildsTheGridFromPiecesWithLandingsSpawnsLootTrapAndHazard()
		{
			GameBoot.NewCampaignToBase();
			Launch();

			var map = CurrentMap;
			var info = GameManager.Instance.CurrentShip.Info;
			// 7 pieces of 4 by 4 tiles each give 112 tiles.
			Assert.Equal(112, map.Tiles.Count);   // seven grid squares of 4x4 pieces
			// Every open tile carries exactly one tag.
			Assert.All(map.Tiles.Where(t => !t.HasStatus(MapTile.StatusFlags.Locked)), t => Assert.Single(t.Tags));
			Assert.Equal(2, map.LandingTiles.Count);
			// On a first visit only one of the two landings is unlocked, and the player starts on
			// it.
			Assert.Single(map.GetUnlockedLandingTiles());
			Assert.Equal(map.GetUnlockedLandingTiles()[0], GameManager.Player.CurrentTile);
			Assert.Equal(new[] { "landing" }, map.LandingTiles[0].Tags);
			var spawns = map.Tiles.Select(t => t.GetContentData<EnemySpawnData>()).Where(d => d != null).ToList();
			Assert.Equal(4, spawns.Count);   // 7 pieces at density 0.5
			Assert.All(spawns, d => Assert.All(d.UnitTemplatePaths, p => Assert.EndsWith("/Scrapper Drone.prefab", p)));
			Assert.Single(map.Tiles, t => t.GetContentData<TrapTileData>() != null);
			Assert.Contains(map.Tiles, t => t.ContentTitle == "Loot");
			Assert.Contains(map.Tiles, t => t.GetContentData<DebrisTileData>() != null);
			// Between one and three tiles are flagged as radiation.
			Assert.InRange(map.Tiles.Count(t => t.HasStatus(MapTile.StatusFlags.Radiation)), 1, 3);
			Assert.NotNull(GameManager.SaveManager.LoadMap(info.MapName));   // saved at once, so a revisit loads it
		}

		[Fact]
		public void MapMovementWalksForEnergyScansAndDrainsTheCrewToGameOverWithoutEnergy()
		{
			GameBoot.NewCampaignToBase();
			Launch();
			ToMap();
			var start = GameManager.Player.CurrentTile;
			var next = FreeNeighbor(start);
			int energy = GameManager.State.Energy, time = GameManager.State.Time;

			// The mouse is placed over the neighbour, with no UI under the pointer, so that its
			// cost popup shows.
			Input.mousePosition = Camera.main.WorldToScreenPoint(GameManager.Instance.MapView.TileToWorldPosition(next.Position));
			EventSystem.current.SetPointerOver(null);
			Engine.RunFrames(2);   // the path's cost pops up over the pointed tile
			Assert.NotEmpty(UIManager.Instance.energyUsagePopUp.transform.GetChild(0).GetComponent<TMPro.TextMeshProUGUI>().text);
			WalkTo(next);
			Assert.Equal(next.Position, GameManager.State.MapPosition);
			// One step costs the move energy and advances time by one player turn's ticks.
			Assert.Equal(energy - GameManager.State.GetMoveEnergyCost(), GameManager.State.Energy);
			Assert.Equal(time + GameManager.Config.ticksPerPlayerTurn, GameManager.State.Time);
			Engine.RunSeconds(1);
			// After a second, the top display reads current/max, for example "480/500".
			Assert.Equal(GameManager.State.Energy + "/" + GameManager.State.MaxEnergy, UIManager.Instance.topEnergyDisplay.GetComponentInChildren<TMPro.TextMeshProUGUI>().text);

			energy = GameManager.State.Energy;
			// Taken before the scan: its cost and how many tiles were already scanned.
			int scanCost = GameManager.State.GetScanEnergyCost(), scannedBefore = CurrentMap.Tiles.Count(t => t.Coverage == TileCoverage.Scanned);
			GameBoot.Click("ScanButton");
			Engine.RunSeconds(1.5f);   // the scan spreads one ring at a time
			Assert.Equal(energy - scanCost, GameManager.State.Energy);
			Assert.True(CurrentMap.Tiles.Count(t => t.Coverage == TileCoverage.Scanned) > scannedBefore);
			// Every neighbour of the player's tile is scanned afterwards.
			Assert.All(CurrentMap.GetNeighbors(next), t => Assert.Equal(TileCoverage.Scanned, t.Coverage));

			energy = GameManager.State.Energy;   // a focused scan picks one tile in range and costs the scan times the powered multiplier
			GameBoot.Click("FocusedScanButton");
			Assert.True(UIManager.TilePicker.IsActive);
			// The focused scan's target is the start tile, one step away.
			ConsoleJobTests.ClickTile(start);
			Engine.RunFrames(10);
			Assert.False(UIManager.TilePicker.IsActive);
			Assert.Equal(energy - scanCost * GameManager.Config.poweredScanEnergyCostMultiplier, GameManager.State.Energy);

			// At zero energy a move first burns the energy cells; without cells it drains the crew's health.
			GameManager.State.SetEnergy(0);
			// At zero energy the step consumes every small cell and leaves some energy.
			WalkTo(start);
			Assert.Equal(0, GameManager.State.Inventory.GetItemCount("Small Energy Cell"));
			Assert.True(GameManager.State.Energy > 0);
			// Empties the medium cell's slot so that no cell is left to burn.
			GameManager.State.Inventory.SetItem(GameManager.State.Inventory.FindIndex("Medium Energy Cell"), null);
			GameManager.State.SetEnergy(0);
			foreach (var c in GameManager.State.Characters) c.Health = 1;
			WalkTo(next);
			// At 1 health, the draining step takes every character to 0 or below and ends the game
			// with the energy reason.
			Assert.All(GameManager.State.Characters, c => Assert.True(c.Health <= 0));
			Assert.True(GameManager.Instance.IsGameOver);
			Assert.True(Object.FindObjectOfType<GameOverPanel>().OutOfEnergy);
		}

		[Fact]
		public void DebrisAsksBeforeTheStepCancelStaysAndOkPaysItsEnergyAndClearsIt()
		{
			GameBoot.NewCampaignToBase();
			Launch();
			ToMap();
			var debris = CurrentMap.Tiles.First(t => t.GetContentData<DebrisTileData>() != null);
			var before = FreeNeighbor(debris);
			// Starts beside the debris so that one click leads straight onto it.
			GameManager.Player.Teleport(before);
			Engine.RunUntil(() => GameManager.Player.CurrentTile == before && Settled, 600);
			var dialog = CrewUI.Instance.confirmDialog;

			ConsoleJobTests.ClickTile(debris);
			// Clicking debris opens the confirm dialog before any step is taken; RunUntil returns
			// whether its condition came true within the frame limit.
			Assert.True(Engine.RunUntil(() => dialog.gameObject.activeInHierarchy, 600));
			GameBoot.Click("cancelButton");
			Assert.True(Engine.RunUntil(() => Settled, 600));
			Assert.Same(before, GameManager.Player.CurrentTile);

			int energy = GameManager.State.Energy;
			ConsoleJobTests.ClickTile(debris);
			Assert.True(Engine.RunUntil(() => dialog.gameObject.activeInHierarchy, 600));
			GameBoot.Click("ConfirmButton");
			Engine.RunUntil(() => GameManager.Player.CurrentTile == debris && !GameManager.Player.IsMoving, 1200);
			Assert.Null(debris.GetContentData<DebrisTileData>());
			// Crossing debris costs more than an ordinary move.
			Assert.True(GameManager.State.Energy < energy - GameManager.State.GetMoveEnergyCost());
			Assert.True(DialogueHelpers.RollItem("AnyJunk", 1).IsJunk);   // the junk that cleared debris leaves to search
		}

		/// <summary>Puts the crew on a tile as the game's teleport does and waits for the room it opens.</summary>
		static void TeleportInto(MapTile tile)
		{
			// Waits up to 1200 frames for the player to be on the tile, in room view and settled,
			// then 30 more frames.
			GameManager.Player.Teleport(tile);
			Engine.RunUntil(() => GameManager.Player.CurrentTile == tile && GameSceneManager.Instance.ActiveScene == ActiveScene.Room && Settled, 1200);
			Engine.RunFrames(30);
		}

		[Fact]
		public void RoomLootIsSearchedAndTakenAndAnEnergyCellActionRefillsEnergy()
		{
			GameBoot.NewCampaignToBase();
			Launch();
			ToMap();
			var lootTile = CurrentMap.Tiles.First(t => t.ContentTitle == "Loot");
			int itemsBefore = GameManager.State.Inventory.GetItemCount();

			TeleportInto(lootTile);
			// The loot button is a prefab instance, hence the "(Clone)" in its name.
			GameBoot.Click("LootButton(Clone)");
			Engine.RunSeconds(1.5f);
			var spawn = lootTile.GetContents<LootSpawn>();
			int rolled = spawn.NumItems;
			Assert.InRange(rolled, 1, 2);   // GenericShipLoot: one or two drops from ShipSalvage
			// The first slot in the loot panel that holds an item.
			var slot = Object.FindObjectOfType<LootPanel>().GetComponentsInChildren<InventoryPanelSlotView>().First(v => v.Item != null);
			EventSystem.current.Click(slot.gameObject);   // one item by a click
			Engine.RunFrames(30);
			Assert.Equal(itemsBefore + 1, GameManager.State.Inventory.GetItemCount());
			// Take All is clicked only when more than one item was rolled.
			if (rolled > 1) GameBoot.Click("TakeAllButton");
			Engine.RunFrames(30);
			Assert.True(spawn.IsCleared);
			Assert.Equal(itemsBefore + rolled, GameManager.State.Inventory.GetItemCount());

			GameManager.State.SetEnergy(500);
			int cells = GameManager.State.Inventory.GetItemCount("Small Energy Cell");
			// The first entry of the actions menu is the one that spends a small energy cell.
			var cellAction = Object.FindObjectsOfType<ActionsMenuElement>().First(e => e.transform.GetSiblingIndex() == 0);
			EventSystem.current.Click(cellAction.button.gameObject);
			Engine.RunFrames(30);
			Assert.Equal(cells - 1, GameManager.State.Inventory.GetItemCount("Small Energy Cell"));
			// One small cell is used and energy rises above 500.
			Assert.True(GameManager.State.Energy > 500);
		}

		[Fact]
		public void TakeAllFillsTheLastFreeSlotWithLootLeftBehindAnEmptiedSlot()
		{
			GameBoot.NewCampaignToBase();
			Launch();
			ToMap();
			var lootTile = CurrentMap.Tiles.First(t => t.ContentTitle == "Loot");
			TeleportInto(lootTile);
			var spawn = lootTile.GetContents<LootSpawn>();
			while (spawn.NumItems < 2) spawn.Items.Add(InventoryItem.CreateItemNamed("Small Energy Cell"));
			var inventory = GameManager.State.Inventory;
			while (inventory.GetAvailableSpace() > 2) inventory.AddItem(InventoryItem.CreateItemNamed("Small Energy Cell"));

			GameBoot.Click("LootButton(Clone)");
			Engine.RunSeconds(1.5f);
			var slot = Object.FindObjectOfType<LootPanel>().GetComponentsInChildren<InventoryPanelSlotView>().First(v => v.Item != null);
			EventSystem.current.Click(slot.gameObject);   // the first slot is emptied, one free slot is left
			Engine.RunFrames(30);
			GameBoot.Click("TakeAllButton");
			Engine.RunFrames(30);
			Assert.True(spawn.IsCleared);
			// Take All fills the one free slot that is left, and the spawn counts as cleared.
			Assert.Equal(0, inventory.GetAvailableSpace());
		}

		[Fact]
		public void ARadiationRoomOpensWithItsHazardIcon()
		{
			GameBoot.NewCampaignToBase();
			Launch();
			ToMap();
			var tile = CurrentMap.Tiles.First(t => t.HasStatus(MapTile.StatusFlags.Radiation));
			GameManager.Player.Teleport(tile);
			Engine.RunUntil(() => GameManager.Player.CurrentTile == tile && Settled, 600);
			ConsoleJobTests.ClickTile(tile);   // a click on the crew's own tile enters its room
			Assert.True(Engine.RunUntil(() => GameSceneManager.Instance.ActiveScene == ActiveScene.Room && Settled, 600));
			var icon = UIManager.Instance.hazardIcons[0];
			Assert.True(icon.gameObject.activeSelf && icon.GetComponentInParent<Canvas>().enabled);   // drawn in the room view
		}

		/// <summary>Clicks through the open conversation: continues lines and takes the first response, until it ends.</summary>
		static void PlayConversation()
		{
			// At most 20 clicks, 60 frames apart: Response 1 when it is shown, otherwise the
			// conversation area to go on.
			for (int i = 0; i < 20 && DialogueManager.IsConversationActive; i++)
			{
				var response = GameObject.Find("Response 1");
				GameBoot.Click(response != null ? "Response 1" : "Conversation Area");
				Engine.RunFrames(60);
			}
		}

		[Fact]
		public void TrapIsSpottedOnEntryAndItsConversationDisarmsOrTriggersIt()
		{
			GameBoot.NewCampaignToBase();
			Launch();
			ToMap();
			// Exactly one trap on the ship.
			var trapTile = CurrentMap.Tiles.Single(t => t.GetContentData<TrapTileData>() != null);
			var trap = Database.Instance.GetEntry<Trap>(trapTile.GetContentData<TrapTileData>().TrapId);
			var health = GameManager.State.Characters.Select(c => c.Health).ToArray();

			GameManager.Player.Teleport(trapTile);
			Engine.RunUntil(() => DialogueManager.IsConversationActive, 1200);
			Assert.True(trapTile.GetContentData<TrapTileData>().HasBeenSpotted);
			Assert.Contains(DialogueManager.LastConversationStarted, new[] { trap.DisarmConversationTitle, trap.TriggerConversationTitle });
			// Which conversation opened tells whether the trap was spotted in time to try
			// disarming it.
			bool spotted = DialogueManager.LastConversationStarted == trap.DisarmConversationTitle;
			PlayConversation();
			Engine.RunSeconds(3);

			// The trap data is expected gone only when the disarm conversation ran and TryDisarm
			// with Tech succeeds; otherwise every character has lost the trap's damage.
			bool disarmed = spotted && trap.TryDisarm(StatType.Tech);
			if (disarmed)
				Assert.Null(trapTile.GetContentData<TrapTileData>());   // removed by the conversation's RemoveTileContent
			else
				Assert.Equal(health.Select(h => h - trap.GetDamage()), GameManager.State.Characters.Select(c => c.Health));   // ShipTrapShock: BaseDamage 4 at level 1
		}

		[Fact]
		public void EnemyRoomOpensItsEncounterConversationWhichStartsCombatUnlessTheCrewIsAmbushed()
		{
			GameBoot.NewCampaignToBase();
			Launch();
			ToMap();
			var enemyTile = CurrentMap.Tiles.First(t => t.GetContentData<EnemySpawnData>() != null);

			GameManager.Player.Teleport(enemyTile);
			// Ambushed crews go straight to combat, so the wait also ends when combat starts.
			Engine.RunUntil(() => DialogueManager.IsConversationActive || GameManager.Player.IsInCombat, 1200);
			if (GameManager.Player.AmbushState == AmbushState.None)
			{
				Assert.Equal("Ship/Enemy Encounter", DialogueManager.LastConversationStarted);
				PlayConversation();   // its script calls StartCombat()
			}
			Engine.RunUntil(() => GameManager.Player.IsInCombat, 1200);

			Assert.True(GameManager.Player.IsInCombat);
			Assert.Contains(CombatManager.Instance.Units, u => u.Name == "Scrapper Drone");
		}

		[Fact]
		public void ReturnToStationSavesTheShipAndAutosavesAtTheBase()
		{
			GameBoot.NewCampaignToBase();
			Launch();
			var info = GameManager.Instance.CurrentShip.Info;

			GameBoot.Click("ReturnToStationButton(Clone)");
			Engine.RunUntil(() => SceneManager.GetActiveScene().name == "Base" && !GameSceneManager.Instance.IsInTransition, 1200);
			Engine.RunFrames(60);

			// Back at the base there is no current ship or map name, but the ship's map stays
			// saved.
			Assert.Null(GameManager.Instance.CurrentShip);
			Assert.Null(GameManager.State.MapName);
			Assert.NotNull(GameManager.SaveManager.LoadMap(info.MapName));
			var save = GameManager.SaveManager.GetAllSaveFiles().Single(f => f.Filename.EndsWith(GameManager.Instance.SaveFileName));
			// The autosave matching the current save file name is valid.
			Assert.True(GameManager.SaveManager.IsSaveFileValid(save.Filename));
		}

		[Fact]
		public void ThePauseMenuOpensAboardOverTheRoomAndSavesToASlotThatLoadsBackAboard()
		{
			GameBoot.NewCampaignToBase();
			Launch();
			// One frame with Escape held, then 30 frames after its release, opens the pause menu.
			Input.SetKey(KeyCode.Escape, true); Engine.RunFrame();
			Input.SetKey(KeyCode.Escape, false); Engine.RunFrames(30);
			var menu = UIManager.Instance.pauseMenu;
			Assert.True(menu.IsVisible);
			Assert.All(menu.GetComponentsInParent<Canvas>(), c => Assert.True(c.enabled));   // drawn in the room view

			GameBoot.Click("saveToFileButton");
			Engine.RunFrames(30);
			var panel = Object.FindObjectsOfType<SaveSlotPanel>().Single(p => p.IsVisible);
			EventSystem.current.Click(panel.content.GetComponentsInChildren<SaveSlotElement>()[0].gameObject);   // the new slot
			GameBoot.Click("StartButton");
			Engine.RunFrames(60);
			// The campaign's own save is slot 0, so the new slot is saved as SavedGame_1.sav.
			Assert.Equal("SavedGame_1.sav", GameManager.Instance.SaveFileName);

			// A marker value: once the save is loaded, credits are no longer 1.
			GameManager.State.Credits = 1;
			GameBoot.Click("loadButton");
			Engine.RunFrames(30);
			GameBoot.Click("StartButton");   // the newest slot comes first
			Engine.RunUntil(() => GameManager.State.Credits != 1 && SceneManager.GetActiveScene().name == "Ship" && GameSceneManager.Instance.ActiveScene == ActiveScene.Room && Settled, 3000);
			Assert.NotEqual(1, GameManager.State.Credits);
			Assert.NotNull(GameManager.Instance.CurrentShip);
		}

		[Fact]
		public void LandingOnARevisitPicksAmongTheUnlockedLandingTiles()
		{
			GameBoot.NewCampaignToBase();
			Launch();
			// The second landing is still locked on a first visit.
			var second = CurrentMap.LandingTiles[1];
			ToMap();
			GameManager.Player.Teleport(second);   // entering the second landing unlocks it
			Engine.RunUntil(() => GameManager.Player.CurrentTile == second && Settled, 600);
			Assert.Equal(2, CurrentMap.GetUnlockedLandingTiles().Count);
			ConsoleJobTests.ClickTile(second);   // a click on the crew's own tile enters its room
			Engine.RunUntil(() => GameSceneManager.Instance.ActiveScene == ActiveScene.Room && Settled, 600);
			GameBoot.Click("ReturnToStationButton(Clone)");
			// The ShipButton showing marks the return to the base.
			Engine.RunUntil(() => GameObject.Find("ShipButton") != null && !GameSceneManager.Instance.IsInTransition, 1200);
			Engine.RunFrames(60);

			Fly(0);
			// With two unlocked landings, a revisit opens a tile picker on the map instead of
			// landing straight away.
			Engine.RunUntil(() => UIManager.HasInstance && UIManager.TilePicker.IsActive && GameSceneManager.Instance.ActiveScene == ActiveScene.Map
				&& !GameSceneManager.Instance.IsInTransition, 3000);
			Engine.RunFrames(60);
			Assert.True(GameManager.Player.IsLanding);
			foreach (var v in CurrentMap.Tiles.Select(t => Camera.main.WorldToViewportPoint(GameManager.Instance.MapView.TileToWorldPosition(t.Position))))
			{
				Assert.InRange(v.x, 0, 0.8f);   // the camera centres on the map, clear of the 356-pixel side panel
				Assert.InRange(v.y, 0, 1);
			}
			// The tile at the second landing's position, taken from the map as it is now.
			var landing = CurrentMap.GetUnlockedLandingTiles().First(t => t.Position == second.Position);
			ConsoleJobTests.ClickTile(landing);
			Engine.RunUntil(() => GameSceneManager.Instance.ActiveScene == ActiveScene.Room && Settled, 1200);

			Assert.Equal(second.Position, GameManager.Player.CurrentTile.Position);
			Assert.Equal(second.Position, GameManager.State.MapPosition);
			Assert.False(UIManager.TilePicker.IsActive);
			// This landing is the ship's second visit.
			Assert.Equal(2, GameManager.Instance.CurrentShip.Info.VisitCount);
		}

		/// <summary>Teleports onto a tile whose encounter opens its conversation, and plays it.</summary>
		static void Visit(MapTile tile)
		{
			// Teleporting is done from the map view, so a room is left first.
			if (GameSceneManager.Instance.ActiveScene == ActiveScene.Room) ToMap();
			GameManager.Player.Teleport(tile);
			Engine.RunUntil(() => DialogueManager.IsConversationActive, 1200);
			PlayConversation();
		}

		[Fact]
		public void ShipHoldsItsQuestsContentAndALockedSectionThatItsConsoleOpens()
		{
			GameBoot.NewCampaignToBase();
			Assert.Equal(new[] { "Flight_Recorder", "Lost_Cargo" }, GameManager.State.Starmap[0].Quests);
			Launch();
			ToMap();
			Assert.Single(CurrentMap.Tiles, t => t.ContentTitle == "Distress Beacon");
			Assert.NotNull(CurrentMap.Tiles.Single(t => t.ContentTitle == "Cargo Crate").GetContentData<QuestTargetLocationData>());
			// Recorded before the console is used, so the same tiles can be checked as unlocked
			// afterwards.
			var locked = CurrentMap.Tiles.Where(t => t.HasStatus(MapTile.StatusFlags.Locked)).ToList();
			Assert.NotEmpty(locked);
			Assert.Contains(CurrentMap.Tiles, t => t.ContentTitle == "Console");   // a generic console, far from the landing

			Visit(CurrentMap.Tiles.Single(t => t.ContentTitle == "Console (Lock 1)"));   // "Open the doors."
			Assert.All(locked, t => Assert.False(t.HasStatus(MapTile.StatusFlags.Locked)));

			Visit(CurrentMap.Tiles.Single(t => t.ContentTitle == "Flight Recorder"));   // reaching it ticks the first entry; "Read the flight log."
			Assert.Equal(QuestState.Success, QuestLog.GetQuestEntryState("Flight_Recorder", 1));
			Assert.Equal(QuestState.Success, QuestLog.GetQuestState("Flight_Recorder"));
			// Reading the recorder counts one tier-1 data find.
			Assert.Equal(1, GameManager.State.Tier1DataFound);
			ToMap();
			GameBoot.Click("MapCanvas/QuestLogButton");
			Engine.RunFrames(30);
			Assert.True(UIManager.Instance.questLogPanel.gameObject.activeInHierarchy);   // the map's quest log opens on the first click
		}

		[Fact]
		public void EnemySharesGiveRoamersAndPatrollersThatMoveAsTurnsPass()
		{
			GameBoot.NewCampaignToBase();
			Launch();
			ToMap();
			var parameters = GameManager.Instance.CurrentShip.Info.ShipParameters;
			// The generator gets the live map; PickMoveType returns null for a spawn that does not
			// move, hence the ?. operator.
			var generator = new EnemySpawnGenerator(CurrentMap, null);
			var spawn = generator.CreateEnemySpawn(1, null, parameters, false);
			// 40 picks with indices 0 to 39 must include both roaming and patrolling enemies.
			var kinds = Enumerable.Range(0, 40).Select(i => generator.PickMoveType(spawn, parameters, i)?.BehaviourType).ToList();
			Assert.Contains(MovingEnemy.BehaviourType.Roaming, kinds);
			Assert.Contains(MovingEnemy.BehaviourType.Patrolling, kinds);

			var patroller = CurrentMap.Tiles.SelectMany(t => t.Contents).OfType<MovingEnemy>().First(m => m.saveData.BehaviourType == MovingEnemy.BehaviourType.Patrolling);
			var start = patroller.Tile;
			// Up to 10 player waits, 30 frames each, until the patroller leaves its start tile.
			for (int turn = 0; turn < 10 && patroller.Tile == start; turn++) { GameManager.Player.Wait(0); Engine.RunFrames(30); }
			Assert.NotEqual(start, patroller.Tile);
		}

		[Fact]
		public void ASpawnWithNoTileFarEnoughFromTheLandingIsSkipped()
		{
			GameBoot.NewCampaignToBase();
			Launch();
			ToMap();
			var landing = CurrentMap.GetLandingTiles()[0];
			var near = FreeNeighbor(landing);
			// Runs on a separate task with a 10-second limit so that a generator stuck looking for
			// a tile fails the test instead of hanging; the last argument allows only the tile
			// next to the landing.
			var placing = System.Threading.Tasks.Task.Run(() => new EnemySpawnGenerator(CurrentMap, null)
				.PlaceSpawns(GameManager.Instance.CurrentShip.Info.ShipParameters, 1, null, t => t == near));
			Assert.True(placing.Wait(10000));
			// No spawn is placed.
			Assert.Empty(placing.Result);
		}

		[Fact]
		public void MothershipConsolesOpenTheCoreAndItsBossFightEndsTheGame()
		{
			GameBoot.NewCampaignToBase();
			Lua.Run("AddLocationData(3, 1)");   // the last tier's data, as the story gives it
			Lua.Run("UpdateStarmap()");
			Assert.Equal("ShipNames/Mothership", GameManager.State.Starmap[2].ShipName);
			Launch(2);
			ToMap();
			// The core is every tile tagged BossLock1.
			var core = CurrentMap.Tiles.Where(t => t.HasTag("BossLock1")).ToList();
			// The core stays locked until all five consoles have been visited.
			foreach (var console in new[] { "Toran", "Dolian", "Fushoo", "Epatre", "Lalegin" })
			{
				Assert.All(core, t => Assert.True(t.HasStatus(MapTile.StatusFlags.Locked)));
				Visit(CurrentMap.Tiles.Single(t => t.ContentTitle == console));
			}
			Assert.All(core, t => Assert.False(t.HasStatus(MapTile.StatusFlags.Locked)));

			Visit(CurrentMap.Tiles.Single(t => t.HasTag("boss")));   // its script calls StartCombat()
			Engine.RunUntil(() => GameManager.Player.IsInCombat, 1200);
			Assert.Contains(CombatManager.Instance.Units, u => u.Name == "Neurone");
			// Win() is run from Lua to end the fight.
			Lua.Run("Win()");
			CombatRewardsPanel rewards = null;
			// The rewards panel is stored inside the wait condition so that its button can be
			// clicked afterwards.
			Engine.RunUntil(() => (rewards = Object.FindObjectOfType<CombatRewardsPanel>()) != null && rewards.takeAllButton.gameObject.activeInHierarchy, 900);
			EventSystem.current.Click(rewards.takeAllButton.gameObject);
			Engine.RunUntil(() => DialogueManager.IsConversationActive, 1200);
			Assert.Equal("Mothership/EndDialogue", DialogueManager.LastConversationStarted);
			PlayConversation();   // its script calls StartEndingSequence()
			Engine.RunUntil(() => SceneManager.GetActiveScene().name == "EndGame", 3000);
			var credits = Object.FindObjectOfType<EndGameSequence>().creditsPanel;
			Assert.True(Engine.RunUntil(() => credits.gameObject.activeInHierarchy, 3600));
			GameBoot.Click("backButton");
			Assert.True(Engine.RunUntil(() => SceneManager.GetActiveScene().name == "MainMenu", 3600));
		}

		[Fact]
		public void ArenaStartsFromTheMainMenuOnTheArenaMapWithoutAShipTemplate()
		{
			GameBoot.ToMainMenu();
			GameBoot.Click("ArenaButton");
			Engine.RunFrames(30);
			GameBoot.Click("StartButton");
			Engine.RunFrames(120);
			GameBoot.Click("startButton");
			Engine.RunUntil(() => SceneManager.GetActiveScene().name == Host.Scenes.ArenaScene && GameSceneManager.Instance.ActiveScene == ActiveScene.Room && Settled, 3000);

			Assert.True(GameManager.State.ArenaMode);
			Assert.NotNull(GameManager.State.ArenaScore);
			// The arena ship has no ship parameters; it starts with three characters on a 30-tile
			// map, at (0, 1), facing a drone at (4, 1).
			Assert.Null(GameManager.Instance.CurrentShip.Info.ShipParameters);
			Assert.Equal(3, GameManager.State.Characters.Count);
			Assert.Equal(30, CurrentMap.Tiles.Count);
			Assert.Equal(new Vector2i(0, 1), GameManager.Player.CurrentTile.Position);
			var enemies = CurrentMap.GetTile(new Vector2i(4, 1)).GetContentData<EnemySpawnData>();
			Assert.Equal(new[] { "Assets/Resources/UnitTemplates/Enemies/Scrapper Drone.prefab" }, enemies.UnitTemplatePaths);
			Assert.Equal(0, GameManager.Instance.CurrentShip.Info.VisitCount);   // the arena counts as a load
			ToMap();
			float zoom = Camera.main.orthographicSize;
			Engine.RunFrame();
			// One frame later the camera's zoom has not changed.
			Assert.Equal(zoom, Camera.main.orthographicSize);   // the map is tall enough for the scene's least zoom
		}
		[Fact]
		public void StarmapUpdatesAddOnlyEachTiersShortfallUnderUnusedNames()
		{
			GameBoot.ToMainMenu();
			Assert.Equal(2, StarmapGenerator.UpdateStarmap());   // no location data yet: one ship of level 1 and one of level 2
			Assert.Equal(0, StarmapGenerator.UpdateStarmap());
			GameManager.State.Tier1DataFound = 1;
			// Worked through: the first update gave one level-1 and one level-2 ship; with tier-1
			// data the target is two of level 2 and two of level 3, so 1 + 2 = 3 ships are added,
			// making levels 1, 2, 2, 3, 3.
			Assert.Equal(3, StarmapGenerator.UpdateStarmap());   // now two of level 2 and two of level 3
			var starmap = GameManager.State.Starmap;
			Assert.Equal(new[] { 1, 2, 2, 3, 3 }, starmap.Select(s => s.ShipParameters.ShipLevel).OrderBy(l => l));
			Assert.Equal(starmap.Count, starmap.Select(s => s.ShipName).Distinct().Count());
			Assert.Equal(starmap.Count, starmap.Select(s => s.Registry).Distinct().Count());
			// For example, a distance of 9 gives 250 + 4 × 5 = 270.
			Assert.All(starmap, s => Assert.Equal(250 + Stats.RoundToInt(s.Distance - 5f) * 5, s.TravelPrice));
		}

		[Fact]
		public void StarmapShipsRollTheShippedConditionOnlyWithTheDlc()
		{
			GameBoot.ToMainMenu();
			// DLC 1 is owned only for this update; finally turns it off again so later code does
			// not see it.
			Steamworks.SteamApps.SetDlcOwnedForTest(new Steamworks.AppId_t(1), true);
			try { Assert.Equal(2, StarmapGenerator.UpdateStarmap()); }
			finally { Steamworks.SteamApps.SetDlcOwnedForTest(new Steamworks.AppId_t(1), false); }
			Assert.All(GameManager.State.Starmap, s => Assert.Equal(new[] { "EnergyFlux" }, s.ShipConditions));
			GameManager.State.Starmap.Clear();
			// With the list cleared and the DLC off, the regenerated ships have no conditions.
			StarmapGenerator.UpdateStarmap();
			Assert.All(GameManager.State.Starmap, s => Assert.Empty(s.ShipConditions));
		}

		[Fact]
		public void GridGeneratorTakesAnExactPieceFromATilesFirstTagAndFailsOnAnEmptyPieceSet()
		{
			GameBoot.ToMainMenu();
			var grid = new Map();
			// A 2 by 2 grid of squares; the square at (1, 1) names the exact piece Special/Airlock
			// as its first tag.
			grid.AllTiles = new[] { (0, 0), (1, 0), (0, 1), (1, 1) }.Select(p => new MapTile(new Vector2i(p.Item1, p.Item2))).ToList();
			grid.GetTile(new Vector2i(1, 1)).Tags = new[] { "Special/Airlock", "S/Cargo Bay" };
			var text = new MemoryStream();
			// SharpSerializer writes the grid, and the text it produces becomes the template's
			// grid asset.
			new Polenter.Serialization.SharpSerializer().Serialize(grid, text);
			var template = Resources.Load<ShipParametersTemplate>("Config/Ship Level1").Clone();
			template.grid = new TextAsset(System.Text.Encoding.UTF8.GetString(text.ToArray()));
			template.overridePieceSetPercentage = 0;   // a set name would be rolled; an exact piece is always used
			template.minLockedSections = template.maxLockedSections = 0;
			var parameters = template.GetParameters();
			Assert.Equal(4, parameters.GridPositions.Length);
			// The first tag of square (1, 1) becomes the single grid override.
			Assert.Equal("Special/Airlock", parameters.GridOverrides.Single().PieceSet);

			var generator = GameManager.Instance.GetComponent<GridShipGenerator>();
			// The game's own generator is prepared by hand: no ship info, and the parameters built
			// from the template.
			generator.Initialize();
			generator.ShipInfo = null;
			generator.shipParameters = parameters;
			Assert.True(generator.Generate(parameters.PieceSet));
			// The named piece sits in its square as authored (never flipped or turned); the other squares come from set "S".
			var square = generator.Map.Tiles.Where(t => t.Position.x >= 4 && t.Position.y >= 4).Select(t => t.Position).OrderBy(p => p.x).ThenBy(p => p.y);
			// Square (1, 1) covers tiles from (4, 4), since each square holds a 4 by 4 piece; only
			// three of its tiles exist, as the airlock piece lays them out.
			Assert.Equal(new[] { new Vector2i(4, 4), new Vector2i(4, 5), new Vector2i(5, 4) }, square);
			Assert.All(generator.Map.Tiles.Where(t => t.Position.x < 4 || t.Position.y < 4), t => Assert.StartsWith("S/", t.ConnectedPieces[0].Name));
			// An unknown piece set makes Generate return false.
			Assert.False(generator.Generate("NoSuchSet"));
		}
	}
}
