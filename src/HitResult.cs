/*
 * Possible outcomes of a hit attempt, with None as the default value.
 */
using System.Xml.Schema;

namespace Derelicts
{
    public enum HitResult
    {
        None,
        Missed,
        Evaded,
        Hit,
        Misfire,
        Retargeted
    }
}
