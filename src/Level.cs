/*
 * Defines exploration and movement enums, pathfinding options, and the map contract for querying
 * tiles, neighbors and distances and for changing tile status and contents. IMapObject adds an
 * Initialize method and a Tick that receives a time value.
 */
using System.Collections.Generic;
using System.Xml.Schema;
using UnityEngine;

namespace Derelicts
{
    public enum ExplorationState
    {
        Standing,
        Moving,
        PreLanding,
        Landing,
        Retreating,
        Loading
    }

    public enum MovementStance
    {
        Normal,
        Stealth,
        Rush
    }

    public enum PathFinderOptions
    {
        None,
        NoRestrictions,
        UncoveredOnly
    }

    public interface IMap
    {
        List<MapTile> Tiles { get; }

        List<MapTile> AllTiles { get; }

        Rect Bounds { get; }

        int MovableIdSerial { get; set; }

        int RandomSeed { get; }

        /// <summary>
        /// Both colors are nullable, so a caller can pass null for either one on its own.
        /// </summary>
        void SetHighlightColors(Vector2i position, Color? color, Color? edgeColor);

        MapTile GetTile(Vector2i position);

        List<MapTile> GetLandingTiles();

        MapTile[] GetNeighbors(MapTile tile);

        /// <summary>
        /// Writes the neighbors into a list the caller supplies instead of returning a new array.
        /// </summary>
        void GetNeighborsList(MapTile tile, List<MapTile> result);

        MapTile[] GetNeighbors(MapTile tile, bool diagonalCheck);

        MapTile[] GetNeighbors(Vector2i position);

        MapTile[] GetNeighbors(Vector2i position, bool diagonalCheck);

        MapTile[] GetTilesWithinDistance(Vector2i position, int distance);

        void ChangeTileStatus(MapTile tile, MapTile.StatusFlags flags);

        void AddTileContent(Vector2i position, TileContents c);

        void RemoveTileContent(Vector2i position, TileContents c);

        int Distance(Vector2i a, Vector2i b);
    }

    public interface IMapObject
    {
        void Initialize();

        void Tick(int time);
    }
}
