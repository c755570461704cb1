/*
 * Handles hiring mercenaries and dismissing crew from two lists: the mercenary pool in
 * GameManager.State.MercenaryInventory and the current characters. _selectedMercenary indexes
 * whichever list _crewSelected points at, with -1 for none. UpdateContents initializes once,
 * expires and refills the pool, repopulates both lists, clamps the selection and refreshes the
 * buttons. Hiring, dismissing and closing the inspect screen all return through UpdateContents.
 * The accept button either hires at once or dismisses after a confirm dialog.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Derelicts
{
    public class MercenariesPanel : MonoBehaviour
    {
        public MercenaryListPanel listPanel;
        public MercenaryListPanel crewListPanel;

        public MercenaryInspectScreen inspectScreen;
        public Button inspectButton;
        public Button acceptButton;
        public TextMeshProUGUI inspectButtonText;
        public TextMeshProUGUI acceptButtonText;

        public Color enabledTextColor;
        
        public Color disabledTextColor;

        public GameObject hiredSplashPrefab;
        public float hireAnimationDuration;
        public float waitAfterHireAnimation;

        public AudioClip hireSound;
        public AudioClip dismissSound;

        public UnitTemplate[] testMercs;

        private bool _isInitialized = false;
        /// <summary>
        /// This holds the same List object as State.MercenaryInventory, so adding or removing here
        /// changes the game state's pool.
        /// </summary>
        private List<Mercenary> _mercenaries;

        private int _selectedMercenary = 0;
        private bool _crewSelected = false;

        private Transform _hiredSplash;
        private Coroutine _splashRoutine;
        

        public Button selectedMerc;
        public Button selectedCrew;

        #region Initialization

        /// <summary>
        /// The _isInitialized guard keeps the event handlers from being subscribed more than once
        /// across repeated UpdateContents calls.
        /// </summary>
        public void Initialize()
        {
            if (_isInitialized) return;

            _selectedMercenary = -1; // We don't want an initial selection here
            
            _isInitialized = true;

            _mercenaries = GameManager.State.MercenaryInventory;

            listPanel.OnMercenarySelected += OnMercenarySelectButton;
            crewListPanel.OnMercenarySelected += OnCrewSelectButton;
            inspectScreen.OnHide += OnInspectPanelHide;
        }

        /// <summary>
        /// If the panel is disabled during a hire splash, the coroutine is stopped and the splash
        /// object is destroyed.
        /// </summary>
        private void OnDisable()
        {
            // kill routines in progress
            if (_splashRoutine != null)
            {
                StopCoroutine(_splashRoutine);

                Destroy(_hiredSplash.gameObject);
                _hiredSplash = null;
                _splashRoutine = null;
            }
        }

        public void UpdateContents()
        {
            Initialize();

            UpdateMercList();

            listPanel.SetMercenaries(_mercenaries, true);
            crewListPanel.SetCharacters(GameManager.State.Characters);

            // The selection is clamped to the list currently in use. Example: crew index 2 after a
            // dismissal leaves 2 characters becomes 1. An empty list gives -1, and -1 becomes 0
            // when the list is non-empty.
            int maxIndex = _crewSelected ? GameManager.State.Characters.Count : _mercenaries.Count;

            _selectedMercenary = maxIndex > 0 ? Mathf.Clamp(_selectedMercenary, 0, maxIndex - 1) : -1;

            Refresh();

        }

        /// <summary>
        /// Highlights the selected entry in the active list and sets the Inspect label.
        /// </summary>
        public void Refresh()
        {
            // De-select everything (used in the case that we've previously hired someone)
            if (_selectedMercenary == -1)
            {
                listPanel.ClearSelection();
                crewListPanel.ClearSelection();

                inspectButtonText.text = "";
                UpdateButtons();

                return;
            }

            if (_crewSelected)
            {
                crewListPanel.SetSelectedButton(_selectedMercenary);
            }
            else
            {
                listPanel.SetSelectedButton(_selectedMercenary);
            }


            inspectButtonText.text = Localize.GetText("Bar/Inspect");
            UpdateButtons();
        }

        #endregion

        private void UpdateMercList()
        {
            // The loop runs backwards so RemoveAt does not skip the next entry. A mercenary
            // expires once Time reaches its AvailableUntilTime.
            for (int i = _mercenaries.Count - 1; i >= 0; --i)
            {
                if (GameManager.State.Time >= _mercenaries[i].AvailableUntilTime)
                {
                    _mercenaries.RemoveAt(i);
                }
            }

            // Fill the merc list up to minivalue
            int difference = GameManager.Config.minAvailableMercenaries - _mercenaries.Count;
            
            // Classes with DLCRequired -1 are always eligible; other classes are eligible only if
            // that DLC is installed.
            CharacterClass[] classes = Database.Instance.GetEntries<CharacterClass>().Where(c => c.DLCRequired == -1 || GameManager.SaveManager.DLC.IsDLCInstalled(c.DLCRequired)).ToArray();
            
            for (int i = 0; i < difference; ++i)
            {
                Mercenary merc = new Mercenary();
                merc.Character = MercenaryGenerator.GenerateMercenary(GameManager.State.GetMaxCharacterLevel() , classes[UnityEngine.Random.Range(0, classes.Length)]);
                // Example: equipment worth 300 gives a hire cost of 200 + 450 = 650.
                merc.HireCost = 200 + Stats.RoundToInt(1.5f * MercenaryGenerator.GetEquipmentValue(merc.Character.Inventory));
                merc.AvailableUntilTime = GameManager.State.Time + UnityEngine.Random.Range(GameManager.Config.minMercenaryAvailableTime, GameManager.Config.maxMercenaryAvailableTime);
                
                _mercenaries.Add(merc);
            }
        }

        /// <summary>
        /// Focuses the remembered button if one is set. Otherwise it focuses the first child of the
        /// list that has a Button.
        /// </summary>
        public void SelectMerc()
        {
            if(selectedMerc != null)
            {
                selectedMerc.Select();
            } else
            {
                foreach (Transform child in listPanel.layout)
                {
                    if (child.GetComponent<Button>())
                    {
                        child.GetComponent<Button>().Select();
                        break;
                    }
                }
            }

        }

        public void SelectCrew()
        {
            if (selectedCrew != null)
            {
                selectedCrew.Select();
            }
            else
            {
                foreach (Transform child in crewListPanel.layout)
                {
                    if (child.GetComponent<Button>())
                    {
                        child.GetComponent<Button>().Select();
                        break;
                    }
                }
            }
        }

        // Callback from the inspect panel
        private void OnInspectPanelHide(int newIndex)
        {
            _selectedMercenary = newIndex;
            UpdateContents();
        }


        private void UpdateButtons()
        {
            if (_selectedMercenary == -1)
            {
                inspectButton.interactable = false;
                acceptButton.interactable = false;

                acceptButtonText.text = "";
                return;
            }

            inspectButton.interactable = true;

            if (_crewSelected)
            {
                // Dismissing needs at least 2 characters, so the last remaining character cannot
                // be dismissed.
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
                // Hiring is blocked at 3 characters. Otherwise it needs enough credits. Example:
                // 500 credits against a cost of 650 disables the button and greys its text.
                if (GameManager.State.Characters.Count >= 3)
                {
                    acceptButton.interactable = false;
                    acceptButtonText.text = Localize.GetText("Bar/RosterFull");
                    acceptButtonText.color = disabledTextColor;
                }
                else
                {
                    int cost = _mercenaries[_selectedMercenary].HireCost;
                    acceptButtonText.text = string.Format(Localize.GetText("Bar/HireFormat"), cost);
                    acceptButton.interactable = GameManager.State.Credits >= cost;
                    acceptButtonText.color = GameManager.State.Credits >= cost ? enabledTextColor : disabledTextColor;
                }

            }
        }


        private void OnMercenarySelectButton(int index)
        {
            // An out-of-range index keeps the previous selection and only refreshes the buttons.
            if (index < 0 || index >= _mercenaries.Count)
            {
                UpdateButtons();
                return;   
            }

            crewListPanel.ClearSelection();
            _selectedMercenary = index;
            _crewSelected = false;

            UpdateButtons();
        }

        private void OnCrewSelectButton(int index)
        {
            if (index < 0 || index >= GameManager.State.Characters.Count)
            {
                UpdateButtons();
                return;
            }

            listPanel.ClearSelection();
            _selectedMercenary = index;
            _crewSelected = true;

            UpdateButtons();
        }

        /// <summary>
        /// The inspect screen receives the full pool and the mode, and reports its final index back
        /// through OnHide.
        /// </summary>
        public void OnInspectButton()
        {
            if (inspectButton.interactable)
            {
                inspectScreen.SetMercenaryRoster(_mercenaries);
                inspectScreen.Show(_crewSelected ? MercenaryInspectScreen.InspectMode.Crew : MercenaryInspectScreen.InspectMode.Mercenaries, _selectedMercenary);
            }
        }

        public void OnAcceptButton()
        {
            if (acceptButton.interactable)
            {
                if (_crewSelected)
                {
                    DismissCrewMember();

                }
                else
                {
                    HireMerc();

                }
            }

        }

        private void DismissCrewMember()
        {
            // The character is removed only when the dialog returns Ok, using the selected index
            // at the time of confirmation.
            CrewUI.Instance.ShowConfirmDialog(
                Localize.GetText("Bar/Dismiss"),
                string.Format(Localize.GetText("Bar/ConfirmDismissFormat"), UIHelpers.GetCharacterNameWithFontTags(GameManager.State.Characters[_selectedMercenary], LanguageFontType.Exo)),
                Localize.GetText("Bar/Dismiss").ToUpper(),
                Localize.GetText("Menu/Cancel"),
                (ConfirmDialogResult result) =>
                {
                    if (result == ConfirmDialogResult.Ok)
                    {
                        GameManager.State.Characters.RemoveAt(_selectedMercenary);
                        AudioManager.Instance.Play(dismissSound, AudioMixerType.UI, null, false, 1f);
                        GameManager.Achievements.UnlockAchievement("ACH_DISMISS_CHARACTER");
                        UpdateContents();
                    }
                });
            
        }

        private void HireMerc()
        {
            // The character is added and the cost is charged before RemoveAt. After RemoveAt, the
            // same index points at a different mercenary.
            GameManager.State.Characters.Add(_mercenaries[_selectedMercenary].Character);
                    GameManager.State.UseCredits(_mercenaries[_selectedMercenary].HireCost);
                    AudioManager.Instance.Play(hireSound, AudioMixerType.UI, null, false, 1f);
                    _mercenaries.RemoveAt(_selectedMercenary);
                    UpdateContents();

                    GameManager.Achievements.UnlockAchievement("ACH_HIRE_MERCENARY");
        }

    }
}
