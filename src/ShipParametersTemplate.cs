/*
 * Unity asset that stores a ship template in editable fields and converts it into a ShipParameters
 * object for generation. GetParameters copies each field across and copies most arrays into fresh
 * ones. It also turns the optional grid text asset into position and override arrays by
 * deserializing a Map with SharpSerializer. Clone builds a new in-memory instance with the same
 * settings. In both methods the outline parameters and hazard zone entries are shared by reference
 * rather than duplicated, and Clone also shares the grid asset, so editing them through one object
 * changes the other.
 */
using System.Collections.Generic;
using System.IO;
using AssetPathAttribute;
using Polenter.Serialization;
using UnityEngine;

namespace Derelicts
{
    public class ShipParametersTemplate : ScriptableObject
    {
        public string templateName;
        public ShipOutlineParameters outlineParameters;
        public int rollWeight;

        /// <summary>
        /// Text of a SharpSerializer-serialized Map; GetParameters turns each of its tiles into a
        /// grid position.
        /// </summary>
        [Header("Grid Ships")]
        public TextAsset grid;
        [AssetPath.Attribute(typeof(Sprite))]
        public string outlineTexture;
        /// <summary>
        /// Split into OutlineTextureOffsetX and OutlineTextureOffsetY by GetParameters.
        /// </summary>
        public Vector2 outlineOffset;

        /// <summary>
        /// Range attributes here only limit the inspector sliders; GetParameters copies values as
        /// they are.
        /// </summary>
        [Range(0, 100)]
        public float emptySquarePercentage;

        [Range(0, 100)]
        public float overridePieceSetPercentage;

        public int additionalLandingTiles;

        public int minHazardZones;

        public int maxHazardZones;

        public ShipParameters.HazardZone[] hazardZoneDefinitions;

        public string pieceSet;

        public int pieceSize;

        public string[] defaultTags;

        [Header("Enemies and Loot")]
        [Range(0, 2)]
        public float enemySpawnDensity = 1f;

        [Range(0, 2)]
        public float lootSpawnDensity = 1f;

        public int roamingEnemyPercentage = 70;

        public int guardingEnemyPercentage = 10;

        public int patrollingEnemyPercentage = 10;

        public int shipLevel = 1;

        public string lootTable;

        [Header("Other Ships")]
        [Range(0, 100)]
        public float minimumFillPercentage;
        public int maxOverlapTiles;
        public int maxAdjacentTiles;
        [Range(0, 5)]
        public float debrisSpawnDensity;
        [Range(0, 2)]
        public float debrisShipLevelIncrease;

        public int minTraps;
        public int maxTraps;
        public float minTrapsShipLevelIncrease;
        public float maxTrapsShipLevelIncrease;

        public int minLockedSections;
        public int maxLockedSections;

        public int minGenericConsoles;
        public int maxGenericConsoles;

        public string[] shipConditions;

        [Header("Quests")]
        [AssetPath.Attribute(typeof(TextAsset))]
        public string[] questRecipes;

        /// <summary>
        /// Builds a new ShipParameters from the current field values. Each call rereads and
        /// deserializes the grid text, so the result reflects later edits.
        /// </summary>
        public ShipParameters GetParameters()
        {
            ShipParameters param = new ShipParameters();
            param.TemplateName = templateName;
            // Assigned by reference: the result and this template share one ShipOutlineParameters
            // object.
            param.OutlineParameters = outlineParameters;
            param.OutlineTexturePath = outlineTexture;
            param.OutlineTextureOffsetX = outlineOffset.x;
            param.OutlineTextureOffsetY = outlineOffset.y;
            param.RollWeight = rollWeight;

            // Without a grid the result keeps the constructor's empty GridPositions and
            // GridOverrides.
            if (grid != null)
            {
                List<ShipParameters.GridPieceOverride> pieces = new List<ShipParameters.GridPieceOverride>();
                SharpSerializer s = new SharpSerializer();
                using (MemoryStream ms = new MemoryStream())
                {
                    // Flush pushes the writer's buffered text into the memory stream, and
                    // resetting Position to 0 lets the deserializer read it from the start rather
                    // than from the end.
                    StreamWriter writer = new StreamWriter(ms);
                    writer.Write(grid.text);
                    writer.Flush();
                    ms.Position = 0;

                    // The text must deserialize to a Map; any other result makes the cast yield
                    // null and the loop below throw.
                    Map map = s.Deserialize(ms) as Map;
                    List<Vector2i> gridPositions = new List<Vector2i>();

                    foreach(var tile in map.Tiles)
                    {
                        gridPositions.Add(tile.Position);
                        // Every tile adds its position, but only tiles with at least one tag add
                        // an override, using the first tag as the piece set. A tile at (2, 3)
                        // tagged ["Cargo", "Dark"] gives override (2, 3) with piece set "Cargo".
                        if (tile.Tags != null && tile.Tags.Length > 0)
                        {
                            pieces.Add(new ShipParameters.GridPieceOverride { Position = tile.Position, PieceSet = tile.Tags[0] });
                        }
                    }

                    param.GridOverrides = pieces.ToArray();
                    param.GridPositions = gridPositions.ToArray();
                }
            }

            param.EmptySquarePercentage = emptySquarePercentage;
            param.GridOverridePercentage = overridePieceSetPercentage;
            param.AdditionalLandingTiles = additionalLandingTiles;
            param.MinHazardZones = minHazardZones;
            param.MaxHazardZones = maxHazardZones;
            
            // A new array means resizing the template's array won't affect the result, but
            // HazardZone is a class, so both arrays point at the same zone objects.
            if (hazardZoneDefinitions != null)
            { 
                param.HazardZones = new ShipParameters.HazardZone[hazardZoneDefinitions.Length];
                System.Array.Copy(hazardZoneDefinitions, param.HazardZones, hazardZoneDefinitions.Length);
            }

            param.PieceSet = pieceSet;
            param.PieceSize = pieceSize;
            // Unlike the other arrays this is assigned directly, so both objects share one array,
            // and a null template value replaces the constructor's empty array with null.
            param.DefaultTags = defaultTags;
            param.MinimumFillPercentage = minimumFillPercentage;
            param.MaxOverlapTiles = maxOverlapTiles;
            param.MaxAdjacentTiles = maxAdjacentTiles;
            param.EnemySpawnDensity = enemySpawnDensity;
            param.LootSpawnDensity = lootSpawnDensity;
            param.DebrisSpawnDensity = debrisSpawnDensity;
            param.DebrisShipLevelIncrease = debrisShipLevelIncrease;
            param.MinTraps = minTraps;
            param.MaxTraps = maxTraps;
            param.MinTrapsShipLevelIncrease = minTrapsShipLevelIncrease;
            param.MaxTrapsShipLevelIncrease = maxTrapsShipLevelIncrease;
            param.MinLockedSections = minLockedSections;
            param.MaxLockedSections = maxLockedSections;
            param.MinGenericConsoles = minGenericConsoles;
            param.MaxGenericConsoles = maxGenericConsoles;
            param.RoamingEnemyPercentage = roamingEnemyPercentage;
            param.GuardingEnemyPercentage = guardingEnemyPercentage;
            param.PatrollingEnemyPercentage = patrollingEnemyPercentage;
            param.ShipLevel = shipLevel;
            param.LootTable = lootTable;

            // A null array leaves the constructor's empty array in place; otherwise the strings
            // are copied into a new array of the same length.
            if (shipConditions != null)
            {
                param.ShipConditions = new string[shipConditions.Length];
                System.Array.Copy(shipConditions, param.ShipConditions, shipConditions.Length);
            }

            if (questRecipes != null)
            {
                param.QuestRecipePaths = new string[questRecipes.Length];
                System.Array.Copy(questRecipes, param.QuestRecipePaths, questRecipes.Length);
            }

            return param;
        }

