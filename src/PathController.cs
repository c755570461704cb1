/*
 * Builds a multi-step route on the tile map by chaining pathfinder segments. MakePath previews a
 * segment that starts from the end of the current route, or from the player's tile, shows its
 * energy cost, and appends it when Select is pressed. SetMapView, SetPathFinder and
 * UpdateCurrentTile must be called first, because the other methods use those references.
 * RemoveCurrentTileFromPath trims tiles that have already been walked.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Derelicts
{
	public class PathController : MonoBehaviour
	{
		public void SetMapView(TileMapView mapView)
		{
			_mapView = mapView;
		}

		public void SetPathFinder(TileMapPathfinder pathfinder)
		{
			_pathfinder = pathfinder;
		}

        public void UpdateCurrentTile(MapTile playerPositionTile)
        {
            _currentTile = playerPositionTile;
        }

		/// <summary>
		/// Deletes every route entry whose position matches a used tile or the player's tile,
		/// decrementing _pathLength once per removal. The i-- step revisits the index shifted down
		/// by RemoveAt. With an empty usedTiles nothing is removed, not even the player's tile.
		/// </summary>
		public void RemoveCurrentTileFromPath(MapTile playerPositionTile, List<MapTile> usedTiles, ref List<MapTile> mapTiles)
        {

            foreach (var pathNode in usedTiles)
            {
				for (var i = 0; i < mapTiles.Count; i++)
				{
					if (mapTiles[i].Position == pathNode.Position || playerPositionTile.Position == mapTiles[i].Position)
					{
						mapTiles.RemoveAt(i);
						_pathLength--;
						i--;
					}
				}
			}
		}

		public void RemoveAllFromPath(ref List<MapTile> mapTiles)
		{

			_mapView.ClearPath();
			mapTiles.Clear();
			if (_testPath!=null)
			{
				_testPath.Clear();
			}
		   
		}

		/// <summary>
		/// When the route is empty and the target equals the last attempted target, no new search
		/// runs and the previous preview is reused.
		/// </summary>
		public List<MapTile> MakePath(MapTile tile, List<MapTile> mapTiles)
		{

			if (mapTiles.Count > 0)
			{
				_testPath = TryUpdatePath(mapTiles[mapTiles.Count-1], tile);
			}
			else
			{
				if (tile != _endingTile)
				{
					_testPath = TryUpdatePath(_currentTile, tile);
				}
			}
			

            if (_testPath != null && _testPath.Count>0)
			{
				var testPathEnergyCost = GetPathEnergyCost(_testPath);
				ScannerInfoPopUp(testPathEnergyCost, _testPath[_testPath.Count-1]);
				if (InputManager.MapActions.Select.WasPressed)
				{
					
					for (var i = 0; i < _testPath.Count; i++)
					{
						mapTiles.Add(_testPath[i]);
					}

					_goalTile = mapTiles[mapTiles.Count - 1];
					_pathLength = mapTiles.Count;
					_mapView.SetPath(mapTiles);
					_testPath.Clear();

				}
			}
            return mapTiles;
		}

		/// <summary>
		/// _endingTile is recorded before validation, so even a rejected target suppresses repeat
		/// searches in MakePath. A covered or debris target first needs an unblocked neighbor that
		/// the pathfinder can reach.
		/// </summary>
		private List<MapTile> TryUpdatePath(MapTile startingTile, MapTile endTile)
		{
			_endingTile = endTile;
			var newPath = new List<MapTile>();
			if (endTile == null || endTile.IsEmpty || endTile.HasStatus(MapTile.StatusFlags.Locked))
			{
				return null;
			}

			if (endTile.Coverage == TileCoverage.Covered || endTile.GetContentData<DebrisTileData>() != null)
			{
				var foundEmptyNeighbor = false;
				foreach (var neighbor in _mapView.Map.GetNeighbors(endTile))
				{
				   
                    if (neighbor != null && !neighbor.IsBlocked())
					{
						var pathToNeighbor = new List<MapTile>();
						if (_pathfinder.FindPath(endTile, neighbor, pathToNeighbor))
						{
							foundEmptyNeighbor = true;
							break;
						}
					}
				}

				if (!foundEmptyNeighbor)
				{
					return null;
				}
			}

			if (_pathfinder.FindPath(startingTile, _endingTile, newPath))
			{
				_mapView.ClearHighlights();
				_mapView.SetHighlightedPath(newPath);
			}
			else
			{
				return null;
			}
			return newPath;
		}

		/// <summary>
		/// Counts the unpowered tiles among the player's current tile and every path entry except
		/// the last. For example, an unpowered current tile and a path of [powered, unpowered, X]
		/// give 2 steps, charged as GetEnergyCost(2 × move cost).
		/// </summary>
		public static int GetPathEnergyCost(List<MapTile> path)
		{
			var locked = 0;
			var pathNodeCost = 0;

			if (!GameManager.Player.CurrentTile.HasStatus(MapTile.StatusFlags.Powered))
			{
				locked = locked + 1;
			}

			for (var i = 0; i < path.Count - 1; i++)
			{
				locked = path[i].HasStatus(MapTile.StatusFlags.Powered) ? locked : locked + 1;
			}

			pathNodeCost = GameManager.State.GetMoveEnergyCost();

			return GameManager.State.GetEnergyCost(locked * pathNodeCost);
		}

		public MapTile GetGoalTile()
		{
			return _goalTile;
		}

		/// <summary>
		/// Compares tiles by position. A non-null argument requires that MakePath has already set
		/// _goalTile.
		/// </summary>
		public bool IsThisGoalTile(MapTile newGoalTile)
		{
			if (newGoalTile==null)
			{
				return false;
			}
			if (newGoalTile.Position == _goalTile.Position)
			{
				return true;
			}
			return false;
		}

		public void ScannerInfoPopUp(int energyCost, MapTile tile)
		{
			string energyText = string.Format(Localize.GetText("UI/EPFormat"), energyCost);
			UIManager.Instance.energyUsagePopUp.SetText(energyText);
			UIManager.Instance.energyUsagePopUp.SetTile(tile);
			UIManager.Instance.energyUsagePopUp.Show(true);
		}

        private TileMapView _mapView;
		private TileMapPathfinder _pathfinder;
        private MapTile _currentTile;
		private MapTile _goalTile;
		private MapTile _endingTile;
		private List<MapTile> _testPath;
		private int _pathLength;
	}
}
