/*
 * Gives a ship a gravity level that steps between low, standard and high over time, and lays it
 * over every tile's room conditions. Activate restores the level, the step direction and the next
 * change time from map data when they exist, otherwise it rolls them, then subscribes OnTick. Save
 * writes the same three keys back, and Deactivate unsubscribes. Each time the clock reaches the
 * scheduled time, OnTick moves one level and bounces at either end. GetRoomConditions, GetIcon and
 * GetCurrentDescription all read the current level.
 */
using System;

namespace Derelicts
{
    public class DynamicGravityCondition : IShipCondition
    {
        /// <summary>
        /// OnTick steps these values by adding to them, so they must stay consecutive from Low to
        /// High.
        /// </summary>
        enum Gravity
        {
            Low = 0,
            Standard,
            High,
        };
        
        private Ship _ship;

        private Gravity _currentGravity;

        /// <summary>
        /// Either +1 or -1, added to the level at each change and reversed whenever an end is
        /// reached.
        /// </summary>
        private int _gravityChangeDirection;

        /// <summary>
        /// Absolute clock time, in ticks, at which the next level change happens.
        /// </summary>
        private int _nextChangeTime;

        public string Name => "DynamicGravity";

        public string LocalizedName => Localize.GetText("Map/Hazard/DynamicGravity/Name");

        public string GetCurrentDescription()
        {
            if (_currentGravity == Gravity.Low)
            {
                return Localize.GetRoomConditionDescription("LowGravity");
            }

            if (_currentGravity == Gravity.High)
            {
                return Localize.GetRoomConditionDescription("HighGravity");
            }

            // Standard gravity has no description, just as IsActive is false at that level.
            return null;
        }

        public UnityEngine.Sprite GetIcon()
        {
            if (_currentGravity == Gravity.Low)
            {
                return IconUtility.Instance.GetHazardIcon("LowGravity");
            }

            if (_currentGravity == Gravity.High)
            {
                return IconUtility.Instance.GetHazardIcon("HighGravity");
            }

            return IconUtility.Instance.GetHazardIcon("DynamicGravity");
        }

        public bool IsActive()
        {
            return _currentGravity != Gravity.Standard;
        }

        public MapTile.StatusFlags GetRoomConditionForIcon(MapTile tile, MapTile.StatusFlags current)
        {
            return current;
        }

        public MapTile.StatusFlags GetRoomConditions(MapTile tile, MapTile.StatusFlags current)
        {
            // Only a non-standard level overrides the tile: the tile's own low and high flags are
            // cleared first so that exactly one of them is set; at standard the tile's flags pass
            // through unchanged.
            if (_currentGravity != Gravity.Standard)
            {
                current &= ~(MapTile.StatusFlags.LowGravity | MapTile.StatusFlags.HighGravity);
            }

            if (_currentGravity == Gravity.Low)
            {
                current |= MapTile.StatusFlags.LowGravity;
            }
            else if (_currentGravity == Gravity.High)
            {
                current |= MapTile.StatusFlags.HighGravity;
            }

            return current;
        }

        public void Initialize(Ship ship)
        {
            _ship = ship;
        }

        public void Activate()
        {
            if (Ship.MapContainsData("DynamicGravity"))
            {
                // Convert.ToInt32 accepts the float that Save stores for the level.
                _currentGravity = (Gravity) Convert.ToInt32(Ship.GetMapData("DynamicGravity"));
                _gravityChangeDirection = Convert.ToInt32(Ship.GetMapData("DynamicGravityDirection"));
                _nextChangeTime = Convert.ToInt32(Ship.GetMapData("DynamicGravityTick"));
            }
            else
            {
                // Range with int arguments excludes the max, so this picks 0, 1 or 2.
                _currentGravity = (Gravity)UnityEngine.Random.Range(0, 3);
                if (_currentGravity == Gravity.Standard)
                {
                    // From standard either direction is valid; from an end only the inward
                    // direction is, so Low gets +1 and High gets -1.
                    _gravityChangeDirection = UnityEngine.Random.value < 0.5f ? -1 : 1;
                }
                else
                {
                    _gravityChangeDirection = _currentGravity == Gravity.Low ? 1 : -1;
                }
                // Three to five player turns from now; with 10 ticks per turn at time 200, the
                // change lands between 230 and 250.
                _nextChangeTime = Derelicts.GameManager.Clock.Time + UnityEngine.Random.Range(3, 6) * Derelicts.GameManager.Config.ticksPerPlayerTurn;
            }
            // Refreshes the panel so the rolled or restored level shows at once.
            UIManager.Instance.roomConditionsPanel.UpdateIcons();
            Events.OnTick += OnTick;
        }

        public void Deactivate()
        {   
            Events.OnTick -= OnTick;
        }

        public void Save()
        {
            Ship.SetMapData("DynamicGravity", (float) _currentGravity);
            Ship.SetMapData("DynamicGravityDirection", _gravityChangeDirection);
            Ship.SetMapData("DynamicGravityTick", _nextChangeTime);
        }
        
        private void OnTick(int time)
        {
            if (time >= _nextChangeTime)
            {
                // Trace: Standard with direction +1 becomes High and the clamp below sets
                // direction -1; the next change returns to Standard, then Low, where direction
                // flips back to +1.
                _currentGravity = (Gravity)((int)_currentGravity + _gravityChangeDirection);

                if (_currentGravity <= Gravity.Low)
                {
                    _currentGravity = Gravity.Low; // Overcomplicated for what it is, but it's in case of possible modifications to enums
                    _gravityChangeDirection = 1;
                }
                else if (_currentGravity >= Gravity.High)
                {
                    _currentGravity = Gravity.High;
                    _gravityChangeDirection = -1;
                }
                
                // Rescheduled from the game clock rather than the passed time, with the same
                // three-to-five-turn spread as Activate.
                _nextChangeTime = Derelicts.GameManager.Clock.Time + UnityEngine.Random.Range(3, 6) * Derelicts.GameManager.Config.ticksPerPlayerTurn;
            }
        }
        
        private string GetDescription(MapTile.StatusFlags condition)
        {
            string name = Localize.GetText($"Map/Hazard/{condition}/Name", Localize.TextTable.Default);
            string description = Localize.GetText($"Map/Hazard/{condition}/Description", Localize.TextTable.Default);
            
            return $"{name}: {description}";
        }
    }
}
