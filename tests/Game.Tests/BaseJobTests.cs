using System.Linq;
using Derelicts;
using PixelCrushers.DialogueSystem;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace Game.Tests
{
	/// <summary>The station jobs, reached as the player does: a new campaign from the main menu, then the base's screens.</summary>
	public class BaseJobTests
	{
		/// <summary>
		/// Read from the live state on every use, so each assertion sees the credits as they are
		/// after the last click.
		/// </summary>
		static int Credits => GameManager.State.Credits;

		/// <summary>Clicks the active object whose hierarchy path ends with this path (e.g. "Patient1/SmallHealButton").</summary>
		static void Click(string path)
		{
			// Only active objects are searched, so hidden copies of a screen are never clicked;
			// the leading "/" keeps a partial name from matching, e.g. "Patient1/SmallHealButton"
			// matches "/Root/Patient1/SmallHealButton" but not "/Root/XPatient1/SmallHealButton".
			// If several objects match, the first one found is clicked.
			var t = Object.FindObjectsOfType<Transform>().FirstOrDefault(x => x.gameObject.activeInHierarchy && PathOf(x).EndsWith("/" + path));
			// Failing here names the path, which is clearer than a null reference inside the
			// click.
			if (t == null) throw new System.ArgumentException("no active object at " + path);
			Click(t.gameObject);
		}

		static void Click(GameObject go)
		{
			UnityEngine.EventSystems.EventSystem.current.Click(go);
			// One frame lets the click's handlers and any UI refresh run before the caller
			// asserts.
			Engine.RunFrame();
		}

		/// <summary>
		/// Builds the path from the root down with a leading slash, e.g. root "A" with child "B"
		/// gives "/A/B".
		/// </summary>
		static string PathOf(Transform t) => t.parent == null ? "/" + t.name : PathOf(t.parent) + "/" + t.name;

		[Fact]
		public void NewCampaignCreatesTheCrewSavesAndMeetsTheGovernorAtTheBase()
		{
			GameBoot.NewCampaignToBase();

			Assert.Equal("Base", SceneManager.GetActiveScene().name);
			Assert.Equal(3, GameManager.State.Characters.Count);
			foreach (var c in GameManager.State.Characters)
			{
				Assert.NotNull(c.Class);
				Assert.Equal(c.MaxHealth, c.Health);
				// Exactly one ability rank in total per crew member after creation.
				Assert.Equal(1, c.Abilities.Values.Sum(a => a.rank));   // the tree's level-1 ability
				Assert.False(string.IsNullOrEmpty(c.Name));
			}
			Assert.NotEmpty(GameManager.State.Starmap);
			Assert.True(DialogueLua.GetVariable("GovernorMet").AsBool);
			Assert.Equal(SaveMode.Normal, GameManager.SaveManager.SaveMode);
			// The new campaign has already been written to a save file named after the game's
			// current save.
			Assert.Contains(GameManager.SaveManager.GetAllSaveFiles(), s => s.Filename.EndsWith(GameManager.Instance.SaveFileName));
		}

		[Fact]
		public void ResearchBuysTheGroupsUpgradesInOrderAndAppliesTheirEffects()
		{
			GameBoot.NewCampaignToBase();
			GameBoot.Click("ResearchButton");
			// Frames for the research screen to open before its accept button is searched for.
			Engine.RunFrames(60);

			// The first group (energy reserve) is selected: its first upgrade costs 150 and raises the energy cap and fills it.
			Click("ResearchScreen/acceptButton");
			// 500 - 150 = 350; the energy cap and the current energy both land at 1200.
			Assert.Equal(350, Credits);
			Assert.True(GameManager.State.HasResearch("Research_Energy_Reserve_1"));
			Assert.Equal(1200, GameManager.State.MaxEnergy);
			Assert.Equal(1200, GameManager.State.Energy);

			// Next in the group is reserve 2 at 300; then reserve 3 at 600 is more than is left, so accept is refused.
			Click("ResearchScreen/acceptButton");
			// 350 - 300 = 50, which is less than the 600 the next upgrade costs.
			Assert.Equal(50, Credits);
			Assert.False(Object.FindObjectOfType<ResearchScreen>().acceptButton.interactable);
			// Clicking the disabled button must change neither credits nor research.
			Click("ResearchScreen/acceptButton");
			Assert.Equal(50, Credits);
			Assert.False(GameManager.State.HasResearch("Research_Energy_Reserve_3"));

			// The cargo hold group grows the inventory.
			GameManager.State.Credits = 500;
			var screen = Object.FindObjectOfType<ResearchScreen>();
			// Selects the group directly on the screen rather than through its list button.
			screen.OnListButton(Database.Instance.GetEntry<ResearchGroup>("Research_Group_Inventory_Size"));
			Click("ResearchScreen/acceptButton");
			Assert.Equal(125, GameManager.State.Inventory.Length);
		}

		[Fact]
		public void MedicalHealsByPercentageAtTheCostPerPointAndRevivesAtTheReviveCost()
		{
			GameBoot.NewCampaignToBase();
			var c = GameManager.State.Characters[0];
			var down = GameManager.State.Characters[1];
			c.Health = c.MaxHealth - 20;   // as a fight would leave them
			down.Health = 0;
			GameBoot.Click("MedicalButton");
			Engine.RunFrames(60);

			// Small heal is 10% of max health, rounded, at healCostPerHP each.
			int heal = Stats.RoundToInt(c.MaxHealth * 0.1f);
			Click("Patient1/SmallHealButton");
			Assert.Equal(c.MaxHealth - 20 + heal, c.Health);
			Assert.Equal(500 - heal * GameManager.Config.healCostPerHP, Credits);

			// A downed crew member can only be revived (full heal button): 1 HP for the revive cost.
			Engine.RunFrames(90);
			// Row index 1 is the second crew member, the one set to 0 health; a downed patient's
			// small heal is disabled.
			Assert.False(Object.FindObjectOfType<MedicalScreen>().patientRows[1].smallHealButton.interactable);
			int before = Credits;
			Click("Patient2/FullHealButton");
			Assert.Equal(1, down.Health);
			// Revive leaves the patient at 1 HP and costs reviveCost, independent of max health.
			Assert.Equal(before - GameManager.Config.reviveCost, Credits);
		}

		[Fact]
		public void ShopSellsItsRestockBuysJunkAndRefillsEnergy()
		{
			GameBoot.NewCampaignToBase();
			// Two scrap pieces, sold later by the junk button.
			GameManager.State.Inventory.AddItem(InventoryItem.CreateItemNamed("Scrap Metal"));   // salvage brought home
			GameManager.State.Inventory.AddItem(InventoryItem.CreateItemNamed("Scrap Metal"));
			// Exactly 100 points below the cap, so the refill below costs 100 points.
			GameManager.State.Energy = GameManager.State.MaxEnergy - 100;
			GameBoot.Click("ShopButton");
			Engine.RunFrames(60);

			// The restock holds at least the core mod and the kits; buying the first slot moves it to the crew for its price.
			var stock = GameManager.State.ShopInventory;
			Assert.True(stock.GetItemCount() >= 3);
			int items = GameManager.State.Inventory.GetItemCount();
			// Selects the first shop slot that holds an item; the selection is then read from the
			// shop inventory panel.
			Click(Object.FindObjectOfType<ShopPanel>().GetComponentsInChildren<InventoryPanelSlotView>().First(v => v.Item != null).gameObject);
			var sip = Object.FindObjectOfType<ShopInventoryPanel>();
			var item = sip.GetSelectedItem();
			Assert.NotNull(item);
			Click("shopPanel/acceptButton");
			Assert.Equal(500 - item.AdjustedBuyPrice, Credits);
			// The bought item lands in the crew's inventory as one more item.
			Assert.Equal(items + 1, GameManager.State.Inventory.GetItemCount());
			// An energy cell of the restock is charged its price.
			Click(Object.FindObjectOfType<ShopPanel>().GetComponentsInChildren<InventoryPanelSlotView>().First(v => (v.Item as InventoryItem)?.Name.EndsWith("Energy Cell") == true).gameObject);
			var cell = sip.GetSelectedItem();
			int credits = Credits;
			Click("shopPanel/acceptButton");
			Assert.True(cell.AdjustedBuyPrice > 0);
			Assert.Equal(credits - cell.AdjustedBuyPrice, Credits);

			// Sell junk (in sell mode): both scrap pieces go for their sell price.
			Click("shopPanel/sellButton");
			Engine.RunFrames(5);
			// The expected sale is two scrap pieces at the sell price of a freshly created scrap
			// item.
			int before = Credits, junk = 2 * InventoryItem.CreateItemNamed("Scrap Metal").AdjustedSellPrice;
			Click("SellJunkButton");
			Assert.Equal(before + junk, Credits);
			Assert.Equal(0, GameManager.State.Inventory.GetItemCount("Scrap Metal"));

			// Energy: 100 points at energyRefillCostPerPoint each.
			before = Credits;
			Click("EnergyButton");
			Assert.Equal(GameManager.State.MaxEnergy, GameManager.State.Energy);
			// e.g. at 0.5 credits per point the 100 missing points cost 50 credits.
			Assert.Equal(before - Stats.RoundToInt(100 * GameManager.Config.energyRefillCostPerPoint), Credits);
		}

		[Fact]
		public void BarContractIsTakenFilledWithItsItemsAndPaidOnCompletion()
		{
			GameBoot.NewCampaignToBase();
			GameBoot.Click("BarButton");
			Engine.RunFrames(60);

			// The unassigned Tier1 contract is offered; taking it starts the quest at its first entry.
			Click("contractsPanel/acceptButton");
			Assert.Equal(QuestState.Active, QuestLog.GetQuestState("Salvage_Contract"));
			Assert.Equal(QuestState.Active, QuestLog.GetQuestEntryState("Salvage_Contract", 1));

			// Salvage brought back fills the item goal; the next entry (report back) opens.
			GameManager.State.Inventory.AddItem(InventoryItem.CreateItemNamed("Scrap Metal"));
			// One scrap piece is not enough; the entry stays active until the second arrives.
			Assert.Equal(QuestState.Active, QuestLog.GetQuestEntryState("Salvage_Contract", 1));
			GameManager.State.Inventory.AddItem(InventoryItem.CreateItemNamed("Scrap Metal"));
			Assert.Equal(QuestState.Success, QuestLog.GetQuestEntryState("Salvage_Contract", 1));
			Assert.Equal(QuestState.Active, QuestLog.GetQuestEntryState("Salvage_Contract", 2));

			// Completing pays the payment with the crew's speech bonus and takes the goal items.
			Click("contractsButton");
			Engine.RunFrames(5);
			// The base payment of 120 with the crew's bonus added; the test expects the bonus not
			// to lower it.
			int reward = GameManager.State.GetQuestRewardWithBonus(120);
			Assert.True(reward >= 120);
			Click("contractsPanel/acceptButton");
			Assert.Equal(QuestState.Success, QuestLog.GetQuestState("Salvage_Contract"));
			// Credits were untouched before, so the purse is exactly the starting 500 plus the
			// reward.
			Assert.Equal(500 + reward, Credits);
			Assert.Equal(0, GameManager.State.Inventory.GetItemCount("Scrap Metal"));
		}

		[Fact]
		public void TierTwoContractIsHandedInAtTheBarForItsPaymentAndItsFiveScrap()
		{
			GameBoot.NewCampaignToBase();
			GameManager.State.MaxTierUnlocked = 2;
			GameBoot.Click("BarButton");
			Engine.RunFrames(60);
			// Looks the button up afresh on each call, so the second use finds it on the reopened
			// panel.
			ContractButton Deep() => Object.FindObjectOfType<ContractsPanel>().contractListLayout.GetComponentsInChildren<ContractButton>().Single(b => b.titleText.text == "DEEP SALVAGE");
			Click(Deep().gameObject);
			Click("contractsPanel/acceptButton");
			// Six scrap pieces, one more than the contract takes.
			for (int i = 0; i < 6; i++) GameManager.State.Inventory.AddItem(InventoryItem.CreateItemNamed("Scrap Metal"));
			Assert.Equal(QuestState.Active, QuestLog.GetQuestState("Deep_Salvage_Contract"));

			Click("contractsButton");
			Engine.RunFrames(5);
			Click(Deep().gameObject);
			Click("contractsPanel/acceptButton");
			Assert.Equal(QuestState.Success, QuestLog.GetQuestState("Deep_Salvage_Contract"));
			Assert.Equal(500 + GameManager.State.GetQuestRewardWithBonus(300), Credits);
			// Handing in takes five of the six scrap pieces, so one remains.
			Assert.Equal(1, GameManager.State.Inventory.GetItemCount("Scrap Metal"));
		}

		[Fact]
		public void BarMercenariesAreInspectedDismissedAndHired()
		{
			GameBoot.NewCampaignToBase();
			GameBoot.Click("BarButton");
			Engine.RunFrames(30);
			Click("BarScreen/mercenariesButton");
			Engine.RunFrames(30);
			var mercs = GameManager.State.MercenaryInventory;
			Assert.True(mercs.Count >= GameManager.Config.minAvailableMercenaries);
			foreach (var m in mercs)
			{
				Assert.NotNull(m.Character.Class);
				// Hire cost is 200 plus 1.5 × the equipment's value, rounded; e.g. equipment worth
				// 100 gives 350.
				Assert.Equal(200 + Stats.RoundToInt(1.5f * MercenaryGenerator.GetEquipmentValue(m.Character.Inventory)), m.HireCost);
			}

			// The right key selects the first crew row, the left key the first mercenary; inspecting opens the inspect screen, whose tabs switch to the crew.
			var panel = Object.FindObjectOfType<MercenariesPanel>();
			// Each key is held for exactly one frame and released, then the first row of the
			// matching list must be the selected object.
			foreach (var (key, list) in new[] { (KeyCode.RightArrow, panel.crewListPanel), (KeyCode.LeftArrow, panel.listPanel) })
			{
				Input.SetKey(key, true);
				Engine.RunFrame();
				Input.SetKey(key, false);
				Assert.Equal(list.layout.GetChild(0).gameObject, UnityEngine.EventSystems.EventSystem.current.currentSelectedGameObject);
			}
			Click("mercenariesPanel/inspectButton");
			Engine.RunFrames(30);
			var inspect = Object.FindObjectOfType<MercenaryInspectScreen>();
			Assert.Equal(mercs[0].Character.Name, inspect.characterPanel.GetComponentInChildren<CharacterInfoPanel>().characterName.text);
			Click("inspectScreen/crewButton");
			// With the crew tab shown, the accept button offers dismissal in upper case.
			Assert.Equal(Localize.GetText("Bar/Dismiss").ToUpper(), inspect.acceptButtonText.text);
			Click("inspectScreen/ReturnButton");
			Engine.RunFrames(30);
			Assert.False(inspect.gameObject.activeSelf);

			// A full roster cannot hire; dismiss the first crew member (confirmed), then hire.
			Assert.False(panel.acceptButton.interactable);
			var dismissed = GameManager.State.Characters[0];
			// The list rows are instantiated clones of the list's element prefab; the first active
			// one in the crew list is clicked.
			Click("crewListPanel/layout/MercenaryListPanel.elementPrefab(Clone)");
			Click("mercenariesPanel/acceptButton");
			Engine.RunFrames(30);
			// Dismissal only happens after the confirm dialog is accepted.
			GameBoot.Click("ConfirmButton");
			Engine.RunFrames(30);
			Assert.Equal(2, GameManager.State.Characters.Count);
			Assert.DoesNotContain(dismissed, GameManager.State.Characters);

			var merc = mercs[0];
			Click("listPanel/layout/MercenaryListPanel.elementPrefab(Clone)");
			Click("mercenariesPanel/acceptButton");
			Assert.Equal(3, GameManager.State.Characters.Count);
			Assert.Contains(merc.Character, GameManager.State.Characters);
			// The hire takes exactly the mercenary's hire cost from the starting 500.
			Assert.Equal(500 - merc.HireCost, Credits);

			// The hired mercenary's portrait is kept through a save and a load.
			Assert.True(GameManager.Instance.SaveGame());
			// The hired mercenary is the last character in the save read back, and its portrait
			// must survive the round trip.
			Assert.NotNull(GameManager.SaveManager.ReadSaveData(GameManager.Instance.SaveFileName, out _).Characters.Last().GetCharacter().Portrait);
		}

		[Fact]
		public void CrewScreenLevelsUpAndAppliesAnAbilityRank()
		{
			GameBoot.NewCampaignToBase();
			GameBoot.Click("ScannerButton");
			Engine.RunFrames(60);
			var crewUI = CrewUI.Instance;
			Assert.True(crewUI.IsVisible);
			var c = crewUI.GetCurrentCharacter();
			var scavenging = crewUI.GetComponentsInChildren<SkillsIcon>().Single(i => i.skill == StatType.Scavenging);
			Assert.Equal(((int)c.Stats[StatType.Scavenging]).ToString(), scavenging.text.text);

			// Enough XP for level 2 gives one ability point; the level-2 ability of the class tree becomes available.
			c.AddXP(GameManager.Config.GetLevelXP(2) - c.Experience);
			Assert.Equal(2, c.Level);
			Assert.Equal(1, c.GetAvailableAbilityPoints());
			crewUI.Refresh();
			Engine.RunFrames(5);
			// Single fails unless the class tree has exactly one level-2 ability.
			var level2 = Database.Instance.GetEntries<CharacterAbility>().Single(a => a.Tree.Equals(c.Class.AbilityTree) && a.Level == 2);
			// Inactive buttons are included in the search for the level-2 ability.
			var button = crewUI.AbilityPanel.GetComponentsInChildren<AbilityButton>(true).Single(b => b.GetAbility() == level2);
			Click(button.gameObject);
			Assert.Equal(1, c.GetAbilityRank(level2));
			// The rank is set on the panel but still counts as unapplied.
			Assert.True(crewUI.AbilityPanel.HasUnsavedChanges());

			// Apply keeps the change and recomputes the derived values from the new stat bonus.
			int maxHealth = c.MaxHealth;
			Click("AbilityPanel/applyButtonFrame/applyButton");
			Engine.RunFrames(5);
			Assert.False(crewUI.AbilityPanel.HasUnsavedChanges());
			Assert.Equal(1, c.GetAbilityRank(level2));
			Assert.Equal(0, c.GetAvailableAbilityPoints());
			// Max health is the class's level-2 value plus the ability and personality MaxHealth
			// bonuses plus the inventory's support bonus, each of the three rounded on its own
			// before they are added.
			Assert.Equal(Stats.RoundToInt(c.Class.GetStatForLevel(StatType.MaxHealth, 2)) + Stats.RoundToInt(c.GetAbilityStats().Concat(c.GetPersonalityStats()).Where(st => st.StatType == StatType.MaxHealth).Sum(st => st.Value))
				+ Stats.RoundToInt(c.Inventory.GetSupportStats()[StatType.MaxHealth]), c.MaxHealth);
		}

		[Fact]
		public void ClosingTheScannerWithAnUnappliedAbilityAsksAndOkAppliesAndClosesTheCrewScreenAndItsKeys()
		{
			GameBoot.NewCampaignToBase();
			GameBoot.Click("ScannerButton");
			Engine.RunFrames(60);
			var crewUI = CrewUI.Instance;
			var c = crewUI.GetCurrentCharacter();
			c.AddXP(GameManager.Config.GetLevelXP(2) - c.Experience);
			crewUI.Refresh();
			Engine.RunFrames(5);
			var level2 = Database.Instance.GetEntries<CharacterAbility>().Single(a => a.Tree.Equals(c.Class.AbilityTree) && a.Level == 2);
			Click(crewUI.AbilityPanel.GetComponentsInChildren<AbilityButton>(true).Single(b => b.GetAbility() == level2).gameObject);

			// Leaving the scanner with an unapplied rank brings up a confirm dialog instead of
			// closing at once.
			GameBoot.Click("CloseScannerButton");
			Engine.RunFrames(60);
			Click("ConfirmDialog/ConfirmButton");
			Engine.RunFrames(60);
			Assert.False(crewUI.AbilityPanel.HasUnsavedChanges());
			Assert.Equal(1, c.GetAbilityRank(level2));
			// Confirming both applies the rank and returns the UI to the base state.
			Assert.Equal(BaseUIManager.UIState.Base, BaseUIManager.Instance.State);
			// The crew screen's tab key opens nothing once the screen is closed.
			Input.SetKey(KeyCode.Alpha2, true); Engine.RunFrame();
			Input.SetKey(KeyCode.Alpha2, false); Engine.RunFrames(60);
			Assert.False(crewUI.IsVisible);
		}

		[Fact]
		public void CrewButtonOpensTheCrewScreenWithItsCharacter()
		{
			GameBoot.NewCampaignToBase();
			Click("BaseCanvas/CrewButton");
			Engine.RunFrames(60);
			var crewUI = CrewUI.Instance;
			Assert.Equal(CrewUI.UIMode.Character, crewUI.Mode);
			Assert.True(crewUI.gameObject.activeInHierarchy);
			var scavenging = crewUI.GetComponentsInChildren<SkillsIcon>().Single(i => i.skill == StatType.Scavenging);
			Assert.Equal(((int)crewUI.GetCurrentCharacter().Stats[StatType.Scavenging]).ToString(), scavenging.text.text);
		}

		[Fact]
		public void HardcoreDifficultyIsKeptInTheNewCampaignsSave()
		{
			// Same campaign start, with the hardcore difficulty chosen.
			GameBoot.NewCampaignToBase(hardcore: true);

			Assert.Equal(SaveMode.Hardcore, GameManager.SaveManager.SaveMode);
			// Single also checks that the new campaign wrote exactly one matching save.
			var save = GameManager.SaveManager.GetAllSaveFiles().Single(f => f.Filename.EndsWith(GameManager.Instance.SaveFileName));
			Assert.Equal(SaveMode.Hardcore, save.SaveMode);
		}

		[Fact]
		public void SettingsChangedInTheMenuAreStoredUnderGroupAndName()
		{
			GameBoot.ToMainMenu();
			GameBoot.Click("SettingsButton");
			Engine.RunFrames(60);
			var toggles = Object.FindObjectsOfType<SettingsToggle>();
			var tips = toggles.Single(t => t.SettingName == "Game/Show Tutorial Tips");
			// Tutorial tips start switched on.
			Assert.True((bool)tips.Value);

			Click(tips.toggle.gameObject);
			Assert.True(GameManager.Settings.HasUnsavedChanges);
			// -1 is the fallback, so no value has been stored yet.
			Assert.Equal(-1, PlayerPrefs.GetInt("Game/Show Tutorial Tips", -1));   // stored only on apply

			// Another group: the audio sliders hold floats.
			Click("settingsPanel/Tab3");
			Engine.RunFrames(5);
			var music = Object.FindObjectsOfType<SettingsSlider>().Single(sl => sl.SettingName == "Audio/Music");
			// The slider's value is set directly instead of by dragging.
			music.slider.value = 0.25f;
			// A dropdown: the FPS limit's list opens and its "30" row is chosen.
			Click("settingsPanel/Tab2");
			Engine.RunFrames(5);
			var fps = Object.FindObjectsOfType<SettingsTextDropdown>().Single(d => d.SettingName == "Video/FPSLimit");
			Click(fps.button.gameObject);
			// Row index 1 of the opened list is the "30" row.
			Click(fps.dropdown.content.GetChild(1).gameObject);
			Assert.Equal("30", fps.valueText.text);
			Click("settingsPanel/applyButton");
			Assert.Equal(0, PlayerPrefs.GetInt("Game/Show Tutorial Tips", -1));
			// A setting left untouched is stored on apply as well.
			Assert.Equal(1, PlayerPrefs.GetInt("Game/Edge Scrolling", -1));
			Assert.Equal(0.25f, PlayerPrefs.GetFloat("Audio/Music", -1));
			Assert.Equal(30, PlayerPrefs.GetInt("Video/FPSLimit", -1));
			// Applying the FPS limit also sets the engine's target frame rate.
			Assert.Equal(30, Application.targetFrameRate);
		}

		[Fact]
		public void QuestLogListsActiveQuestsAndTheCodexShowsItsTabs()
		{
			GameBoot.NewCampaignToBase();   // each ship's main quest is active from the start
			GameBoot.Click("ScannerButton");
			Engine.RunFrames(60);
			GameBoot.Click("QuestLogButton");
			Engine.RunFrames(30);
			var log = Object.FindObjectOfType<QuestLogPanel>();
			Assert.True(BaseUIManager.Instance.IsQuestLogVisible);
			Assert.Equal("FLIGHT RECORDER", log.title.text);
			// The details end with the quest's entry checklist.
			Assert.EndsWith("\n\n-<pos=6em>Find the flight recorder</pos>\n", log.details.text);   // its entry checklist
			// Two quests are listed in the log.
			Assert.Equal(2, log.questListLayout.GetComponentsInChildren<ContractButton>().Length);
			GameBoot.Click("QuestLogButton");
			Engine.RunFrames(30);
			GameBoot.Click("CloseScannerButton");
			Engine.RunFrames(30);

			// Codex from the pause menu: the tutorial tab's entries, and the glossary from the card tips.
			GameBoot.Click("MenuButton");
			Engine.RunFrames(30);
			GameBoot.Click("codexButton");
			Engine.RunFrames(30);
			var codex = Object.FindObjectOfType<CodexPanel>();
			Assert.True(codex.IsVisible);
			Assert.Contains("<u>Energy</u>", codex.description.text);   // entries sorted by name: Energy first
			Assert.EndsWith(Localize.GetText("Codex/1_Basics/Energy/Description", Localize.TextTable.TutorialTips), codex.description.text);
			// The third tab is hidden, so the codex shows just two.
			Assert.False(codex.tabs[2].gameObject.activeSelf);   // two tabs only
			Assert.Equal(Localize.GetText("Codex/Tab/1_Basics", Localize.TextTable.TutorialTips), codex.tabs[0].label.text);
			Click("CodexTab2");
			Engine.RunFrames(10);
			Assert.EndsWith("Shields absorb damage before health.", codex.description.text);
		}

		[Fact]
		public void OptionsFromThePauseMenuShowTheSettingsAndBackAppliesThroughTheCrewDialog()
		{
			GameBoot.NewCampaignToBase();
			GameBoot.Click("MenuButton");
			Engine.RunFrames(30);
			GameBoot.Click("settingsButton");
			Engine.RunFrames(60);
			var panel = GameSettingsPanel.ActivePanel;
			Assert.True(panel.gameObject.activeInHierarchy);
			var tips = Object.FindObjectsOfType<SettingsToggle>().Single(t => t.SettingName == "Game/Show Tutorial Tips");
			Click(tips.toggle.gameObject);
			Click("settingsPanel/BackButton");
			Engine.RunFrames(30);
			GameBoot.Click("ConfirmButton");   // Apply
			Engine.RunFrames(60);
			Assert.Equal(0, PlayerPrefs.GetInt("Game/Show Tutorial Tips", -1));
			Assert.False(panel.gameObject.activeInHierarchy);
			Assert.True(Object.FindObjectOfType<PauseMenu>().gameObject.activeInHierarchy);
		}

		[Fact]
		public void GovernorButtonOpensTheOfficeConversationAndReturnsToTheBase()
		{
			GameBoot.NewCampaignToBase();
			// Cleared so the assertion below can see the visit set it again.
			DialogueLua.SetVariable("GovernorMet", false);
			GameBoot.Click("GovernorButton");
			// Waits up to 600 frames for the conversation to start.
			Engine.RunUntil(() => DialogueManager.IsConversationActive, 600);
			Assert.Equal(BaseUIManager.UIState.Governor, BaseUIManager.Instance.State);

			GameBoot.Click("Conversation Area");
			Engine.RunFrames(60);
			GameBoot.Click("Response 1");
			Engine.RunFrames(200);
			GameBoot.Click("Conversation Area");
			// Waits up to 1200 frames for the office to close back to the base.
			Engine.RunUntil(() => BaseUIManager.Instance.State == BaseUIManager.UIState.Base, 1200);
			Assert.False(DialogueManager.IsConversationActive);
			Assert.True(DialogueLua.GetVariable("GovernorMet").AsBool);
			Assert.Equal(BaseUIManager.UIState.Base, BaseUIManager.Instance.State);
		}

		/// <summary>Opens the governor's office and clicks through his lines back to the base, running atEachLine before each click.</summary>
		static void VisitGovernor(System.Action atEachLine = null)
		{
			GameBoot.Click("GovernorButton");
			Engine.RunUntil(() => DialogueManager.IsConversationActive, 600);
			// At most three lines are clicked through; the loop stops early once the conversation
			// ends.
			for (int i = 0; i < 3 && DialogueManager.IsConversationActive; i++) { atEachLine?.Invoke(); GameBoot.Click("Conversation Area"); Engine.RunFrames(60); }
			Engine.RunUntil(() => BaseUIManager.Instance.State == BaseUIManager.UIState.Base, 1200);
		}

		[Fact]
		public void GovernorTellsOfNewShipsOnceLocationDataIsFoundAndTheStarmapListsThem()
		{
			GameBoot.NewCampaignToBase();
			int ships = GameManager.State.Starmap.Count;
			VisitGovernor();
			// With no location data found, a visit adds no ships.
			Assert.Equal(ships, GameManager.State.Starmap.Count);   // a later visit with nothing found: a greeting only

			// One piece of tier-1 location data, which the next visit turns into new ships.
			GameManager.State.AddLocationData(1, 1);   // as a tier-1 data quest's success does
			VisitGovernor();
			Assert.True(GameManager.State.Starmap.Count > ships);
			// Among the new ships is one of level 3.
			Assert.Contains(GameManager.State.Starmap, s => s.ShipParameters.ShipLevel == 3);
		}

		[Fact]
		public void ASkillCheckLineStillHeldWhenTheConversationEndsIsNotShownInTheNextOne()
		{
			GameBoot.NewCampaignToBase();
			var area = DerelictsDialogueUI.Instance.conversationArea;
			// As a response's condition runs it; its success line waits for the next line, which after the last one never comes.
			VisitGovernor(() => Assert.True(Lua.Run("return SkillCheck('Scavenging', 0)").AsBool));
			VisitGovernor(() =>
			{
				// Gives the second conversation time to show any line still held from the first
				// before its text is searched, inactive text included.
				Engine.RunFrames(120);
				Assert.DoesNotContain(area.content.GetComponentsInChildren<TMPro.TMP_Text>(true), t => t.text.Contains("passed a", System.StringComparison.OrdinalIgnoreCase));
			});
		}

		// ---------- rules the jobs rest on ----------

		[Fact]
		public void CrewCreationNeedsACrewNameGivesDistinctNamesAndBackLeavesNoGame()
		{
			GameBoot.ToMainMenu();
			GameBoot.Click("CampaignButton");
			Engine.RunFrames(30);
			var crew = Object.FindObjectOfType<CrewCreationPanel>();
			// The three generated crew members have three different names.
			Assert.Equal(3, crew.characterPanels.Select(p => p.Name).Distinct().Count());
			Assert.All(crew.characterPanels, p => Assert.Contains(p.GetClass(), crew.Classes));

			crew.crewName.text = "";
			// The start button depends on both the crew name and every member's name being filled
			// in.
			Assert.False(crew.startButton.interactable);
			crew.crewName.text = "Night Shift";
			Assert.True(crew.startButton.interactable);
			crew.characterPanels[1].nameField.text = "";   // a crew member's name too
			Assert.False(crew.startButton.interactable);
			crew.characterPanels[1].nameField.text = "Ada";
			Assert.True(crew.startButton.interactable);
			var cls = crew.characterPanels[0].GetClass();
			// Stepping to the next class must change the first member's class.
			Click("Character1/NextClassButton");
			Assert.NotEqual(cls, crew.characterPanels[0].GetClass());

			GameBoot.Click("BackButton");
			Engine.RunFrames(60);
			Assert.False(crew.gameObject.activeSelf);
			// Going back leaves no crew and writes no save.
			Assert.Empty(GameManager.State.Characters);
			Assert.Empty(GameManager.SaveManager.GetAllSaveFileNames());
			Assert.Equal("MainMenu", SceneManager.GetActiveScene().name);
		}

		[Fact]
		public void MedicalChargesOnlyTheMissingHealthAndNeedsTheReviveCost()
		{
			GameBoot.NewCampaignToBase();
			var c = GameManager.State.Characters[0];
			var down = GameManager.State.Characters[2];
			c.Health = c.MaxHealth - 1;
			down.Health = 0;
			// One credit short of a revive.
			GameManager.State.Credits = GameManager.Config.reviveCost - 1;
			GameBoot.Click("MedicalButton");
			Engine.RunFrames(60);
			var rows = Object.FindObjectOfType<MedicalScreen>().patientRows;

			Assert.False(rows[2].fullHealButton.interactable);   // revive unaffordable
			Click("Patient1/SmallHealButton");
			Assert.Equal(c.MaxHealth, c.Health);
			// Only the single missing point is healed and charged, not the 10% heal size.
			Assert.Equal(GameManager.Config.reviveCost - 1 - GameManager.Config.healCostPerHP, Credits);
			Engine.RunFrames(90);
			// The first row is at full health now and the second was never hurt, so neither can be
			// healed.
			Assert.False(rows[0].smallHealButton.interactable);   // nothing left to heal
			Assert.False(rows[1].smallHealButton.interactable);
		}

		[Fact]
		public void ContractsAboveTheUnlockedTierAreHiddenAndHiringNeedsTheCost()
		{
			GameBoot.NewCampaignToBase();
			GameManager.State.MaxTierUnlocked = 2;
			GameBoot.Click("BarButton");
			Engine.RunFrames(30);
			var panel = Object.FindObjectOfType<ContractsPanel>();
			// Button titles are shown in upper case, so the expected title is upper-cased too.
			string deep = QuestTracker.GetQuestTitle("Deep_Salvage_Contract").ToUpper();
			var titles = panel.contractListLayout.GetComponentsInChildren<ContractButton>().Select(b => b.titleText.text).ToList();
			Assert.Contains(deep, titles);   // listed in the quest log's order
			// The listed titles follow the quest log's order for unassigned and active quests.
			Assert.Equal(QuestLog.GetAllQuests(QuestState.Unassigned | QuestState.Active).Select(q => QuestTracker.GetQuestTitle(q).ToUpper()).Where(titles.Contains), titles);
			GameManager.State.MaxTierUnlocked = 1;
			// Closing and reopening the bar rebuilds the list with the lowered tier.
			Click("BarScreen/CloseButton");
			Engine.RunFrames(60);
			GameBoot.Click("BarButton");
			Engine.RunFrames(30);
			Assert.DoesNotContain(deep, panel.contractListLayout.GetComponentsInChildren<ContractButton>().Select(b => b.titleText.text));

			// With a free place but too few credits, a mercenary cannot be hired.
			GameManager.State.Characters.RemoveAt(0);
			GameManager.State.Credits = 10;
			Click("BarScreen/mercenariesButton");
			Engine.RunFrames(30);
			Click("listPanel/layout/MercenaryListPanel.elementPrefab(Clone)");
			var mercs = Object.FindObjectOfType<MercenariesPanel>();
			Assert.False(mercs.acceptButton.interactable);
			// Called directly, bypassing the disabled button; still no hire and no credits taken.
			mercs.OnAcceptButton();
			Assert.Equal(2, GameManager.State.Characters.Count);
			Assert.Equal(10, Credits);
		}
	}
}
