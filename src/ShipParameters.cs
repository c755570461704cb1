/*
 * Protobuf-tagged container for the settings used to build one ship, filled from a
 * ShipParametersTemplate by its GetParameters method. Scalar settings are plain auto-properties,
 * while nested types describe grid piece overrides, hazard zones and weighted ship conditions. The
 * constructor gives every array an empty value, so a fresh or partly filled object has no null
 * arrays until code assigns them. The ProtoMember numbers identify each value in stored data, so
 * renumbering one makes data written before read into the wrong member or be skipped.
 */
using AssetPathAttribute;
using Polenter.Serialization;
using ProtoBuf;
using UnityEngine;

namespace Derelicts
{
    [ProtoContract]
    [System.Serializable]
    public class ShipParameters
    {
        [ProtoMember(50)]
        public string TemplateName
        {
            get; set;
        }

        [ProtoMember(51)]
        public ShipOutlineParameters OutlineParameters
        {
            get; set;
        }

        [ProtoMember(52)]
        public int RollWeight
        {
            get;
            set;
        }

        [ProtoMember(53)]
        public string OutlineTexturePath
        {
            get; set;
        }

        /// <summary>
        /// Together with OutlineTextureOffsetY this holds the template's outlineOffset vector as
        /// two floats.
        /// </summary>
        [ProtoMember(54)]
        public float OutlineTextureOffsetX
        {
            get; set;
        }

        [ProtoMember(55)]
        public float OutlineTextureOffsetY
        {
            get; set;
        }

        [ProtoContract]
        public class GridPieceOverride
        {
            /// <summary>
            /// The public fields hold the values, while only the properties carry protobuf tags, so
            /// serialization reads and writes through the properties.
            /// </summary>
            public Vector2i position;
            public string pieceSet;

            [ProtoMember(1)]
            public Vector2i Position
            {
                get { return position; }
                set { position = value; }
            }

            [ProtoMember(2)]
            public string PieceSet
            {
                get { return pieceSet; }
                set { pieceSet = value; }
            }
        }

        /// <summary>
        /// OverwriteList makes protobuf-net replace the array on deserialization instead of
        /// appending to the empty one the constructor created. The same holds for each
        /// OverwriteList member below.
        /// </summary>
        [ProtoMember(1, OverwriteList = true)]
        public Vector2i[] GridPositions
        {
            get; set;
        }

        /// <summary>
        /// Positions from the template grid whose tile had tags, each paired with its first tag as
        /// the piece set.
        /// </summary>
        [ProtoMember(57, OverwriteList = true)]
        public GridPieceOverride[] GridOverrides
        {
            get; set;
        }

        /// <summary>
        /// Filled from the template's overridePieceSetPercentage, which the inspector limits to
        /// 0..100.
        /// </summary>
        [ProtoMember(58)]
        public float GridOverridePercentage
        {
            get; set;
        }

        /// <summary>
        /// Holds the template's emptySquarePercentage, limited to 0..100 only by the template's
        /// inspector slider.
        /// </summary>
        [ProtoMember(59)]
        public float EmptySquarePercentage
        {
            get; set;
        }

        [ProtoMember(60)]
        public int AdditionalLandingTiles
        {
            get; set;
        }

        [ProtoMember(61)]
        public int MinHazardZones
        {
            get; set;
        }

        [ProtoMember(62)]
        public int MaxHazardZones
        {
            get; set;
        }

        /// <summary>
        /// Also marked Serializable, so the same class can be stored in the template's
        /// hazardZoneDefinitions array and copied into HazardZones.
        /// </summary>
        [System.Serializable]
        [ProtoContract]
        public class HazardZone
        {
            public MapTile.StatusFlags tileType;
            public int minZoneSize;
            public int maxZoneSize;
            public int weight;

            [ProtoMember(1)]
            public MapTile.StatusFlags TileType { get { return tileType; } set { tileType = value; } }
            [ProtoMember(2)]
            public int MinZoneSize { get { return minZoneSize; } set { minZoneSize = value; } }
            [ProtoMember(3)]
            public int MaxZoneSize { get { return maxZoneSize; } set { maxZoneSize = value; } }
            [ProtoMember(4)]
            public int Weight { get { return weight; } set { weight = value; } }

        }

