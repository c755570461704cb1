/*
 * Patches game data in place, with each public method correcting one pattern: item stat modifiers,
 * tile coverage and contents, research, quest and actor fields, location-data counters, ship
 * outline paths and equipment slots. Some methods take the ISaveData or a Map, while others read
 * GameManager.State and the Dialogue System quest log directly, so they need a loaded game state.
 * Quest fixes write through QuestLog, DialogueLua and DerelictsDialogueUI. FindTierData adds to
 * the existing tier counters rather than resetting them, so its result depends on what they
 * already hold.
 */
using System;
using System.Linq;
using PixelCrushers.DialogueSystem;
using UnityEngine;

namespace Derelicts
{
	public static class SaveFixes
	{
		public static void FixPunctureAndCriticalDamageMultipliers(ISaveData data)
		{
			// Covers loose inventory items and the mods fitted to each party member's equipment;
			// the equipment items themselves are not passed to the converter.
			foreach (var item in GameManager.State.Inventory.Items)
				if (item != null)
					ChangePunctureAndCritDamageMultiplyToAdd(item);

			foreach (var party in data.Characters)
			{
				foreach (var eq in party.GetCharacter().Inventory.Equipment)
				{
					if (eq != null)
					{
						foreach (var mod in eq.Mods)
							if (mod != null)
								ChangePunctureAndCritDamageMultiplyToAdd(mod);
					}
				}
			}
		}

		public static void ChangePunctureAndCritDamageMultiplyToAdd(InventoryItem item)
		{
			var stats = item.GetProperty<StatsProperty>(false);
			if (stats == null)
				return;

			foreach (var stat in stats.Stats)
			{
				// Only Multiply modifiers are converted, so a stat already switched to Add is left
				// alone on a second pass. Example: a multiplier of 1.15 becomes an Add of (1.15 -
				// 1) * 100 = 15.
				if (stat.StatType == StatType.PunctureChance && stat.ModifierType == StatModifierType.Multiply)
				{
					stat.ModifierType = StatModifierType.Add;
					stat.Value = (stat.Value - 1f) * 100f;
				}
				if (stat.StatType == StatType.CriticalDamageMultiplier && stat.ModifierType == StatModifierType.Multiply)
				{
					stat.ModifierType = StatModifierType.Add;
					stat.Value = (stat.Value - 1f) * 100f;
				}
			}
		}

		public static void ImportVisibilityToCoverage(Map map)
		{
			foreach (var tile in map.Tiles)
			{
				switch (tile.Visibility)
				{
					case TileVisibility.Covered:
						tile.Coverage = TileCoverage.Covered;
						tile.IsExplored = false;
						break;
					case TileVisibility.Explored:
					case TileVisibility.ExploredInFog:
						tile.Coverage = TileCoverage.Scanned;
						tile.IsExplored = true;
						break;
					case TileVisibility.Unexplored:
					case TileVisibility.Fog:
						tile.Coverage = TileCoverage.Scanned;
						tile.IsExplored = false;
						break;
					case TileVisibility.Invisible:
						break;
				}
				// Every tile ends as Invisible, which the switch leaves untouched, so coverage set
				// by an earlier pass survives a repeat call.
				tile.Visibility = TileVisibility.Invisible;
			}
		}

		public static void UpgradeScannerDetail(ISaveData data)
		{
			Version v;
			try
			{
				// System.Version needs at least major.minor, so null, empty or malformed text such
				// as "1" throws. It then falls back to 0.0, which counts as older than 0.5.
				v = new Version(data.InitialGameVersion);
			}
			catch
			{
				v = new Version("0.0");
			}
			Version legacy = new Version("0.5");
			// Example: an InitialGameVersion of "0.4.9" compares below "0.5", so a player holding
			// Research_Scan_Detail_1 is also given Research_Scan_Detail_2.
			if (v.CompareTo(legacy) < 0)
			{
				if (GameManager.State.HasResearch("Research_Scan_Detail_1"))
					GameManager.State.SetResearch("Research_Scan_Detail_2", true);
			}
		}

