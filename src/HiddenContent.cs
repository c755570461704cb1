using UnityEngine;
using PixelCrushers.DialogueSystem;

namespace Derelicts
{
	/// <summary>
	/// Stuff that can be passed through during stealth
	/// </summary>
	public class HiddenContent : TileContents
    {
		public HiddenContentData saveData;

		public override TileContentData SaveData { get => saveData; set => saveData = (HiddenContentData)value; }
		/// <summary>
		/// Set on room entry by EncounterTile, so once spotted it stays spotted in the saved data.
		/// </summary>
		public bool HasBeenSpotted { get => saveData.HasBeenSpotted; set => saveData.HasBeenSpotted = value; }
	}
}
