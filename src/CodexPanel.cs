/*
 * Drives the codex screen. Show(true) hides the combat UI, fades the panel in, pushes a new
 * input-listener layer with the cancel and tab bindings, and then calls Initialize. The first
 * Initialize builds the CodexData, labels the tab buttons and starts AddElements. That coroutine
 * rebuilds the toggle list for the selected tab over several frames and selects an entry. Later
 * shows reuse the built list and restore the earlier selection. Picking an entry, by toggle, tab
 * change or SelectEntry, writes its heading and text into the description. Show(false) pops the
 * listener layer and calls OnHide.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using PixelCrushers.DialogueSystem;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Derelicts
{
	public class CodexPanel : MonoBehaviour
	{
		public MenuTabButton[] tabs;
		public GameObject listElementPrefab;
		public Transform listLayout;
		public TMPro.TextMeshProUGUI description;
		public LocalizedTextTable cardTipTable;
    
		public bool IsVisible { get; private set; }
		public Action OnHide { get; set; }

		private CodexData _data;
		private bool _isInitialized;
		/// <summary>
		/// _selectedTabIndex picks the data tab, while _tabIndex is only moved by next/previous
		/// input, so clicks and numbered tab keys can leave the two apart.
		/// </summary>
		private int _selectedIndex, _selectedTabIndex, _tabIndex;
		private string _initialKey;
		private List<GameObject> _elements;
		/// <summary>
		/// Holds the row whose toggle last lost selection, and is reset to -1 on each show and on
		/// each tab change.
		/// </summary>
		private int _deselectedIndex;

		public void Show(bool show)
		{
			if (show) {
				if (CombatUIManager.HasInstance) {
					CombatUIManager.Instance.ShowCombatUI(false);
				}
				
				GetComponent<PanelFader>().Show(true);
				IsVisible = true;
				InputManager.Instance.PushListeners();
				InputManager.Instance.AddListener(InputManager.Actions.Cancel, OnBackButton);
				InputManager.Instance.AddListener(InputManager.Actions.Tab1, OnTab1Button);
				InputManager.Instance.AddListener(InputManager.Actions.Tab2, OnTab2Button);
				InputManager.Instance.AddListener(InputManager.Actions.Tab3, OnTab3Button);
				InputManager.Instance.AddListener(InputManager.Actions.Tab4, OnTab4Button);
				InputManager.Instance.AddListener(InputManager.Actions.NextTab, OnNextTab);
				InputManager.Instance.AddListener(InputManager.Actions.PreviousTab, OnPreviousTab);
				Initialize();
			} else {
				InputManager.Instance.PopListeners();
				// OnHide runs after the pop, so any listeners it adds land on the previous
				// screen's layer.
				OnHide.SafeInvoke();
				GetComponent<PanelFader>().Show(false);
				IsVisible = false;

				if (CombatUIManager.HasInstance) {
					CombatUIManager.Instance.ShowCombatUI(true);
				}
			}
		}

		private void Initialize()
		{
			_deselectedIndex = -1;
			
			// On a reopen, the existing list and tab are kept and only the selection is restored.
			if (_isInitialized) {
				if (_selectedIndex == -1) _selectedIndex = 0;
				if (_selectedTabIndex == -1) _selectedTabIndex = 0;
				
				// The list may still be empty here (empty tab or list not yet built).
				if (_selectedIndex < _elements.Count) EventSystem.current.SetSelectedGameObject(_elements[_selectedIndex]);
				SelectEntry(_selectedIndex);
				return;
			}
			
			_isInitialized = true;

			_data = new CodexData();
			_data.Initialize();

			InitializeTabButtons();

			_elements = new List<GameObject>();
			// If selecting this tab calls OnTabButton(0), that call returns at once because
			// _selectedTabIndex is already 0, so only the AddElements below builds the list.
			tabs[0].IsSelected = true;

			StartCoroutine(AddElements());
		}

		private void InitializeTabButtons()
		{
			var tabKeys = _data.GetTabNameKeys();
			for (int i = 0; i < tabs.Length; i++) {
				var lbl = tabs[i].label.GetComponent<LocalizedTMP>();
				// Button i shows tab key i, so OnTabButton treats its index as a position in the
				// sorted keys. Buttons beyond the tab count are hidden and their labels cleared.
				if (i < tabKeys.Count) {
					tabs[i].gameObject.SetActive(true);
					tabs[i].SetActive(true);
					tabs[i].OnTabSelected = OnTabButton;
					lbl.fieldName = tabKeys[i];
				} else {
					tabs[i].gameObject.SetActive(false);
					tabs[i].SetActive(false);
					lbl.fieldName = "";
				}
			}
		}

		private IEnumerator AddElements()
		{
			CanvasGroup cg = listLayout.GetComponent<CanvasGroup>();
			// The list stays invisible while it is rebuilt and is shown again at the end.
			cg.alpha = 0;

			foreach (var element in _elements) {
				Destroy(element);
			}

			_elements.Clear();

			// Destroy takes effect at the end of the frame, so waiting one frame lets the old rows
			// leave before the new ones are added.
			yield return null;
			ToggleGroup group = GetComponent<ToggleGroup>();
			var entries = _data.GetEntries(_selectedTabIndex);
			for (int i = 0; i < entries.Count; i++) {
				GameObject element = Instantiate(listElementPrefab);
				element.transform.SetParent(listLayout, false);

				Toggle toggle = element.GetComponent<Toggle>();
				toggle.group = group;

				// A for loop shares its variable across iterations. Without this copy, every row's
				// listener would report entries.Count.
				int index = i;
				toggle.onValueChanged.AddListener(delegate(bool isOn) {
					OnToggleChanged(index, isOn);
				});

				if (toggle.GetComponent<ScrollButton>() &&
				    listLayout.parent.parent.GetComponent<ScrollController>()) {
					toggle.GetComponent<ScrollButton>().controller =
						listLayout.parent.parent.GetComponent<ScrollController>();
				}

				toggle.GetComponent<DeselectNotifier>().OnDeselected = delegate(DeselectNotifier notifier) {
					OnToggleDeselected(index);
				};

				string entryName = Localize.GetTable(entries[i].textTable)[entries[i].nameKey];
				element.GetComponentInChildren<TMPro.TextMeshProUGUI>().text = entryName;
				_elements.Add(element);
			}

			// FindIndex matches the key ignoring case and returns -1 when no entry matches.
			if (!string.IsNullOrEmpty(_initialKey)) {
				_selectedIndex = entries.FindIndex(e => e.nameKey.Equals(_initialKey, StringComparison.OrdinalIgnoreCase));
			}
			
			// The fallback is the first row. Turning its toggle on also reaches SelectEntry
			// through OnToggleChanged.
			if (_selectedIndex == -1) {
				_selectedIndex = 0;
				_elements[0].GetComponent<Toggle>().isOn = true;
			}

			// One more frame passes before the entry is selected, and only then is the list made
			// visible and its navigation set up.
			yield return null;
			SelectEntry(_selectedIndex);

			cg.alpha = 1;
			
			InputManager.Instance.SetupNavigation(listLayout, false);
		}

		private void OnToggleChanged(int index, bool isOn)
		{
			if (isOn) {
				SelectEntry(index);
			}
		}

		private void OnToggleDeselected(int index)
		{
			_deselectedIndex = index;
		}

		private void LateUpdate()
		{
		}

		private void OnTabButton(int index)
		{
			if (index == _selectedTabIndex) return;
			if (index >= _data.GetTabNameKeys().Count) return;
			
			_selectedTabIndex = index;
			_selectedIndex = 0;
			_deselectedIndex = -1;
			StartCoroutine(AddElements());
		}

		private void OnTab1Button()
		{
			if (tabs[0].IsActive) {
				tabs[0].IsSelected = true;
			}
		}

		private void OnTab2Button()
		{
			if (tabs[1].IsActive) {
				tabs[1].IsSelected = true;
			}
		}

		private void OnTab3Button()
		{
			if (tabs[2].IsActive) {
				tabs[2].IsSelected = true;
			}
		}

		private void OnTab4Button()
		{
			if (tabs[3].IsActive) {
				tabs[3].IsSelected = true;
			}
		}

		private void OnNextTab()
		{
			ChangeSelectedTab(1);
		}

		private void OnPreviousTab()
		{
			ChangeSelectedTab(-1);
		}

		private void ChangeSelectedTab(int direction)
		{
			_tabIndex += direction;
			// The range 0–3 matches the four tab handlers. With two active tabs, NextTab from 1
			// moves _tabIndex to 2. OnTab3Button then does nothing because tabs[2] is inactive,
			// and a following PreviousTab returns to 1.
			_tabIndex = Mathf.Clamp(_tabIndex, 0, 3);
			
			switch (_tabIndex) {
				case 0:
					OnTab1Button();
					break;
				
				case 1:
					OnTab2Button();
					break;
				
				case 2:
					OnTab3Button();
					break;
				
				case 3:
					OnTab4Button();
					break;
			}
		}

		public void SelectEntry(int index)
		{
			// An out-of-range index, including any index into an empty list, is ignored.
			if (index < 0 || index >= _elements.Count) return;
			
			_selectedIndex = index;
			EventSystem.current.SetSelectedGameObject(_elements[_selectedIndex]);

			var entries = _data.GetEntries(_selectedTabIndex);
			StringBuilder sb = new StringBuilder();
			sb.Append($"\n<size=125%><u>{entries[_selectedIndex].GetName()}</u></size>\n\n");
			
			// Carriage returns are removed, so CRLF text breaks on "\n" alone.
			string entryText = entries[_selectedIndex].GetText().Replace("\r", "");
			if (Localize.CurrentLanguageCode == "ru" || Localize.CurrentLanguageCode == "zh") {
				// For Russian and Chinese, each sprite tag is enlarged. For example, <sprite
				// name="a"> becomes <size=150%><sprite name="a"></size>. The lazy .*? matches each
				// tag on its own.
				entryText = Regex.Replace(entryText, "(<sprite name=\".*?\">)", "<size=150%>$1</size>");
			}
			sb.Append(entryText);

			description.text = sb.ToString();

			AudioManager.PlayUISound("Main Menu Button");
		}

		public void OnBackButton()
		{
			Show(false);
		}
	}
}
