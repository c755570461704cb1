/*
 * Defines the saved state of each kind of tile content, shared by Unity serialization and
 * protobuf-net. Most values live in a private SerializeField field that can be edited in the
 * inspector. A public property tagged with a ProtoMember number exposes that same field to the
 * save format, so both systems read one value. The tag numbers identify members in saved data and
 * must stay unique within each class. Auto-properties with no backing field, such as HasBeenShown
 * and NextMoveTime, exist only in protobuf saves.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using ProtoBuf;
using AssetPathAttribute;
using System.Linq;
using TMPro;

namespace Derelicts
{
	// SaveData classes for TileContents

	[System.Serializable, ProtoContract]
	public class LootSpawnParameters
	{
		/// <summary>
		/// Describes one loot roll: the public fields serve Unity serialization and the tagged
		/// properties over them serve protobuf. DebrisTile fills it either with a LootTableOrItem
		/// of AnyJunk or with RollEquipment and ModType Any.
		/// </summary>
		public int level;
		public string lootTableOrItem;
		public bool rollEquipment;
		public int minEquipmentLevel;
		public int maxEquipmentLevel;
		public int minEquipmentModifiers;
		public string equipmentType;
		public LootParameters.ModType modType;

		[ProtoMember(1)]
		public int Level
		{
			get { return level; }
			set { level = value; }
		}

		[ProtoMember(2)]
		public string LootTableOrItem
		{
			get { return lootTableOrItem; }
			set { lootTableOrItem = value; }
		}

		[ProtoMember(3)]
		public bool RollEquipment
		{
			get { return rollEquipment; }
			set { rollEquipment = value; }
		}

		[ProtoMember(4)]
		public int MinEquipmentLevel
		{
			get { return minEquipmentLevel; }
			set { minEquipmentLevel = value; }
		}

		[ProtoMember(5)]
		public int MaxEquipmentLevel
		{
			get { return maxEquipmentLevel; }
			set { maxEquipmentLevel = value; }
		}

		[ProtoMember(6)]
		public int MinEquipmentModifiers
		{
			get { return minEquipmentModifiers; }
			set { minEquipmentModifiers = value; }
		}

		[ProtoMember(7)]
		public string EquipmentType
		{
			get { return equipmentType; }
			set { equipmentType = value; }
		}

		[ProtoMember(8)]
		public LootParameters.ModType ModType
		{
			get { return modType; }
			set { modType = value; }
		}
	}

	/// <summary>
	/// Loot held by a tile: explicit ids and items, whether loot is generated automatically, a
	/// cleared flag, and generation parameters that other content such as DebrisTile appends to.
	/// </summary>
	[System.Serializable, ProtoContract]
	public class LootSpawnData : TileContentData
	{
		[UnityEngine.SerializeField, InventoryItem]
		string[] _lootIds;
		[UnityEngine.SerializeField]
		List<InventoryItem> _items;
		[UnityEngine.SerializeField]
		bool _autoGenerateLoot;
		[UnityEngine.SerializeField]
		bool _isCleared;

		[UnityEngine.SerializeField]
		List<LootSpawnParameters> _parameters;

		/// <summary>
		/// The collections start empty rather than null, so DebrisTile can add to
		/// GenerateParameters without a null check.
		/// </summary>
		public LootSpawnData() : base()
		{
			LootIds = new string[0];
			Items = new List<InventoryItem>();

			GenerateParameters = new List<LootSpawnParameters>();
		}

		/// <summary>
		/// OverwriteList makes protobuf-net replace the constructor's empty collection with the
		/// saved one instead of appending to it. The same applies to every OverwriteList member in
		/// this file.
		/// </summary>
		[ProtoMember(1, OverwriteList = true)]
		public string[] LootIds
		{
			get { return _lootIds; }
			set { _lootIds = value; }
		}

		[ProtoMember(2, OverwriteList = true)]
		public List<InventoryItem> Items
		{
			get { return _items; }
			set { _items = value; }
		}

		[ProtoMember(3)]
		public bool AutoGenerateLoot
		{
			get { return _autoGenerateLoot; }
			set { _autoGenerateLoot = value; }
		}

		[ProtoMember(4)]
		public bool IsCleared
		{
			get { return _isCleared; }
			set { _isCleared = value; }
		}

		[ProtoMember(5, OverwriteList = true)]
		public List<LootSpawnParameters> GenerateParameters
		{
			get { return _parameters; }
			set { _parameters = value; }
		}
	}

	/// <summary>
	/// Enemy spawns on a tile: template paths for the first spawn, further groups in
	/// ExtraSpawnTemplatePaths, level overrides, character maps, two progress indexes, and
	/// equipment rolled per wave and character.
	/// </summary>
	[System.Serializable, ProtoContract]
	public class EnemySpawnData : TileContentData
	{
		[UnityEngine.SerializeField, AssetPath.Attribute(typeof(UnitTemplate))]
		string[] _unitTemplatePaths;

		[UnityEngine.SerializeField, AssetPath.Attribute(typeof(UnitTemplate))]
		List<string[]> _extraSpawnTemplatePaths;

		[UnityEngine.SerializeField, UnityEngine.Tooltip("0 = roll level normally")]
		int[] _overrideLevels;

		[UnityEngine.SerializeField]
		string[] _characterMaps;

		[UnityEngine.SerializeField]
		int _lastCombatSpawnIndex;

		[UnityEngine.SerializeField]
		int _lastDefeatedSpawnIndex;

		[UnityEngine.SerializeField]
		bool _autoAdvanceWaves;

		public EnemySpawnData() : base()
		{
			// Both indexes start at -1, below any valid list index.
			_lastCombatSpawnIndex = -1;
			_lastDefeatedSpawnIndex = -1;
			_unitTemplatePaths = new string[0];
			_extraSpawnTemplatePaths = new List<string[]>();
			_overrideLevels = new int[0];
			_characterMaps = new string[0];
		}

		[ProtoMember(1, OverwriteList = true)]
		public string[] UnitTemplatePaths
		{
			get { return _unitTemplatePaths; }
			set { _unitTemplatePaths = value; }
		}

		/// <summary>
		/// Has no ProtoMember tag. It is saved through ExtraSpawnTemplatePathsWrapper (tag 2),
		/// which OnSerializing fills from it and OnDeserialized reads back.
		/// </summary>
		public List<string[]> ExtraSpawnTemplatePaths
		{
			get { return _extraSpawnTemplatePaths; }
			set { _extraSpawnTemplatePaths = value; }
		}

		[ProtoMember(3, OverwriteList = true)]
		public int[] OverrideLevels
		{
			get { return _overrideLevels; }
			set { _overrideLevels = value; }
		}

		[ProtoMember(4, OverwriteList = true)]
		public string[] CharacterMaps
		{
			get { return _characterMaps; }
			set { _characterMaps = value; }
		}

		[ProtoMember(5)]
		public int LastCombatSpawnIndex
		{
			get { return _lastCombatSpawnIndex; }
			set { _lastCombatSpawnIndex = value; }
		}

		[ProtoMember(6)]
		public int LastDefeatedSpawnIndex
		{
			get { return _lastDefeatedSpawnIndex; }
			set { _lastDefeatedSpawnIndex = value; }
		}

		/// <summary>
		/// Also untagged; it is saved through RolledEquipmentWrapper (tag 7) by the two
		/// serialization callbacks below.
		/// </summary>
		public List<List<InventoryItem[]>> RolledEquipment { get; set; }

		[ProtoMember(7, OverwriteList = true)]
		public List<EquipmentList> RolledEquipmentWrapper { get; set; }

		[ProtoMember(2, OverwriteList = true)]
		public List<StringArrayWrapper> ExtraSpawnTemplatePathsWrapper { get; set; }

		/// <summary>
		/// This property reads and writes _autoAdvanceWaves, so that serialized field is what is
		/// saved here.
		/// </summary>
		[ProtoMember(8)]
		public bool AutoAdvanceWaves
		{
			get { return _autoAdvanceWaves; }
			set { _autoAdvanceWaves = value; }
		}

		/// <summary>
		/// Runs before protobuf-net writes the object and turns each nested collection into one
		/// wrapper per inner collection. Example: two waves, the first with three characters, yield
		/// two EquipmentList entries, the first holding three InventoryItemLists. A null wave still
		/// adds an empty EquipmentList, so later waves keep their positions.
		/// </summary>
		[System.Runtime.Serialization.OnSerializing]
		void OnSerializing()
		{
			if (RolledEquipment != null)
			{
				// Item[] per Character
				// Item List per wave
				RolledEquipmentWrapper = new List<EquipmentList>();

				foreach (var waveEquipmentList in RolledEquipment)
				{
					var equipmentList = new EquipmentList();

					// Item[] per Character
					if (waveEquipmentList != null)
					{
						foreach (var characterEquipment in waveEquipmentList)
						{
							var inventoryItemList = new InventoryItemList();
							inventoryItemList.Items.AddRange(characterEquipment);
							equipmentList.Equipment.Add(inventoryItemList);
						}
					}

					RolledEquipmentWrapper.Add(equipmentList);
				}
			}

			if (ExtraSpawnTemplatePaths != null)
			{
				ExtraSpawnTemplatePathsWrapper = new List<StringArrayWrapper>();

				// Each spawn group's array becomes one StringArrayWrapper, in group order.
				foreach (var spawnTemplates in ExtraSpawnTemplatePaths)
				{
					StringArrayWrapper spawnTemplatesWrapper = new StringArrayWrapper();
					spawnTemplatesWrapper.Strings = spawnTemplates;
					ExtraSpawnTemplatePathsWrapper.Add(spawnTemplatesWrapper);
				}
			}
		}

		/// <summary>
		/// Reverses OnSerializing after loading. Each EquipmentList becomes one wave list holding
		/// one item array per InventoryItemList. Each StringArrayWrapper's Strings becomes one
		/// entry of ExtraSpawnTemplatePaths. A null EquipmentList gives an empty wave list, so the
		/// wave count is kept.
		/// </summary>
		[System.Runtime.Serialization.OnDeserialized]
		void OnDeserialized()
		{
			if (RolledEquipmentWrapper != null)
			{
				// Item[] per Character
				// Item List per wave
				RolledEquipment = new List<List<InventoryItem[]>>();

				foreach (var equipmentList in RolledEquipmentWrapper)
				{
					var waveList = new List<InventoryItem[]>();

					// Item[] per Character
					if (equipmentList != null)
					{
						foreach (var inventoryItemList in equipmentList.Equipment)
						{
							// The saved items are copied into an array, the per-character shape
							// that RolledEquipment holds.
							var itemList = new List<InventoryItem>(inventoryItemList.Items);
							waveList.Add(itemList.ToArray());
						}
					}

					RolledEquipment.Add(waveList);
				}
			}

			if (ExtraSpawnTemplatePathsWrapper != null)
			{
				ExtraSpawnTemplatePaths = new List<string[]>();

				foreach (var spawnTemplates in ExtraSpawnTemplatePathsWrapper)
				{
					ExtraSpawnTemplatePaths.Add(spawnTemplates.Strings);
				}
			}
		}
	}

	[System.Serializable, ProtoContract]
	public class TileNPCData : TileContentData
	{
		[UnityEngine.SerializeField, AssetPath.Attribute(typeof(UnitTemplate))]
		string[] _unitTemplatePaths;

		[UnityEngine.SerializeField]
		string _buttonText;

		[UnityEngine.SerializeField]
		string[] _characterMaps;

		/// <summary>
		/// Both arrays start empty rather than null.
		/// </summary>
		public TileNPCData() : base()
		{
			_unitTemplatePaths = new string[0];
			_characterMaps = new string[0];
		}

		[ProtoMember(1, OverwriteList = true)]
		public string[] UnitTemplatePaths
		{
			get { return _unitTemplatePaths; }
			set { _unitTemplatePaths = value; }
		}

		[ProtoMember(2)]
		public string ButtonText
		{
			get { return _buttonText; }
			set { _buttonText = value; }
		}

		[ProtoMember(3, OverwriteList = true)]
		public string[] CharacterMaps
		{
			get { return _characterMaps; }
			set { _characterMaps = value; }
		}
	}

	/// <summary>
	/// Searchable loot settings: the button prefab path, the assets to force, and a visited flag
	/// that is hidden from the inspector but still saved under tag 3.
	/// </summary>
	[System.Serializable, ProtoContract]
	public class SearchableLootTileData : TileContentData
	{
		[UnityEngine.SerializeField, AssetPath.Attribute(typeof(UnityEngine.GameObject))]
		string _lootButtonPrefabPath;

		[UnityEngine.SerializeField]
		string[] _forceAssets;

		[UnityEngine.SerializeField, UnityEngine.HideInInspector]
		bool _hasBeenVisited;

		public SearchableLootTileData() : base()
		{
			_forceAssets = new string[0];
		}

		[ProtoMember(1)]
		public string LootButtonPrefabPath
		{
			get { return _lootButtonPrefabPath; }
			set { _lootButtonPrefabPath = value; }
		}

		[ProtoMember(2, OverwriteList = true)]
		public string[] ForceAssets
		{
			get { return _forceAssets; }
			set { _forceAssets = value; }
		}

		[ProtoMember(3)]
		public bool HasBeenVisited
		{
			get { return _hasBeenVisited; }
			set { _hasBeenVisited = value; }
		}
	}

	/// <summary>
	/// The map icon a tile shows when explored and when unexplored; DebrisTile sets both to None
	/// once debris is cleared.
	/// </summary>
	[System.Serializable, ProtoContract]
	public class TileIconData : TileContentData
	{
		[UnityEngine.SerializeField]
		MapIconType _mapIconType;

		[UnityEngine.SerializeField]
		MapIconType _unexploredIconType;

		[ProtoMember(1)]
		public MapIconType MapIconType
		{
			get { return _mapIconType; }
			set { _mapIconType = value; }
		}

		[ProtoMember(2)]
		public MapIconType UnexploredIconType
		{
			get { return _unexploredIconType; }
			set { _unexploredIconType = value; }
		}
	}

	/// <summary>
	/// The title field uses the Dialogue System conversation popup in the inspector;
	/// DidStartConversation is hidden there but saved under tag 3.
	/// </summary>
	[System.Serializable, ProtoContract]
	public class StartConversationAfterCombatData : TileContentData
	{
		[UnityEngine.SerializeField, PixelCrushers.DialogueSystem.ConversationPopup(false)]
		string _conversationTitle;

		[UnityEngine.SerializeField]
		string _npcTemplate;

		[UnityEngine.SerializeField, UnityEngine.HideInInspector]
		bool _didStartConversation;

		[UnityEngine.SerializeField]
		bool _startAfterRetreat;

		[ProtoMember(1)]
		public string ConversationTitle
		{
			get { return _conversationTitle; }
			set { _conversationTitle = value; }
		}

		[ProtoMember(2)]
		public string NPCTemplate
		{
			get { return _npcTemplate; }
			set { _npcTemplate = value; }
		}

		[ProtoMember(3)]
		public bool DidStartConversation
		{
			get { return _didStartConversation; }
			set { _didStartConversation = value; }
		}

		[ProtoMember(4)]
		public bool StartAfterRetreat
		{
			get { return _startAfterRetreat; }
			set { _startAfterRetreat = value; }
		}
	}

	[System.Serializable, ProtoContract]
	public class BarkTileTriggerData : TileContentData
	{
		[UnityEngine.SerializeField, AssetPath.Attribute(typeof(GameObject))]
		string _barkPrefabPath;

		/// <summary>
		/// Has no Unity field, so this flag is stored only in protobuf saves.
		/// </summary>
		[ProtoMember(1)]
		public bool HasBeenShown { get; set; }

		[ProtoMember(2)]
		public string BarkPrefabPath
		{
			get { return _barkPrefabPath; }
			set { _barkPrefabPath = value; }
		}
	}

	[System.Serializable, ProtoContract]
	public class PowerGeneratorData : TileContentData
	{
		[UnityEngine.SerializeField]
		int _range;

		[ProtoMember(1)]
		public int Range
		{
			get { return _range; }
			set { _range = value; }
		}
	}

	[System.Serializable, ProtoContract]
	public class FieldScannerData : TileContentData
	{
		[UnityEngine.SerializeField]
		int _range;

		[ProtoMember(1)]
		public int Range
		{
			get { return _range; }
			set { _range = value; }
		}
	}

	/// <summary>
	/// NextMoveTime is an auto-property with no inspector field, so its value comes only from code
	/// or a loaded save.
	/// </summary>
	[System.Serializable, ProtoContract]
	public class MovingEnemyData : TileContentData
	{
		[UnityEngine.SerializeField]
		int _moveTurnCost;

		[UnityEngine.SerializeField]
		MovingEnemy.BehaviourType _behaviourType;

		[UnityEngine.SerializeField]
		MovingEnemy.PatrollingType _patrollingType;

		[UnityEngine.SerializeField]
		int _patrolLength;

		[ProtoMember(1)]
		public int NextMoveTime { get; set; }

		[ProtoMember(2)]
		public int MoveTurnCost
		{
			get { return _moveTurnCost; }
			set { _moveTurnCost = value; }
		}

		[ProtoMember(3)]
		public MovingEnemy.BehaviourType BehaviourType
		{
			get { return _behaviourType; }
			set { _behaviourType = value; }
		}

		[ProtoMember(4)]
		public MovingEnemy.PatrollingType PatrollingType
		{
			get { return _patrollingType; }
			set { _patrollingType = value; }
		}

		[ProtoMember(5)]
		public int PatrolLength
		{
			get { return _patrolLength; }
			set { _patrolLength = value; }
		}
	}

	/// <summary>
	/// EnergyCostToClear is the raw cost shown in DebrisTile's dialog; a value of 0 or less makes
	/// DebrisTile.IsCleared true.
	/// </summary>
	[System.Serializable, ProtoContract]
	public class DebrisTileData : TileContentData
	{
		[UnityEngine.SerializeField]
		int _energyCostToClear;

		[ProtoMember(1)]
		public int EnergyCostToClear
		{
			get { return _energyCostToClear; }
			set { _energyCostToClear = value; }
		}
	}

	[System.Serializable, ProtoContract]
	public class TrapTileData : TileContentData
	{
		[UnityEngine.SerializeField]
		string _trapId;

		[UnityEngine.SerializeField]
		bool _hasBeenSpotted;

		[ProtoMember(1)]
		public string TrapId
		{
			get { return _trapId; }
			set { _trapId = value; }
		}

		[ProtoMember(2)]
		public bool HasBeenSpotted
		{
			get { return _hasBeenSpotted; }
			set { _hasBeenSpotted = value; }
		}
	}

	[System.Serializable, ProtoContract]
	public class HiddenContentData : TileContentData
	{
		[UnityEngine.SerializeField]
		bool _hasBeenSpotted;

		[ProtoMember(1)]
		public bool HasBeenSpotted
		{
			get { return _hasBeenSpotted; }
			set { _hasBeenSpotted = value; }
		}
	}

	[System.Serializable, ProtoContract]
	public class HabitationTileData : TileContentData
	{
		[UnityEngine.SerializeField]
		string _habitationId;

		[UnityEngine.SerializeField]
		string _habitationName;

		[UnityEngine.SerializeField]
		string[] _quests;

		public HabitationTileData() : base()
		{
			// Quests starts as an empty array rather than null.
			_quests = new string[0];
		}

		[ProtoMember(1)]
		public string HabitationId
		{
			get { return _habitationId; }
			set { _habitationId = value; }
		}

		[ProtoMember(2)]
		public string HabitationName
		{
			get { return _habitationName; }
			set { _habitationName = value; }
		}

		[ProtoMember(3, OverwriteList = true)]
		public string[] Quests
		{
			get { return _quests; }
			set { _quests = value; }
		}
	}

	[System.Serializable, ProtoContract]
	public class QuestTargetLocationData : TileContentData
	{
		[UnityEngine.SerializeField]
		string _questId;

		[UnityEngine.SerializeField]
		int _questEntry;

		[UnityEngine.SerializeField]
		string _trackedContentDataType;

		[UnityEngine.SerializeField]
		bool _isActive;

		[UnityEngine.SerializeField]
		string _tooltip;

		[ProtoMember(1)]
		public string QuestId
		{
			get { return _questId; }
			set { _questId = value; }
		}

		[ProtoMember(2)]
		public int QuestEntry
		{
			get { return _questEntry; }
			set { _questEntry = value; }
		}

		[ProtoMember(3)]
		public string TrackedContentDataType
		{
			get { return _trackedContentDataType; }
			set { _trackedContentDataType = value; }
		}

		[ProtoMember(4)]
		public bool IsActive
		{
			get { return _isActive; }
			set { _isActive = value; }
		}

		[ProtoMember(5)]
		public string Tooltip
		{
			get { return _tooltip; }
			set { _tooltip = value; }
		}
	}
}
