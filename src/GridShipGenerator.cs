using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using PixelCrushers.DialogueSystem;
using System;
using System.Linq;

namespace Derelicts
{
	/// <summary>
	/// Produces a randomized map layout for map generation.
	/// </summary>
	public class GridShipGenerator : MonoBehaviour
	{
		/// <summary>
		/// Parameters for the ship generator.
		/// </summary>
		public ShipParametersTemplate shipTemplate;
        public ShipParameters shipParameters;

        public bool editMode;

		/// <summary>
		/// The resulting tilemap.
		/// </summary>
		public List<MapTile> Tiles { get; private set; }

		/// <summary>
		/// The generated map.
		/// </summary>
		public Map Map { get { return _map; } }

		/// <summary>
		/// The pathfinding graph for the map.
		/// </summary>
		public ShipGraph Graph { get { return _graph; } }

		/// <summary>
		/// Saved ship information.
		/// </summary>
		public SavedShipInfo ShipInfo { get; set; }

		/// <summary>
		/// DLC required by the generated map.
		/// </summary>
		private HashSet<int> _dlcRequired = new HashSet<int>();

		/// <summary>
		/// The dialogue database. Fetches it from the DialogueManager instead of GameManager to
		/// avoid ordering problems between them.
		/// </summary>
		public static DialogueDatabase GetDialogueDatabase() { return DialogueManager.MasterDatabase; }

        public void Initialize()
		{
			if (!Database.HasInstance())
			{
				DatabaseManager.Load(false);
			}
			CSVReader.LoadTables(false);
			if (shipTemplate == null)
			{
				shipTemplate = ScriptableObject.CreateInstance<ShipParametersTemplate>();
			}
        }

		/// <summary>
		/// Generates a randomized map according to the parameters.
		/// </summary>
		/// <returns><c>true</c>, if the method was successful, <c>false</c> otherwise.</returns>
		public bool Generate(string pieceSet = "", bool step = false)
		{
			Debug.Log("Generate map: "+shipParameters.TemplateName+", level "+shipParameters.ShipLevel);
			ResetGenerator(pieceSet);
			if ((_pieces == null) || (_pieces.Length == 0))
			{
				Debug.LogError("Invalid piece prefix");
				return false;
			}

			// Generate the initial floorplan. Try a few times.
			if (step)
			{
				// Step mode only prepares the coroutine; the caller drives it through
				// StepGenerator, and DLC flags are not written to the save in this path.
				RestartGenerator();
				_generator = PlacePieces();
			}
			else
			{
				// Each pass is a full fresh attempt; up to 75 attempts, set in ResetGenerator,
				// before giving up.
				while ((_mapReady == false) && (_iterationsLeft > 0))
				{
					RestartGenerator();
					_generator = PlacePieces();
					// Runs the placement coroutine to completion in one go; each yield is one
					// placed piece, so this loop drains the whole attempt.
					while (_generator.MoveNext()) { }
					_iterationsLeft--;
				}
				if (_mapReady == false)
					{
					if (_iterationsLeft <= 0)
						Debug.Log("Ship generation failed");
					return false;
				}

				// Update game state
				if (GameManager.HasInstance)
				{
					foreach (int dlc in _dlcRequired)
					{
						GameManager.SaveManager.SetDLCRequired(dlc);
					}
				}
			}

			return true;
		}

		private void ResetGenerator(string pieceSet)
		{
			_graph = new ShipGraph();
			_placedPieces = new Dictionary<Vector2i, ShipPiece>();
			_unlockedTiles = new List<MapTile>();
			_pieces = GetPieceSet(pieceSet);
			// Lock names start at "Lock 1" for every new generation.
			_lockSerialId = 1;

			if (_map == null)
				_map = new Map();
			// Upper bound on whole-layout attempts before Generate reports failure.
			_iterationsLeft = 75;
			_mapReady = false;
		}

		private void RestartGenerator()
        {
			// The Map instance is reused across attempts, so it is cleared rather than replaced;
			// the collections made in ResetGenerator are cleared here too.
			_map.ClearMap();
			_dlcRequired.Clear();
			_graph.Clear();
			_placedPieces.Clear();
			_unlockedTiles.Clear();
			_lockSerialId = 1;
		}

		public bool StepGenerator()
        {
			// When the coroutine ends, the attempt counts as used. A failed attempt restarts while
			// attempts remain; otherwise true is returned even if the map is not ready, so callers
			// must check Map readiness separately.
			if (!_generator.MoveNext())
            {
				_iterationsLeft--;
				if ((_mapReady == false) && (_iterationsLeft > 0))
                {
					RestartGenerator();
					_generator = PlacePieces();
				}
				else
                {
					return true;
                }
			}
			// Returns false while pieces are still being placed, because _mapReady is only set at
			// the end of PlacePieces.
			return _mapReady;
		}

		public void StopGenerator()
        {
			// Forces the stepping loop to stop: with no attempts left and the ready flag set,
			// StepGenerator returns true.
			_iterationsLeft = 0;
			_mapReady = true;
        }

		public List<MapTile> GetCurrentlyUnlockedTiles()
        {
			return _unlockedTiles;
        }

		/// <summary>
		/// Converts a tile coordinate to its grid square. FloorToInt keeps negative coordinates in
		/// the right square: with PieceSize 8, tile x = -1 gives square -1, not 0.
		/// </summary>
		Vector2i GetSquarePosition(Vector2i tilePosition)
		{
			return new Vector2i(
				Mathf.FloorToInt((float)tilePosition.x / shipParameters.PieceSize),
				Mathf.FloorToInt((float)tilePosition.y / shipParameters.PieceSize));
		}

		ShipPiece[] GetPieceSet(string pieceSet)
		{
			var pieces = Database.Instance.GetEntries<ShipPiece>();
			if (!string.IsNullOrEmpty(pieceSet))
			{
				var prefix = pieceSet + "/";
				// Only pieces whose name starts with "set/" are kept; an empty or null set name
				// keeps every piece in the database.
				pieces = pieces.Where(p => p.Name.StartsWith(prefix)).ToArray();
			}
			return pieces;
		}

		ShipPiece GetNamedPiece(string pieceName)
		{
			// Returns null when no piece has exactly this name.
			return Database.Instance.GetEntries<ShipPiece>().Where(p => p.Name == pieceName).FirstOrDefault();
		}

		/// <summary>
		/// Creates a copy of default tags for a tile.
		/// Handles Tag|Tag|Tag syntax, choosing a random option.
		/// </summary>
		void CopyDefaultTags(string[] defaultTags, MapTile tile)
		{
			var tags = new List<string>();
			var sep = '|';
			foreach (var tag in defaultTags)
			{
				if (!tag.Contains(sep))
                {
					tags.Add(tag);
				}
				else
                {
					// A tag like "A|B|C" becomes one of A, B or C with equal chance; empty options
					// between separators are dropped.
					var options = tag.Split(new[] { sep }, StringSplitOptions.RemoveEmptyEntries);
					var selection = UnityEngine.Random.Range(0, options.Length);
					tags.Add(options[selection]);
				}
			}
			tile.Tags = tags.ToArray();
		}

