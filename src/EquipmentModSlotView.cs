/*
 * Slot view that also clears the control hint when the pointer leaves.
 */
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Derelicts
{
    public class EquipmentModSlotView : DragAndDropSlotView, IPointerExitHandler
    {
        public override void OnPointerExit(PointerEventData data)
        {
            base.OnPointerExit(data);
            UIManager.SetControlHint("");
        }
    }
}
