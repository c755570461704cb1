/*
 * Puts this element's hint into the shared control-hint display while the pointer is over it, and
 * clears it on exit.
 */
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Derelicts
{
	public class ControlHint : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
	{
		public string text;

		private string _text;
		private bool _isActive;

		void Awake()
		{
			// The inspector text is copied once; later edits to the field are ignored.
			_text = text;
		}

		public void SetText(string hint)
		{
			_text = hint;
			
			if (_isActive) {
				UIManager.SetControlHint(_text);
			}
		}

		public void OnPointerEnter(PointerEventData data)
		{
			UIManager.SetControlHint(_text);
			_isActive = true;
		}

		public void OnPointerExit(PointerEventData data)
		{
			UIManager.SetControlHint("");
			_isActive = false;
		}
	}
}
