/*
 * Tests pathfinding and CSV parsing on their own, without booting the game: grids are built by
 * hand and tables are parsed from literal strings. Grid builds a width-by-height map column by
 * column and marks the listed coordinates Locked, which TileMapPathfinder treats as impassable.
 * The CSV tests read values back through CSVTable's typed getters, including under a culture that
 * writes decimals with a comma.
 */
using System.Collections.Generic;
using System.Linq;
using Derelicts;
using Xunit;

namespace Game.Tests
{
	public class MapAndTableTests
	{
		/// <summary>
		/// Worked example: Grid(3, 3, (1, 0), (1, 1)) leaves column x = 1 open only at y = 2, so a
		/// path from (0, 0) to (2, 0) has to detour through row 2, which the second Contains
		/// checks.
		/// </summary>
		static Map Grid(int width, int height, params (int x, int y)[] locked)
		{
			var tiles = new List<MapTile>();
			for (int x = 0; x < width; x++)
				for (int y = 0; y < height; y++)
				{
					var tile = new MapTile(new Vector2i(x, y));
					if (locked.Contains((x, y))) tile.SetStatusFlag(MapTile.StatusFlags.Locked, true);
					tiles.Add(tile);
				}
			return new Map { AllTiles = tiles };
		}

		[Fact]
		public void PathGoesAroundALockedTileAndFailsWhenWalledOff()
		{
			var map = Grid(3, 3, (1, 0), (1, 1));
			var finder = new TileMapPathfinder(map);
			var path = new List<MapTile>();

			Assert.True(finder.FindPath(map.GetTile(new Vector2i(0, 0)), map.GetTile(new Vector2i(2, 0)), path));
			Assert.DoesNotContain(path, t => t.HasStatus(MapTile.StatusFlags.Locked));
			Assert.Contains(path, t => t.Position.y == 2);

			// Locking (1, 2) as well closes the whole middle column, so no path exists.
			var walled = Grid(3, 3, (1, 0), (1, 1), (1, 2));
			Assert.False(new TileMapPathfinder(walled).FindPath(walled.GetTile(new Vector2i(0, 0)), walled.GetTile(new Vector2i(2, 0)), new List<MapTile>()));
		}

		[Fact]
		public void ASearchOverMoreThanAThousandTilesToAWalledOffGoalReportsNoPath()
		{
			// 38 columns of 40 open tiles lie before the wall, more than the pathfinder's 1000 nodes.
			var wall = Enumerable.Range(0, 40).Select(y => (38, y)).ToArray();
			var map = Grid(40, 40, wall);
			Assert.False(new TileMapPathfinder(map).FindPath(map.GetTile(new Vector2i(0, 0)), map.GetTile(new Vector2i(39, 0)), new List<MapTile>()));
		}

		[Fact]
		public void CsvTablesSkipCommentsKeepQuotedCommasAndAppendByName()
		{
			var tables = new Dictionary<string, CSVTable>();
			// One Parse call can hold several tables: a line with a single name opens a table, the
			// next line is its header, "#" rows are skipped, and the quoted "one, two" stays one
			// field. Rows go under the table's name, so the second call appends Junk to the
			// existing Loot table, which ends with 2 rows.
			CSVReader.Parse("Loot\nItem,Count,Note\n# a comment row\nCell,2-4,\"one, two\"\n,,\nOther\nA,B\n1,2\n", tables);
			CSVReader.Parse("Loot\nItem,Count,Note\nJunk,3,x\n", tables);

			var loot = tables["Loot"];
			Assert.Equal(2, loot.Count);
			Assert.Equal("one, two", loot[0]["Note"]);
			// "2-4" reads as the range 2 to 4, and GetRangedInt rolls a value within it.
			loot.GetIntRange(0, "Count", out int min, out int max);
			Assert.Equal((2, 4), (min, max));
			int rolled = loot.GetRangedInt(0, "Count");
			Assert.InRange(rolled, 2, 4);
			Assert.Equal(3, loot.GetInt(1, "Count"));
			Assert.Equal(2, tables["Other"].GetInt(0, "B"));
		}

		[Fact]
		public void CsvDecimalsReadTheSameUnderACommaDecimalCulture()
		{
			var culture = System.Globalization.CultureInfo.CurrentCulture;
			// de-DE writes decimals with a comma; the values here use a point and must still read
			// as 0.5 and 1.5 to 2.5. The finally block restores the culture so the change does not
			// reach later tests.
			System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
			try
			{
				var tables = new Dictionary<string, CSVTable>();
				CSVReader.Parse("Mods\nName,Multiplier,Range\nAccurate,0.5,1.5-2.5\n,,\n", tables);
				Assert.Equal(0.5f, tables["Mods"].GetFloat(0, "Multiplier"));
				Assert.InRange(tables["Mods"].GetRangedFloat(0, "Range"), 1.5f, 2.5f);
			}
			finally
			{
				System.Globalization.CultureInfo.CurrentCulture = culture;
			}
		}
	}
}
