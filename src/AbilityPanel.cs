/*
 * Lets the player spend ability points on the selected character's class tree and, from level 4,
 * on a specialization tree. ResetAbilities redraws every slot through abilityLayout from the
 * character's current ranks. Upgrades and card selection changes edit _character.Abilities
 * directly, but the first edit takes a copy into _backup. Cancel restores that copy; apply
 * discards it and recomputes stats for the whole crew. A non-null _backup is the unsaved-changes
 * flag, and while edits are pending the pulsing cancel and apply buttons stay visible. Choosing a
 * specialization opens a separate panel, and the flow resumes in OnSpecializationSelected.
 */
using System.Collections.Generic;
using System.Linq;
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Random = UnityEngine.Random;

namespace Derelicts {
    public class AbilityPanel : MonoBehaviour {
        public CharacterAbilityLayout abilityLayout;
        public TextMeshProUGUI abilityPointsText;
        public TextMeshProUGUI[] levelLabels;
        public Button cancelButton;
        public Button applyButton;
        public GameObject specializationPanelPrefab;

        private Character _character;
        /// <summary>
        /// Copy of the character's abilities taken before the first unsaved edit; null means there
        /// is nothing to cancel.
        /// </summary>
        private Dictionary<string, OwnedAbility> _backup;
        /// <summary>
        /// Looping color pulses on the cancel and apply backgrounds, kept so they can be stopped
        /// and so a second activation does not start another one.
        /// </summary>
        private Tweener _cancelTweener;
        private Tweener _applyTweener;

        private void Awake() {
        }

        private void Start() {
            for (var i = 0; i < levelLabels.Length; i++) {
                levelLabels[i].text = string.Format(Localize.GetText("Character/LevelFormat"), i + 1);
            }
        }

        public bool HasUnsavedChanges() {
            return _backup != null;
        }

        public void SetCharacter(Character character) {
            _character = character;
            // Pending edits from a previous character are dropped rather than restored.
            _backup = null;
            abilityLayout.Character = character;
            if (character.Class == null) {
                abilityLayout.ResetButtons();
                SetApplyButtonsActive(false);
            } else {
                ResetAbilities();
            }
        }

        private void ResetAbilities() {
            // Abilities of the class tree, ordered by level and then by in-level order.
            var abilities = Database.Instance.GetEntries<CharacterAbility>()
                .Where(a => a.Tree.Equals(_character.Class.AbilityTree))
                .OrderBy(a => a.Level).ThenBy(a => a.Order);
            var currentLevel = 0;
            foreach (var ability in abilities) {
                // True for the first ability of each new level and false for the rest; levels 1,
                // 1, 2 give true, false, true.
                var upgrade = ability.Level != currentLevel;
                abilityLayout.SetAbility(ability.Level, upgrade, ability, _character.GetAbilityRank(ability),
                    ability.Level <= _character.Level);
                currentLevel = ability.Level;
            }
            if (_character.Specialization != null) {
                var specializations = Database.Instance.GetEntries<CharacterAbility>()
                    .Where(a => a.Tree.Equals(_character.Specialization))
                    .OrderBy(a => a.Level);
                foreach (var ability in specializations) {
                    abilityLayout.SetAbility(ability.Level, false, ability, _character.GetAbilityRank(ability),
                        ability.Level <= _character.Level);
                }
            } else {
                // Without a specialization, levels 4 to 10 are blanked. Level 4 then gets a
                // sentinel button: rank -1 (pick one) once the character is level 4, otherwise -2
                // (unlock hint).
                for (var level = 4; level <= 10; level++) {
                    abilityLayout.SetAbility(level, false, null, 0, false);
                }
                if (_character.Level >= 4) {
                    abilityLayout.SetAbility(4, false, null, -1, true);
                } else {
                    abilityLayout.SetAbility(4, false, null, -2, false);
                }
            }
            var points = _character.GetAvailableAbilityPoints();
            abilityPointsText.text = UIHelpers.Pluralize(points, "abilitypoint");
            SetApplyButtonsActive(false);
        }

        public void SetApplyButtonsActive(bool active) {
            cancelButton.transform.parent.gameObject.SetActive(active);
            applyButton.transform.parent.gameObject.SetActive(active);
            if (active) {
                // Yoyo looping with -1 loops pulses between the image's own color and this grey
                // blue until killed.
                var color = new Color(0.4f, 0.5f, 0.6f);
                if (_cancelTweener == null) {
                    var cancelImage = cancelButton.transform.parent.GetComponent<Image>();
                    _cancelTweener = cancelImage.DOColor(color, 1f).SetLoops(-1, LoopType.Yoyo);
                }
                if (_applyTweener == null) {
                    var applyImage = applyButton.transform.parent.GetComponent<Image>();
                    _applyTweener = applyImage.DOColor(color, 1f).SetLoops(-1, LoopType.Yoyo);
                }
            } else {
                if (_cancelTweener != null) {
                    // Kill(true) completes the tween before killing it, instead of leaving it
                    // mid-pulse.
                    _cancelTweener.Kill(true);
                    _cancelTweener = null;
                }
                if (_applyTweener != null) {
                    _applyTweener.Kill(true);
                    _applyTweener = null;
                }
            }
        }

        public void CancelChanges() {
            // The backup dictionary itself becomes the character's abilities, undoing every edit
            // made since EnsureBackup.
            _character.Abilities = _backup;
            _backup = null;
            ResetAbilities();
        }

