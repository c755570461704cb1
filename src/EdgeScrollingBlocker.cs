using UnityEngine;

namespace Derelicts
{
    /// <summary>
    /// Marks a UI object under which the mouse does not scroll the map at the screen edge; see
    /// PlayerController.
    /// </summary>
    public class EdgeScrollingBlocker : MonoBehaviour
    {
    }
}