		#region Generation steps

		IEnumerator PlacePieces()
		{
			// Add pieces on the grid positions.
			foreach (var piecePos in shipParameters.GridPositions)
			{
                // Randomly leave some squares empty
                if (UnityEngine.Random.Range(0, 100) >= shipParameters.EmptySquarePercentage)
                {
					var overriddenSingleton = false;
                    var basePiece = (ShipPiece)null;
                    foreach (var overrideSquare in shipParameters.GridOverrides)
                    {
						if (overrideSquare.Position == piecePos)
                        {
                            // A set name with a slash names one exact piece. It is always used and
                            // is never flipped or rotated, so its layout matches the design.
                            if (overrideSquare.PieceSet.Contains('/'))
                            {
								basePiece = GetNamedPiece(overrideSquare.PieceSet);
								overriddenSingleton = true;
                            }
                            else if (UnityEngine.Random.Range(0, 100) < shipParameters.GridOverridePercentage)
                            {
								var oSquares = GetPieceSet(overrideSquare.PieceSet);
								basePiece = oSquares[UnityEngine.Random.Range(0, oSquares.Length)];
							}
						}
                    }

					if (basePiece == null)
                    {
                        // Select a piece set for this piece position
                        basePiece = _pieces[UnityEngine.Random.Range(0, _pieces.Length)];
                    }

                    // Copy piece information
                    var piece = new ShipPiece();
                    piece.Name = basePiece.Name;
                    // Tiles are cloned into a fresh array so that flipping, rotating and
                    // repositioning never change the database piece.
                    piece.Tiles = basePiece.Tiles.ToArray();
					var pieceTiles = new ShipPiece.Tile[shipParameters.PieceSize, shipParameters.PieceSize];
					foreach (var tile in piece.Tiles)
					{
						pieceTiles[tile.Position.x, tile.Position.y] = tile.Clone();
					}

					// Flips and rotation give up to eight orientations of each piece from one
					// authored layout.
					if (overriddenSingleton == false)
					{
						// Flip the piece randomly
						FlipPiece(ref pieceTiles, UnityEngine.Random.value < 0.5f, UnityEngine.Random.value < 0.5f);

						// Rotate randomly
						RotatePiece(ref pieceTiles, UnityEngine.Random.Range(0, 4));
					}

					// Convert tiles in the pieces to contain the map position
					var tilePosDelta = new Vector2i(piecePos.x * shipParameters.PieceSize, piecePos.y * shipParameters.PieceSize);
					// Tiles are local 0..PieceSize-1 up to here. Adding the square offset gives
					// map coordinates, e.g. square (2,1) with PieceSize 8 puts local (3,5) at
					// (19,13).
					for (var dx = 0; dx < shipParameters.PieceSize; dx++)
					{
						for (var dy = 0; dy < shipParameters.PieceSize; dy++)
						{
							if (pieceTiles[dx, dy] != null)
							{
								pieceTiles[dx, dy].Position = new Vector2i(dx + tilePosDelta.x, dy + tilePosDelta.y);
							}
						}
					}

					// Add the tiles to the map
					// Store only the existing tiles in the piece
					var pieceTileList = new List<ShipPiece.Tile>();
					foreach (var tile in pieceTiles)
					{
						if (tile != null)
						{
							var newTile = new MapTile();
							// If there are no specific tags, copy the defaults
							newTile.Tags = tile.Tags;
							if ((newTile.Tags == null) || (newTile.Tags.Length == 0))
							{
								if (shipParameters.DefaultTags != null)
									CopyDefaultTags(shipParameters.DefaultTags, newTile);
							}

							// UpdateGraph and RemoveUnreachableTiles find a tile's owner through
							// this link.
							newTile.ConnectedPieces.Add(piece); // so that we know which node a tile belongs to
							_map.SetTile(tile.Position, newTile);

							pieceTileList.Add(tile);
						}
					}
					// The stored piece keeps only occupied cells, now in map coordinates; later
					// steps rely on piece.Tiles holding map positions.
					piece.Tiles = pieceTileList.ToArray();

					// Save the piece
					_placedPieces.Add(piecePos, piece);

					// Update the graph with the new node and its edges
					UpdateGraph(tilePosDelta, piece);

					yield return true;
				}
			}

			// A layout using a third of the grid or less is rejected, e.g. 12 or fewer squares on
			// a 36-square grid, and the attempt is retried.
			if (_placedPieces.Count > shipParameters.GridPositions.Length / 3)
			{
				// Verify that the result is successfully connected.
				if (CheckConnectivity(_graph.Nodes[0], new HashSet<ShipGraphNode>()))
				{
					// Find a start and an end node for game travel
					_mapReady = FindStartEndNodes();
				}
			}

			if (_mapReady)
			{
				// Remove any tiles that can't be reached from the starting landing zone.
				RemoveUnreachableTiles();

				// Cache the tile list
				Tiles = _map.Tiles;

				// Reverify connectivity after removing unreachable tiles
				if (!CheckConnectivity(_graph.Nodes[0], new HashSet<ShipGraphNode>()))
				{
					_mapReady = false;
					yield break;
				}

				// Movable ids restart at 1 for each generated map.
				_map.MovableIdSerial = 1;

				// Create enemy spawn zones. If the ship is haunted, reduce the number of
				// spawned enemies.
				var numEnemies = Stats.RoundToInt(_graph.Nodes.Length * shipParameters.EnemySpawnDensity);
				if ((shipParameters.ShipConditions != null) && shipParameters.ShipConditions.Contains("GhostShip"))
                {
					// Ghost ships keep 60% of the enemies, e.g. 10 becomes 6.
					numEnemies = Stats.RoundToInt(numEnemies * 0.6f);
				}

				// Hazards go in before enemies and loot, so the later content is placed on tiles
				// that already carry hazard flags.
				AddHazards();
                var encounterGen = new EnemySpawnGenerator(_map, _graph);
				encounterGen.PlaceSpawns(shipParameters, numEnemies, null, null, _dlcRequired);

				// Create loot spawn zones
				var numLoot = Mathf.RoundToInt(_graph.Nodes.Length * shipParameters.LootSpawnDensity);
				var lootBonus = 0;
				if (GameManager.HasInstance)
                {
					lootBonus = (int)GameManager.State.Characters.Sum(c => Skills.ScavengingLootBonus(c.Stats.GetValue(StatType.Scavenging)));
				}
				var lootGen = new LootSpawnGenerator(_map, _graph);
				lootGen.PlaceLoot(numLoot, lootBonus);

				// Tourist trap ships get power generators
				if (shipParameters.ShipConditions != null && shipParameters.ShipConditions.Contains("TouristTrap"))
				{
					AddTouristTrapGenerators();
				}

				// Place debris
				var numDebris = Mathf.RoundToInt(_graph.Nodes.Length * (shipParameters.DebrisSpawnDensity + shipParameters.DebrisShipLevelIncrease * (shipParameters.ShipLevel - 1)));
				PlaceDebris(numDebris);

				// Habitation generation
				var config = GameManager.Config;

				if (shipParameters.TemplateName != "Mothership")
				{
					// Habitations need DLC 0. Without a GameManager, as in editor tools, they are
					// always allowed.
					if (!GameManager.HasInstance || GameManager.SaveManager.DLC.IsDLCInstalled(0))
					{
						var numHab = UnityEngine.Random.Range(config.minHabitationsPerShip, config.maxHabitationsPerShip + 1);
						if (numHab > 0)
						{
							// DLC 0 is only marked as required when at least one habitation is
							// attempted.
							_dlcRequired.Add(0);
							if (!new HabitationGenerator(shipParameters, _map, _graph, GetComponent<QuestContentGenerator>()).PlaceHabitations(numHab))
							{
								_mapReady = false;
								yield break;
							}
						}
					}
				}

				// Quest generation
				_unlockedTiles.AddRange(_map.Tiles);
				var questGen = GetComponent<QuestContentGenerator>();
				if (!questGen.PlaceQuests(_map, _graph, ShipInfo, shipParameters))
				{
					_mapReady = false;
					yield break;
				}
				// Random NPCs come after quests so they take tiles the quests left empty.
				PlaceRandomNPCs(questGen);

				// Trap generation.
				AddTraps();

				// Lock connected component
				if (!LockSections())
				{
					_mapReady = false;
					yield break;
				}

				// Loot crate and console generation
				AddGenericConsoles();
			}
			yield break;
		}

