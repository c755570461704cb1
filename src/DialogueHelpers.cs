/*
 * Exposes game operations to dialogue Lua scripts. Start registers them once, either as raw
 * handlers taking a LuaValue[] through Lua.Environment.Register, or as typed private instance
 * methods found by reflection through Lua.RegisterFunction; it also publishes a RoomCondition
 * table of MapTile.StatusFlags values. Handlers read and change shared state through
 * GameManager.State, GameManager.Player, CombatManager, the map view and the dialogue UI
 * singletons. Typed handlers get Lua numbers as double and truncate them with int casts, while raw
 * handlers check argument count and type themselves and return nil when they fail. The public
 * static helpers can also be called without an instance.
 */
using System;
using System.Collections;
using System.Text;
using System.Collections.Generic;
using System.Linq;
using PixelCrushers.DialogueSystem;
using Language.Lua;
using UnityEngine;
using DG.Tweening;
using System.IO;
using System.Reflection;

namespace Derelicts
{
    // Global functions for Lua.
    public class DialogueHelpers : MonoBehaviour
    {
        /// <summary>
        /// Unity calls Start once, before this component's first update, so none of the Lua
        /// functions below exist for scripts until it has run. The three register methods come
        /// first; the raw handlers and the RoomCondition table follow.
        /// </summary>
        void Start()
        {
            RegisterFunctions();
            RegisterMapFunctions();
            RegisterCrewFunctions();
            // SetEV has two overloads, and only the one taking just a LuaValue[] has the raw
            // handler shape, so that is the overload bound here. It always targets the player's
            // current tile.
            Lua.Environment.Register("SetEV", SetEV);
            Lua.Environment.Register("SetTileEV", SetTileEV);
            Lua.Environment.Register("GetEV", GetEV);
            Lua.Environment.Register("GiveBonusStats", GiveBonusStats);
            // Scripts call this as Length(t). It counts only the list part of a table, not its
            // named fields.
            Lua.Environment.Register("Length", GetTableLength);
            // Adds findindex into Lua's own global table library, so scripts call it as
            // table.findindex(t, value) beside the standard table functions.
            LuaTable tableLib = Lua.Environment.GetValue("table") as LuaTable;
            tableLib.Register("findindex", TableFindIndex);

            // Register RoomCondition table.
            LuaTable roomConditions = new LuaTable();
            // Each enum member becomes a named number in the table. For example,
            // RoomCondition.Locked holds the numeric value of MapTile.StatusFlags.Locked, and
            // scripts pass such numbers to SetRoomCondition or SetAreaCondition, which cast them
            // back to the flags type.
            foreach (int flag in Enum.GetValues(typeof(MapTile.StatusFlags)))
            {
                roomConditions.SetNameValue(Enum.GetName(typeof(MapTile.StatusFlags), flag), new LuaNumber(flag));
            }
            // The table is set as a global, so it is shared by every script that runs afterwards.
            Lua.Environment.SetNameValue("RoomCondition", roomConditions);
        }

        /// <summary>
        /// Each typed binding looks up a non-public instance method by its exact name. If a method
        /// is renamed without changing the string here, GetMethod returns null for that binding. In
        /// this group the Lua name always equals the C# method name.
        /// </summary>
        void RegisterFunctions()
        {
            // MakeTestShip is bound raw because it takes any number of trailing quest names, which
            // a fixed typed signature cannot express.
            Lua.Environment.Register("MakeTestShip", MakeTestShip);

            // Use reflection to bind all lua functions.
            Lua.RegisterFunction("GetText", this, GetType().GetMethod("GetText", BindingFlags.NonPublic | BindingFlags.Instance));

            Lua.RegisterFunction("SetOverrideName", this, GetType().GetMethod("SetOverrideName", BindingFlags.NonPublic | BindingFlags.Instance));

            Lua.RegisterFunction("StartConversation", this, GetType().GetMethod("StartConversation", BindingFlags.NonPublic | BindingFlags.Instance));

            Lua.RegisterFunction("RestartConversation", this, GetType().GetMethod("RestartConversation", BindingFlags.NonPublic | BindingFlags.Instance));

            Lua.RegisterFunction("RetreatToPreviousTile", this, GetType().GetMethod("RetreatToPreviousTile", BindingFlags.NonPublic | BindingFlags.Instance));

            Lua.RegisterFunction("CompleteItemGoal", this, GetType().GetMethod("CompleteItemGoal", BindingFlags.NonPublic | BindingFlags.Instance));

            Lua.RegisterFunction("SetQuestItem", this, GetType().GetMethod("SetQuestItem", BindingFlags.NonPublic | BindingFlags.Instance));

            Lua.RegisterFunction("GenerateMod", this, GetType().GetMethod("GenerateMod", BindingFlags.NonPublic | BindingFlags.Instance));

            Lua.RegisterFunction("GenerateItem", this, GetType().GetMethod("GenerateItem", BindingFlags.NonPublic | BindingFlags.Instance));

            Lua.RegisterFunction("GenerateItems", this, GetType().GetMethod("GenerateItems", BindingFlags.NonPublic | BindingFlags.Instance));

            Lua.RegisterFunction("ShowCredits", this, GetType().GetMethod("ShowCredits", BindingFlags.NonPublic | BindingFlags.Instance));

            Lua.RegisterFunction("QuitToMainMenu", this, GetType().GetMethod("QuitToMainMenu", BindingFlags.NonPublic | BindingFlags.Instance));

            Lua.RegisterFunction("DeleteCurrentSave", this, GetType().GetMethod("DeleteCurrentSave", BindingFlags.NonPublic | BindingFlags.Instance));

            Lua.RegisterFunction("AlmostKillCrew", this, GetType().GetMethod("AlmostKillCrew", BindingFlags.NonPublic | BindingFlags.Instance));

            Lua.RegisterFunction("AlmostKillEnemies", this, GetType().GetMethod("AlmostKillEnemies", BindingFlags.NonPublic | BindingFlags.Instance));

            Lua.RegisterFunction("Win", this, GetType().GetMethod("Win", BindingFlags.NonPublic | BindingFlags.Instance));

            Lua.RegisterFunction("UnlockTier", this, GetType().GetMethod("UnlockTier", BindingFlags.NonPublic | BindingFlags.Instance));

            Lua.RegisterFunction("MaxTierUnlocked", this, GetType().GetMethod("MaxTierUnlocked", BindingFlags.NonPublic | BindingFlags.Instance));

            Lua.RegisterFunction("AddLocationData", this, GetType().GetMethod("AddLocationData", BindingFlags.NonPublic | BindingFlags.Instance));

            Lua.RegisterFunction("GetLocationData", this, GetType().GetMethod("GetLocationData", BindingFlags.NonPublic | BindingFlags.Instance));

            Lua.RegisterFunction("GetNumberOfNewShips", this, GetType().GetMethod("GetNumberOfNewShips", BindingFlags.NonPublic | BindingFlags.Instance));

            Lua.RegisterFunction("UpdateStarmap", this, GetType().GetMethod("UpdateStarmap", BindingFlags.NonPublic | BindingFlags.Instance));

            Lua.RegisterFunction("UnlockAllShips", this, GetType().GetMethod("UnlockAllShips", BindingFlags.NonPublic | BindingFlags.Instance));

            Lua.RegisterFunction("UnlockAchievement", this, GetType().GetMethod("UnlockAchievement", BindingFlags.NonPublic | BindingFlags.Instance));

            Lua.RegisterFunction("ResetAchievements", this, GetType().GetMethod("ResetAchievements", BindingFlags.NonPublic | BindingFlags.Instance));

            Lua.RegisterFunction("GetAchievementStat", this, GetType().GetMethod("GetAchievementStat", BindingFlags.NonPublic | BindingFlags.Instance));

            Lua.RegisterFunction("StartEndingSequence", this, GetType().GetMethod("StartEndingSequence", BindingFlags.NonPublic | BindingFlags.Instance));

            Lua.RegisterFunction("ShowQuests", this, GetType().GetMethod("ShowQuests", BindingFlags.NonPublic | BindingFlags.Instance));

            Lua.RegisterFunction("RunQuestRecipe", this, GetType().GetMethod("RunQuestRecipe", BindingFlags.NonPublic | BindingFlags.Instance));

            Lua.RegisterFunction("GetRandomName", this, GetType().GetMethod("GetRandomName", BindingFlags.NonPublic | BindingFlags.Instance));

            Lua.RegisterFunction("StartAlertGroup", this, GetType().GetMethod("StartAlertGroup", BindingFlags.NonPublic | BindingFlags.Instance));

            Lua.RegisterFunction("EndAlertGroup", this, GetType().GetMethod("EndAlertGroup", BindingFlags.NonPublic | BindingFlags.Instance));
        }

        #region Dialogue Functions

        /// <summary>
        /// Looks the key up in the default localization table and returns the result to the script
        /// as a string.
        /// </summary>
        string GetText(string text)
        {
            return Localize.GetText(text, Localize.TextTable.Default);
        }

        /// <summary>
        /// Finds an active scene object by exact name, then reuses its OverrideActorName component
        /// or adds one, so repeated calls overwrite a single override value instead of stacking
        /// components. A missing object makes the call do nothing beyond the two log lines.
        /// </summary>
        void SetOverrideName(string gameObjectName, string newName)
        {
            Debug.Log("override " + gameObjectName + " " + newName);
            var go = GameObject.Find(gameObjectName);
            Debug.Log(go);
            if (go == null) return;
            var overrideName = go.GetComponent<OverrideActorName>() ?? go.AddComponent<OverrideActorName>();
            overrideName.overrideName = newName;
        }

        /// <summary>
        /// The player's transform is passed as the actor transform for the new conversation.
        /// </summary>
        void StartConversation(string conversation)
        {
            DialogueManager.StartConversation(conversation, GameManager.Player.transform);
        }

        /// <summary>
        /// Jumps the active conversation back to a given dialogue entry. Lua passes the id as a
        /// double, so 4.0 becomes entry 4.
        /// </summary>
        void RestartConversation(double entryID)
        {
            Debug.Log("restart " + (int)entryID);
            
            // The dialogue UI is told about the restart before the conversation is stopped and
            // started again.
            var dialogueUI = DialogueManager.Instance.DialogueUI as DerelictsDialogueUI;
            if (dialogueUI != null) dialogueUI.OnConversationRestart();

            // The conversation title and actor are read before StopConversation, so the new start
            // reuses the same conversation and actor.
            string id = DialogueManager.Instance.LastConversationStarted;
            var npc = DialogueManager.Instance.CurrentActor;
            DialogueManager.Instance.StopConversation();
            // The last argument is the entry to start from, which makes the conversation resume at
            // the requested node rather than at its first entry.
            DialogueManager.Instance.StartConversation(id, npc, null, (int)entryID);
            // Clearing any pending Hide trigger and firing Show leaves the main panel's animator
            // in its shown state after the stop and start.
            Animator anim = dialogueUI.conversationUIElements.mainPanel.GetComponent<Animator>(); 
            if (anim != null) 
            { 
                anim.ResetTrigger("Hide"); 
                anim.SetTrigger("Show"); 
            } 
        }

        /// <summary>
        /// The retreat is queued until the current conversation ends. Then the game moves to the
        /// map, with the player's RetreatToPreviousTile method passed as the callback for that
        /// transition.
        /// </summary>
        void RetreatToPreviousTile()
        {
            DerelictsDialogueUI.Instance.CallAfterConversationEnd(delegate {
                GameSceneManager.Instance.TransitionToMap(GameManager.Player.RetreatToPreviousTile);
            });
        }

        /// <summary>
        /// This is the Lua-facing form of ClearItemGoal, which truncates the entry number from a
        /// double to an int.
        /// </summary>
        void CompleteItemGoal(string questName, double entryNum, bool removeItems)
        {
            ClearItemGoal(questName, (int)entryNum, removeItems);
        }

        /// <summary>
        /// Marks an item goal complete and can take the goal items out of the inventory. Entry 0
        /// uses the quest-level fields Progress, Item_Goal and Goal; any other entry uses the
        /// per-entry field names built by QuestTracker.
        /// </summary>
        public static void ClearItemGoal(string quest, int entry, bool removeItems)
        {
            string itemName = null;
            int itemCount = 0;
            if (entry == 0)
            {
                // Progress is set to -1 before the goal fields are read. The item name and count
                // are still read after it, so item removal is not affected.
                DialogueLua.SetQuestField(quest, "Progress", -1);
                itemName = DialogueLua.GetQuestField(quest, "Item_Goal").AsString;
                itemCount = DialogueLua.GetQuestField(quest, "Goal").AsInt;
            }
            else
            {
                DialogueLua.SetQuestField(quest, QuestTracker.GetEntryProgressFieldName(entry), -1);
                itemName = DialogueLua.GetQuestField(quest, QuestTracker.GetEntryItemGoalFieldName(entry)).AsString;
                itemCount = DialogueLua.GetQuestField(quest, QuestTracker.GetEntryGoalFieldName(entry)).AsInt;
            }
            // Removal needs all three: the flag, a non-empty item name and a positive count. A
            // goal with count 0 or no item name only has its progress changed.
            if (removeItems && !string.IsNullOrEmpty(itemName) && itemCount > 0)
            {
                var inventory = GameManager.State.Inventory;
                // Scans the slots in order, and j counts the slots cleared. If the goal count is 2
                // and the name matches slots 1, 4 and 6, then slots 1 and 4 are nulled and slot 6
                // is kept. With fewer matches than the count, every match is cleared. Names are
                // compared with case-sensitive string equality.
                for (int i = 0, j = 0; i < inventory.Length && j < itemCount; i++)
                {
                    if (inventory.GetItem(i) != null && inventory.GetItem(i).Name == itemName)
                    {
                        inventory.SetItem(i, null);
                        j++;
                    }
                }
            }
        }

        /// <summary>
        /// Changes the flag only on the item found by FindIndex. A result of -1 means no item was
        /// found, and then nothing changes.
        /// </summary>
        void SetQuestItem(string itemName, bool isQuestItem)
        {
            int itemIndex = GameManager.State.Inventory.FindIndex(itemName, true);
            if (itemIndex != -1)
            {
                GameManager.State.Inventory.GetItem(itemIndex).IsQuestItem = isQuestItem;
            }
        }

