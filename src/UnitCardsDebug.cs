/*
 * Plain data holder pairing a unit name with card ID strings.
 */
using System.Xml.Serialization;
using UnityEngine;

namespace Derelicts
{
    public class UnitCardsDebug
    {
        public string unitName;
        public string[] cardIDs;
    }
}
