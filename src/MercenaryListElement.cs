/*
 * One row of a character list, showing portrait, name, class, level and either a hire price or a
 * health readout. A negative hireCost selects the health readout used for crew rows. IsSelected
 * tints every frame image to show selection. OnSelect, raised by UI navigation, fires the button's
 * onClick and records the button on the bar screen's mercenaries panel as the selected crew member
 * or mercenary, depending on isCrew.
 */
using System;
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Derelicts
{
    public class MercenaryListElement : MonoBehaviour, ISelectHandler, IDeselectHandler
    {
        public Image[] frames;

        public Image portrait;

        public Color unselectedFrameColor;

        public Color selectedFrameColor;

        public Color redTextColor;

        public Color greenTextColor;

        public TextMeshProUGUI nameText;

        public TextMeshProUGUI classText;

        public TextMeshProUGUI levelText;

        public TextMeshProUGUI costText;

        public TextMeshProUGUI healthText;

        private bool _isSelected;

        /// <summary>
        /// Set by MercenaryListPanel.AddElement; it decides which field of the bar screen's
        /// mercenaries panel OnSelect writes.
        /// </summary>
        public bool isCrew = false;

        public bool IsSelected
        {
            get => _isSelected;
            // Every assignment recolours all frames, even when the value doesn't change.
            set
            {
                _isSelected = value;
                SetFrameColor(_isSelected ? selectedFrameColor : unselectedFrameColor);
            }
        }

        public void SetCharacter(Character character, int hireCost)
        {
            portrait.sprite = character.Portrait;
            UIHelpers.SetCharacterName(nameText, character.Name.ToUpper(), character.OriginalLanguageCode);
            classText.text = character.Class.LocalizedName.ToUpper();
            levelText.text = string.Format(Localize.GetText("Character/LevelFormat"), character.Level).ToUpper();
            // A negative hireCost means the row has no price: costText is hidden and health is
            // shown, so the text assigned to costText here stays hidden.
            if (hireCost < 0)
            {
                costText.gameObject.SetActive(false);
                healthText.gameObject.SetActive(true);
                costText.text = Localize.GetText("Bar/Dismiss").ToUpper();
                // At zero or below, the row shows the red Unconscious label instead of numbers.
                if (character.Health <= 0)
                {
                    healthText.text = string.Format("<color=#{0}>{1}</color>", ColorUtility.ToHtmlStringRGB(redTextColor), Localize.GetText("MedicalBay/Unconscious").ToUpper());
                }
                else
                {
                    // Green only at full health: 40/40 is green, 39/40 is red.
                    var textColor = character.Health >= character.MaxHealth ? ColorUtility.ToHtmlStringRGB(greenTextColor) : ColorUtility.ToHtmlStringRGB(redTextColor);
                    healthText.text = string.Format("<color=#{0}>{1}: {2} / {3}</color>", textColor, Localize.GetText("Character/Health").ToUpper(), character.Health, character.MaxHealth);
                }
            }
            else
            {
                costText.gameObject.SetActive(true);
                healthText.gameObject.SetActive(false);
                costText.text = string.Format(Localize.GetText("Bar/HireFormat"), hireCost);
            }
        }

        private void SetFrameColor(Color color)
        {
            foreach (var t in frames)
            {
                t.color = color;
            }
        }

        public void OnSelect(BaseEventData data)
        {
            // Acts only when a Button is present. Invoking onClick makes keyboard or gamepad
            // selection behave like a click, which runs the list panel's selection handler.
            if (GetComponent<Button>())
            {
                GetComponent<Button>().onClick.Invoke();
                if (isCrew)
                {
                    BaseUIManager.Instance.barScreen.mercenariesPanel.selectedCrew = GetComponent<Button>();
                }
                else
                {
                    BaseUIManager.Instance.barScreen.mercenariesPanel.selectedMerc = GetComponent<Button>();
                }
            }
        }

        public void OnDeselect(BaseEventData data)
        {
            // Only the tint is cleared here; it is set again through the click path when the panel
            // calls SetSelectedButton.
            IsSelected = false;
        }
    }
}
