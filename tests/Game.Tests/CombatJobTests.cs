/*
 * Drives real fights in the combat test scene through the same clicks and pointer moves a player
 * would make, then checks the outcome in stats, cards, events and UI. Most tests call Boot first.
 * Boot resets the engine, gives it a fresh data folder, records logged exceptions and errors in
 * _log, loads the scene with the chosen unit templates, and runs frames until combat is active.
 * The static helpers then act through the event system and input. WaitForPlayerTurn runs frames
 * until a player unit can act, and PlayCardOn and EndTurn run frames until the current unit
 * changes. Every test ends with NoErrors, which prints and then fails on anything recorded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Derelicts;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using Xunit;
using Xunit.Abstractions;

namespace Game.Tests
{
	/// <summary>Combat through the combat test scene: the managers, the Combat scene and UnitTemplates, as the editor test scene holds them.</summary>
	public class CombatJobTests
	{
		/// <summary>
		/// NoErrors writes the recorded log lines here, so a failing test shows their full text and
		/// stack.
		/// </summary>
		readonly ITestOutputHelper _out;
		/// <summary>
		/// Filled by the log handlers installed in Boot or in the arena test; it starts empty
		/// because xUnit builds a new instance for each test.
		/// </summary>
		readonly List<string> _log = new List<string>();
		public CombatJobTests(ITestOutputHelper output) { _out = output; }

		/// <summary>
		/// Units are template paths for the combat test scene; with none given, one Combat Test
		/// Merc faces one Scrapper Drone.
		/// </summary>
		void Boot(params string[] units)
		{
			// Reset comes first so that scene objects and singletons from an earlier test are gone
			// before this one's handlers and scene load.
			Engine.Reset();
			// With rethrowing off, exceptions are left to the log, where the handler below records
			// them for NoErrors.
			Engine.RethrowExceptions = false;
			// A new GUID folder under the temp path for each boot, so anything one test writes to
			// persistent data is not read by another.
			Application.persistentDataPath = Path.Combine(Path.GetTempPath(), "game-tests-" + Guid.NewGuid().ToString("N"));
			Application.logMessageReceived += (text, stack, type) =>
			{
				// Exceptions are always recorded; errors are recorded unless their text contains
				// "itemicons" or starts with "Quips".
				if (type == LogType.Exception || (type == LogType.Error && !text.Contains("itemicons") && !text.StartsWith("Quips"))) _log.Add(type + ": " + text + "\n" + stack);
				// This line is checked for any log type, so a pool warning fails the test even
				// when it is not logged as an error.
				if (text.EndsWith("is not pooled!")) _log.Add(text);   // hand cards, popups and comic texts come from the managers' pool
			};
			Host.Scenes.Register();
			// An empty argument list falls back to the default merc and drone pair.
			Host.Scenes.CombatTestUnits = units.Length > 0 ? units : new[] { Merc, Drone };
			SceneManager.LoadScene(Host.Scenes.CombatTestScene);
			// Runs at most 600 frames, stopping once the manager exists and reports combat active.
			Engine.RunUntil(() => CombatManager.HasInstance && CombatManager.Instance.IsCombatActive, 600);
			// WaitForPlayerTurn waits 0.6 s past this time. The handler keeps the time current at
			// each turn start, covering the half-second delay between a unit being selected and
			// its turn starting.
			_turnStartedAt = Time.time;
			Events.OnTurnStarted += u => _turnStartedAt = Time.time;
		}
		/// <summary>
		/// Static because the static WaitForPlayerTurn reads it.
		/// </summary>
		static float _turnStartedAt;
		const string Merc = "UnitTemplates/Combat/Combat Test Merc", Drone = "UnitTemplates/Enemies/Scrapper Drone";

		/// <summary>
		/// Called at the end of each test; the output is written before the assert so the messages
		/// are shown when Assert.Empty fails.
		/// </summary>
		void NoErrors()
		{
			foreach (var l in _log) _out.WriteLine(l);
			Assert.Empty(_log);
		}

		/// <summary>
		/// The first unit of the team in the manager's order; First throws when the team has no
		/// unit.
		/// </summary>
		static CombatUnit Unit(CombatTeam team) => CombatManager.Instance.Units.First(u => u.Team == team);
		static CombatManager Combat => CombatManager.Instance;

		// Until a player unit may pick a card (its turn starts half a second after it is selected), or the fight is over.
		static bool WaitForPlayerTurn(int frames = 1500) => Engine.RunUntil(() => !Combat.IsCombatActive ||
			(Combat.GetCurrentUnit() is CombatUnit u && u.Team == CombatTeam.Player && Time.time - _turnStartedAt > 0.6f
			 && !Combat.IsPlayingCard && CombatUIManager.Instance.EndTurnButton.interactable
			 && !AnimationManager.Instance.IsAnimating && !CombatUIManager.Instance.TurnOrderPanel.HandPanel.IsInLayout), frames);

		// As the player: click the named card in the hand, point at the target on the battlefield, click it, and let the turn pass.
		static void PlayCardOn(string cardName, CombatUnit target)
		{
			// Captured before the clicks, so the wait below can tell when the turn has moved on.
			var actor = Combat.GetCurrentUnit();
			ClickCard(cardName);
			ClickUnit(target);
			// Also stops when combat ends, for example when this card killed the last enemy; it
			// gives up after 1500 frames.
			Engine.RunUntil(() => !Combat.IsCombatActive || Combat.GetCurrentUnit() != actor, 1500);
		}

		// As the player: click the named card in the hand.
		static void ClickCard(string cardName)
		{
			// Skips panels without a card; First throws if no card of that name is in the hand.
			var panel = CombatUIManager.Instance.TurnOrderPanel.HandPanel.GetComponentsInChildren<CardPanel>().First(p => p.Card != null && p.Card.Name == cardName);
			EventSystem.current.Click(panel.gameObject);
			// One frame lets the click take effect before the target is clicked.
			Engine.RunFrame();
		}

		// As the player: point at the unit on the battlefield and click it.
		static void ClickUnit(CombatUnit target)
		{
			// Clears the event system's hovered object before the pointer moves onto the
			// battlefield.
			EventSystem.current.SetPointerOver(null);
			// The unit's view position projected to screen space through the battlefield camera.
			Input.mousePosition = CombatUIManager.Instance.BattlefieldCamera.WorldToScreenPoint(target.View.transform.position);
			// Two frames of hovering before the press, unlike the flick test, which presses in the
			// same frame the pointer arrives.
			Engine.RunFrames(2);
			// Press and release fall on separate frames, giving the game one frame with the button
			// held.
			Input.SetMouseButton(0, true); Engine.RunFrame();
			Input.SetMouseButton(0, false); Engine.RunFrame();
		}

		/// <summary>
		/// Clicks the end-turn button and waits, as PlayCardOn does, for another unit to be current
		/// or for combat to end.
		/// </summary>
		static void EndTurn()
		{
			var actor = Combat.GetCurrentUnit();
			EventSystem.current.Click(CombatUIManager.Instance.EndTurnButton.gameObject);
			Engine.RunUntil(() => !Combat.IsCombatActive || Combat.GetCurrentUnit() != actor, 1500);
		}

		/// <summary>
		/// The drone's MaxHealth is checked before the fight, so the number of shots needed rests
		/// on the known 20.
		/// </summary>
		[Fact]
		public void TheMercShootsTheDroneDeadWhileTheDroneClawsBack()
		{
			Boot();
			var merc = Unit(CombatTeam.Player);
			var drone = Unit(CombatTeam.Enemy);
			Assert.Equal(20f, drone.Stats[StatType.MaxHealth]);   // the Enemies sheet row at level 1
			var claws = new List<CombatUnit>();
			// Records the target of every attack the drone makes, to check that the merc was the
			// only one hit.
			Events.OnAttackFinished += (attack, results) => { if (attack.attacker == drone) claws.AddRange(results.Select(r => r.target)); };
			CombatEnd? end = null;
			Events.OnCombatEnded += r => end = r;

			// At most 10 player turns; the loop stops as soon as combat ends.
			for (int turn = 0; turn < 10 && Combat.IsCombatActive; turn++)
			{
				Assert.True(WaitForPlayerTurn(), "the merc's turn never came");
				// Checked again because WaitForPlayerTurn also returns when the fight is over.
				if (Combat.IsCombatActive) PlayCardOn("Shoot", drone);
			}
			// 60 frames let the end of combat play out before its state is read.
			Engine.RunFrames(60);

			Assert.Equal(CombatEnd.PlayerWon, end);
			Assert.False(Combat.IsCombatActive);
			Assert.True(drone.IsDead);
			Assert.Contains(drone, Combat.DefeatedEnemies);
			Assert.NotEmpty(claws);
			// With one merc as the only player unit, every claw must have landed on it.
			Assert.All(claws, t => Assert.Same(merc, t));
			Assert.True(merc.Stats[StatType.Shields] < merc.Stats[StatType.MaxShields]);   // the claws hit the shields first
			NoErrors();
		}

		[Fact]
		public void ASelectionOfTheCrewsTeamIsAimedAtTheMirroredMerc()
		{
			// WaitForPlayerTurn comes first, so the selection starts while the merc's turn is
			// idle.
			Boot();
			Assert.True(WaitForPlayerTurn());
			var merc = Unit(CombatTeam.Player);
			float shields = merc.Stats[StatType.Shields];
			// As an ally-targeted card's script starts it; the click on the merc's view picks the merc.
			PixelCrushers.DialogueSystem.Lua.Run("CombatUI.SelectUnit(function(ok, t) if ok then t:ChangeShieldsHealth(-1, 0) end Combat.EndAction(ok) end, {team = CombatTeam.Player})");
			ClickUnit(merc);
			// Four frames give the selection callback time to run after the click.
			Engine.RunFrames(4);
			// Exactly one shield lost shows that the click chose the merc and that the callback
			// ran once.
			Assert.Equal(shields - 1, merc.Stats[StatType.Shields]);
			NoErrors();
		}

		[Fact]
		public void AClickInTheFrameThePointerReachesTheDroneSelectsItOnce()
		{
			Boot();
			Assert.True(WaitForPlayerTurn());
			var actor = Combat.GetCurrentUnit();
			var drone = Unit(CombatTeam.Enemy);
			// The pointer starts at the screen origin, away from the drone, so the move below is a
			// real change of position.
			Input.mousePosition = Vector3.zero;
			ClickCard("Shoot");
			// The pointer moves onto the drone and presses in one frame, as a quick flick and click does.
			EventSystem.current.SetPointerOver(null);
			Input.mousePosition = CombatUIManager.Instance.BattlefieldCamera.WorldToScreenPoint(drone.View.transform.position);
			// No frame runs between moving the pointer and pressing, so arrival and press fall in
			// the same frame.
			Input.SetMouseButton(0, true); Engine.RunFrame();
			// The array comparison also checks the count, so a drone selected twice fails here.
			Assert.Equal(new[] { drone }, CombatUIManager.Instance.SelectorTargets);
			Input.SetMouseButton(0, false); Engine.RunFrame();
			Engine.RunUntil(() => !Combat.IsCombatActive || Combat.GetCurrentUnit() != actor, 1500);
			// Health below MaxHealth shows the shot was fired at the selected drone.
			Assert.True(drone.Stats[StatType.Health] < drone.Stats[StatType.MaxHealth]);
			NoErrors();
		}

		[Fact]
		public void ADroneSummonedUnderAnEnemyStatsSheetStartsAtItsRaisedFullHealth()
		{
			Boot();
			var drone = Unit(CombatTeam.Enemy);
			// Adds a one-row table to the global table set: MaxHealth Base 10 with Increase 0 for
			// levels 1 to 10.
			CSVReader.Parse("EnemyStats/Scrapper Drone\nMinLevel,MaxLevel,StatType,Base,Increase\n1,10,MaxHealth,10,0\n", CSVReader.GetAllTables());
			// The finally block removes the added table even when an assert fails, so later tests
			// never see it.
			try
			{
				// Single also asserts that exactly one unit was summoned.
				var summoned = Combat.SummonUnit("Enemies/Scrapper Drone", drone, 1, 1, 3).Single();
				Assert.Equal(30f, summoned.Stats[StatType.MaxHealth]);   // 20 from the Enemies row, 10 from the sheet
				Assert.Equal(30f, summoned.Stats[StatType.Health]);
			}
			finally { CSVReader.GetAllTables().Remove("EnemyStats/Scrapper Drone"); }
			NoErrors();
		}

		[Fact]
		public void SetBaseStatsFromAScriptGivesTheDronesClawsTheMeleeDamage()
		{
			Boot();
			var drone = Unit(CombatTeam.Enemy);
			// Exposes the drone to Lua under the name drone through the game's unit wrapper.
			PixelCrushers.DialogueSystem.Lua.Environment.SetNameValue("drone", LuaWrappers.Unit(drone));
			PixelCrushers.DialogueSystem.Lua.Run("drone:SetBaseStats(30, 5, 12, 8, 6, 0)");
			// Single asserts that the drone has exactly one non-null equipment slot, the claws.
			var claws = drone.Inventory.Equipment.Single(e => e != null);
			Assert.Equal(12f, claws.Stats.fixedStats.Single(st => st.StatType == StatType.Damage && st.ModifierType == StatModifierType.Add).Value);
			Assert.Equal(30f, drone.Stats[StatType.Health]);
			NoErrors();
		}

		[Fact]
		public void DamageIsResistedThenReducedByArmourThenTakenFromShieldsBeforeHealth()
		{
			Boot();
			Assert.True(WaitForPlayerTurn());
			var merc = Unit(CombatTeam.Player);
			var drone = Unit(CombatTeam.Enemy);
			// 25% resistance, 2 armour and 3 shields set the numbers traced in the comment on the
			// attack.
			drone.Stats.SetBaseValue(StatType.DamageResistance, 25);
			drone.Stats.SetBaseValue(StatType.Armor, 2);
			drone.Stats.SetBaseValue(StatType.Shields, 3);
			// Sure to hit and never critical (the default critical chance is 5%).
			var sure = new Stats();
			sure.AddStats(new[] { new Stat { StatType = StatType.Accurate, ModifierType = StatModifierType.Add, Value = 1 },
				new Stat { StatType = StatType.CriticalChance, ModifierType = StatModifierType.Add, Value = -5 } });

			// The pistol's 8 damage: 25% resisted gives 6, armour 2 leaves 4, the 3 shields take 3 and health 1.
			var pistolCard = merc.Hand.Cards.First(c => c.Name == "Shoot");
			// One result per target, so [0] is the drone's.
			var result = Combat.AttackUnits(merc, new[] { drone }, new[] { sure }, pistolCard)[0];
			Assert.Equal(4f, result.totalDamage);
			Assert.Equal(3f, result.totalShieldDamage);
			Assert.Equal(1f, result.totalHealthDamage);
			Assert.Equal(0f, drone.Stats[StatType.Shields]);
			// 20 health less the 1 that got past the shields.
			Assert.Equal(19f, drone.Stats[StatType.Health]);

			// Armour above the damage leaves nothing, never negative damage that would heal.
			drone.Stats.SetBaseValue(StatType.Armor, 50);
			result = Combat.AttackUnits(merc, new[] { drone }, new[] { sure }, pistolCard)[0];
			// 8 damage less 25% gives 6, and 6 against 50 armour is held at 0.
			Assert.Equal(0f, result.totalDamage);
			Assert.Equal(19f, drone.Stats[StatType.Health]);

			// Direct damage skips resistance and armour.
			var noCritical = new Stats();
			noCritical.AddStats(new[] { new Stat { StatType = StatType.CriticalChance, ModifierType = StatModifierType.Add, Value = -5 } });
			// No attacker, 5 damage, no critical; the first hit left the shields at 0, so all 5
			// comes off health: 19 - 5 = 14.
			Combat.ApplyDamage(drone, null, 5, noCritical);
			Assert.Equal(14f, drone.Stats[StatType.Health]);
			NoErrors();
		}

		[Fact]
		public void IncinerateBurnsAtTheEndOfEachOfTheDronesTurnsThenExpires()
		{
			Boot();
			var drone = Unit(CombatTeam.Enemy);
			Assert.True(WaitForPlayerTurn());
			PlayCardOn("Incinerate", drone);   // the turn passes to the drone
			Assert.True(WaitForPlayerTurn());
			float afterFirst = drone.Stats[StatType.Health];
			// One effect remains after the first tick, with one turn left.
			Assert.Equal(1, drone.Effects.Count(e => e is UnitEffect u && u.TurnsLeft == 1));
			Assert.Equal(17f, afterFirst);      // 20 - 3 burn at the end of its first turn
			// The player passes, so the drone's second turn ends and the burn ticks again.
			EndTurn();
			Assert.True(WaitForPlayerTurn());
			Assert.Equal(14f, drone.Stats[StatType.Health]);   // second and last tick
			EndTurn();
			Assert.True(WaitForPlayerTurn());
			Assert.Equal(14f, drone.Stats[StatType.Health]);   // the effect has expired
			Assert.Empty(drone.Effects);
			NoErrors();
		}

		[Fact]
		public void TheHandIsDealtDrawnBoostedDiscardedAndReshuffled()
		{
			Boot();
			var merc = Unit(CombatTeam.Player);
			Assert.True(WaitForPlayerTurn());
			// 5 dealt at the start and 1 drawn as the turn starts, of the pistol's 8 cards.
			Assert.Equal(GameManager.Config.startingHandSize + 1, merc.Hand.Count);
			// 8 cards, 5 dealt and 1 drawn, leaves 2 in the deck.
			Assert.Equal(2, merc.Deck.Count);

			// The boost draws 2 more, restores half the shields and spends a tenth of the energy, once per fight.
			merc.Stats.SetBaseValue(StatType.Shields, 0);
			int energy = GameManager.State.Energy;
			EventSystem.current.Click(CombatUIManager.Instance.DrawCardButton.gameObject);
			// One second lets the two draws and the shield restore finish.
			Engine.RunSeconds(1);
			// 6 in hand plus the 2 left in the deck makes 8, and the deck is empty.
			Assert.Equal(8, merc.Hand.Count);
			Assert.Equal(0, merc.Deck.Count);
			Assert.Equal(3f, merc.Stats[StatType.Shields]);   // half of 5, rounded
			// MaxEnergy / 10 is integer division, rounding down.
			Assert.Equal(energy - GameManager.State.MaxEnergy / 10, GameManager.State.Energy);
			Assert.Equal(0, merc.NumBoosts);
			Assert.False(CombatUIManager.Instance.DrawCardButton.interactable);

			// The card object is kept, so it can be followed through the discard pile and back
			// into the hand.
			var shot = merc.Hand.Cards.First(c => c.Name == "Shoot");
			PlayCardOn("Shoot", Unit(CombatTeam.Enemy));
			// 8 less the played card makes 7, and the card sits alone in the discard pile.
			Assert.Equal(7, merc.Hand.Count);
			Assert.Equal(1, merc.Deck.DiscardCount);
			Assert.DoesNotContain(shot, merc.Hand.Cards);
			Assert.True(WaitForPlayerTurn());
			// The empty deck takes the discard pile back, so the played card is drawn again.
			Assert.Equal(8, merc.Hand.Count);
			Assert.Contains(shot, merc.Hand.Cards);
			Assert.Equal(0, merc.Deck.DiscardCount);
			NoErrors();
		}

		[Fact]
		public void RetreatingEndsTheFightAsAnEscapeOnTheMercsNextTurn()
		{
			Boot();
			CombatEnd? end = null;
			Events.OnCombatEnded += r => end = r;
			Assert.True(WaitForPlayerTurn());
			Assert.True(CombatUIManager.Instance.RetreatButton.gameObject.activeInHierarchy);
			EventSystem.current.Click(CombatUIManager.Instance.RetreatButton.gameObject);
			Engine.RunFrame();
			// One frame after the click the button is no longer interactable, so retreat cannot be
			// asked twice.
			Assert.False(CombatUIManager.Instance.RetreatButton.interactable);
			// Waits for combat to end on its own, with no further input.
			Engine.RunUntil(() => !Combat.IsCombatActive, 1500);
			Assert.Equal(CombatEnd.PlayerEscaped, end);
			// The escape leaves the drone alive.
			Assert.False(Unit(CombatTeam.Enemy).IsDead);
			NoErrors();
		}

		[Fact]
		public void TheEcaButtonOffersAnImprovisedCardThatIsPlayedOnceChosen()
		{
			Boot();
			var merc = Unit(CombatTeam.Player);
			Assert.True(WaitForPlayerTurn());
			// Shields at 0, so the surge's gain can be read directly.
			merc.Stats.SetBaseValue(StatType.Shields, 0);
			// Energy and hand size are read before the ECA click to measure its cost and its
			// effect on the hand.
			int energy = GameManager.State.Energy, hand = merc.Hand.Count;
			EventSystem.current.Click(CombatUIManager.Instance.ECAButton.gameObject);
			Engine.RunSeconds(0.5f);
			Assert.True(CombatUIManager.Instance.IsSelectingCards);
			var selector = UnityEngine.Object.FindObjectOfType<CardSelectorPanel>();
			// Single asserts that exactly one card is offered.
			var offered = selector.GetComponentsInChildren<CardPanel>().Single(p => p.Card != null);
			Assert.Equal("Shield Surge", offered.Card.Name);
			EventSystem.current.Click(offered.gameObject);
			Engine.RunFrame();
			// The selector's OkButton confirms the chosen card.
			EventSystem.current.Click(selector.transform.Find("OkButton").gameObject);
			Engine.RunUntil(() => Combat.GetCurrentUnit() != merc, 1500);

			// From 0 shields to 4.
			Assert.Equal(4f, merc.Stats[StatType.Shields]);
			// The improvised card costs 15 energy.
			Assert.Equal(energy - 15, GameManager.State.Energy);
			Assert.Equal(hand, merc.Hand.Count);   // played at once; an environmental card goes to no discard pile
			Assert.DoesNotContain(merc.Deck.Cards, c => c.Name == "Shield Surge");
			NoErrors();
		}

		[Fact]
		public void ClickingTheDronesTurnOrderElementShowsItsDetailsUntilAClickElsewhere()
		{
			Boot();
			Assert.True(WaitForPlayerTurn());
			var drone = Unit(CombatTeam.Enemy);
			// The drone's own element in the turn order panel.
			EventSystem.current.Click(UnityEngine.Object.FindObjectsOfType<TurnOrderElement>().First(e => e.Unit == drone).gameObject);
			Engine.RunFrames(2);
			var popup = CombatUIManager.Instance.characterPopup;
			var info = popup.GetComponentInChildren<CharacterInfoPanel>();
			Assert.True(popup.IsVisible);
			Assert.Equal("Scrapper Drone", info.characterName.text);
			// 20/20 matches the drone's MaxHealth of 20, with no damage taken yet.
			Assert.Equal("HEALTH: 20/20", info.health.text);
			// Clicking any unit on the battlefield counts as a click elsewhere and hides the
			// popup.
			ClickUnit(Unit(CombatTeam.Player));
			Assert.False(popup.IsVisible);
			NoErrors();
		}

		[Fact]
		public void TheDroneClawsATauntingMercAndNeverAnInvisibleOne()
		{
			// Two mercs, so the drone has a choice of target.
			Boot(Merc, Merc, Drone);
			var mercs = Combat.Units.Where(u => u.Team == CombatTeam.Player).ToArray();
			Assert.Equal(2, mercs.Length);
			var drone = Unit(CombatTeam.Enemy);
			var targets = new List<CombatUnit>();
			Events.OnAttackFinished += (attack, results) => { if (attack.attacker == drone) targets.AddRange(results.Select(r => r.target)); };

			// Only the first merc taunts.
			mercs[0].Stats.SetBaseValue(StatType.Taunt, 1);
			// Four player turns are ended so that the drone gets turns to attack in.
			for (int i = 0; i < 4; i++) { Assert.True(WaitForPlayerTurn()); EndTurn(); }
			Assert.NotEmpty(targets);
			Assert.All(targets, t => Assert.Same(mercs[0], t));

			mercs[0].Stats.SetBaseValue(StatType.Taunt, 0);
			// Taunt removed and the same merc made invisible, so the second merc is the only one
			// the drone may target.
			mercs[0].Stats.SetBaseValue(StatType.Invisibility, 1);
			targets.Clear();
			for (int i = 0; i < 4; i++) { Assert.True(WaitForPlayerTurn()); EndTurn(); }
			Assert.NotEmpty(targets);
			Assert.All(targets, t => Assert.Same(mercs[1], t));
			NoErrors();
		}

		/// <summary>From the main menu: an arena crew enters the drones' room, the encounter conversation starts the fight,
		/// the crew shoots the drones dead, the rewards panel gives XP and loot, and the room is cleared on the map.</summary>
		[Fact]
		public void ArenaEncounterIsFoughtRewardedAndClearedFromTheMap()
		{
			// Starts from the main menu rather than Boot, so neither Boot's log handler nor its
			// turn-start handler is installed.
			GameBoot.ToMainMenu();
			// Missing item icons and unopened placeholder bundles only log.
			Application.logMessageReceived += (text, stack, type) =>
			{
				// This filter lets through messages containing "itemicons" or "Unable to open";
				// unlike Boot's handler, it ignores pool warnings.
				if ((type == LogType.Exception || type == LogType.Error) && !text.Contains("itemicons") && !text.Contains("Unable to open"))
					_log.Add(type + ": " + text + "\n" + stack);
			};
			GameBoot.Click("ArenaButton");
			Engine.RunFrames(60);
			GameBoot.Click("StartButton");
			Engine.RunFrames(60);
			GameBoot.Click("startButton");
			// At most 3000 frames for the arena run to put the player in a room with no scene
			// transition under way.
			Engine.RunUntil(() => GameManager.Player != null && GameSceneManager.Instance.ActiveScene == ActiveScene.Room && !GameSceneManager.Instance.IsInTransition, 3000);

			// Invokes the CIMSButton's click handler directly, then waits for the map scene.
			UIManager.Instance.CIMSButton.onClick.Invoke();
			Engine.RunUntil(() => GameSceneManager.Instance.ActiveScene == ActiveScene.Map && !GameSceneManager.Instance.IsInTransition, 600);
			// The first map tile that holds an enemy spawn; it is checked again at the end to see
			// that it was cleared.
			var spawnTile = GameManager.Instance.MapView.Map.Tiles.First(t => t.GetContentData<EnemySpawnData>() != null);
			GameManager.Player.Teleport(spawnTile);
			Engine.RunUntil(() => PixelCrushers.DialogueSystem.DialogueManager.IsConversationActive, 900);
			Engine.RunFrames(60);
			GameBoot.Click("Response 1");   // the encounter's line runs StartCombat(); the conversation's end starts the fight
			Assert.True(Engine.RunUntil(() => Combat.IsCombatActive, 900));
			// One combat unit for each crew character.
			Assert.Equal(GameManager.State.Characters.Count, Combat.Units.Count(u => u.Team == CombatTeam.Player));
			var drones = Combat.Units.Where(u => u.Team == CombatTeam.Enemy).ToList();
			Assert.NotEmpty(drones);
			Assert.All(drones, d => Assert.Equal("Scrapper Drone", d.Name));
			// Each unit stands on its own spot of the screen.
			var spots = Combat.Units.Select(u => (Vector2)CombatUIManager.Instance.BattlefieldCamera.WorldToScreenPoint(u.View.transform.position)).ToList();
			// Each spot has exactly one unit within 100 px of it, its own, so no two units overlap
			// on screen.
			Assert.All(spots, p => Assert.Single(spots, q => Vector2.Distance(p, q) < 100));

			// Set here because Boot, which installs this handler, was not called.
			_turnStartedAt = Time.time;
			Events.OnTurnStarted += u => _turnStartedAt = Time.time;
			// At most 30 player turns; any crew member without a Shoot card in hand just ends its
			// turn.
			for (int turn = 0; turn < 30 && Combat.IsCombatActive; turn++)
			{
				Assert.True(WaitForPlayerTurn(), "a crew turn never came");
				if (!Combat.IsCombatActive) break;
				var drone = Combat.Units.FirstOrDefault(u => u.Team == CombatTeam.Enemy && !u.IsDead);
				if (drone != null && Combat.GetCurrentUnit().Hand.Cards.Any(c => c.Name == "Shoot")) PlayCardOn("Shoot", drone); else EndTurn();
			}
			Assert.False(Combat.IsCombatActive);
			Assert.All(drones, d => Assert.True(d.IsDead));

			var rewards = UnityEngine.Object.FindObjectOfType<CombatRewardsPanel>();
			// The panel is looked up again each frame until it exists and its take-all button is
			// active.
			Assert.True(Engine.RunUntil(() => (rewards = UnityEngine.Object.FindObjectOfType<CombatRewardsPanel>()) != null && rewards.takeAllButton.gameObject.activeInHierarchy, 900));
			// The crew's average level, truncated to an int.
			int crewLevel = (int)GameManager.State.Characters.Average(c => c.Level);
			// Expected XP summed over every defeated enemy, with each enemy's level clamped to 1
			// to 10.
			int xp = Combat.DefeatedEnemies.Sum(d => GameConfiguration.CalculateScaledEnemyXP(d.Template.XP, crewLevel, Mathf.Clamp(d.Level, 1, 10)));
			Assert.True(xp > 0);
			var before = GameManager.State.Characters.Select(c => c.Experience).ToArray();
			int items = GameManager.State.Inventory.GetItemCount();
			EventSystem.current.Click(rewards.takeAllButton.gameObject);
			Assert.True(Engine.RunUntil(() => !GameManager.Player.IsInCombat && GameSceneManager.Instance.ActiveScene == ActiveScene.Map && !GameSceneManager.Instance.IsInTransition, 900));

			// Every character gains the same total xp.
			Assert.Equal(before.Select(e => e + xp), GameManager.State.Characters.Select(c => c.Experience));
			// Taking the loot never lowers the item count.
			Assert.True(GameManager.State.Inventory.GetItemCount() >= items);
			// The spawn data is gone from the tile, and the arena counts one room cleared.
			Assert.Null(spawnTile.GetContentData<EnemySpawnData>());
			Assert.Equal(1, GameManager.State.ArenaScore.RoomsCleared);
			NoErrors();
		}
	}
}
