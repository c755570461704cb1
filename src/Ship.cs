/*
 * Holds a ship's saved info and the condition objects built from it, and combines them into
 * per-tile room conditions. Initialize must run before the other instance methods, because it
 * creates the condition list. For each name in Info.ShipConditions it builds a Derelicts class
 * whose name is that name plus "Condition". Activate, Deactivate and SaveData then forward to
 * every condition in list order. The static map data helpers are where conditions keep their state
 * on the current map, and they do nothing when no map is loaded.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Derelicts
{
    public class Ship
    {
        public SavedShipInfo Info { get; set; }
        private List<IShipCondition> _conditions;

        public List<IShipCondition> Conditions => _conditions;
        
        public Ship(SavedShipInfo info)
        {
            Info = info;
        }

        public void Initialize()
        {
            _conditions = new List<IShipCondition>();
            if (Info.ShipConditions != null)
            {
                foreach (string conditionName in Info.ShipConditions)
                {
                    // For example, "EnergyFlux" resolves to Derelicts.EnergyFluxCondition; with
                    // throwOnError false, an unknown name gives null and is skipped.
                    Type type = System.Type.GetType($"Derelicts.{conditionName}Condition", false);
                    if (type != null)
                    {
                        IShipCondition newCondition = (IShipCondition)Activator.CreateInstance(type);
                        if (newCondition != null)
                        {
                            _conditions.Add(newCondition);
                            // Each condition receives the ship right after it is added.
                            newCondition.Initialize(this);
                        }
                    }
                }
            }
        }

        public void Activate()
        {
            foreach (IShipCondition condition in _conditions)
            {
                condition.Activate();
            }
        }

        public void Deactivate()
        {
            foreach (IShipCondition condition in _conditions)
            {
                condition.Deactivate();
            }
        }

        public void SaveData()
        {
            foreach (IShipCondition condition in _conditions)
            {
                condition.Save();
            }
        }
        
        public static void SetMapData(string key, object data)
        {
            // Without a GameManager, map view or map, writes are dropped, MapContainsData returns
            // false and GetMapData returns null.
            if (GameManager.HasInstance && GameManager.Instance.MapView != null && GameManager.Instance.MapView.Map != null)
            {
                GameManager.Instance.MapView.Map.SetData(key, data);
            }
        }
        
        public static bool MapContainsData(string key)
        {
            return GameManager.HasInstance && GameManager.Instance.MapView != null && GameManager.Instance.MapView.Map != null &&
                   GameManager.Instance.MapView.Map.ContainsData(key);
        }
        
        public static object GetMapData(string key)
        {
            if (GameManager.HasInstance && GameManager.Instance.MapView != null && GameManager.Instance.MapView.Map != null)
            {
                return GameManager.Instance.MapView.Map.GetData(key);
            }
            return null;
        }

        public MapTile.StatusFlags GetLocalCondition(MapTile tile)
        {
            return tile.GetRoomCondition();
        }

        public MapTile.StatusFlags GetRoomConditionForIcon(MapTile tile)
        {
            MapTile.StatusFlags roomCondition = tile.GetRoomCondition();
            foreach (IShipCondition condition in _conditions)
            {
                roomCondition = condition.GetRoomConditionForIcon(tile, roomCondition);
            }

            return roomCondition;
        }

        public MapTile.StatusFlags GetRoomConditions(MapTile tile)
        {
            // Each condition receives the flags left by the tile and by the conditions before it,
            // so list order decides which one wins; a tile with EnergySurge on a ship with
            // EnergyFlux comes out with EnergyFlux only.
            MapTile.StatusFlags roomCondition = tile.GetRoomCondition();
            foreach (IShipCondition condition in _conditions)
            {
                roomCondition = condition.GetRoomConditions(tile, roomCondition);
            }

            return roomCondition;
        }

        public bool RoomHasCondition(MapTile tile, MapTile.StatusFlags flags = MapTile.StatusFlags.None)
        {
            MapTile.StatusFlags roomCondition = GetRoomConditions(tile);
            // When no flags are given, any flag in MapTile.RoomConditionFlags counts.
            if (flags == MapTile.StatusFlags.None)
            {
                return (roomCondition & MapTile.RoomConditionFlags) != MapTile.StatusFlags.None;
            }
            return (roomCondition & flags) != MapTile.StatusFlags.None;
        }

        public Sprite GetShipConditionIcon()
        {
            // Only the first condition is shown; when no condition object exists, the icon falls
            // back to a lookup by saved name.
            if (_conditions != null && _conditions.Count > 0)
            {
                return _conditions[0].GetIcon();
            }

            if (Info.ShipConditions != null && Info.ShipConditions.Length > 0)
            {
                return IconUtility.Instance.GetHazardIcon(Info.ShipConditions[0]);
            }

            return null;
        }

        public string GetShipConditionDescription()
        {
            string hazard = null;
            if (_conditions != null && _conditions.Count > 0)
            {
                hazard = _conditions[0].Name;
            }

            // When saved names exist, the first one replaces the first condition's Name, so the
            // instance name is used only when Info holds no names.
            if (Info.ShipConditions != null && Info.ShipConditions.Length > 0)
            {
                hazard = Info.ShipConditions[0];
            }

            if (hazard != null)
            {
                string name = $"Map/Hazard/{hazard}/Name";
                string description = $"Map/Hazard/{hazard}/Description";

                // A rich text color tag highlights the localized name ahead of its description.
                return
                    $"<color=#a94976>{Localize.GetText(name, Localize.TextTable.Default)}:</color> {Localize.GetText(description, Localize.TextTable.Default)}";
            }

            return null;
        }
    }
}
