using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Derelicts
{
    /// <summary>
    /// A node in the ship graph representing a generated ship section
    /// </summary>
    public class ShipGraphNode
    {
        public ShipPiece piece;
        public Vector2 center;
        public List<ShipGraphEdge> edges;
        public bool locked;
        public string name;

        /// <summary>
        /// Gathers only the tiles recorded on this node's side of each edge; the same tile can
        /// appear under several edges.
        /// </summary>
        public List<Vector2i> GetAllConnectors()
        {
            var tiles = new List<Vector2i>();
            foreach (var e in edges)
            {
                tiles.AddRange(e.insideConnectors);
            }
            return tiles;
        }
    }

    /// <summary>
    /// An connection between two nodes in the ship graph
    /// </summary>
    public class ShipGraphEdge
    {
        public ShipGraphNode node;
        public ShipPiece neighbor;
        /// <summary>
        /// Inside connectors are tiles recorded from the piece that was placed later, and outside
        /// connectors those recorded from its neighbour.
        /// </summary>
        public List<Vector2i> insideConnectors = new List<Vector2i>();
        public List<Vector2i> outsideConnectors = new List<Vector2i>();
    }
    
    /// <summary>
    /// A graph representing the layout of ship sections in a ship
    /// </summary>
    public class ShipGraph
    {
        private Dictionary<ShipPiece, ShipGraphNode> _nodes;

        /// <summary>
        /// All nodes in the graph
        /// </summary>
        public ShipGraphNode[] Nodes { get { return _nodes.Values.ToArray(); } }

        /// <summary>
        /// The initial node in the graph
        /// </summary>
        public ShipGraphNode StartNode { get; set; }

        /// <summary>
        /// The last node in the path from the start node
        /// </summary>
        public ShipGraphNode EndNode { get; set; }

        /// <summary>
        /// Constructor
        /// </summary>
        public ShipGraph()
        {
            _nodes = new Dictionary<ShipPiece, ShipGraphNode>();
        }

        /// <summary>
        /// Clear the graph
        /// </summary>
        public void Clear()
        {
            _nodes.Clear();
        }

        /// <summary>
        /// Add a node for the given ship section
        /// </summary>
        public ShipGraphNode AddNode(ShipPiece piece)
        {
            var node = new ShipGraphNode();
            node.piece = piece;
            node.center = Vector2.zero;
            foreach (var tile in piece.Tiles)
            {
                node.center += tile.Position.ToVector2();
            }
            // The center is the mean tile position moved by half a tile to the tile middle, for
            // example tiles (0,0) and (2,0) give (1.5, 0.5).
            node.center /= piece.Tiles.Length;
            node.center += new Vector2(0.5f, 0.5f);
            node.edges = new List<ShipGraphEdge>();
            // The first node added becomes StartNode, which is why the landing piece is always
            // glued first.
            if (_nodes.Count == 0)
            {
                StartNode = node;
            }
            // Adding the same piece twice throws, because pieces are dictionary keys.
            _nodes.Add(piece, node);
            return node;
        }

        /// <summary>
        /// Get the node associated with the given ship piece
        /// </summary>
        public ShipGraphNode GetNode(ShipPiece piece)
        {
            return _nodes[piece];
        }

        public void RemoveNodeForPiece(ShipPiece piece)
        {
            if (_nodes.ContainsKey(piece))
            {
                var node = _nodes[piece];
                foreach (var n in _nodes.Values)
                {
                    n.edges.RemoveAll(e => e.node == node || e.neighbor == piece);
                }
                _nodes.Remove(piece);
            }
        }

        /// <summary>
        /// Link two ship sections in the graph at the location where they are connected.
        /// </summary>
        public void AddEdge(ShipPiece piece, ShipPiece neighbor, Vector2i tile)
        {
            // Edges are stored on both nodes: the tile counts as inside for the new piece and as
            // outside for the neighbour.
            MakeEdge(piece, neighbor, tile, true);
            MakeEdge(neighbor, piece, tile, false);
        }

        private ShipGraphEdge MakeEdge(ShipPiece p1, ShipPiece p2, Vector2i tile, bool tileIsInside)
        {
            // Each neighbour has at most one edge per node; repeated contacts add distinct tiles
            // to that edge.
            var edge = _nodes[p1].edges.Find(e => e.neighbor == p2);
            if (edge != null)
            {
                if (tileIsInside)
                {
                    if (!edge.insideConnectors.Contains(tile)) edge.insideConnectors.Add(tile);
                }
                else
                {
                    if (!edge.outsideConnectors.Contains(tile)) edge.outsideConnectors.Add(tile);
                }
            }
            else
            {
                edge = new ShipGraphEdge
                {
                    node = _nodes[p2],
                    neighbor = p2
                };
                if (tileIsInside)
                {
                    edge.insideConnectors.Add(tile);
                }
                else
                {
                    edge.outsideConnectors.Add(tile);
                }

                _nodes[p1].edges.Add(edge);
            }

            return edge;
        }

        /// <summary>
        /// Finds the shortest path between the given nodes
        /// </summary>
        public List<ShipGraphNode> ShortestPath(ShipGraphNode n1, ShipGraphNode n2, bool ignoreLockedNodes=true, List<ShipGraphNode> path=null)
        {
            // The path is copied before each recursive call, so sibling branches never share
            // visited nodes.
            if (path == null)
            {
                path = new List<ShipGraphNode>();
            }
            
            path.Add(n1);
            if (n1 == n2)
            {
                return path;
            }

            List<ShipGraphNode> minPath = null;
            foreach (var edge in n1.edges)
            {
                // Locked nodes are skipped only when ignoreLockedNodes is false, so the default
                // search passes through them.
                if (!ignoreLockedNodes && edge.node.locked) continue;
                if (!path.Contains(edge.node))
                {
                    var deepCopy = new List<ShipGraphNode>(path);
                    // Every simple path is explored, so the cost grows quickly as the graph gets
                    // larger.
                    var newPath = ShortestPath(edge.node, n2, ignoreLockedNodes, deepCopy);
                    if (newPath != null)
                    {
                        if (minPath == null || newPath.Count < minPath.Count)
                        {
                            minPath = newPath;
                        }
                    }
                }
            }

            // Null means the target is not reachable; among paths of equal length, the first one
            // found is kept.
            return minPath;
        }

        /// <summary>
        /// Determine whether the given node is reachable by the starting node
        /// </summary>
        public bool IsNodeReachable(ShipGraphNode start, ShipGraphNode end)
        {
            // Reachability is checked with locked nodes blocked, so a locked target counts as
            // unreachable unless it is the start node.
            return ShortestPath(start, end, false) != null;
        }

        /// <summary>
        /// Return all nodes reachable from the given start node
        /// </summary>
        public IEnumerable<ShipGraphNode> GetReachableNodes(ShipGraphNode start)
        {
            // Evaluated lazily; each enumeration runs a full path search for every node.
            return _nodes.Values.Where(n => IsNodeReachable(start, n));
        }
    }
}
