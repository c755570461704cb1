/*
 * Tile content that holds a list of loot items in its save data and lets the player take them
 * through a loot panel on the room canvas. Initialize converts older save data into item objects.
 * The three roll methods each replace the item list with freshly generated loot. ShowLootPanel
 * builds one panel per spawn. TakeItem is the way items leave the list.
 */
using PixelCrushers.DialogueSystem;
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.SceneManagement;

using Debug = UnityEngine.Debug;

namespace Derelicts
{
	/// <summary>
	/// This is a common spawn that can be accessed to take loot. It shows a loot panel.
	/// </summary>
	public class LootSpawn : TileContents
    {
		public LootSpawnData saveData;
		public override TileContentData SaveData { get => saveData; set => saveData = (LootSpawnData)value; }
		public LootPanel LootPanel { get => _lootPanel; }

		public int NumItems { get => saveData.Items != null ? saveData.Items.Count : 0; }
		public List<InventoryItem> Items { get => saveData.Items; }
		public bool AutoGenerateLoot { get => saveData.AutoGenerateLoot; }
		public bool IsCleared { get => saveData.IsCleared; }

		private List<InventoryItem> _inventory;
		private LootPanel _lootPanel;

		public override void Initialize()
		{
			ContentId = "LootSpawn";
			// Initialize can run with no save data assigned, so an empty data object is created
			// for the steps below to work on.
			if (saveData == null)
            {
				saveData = new LootSpawnData();
            }
			if (saveData.Items == null)
			{
				// This handles old version of save data
				saveData.Items = new List<InventoryItem>();
			}

			// Convert old Id list into real items
			if (saveData.LootIds != null)
            {
				// Each legacy id becomes a created item appended after any existing items; nulling
				// LootIds afterwards stops the conversion from repeating on a later Initialize.
				foreach (string id in saveData.LootIds)
                {
					saveData.Items.Add(InventoryItem.CreateItem(id));
				}
				saveData.LootIds = null;
			}

			foreach(InventoryItem item in saveData.Items)
            {
				item.UpdateIcon();
			}
		}

		public InventoryItem TakeItem(InventoryItem item)
        {
			// The result of Remove is not checked, so the steps below run even when the item was
			// not in the list.
			saveData.Items.Remove(item);
			// IsCleared is only ever set here, never reset, so rolling new loot later leaves the
			// flag as it was.
			if (saveData.Items.Count == 0)
            {
				// Mark cleared
				saveData.IsCleared = true;
			}

			// Update tile icon
			TileIcon icon = GetComponent<TileIcon>();
			if (icon != null)
            {
				icon.UpdateMapIcon();
            }

			// Fire off the onPickup event
			ScriptsProperty scriptHaver = item.GetProperty<ScriptsProperty>();
			// The pickup script runs only after the item is gone from the list and the map icon is
			// refreshed.
			if (scriptHaver != null && !String.IsNullOrEmpty(scriptHaver.OnPickupScript))
            {
				Lua.Run(scriptHaver.OnPickupScript);
            }

			return item;
        }

		public void RollEnemyLoot(string[] enemyTemplates, int level, int lootBonus = 0)
        {
			var enemyLootGenerator = new LootGenerator();
			var lootParams = new LootParameters();
			lootParams.Level = level;
			lootParams.NumDropsRollBonus = lootBonus;

			// Starts a new list, dropping earlier items; one parameter object is reused for every
			// template, so only EnemyName changes between enemies.
			saveData.Items = new List<InventoryItem>();
			foreach(string templatePath in enemyTemplates)
            {
				string enemyName = Path.GetFileNameWithoutExtension(templatePath);
				if (enemyLootGenerator.LootTableExistsForName(enemyName))
                {
					// We have an existing loot table for this full name
					lootParams.EnemyName = enemyName;
				}
				else
                {
					// Fall back to the first word of the name
					var dashIndex = enemyName.IndexOf(' ');
					// For example, a template path ending in "Scrap Drone.asset" with no table
					// named "Scrap Drone" falls back to the table "Scrap".
					lootParams.EnemyName = dashIndex != -1 ? enemyName.Substring(0, dashIndex) : enemyName;
				}
				List<InventoryItem> drops = enemyLootGenerator.EnemyDrop(lootParams);
				if (drops != null)
				{
					saveData.Items.AddRange(drops);
				}
			}
		}

		public void RollLoot(int level, int lootBonus = 0)
        {
			var lootGenerator = new LootGenerator();
			var lootParams = new LootParameters();
			lootParams.Level = level;
			lootParams.NumDropsRollBonus = lootBonus;

			//Just in case we're very very unlucky
			for (int tries = 0; (saveData.Items == null || saveData.Items.Count == 0) && tries < 100; ++tries)
            {
				// The loop runs only while the list is null or empty, so existing items are kept;
				// after 100 empty results the list can still be empty.
				saveData.Items = lootGenerator.LootSpawn(GameManager.Instance.CurrentShip.Info.ShipParameters, lootParams);
			}
			// The flag is cleared even if every try came back empty.
			saveData.AutoGenerateLoot = false;
		}

		public void RollLootWithParameters(IEnumerable<LootSpawnParameters> parameters)
        {
			saveData.Items = new List<InventoryItem>();
			// Without a GameManager, entries with no level of their own roll at level 1.
			int stationLevel = GameManager.HasInstance ? GameManager.Instance.CurrentShipLevel : 1;
			
			foreach(LootSpawnParameters param in parameters)
            {
				// A level of zero or less means the station level, e.g. Level 0 on a level 4 ship
				// rolls at 4.
				int level = param.Level > 0 ? param.Level : stationLevel;
				if (param.RollEquipment)
                {
					InventoryItem item = DialogueHelpers.RollMod(level, param.EquipmentType, param.ModType, param.MinEquipmentModifiers, param.MinEquipmentLevel, param.MaxEquipmentLevel);
					if (item != null)
					{
						saveData.Items.Add(item);
					}
				}
				else
                {
					InventoryItem item = DialogueHelpers.RollItem(param.LootTableOrItem, level);
					if (item != null)
					{
						saveData.Items.Add(item);
					}
				}
            }
			saveData.AutoGenerateLoot = false;
		}

		public LootPanel ShowLootPanel(Action<InventoryItem> onItemTaken, Action onComplete, bool skipAnimation = false)
        {
			// Later calls return the existing panel without selecting items again, but the
			// tutorial event below fires on every call.
			if (_lootPanel == null)
            {
				var obj = Resources.Load<GameObject>("UI/LootPanel");
				_lootPanel = GameObject.Instantiate(obj).GetComponent<LootPanel>();
				_lootPanel.lootInventoryPanel.CheckInventorySpace = true;
				_lootPanel.transform.SetParent(UIManager.Instance.RoomCanvas.transform, false);
				_lootPanel.SelectItems(saveData.Items, onItemTaken, onComplete);
            }
			Events.Tutorial("07_Loot");

			return _lootPanel;
        }

		public void HideLootPanel()
        {
			if (_lootPanel != null)
            {
				// Clearing the field lets the next ShowLootPanel build a fresh panel from the
				// current items.
				GameObject.Destroy(_lootPanel.gameObject);
				_lootPanel = null;
            }
		}
	}
}
