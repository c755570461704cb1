/*
 * Shows contract quests as a list of buttons, with a details pane for the selected one, and lets
 * the player take an unassigned contract or complete an active one whose last entry is active.
 * UpdateContents rebuilds the quest list, either filtered from the quest log or taken from a given
 * list. It then measures the horizontal gap to the details panel, creates one button per quest and
 * reapplies the stored index through SetSelectedQuest. SetSelectedQuest fills the title, text and
 * payment, collapses the previous button and extends the selected one by the measured gap.
 * OnAcceptButton changes the quest's state and rebuilds from the current list, so _displayedQuests
 * and _buttons always share indexes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using PixelCrushers.DialogueSystem;
using TMPro;
using DG.Tweening;

namespace Derelicts
{
    public class ContractsPanel : MonoBehaviour
    {
        public RectTransform contractListLayout;
        public RectTransform detailsPanel;
        public GameObject contractButtonPrefab;

        public TextMeshProUGUI title;
        public TextMeshProUGUI details;
        public TextMeshProUGUI payment;
        public Button acceptButton;

        public GameObject statusPanel;
        public TextMeshProUGUI statusText;

        private List<string> _displayedQuests;
        private List<ContractButton> _buttons;

        private int _selectedQuestIndex = 0;

        private float _panelGap;

        /// <summary>
        /// Reads the comma- or space-separated "Tags" field, and the last Tier1/Tier2/Tier3 tag in
        /// it wins. A quest with no tier tag counts as tier 0. Example: tags "Side, Tier2" with
        /// tier 1 gives unlockTier 2, so the method returns false.
        /// </summary>
        private bool IsQuestUnlockedForTier(string quest, int tier)
        {
            int unlockTier = 0;
            Lua.Result tags = DialogueLua.GetQuestField(quest, "Tags");
            string[] tagsArray = tags.AsString.Split(new char[] { ',', ' ' }, System.StringSplitOptions.RemoveEmptyEntries);
            foreach (string tag in tagsArray)
            {
                if (tag == "Tier1")
                {
                    unlockTier = 1;
                } else if (tag == "Tier2")
                {
                    unlockTier = 2;
                }
                else if (tag == "Tier3")
                {
                    unlockTier = 3;
                }
            }

            return unlockTier <= tier;
        }

        /// <summary>
        /// Passing null builds the list from the quest log. Passing a list keeps its order and only
        /// drops quests that are no longer unassigned or active.
        /// </summary>
        public void UpdateContents(IEnumerable<string> questsToShow = null)
        {
            _displayedQuests = new List<string>();
            _buttons = new List<ContractButton>();

            // Only children that carry a Button are destroyed, so any other children of the layout
            // stay. Destroy is deferred to the end of the frame, so the old buttons still count as
            // children while the new ones are inserted.
            foreach(Transform child in contractListLayout)
            {
                Button childButton = child.GetComponent<Button>();
                if (childButton != null)
                {
                    Destroy(child.gameObject);
                }
            }

            if (questsToShow == null)
            {
                // Candidates are unassigned or active quests whose Is_Contract field is true.
                foreach (string quest in QuestLog.GetAllQuests(QuestState.Unassigned | QuestState.Active))
                {
                    if (DialogueLua.GetQuestField(quest, "Is_Contract").AsBool)
                    {
                        string tacticalState = QuestTracker.GetQuestGroup(quest);
                        // Quests in the Main or Side group are skipped unless their "Used" field
                        // is true.
                        if (tacticalState == "Main" || tacticalState == "Side")
                        {
                            if (!DialogueLua.GetQuestField(quest, "Used").AsBool)
                            {
                                continue;
                            }
                        }
                        if (IsQuestUnlockedForTier(quest, GameManager.State.MaxTierUnlocked))
                        {
                            // Unassigned contracts are always listed. Active ones are listed only
                            // when they can be completed, meaning their last entry is active.
                            if (QuestLog.GetQuestState(quest) == QuestState.Unassigned)
                            {
                                _displayedQuests.Add(quest);
                            }
                            else if (CanQuestBeCompleted(quest))
                            {
                                _displayedQuests.Add(quest);
                            }
                        }
                    }

                }

            } else
            {
                foreach (string quest in questsToShow)
                {
                    if (QuestLog.GetQuestState(quest) == QuestState.Unassigned || QuestLog.GetQuestState(quest) == QuestState.Active)
                    {
                        _displayedQuests.Add(quest);
                    }
                }
            }

            // Measure the gap between the details panel and the contract list panel
            RectTransform contractPanel = contractListLayout.parent as RectTransform;
            Vector3[] corners = new Vector3[4];
            detailsPanel.GetWorldCorners(corners);
            Vector3 detailsLeftEnd = detailsPanel.parent.InverseTransformPoint(corners[0]); 
            contractPanel.GetWorldCorners(corners);
            Vector3 contractListRightEnd = detailsPanel.parent.InverseTransformPoint(corners[3]);

            float panelWidth = contractPanel.GetRectTransformSize().x;
            float listWidth = contractListLayout.GetRectTransformSize().x;

            // The gap is the distance from the contract panel's right edge to the details panel's
            // left edge, both measured in the details panel's parent space. Half the width
            // difference between the panel and the list is added, plus 8. Example: details left at
            // 400, contract right at 380, panel 300 wide, list 260 gives 20 + 20 + 8 = 48.
            _panelGap = detailsLeftEnd.x - contractListRightEnd.x + (panelWidth - listWidth) / 2f + 8f;

            for (int i = 0; i < _displayedQuests.Count; ++ i)
            {
                ContractButton button = Instantiate(contractButtonPrefab).GetComponent<ContractButton>();
                _buttons.Add(button);

                button.Initialize(contractListLayout, QuestTracker.GetQuestTitle(_displayedQuests[i]).ToUpper());
                // After being parented, the new button moves just before the layout's last child,
                // so that child stays after every contract button.
                button.transform.SetSiblingIndex(button.transform.parent.childCount - 2);

                button.SetExtended(0f);

                // Copying i is required: the lambda would otherwise capture the shared loop
                // variable, and every button would select index _displayedQuests.Count.
                int index = i;
                button.GetComponent<Button>().onClick.AddListener(() => { SetSelectedQuest(index); });
            }

            // Reapplies the previous selection. SetSelectedQuest falls back to 0 (or -1 when
            // empty) if the old index no longer fits the new list.
            SetSelectedQuest(_selectedQuestIndex);

        }

        public void SetSelectedQuest(int index )
        {
            int prevIndex = _selectedQuestIndex;
            _selectedQuestIndex = index;
            // Example: with 3 quests, index 5 or -1 becomes 0; with no quests it becomes -1.
            if (_selectedQuestIndex == -1 || _selectedQuestIndex > _displayedQuests.Count - 1)
            {
                _selectedQuestIndex = _displayedQuests.Count > 0 ? 0 : -1;
            }

            // The previous button is collapsed only when its index still exists in the current
            // list.
            if (prevIndex != -1 && prevIndex < _displayedQuests.Count)
            {
                _buttons[prevIndex].SetExtended(0f);
            }

            // With nothing selected, the texts are cleared and the accept button and optional
            // status panel are hidden.
            if (_selectedQuestIndex == -1)
            {
                title.text = "";
                details.text = "";
                payment.text = "";
                acceptButton.gameObject.SetActive(false);
                if (statusPanel != null)
                {
                    statusPanel.SetActive(false);
                }
                return;
            }


            string quest = _displayedQuests[_selectedQuestIndex];

            title.text = QuestTracker.GetQuestTitle(quest).ToUpper();

            // Active contracts show the tracker's progress details, and unassigned ones show the
            // quest description.
            if (QuestLog.GetQuestState(quest) == QuestState.Active)
            {
                details.text = GameManager.QuestTracker.GetQuestDetails(quest);
            } else
            {
                details.text = QuestTracker.GetQuestDescription(quest);
            }

            // The shown payment is the "Payment" field after GetQuestRewardWithBonus, the same
            // value OnAcceptButton pays out.
            int reward = DialogueLua.GetQuestField(quest, "Payment").AsInt;
            reward = GameManager.State.GetQuestRewardWithBonus(reward);
            payment.text = string.Format(Localize.GetText("QuestLog/PaymentFormat"), reward);

                _buttons[_selectedQuestIndex].SetExtended(_panelGap);

            // The label reads Complete when the quest can be completed, and otherwise offers to
            // take the contract.
            if (QuestLog.GetQuestState(quest) == QuestState.Unassigned || CanQuestBeCompleted(quest))
            {
                acceptButton.gameObject.SetActive(true);
                acceptButton.transform.GetChild(0).GetComponent<TextMeshProUGUI>().text =
                    CanQuestBeCompleted(quest) ? Localize.GetText("QuestLog/Complete") : Localize.GetText("Contracts/TakeContract");
            } else
            {
                acceptButton.gameObject.SetActive(false);
            }

        }

        public void OnAcceptButton()
        {
            if (_selectedQuestIndex == -1)
            {
                return;
            }

            string quest = _displayedQuests[_selectedQuestIndex];
            // The reward is passed to UseCredits as a negative amount. A reward of zero or less is
            // skipped.
            if (CanQuestBeCompleted(quest))
            {
                QuestLog.SetQuestState(quest, QuestState.Success);
                int reward = DialogueLua.GetQuestField(quest, "Payment").AsInt;
                reward = GameManager.State.GetQuestRewardWithBonus(reward);
                if (reward > 0)
                {
                    GameManager.State.UseCredits(-reward);
                }

                // A non-empty Item_Goal field means the contract has its own goal at index 0,
                // which is cleared here.
                if (!string.IsNullOrEmpty(DialogueLua.GetQuestField(quest, "Item_Goal").AsString))
                {
                    DialogueHelpers.ClearItemGoal(quest, 0, true);
                }
                // Entry item goals are numbered from 1. This loop runs through the last entry; the
                // contract's own goal uses index 0.
                for (int i = 1; i <= QuestLog.GetQuestEntryCount(quest); ++i)
                {
                    if (!string.IsNullOrEmpty(DialogueLua.GetQuestField(quest, QuestTracker.GetEntryItemGoalFieldName(i)).AsString))
                    {
                        DialogueHelpers.ClearItemGoal(quest, i, true);
                    }
                }

            }
            else
            {
                // Starting a quest activates its first entry, when it has one.
                QuestLog.StartQuest(quest);
                if (QuestLog.GetQuestEntryCount(quest) > 0)
                {
                    DerelictsDialogueUI.Instance.SetQuestEntryState(quest, 1, "active");

                }
            }
            // Make sure the quest doesn't change sorting order like it would if we didn't pass in the quest list
            UpdateContents(_displayedQuests);
        }

        /// <summary>
        /// Entries are numbered from 1, so numEntries is the last entry. Example: with 3 entries
        /// and entry 3 active, this returns true; with 0 entries it returns false.
        /// </summary>
        private bool CanQuestBeCompleted(string quest)
        {
            int numEntries = QuestLog.GetQuestEntryCount(quest);
            return numEntries > 0 && QuestLog.GetQuestEntryState(quest, numEntries) == QuestState.Active;
        }

        /// <summary>
        /// Gives focus to the first child of the list only when that child has a Button.
        /// </summary>
        public void SelectContractButton()
        {
            if (contractListLayout.childCount > 0 && contractListLayout.GetChild(0).GetComponent<Button>())
            {
                contractListLayout.GetChild(0).GetComponent<Button>().Select();

            }
            
        }

    }
}
