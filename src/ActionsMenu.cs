/*
 * Builds a scrollable menu of crew actions with one instantiated element per action, and refreshes
 * every element's availability and stock display whenever an inventory item changes or the player
 * moves. Initialize must run first: it fills the action list, creates the elements, sets the
 * starting scroll position and subscribes to the events that OnDestroy later removes. Scroll
 * position is kept as _bottomElementIndex. The step buttons change it directly, and the
 * ScrollRect's value-changed callback recomputes it from the normalized position, with
 * NumItemsInView rows visible at once. Clicking an available element plays a sound and executes
 * its action.
 */
using System.Collections.Generic;
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;

namespace Derelicts
{
    public class ActionsMenu : MonoBehaviour
    {
        public ScrollRect scrollRect;
        public Button scrollUpButton;
        public Button scrollDownButton;
        public RectTransform layout;
        public GameObject listElement;

        /// <summary>
        /// Static, so every menu instance shares one list, and each Initialize call replaces it.
        /// </summary>
        private static List<ICrewAction> _actions;
        /// <summary>
        /// Scroll step where 0 matches verticalNormalizedPosition 0 and Count - NumItemsInView
        /// matches 1.
        /// </summary>
        private int _bottomElementIndex;
        private List<ActionsMenuElement> _elements;
        private bool _isInitialized;

        private const int NumItemsInView = 5;

        public void Initialize()
        {
            _actions = new List<ICrewAction>();
            _actions.Add(
                new GenericItemAction("Small Energy Cell",
                    "ItemIcons/Actions/ui-handdrawn-actions-menu-items-energy-cell-small.png",
                    "ItemIcons/Actions/ui-handdrawn-actions-menu-items-energy-cell-small.png"));
            _actions.Add(
                new GenericItemAction("Medium Energy Cell",
                    "ItemIcons/Actions/ui-handdrawn-actions-menu-items-energy-cell-medium.png",
                    "ItemIcons/Actions/ui-handdrawn-actions-menu-items-energy-cell-medium.png"));
            _actions.Add(new PowerGeneratorAction());
            _actions.Add(new HazardProtectionAction());
            _actions.Add(new ExtractionBeaconAction());
            // RestAction is listed only when DLC1 is installed, which shifts the index, and so the
            // border sprite, of every element after it.
            if (GameManager.SaveManager.DLC.IsDLCInstalled((int)DLCManager.DLCType.DLC1))
            {
                _actions.Add(new RestAction());
            }
            _actions.Add(
                new GenericItemAction("Scavenging Kit",
                    "ItemIcons/Actions/ui-handdrawn-actions-menu-items-scavenging-kit.png",
                    "ItemIcons/Actions/ui-handdrawn-actions-menu-items-scavenging-kit-unavailable.png"));

            _elements = new List<ActionsMenuElement>();

            var index = 0;
            foreach (var action in _actions)
            {
                var newElement = Instantiate(listElement).GetComponent<ActionsMenuElement>();
                newElement.transform.SetParent(layout, false);
                // The running index picks the element's border sprite, and OnClick is the callback
                // the element invokes when it is clicked while available.
                newElement.Initialize(index, action, OnClick);
                _elements.Add(newElement);
                index++;
            }

            // Starts the view at the top (normalized 1), then syncs _bottomElementIndex and both
            // button states to that position before any scrolling happens.
            scrollRect.verticalNormalizedPosition = 1f;
            OnScrollValueChanged(Vector2.zero);

            // These two subscriptions are removed in OnDestroy.
            GameManager.State.Inventory.OnItemChanged += OnItemChanged;
            Events.OnPlayerMoved += OnPlayerMoved;
            _isInitialized = true;
            UpdateMenu();
        }

        private void OnDestroy()
        {
            // The inventory handler is removed only while a GameManager instance still exists; the
            // static Events handler is removed either way.
            if (GameManager.HasInstance)
            {
                GameManager.State.Inventory.OnItemChanged -= OnItemChanged;
            }

            Events.OnPlayerMoved -= OnPlayerMoved;
        }

        private void OnItemChanged(int index, InventoryItem item)
        {
            UpdateMenu();
        }

        private void OnPlayerMoved(Vector2i pos)
        {
            UpdateMenu();
        }

        public void UpdateMenu()
        {
            // UpdateMenu is public and can be reached by events, so it does nothing until
            // Initialize has created _elements.
            if (!_isInitialized)
            {
                return;
            }

            foreach (var element in _elements)
            {
                element.UpdateStatus();
            }
        }

        private void OnClick(ICrewAction action)
        {
            AudioManager.PlayUISound("Recharging Energy");
            action.Execute();
        }

        private void UpdateListPosition()
        {
            // With five or fewer elements everything fits, so both step buttons are disabled and
            // no tween runs.
            if (_elements.Count <= NumItemsInView)
            {
                scrollDownButton.interactable = false;
                scrollUpButton.interactable = false;
                return;
            }

            // Example: 8 elements give 3 steps, so _bottomElementIndex 1 tweens the view to 1/3
            // over 0.1 s.
            var yNormalizedPos = (float)_bottomElementIndex / (_elements.Count - NumItemsInView);
            scrollRect.DOVerticalNormalizedPos(yNormalizedPos, 0.1f);
            scrollDownButton.interactable = _bottomElementIndex > 0;
            scrollUpButton.interactable = _bottomElementIndex + NumItemsInView < _elements.Count;
        }

        public void OnScrollUp()
        {
            // Clamped so the index never passes the last step, Count - NumItemsInView.
            _bottomElementIndex = Mathf.Min(_bottomElementIndex + 1, _elements.Count - NumItemsInView);
            UpdateListPosition();
        }

        public void OnScrollDown()
        {
            _bottomElementIndex = Mathf.Max(_bottomElementIndex - 1, 0);
            UpdateListPosition();
        }

        public void OnScrollValueChanged(Vector2 pos)
        {
            // The ScrollRect can raise this callback before Initialize has created the elements.
            if (_elements == null)
            {
                return;
            }

            // Update the _bottomElementIndex based on the current scroll rect position
            _bottomElementIndex = Stats.RoundToInt((_elements.Count - NumItemsInView) * scrollRect.verticalNormalizedPosition);

            // Small margins let the buttons disable at either end even when the position settles
            // just short of 0 or 1.
            scrollDownButton.interactable = scrollRect.verticalNormalizedPosition > 0.001f;
            scrollUpButton.interactable = scrollRect.verticalNormalizedPosition < 0.999f;
        }
    }
}
