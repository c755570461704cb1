/*
 * Shares one selection between mouse and controller: hovering selects the button, and while it is
 * selected the Select input action sends it a submit event.
 */
using InControl;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Derelicts
{
    public class DialogueUIButtonTrigger : MonoBehaviour, IPointerEnterHandler
    {
        private Button button;

        private void Awake()
        {
            button = GetComponent<Button>();
        }

        private void Update()
        {
            if (EventSystem.current.currentSelectedGameObject == button.gameObject)
            {
                if (InputManager.Actions.Select.WasPressed)
                {
                    var eventData = new PointerEventData(EventSystem.current);
                    ExecuteEvents.Execute(button.gameObject, eventData, ExecuteEvents.submitHandler);
                }
            }
        }

        public void OnPointerEnter(PointerEventData data)
        {
            // The alreadySelecting check stops a nested SetSelectedGameObject call while the
            // EventSystem is still changing selection.
            if (!EventSystem.current.alreadySelecting)
            {
                EventSystem.current.SetSelectedGameObject(gameObject);
            }
        }
    }
}
