/*
 * Shows one character at a time, taken from either the player's crew or a hire roster, lets the
 * player page through them, and dismisses or hires the one shown. Show subscribes to slot events,
 * turns off dragging, fades the panel in, pushes a set of input bindings and, after a short delay,
 * calls SetMode. Hide undoes each of these and reports the last index through OnHide. SetMode
 * borrows CrewUI's details panel by reparenting it under this screen, and Hide puts it back. Every
 * page change goes through ShowCharacter, which refreshes all panels and sets the accept button's
 * label, colour and interactable state, and OnAcceptButton relies on that state.
 */
using System;
using System.Collections.Generic;
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Derelicts
{
    public class MercenaryInspectScreen : MonoBehaviour
    {
        public enum InspectMode
        {
            None,
            Crew,
            Mercenaries
        }

        public ToggleButton crewButton;

        public ToggleButton forHireButton;

        public Button acceptButton;

        public TextMeshProUGUI acceptButtonText;

        public Color enabledTextColor;

        public Color disabledTextColor;

        public AbilityPanel abilityPanel;

        public CharacterPanel characterPanel;

        public EquipmentPanel equipmentPanel;

        public SkillsPanel skillsPanel;

        public HandPanel handPanel;

        public AudioClip hireSound;

        public AudioClip dismissSound;

        /// <summary>
        /// Invoked from Hide with the index of the character shown last, so the caller can restore
        /// its own selection.
        /// </summary>
        public Action<int> OnHide;

        /// <summary>
        /// Chooses which list GetCharacterCount and ShowCharacter read: Mercenaries reads
        /// _mercenaries, and any other value, None included, reads GameManager.State.Characters.
        /// </summary>
        private InspectMode _mode;

        /// <summary>
        /// Holds the very list passed to SetMercenaryRoster, so HireMerc's RemoveAt changes the
        /// caller's list too; it must be set before Mercenaries mode is used.
        /// </summary>
        private List<Mercenary> _mercenaries;

        private int _characterIndex = 0;

        /// <summary>
        /// Parent of CrewUI's details panel before SetMode moved it. It is captured only once, so
        /// later SetMode calls don't overwrite it with this screen's own transform.
        /// </summary>
        private Transform _oldDetailsParent;

        /// <summary>
        /// Remembered so that OnSlotDeselected hides the details only when the slot being
        /// deselected is the one whose details were shown.
        /// </summary>
        private DragAndDropSlot _lastSelectedSlot;

        public void SetMercenaryRoster(List<Mercenary> mercenaries)
        {
            _mercenaries = mercenaries;
        }

        public void Show(InspectMode mode, int characterIndex)
        {
            DerelictsDialogueUI.Instance.HideBark();
            Events.OnSlotSelected += OnSlotSelected;
            Events.OnSlotDeselected += OnSlotDeselected;
            DragAndDropHandler.Instance.DragEnabled = false;
            // Set before the delayed SetMode, which clamps this value and then shows that
            // character.
            _characterIndex = characterIndex;
            GetComponent<PanelFader>().Show(true);
            DOVirtual.DelayedCall(0.05f, delegate
            {
                SetMode(mode);
            });
            // Paired with PopListeners in Hide; the six bindings below are added after the push,
            // so they apply only while this screen is open.
            InputManager.Instance.PushListeners();
            InputManager.Instance.AddListener(InputManager.Actions.PreviousTab, OnCrewButton);
            InputManager.Instance.AddListener(InputManager.Actions.NextTab, OnForHireButton);
            InputManager.Instance.AddListener(InputManager.Actions.PreviousPage, OnPreviousButton);
            InputManager.Instance.AddListener(InputManager.Actions.NextPage, OnNextButton);
            InputManager.Instance.AddListener(InputManager.Actions.Select, OnAcceptButton);
            InputManager.Instance.AddListener(InputManager.Actions.Exit, OnReturnButton);
        }

        public void Hide()
        {
            Events.OnSlotSelected -= OnSlotSelected;
            Events.OnSlotDeselected -= OnSlotDeselected;
            handPanel.IsActive = false;
            // Returns the borrowed details panel to the parent recorded by the first SetMode.
            CrewUI.Instance.DetailsPanel.transform.SetParent(_oldDetailsParent, false);
            GetComponent<PanelFader>().Show(false);
            DragAndDropHandler.Instance.DragEnabled = true;
            OnHide.SafeInvoke(_characterIndex);
            InputManager.Instance.PopListeners();
        }

        public void SetMode(InspectMode mode)
        {
            if (_oldDetailsParent == null)
            {
                _oldDetailsParent = CrewUI.Instance.DetailsPanel.transform.parent;
            }

            CrewUI.Instance.DetailsPanel.transform.SetParent(transform, false);

            handPanel.Initialize(false);
            _mode = mode;
            if (mode == InspectMode.Mercenaries)
            {
                crewButton.SetSelected(false);
                forHireButton.SetSelected(true);
            }
            else
            {
                crewButton.SetSelected(true);
                forHireButton.SetSelected(false);
            }

            // Fits the index to the list now in use. For example, index 4 with 3 mercenaries
            // becomes 2, which matters when switching from a longer crew list to a shorter roster.
            _characterIndex = Mathf.Clamp(_characterIndex, 0, GetCharacterCount() - 1);
            ShowCharacter(_characterIndex);
        }

        private int GetCharacterCount()
        {
            return _mode != InspectMode.Mercenaries ? GameManager.State.Characters.Count : _mercenaries.Count;
        }

        public void ShowCharacter(int index)
        {
            _characterIndex = index;
            // The index isn't checked here; callers clamp it or wrap it before calling.
            Character character = _mode == InspectMode.Mercenaries ? _mercenaries[index].Character : GameManager.State.Characters[index];
            characterPanel.SetCharacter(character, index, GetCharacterCount());
            skillsPanel.SetCharacter(character);
            abilityPanel.abilityLayout.IsEditingAllowed = false;
            abilityPanel.SetCharacter(character);
            // A fresh Hand is built from all of the character's cards on every page change.
            handPanel.Hand = new Hand(character.GetAllCards());
            handPanel.IsActive = true;
            equipmentPanel.SetInventory(character.Inventory);

            // In crew mode, dismissing is allowed only with at least two crew members, so a lone
            // crew member can't be dismissed; with 1 crew member the button is disabled.
            if (_mode == InspectMode.Crew)
            {
                if (GameManager.State.Characters.Count < 2)
                {
                    acceptButton.interactable = false;
                    acceptButtonText.color = disabledTextColor;
                }
                else
                {
                    acceptButton.interactable = true;
                    acceptButtonText.color = enabledTextColor;
                }

                acceptButtonText.text = Localize.GetText("Bar/Dismiss").ToUpper();
            }
            else
            {
                // Hiring is blocked once the crew holds three characters. Otherwise it is enabled
                // only if credits cover HireCost: 200 credits against a cost of 250 leaves it
                // disabled.
                if (GameManager.State.Characters.Count >= 3)
                {
                    acceptButton.interactable = false;
                    acceptButtonText.text = Localize.GetText("Bar/RosterFull");
                    acceptButtonText.color = disabledTextColor;
                }
                else
                {
                    var cost = _mercenaries[_characterIndex].HireCost;
                    acceptButtonText.text = string.Format(Localize.GetText("Bar/HireFormat"), cost);
                    acceptButton.interactable = GameManager.State.Credits >= cost;
                    acceptButtonText.color = GameManager.State.Credits >= cost ? enabledTextColor : disabledTextColor;
                }
            }
        }

        public void OnCrewButton()
        {
            SetMode(InspectMode.Crew);
        }

        public void OnForHireButton()
        {
            SetMode(InspectMode.Mercenaries);
        }

        public void OnNextButton()
        {
            // Wraps forward: with 3 characters, index 2 goes to 0.
            ShowCharacter((_characterIndex + 1) % GetCharacterCount());
        }

        public void OnPreviousButton()
        {
            // Wraps backward: index 0 goes to the last index.
            var index = _characterIndex - 1;
            if (index < 0)
            {
                index = GetCharacterCount() - 1;
            }

            ShowCharacter(index);
        }

        public void OnAcceptButton()
        {
            // The Select input action also calls this, so the interactable state set in
            // ShowCharacter is what enforces the crew-size and credit rules.
            if (!acceptButton.interactable)
            {
                return;
            }

            if (_mode == InspectMode.Crew)
            {
                DismissCrewMember();
            }
            else
            {
                HireMerc();
            }
        }

        private void DismissCrewMember()
        {
            // Removal happens in the callback and only on Ok, using _characterIndex as it stands
            // when the dialog closes.
            CrewUI.Instance.ShowConfirmDialog(Localize.GetText("Bar/Dismiss"),
                string.Format(Localize.GetText("Bar/ConfirmDismissFormat"),
                    UIHelpers.GetCharacterNameWithFontTags(GameManager.State.Characters[_characterIndex])),
                Localize.GetText("Bar/Dismiss").ToUpper(), Localize.GetText("Menu/Cancel"),
                delegate(ConfirmDialogResult result)
                {
                    if (result == ConfirmDialogResult.Ok)
                    {
                        GameManager.State.Characters.RemoveAt(_characterIndex);
                        AudioManager.Instance.Play(dismissSound, AudioMixerType.UI);
                        if (GameManager.State.Characters.Count == 0)
                        {
                            Hide();
                            return;
                        }

                        // Clamping shows the new last entry when the last one was removed:
                        // removing index 2 of 3 gives Clamp(2, 0, 1) = 1.
                        _characterIndex = Mathf.Clamp(_characterIndex, 0, GameManager.State.Characters.Count - 1);
                        ShowCharacter(_characterIndex);
                    }
                });
        }

        private void HireMerc()
        {
            // The character is added and its cost charged before RemoveAt, because all three read
            // _mercenaries[_characterIndex]; removing first would make the other two act on the
            // next mercenary.
            GameManager.State.Characters.Add(_mercenaries[_characterIndex].Character);
            GameManager.State.UseCredits(_mercenaries[_characterIndex].HireCost);
            AudioManager.Instance.Play(hireSound, AudioMixerType.UI);
            _mercenaries.RemoveAt(_characterIndex);
            // The screen closes once the roster is empty; otherwise the index is clamped the same
            // way as after a dismissal.
            if (_mercenaries.Count == 0)
            {
                Hide();
                return;
            }

            _characterIndex = Mathf.Clamp(_characterIndex, 0, _mercenaries.Count - 1);
            ShowCharacter(_characterIndex);
        }

        public void OnReturnButton()
        {
            Hide();
        }

        private void OnSlotSelected(DragAndDropSlot slot)
        {
            // Recorded before the type check, so a slot without an InventoryItem also becomes the
            // last selected one.
            _lastSelectedSlot = slot;
            if (slot.Item is InventoryItem it)
            {
                CrewUI.Instance.ShowItemDetails(slot, it);
            }
        }

        private void OnSlotDeselected(DragAndDropSlot slot)
        {
            if (slot == _lastSelectedSlot)
            {
                CrewUI.Instance.HideDetails();
            }
        }
    }
}
