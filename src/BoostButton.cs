/*
 * Keeps a boost button's label in step with pointer and used state, picking normal, hover or
 * disabled colours and either the localized label or a dash placeholder.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using TMPro;

namespace Derelicts
{
    public class BoostButton : MonoBehaviour
    {
        public Button button;
        public TextMeshProUGUI text;
        public Color normalColor, hoverColor, disabledColor;


        public void OnPointerEnter(BaseEventData data)
        {
            text.color = button.interactable ? hoverColor : disabledColor;
        }


        public void OnPointerExit(BaseEventData data)
        {
            text.color = button.interactable ? normalColor : disabledColor;
        }


        public void OnPointerDown(BaseEventData data)
        {
            // Pressing an interactable button previews the used look. OnPointerUp always restores
            // the label, even after SetUsed(true) replaced it.
            text.text = button.interactable? "-------" : Localize.GetText("Combat/Boost");
        }


        public void OnPointerUp(BaseEventData data)
        {
            text.text = Localize.GetText("Combat/Boost");
        }


        /// <summary>
        /// Sets both text and colour, so it overrides whatever the pointer handlers last showed.
        /// </summary>
        public void SetUsed(bool used)
        {
            if (used)
            {
                text.text = "-------";
                text.color = disabledColor;
            }
            else
            {
                text.text = Localize.GetText("Combat/Boost");
                text.color = normalColor;
            }
        }
    }
}