		static readonly string[] bossConsoleNames = { "Toran", "Dolian", "Fushoo", "Epatre", "Lalegin" };

		void AddTouristTrapGenerators()
		{
			// About one generator for every five pieces, e.g. 13 pieces gives 3 (13/5 = 2.6,
			// rounded).
			var numGenerators = Mathf.RoundToInt(_graph.Nodes.Length / 5f);
			var candidates = Tiles.Where(t => !t.HasContentData() && t.HasTag("nospawn") == false).ToList();
			for (var n = 0; n < numGenerators; n++)
			{
				if (candidates.Count == 0)
					break;

				var tile = candidates[UnityEngine.Random.Range(0, candidates.Count)];
				// Create a tile for the generator.
				var powerGenData = new PowerGeneratorData()
				{
					Range = 3
				};

				var minimapData = new TileIconData()
				{
					MapIconType = MapIconType.PowerGenerator,
					UnexploredIconType = MapIconType.PowerGenerator
				};

				tile.ContentTitle = "Power Generator";
				tile.AddContentData(powerGenData);
				tile.AddContentData(minimapData);

				// Remove tiles within the range of the placed generator
				candidates.RemoveAll(t => Map.Distance(tile.Position, t.Position) < 5);
			}
		}

		/// <summary>
		/// Depth-first search that fills visited. It is true only when every node in the graph was
		/// reached from startNode. Recursion depth grows with the node count.
		/// </summary>
		bool CheckConnectivity(ShipGraphNode startNode, HashSet<ShipGraphNode> visited)
		{
			visited.Add(startNode);
			foreach (var neighbor in startNode.edges)
			{
				if (visited.Contains(neighbor.node) == false)
				{
					CheckConnectivity(neighbor.node, visited);
				}
			}

			return visited.Count == _graph.Nodes.Length;
		}

		bool FindStartEndNodes()
		{
			// The mothership has special landing zones, no need for generation.
            if (shipParameters.TemplateName == "Mothership")
            {
                PlaceMothershipLandingZones();
                return true;
            }

			// Find a terminal node, i.e. a piece with least connections. If there are multiple choices
			// of terminal nodes, choose at random.
			var allMinimalNodes = _graph.Nodes
				.GroupBy(n => n.edges.Count * 1000 + n.edges.Sum(e => e.insideConnectors.Count))
				.OrderBy(g => g.Key)
				.First().ToArray();
			_graph.EndNode = allMinimalNodes[UnityEngine.Random.Range(0, allMinimalNodes.Length)];

			// Begin at a node far from the end node. Find the maximum shortest path and then select a
            // random node from candidates.
            var allFarthestNodes = _graph.Nodes
				.GroupBy(n => _graph.ShortestPath(n, _graph.EndNode, true).Count - n.edges.Count)
				.OrderByDescending(g => g.Key)
				.First().ToArray();
			var start = allFarthestNodes[UnityEngine.Random.Range(0, allFarthestNodes.Length)];

			_graph.StartNode = start;

			// Place the landing zone on a random tile of the piece.
			var fullList = start.piece.Tiles;
			var landingSpot = fullList[UnityEngine.Random.Range(0, fullList.Length)];
			var landingTile = _map.GetTile(landingSpot.Position);
			// Old tags are cleared so the landing tile carries only the landing tag, or planetary
			// defaults on PlanetaryGrid.
			landingTile.Tags = null;
            if (shipParameters.PieceSet != "PlanetaryGrid")
				landingTile.AddTag("landing");
			else
				CopyDefaultTags(shipParameters.DefaultTags, landingTile);

			// Verify it is reachable from the end node.
			var pathfinder = new TileMapPathfinder(_map);
			var testPath = new List<MapTile>();
			var isReachable = false;
			// One tile of the end piece with a path to the landing is enough to accept this
			// layout.
			foreach (var end in _graph.EndNode.piece.Tiles)
			{
				var endTile = _map.GetTile(end.Position);
				if (pathfinder.FindPath(endTile, landingTile, testPath, PathFinderOptions.NoRestrictions))
				{
					isReachable = true;
					break;
				}
			}

			if (!isReachable)
				return false;

			// Add landing tile contents. This will cause it to generate one landing spot on the tile.
			ShipContentGenerator.CreateLanding(landingTile, true);

			// We have a landing in this tile
			_map.LandingTiles.Add(landingTile);

			// Add extra landings, if requested
			CreateAdditionalLandings();

			return true;
		}

