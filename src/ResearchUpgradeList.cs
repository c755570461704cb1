/*
 * Builds the research group list. Entries from the database are grouped by their parent group, and
 * each parent becomes an upper-case heading, then one button per child group, then a spacer, all
 * placed under layout. Clicking a button raises onGroupSelected with that button's group, and the
 * first build also raises it once for the first button. The highlight is separate:
 * SetSelectedGroup and SetSelectedElement track one highlighted index in _elements. Only the first
 * Initialize builds anything; later calls just redo navigation setup.
 */
using InControl;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Derelicts
{
    public class ResearchUpgradeList : MonoBehaviour
    {
        public Transform layout;
        public GameObject groupElementPrefab;
        public GameObject upgradeElementPrefab;
        public GameObject spacerElementPrefab;

        private bool _isInitialized;
        /// <summary>
        /// Holds only the group buttons, not headings or spacers, so an index here is not a child
        /// index of layout.
        /// </summary>
        private List<ResearchListButton> _elements;
        /// <summary>
        /// -1 means no button is highlighted.
        /// </summary>
        private int _selectedIndex;

        public Action<ResearchGroup> onGroupSelected;

        public void Initialize ()
        {
            // The list already exists, so this only refreshes controller navigation over the
            // existing children.
            if (_isInitialized)
            {
                InputManager.Instance.SetupNavigation(layout, false);
                return;
            }

            _isInitialized = true;
            _elements = new List<ResearchListButton>();
            // Groups without a parent are left out. GroupBy yields parents in order of first
            // appearance and keeps each parent's children in database order, which fixes the
            // on-screen order.
            var groups = Database.Instance.GetEntries<ResearchGroup>()
                .Where(g => g.ParentGroup != null)
                .GroupBy(g => g.ParentGroup);
            foreach (var group in groups)
            {
                var groupElement = Instantiate(groupElementPrefab).GetComponent<TMPro.TextMeshProUGUI>();
                groupElement.text = group.Key.Entry.LocalizedName.ToUpper();
                groupElement.transform.SetParent(layout, false);

                foreach (var upgrade in group)
                {
                    var element = Instantiate(upgradeElementPrefab).GetComponent<ResearchListButton>();
                    element.Initialize(upgrade);
                    element.transform.SetParent(layout, false);
                
                    // Each button's listener captures its own group, so a click reports the group
                    // that button was built for.
                    var temp = upgrade;
                    element.GetComponent<Button>().onClick.AddListener(() => onGroupSelected.SafeInvoke(temp));
                
                    element.SetSelected(false);

                    // The button is linked to a ScrollController found three levels above layout,
                    // but only when both that controller and the ScrollButton exist.
                    if (element.GetComponent<ScrollButton>() && layout.parent.parent.parent.GetComponent<ScrollController>())
                    {
                        element.GetComponent<ScrollButton>().controller = layout.parent.parent.parent.GetComponent<ScrollController>();
                    }
                
                    _elements.Add(element);
                }

                var spacer = Instantiate(spacerElementPrefab);
                spacer.transform.SetParent(layout, false);
            }

            // Nothing is highlighted yet. The callback below tells listeners about the first
            // group, and a listener can then highlight it through SetSelectedGroup.
            _selectedIndex = -1;
            if (_elements.Count > 0)
            {
                onGroupSelected.SafeInvoke(_elements[0].Group);
            }

            InputManager.Instance.SetupNavigation(layout, false);
        }

        public void SetSelectedGroup(ResearchGroup group)
        {
            var index = _elements.FindIndex(e => e.Group == group);
            SetSelectedElement(index);
        }

        public void SetSelectedElement(int index)
        {
            // The previous highlight is cleared before the new index is applied, unless the index
            // is unchanged.
            if (index != _selectedIndex && _selectedIndex != -1)
            {
                _elements[_selectedIndex].SetSelected(false);
            }
            
            // Any index out of range clears the selection. For example, FindIndex returns -1 for
            // an unknown group, which leaves nothing highlighted.
            if (index >= 0 && index < _elements.Count)
            {
                _selectedIndex = index;
                _elements[_selectedIndex].SetSelected(true);
            }
            else
            {
                _selectedIndex = -1;
            }
        }

        public void Cleanup()
        {
            // Destroys headings, buttons and spacers alike. Unity defers Destroy to the end of the
            // frame, and _elements still holds its references afterwards.
            foreach (Transform t in layout)
            {
                Destroy(t.gameObject);
            }
        }
    }
}
