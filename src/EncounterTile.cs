using PixelCrushers.DialogueSystem;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Derelicts
{
	/// <summary>
	/// A tile that can be visited one or more times, and a conversation, quest update, etc. initiated. 
	/// </summary>
	public class EncounterTile : TileContents
	{
		public EncounterTileData saveData;

		/// <summary>
		/// The setter casts, so assigning any other TileContentData type throws
		/// InvalidCastException rather than being ignored.
		/// </summary>
		public override TileContentData SaveData { get => saveData; set => saveData = (EncounterTileData)value; }
		public bool IsCleared { get => saveData.IsCleared; set => saveData.IsCleared = value; }

		public void ClearVisited()
		{
			saveData.HasBeenVisited = false;
		}

		public override void Initialize()
		{
			ContentId = "EncounterTile";
		}

		private void OnDestroy()
		{
			if (_talkButton != null)
			{
				Destroy(_talkButton);
				if (InputManager.HasInstance)
				{
					// Make sure we don't have any dangling actions for the talk button
					InputManager.Instance.RemoveListener(InputManager.Actions.Select, StartConversation);
				}
			}

		}

		public override void OnEnterTile()
		{
			if (saveData.StopPlayer)
			{
				// Some encounters should pause the player's movement when triggered
				GameManager.Player.FullStop();

				// Auto-return to room view if in map view
				if (GameSceneManager.Instance.ActiveScene != ActiveScene.Room)
				{
					GameSceneManager.Instance.TransitionToGeneratedRoom(Tile.Position);
				}
			}
		}

		public override void OnEnterRoom()
		{
			CreateTalkButton();

			Events.OnResolutionChanged += OnResolutionChanged;

			// Only a stopping tile with an enemy spawn and no NPC is treated as an ambush; an NPC
			// here means the encounter is a conversation instead.
			if (saveData.StopPlayer && Tile.GetContentData<EnemySpawnData>() != null && Tile.GetContentData<TileNPCData>() == null)
			{
				// If we don't have an NPC, treat it as a combat spawner
				EnemySpawnGenerator.RollSpawnLevelsAndEquipment(Tile.GetContents<EnemySpawn>(), GameManager.Instance.MapView.Map, GameManager.Instance.CurrentShipLevel);

				// Levels and equipment are rolled before the ambush check so the units that may
				// fight already have their stats.
				AmbushState ambushed = GameManager.Player.CheckAmbush();
				HiddenContent sneaky = Tile.GetContents<HiddenContent>();
				// Entering the room counts as spotting any hidden content on the tile, whether or
				// not an ambush follows.
				if (sneaky != null)
				{
					sneaky.HasBeenSpotted = true;
				}
				// If either party was ambushed try to start combat
				if (ambushed != AmbushState.None)
				{
					HideTalkButton();
					GameManager.Player.StartCombat();
					// Returning here skips the dialogue subscriptions below, so an ambushed room
					// never auto-starts its conversation.
					return;
				}
			}

			// See OnEndConversation below
			var events = DialogueManager.Instance.GetComponent<DialogueSystemEvents>();
			// These listeners are added on every room entry and must be removed in OnExitRoom, or
			// each visit stacks another handler.
			events.conversationEvents.onConversationStart.AddListener(OnStartConversation);
			events.conversationEvents.onConversationEnd.AddListener(OnEndConversation);

			if (saveData.AutoStartConversation)
			{
				StartConversation();
			}
		}

		public void StartConversation()
		{
			DerelictsDialogueUI.Instance.ConversationTile = transform;
			DialogueManager.StartConversation(saveData.ConversationTitle, GameManager.Player.transform);
			// Visited is set after the conversation starts, so a failed start still marks the tile
			// as visited.
			saveData.HasBeenVisited = true;
		}

		/// <summary>
		/// Returns the first enemy-team unit in combat, which stands in for the talking NPC; null
		/// means no talk button is made.
		/// </summary>
		private UnitView FindNPC()
		{
			foreach (var unit in CombatManager.Instance.Units)
			{
				if (unit.Team == CombatTeam.Enemy)
				{
					return unit.View;
				}
			}

			return null;
		}

		public object GetEV(string key)
		{
			if (!saveData.DialogueVariables.ContainsKey(key))
			{
				return null;
			}

			return saveData.DialogueVariables[key];
		}

		public void SetEV(string key, object value)
		{
			saveData.DialogueVariables[key] = value;
		}

		/// <summary>
		/// A missing key or a non-float value counts as 0, so IncreaseEV("x", 2) on a string value
		/// stores 2 and overwrites it.
		/// </summary>
		public float IncreaseEV(string key, float increase)
		{
			float value = 0;
			if (saveData.DialogueVariables.ContainsKey(key))
			{
				object obj = saveData.DialogueVariables[key];
				if (obj is float)
				{
					value = (float)obj;
				}
			}

			value += increase;
			saveData.DialogueVariables[key] = value;
			return value;
		}

		private void CreateTalkButton()
		{
			if (_talkButton != null)
			{
				return;
			}

			// With no prefab or no enemy unit in the room, no button is made and no Select
			// listener is added.
			if (UIManager.Instance.talkButtonPrefab != null)
			{
				if (FindNPC() == null)
				{
					return;
				}

				_talkButton = Instantiate(UIManager.Instance.talkButtonPrefab);
				var rect = _talkButton.transform as RectTransform;
				var canvas = UIManager.Instance.RoomCanvas;
				rect.SetParent(canvas.transform, false);

				TextMeshProUGUI buttonText = rect.GetComponentInChildren<TextMeshProUGUI>();
				TileNPC npc = Tile.GetContents<TileNPC>();

				// Check for an NPC with a custom talk button string in this tile
				if (npc != null)
				{
					if (buttonText != null)
					{
						buttonText.text = Localize.GetText(npc.ButtonText);
					}
				}
                else
                {
					// Default to "Talk" if no NPC or custom string
					buttonText.text = Localize.GetText("UI/Talk");
                }
				
				PlaceTalkButton();

				_talkButton.GetComponent<Button>().onClick.AddListener(StartConversation);
				// Select input starts the conversation while the button exists; Hide,
				// OnStartConversation and OnExitRoom remove this listener again.
				InputManager.Instance.AddListener(InputManager.Actions.Select, StartConversation);
			}
		}

		public void UpdateTalkButton()
        {
			if (_talkButton != null)
            {
				// The button is rebuilt so its text and position are refreshed, but its shown or
				// hidden state is kept.
				bool active = _talkButton.gameObject.activeSelf;

				Destroy(_talkButton);
				_talkButton = null;
				InputManager.Instance.RemoveListener(InputManager.Actions.Select, StartConversation);

				CreateTalkButton();

				if (_talkButton != null)
				{
					_talkButton.SetActive(active);
					if (!active)
					{
						InputManager.Instance.RemoveListener(InputManager.Actions.Select, StartConversation);
					}
				}
			}
			else
			{
				CreateTalkButton();
			}
		}

		private void PlaceTalkButton()
		{
			var npc = FindNPC();

			if (npc == null || _talkButton == null)
			{
				return;
			}

			Vector3 npcLocation = npc.transform.position + npc.AdjustedHUDOffset;

			Vector3 point = CombatUIManager.Instance.BattlefieldCamera.WorldToViewportPoint(npcLocation);
			Vector2 res = UIHelpers.ScaledResolution();
			// Viewport coordinates run from 0 to 1, so (0.5, 0.25) at a scaled 1920x1080 gives an
			// anchored position of (960, 270).
			Vector2 anchoredPosition = new Vector2(point.x * res.x, point.y * res.y);

			(_talkButton.transform as RectTransform).anchoredPosition = anchoredPosition;
		}

		public void ShowTalkButton()
		{
			if (_talkButton != null)
			{
				_talkButton.SetActive(true);
				InputManager.Instance.AddListener(InputManager.Actions.Select, StartConversation);
			}
		}

		public void HideTalkButton()
		{
			if (_talkButton != null)
			{
				_talkButton.SetActive(false);
				InputManager.Instance.RemoveListener(InputManager.Actions.Select, StartConversation);
			}
		}

		/// <summary>
		/// Used for the conversation events subscription
		/// </summary>
		public void OnStartConversation(Transform actor)
		{
			if (_talkButton != null)
			{
				_talkButton.SetActive(false);
				InputManager.Instance.RemoveListener(InputManager.Actions.Select, StartConversation);
			}
		}

		/// <summary>
		/// Used for the conversation events subscription
		/// </summary>
		public void OnEndConversation(Transform actor)
		{
			// Remove any forced conversations
			saveData.AutoStartConversation = false;

			// Remove player stoppage after first conversation too
			saveData.StopPlayer = false;
		}

		private void OnResolutionChanged(int width, int height)
		{
			PlaceTalkButton();
		}

		public override void OnExitRoom()
		{
			if (_talkButton != null)
			{
				Destroy(_talkButton);
				_talkButton = null;
			}

			var events = DialogueManager.Instance.GetComponent<DialogueSystemEvents>();
			// This prevents the handler from being called multiple times if we visit the encounter room multiple times.
			events.conversationEvents.onConversationStart.RemoveListener(OnStartConversation);
			events.conversationEvents.onConversationEnd.RemoveListener(OnEndConversation);
			Events.OnResolutionChanged -= OnResolutionChanged;
			InputManager.Instance.RemoveListener(InputManager.Actions.Select, StartConversation);
		}

		private GameObject _talkButton;
	}
}
