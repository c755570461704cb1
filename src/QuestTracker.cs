/*
 * Tracks quest progress held in Dialogue System Lua quest fields and turns quest and entry state
 * changes into alerts, tutorials, sounds and relationship gains. Quest events reach
 * OnQuestStateChanged and OnQuestEntryStateChanged through listeners added in Start. Level-up,
 * kill and combat-end events arrive once HookEvents is called, and inventory events once
 * HookInventory is called. Kills feed UpdateKillProgress and inventory changes feed
 * UpdateItemProgress; both write Progress fields and can mark a quest or entry as succeeded. Entry
 * 0 stands for the quest's own Item_Goal, Kill_Goal, Goal and Progress fields, while entry N uses
 * the Entry_N_ names built by the naming helpers. The shared _itemsNeededForQuests map is rebuilt
 * after state changes and is used to flag inventory items kept back for quests.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.Events;
using PixelCrushers.DialogueSystem;


namespace Derelicts
{

    ///
    /// Tracks quests, updating quest states as dialogue conditions are met.
    ///
    public class QuestTracker : MonoBehaviour
    {



        /// <summary>
        /// Holds characters that levelled up since the last alert. Only the first addition
        /// schedules ShowLevelUp, which clears the list, so several level-ups within 0.3 s produce
        /// a single alert.
        /// </summary>
        private List<Character> _levelUpCharacters = new List<Character>();
        /// <summary>
        /// Maps item database names to the total count that active quests and their assigned
        /// entries require. It is created in Start, so it is null until Start has run. It is
        /// rebuilt by UpdateItemsNeededForQuests.
        /// </summary>
        private Dictionary<string, int> _itemsNeededForQuests;

        /// <summary>
        /// The inventory whose events are currently subscribed. HookInventory compares against it
        /// so that the same inventory is not subscribed twice.
        /// </summary>
        private ItemInventory _currentInventory;



        /// <summary>
        /// Adds the quest listeners only when the DialogueManager carries a DialogueSystemEvents
        /// component; without one, quest and entry state changes never reach this class.
        /// </summary>
        private void Start()
        {
            var events = DialogueManager.Instance.GetComponent<DialogueSystemEvents>();
            if (events != null)
            {
                events.questEvents.onQuestStateChange.AddListener(OnQuestStateChanged);
                events.questEvents.onQuestEntryStateChange.AddListener(OnQuestEntryStateChanged);
            }

            _itemsNeededForQuests = new Dictionary<string, int>();
        }

        /// <summary>
        /// Subscribes to the game-wide level-up, kill and combat-end events. Each call adds another
        /// subscription, so a second call makes every handler run twice per event.
        /// </summary>
        public void HookEvents()
        {
            Events.OnLevelUp += OnLevelUp;
            Events.OnUnitKilled += OnUnitKilled;
            Events.OnCombatEnded += OnCombatEnded;

            Debug.Log("QuestTracker events hooked");
        }


        public void HookInventory()
        {
            // Compares by reference, so calling this again after GameManager.State.Inventory is
            // replaced hooks the new inventory, while repeated calls with the same inventory do
            // nothing.
            if (GameManager.State.Inventory != _currentInventory)
            {
                GameManager.State.Inventory.OnItemAdded += OnItemsAdded;
                GameManager.State.Inventory.OnItemChanged += OnItemChanged;
                _currentInventory = GameManager.State.Inventory;
                Debug.Log("QuestTracker inventory hooked");
            }
        }

        /// <summary>
        /// Removes the listeners added in Start, HookInventory and HookEvents. HasInstance is
        /// checked before each manager is touched during teardown.
        /// </summary>
        private void OnDestroy()
        {
            if (DialogueManager.HasInstance)
            {
                var events = DialogueManager.Instance.GetComponent<DialogueSystemEvents>();
                if (events != null)
                {
                    events.questEvents.onQuestStateChange.RemoveListener(OnQuestStateChanged);
                    events.questEvents.onQuestEntryStateChange.RemoveListener(OnQuestEntryStateChanged);
                }
            }

            if (GameManager.HasInstance)
            {
                GameManager.State.Inventory.OnItemAdded -= OnItemsAdded;
                GameManager.State.Inventory.OnItemChanged -= OnItemChanged;
            }

            Events.OnLevelUp -= OnLevelUp;
            Events.OnUnitKilled -= OnUnitKilled;
            Events.OnCombatEnded -= OnCombatEnded;
        }

        /// <summary>
        /// Returns the live map rather than a copy, so callers see later rebuilds, and any change
        /// they make alters what CheckQuestItems and OnItemsAdded use.
        /// </summary>
        public Dictionary<string, int> GetItemsNeededForQuests()
        {
            return _itemsNeededForQuests;
        }

        /// <summary>
        /// Reads the quest's Ship field and returns its ActorsQuests localization when that table
        /// has the value as a key; otherwise it returns the raw field. ExpandTags uses the result
        /// for [SHIP].
        /// </summary>
        private static string GetShipName(string quest)
        {
            var ship = DialogueLua.GetQuestField(quest, "Ship").AsString;
            if (Localize.ContainsField(ship, Localize.TextTable.ActorsQuests))
            {
                return Localize.GetText(ship, Localize.TextTable.ActorsQuests);
            }
            return ship;
        }






        /// <summary>
        /// Splits Tags on commas and spaces, drops empty pieces and looks for an exact,
        /// case-sensitive match. For example, "Tier2, Salvage" gives ["Tier2", "Salvage"], so
        /// "Salvage" matches and "salvage" does not.
        /// </summary>
        public static bool QuestHasTag(string quest, string tag)
        {
            var tags = DialogueLua.GetQuestField(quest, "Tags").AsString.Split(new char[] {',', ' '}, StringSplitOptions.RemoveEmptyEntries);
            return Array.IndexOf(tags, tag) != -1;
        }

        /// <summary>
        /// Checks Tier1, then Tier2, then Tier3, returning the first one found, or 0 when none is
        /// present. A quest tagged "Tier3,Tier1" therefore reports 1.
        /// </summary>
        public static int GetQuestTier(string quest)
        {
            var tags = DialogueLua.GetQuestField(quest, "Tags").AsString.Split(new char[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (Array.IndexOf(tags, "Tier1") != -1)
            {
                return 1;
            }
            else if (Array.IndexOf(tags, "Tier2") != -1)
            {
                return 2;
            }
            else if (Array.IndexOf(tags, "Tier3") != -1)
            {
                return 3;
            }
            return 0;
        }

        /// <summary>
        /// The text key starts as the quest name, is replaced by BaseQuest when that is set, and
        /// then by Variation when that is set, so Variation wins over both. When HabitationName is
        /// set, its localized text comes first, followed by a blank line. Tags are always expanded
        /// against the quest itself, so a variant's own fields fill them.
        /// </summary>
        public static string GetQuestDescription(string quest)
        {
            var key = quest;

            var baseQuest = DialogueLua.GetQuestField(quest, "BaseQuest").AsString;
            if (!string.IsNullOrEmpty(baseQuest))
            {
                key = baseQuest;
            }

            var variation = DialogueLua.GetQuestField(quest, "Variation").AsString;
            if (!string.IsNullOrEmpty(variation))
            {
                key = variation;
            }

            var builder = new StringBuilder();

            var location = DialogueLua.GetQuestField(quest, "HabitationName").AsString;
            if (!string.IsNullOrEmpty(location))
            {
                builder.Append(Localize.GetText(location, Localize.TextTable.ActorsQuests));
                builder.Append("\n\n");
            }

            // A key of "Rescue Crew" becomes "Rescue_Crew", giving the lookup
            // "Quest/Rescue_Crew/Description".
            var key2 = DialogueLua.SpacesToUnderscores(key);
            var questDescription = Localize.GetText($"Quest/{key2}/Description", Localize.TextTable.ActorsQuests);

            builder.Append(ExpandTags(quest, questDescription));

            return builder.ToString();
        }

        /// <summary>
        /// Chooses the key the same way as GetQuestDescription (Variation over BaseQuest over the
        /// quest name), looks up "Quest/&lt;key&gt;/Name" and adds no location line.
        /// </summary>
        public static string GetQuestTitle(string quest)
        {
            var key = quest;

            var baseQuest = DialogueLua.GetQuestField(quest, "BaseQuest").AsString;
            if (!string.IsNullOrEmpty(baseQuest))
            {
                key = baseQuest;
            }

            var variation = DialogueLua.GetQuestField(quest, "Variation").AsString;
            if (!string.IsNullOrEmpty(variation))
            {
                key = variation;
            }

            var key2 = DialogueLua.SpacesToUnderscores(key);
            var questName = Localize.GetText($"Quest/{key2}/Name", Localize.TextTable.ActorsQuests);
            return ExpandTags(quest, questName);
        }

        /// <summary>
        /// Entry text is keyed by BaseQuest or the quest name only; Variation is ignored, so
        /// variants share their base quest's entry texts while tags still expand from the variant's
        /// own fields. Entry numbers go into the key 1-based, as in "Quest/Rescue_Crew/Entry/2".
        /// </summary>
        public static string GetQuestEntryName(string quest, int entry)
        {
            var key = quest;

            var baseQuest = DialogueLua.GetQuestField(quest, "BaseQuest").AsString;
            if (!string.IsNullOrEmpty(baseQuest))
            {
                key = baseQuest;
            }

            var key2 = DialogueLua.SpacesToUnderscores(key);
            var entryText = Localize.GetText($"Quest/{key2}/Entry/{entry}", Localize.TextTable.ActorsQuests);
            return ExpandTags(quest, entryText);
        }

        /// <summary>
        /// Returns the raw Group field; GetQuestDetails compares it with "Main" and "Side".
        /// </summary>
        public static string GetQuestGroup(string quest)
        {
            return DialogueLua.GetQuestField(quest, "Group").AsString;
        }




        /// <summary>
        /// Builds the rich text for a quest's detail view. It always starts with the description.
        /// For Main or Side quests, or any quest whose Is_Contract is false, it adds one line per
        /// active or succeeded entry; contracts outside those groups show only the description.
        /// </summary>
        public string GetQuestDetails(string quest)
        {
            var builder = new StringBuilder();
            builder.Append(GetQuestDescription(quest));

            if (GetQuestGroup(quest) == "Main" || GetQuestGroup(quest) == "Side" ||
                !DialogueLua.GetQuestField(quest, "Is_Contract").AsBool)
            {
                builder.Append("\n\n");

                var entryCount = QuestLog.GetQuestEntryCount(quest);
                // Entries are numbered from 1 up to the entry count, matching the Entry_N field
                // names.
                for (var entryIndex = 1; entryIndex <= entryCount; entryIndex++)
                {
                    var state = QuestLog.GetQuestEntryState(quest, entryIndex);
                    var entryName = GetQuestEntryName(quest, entryIndex);
                    // GetQuestEntryName has already expanded tags, so this second pass only
                    // changes text whose first expansion still contains tags.
                    entryName = ExpandTags(quest, entryName);
                    Debug.Log($"{entryIndex} {state} {entryName}");
                    // Unassigned and failed entries are left out. Succeeded entries get a green
                    // checkmark sprite and active ones a dash, and the pos tag starts every entry
                    // text at the same horizontal offset.
                    if (state == QuestState.Active || state == QuestState.Success)
                    {
                        if (state == QuestState.Success)
                        {
                            builder.Append("<sprite name=\"Checkmark\" color=#10a010>");

                        }
                        else
                        {
                            builder.Append("-");
                        }

                        builder.Append("<pos=6em>");
                        builder.Append(entryName);
                        builder.Append("</pos>\n");
                    }
                }
            }

            return builder.ToString();
        }

        ///
        /// Sets/updates dictionary of items that are required to complete active quest objectives.
        ///
        private void UpdateItemsNeededForQuests()
        {
            // The map is cleared and rebuilt on every call, so items belonging to quests that are
            // no longer active drop out. Counts come from the Goal fields, not from what remains:
            // two active quests each needing 3 "Scrap" give Scrap -> 6, whatever their progress.
            _itemsNeededForQuests.Clear();
            var quests = QuestLog.GetAllQuests(QuestState.Active);
            foreach (var quest in quests)
            {
                var itemName = DialogueLua.GetQuestField(quest, "Item_Goal").AsString;
                var progress = DialogueLua.GetQuestField(quest, "Progress").AsInt;
                // A quest-level goal counts only when Item_Goal is non-empty and Progress is not
                // -1, so a Progress of -1 leaves that goal out of the map.
                if (!string.IsNullOrEmpty(itemName) && progress != -1)
                {
                    var goal = DialogueLua.GetQuestField(quest, "Goal").AsInt;
                    if (_itemsNeededForQuests.ContainsKey(itemName))
                    {
                        _itemsNeededForQuests[itemName] += goal;
                    }
                    else
                    {
                        _itemsNeededForQuests.Add(itemName, goal);
                    }

                    Debug.Log($"update {itemName} {goal}");
                }

                var entryCount = QuestLog.GetQuestEntryCount(quest);
                for (var entry = 1; entry <= entryCount; entry++)
                {
                    // Entry goals are added for every entry that has been assigned, including
                    // succeeded and failed ones, not only active entries.
                    if (QuestLog.GetQuestEntryState(quest, entry) != QuestState.Unassigned)
                    {
                        itemName = DialogueLua.GetQuestField(quest, GetEntryItemGoalFieldName(entry)).AsString;
                        progress = DialogueLua.GetQuestField(quest, GetEntryProgressFieldName(entry)).AsInt;
                        if (!string.IsNullOrEmpty(itemName) && progress != -1)
                        {
                            var goal = DialogueLua.GetQuestField(quest, GetEntryGoalFieldName(entry)).AsInt;
                            if (_itemsNeededForQuests.ContainsKey(itemName))
                            {
                                _itemsNeededForQuests[itemName] += goal;
                            }
                            else
                            {
                                _itemsNeededForQuests.Add(itemName, goal);
                            }

                            Debug.Log($"update entry {itemName} {goal}");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Rebuilds the required-items map, recomputes item progress for all active quests, and
        /// then flags inventory items. For each database name, instances are counted in inventory
        /// order, and an instance is flagged only while the count is below the required total and
        /// it is not crew equipment. Example: with Scrap -&gt; 2 and three Scrap items, the first
        /// two are flagged and the third is cleared.
        /// </summary>
        public void CheckQuestItems()
        {
            UpdateItemsNeededForQuests();
            // A null item makes OnItemChanged run its full recount instead of returning early.
            OnItemChanged(0, null);

            Dictionary<string, int> checkedItems = new Dictionary<string, int>();

            foreach (var item in GameManager.State.Inventory.GetAllItems())
            {
                // Items whose names are not in the map keep whatever IsNeededForQuest value they
                // already had.
                if (_itemsNeededForQuests.ContainsKey(item.DatabaseName))
                {
                    if (!checkedItems.ContainsKey(item.DatabaseName))
                    {
                        checkedItems.Add(item.DatabaseName, 0);
                    }

                    // The counter also rises for crew equipment, so a crew-equipment instance uses
                    // up one of the required slots without being flagged itself.
                    if (checkedItems[item.DatabaseName] < _itemsNeededForQuests[item.DatabaseName] && !item.IsCrewEquipment())
                    {
                        item.IsNeededForQuest = true;
                    }
                    else
                    {
                        item.IsNeededForQuest = false;
                    }

                    checkedItems[item.DatabaseName]++;
                }
            }
        }



        /// <summary>
        /// The character and level values are only used to count pending level-ups; one alert
        /// follows 0.3 s after the first level-up in a burst.
        /// </summary>
        private void OnLevelUp(Character character, int oldLevel, int newLevel)
        {
            _levelUpCharacters.Add(character);

            if (_levelUpCharacters.Count == 1)
            {
                Invoke(nameof(ShowLevelUp), 0.3f);
            }
        }

        /// <summary>
        /// Shows a generic level-up alert for 2 seconds and clears the pending list, so the next
        /// level-up schedules a new alert. It then triggers the level-up tutorial and plays a
        /// sound.
        /// </summary>
        private void ShowLevelUp()
        {
            DerelictsDialogueUI.Instance.ShowAlert($"<color=#beb4b4>{Localize.GetText("UI/LevelUp", Localize.TextTable.Default)}</color>\n\n" +
                                                   $"{Localize.GetText("UI/AbilityPointsAvailable", Localize.TextTable.Default)}",
                                                   2f);
            _levelUpCharacters.Clear();
            Events.Tutorial("09_LevelUp");

            AudioManager.PlayUISound("Level Up");
        }


        /// <summary>
        /// Responds to quest state changes. Active builds a new-mission alert, runs any StartRecipe
        /// and syncs the quest's item goal with the inventory. Success runs the Cleanup Lua, builds
        /// a completed alert, plays the tutorial and sound, and raises relationship with the origin
        /// habitation. Failure queues its own two alerts and returns early. Every branch rebuilds
        /// the required-items map.
        /// </summary>
        private void OnQuestStateChanged(string quest)
        {
            Debug.Log("Quest state changed: " + quest + " -> " + QuestLog.GetQuestState(quest));

            var builder = new StringBuilder();

            var questState = QuestLog.GetQuestState(quest);

            var displayTime = 2f;

            if (questState == QuestState.Active)
            {
                builder.Append($"<color=#d0d0d0>{Localize.GetText("QuestLog/NewMission", Localize.TextTable.Default)}</color>\n\n");
                builder.Append(GetQuestTitle(quest));

                // StartRecipe names a resource that RunQuestStartRecipe loads and feeds to the
                // quest content generator.
                var startRecipe = DialogueLua.GetQuestField(quest, "StartRecipe").AsString;
                if (!string.IsNullOrEmpty(startRecipe))
                {
                    RunQuestStartRecipe(quest, startRecipe);
                }

                var itemGoal = DialogueLua.GetQuestField(quest, "Item_Goal").AsString;
                if (!string.IsNullOrEmpty(itemGoal))
                {
                    // Entry 0 means the quest's own goal; if the inventory already holds enough
                    // items, this call can mark the quest succeeded straight away.
                    UpdateItemProgress(quest, 0, itemGoal);
                }

                AudioManager.PlayUISound("Mission Accepted");
            }
            else if (questState == QuestState.Success)
            {
                var cleanup = DialogueLua.GetQuestField(quest, "Cleanup").AsString;
                if (!string.IsNullOrEmpty(cleanup))
                {
                    // Cleanup holds Lua source that is run as-is through the Dialogue System.
                    Lua.Run(cleanup);
                }

                builder.Append($"<color=#d0d0d0>{GetQuestTitle(quest)}</color>\n\n");
                builder.Append($"<color=#10a010>{Localize.GetText("QuestLog/MissionCompleted", Localize.TextTable.Default)}</color>");
                displayTime = 3f;

                // When a conversation is active, the tutorial and sound are deferred until it ends
                // rather than firing during the dialogue.
                if (DialogueManager.HasInstance && DialogueManager.Instance.IsConversationActive)
                {
                    DerelictsDialogueUI.Instance.CallAfterConversationEnd(delegate
                    {
                        Events.Tutorial("15_MissionCompleted");
                        AudioManager.PlayUISound("Mission Completed");
                    });
                }
                else
                {
                    Events.Tutorial("15_MissionCompleted");
                    AudioManager.PlayUISound("Mission Completed");
                }

                // Increase relationship on quest complete
                var questOrigin = DialogueLua.GetQuestField(quest, "Habitation").AsString;
                if (!string.IsNullOrEmpty(questOrigin))
                {
                    var habitationTile = GameManager.Instance.MapView.Map.GetTile(questOrigin);
                    if (habitationTile != null)
                    {
                        var encounterTile = habitationTile.GetContents<EncounterTile>();
                        if (encounterTile != null)
                        {
                            // Random.Range with int arguments excludes its maximum, hence the +1:
                            // with min 2 and max 5, the increase is 2, 3, 4 or 5.
                            encounterTile.IncreaseEV("Relationship", UnityEngine.Random.Range(GameManager.Config.minHabitationQuestRelationshipIncrease,
                                                                                                         GameManager.Config.maxHabitationQuestRelationshipIncrease + 1));
                        }
                    }
                }
            }
            else if (questState == QuestState.Failure)
            {
                // Two alerts are queued: the plain title for 1.5 s, then the title struck through
                // for 2 s.
                DerelictsDialogueUI.Instance.ShowAlertTimed($"<color=#d0d0d0>{GetQuestTitle(quest)}</color>\n", 1.5);
                DerelictsDialogueUI.Instance.ShowAlertTimed($"<color=#a94976><s>{GetQuestTitle(quest)}</s></color>\n", 2.0);
                UpdateItemsNeededForQuests();
                // Returns before the shared alert below, because the failure alerts are already
                // queued.
                return;
            }

            UpdateItemsNeededForQuests();

            DerelictsDialogueUI.Instance.ShowAlertTimed(builder.ToString(), displayTime);
        }

        /// <summary>
        /// Does nothing unless the quest itself is active. An entry turning active syncs its item
        /// goal with the inventory. An entry succeeding plays the checkpoint tutorial (after any
        /// conversation), shows the entry line unticked and then ticked, and may activate the next
        /// entry. Both paths rebuild the required-items map.
        /// </summary>
        private void OnQuestEntryStateChanged(string quest, int entry)
        {
            if (QuestLog.GetQuestState(quest) != QuestState.Active)
            {
                return;
            }
            Debug.Log("Quest entry state changed: " + quest + ":" + entry + " -> " + QuestLog.GetQuestEntryState(quest, entry));
            if (QuestLog.GetQuestEntryState(quest, entry) == QuestState.Active)
            {
                var itemGoal = DialogueLua.GetQuestField(quest, GetEntryItemGoalFieldName(entry)).AsString;
                if (!string.IsNullOrEmpty(itemGoal))
                {
                    UpdateItemProgress(quest, entry, itemGoal);
                }

                UpdateItemsNeededForQuests();
                return;
            }
            else if (QuestLog.GetQuestEntryState(quest, entry) == QuestState.Success)
            {
                var builder = new StringBuilder();

                if (DialogueManager.HasInstance && DialogueManager.Instance.IsConversationActive)
                {
                    DerelictsDialogueUI.Instance.CallAfterConversationEnd(delegate
                    {
                        Events.Tutorial("08_MissionCheckpoint");
                    });
                }
                else
                {
                    Events.Tutorial("08_MissionCheckpoint");
                }

                builder.Append($"<color=#d0d0d0>{GetQuestTitle(quest)}</color>\n\n");
                // The same entry line appears first plain for 1 second, then with the checkmark
                // for 4 seconds; the trailing newline from GetEntryLine is trimmed each time.
                builder.Append(GetEntryLine(quest, entry, false));
                DerelictsDialogueUI.Instance.ShowAlertTimed(builder.ToString().TrimEnd('\n'), 1.0);

                AudioManager.PlayUISound("Mission Updated");

                builder = new StringBuilder();
                builder.Append($"<color=#d0d0d0>{GetQuestTitle(quest)}</color>\n\n");
                builder.Append(GetEntryLine(quest, entry, true));
                DerelictsDialogueUI.Instance.ShowAlertTimed(builder.ToString().TrimEnd('\n'), 4.0);

                // If the entry was completed (progress is reset to zero on auto-complete), activate the next quest entry
                if (DialogueLua.GetQuestField(quest, GetEntryProgressFieldName(entry)).AsInt > 0 && QuestLog.GetQuestEntryCount(quest) > entry)
                {
                    // For example, Entry_2_Progress 3 on a quest with three entries activates
                    // entry 3, while a progress of 0, or entry 3 of 3, activates nothing.
                    Debug.Log($"Auto-activated quest {quest} entry {entry + 1}");
                    DerelictsDialogueUI.Instance.SetQuestEntryState(quest, entry + 1, "active");
                }
            }

            UpdateItemsNeededForQuests();
        }


        /// <summary>
        /// Only the null-item call does any work. It recomputes each active quest's Item_Goal
        /// progress and each succeeded entry's item progress from current inventory counts. For a
        /// succeeded entry, UpdateItemProgress can only rewrite progress, activate a next entry
        /// that is still unassigned, or reopen a crew-equipment entry whose count fell below its
        /// goal.
        /// </summary>
        private void OnItemChanged(int index, InventoryItem item)
        {

            // We get OnItemChanged calls when resource does not change, but
            // could be considering bulk quantity is part of item name, for now ignore those.
            if (item != null)
            {
                return;
            }

            var quests = QuestLog.GetAllQuests(QuestState.Active);

            foreach (var quest in quests)
            {
                var itemName = DialogueLua.GetQuestField(quest, "Item_Goal").AsString;
                if (!string.IsNullOrEmpty(itemName))
                {
                    UpdateItemProgress(quest, 0, itemName);
                }

                var entryCount = QuestLog.GetQuestEntryCount(quest);
                for (var entry = 1; entry <= entryCount; entry++)
                {
                    if (QuestLog.GetQuestEntryState(quest, entry) == QuestState.Success)
                    {
                        itemName = DialogueLua.GetQuestField(quest, GetEntryItemGoalFieldName(entry)).AsString;
                        if (!string.IsNullOrEmpty(itemName))
                        {
                            UpdateItemProgress(quest, entry, itemName);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Flags the added item as needed for a quest when its database name is in the map, it is
        /// not crew equipment and the inventory count is at or below the required total. It then
        /// updates progress for each active quest, and each active entry, whose goal name equals
        /// item.Name. Flagging keys on DatabaseName, while goal matching compares with Name.
        /// </summary>
        private void OnItemsAdded(int index, InventoryItem item)
        {
            if (item == null)
            {
                Debug.LogWarning("OnItemsAdded: item == null???");
                return;
            }

            // If item is required for a quest, mark the item as "needed for a quest" (for crew equipment)
            if (_itemsNeededForQuests.ContainsKey(item.DatabaseName) && !item.IsCrewEquipment() &&
                (GameManager.State.Inventory.GetItemCount(item.DatabaseName) <= _itemsNeededForQuests[item.DatabaseName]))
            {
                item.IsNeededForQuest = true;
            }

            var quests = QuestLog.GetAllQuests(QuestState.Active);

            foreach (var quest in quests)
            {
                var itemName = DialogueLua.GetQuestField(quest, "Item_Goal").AsString;
                if (itemName == item.Name)
                {
                    UpdateItemProgress(quest, 0, item.Name);
                }

                var entryCount = QuestLog.GetQuestEntryCount(quest);
                for (var entry = 1; entry <= entryCount; entry++)
                {
                    if (QuestLog.GetQuestEntryState(quest, entry) == QuestState.Active)
                    {
                        itemName = DialogueLua.GetQuestField(quest, GetEntryItemGoalFieldName(entry)).AsString;
                        if (itemName == item.Name)
                        {
                            UpdateItemProgress(quest, entry, itemName);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Sets a goal's Progress to the inventory count capped at its Goal, so progress falls as
        /// well as rises with the inventory. Example: Goal 5 with 7 items stores 5 and succeeds;
        /// with 3 items, it stores 3. A Goal of 0 or less is logged and nothing is written.
        /// </summary>
        private void UpdateItemProgress(string quest, int entry, string itemName)
        {
            var itemCount = GameManager.State.Inventory.GetItemCount(itemName);

            if (entry == 0) // check quest goal
            {
                // An already succeeded quest is left unchanged, so losing items afterwards never
                // lowers its Progress.
                if (QuestLog.GetQuestState(quest) == QuestState.Success)
                {
                    return;
                }

                var goal = DialogueLua.GetQuestField(quest, "Goal").AsInt;
                if (goal <= 0)
                {
                    Debug.LogError($"Quest {quest} has invalid Goal: {goal}");
                    return;
                }

                itemCount = Mathf.Min(itemCount, goal);
                Debug.Log($"UpdateItemProgress: {quest} {itemName} -> {itemCount}");
                DialogueLua.SetQuestField(quest, "Progress", itemCount);

                if (itemCount >= goal)
                {
                    QuestLog.SetQuestState(quest, QuestState.Success);
                }
            }
            else // check quest entry goal
            {
                var entryState = QuestLog.GetQuestEntryState(quest, entry);

                // Only active or succeeded entries are handled; unassigned and failed ones keep
                // their stored progress.
                if (entryState != QuestState.Active && entryState != QuestState.Success)
                {
                    return;
                }

                var goal = DialogueLua.GetQuestField(quest, GetEntryGoalFieldName(entry)).AsInt;
                if (goal <= 0)
                {
                    Debug.LogError($"Entry {entry} of quest {quest} has invalid Goal: {goal}");
                    return;
                }

                itemCount = Mathf.Min(itemCount, goal);
                Debug.Log($"UpdateItemProgress: {quest} {entry} {itemName} -> {itemCount}");
                DialogueLua.SetQuestField(quest, GetEntryProgressFieldName(entry), itemCount);

                // The item is created only to test IsCrewEquipment; a null result is treated as
                // not crew equipment.
                var inventoryItem = InventoryItem.CreateItemNamed(itemName);

                if (itemCount >= goal)
                {
                    if (entryState != QuestState.Success)
                    {
                        // Don't display "entry complete" alerts for crew equipment.
                        // They'll be alerted when the ship lands.
                        if (inventoryItem != null && inventoryItem.IsCrewEquipment())
                        {
                            DerelictsDialogueUI.Instance.MuteAlerts = true;
                            DerelictsDialogueUI.Instance.SetQuestEntryState(quest, entry, "success");
                            DerelictsDialogueUI.Instance.MuteAlerts = false;
                        }
                        else
                        {
                            DerelictsDialogueUI.Instance.SetQuestEntryState(quest, entry, "success");
                        }
                    }

                    // Activate next quest entry
                    if (QuestLog.GetQuestEntryCount(quest) > entry && QuestLog.GetQuestEntryState(quest, entry + 1) == QuestState.Unassigned)
                    {
                        DerelictsDialogueUI.Instance.SetQuestEntryState(quest, entry + 1, "active");
                    }
                }
                // This is a hack to fix a bug with crew equipment quest entries because we don't actually remove the crew equipment from the inventory.
                else if (itemCount < goal && inventoryItem != null && inventoryItem.IsCrewEquipment() && entryState == QuestState.Success)
                {
                    // Reverses the success of a crew-equipment entry whose count dropped below its
                    // goal. The entry goes back to active, and the following entry, if there is
                    // one, goes back to unassigned.
                    DerelictsDialogueUI.Instance.SetQuestEntryState(quest, entry, "active");
                    if (QuestLog.GetQuestEntryCount(quest) > entry)
                    {
                        DerelictsDialogueUI.Instance.SetQuestEntryState(quest, entry + 1, "unassigned");
                    }
                }
            }
        }



        /// <summary>
        /// One kill can add progress to several quests and entries at once. A quest's own Kill_Goal
        /// counts whatever the state of its entries.
        /// </summary>
        private void OnUnitKilled(CombatUnit unit)
        {
            var quests = QuestLog.GetAllQuests(QuestState.Active);
            foreach (var quest in quests)
            {
                var unitName = DialogueLua.GetQuestField(quest, "Kill_Goal").AsString;
                // Kill goals match the unit's Name exactly. Only active entries count a kill;
                // unassigned and succeeded ones are skipped.
                if (unitName == unit.Name)
                {
                    UpdateKillProgress(quest, 0);
                }

                var entryCount = QuestLog.GetQuestEntryCount(quest);
                for (var entry = 1; entry <= entryCount; entry++)
                {
                    unitName = DialogueLua.GetQuestField(quest, GetEntryKillGoalFieldName(entry)).AsString;
                    if (unitName == unit.Name && QuestLog.GetQuestEntryState(quest, entry) == QuestState.Active)
                    {
                        UpdateKillProgress(quest, entry);
                    }
                }
            }
        }


        /// <summary>
        /// After a player win, each active entry whose Entry_N_Kill_Spawn_Goal tag is carried by
        /// the EnemySpawnData on the player's current tile gets one progress step. This happens
        /// once per won combat, however many units died. A loss, no player, no tile or no spawn
        /// data does nothing.
        /// </summary>
        private void OnCombatEnded(CombatEnd result)
        {
            if (result != CombatEnd.PlayerWon)
            {
                return;
            }

            if (GameManager.Player == null || GameManager.Player.CurrentTile == null)
            {
                return;
            }

            var unitTags = GameManager.Player.CurrentTile.GetContentData<EnemySpawnData>();
            if (unitTags != null)
            {
                var quests = QuestLog.GetAllQuests(QuestState.Active);
                foreach (var quest in quests)
                {
                    var entryCount = QuestLog.GetQuestEntryCount(quest);
                    for (var entry = 1; entry <= entryCount; entry++)
                    {
                        var unitTag = DialogueLua.GetQuestField(quest, GetEntryKillSpawnGoalFieldName(entry)).AsString;
                        if (!string.IsNullOrEmpty(unitTag) && unitTags.HasTag(unitTag) &&
                            QuestLog.GetQuestEntryState(quest, entry) == QuestState.Active)
                        {
                            UpdateKillProgress(quest, entry);
                        }
                    }
                }
            }
        }


        ///
        /// Increases quest entry progress level by a specified amount.
        ///
        public void IncreaseEntryProgress(string quest, int entry, int increase)
        {
            // Only active entries change. Progress is capped at Goal: progress 2 with goal 5 and
            // an increase of 4 stores 5 and marks the entry succeeded. A Goal of 0 stores 0 and
            // succeeds at once, and a negative increase lowers progress.
            if (QuestLog.GetQuestEntryState(quest, entry) != QuestState.Active)
            {
                return;
            }

            var progressFieldName = GetEntryProgressFieldName(entry);
            var goalFieldName = GetEntryGoalFieldName(entry);

            var progress = DialogueLua.GetQuestField(quest, progressFieldName).AsInt;
            var goal = DialogueLua.GetQuestField(quest, goalFieldName).AsInt;

            progress = Mathf.Min(goal, progress + increase);
            DialogueLua.SetQuestField(quest, progressFieldName, progress);

            if (progress >= goal)
            {
                DerelictsDialogueUI.Instance.SetQuestEntryState(quest, entry, "success");
            }
        }

        ///
        /// Updates quest entry progress level (or quest progress level if no entry is specified).
        ///
        private void UpdateKillProgress(string quest, int entry)
        {
            // Each call adds exactly one, capped at Goal: Progress 4 of Goal 5 becomes 5 and
            // triggers success. Entry 0 succeeds the whole quest through QuestLog, while entries
            // go through DerelictsDialogueUI.SetQuestEntryState. Entry state is not checked here,
            // so callers filter for active entries.
            if (entry == 0) // check quest goal
            {
                var questProgress = DialogueLua.GetQuestField(quest, "Progress").AsInt;
                var questGoal = DialogueLua.GetQuestField(quest, "Goal").AsInt;

                if (questGoal <= 0)
                {
                    Debug.LogError($"Quest {quest} has invalid Goal: {questGoal}");
                    return;
                }

                questProgress = Mathf.Min(questProgress + 1, questGoal);
                DialogueLua.SetQuestField(quest, "Progress", questProgress);

                if (questProgress >= questGoal)
                {
                    QuestLog.SetQuestState(quest, QuestState.Success);
                }
            }
            else
            {
                var entryProgress = DialogueLua.GetQuestField(quest, GetEntryProgressFieldName(entry)).AsInt;
                var entryGoal = DialogueLua.GetQuestField(quest, GetEntryGoalFieldName(entry)).AsInt;

                if (entryGoal <= 0)
                {
                    Debug.LogError($"Entry {entry} of quest {quest} has invalid Goal: {entryGoal}");
                    return;
                }

                entryProgress = Mathf.Min(entryProgress + 1, entryGoal);
                DialogueLua.SetQuestField(quest, GetEntryProgressFieldName(entry), entryProgress);

                if (entryProgress >= entryGoal)
                {
                    DerelictsDialogueUI.Instance.SetQuestEntryState(quest, entry, "success");
                }
            }
        }


        #region Quest Naming Helpers

        /// <summary>
        /// Entry 2 gives "Entry_2_Item_Goal", and the sibling helpers give "Entry_2_Kill_Goal",
        /// "Entry_2_Kill_Spawn_Goal", "Entry_2_Progress" and "Entry_2_Goal". Quest data must use
        /// these exact names.
        /// </summary>
        public static string GetEntryItemGoalFieldName(int entry)
        {
            return string.Format("Entry_{0}_Item_Goal", entry);
        }
        public static string GetEntryKillGoalFieldName(int entry)
        {
            return string.Format("Entry_{0}_Kill_Goal", entry);
        }
        public static string GetEntryKillSpawnGoalFieldName(int entry)
        {
            return string.Format("Entry_{0}_Kill_Spawn_Goal", entry);
        }
        public static string GetEntryProgressFieldName(int entry)
        {
            return string.Format("Entry_{0}_Progress", entry);
        }
        public static string GetEntryGoalFieldName(int entry)
        {
            return string.Format("Entry_{0}_Goal", entry);
        }

        /// <summary>
        /// Completed lines are green with a checkmark sprite; other lines are light grey with two
        /// spaces in place of the icon. Both end in a newline that callers trim.
        /// </summary>
        private string GetEntryLine(string quest, int entry, bool completed)
        {
            var builder = new StringBuilder();
            builder.Append($"<color={(completed ? "#10a010" : "#d0d0d0")}>");
            builder.Append($"{((completed) ? "<sprite name=\"Checkmark\" color=#10a010> " : "  ")}{GetQuestEntryName(quest, entry)}</color>\n");
            return builder.ToString();
        }

        /// <summary>
        /// Replaces [SHIP] with the ship name, then, for each entry N, replaces [GOAL N], [AMOUNT
        /// N] and [PROGRESS N]. [AMOUNT N] becomes Entry_N_Goal, and [PROGRESS N] becomes
        /// "progress/goal"; for example, progress 2 of goal 5 gives "2/5". Quest-level Goal and
        /// Progress have no tags of their own.
        /// </summary>
        private static string ExpandTags(string quest, string text)
        {
            var expanded = text.Replace("[SHIP]", GetShipName(quest));

            var entryCount = QuestLog.GetQuestEntryCount(quest);
            for (var entry = 1; entry <= entryCount; entry++)
            {
                var itemName = DialogueLua.GetQuestField(quest, GetEntryItemGoalFieldName(entry)).AsString;
                // Without an item goal, the entry's kill goal is used, localized as a unit name.
                if (string.IsNullOrEmpty(itemName))
                {
                    itemName = DialogueLua.GetQuestField(quest, GetEntryKillGoalFieldName(entry)).AsString;
                    if (!string.IsNullOrEmpty(itemName))
                    {
                        itemName = UnitTemplate.GetLocalizedName(itemName);
                    }
                }
                else
                {
                    var localizedName = InventoryItem.GetLocalizedItemName(itemName);
                    // When no localized item name is found, the raw Item_Goal value stays.
                    if (!string.IsNullOrEmpty(localizedName))
                    {
                        itemName = localizedName;
                    }
                }

                // When neither goal name is set, [GOAL N] is left in the text unchanged.
                if (!string.IsNullOrEmpty(itemName))
                {
                    var goalTag = string.Format("[GOAL {0}]", entry);
                    expanded = expanded.Replace(goalTag, itemName);
                }

                var goal = DialogueLua.GetQuestField(quest, GetEntryGoalFieldName(entry)).AsInt;
                var amountTag = string.Format("[AMOUNT {0}]", entry);
                expanded = expanded.Replace(amountTag, goal.ToString());

                var progress = DialogueLua.GetQuestField(quest, GetEntryProgressFieldName(entry)).AsInt;
                var progressTag = string.Format("[PROGRESS {0}]", entry);
                var progress2 = string.Format("{0}/{1}", progress, goal);
                expanded = expanded.Replace(progressTag, progress2);
            }

            return expanded;
        }
        #endregion


        /// <summary>
        /// Loads the recipe TextAsset from the quest recipe resource path and passes it, with the
        /// map, the current ship's parameters and the quest, to the QuestContentGenerator on the
        /// GameManager. A recipe that fails to load is logged, and no content is generated.
        /// </summary>
        private static void RunQuestStartRecipe(string quest, string recipeName)
        {
            var src = Path.Combine(QuestContentGenerator.QuestRecipeResourcePath, recipeName);
            var asset = Resources.Load<TextAsset>(src);

            if (asset == null)
            {
                Debug.LogError("Failed to load quest start recipe: " + quest + " " + recipeName);
                return;
            }

            var generator = GameManager.Instance.GetComponent<QuestContentGenerator>();
            // HabitationOrigin is set only when the player stands on a habitation tile; otherwise
            // the generator keeps whatever origin it already had.
            if (GameManager.Player.CurrentTile.GetContents<HabitationTile>() != null)
            {
                generator.HabitationOrigin = GameManager.Player.CurrentTile;
            }
            generator.GenerateContent(GameManager.Instance.MapView.Map, null, GameManager.Instance.CurrentShip.Info.ShipParameters, quest, asset);
        }

    }
}
