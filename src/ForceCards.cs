/*
 * Unity component holding a unit name, a discard flag and card-property strings.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Derelicts
{
    public class ForceCards : MonoBehaviour
    {
        public string unitName;
        public bool discard;

        [CardProperty]
        public List<string> cards;
    }
}
