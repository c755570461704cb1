/*
 * Registers this text as a control-hint display and enables it only while the UI state equals
 * activeInState.
 */
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Derelicts
{
	public class ControlHintPanel : MonoBehaviour
	{
		public UIManager.UIState activeInState;

		void Start()
		{
			UIManager.RegisterControlHint(GetComponent<TextMeshProUGUI>());
		}

		void OnEnable()
		{
			// The handler is subscribed only while enabled, so state changes made while disabled
			// are missed.
			Events.OnUIStateChanged += OnUIStateChanged;
		}

		void OnDisable()
		{
			Events.OnUIStateChanged -= OnUIStateChanged;
		}

		void OnDestroy()
		{
			UIManager.UnregisterControlHint(GetComponent<TextMeshProUGUI>());
		}

		void OnUIStateChanged(UIManager.UIState state)
		{
			GetComponent<TextMeshProUGUI>().enabled = (state == activeInState);
		}
	}
}