		public static void FixHeroQuest(Map map)
		{
			// Nothing changes once the quest or its entries 6 or 7 have succeeded, or when the
			// current ship's name differs from the quest's Ship field.
			if (QuestLog.GetQuestState("Hero_Quest") == QuestState.Success)
				return;
			if (QuestLog.GetQuestEntryState("Hero_Quest", 6) == QuestState.Success)
				return;
			if (QuestLog.GetQuestEntryState("Hero_Quest", 7) == QuestState.Success)
				return;

			var ship = DialogueLua.GetQuestField("Hero_Quest", "Ship").AsString;
			if (GameManager.Instance.CurrentShip.Info.ShipName != ship)
				return;
			
			var tiles = map.Tiles;
			bool atosFixed = false;
			bool potosFixed = false;
			bool armisFixed = false;
			foreach (var tile in tiles)
			{
				if (tile.ContentTitle == "Atos")
				{
					// A named tile without EnemySpawnData counts as dealt with. Its quest entry is
					// marked successful if it was not already, and any leftover NPC, spawn and
					// icon contents are deleted.
					if (tile.GetContentData<EnemySpawnData>() == null)
					{
						atosFixed = true;
						if (QuestLog.GetQuestEntryState("Hero_Quest", 3) != QuestState.Success)
						{
							DerelictsDialogueUI.Instance.SetQuestEntryState("Hero_Quest", 3, "success");
							Debug.Log("Fixed Atos");
						}
						tile.DeleteContents<TileNPC>(true);
						tile.DeleteContents<EnemySpawn>(true);
						tile.DeleteContents<TileIcon>(true);
					}
				}
				if (tile.ContentTitle == "Potos")
				{
					if (tile.GetContentData<EnemySpawnData>() == null)
					{
						potosFixed = true;
						if (QuestLog.GetQuestEntryState("Hero_Quest", 4) != QuestState.Success)
						{
							DerelictsDialogueUI.Instance.SetQuestEntryState("Hero_Quest", 4, "success");
							Debug.Log("Fixed Potos");
						}
						tile.DeleteContents<TileNPC>(true);
						tile.DeleteContents<EnemySpawn>(true);
						tile.DeleteContents<TileIcon>(true);
					}
				}
				if (tile.ContentTitle == "Armis")
				{
					if (tile.GetContentData<EnemySpawnData>() == null)
					{
						armisFixed = true;
						if (QuestLog.GetQuestEntryState("Hero_Quest", 5) != QuestState.Success)
						{
							DerelictsDialogueUI.Instance.SetQuestEntryState("Hero_Quest", 5, "success");
							Debug.Log("Fixed Armis");
						}
						tile.DeleteContents<TileNPC>(true);
						tile.DeleteContents<EnemySpawn>(true);
						tile.DeleteContents<TileIcon>(true);
					}
				}

			}
			// When any of the three tiles matched, the quest is made active, entry 2 successful
			// and entry 6 active. Each write is skipped when the state already matches, so a log
			// line appears only when something changed.
			if (atosFixed || potosFixed || armisFixed)
			{
				if (QuestLog.GetQuestState("Hero_Quest") != QuestState.Active)
				{
					QuestLog.SetQuestState("Hero_Quest", QuestState.Active);
					Debug.Log("Fixed Hero_Quest state");
				}
				if (QuestLog.GetQuestEntryState("Hero_Quest", 2) != QuestState.Success)
				{
					DerelictsDialogueUI.Instance.SetQuestEntryState("Hero_Quest", 2, "success");
					Debug.Log("Fixed Hero_Quest Pontus state");
				}
				if (QuestLog.GetQuestEntryState("Hero_Quest", 6) != QuestState.Active)
				{
					DerelictsDialogueUI.Instance.SetQuestEntryState("Hero_Quest", 6, "active");
					Debug.Log("Fixed Hero_Quest entry 6 state");
				}
			}
		}

