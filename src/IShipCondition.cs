/*
 * Describes a ship condition with a name, icon and description that is initialized with a Ship,
 * activated, deactivated and saved. Both room-condition methods take a tile and the status flags
 * so far and return MapTile.StatusFlags.
 */
using System.Xml.Schema;
using UnityEngine;

namespace Derelicts
{
    public interface IShipCondition
    {
        string Name { get; }

        string LocalizedName { get; }

        Sprite GetIcon();

        string GetCurrentDescription();

        bool IsActive();

        MapTile.StatusFlags GetRoomConditionForIcon(MapTile tile, MapTile.StatusFlags current);

        MapTile.StatusFlags GetRoomConditions(MapTile tile, MapTile.StatusFlags current);

        void Initialize(Ship ship);

        void Activate();

        void Deactivate();

        void Save();
    }
}
