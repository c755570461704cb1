/*
 * Shows a read-only summary of one character class during crew creation: a header, a tutorial
 * description, level-1 skill values, equipment slot types, and ability names with tooltips. Show
 * takes an index into the crew panel's Classes array and a character panel. It pushes a fresh
 * listener set on the input manager and routes the exit and tab actions to going back and to
 * cycling classes. Hide removes those listeners and pops the set, so the two calls must be paired.
 * Every class change goes through UpdateInfo, which rereads the class by index and passes the
 * index on to the character panel.
 */
using System.Collections.Generic;
using System.Linq;
using InControl;
using PixelCrushers.DialogueSystem;
using TMPro;
using UnityEngine;

namespace Derelicts
{
    public class ClassInfoPanel : MonoBehaviour
    {
        // Fields

        public TextMeshProUGUI header;
        public TextMeshProUGUI description;
        public TextMeshProUGUI[] skillLabels;
        public GameObject[] equipmentSlots;
        public GameObject[] abilitySlots;

        public LocalizedTextTable tutorialTextTable;

        /// <summary>
        /// Index into MainMenu.Instance.crewPanel.Classes. The previous and next handlers wrap it
        /// so it stays within that array's bounds.
        /// </summary>
        private int _classIndex;
        private CharacterClass[] _classes;
        private CharacterCreationPanel _characterPanel;

        // Public Methods

        public void Show(int classIndex, CharacterCreationPanel characterPanel)
        {
            // Push input
            InputManager.Instance.PushListeners();
            InputManager.Instance.AddListener(InputManager.Actions.Exit, OnBackButton);
            InputManager.Instance.AddListener(InputManager.Actions.NextTab, OnPreviousClassButton);
            InputManager.Instance.AddListener(InputManager.Actions.PreviousTab, OnNextClassButton);

            _characterPanel = characterPanel;
            GetComponent<PanelFader>().Show(true);
            _classIndex = classIndex;
            UpdateInfo();
        }

        public void Hide()
        {
            // Pop input
            InputManager.Instance.RemoveListener(InputManager.Actions.Exit, OnBackButton);
            InputManager.Instance.RemoveListener(InputManager.Actions.NextTab, OnPreviousClassButton);
            InputManager.Instance.RemoveListener(InputManager.Actions.PreviousTab, OnNextClassButton);
            InputManager.Instance.PopListeners();
            GetComponent<PanelFader>().Show(false);
        }

        public void UpdateInfo()
        {
            // The class is read by index from the crew panel's Classes array each time, so the
            // index must match that array's order.
            var characterClass = MainMenu.Instance.crewPanel.Classes[_classIndex];

            header.text = string.Format(Localize.GetText("MainMenu/ClassHeaderFormat"), characterClass.LocalizedName);

            string key = string.Format("ClassInfo_{0}", characterClass.Name);
            description.text = tutorialTextTable[key];

            // Skill values are the stats the ability tree's entry grants at level 1. Labels 0 to 4
            // map to five stat types in a fixed order, so skillLabels needs at least five
            // elements.
            List<Stat> stats = characterClass.AbilityTree.Entry.GetStatsForLevel(1);
            SetSkillText(stats, skillLabels[0], StatType.Weaponry);
            SetSkillText(stats, skillLabels[1], StatType.Tech);
            SetSkillText(stats, skillLabels[2], StatType.Medical);
            SetSkillText(stats, skillLabels[3], StatType.Scavenging);
            SetSkillText(stats, skillLabels[4], StatType.Speech);

            // Counts only the visible slots. For example, if slot 0 is None it is labelled 1 and
            // hidden without incrementing, so slot 1 is also labelled 1 and the shown numbers stay
            // consecutive.
            int equipmentNumber = 1;
            // Exactly four slots are read, so both equipmentSlots and EquipmentSlotTypes need at
            // least four entries.
            for (int i = 0; i < 4; ++i)
            {
                // Each slot expects a first child whose child 0 is the slot label and whose child
                // 1 is the equipment type name.
                Transform equipmentSlot = equipmentSlots[i].transform.GetChild(0);
                equipmentSlot.GetChild(0).GetComponent<TextMeshProUGUI>().text = string.Format(Localize.GetText("UI/SlotFormat"), equipmentNumber) + ":";

                // Both a null entry and EquipmentType.None hide the slot.
                if (characterClass.EquipmentSlotTypes[i] != null && !characterClass.EquipmentSlotTypes[i].Equals(EquipmentType.None))
                {
                    equipmentSlots[i].SetActive(true);
                    equipmentSlot.GetChild(1).GetComponent<TextMeshProUGUI>().text = characterClass.EquipmentSlotTypes[i].Entry.LocalizedName;
                    equipmentNumber++;
                }
                else
                {
                    equipmentSlots[i].SetActive(false);
                }
            }

            // Abilities

            SetAbilitySlots(characterClass);

            // Update character panel sprite.

            _characterPanel.SetClass(_classIndex);
        }