		public static void FixGhostInTheMachineQuest(Map map)
		{
			foreach (var tile in map.Tiles)
			{
				var convo = tile.GetContents<StartConversationAfterCombat>(0);
				if (convo != null)
				{
					if (convo.saveData.ConversationTitle == "GhostInTheMachine/Jasperse")
					{
						// The Ghost in the Machine quest was saved inside the combat encounter. But the combat ended, so the quest got cancelled.
						// So we cancel the encounter, replacing it with a conversation tile.

						convo.saveData.ConversationTitle = "GhostInTheMachine/JaspersePostCombat";
						// The title is renamed before this check, so the tile no longer matches on
						// a later call and the quest changes run at most once per tile.
						if (tile.GetContents<EncounterTile>(0) == null) // If already handled, skip.
						{
							tile.DeleteContents<TileNPC>(true);
							DialogueLua.SetActorField("Jasperse", "Killed", true);
							DerelictsDialogueUI.Instance.SetQuestEntryState("Ghost_In_The_Machine", 5, "success");
							DerelictsDialogueUI.Instance.SetQuestEntryState("Ghost_In_The_Machine", 6, "active");
						}
					}
				}
			}
		}

		/// <summary>
		/// Tiles are matched by encounter conversation title. If the earlier encounter is gone but
		/// the next one remains, the next section's tiles are unlocked.
		/// </summary>
		public static void FixReminiscenceQuest(Map map)
		{
			MapTile atos = null;
			MapTile econdrus = null;
			MapTile cronus = null;

			foreach (var tile in map.Tiles)
			{
				var encounter = tile.GetContentData<EncounterTileData>();
				if (encounter != null)
				{
					if (encounter.ConversationTitle == "Reminiscence/Ahascendry")
						atos = tile;
					if (encounter.ConversationTitle == "Reminiscence/Econdrus")
						econdrus = tile;
					if (encounter.ConversationTitle == "Reminiscence/Cronus")
						cronus = tile;
				}
			}
			
			// Each later section unlocks only when the encounter before it is missing. Locked is
			// cleared while the other status flags are kept, and the change goes through
			// map.ChangeTileStatus rather than a direct assignment.
			if (atos == null && econdrus != null)
			{
				foreach (var tile in map.Tiles.Where(t => t.HasTag("EcondrusSection")))
				{
					var status = tile.Status;
					status &= ~MapTile.StatusFlags.Locked;
					map.ChangeTileStatus(tile, status);
				}
			}

			if (econdrus == null && cronus != null)
			{
				foreach (var tile in map.Tiles.Where(t => t.HasTag("CronusSection")))
				{
					var status = tile.Status;
					status &= ~MapTile.StatusFlags.Locked;
					map.ChangeTileStatus(tile, status);
				}
			}
		}

		public static void CheckMultipleDebris(Map map)
		{
			foreach (var tile in map.Tiles)
			{
				if (tile.ContentData != null)
				{
					// Only tiles holding more than one DebrisTileData are rewritten. Their debris,
					// icon, searchable loot and loot spawn entries are then each trimmed to one.
					if (tile.ContentData.Count(c => c is DebrisTileData) > 1)
					{
						Debug.Log("Clearing bugged debris: " + tile.Position);
						RemoveDuplicateContentData<DebrisTileData>(tile);
						RemoveDuplicateContentData<TileIconData>(tile);
						RemoveDuplicateContentData<SearchableLootTileData>(tile);
						RemoveDuplicateContentData<LootSpawnData>(tile);
					}
				}
			}
		}

		/// <summary>
		/// Keeps every entry that is not a T, plus the first T, in their original order. Example:
		/// [DebrisA, Icon, DebrisB, Loot] with T as DebrisTileData becomes [DebrisA, Icon, Loot].
		/// The array is replaced even when nothing was removed.
		/// </summary>
		static void RemoveDuplicateContentData<T>(MapTile tile)
		{
			var newArray = new System.Collections.Generic.List<TileContentData>();
			bool alreadyHasOne = false;
			foreach (var e in tile.ContentData)
			{
				if (!(e is T))
					newArray.Add(e);
				else if (!alreadyHasOne)
				{
					newArray.Add(e);
					alreadyHasOne = true;
				}
			}
			tile.ContentData = newArray.ToArray();
		}

