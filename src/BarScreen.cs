/*
 * Runs the bar screen, which has two tabs (contracts and mercenaries), along with their input
 * bindings. Show(true) updates the credits display, fades the panel in, and registers the tab,
 * movement and exit actions with InputManager. It also starts a coroutine that refreshes both
 * panels and reapplies the remembered mode. Show(false) removes those bindings plus the ones that
 * belong to the current mode. SetMode switches which panel and tab button are active and moves
 * Select, or the two alternative actions, to the active panel. OnCloseButton hides the screen and,
 * once the fade finishes, deactivates it and returns to the base.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Collections;

namespace Derelicts {
    public class BarScreen : MonoBehaviour {
        public enum BarMode {
            None,
            Contracts,
            Mercenaries,
        }

        public ContractsPanel contractsPanel;
        public MercenariesPanel mercenariesPanel;
        public ToggleButton contractsButton;
        public ToggleButton mercenariesButton;
        public CreditsDisplay creditsDisplay;

        /// <summary>
        /// Kept between showings, so the screen reopens on the last tab; Initialize sets it to
        /// Contracts.
        /// </summary>
        BarMode _mode;

        public void Initialize() {
            _mode = BarMode.Contracts;
        }

        public void Show(bool show) {
            if (show) {
                creditsDisplay.SetCredits(GameManager.State.Credits, false);
                this.GetComponent<PanelFader>().Show(true, null, 0);
                this.StartCoroutine(FadeIn());

                InputManager.Instance.AddListener(InputManager.Actions.Tab1, OnContractsButton);
                InputManager.Instance.AddListener(InputManager.Actions.Tab2, OnMercenariesButton);
                InputManager.Instance.AddListener(InputManager.Actions.PreviousTab, OnContractsButton);
                InputManager.Instance.AddListener(InputManager.Actions.NextTab, OnMercenariesButton);
                // The left and right moves switch the mercenaries panel between its merc and crew
                // sides; they stay bound while either tab is showing.
                InputManager.Instance.AddListener(InputManager.Actions.MoveLeft, mercenariesPanel.SelectMerc);
                InputManager.Instance.AddListener(InputManager.Actions.MoveRight, mercenariesPanel.SelectCrew);
                InputManager.Instance.AddListener(InputManager.Actions.Exit, OnCloseButton);
            } else {
                InputManager.Instance.RemoveListener(InputManager.Actions.Tab1, OnContractsButton);
                InputManager.Instance.RemoveListener(InputManager.Actions.Tab2, OnMercenariesButton);
                InputManager.Instance.RemoveListener(InputManager.Actions.PreviousTab, OnContractsButton);
                InputManager.Instance.RemoveListener(InputManager.Actions.NextTab, OnMercenariesButton);
                InputManager.Instance.RemoveListener(InputManager.Actions.MoveLeft, mercenariesPanel.SelectMerc);
                InputManager.Instance.RemoveListener(InputManager.Actions.MoveRight, mercenariesPanel.SelectCrew);
                
                // Only the current mode's action bindings were added by SetMode, so only those are
                // removed here.
                if (_mode == BarMode.Contracts) {
                    InputManager.Instance.RemoveListener(InputManager.Actions.Select, contractsPanel.OnAcceptButton);
                }
                
                if (_mode == BarMode.Mercenaries) {
                    InputManager.Instance.RemoveListener(InputManager.Actions.AlternativeAction, mercenariesPanel.OnAcceptButton);
                    InputManager.Instance.RemoveListener(InputManager.Actions.AlternativeAction2, mercenariesPanel.OnInspectButton);
                }

                InputManager.Instance.RemoveListener(InputManager.Actions.Exit, OnCloseButton);

                this.GetComponent<PanelFader>().Show(show, null, 0);
            }
        }

        IEnumerator FadeIn() {
            // Waits one frame after the fade starts before refreshing the panels and applying the
            // mode.
            yield return null;

            mercenariesPanel.UpdateContents();
            contractsPanel.UpdateContents();
            SetMode(_mode);
        }

        public void SetMode(BarMode mode) {
            _mode = mode;

            if (mode == BarMode.Contracts) {
                contractsButton.SetSelected(true);
                mercenariesButton.SetSelected(false);
                contractsPanel.gameObject.SetActive(true);
                mercenariesPanel.gameObject.SetActive(false);
                contractsPanel.SelectContractButton();

                // Each handler is removed before it is added, and the other mode's handlers are
                // removed, so after any SetMode only the chosen mode's actions point at its panel.
                InputManager.Instance.RemoveListener(InputManager.Actions.Select, contractsPanel.OnAcceptButton);
                InputManager.Instance.AddListener(InputManager.Actions.Select, contractsPanel.OnAcceptButton);
                InputManager.Instance.RemoveListener(InputManager.Actions.AlternativeAction, mercenariesPanel.OnAcceptButton);
                InputManager.Instance.RemoveListener(InputManager.Actions.AlternativeAction2, mercenariesPanel.OnInspectButton);

            } else if (mode == BarMode.Mercenaries) {
                contractsButton.SetSelected(false);
                mercenariesButton.SetSelected(true);
                contractsPanel.gameObject.SetActive(false);
                mercenariesPanel.gameObject.SetActive(true);

                // The mercenary list is refreshed before a merc button is selected in it.
                mercenariesPanel.Refresh();
                mercenariesPanel.listPanel.SelectMercButton();

                InputManager.Instance.RemoveListener(InputManager.Actions.Select, contractsPanel.OnAcceptButton);
                InputManager.Instance.RemoveListener(InputManager.Actions.AlternativeAction, mercenariesPanel.OnAcceptButton);
                InputManager.Instance.RemoveListener(InputManager.Actions.AlternativeAction2, mercenariesPanel.OnInspectButton);
                InputManager.Instance.AddListener(InputManager.Actions.AlternativeAction, mercenariesPanel.OnAcceptButton);
                InputManager.Instance.AddListener(InputManager.Actions.AlternativeAction2, mercenariesPanel.OnInspectButton);
            }
        }

        public void OnContractsButton() {
            SetMode(BarMode.Contracts);
        }

        public void OnMercenariesButton() {
            SetMode(BarMode.Mercenaries);
        }

        public void OnCloseButton() {
            // Show(false) removes the bindings and starts the fade. The fader call with a callback
            // then deactivates the object and returns to the base when the fade completes.
            Show(false);
            this.GetComponent<PanelFader>().Show(false, () => {
                gameObject.SetActive(false);
                BaseUIManager.Instance.ReturnToBase();
            }, 0);
        }
    }
}
