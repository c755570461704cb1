/*
 * Lays out four equipment rows, gives their twelve slots IDs, and fills them from a character's
 * inventory. It listens to slot click and select events from Events. A single click waits
 * DoubleClickInterval and then toggles an inventory filter for that slot's type. A double click in
 * inventory mode cancels that wait and unequips the item if the inventory has room. A slot ID maps
 * back to a row and slot by dividing by three, and the filter slot stays highlighted until
 * ResetFilter clears it.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Derelicts
{
    public class EquipmentPanel : MonoBehaviour
    {
        public EquipmentElement[] elements;

        const float DoubleClickInterval = 0.3f;

        bool _isInitialized;

        EquipmentModSlot _filterSlot;
        public EquipmentModSlot FilterSlot => _filterSlot;

        DragAndDropSlot _lastClickedSlot;
        Coroutine _clickChecker;

        private void OnEnable()
        {
            // Initialization runs once, while the event subscriptions are added on every enable
            // and removed on every disable.
            if (!_isInitialized)
            {
                Initialize();
                StartCoroutine(DelayedLayout());
            }
            Events.OnSlotClicked += OnSlotClicked;
            Events.OnSlotSelected += OnSlotSelected;
        }

        private void OnDisable()
        {
            Events.OnSlotClicked -= OnSlotClicked;
            Events.OnSlotSelected -= OnSlotSelected;
        }

        private IEnumerator DelayedLayout()
        {
            // Coroutine to let the layouts resolve before doing custom navigation setup

            yield return null;
            // FindSelectableOnRight picks the neighbour by on-screen position, so it is queried
            // only after two frames.
            yield return null;

            EquipmentModSlotView currentSlot;

            // Only slots 0 and 2 of rows 1 and 3 get this link.
            currentSlot = elements[1].modSlotViews[0];
            // Navigation is a struct, so it is copied, changed and assigned back; the neighbour
            // found now is stored as this view's right link.
            var nav = currentSlot.navigation;
            nav.selectOnRight = currentSlot.FindSelectableOnRight();
            currentSlot.navigation = nav;

            currentSlot = elements[1].modSlotViews[2];
            nav = currentSlot.navigation;
            nav.selectOnRight = currentSlot.FindSelectableOnRight();
            currentSlot.navigation = nav;

            currentSlot = elements[3].modSlotViews[0];
            nav = currentSlot.navigation;
            nav.selectOnRight = currentSlot.FindSelectableOnRight();
            currentSlot.navigation = nav;

            currentSlot = elements[3].modSlotViews[2];
            nav = currentSlot.navigation;
            nav.selectOnRight = currentSlot.FindSelectableOnRight();
            currentSlot.navigation = nav;
        }

        private void Initialize()
        {
            // Assign unique slot IDs
            for (int i = 0; i < 4; ++i)
            {
                elements[i].Initialize(this);
                for (int j = 0; j < elements[i].ModSlots.Length; ++j)
                {
                    // IDs run row by row, three per row; for example, row 2, slot 1 becomes 7.
                    if(elements[i].ModSlots[j] != null)
                        elements[i].ModSlots[j].SlotId = i * 3 + j;
                }
            }
            _isInitialized = true;
        }

        public void SetInventory(CharacterInventory inventory)
        {
            // This can be called before OnEnable, so it initializes on demand.
            if (!_isInitialized) Initialize();
            for (int i = 0; i < 4; ++i)
            {
                // Equipment with no allowed type is shown with a null type, and SetEquipment still
                // treats the row as usable because equipment is present.
                if (inventory.Equipment[i] != null && inventory.AllowedEquipmentTypes[i] == null)
                {
                    elements[i].SetEquipment(inventory.Equipment[i], null);
                }
                else if (inventory.Equipment[i] == null || inventory.AllowedEquipmentTypes[i].Equals(EquipmentType.None))
                {
                    // This branch is reached when there is no equipment or the type is None;
                    // checking the equipment first keeps a null type from being dereferenced. The
                    // row is cleared and dimmed even when a real type would be allowed.
                    elements[i].SetEquipment(null, EquipmentType.None);
                }
                else
                {
                    DatabaseEntryRef<EquipmentType> type = null;
                    if (inventory.AllowedEquipmentTypes != null)
                        type = inventory.AllowedEquipmentTypes[i];
                    elements[i].SetEquipment(inventory.Equipment[i], type);
                }
            }
        }

        public DragAndDropSlot GetSlot(int slotId)
        {
            // Example: ID 7 gives row 7 / 3 = 2 and slot 7 - 6 = 1.
            var index = slotId / 3;
            return elements[index].ModSlots[slotId - index * 3];
        }

        public void SelectSlot(int slotId)
        {
            var index = slotId / 3;
            var slot = elements[index].modSlotViews[slotId - index * 3];
            if (slot != null)
            {
                slot.Select();
                // The direct OnSelect call runs the select logic even when the view was already
                // selected, where Select alone would raise no event.
                slot.OnSelect(null);
            }
        }

        public void ResetFilter()
        {
            if (_filterSlot != null)
            {
                if (_filterSlot.View != null)
                {
                    _filterSlot.View.ResetHighlight();
                }
                _filterSlot = null;
            }

            // The inventory filter is cleared and the filter buttons are shown on every call, even
            // when there is no filter slot.
            CrewUI.Instance.InventoryPanel.SetEquipmentFilter(null);
            CrewUI.Instance.filterButtons.Show();
        }

        private void OnSlotClicked(DragAndDropSlot slot, int clickCount)
        {
            // Single click goes to a delay check in case we get a double click too

            if (clickCount == 1)
            {
                // A click on a slot other than _lastClickedSlot cancels any pending check; a new
                // check starts only when none is pending.
                if (slot != (DragAndDropSlot)_lastClickedSlot && _clickChecker != null)
                {
                    StopCoroutine(_clickChecker);
                    _clickChecker = null;
                }
                if (_clickChecker == null)
                {
                    _clickChecker = StartCoroutine(SingleClickCheck(slot));
                }
                else
                {
                    _lastClickedSlot = slot;
                }                
            }
            else if(CrewUI.Instance.Mode == CrewUI.UIMode.Inventory)
            {
                if(clickCount == 2)
                {
                    // Unity reports the first click before the double click, so that click's
                    // pending check is cancelled here; for example, clicks at 0 and 0.2 seconds
                    // unequip the item without also toggling the filter.
                    if (_clickChecker != null)
                    {
                        StopCoroutine(_clickChecker);
                        _clickChecker = null;
                    }
                    
                    TryUnequip(slot);
                }
            }
        }

        private IEnumerator SingleClickCheck(DragAndDropSlot slot)
        {
            var start = Time.time;
            // Time.time is scaled game time, so the wait is measured in game time.
            while (Time.time < start + DoubleClickInterval)
            {
                yield return null;
            }
            SingleClickSlot(slot);
            _clickChecker = null;
        }

        private void SingleClickSlot(DragAndDropSlot slot)
        {
            // Clicking the current filter slot again turns the filter off and restores the hint
            // that offers it.
            if (slot == _filterSlot)
            {
                ResetFilter();
                if (CrewUI.Instance.Mode == CrewUI.UIMode.Inventory)
                    UIManager.SetControlHint(Localize.GetText("UI/EquipmentFilterHint", Localize.TextTable.Default));
                return;
            }

            if (!(slot is EquipmentModSlot))
                return;

            // new targeted filter for equipment slots
            ResetFilter();

            // The old filter is cleared before the mode check, so outside inventory mode a click
            // only removes the filter.
            if (CrewUI.Instance.Mode != CrewUI.UIMode.Inventory) return;

            CrewUI.Instance.UnfocusItem();

            var moddedSlot = (EquipmentModSlot)slot;
            // A slot with no allowed type cannot be filtered for, so it is left without a
            // highlight.
            if (moddedSlot.AllowedType == null) return;

            // highlight the slot, and set a filter on the inventory
            _filterSlot = moddedSlot;
            moddedSlot.View.SetHighlight(new Color(0.8f, 0.8f, 0.8f));
            UIManager.SetControlHint(Localize.GetText("UI/ResetEquipmentFilterHint", Localize.TextTable.Default));

            var filter = new InventoryFilter();
            filter.IsActive = true;
            filter.IsCore = moddedSlot.IsCoreSlot;
            if (moddedSlot.IsCoreSlot)
            {
                filter.EquipmentSlotType = moddedSlot.AllowedType._IDSurrogate;
            }
            else
            {
                // An extension slot filters by its row's core type when a core is equipped, and
                // otherwise by the slot's allowed type.
                var core = moddedSlot.Element.ModSlots[0].Item as InventoryItem;
                if (core == null)
                    filter.EquipmentSlotType = moddedSlot.AllowedType._IDSurrogate;
                else
                    filter.EquipmentSlotType = core.EquipmentType._IDSurrogate;
            }

            CrewUI.Instance.InventoryPanel.SetEquipmentFilter(filter);
            CrewUI.Instance.filterButtons.Hide();
        }

        private void TryUnequip(DragAndDropSlot slot)
        {
            // Is this an equipment core slot?
            var equipSlot = slot as EquipmentModSlot;
            if (equipSlot != null)
            {
                var core = equipSlot.Item as InventoryItem;
                if (core == null) return;

                // Check to see if we have enough free inventory space
                int neededSpace = 1;
                // A core brings its extensions along, because DragAndDropSlotChanged on slot 0
                // runs CheckExtensionMods; for example, a core with two extensions needs three
                // free spaces.
                if(core.IsCore)
                {
                    neededSpace += equipSlot.Element.Equipment.GetExtensions().Length;
                }
                
                if(GameManager.State.Inventory.HasRoom(neededSpace))
                {
                    GameManager.State.Inventory.AddItem(core);
                    // Passing null through the owner clears both the model and the slot, then
                    // refreshes the crew panels.
                    equipSlot.Element.DragAndDropSlotChanged(equipSlot, null);
                    AudioManager.PlayUISound("Inventory Slot Drop");
                    Events.SlotDeselected(slot);
                }
                else
                    DerelictsDialogueUI.Instance.ShowAlert(Localize.GetText("UI/InventoryFull"), 2);
            }
        }

        private void OnSlotSelected(DragAndDropSlot slot)
        {
            // Control hints appear only in inventory mode; they offer to set or to reset the
            // filter, depending on whether this slot is the filter slot.
            if (CrewUI.Instance.Mode != CrewUI.UIMode.Inventory) return;
            if (slot is EquipmentModSlot)
            {
                if(slot == _filterSlot)
                    UIManager.SetControlHint(Localize.GetText("UI/ResetEquipmentFilterHint", Localize.TextTable.Default));
                else
                    UIManager.SetControlHint(Localize.GetText("UI/EquipmentFilterHint", Localize.TextTable.Default));
            }
        }
    }
}
