/*
 * Switches a magnetic interference flag on and off at random intervals and adds it to every tile's
 * conditions while it is on. Activate restores the flag and the next switch time from map data. On
 * a map without that data, the flag starts off and the first switch is set four to ten player
 * turns away. Activate then subscribes OnTick; Save stores both values and Deactivate
 * unsubscribes.
 */
using System;

namespace Derelicts
{
    public class MagneticInterferenceCondition : IShipCondition
    {
        private Ship _ship;

        /// <summary>
        /// This is also what IsActive reports, so the hazard counts as active only while
        /// interference is on.
        /// </summary>
        private bool _isMagnetic;

        private int _nextChangeTime;
        
        public string Name => "MagneticInterference";

        public string LocalizedName => Localize.GetText("Map/Hazard/MagneticInterference/Name");

        public UnityEngine.Sprite GetIcon()
        {
            return IconUtility.Instance.GetHazardIcon(MapTile.StatusFlags.MagneticInterference);
        }

        public string GetCurrentDescription()
        {
            return null;
        }

        public bool IsActive()
        {
            return _isMagnetic;
        }

        public MapTile.StatusFlags GetRoomConditionForIcon(MapTile tile, MapTile.StatusFlags current)
        {
            return current;
        }

        public MapTile.StatusFlags GetRoomConditions(MapTile tile, MapTile.StatusFlags current)
        {
            if (_isMagnetic)
            {
                current |= MapTile.StatusFlags.MagneticInterference;
            }

            return current;
        }

        public void Initialize(Ship ship)
        {
            _ship = ship;
        }

        public void Activate()
        {
            if (Ship.MapContainsData("MagneticInterferenceStatus"))
            {
                // This is an unboxing cast, so the stored value must be the bool that Save wrote.
                _isMagnetic = (bool) Ship.GetMapData("MagneticInterferenceStatus");
                _nextChangeTime = Convert.ToInt32(Ship.GetMapData("MagneticInterferenceTick"));
            }
            else
            {
                _isMagnetic = false;
                // Range(4, 11) yields 4 to 10 turns because the int max is exclusive.
                _nextChangeTime = Derelicts.GameManager.Clock.Time + UnityEngine.Random.Range(4, 11) * Derelicts.GameManager.Config.ticksPerPlayerTurn;
            }
            UIManager.Instance.roomConditionsPanel.UpdateIcons();
            Events.OnTick += OnTick;
        }

        public void Deactivate()
        {
            Events.OnTick -= OnTick;
        }

        public void Save()
        {
            Ship.SetMapData("MagneticInterferenceStatus", _isMagnetic);
            Ship.SetMapData("MagneticInterferenceTick", _nextChangeTime);
        }

        private void OnTick(int time)
        {
            if (time >= _nextChangeTime)
            {
                // Each due tick flips the state once, so each on period and each off period lasts
                // 4 to 10 turns.
                _isMagnetic = !_isMagnetic;
                _nextChangeTime = Derelicts.GameManager.Clock.Time + UnityEngine.Random.Range(4, 11) * Derelicts.GameManager.Config.ticksPerPlayerTurn;
            }
        }
    }
}
