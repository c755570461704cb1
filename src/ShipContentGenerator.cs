/*
 * Builds bundles of tile content records (landing pod, enemy encounter, searchable loot, debris,
 * console, trap) and attaches them to a MapTile, usually also setting its ContentTitle. Each
 * creator pairs a TileIconData with records specific to its kind. CreateLootSpawn and CreateDebris
 * both call CreateSearchableLoot, which picks scene assets from the Database by matching the
 * tile's tags. CreateEnemySpawn and CreateDebris also return their record list, and can leave the
 * tile untouched so a caller can attach the list itself. Random choices come from
 * UnityEngine.Random.
 */
using System.Collections.Generic;
using UnityEngine;
using System.Linq;

namespace Derelicts
{
    /// <summary>
    /// Class for generating specific types of map content in ships
    /// </summary>
    public class ShipContentGenerator
    {
        /// <summary>
        /// Enemy names are expanded against this folder as "{path}/{name}.prefab", so a template
        /// named X resolves to ".../Enemies/X.prefab".
        /// </summary>
        public static readonly string EnemyTemplateAssetPath = "Assets/Resources/UnitTemplates/Enemies";

        /// <summary>
        /// Create a landing pod spawn in a tile
        /// </summary>
        public static void CreateLanding(MapTile tile, bool unlocked)
        {
            var landingData = new LandingTileData()
            {
                ReturnButtonPrefabPath = "Assets/Resources/MapPrefabs/ReturnToStationButton.prefab",
                Unlocked = unlocked
            };
            var iconData = new TileIconData()
            {
                MapIconType = MapIconType.Landing,
                UnexploredIconType = MapIconType.Landing
            };

            tile.ContentTitle = "Landing";
            tile.AddContentData(new TileContentData[] { landingData, iconData });

            // The pilot bark trigger is added only for unlocked landings, in a second
            // AddContentData call after the landing and icon records.
            if (unlocked)
            {
                var barkData = new BarkTileTriggerData()
                {
                    BarkPrefabPath = "Assets/Resources/MapPrefabs/LandingPilotBark.prefab"
                };
                tile.AddContentData(barkData);
            }
        }

        /// <summary>
        /// Create an enemy encounter spawn point in a tile
        /// </summary>
        public static void CreateEnemySpawn(MapTile tile, string conversationTitle, string contentTitle, UnitTemplate[] spawn, int movableId = 0)
        {
            var spawnNames = new List<string>();
            // Each template contributes only its object name; the overload rebuilds prefab paths
            // from those names and discards the returned list.
            foreach (var obj in spawn)
            {
                spawnNames.Add(obj.name);
            }
            CreateEnemySpawn(tile, conversationTitle, contentTitle, spawnNames.ToArray(), movableId);
        }
        public static List<TileContentData> CreateEnemySpawn(MapTile tile, string conversationTitle, string contentTitle, string[] spawnNames, int movableId = 0, bool dontAddContents = false)
        {
            // All four records built here carry the same movableId.
            var encounterData = new EncounterTileData()
            {
                ConversationTitle = conversationTitle,
                MovableObjectId = movableId
            };
            var iconData = new TileIconData()
            {
                MapIconType = MapIconType.Unknown,
                UnexploredIconType = MapIconType.Unknown,
                MovableObjectId = movableId
            };
            var loot = new LootSpawnData()
            {
                AutoGenerateLoot = true,
                MovableObjectId = movableId
            };
            var enemyData = new EnemySpawnData();

            var paths = new List<string>();
            foreach (var enemyName in spawnNames)
            {
                paths.Add($"{EnemyTemplateAssetPath}/{enemyName}.prefab");
            }
            enemyData.UnitTemplatePaths = paths.ToArray();
            enemyData.MovableObjectId = movableId;

            // With dontAddContents set, the tile keeps its title and contents, and the caller
            // receives the list to attach itself.
            if (!dontAddContents) tile.ContentTitle = contentTitle;
            var ret = new List<TileContentData>() { encounterData, iconData, enemyData, loot };
            if (!dontAddContents) tile.AddContentData(ret);

            return ret;
        }

        /// <summary>
        /// Create a generic loot spawn
        /// </summary>
        public static SearchableLootTileData CreateSearchableLoot(MapTile tile)
        {
            var searchableData = new SearchableLootTileData()
            {
                LootButtonPrefabPath = "Assets/Resources/MapPrefabs/LootButton.prefab"
            };

            // Tags used for the scene query: the tile's tags with the first "nospawn" removed and
            // "loot" appended, e.g. {"engine","nospawn"} becomes {"engine","loot"}; with null tile
            // tags only {"loot"} is used.
            string[] tags = null;
            if (tile.Tags == null)
            {
                tags = new string[] { "loot" };
            }
            else
            {
                var taglist = new List<string>(tile.Tags);
                taglist.Remove("nospawn");
                taglist.Add("loot");
                tags = taglist.ToArray();
            }
                
            // The query is lazy, so it runs again at each Any and Select below.
            var scenes = Database.Instance
                .GetEntries<SceneAsset>()
                .Where(a => a.MatchesAllTags(tags));

            // If no scene has every tag, any scene matching "loot" is accepted instead; if that
            // also finds nothing, ForceAssets ends up as an empty array.
            if (!scenes.Any())
            {
                Debug.LogWarning("Loot scene asset not found, tags: " + string.Join(",", tags));
                var lootTags = new[] { "loot" };
                scenes = Database.Instance
                    .GetEntries<SceneAsset>()
                    .Where(a => a.MatchesTags(lootTags));
            }

            // Candidate scenes are passed on as their DatabaseIDs in string form.
            searchableData.ForceAssets = scenes.Select(a => a.DatabaseID.ToString()).ToArray();

            return searchableData;
        }

