/*
 * Drives one character slot of crew creation. Initialize copies the class, personality, portrait
 * and map-preview lists from a CrewCreationPanel, and four indexes into those lists then decide
 * what the slot shows. The previous/next handlers and Randomize only move indexes, wrapping at
 * both ends, and then call the Update methods that push the selection into the labels, images and
 * tooltips. Previews are kept per class, so every class change resets or re-picks the preview
 * index before the preview image is refreshed. Initialize must run before any getter or handler,
 * since each of them indexes the copied lists.
 */
using System;
using PixelCrushers.DialogueSystem;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Derelicts
{
    public class CharacterCreationPanel : MonoBehaviour
    {
        public TMP_InputField nameField;
        public TextMeshProUGUI classText;
        public TextMeshProUGUI personalityText;
        public Image portrait;
        public Image classPreview;
        public TextMeshProUGUI[] skillLabels;

        /// <summary>
        /// Raised from OnNameChanged with this panel and the new text, so a listener serving
        /// several panels can tell which one changed.
        /// </summary>
        public Action<CharacterCreationPanel, string> onNameChanged;

        public string Name
        {
            get => nameField.text;
            set => nameField.text = value;
        }

        CharacterClass[] _classes;
        CharacterPersonality[] _personalities;
        System.Collections.Generic.List<CharacterPortrait> _portraits;
        System.Collections.Generic.Dictionary<CharacterClass, CrewCreationPanel.CharacterMapPreview[]> _previews;
        int _portraitIndex;
        int _classIndex;
        int _personalityIndex;
        int _previewIndex;

        /// <summary>
        /// Only the personality index is reset here; the class, portrait and preview indexes keep
        /// whatever values they already hold.
        /// </summary>
        public void Initialize(CrewCreationPanel panel)
        {
            _classes = panel.Classes;
            _personalities = panel.Personalities;
            _portraits = panel.Portraits;
            _previews = panel.CharacterPreviews;

            _personalityIndex = 0;
            UpdateClass();
            UpdatePersonality();
            UpdateClassPreview();
        }

        public CharacterClass GetClass()
        {
            return _classes[_classIndex];
        }

        public CharacterPersonality GetPersonality()
        {
            return _personalities[_personalityIndex];
        }

        public CharacterPortrait GetPortrait()
        {
            return _portraits[_portraitIndex];
        }

        public CrewCreationPanel.CharacterMapPreview GetClassPreview()
        {
            // The selected class is looked up first, so _previewIndex only has meaning within that
            // class's preview array.
            return _previews[_classes[_classIndex]][_previewIndex];
        }

        public void Randomize()
        {
            // The class is drawn before the preview index, because the preview range depends on
            // the chosen class's array length.
            _classIndex = UnityEngine.Random.Range(0, _classes.Length);
            _personalityIndex = UnityEngine.Random.Range(0, _personalities.Length);
            UpdateClass();
            UpdatePersonality();
            _portraitIndex = UnityEngine.Random.Range(0, _portraits.Count);
            portrait.sprite = _portraits[_portraitIndex].GetPortraitSprite();
            _previewIndex = UnityEngine.Random.Range(0, _previews[_classes[_classIndex]].Length);
            UpdateClassPreview();
        }

        public void OnClassButton()
        {
            MainMenu.Instance.crewPanel.ShowClassInfo(_classIndex, this);
        }

        public void SetClass(int index)
        {
            // There is no range check, so index must lie within the class list. The preview goes
            // back to the first entry because each class has its own preview array.
            _classIndex = index;
            UpdateClass();
            _previewIndex = 0;
            UpdateClassPreview();
        }

        public void OnPreviousPortrait()
        {
            // Wraps around: with 6 portraits, stepping back from 0 lands on 5.
            _portraitIndex--;
            if (_portraitIndex < 0)
            {
                _portraitIndex = _portraits.Count - 1;
            }
            portrait.sprite = _portraits[_portraitIndex].GetPortraitSprite();
        }

        public void OnNextPortrait()
        {
            _portraitIndex++;
            if (_portraitIndex > _portraits.Count - 1)
            {
                _portraitIndex = 0;
            }
            portrait.sprite = _portraits[_portraitIndex].GetPortraitSprite();
        }

        public void OnPreviousClass()
        {
            // Wraps like the portraits, so with 4 classes index 0 goes to 3. The preview index is
            // then reset because it pointed into the old class's array.
            _classIndex--;
            if (_classIndex < 0)
            {
                _classIndex = _classes.Length - 1;
            }
            UpdateClass();
            _previewIndex = 0;
            UpdateClassPreview();
        }

        public void OnNextClass()
        {
            _classIndex++;
            if (_classIndex > _classes.Length - 1)
            {
                _classIndex = 0;
            }
            UpdateClass();
            _previewIndex = 0;
            UpdateClassPreview();
        }

        public void OnPreviousPersonality()
        {
            _personalityIndex--;
            if (_personalityIndex < 0)
            {
                _personalityIndex = _personalities.Length - 1;
            }
            UpdatePersonality();
        }

        public void OnNextPersonality()
        {
            _personalityIndex++;
            if (_personalityIndex > _personalities.Length - 1)
            {
                _personalityIndex = 0;
            }
            UpdatePersonality();
        }

        public void OnPreviousCharacterMap()
        {
            // Steps only through the current class's previews, wrapping to that array's last
            // entry.
            _previewIndex--;
            if (_previewIndex < 0)
            {
                _previewIndex = _previews[_classes[_classIndex]].Length - 1;
            }
            UpdateClassPreview();
        }

        public void OnNextCharacterMap()
        {
            _previewIndex++;
            if (_previewIndex > _previews[_classes[_classIndex]].Length - 1)
            {
                _previewIndex = 0;
            }
            UpdateClassPreview();
        }

        public void OnNameChanged(string newName)
        {
            onNameChanged.SafeInvoke(this, newName);
        }

        void UpdateClass()
        {
            var cls = _classes[_classIndex];
            classText.text = cls.LocalizedName;
            // Shows level-one stats from the entry of the class's ability tree. skillLabels must
            // hold at least five labels, in the order Weaponry, Tech, Medical, Scavenging, Speech.
            var stats = cls.AbilityTree.Entry.GetStatsForLevel(1);
            SetSkillText(stats, skillLabels[0], StatType.Weaponry);
            SetSkillText(stats, skillLabels[1], StatType.Tech);
            SetSkillText(stats, skillLabels[2], StatType.Medical);
            SetSkillText(stats, skillLabels[3], StatType.Scavenging);
            SetSkillText(stats, skillLabels[4], StatType.Speech);
        }

        void SetSkillText(System.Collections.Generic.List<Stat> stats, TextMeshProUGUI text, StatType statType)
        {
            // A stat type missing from the list shows 0, and if it appears more than once the last
            // match wins. The rounded value is used both for the label and for the tooltip text.
            var val = 0f;
            foreach (var stat in stats)
            {
                if (stat.StatType == statType)
                {
                    val = Stats.RoundToInt(stat.Value);
                }
            }
            text.text = val.ToString();
            SetTextTooltip(text.transform, Skills.GetDetailsText(statType, val));
        }

        void UpdatePersonality()
        {
            var personality = _personalities[_personalityIndex];
            personalityText.text = personality.LocalizedName;
            SetTextTooltip(personalityText.transform, personality.LocalizedDescription);
        }

        void UpdateClassPreview()
        {
            var previews = _previews[_classes[_classIndex]];
            classPreview.sprite = previews[_previewIndex].image;
        }

        void SetTextTooltip(Transform tmp, string tooltipText)
        {
            // The tooltip sits on the label's parent object, not on the label itself.
            var tooltip = tmp.parent.GetComponent<DetailsTooltip>();
            tooltip.SetText(tooltipText);
        }

    }
}