		void CreateAdditionalLandings()
		{
			if (shipParameters.AdditionalLandingTiles == 0)
				return;

			// Relies on FindStartEndNodes having added the main landing first.
			var firstLanding = _map.LandingTiles[0];

			// Find the longest path from the main start node to all other nodes. Assign landings wherever.
			var longestPath = new List<ShipGraphNode>();
			foreach (var node in _graph.Nodes)
			{
				if (node == _graph.StartNode)
					continue;
				var path = _graph.ShortestPath(_graph.StartNode, node, true);
				if (path.Count > longestPath.Count)
					longestPath = path;
			}

			// Attempt to spread landing zones out
			var eqSep = Mathf.Max(1, Mathf.FloorToInt(longestPath.Count / (shipParameters.AdditionalLandingTiles + 1)));
			for (var i = 0; i < shipParameters.AdditionalLandingTiles; i++)
            {
				// If the path is shorter than AdditionalLandingTiles + 1, eqSep is 1 and the
				// index stops at the first node of the path.
				var node = longestPath[Mathf.Max(0, longestPath.Count - (i + 1) * eqSep)];
				var landingTile = PickLandingTile(node, firstLanding);

				// Without a free reachable tile near the chosen node, that extra landing is
				// skipped.
				if (landingTile != null)
				{
					// Place a landing marker
					landingTile.Tags = null;
					landingTile.AddTag("landing");
					ShipContentGenerator.CreateLanding(landingTile, false);
					_map.LandingTiles.Add(landingTile);
				}
			}
		}

		MapTile PickLandingTile(ShipGraphNode startNode, MapTile firstLanding)
        {
			// Check the node and its immediate neighbors. Look for an empty reachable tile. Return null if there are no empty spots.
			var allsearch = new List<ShipGraphNode>();
			allsearch.Add(startNode);
			allsearch.AddRange(startNode.edges.Select(e => e.node));
			var pathfinder = new TileMapPathfinder(_map);
			var testPath = new List<MapTile>();
			foreach (var node in allsearch)
            {
				var allEmpty = node.piece.Tiles.Where(t =>
				{
					var mapTile = _map.GetTile(t.Position);
					return (mapTile.ContentData == null || (mapTile.ContentData.Length == 0)) &&
					pathfinder.FindPath(firstLanding, mapTile, testPath, PathFinderOptions.NoRestrictions);
				}).ToArray();
				if (allEmpty.Length > 0)
					return _map.GetTile(allEmpty[UnityEngine.Random.Range(0, allEmpty.Length)].Position);
			}
			return null;
		}

		Vector2i[] GetTilePositions(ShipGraphNode node)
        {
			// Node centre minus half a piece gives the square's corner, e.g. centre (20,12) with
			// PieceSize 8 gives (16,8).
			var basePos = new Vector2i((int)(node.center.x - shipParameters.PieceSize / 2f), (int)(node.center.y - shipParameters.PieceSize / 2f));
			return node.piece.Tiles.Select(t => basePos + t.Position).ToArray();
        }

		void FlipPiece(ref ShipPiece.Tile[,] piece, bool horizontal, bool vertical)
		{
			var pieceCopy = new ShipPiece.Tile[shipParameters.PieceSize, shipParameters.PieceSize];
			for (var dx = 0; dx < shipParameters.PieceSize; dx++)
			{
				for (var dy = 0; dy < shipParameters.PieceSize; dy++)
				{
					var tdx = horizontal ? (shipParameters.PieceSize - dx - 1) : dx;
					var tdy = vertical ? (shipParameters.PieceSize - dy - 1) : dy;

					pieceCopy[tdx, tdy] = piece[dx, dy];
				}
			}

			// The temporary copy keeps the transform from overwriting cells it still has to read.
			Array.Copy(pieceCopy, piece, shipParameters.PieceSize * shipParameters.PieceSize);
		}

		void RotatePiece(ref ShipPiece.Tile[,] piece, int rotation)
		{
			var pieceCopy = new ShipPiece.Tile[shipParameters.PieceSize, shipParameters.PieceSize];
			for (var nr = 0; nr < rotation; nr++)
			{
				for (var dx = 0; dx < shipParameters.PieceSize; dx++)
				{
					for (var dy = 0; dy < shipParameters.PieceSize; dy++)
					{
						// Each pass turns the piece a quarter turn; rotation 0 leaves it
						// unchanged.
						pieceCopy[dx, dy] = piece[shipParameters.PieceSize - dy - 1, dx];
					}
				}
				// Copying back after each pass lets the next quarter turn build on the last one.
				Array.Copy(pieceCopy, piece, shipParameters.PieceSize * shipParameters.PieceSize);
			}
		}

		void UpdateGraph(Vector2i basePos, ShipPiece piece)
		{
			// Create a piece node
			_graph.AddNode(piece).center = basePos.ToVector2() + new Vector2(shipParameters.PieceSize / 2f, shipParameters.PieceSize / 2f);

			// Update edges. Add edges to neighboring pieces.
			// Look for exact matches between tile positions. This detects tiles with
			// doorless connections.
			for (var dx = 0; dx < shipParameters.PieceSize; dx++)
			{
				var n1 = new Vector2i(basePos.x + dx, basePos.y);
				var n2 = new Vector2i(basePos.x + dx, basePos.y - 1);
				// Checks the piece's bottom row against the row below; every touching tile pair
				// becomes a pair of directed edges. The neighbour must already be placed, and
				// checking both sides catches every shared border exactly once.
				if ((_map.GetTile(basePos.x + dx, basePos.y) != null) && (_map.GetTile(n2) != null))
				{
					var neighPiece = _placedPieces[GetSquarePosition(n2)];
					_graph.AddEdge(piece, neighPiece, n1);
					_graph.AddEdge(neighPiece, piece, n2);
				}
				n1 = new Vector2i(basePos.x + dx, basePos.y + shipParameters.PieceSize - 1);
				n2 = new Vector2i(basePos.x + dx, basePos.y + shipParameters.PieceSize);
				if ((_map.GetTile(basePos.x + dx, basePos.y + shipParameters.PieceSize - 1) != null) && (_map.GetTile(n2) != null))
				{
					var neighPiece = _placedPieces[GetSquarePosition(n2)];
					_graph.AddEdge(piece, neighPiece, n1);
					_graph.AddEdge(neighPiece, piece, n2);
				}
			}
			// Vertical
			for (var dy = 0; dy < shipParameters.PieceSize; dy++)
			{
				var n1 = new Vector2i(basePos.x, basePos.y + dy);
				var n2 = new Vector2i(basePos.x - 1, basePos.y + dy);
				if ((_map.GetTile(basePos.x, basePos.y + dy) != null) && (_map.GetTile(n2) != null))
				{
					var neighPiece = _placedPieces[GetSquarePosition(n2)];
					_graph.AddEdge(piece, neighPiece, n1);
					_graph.AddEdge(neighPiece, piece, n2);
				}
				n1 = new Vector2i(basePos.x + shipParameters.PieceSize - 1, basePos.y + dy);
				n2 = new Vector2i(basePos.x + shipParameters.PieceSize, basePos.y + dy);
				if ((_map.GetTile(basePos.x + shipParameters.PieceSize - 1, basePos.y + dy) != null) && (_map.GetTile(n2) != null))
				{
					var neighPiece = _placedPieces[GetSquarePosition(n2)];
					_graph.AddEdge(piece, neighPiece, n1);
					_graph.AddEdge(neighPiece, piece, n2);
				}
			}
		}

