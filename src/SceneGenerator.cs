/*
 * Builds a backdrop of five sprite layers and shows room-condition effects over it. Initialize
 * runs on Awake, OnEnable and Reset, also in edit mode; it finds or creates a parent per layer and
 * empties the per-layer asset record. Generate seeds or reuses a random source, then for each
 * layer picks a database SceneAsset matching the layer and processed tags, which SetLayer
 * instantiates and places within the background camera's view. Show and Hide toggle both cameras
 * and pass the player's room condition to ShowRoomConditionEffect.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Random = System.Random;

namespace Derelicts
{
	[ExecuteInEditMode]
	public class SceneGenerator : MonoBehaviour
	{
		public Camera backgroundCamera;
		public Camera foregroundCamera;
		public GameObject spritePrefab;

		public const int NumLayers = 5;
		private Transform[] _layerParents;
		private SceneAsset[][] _assets;
		private string[] _tags;
		private Random _random;
		
		private MapTile.StatusFlags _currentRoomCondition;
		private GameObject _roomConditionEffect;
		/// <summary>
		/// Effect instances are keyed by the full status they were made for. They are deactivated
		/// rather than destroyed when the condition changes, so returning to a condition reuses its
		/// object.
		/// </summary>
		private Dictionary<MapTile.StatusFlags, GameObject> _roomConditionEffects;

		public string[] Tags => _tags;

		private void Awake()
		{
			Initialize();
		}

		private void OnEnable()
		{
			Initialize();
		}

		private void Reset()
		{
			Initialize();
		}

		private void OnDisable()
		{
			DestroyEffect();
		}

		private void DestroyEffect()
		{
			if (_roomConditionEffect != null)
			{
				Destroy(_roomConditionEffect);
				_roomConditionEffect = null;
			}
		}

		private void Initialize()
		{
			_roomConditionEffects = new Dictionary<MapTile.StatusFlags, GameObject>();
			
			if (!Database.HasInstance())
			{
				DatabaseManager.Load(false);
			}

			_layerParents = new Transform[NumLayers];
			for (var i = 0; i < NumLayers; i++)
			{
				var layerParentName = $"Layer {i + 1}";
				// Reuses existing children named Layer 1 to Layer 5, so repeated initialization
				// doesn't add duplicates.
				var layerParentTemp = transform.Find(layerParentName);

				if (layerParentTemp != null)
				{
					_layerParents[i] = layerParentTemp;
				}
				else
				{
					layerParentTemp = new GameObject(layerParentName).transform;
					layerParentTemp.SetParent(transform, false);
					_layerParents[i] = layerParentTemp;
				}
			}
			
			_assets = new SceneAsset[NumLayers][];
			for (var i = 0; i < NumLayers; i++)
			{
				_assets[i] = Array.Empty<SceneAsset>();
			}
		}

		public void Show()
		{
			backgroundCamera.enabled = true;
			foregroundCamera.enabled = true;
			
			if (GameManager.HasInstance && GameManager.Player != null && GameManager.Player.CurrentTile != null)
			{
				var tileStatus = GameManager.Player.CurrentTile.GetRoomCondition();
				var roomStatus = GameManager.Instance.CurrentShip.GetRoomConditions(GameManager.Player.CurrentTile);
				// The tile's own condition wins; the ship's room-wide conditions are used only
				// when the tile has none.
				var status = tileStatus != MapTile.StatusFlags.None ? tileStatus : roomStatus;
				ShowRoomConditionEffect(status);
			}
		}

		public void Hide()
		{
			backgroundCamera.enabled = false;
			foregroundCamera.enabled = false;
			// Passing None deactivates any shown effect and leaves the current condition as None.
			ShowRoomConditionEffect(MapTile.StatusFlags.None);
		}

		public void ShowRoomConditionEffect(MapTile.StatusFlags roomStatus)
		{
			// Disable current effect if it's different
			if (_currentRoomCondition != roomStatus)
			{
				if (_roomConditionEffect != null)
				{
					_roomConditionEffect.SetActive(false);
					_roomConditionEffect = null;
				}
			}
			
			// Set current room condition to None if no show-relevant status flags are set
			_currentRoomCondition = MapTile.StatusFlags.None;
			// The whole status becomes the key, including flags outside RoomConditionFlags, as
			// soon as any one room-condition flag is set. A status with none of them counts as
			// None.
			foreach (MapTile.StatusFlags flag in Enum.GetValues(typeof(MapTile.StatusFlags)))
			{
				if ((roomStatus & flag) != 0 && (MapTile.RoomConditionFlags & flag) != 0)
				{
					_currentRoomCondition = roomStatus;
					break;
				}
			}
			
			// If we have a show-relevant status flag, enable the appropriate effect
			if (_currentRoomCondition != MapTile.StatusFlags.None)
			{
				if (_roomConditionEffects.ContainsKey(_currentRoomCondition))
				{
					_roomConditionEffect = _roomConditionEffects[_currentRoomCondition];
					_roomConditionEffect.SetActive(true);
				}
				else
				{
					var prefab = GetPrefabForCondition(_currentRoomCondition);
					if (prefab == null)
					{
						// Without a prefab the condition is reset to None, so no effect is
						// recorded as shown.
						_currentRoomCondition = MapTile.StatusFlags.None;
					}
					else
					{
						_roomConditionEffect = Instantiate(prefab, transform, false);
						_roomConditionEffects.Add(_currentRoomCondition, _roomConditionEffect);
						_roomConditionEffect.SetActive(true);
					}
				}
			}
		}

		private GameObject GetPrefabForCondition(MapTile.StatusFlags condition)
		{
			// Loads from a Resources path built from the condition's enum text, as
			// RoomConditionEffects/<name> Effect.
			return Resources.Load<GameObject>($"RoomConditionEffects/{condition.ToString()} Effect");
		}

		public SceneAsset[] GetAssetsForLayer(int layer)
		{
			if (_assets == null) return null;
			return _assets[layer];
		}

		public void Generate(string[] tags, int seed = -1)
		{	
			// Any seed other than -1 reseeds, so the same seed, tags and database give the same
			// layers. A seed of -1 keeps the existing random state.
			if (seed != -1)
			{
				_random = new Random(seed);
			}
			else if (_random == null)
			{
				_random = new Random();
			}

			var list = new List<string>();

			if (tags != null)
			{
				list.AddRange(tags);
			}

			// Only the first nospawn tag is removed, because List.Remove drops a single
			// occurrence.
			list.Remove("nospawn");
			_tags = list.ToArray();

			for (var i = 0; i < NumLayers; i++)
			{
				Generate(i, _tags);
			}
		}

		public void Generate(int layer, string[] tags)
		{
			// Asset layers are numbered from 1, so layer index 0 matches Layer 1.
			var choices = Database.Instance.GetEntries<SceneAsset>().Where(a => a.Layer == layer + 1).ToArray();
			List<string> finalTags = ProcessTags(tags);

			if (finalTags != null && finalTags.Count > 0)
			{
				choices = choices.Where(a => a.MatchesTags(finalTags)).ToArray();
			}

			if (choices == null || choices.Length == 0)
			{
				ClearLayer(layer);
				return;
			}

			int index;
			// Layer indices 3 and 4 may stay empty unless msTubes is a tag. With 3 choices,
			// Next(4) gives 0 to 3, and 3 clears the layer, a 1 in 4 chance.
			if (layer > 2 && (finalTags == null || !finalTags.Contains("msTubes")))
			{
				// index up to length inclusive because there is also a possibility that no sprite will be generated for a layer
				index = _random.Next(choices.Length + 1);
				if (index == choices.Length)
				{
					ClearLayer(layer);
					return;
				}
			}
			else
			{
				index = _random.Next(choices.Length);
			}

			SetLayer(layer, choices[index]);
		}

		private List<string> ProcessTags(IEnumerable<string> tags)
		{
			var result = new List<string>();

			// Active ship assets take its default tags into account
			string shipType = "";
			if (GameManager.HasInstance && GameManager.Instance.CurrentShip != null)
			{
				var defaultTags = GameManager.Instance.CurrentShip.Info?.ShipParameters?.DefaultTags;
				if (defaultTags != null)
				{
					foreach (string tag in defaultTags)
					{
						// The first default tag starting with desert or ice sets the ship type.
						// With neither, each ! is simply removed, so a tag !wall becomes
						// Desertwall on a desert ship and wall otherwise.
						if (tag.StartsWith("desert"))
						{
							shipType = "Desert";
							break;
						}
						if (tag.StartsWith("ice"))
						{
							shipType = "Ice";
							break;
						}
					}
				}
			}

			foreach (var tag in tags)
			{
				result.Add(tag.Replace("!", shipType));
			}
			return result;
		}

		public SpriteRenderer SetLayer(int layer, SceneAsset asset)
		{
			// SetLayer is public and can run before Generate has created a random source.
			if (_random == null)
			{
				_random = new Random();
			}
			ClearLayer(layer);

			var obj = Instantiate(spritePrefab);
			obj.transform.SetParent(_layerParents[layer], false);
			var renderer = obj.GetComponent<SpriteRenderer>();
			renderer.sprite = asset.LoadSprite();
			// Layer index 4 is moved to the SceneForeground layer. A sortingOrder equal to the
			// index draws higher layers on top.
			if (layer == 4)
			{
				obj.layer = LayerMask.NameToLayer("SceneForeground");
			}
			renderer.sortingOrder = layer;

			// This is the camera's view size in world units: orthographic size 5 at aspect 16:9
			// gives 17.78 by 10.
			var boundsWidth = backgroundCamera.orthographicSize * backgroundCamera.aspect * 2;
			var boundsHeight = backgroundCamera.orthographicSize * 2;

			var position = Vector3.zero;
			var horizontalAnchor = asset.AnchorX[_random.Next(asset.AnchorX.Length)];
			var verticalAnchor = asset.AnchorY[_random.Next(asset.AnchorY.Length)];

			// calculate horizontal position
			switch (horizontalAnchor)
			{
				case SceneAsset.Anchor.Left:
					// Left and Right place the sprite half its width in from the view's edge.
					// Right also flips it, and Center flips it at random half the time.
					position.x = -(boundsWidth * 0.5f - renderer.bounds.extents.x);
					break;
				case SceneAsset.Anchor.Center:
					position.x = 0f;
					if (_random.NextDouble() < 0.5)
					{
						renderer.flipX = true;
					}
					break;
				case SceneAsset.Anchor.Right:
					position.x = (boundsWidth * 0.5f - renderer.bounds.extents.x);
					renderer.flipX = true;
					break;
				case SceneAsset.Anchor.Fixed:
					// Fixed places the sprite at a fraction across the view: 0 is the left edge,
					// 0.5 the middle and 1 the right edge.
					position.x = -(boundsWidth * 0.5f) + boundsWidth * asset.FixedPosition.x;
					break;
			}

			// calculate vertical position
			switch (verticalAnchor)
			{
				case SceneAsset.Anchor.Top:
					position.y = (boundsHeight * 0.5f - renderer.bounds.extents.y);
					break;
				case SceneAsset.Anchor.Center:
					position.y = 0f;
					break;
				case SceneAsset.Anchor.Bottom:
					position.y = -(boundsHeight * 0.5f - renderer.bounds.extents.y);
					break;
				case SceneAsset.Anchor.Fixed:
					position.y = -(boundsHeight * 0.5f) + boundsHeight * asset.FixedPosition.y;
					break;
			}
			
			obj.transform.position = position;
			_assets[layer] = new[] { asset };
			
			return renderer;
		}

		private void ClearLayer(int layer)
		{
			var childCount = _layerParents[layer].childCount;
			// Destroys every sprite under the layer's parent and records the layer as empty, so
			// GetAssetsForLayer then returns an empty array.
			for(var i = childCount - 1; i >= 0; i--)
			{
				Destroy(_layerParents[layer].GetChild(i).gameObject);
			}
			_assets[layer] = Array.Empty<SceneAsset>();
		}
	}
}
