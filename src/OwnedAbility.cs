/*
 * Holds a character ability together with a rank and a count of selected cards.
 */
using UnityEngine;

namespace Derelicts
{
    public class OwnedAbility
    {
        // dynamic stuff for ownedabilities

        public CharacterAbility ability;
        public int rank;

        public int numCardsSelected;
    }
}