		/// <summary>
		/// Place RandomNPCs/ conversations at the map. These can be unique encounters or just
		/// chatter.
		/// </summary>
		/// <param name="questGen"></param>
		void PlaceRandomNPCs(QuestContentGenerator questGen)
        {
			// Unique encounters only happen 75% of the time
			if (UnityEngine.Random.value > 0.75f)
            {
				return;
            }

			// Collect candidates
			var dialogueDatabase = GetDialogueDatabase();
			var candidates = new List<Conversation>();
			foreach (var conversation in dialogueDatabase.conversations)
            {
				// A unique NPC leaves the pool once generated in this save. A conversation
				// matching both tests is added twice, which doubles its odds.
				if (conversation.Title.StartsWith("RandomNPCs/"))
                {
					if (!GameManager.HasInstance || !GameManager.State.GeneratedUniqueNPCs.Contains(conversation.Title))
						candidates.Add(conversation);
                }
				if (conversation.LookupBool("RandomEncounter"))
				{
					candidates.Add(conversation);
				}
			}
			if (candidates.Count == 0)
            {
				return;
            }

			var chosenEncounter = candidates[UnityEngine.Random.Range(0, candidates.Count)];

			// Pick a random map tile that is more than 3 tiles from the entrance and doesn't have
			// contents.
			var pathfinder = new TileMapPathfinder(_map);
			var testPath = new List<MapTile>();
			var entryPoint = _map.GetLandingTiles()[0];
			MapTile encounterTile = null;
			// Tiles with content are rejected, as are tiles with a path to the entry shorter than
			// 4 steps. Unreachable tiles are accepted. This loops forever if every tile has
			// content or sits near the landing.
			while (encounterTile == null)
            {
				encounterTile = Tiles[UnityEngine.Random.Range(0, Tiles.Count)];
				if ((encounterTile.ContentData != null) && (encounterTile.ContentData.Length > 0))
				{
					encounterTile = null;
					continue;
				}
				if (pathfinder.FindPath(encounterTile, entryPoint, testPath, PathFinderOptions.NoRestrictions))
				{
					if (testPath.Count < 4)
                    {
						encounterTile = null;
						continue;
                    }
				}
			}

			// Create an encounter tile
			var encounterData = new EncounterTileData
			{
				ConversationTitle = chosenEncounter.Title
			};

			var minimapData = new TileIconData
			{
				MapIconType = MapIconType.Friendly,
				UnexploredIconType = MapIconType.Unknown
			};

			// Figure out what type of NPC this is from. Each NPC can have an optional field
			// 'TileNPC' that is the type of character to instantiate at the map.
			var chosenConversation = dialogueDatabase.GetConversation(encounterData.ConversationTitle);
			var isTileOverridden = false;
			var templateName = (string)null;
			if (chosenConversation != null)
            {
				var overriddenName = chosenConversation.LookupValue("TileNPC");
				if (!string.IsNullOrEmpty(overriddenName))
				{
					isTileOverridden = true;
					// A TileNPC of "none" or "None" means no NPC unit, and the generic fallback
					// below is also skipped.
					if (overriddenName != "none" && overriddenName != "None")
						templateName = Path.Combine("UnitTemplates", overriddenName);
				}
			}

			// If its not overridden, search for a tile whose name is the same as the conversation title
			var baseName = Path.GetFileNameWithoutExtension(encounterData.ConversationTitle);
			if (!isTileOverridden)
            {
				templateName = Path.Combine("UnitTemplates/NPCs", baseName);
			}
			// Verify that the character tile exists.
			var tile = Resources.Load<UnitTemplate>(templateName);
			// A missing template with an override leaves npcData null; the tile then gets no NPC
			// unit.
			TileNPCData npcData = null;
			if (tile != null)
			{
				npcData = new TileNPCData
				{
					UnitTemplatePaths = new string[] { string.Format("Assets/Resources/{0}.prefab", templateName) }
				};
			}
			else if (!isTileOverridden)
			{
				// Fall back to the generic NPC only if the NPC tile isn't overridden. Some events
				// are not displaced by hostile NPCs (like jump gate tear) and should show a sprite.
				npcData = new TileNPCData
				{
					UnitTemplatePaths = new string[] { "Assets/Resources/UnitTemplates/NPCs/Generic NPC.prefab" }
				};
			}

			// The prefix is stripped, so ContentTitle is the short name; it also keys the
			// NPCRecipes lookup below.
			if (chosenEncounter.Title.StartsWith("RandomNPCs/"))
				encounterTile.ContentTitle = chosenEncounter.Title.Substring("RandomNPCs/".Length);
			else if (chosenEncounter.Title.StartsWith("RandomEncounters/"))
				encounterTile.ContentTitle = chosenEncounter.Title.Substring("RandomEncounters/".Length);
			else
				encounterTile.ContentTitle = chosenEncounter.Title;

			encounterTile.AddContentData(encounterData);
            if (npcData != null)
				encounterTile.AddContentData(npcData);
			encounterTile.AddContentData(minimapData);

			// Enemies should spawn with different enemies if you get ambushed
			var enemyTile = Resources.Load<UnitTemplate>(Path.Combine("UnitTemplates/Enemies", baseName));
			if (enemyTile != null)
            {
				var enemyData = new EnemySpawnData
				{
					UnitTemplatePaths = new string[] { string.Format("Assets/Resources/UnitTemplates/Enemies/{0}.prefab", baseName) }
				};
				encounterTile.AddContentData(enemyData);
			}

			// If there is a quest associated, generate it
			var questBase = encounterTile.ContentTitle;
			var questRecipe = Resources.Load<TextAsset>(Path.Combine("NPCRecipes", questBase));
			if (questRecipe != null)
            {
				if (!questGen.GenerateContent(_map, _graph, shipParameters, null, questRecipe))
                {
					Debug.LogError("Error in NPC recipe "+questBase);
                }
				else
                {
					Debug.Log("Generated NPC recipe " + questBase);
                }
			}

			// Don't generate a unique NPC again.
			if (GameManager.HasInstance)
            {
				GameManager.State.GeneratedUniqueNPCs.Add(chosenEncounter.Title);
			}
		}

