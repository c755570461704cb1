/*
 * Which side gained an ambush, if any, with a critical variant for each side.
 */
using System.Xml.Schema;

namespace Derelicts
{
    public enum AmbushState
    {
        None,
        PlayerAmbush,
        PlayerAmbushCritical,
        EnemyAmbush,
        EnemyAmbushCritical
    }

}
