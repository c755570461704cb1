/*
 * An asset authored in the editor that describes a ship, created from the Derelicts/Ship Info
 * asset menu. SavedShipInfo copies these fields, and applies shipLevel only when shipTemplate is
 * set.
 */
using UnityEngine;
using UnityEngine.Serialization;

namespace Derelicts
{
    [CreateAssetMenu(menuName = "Derelicts/Ship Info")]
    public class SceneShipInfo : ScriptableObject
    {
        public string shipName;
        public string mapName;
        public ShipParametersTemplate shipTemplate;
        public int travelPrice;
        public int shipLevel;
        public string registry;
        public float heading;
        public float distance;
        public string mass;
        public string colorTheme;
        public string[] shipConditions;
    }
}