        public void ApplyChanges() {
            _backup = null;
            SetApplyButtonsActive(false);
            // Recalculate the max shields and health
            foreach (var crew in GameManager.State.Characters) {
                if (crew.Inventory != null && crew.Inventory.Equipment != null) {
                    foreach (var equipment in crew.Inventory.Equipment) {
                        if (equipment != null) {
                            equipment.RecalculateStats();
                        }
                    }
                }
                // Keep health at the same fraction of the new max
                var healthPercent = (float)crew.Health / crew.MaxHealth;
                crew.UpdateMaxShieldsAndHealth();
                crew.Health = Stats.RoundToInt(crew.MaxHealth * healthPercent);
            }
            // For achievements
            GameManager.AchievementTracker.CheckAbilities(_character);
            // Fully refresh the _character stat sheet
            CrewUI.Instance.Refresh();
        }

        private void SelectSpecialization() {
            // Hide the top menu of whichever UI manager exists in this scene, and disable the hand
            // panel, while the specialization panel is open; OnSpecializationSelected reverses
            // both.
            if (BaseUIManager.HasInstance) {
                BaseUIManager.Instance.EnableTopMenu(false);
            } else {
                UIManager.Instance.EnableTopMenu(false);
            }
            CrewUI.Instance.HandPanel.IsActive = false;
            var panel = Instantiate(specializationPanelPrefab).GetComponent<AbilitySpecializationPanel>();
            panel.transform.SetParent(CrewUI.Instance.Canvas.transform, false);
            panel.Show(OnSpecializationSelected);
        }

        private void OnSpecializationSelected(AbilitySpecializationPanel panel, string abilityTreeId) {
            if (BaseUIManager.HasInstance) {
                BaseUIManager.Instance.EnableTopMenu(true);
            } else {
                UIManager.Instance.EnableTopMenu(true);
            }
            CrewUI.Instance.HandPanel.IsActive = true;
            // A null or empty id means the player cancelled; the panel is hidden either way.
            if (!string.IsNullOrEmpty(abilityTreeId)) {
                _character.Specialization = new DatabaseEntryRef<AbilityTree>(ID.GetID(abilityTreeId));
                GameManager.Achievements.UnlockAchievement("ACH_PICK_SPECIALIZATION");
                ResetAbilities();
            }
            panel.Hide();
        }

        public void OnAbilityButton(AbilityButton button) {
            AudioManager.PlayUISound("Ability Button");
            // Rank -1 is the choose-specialization sentinel set by ResetAbilities.
            if (button.GetRank() == -1) {
                SelectSpecialization();
                return;
            }
            var ability = button.GetAbility();
            if (_character.CanUpgradeAbility(ability)) {
                // The backup must be taken before the rank changes so that cancel can restore the
                // old value.
                EnsureBackup();
                // Automatically update the ability
                var rank = _character.GetAbilityRank(ability);
                _character.SetAbilityRank(ability, rank + 1);
                // Update card selections if applicable
                var ownedAbility = _character.Abilities[ability.DatabaseID.ToString()];
                // If every card available at the old rank was selected, the new card is selected
                // too; for example, 2 of 2 selected becomes 3. Partial selections are left alone.
                if (ownedAbility.numCardsSelected == ability.GetNumberOfCards(rank)) {
                    ownedAbility.numCardsSelected++;
                }
                // Update details panel
                CrewUI.Instance.HideDetails();
                CrewUI.Instance.ShowAbilityDetails(_character, button.GetAbility(), (RectTransform)button.transform, true);
                // Update ability display
                var points = _character.GetAvailableAbilityPoints();
                abilityPointsText.text = UIHelpers.Pluralize(points, "abilitypoint");
                button.SetAbility(ability, _character.GetAbilityRank(ability), true);
                // Show apply buttons
                SetApplyButtonsActive(true);
            }
        }

        public void OnAddCard(AbilityButton button) {
            var ability = button.GetAbility();
            var ownedAbility = _character.Abilities[ability.DatabaseID.ToString()];
            // Adding is capped at the number of cards the current rank grants; removing stops at
            // zero.
            if (ownedAbility.numCardsSelected < ability.GetNumberOfCards(ownedAbility.rank)) {
                EnsureBackup();
                ownedAbility.numCardsSelected++;
                UpdateSelectedCards(ownedAbility.numCardsSelected);
                // Show apply buttons
                SetApplyButtonsActive(true);
            }
        }

        public void OnRemoveCard(AbilityButton button) {
            var ability = button.GetAbility();
            var ownedAbility = _character.Abilities[ability.DatabaseID.ToString()];
            if (ownedAbility.numCardsSelected > 0) {
                EnsureBackup();
                ownedAbility.numCardsSelected--;
                UpdateSelectedCards(ownedAbility.numCardsSelected);
                // Show apply buttons
                SetApplyButtonsActive(true);
            }
        }

        /// <summary>
        /// Copies each OwnedAbility into a new object, so later edits to the character's entries do
        /// not reach the backup.
        /// </summary>
        private void EnsureBackup() {
            if (_backup == null) {
                _backup = new Dictionary<string, OwnedAbility>();
                foreach (var kvp in _character.Abilities) {
                    _backup.Add(kvp.Key, new OwnedAbility {
                        ability = kvp.Value.ability,
                        rank = kvp.Value.rank,
                        numCardsSelected = kvp.Value.numCardsSelected
                    });
                }
            }
        }

        /// <summary>
        /// Enables the first numSelected card panels in the details hand panel and disables the
        /// rest.
        /// </summary>
        private void UpdateSelectedCards(int numSelected) {
            var cardPanels = CrewUI.Instance.DetailsPanel.HandPanel.CardPanels;
            for (var i = 0; i < cardPanels.Count; i++) {
                cardPanels[i].SetEnabled(i < numSelected);
            }
        }

        public void OnCancelButton() {
            AudioManager.PlayUISound("Cancel");
            CancelChanges();
        }

        public void OnApplyButton() {
            AudioManager.PlayUISound("Confirm");
            ApplyChanges();
        }
    }
}
