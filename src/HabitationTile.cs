/*
 * Tile content that keeps a habitation name in its save data and uses that name, looked up in the
 * actors and quests text table, as its tooltip.
 */
namespace Derelicts
{
	public class HabitationTile : TileContents
	{
		public HabitationTileData saveData;

		public override TileContentData SaveData { get => saveData; set => saveData = (HabitationTileData)value; }

		public string LocalizedName
		{
			get
			{
				return Localize.GetText(saveData.HabitationName, Localize.TextTable.ActorsQuests);
			}
		}

		public override string GetTooltip()
		{
			return LocalizedName;
		}
	}
}
