/*
 * Finds a path between two tiles of an IMap with an A* search over a fixed pool of nodes that
 * FindPath resets at the start of each call. Search state lives in instance fields, so one
 * instance runs one search at a time. Each step costs one, and the map's Distance is the
 * heuristic. Tiles with debris data get an F penalty, and optional callbacks can reject tiles or
 * rewrite their F cost. Diagonal steps are refused when either orthogonal tile beside the step is
 * missing or locked.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Derelicts
{
  public class TileMapPathfinder
  {
    /// <summary>
    /// Fixed node pool; a search touching more than 1000 distinct tiles gives up and reports no path.
    /// </summary>
    const int MaxNodes = 1000;
    /// <summary>
    /// Number of pool slots in use in the current search. Slots past it hold data from earlier
    /// searches until GetNode overwrites them.
    /// </summary>
    int _numNodes;

    IMap _map;

    Node[] _nodes;

    int _numOpen;
    int _numClosed;

    /// <summary>
    /// Receives a neighbour tile and its computed F cost and returns the F cost to use instead. It
    /// changes only the order in which nodes are tried, not the G cost that later steps build on.
    /// </summary>
    Func<MapTile, float, float> _costCallback;
    /// <summary>
    /// A tile for which this returns false is closed for the rest of the search.
    /// </summary>
    Func<MapTile, bool> _filterCallback;

    public TileMapPathfinder(IMap map)
    {
      _map = map;
      _nodes = new Node[MaxNodes];
    }

    public void SetCostCallback(Func<MapTile, float, float> callback)
    {
      _costCallback = callback;
    }

    public void SetFilterCallback(Func<MapTile, bool> callback)
    {
      _filterCallback = callback;
    }

    public bool FindPath(MapTile start, MapTile goal, List<MapTile> path, PathFinderOptions options = PathFinderOptions.None)
    {
      _numNodes = 0;
      _numOpen = 0;
      _numClosed = 0;

      // The start always lands in slot 0 because the pool was just emptied, and ConstructPath
      // relies on that to stop its walk.
      int startNodeIndex = GetNode(start);
      SetOpen(startNodeIndex, true);

      List<MapTile> availableTiles = new List<MapTile>();

      while (_numOpen > 0)
      {
        int current = -1;

        float lowest = float.PositiveInfinity;

        // what is the cheapest node to try next?
        for (int i = 0; i < _numNodes; i++)
        {
          // Picks the open node with the lowest F by a linear scan, and ties keep the lower slot.
          // A positive _numOpen means at least one node is open.
          if (_nodes[i].isOpen && _nodes[i].Fcost < lowest)
          {
            current = i;
            lowest = _nodes[i].Fcost;
          }
        }
        if (_nodes[current].tile == goal)
        {
          return ConstructPath(current, path);
        }

        SetOpen(current, false);
        SetClosed(current);

        _map.GetNeighborsList(_nodes[current].tile, availableTiles);
        foreach (MapTile neighbor in availableTiles)
        {
          if (neighbor != null)
          {
            // Every existing neighbour is considered; locked tiles and corners still block.
            {
              // Get Node information for the current tile
              if (IsTileBehindACorner(_nodes[current].tile, neighbor))
              {
                continue;
              }

              // A full pool ends the whole search with no path, even if a route exists.
              int neighborIndex = GetNode(neighbor);
              if (neighborIndex < 0)
              {
                return false;
              }

              if (_filterCallback != null)
              {
                if (!_filterCallback(_nodes[neighborIndex].tile))
                {
                  SetClosed(neighborIndex);
                  continue;
                }
              }

              // Locked tiles, and covered tiles when UncoveredOnly is set, are closed so the
              // closed scan below skips them later.
              if (neighbor.HasStatus(MapTile.StatusFlags.Locked) || (options == PathFinderOptions.UncoveredOnly && neighbor.Coverage == TileCoverage.Covered))
              {
                SetClosed(neighborIndex);
                continue;
              }
              // is this neighbor already closed?
              bool skip = false;

              for (int i = 0; i < _numNodes; i++)
              {
                if (_nodes[i].isClosed)
                {
                  if (_nodes[i].tile == neighbor)
                  {
                    skip = true;
                    break;
                  }
                }
              }

              if (!skip)
              {
                // Every move costs 1, diagonal or not, so G counts steps. Example: a neighbour of
                // the start gets G 1 and F 1 plus its Distance to the goal.
                float AstarTentativeG = _nodes[current].Gcost + 1;

                if (!_nodes[neighborIndex].isOpen)
                {
                  SetOpen(neighborIndex, true);
                }
                else
                {
                  // A node that is already open keeps its parent unless this route is strictly
                  // shorter.
                  if (AstarTentativeG >= _nodes[neighborIndex].Gcost)
                  {
                    continue;
                  }
                }

                _nodes[neighborIndex].cameFrom = current;
                _nodes[neighborIndex].Gcost = AstarTentativeG;
                _nodes[neighborIndex].Fcost = _nodes[neighborIndex].Gcost + _map.Distance(neighbor.Position, goal.Position);

                // The penalty goes into F only, so it affects which node is tried next but is not
                // carried into the G of later neighbours.
                if (neighbor.GetContentData<DebrisTileData>() != null)
                {
                  _nodes[neighborIndex].Fcost += 100;
                }

                if (_costCallback != null)
                {
                  _nodes[neighborIndex].Fcost = _costCallback(_nodes[neighborIndex].tile, _nodes[neighborIndex].Fcost);
                }
              }
            }
          }
        }
      }

      // no path
      return false;
    }

    bool ConstructPath(int current, List<MapTile> path)
    {
      int prev = current;

      path.Clear();
      path.Add(_nodes[prev].tile);

      // Walks parents back until it reaches a node whose parent is slot 0 or -1. The start tile is
      // therefore left out of the path unless it is also the goal.
      while (_nodes[prev].cameFrom > 0)
      {
        prev = _nodes[prev].cameFrom;
        path.Insert(0, _nodes[prev].tile);
      }

      return true;
    }

    int GetNode(MapTile tile)
    {
      for (int i = 0; i < _numNodes; i++)
      {
        if (_nodes[i].tile == tile)
        {
          return i;
        }
      }

      // Returns -1 once MaxNodes distinct tiles are in the pool.
      if (_numNodes >= MaxNodes)
      {
        return -1;
      }

      _nodes[_numNodes].tile = tile;
      _nodes[_numNodes].isOpen = false;
      _nodes[_numNodes].isClosed = false;
      _nodes[_numNodes].Fcost = 0;
      _nodes[_numNodes].Gcost = 0;
      _nodes[_numNodes].cameFrom = -1;

      _numNodes++;
      return _numNodes - 1;
    }

    void SetOpen(int nodeIndex, bool open)
    {
      _nodes[nodeIndex].isOpen = open;
      _numOpen = open ? _numOpen + 1 : _numOpen - 1;
    }

    void SetClosed(int nodeIndex)
    {
      _nodes[nodeIndex].isClosed = true;
      _numClosed += 1;
    }

    /// <summary>
    /// Checks the two orthogonal tiles beside a step, for example (3,2) and (2,3) for a step from
    /// (2,2) to (3,3). For a straight step one offset is zero, so the checks fall on the current
    /// tile and the neighbour themselves.
    /// </summary>
    public bool IsTileBehindACorner(MapTile currentTile, MapTile nextTile)
    {
      Vector2i difference = nextTile.Position - currentTile.Position;
      Vector2i x = new Vector2i(difference.x, 0);
      Vector2i y = new Vector2i(0, difference.y);

      MapTile xTile = _map.GetTile(currentTile.Position + x);
      MapTile yTile = _map.GetTile(currentTile.Position + y);

      if (xTile == null || xTile.Status == MapTile.StatusFlags.Locked)
      {
        return true;
      }
      if (yTile == null || yTile.Status == MapTile.StatusFlags.Locked)
      {
        return true;
      }
      return false;
    }

    struct Node
    {
      public MapTile tile;

      public int cameFrom;

      public float Fcost;
      public float Gcost;

      public bool isOpen;
      public bool isClosed;
    }
  }
}
