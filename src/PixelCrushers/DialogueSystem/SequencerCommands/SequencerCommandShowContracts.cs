/*
 * Sequencer command that opens the contracts panel from a conversation and keeps the sequence
 * waiting until that panel hides. It stops at once if the active dialogue UI is not a
 * DerelictsDialogueUI.
 */
using Derelicts;
using PixelCrushers.DialogueSystem;

namespace PixelCrushers.DialogueSystem.SequencerCommands {
    public class SequencerCommandShowContracts : SequencerCommand {

        private DerelictsDialogueUI _dialogueUI;

        // Use this for initialization
        public void Start() {
            _dialogueUI = DialogueManager.Instance.DialogueUI as DerelictsDialogueUI;
            if(_dialogueUI == null) {
                Stop();
                return;
            }

            _dialogueUI.ShowContractsPanel();
            _dialogueUI.contractsPanel.OnHide += OnContractsPanelHide;
        }

        private void OnContractsPanelHide() {
            // Unsubscribing first means a later hide of the same panel cannot call Stop on this
            // finished command again.
            _dialogueUI.contractsPanel.OnHide -= OnContractsPanelHide;
            Stop();
        }
    }
}
