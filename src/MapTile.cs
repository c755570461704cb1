/*
 * Holds the state of one map grid cell: its position, colors, tags, status bit flags and two
 * parallel collections. ContentData holds the protobuf-serialized records, and Contents holds the
 * live TileContents components, which are excluded from serialization. The add helpers rebuild
 * arrays rather than growing them in place. The remove helpers keep the two collections in step by
 * also dropping each removed component's SaveData. Status flags split into general flags and the
 * room-condition set, which drives the hazard localization keys and resets the overlay texture.
 * The On* methods pass lifecycle events on to each component in Contents.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ProtoBuf;
using Polenter.Serialization;
using UnityEngine;

namespace Derelicts
{
	[Serializable]
	[ProtoContract]
	public class MapTile
	{
		/// <summary>
		/// Covers every bit from MagneticInterference through Plague, leaving Locked, Powered and
		/// Scanned outside it. HasRoomCondition, GetRoomCondition, ClearRoomCondition and
		/// SetStatusFlag all test against this mask.
		/// </summary>
		public static StatusFlags RoomConditionFlags = StatusFlags.MagneticInterference | StatusFlags.EnergySurge | StatusFlags.Radiation | StatusFlags.Toxic | StatusFlags.LowGravity | StatusFlags.HighGravity | StatusFlags.EnergyFlux | StatusFlags.StarBurn | StatusFlags.Sandstorm | StatusFlags.HullBreach | StatusFlags.QuantumDisturbance | StatusFlags.Blizzard | StatusFlags.Plague;

		[SerializeField] private Vector2i _position;
		[SerializeField] private int _textureIndex;
		[SerializeField] private Color _color;
		[SerializeField] private Color _overlayColor;
		[SerializeField] private Color _edgeColor;
		[SerializeField] private string[] _tags;
		/// <summary>
		/// Unlike _tags, this has no SerializeField marker, so it is persisted only through the
		/// protobuf TagsStash member.
		/// </summary>
		private string[] _tagsStash;
		[SerializeField] private StatusFlags _status;
		[SerializeField] private string _displayName;

		private TileVisibility _visibility;
		private TileCoverage _coverage;

		[ProtoMember(1)]
		public string ContentTitle { get; set; }

		[ProtoMember(2)]
		public string DisplayName
		{
			// An empty explicit name counts as unset. The getter then falls back to the first
			// EncounterTileData record's name, or returns null when there is none.
			get
			{
				if (!String.IsNullOrEmpty(_displayName))
				{
					return _displayName;
				}

				var encounterSettings = GetContentData<EncounterTileData>();
				if (encounterSettings != null)
				{
					return encounterSettings.DisplayName;
				}

				return null;
			}
			set
			{
				_displayName = value;
			}
		}

		[ProtoMember(3)]
		public int ContentIndex { get; set; }

		[ProtoMember(4, OverwriteList = true)]
		public TileContentData[] ContentData { get; set; }

		[ExcludeFromSerialization]
		public TileContents[] Contents { get; set; }

		[ProtoMember(5, OverwriteList = true)]
		public string[] Tags
		{
			get { return _tags; }
			set { _tags = value; }
		}

		[ProtoMember(14, OverwriteList = true)]
		public string[] TagsStash
		{
			get { return _tagsStash; }
			set { _tagsStash = value; }
		}

		[ExcludeFromSerialization]
		public List<ShipPiece> ConnectedPieces
		{
			get { return _connectedPieces; }
			set { _connectedPieces = value; }
		}

		public TileVisibility Visibility
		{
			get { return _visibility; }
			set { _visibility = value; }
		}

		[ProtoMember(6)]
		public TileCoverage Coverage
		{
			get
			{
				return _coverage;
			}
			// The new value is pushed to each live component in Contents, so Contents must be
			// non-null whenever coverage is assigned.
			set
			{
				_coverage = value;
				foreach (var contents in Contents)
				{
					contents.OnCoverageChanged(_coverage);
				}
			}
		}

		[ProtoMember(7)]
		public bool IsExplored { get; set; }

		[ProtoMember(8)]
		public int ScanDurationRemaining { get; set; }

		[ProtoMember(9)]
		public StatusFlags Status
		{
			get { return _status; }
			set { _status = value; }
		}

		public string LocalizedConditionNameKey
		{
			get { return String.Format("Map/Hazard/{0}/Name", GetRoomCondition()); }
		}

		public string LocalizedConditionDescriptionKey
		{
			get { return String.Format("Map/Hazard/{0}/Description", GetRoomCondition()); }
		}

		public string LocalizedConditionName
		{
			get { return Localize.GetText(LocalizedConditionNameKey); }
		}

		public string LocalizedConditionDescription
		{
			get { return Localize.GetText(LocalizedConditionDescriptionKey); }
		}


		public Color? FlashColor { get; set; }

		/// <summary>
		/// True only for Fog or Scanned; any other coverage value counts as not visible.
		/// </summary>
		public bool IsVisible()
		{
			return Coverage == TileCoverage.Fog || Coverage == TileCoverage.Scanned;
		}

		/// <summary>
		/// Unlike DisplayName, this tests only for null, so an empty explicit name is returned as
		/// is and encounter data is never consulted.
		/// </summary>
		public string GetPortraitName()
		{
			if (_displayName == null)
			{
				return ContentTitle;
			}
			
			return _displayName;
		}

		/// <summary>
		/// A tile blocks when it is locked or when debris still needs energy to clear; debris whose
		/// clearing cost is zero does not block.
		/// </summary>
		public bool IsBlocked()
		{
			if (HasStatus(StatusFlags.Locked))
			{
				return true;
			}

			var debrisSettings = GetContentData<DebrisTileData>();
			if (debrisSettings != null && debrisSettings.EnergyCostToClear > 0)
			{
				return true;
			}

			return false;
		}

		public bool HasStatus(StatusFlags status)
		{
			return (_status & status) != 0;
		}

		public bool HasRoomCondition()
		{
			return (_status & RoomConditionFlags) != 0;
		}

		/// <summary>
		/// Enum.GetValues yields flags in ascending value, so the lowest set condition wins. For
		/// example, with Radiation and Toxic both set, Radiation (1 &lt;&lt; 5) is returned. None
		/// is zero and never matches.
		/// </summary>
		public StatusFlags GetRoomCondition()
		{
			foreach (StatusFlags flag in Enum.GetValues(typeof(StatusFlags)))
			{
				if ((_status & flag) != 0 && (RoomConditionFlags & flag) != 0)
				{
					return flag;
				}
			}

			return StatusFlags.None;
		}

		public void ClearRoomCondition()
		{
			_status &= ~RoomConditionFlags;
		}

		/// <summary>
		/// Changing exactly Powered, or any flag containing a room-condition bit, resets
		/// OverlayTextureIndex to -1. A combined flag such as Powered | Locked, with no condition
		/// bit, does not trigger the reset.
		/// </summary>
		public void SetStatusFlag(StatusFlags flag, bool isOn)
		{
			if (isOn)
			{
				_status |= flag;
			}
			else
			{
				_status &= ~flag;
			}

			if (flag == StatusFlags.Powered || (flag & RoomConditionFlags) != 0)
			{
				OverlayTextureIndex = -1;
			}
		}

		/// <summary>
		/// Duplicates are ignored and a null array becomes a one-element array. Otherwise the tags
		/// are copied into an array one slot longer, so each add costs a full copy.
		/// </summary>
		public void AddTag(string tag)
		{
			if (!HasTag(tag))
			{
				if (_tags == null)
				{
					_tags = new string[] { tag };
					return;
				}
				var newTags = new string[Tags.Length + 1];
				Array.Copy(Tags, newTags, Tags.Length);
				newTags[Tags.Length] = tag;

				_tags = newTags;
			}
		}

		public bool HasTag(string tag)
		{
			if (_tags == null)
			{
				return false;
			}

			return Array.IndexOf(_tags, tag) != -1;
		}

		#region Protobuf props
		[ProtoMember(10)]
        public Vector2i Position
		{
			get { return _position; }
			set { _position = value; }
		}

		[ProtoMember(11)]
		public int TextureIndex
		{
			get { return _textureIndex; }
			set { _textureIndex = value; }
		}

		[ProtoMember(12)]
        public int OverlayTextureIndex { get; set; }

		[ExcludeFromSerialization]
		public Color Color
		{
			get { return _color; }
			set { _color = value; }
		}

		[ExcludeFromSerialization]
		public Color OverlayColor
		{
			get { return _overlayColor; }
			set { _overlayColor = value; }
		}

		[ExcludeFromSerialization]
		public Color EdgeColor
		{
			get { return _edgeColor; }
			set { _edgeColor = value; }
		}

		[ExcludeFromSerialization]
		public Color? HighlightColor { get; set; }

		[ExcludeFromSerialization]
		public Color? HighlightEdgeColor { get; set; }

		[ProtoMember(13)]
		public bool IsEmpty { get; set; }

		[ExcludeFromSerialization]
		public TileMapView MapView { get; set; }
		
		private List<ShipPiece> _connectedPieces = new List<ShipPiece>();
		#endregion

		/// <summary>
		/// Each member takes its own bit so that several can be combined in _status. The combined
		/// value is stored through protobuf member 9, so existing bit positions must stay fixed.
		/// </summary>
		[Flags]
		public enum StatusFlags
		{
			None = 0,
			Locked = (1 << 0),
			Powered = (1 << 1),
			Scanned = (1 << 2),
			MagneticInterference = (1 << 3),
			EnergySurge = (1 << 4),
			Radiation = (1 << 5),
			Toxic = (1 << 6),
			LowGravity = (1 << 7),
			HighGravity = (1 << 8),
			EnergyFlux = (1 << 9),
			StarBurn = (1 << 10),
			Sandstorm = (1 << 11),
			HullBreach = (1 << 12),
			QuantumDisturbance = (1 << 13),
			Blizzard = (1 << 14),
			Plague = (1 << 15)
		}

		/// <summary>
		/// This constructor sets TextureIndex to -1 and the color to black. The positioned
		/// constructor below leaves TextureIndex at 0 and uses white.
		/// </summary>
		public MapTile()
		{
			TextureIndex = -1;
			Color = Color.black;
			EdgeColor = Color.clear;
			Contents = new TileContents[0];
			ContentData = new TileContentData[0];
			Tags = new string[0];
		}

		public MapTile(Vector2i position)
		{
			Position = position;
			Color = Color.white;
			EdgeColor = Color.clear;
			Contents = new TileContents[0];
			ContentData = new TileContentData[0];
			Tags = new string[0];
		}

		/// <summary>
		/// With a non-zero movableId the type test is bypassed: the first component whose save data
		/// carries that id is returned through an as-cast, which yields null when it is not a T.
		/// With zero, the first component of type T is returned.
		/// </summary>
		public T GetContents<T>(int movableId = 0 ) where T : TileContents
		{
			foreach (var contents in Contents)
			{
				var cast = contents as T;
				if (movableId != 0)
				{
					if (contents.SaveData.MovableObjectId == movableId )
					{
						return cast;
					}
				}
				else if (cast != null)
				{
					return cast;
				}
			}

			return default(T);
		}

		public T GetContentData<T>() where T : TileContentData
		{
			if (ContentData == null)
			{
				return null;
			}

			foreach (var data in ContentData)
			{
				var cast = data as T;
				if (cast != null)
				{
					return cast;
				}
			}

			return default(T);
		}

		/// <summary>
		/// Matches the exact runtime type only, so subclasses of contentType are skipped, unlike
		/// the generic overload above.
		/// </summary>
		public TileContentData GetContentData(Type contentType)
		{
			if (ContentData == null)
			{
				return null;
			}

			foreach (var data in ContentData)
			{
				if (data.GetType() == contentType)
				{
					return data;
				}
			}

			return null;
		}

		public bool HasContentData()
		{
			return ContentData != null && ContentData.Length > 0;
		}

		public bool HasContents()
		{
			return Contents != null && Contents.Length > 0;
		}

		public void AddContentData(TileContentData data)
		{
			if (ContentData == null)
			{
				ContentData = new TileContentData[0];
			}

			var newDatas = new TileContentData[ContentData.Length + 1];
			Array.Copy(ContentData, newDatas, ContentData.Length);
			newDatas[ContentData.Length] = data;

			ContentData = newDatas;
			Events.TileContentDataAdded(this, new TileContentData[] { data });
		}

		/// <summary>
		/// Appends the new records in enumeration order. The event receives the original sequence
		/// rather than the merged array.
		/// </summary>
		public void AddContentData(IEnumerable<TileContentData> data)
		{
			var newDatas = new List<TileContentData>();

			if (ContentData != null)
			{
				newDatas.AddRange(ContentData);
			}

			newDatas.AddRange(data);

			ContentData = newDatas.ToArray();
			Events.TileContentDataAdded(this, data);
		}

		/// <summary>
		/// Adds only the live component. Callers that also need its record must call AddContentData
		/// separately, as MoveTo does.
		/// </summary>
		public void AddContents(TileContents content)
		{
			if (Contents == null)
			{
				Contents = new TileContents[0];
			}

			var newContents = new TileContents[Contents.Length + 1];
			Array.Copy(Contents, newContents, Contents.Length);
			newContents[Contents.Length] = content;

			Contents = newContents;
		}

		/// <summary>
		/// Drops every record assignable to T, subclasses included, and leaves Contents untouched.
		/// </summary>
		public void RemoveContentData<T>() where T : TileContentData
		{
			if (ContentData == null)
			{
				return;
			}

			ContentData = ContentData.Where(c => !(c is T)).ToArray();
		}

		/// <summary>
		/// List.Remove drops only the first matching entry in each collection, and a component
		/// missing from Contents leaves it unchanged. With removeData false, the component's record
		/// stays in ContentData.
		/// </summary>
		public void RemoveContent(TileContents content, bool removeData = true)
		{
			if (content == null)
			{
				return;
			}

			var newContents = new List<TileContents>();
			newContents.AddRange(Contents);
			newContents.Remove(content);
			Contents = newContents.ToArray();

			if (removeData && content.SaveData != null)
			{
				var datas = new List<TileContentData>();
				datas.AddRange(ContentData);
				datas.Remove(content.SaveData);

				ContentData = datas.ToArray();
			}
		}

		/// <summary>
		/// Each matching component's record is removed and the component destroyed while the old
		/// array is iterated. The final filter then rebuilds Contents without any T.
		/// </summary>
		public void DeleteContents<T>(bool removeData = true) where T : TileContents
		{
			if (Contents == null)
			{
				return;
			}

			foreach (var contents in Contents)
			{
				if (contents is T)
				{
					if (removeData && contents.SaveData != null)
					{
						var datas = new List<TileContentData>();
						datas.AddRange(ContentData);
						datas.Remove(contents.SaveData);

						ContentData = datas.ToArray();
					}
					UnityEngine.Object.Destroy(contents);
				}
			}

			Contents = Contents.Where(c => !(c is T)).ToArray();
		}

		/// <summary>
		/// Only spawns whose save data has MovableObjectId 0 are deleted; spawns tied to a movable
		/// object stay, along with their records.
		/// </summary>
		public void DeleteEnemySpawn()
		{
			var removeContents = new List<TileContents>();
			foreach (var contents in Contents)
			{
				var enemySpawn = contents as EnemySpawn;
				if (enemySpawn != null && enemySpawn.saveData.MovableObjectId == 0)
				{
					var datas = new List<TileContentData>();
					datas.AddRange(ContentData);
					datas.Remove(contents.SaveData);
					ContentData = datas.ToArray();
					removeContents.Add(contents);
					UnityEngine.Object.Destroy(contents);
				}

			}
			Contents = Contents.Except(removeContents).ToArray();
		}

		public void UpdateIcon()
		{
			var tileIcon = GetContents<TileIcon>();
			if (tileIcon != null)
			{
				tileIcon.UpdateMapIcon();
			}
		}

		/// <summary>
		/// This and the On* methods below forward the call to each component in array order, so
		/// Contents must be non-null when they run.
		/// </summary>
		public void OnBeforeMoveToTile()
		{
			foreach (var contents in Contents)
			{
				contents.OnBeforeMoveToTile();
			}
		}

		public void OnEnterTile()
		{
			foreach (var contents in Contents)
			{
				contents.OnEnterTile();
			}
		}

		public void OnPrepareRoom()
		{
			foreach (var contents in Contents)
			{
				contents.OnPrepareRoom();
			}
		}

		public void OnEnterRoom()
		{
			foreach (var contents in Contents)
			{
				contents.OnEnterRoom();
			}
		}

		public void OnExitRoom()
		{
			foreach (var contents in Contents)
			{
				contents.OnExitRoom();
			}
		}
	}
}
