/*
 * Shows a bark the first time its room is entered and marks that in its save data, so it is not
 * repeated; leaving the room moves on any bark still playing.
 */
namespace Derelicts
{
	public class BarkTileTrigger : TileContents
	{
		public BarkTileTriggerData saveData;

		BarkUITrigger _barkTrigger;

		public override TileContentData SaveData
		{
			get { return saveData; }
			set { saveData = (BarkTileTriggerData)value; }
		}

		public override void Initialize()
		{
			base.Initialize();
			var spawnedObject = LoadPrefab(saveData.BarkPrefabPath);
			if (spawnedObject != null)
			{
				_barkTrigger = spawnedObject.GetComponent<BarkUITrigger>();
			}
		}

		public override void OnEnterRoom()
		{
			if (!saveData.HasBeenShown)
			{
				_barkTrigger.Bark();
				// Set only after the bark starts, so entering the room again later stays silent.
				saveData.HasBeenShown = true;
			}
		}

		public override void OnExitRoom()
		{
			var barkUI = DerelictsDialogueUI.Instance.barkUI;
			if (barkUI.isPlaying)
			{
				barkUI.OnContinue();
			}
		}
	}
}
