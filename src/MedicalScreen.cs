/*
 * Lets the player spend credits to heal or revive up to three party members, using each row's
 * buttons or controller input on a highlighted row. Show(true) binds each row to a character, or
 * to null for an empty slot. It then fades in and pushes a new set of input listeners that
 * Show(false) pops. Heal charges credits, starts the row's heal animation, stores the new health
 * and refreshes the other rows' buttons. _patientIndex is the highlighted row that SmallHeal,
 * MediumHeal and FullHeal act on.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using PixelCrushers.DialogueSystem;
using TMPro;

namespace Derelicts
{
    public class MedicalScreen : MonoBehaviour
    {
        public PatientRow[] patientRows;

        public CreditsDisplay creditsDisplay;

        private int _patientIndex = 0;

        public void Show(bool show)
        {
            if (show)
            {
                creditsDisplay.SetCredits(GameManager.State.Credits, false);

                // Three rows are filled, and slots past the party size get a null character.
                for (int i = 0; i < 3; ++i)
                {
                    if (i >= GameManager.State.Characters.Count)
                    {
                        patientRows[i].SetCharacter(null);
                        continue;
                    }

                    patientRows[i].SetCharacter(GameManager.State.Characters[i]);

                }

                GetComponent<PanelFader>().Show(true);

                // PushListeners is paired with PopListeners in Show(false), so these bindings last
                // only while the screen is shown.
                InputManager.Instance.PushListeners();
                InputManager.Instance.AddListener(InputManager.Actions.MoveUp, OnCharacterUp);
                InputManager.Instance.AddListener(InputManager.Actions.MoveDown, OnCharacterDown);

                InputManager.Instance.AddListener(InputManager.Actions.AlternativeAction, FullHeal);
                InputManager.Instance.AddListener(InputManager.Actions.AlternativeAction2, MediumHeal);
                InputManager.Instance.AddListener(InputManager.Actions.Select, SmallHeal);

                InputManager.Instance.AddListener(InputManager.Actions.Exit, OnCloseButton);

                // The row highlight is shown only when the last input came from a device binding.
                if (InputManager.Actions.LastInputType == InControl.BindingSourceType.DeviceBindingSource)
                {
                    SelectCharacter();
                }
            }
            else
            {
                InputManager.Instance.PopListeners();

                GetComponent<PanelFader>().Show(false);
            }

        }

        private void SmallHeal()
        {
            // Controller actions use the same gate as a click: they act only when that row's
            // button is interactable.
            if (patientRows[_patientIndex].smallHealButton.IsInteractable())
            {
                OnSmallHealButton(_patientIndex);
            }
        }

        public void OnSmallHealButton(int row)
        {
            Heal(row, patientRows[row].GetHealAmount(10));
        }

        private void MediumHeal()
        {
            if (patientRows[_patientIndex].mediumHealButton.IsInteractable())
            {
                OnMediumHealButton(_patientIndex);
            }
        }

        public void OnMediumHealButton(int row)
        {
            Heal(row, patientRows[row].GetHealAmount(25));
        }

        private void FullHeal()
        {
            if (patientRows[_patientIndex].fullHealButton.IsInteractable())
            {
                OnFullHealButton(_patientIndex);
            }
        }

        public void OnFullHealButton(int row)
        {
            Heal(row, patientRows[row].GetHealAmount(100));
        }

        public void Heal(int row, int heal)
        {
            Character c = GameManager.State.Characters[row];

            int newHealth;
            int cost;

            // Reviving ignores the requested amount. It sets health to 1, charges the flat
            // reviveCost and refills shields to MaxShields.
            if (c.Health <= 0)
            {
                // HANDLE REVIVE
                c.Health = 0;

                newHealth = 1;
                cost = GameManager.Config.reviveCost;
                c.Shields = c.MaxShields;

                GameManager.Achievements.UnlockAchievement("ACH_REVIVE_CHARACTER");

            } else
            {
                // Health is capped at MaxHealth, and the cost is healCostPerHP times the requested
                // amount. Example: health 40, heal 25, 2 per HP gives health 65 and cost 50.
                newHealth = Mathf.Min(c.Health + heal, c.MaxHealth);
                cost = GameManager.Config.healCostPerHP * heal;
            }

            GameManager.State.UseCredits(cost);
            GameManager.Achievements.IncrementStat("TotalMedicalCosts", cost);

            // The animation is given the target value before the character's Health is written.
            patientRows[row].AnimateHeal(newHealth);
            c.Health = newHealth;

            // Credits have changed, so the other rows re-check which heal buttons they allow.
            for (int i = 0; i < 3; ++ i)
            {
                if (i == row) continue;

                patientRows[i].UpdateHealButtonStatus();
            }
            
        }

        public void OnCloseButton()
        {
            var panel = GetComponent<PanelFader>();
            // The panel deactivates and returns to the base only after the fade-out finishes.
            panel.Show(false, () =>
            {
                gameObject.SetActive(false);
                BaseUIManager.Instance.ReturnToBase();
            });
        }

        private void OnCharacterUp()
        {
            _patientIndex--;
            // Movement is clamped with no wrapping, so Up on row 0 stays on row 0.
            _patientIndex = Mathf.Clamp(_patientIndex, 0, patientRows.Length - 1);
            SelectCharacter();
        }

        private void OnCharacterDown()
        {
            _patientIndex++;
            _patientIndex = Mathf.Clamp(_patientIndex, 0, patientRows.Length - 1);
            SelectCharacter();
        }

        private void SelectCharacter()
        {
            // Each row's ControllerDisplay shows only on the highlighted row. Its Small, Medium
            // and Large hints match which heal buttons are interactable.
            for (int i = 0; i < patientRows.Length; ++ i)
            {
                var panel = patientRows[i].transform.Find("ControllerDisplay").gameObject;
                panel.SetActive(i == _patientIndex);
                panel.transform.Find("Small").gameObject.SetActive(patientRows[i].smallHealButton.IsInteractable());
                panel.transform.Find("Medium").gameObject.SetActive(patientRows[i].mediumHealButton.IsInteractable());
                panel.transform.Find("Large").gameObject.SetActive(patientRows[i].fullHealButton.IsInteractable());
            }
        }

        private void CheckButtons()
        {
            Character c = GameManager.State.Characters[_patientIndex];
        }
    }
}
