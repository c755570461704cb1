/*
 * Lists the active quests as ContractButtons and shows the selected quest's title, details,
 * bonus-adjusted payment and progress. Each Show runs UpdateContents, which rebuilds the buttons,
 * measures the gap between the list and the details panel, and reapplies the remembered index.
 * SetSelectedQuest collapses the previous button and extends the selected one by that gap so it
 * reaches across to the details panel.
 */
using System.Collections.Generic;
using PixelCrushers.DialogueSystem;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Derelicts
{
    public class QuestLogPanel : MonoBehaviour
    {
        public RectTransform questListLayout;
        public RectTransform detailsPanel;
        public GameObject questListButtonPrefab;
        public TextMeshProUGUI title;
        public TextMeshProUGUI details;
        public TextMeshProUGUI payment;

        public GameObject statusPanel;
        public TextMeshProUGUI statusText;

        private List<string> _displayedQuests;
        private List<ContractButton> _buttons;
        /// <summary>
        /// Starts at 0 and is kept across rebuilds, so reopening the log keeps the same selection
        /// while it is still in range; -1 means no quest is shown.
        /// </summary>
        private int _selectedQuestIndex;

        private float _panelGap;

        public void Show()
        {
            GetComponent<PanelFader>().Show(true);
            UpdateContents();
        }

        public void Hide()
        {
            GetComponent<PanelFader>().Show(false);
        }

        public void UpdateContents()
        {
            _buttons = new List<ContractButton>();
            // Only children with a Button are removed, so other children of the layout stay;
            // Destroy takes effect at the end of the frame.
            foreach (Transform child in questListLayout)
            {
                if (child.GetComponent<Button>() != null)
                    Destroy(child.gameObject);
            }
            _displayedQuests = new List<string>();
            _displayedQuests.AddRange(QuestLog.GetAllQuests(QuestState.Active));

            var panelTrans = questListLayout.parent as RectTransform;
            var corners = new Vector3[4];
            detailsPanel.GetWorldCorners(corners);
            Vector2 panelMin = UIHelpers.TransformPointToRectTransform(corners[0], (RectTransform)detailsPanel.parent, null);
            panelTrans.GetWorldCorners(corners);
            Vector2 buttonMax = UIHelpers.TransformPointToRectTransform(corners[3], (RectTransform)detailsPanel.parent, null);

            var panelWidth = UIHelpers.GetRectTransformSize(panelTrans).x;
            var buttonWidth = UIHelpers.GetRectTransformSize(questListLayout).x;

            // corners[0] is the details panel's bottom-left and corners[3] the list panel's
            // bottom-right, both converted into the details panel's parent space. For example,
            // panelMin.x 400, buttonMax.x 300, panelWidth 320 and buttonWidth 300 give 100 + 10 +
            // 8 = 118.
            _panelGap = panelMin.x - buttonMax.x + (panelWidth - buttonWidth) / 2 + 8;

            // Create buttons
            for (int i = 0; i < _displayedQuests.Count; ++i)
            {
                var button = Instantiate(questListButtonPrefab).GetComponent<ContractButton>();
                _buttons.Add(button);
                button.Initialize(questListLayout, QuestTracker.GetQuestTitle(_displayedQuests[i]).ToUpper());
                button.SetExtended(0);
                // Copying i into a fresh local gives each listener its own index; capturing i
                // directly would give every listener the loop variable's final value.
                var index = i;
                button.GetComponent<Button>().onClick.AddListener(()=> { SetSelectedQuest(index);});
            }
            SetSelectedQuest(_selectedQuestIndex);
        }

        public void SetSelectedQuest(int index)
        {
            var oldIndex = _selectedQuestIndex;
            // An index of -1, or one past the end, falls back to the first quest, or to -1 when
            // the list is empty; for example, index 5 with 3 quests becomes 0.
            _selectedQuestIndex = index;

            // Set to no quests if out of range
            if (_selectedQuestIndex == -1 || _selectedQuestIndex > _displayedQuests.Count - 1)
                _selectedQuestIndex = _displayedQuests.Count > 0 ? 0 : -1;

            // The old index may date from before a rebuild, so it is checked against the current
            // list before its button is collapsed.
            if (oldIndex != -1 && oldIndex < _displayedQuests.Count)
                _buttons[oldIndex].SetExtended(0);

            if (_selectedQuestIndex == -1)
            {
                title.text = "";
                details.text = "";
                payment.text = "";
                if(statusPanel != null)
                    statusPanel.SetActive(false);
            }
            else
            {
                var questName = _displayedQuests[_selectedQuestIndex];
                title.text = QuestTracker.GetQuestTitle(questName).ToUpper();
                details.text = GameManager.QuestTracker.GetQuestDetails(questName);
                // The payment is read from the quest's Lua field and passed through
                // GetQuestRewardWithBonus before it is formatted.
                var amount = DialogueLua.GetQuestField(questName, "Payment").AsInt;
                int modAmount = GameManager.State.GetQuestRewardWithBonus(amount);
                payment.text = string.Format(Localize.GetText("QuestLog/PaymentFormat"), modAmount);

                // Set detail panel
                _buttons[_selectedQuestIndex].SetExtended(_panelGap);

                statusPanel.SetActive(true);
                var goal = DialogueLua.GetQuestField(questName, "Goal").AsInt;
                // A Goal of 0 or less shows the plain active status; otherwise progress is shown
                // as, for example, 2/5.
                if(goal > 0)
                {
                    var progress = DialogueLua.GetQuestField(questName, "Progress").AsInt;
                    statusText.text = $"{progress}/{goal}";
                }
                else
                    statusText.text = Localize.GetText("QuestLog/StatusActive");
            }
        }
    }
}