        /// <summary>
        /// Create a non-combat loot spawn
        /// </summary>
        public static void CreateLootSpawn(MapTile tile, List<InventoryItem> items)
        {
            var searchableData = CreateSearchableLoot(tile);

            var iconData = new TileIconData()
            {
                MapIconType = MapIconType.None,
                UnexploredIconType = MapIconType.None
            };
            // Only a null item list turns on auto-generation; an empty but non-null list disables
            // it and supplies no items.
            var lootData = new LootSpawnData()
            {
                AutoGenerateLoot = items == null,
                Items = items
            };

            tile.ContentTitle = "Loot";
            tile.AddContentData(new TileContentData[] { searchableData, iconData, lootData });
        }

        /// <summary>
        /// Create debris content for a tile
        /// </summary>
        public static List<TileContentData> CreateDebris(MapTile tile, int energyCost, bool addToTile)
        {
            // Returns null for a tile that already holds content, so callers must check for null
            // before using the list.
            if (tile.HasContentData()) return null;

            if (energyCost == 0)
            {
                // Zero means pick a random cost; the integer Range excludes its upper bound,
                // giving 100 to 150. Other values, negative ones included, are kept as given.
                energyCost = Random.Range(100, 151);
            }

            var iconData = new TileIconData()
            {
                MapIconType = MapIconType.Debris,
                UnexploredIconType = MapIconType.Debris
            };

            var debris = new DebrisTileData()
            {
                EnergyCostToClear = energyCost
            };

            var searchableData = CreateSearchableLoot(tile);

            var lootParams = new LootSpawnParameters()
            {
                LootTableOrItem = "AnyJunk"
            };
            var lootParamsList = new List<LootSpawnParameters>();
            // Yields 1 or 2, and the same LootSpawnParameters instance is added that many times.
            var junkCount = Random.Range(1, 3);
            for (int i = 0; i < junkCount; i++)
            {
                lootParamsList.Add(lootParams);
            }
            // An extra equipment roll with any mod type is added on about 5% of calls.
            if (Random.value < 0.05f)
            {
                lootParamsList.Add(new LootSpawnParameters()
                {
                    RollEquipment = true,
                    ModType = LootParameters.ModType.Any
                });
            }
            var lootData = new LootSpawnData()
            {
                AutoGenerateLoot = true,
                GenerateParameters = lootParamsList
            };

            var contents = new List<TileContentData>() { debris, searchableData, lootData, iconData };

            // When addToTile is false, the tile gets no title or contents from this method, though
            // CreateSearchableLoot has still read its tags.
            if (addToTile)
            {
                tile.ContentTitle = "Debris";
                tile.AddContentData(contents);
            }

            return contents;
        }

        public static void CreateGenericConsole(MapTile tile, string unlockTileId = null, string contentTitle = null)
        {
            var encounterData = new EncounterTileData()
            {
                ConversationTitle = "Consoles/Generic Console",
            };
            // A given unlock id is stored both as the encounter's only tag and as the dialogue
            // variable "UnlockID".
            if (unlockTileId != null)
            {
                encounterData.Tags = new string[] { unlockTileId };
                encounterData.DialogueVariables.Add("UnlockID", unlockTileId);
            }

            var npcData = new TileNPCData()
            {
                UnitTemplatePaths = new string[]{ "Assets/Resources/UnitTemplates/NPCs/Dummy NPC.prefab" },
                ButtonText = "UI/Interact"
            };

            var iconData = new TileIconData()
            {
                MapIconType = MapIconType.Console,
                UnexploredIconType = MapIconType.Unknown
            };

            // Title precedence: a non-empty contentTitle, else "Console (id)" when an unlock id is
            // given, else "Console".
            if (!string.IsNullOrEmpty(contentTitle)) tile.ContentTitle = contentTitle;
            else tile.ContentTitle = unlockTileId != null ? $"Console ({unlockTileId})" : "Console";
            tile.AddContentData(new TileContentData[] { encounterData, npcData, iconData });
        }

        public static void CreateTrap(MapTile tile, string trapId)
        {
            var trapData = new TrapTileData()
            {
                TrapId = trapId
            };
            // The trap shows no map icon, whether explored or not.
            var iconData = new TileIconData()
            {
                MapIconType = MapIconType.None,
                UnexploredIconType = MapIconType.None
            };

            tile.ContentTitle = "Trap";
            tile.AddContentData(new TileContentData[] { trapData, iconData });
        }
    }
}
