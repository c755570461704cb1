/*
 * Shows a titled list of buttons, one per entry, and reports the chosen entry to a callback. A
 * press and release both made outside the list while it is visible report -1 instead. Hiding fades
 * the panel out and destroys the buttons when the fade ends.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Derelicts
{
	public class ListBox : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
	{
		public GameObject buttonPrefab;
		public TextMeshProUGUI title;
		public Transform content;

		private List<Button> _buttons;
		private Action<int> _callback;
		private bool _hasFocus;
		private bool _isVisible;
		private bool _mouseClicked;

		public void Show(string titleText, IEnumerable<string> entries, Action<int> callback)
		{
			_callback = callback;
			// A list shown again from the selection callback cuts the hide fade short, and so its
			// removal of the old buttons; they are removed here instead.
			if (_buttons != null)
				foreach (var button in _buttons)
					if (button != null)
						Destroy(button.gameObject);
			_buttons = new List<Button>();

			if (!string.IsNullOrEmpty(titleText))
			{
				title.transform.parent.gameObject.SetActive(true);
				title.text = titleText;
			}
			else
			{
				title.transform.parent.gameObject.SetActive(false);
			}

			// Numbering starts at 1, so the first entry reports 1 and -1 stays free for a
			// dismissal.
			int index = 1;
			foreach (var entry in entries)
			{
				var button = Instantiate(buttonPrefab).GetComponent<Button>();
				button.transform.SetParent(content, false);
				_buttons.Add(button);
				button.transform.GetChild(0).GetComponent<TextMeshProUGUI>().text = entry;
				// Each listener captures its own copy, so each button reports its own number
				// rather than the final count.
				int i = index;
				button.onClick.AddListener(() =>
				{
					OnEntrySelected(i);
				});
				index++;
			}

			GetComponent<PanelFader>().Show(true, null, 0f);
			_isVisible = true;
			_mouseClicked = false;
		}

		public void Hide()
		{
			_isVisible = false;
			// The fade callback destroys this captured list, not the field, so a Show that
			// replaces _buttons before the fade ends keeps its new buttons.
			var buttons = _buttons;
			GetComponent<PanelFader>().Show(false, delegate
			{
				foreach (var button in buttons)
					Destroy(button.gameObject);
			}, 0f);
		}

		public void OnEntrySelected(int index)
		{
			Hide();
			_callback.SafeInvoke(index);
		}

		private void Update()
		{
			// A click dismisses the list only if the press also began outside it, so a drag out of
			// the list does not close it.
			if (_isVisible && Input.GetMouseButtonDown(0) && !_hasFocus)
			{
				_mouseClicked = true;
			}
			if (_isVisible && Input.GetMouseButtonUp(0) && !_hasFocus && _mouseClicked)
			{
				// Here the callback runs before Hide, while OnEntrySelected hides first.
				_callback.SafeInvoke(-1);
				Hide();
			}
		}

		public void OnPointerEnter(PointerEventData data)
		{
			_hasFocus = true;
		}

		public void OnPointerExit(PointerEventData data)
		{
			_hasFocus = false;
		}
	}
}