		/// <summary>
		/// Add hazardous zones to the tilemap, such as fire or Pyro-green crystals.
		/// </summary>
		/// <remarks>The hazardous zones don't cover contents and landing tiles.</remarks>
		void AddHazards()
		{
			if ((shipParameters.HazardZones == null) || (shipParameters.HazardZones.Length == 0))
				return;

			var numZones = UnityEngine.Random.Range(shipParameters.MinHazardZones, shipParameters.MaxHazardZones + 1);
			// Candidate starts are worked out once, so a later zone may start on a tile an earlier
			// zone already covered.
			var totalPossibleHazardTiles = _map.Tiles.Where(t => (t.GetContentData<LandingTileData>() == null) && !t.HasRoomCondition() && !t.HasTag("nospawn")).ToArray();
			for (var i = 0; i < numZones; i++)
			{
				var selection = PickHazardZone();
				if (selection != null)
				{
					// Pick a random tile where to start spreading the hazard
					var startTile = totalPossibleHazardTiles[UnityEngine.Random.Range(0, totalPossibleHazardTiles.Length)];

					var spreadTiles = GetSpreadTiles(_map, startTile,
						selection.MinZoneSize, selection.MaxZoneSize, false,
						t => (t.HasRoomCondition() == false) && !t.HasTag("nospawn") && (t.GetContentData<LandingTileData>() == null));

					foreach (var t in spreadTiles)
					{
                        // Protect Sandwrecks and Iceboxes from storms
                        if ((((t.Tags.Contains("desertwreck") || t.Tags.Contains("icewreck")) &&
                            (selection.TileType ==   MapTile.StatusFlags.Blizzard
                                                  || selection.TileType == MapTile.StatusFlags.Sandstorm
                                                  || selection.TileType == MapTile.StatusFlags.StarBurn))))
                            continue;
						t.SetStatusFlag(selection.TileType, true);
					}
				}
			}
		}

		public static List<MapTile> GetSpreadTiles(Map map, MapTile start, int minSize, int maxSize, bool ignoreDiagonals, Func<MapTile, bool> spreadTest)
		{
			// The size counts tiles beyond the start, so the zone holds 1 + size tiles, capped at
			// 100 growth steps.
			var totalZoneSize = UnityEngine.Random.Range(minSize, maxSize + 1);

			// Pick neighbors which pass the test. Read casually as 'zoneTiles = [start]; spreadTiles = neigh(start)'
			var zoneTiles = new List<MapTile>();
			zoneTiles.Add(start);
			var spreadTiles = new List<MapTile>();
			if (ignoreDiagonals)
				spreadTiles.AddRange(map.GetNeighborsNonDiagonal(start, spreadTest));
			else
				spreadTiles.AddRange(map.GetNeighbors(start, spreadTest));

			// Pick one tile that minimizes spatial spread, preferring non-diagonal coverage
			var iterCount = 0;
			while (spreadTiles.Count > 0 && totalZoneSize > 0 && iterCount++ < 100)
            {
				var spreadWeights = new Dictionary<MapTile, int>();
				foreach (var tile in spreadTiles)
				{
					var neigh = ignoreDiagonals ? map.GetNeighborsNonDiagonal(tile.Position) : map.GetNeighbors(tile.Position);
					// Counts how many neighbours are already in the zone. The highest counts are
					// picked first, keeping the zone compact rather than stringy.
					spreadWeights[tile] = neigh.Sum(t => zoneTiles.Contains(t) ? 1 : 0);
				}
				var minSpread = spreadWeights.Select(t => t.Key).GroupBy(t => spreadWeights[t])
					.OrderByDescending(g => g.Key)
					.First().ToArray();

				var pick = minSpread[UnityEngine.Random.Range(0, minSpread.Length)];
				zoneTiles.Add(pick);
				--totalZoneSize;
				spreadTiles.Remove(pick);

				if (ignoreDiagonals)
					spreadTiles.AddRange(map.GetNeighborsNonDiagonal(pick, t => spreadTest(t) && !zoneTiles.Contains(t) && !spreadTiles.Contains(t)));
				else
					spreadTiles.AddRange(map.GetNeighbors(pick, t => spreadTest(t) && !zoneTiles.Contains(t) && !spreadTiles.Contains(t)));

				// Remove the starter element
				spreadTiles.Remove(start);
			}

			return zoneTiles;
		}

		ShipParameters.HazardZone PickHazardZone()
		{
			if (shipParameters.HazardZones.Length == 0)
				return null;

			// Pick a random zone according to weights and difficulty
			var totalWeight = 0;
			foreach (var zone in shipParameters.HazardZones)
			{
				if (zone != null)
					totalWeight += zone.Weight;
			}
			if (totalWeight <= 0)
				return null;

			// The roll is 1..totalWeight. Weights are subtracted in order until it reaches 0 or
			// below, e.g. weights 3,1 and roll 4 pick the second zone. Null zones are skipped.
			var selection = UnityEngine.Random.Range(0, totalWeight) + 1;
			var selectedHazard = -1;
			do
			{
				selectedHazard++;
				if (shipParameters.HazardZones[selectedHazard] != null)
					selection -= shipParameters.HazardZones[selectedHazard].Weight;
			} while ((selection > 0) && (selectedHazard < shipParameters.HazardZones.Length));

			if (selectedHazard >= shipParameters.HazardZones.Length)
				return null;

			return shipParameters.HazardZones[selectedHazard];
		}

		void PlaceDebris(int numDebris)
		{
			// Candidates are worked out once, so debris spread from different starts may overlap
			// the same tiles.
			var candidateTiles = _map.Tiles.Where(t => !this.Map.LandingTiles.Contains(t) && t.HasTag("nospawn") == false && !t.HasContentData()).ToArray();
			for (var i = 0; i < numDebris; i++)
			{
				// Pick a random tile where to start spreading the debris
				var startTile = candidateTiles[UnityEngine.Random.Range(0, candidateTiles.Length)];

				var spreadTiles = GetSpreadTiles(_map, startTile, 1, 4, false,
					t => !this.Map.LandingTiles.Contains(t) &&  t.HasTag("nospawn") == false && !t.HasContentData());

				foreach (var t in spreadTiles)
				{
					ShipContentGenerator.CreateDebris(t, 0, true);
				}
			}


		}

		void RemoveUnreachableTiles()
		{
			var pathfinder = new TileMapPathfinder(_map);
			var testPath = new List<MapTile>();
			var landingTile = _map.GetLandingTiles()[0];
			var removedCount = 0;
			foreach (var tile in _map.Tiles)
			{
				if (!pathfinder.FindPath(landingTile, tile, testPath, PathFinderOptions.NoRestrictions))
				{
					if ((tile.Contents != null) && (tile.Contents.Length > 0))
						Debug.LogError("Removing unreachable tile with contents: "+tile.Position);
                    // Tiles are removed while _map.Tiles is being iterated; this depends on
                    // Map.Tiles returning a separate list.
                    _map.SetTile(tile.Position, null);
					foreach (var node in _graph.Nodes)
					{
						foreach (var edge in node.edges)
						{
							edge.insideConnectors.Remove(tile.Position);
							edge.outsideConnectors.Remove(tile.Position);
						}

						node.piece.Tiles = node.piece.Tiles.Where(t => t.Position != tile.Position).ToArray();
						if (node.piece.Tiles.Length == 0)
						{
							// Completely remove the node if it doesn't have any tiles left
							Debug.Log("Removing empty node " + node.center);
							// Removing the node here changes _graph.Nodes while the loop iterates
							// over it.
							_graph.RemoveNodeForPiece(node.piece);
						}	
					}
					removedCount++;
				}
			}
			if (removedCount > 0)
            {
				Debug.Log("Cleaned up " + removedCount + " unreachable tiles");
			}
		}

