/*
 * Runs conversations from a JSON dialogue database through a Dialogue System controller and a
 * standard dialogue UI built in code, with no scene. The constructor resets the engine and Lua,
 * builds the manager object inactive with the controller, an events component and a child UI, then
 * activates it. Dispose resets both again. Tests advance a conversation with OnContinue and
 * SelectResponse, then read subtitles, responses, Lua variables and quest states.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Derelicts;
using PixelCrushers.DialogueSystem;
using PixelCrushers.DialogueSystem.SequencerCommands;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
	// The engine, the Lua environment and the Dialogue Manager are global, so these run alone.
	[CollectionDefinition("Dialogue", DisableParallelization = true)]
	public class DialogueCollection { }

	[Collection("Dialogue")]
	public class DialogueTests : IDisposable
	{
		readonly GameObject _manager;
		readonly StandardDialogueUI _ui;
		/// <summary>
		/// Gives access to the quest and conversation UnityEvents the tests listen on.
		/// </summary>
		readonly DialogueSystemEvents _events;

		public DialogueTests()
		{
			Engine.Reset();
			Lua.ResetEnvironment();
			// The database file is read from Data/Dialogue next to the test assembly.
			var json = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Data", "Dialogue", "Dialogue Database.json"));
			// Built inactive so the database is in place when the controller's Awake runs, as a scene would have it.
			_manager = new GameObject("Dialogue Manager");
			_manager.SetActive(false);
			_manager.AddComponent<DialogueSystemController>().initialDatabase = DialogueDatabase.FromJson(json);
			_events = _manager.AddComponent<DialogueSystemEvents>();
			var uiObject = new GameObject("Dialogue UI");
			// The UI is a child of the manager, so it is activated with it.
			uiObject.transform.SetParent(_manager.transform, false);
			_ui = uiObject.AddComponent<StandardDialogueUI>();
			_manager.SetActive(true);
		}

		public void Dispose()
		{
			Engine.Reset();
			Lua.ResetEnvironment();
		}

		[Fact]
		public void TradeConversationRunsTheGameCommandAndScriptsAndReachesTheGameQuestEntryFunction()
		{
			// The game's dialogue UI registers its SetQuestEntryState over the built-in one when it starts.
			new GameObject("Game Dialogue UI").AddComponent<DerelictsDialogueUI>();
			// One frame lets the game UI start and register its function.
			Engine.RunFrames(1);
			var entryChanges = new List<string>();
			_events.questEvents.onQuestEntryStateChange.AddListener((quest, entry) => entryChanges.Add(quest + "/" + entry));
			Transform ended = null;
			_events.conversationEvents.onConversationEnd.AddListener(actor => ended = actor);
			// Passed as the conversation's actor; the end listener must receive this same
			// transform.
			var player = new GameObject("Player").transform;

			DialogueManager.StartConversation("Test/Trader", player);

			Assert.True(DialogueManager.IsConversationActive);
			Assert.Equal("Welcome, Ace.", _ui.CurrentSubtitle.formattedText.text);
			Assert.Equal(CharacterType.NPC, _ui.CurrentSubtitle.speakerInfo.characterType);
			// The line's sequence added the game's command; without the game's UI it stops at once.
			Assert.NotNull(_manager.GetComponent<SequencerCommandShowTradeWindow>());
			Engine.RunFrames(2);
			// Two frames later the command component has removed itself.
			Assert.Null(_manager.GetComponent<SequencerCommandShowTradeWindow>());
			Assert.Equal("Welcome, Ace.", _ui.CurrentSubtitle.formattedText.text);

			_ui.OnContinue();
			// "Steal" fails its condition, so only two responses show.
			Assert.Equal(new[] { "Trade", "Leave" }, Array.ConvertAll(_ui.CurrentResponses, r => r.formattedText.text));

			_ui.SelectResponse(0);
			// Selecting Trade left Credits at 5.
			Assert.Equal(5, DialogueLua.GetVariable("Credits").AsInt);
			// 2.5 seconds pass before the next subtitle is read.
			Engine.RunSeconds(2.5f);
			Assert.Equal("Pleasure doing business.", _ui.CurrentSubtitle.formattedText.text);
			Assert.Equal(QuestState.Success, QuestLog.GetQuestEntryState("Trade Run", 2));
			// Exactly one entry change, raised through the game's function.
			Assert.Equal(new[] { "Trade Run/2" }, entryChanges);

			_ui.OnContinue();
			Assert.False(DialogueManager.IsConversationActive);
			Assert.Same(player, ended);
			Assert.False(_ui.isOpen);
		}

		[Fact]
		public void UnknownConversationAndSecondStartAreRefused()
		{
			DialogueManager.StartConversation("Test/Missing");
			// An unknown title starts nothing.
			Assert.False(DialogueManager.IsConversationActive);

			DialogueManager.StartConversation("Test/Trader");
			// This second start at entry 5 comes while a conversation is active, and the first
			// line stays.
			DialogueManager.Instance.StartConversation("Test/Trader", null, null, 5);
			Assert.Equal("Welcome, Ace.", _ui.CurrentSubtitle.formattedText.text);

			// Restarting at an entry after a stop, as the game's RestartConversation does.
			DialogueManager.Instance.StopConversation();
			// Once stopped, the same conversation restarts at entry 5, the closing line.
			DialogueManager.Instance.StartConversation(DialogueManager.Instance.LastConversationStarted, null, null, 5);
			Assert.Equal("Pleasure doing business.", _ui.CurrentSubtitle.formattedText.text);
		}

		[Fact]
		public void ResetDatabaseRestoresTheDatabaseValuesInLua()
		{
			QuestLog.SetQuestState("Trade Run", QuestState.Success);
			DialogueLua.SetVariable("Credits", 99);

			// Quest states, variables and actor and conversation fields are put back to the
			// database's values.
			DialogueManager.ResetDatabase(DatabaseResetOptions.KeepAllLoaded);

			Assert.Equal(QuestState.Active, QuestLog.GetQuestState("Trade Run"));
			// 15 is the database's value, replacing the 99 set above.
			Assert.Equal(15, DialogueLua.GetVariable("Credits").AsInt);
			Assert.Equal(40, DialogueLua.GetActorField("Trader", "InitialCredits").AsInt);
			Assert.True(DialogueLua.GetConversationField(1, "RandomEncounter").AsBool);
			Assert.Equal(new[] { "Trade Run" }, QuestLog.GetAllQuests(QuestState.Active, true, "Side"));
		}
	}
}
