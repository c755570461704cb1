/*
 * Shows one stat value as text and forwards pointer enter and exit to OnPointer with this icon and
 * true or false, so a listener can show details for the hovered stat.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Derelicts
{
    public class SkillsIcon : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        public StatType skill;
        public TextMeshProUGUI text;

        public Action<SkillsIcon, bool> OnPointer;

        public void SetValue(int value)
        {
            text.text = value.ToString();
        }

        public void OnPointerEnter(PointerEventData data)
        {
            OnPointer.SafeInvoke(this, true);
        }

        public void OnPointerExit(PointerEventData data)
        {
            OnPointer.SafeInvoke(this, false);
        }
    }
}
