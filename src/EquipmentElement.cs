/*
 * Manages one equipment row of three mod slots, where index 0 is the core and 1 and 2 are
 * extensions, and acts as their drag-and-drop owner. The panel calls Initialize once, then
 * SetEquipment to show a character's item and allowed type; a row with neither is dimmed and
 * disabled. Drops arrive in DragAndDropSlotChanged, which writes the mod into the Equipment model
 * and the slot. A core change runs CheckExtensionMods, which returns extensions that no longer fit
 * to the inventory.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Derelicts
{
    public class EquipmentElement : MonoBehaviour, IDragAndDropSlotOwner
    {
        public EquipmentModSlotView[] modSlotViews;
        public TextMeshProUGUI title;
        public EquipmentPanel Panel { get; set; }

        int _index;
        EquipmentModSlot[] _modSlots; // 0 is core slot, 1 and 2 are mod slots
        public Equipment Equipment { get; private set; }
        DatabaseEntryRef<EquipmentType> _allowedType;

        public EquipmentModSlot[] ModSlots => _modSlots;
        public DatabaseEntryRef<EquipmentType> AllowedType => _allowedType;

        public bool ShowNewItemDot => false;

        public void Initialize(EquipmentPanel panel)
        {
            Panel = panel;
            _modSlots = new EquipmentModSlot[3];
            // The array always has three entries, but only as many are filled as there are views,
            // which is why GetSlot skips nulls.
            for (int i = 0; i < modSlotViews.Length; ++i)
            {
                _modSlots[i] = new EquipmentModSlot();
                _modSlots[i].View = modSlotViews[i];
                _modSlots[i].Initialize(this, i == 0);
            }
        }

        public void SetEquipment(Equipment equipment, DatabaseEntryRef<EquipmentType> equipmentType)
        {
            _allowedType = equipmentType;
            title.text = equipmentType?.Entry.LocalizedName;
            var canvasGroup = GetComponent<CanvasGroup>();
            // A row is usable when it holds equipment or has a real allowed type; disabled views
            // no longer receive pointer and selection events.
            if (equipment != null || (_allowedType != null && !_allowedType.Equals(EquipmentType.None)))
            {
                canvasGroup.alpha = 1f;
                for (int i = 0; i < _modSlots.Length; ++i)
                    _modSlots[i].View.enabled = true;
            }
            else
            {
                canvasGroup.alpha = 0.5f;
                for (int i = 0; i < _modSlots.Length; ++i)
                    _modSlots[i].View.enabled = false;
            }
            
            Equipment = equipment;
            _modSlots[0].SetItem(equipment != null ? equipment.Mods[0] : null);
            _modSlots[0].AllowedType = _allowedType;
            _modSlots[0].View.ResetHighlight();

            // Extension slots get the same allowed type as the core, and each highlight is reset
            // so no leftover filter colour remains.
            for (int i = 1, count = 2; i <= count; ++i)
            {
                _modSlots[i].AllowedType = _allowedType;
                _modSlots[i].SetItem(equipment != null ? equipment.Mods[i] : null);
                _modSlots[i].View.ResetHighlight();
            }
        }

        public void CheckExtensionMods()
        {
            if (Equipment != null)
            {
                var core = _modSlots[0].Item as InventoryItem;
                for (int i = 1; i <= 2; ++i)
                {
                    if (_modSlots[i].Item != null)
                    {
                        var mod = _modSlots[i].Item as InventoryItem;
                        if (mod != null && mod.IsEquipment)
                        {
                            // With no core, every equipment extension is returned and cleared from
                            // both the model and its slot; for example, removing the core sends
                            // both extensions to the inventory.
                            if (core == null || !mod.IsCompatibleWith(core))
                            {
                                Debug.Log("movetoinventory " + mod.Name);
                                GameManager.State.Inventory.AddItem(mod);
                                Equipment.SetMod(i, null);
                                _modSlots[i].SetItem(null);
                            }
                        }
                    }
                }
            }
        }

        public DragAndDropSlot GetSlot(int slotId)
        {
            foreach (var slot in ModSlots)
                if (slot != null && slot.SlotId == slotId) return slot;
            return null;
        }

        public void DragAndDropSlotChanged(DragAndDropSlot slot, IDragAndDropObject item)
        {
            // The slot's position in _modSlots is its mod index in the Equipment model, so slot 0
            // writes the core.
            var modIndex = System.Array.IndexOf(_modSlots, slot);
            Equipment.SetMod(modIndex, item as InventoryItem);
            slot.SetItem(item);

            // Only a core change can make the extensions incompatible.
            if (modIndex == 0)
                CheckExtensionMods();
            
            // Refresh panels since mods can change equip requirements and equipment power
            CrewUI.Instance.CharacterPanel.UpdatePanel();
            CrewUI.Instance.SkillsPanel.UpdatePanel();
            GameManager.AchievementTracker.CheckEquipment();
        }

        public void DragAndDropItemActivated(DragAndDropSlot slot, IDragAndDropObject item)
        {
        }

        public void DragAndDropSlotRightClicked(DragAndDropSlot slot)
        {
        }
    }
}