		/// <summary>
		/// Lock the connected components of the pieces at the end of the level generation step.
		/// </summary>
		bool LockSections()
		{
			// Mothership has special definitions for locked areas
			if (shipParameters.TemplateName == "Mothership")
            {
				PlaceMothershipLocks();
				return true;
            }

			// Counts locks that already exist, such as quest locks, so only the missing ones are
			// added.
			var lockCount = UnityEngine.Random.Range(shipParameters.MinLockedSections, shipParameters.MaxLockedSections + 1);
			var numLocks = _graph.Nodes.Count(n => n.locked);

			// Fail if lock cannot be added
			var retryCount = 20;
			while (numLocks < lockCount)
			{
				if (!LockRandomNode())
				{
					retryCount--;
					if (retryCount <= 0)
						return false;
				}
				else
					numLocks++;
			}
			return true;
		}

		bool LockRandomNode()
		{
			// Lock any node with a small number of connections that is not reachable from the
			// starting node.
			var allCandidates = _graph.Nodes.Where(n =>
			{
				// Start node can't be locked
				if (n == _graph.StartNode)
					return false;

				// Don't lock twice
				if (n.locked)
					return false;

				// Can't lock an area which has too many connections
				var connectors = n.GetAllConnectors();
				// More than four connector tiles is too costly to seal.
				if (connectors.Count > 4)
					return false;

				// Can't lock a node which has a landing zone
				foreach (var outside in connectors)
				{
					var outsideTile = _map.GetTile(outside);
                    if (this.Map.LandingTiles.Contains(outsideTile) || outsideTile.HasStatus(MapTile.StatusFlags.Locked))
						return false;
				}

				return true;
			});
			if (allCandidates.Count() > 0)
			{
				// The serial number goes up even if LockNode later refuses, so lock names can have
				// gaps.
				var lockName = string.Format("Lock {0}", _lockSerialId++);
				var pick = allCandidates.ToList()[UnityEngine.Random.Range(0, allCandidates.Count())];
				if (LockNode(pick, lockName))
				{
					// Create a console for this lock
					var pathfinder = new TileMapPathfinder(_map);
					var testPath = new List<MapTile>();
					var landing = _map.LandingTiles[0];
					var tilesAvailable = _unlockedTiles.Where(t => !t.HasStatus(MapTile.StatusFlags.Locked)
						&& !t.HasContentData()
						&& (this.Map.Distance(landing.Position, t.Position) >= 5)
						&& pathfinder.FindPath(landing, t, testPath, PathFinderOptions.NoRestrictions)).ToList();
					// The node is already locked when this fails, but the attempt fails too, so
					// LockSections retries or gives up.
					if (tilesAvailable.Count == 0)
					{
						return false;
					}
					ShipContentGenerator.CreateGenericConsole(tilesAvailable[UnityEngine.Random.Range(0, tilesAvailable.Count)], lockName);

					// Lock successful
					return true;
				}
			}

			return false;
		}

		public bool LockNode(ShipGraphNode node, string lockId)
		{
			// Check Start node can't be locked
			if (node == _graph.StartNode)
				return false;

			// Don't lock twice
			if (node.locked)
				return false;

			// Can't lock an area which has too many connections
			var connectors = node.GetAllConnectors();
			if (connectors.Count > 4)
				return false;

			// Can't lock a node which has a landing zone
			foreach (var outside in connectors)
			{
				var outsideTile = _map.GetTile(outside);
				if (this.Map.LandingTiles.Contains(outsideTile) || outsideTile.HasStatus(MapTile.StatusFlags.Locked))
					return false;
			}

			// Move locked tile contents to unlocked tiles
			foreach (var outside in connectors)
			{
				var outsideTile = _map.GetTile(outside);
				// Content on a connector tile would end up behind the lock, so it moves into an
				// empty tile inside the locked piece. The loop can return partway, leaving
				// contents already moved without any lock.
				if (outsideTile.HasContentData())
				{
					if (outsideTile.GetContentData<HabitationTileData>() != null)
					{
						// Consider habitations not lockable
						return false;
					}
					var newPositions = node.piece.Tiles.Where(pt =>
					{
						var tile = _map.GetTile(pt.Position);
						return tile.HasContentData() == false;
					}).ToList();
					if (newPositions.Count == 0)
						return false;
					var newPosition = _map.GetTile(newPositions[UnityEngine.Random.Range(0, newPositions.Count)].Position);
					newPosition.ContentData = outsideTile.ContentData;
					newPosition.ContentTitle = outsideTile.ContentTitle;
					outsideTile.ContentData = null;
					outsideTile.ContentTitle = null;
					Debug.Log("moved contents: " + outsideTile.Position + " -> " + newPosition.Position);
				}
			}

			// Lock all tiles in the intersection and the outside
			foreach (var outside in connectors)
			{
				var outsideTile = _map.GetTile(outside);
				outsideTile.SetStatusFlag(MapTile.StatusFlags.Locked, true);
				var iconData = new TileIconData
				{
					MapIconType = MapIconType.None,
					UnexploredIconType = MapIconType.None
				};
				outsideTile.ContentTitle = lockId;

				// Tag it with its own name
				var tags = new List<string>(outsideTile.Tags);
				tags.Add(lockId);
				outsideTile.Tags = tags.ToArray();

				// Contents data is locking icon invisibility on the minimap, and nothing else
				outsideTile.AddContentData(iconData);
			}

			Debug.Log("*** "+lockId+" node " + node.center);

			// Add node id to the node for naming
			_graph.GetNode(node.piece).locked = true;
			_graph.GetNode(node.piece).name = lockId;

			// Remove tiles of nodes no longer reachable from the unlocked tiles
			foreach (var n in _graph.Nodes)
			{
				if (!_graph.IsNodeReachable(_graph.StartNode, n))
				{
					foreach (var pt in n.piece.Tiles)
                    {
						_unlockedTiles.Remove(_map.GetTile(pt.Position));
					}
				}
			}

			return true;
		}