        /// <summary>
        /// Rolls one mod item for the current ship level and adds it to the inventory with an
        /// on-screen alert.
        /// </summary>
        void GenerateMod(string equipmentType, string coreOrExtension, double minModifiers, double minLevel)
        {
            // The type string is matched case-insensitively, so "CORE" and "Core" both force a
            // core mod. Any other string leaves ModType.Any, which lets the generator pick the
            // type.
            var modType = LootParameters.ModType.Any;
            if (coreOrExtension.Equals("core", StringComparison.OrdinalIgnoreCase))
            {
                modType = LootParameters.ModType.Core;
            }
            else if (coreOrExtension.Equals("extension", StringComparison.OrdinalIgnoreCase))
            {
                modType = LootParameters.ModType.Extension;
            }

            // Falls back to level 1 when there is no current ship or it has no parameters.
            // GetShipLevel uses the same fallback.
            int level = 1;
            if (GameManager.Instance.CurrentShip != null && GameManager.Instance.CurrentShip.Info.ShipParameters != null)
            {
                level = GameManager.Instance.CurrentShip.Info.ShipParameters.ShipLevel;
            }
            // The two Lua doubles are truncated here. A minimum of 2.9 modifiers becomes 2.
            var item = RollMod(level, equipmentType, modType, (int)minModifiers, (int)minLevel);
            if (item != null)
            {
                GameManager.State.Inventory.AddItem(item);

                // The two hex strings are rich-text color codes: one for unique items and one for
                // all others. They are inserted into the color tag of the alert text.
                var color = item.IsUnique ? "e19c14" : "a94976";
                var alertMessage = string.Format("{0}:\n<color=#{1}>{2}</color>", Localize.GetText("UI/Received"), color, item.LocalizedName);
                // The alert text is the localized "Received" label, a line break and the colored
                // item name, shown with a duration of 1.
                DerelictsDialogueUI.Instance.ShowAlert(alertMessage, 1f);
            }
        }

        /// <summary>
        /// Builds LootParameters from the arguments and runs EquipmentGenerator once, returning its
        /// result. The result can be null, and callers check for that. maxLevel defaults to 10 when
        /// not given.
        /// </summary>
        public static InventoryItem RollMod(int level, string equipmentType, LootParameters.ModType modType, int minModifiers, int minLevel, int maxLevel = 10)
        {
            var parameters = new LootParameters()
            {
                // Force core or extension.
                FixedModType = modType,
    
                // Min modifiers.
                MinModifiers = minModifiers,

                // Min level.
                MinLevel = minLevel,

                MaxLevel = maxLevel,

                // Override ship level for getting mods at the desired level.
                Level = level
            };

            // An empty or null type leaves the parameters unrestricted by equipment.
            if (!string.IsNullOrEmpty(equipmentType))
            {
                // The exact string "Equipment_Weapon" does not look up a database entry; it turns
                // on UseWeaponTypes instead.
                if (equipmentType == "Equipment_Weapon") 
                {
                    parameters.UseWeaponTypes = true;
                }
                else if (equipmentType.StartsWith("Equipment_"))
                {
                    // Any other "Equipment_" prefix is treated as a database key. For example,
                    // "Equipment_Armor" would resolve to the EquipmentType entry with that id.
                    parameters.EquipmentType = Database.Instance.GetEntry<EquipmentType>(equipmentType);
                }
                else // base item
                {
                    // A string without the prefix is taken as the name of a base item.
                    parameters.BaseItem = equipmentType;
                }
            }

            var generator = new EquipmentGenerator(parameters);
            return generator.Generate();
        }

        /// <summary>
        /// Rolls a single item and adds it to the inventory if one was produced. Unlike
        /// GenerateMod, it shows no alert.
        /// </summary>
        void GenerateItem(string lootTableOrItem, double level)
        {
            var item = RollItem(lootTableOrItem, (int)level);
            if (item != null)
            {
                GameManager.State.Inventory.AddItem(item);
            }
        }

        /// <summary>
        /// Each pass rolls on its own, so GenerateItems("AnyJunk", 3, 4) can give four different
        /// items. The count is truncated, so 2.9 rolls twice, and 0 or a negative count rolls
        /// nothing.
        /// </summary>
        void GenerateItems(string lootTableOrItem, double level, double numItems)
        {
            for (int i = 0; i < (int)numItems; i++)
            {
                var item = RollItem(lootTableOrItem, (int)level);
                if (item != null)
                {
                    GameManager.State.Inventory.AddItem(item);
                }
            }
        }

        /// <summary>
        /// Resolves the string in a fixed order. First it tries an item with that exact name. Then
        /// it checks the four keywords AnyItem, AnyJunk, AnyConsumable and AnyEquipment. Anything
        /// else is treated as a loot table name. A named item therefore wins over a keyword or
        /// table that uses the same string.
        /// </summary>
        public static InventoryItem RollItem(string lootTableOrItem, int level)
        {
            var generator = new LootGenerator();

            // Try as named item.
            var item = InventoryItem.CreateItemNamed(lootTableOrItem);
            if (item != null)
            {
                Debug.Log(item);
                // A named item skips the level-based parameters but still gets its random values
                // rolled before it is returned.
                generator.RollRandomValues(item);
                return item;
            }

            // For the keywords and loot tables, the only parameter set is the level.
            var parameters = new LootParameters()
            {
                Level = level
            };
            if (lootTableOrItem == "AnyItem")
            {
                item = generator.AnyItem(parameters, true);
            }
            else if (lootTableOrItem == "AnyJunk")
            {
                item = generator.AnyJunk(parameters);
            }
            else if (lootTableOrItem == "AnyConsumable")
            {
                item = generator.AnyConsumable(parameters);
            }
            else if (lootTableOrItem == "AnyEquipment")
            {
                item = generator.AnyEquipment(parameters, true);
            }
            else
            {
                // Try as loot table.
                item = generator.GetDropFromTable(parameters, lootTableOrItem);
            }

            Debug.Log(item);
            // A failed keyword or table roll returns null without rolling values, and every caller
            // in this class checks for null before adding the item.
            if (item != null)
            {
                generator.RollRandomValues(item);
            }
            return item;
        }

        /// <summary>
        /// Slides the credit panel onto the screen when true and off it when false. AddCredits uses
        /// the same panel.
        /// </summary>
        void ShowCredits(bool onScreen)
        {
           DerelictsDialogueUI.Instance.creditPanel.MovePanel(onScreen);
        }

        /// <summary>
        /// A string that parses as an integer is always matched against unit IDs, so "12" finds the
        /// unit with ID 12 and never a unit named "12". Any other string matches names
        /// case-insensitively. The first match is returned, or null when there is none.
        /// </summary>
        CombatUnit FindUnit(string nameOrId)
        {
            int id = 0;
            if (int.TryParse(nameOrId, out id))
            {
                return CombatManager.Instance.Units.Find(u => u.ID == id);
            }
            else
            {
                return CombatManager.Instance.Units.Find(u => u.Name.Equals(nameOrId, StringComparison.OrdinalIgnoreCase));
            }
        }

        /// <summary>
        /// Returns 0 for a non-table argument or a table with no list part. Only ListValues are
        /// counted, so {1, 2, x = 3} gives 2.
        /// </summary>
        LuaValue GetTableLength(LuaValue[] args)
        {
            if (args.Length < 1)
            {
                Debug.LogError("Lua: No arguments for Length");
                return LuaNil.Nil;
            }
            int count = 0;
            var list = args[0] as LuaTable;
            if (list != null && list.ListValues != null)
            {
                count = list.ListValues.Count();
            }
            return new LuaNumber(count);
        }

        /// <summary>
        /// Returns the 1-based position of the first list entry equal to the search value, or 0 if
        /// it is not found, following Lua's indexing. For {"a", "b", "c"} and "b", the loop checks
        /// i = 1 and then stops at i = 2.
        /// </summary>
        LuaValue TableFindIndex(LuaValue[] args)
        {
            var table = args[0] as LuaTable;
            if (table == null)
            {
                Debug.LogError("Invalid table for table.findindex");
                return LuaNil.Nil;
            }
            var search = args[1];
            int index = 0; // not found
            if (table.ListValues != null)
            {
                for (int i = 1; i <= table.Length; i++)
                {
                    if (table.GetValue(i).Equals(search))
                    {
                        index = i;
                        break;
                    }
                }
            }
            return new LuaNumber(index);
        }

        /// <summary>
        /// Saves before leaving, so progress made in the current session reaches the save file
        /// before the main menu loads.
        /// </summary>
        LuaValue QuitToMainMenu()
        {
            GameManager.Instance.SaveGame();
            GameManager.Instance.ReturnToMainMenu();
            return LuaNil.Nil;
        }

        /// <summary>
        /// Starts the scene transition to the ending. No Lua value is returned.
        /// </summary>
        void StartEndingSequence()
        {
            GameSceneManager.Instance.TransitionToEndGame();
        }

        /// <summary>
        /// Builds a debug listing with one line per quest on every saved starmap ship, in the form
        /// "level ship group: *quest (state)". The asterisk appears only when the quest's
        /// AlwaysHasData field is true, for example "3 Hulk Main: *FindCore (active)". Each line is
        /// also written to the log.
        /// </summary>
        string ShowQuests()
        {
            var str = new StringBuilder();
            foreach (var savedShip in GameManager.State.Starmap)
            {
                foreach (var quest in savedShip.Quests)
                {
                    bool always = DialogueLua.GetQuestField(quest, "AlwaysHasData").AsBool;
                    var state = QuestLog.GetQuestState(quest);
                    string line = string.Format("{0} {1} {2}: {3}{4} ({5})", savedShip.ShipParameters.ShipLevel, savedShip.LocalizedShipName, QuestTracker.GetQuestGroup(quest), always ? "*" : "", quest, state);
                    Debug.Log(line);
                    str.Append(line);
                    str.Append("\n");
                }
            }
            return str.ToString();
        }

        /// <summary>
        /// Does nothing when no save file name is set. After deleting, both the last-used file and
        /// the current file name are set to null.
        /// </summary>
        LuaValue DeleteCurrentSave()
        {
            if (!string.IsNullOrEmpty(GameManager.Instance.SaveFileName))
            {
                GameManager.SaveManager.DeleteSaveFile(GameManager.Instance.SaveFileName);
                GameManager.SaveManager.LastUsedSaveFile = null;
                GameManager.Instance.SaveFileName = null;
            }
            return LuaNil.Nil;
        }

        /// <summary>
        /// SetShieldsHealth takes shields first and health second, as SetShields and SetHealth
        /// show, so every player-team unit is left with 0 shields and 1 health.
        /// </summary>
        LuaValue AlmostKillCrew()
        {
            foreach (var unit in CombatManager.Instance.Units)
            {
                if (unit.Team == CombatTeam.Player)
                {
                    unit.SetShieldsHealth(0, 1);
                }
            }
            return LuaNil.Nil;
        }

        /// <summary>
        /// Every unit not on the player team is reduced to 0 shields and 1 health, including any
        /// team other than Enemy.
        /// </summary>
        LuaValue AlmostKillEnemies()
        {
            foreach (var unit in CombatManager.Instance.Units)
            {
                if (unit.Team != CombatTeam.Player)
                {
                    unit.SetShieldsHealth(0, 1);
                }
            }
            return LuaNil.Nil;
        }

        /// <summary>
        /// Combat is force-ended before the deaths. The non-player units are copied into a list
        /// first, so the loop does not enumerate Units while each Die call runs.
        /// </summary>
        LuaValue Win()
        {
            CombatManager.Instance.ForceEndCombat();
            foreach (var unit in CombatManager.Instance.Units.Where(u => u.Team != CombatTeam.Player).ToList())
            {
                unit.Die();
            }
            return LuaNil.Nil;
        }

        /// <summary>
        /// Tops up the location data of lower tiers to 2 so the requested tier counts as reached.
        /// For UnlockTier(3) with Tier1DataFound 0 and Tier2DataFound 1, tier 1 gets 2 and tier 2
        /// gets 1. A tier below 2 changes nothing, and tiers that already have 2 or more are left
        /// as they are.
        /// </summary>
        LuaValue UnlockTier(double tierNum)
        {
            int intTierNum = (int)tierNum;
            if (intTierNum >= 2 && GameManager.State.Tier1DataFound < 2)
            {
                GameManager.State.AddLocationData(1, 2 - GameManager.State.Tier1DataFound);
            }
            if (intTierNum == 3 && GameManager.State.Tier2DataFound < 2)
            {
                GameManager.State.AddLocationData(2, 2 - GameManager.State.Tier2DataFound);
            }
            return LuaNil.Nil;
        }

        double MaxTierUnlocked()
        {
            return GameManager.State.MaxTierUnlocked;
        }

        /// <summary>
        /// The tier is clamped to 1 to 3, so 0 becomes tier 1 and 5 becomes tier 3. The amount is
        /// only truncated, so a negative amount is passed on as it is.
        /// </summary>
        LuaValue AddLocationData(double tierNum, double numData)
        {
            int i = Mathf.Clamp((int)tierNum, 1, 3);
            GameManager.State.AddLocationData(i, (int)numData);
            return LuaNil.Nil;
        }

        /// <summary>
        /// Out-of-range tiers are clamped the same way as in AddLocationData before the matching
        /// counter is returned.
        /// </summary>
        LuaValue GetLocationData(double tierNum)
        {
            int i = Mathf.Clamp((int)tierNum, 1, 3);
            if (i == 1)
            {
                return new LuaNumber(GameManager.State.Tier1DataFound);
            }
            else if (i == 2)
            {
                return new LuaNumber(GameManager.State.Tier2DataFound);
            }
            else if (i == 3)
            {
                return new LuaNumber(GameManager.State.Tier3DataFound);
            }
            return LuaNil.Nil;
        }

