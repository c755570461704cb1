/*
 * Asset storing arrays of animation names for dodge, block, damage and death, each split by melee,
 * ranged and area attacks.
 */
using UnityEngine;

namespace Derelicts
{
    /// <summary>
    /// List of animations used by UnitView for different triggers
    /// </summary>
    [CreateAssetMenu(menuName="Derelicts/Unit Animations List")]
    public class UnitAnimations : ScriptableObject
    {
        public string[] dodgeMelee;
        public string[] dodgeRanged;
        public string[] dodgeArea;
        public string[] blockMelee;
        public string[] blockRanged;
        public string[] blockArea;
        public string[] damagedMelee;
        public string[] damagedRanged;
        public string[] damagedArea;
        public string[] deathMelee;
        public string[] deathRanged;
        public string[] deathArea;
    }
}