        /// <summary>
        /// Creates a new template through ScriptableObject.CreateInstance and copies the fields one
        /// by one. Arrays get new copies when present, while outlineParameters and grid point to
        /// the same objects as this template.
        /// </summary>
        public ShipParametersTemplate Clone()
        {
            var clone = CreateInstance<ShipParametersTemplate>();
            clone.outlineParameters = outlineParameters;
            clone.outlineTexture = outlineTexture;
            clone.outlineOffset = outlineOffset;
            clone.rollWeight = rollWeight;
            clone.grid = grid;
            clone.emptySquarePercentage = emptySquarePercentage;
            clone.overridePieceSetPercentage = overridePieceSetPercentage;
            clone.additionalLandingTiles = additionalLandingTiles;
            clone.minHazardZones = minHazardZones;
            clone.maxHazardZones = maxHazardZones;

            if (hazardZoneDefinitions != null)
            {
                clone.hazardZoneDefinitions = new ShipParameters.HazardZone[hazardZoneDefinitions.Length];
                System.Array.Copy(hazardZoneDefinitions, clone.hazardZoneDefinitions, hazardZoneDefinitions.Length);
            }

            clone.pieceSet = pieceSet;
            clone.pieceSize = pieceSize;
            
            if (defaultTags != null)
            {
                clone.defaultTags = new string[defaultTags.Length];
                System.Array.Copy(defaultTags, clone.defaultTags, defaultTags.Length);
            }

            clone.minimumFillPercentage = minimumFillPercentage;
            clone.maxOverlapTiles = maxOverlapTiles;
            clone.maxAdjacentTiles = maxAdjacentTiles;
            clone.enemySpawnDensity = enemySpawnDensity;
            clone.lootSpawnDensity = lootSpawnDensity;
            clone.debrisSpawnDensity = debrisSpawnDensity;
            clone.debrisShipLevelIncrease = debrisShipLevelIncrease;
            clone.minTraps = minTraps;
            clone.maxTraps = maxTraps;
            clone.minTrapsShipLevelIncrease = minTrapsShipLevelIncrease;
            clone.maxTrapsShipLevelIncrease = maxTrapsShipLevelIncrease;
            clone.minLockedSections = minLockedSections;
            clone.maxLockedSections = maxLockedSections;
            clone.minGenericConsoles = minGenericConsoles;
            clone.maxGenericConsoles = maxGenericConsoles;
            clone.roamingEnemyPercentage = roamingEnemyPercentage;
            clone.guardingEnemyPercentage = guardingEnemyPercentage;
            clone.patrollingEnemyPercentage = patrollingEnemyPercentage;
            clone.shipLevel = shipLevel;
            clone.lootTable = lootTable;

            if (shipConditions != null)
            {
                clone.shipConditions = new string[shipConditions.Length];
                System.Array.Copy(shipConditions, clone.shipConditions, shipConditions.Length);
            }

            if (questRecipes != null)
            {
                clone.questRecipes = new string[questRecipes.Length];
                System.Array.Copy(questRecipes, clone.questRecipes, questRecipes.Length);
            }

            return clone;
        }
    }
}
