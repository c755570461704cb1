/*
 * Tops up enemy spawn points on the current map as game ticks pass. OnTick allows one check per
 * configured number of player turns, counts spawn tiles that hold no NPC, and asks
 * EnemySpawnGenerator for enough new spawns to reach the per-tile minimum, filtered by
 * IsTileValidForSpawn.
 */
using System.Diagnostics;
using System.Linq;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace Derelicts
{
	public class EnemyRespawner : MonoBehaviour
	{
		private int _previousCheckTime;

		
		[Conditional("UNITY_EDITOR")]
		private static void Log(string text)
		{
			Debug.Log(text);
		}

		private void Start()
		{
			Events.OnTick += OnTick;
		}

		private void OnTick(int time)
		{
			var shipParameters = GameManager.Instance.CurrentShip.Info.ShipParameters;
			if (shipParameters == null) return;
			// With an interval of 3 turns and 10 ticks per turn, a check runs at most once every
			// 30 ticks.
			if (time - _previousCheckTime < GameManager.Config.enemyRespawnCheckTurnInterval * GameManager.Config.ticksPerPlayerTurn)
			{
				return;
			}
			_previousCheckTime = time;
			
			var tiles = GameManager.Instance.MapView.Map.Tiles;
			var currentSpawnCount = tiles.Count(t => t.GetContentData<EnemySpawnData>() != null && t.GetContentData<TileNPCData>() == null);
			// A ratio of 0.05 over 200 tiles gives a minimum of 10; with 7 current spawns, 3 are
			// added.
			var minNumSpawns = Stats.RoundToInt(GameManager.Config.minEnemySpawnsPerTile * tiles.Count);
			if (currentSpawnCount < minNumSpawns)
			{
				SpawnNewEnemies(minNumSpawns - currentSpawnCount);
			}
		}

		private void SpawnNewEnemies(int numSpawns)
		{
			var spawnGenerator = new EnemySpawnGenerator(GameManager.Instance.MapView.Map, null);
			var spawnLocations = spawnGenerator.PlaceSpawns(GameManager.Instance.CurrentShip.Info.ShipParameters, numSpawns, null, IsTileValidForSpawn);
			foreach (var location in spawnLocations)
			{
				GameManager.Instance.MapView.CreateTileContents(location);
			}
		}

		private bool IsTileValidForSpawn(MapTile tile)
		{
			// Rejects tiles closer than 5 to the player by the map's Distance, tiles already
			// holding content, and scanned tiles unless the reveal-map debug setting is on.
			if (GameManager.Instance.MapView.Map.Distance(tile.Position, GameManager.Player.Position) < 5) return false;
			if (tile.HasContentData()) return false;
			if (tile.Coverage == TileCoverage.Scanned && !GameManager.Settings.GetBool("Debug/Reveal Map")) return false;
			return true;
		}
	}
}