        public void OnPreviousClassButton()
        {
            --_classIndex;

            // Wraps below zero to the last class, so going back from class 0 of 5 lands on class
            // 4.
            if (_classIndex < 0)
            {
                _classIndex = MainMenu.Instance.crewPanel.Classes.Length - 1;
            }

            UpdateInfo();
        }

        public void OnNextClassButton()
        {
            ++_classIndex;

            // Wraps past the end back to class 0.
            if (_classIndex >= MainMenu.Instance.crewPanel.Classes.Length)
            {
                _classIndex = 0;
            }

            UpdateInfo();
        }

        // Private Methods

        private void SetAbilitySlots(CharacterClass c)
        {
            // Takes the abilities of this class's tree, sorted by level and then by order, so each
            // one is written to a slot computed from those two values.
            foreach (CharacterAbility a in Database.Instance.GetEntries<CharacterAbility>().Where(a => a.Tree.Equals(c.AbilityTree)).OrderBy(a => a.Level).ThenBy(a => a.Order))
            {
                // Maps level and order to a slot. Level 1 goes to slot 0. Level 2 with order 0 or
                // 1 goes to slot 1 or 2. Level 3 with order 0 or 1 goes to slot 3 or 4, since 2 +
                // order + 1 is used. Level 4 goes to slot 5 (3 + 2).
                int index = a.Level - 1;

                if (a.Level == 2)
                    index += a.Order;

                else if (a.Level == 3)
                    index += a.Order + 1;

                else if (a.Level > 3)
                    index += 2;

                abilitySlots[index].GetComponentInChildren<TextMeshProUGUI>().text = a.LocalizedName;
                abilitySlots[index].GetComponent<DetailsTooltip>().SetText(UIHelpers.GetAbilityDetailsText(a, 0, false));
            }
        }

        public void OnBackButton()
        {
            // Fades the crew panel back in, undoing the Fade(false) done in
            // CrewCreationPanel.ShowClassInfo.
            MainMenu.Instance.crewPanel.Fade(true);
            Hide();
        }

        private void SetSkillText(List<Stat> stats, TextMeshProUGUI text, StatType statType)
        {
            // If no stat of this type exists, the value stays 0. If several match, the last one
            // wins. The rounded result is stored in a float, so ToString prints a whole number.
            float value = 0f;
            foreach (Stat s in stats)
            {
                if (s.StatType == statType)
                {
                    value = Stats.RoundToInt(s.Value);
                }
            }

            text.text = value.ToString();
            SetTextTooltip(text.transform, Skills.GetDetailsText(statType, value));
        }

        private void SetTextTooltip(Transform tmp, string tooltipText)
        {
            // The tooltip component sits on the label's parent, not on the label itself.
            tmp.parent.GetComponent<DetailsTooltip>().SetText(tooltipText);
        }
    }
}