        /// <summary>
        /// Adds up how many ships StarmapGenerator would add for each tier stage the player has
        /// reached. The integer arrays are passed through unchanged.
        /// </summary>
        LuaValue GetNumberOfNewShips()
        {
            // Make sure data has been found in case of old save file that has missing data.
            if (GameManager.State.Tier1DataFound == 0)
            {
                SaveFixes.FindTierData();
            }

            // The stages add up. With Tier1DataFound 2, Tier2DataFound 1 and Tier3DataFound 0, the
            // calls made are for (1, 2), (2, 1) and (2, 2). The first two tests are exclusive, so
            // exactly one of the two tier 1 stages is counted.
            int count = 0;
            if (GameManager.State.Tier1DataFound < 1)
            {
                count += StarmapGenerator.GetShipsToAdd(1, 1, new int[] { 1, 1, 1, 2 }).Count;
            }
            if (GameManager.State.Tier1DataFound >= 1)
            {
                count += StarmapGenerator.GetShipsToAdd(1, 2, new int[] { 2, 2, 2, 3 }).Count;
            }
            if (GameManager.State.Tier1DataFound >= 2)
            {
                count += StarmapGenerator.GetShipsToAdd(2, 1, new int[] { 1, 4, 1, 5 }).Count;
            }
            if (GameManager.State.Tier2DataFound >= 1)
            {
                count += StarmapGenerator.GetShipsToAdd(2, 2, new int[] { 1, 6, 1, 7 }).Count;
            }
            if (GameManager.State.Tier2DataFound >= 2)
            {
                count += StarmapGenerator.GetShipsToAdd(3, 1, new int[] { 1, 8, 1, 9 }).Count;
            }
            if (GameManager.State.Tier3DataFound >= 1)
            {
                count += StarmapGenerator.GetShipsToAdd(3, 0, new int[] { 1, 10 }).Count;
            }
            return new LuaNumber(count);
        }

        /// <summary>
        /// Returns the number from StarmapGenerator.UpdateStarmap to the script.
        /// </summary>
        LuaValue UpdateStarmap()
        {
            return new LuaNumber(StarmapGenerator.UpdateStarmap());
        }

        /// <summary>
        /// Chains the Lua-facing methods directly; the int arguments widen to double. UnlockTier(3)
        /// on its own already fills tiers 1 and 2. Tier 3 then gets one piece of data if it had
        /// none, and the starmap is rebuilt last so it sees all the new data.
        /// </summary>
        void UnlockAllShips()
        {
            UnlockTier(2);
            UnlockTier(3);
            if (GameManager.State.Tier3DataFound < 1)
            {
                AddLocationData(3, 1);
            }
            UpdateStarmap();
        }

        /// <summary>
        /// Passes the id straight to the achievements service.
        /// </summary>
        void UnlockAchievement(string achievementId)
        {
            GameManager.Achievements.UnlockAchievement(achievementId);
        }

        void ResetAchievements()
        {
            GameManager.Achievements.ResetStats();
        }

        /// <summary>
        /// The stat value is returned as a double for Lua.
        /// </summary>
        double GetAchievementStat(string statName)
        {
            return GameManager.Achievements.GetStat(statName);
        }

        /// <summary>
        /// Targets the player's current tile and returns nil quietly when there is none. Arguments
        /// are (name, value), as described for the overload below.
        /// </summary>
        LuaValue SetEV(LuaValue[] args)
        {
            var tile = GameManager.Player.CurrentTile;
            if (tile == null) return LuaNil.Nil;
            return SetEV(tile, args);
        }

        // SetTileEV(contentTitle, varName, value)
        LuaValue SetTileEV(LuaValue[] args)
        {
            var map = GameManager.Instance.MapView.Map;
            var player = GameManager.Player.CurrentTile;
            // The player tile is used only to say where the failing script ran in the error
            // messages. The target tile comes from the first argument.
            if (args.Length < 3)
            {
                Debug.LogError("Not enough arguments for SetTileEV in tile " + player.ContentTitle + " at " + player.Position);
                return LuaNil.Nil;
            }

            var contentTitle = args[0] as LuaString;
            if (contentTitle == null)
            {
                Debug.LogError("Invalid content title for SetTileEV in tile " + player.ContentTitle + " at " + player.Position);
                return LuaNil.Nil;
            }

            // Picks the first map tile whose ContentTitle matches exactly. With no match the tile
            // is null, and the SetEV overload then returns nil without logging.
            var tile = map.Tiles.FirstOrDefault(t => t.ContentTitle == contentTitle.Text);

            // Drops the title so the overload sees (name, value). SetTileEV("Bridge", "met", true)
            // becomes SetEV(tile, {"met", true}).
            var remainingArgs = new LuaValue[args.Length - 1];
            Array.Copy(args, 1, remainingArgs, 0, args.Length - 1);
            return SetEV(tile, remainingArgs);
        }

        /// <summary>
        /// Stores one value in the encounter's DialogueVariables dictionary of the given tile,
        /// overwriting any earlier value under that name. Tiles without an EncounterTileData are
        /// skipped without an error.
        /// </summary>
        LuaValue SetEV(MapTile tile, LuaValue[] args)
        {
            if (tile == null) return LuaNil.Nil;
            var encounter = tile.GetContentData<EncounterTileData>();
            if (encounter == null) return LuaNil.Nil;
            if (args.Length < 2)
            {
                Debug.LogError("Not enough arguments for SetEV in tile " + tile.ContentTitle + " at " + tile.Position);
                return LuaNil.Nil;
            }

            var varName = args[0] as LuaString;
            if (varName == null)
            {
                Debug.LogError("Invalid variable name for SetEV in tile " + tile.ContentTitle + " at " + tile.Position);
                return LuaNil.Nil;
            }

            // Lua values are stored as CLR values: a boolean becomes bool, a string becomes
            // string, and a number becomes float, so 0.1 is kept at single precision. Any other
            // type, such as nil or a table, stores null under the name.
            object objValue = null;
            if (args[1] is LuaBoolean) objValue = args[1].GetBooleanValue();
            else if (args[1] is LuaString) objValue = ((LuaString)args[1]).Text;
            else if (args[1] is LuaNumber) objValue = (float)((LuaNumber)args[1]).Number;

            encounter.DialogueVariables[varName.Text] = objValue;

            return LuaNil.Nil;
        }

        /// <summary>
        /// Reads a value that SetEV stored in the current tile's encounter. It returns nil when
        /// there is no player, tile or encounter, or when the name is missing.
        /// </summary>
        LuaValue GetEV(LuaValue[] args)
        {
            if (GameManager.Player == null) return LuaNil.Nil;

            var tile = GameManager.Player.CurrentTile;
            if (tile == null) return LuaNil.Nil;
            var encounter = tile.GetContentData<EncounterTileData>();
            if (encounter == null) return LuaNil.Nil;
            
            if (args.Length < 1)
            {
                Debug.LogError("Missing argument for getEV in tile " + tile.ContentTitle + " at " + tile.Position);
                return LuaNil.Nil;
            }

            var varName = args[0] as LuaString;
            if (varName == null)
            {
                Debug.LogError("Invalid variable name for GetEV in tile " + tile.ContentTitle + " at " + tile.Position);
                return LuaNil.Nil;
            }

            var name = varName.Text;
            // Only bool, string and float are turned back into Lua values, the three types SetEV
            // writes. A stored null or any other type comes back as nil.
            if (encounter.DialogueVariables.ContainsKey(name))
            {
                object obj = encounter.DialogueVariables[name];
                if (obj is bool)
                {
                    return LuaBoolean.From((bool)obj);
                }
                else if (obj is string)
                {
                    return new LuaString((string)obj);
                }
                else if (obj is float)
                {
                    return new LuaNumber((float)obj);
                }
            }
            
            return LuaNil.Nil;
        }

        /// <summary>
        /// Loads the named recipe from Resources under the quest recipe folder and generates its
        /// content on the current map for the given quest.
        /// </summary>
        void RunQuestRecipe(string quest, string recipeName)
        {
            var recipeAsset = Resources.Load<TextAsset>(Path.Combine(QuestContentGenerator.QuestRecipeResourcePath, recipeName));
            if (recipeAsset == null)
            {
                Debug.LogError("Failed to load quest recipe: " + quest + " " + recipeName);
                return;
            }
            var generator = GameManager.Instance.GetComponent<QuestContentGenerator>();
            // The habitation origin is set only when the player stands on a habitation tile.
            // Otherwise the generator keeps whatever origin it already had.
            if (GameManager.Player.CurrentTile.GetContents<HabitationTile>() != null)
            {
                generator.HabitationOrigin = GameManager.Player.CurrentTile;
            }
            // The map icons are refreshed after generation so any new content shows on the map.
            generator.GenerateContent(GameManager.Instance.MapView.Map, null, GameManager.Instance.CurrentShip.Info.ShipParameters, quest, recipeAsset);
            GameManager.Instance.MapView.UpdateIcons();
        }

        /// <summary>
        /// Arguments are (statTable [, reason]). The parsed stats are added to the BonusStats of
        /// every character, and then an alert and a sound announce them.
        /// </summary>
        LuaValue GiveBonusStats(LuaValue[] args)
        {
            if (args.Length < 1)
            {
                Debug.LogError("Missing argument for GiveBonusStats()");
                return LuaNil.Nil;
            }

            var statTable = args[0] as LuaTable;
            if (statTable == null)
            {
                Debug.LogError("Invalid argument for GiveBonusStats(), expected table");
                return LuaNil.Nil;
            }

            var stats = LuaStats.ParseStatTable(statTable);

            // Optional source argument.
            if (args.Length > 1 && args[1] is LuaString)
            {
                string reason = ((LuaString)args[1]).Text;
                foreach (var stat in stats)
                {
                    stat.Source = new GenericStatSource() { Name = reason, LocalizedNameKey = reason };
                }
            }

            foreach (var c in GameManager.State.Characters)
            {
                c.BonusStats.AddRange(stats);
            }

            // Shows one colored line per stat for a duration of 3. The stats are added to the
            // characters before the alert appears.
            var str = new StringBuilder();
            foreach (var stat in stats)
            {
                str.Append(UIHelpers.Colorize(stat.GetDescription(true), "a94976"));
                str.Append("\n");
            }
            DerelictsDialogueUI.Instance.ShowAlertTimed(str.ToString(), 3);
            AudioManager.PlayUISound("Level Up");

            return LuaNil.Nil;
        }

        /// <summary>
        /// Returns a freshly generated character name as a Lua string.
        /// </summary>
        LuaValue GetRandomName()
        {
            return new LuaString(Character.GetRandomName());
        }

        /// <summary>
        /// Arguments are (level, isPlanet, quest...). MakeTestShip(4, false, "QuestA", 7) gives
        /// level 4, a non-planet ship and the quest list ["QuestA"], because non-string extras are
        /// skipped.
        /// </summary>
        LuaValue MakeTestShip(LuaValue[] args)
        {
            string usage = "Usage: MakeTestShip <level> <isPlanet> [<questName> <questName> ...]";
            if (args.Length < 2 || !(args[0] is LuaNumber))
            {
                Debug.LogError(usage);
                return LuaNil.Nil;
            }

            // The level is truncated before the range check, so 9.5 passes as 9 and 0.9 fails as
            // 0.
            int level = (int)((LuaNumber)args[0]).Number;
            if (level < 1 || level > 9)
            {
                Debug.LogError("Level must be 1-9");
                return LuaNil.Nil;
            }

            // The second argument is read through GetBooleanValue.
            bool isPlanet = args[1].GetBooleanValue();

            var questList = new List<string>();
            for (int i = 2; i < args.Length; i++)
            {
                var luaQuest = args[i] as LuaString;
                if (luaQuest != null)
                {
                    questList.Add(luaQuest.Text);
                }
            }

            var savedInfo = StarmapGenerator.MakeTestShip(level, isPlanet, questList);
            // The ship is added to the saved starmap and the starmap is rebuilt only when the
            // generator returned a ship.
            if (savedInfo != null)
            {
                GameManager.State.Starmap.Add(savedInfo);
                StarmapGenerator.UpdateStarmap();
            }

            return LuaNil.Nil;
        }

        /// <summary>
        /// Opens a batch on the alert popup. Call this before EndAlertGroup, which closes the batch
        /// with the given duration.
        /// </summary>
        void StartAlertGroup(string message)
        {
            DerelictsDialogueUI.Instance.alertPopup.StartBatch(message);
        }

        void EndAlertGroup(float duration)
        {
            DerelictsDialogueUI.Instance.alertPopup.EndBatch(duration);
        }

        #endregion

        #region Crew Functions

