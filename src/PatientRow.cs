/*
 * One medical-bay row for a character, with portrait, name, class, health text and three heal
 * buttons for 10, 25 and 100 percent of maximum health. When health is zero or below, only a
 * revive offer on the full-heal button is shown. UpdateHealButtonStatus decides which buttons are
 * offered and whether each is affordable; GetHealAmount turns a percentage into HP and
 * SetHealButtonText prices that amount at healCostPerHP. Hovering an enabled button appends a
 * preview of the resulting health. AnimateHeal counts the health number up over one second, then
 * rebuilds the text and buttons.
 */
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Derelicts
{
    public class PatientRow : MonoBehaviour
    {
        public Image portrait;

        public TextMeshProUGUI nameText;

        public TextMeshProUGUI classText;

        public TextMeshProUGUI healthText;

        public Button smallHealButton;

        public Button mediumHealButton;

        public Button fullHealButton;

        public TextMeshProUGUI smallHealButtonText;

        public TextMeshProUGUI mediumHealButtonText;

        public TextMeshProUGUI fullHealButtonText;

        public Color greenTextColor;

        public Color redTextColor;

        public Color brightRedTextColor;

        public Color dimmedPortraitColor;

        private Character _character;

        public void SetCharacter(Character character)
        {
            if (character == null)
            {
                // A null character blanks the row by making the portrait and health text
                // transparent and disabling all heal buttons.
                portrait.color = Color.clear;
                nameText.text = "";
                classText.text = "";
                DisableHealButtons();
                healthText.color = Color.clear;
                return;
            }
            _character = character;
            portrait.sprite = character.Portrait;
            UIHelpers.SetCharacterName(nameText, character.Name, character.OriginalLanguageCode);
            classText.text = character.Class.LocalizedName;
            healthText.text = GetHealthText();
            // Unconscious characters get the dimmed portrait colour.
            if (character.Health <= 0)
            {
                portrait.color = dimmedPortraitColor;
            }
            else
            {
                portrait.color = Color.white;
            }
            UpdateHealButtonStatus();
        }

        private void DisableHealButtons()
        {
            smallHealButtonText.text = "";
            mediumHealButtonText.text = "";
            fullHealButtonText.text = "";
            smallHealButton.interactable = false;
            mediumHealButton.interactable = false;
            fullHealButton.interactable = false;
        }

        public void OnButtonHover(int buttonNum)
        {
            // There is no preview for an unconscious character, because that row offers a revive
            // priced by reviveCost rather than an HP heal.
            if (_character == null ||
                _character.Health <= 0)
            {
                return;
            }
            // buttonNum 0 is the small heal, 1 the medium heal and any other value the full heal.
            var heal = 0;
            if (buttonNum == 0)
            {
                if (!smallHealButton.interactable)
                {
                    return;
                }
                // The heal is capped at missing HP: with max 40 and health 35, 10% gives 4, and
                // 25% gives 10, capped to 5.
                heal = GetHealAmount(10);
            }
            else if (buttonNum == 1)
            {
                if (!mediumHealButton.interactable)
                {
                    return;
                }
                heal = GetHealAmount(25);
            }
            else
            {
                if (!fullHealButton.interactable)
                {
                    return;
                }
                heal = GetHealAmount(100);
            }

            // No preview is shown when nothing would be healed, for example at full health.
            if (heal <= 0)
            {
                return;
            }

            var newHealth = _character.Health + heal;
            // The preview is green if the heal reaches maximum health, and bright red otherwise.
            var textColor = newHealth >= _character.MaxHealth ? ColorUtility.ToHtmlStringRGB(greenTextColor) : ColorUtility.ToHtmlStringRGB(brightRedTextColor);
            var st = string.Format("<color=#{0}> -> {1} / {2}</color>",
                textColor,
                newHealth,
                _character.MaxHealth);
            healthText.text = GetHealthText() + st;
        }

        public void OnButtonHoverOff()
        {
            healthText.text = GetHealthText();
        }

        private string GetHealthText()
        {
            if (_character == null)
            {
                return "";
            }
            if (_character.Health <= 0)
            {
                return string.Format("<color=#{0}>{1}</color>", ColorUtility.ToHtmlStringRGB(redTextColor), Localize.GetText("MedicalBay/Unconscious"));
            }
            var textColor = _character.Health >= _character.MaxHealth ? ColorUtility.ToHtmlStringRGB(greenTextColor) : ColorUtility.ToHtmlStringRGB(redTextColor);
            return string.Format("<color=#{0}>{1}: {2} / {3}</color>", textColor,
                Localize.GetText("Character/Health").ToUpper(), _character.Health, _character.MaxHealth);
        }

        public void UpdateHealButtonStatus()
        {
            // Starts with every button disabled and blank; only the tiers reached below are filled
            // in again, so skipped tiers stay empty.
            DisableHealButtons();
            if (_character == null)
            {
                healthText.color = Color.clear;
                return;
            }
            // At full health, no heal is offered.
            if (_character.Health >= _character.MaxHealth)
            {
                healthText.color = greenTextColor;
                return;
            }
            healthText.color = redTextColor;

            // At zero or below, only a revive is offered, on the full-heal button, priced at
            // Config.reviveCost.
            if (_character.Health <= 0)
            {
                fullHealButtonText.text = string.Format(Localize.GetText("MedicalBay/ReviveFormat"), GameManager.Config.reviveCost);
                fullHealButton.interactable = GameManager.State.Credits >= GameManager.Config.reviveCost;
                return;
            }

            SetHealButtonText(smallHealButton, smallHealButtonText, Localize.GetText("MedicalBay/SmallHeal"), 10);
            var smallHealAmount = GetHealAmount(10, false);
            // Medium is offered only if missing HP exceeds the uncapped small heal. With max 40
            // and health 35, 5 missing is more than 4, so medium is shown; against the medium heal
            // of 10 it isn't, so full heal stays hidden.
            if (_character.MaxHealth - _character.Health > smallHealAmount)
            {
                SetHealButtonText(mediumHealButton, mediumHealButtonText, Localize.GetText("MedicalBay/MediumHeal"), 25);
            }
            var mediumHealAmount = GetHealAmount(25, false);
            if (_character.MaxHealth - _character.Health > mediumHealAmount)
            {
                SetHealButtonText(fullHealButton, fullHealButtonText, Localize.GetText("MedicalBay/FullHeal"), 100);
            }
        }

        private void SetHealButtonText(Button button, TextMeshProUGUI buttonText, string prefix, int percentage)
        {
            // The cost uses the capped amount: with max 40, health 35 and healCostPerHP 2, the
            // medium heal is 5 HP for 10 credits.
            var healAmount = GetHealAmount(percentage);
            var cost = GameManager.Config.healCostPerHP * healAmount;
            button.interactable = cost <= GameManager.State.Credits;
            var costText = string.Format(Localize.GetText("UI/CreditsFormat"), cost);
            buttonText.text = $"{prefix}:\n{costText}";
        }

        public void AnimateHeal(int newHealth)
        {
            // Buttons stay disabled during the count-up so no second heal can start; OnComplete
            // brings them back through UpdateHealButtonStatus.
            smallHealButton.interactable = false;
            mediumHealButton.interactable = false;
            fullHealButton.interactable = false;
            if (_character.Health <= 0)
            {
                // DOFade changes only alpha, raising it to 1 over 0.1 s.
                portrait.DOFade(1, 0.1f);
            }
            // Only a local copy is tweened from current health to newHealth over 1 s, shown in
            // red. The final text and buttons in OnComplete are read from _character.Health, not
            // from newHealth.
            var health = _character.Health;
            DOTween.To(() => health, h =>
             {
                 health = h;
                 healthText.text = string.Format("<color=#{0}>{1}: {2} / {3}</color>",
                 ColorUtility.ToHtmlStringRGB(redTextColor),
                 Localize.GetText("Character/Health").ToUpper(), health, _character.MaxHealth);
             }, newHealth, 1).OnComplete(delegate
             {
                 healthText.text = GetHealthText();
                 UpdateHealButtonStatus();
             });
        }

        public int GetHealAmount(float percentage, bool limitToMax = true)
        {
            if (_character == null)
            {
                return 0;
            }
            // Takes a percentage of MaxHealth, rounded with Stats.RoundToInt. limitToMax caps the
            // result at missing HP, which is 0 at full health.
            var healAmount = Stats.RoundToInt(_character.MaxHealth * percentage / 100);
            if (limitToMax)
            {
                healAmount = Mathf.Min(healAmount, _character.MaxHealth - _character.Health);
            }
            return healAmount;
        }
    }
}
