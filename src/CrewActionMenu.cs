/*
 * Popup menu listing the crew actions whose IsAvailable check passes, each as a clickable title
 * with an expandable detail element. Show builds the title and detail pairs, pushes a new input
 * listener set for up, down, select and close, and reopens the last selected action. Hide pops
 * those listeners, destroys the elements once the fade ends and raises OnCrewActionsHide.
 * Selecting an action runs its Validate check, and OnActivate executes only a valid selection and
 * then closes the menu. A mouse press outside the panel followed by a release outside it also
 * closes the menu.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Derelicts
{
	public class CrewActionMenu : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
	{
		public GameObject titlePrefab;
		public GameObject detailPrefab;
		public bool IsVisible { get; private set; }
		public Action OnCrewActionsHide;

		/// <summary>
		/// Alternates title and detail objects, so action i has its title at 2i and its detail at
		/// 2i + 1.
		/// </summary>
		private List<GameObject> _elements = new List<GameObject>();
		private ToggleButton _menuButton;
		private int _selectedIndex;
		private int _previousSelectedIndex;
		private bool _hasFocus;
		private bool _mouseClicked;
		private bool _isSelectedActionEnabled;

		/// <summary>
		/// Static, so the same action instances are shared by every menu and every Show.
		/// </summary>
		private static ICrewAction[] _actions = new ICrewAction[]
		{
			new RestAction(), new PowerGeneratorAction(), new HazardProtectionAction(), new ExtractionBeaconAction()
		};

		/// <summary>
		/// Rebuilt on each Show; all selection indexes refer to this list, not to _actions.
		/// </summary>
		private List<ICrewAction> _filteredActions;

		#region Showing / Hiding

		public void Show(ToggleButton menuButton)
		{
			// Stored before the visibility check, so a skipped call still replaces the button.
			_menuButton = menuButton;

			// Skip if already visible or animating
			var panelFader = GetComponent<PanelFader>();
			if (IsVisible || panelFader.IsFading)
				return;

			// Show
			panelFader.Show(true, null, 0f);

			// Get list of actions
			_filteredActions = _actions.Where(a => a.IsAvailable()).ToList();

			IsVisible = true;

			// Add all actions
			for (int i = 0; i < _filteredActions.Count; i++)
			{
				// Create header
				var header = Instantiate(titlePrefab).GetComponent<CrewActionTitle>();
				header.transform.SetParent(transform, false);
				_elements.Add(header.gameObject);

				// Create details
				var details = Instantiate(detailPrefab).GetComponent<CrewActionElement>();
				details.transform.SetParent(transform, false);
				details.gameObject.SetActive(false);
				_elements.Add(details.gameObject);

				// Init
				int index = i;
				header.SetTitle(index, _filteredActions[index].Name, OnTitleClick);
			}

			// -1 means no action is expanded.
			_selectedIndex = -1;

			// Select the previously selected action
			if (_previousSelectedIndex != -1 && _previousSelectedIndex < _filteredActions.Count)
				OnTitleClick(_previousSelectedIndex);

			// Set listeners
			InputManager.Instance.PushListeners();
			InputManager.Instance.AddListener(InputManager.Actions.MoveUp, MoveUp);
			InputManager.Instance.AddListener(InputManager.Actions.MoveDown, MoveDown);
			InputManager.Instance.AddListener(InputManager.Actions.Select, OnActivate);
			// The same map input that opens the menu closes it.
			InputManager.Instance.AddListener(InputManager.MapActions.CrewActions, Hide);

			_menuButton.SetSelected(true);
		}

		public void Hide()
		{
			// Skip if already hidden or in transition
			var panelFader = GetComponent<PanelFader>();
			if (!IsVisible || panelFader.IsFading)
				return;

			IsVisible = false;

			// Remove listeners
			InputManager.Instance.PopListeners();

			// Hide
			panelFader.Show(false, () =>
			{
				// Destroy elements
				foreach (var element in _elements)
					Destroy(element);

				_elements.Clear();
				OnCrewActionsHide.SafeInvoke();
			}, 0f);

			_menuButton.SetSelected(false);
		}

		#endregion
		#region Actions

		/// <summary>
		/// Toggles: clicking the expanded title collapses it, while another title collapses the
		/// current one and expands itself.
		/// </summary>
		private void OnTitleClick(int index)
		{
			// Hide action
			HideSelectedAction();

			// Show or hide the action
			if (index != _selectedIndex)
			{
				// Only show if not currently selected
				var action = _elements[index * 2 + 1].GetComponent<CrewActionElement>();

				string reason;
				string prompt = null;

				// Validate also supplies the reason text shown under the description; the prompt
				// passed is always null.
				_isSelectedActionEnabled = _filteredActions[index].Validate(out reason);
				action.Show(_isSelectedActionEnabled, _filteredActions[index].Description, reason, prompt, OnActivate);

				// Save selected
				_selectedIndex = index;
				_previousSelectedIndex = _selectedIndex;
			}
			else
			{
				_selectedIndex = -1;
			}
		}
		private void HideSelectedAction()
		{
			if (_selectedIndex == -1)
				return;

			_elements[_selectedIndex * 2 + 1].GetComponent<CrewActionElement>().Hide();
		}

		#endregion
		#region Input

		private void MoveUp()
		{
			// With nothing expanded (-1) up does nothing, while down expands action 0.
			if (_selectedIndex > 0)
				OnTitleClick(_selectedIndex - 1);
		}
		private void MoveDown()
		{
			if (_selectedIndex < _filteredActions.Count - 1)
				OnTitleClick(_selectedIndex + 1);
		}

		private void OnActivate()
		{
			// Blocks execution when nothing is expanded or the expanded action failed validation.
			if (!_isSelectedActionEnabled || _selectedIndex == -1)
				return;

			Debug.Log("Crew action: " + _filteredActions[_selectedIndex].Name);

			// Call action
			_filteredActions[_selectedIndex].Execute();

			// Hide
			Hide();
		}

		#endregion
		#region Hide / Show

		private void Update()
		{
			// Records a press outside the panel; a later release outside it closes the menu.
			if (IsVisible && Input.GetMouseButtonDown(0) && !_hasFocus)
				_mouseClicked = true;

			if (IsVisible && Input.GetMouseButtonUp(0) && !_hasFocus && _mouseClicked)
				Hide();
		}

		public void OnPointerEnter(PointerEventData data)
		{
			_hasFocus = true;
		}
		public void OnPointerExit(PointerEventData data)
		{
			_hasFocus = false;
		}

		#endregion
	}
}
