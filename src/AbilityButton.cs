/*
 * Drives one ability slot in the crew ability screens. It shows an ability's name and one dot per
 * rank, and shows or hides a pair of optional add/remove card buttons. Initialize must run before
 * use, because it wires the click listener and finds those card buttons. Clicks and the card
 * buttons call into CrewUI's AbilityPanel, which changes the character and then calls SetAbility
 * on this button to redraw it. Hover state is kept in _isFocused, so a redraw keeps the card
 * buttons visible while the pointer is still over the button.
 */
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Derelicts {
    public class AbilityButton : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler {
        /// <summary>
        /// Optional. When set, its IsEditingAllowed gates clicks and card buttons, and it receives
        /// focus and unfocus notifications.
        /// </summary>
        public IAbilityButtonOwner Owner { get; set; }
        public Color filledDotColor;
        public Color emptyDotColor;
        public Transform dotLayout;

        private CharacterAbility _ability;
        private int _rank;
        /// <summary>
        /// Set on pointer enter and cleared on exit; SetAbility reads it so a redraw under the
        /// pointer keeps the card buttons shown.
        /// </summary>
        private bool _isFocused;
        private Button _addCardButton;
        private Button _removeCardButton;

        public void Initialize() {
            GetComponent<Button>().onClick.AddListener(OnButtonClick);
            // The card buttons are optional children; ShowCardButtons skips whichever one is
            // missing.
            var addButton = transform.Find("CardButton+");
            if (addButton != null) {
                _addCardButton = addButton.GetComponent<Button>();
            }
            var removeButton = transform.Find("CardButton-");
            if (removeButton != null) {
                _removeCardButton = removeButton.GetComponent<Button>();
            }
            ShowCardButtons(false);
            SetAbility(null, 0);
        }

        private void OnButtonClick() {
            // A null owner counts as editable; an owner that reports false, such as the
            // specialization panel, swallows the click.
            if (Owner == null || Owner.IsEditingAllowed) {
                CrewUI.Instance.AbilityPanel.OnAbilityButton(this);
            }
        }

        public void SetAbility(CharacterAbility ability, int rank, bool upgrade = false) {
            _ability = ability;
            _rank = rank;
            var label = transform.GetChild(0).GetComponent<TextMeshProUGUI>();
            // Negative ranks only replace the label text: -1 prompts the player to choose a
            // specialization and -2 shows the unlock hint. Dots and card buttons are left as they
            // were.
            if (_rank == -1) {
                label.text = Localize.GetText("Ability/ChooseSpecialization");
                return;
            }
            if (_rank == -2) {
                label.text = Localize.GetText("Ability/SpecializationUnlockHint");
                return;
            }
            label.text = ability == null ? "" : ability.LocalizedName;
            var rect = (RectTransform)label.transform;
            if (ability == null || rank == 0) {
                dotLayout.gameObject.SetActive(false);
                ShowCardButtons(false);
                rect.anchoredPosition = Vector2.zero;
                return;
            }
            // Raise the label 8 units to make room for the dot row shown below it.
            rect.anchoredPosition = new Vector2(0, 8);
            // Example: NumberOfRanks 3 and rank 2 fill dots 0 and 1, leave dot 2 empty and hide
            // any further children; with upgrade set, dot 1 (rank - 1) flashes in from white and
            // punches its scale.
            for (var i = 0; i < dotLayout.childCount; i++) {
                var child = dotLayout.GetChild(i);
                if (i >= ability.NumberOfRanks) {
                    child.gameObject.SetActive(false);
                    continue;
                }
                child.gameObject.SetActive(true);
                var image = child.GetComponent<Image>();
                image.color = i < rank ? filledDotColor : emptyDotColor;
                if (upgrade && i == rank - 1) {
                    // From() makes the tween start at white and end at the color just assigned
                    // above.
                    image.DOColor(Color.white, 0.4f).SetEase(Ease.OutSine).From();
                    child.DOPunchScale(new Vector3(1.2f, 1.2f, 1f), 0.4f).SetEase(Ease.OutQuart);
                }
            }
            dotLayout.gameObject.SetActive(true);
            if (_isFocused && !string.IsNullOrEmpty(ability.CardId) && rank > 0) {
                ShowCardButtons(true);
            } else {
                ShowCardButtons(false);
            }
        }

        public CharacterAbility GetAbility() {
            return _ability;
        }

        public int GetRank() {
            return _rank;
        }

        public void OnPointerEnter(PointerEventData data) {
            // Hover is ignored while a controller is the active input, so focus and card buttons
            // follow the pointer only.
            if (InputManager.HasInstance && InputManager.Instance.IsControllerActive) {
                return;
            }
            _isFocused = true;
            if (_ability != null) {
                if (Owner != null) {
                    Owner.OnAbilityButtonFocus(this, _ability);
                }
                if (Owner == null || Owner.IsEditingAllowed) {
                    if (!string.IsNullOrEmpty(_ability.CardId) && _rank > 0) {
                        ShowCardButtons(true);
                    }
                } else {
                    ShowCardButtons(false);
                }
            }
        }

        public void OnPointerExit(PointerEventData data) {
            if (InputManager.HasInstance && InputManager.Instance.IsControllerActive) {
                return;
            }
            _isFocused = false;
            if (Owner != null) {
                Owner.OnAbilityButtonUnfocus(this, _ability);
            }
            ShowCardButtons(false);
        }

        private void ShowCardButtons(bool show) {
            if (_addCardButton != null) {
                _addCardButton.gameObject.SetActive(show);
            }
            if (_removeCardButton != null) {
                _removeCardButton.gameObject.SetActive(show);
            }
        }

        public void OnAddCardButton() {
            AudioManager.PlayUISound("Ability Button");
            CrewUI.Instance.AbilityPanel.OnAddCard(this);
        }

        public void OnRemoveCardButton() {
            AudioManager.PlayUISound("Ability Button");
            CrewUI.Instance.AbilityPanel.OnRemoveCard(this);
        }

        public void SetInteractable(bool isInteractable) {
            transform.GetComponent<Button>().interactable = isInteractable;
        }
    }
}
