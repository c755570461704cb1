using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Derelicts
{
	/// <summary>
	/// This class is responsible for adding loot spawns to free, reachable tiles of the ship's rooms.
	/// </summary>
	public class LootSpawnGenerator
	{
		private Map _map;
		private ShipGraph _graph;
		private Vector2 _landingNodeCenter;

		public LootSpawnGenerator(Map map, ShipGraph graph)
		{
			_map = map;
			_graph = graph;
		}

		/// <summary>
		/// Places the loot on free tiles. Dead ends are preferred for the first spawns,
		/// the rest go to randomly selected rooms.
		/// </summary>
		public void PlaceLoot(int numSpawns, int lootBonus = 0)
		{
			var nodes = new List<ShipGraphNode>(_graph.Nodes);
			_landingNodeCenter = _graph.StartNode.center;
			nodes.Remove(_graph.StartNode);
			// Ignore pirate mothership interior otherwise it's all badass
			nodes.RemoveAll(n => n.piece.Name.StartsWith("Mothership"));
			// Ascending edge count puts dead ends first, with ties broken by nearest to landing;
			// the first minDeadEnds spawns take nodes by index in this order.
			nodes.Sort(NodeSort);
			var path = new List<MapTile>();
			var pathfinder = new TileMapPathfinder(_map);
			var landing = _map.GetLandingTiles()[0];
			// Nodes are dropped when none of their tiles is both free of content and reachable
			// from landing.
			nodes.RemoveAll (n => 
				{
					return !n.piece.Tiles.Where (t => {
						var tile = _map.GetTile (t.Position);
						return tile.GetContentData<LootSpawnData> () == null &&
						tile.GetContentData<LandingTileData> () == null &&
						tile.GetContentData<EncounterTileData> () == null &&
						pathfinder.FindPath (landing, tile, path, PathFinderOptions.NoRestrictions);
					}).Any ();
				});
			// At most half the spawns are forced into nodes with two edges or fewer.
			int minDeadEnds = Mathf.Min(nodes.Count(n => n.edges.Count <= 2), numSpawns / 2);
			var deadEnds = nodes.GetRange(0, minDeadEnds);
			var availableTiles = new Dictionary<ShipGraphNode, List<Vector2i>>();
			for (int i = 0; i < numSpawns; i++)
			{
				foreach (var node in nodes)
				{
					// Don't place loot in edge tiles
					List<Vector2i> connectorPositions = node.GetAllConnectors();
					// Free tiles are recomputed every pass because each spawn takes a tile, and
					// emptied nodes are then removed from the random picks.
					availableTiles[node] = node.piece.Tiles.Where(t => {
						var tile = _map.GetTile(t.Position);
						return tile.GetContentData<LootSpawnData>() == null &&
						       tile.GetContentData<LandingTileData>() == null &&
						       tile.GetContentData<EncounterTileData>() == null &&
						       !connectorPositions.Contains(t.Position);
					}).Select(t => t.Position).ToList();
				}
				nodes.RemoveAll(n => availableTiles[n].Count == 0);
				if (nodes.Count == 0)
				{
					Debug.Log("No available nodes for loot placement???");
					return;
				}
				ShipGraphNode node1;
				if (i < minDeadEnds && availableTiles[deadEnds[i]].Count > 0)
				{
					node1 = deadEnds[i];
				}
				else
				{
					node1 = nodes[Random.Range(0, nodes.Count)];
				}
				List<Vector2i> available = availableTiles[node1];
				var pos = available[Random.Range(0, available.Count)];
				ShipContentGenerator.CreateLootSpawn(_map.GetTile(pos), null);
			}
		}

		private int NodeSort(ShipGraphNode n1, ShipGraphNode n2)
		{
			int edgeCompare = n1.edges.Count.CompareTo(n2.edges.Count);
			if (edgeCompare != 0)
			{
				return edgeCompare;
			}
			else
			{
				return (n1.center - _landingNodeCenter).magnitude.CompareTo(
					(n2.center - _landingNodeCenter).magnitude);
			}
		}
	}
}
