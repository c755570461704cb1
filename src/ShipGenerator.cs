using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Derelicts
{
    /// <summary>
    /// Behavior that procedurally generates a map and acts as a container for the generated map
    /// </summary>
    public class ShipGenerator : MonoBehaviour
    {
        /// <summary>
        /// Container class for a tile connector to be placed
        /// </summary>
        private class Connector
        {
            /// <summary>
            /// The map tile that owns the open connector; the new piece is placed one step beyond
            /// it.
            /// </summary>
            public Vector2i position;
            /// <summary>
            /// A flag set of the sides this tile can connect on; zero is used to mean no offset
            /// when gluing.
            /// </summary>
            public ShipPiece.Direction directions;
        }

        public ShipParametersTemplate shipTemplate;
        public ShipParameters shipParameters;
        public bool editMode;

        private ShipOutline _outline;
        private Map _map;
        private ShipPiece[] _pieces;
        private ShipPiece[] _startPieces;

        // Generation variables
        private List<Vector2i> _placedTiles;
        private List<Connector> _availableConnectors;
        private ShipGraph _graph;
        private int _iterationsLeft;
        private bool _mapReady;
        /// <summary>
        /// Holds the current PlacePieces attempt so a stepped generation can advance it one
        /// placement at a time.
        /// </summary>
        private IEnumerator _generator;

        /// <summary>
        /// The generated ship outline
        /// </summary>
        public ShipOutline Outline
        {
            get { return _outline; }
        }

        /// <summary>
        /// All tiles in this map
        /// </summary>
        public Vector2i[] Tiles { get; private set; }

        /// <summary>
        /// The generated map
        /// </summary>
        public Map Map
        {
            get { return _map; }
        }

        /// <summary>
        /// The generated map graph
        /// </summary>
        public ShipGraph Graph
        {
            get { return _graph; }
        }

        /// <summary>
        /// Initialize the ship generator
        /// </summary>
        public void Initialize()
        {
            // The piece and scene entries come from Database, so it is loaded here if no instance
            // exists yet.
            if (!Database.HasInstance())
            {
                DatabaseManager.Load(false);
            }

            if (shipTemplate == null)
            {
                shipTemplate = ScriptableObject.CreateInstance<ShipParametersTemplate>();
            }
        }

        /// <summary>
        /// Generate a new ship map.
        /// </summary>
        public bool Generate(string pieceSet = "", bool step=false)
        {
            // The outline and piece set are rebuilt each call, so every Generate starts from a new
            // hull.
            ResetGenerator(pieceSet);

            if (_pieces == null || _pieces.Length == 0)
            {
                Debug.LogError($"Invalid piece prefix");
                return false;
            }

            // Without stepping, up to twenty full attempts run, each on a cleared map and graph,
            // until one reaches the fill target.
            if (!step)
            {
                while (!_mapReady && _iterationsLeft > 0)
                {
                    _map.ClearMap();
                    _graph.Clear();
                    _generator = PlacePieces();
                    while (_generator.MoveNext());
                    _iterationsLeft--;
                }
            }
            else
            {
                _map.ClearMap();
                _graph.Clear();
                _generator = PlacePieces();
                // In step mode the caller drives generation through StepGenerator, and content is
                // never placed by this call.
                return true;
            }

            if (!_mapReady && _iterationsLeft <= 0)
            {
                Debug.Log("Ship generation failed");
                return false;
            }

            // Add landing pod spawn
            var landingTiles = _map.Tiles.Where(t => t.HasTag("landing")).ToArray();
            // This assumes the placed landing piece left at least one tile tagged "landing"; an
            // empty array would make the index invalid.
            ShipContentGenerator.CreateLanding(landingTiles[UnityEngine.Random.Range(0, landingTiles.Length)], true);

            // Set landing and finish nodes
            var landingNode = _graph.StartNode;
            // The end node is the node whose center lies furthest right of the landing node; if
            // none is further right, it stays the landing node.
            var horizNode = landingNode;
            foreach (var node in _graph.Nodes)
            {
                if (node.center.x - landingNode.center.x > horizNode.center.x - landingNode.center.x)
                {
                    horizNode = node;
                }
            }
            _graph.EndNode = horizNode;

            // Generate quests
            if (shipParameters.QuestRecipePaths != null)
            {
                var questGenerator = GetComponent<QuestContentGenerator>();
                foreach (var path in shipParameters.QuestRecipePaths)
                {
                    var recipe = AssetPathAttribute.AssetPath.Load<TextAsset>(path);
                    questGenerator.GenerateContent(_map, _graph, shipParameters, null, recipe);
                }
            }

            // Generate enemies
            var numSpawns = Mathf.RoundToInt(_graph.Nodes.Length * shipParameters.EnemySpawnDensity);
            EnemySpawnGenerator enemyGenerator = new EnemySpawnGenerator(_map, _graph);
            enemyGenerator.PlaceSpawns(shipParameters, numSpawns);

            // Generate loot
            var numLootSpawns = Mathf.RoundToInt(_graph.Nodes.Length * shipParameters.LootSpawnDensity);
            var scavengers = 0;
            if (GameManager.HasInstance)
            {
                // Each character's scavenging bonus is summed and truncated to an integer, then
                // passed as extra loot.
                scavengers = (int)GameManager.State.Characters.Sum(c => Skills.ScavengingLootBonus(c.Stats.GetValue(StatType.Scavenging)));
            }
            LootSpawnGenerator lootGenerator = new LootSpawnGenerator(_map, _graph);
            lootGenerator.PlaceLoot(numLootSpawns, scavengers);

            return true;
        }

        private void ResetGenerator(string pieceSet)
        {
            // Get available ship pieces
            _graph = new ShipGraph();
            _pieces = Database.Instance.GetEntries<ShipPiece>();
            if (!string.IsNullOrEmpty(pieceSet))
            {
                var prefix = pieceSet + "/";
                _pieces = _pieces.Where(p => p.Name.StartsWith(prefix)).ToArray();
            }
            // Start pieces are any pieces with a tile tagged "landing", taken from the set already
            // filtered by prefix.
            _startPieces = _pieces.Where(
                p => p.Tiles.Any(tile =>
                    tile.HasTag("landing"))).ToArray();

            // Generate map outline
            _outline = new ShipOutline();
            _outline.Generate(shipParameters.OutlineParameters);

            // The map object is reused between generations and cleared before each attempt instead
            // of being recreated.
            if (_map == null)
            {
                _map = new Map();
            }

            _iterationsLeft = 20;
            _mapReady = false;
        }

        /// <summary>
        /// Returns true once the map is ready or the attempts are used up; a failed attempt starts
        /// a new one while attempts remain.
        /// </summary>
        public bool StepGenerator()
        {
            if (!_generator.MoveNext())
            {
                _iterationsLeft--;
                if (!_mapReady && _iterationsLeft > 0)
                {
                    _map.ClearMap();
                    _graph.Clear();
                    _generator = PlacePieces();
                }
                else
                {
                    return true;
                }
            }

            return _mapReady;
        }

        /// <summary>
        /// Ends stepping by marking the map ready, even though it may not meet the fill target.
        /// </summary>
        public void StopGenerator()
        {
            _iterationsLeft = 0;
            _mapReady = true;
        }

        private IEnumerator PlacePieces()
        {
            // Fill percentage is placed tiles over hull tiles, for example 60 of 200 gives 30
            // percent.
            var numFree = _outline.HullTiles.Count;

            _placedTiles = new List<Vector2i>();
            _availableConnectors = new List<Connector>();

            // Pieces whose name contains "Landing" are only placed by PlaceLandingPiece, never by
            // the general loop.
            var availablePieces = _pieces.Where(p => !p.Name.Contains("Landing")).ToArray();

            // The landing piece goes first so it becomes the graph's StartNode; its result is not
            // checked here.
            PlaceLandingPiece();

            // Step loop
            var placementOk = true;
            while (placementOk && ((float)_placedTiles.Count / numFree * 100f) < shipParameters.MinimumFillPercentage)
            {
                // With no open connectors the attempt ends early, leaving _mapReady false.
                if (_availableConnectors.Count == 0)
                {
                    yield break;
                }

                // Each step gets twenty passes over a freshly shuffled connector list before the
                // attempt is given up.
                var retryCount = 20;
                placementOk = false;
                while (!placementOk && retryCount > 0)
                {
                    var availableConnectors = new List<Connector>(_availableConnectors);
                    ShuffleConnectors(availableConnectors);

                    // Connector loop
                    var connIndex = 0;
                    while (!placementOk && connIndex < availableConnectors.Count)
                    {
                        var mapConnector = availableConnectors[connIndex];

                        var matchingDir = System.Enum.GetValues(typeof(ShipPiece.Direction))
                            .Cast<ShipPiece.Direction>()
                            .Where(d => (mapConnector.directions & d) != 0)
                            .ToArray();
                        var randomDir = matchingDir[UnityEngine.Random.Range(0, matchingDir.Length)];

                        // Pick a random piece and rotation
                        var piece = availablePieces[UnityEngine.Random.Range(0, availablePieces.Length)];
                        var rotation = UnityEngine.Random.Range(0, 4);

                        // Get a matching connector from the new piece
                        var matchingDirection = ShipPiece.Tile.GetMatchingDirection(ShipPiece.Tile.GetRotatedDirection(randomDir, 3 - rotation));
                        var connectors = piece.GetConnectors(matchingDirection);

                        // If nothing, we can't glue this so try the next
                        if (connectors.Length == 0)
                        {
                            connIndex++;
                            continue;
                        }

                        // Place random connector in the map connector
                        var pieceConnector = connectors[UnityEngine.Random.Range(0, connectors.Length)];
                        var piecePos = pieceConnector.Position;
                        // The piece is re-centred on the chosen connector tile, so after rotation
                        // that tile sits at the origin and glues in next to the map connector.
                        var p = GetRotatedPiece(piece, piecePos, rotation);
                        placementOk = GluePiece(p, mapConnector, randomDir);
                        connIndex++;
                    }

                    retryCount--;
                }

                yield return placementOk;
            }

            // If we completed the ship before retrying 20 times, ready to play!
            if (((float)_placedTiles.Count / numFree * 100f) > shipParameters.MinimumFillPercentage)
            {
                _mapReady = true;
            }
        }

        private ShipPiece PlaceLandingPiece()
        {
            var leftMargin = 3;
            var retryCount = 10;
            // The post-decrement allows eleven passes, each widening the left strip by one column;
            // null is returned if all of them fail.
            while (retryCount-- >= 0)
            {
                // Landing candidates are limited to hull tiles near the left edge, with the strip
                // starting three columns wide.
                var tiles = _outline.HullTiles.Where(t => t.x < _outline.TopLeft.x + leftMargin).ToArray();
                for (int i = 0; i < 10; i++)
                {
                    var pos = tiles[Random.Range(0, tiles.Length)];
                    var piece = _startPieces[Random.Range(0, _startPieces.Length)];
                    // Tiles are copied because GluePiece moves tile positions in place, which
                    // would otherwise shift the database piece.
                    var clone = new ShipPiece();
                    var cloneTiles = new List<ShipPiece.Tile>();
                    foreach (var tile in piece.Tiles)
                    {
                        var cloneTile = new ShipPiece.Tile()
                        {
                            Position = tile.Position,
                            Connector = tile.Connector,
                            Connectors = tile.Connectors,
                            Tags = tile.Tags
                        };
                        cloneTiles.Add(cloneTile);
                    }
                    clone.Tiles = cloneTiles.ToArray();
                    // A connector with zero direction gives no offset, so the piece's tiles are
                    // placed relative to pos itself.
                    if (GluePiece(clone, new Connector() {position = pos, directions = 0}, 0))
                    {
                        // The database piece is returned, while the graph and map hold the clone.
                        return piece;
                    }
                }

                leftMargin++;
            }

            return null;
        }

        private void ShuffleConnectors(List<Connector> connectors)
        {
            // This is a Fisher-Yates shuffle; Range with an int upper bound of n + 1 lets k equal
            // n.
            int n = connectors.Count;
            while (n > 1)
            {
                n--;
                int k = UnityEngine.Random.Range(0, n + 1);
                var value = connectors[k];
                connectors[k] = connectors[n];
                connectors[n] = value;
            }
        }

        /// <summary>
        /// Create a piece rotated with the given rotation direction, relative to the given origin
        /// </summary>
        private ShipPiece GetRotatedPiece(ShipPiece piece, Vector2i origin, int rotation)
        {
            var rotated = new List<ShipPiece.Tile>();
            foreach (var tile in piece.Tiles)
            {
                var rTile = new ShipPiece.Tile()
                {
                    Position = tile.Position - origin,
                    Connector = tile.Connector,
                    Connectors = tile.Connectors,
                    Tags = tile.Tags
                };
                rTile.RotateConnectors(rotation);
                rotated.Add(rTile);
            }

            for (int r = 0; r < rotation; r++)
            {
                for (int i = 0; i < rotated.Count; i++)
                {
                    // Each step maps (x, y) to (y, -x), a quarter turn; rotation counts of 0 to 3
                    // cover all four orientations.
                    rotated[i].Position = new Vector2i(rotated[i].Position.y, -rotated[i].Position.x);
                }
            }

            return new ShipPiece()
            {
                Name = piece.Name,
                Tiles = rotated.ToArray()
            };
        }

        /// <summary>
        /// Attempt to place the given piece into the ship outline given a map connector to glue the piece to. Return true if the
        /// piece was successfully placed and false if it fails to be placed
        /// </summary>
        private bool GluePiece(ShipPiece piece, Connector mapConnector, ShipPiece.Direction direction)
        {
            var newTiles = new List<ShipPiece.Tile>();
            var newConnectors = new List<Connector>();
            var overlaps = 0;
            var adjacents = 0;

            // For each node we find connected to any colliding or adjacent tile, create an edge which we will
            // put in the graph if placement succeeds.
            var adjacentNodes = new Dictionary<ShipPiece, List<Vector2i>>();

            // The piece origin lands one tile from the map connector, on the side given by
            // direction.
            var offset = mapConnector.position;
            if ((direction & ShipPiece.Direction.Right) != 0) offset.x++;
            else if ((direction & ShipPiece.Direction.Down) != 0) offset.y--;
            else if ((direction & ShipPiece.Direction.Left) != 0) offset.x--;
            else if ((direction & ShipPiece.Direction.Up) != 0) offset.y++;

            // Loop through piece tiles
            foreach (var tile in piece.Tiles)
            {
                // To register the piece in-map, first move each tile to their in-map position
                tile.Position += offset;

                // The piece must not fill in an out-of-bounds tile
                if (!_outline.HullTiles.Contains(tile.Position))
                {
                    // An early return here leaves the map, graph and connector lists untouched,
                    // because all writes happen after this loop.
                    return false;
                }

                // Check for collisions in placed tiles
                if (_placedTiles.Contains(tile.Position))
                {
                    overlaps++;
                    if (overlaps > shipParameters.MaxOverlapTiles)
                    {
                        return false;
                    }

                    // Find the node that was overlapped and add an edge for it in the graph
                    var collidingTile = _map.GetTile(tile.Position);
                    foreach (var collidingPiece in collidingTile.ConnectedPieces)
                    {
                        AddNodeConnections(adjacentNodes, collidingPiece, tile.Position);
                    }
                }

                // Check for collisions in neighbor tiles
                var neigh = _map.GetNeighbors(tile.Position);
                // Adjacency is counted across the whole piece, so the limit applies to the total
                // number of neighbours of all its tiles.
                adjacents += neigh.Length;
                if (adjacents > shipParameters.MaxAdjacentTiles)
                {
                    return false;
                }

                // Find the nodes that were touched and add an edge for each in the graph
                foreach (var neighbor in neigh)
                {
                    foreach (var adjacentPiece in neighbor.ConnectedPieces)
                    {
                        AddNodeConnections(adjacentNodes, adjacentPiece, tile.Position);
                    }
                }

                newTiles.Add(tile);

                // If this tile had any connector, add it to the list of available connectors
                if (tile.Position != offset && tile.Connectors != 0)
                {
                    newConnectors.Add(new Connector()
                    {
                        position = tile.Position,
                        directions = tile.Connectors
                    });
                }
            }

            // If we got here, we can successfully insert this piece and its tiles into the map

            // Create the actual node, and edges, for this piece in the graph
            _graph.AddNode(piece);
            foreach (var neighborPiece in adjacentNodes.Keys)
            {
                foreach (var tile in adjacentNodes[neighborPiece])
                {
                    _graph.AddEdge(piece, neighborPiece, tile);
                }
            }

            // Register all tiles in the map
            foreach (var tile in newTiles)
            {
                // A tile that overlaps keeps its existing tags, records the extra piece, and is
                // not counted again in _placedTiles.
                var mapTile = _map.GetTile(tile.Position);
                if (mapTile == null)
                {
                    mapTile = new MapTile();
                    mapTile.Tags = tile.Tags;
                    mapTile.ConnectedPieces.Add(piece);
                    _map.SetTile(tile.Position, mapTile);
                    _placedTiles.Add(tile.Position);
                }
                else
                {
                    mapTile.ConnectedPieces.Add(piece);
                }
            }

            // Add newly placed connectors to our base available connector list
            _availableConnectors.AddRange(newConnectors);

            return true;
        }

        /// <summary>
        /// Register a collision of a new piece on a given tile of an existing neighbor piece (for the graph)
        /// </summary>
        private void AddNodeConnections(Dictionary<ShipPiece, List<Vector2i>> connections, ShipPiece piece, Vector2i position)
        {
            if (connections.ContainsKey(piece))
            {
                connections[piece].Add(position);
            }
            else
            {
                var positions = new List<Vector2i>();
                positions.Add(position);
                connections.Add(piece, positions);
            }
        }
    }
}