        /// <summary>
        /// GetCharacters, DamageCharacter and HealCharacter are bound raw, because they return a
        /// table or take either a name or a unit object. The other typed bindings use the method
        /// name as the Lua name, except Lua's AddItem, which maps to AddInventoryItem.
        /// </summary>
        void RegisterCrewFunctions()
        {
            Lua.Environment.Register("GetCharacters", GetCharacters);
            Lua.Environment.Register("DamageCharacter", DamageCharacter);
            Lua.Environment.Register("HealCharacter", HealCharacter);

            Lua.RegisterFunction("AddEnergy", this, GetType().GetMethod("AddEnergy", BindingFlags.NonPublic | BindingFlags.Instance));

            Lua.RegisterFunction("LoseEnergy", this, GetType().GetMethod("LoseEnergy", BindingFlags.NonPublic | BindingFlags.Instance));

            Lua.RegisterFunction("GetEnergy", this, GetType().GetMethod("GetEnergy", BindingFlags.NonPublic | BindingFlags.Instance));

            Lua.RegisterFunction("GetMaxEnergy", this, GetType().GetMethod("GetMaxEnergy", BindingFlags.NonPublic | BindingFlags.Instance));

            Lua.RegisterFunction("GetMissingEnergy", this, GetType().GetMethod("GetMissingEnergy", BindingFlags.NonPublic | BindingFlags.Instance));

            Lua.RegisterFunction("AddCredits", this, GetType().GetMethod("AddCredits", BindingFlags.NonPublic | BindingFlags.Instance));

            Lua.RegisterFunction("GetCredits", this, GetType().GetMethod("GetCredits", BindingFlags.NonPublic | BindingFlags.Instance));

            Lua.RegisterFunction("RemoveInventoryItems", this, GetType().GetMethod("RemoveInventoryItems", BindingFlags.NonPublic | BindingFlags.Instance));

            Lua.RegisterFunction("AddItem", this, GetType().GetMethod("AddInventoryItem", BindingFlags.NonPublic | BindingFlags.Instance));

            Lua.RegisterFunction("GetItemCount", this, GetType().GetMethod("GetItemCount", BindingFlags.NonPublic | BindingFlags.Instance));

            Lua.RegisterFunction("GetTotalItemCharges", this, GetType().GetMethod("GetTotalItemCharges", BindingFlags.NonPublic | BindingFlags.Instance));

            Lua.RegisterFunction("SetShields", this, GetType().GetMethod("SetShields", BindingFlags.NonPublic | BindingFlags.Instance));

            Lua.RegisterFunction("SetHealth", this, GetType().GetMethod("SetHealth", BindingFlags.NonPublic | BindingFlags.Instance));

            Lua.RegisterFunction("SetLevel", this, GetType().GetMethod("SetLevel", BindingFlags.NonPublic | BindingFlags.Instance));

            Lua.RegisterFunction("GetLevel", this, GetType().GetMethod("GetLevel", BindingFlags.NonPublic | BindingFlags.Instance));

            Lua.RegisterFunction("GetCrewLevel", this, GetType().GetMethod("GetCrewLevel", BindingFlags.NonPublic | BindingFlags.Instance));

            Lua.RegisterFunction("AddXP", this, GetType().GetMethod("AddXP", BindingFlags.NonPublic | BindingFlags.Instance));

            Lua.RegisterFunction("GiveCrewAbilityPoints", this, GetType().GetMethod("GiveCrewAbilityPoints", BindingFlags.NonPublic | BindingFlags.Instance));

            Lua.RegisterFunction("GiveCrewXP", this, GetType().GetMethod("GiveCrewXP", BindingFlags.NonPublic | BindingFlags.Instance));

            Lua.RegisterFunction("DamageCrew", this, GetType().GetMethod("DamageCrew", BindingFlags.NonPublic | BindingFlags.Instance));

            Lua.RegisterFunction("DamageRandomCharacter", this, GetType().GetMethod("DamageRandomCharacter", BindingFlags.NonPublic | BindingFlags.Instance));

            Lua.RegisterFunction("HealCrew", this, GetType().GetMethod("HealCrew", BindingFlags.NonPublic | BindingFlags.Instance));

            Lua.RegisterFunction("HealRandomCharacter", this, GetType().GetMethod("HealRandomCharacter", BindingFlags.NonPublic | BindingFlags.Instance));

            Lua.RegisterFunction("SkillCheck", this, GetType().GetMethod("SkillCheck", BindingFlags.NonPublic | BindingFlags.Instance));

            Lua.RegisterFunction("SetResearch", this, GetType().GetMethod("SetResearch", BindingFlags.NonPublic | BindingFlags.Instance));

            Lua.RegisterFunction("GetLeaderName", this, GetType().GetMethod("GetLeaderName", BindingFlags.NonPublic | BindingFlags.Instance));
        }

        /// <summary>
        /// Returns a Lua list with one wrapped combat unit per character, in the order of
        /// GameManager.State.Characters and indexed from 1. DamageCharacter and HealCharacter
        /// accept a unit object as their first argument.
        /// </summary>
        LuaValue GetCharacters(LuaValue[] args)
        {
            var table = new LuaTable();
            foreach (var character in GameManager.State.Characters)
            {
                table.AddValue(LuaWrappers.Unit(character.GetCombatUnit()));
            }
            return table;
        }

        /// <summary>
        /// A negative amount is sent to UseEnergy as a positive spend: -5 spends 5. The cast
        /// truncates toward zero, so -2.7 spends 2 and 2.7 adds 2.
        /// </summary>
        void AddEnergy(double amount)
        {
            if (amount < 0)
            {
                GameManager.State.UseEnergy(-(int)amount, 0, true);
            }
            else
            {
                GameManager.State.AddEnergy((int)amount, 0, true);
            }
        }

        void LoseEnergy(double amount)
        {
            // Make this behave like other spends/uses of energy, rather than multiple melee hits
            GameManager.State.UseEnergyRaw((int)amount, true, true);
        }

        /// <summary>
        /// The current energy is returned as a double.
        /// </summary>
        double GetEnergy()
        {
            return GameManager.State.Energy;
        }

        double GetMaxEnergy()
        {
            return GameManager.State.MaxEnergy;
        }

        /// <summary>
        /// Missing energy is maximum minus current, so a maximum of 10 with 7 left returns 3.
        /// </summary>
        double GetMissingEnergy()
        {
            return GameManager.State.MaxEnergy - GameManager.State.Energy;
        }

        /// <summary>
        /// A positive amount adds credits, because UseCredits receives the negated value, and a
        /// negative amount removes them.
        /// </summary>
        void AddCredits(double amount)
        {
            // For now, don't show popup if it's already visible (probably something more complicated happening)
            var panel = DerelictsDialogueUI.Instance.creditPanel;
            if (!panel.IsVisible)
            {
                // When the panel is hidden, it slides in, the credits change and the popup shows
                // after 0.5 seconds, and the panel slides out 2 seconds after that. Because the
                // change is delayed, GetCredits called right after this still returns the old
                // total.
                panel.MovePanel(true);
                var s = DOTween.Sequence();
                s.Append(DOVirtual.DelayedCall(0.5f, () => { GameManager.State.UseCredits(-(int)amount, true); panel.ShowPopup((int)amount); }));
                s.Append(DOVirtual.DelayedCall(2f, () => { panel.MovePanel(false); }));
            }
            else
            {
                GameManager.State.UseCredits(-(int)amount, true);
            }
        }

        double GetCredits()
        {
            return GameManager.State.Credits;
        }

        /// <summary>
        /// The truncated amount is passed to Inventory.RemoveItems with the item name.
        /// </summary>
        void RemoveInventoryItems(string itemName, double amount)
        {
            GameManager.State.Inventory.RemoveItems(itemName, (int)amount);
        }

        /// <summary>
        /// Unlike RollItem, this creates the named item without rolling its random values. An
        /// unknown name only writes a log line.
        /// </summary>
        void AddInventoryItem(string itemName)
        {
            var item = InventoryItem.CreateItemNamed(itemName);
            if (item != null)
            {
                GameManager.State.Inventory.AddItem(item);
                Debug.Log("AddInventoryitem: " + itemName);
            }
            else
            {
                Debug.Log("AddInventoryItem: item not found: " + itemName);
            }
        }

        /// <summary>
        /// The inventory's count for this name is returned as a double.
        /// </summary>
        double GetItemCount(string itemName)
        {
            return GameManager.State.Inventory.GetItemCount(itemName);
        }

        /// <summary>
        /// Adds up Charges over every inventory item with this name. Two items with 3 and 2 charges
        /// give 5, and no items give 0.
        /// </summary>
        double GetTotalItemCharges(string itemName)
        {
            var items = GameManager.State.Inventory.GetAllItems(itemName);
            int charges = 0;
            foreach (var item in items)
            {
                charges += item.Charges;
            }
            return charges;
        }

        // Unit name or id.
        void SetShields(string unitNameOrId, double amount)
        {
            int value = (int)amount;
            // Outside active combat, only crew characters are matched, by name and
            // case-insensitively, and only the first match changes. IDs work only in combat,
            // through FindUnit.
            if (CombatManager.Instance == null || !CombatManager.Instance.IsCombatActive)
            {
                foreach (var player in GameManager.State.Characters)
                {
                    if (player.Name.Equals(unitNameOrId, StringComparison.OrdinalIgnoreCase))
                    {
                        player.Shields = value;
                        break;
                    }
                }
                return;
            }
            
            var unit = FindUnit(unitNameOrId);
            if (unit != null)
            {
                // In combat the unit's current health is passed back unchanged, so only the
                // shields change.
                unit.SetShieldsHealth(value, unit.Stats[StatType.Health]);
            }
        }

        // Unit name or id.
        void SetHealth(string unitNameOrId, double amount)
        {
            int value = (int)amount;
            // Outside combat this edits the first character whose name matches,
            // case-insensitively. Unit IDs are not accepted here.
            if (CombatManager.Instance == null || !CombatManager.Instance.IsCombatActive)
            {
                foreach (var player in GameManager.State.Characters)
                {
                    if (player.Name.Equals(unitNameOrId, StringComparison.OrdinalIgnoreCase))
                    {
                        player.Health = value;
                        break;
                    }
                }
                return;
            }

            var unit = FindUnit(unitNameOrId);
            if (unit != null)
            {
                // In combat the current shields are passed back unchanged, so only the health
                // changes.
                unit.SetShieldsHealth(unit.Stats[StatType.Shields], value);
            }
        }

        void SetLevel(string characterName, double level)
        {
            // There is no break, so every character with a matching name is changed. Experience is
            // reset to the XP of the new level, which keeps XP consistent with the level in both
            // directions.
            foreach (var player in GameManager.State.Characters)
            {
                if (player.Name.Equals(characterName, StringComparison.OrdinalIgnoreCase))
                {
                    player.Level = (int)level;
                    player.Experience = GameManager.Config.GetLevelXP(player.Level);
                }
            }
        }

        void AddXP(string characterName, double xp)
        {
            // Every character whose name matches gets the XP through its own AddXP.
            foreach (var player in GameManager.State.Characters)
            {
                if (player.Name.Equals(characterName, StringComparison.OrdinalIgnoreCase))
                {
                    player.AddXP((int)xp);
                }
            }
        }

        /// <summary>
        /// Plays the sound, then adds the truncated points to every character's BonusAbilityPoints,
        /// whatever its health.
        /// </summary>
        void GiveCrewAbilityPoints(double points)
        {
            AudioManager.PlayUISound("Recharging Energy");
            foreach (var player in GameManager.State.Characters)
            {
                player.BonusAbilityPoints += (int)points;
            }
        }

        /// <summary>
        /// Every character gets the XP, and a single alert then reports the amount.
        /// </summary>
        void GiveCrewXP(double xp)
        {
            foreach (var player in GameManager.State.Characters)
            {
                player.AddXP((int)xp);
            }

            // French text puts a space after the plus sign, so 50 XP shows as "+ 50" before the
            // localized XP label, and as "+50" in other languages.
            var str = Localize.CurrentLanguageCode == "fr" ? "+ " : "+";
            var text = string.Format("{0}{1} {2}", str, (int)xp, Localize.GetText("Character/XP"));
            DerelictsDialogueUI.Instance.ShowAlertTimed(text, 3);
        }

        /// <summary>
        /// Returns the level of the first character whose name matches, or 0 when no character has
        /// that name.
        /// </summary>
        double GetLevel(string characterName)
        {
            foreach (var player in GameManager.State.Characters)
            {
                if (player.Name.Equals(characterName, StringComparison.OrdinalIgnoreCase))
                {
                    return player.Level;
                }
            }
            return 0;
        }

        /// <summary>
        /// Returns the highest level among the crew, computed by the game state.
        /// </summary>
        double GetCrewLevel()
        {
            return GameManager.State.GetMaxCharacterLevel();
        }

        /// <summary>
        /// Damages every character, including those already at 0 health, unlike HealCrew, which
        /// skips them.
        /// </summary>
        LuaValue DamageCrew(double damage)
        {
            foreach (var player in GameManager.State.Characters)
            {
                player.DamageHealth((int)damage);
            }
            return LuaNil.Nil;
        }

