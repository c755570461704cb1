/*
 * Research purchase screen. For the chosen group, it writes each upgrade with its name,
 * description and either an active tag or a price into detailsText, and offers the first upgrade
 * not yet researched for purchase. Show(true) fades in, refreshes credits, subscribes to group
 * selection, reselects the previously chosen group and pushes input bindings; Show(false) and
 * OnCloseButton undo these. Accepting spends credits, records the research, applies side effects
 * for the energy and inventory upgrades, and rebuilds the group text so the next upgrade is
 * offered.
 */
using System.Globalization;
using System.Linq;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Derelicts
{
    public class ResearchScreen : MonoBehaviour
    {
        public ResearchUpgradeList upgradeList;

        public TextMeshProUGUI detailsText;

        public Button acceptButton;

        public TextMeshProUGUI priceText;

        public CreditsDisplay creditsDisplay;

        /// <summary>
        /// The upgrade the accept button buys: the first unresearched upgrade of the current group,
        /// or null when all are researched. Show also uses it to reopen the same group.
        /// </summary>
        private ResearchUpgrade _selectedUpgrade;

        public void Show(bool show)
        {
            if (show)
            {
                GetComponent<PanelFader>().Show(true);
                creditsDisplay.SetCredits(GameManager.State.Credits, false);
                upgradeList.onGroupSelected += OnListButton;
                upgradeList.Initialize();
                // After a group's last upgrade is bought, this is null, so reopening the screen
                // selects no group.
                if (_selectedUpgrade != null)
                {
                    SelectGroup(_selectedUpgrade.Group);
                    upgradeList.SetSelectedGroup(_selectedUpgrade.Group);
                }

                InputManager.Instance.PushListeners();
                InputManager.Instance.AddListener(InputManager.Actions.Select, OnAcceptButton);
                InputManager.Instance.AddListener(InputManager.Actions.Cancel, OnCloseButton);
            }
            else
            {
                InputManager.Instance.PopListeners();
                GetComponent<PanelFader>().Show(false);
                upgradeList.onGroupSelected -= OnListButton;
            }
        }

        public void OnCloseButton()
        {
            InputManager.Instance.PopListeners();
            // Removed here and again in the fade callback; removing a handler that isn't
            // subscribed does nothing.
            upgradeList.onGroupSelected -= OnListButton;
            GetComponent<PanelFader>().Show(false, delegate
            {
                upgradeList.onGroupSelected -= OnListButton;
                gameObject.SetActive(false);
                BaseUIManager.Instance.ReturnToBase();
            });
        }

        public void SelectGroup(ResearchGroup group)
        {
            var sb = new StringBuilder();
            // Keeps every ResearchUpgrade whose group entry is this group, in the order the
            // database returns them.
            var upgradesInGroup = Database
                .Instance.GetEntries<ResearchUpgrade>()
                .Where(u => u.Group.Entry == group).ToArray();
            _selectedUpgrade = null;
            var colon = Localize.GetColon();
            foreach (var upgrade in upgradesInGroup)
            {
                // Only the first unresearched upgrade is picked, so upgrades are bought in the
                // order they are listed.
                if (_selectedUpgrade == null &&
                    !GameManager.State.HasResearch(upgrade.DatabaseID.ToString()))
                {
                    _selectedUpgrade = upgrade;
                }
                sb.Append($"<color=#776e53>{upgrade.LocalizedName}{colon}</color>\n");
                sb.Append(upgrade.LocalizedDescription);
                sb.Append("\n");
                if (GameManager.State.HasResearch(upgrade.DatabaseID.ToString()))
                {
                    // Title-cased using the current culture.
                    var activeText = CultureInfo.CurrentCulture.TextInfo.ToTitleCase(Localize.GetText("QuestLog/StatusActive"));
                    sb.Append($"<color=#10a010>{activeText}</color>\n");
                }
                else
                {
                    var priceText = string.Format(Localize.GetText("UI/CreditsFormat"), upgrade.UnlockCost);
                    sb.Append($"<color=#beb4b4>{priceText}</color>\n");
                }

                sb.Append("\n");
            }
            detailsText.text = sb.ToString();
            if (_selectedUpgrade != null)
            {
                var creditsText = string.Format(Localize.GetText("UI/CreditsFormat"), _selectedUpgrade.UnlockCost);
                priceText.text = $"{_selectedUpgrade.LocalizedName}{colon} {creditsText}";
                // Enabled only when credits cover the unlock cost.
                acceptButton.interactable = GameManager.State.Credits >= _selectedUpgrade.UnlockCost;
            }
            else
            {
                priceText.text = "";
                acceptButton.interactable = false;
            }
        }

        public void OnListButton(ResearchGroup group)
        {
            upgradeList.SetSelectedGroup(group);
            SelectGroup(group);
        }

        public void OnAcceptButton()
        {
            // The Select input action also calls this, so the guard repeats the button's credit
            // check.
            if (_selectedUpgrade == null || !acceptButton.interactable)
            {
                return;
            }

            GameManager.State.UseCredits(_selectedUpgrade.UnlockCost);
            GameManager.State.SetResearch(_selectedUpgrade.DatabaseID.ToString(), true);
            // Any upgrade in the energy reserve group adds 100000 energy.
            if (_selectedUpgrade.Group._IDSurrogate == "Research_Group_Energy_Reserve")
            {
                GameManager.State.AddEnergy(100000);
                AudioManager.PlayUISound("Recharging Energy");
            }
            
            // The inventory size upgrades resize the inventory to fixed totals, 125 and 150,
            // rather than adding to its current size.
            if (_selectedUpgrade.DatabaseID == ID.GetID("Research_Inventory_Size_2"))
            {
                GameManager.State.Inventory.Resize(150);
                AudioManager.PlayUISound("Recharging Energy");
            }
            else if (_selectedUpgrade.DatabaseID == ID.GetID("Research_Inventory_Size_1"))
            {
                GameManager.State.Inventory.Resize(125);
                AudioManager.PlayUISound("Recharging Energy");
            }
            // Rebuilding the group shows the purchased upgrade as active and offers the next one.
            SelectGroup(_selectedUpgrade.Group);
        }
    }
}
