using System;
using UnityEngine;
using PixelCrushers.DialogueSystem;

namespace Derelicts
{
	/// <summary>
	/// Go back to the station
	/// </summary>
	public class LandingTile : TileContents
    {
		public LandingTileData saveData;

		private GameObject _returnButton;
		private DG.Tweening.Sequence _cimsButtonBlinker;

		public override TileContentData SaveData { get => saveData; set => saveData = (LandingTileData)value; }

		public override void OnEnterTile()
		{
			// Mark tile unlocked
			if (saveData.Unlocked == false)
			{
				saveData.Unlocked = true;
				DerelictsDialogueUI.Instance.ShowAlert(Localize.GetText("UI/LandingZoneUnlocked"), 3);
				AudioManager.PlayUISound("Level Up");
			}
		}

		public override void OnPrepareRoom()
		{
			// Prepare button
			if (string.IsNullOrEmpty(saveData.ReturnButtonPrefabPath))
			{
				return;
			}

			GameObject prefab = AssetPathAttribute.AssetPath.Load<GameObject>(saveData.ReturnButtonPrefabPath);
			_returnButton = UnityEngine.Object.Instantiate(prefab) as GameObject;
			_returnButton.transform.SetParent(UIManager.Instance.RoomCanvas.transform, false);
			// Placed first among its siblings so it draws behind the other room canvas UI.
			_returnButton.transform.SetAsFirstSibling();
		}

		public override void OnEnterRoom()
		{
			// Listen to button
			if (_returnButton != null)
            {
				// The listener is added on each entry, but the button is destroyed on exit, so
				// listeners never stack.
				_returnButton.GetComponent<UnityEngine.UI.Button>().onClick.AddListener(OnReturnButton);
			}
            if (UIManager.Instance.CIMSButton != null)
			{
				// Make back to station button blink at this point
				ButtonShiner shiner = UIManager.Instance.CIMSButton.GetComponent<ButtonShiner>();
				if (shiner != null)
				{
					shiner.SetBlinking(true);
				}
			}
			// This compares against the ship name key, not localized text.
			if (GameManager.Instance.CurrentShip.Info.ShipName == "ShipNames/Mothership")
			{
				RemoveMothershipLandingBarks();
			}
		}

		public override void OnExitRoom()
		{
			// Remove button
			if (_returnButton != null)
			{
				UnityEngine.Object.Destroy(_returnButton.gameObject);
				_returnButton = null;
			}

			// Turn off blinking
			if (UIManager.Instance.CIMSButton != null)
			{
				ButtonShiner shiner = UIManager.Instance.CIMSButton.GetComponent<ButtonShiner>();
				if (shiner != null)
				{
					shiner.SetBlinking(false);
				}
			}
		}

		private void OnReturnButton()
		{
			// Eat the event (e.g. single click travel)
			_returnButton.SetActive(false);
			AudioManager.PlayUISound("Transportation", true);
			GameManager.Instance.ReturnToStation();
		}

		/// <summary>
		/// The Mothership has a unique clause where we will remove most of the Barks from its landing zones.
		/// </summary>
		private void RemoveMothershipLandingBarks()
        {
			var maptiles = GameManager.Instance.MapView.Map.GetLandingTiles();
			foreach (var tile in maptiles)
            {
				// The current tile is skipped, so its own bark can still show while every other
				// landing tile's bark is marked as shown.
				if(tile != this.Tile)
                {
					var bark = tile.GetContentData<BarkTileTriggerData>();
					if (bark != null)
                    {
						bark.HasBeenShown = true;
                    }
                }
            }
		}
	}
}
