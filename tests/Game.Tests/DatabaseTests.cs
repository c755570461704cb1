using System;
using System.IO;
using System.Linq;
using Derelicts;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
	// The database and its IDs are global, so these run alone.
	[CollectionDefinition("Database", DisableParallelization = true)]
	public class DatabaseCollection { }

	[Collection("Database")]
	public class DatabaseTests : IDisposable
	{
		static readonly string DataFolder = Path.Combine(AppContext.BaseDirectory, "Data", "Database");

		public DatabaseTests()
		{
			// The bundle "database" is the folder Data/Database/AssetBundles/database.
			Application.streamingAssetsPath = DataFolder;
			DatabaseManager.Load(true);
		}

		// The game's own database again: a game booted later loads it only when none is there.
		public void Dispose()
		{
			Application.streamingAssetsPath = null;
			DatabaseManager.Load(true);
		}

		[Fact]
		public void LoadFindsEntriesByIdAndByType()
		{
			CharacterClass scrapper = Database.Instance.GetEntry<CharacterClass>("Class_Scrapper");
			Assert.NotNull(scrapper);
			Assert.Equal("Scrapper", scrapper.Name);
			Assert.Equal(-1, scrapper.DLCRequired);
			Assert.Same(scrapper, Database.Instance.GetEntry<CharacterClass>(ID.GetID("Class_Scrapper")));

			// A card file holds one card under its type's folder; an item file one item.
			Card claw = Assert.Single(Database.Instance.GetEntries<Card>());
			Assert.Equal("Card_Claw", claw.DatabaseID.ToString());
			Assert.Equal(CardType.Weapon, claw.Type);
			Assert.True(claw.IsMelee);
			InventoryItem cell = Assert.Single(Database.Instance.GetEntries<InventoryItem>());
			Assert.Equal("Small Energy Cell", cell.DatabaseName);
			Assert.Equal(3, Database.Instance.GetEntries<EquipmentType>().Length);
		}

		[Fact]
		public void ReferencesResolveToLoadedEntries()
		{
			CharacterClass scrapper = Database.Instance.GetEntry<CharacterClass>("Class_Scrapper");
			Assert.Equal("Scrapper", scrapper.AbilityTree.Entry.Name);
			Assert.True(scrapper.EquipmentSlotTypes[1].Equals(EquipmentType.None));
			Assert.False(scrapper.EquipmentSlotTypes[0].Equals(EquipmentType.None));

			EquipmentType melee = Database.Instance.GetEntry<EquipmentType>("Equipment_Weapon_Melee");
			Assert.Equal("Weapon", ((EquipmentType)melee.ParentType).Name);

			// Class stats grow from level 1, tree skills likewise, through the tree reference.
			var stats = scrapper.GetStatsForLevel(3);
			Assert.Equal(24f, stats.Single(s => s.StatType == StatType.MaxHealth).Value);
			Assert.Equal(2f, stats.Single(s => s.StatType == StatType.Scavenging).Value);
		}

		[Fact]
		public void PostLoadRunsForEveryEntry()
		{
			ShipPiece corridor = Database.Instance.GetEntry<ShipPiece>("Piece_S_Corridor");
			ShipPiece dock = Database.Instance.GetEntry<ShipPiece>("Piece_S_Dock");
			Assert.Same(Database.Instance, corridor.Database);
			// No rotations given means all four; given ones are kept.
			Assert.Equal(ShipPiece.Direction.Right | ShipPiece.Direction.Down | ShipPiece.Direction.Left | ShipPiece.Direction.Up, corridor.AllowedRotations);
			Assert.Equal(ShipPiece.Direction.Up, dock.AllowedRotations);
		}

		[Fact]
		public void UnknownIdsAndWrongTypesFindNothing()
		{
			Assert.Null(Database.Instance.GetEntry<Card>("Card_Missing"));
			Assert.Null(Database.Instance.GetEntry<Card>("Class_Scrapper"));
			Assert.True(ID.GetID("Card_Missing") == ID.NoID);
			Assert.True(ID.IsNullOrNoID(ID.GetID(null)));
		}

		[Fact]
		public void LoadWithoutBundleLeavesDatabaseEmpty()
		{
			Application.streamingAssetsPath = Path.Combine(DataFolder, "Missing");
			DatabaseManager.Load(true);

			Assert.Empty(Database.Instance.GetEntries<DatabaseEntry>());
			Assert.Null(Database.Instance.GetEntry<CharacterClass>("Class_Scrapper"));
		}
	}
}
