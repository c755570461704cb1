/*
 * Shows the game state's energy as formatted text and an optional fill bar. It subscribes to
 * Events.OnEnergyChanged only while enabled and animates each change with DOTween.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using DG.Tweening;

namespace Derelicts
{
    public class EnergyDisplay : MonoBehaviour
    {
        public string format;
        public TextMeshProUGUI energyText;
        public Image energyBar;
        public bool pulseAmountOnChange;    // The summary display isn't enclosed in a panel so dotween makes it explode this way
        public TextMeshProUGUI changePopup;

        int _displayedEnergy;

        private void OnEnable()
        {
            Events.OnEnergyChanged += OnEnergyChanged;
            // Setting the value at once on enable keeps the display correct for changes made while
            // it was disabled.
            SetEnergy(GameManager.State.Energy);
        }

        private void OnDisable()
        {
            Events.OnEnergyChanged -= OnEnergyChanged;
        }

        private void OnEnergyChanged(int amount, int old)
        {
            // Tweens the shown number from its current value to the new one over half a second,
            // calling SetEnergy at each step.
            DOTween.To(() => _displayedEnergy, SetEnergy, amount, 0.5f);
            if (pulseAmountOnChange)
                energyText.transform.DOScale(new Vector3(1.2f, 1.2f, 1), 0.05f).SetLoops(2, LoopType.Yoyo);

            if (changePopup != null)
            {
                // Finishing earlier popup tweens first keeps a quick second change from starting
                // out half faded or half moved.
                changePopup.DOComplete();
                changePopup.transform.DOComplete();
                changePopup.gameObject.SetActive(true);
                var rt = changePopup.transform as RectTransform;
                
                // Example: going from 80 to 50 shows -30.
                changePopup.text = (amount - old).ToString();   // We want sign, so we do it manually instead of formatting

                var color = changePopup.color;
                color.a = 0;
                // From() plays each tween from the given value back to the current one, so the
                // popup fades in, shrinks from triple size and rises 75 units to its place, then
                // hides itself.
                changePopup.DOColor(color, 0.2f).From();
                rt.DOScale(new Vector3(3, 3, 1), 0.5f).From();
                rt.DOAnchorPosY(-75, 0.5f).From(true).SetEase(Ease.OutCubic).OnComplete(() => changePopup.gameObject.SetActive(false));
            }
        }

        public void SetEnergy(int amount)
        {
            _displayedEnergy = amount;
            energyText.text = string.Format(format, amount, GameManager.State.MaxEnergy);
            
            // The fill is the fraction of maximum energy; for example, 30 of 120 fills a quarter
            // of the bar.
            if(energyBar != null)
                energyBar.fillAmount = (float)amount / GameManager.State.MaxEnergy;
        }
    }
}
