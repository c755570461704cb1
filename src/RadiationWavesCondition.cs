/*
 * Moves a vertical band of 2 or 3 map columns across the map, one column per player turn, and adds
 * the Radiation flag to tiles inside it. The band covers columns from _waveX up to, but not
 * including, _waveX + _waveWidth. When it passes a map edge, it restarts at that edge with a new
 * width and heads back. Initialize must run first to read the map bounds; Activate restores or
 * starts the wave and subscribes OnTick, and Save writes all four values.
 */
using UnityEngine;

namespace Derelicts
{
    /// <summary>
    /// Radiation wave condition. Waves of radiation go through the ship
    /// </summary>
    public class RadiationWavesCondition : IShipCondition
    {
        private Ship _ship;
        private int _leftBorder;
        private int _rightBorder;
        private int _waveWidth;
        private int _waveX;
        private int _waveDirection;
        private int _nextTick;

        public string Name { get { return "RadiationWaves"; } }
        public string LocalizedName { get { return Localize.GetText("Map/Hazard/RadiationWaves/Name", Localize.TextTable.Default); } }

        public Sprite GetIcon() { return IconUtility.Instance.GetHazardIcon(MapTile.StatusFlags.Radiation); }
        public string GetCurrentDescription() { return null; }
        public bool IsActive()
        {
            // check if player is in wave
            var playerTile = GameManager.Player.CurrentTile;
            // Active only while the player's column lies inside the band.
            return playerTile.Position.x >= _waveX && playerTile.Position.x < _waveX + _waveWidth;
        }

        public MapTile.StatusFlags GetRoomConditionForIcon(MapTile tile, MapTile.StatusFlags current)
        {
            // check if tile is in wave
            if (tile.Position.x >= _waveX && tile.Position.x < _waveX + _waveWidth)
            {
                // For icons, the current flags are replaced by Radiation alone, whereas
                // GetRoomConditions ORs it in.
                return MapTile.StatusFlags.Radiation;
            }
            else
            {
                return current;
            }
        }

        public MapTile.StatusFlags GetRoomConditions(MapTile tile, MapTile.StatusFlags current)
        {
            // check if tile is in wave
            if (tile.Position.x >= _waveX && tile.Position.x < _waveX + _waveWidth)
            {
                current |= MapTile.StatusFlags.Radiation;
            }
            return current;
        }

        public void Initialize(Ship ship)
        {
            _ship = ship;
            var mapRect = GameManager.Instance.MapView.Map.Bounds;
            _leftBorder = (int)mapRect.min.x;
            _rightBorder = (int)mapRect.max.x;
        }

        public void Activate()
        {
            if (Ship.MapContainsData("RadiationWavesX"))
            {
                _waveX = System.Convert.ToInt32(Ship.GetMapData("RadiationWavesX"));
                _waveWidth = System.Convert.ToInt32(Ship.GetMapData("RadiationWavesWidth"));
                _waveDirection = System.Convert.ToInt32(Ship.GetMapData("RadiationWavesDirection"));
                _nextTick = System.Convert.ToInt32(Ship.GetMapData("RadiationWavesTick"));
            }

            // A zero width or direction means there is no usable saved wave, which is also the
            // state of a fresh instance. A random side is then chosen, and the first step comes
            // one turn later.
            if (_waveWidth == 0 || _waveDirection == 0)
            {
                InitializeWave(Random.value < 0.5f);
                _nextTick = GameManager.Clock.Time + GameManager.Config.ticksPerPlayerTurn;
            }
            Events.OnTick += OnTick;
        }

        public void Deactivate()
        {
            Events.OnTick -= OnTick;
        }

        public void Save()
        {
            Ship.SetMapData("RadiationWavesX", _waveX);
            Ship.SetMapData("RadiationWavesWidth", _waveWidth);
            Ship.SetMapData("RadiationWavesDirection", _waveDirection);
            Ship.SetMapData("RadiationWavesTick", _nextTick);
        }

        private void InitializeWave(bool startFromLeft)
        {
            _waveWidth = Random.Range(2, 4);
            if (startFromLeft)
            {
                _waveX = _leftBorder;
                _waveDirection = 1;
            }
            else
            {
                // Puts the band's last column on _rightBorder; for example, a right border of 9
                // and width 3 give _waveX 7, covering columns 7 to 9.
                _waveX = _rightBorder - _waveWidth + 1;
                _waveDirection = -1;
            }
        }

        private void OnTick(int time)
        {
            if (time >= _nextTick)
            {
                _waveX += _waveDirection;
                // The wave bounces. With borders 0 and 9 and width 3, moving right from 7 to 8
                // exceeds 9 - 3 + 1, so the wave restarts at the right edge moving left. Moving
                // left from 0 to -1 restarts it at column 0 moving right. Each restart picks a new
                // width.
                if (_waveX < _leftBorder) InitializeWave(true);
                else if (_waveX > (_rightBorder - _waveWidth + 1)) InitializeWave(false);
                _nextTick = GameManager.Clock.Time + GameManager.Config.ticksPerPlayerTurn;
            }
        }
    }
}
