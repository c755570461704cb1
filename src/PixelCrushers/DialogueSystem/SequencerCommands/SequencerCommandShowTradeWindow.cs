/*
 * Sequencer command that opens the NPC shop and ends only when the shop panel hides. It stops at
 * once if the active dialogue UI is not a DerelictsDialogueUI.
 */
using Derelicts;
using PixelCrushers.DialogueSystem;

namespace PixelCrushers.DialogueSystem.SequencerCommands {
    public class SequencerCommandShowTradeWindow : SequencerCommand {

        private DerelictsDialogueUI _dialogueUI;

        // Use this for initialization
        public void Start() {
            _dialogueUI = DialogueManager.Instance.DialogueUI as DerelictsDialogueUI;
            if(_dialogueUI == null) {
                Stop();
                return;
            }

            // Subscribing before the shop opens means a hide raised while it opens still reaches
            // the handler.
            _dialogueUI.shopPanel.OnHide += OnShopPanelHide;
            _dialogueUI.ShowNPCShop();
        }

        private void OnShopPanelHide() {
            _dialogueUI.shopPanel.OnHide -= OnShopPanelHide;
            Stop();
        }
    }
}