		public static void FindTierData()
		{
			Debug.Log("FindTierData");
			// Go through all old quests that have unique tiered content and add them for legacy save games.
			var activeQuests = QuestLog.GetAllQuests(QuestState.Success);
			foreach (var quest in activeQuests)
			{
				var tier = QuestTracker.GetQuestTier(quest);

				bool found = false;
				// A quest counts when its AlwaysHasData field is true, when it is in the fixed
				// list below, or when the quest-specific entry or actor-field check that follows
				// passes.
				var alwaysHasData = DialogueLua.GetQuestField(quest, "AlwaysHasData");
				if (alwaysHasData.AsBool)
				{
					found = true;
				}
				else if (quest == "Monstronus Location Data 2" || quest == "Titan Location Data" || quest == "Titan Location Data 2" || quest == "We Are The Robots" || quest == "Taking A Nap 2" || quest == "Late Delivery" || quest == "Late Delivery 2" || quest == "The Gift" || quest == "Hero Quest" || quest == "The Talking Floor")
				{
					found = true;
				}
				else if (quest == "Corrupted Computer")
				{
					if (QuestLog.GetQuestEntryState(quest, 2) == QuestState.Success)
						found = true;
				}
				else if (quest == "Taking A Nap")
				{
					if (QuestLog.GetQuestEntryState(quest, 2) == QuestState.Success)
						found = true;
				}
				//Emerson quest
				else if (quest == "Stolen Data")
				{
					alwaysHasData = DialogueLua.GetActorField("Emerson", "DataIntact");
					if (alwaysHasData.AsBool)
						found = true;
				}
				else if (quest == "Black Motor")
				{
					var hadData = DialogueLua.GetActorField("Whappo", "Uncooperative");
					if (!hadData.AsBool)
						found = true;
				}

				// Tiers other than 1, 2 or 3 are ignored, and each count is added onto the
				// counter's current value.
				if (found)
				{
					if (tier == 1)
						GameManager.State.Tier1DataFound++;
					if (tier == 2)
						GameManager.State.Tier2DataFound++;
					if (tier == 3)
						GameManager.State.Tier3DataFound++;
				}
			}

			Debug.Log("FindTierData: " + GameManager.State.Tier1DataFound + " " + GameManager.State.Tier2DataFound + " " + GameManager.State.Tier3DataFound);
			// Another fix: there was an issue where Antikythera wasn't getting tier data correctly. Do an alternative lookup- if the player discovered 2 sectors, add it (and hope not to double count)
			if (GameManager.State.Tier1DataFound < 1)
			{
				// Tier 1 here means starmap entries with ShipLevel 1 to 3; tier 2 below uses
				// levels 4 to 5.
				var tier1sectors = GameManager.State.Starmap.Where(s => s.ShipParameters.ShipLevel >= 1 && s.ShipParameters.ShipLevel <= 3).ToArray();
				// The fallback runs only when the first pass found no tier 1 data and the starmap
				// holds at most two such sectors.
				if (tier1sectors.Length <= 2)
				{
					int foundDataCount = 0;
					foreach (var s in tier1sectors)
						foreach (var q in s.Quests)
							if (QuestLog.GetQuestState(q) == QuestState.Success)
								if (QuestTracker.GetQuestGroup(q) == "Main")
									foundDataCount++;

					// Example: two tier 1 sectors, each with one successful Main quest, give a
					// count of 2, so two pieces of tier 1 data are added; with a single successful
					// quest nothing changes.
					if (foundDataCount >= 2)
					{
						GameManager.State.AddLocationData(tier: 1, numData: 2);
						Debug.Log("Fixed tier 1 location data");
					}
				}
			}

			if (GameManager.State.Tier2DataFound < 1)
			{
				var tier2sectors = GameManager.State.Starmap.Where(s => s.ShipParameters.ShipLevel >= 4 && s.ShipParameters.ShipLevel <= 5).ToArray();
				if (tier2sectors.Length <= 2)
				{
					int foundDataCount = 0;
					foreach (var s in tier2sectors)
						foreach (var q in s.Quests)
							if (QuestLog.GetQuestState(q) == QuestState.Success)
								if (QuestTracker.GetQuestGroup(q) == "Main")
									foundDataCount++;

					if (foundDataCount >= 2)
					{
						GameManager.State.AddLocationData(tier: 2, numData: 2);
						Debug.Log("Fixed tier 2 location data");
					}
				}
			}
		}