        [ProtoMember(2, OverwriteList = true)]
        public HazardZone[] HazardZones
        {
            get; set;
        }

        [ProtoMember(63)]
        public string PieceSet
        {
            get; set;
        }

        [ProtoMember(64)]
        public int PieceSize
        {
            get; set;
        }

        [ProtoMember(65, OverwriteList = true)]
        public string[] DefaultTags
        {
            get; set;
        }

        [ProtoMember(66)]
        public float MinimumFillPercentage
        {
            get; set;
        }

        [ProtoMember(67)]
        public int MaxOverlapTiles
        {
            get; set;
        }

        [ProtoMember(68)]
        public int MaxAdjacentTiles
        {
            get; set;
        }

        [ProtoMember(69)]
        public float EnemySpawnDensity
        {
            get; set;
        }

        [ProtoMember(70)]
        public float LootSpawnDensity
        {
            get; set;
        }

        [ProtoMember(71)]
        public float DebrisSpawnDensity
        {
            get; set;
        }

        [ProtoMember(72)]
        public float DebrisShipLevelIncrease
        {
            get; set;
        }

        [ProtoMember(73)]
        public int MinTraps
        {
            get; set;
        }

        [ProtoMember(74)]
        public int MaxTraps
        {
            get; set;
        }

        [ProtoMember(75)]
        public float MinTrapsShipLevelIncrease
        {
            get; set;
        }

        [ProtoMember(76)]
        public float MaxTrapsShipLevelIncrease
        {
            get; set;
        }

        [ProtoMember(77)]
        public int MinLockedSections
        {
            get; set;
        }

        [ProtoMember(78)]
        public int MaxLockedSections
        {
            get; set;
        }

        [ProtoMember(79)]
        public int MinGenericConsoles
        {
            get; set;
        }

        [ProtoMember(80)]
        public int MaxGenericConsoles
        {
            get; set;
        }

        /// <summary>
        /// The template defaults the roaming, guarding and patrolling percentages to 70, 10 and 10.
        /// </summary>
        [ProtoMember(81)]
        public int RoamingEnemyPercentage
        {
            get; set;
        }

        [ProtoMember(82)]
        public int GuardingEnemyPercentage
        {
            get; set;
        }

        [ProtoMember(83)]
        public int PatrollingEnemyPercentage
        {
            get; set;
        }

        [ProtoMember(84)]
        public int ShipLevel
        {
            get; set;
        }

        [ProtoMember(85)]
        public string LootTable
        {
            get; set;
        }

        [ProtoMember(86, OverwriteList = true)]
        public string[] QuestRecipePaths
        {
            get; set;
        }

        /// <summary>
        /// A condition name paired with a weight; the ShipConditions array below holds plain names
        /// without weights.
        /// </summary>
        [System.Serializable]
        [ProtoContract]
        public class ShipConditionEntry
        {
            public string conditionName;
            public int weight;

            [ProtoMember(1)]
            public string ConditionName { get { return conditionName; } set { conditionName = value; } }
            [ProtoMember(2)]
            public int Weight { get { return weight; } set { weight = value; } }
            
        }

        /// <summary>
        /// Copied element by element from the template when it has conditions; otherwise it stays
        /// the constructor's empty array.
        /// </summary>
        [ProtoMember(87, OverwriteList = true)]
        public string[] ShipConditions
        {
            get; set;
        }

        /// <summary>
        /// Starting every array empty means a template with no grid, hazard zones, conditions or
        /// quest recipes yields empty arrays rather than null. The exception is DefaultTags, which
        /// GetParameters overwrites with the template's array as is.
        /// </summary>
        public ShipParameters()
        {
            GridPositions = new Vector2i[0];
            GridOverrides = new GridPieceOverride[0];
            HazardZones = new HazardZone[0];
            DefaultTags = new string[0];
            QuestRecipePaths = new string[0];
            ShipConditions = new string[0];
        }
    }
}
