using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Derelicts
{
	/// <summary>
	/// Generates habitation sites on this ship: living quarters where the crew live. These are areas
	/// where a small group of humans live together.
	/// Place encounters at each Habitation.
	/// </summary>
	public class HabitationGenerator
	{
		private ShipParameters _ship;
		private Map _map;
		private ShipGraph _graph;
		private QuestContentGenerator _questGenerator;
		private List<string> _usedNames;

		public HabitationGenerator(ShipParameters ship, Map map, ShipGraph graph, QuestContentGenerator questGen)
		{
			_ship = ship;
			_map = map;
			_graph = graph;
			_questGenerator = questGen;
			_usedNames = new List<string>();
		}

		/// <summary>
		/// Places one or more habitations.
		/// </summary>
		/// <returns><c>true</c> if we generated the Habitation sites, <c>false</c> if not.</returns>
		public bool PlaceHabitations(int numHabitations)
		{
			// Rows are kept only if the ship level falls inside LevelRange (inclusive at both
			// ends) and LocationTypes lists "ship" for ship levels or "planet" for levels whose
			// piece set starts with "Planetary".
			CSVTable habitations = CSVReader.GetTable("Habitations");
			bool onPlanet = _ship.PieceSet.StartsWith("Planetary");
			int id = 0;
			var eligible = new List<int>();

			var delims = new char[] { ',', ' ' };
			for (int i = 0; i < habitations.Count; i++) {
				var row = habitations[i];
				habitations.GetIntRange(i, "LevelRange", out int minLevel, out int maxLevel);
				if (_ship.ShipLevel < minLevel || _ship.ShipLevel > maxLevel)
					continue;
				var locTypes = row["LocationTypes"].Split(delims, System.StringSplitOptions.RemoveEmptyEntries);
				bool planetLoc = System.Array.IndexOf(locTypes, "planet") != -1;
				bool shipLoc = System.Array.IndexOf(locTypes, "ship") != -1;
				if ((shipLoc && !onPlanet) || (planetLoc && onPlanet))
					eligible.Add(i);
			}

			// With no eligible row nothing is placed, yet true is still returned, so callers can't
			// tell an empty result from success.
			if (eligible.Count > 0)
			{
				for (int i = 0; i < numHabitations; i++)
				{
					// Rows are picked with replacement, so the same habitation type can appear
					// more than once; the id counter keeps the habitation ids distinct.
					int row = eligible[Random.Range(0, eligible.Count)];
					if (!CreateHabitation(habitations, row, id++))
						return false;
				}
			}

			return true;
		}

		private bool CreateHabitation(CSVTable table, int row, int id)
		{
			var tiles = _map.Tiles;
			// The landing tile at index 0 is the reference point for distance and for every
			// reachability check below.
			var landing = _map.LandingTiles[0];
			string habitationId = $"Habitation_{table[row]["Name"]}_{id}";
			string habitationName = PickHabitationName(table[row]["Name"]);
			table.GetIntRange(row, "SizeRange", out int minSize, out int maxSize);

			// Pick a tile that's far from the landing site
			var possibles = _map.Tiles.Where(t => _map.Distance(landing.Position, t.Position) > 5 &&
				!t.HasContentData() && !t.HasTag("nospawn") && !t.HasStatus(MapTile.StatusFlags.HullBreach)).ToArray();
			if (possibles.Length == 0)
				return false;

			// Find tiles that are wide open and can be spread in all directions
			int tries = 0;
			bool regionReady = false;
			List<MapTile> spread = null;
			MapTile entryTile = null;
			var path = new List<MapTile>();
			var pathfinder = new TileMapPathfinder(_map);
			// Up to 10 random seeds are tried; each try lays Locked flags on its spread, and a
			// failed try clears them again.
			while (!regionReady && tries++ < 10)
			{
				MapTile seed = possibles[Random.Range(0, possibles.Length)];
				spread = GridShipGenerator.GetSpreadTiles(_map, seed, minSize, maxSize, true,
					t => !t.HasContentData() && !t.HasTag("nospawn"));
				if (spread.Count >= minSize)
				{
					entryTile = null;

					// Create alt path around habitation
					foreach (var t in spread) {
						// Every spread tile starts locked, then each one is unlocked in turn; the
						// first whose path from landing succeeds becomes the entry, and the others
						// stay locked.
						t.SetStatusFlag (MapTile.StatusFlags.Locked, true);
					}
					foreach (var t in spread)
					{
						t.SetStatusFlag (MapTile.StatusFlags.Locked, false);
						// The filter tests the tile argument it is given.
						pathfinder.SetFilterCallback ((tile) => {
							// Flood in target habitation but don't flood through it
							return !spread.Contains(tile) || spread.Contains(tile) && !tile.HasStatus(MapTile.StatusFlags.Locked);
						});
						if (pathfinder.FindPath(landing, t, path, PathFinderOptions.NoRestrictions))
						{
							entryTile = t;
							break;
						}
						t.SetStatusFlag (MapTile.StatusFlags.Locked, true);
					}

					// Make sure no paths to the outer tiles are blocked
					if (entryTile != null && CheckBlockedPaths(entryTile, spread))
						regionReady = true;
					else
						foreach (var t in spread)
							t.SetStatusFlag (MapTile.StatusFlags.Locked, false);
				}
			}

			if (!regionReady)
				return false;

			// Mark entry tile
			entryTile.Tags = new string[] { table[row]["TileTag"] };

			// No spawning here
			foreach (var t in spread)
			{
				t.ClearRoomCondition();
				t.AddTag("nospawn");
			}

			// Quests are generated before the NPC so their item goals can be kept out of the entry
			// loot.
			string[] quests = new string[0];
			_questGenerator.HabitationOrigin = entryTile;
			if (!GenerateQuests(table, row, habitationId, habitationName, out quests))
				return false;

			if (!AddNPCAndEnemies(table, row, entryTile, spread, habitationId, habitationName, quests))
				return false;

			if (!AddLoot(table, row, spread, habitationId, habitationName))
				return false;

			// This needs the HabitationTileData added in AddNPCAndEnemies, so it has to stay after
			// that call.
			entryTile.GetContentData<HabitationTileData>().Quests = quests;
			return true;
		}

		/// <summary>
		/// Treats every habitation tile except the entry as a wall and checks that landing tile 0
		/// still reaches all other landing tiles and the end node's first tile.
		/// </summary>
		private bool CheckBlockedPaths(MapTile entryTile, List<MapTile> tiles)
		{
			var pathfinder = new TileMapPathfinder(_map);
			pathfinder.SetFilterCallback((t) => {
				if (t != entryTile && tiles.Contains(t))
					return false;
				return true;
			});
			var path = new List<MapTile>();
			// Check all landing tiles
			for (int i = 1; i < _map.LandingTiles.Count; i++)
			{
				var t = _map.LandingTiles[i];
				if (!pathfinder.FindPath(_map.LandingTiles[0], t, path, PathFinderOptions.NoRestrictions))
					return false;
			}
			// We assume we're generating the habitation before the end-point tiles, so test for the end node path too
			var endTile = _map.GetTile(_graph.EndNode.piece.Tiles[0].Position);
			if (!pathfinder.FindPath(_map.LandingTiles[0], endTile, path, PathFinderOptions.NoRestrictions))
				return false;
			return true;
		}

		/// <summary>
		/// Picks an unused localisation key under "Habitation/{id}/" and returns the key, not the
		/// text; it returns null once every key has been used.
		/// </summary>
		private string PickHabitationName(string id)
		{
			var choices = new List<string>();
			string basePath = $"Habitation/{id}/";
			foreach (var field in Localize.GetTable(
				Localize.TextTable.ActorsQuests).fields)
			{
				if (field.name.StartsWith(basePath) && !_usedNames.Contains(field.name))
					choices.Add(field.name);
			}
			if (choices.Count == 0)
			{
				Debug.LogError("No habitation names found: " + id);
				return null;
			}
			string newName = choices[Random.Range(0, choices.Count)];
			_usedNames.Add(newName);
			return newName;
		}

		private bool AddNPCAndEnemies(CSVTable table, int row, MapTile entryTile, List<MapTile> tiles,
			string id, string habitationName, string[] quests)
		{
			// Include start conversation
			var encounterData = new EncounterTileData()
			{
				ConversationTitle = table[row]["StartConversation"],
			};
			// Map icon shows a habitation entry, unknown while unexplored
			var iconData = new TileIconData()
			{
				MapIconType = MapIconType.HabitationEntry,
				UnexploredIconType = MapIconType.Unknown
			};
			// Items that are goals of the habitation's quests are excluded from the loot
			var quest_loot = new List<string>();
			if (quests != null)
			{
				foreach (var quest in quests)
				{
					int tracker_count = PixelCrushers.DialogueSystem.QuestLog.GetQuestEntryCount(quest);
					// Quest entries are numbered from 1, so the loop runs from 1 up to and
					// including the count.
					for (int i = 1; i <= tracker_count; i++)
					{
						string item = PixelCrushers.DialogueSystem.DialogueLua.GetQuestField(
							              quest, QuestTracker.GetEntryItemGoalFieldName(i)).AsString;
						if (!string.IsNullOrEmpty(item))
							quest_loot.Add(item);
					}
				}
			}
			var lootData = new LootSpawnData();
			// Item count is 5 to 8 plus 2 for each extra tile, so a 3-tile habitation gets 9 to 12
			// items.
			GenerateLoot(lootData, Random.Range(5, 9) + (tiles.Count - 1) * 2, quest_loot);

			// Include money
			int credits = Random.Range(500, 1000 + 1) + (tiles.Count - 1) * Random.Range(500, 1001);
			encounterData.DialogueVariables.Add("Credits", (float)credits);
			encounterData.DialogueVariables.Add("Relationship", (float)0f);

			var spawnGenerator = new EnemySpawnGenerator(_map, _graph);
			var spawnTags = table.GetStringArray(row, "EnemySpawnTags");

			// Create initial spawn
			var spawnData = new EnemySpawnData();

			// Create spawns for other tiles
			var extraSpawnPaths = new List<string[]>();

			// One spawn is made per tile: the first goes in UnitTemplatePaths and the rest become
			// extra waves.
			for (int i = 0; i < tiles.Count; i++)
			{
				// Generate a spawn
				var spawn = spawnGenerator.CreateEnemySpawn(_ship.ShipLevel, spawnTags, _ship, true);
				if (spawn == null)
					return false;
				var paths = new List<string>();
				foreach (var enemy in spawn.enemies)
					paths.Add($"{ShipContentGenerator.EnemyTemplateAssetPath}/{enemy.name}.prefab");
				// First tile is entry tile so should be clear until they enter an encounter
				if (i == 0)
					spawnData.UnitTemplatePaths = paths.ToArray();
				else
					extraSpawnPaths.Add(paths.ToArray());
			}

			spawnData.ExtraSpawnTemplatePaths = extraSpawnPaths;
			spawnData.AutoAdvanceWaves = true;

			// Create NPC
			string assetPath = null;
			// Template NPC may be specified explicitly in Habitations definitions
			string npcTemplate = table[row]["NPCTemplate"];
			if (!string.IsNullOrEmpty(npcTemplate))
			{
				assetPath = System.IO.Path.Combine("UnitTemplates", npcTemplate);
			}
			else
			{
				// Try getting it from the convo
				var convo = GridShipGenerator.GetDialogueDatabase().GetConversation(encounterData.ConversationTitle);
				if (convo != null)
				{
					string npcTemplateFromConvo = convo.LookupValue("TileNPC");
					if (!string.IsNullOrEmpty(npcTemplateFromConvo) && npcTemplateFromConvo != "none" &&
					    npcTemplateFromConvo != "None")
					{
						assetPath = System.IO.Path.Combine("UnitTemplates", npcTemplateFromConvo);
					}
				}
			}
			var npcData = new TileNPCData();
			// With no template found, assetPath stays null and this becomes
			// "Assets/Resources/.prefab".
			npcData.UnitTemplatePaths = new string[] {
				$"Assets/Resources/{assetPath}.prefab"
			};

			entryTile.AddContentData(encounterData);
			entryTile.AddContentData(iconData);
			entryTile.AddContentData(lootData);
			entryTile.AddContentData(npcData);
			entryTile.AddContentData(spawnData);
			entryTile.AddContentData(new HabitationTileData()
				{
					HabitationId = id,
					HabitationName = habitationName
				});
			entryTile.ContentTitle = id;
			// Force it to show up on map, even when out of sight
			entryTile.IsExplored = true;
			return true;
		}

		private bool AddLoot(CSVTable table, int row, List<MapTile> tiles, string id, string habitationName)
		{
			foreach (var t in tiles)
			{
				// Only tiles still Locked get loot, which means every spread tile except the
				// entry.
				if (t.HasStatus(MapTile.StatusFlags.Locked))
				{
					ShipContentGenerator.CreateLootSpawn(t, null);
					t.AddContentData(new HabitationTileData()
						{
							HabitationId = id,
							HabitationName = habitationName
						});
				}
			}
			return true;
		}

		private void GenerateLoot(LootSpawnData loot, int numItems, List<string> excludeItems)
		{
			var items = new List<InventoryItem>();
			// First max 2/3 of items are equipment
			int numEquipment = Stats.RoundToInt(numItems * 0.66f);
			var param = new LootParameters
			{
				Level = _ship.ShipLevel
			};
			var generator = new LootGenerator();
			for (int i = 0; i < numEquipment; i++)
			{
				items.Add(generator.AnyEquipment(param, false));
			}
			// Now generate consumables
			for (int i = numEquipment; i < numItems; i++)
			{
				bool done = false;
				// Keeps redrawing until it gets a consumable not on the exclude list; if every
				// consumable is excluded, this never ends.
				while (!done)
				{
					var item = generator.AnyConsumable(param);
					if (!excludeItems.Contains(item.DatabaseName))
					{
						items.Add(item);
						done = true;
					}
				}
			}
			loot.Items = items;
		}

		private string PickRandomSpawnId(string spawns)
		{
			var choices = spawns.Split(new char[] { ',', ' ' }, System.StringSplitOptions.RemoveEmptyEntries);
			return choices[Random.Range(0, choices.Length)];
		}

		private bool GenerateQuests(CSVTable table, int row, string habitationId, string habitationName, out string[] quests)
		{
			quests = null;
			string questTag = table[row]["QuestTag"];
			var eligible = new List<string>();
			foreach (var questName in PixelCrushers.DialogueSystem.QuestLog.GetAllQuests(
				         PixelCrushers.DialogueSystem.QuestState.Unassigned, false, "Habitation"))
			{
				var tags = PixelCrushers.DialogueSystem.DialogueLua.GetQuestField(
					questName, "Tags").AsString.Split(
					new char[] { ',', ' ' }, System.StringSplitOptions.RemoveEmptyEntries);
				if (System.Array.IndexOf(tags, questTag) != -1)
					eligible.Add(questName);
			}
			if (eligible.Count == 0)
				return true;

			var quests_out = new List<string>();

			// Determine number of quests
			int numQuestTries = 0;
			// Out of 0 to 99, the odds are 5% for three quests, 15% for two, 45% for one and 35%
			// for none.
			int questChance = Random.Range (0, 100);
			if (questChance >= 95)
				numQuestTries = 3;
			else if (questChance >= 80)
				numQuestTries = 2;
			else if (questChance >= 35)
				numQuestTries = 1;

			numQuestTries = Mathf.Min(numQuestTries, eligible.Count);
			// A template that fails to instantiate stays eligible, and its try is still used up.
			for (int i = 0; i < numQuestTries && eligible.Count > 0; i++)
			{
				// Pick quest
				string template = eligible[Random.Range(0, eligible.Count)];
				string instanceId = template;
				if (PixelCrushers.DialogueSystem.DialogueLua.GetQuestField(
					    template, "Template").AsBool)
				{
					// Instantiate template
					string newQuest = _questGenerator.InstantiateTemplateQuest(template);
					if (newQuest == null)
					{
						Debug.LogError("Error instantiating quest template: " + template);
						continue;
					}
					instanceId = newQuest;
				}
				// The template is removed before its recipe runs, so even if the recipe fails it
				// won't be picked again.
				eligible.Remove(template);
				// Mark as habitation
				PixelCrushers.DialogueSystem.DialogueLua.SetQuestField(instanceId, "Habitation", habitationId);
				PixelCrushers.DialogueSystem.DialogueLua.SetQuestField(instanceId, "HabitationName", habitationName);
				// And used
				PixelCrushers.DialogueSystem.DialogueLua.SetQuestField(instanceId, "Used", true);
				// And associated with this ship
				if (GameManager.HasInstance)
				{
					PixelCrushers.DialogueSystem.DialogueLua.SetQuestField(
						instanceId, "Ship", GameManager.Instance.CurrentShip.Info.ShipName);
				}

				// Generate the quest's recipe, if it has one
				var recipe = Resources.Load<TextAsset>(System.IO.Path.Combine(
					System.IO.Path.Combine(QuestContentGenerator.QuestRecipeResourcePath, "Habitations"), 
					PixelCrushers.DialogueSystem.DialogueLua.StringToTableIndex(template)));
				if (recipe != null)
				{
					// Generate recipe content, add to habitation quests
					if (!_questGenerator.GenerateContent(_map, _graph, _ship, instanceId, recipe))
					{
						Debug.LogError("Error in habitation quest recipe " + template);
						continue;
					}
					else
					{
						Debug.Log("Generated habitation quest recipe " + template);
					}
				}

				Debug.Log("Added habitation quest " + instanceId);
				quests_out.Add(instanceId);
			}

			quests = quests_out.ToArray();
			return true;
		}
	}
}
