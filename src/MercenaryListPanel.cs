/*
 * Builds rows of MercenaryListElement from either a mercenary list or the crew list, and reports
 * the clicked row's index through OnMercenarySelected. Both setters destroy the existing children
 * of layout, add one element per entry and then set up input navigation over layout. Each
 * element's click is bound to SelectMercenary with its own index, which highlights that row and
 * raises the event.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;

namespace Derelicts
{
    public class MercenaryListPanel : MonoBehaviour
    {
        public event Action<int> OnMercenarySelected;

        public GameObject elementPrefab;

        public RectTransform layout;

        private List<MercenaryListElement> _elements = new List<MercenaryListElement>();

        public void SetMercenaries(List<Mercenary> mercs, bool hireMode)
        {
            foreach (RectTransform t in layout)
            {
                // Unity defers Destroy to the end of the frame, so _elements is cleared separately
                // to drop the old rows from this panel's bookkeeping at once.
                Destroy(t.gameObject);
            }

            _elements.Clear();
            for (var i = 0; i < mercs.Count; i++)
            {
                // When hireMode is false, -1 is passed, so the rows show health instead of a
                // price.
                AddElement(mercs[i].Character, i, hireMode ? mercs[i].HireCost : -1, false);
            }
            InputManager.Instance.SetupNavigation(layout, false);
        }

        public void SetCharacters(List<Character> characters)
        {
            foreach (RectTransform t in layout)
            {
                Destroy(t.gameObject);
            }

            _elements.Clear();
            for (var i = 0; i < characters.Count; i++)
            {
                AddElement(characters[i], i, -1, true);
            }
            InputManager.Instance.SetupNavigation(layout,false);
        }

        private void AddElement(Character character, int index, int hireCost, bool isCrew)
        {
            var e = Instantiate(elementPrefab).GetComponent<MercenaryListElement>();
            e.transform.SetParent(layout, false);
            e.SetCharacter(character, hireCost);
            // index is this call's parameter, so each row's listener reports its own position.
            e.GetComponent<Button>().onClick.AddListener(delegate { SelectMercenary(index); });
            // The scroll controller is linked only when the element has a ScrollButton and the
            // layout's grandparent has a ScrollController.
            if (e.GetComponent<ScrollButton>() && layout.parent.parent.GetComponent<ScrollController>())
            {
                e.GetComponent<ScrollButton>().controller = layout.parent.parent.GetComponent<ScrollController>();
            }

            e.isCrew = isCrew;
            _elements.Add(e);
        }

        public void ClearSelection()
        {
            foreach (var e in _elements)
            {
                e.IsSelected = false;
            }
        }

        public void SetSelectedButton(int index)
        {
            for (var i = 0; i < _elements.Count; i++)
            {
                // An out-of-range index, such as -1, leaves every row unselected.
                _elements[i].IsSelected = i == index;
            }
        }

        public void SelectMercenary(int index)
        {
            SetSelectedButton(index);
            // An out-of-range index is reported as -1, so listeners can treat it as no selection.
            if (index >= 0 && index < _elements.Count)
            {
                OnMercenarySelected.SafeInvoke(index);
            }
            else
            {
                OnMercenarySelected.SafeInvoke(-1);
            }
        }

        public void SelectMercButton()
        {
            // Requires at least one element, since _elements[0] is read unchecked.
            SetSelectedButton(0);
            if (_elements[0].GetComponent<Button>())
            {
                // We need to set the button as selected and push a BaseEventData
                // so it uses the same select code.
                _elements[0].GetComponent<Button>().Select();
            }
        }
    }
}
