using System;
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Derelicts
{
	/// <summary>
	/// Paged view over an ItemInventory, seen through an InventorySlotMap so a filter can show a
	/// subset; slot IDs are map indexes offset by 100.
	/// </summary>
	public class InventoryPanel : MonoBehaviour, IDragAndDropSlotOwner
	{
		public GameObject slotPrefab;
		public TextMeshProUGUI titleText;
		public GameObject filterButtonLayout;

		public event Action OnLayoutValid;
		public event Action<int> OnShowPage;
		public event Action<InventoryPanelSlot> OnSlotMenuClick;

		private RectTransform _layout;
		private ItemInventory _inventory;
		private InventorySlotMap _slotMap;

		private int _currentPage;
		private int _slotsPerPage;
		private int _numPages;
		private List<InventoryPanelSlotView> _slotViews;
		private List<InventoryPanelSlot> _slots;

		private bool _isLayoutValid;
		private bool _isInLayout;
		private bool _needsLayout;
		private bool _eventsHooked;
		private Vector2i _pageSize;
		private int _initialPage;
		private Coroutine _pageHoverCoroutine;

		private InventoryFilter _equipmentFilter;

		// Properties.
		public ItemInventory Inventory => _inventory;
		public bool EnableItemUse { get; set; }
		public int NumItemsPerPage => _slotsPerPage;
		public Vector2i PageSize => _pageSize;
		public int CurrentPage => _currentPage;
		public bool ShowNewItemDot { get; set; }
		public bool EnableFilters { get; set; }

		private void Awake()
		{
			Initialize();
		}

		private void Start()
		{
		}

		public void Initialize()
		{
			// Find layout and setup.
			_layout = transform.Find("Frame/InventorySlotLayout") as RectTransform;

			// Setup lists.
			_slots = new List<InventoryPanelSlot>();
			_slotViews = new List<InventoryPanelSlotView>();

			// Filter button.
			ShowNewItemDot = true;
		}

		private void OnEnable()
		{
			// _eventsHooked keeps a re-enable from subscribing the inventory handlers twice when
			// SetInventory already hooked them.
			if (_inventory != null && !_eventsHooked)
			{
				_inventory.OnItemChanged += OnItemChanged;
				_inventory.OnInventoryResized += OnInventoryResized;
				Events.OnDragAndDropFinished += OnDragAndDropFinished;
				_eventsHooked = true;
			}

			if (InputManager.HasInstance)
			{
				// Buttons.
				InputManager.Instance.AddListener(InputManager.InventoryActions.NextPage, OnNextPage);
				InputManager.Instance.AddListener(InputManager.InventoryActions.PreviousPage, OnPreviousPage);

				// Controller navigation.
				InputManager.Instance.AddListener(InputManager.Actions.MoveDown, OnControllerMovement);
				InputManager.Instance.AddListener(InputManager.Actions.MoveLeft, OnControllerMovement);
				InputManager.Instance.AddListener(InputManager.Actions.MoveRight, OnControllerMovement);
				InputManager.Instance.AddListener(InputManager.Actions.MoveUp, OnControllerMovement);
			}
		}

		private void OnDisable()
		{
			UnsubscribeEvents();
		}

		private void OnDestroy()
		{
			UnsubscribeEvents();
		}

		/// <summary>
		/// Runs from both OnDisable and OnDestroy; removing a handler that is not attached is
		/// harmless for C# events.
		/// </summary>
		private void UnsubscribeEvents()
		{
			if (_inventory != null)
			{
				_inventory.OnItemChanged -= OnItemChanged;
				_inventory.OnInventoryResized -= OnInventoryResized;
				Events.OnDragAndDropFinished -= OnDragAndDropFinished;
				_eventsHooked = false;
			}

			if (InputManager.HasInstance)
			{
				InputManager.Instance.RemoveListener(InputManager.InventoryActions.NextPage, OnNextPage);
				InputManager.Instance.RemoveListener(InputManager.InventoryActions.PreviousPage, OnPreviousPage);

				// Controller navigation.
				InputManager.Instance.RemoveListener(InputManager.Actions.MoveDown, OnControllerMovement);
				InputManager.Instance.RemoveListener(InputManager.Actions.MoveLeft, OnControllerMovement);
				InputManager.Instance.RemoveListener(InputManager.Actions.MoveRight, OnControllerMovement);
				InputManager.Instance.RemoveListener(InputManager.Actions.MoveUp, OnControllerMovement);
			}
		}

		/// <summary>
		/// Unhooks the previous inventory before replacing it so its events no longer reach this
		/// panel.
		/// </summary>
		public void SetInventory(ItemInventory inventory, int initialPage = 0)
		{
			if (_inventory != null && _eventsHooked)
			{
				_inventory.OnItemChanged -= OnItemChanged;
				_inventory.OnInventoryResized -= OnInventoryResized;
				Events.OnDragAndDropFinished -= OnDragAndDropFinished;
				_eventsHooked = false;
			}

			_inventory = inventory;
			// Sorting happens before the slot map is built so the map indexes the sorted order.
			if (_inventory.KeepSorted)
				_inventory.SortByTypeAndLevel();

			_slotMap = new InventorySlotMap(_inventory);

			// Register events.
			_inventory.OnItemChanged += OnItemChanged;
			_inventory.OnInventoryResized += OnInventoryResized;
			Events.OnDragAndDropFinished += OnDragAndDropFinished;
			_eventsHooked = true;

			// Layout.
			_isLayoutValid = false;
			_initialPage = initialPage;

			// Does nothing unless EnableFilters is set; the layout then happens on the next Show.
			UpdateFilter();
		}

		public void UpdateFilter()
		{
			if (_slotMap == null || !EnableFilters)
				return;

			// Keeps the current page across the relayout; LayoutSlots clamps it if the filtered
			// list is shorter.
			_initialPage = _currentPage;

			var filter = _equipmentFilter ?? GameManager.State.InventoryFilter;
			_slotMap.SetFilter(filter);

			// If we're valid, we can just start layout here.
			if (_isLayoutValid && !_isInLayout && gameObject.activeInHierarchy)
			{
				_isInLayout = true;
				StartCoroutine(DelayedLayout());
			}
		}

		public void SetEquipmentFilter(InventoryFilter filter)
		{
			// Skips work only when both old and new are null; with a null filter the game-state
			// filter is used.
			if (_equipmentFilter == null && filter == null)
				return;

			_equipmentFilter = filter;
			UpdateFilter();
		}

		public void Show()
		{
			if (!_isLayoutValid)
			{
				if (!_isInLayout)
				{
					_needsLayout = false;
					_isInLayout = true;
					StartCoroutine(DelayedLayout());
				}
			}
			else
			{
				ShowPage(_currentPage);
			}
		}

		/// <summary>
		/// Slot building waits a frame so the GridLayoutGroup has real sizes, and navigation waits
		/// one more so the new slots are placed before neighbours are found.
		/// </summary>
		private IEnumerator DelayedLayout()
		{
			// Wait 2 frames for layout to initialize.
			yield return null;
			LayoutSlots();

			// Again, wait another frame for the layout to be correct.
			yield return null;
			SetNavigation();
		}

		/// <summary>
		/// Rebuilds every slot view from scratch, so any reference to an old view goes stale after
		/// this call.
		/// </summary>
		public void LayoutSlots()
		{
			// Create the slot blueprints first (if not created ahead of time).
			UIHelpers.CalculateGridLayoutDimensions(_layout.GetComponent<GridLayoutGroup>(), out var pageRows, out var pageColumns, true);
			if (_slotsPerPage == 0 || pageRows * pageColumns != _slotsPerPage)
				_slotsPerPage = pageRows * pageColumns;

			// Clean up the old list from a previous inventory.
			foreach (var slot in _slotViews)
				Destroy(slot.gameObject);
			_slotViews.Clear();

			// Create the new list with the correct number of slots.
			for (int i = 0; i < _slotsPerPage; i++)
			{
				var slot = Instantiate(slotPrefab).GetComponent<InventoryPanelSlotView>();
				_slotViews.Add(slot);
				_slotViews[i].transform.SetParent(_layout, false);
			}

			// Calculate the page count.
			_pageSize = new Vector2i(pageRows, pageColumns);
			// Example: 25 mapped items at 4x3 = 12 slots per page gives CeilToInt(25/12) = 3
			// pages.
			_numPages = Mathf.CeilToInt((float)_slotMap.Length / (float)_slotsPerPage);
			// With an empty map _numPages is 0, so the upper bound is kept at 0 and the page
			// is 0.
			_currentPage = Mathf.Clamp(_initialPage, 0, Mathf.Max(0, _numPages - 1));

			// Layout is valid.
			_isInLayout = false;
			_isLayoutValid = true;
			_needsLayout = false;
			ShowPage(_currentPage);
		}

		public void SetNavigation()
		{
			// Create the slot blueprints first (if not created ahead of time).
			UIHelpers.CalculateGridLayoutDimensions(_layout.GetComponent<GridLayoutGroup>(), out var pageRows, out var pageColumns, true);
			if (_slotsPerPage == 0 || pageRows * pageColumns != _slotsPerPage)
				_slotsPerPage = pageRows * pageColumns;

			for (int i = 0; i < _slotsPerPage; i++)
			{
				var nav = _slotViews[i].navigation;
				nav.mode = Navigation.Mode.Explicit;
				// Up is i - pageColumns, right is i + 1 unless i + 1 is a multiple of pageColumns.
				nav.selectOnUp = (i < pageColumns) ? null : _slotViews[i - pageColumns];
				nav.selectOnRight = ((i + 1) % pageColumns == 0) ? null : _slotViews[i + 1];
				nav.selectOnLeft = _slotViews[i].FindSelectableOnLeft();
				nav.selectOnDown = _slotViews[i].FindSelectableOnDown();
				_slotViews[i].navigation = nav;
			}
		}

		public DragAndDropSlot GetSlot(int slotId)
		{
			// Slot IDs start at 100, so 100 maps to index 0.
			int realSlotId = slotId - 100;
			if (realSlotId < PageStartIndex() || realSlotId > PageEndIndex())
				return null;

			// _slots only holds the current page, so the index is taken relative to the page
			// start.
			return _slots[realSlotId - PageStartIndex()];
		}

		public void SelectSlot(int slotId)
		{
			int realSlotId = slotId - 100;
			if (realSlotId >= PageStartIndex() && realSlotId <= PageEndIndex())
				GetSlot(slotId).View.Select();
		}

		public void ShowPage(int page)
		{
			// Set the page indicator.
			_currentPage = Mathf.Clamp(page, 0, Mathf.Max(0, _numPages - 1));
			if (titleText != null)
			{
				// The title uses the requested page, not the clamped one.
				string text = string.Format(Localize.GetText("Inventory/Title", Localize.TextTable.Default), page + 1, _numPages);
				titleText.text = text;
			}

			// Remove all current slots.
			_slots.Clear();

			// How many slots were are going to show? (It could be the full page or some subset based on how many items we actually have.)
			int inventoryIndex = _slotsPerPage * _currentPage;
			// The last page can be partial: with 25 items and 12 per page, page 2 starts at 24 and
			// shows 1 slot.
			int slotsToShow = Mathf.Min(_slotsPerPage, _slotMap.Length - inventoryIndex);

			// Create only the slots that are needed for this page.
			for (int i = 0; i < slotsToShow; i++)
			{
				_slots.Add(new InventoryPanelSlot());
				_slots[i].SlotId = 100 + inventoryIndex + i;
				_slots[i].View = _slotViews[i];
				_slots[i].Initialize(this);
				
				_slots[i].View.gameObject.SetActive(true);
				_slots[i].SetItem(_slotMap.GetItem(inventoryIndex + i));
			}

			// Make sure we disable the extra slots.
			for (int i = slotsToShow; i < _slotsPerPage; i++)
				_slotViews[i].gameObject.SetActive(_numPages > 0 && _currentPage < _numPages - 1);

			// Notify.
			OnLayoutValid.SafeInvoke();
			OnShowPage.SafeInvoke(page);
		}

		private void OnControllerMovement()
		{
			// Check the current selected object.  If it isn't us, then we can add the default navigation.
			var selectedObject = EventSystem.current.currentSelectedGameObject;
			// Only takes focus when nothing usable is selected, so it does not override existing
			// navigation.
			if (selectedObject == null || !selectedObject.activeInHierarchy)
				_slotViews[0].Select();
		}

		public void OnPreviousPage()
		{
			var newPage = _currentPage - 1;
			// Paging wraps around in both directions; with one page nothing changes.
			if (newPage < 0)
				newPage = _numPages - 1;

			if (newPage != _currentPage)
				ShowPage(newPage);
		}

		public void OnNextPage()
		{
			var newPage = _currentPage + 1;
			if (newPage >= _numPages)
				newPage = 0;

			if (newPage != _currentPage)
				ShowPage(newPage);
		}

		public void OnPageButtonHoverStart(int direction)
		{
			// Auto-paging only while dragging, so an item can be carried to another page.
			if (DragAndDropHandler.Instance.IsDragging)
				_pageHoverCoroutine = StartCoroutine(PageHover(direction));
		}

		public void OnPageButtonHoverEnd()
		{
			if (_pageHoverCoroutine != null)
			{
				StopCoroutine(_pageHoverCoroutine);
				_pageHoverCoroutine = null;
			}
		}

		private IEnumerator PageHover(int direction)
		{
			// Waits 0.3s before the first turn, then turns every 0.8s until hover ends.
			yield return new WaitForSeconds(0.3f);

			var wait = new WaitForSeconds(0.8f);
			while (true)
			{
				if (direction > 0)
					OnNextPage();
				else
					OnPreviousPage();

				yield return wait;
			}
		}

		public int PageStartIndex()
		{
			return _currentPage * _slotsPerPage;
		}

		public int PageEndIndex()
		{
			int start = PageStartIndex();
			if (_currentPage < _numPages - 1)
				return start + _slotsPerPage - 1;
			else
				return Mathf.Min(start + _slotsPerPage - 1, _slotMap.Length - 1);
		}

		public int SlotIdToInventoryIndex(int slotId)
		{
			return _slotMap.GetIndex(slotId - 100);
		}

		public void DragAndDropSlotChanged(DragAndDropSlot slot, IDragAndDropObject item)
		{
			// Map the slot ID to the inventory index.
			_inventory.SetItem(SlotIdToInventoryIndex(slot.SlotId), item as InventoryItem, true);
		}

		public void DragAndDropItemActivated(DragAndDropSlot slot, IDragAndDropObject item)
		{
		}

		public void DragAndDropSlotRightClicked(DragAndDropSlot slot)
		{
			OnSlotMenuClick.SafeInvoke(slot as InventoryPanelSlot);
		}

		private void OnItemChanged(int index, InventoryItem item)
		{
			// If that slot is visible, set the icon to something if needed.
			int mapIndex = _slotMap.GetIndexReverse(index);
			if (mapIndex != -1)
			{
				var slot = GetSlot(mapIndex + 100);
				if (slot != null)
					slot.SetItem(item);
			}

			// If we're using a filter, then sub-inventories can change if the items are added/removed/moved.
			if ((_slotMap.Filter != null && _slotMap.Filter.IsActive) || _inventory.KeepSorted)
			{
				// If we're in the middle of dragging something, we'll wait until the drag is done before we refresh the layout.
				if (!DragAndDropHandler.Instance.IsDragging)
				{
					_initialPage = _currentPage;
					
					// Sort inventory.
					if (_inventory.KeepSorted)
						_inventory.SortByTypeAndLevel();

					_slotMap.UpdateMap();
					LayoutSlots();
				}
				else
					_needsLayout = true;
			}
		}

		private void OnDragAndDropFinished()
		{
			// This is the deferred case where we modified the inventory whilst dragging.
			if (_needsLayout)
			{
				_initialPage = _currentPage;

				// Sort inventory.
				if (_inventory.KeepSorted)
					_inventory.SortByTypeAndLevel();

				_slotMap.UpdateMap();
				LayoutSlots();
			}
		}

		private void OnInventoryResized(int newSize)
		{
			// Inventory was resized.  Need to update the slot map and refresh.
			_initialPage = _currentPage;
			_slotMap.UpdateMap();
			LayoutSlots();
		}
	}
}
