using UnityEngine;

namespace Derelicts
{
    /// <summary>
    /// The row of inventory filter buttons. It is hidden while an equipment slot filters the
    /// inventory, since that filter replaces the player's own.
    /// </summary>
    public class InventoryFilterButtons : MonoBehaviour
    {
        public void Show()
        {
            gameObject.SetActive(true);
        }

        public void Hide()
        {
            gameObject.SetActive(false);
        }
    }
}