		/// <summary>
		/// Create additional loot generators and consoles for finding loot if a locked section is missed.
		/// </summary>
		public void AddGenericConsoles()
		{
            if (shipParameters.TemplateName == "Mothership")
            {
				// The Mothership has five consoles around the boss and the boss encounter.
				PlaceMothershipConsolesAndBoss();
				return;
			}

            var extraConsoleCount = UnityEngine.Random.Range(shipParameters.MinGenericConsoles, shipParameters.MaxGenericConsoles + 1);

			// One console is always made by the lock activation, deduct that
			extraConsoleCount -= _graph.Nodes.Count(n => n.locked);

			var landing = _map.LandingTiles[0];

			// Place the remaining consoles away from the landing.
			for (var i = 0; i < extraConsoleCount; i++)
            {				
				var potentialLoc = _map.Tiles.Where(t => !t.HasStatus(MapTile.StatusFlags.Locked) 
					&& t.HasTag("nospawn") == false 
					&& !t.HasContentData()
					&& (this.Map.Distance(landing.Position, t.Position) >= 10)).ToList();
				if (potentialLoc.Count == 0)
				{
					return;
				}
				ShipContentGenerator.CreateGenericConsole(potentialLoc[UnityEngine.Random.Range(0, potentialLoc.Count)]);
			}
		}

		public void AddTraps()
		{
			// Trap counts grow with ship level, e.g. MinTraps 2 with 0.5 per level gives 2 + 4*0.5
			// = 4 at level 4.
			var minTraps = Stats.RoundToInt(this.shipParameters.MinTraps + this.shipParameters.ShipLevel * shipParameters.MinTrapsShipLevelIncrease);
			var maxTraps = Stats.RoundToInt(this.shipParameters.MaxTraps + this.shipParameters.ShipLevel * shipParameters.MaxTrapsShipLevelIncrease);
			var numTraps = UnityEngine.Random.Range(minTraps, maxTraps + 1);
			var allTraps = Database.Instance.GetEntries<Trap>();
			var entry = this.Map.LandingTiles[0];
			var possibleTiles = _map.Tiles.Where(t => 
					!t.HasContentData() 
					&& t.HasTag("nospawn") == false 
					&& this.Map.Distance(t.Position, entry.Position) > 3).ToList();
			for (var i = 0; i < numTraps && possibleTiles.Count > 0; i++)
			{
				var loc = possibleTiles[UnityEngine.Random.Range(0, possibleTiles.Count)];
				ShipContentGenerator.CreateTrap(loc, allTraps[UnityEngine.Random.Range(0, allTraps.Length)].DatabaseID.ToString());
				possibleTiles.Remove(loc);
			}
		}
		#endregion

		#region Mothership

		void PlaceMothershipLandingZones()
        {
			// Replace tiles labeled to have landing with landing tiles
			var candidates = _map.Tiles.Where(t => t.HasTag("msLanding")).ToArray();
			foreach (var spot in candidates)
            {
				ShipContentGenerator.CreateLanding(spot, true);
				_map.LandingTiles.Add(spot);
			}
		}

		void PlaceMothershipLocks()
        {
			// Lock entire sections with consoles

			for (var i = 1; i <= 5; i++)
            {
				var lockId = string.Format("BossLock{0}", i);
				foreach (var tile in _map.Tiles.Where(t => t.HasTag(lockId)).ToArray())
                {
					tile.SetStatusFlag(MapTile.StatusFlags.Locked, true);
					var minimapData = new TileIconData()
					{
						MapIconType = MapIconType.None,
						UnexploredIconType = MapIconType.None
					};

					tile.ContentTitle = lockId;
					tile.AddContentData(minimapData);
				}
			}
        }

		void PlaceMothershipConsolesAndBoss()
        {
			var minDist = 10f;
			var maxDist = 15f;

			var consoleDeltaA = UnityEngine.Random.Range(-20, 20f);

			// Shuffle the boss console names
			var consoles = new List<string>(bossConsoleNames);
			// Fisher–Yates shuffle of the console names. Because the loop stops at j > 1, the
			// first two entries are never swapped with each other.
			for (var j = consoles.Count - 1; j > 1; j--)
			{
				var k = UnityEngine.Random.Range(0, j + 1);
				var t = consoles[k];
				consoles[k] = consoles[j];
				consoles[j] = t;
			}

			// Pick 5 terminals at random positions around the boss spot
			var bossSpot = _map.Tiles.FirstOrDefault(t => t.HasTag("boss"));
			for (var i = 0; i < 5; i++)
            {
				// Five consoles 72 degrees apart around the boss, each 10 to 15 tiles away, with a
				// random starting angle.
				var randomPos = Quaternion.AngleAxis(consoleDeltaA, Vector3.forward) * Vector2.up;
				randomPos *= UnityEngine.Random.Range(minDist, maxDist);
				var randomVec = new Vector2i((int)randomPos.x, (int)randomPos.y);
				randomVec += bossSpot.Position;

				// Find a free spot next to the randomly picked area

				var candidate = (MapTile)null;
				var range = 2;
				// The search range grows until a free tile turns up. It never ends if no tile is
				// free.
				while (candidate == null)
                {
					var candidates = _map.Tiles.Where(t => Map.Distance(t.Position, randomVec) <= range
															&& !t.HasContentData()
															&& t.HasTag("nospawn") == false).ToArray();
					if (candidates.Length >0)
						candidate = candidates[UnityEngine.Random.Range(0, candidates.Length)];
					else
						range++;
                }

				// Create a generic console terminal with its own conversation

				ShipContentGenerator.CreateGenericConsole(candidate, null, consoles[i]);
				// Each console's conversation is replaced with the matching Mothership dialogue.
				candidate.GetContentData<EncounterTileData>().ConversationTitle = string.Format("Mothership/{0}", consoles[i]); ;

				consoleDeltaA += 72f;
			}

			// Add the boss encounter to the boss tile
			var neurone = Resources.Load<UnitTemplate>("UnitTemplates/Enemies/Neurone");
			var discA = Resources.Load<UnitTemplate>("UnitTemplates/Enemies/Blue Disciple");
			var discB = Resources.Load<UnitTemplate>("UnitTemplates/Enemies/Red Disciple");

			// Make a special enemy spawn for neurone
			ShipContentGenerator.CreateEnemySpawn(bossSpot, "Mothership/Neurone", "Neurone", new[] { discA, discB, neurone }, 0);

			var encounterData = new StartConversationAfterCombatData()
			{
				ConversationTitle = "Mothership/EndDialogue"
			};
			bossSpot.AddContentData(encounterData);
			// The boss tile drops any loot spawn so the boss encounter takes its place.
			bossSpot.RemoveContentData<LootSpawnData>();
		}

        #endregion

        #region Generation state
		ShipPiece[] _pieces;
        Dictionary<Vector2i, ShipPiece> _placedPieces;
		int _iterationsLeft = 0;
        Map _map;
        bool _mapReady = false;
		IEnumerator _generator;
		ShipGraph _graph;
		List<MapTile> _unlockedTiles;
		int _lockSerialId;
		#endregion
	}
}