        /// <summary>
        /// Arguments are (target, damage). The target is either a name matched case-insensitively
        /// or a userdata whose value is a CombatUnit, in which case its Character is used. Fewer
        /// than two arguments or an unmatched target does nothing.
        /// </summary>
        LuaValue DamageCharacter(LuaValue[] args)
        {
            if (args.Length < 2)
            {
                return LuaNil.Nil;
            }

            Character character = null;
            if (args[0] is LuaString)
            {
                string name = ((LuaString)args[0]).Text;
                foreach (var player in GameManager.State.Characters)
                {
                    if (player.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
                    {
                        character = player;
                        break;
                    }
                }
            }
            else if (args[0] is LuaUserdata)
            {
                var luaObj = ((LuaUserdata)args[0]).Value;
                if (luaObj is CombatUnit)
                {
                    character = ((CombatUnit)luaObj).Character;
                }
            }

            if (character == null)
            {
                return LuaNil.Nil;
            }

            // A damage argument that is not a number leaves the damage at 0, and DamageHealth is
            // still called with it.
            int damage = 0;
            if (args[1] is LuaNumber)
            {
                damage = (int)((LuaNumber)args[1]).Number;
            }
            character.DamageHealth(damage);

            return LuaNil.Nil;
        }

        /// <summary>
        /// Only living characters are candidates. Random.Range with int bounds excludes the upper
        /// bound, so each of them is equally likely to be hit.
        /// </summary>
        void DamageRandomCharacter(double damage)
        {
            var characters = GameManager.State.Characters.Where(c => c.Health > 0).ToArray();
            var character = characters[UnityEngine.Random.Range(0, characters.Length)];
            character.DamageHealth((int)damage);
        }

        /// <summary>
        /// Heals only characters above 0 health, so this cannot bring back a downed crew member.
        /// </summary>
        void HealCrew(double heal)
        {
            AudioManager.PlayUISound("Recharging Energy");
            foreach (var player in GameManager.State.Characters)
            {
                if (player.Health > 0)
                {
                    player.Heal((int)heal);
                }
            }
        }

        /// <summary>
        /// Takes the same (target, amount) arguments as DamageCharacter. Unlike HealCrew it does
        /// not check health, so a character at 0 health is passed to Heal as well.
        /// </summary>
        LuaValue HealCharacter(LuaValue[] args)
        {
            if (args.Length < 2)
            {
                return LuaNil.Nil;
            }

            Character character = null;
            if (args[0] is LuaString)
            {
                string name = ((LuaString)args[0]).Text;
                foreach (var player in GameManager.State.Characters)
                {
                    if (player.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
                    {
                        character = player;
                        break;
                    }
                }
            }
            else if (args[0] is LuaUserdata)
            {
                var luaObj = ((LuaUserdata)args[0]).Value;
                if (luaObj is CombatUnit)
                {
                    character = ((CombatUnit)luaObj).Character;
                }
            }

            if (character == null)
            {
                return LuaNil.Nil;
            }

            int heal = 0;
            if (args[1] is LuaNumber)
            {
                heal = (int)((LuaNumber)args[1]).Number;
            }
            character.Heal(heal);

            return LuaNil.Nil;
        }

        /// <summary>
        /// Picks one living character with the same uniform draw as DamageRandomCharacter.
        /// </summary>
        void HealRandomCharacter(double heal)
        {
            var characters = GameManager.State.Characters.Where(c => c.Health > 0).ToArray();
            var character = characters[UnityEngine.Random.Range(0, characters.Length)];
            character.Heal((int)heal);
        }

        // Returns bool for success.
        bool SkillCheck(string skillName, double level)
        {
            // The skill name is parsed case-insensitively. A name that is not a StatType makes the
            // check fail rather than raising an error into Lua.
            StatType skill;
            try
            {
                skill = (StatType)Enum.Parse(typeof(StatType), skillName, true);
            }
            catch
            {
                return false;
            }

            // Candidates must be alive and have the stat at or above the level. With a level of 3
            // and crew values of 2 and 4, only the second character qualifies.
            var characters = GameManager.State.Characters.Where(c => c.Health > 0 && c.Stats.GetValue(skill) >= level).ToArray();
            if (characters.Length == 0)
            {
                return false;
            }

            // One qualifying character is chosen at random and named in a centered success line.
            // The line is queued into the current conversation, with entry id -1 because it is not
            // a real dialogue entry.
            var character = characters[UnityEngine.Random.Range(0, characters.Length)];
            var line = new ConversationLine();
            line.alignment = TextAnchor.MiddleCenter;
            line.text = string.Format(Localize.GetText("Skill/SkillCheckSuccessFormat"), UIHelpers.GetCharacterNameWithFontTags(character, LanguageFontType.ActionMan), skill.GetDisplayName());
            line.dialogue = new DialogueEntry();
            line.dialogue.conversationID = DerelictsDialogueUI.Instance.conversationArea.GetConversationId();
            line.dialogue.id = -1;
            DerelictsDialogueUI.Instance.conversationArea.QueueLine(line);
            return true;
        }

        LuaValue SetResearch(string upgradeId, bool value)
        {
            // The id is checked against the database first, so an unknown id is only logged and
            // leaves the research state unchanged.
            var upgrade = Database.Instance.GetEntry<ResearchUpgrade>(upgradeId);
            if (upgrade == null)
            {
                Debug.LogError("Invalid upgrade id: " + upgradeId);
                return LuaNil.Nil;
            }
            GameManager.State.SetResearch(upgradeId, value);
            return LuaNil.Nil;
        }

        string GetLeaderName()
        {
            // Returns null when the game state has no leader, and the leader's name otherwise.
            var leader = GameManager.State.GetLeader();
            if (leader == null) return null;
            return leader.Name;
        }

        #endregion
       
        #region Map Functions

        void RegisterMapFunctions()
        {
            // Register game-specific functions:
            Lua.Environment.Register("AddNPC", AddNPC);
            // AddNPC, RemoveNPC, CreateSpawn and Teleport are bound raw because they take optional
            // or mixed-type arguments.
            Lua.Environment.Register("RemoveNPC", RemoveNPC);
            Lua.Environment.Register("CreateSpawn", CreateSpawn);
            Lua.Environment.Register("Teleport", Teleport);

            Lua.RegisterFunction("ShowNPCs", this, GetType().GetMethod("ShowNPCs", BindingFlags.NonPublic | BindingFlags.Instance));

            Lua.RegisterFunction("SetNPCPrompt", this, GetType().GetMethod("SetNPCPrompt", BindingFlags.NonPublic | BindingFlags.Instance));

            Lua.RegisterFunction("GetSpawnIndex", this, GetType().GetMethod("GetSpawnIndex", BindingFlags.NonPublic | BindingFlags.Instance));

            Lua.RegisterFunction("ResetSpawnIndex", this, GetType().GetMethod("ResetSpawnIndex", BindingFlags.NonPublic | BindingFlags.Instance));

            Lua.RegisterFunction("ScanTile", this, GetType().GetMethod("ScanTile", BindingFlags.NonPublic | BindingFlags.Instance));

            Lua.RegisterFunction("ScanRadius", this, GetType().GetMethod("ScanRadius", BindingFlags.NonPublic | BindingFlags.Instance));

            Lua.RegisterFunction("ScanTileNamed", this, GetType().GetMethod("ScanTileNamed", BindingFlags.NonPublic | BindingFlags.Instance));

            Lua.RegisterFunction("SetTileLocked", this, GetType().GetMethod("SetTileLocked", BindingFlags.NonPublic | BindingFlags.Instance));

            Lua.RegisterFunction("SetTilesLocked", this, GetType().GetMethod("SetTilesLocked", BindingFlags.NonPublic | BindingFlags.Instance));

            Lua.RegisterFunction("IsTileLocked", this, GetType().GetMethod("IsTileLocked", BindingFlags.NonPublic | BindingFlags.Instance));

            Lua.RegisterFunction("UseScavengingKit", this, GetType().GetMethod("UseScavengingKit", BindingFlags.NonPublic | BindingFlags.Instance));

            Lua.RegisterFunction("GetShipName", this, GetType().GetMethod("GetShipName", BindingFlags.NonPublic | BindingFlags.Instance));

            Lua.RegisterFunction("GetShipLevel", this, GetType().GetMethod("GetShipLevel", BindingFlags.NonPublic | BindingFlags.Instance));

            Lua.RegisterFunction("GetQuestShip", this, GetType().GetMethod("GetQuestShip", BindingFlags.NonPublic | BindingFlags.Instance));

            // RemoveEncounter and DestroyHabitation are public static methods, which a NonPublic |
            // Instance lookup cannot find, so they are bound through the private Cmd wrappers.
            Lua.RegisterFunction("RemoveEncounter", this, GetType().GetMethod("RemoveEncounterCmd", BindingFlags.NonPublic | BindingFlags.Instance));

            Lua.RegisterFunction("RemoveEnemySpawn", this, GetType().GetMethod("RemoveEnemySpawn", BindingFlags.NonPublic | BindingFlags.Instance));

            Lua.RegisterFunction("RemoveTileContent", this, GetType().GetMethod("RemoveTileContent", BindingFlags.NonPublic | BindingFlags.Instance));

            Lua.RegisterFunction("AddEnemySpawn", this, GetType().GetMethod("AddEnemySpawn", BindingFlags.NonPublic | BindingFlags.Instance));

            // CreateEnemySpawn and CreateRandomSpawn are two Lua names for the same method.
            Lua.RegisterFunction("CreateEnemySpawn", this, GetType().GetMethod("CreateRandomSpawn", BindingFlags.NonPublic | BindingFlags.Instance));

            Lua.RegisterFunction("CreateRandomSpawn", this, GetType().GetMethod("CreateRandomSpawn", BindingFlags.NonPublic | BindingFlags.Instance));

            Lua.RegisterFunction("SpawnContains", this, GetType().GetMethod("SpawnContains", BindingFlags.NonPublic | BindingFlags.Instance));

            Lua.RegisterFunction("ShowTileDetails", this, GetType().GetMethod("ShowTileDetails", BindingFlags.NonPublic | BindingFlags.Instance));

            Lua.RegisterFunction("GetHazardProtection", this, GetType().GetMethod("GetHazardProtection", BindingFlags.NonPublic | BindingFlags.Instance));

            Lua.RegisterFunction("GetRoomCondition", this, GetType().GetMethod("GetRoomCondition", BindingFlags.NonPublic | BindingFlags.Instance));

            Lua.RegisterFunction("SetRoomCondition", this, GetType().GetMethod("SetRoomCondition", BindingFlags.NonPublic | BindingFlags.Instance));

            Lua.RegisterFunction("SetAreaCondition", this, GetType().GetMethod("SetAreaCondition", BindingFlags.NonPublic | BindingFlags.Instance));

            Lua.RegisterFunction("GetDisarmDifficulty", this, GetType().GetMethod("GetDisarmDifficulty", BindingFlags.NonPublic | BindingFlags.Instance));

            Lua.RegisterFunction("TryDisarmTrap", this, GetType().GetMethod("TryDisarmTrap", BindingFlags.NonPublic | BindingFlags.Instance));

            Lua.RegisterFunction("TriggerTrap", this, GetType().GetMethod("TriggerTrap", BindingFlags.NonPublic | BindingFlags.Instance));

            Lua.RegisterFunction("GetTrapDamage", this, GetType().GetMethod("GetTrapDamage", BindingFlags.NonPublic | BindingFlags.Instance));

            Lua.RegisterFunction("TeleportAll", this, GetType().GetMethod("TeleportAll", BindingFlags.NonPublic | BindingFlags.Instance));

            Lua.RegisterFunction("ShowMap", this, GetType().GetMethod("ShowMap", BindingFlags.NonPublic | BindingFlags.Instance));

            Lua.RegisterFunction("DestroyHabitation", this, GetType().GetMethod("DestroyHabitationCmd", BindingFlags.NonPublic | BindingFlags.Instance));

            Lua.RegisterFunction("GetHabitations", this, GetType().GetMethod("GetHabitations", BindingFlags.NonPublic | BindingFlags.Instance));

            Lua.RegisterFunction("GetHabitationName", this, GetType().GetMethod("GetHabitationName", BindingFlags.NonPublic | BindingFlags.Instance));

            Lua.RegisterFunction("GetHabitationQuestCount", this, GetType().GetMethod("GetHabitationQuestCount", BindingFlags.NonPublic | BindingFlags.Instance));

            Lua.RegisterFunction("RevealTiles", this, GetType().GetMethod("RevealTiles", BindingFlags.NonPublic | BindingFlags.Instance));

            Lua.RegisterFunction("ChangeTileTags", this, GetType().GetMethod("ChangeTileTags", BindingFlags.NonPublic | BindingFlags.Instance));

            Lua.RegisterFunction("RestoreTileTags", this, GetType().GetMethod("RestoreTileTags", BindingFlags.NonPublic | BindingFlags.Instance));

            Lua.RegisterFunction("ListEnemies", this, GetType().GetMethod("ListEnemies", BindingFlags.NonPublic | BindingFlags.Instance));

            Lua.RegisterFunction("GetTileName", this, GetType().GetMethod("GetTileName", BindingFlags.NonPublic | BindingFlags.Instance));

            Lua.RegisterFunction("OnStartCombat", this, GetType().GetMethod("OnStartCombat", BindingFlags.NonPublic | BindingFlags.Instance));

            Lua.RegisterFunction("CopyNPC", this, GetType().GetMethod("CopyNPC", BindingFlags.NonPublic | BindingFlags.Instance));
        }

        /// <summary>
        /// The coordinates and scan distance are truncated to ints before the player scans around
        /// that position.
        /// </summary>
        void ScanTile(double x, double y, double distance)
        {
            var pos = new Vector2i((int)x, (int)y);
            GameManager.Player.ScanTile(pos, (int)distance);
        }

        /// <summary>
        /// Scans around the player's own position.
        /// </summary>
        void ScanRadius(double distance)
        {
            GameManager.Player.ScanTile(GameManager.Player.CurrentTile.Position, (int)distance);
        }

        // Scan tile with the given ContentTitle.
        void ScanTileNamed(string title, double distance)
        {
            // The title comparison is exact and case-sensitive. If no tile has that title, nothing
            // is scanned.
            var content = GameManager.Instance.MapView.Map.Tiles.FirstOrDefault(t => t.ContentTitle == title);
            if (content != null)
            {
                GameManager.Player.ScanTile(content.Position, (int)distance);
            }
        }

        /// <summary>
        /// Sets or clears only the Locked bit, keeping every other status flag of the tile.
        /// </summary>
        void SetTileLocked(double x, double y, bool locked)
        {
            var map = GameManager.Instance.MapView.Map;
            var tile = map.GetTile(new Vector2i((int)x, (int)y));
            if (tile != null)
            {
                MapTile.StatusFlags status = tile.Status;
                if (locked)
                {
                    status |= MapTile.StatusFlags.Locked;
                }
                else
                {
                    status &= ~MapTile.StatusFlags.Locked;
                }
                // The new status goes through Map.ChangeTileStatus rather than being assigned to
                // the tile directly.
                map.ChangeTileStatus(tile, status);
            }
            // Icons are refreshed even when no tile exists at those coordinates.
            GameManager.Instance.MapView.UpdateIcons();
        }

        // Lock or unlock all tiles in the map with a given tag.
        void SetTilesLocked(string tileTag, bool locked)
        {
            var map = GameManager.Instance.MapView.Map;
            // tiles stays a deferred query, so Any, the loop, each Count() call and the later
            // animation call all run HasTag over map.Tiles again.
            IEnumerable<MapTile> tiles = map.Tiles.Where(t => t.HasTag(tileTag));

            if (!tiles.Any()) return;

            // Sums the positions of the matching tiles so they can be averaged into the point the
            // unlock animation centers on.
            Vector2i center = new Vector2i(0, 0); 
            foreach (var tile in tiles)
            {
                MapTile.StatusFlags status = tile.Status; 
                if (locked) { 
                    status |= MapTile.StatusFlags.Locked; 
                } else { 
                    status &= ~MapTile.StatusFlags.Locked; 
                } 
                map.ChangeTileStatus(tile, status); 
                center.x += tile.Position.x; 
                center.y += tile.Position.y;
            }
            // Integer division truncates, so tiles at (2, 3) and (5, 4) sum to (7, 7) and give a
            // center of (3, 3).
            center.x = center.x / tiles.Count(); 
            center.y = center.y / tiles.Count();

            if (GameSceneManager.Instance.ActiveScene == ActiveScene.Room) 
            { 
                // Postpone until we're leaving the room.
                Vector2i tileCenter = center; 
                GameManager.Player.CallAfterExitingRoom(() => { 
                    GameManager.Player.StartUnlockAnimation(tiles, tileCenter); 
                } ); 
            } 
            else if (GameSceneManager.Instance.ActiveScene == ActiveScene.Map) 
            { 
                GameManager.Player.StartUnlockAnimation(tiles, center); 
            } 
            else { 
                // In scenes that are neither room nor map, the lock change is only shown by
                // refreshing the icons.
                GameManager.Instance.MapView.UpdateIcons();
            }
        }

        /// <summary>
        /// Returns false both for an unlocked tile and for coordinates with no tile.
        /// </summary>
        bool IsTileLocked(double x, double y)
        {
            var tile = GameManager.Instance.MapView.Map.GetTile(new Vector2i((int)x, (int)y));
            return tile != null && tile.HasStatus(MapTile.StatusFlags.Locked);
        }

        /// <summary>
        /// Spends one charge of the scavenging kit. Nothing is returned.
        /// </summary>
        void UseScavengingKit()
        {
            ScavengingKit.UseCharge();
        }

        /// <summary>
        /// Returns null when there is no current ship, and its localized name otherwise.
        /// </summary>
        string GetShipName()
        {
            if (GameManager.Instance.CurrentShip == null)
            {
                return null;
            }
            return GameManager.Instance.CurrentShip.Info.LocalizedShipName;
        }

        /// <summary>
        /// Defaults to level 1 when there is no ship or it has no parameters.
        /// </summary>
        double GetShipLevel()
        {
            if (GameManager.Instance.CurrentShip != null && GameManager.Instance.CurrentShip.Info.ShipParameters != null)
            {
                return GameManager.Instance.CurrentShip.Info.ShipParameters.ShipLevel;
            }
            return 1;
        }

        /// <summary>
        /// Uses the quest's Ship field first and falls back to the quest's active variation name
        /// from the QuestContentGenerator.
        /// </summary>
        string GetQuestShip(string quest)
        {
            string shipName = DialogueLua.GetQuestField(quest, "Ship").AsString;
            if (string.IsNullOrEmpty(shipName))
            {
                // Check if using variations.
                var generator = GameManager.Instance.GetComponent<QuestContentGenerator>();
                if (generator != null)
                {
                    shipName = generator.GetActiveVariationName(quest);
                }
            }

            // The name is treated as a localization key only if the ActorsQuests table has it;
            // otherwise the raw name is returned.
            if (Localize.ContainsField(shipName, Localize.TextTable.ActorsQuests))
            {
                return Localize.GetText(shipName, Localize.TextTable.ActorsQuests);
            }
            else
            {
                return shipName;
            }
        }

        /// <summary>
        /// Removes one enemy NPC from the room the player is in. This works only while the UI is in
        /// the Room state.
        /// </summary>
        LuaValue RemoveNPC(LuaValue[] args)
        {
            if (args.Length < 1)
            {
                return LuaNil.Nil;
            }

            if (UIManager.Instance.State != UIManager.UIState.Room)
            {
                return LuaNil.Nil;
            }
            var tile = GameManager.Player.CurrentTile;
            var npcData = tile.GetContentData<TileNPCData>();
            if (npcData == null)
            {
                return LuaNil.Nil;
            }

            // Indexes count only Enemy-team units, in CombatManager order, and start at 0.
            var enemyUnits = CombatManager.Instance.Units.Where(u => u.Team == CombatTeam.Enemy).ToArray();
            int unitIndex = -1;
            // A number selects by position: with enemies [A, B, C], RemoveNPC(1) removes B. An
            // out-of-range number does nothing.
            if (args[0] is LuaNumber) // Unit Index
            {
                unitIndex = (int)((LuaNumber)args[0]).Number;
                if (unitIndex < 0 || unitIndex >= enemyUnits.Length)
                {
                    return LuaNil.Nil;
                }
            }
            else if (args[0] is LuaString) // TemplateName
            {
                string templateName = ((LuaString)args[0]).Text;
                // A string selects the first enemy whose template name matches, ignoring case. A
                // string that matches no enemy, or an argument of any other type, leaves the index
                // at -1, and then nothing is removed.
                unitIndex = Array.FindIndex(enemyUnits, u => u.TemplateName.Equals(templateName, StringComparison.OrdinalIgnoreCase));
            }

            if (unitIndex != -1)
            {
                CombatManager.Instance.RemoveUnit(enemyUnits[unitIndex]);

                // The same index is removed from the saved template paths and character maps. The
                // enemy unit order has to line up with UnitTemplatePaths for the saved NPC list to
                // stay matched to the live units.
                if (unitIndex < npcData.UnitTemplatePaths.Length)
                {
                    List<string> list = new List<string>(npcData.UnitTemplatePaths);
                    list.RemoveAt(unitIndex);
                    npcData.UnitTemplatePaths = list.ToArray();
                }

                if (npcData.CharacterMaps != null && unitIndex < npcData.CharacterMaps.Length)
                {
                    List<string> list = new List<string>(npcData.CharacterMaps);
                    list.RemoveAt(unitIndex);
                    npcData.CharacterMaps = list.ToArray();
                }
            }

            return LuaNil.Nil;
        }

        /// <summary>
        /// Arguments are (templateName, characterMap [, contentTitle]). The template is appended to
        /// the NPC save data of the player's tile, or of the tile with that title when it is given.
        /// </summary>
        LuaValue AddNPC(LuaValue[] args)
        {
            var tile = GameManager.Player.CurrentTile;

            // Optional 3rd parameter to override current tile.
            if (args.Length > 2 && args[2] is LuaString)
            {
                string location = ((LuaString)args[2]).Text;
                if (!string.IsNullOrEmpty(location))
                {
                    tile = GameManager.Instance.MapView.Map.Tiles.FirstOrDefault(t => t.ContentTitle == location);
                }
            }

            if (tile == null)
            {
                return LuaNil.Nil;
            }
            var npcObj = tile.GetContents<TileNPC>();
            if (npcObj == null)
            {
                return LuaNil.Nil;
            }

            if (args[0] is LuaString && args[1] is LuaString)
            {
                string templateName = ((LuaString)args[0]).Text;
                string characterMap = ((LuaString)args[1]).Text;

                // Stored paths are full asset paths, so "Guard" becomes
                // "Assets/Resources/UnitTemplates/Guard.prefab".
                string prefabPath = Path.Combine("Assets/Resources/UnitTemplates", templateName + ".prefab");

                var list = new List<string>(npcObj.saveData.UnitTemplatePaths);
                list.Add(prefabPath);
                npcObj.saveData.UnitTemplatePaths = list.ToArray();

                // Add character map.
                if (!string.IsNullOrEmpty(characterMap))
                {
                    if (npcObj.saveData.CharacterMaps == null)
                    {
                        // With no character maps yet, an array as long as the paths is created and
                        // only the new last slot is filled. If there were 2 paths, now 3, the maps
                        // become [null, null, map].
                        npcObj.saveData.CharacterMaps = new string[npcObj.saveData.UnitTemplatePaths.Length];
                        npcObj.saveData.CharacterMaps[npcObj.saveData.UnitTemplatePaths.Length - 1] = characterMap;
                    }
                    else if (npcObj.saveData.CharacterMaps.Length < npcObj.saveData.UnitTemplatePaths.Length)
                    {
                        // When maps already exist, the new map is appended only if the maps array
                        // is shorter than the paths. Otherwise the map argument is not recorded.
                        var charList = new List<string>(npcObj.saveData.CharacterMaps);
                        charList.Add(characterMap);
                        npcObj.saveData.CharacterMaps = charList.ToArray();
                    }
                }

                // Show if in the room.
                if (tile == GameManager.Player.CurrentTile)
                {
                    // Only the player's current tile is rebuilt right away. NPCs added to other
                    // tiles are saved in their data.
                    npcObj.OnPrepareRoom();
                }
            }

            return LuaNil.Nil;
        }
        // Copy NPC data to a new location, including those added.
        void CopyNPC(string loc1, string loc2)
        {
            MapTile tile1;
            if (loc1.Equals("player", StringComparison.OrdinalIgnoreCase))
            {
                tile1 = GameManager.Player.CurrentTile;
            }
            else
            {
                tile1 = GameManager.Instance.MapView.Map.Tiles.FirstOrDefault(t => t.ContentTitle == loc1);
            }
            MapTile tile2;
            if (loc2.Equals("player", StringComparison.OrdinalIgnoreCase))
            {
                tile2 = GameManager.Player.CurrentTile;
            }
            else
            {
                tile2 = GameManager.Instance.MapView.Map.Tiles.FirstOrDefault(t => t.ContentTitle == loc2);
            }

            var npcObj1 = tile1.GetContents<TileNPC>();
            if (npcObj1 == null)
            {
                return;
            }
            var npcObj2 = tile2.GetContents<TileNPC>();
            if (npcObj2 == null)
            {
                return;
            }
            var list = new List<string>(npcObj2.saveData.UnitTemplatePaths);
            list.AddRange(npcObj1.saveData.UnitTemplatePaths);
            npcObj2.saveData.UnitTemplatePaths = list.ToArray();

            // Add character maps.
            if (npcObj1.saveData.CharacterMaps != null)
            {
                // When the target has no character maps yet, a null-filled array is created at its
                // original path length, before the copied paths. The source maps are
                // then appended after it.
                if (npcObj2.saveData.CharacterMaps == null)
                {
                    npcObj2.saveData.CharacterMaps = new string[npcObj2.saveData.UnitTemplatePaths.Length - npcObj1.saveData.UnitTemplatePaths.Length];
                }

                var charList = new List<string>(npcObj2.saveData.CharacterMaps);
                charList.AddRange(npcObj1.saveData.CharacterMaps);
                npcObj2.saveData.CharacterMaps = charList.ToArray();    
            }
        }

        /// <summary>
        /// Rebuilds the NPCs in the player's current room, which also shows units added through
        /// AddNPC.
        /// </summary>
        void ShowNPCs()
        {
            var tile = GameManager.Player.CurrentTile;
            if (tile == null) return;
            var npcObj = tile.GetContents<TileNPC>();
            if (npcObj == null) return;

            npcObj.OnPrepareRoom();
        }

        // Set button prompt, saved in the TileNPC in the current tile.
        void SetNPCPrompt(string text)
        {
            var tile = GameManager.Player.CurrentTile;
            if (tile == null) return;
            var npcObj = tile.GetContents<TileNPC>();
            if (npcObj == null) return;

            npcObj.saveData.ButtonText = text;

            if (GameSceneManager.Instance.ActiveScene == ActiveScene.Room)
            {
                var encounterPoint = tile.GetContents<EncounterTile>();
                if (encounterPoint != null)
                {
                    encounterPoint.UpdateTalkButton();
                }
            }
        }

        // Returns 0 if there is no spawn.
        int GetSpawnIndex(bool defeated)
        {
            // After ResetSpawnIndex both indexes read -1, which differs from the 0 returned when
            // there is no spawn.
            var tile = GameManager.Player.CurrentTile;
            if (tile == null) return 0;
            var spawn = tile.GetContents<EnemySpawn>();
            if (spawn == null) return 0;
            if (!defeated)
            {
                return spawn.saveData.LastCombatSpawnIndex;
            }
            return spawn.saveData.LastDefeatedSpawnIndex;
        }

        void ResetSpawnIndex()
        {
            var tile = GameManager.Player.CurrentTile;
            if (tile == null) return;
            var spawn = tile.GetContents<EnemySpawn>();
            if (spawn == null) return;
            spawn.saveData.LastDefeatedSpawnIndex = -1;
            spawn.saveData.LastCombatSpawnIndex = -1;
        }

        /// <summary>
        /// Only runs while the UI is in the Room or Combat state. It deletes the enemy spawn
        /// contents of the current tile and refreshes the icons.
        /// </summary>
        void RemoveEnemySpawn()
        {
            if (UIManager.Instance.State != UIManager.UIState.Room && UIManager.Instance.State != UIManager.UIState.Combat)
            {
                return;
            }
            var tile = GameManager.Player.CurrentTile;
            tile.DeleteContents<EnemySpawn>(true);
            GameManager.Instance.MapView.UpdateIcons();
        }

        void RemoveEncounterCmd()
        {
            // This wrapper exists so the public static method can be bound by the NonPublic |
            // Instance lookup.
            RemoveEncounter();
        }

        /// <summary>
        /// Clears the player's current tile of NPC, encounter, trap, loot and icon contents and its
        /// enemy spawn, then refreshes the icons and asks the dialogue UI to remove the NPCs after
        /// the conversation. It does nothing outside the Room and Combat UI states.
        /// </summary>
        public static void RemoveEncounter()
        {
            if (UIManager.Instance.State != UIManager.UIState.Room && UIManager.Instance.State != UIManager.UIState.Combat)
            {
                return;
            }
            var tile = GameManager.Player.CurrentTile;
            tile.DeleteContents<TileNPC>(true);
            tile.DeleteContents<EncounterTile>(true);
            tile.DeleteContents<TrapTile>(true);
            tile.DeleteContents<LootSpawn>(true);
            tile.DeleteContents<TileIcon>(true);
            tile.DeleteEnemySpawn();
            GameManager.Instance.MapView.UpdateIcons();

            DerelictsDialogueUI.Instance.RemoveNPCsAfterConversation();
        }

        bool RemoveTileContent(string contentTitle)
        {
            // Removes the same set of contents as RemoveEncounter, but from any tile found by its
            // content title. There is no UI-state guard and no dialogue NPC cleanup. It returns
            // false only when no tile has that title.
            var tile = GameManager.Instance.MapView.Map.Tiles.FirstOrDefault(t => t.ContentTitle == contentTitle);
            if (tile == null)
            {
                return false;
            }

            tile.DeleteContents<TileNPC>(true);
            tile.DeleteContents<EncounterTile>(true);
            tile.DeleteContents<TrapTile>(true);
            tile.DeleteContents<LootSpawn>(true);
            tile.DeleteContents<TileIcon>(true);
            tile.DeleteEnemySpawn();
            GameManager.Instance.MapView.UpdateIcons();

            return true;
        }

        // Add specific enemy to spawn.
        void AddEnemySpawn(string tileName, string templateName)
        {
            // "player", in any letter case, selects the player's tile; any other name is matched
            // exactly against ContentTitle.
            var map = GameManager.Instance.MapView;
            MapTile tile = null;
            if (tileName.Equals("player", StringComparison.OrdinalIgnoreCase))
            {
                tile = GameManager.Player.CurrentTile;
            }
            else
            {
                tile = map.Map.Tiles.FirstOrDefault(t => t.ContentTitle == tileName);
            }

            if (tile == null)
            {
                Debug.LogError(string.Format("No tile found for AddEnemySpawn({0}, {1})", tileName, templateName));
                return;
            }

            string prefabPath = string.Format("Assets/Resources/UnitTemplates/{0}.prefab", templateName);
            var enemySpawn = tile.GetContentData<EnemySpawnData>();
            if (enemySpawn == null)
            {
                // A tile without spawn data gets a new EnemySpawnData holding just this path,
                // added through the container returned for the tile and the name as given. A tile
                // that has one gets the path appended to it.
                enemySpawn = new EnemySpawnData() { UnitTemplatePaths = new string[] { prefabPath } };
                
                var container = map.GetTileContainer(tile, tileName);
                map.AddContents(tile, container, enemySpawn);
            }
            else
            {
                var list = new List<string>(enemySpawn.UnitTemplatePaths);
                list.Add(prefabPath);
                enemySpawn.UnitTemplatePaths = list.ToArray();
            }

            GameManager.Instance.MapView.UpdateIcons();
        }

        /// <summary>
        /// Generates a random enemy group for the current ship level with no tag filter and
        /// attaches it to the player's tile as new spawn data.
        /// </summary>
        void CreateRandomSpawn()
        {
            var tile = GameManager.Player.CurrentTile;
            var map = GameManager.Instance.MapView;
            var enemyGenerator = new EnemySpawnGenerator(map.Map, null);
            var spawn = enemyGenerator.CreateEnemySpawn(GameManager.Instance.CurrentShipLevel, null, GameManager.Instance.CurrentShip.Info.ShipParameters, true);
            var spawnData = new EnemySpawnData();
            var pathList = new List<string>();
            foreach (var unit in spawn.enemies)
            {
                // Paths are built as the enemy template folder, the unit name and ".prefab", the
                // same full-path form CreateSpawn uses for the current tile.
                pathList.Add(string.Format("{0}/{1}.prefab", ShipContentGenerator.EnemyTemplateAssetPath, unit.name));
            }
            spawnData.UnitTemplatePaths = pathList.ToArray();

            var container = map.GetTileContainer(tile, tile.ContentTitle);
            map.AddContents(tile, container, spawnData);

            GameManager.Instance.MapView.UpdateIcons();
        }

        /// <summary>
        /// Matches by substring, case-sensitive, over the current tile's paths. "Drone" would match
        /// ".../Drone_Heavy.prefab". Returns false when the tile has no spawn data.
        /// </summary>
        bool SpawnContains(string enemy)
        {
            var spawn = GameManager.Player.CurrentTile.GetContentData<EnemySpawnData>();
            if (spawn == null)
            {
                return false;
            }

            if (spawn.UnitTemplatePaths != null)
            {
                foreach (string s in spawn.UnitTemplatePaths)
                {
                    if (s.Contains(enemy))
                    {
                        return true;
                    }
                }
            }

            // Also searches every list in ExtraSpawnTemplatePaths, so an enemy stored only there
            // still counts.
            if (spawn.ExtraSpawnTemplatePaths != null)
            {
                foreach (var paths in spawn.ExtraSpawnTemplatePaths)
                {
                    foreach (string s in paths)
                    {
                        if (s.Contains(enemy))
                        {
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Arguments are (tag [, minLevel, maxLevel [, minDist, maxDist [, hidden [, title]]]]).
        /// Optional groups are read by count, so passing only a minimum level without a maximum
        /// leaves the ship level in use.
        /// </summary>
        LuaValue CreateSpawn(LuaValue[] args)
        {
            if (args.Length < 1)
            {
                Debug.LogError("CreateSpawn: not enough arguments");
                return LuaNil.Nil;
            }

            string tag = ((LuaString)args[0]).Text; // May be empty string.
            int level = GameManager.Instance.CurrentShipLevel;
            if (args.Length >= 3)
            {
                int min = (int)((LuaNumber)args[1]).Number;
                int max = (int)((LuaNumber)args[2]).Number;
                // The int Random.Range excludes its upper bound, so adding 1 makes the maximum
                // reachable. Bounds of 2 and 4 give level 2, 3 or 4.
                level = UnityEngine.Random.Range(min, max + 1);
            }
            int minDistance = 0;
            int maxDistance = 0;
            if (args.Length >= 5)
            {
                minDistance = (int)((LuaNumber)args[3]).Number;
                maxDistance = (int)((LuaNumber)args[4]).Number;
            }
            bool addHiddenObject = false;
            if (args.Length >= 6)
            {
                addHiddenObject = args[5].GetBooleanValue();
            }

            string spawnTitle = null;
            if (args.Length >= 7)
            {
                spawnTitle = ((LuaString)args[6]).Text;
            }

            var map = GameManager.Instance.MapView.Map;
            var currentTile = GameManager.Player.CurrentTile;
            var spawnTile = currentTile;
            // A maximum distance of 0 keeps the spawn on the player's tile. Otherwise a random
            // tile is drawn from the ring between the two distances, skipping tiles tagged
            // nospawn, tiles with a hull breach and tiles that already hold content data.
            if (maxDistance > 0)
            {
                var possibleTiles = map.Tiles.Where(t => map.Distance(currentTile.Position, t.Position) >= minDistance && map.Distance(currentTile.Position, t.Position) <= maxDistance && !t.HasTag("nospawn") && !t.HasStatus(MapTile.StatusFlags.HullBreach) && !t.HasContentData()).ToList();
                if (possibleTiles.Count == 0)
                {
                    Debug.LogError("CreateSpawn: No available tiles");
                    return LuaNil.Nil;
                }
                spawnTile = possibleTiles[UnityEngine.Random.Range(0, possibleTiles.Count)];
            }

            var map2 = GameManager.Instance.MapView;
            var enemyGenerator = new EnemySpawnGenerator(map2.Map, null);
            var tags = string.IsNullOrEmpty(tag) ? null : new string[] { tag };
            var spawn = enemyGenerator.CreateEnemySpawn(level, tags, GameManager.Instance.CurrentShip.Info.ShipParameters, true);
            if (spawn == null)
            {
                Debug.LogError("CreateSpawn: No spawns found with tag " + tag);
                return LuaNil.Nil;
            }
            var pathList = new List<string>();
            var levels = new List<int>();
            foreach (var unit in spawn.enemies)
            {
                // On the current tile the full prefab path is stored directly. For a remote tile
                // only the unit name is kept and handed to ShipContentGenerator.CreateEnemySpawn.
                if (spawnTile == currentTile) 
                {
                    pathList.Add(string.Format("{0}/{1}.prefab", ShipContentGenerator.EnemyTemplateAssetPath, unit.name));
                }
                else { 
                    pathList.Add(unit.name); 
                }
                // Every enemy in the group gets the same level, one entry each, so OverrideLevels
                // stays as long as the path list.
                levels.Add(level);
            }

            if (spawnTile == currentTile)
            {
                var spawnData = new EnemySpawnData();
                spawnData.UnitTemplatePaths = pathList.ToArray();
                spawnData.OverrideLevels = levels.ToArray();
                if (spawnTitle != null)
                {
                    // The title becomes a tag only when spawning on the current tile. The remote
                    // branch does not use it.
                    spawnData.AddTag(spawnTitle);
                }
                var container = map2.GetTileContainer(spawnTile, currentTile.ContentTitle);
                map2.AddContents(spawnTile, container, spawnData);
            }
            else
            {
                // Takes the map's next movable id and advances the serial, so each remote spawn
                // gets its own id.
                int movableId = map.MovableIdSerial++;
                var contents = ShipContentGenerator.CreateEnemySpawn(spawnTile, spawn.conversationTitle, "Enemy", pathList.ToArray(), movableId);
                var container = GameManager.Instance.MapView.CreateContainerObject(GameManager.Instance.MapView.GetContentRoot(), spawnTile, "Enemy");
                var moveData = enemyGenerator.PickMoveType(spawn, GameManager.Instance.CurrentShip.Info.ShipParameters, movableId);
                if (moveData != null)
                {
                    contents.Add(moveData);
                }
                if (addHiddenObject)
                {
                    contents.Add(new HiddenContentData());
                }
                // Every generated data item is added to one new "Enemy" container: the spawn
                // itself, any movement data, and the hidden marker when requested.
                foreach (var data in contents)
                {
                    GameManager.Instance.MapView.AddContents(spawnTile, container, data);
                }

                // The levels are set after AddContents, by reading the EnemySpawnData back from
                // the target tile.
                spawnTile.GetContentData<EnemySpawnData>().OverrideLevels = levels.ToArray();
            }

            GameManager.Instance.MapView.UpdateIcons();

            return LuaNil.Nil;
        }

        /// <summary>
        /// Finds the tile by exact content title and needs it to have an encounter; otherwise it
        /// logs an error and returns.
        /// </summary>
        void ShowTileDetails(string tileName, bool showDetails)
        {
            var tile = GameManager.Instance.MapView.Map.Tiles.FirstOrDefault(t => t.ContentTitle == tileName);
            if (tile == null)
            {
                Debug.LogError(string.Format("No tile found for ShowTileDetails({0}, {1})", tileName, showDetails));
                return;
            }

            var encounter = tile.GetContentData<EncounterTileData>();
            if (encounter == null)
            {
                Debug.LogError(string.Format("ShowTileDetails ({0}): Tile {1} doesn't have an encounter", showDetails, tileName));
                return;
            }

            // The flag is stored inverted: ShowTileDetails(name, false) sets HideMapDetails to
            // true.
            encounter.HideMapDetails = !showDetails;
            GameManager.Instance.MapView.UpdateIcons();
        }

        LuaValue GetHazardProtection()
        {
            // Returns 0 when there is no game manager instance or no player, as on a menu screen.
            int duration = 0;
            if (GameManager.HasInstance && GameManager.Player != null)
            {
                duration = GameManager.State.HazardProtectionDuration;
            }
            return new LuaNumber(duration);
        }

        LuaValue GetRoomCondition()
        {
            // The condition is returned as the int of its flags value, so it can be compared with
            // the numbers in the RoomCondition table.
            return new LuaNumber((int)PlayerController.GetRoomCondition());
        }

        LuaValue SetRoomCondition(double flag, bool isOn)
        {
            if (GameManager.HasInstance && GameManager.Player != null)
            {
                var currentTile = GameManager.Player.CurrentTile;
                if (currentTile != null)
                {
                    // The Lua number is cast back to the flags type, so a script passes values
                    // such as RoomCondition.Locked. Then the UI color theme and the map tile
                    // colors are refreshed.
                    currentTile.SetStatusFlag((MapTile.StatusFlags)(int)flag, isOn);
                    UIManager.Instance.UpdateColorTheme();
                    GameManager.Instance.MapView.RefreshTileColors();
                }
            }
            else
            {
                // Options menu debugging.
                if (isOn)
                {
                    // Without a game, the flag is set or cleared on the scene manager's debug
                    // condition instead, and only the UI theme is refreshed.
                    GameSceneManager.Instance.debugRoomCondition |= (MapTile.StatusFlags)(int)flag;
                }
                else
                {
                    GameSceneManager.Instance.debugRoomCondition &= ~(MapTile.StatusFlags)(int)flag;
                }
                UIManager.Instance.UpdateColorTheme();
            }

            return LuaNil.Nil;
        }

        /// <summary>
        /// Gives every tile within the radius, the player's tile included, exactly the one
        /// condition. Each tile's room condition is cleared before the flag is set, so earlier
        /// conditions are replaced rather than combined.
        /// </summary>
        LuaValue SetAreaCondition(double flag, double radius)
        {
            var possibleTiles = new List<MapTile>();
            Map map = GameManager.Instance.MapView.Map;
            // The radius is not truncated before the comparison, so 2.5 includes tiles at distance
            // 2 but not 3.
            possibleTiles.AddRange(map.Tiles.Where(t => map.Distance(GameManager.Player.CurrentTile.Position, t.Position) <= radius));

            foreach (var tile in possibleTiles)
            {
                tile.ClearRoomCondition();
                tile.SetStatusFlag((MapTile.StatusFlags)(int)flag, true);
            }
            GameManager.Instance.MapView.RefreshTileColors();
            UIManager.Instance.UpdateColorTheme();

            return LuaNil.Nil;
        }

        /// <summary>
        /// Teleport("title") finds a tile by content title, and Teleport(x, y) by coordinates. The
        /// argument count decides which form is used.
        /// </summary>
        LuaValue Teleport(LuaValue[] args)
        {
            if (args.Length < 1)
            {
                return LuaNil.Nil;
            }

            var map = GameManager.Instance.MapView;
            MapTile tile = null;
            if (args.Length < 2)
            {
                string tileName = ((LuaString)args[0]).Text;
                tile = map.Map.Tiles.FirstOrDefault(t => t.ContentTitle == tileName);
            }
            else
            {
                int x = (int)((LuaNumber)args[0]).Number;
                int y = (int)((LuaNumber)args[1]).Number;
                tile = GameManager.Instance.MapView.Map.GetTile(x, y);
            }
            if (tile == null)
            {
                return LuaNil.Nil;
            }

            // In a room, the scene is switched first and the teleport runs 0.5 seconds later, on
            // unscaled time. If a conversation is running, the whole step waits until it ends.
            if (GameSceneManager.Instance.ActiveScene == ActiveScene.Room)
            {
                if (DialogueManager.Instance.IsConversationActive)
                {
                    DerelictsDialogueUI.Instance.CallAfterConversationEnd(delegate {
                        GameManager.Instance.SwitchToRoomOrMap();
                        DOVirtual.DelayedCall(0.5f, () => { GameManager.Player.Teleport(tile); }, true);
                    });
                }
                else
                {
                    GameManager.Instance.SwitchToRoomOrMap();
                    DOVirtual.DelayedCall(0.5f, () => { GameManager.Player.Teleport(tile); }, true);
                }
            }
            else
            {
                // Outside a room, the player is teleported at once.
                GameManager.Player.Teleport(tile);
            }

            return LuaNil.Nil;
        }

        /// <summary>
        /// Moves the player's tile contents and the player together to the tile with the given
        /// content title.
        /// </summary>
        LuaValue TeleportAll(string tileName)
        {
            MapTile tile = null;
            var map = GameManager.Instance.MapView;
            MapTile playerTile = GameManager.Player.CurrentTile;
            tile = map.Map.Tiles.FirstOrDefault(t => t.ContentTitle == tileName);
            if (tile == null)
            {
                Debug.LogError("Invalid location for TeleportAll: " + tileName);
                return LuaNil.Nil;
            }

            if (playerTile.HasContents())
            {
                // Moves the first content object's transform to the target's world position. Every
                // content data item is added to the target, and every content object is reassigned
                // to the target tile and removed from the old one.
                playerTile.Contents[0].gameObject.transform.position = map.TileToWorldPosition(tile.Position);
                foreach (var data in playerTile.ContentData)
                {
                    tile.AddContentData(data);
                }
                foreach (var contents in playerTile.Contents)
                {
                    contents.Tile = tile;
                    tile.AddContents(contents);
                    playerTile.RemoveContent(contents);
                }
            }

            // Any conversation is stopped without waiting, unlike Teleport, which waits for the
            // conversation to end.
            DialogueManager.Instance.StopConversation();

            if (GameSceneManager.Instance.ActiveScene == ActiveScene.Room)
            {
                GameManager.Instance.SwitchToRoomOrMap();
                DOVirtual.DelayedCall(0.5f, () => { GameManager.Player.Teleport(tile); }, true);
            }
            else
            {
                GameManager.Player.Teleport(tile);
            }

            return LuaNil.Nil;
        }

        // disarm_difficulty = GetDisarmDifficulty('Dexterity')
        LuaValue GetDisarmDifficulty(string skillName)
        {
            var tile = GameManager.Player.CurrentTile;
            if (tile == null)
            {
                return LuaNil.Nil;
            }
            var trapData = tile.GetContentData<TrapTileData>();
            if (trapData == null)
            {
                return LuaNil.Nil;
            }

            // The trap definition is looked up in the database by the id stored in the tile's trap
            // data.
            var trap = Database.Instance.GetEntry<Trap>(trapData.TrapId);
            StatType skill;
            try
            {
                skill = (StatType)Enum.Parse(typeof(StatType), skillName, true);
            }
            catch
            {
                Debug.LogError("Invalid skill name for GetDisarmDifficulty: " + skillName);
                return LuaNil.Nil;
            }

            return new LuaNumber(trap.GetDisarmValue(skill));
        }

        /// <summary>
        /// Returns nil when there is no trap but false for a bad skill name, so a script can tell
        /// the two apart. Otherwise it returns the result of the trap's disarm attempt.
        /// </summary>
        LuaValue TryDisarmTrap(string skillName)
        {
            var tile = GameManager.Player.CurrentTile;
            if (tile == null)
            {
                return LuaNil.Nil;
            }
            var trapData = tile.GetContentData<TrapTileData>();
            if (trapData == null)
            {
                return LuaNil.Nil;
            }

            var trap = Database.Instance.GetEntry<Trap>(trapData.TrapId);
            StatType skill;
            try
            {
                skill = (StatType)Enum.Parse(typeof(StatType), skillName, true);
            }
            catch
            {
                Debug.LogError("Invalid skill name for TryDisarm: " + skillName);
                return LuaBoolean.From(false);
            }

            return LuaBoolean.From(trap.TryDisarm(skill));
        }

        // Triggers trap immediately.
        LuaValue TriggerTrap()
        {
            var tile = GameManager.Player.CurrentTile;
            if (tile == null)
            {
                return LuaNil.Nil;
            }

            var trap = tile.GetContents<TrapTile>();
            if (trap != null)
            {
                trap.TriggerTrap();
            }
            return LuaNil.Nil;
        }

        /// <summary>
        /// Reports 0 when there is no tile or no trap, so scripts can use the result in arithmetic
        /// without a nil check.
        /// </summary>
        LuaValue GetTrapDamage()
        {
            var tile = GameManager.Player.CurrentTile;
            if (tile == null)
            {
                return new LuaNumber(0);
            }
            var trapData = tile.GetContentData<TrapTileData>();
            if (trapData == null)
            {
                return new LuaNumber(0);
            }

            var trap = Database.Instance.GetEntry<Trap>(trapData.TrapId);
            return new LuaNumber(trap.GetDamage());
        }

        /// <summary>
        /// Toggles the Debug/Reveal Map setting by reading its current value and writing back the
        /// opposite.
        /// </summary>
        LuaValue ShowMap()
        {
            bool showMap = GameManager.Settings.GetBool("Debug/Reveal Map");
            GameManager.Settings.SetValue("Debug/Reveal Map", !showMap, true);
            return LuaNil.Nil;
        }

        void DestroyHabitationCmd()
        {
            // Wrapper so the public static method can be bound by the NonPublic | Instance lookup.
            DestroyHabitation();
        }

        /// <summary>
        /// Marks the current habitation as destroyed: it retags the tile, clears the tile's
        /// encounter, removes every HabitationTile with the same id and unlocks those tiles, fails
        /// the active quests tied to it, and refreshes the icons.
        /// </summary>
        public static void DestroyHabitation()
        {
            var tile = GameManager.Player.CurrentTile;
            if (tile == null)
            {
                return;
            }
            var data = tile.GetContentData<HabitationTileData>();
            if (data == null)
            {
                return;
            }

            // The id is read before RemoveEncounter runs, and the later steps match on it.
            string id = data.HabitationId;
            string tag = "";
            // The first tag starting with "habitation" gets "-destroyed" appended and replaces all
            // the tile's tags. ["derelict", "habitation-small"] becomes
            // ["habitation-small-destroyed"]. With no such tag, the only tag left is "-destroyed".
            foreach (string t in tile.Tags)
            {
                if (t.StartsWith("habitation")) { tag = t; break; }
            }
            tag += "-destroyed";
            tile.Tags = new string[] { tag };

            // RemoveEncounter applies its own Room-or-Combat UI check, so outside those states the
            // encounter contents stay on the tile while the other steps still run.
            RemoveEncounter();

            foreach (MapTile t in GameManager.Instance.MapView.Map.Tiles)
            {
                var h = t.GetContents<HabitationTile>();
                if (h != null && h.saveData.HabitationId == id)
                {
                    t.RemoveContent(h);

                    // Only the Locked bit is cleared; the other status flags of each tile are
                    // kept.
                    MapTile.StatusFlags status = t.Status & ~MapTile.StatusFlags.Locked;
                    GameManager.Instance.MapView.Map.ChangeTileStatus(t, status);
                }
            }

            // Fail active habitation side quests.
            var active = QuestLog.GetAllQuests(QuestState.Active);
            foreach (var quest in active)
            {
                // A quest belongs to the habitation when its Habitation field equals the destroyed
                // id.
                var questId = DialogueLua.GetQuestField(quest, "Habitation").AsString;
                if (questId == id)
                {
                    QuestLog.SetQuestState(quest, QuestState.Failure);
                }
            }

            GameManager.Instance.MapView.UpdateIcons();
        }

        /// <summary>
        /// Lists the habitation tiles that still have an encounter, leaving out the one the player
        /// is on. Each entry is a table such as {x = 4, y = 7, id = "..."}, in map tile order.
        /// </summary>
        LuaValue GetHabitations()
        {
            var habitations = GameManager.Instance.MapView.Map.Tiles.Where(t => t.GetContents<HabitationTile>() != null && t.GetContents<EncounterTile>() != null).ToList();
            // Remove tile player is standing in.
            if (GameManager.Player.CurrentTile.GetContents<HabitationTile>() != null)
            {
                habitations.Remove(GameManager.Player.CurrentTile);
            }
            var table = new LuaTable();
            foreach (var habitat in habitations)
            {
                var subTable = new LuaTable();
                subTable.SetNameValue("x", new LuaNumber(habitat.Position.x));
                subTable.SetNameValue("y", new LuaNumber(habitat.Position.y));
                subTable.SetNameValue("id", new LuaString(habitat.GetContentData<HabitationTileData>().HabitationId));
                table.AddValue(subTable);
            }
            return table;
        }

        // Returns name of habitation tile or nil if not on one.
        LuaValue GetHabitationName()
        {
            // Returns the habitation's localized name when the player stands on one.
            var habitat = GameManager.Player.CurrentTile.GetContents<HabitationTile>();
            if (habitat != null)
            {
                return new LuaString(habitat.LocalizedName);
            }
            // Check if there is an encounter with a habitation name in quest.
            var encounter = GameManager.Player.CurrentTile.GetContents<EncounterTile>();
            if (encounter != null)
            {
                // The quest name comes from the encounter's Quest variable; its HabitationName
                // field is then localized from the ActorsQuests table.
                string quest = encounter.GetEV("Quest") as string;
                if (!string.IsNullOrEmpty(quest))
                {
                    return new LuaString(Localize.GetText(DialogueLua.GetQuestField(quest, "HabitationName").AsString, Localize.TextTable.ActorsQuests));
                }
            }
            return LuaNil.Nil;
        }

        // Returns number of habitation quests if player is on a habitation tile.
        LuaValue GetHabitationQuestCount()
        {
            var habitat = GameManager.Player.CurrentTile.GetContents<HabitationTile>();
            if (habitat == null)
            {
                return new LuaNumber(0);
            }

            var quests = QuestLog.GetAllQuests(QuestState.Unassigned | QuestState.Active, false, "Habitation");
            int count = 0;
            foreach (var quest in quests)
            {
                var questId = DialogueLua.GetQuestField(quest, "Habitation").AsString;
                if (questId == habitat.saveData.HabitationId)
                {
                    count++;
                }
            }
            return new LuaNumber(count);
        }

        // Reveals all or a random number of loot, consoles, or landing tiles, or habitations.
        // RevealTiles(tileType, numTiles)
        LuaValue RevealTiles(string tileType, double numTiles)
        {
            List<MapTile> tiles = null;
            var map = GameManager.Instance.MapView.Map;
            if (tileType == "loot")
            {
                // Loot tiles count only while their spawn is not yet cleared.
                tiles = map.Tiles.Where(t => t.GetContents<LootSpawn>() != null && !t.GetContents<LootSpawn>().IsCleared).ToList();
            }
            else if (tileType == "console")
            {
                // Consoles are found by the exact conversation title of their encounter.
                tiles = map.Tiles.Where(t => t.GetContents<EncounterTile>() != null && t.GetContents<EncounterTile>().saveData.ConversationTitle == "Consoles/Generic Console").ToList();
            }
            else if (tileType == "landing")
            {
                tiles = map.Tiles.Where(t => t.GetContents<LandingTile>() != null).ToList();
            }
            else if (tileType == "habitation")
            {
                // The player's own tile is left out for habitations.
                tiles = map.Tiles.Where(t => t != GameManager.Player.CurrentTile && t.GetContents<HabitationTile>() != null).ToList();
            }
            int numberFound = tiles.Count;
            // A positive count shuffles the list and reveals the first min(n, available) tiles, so
            // 2 out of 5 loot tiles reveals 2 random ones. Zero or less reveals them all in map
            // order.
            if (numTiles > 0)
            {
                numberFound = Mathf.Min((int)numTiles, tiles.Count);
                tiles.Shuffle();
            }
            for (int i = 0; i < numberFound; i++)
            {
                // Each chosen tile is revealed by a scan of distance 0 centered on it.
                GameManager.Player.ScanTile(tiles[i].Position, 0);
            }
            return LuaNil.Nil;
        }

        // Set new tags for the tile. Used for testing.
        void ChangeTileTags(string newTags)
        {
            if (string.IsNullOrEmpty(newTags))
            {
                return;
            }

            // Commas and spaces both split, and empty pieces are dropped, so "a, b,,c" becomes
            // ["a", "b", "c"].
            string[] tags = newTags.Split(new char[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries);
            var tile = GameManager.Player.CurrentTile;
            // The old tags are copied into TagsStash before being replaced. The stash holds only
            // the tags in place just before this call, so a second call replaces what
            // RestoreTileTags would bring back.
            if (tile.Tags == null)
            {
                tile.TagsStash = null;
            }
            else
            {
                tile.TagsStash = new string[tile.Tags.Length];
                Array.Copy(tile.Tags, tile.TagsStash, tile.Tags.Length);
            }
            tile.Tags = tags;

            // The room is regenerated from the new tags with the seed for the tile's position, so
            // the same tags give the same room.
            GameSceneManager.Instance.SceneGenerator.Generate(tile.Tags, GameSceneManager.Instance.GetRoomSeed(tile.Position));
        }

        /// <summary>
        /// Puts the stashed tags back and regenerates the room with the same position seed. It does
        /// nothing when the stash is null, which is also the case when the tile had no tags before
        /// the change.
        /// </summary>
        void RestoreTileTags()
        {
            var tile = GameManager.Player.CurrentTile;
            if (tile.TagsStash != null)
            {
                tile.Tags = tile.TagsStash;
                GameSceneManager.Instance.SceneGenerator.Generate(tile.Tags, GameSceneManager.Instance.GetRoomSeed(tile.Position));
            }
        }

        /// <summary>
        /// Debug listing with one line per enemy template path on every spawn in the map, formatted
        /// as the tile position, a colon and the path.
        /// </summary>
        string ListEnemies()
        {
            var result = new StringBuilder();
            foreach (var tile in GameManager.Instance.MapView.Map.Tiles)
            {
                var spawn = tile.GetContents<EnemySpawn>();
                if (spawn == null)
                {
                    continue;
                }
                foreach (var path in spawn.saveData.UnitTemplatePaths)
                {
                    result.Append(tile.Position.ToString() + ": " + path + "\n");
                }
            }
            return result.ToString();
        }

        /// <summary>
        /// Returns the player's current tile title, the same key that Teleport, ScanTileNamed and
        /// TeleportAll accept.
        /// </summary>
        string GetTileName()
        {
            return GameManager.Player.CurrentTile.ContentTitle;
        }

        // Store the name of a Lua function to call when combat starts in the current tile's encounter:
        //     OnStartCombat("MyFunc")
        void OnStartCombat(string func)
        {
            // Only the function name is saved in the encounter data. Nothing is stored when the
            // current tile has no encounter.
            var encounter = GameManager.Player.CurrentTile.GetContents<EncounterTile>();
            if (encounter == null)
            {
                return;
            }
            encounter.saveData.StartCombatCallback = func;
        }

        #endregion
    }
}
