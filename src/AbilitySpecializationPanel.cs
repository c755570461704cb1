/*
 * Modal picker for a specialization ability tree. Show fades the panel in and lists every ability
 * tree that is not some class's own tree. After a short delay it selects the first tree; selecting
 * a tree previews its abilities on a column of AbilityButtons from level 10 down. This panel owns
 * those buttons and disallows editing, so hovering them only shows details. The callback receives
 * the panel and either the chosen tree's id after confirmation or null on cancel; AbilityPanel's
 * callback then calls Hide, which destroys the object after fading out.
 */
using System.Linq;
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Derelicts {
    public class AbilitySpecializationPanel : MonoBehaviour, IAbilityButtonOwner {
        public Transform abilityList;
        public Transform abilityButtons;
        public TextMeshProUGUI skillTitle;
        public TextMeshProUGUI[] levelLabels;

        private System.Action<AbilitySpecializationPanel,string> _callback;
        private int _selectedIndex;
        private AbilityTree[] _abilityTrees;

        /// <summary>
        /// Makes the owned AbilityButtons ignore clicks and hide their card buttons while hovered.
        /// </summary>
        public bool IsEditingAllowed => false;

        public void Show(System.Action<AbilitySpecializationPanel,string> callback) {
            _callback = callback;
            // Set to -1 so the first SetSelectedTree(0) is not skipped by its same-index check and
            // no previous toggle is cleared.
            _selectedIndex = -1;
            GetComponent<PanelFader>().Show(true);
            InitializeAbilityList();
            DOVirtual.DelayedCall(0.1f, () => SetSelectedTree(0));
        }

        public void Hide() {
            GetComponent<PanelFader>().Show(false, () => Destroy(gameObject));
        }

        private void InitializeAbilityList() {
            _abilityTrees = Database.Instance.GetEntries<AbilityTree>()
                .OrderBy(t => t.Name).ToArray();
            var toExclude = Database.Instance.GetEntries<CharacterClass>()
                .Select(c => c.AbilityTree.Entry).ToList();
            // Except removes every tree used as a class tree, and any duplicates, while keeping
            // the order by Name.
            _abilityTrees = _abilityTrees.Except(toExclude).ToArray();
            for (var i = 0; i < abilityList.childCount; i++) {
                var child = abilityList.GetChild(i);
                var label = child.GetChild(0).GetComponent<TextMeshProUGUI>();
                var button = child.GetComponent<Button>();
                if (i < _abilityTrees.Length) {
                    label.text = _abilityTrees[i].LocalizedName;
                    button.interactable = true;
                    // Copy the loop variable, because the for loop's i is shared across iterations
                    // and the lambda would otherwise see its final value.
                    var index = i;
                    button.onClick.AddListener(() => {
                        AudioManager.PlayUISound("Ability Button");
                        SetSelectedTree(index);
                    });
                } else {
                    label.text = "";
                    button.interactable = false;
                }
            }
            foreach (Transform child in abilityButtons) {
                var button = child.GetComponent<AbilityButton>();
                if (button != null) {
                    button.Owner = this;
                    button.Initialize();
                }
            }
            // Labels count down from 10, matching the descending level order used in
            // SetSelectedTree.
            var level = 10;
            for (var i = 0; i < levelLabels.Length; i++) {
                levelLabels[i].text = string.Format(Localize.GetText("Character/LevelFormat"), level);
                level--;
            }
        }

        private void SetSelectedTree(int index) {
            if (_selectedIndex == index) {
                return;
            }
            if (_selectedIndex != -1) {
                abilityList.GetChild(_selectedIndex).GetComponent<ToggleButton>().SetSelected(false);
            }
            _selectedIndex = index;
            var abilities = Database.Instance.GetEntries<CharacterAbility>()
                .Where(a => (object)a.Tree.Entry == _abilityTrees[_selectedIndex])
                .OrderByDescending(a => a.Level).ToArray();
            for (var i = 0; i < abilityButtons.childCount; i++) {
                abilityButtons.GetChild(i).GetComponent<AbilityButton>().SetAbility(abilities[i], 0);
            }
            skillTitle.text = string.Format(Localize.GetText("Ability/Specialization/MainSkillFormat"),
                _abilityTrees[_selectedIndex].PrimarySkillStat.GetDisplayName());
            abilityList.GetChild(_selectedIndex).GetComponent<ToggleButton>().SetSelected(true);
        }

        public void OnCancelButton() {
            AudioManager.PlayUISound("Cancel");
            // A null id tells the callback that nothing was chosen.
            _callback?.Invoke(this, null);
        }

        public void OnSelectButton() {
            AudioManager.PlayUISound("Confirm");
            var message = string.Format(Localize.GetText("Ability/Specialization/Confirm"),
                _abilityTrees[_selectedIndex].LocalizedName);
            CrewUI.Instance.ShowConfirmDialog(Localize.GetText("Ability/Specialization/ConfirmTitle"),
                message, Localize.GetText("Menu/Ok"), Localize.GetText("Menu/Cancel"), result => {
                // The callback runs only on Ok; dismissing the dialog leaves the panel open.
                if (result == ConfirmDialogResult.Ok) {
                    _callback?.Invoke(this, _abilityTrees[_selectedIndex].DatabaseID.ToString());
                }
            });
        }

        public void OnAbilityButtonFocus(AbilityButton button, CharacterAbility ability) {
            CrewUI.Instance.ShowAbilityDetails(CrewUI.Instance.GetCurrentCharacter(), ability,
                button.transform as RectTransform, false);
        }

        public void OnAbilityButtonUnfocus(AbilityButton button, CharacterAbility ability) {
            CrewUI.Instance.HideDetails();
        }
    }
}
