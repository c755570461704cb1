/*
 * The five card categories, with None as the default value.
 */
using System.Xml.Schema;

namespace Derelicts
{
    public enum CardType
    {
        None,
        Weapon,
        Tech,
        Medical,
        Speech,
        Scavenging,
    }
}