		public static void FixOldShipOutlinePath(ShipParameters shipParameters)
		{
			// Paths that already point at the Sprites folder contain no match, so repeated calls
			// leave them unchanged.
			shipParameters.OutlineTexturePath = shipParameters.OutlineTexturePath.Replace("Assets/Resources/Ship Outlines", "Assets/Sprites/Ship Outlines");
		}

		public static void FixFoulPlayQuest(Map map)
		{
			if (QuestLog.GetQuestState("Foul_Play") != QuestState.Active) return;

			// First off, check that the quest was accidentally progressed before fix
			if (DialogueLua.GetActorField("Noether", "Incapacitated").AsBool)
			{
				if (!DialogueLua.GetActorField("Hemlock", "ChargerID").AsBool)
				{
					// this task, "Repair charging device", was completed by accident, the fix should re-open it, for an optional new 10 credits
					var foulPlayTile = map.Tiles.FirstOrDefault(t => t.ContentTitle == "Elvin"); // Every ship seems to have the same quest tile, fun
					// Only the first tile titled Elvin is changed; any other tile with that title
					// keeps its value.
					if (foulPlayTile != null)
					{
						var encounterData = foulPlayTile.GetContentData<EncounterTileData>();
						if (encounterData != null)
						{
							Debug.Log("fixed Foul Play");
							encounterData.DialogueVariables["SkillChecked"] = false;
						}
					}
				}
			}
		}

		public static void FixMissingQuestShipFields()
		{
			// Make sure quests used in starting missions are marked "Used"... 
			// if they somehow weren't, another mission can get the same quest and overwrite it's "Ship" field, which will break the original quest epilogue
			foreach (var ship in GameManager.State.Starmap)
			{
				if (ship.Quests != null)
				{
					foreach (var q in ship.Quests)
					{
						var used = DialogueLua.GetQuestField(q, "Used");
						if (!used.AsBool)
							GameManager.Instance.GetComponent<QuestContentGenerator>().MarkQuestUsed(q);
						// An existing Ship value is kept; only an empty field receives this
						// starmap entry's ShipName.
						if (string.IsNullOrEmpty(DialogueLua.GetQuestField(q, "Ship").AsString))
						{
							DialogueLua.SetQuestField(q, "Ship", ship.ShipName);
						}
					}
				}
			}
		}

		public static void FixCobraConversationName(Map map)
		{
			foreach (var tile in map.Tiles)
			{
				var data = tile.GetContentData<EncounterTileData>();
				// Exact match only, so a title that was already renamed is not changed again.
				if (data != null && data.ConversationTitle == "Enemies/Cobra")
					data.ConversationTitle = "Enemies/Cobra Guard";
			}
		}

		public static void FixExtraMinerShield(Character c)
		{
			// The Length check keeps the index in range. For a Miner with at least two slots, the
			// second slot is emptied whatever it holds.
			if (c.Class != null && c.Class._DatabaseIDSurrogate == "Class_Miner" && c.Inventory.Equipment != null && c.Inventory.Equipment.Length >= 2)
				c.Inventory.Equipment[1] = null;
		}
	}
}
