/*
 * Serializable data that describes a ship condition by name, with its spawn weight, major flag and
 * allowed ship level range.
 */
using System;

namespace Derelicts
{
    [Serializable]
    public class ShipConditionParameters
    {
        public string conditionName;
        public bool majorCondition;
        public int spawnWeight;
        public int minShipLevel;
        public int maxShipLevel;
    }
}
