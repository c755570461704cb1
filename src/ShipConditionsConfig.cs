using System.Collections.Generic;
using UnityEngine;

namespace Derelicts
{
    /// <summary>
    /// Contains settings for ship conditions.
    /// </summary>
    [CreateAssetMenu(menuName = "Derelicts/Ship Conditions Config")]
    public class ShipConditionsConfig : ScriptableObject
    {
        // condition parameters
        public List<ShipConditionParameters> conditions;
    }
}
