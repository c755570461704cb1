/*
 * Shows a contracts panel through its PanelFader and pushes a fresh input listener set while it is
 * open, so the Exit action closes it; Hide pops that set before raising OnHide.
 */
using DG.Tweening;
using UnityEngine;

namespace Derelicts
{
    public class NPCContractsPanel : MonoBehaviour
    {
        public ContractsPanel contractsPanel;

        public System.Action OnHide;

        public void Show(System.Collections.Generic.IEnumerable<string> quests = null)
        {
            GetComponent<PanelFader>().Show(true);

            InputManager.Instance.PushListeners();
            InputManager.Instance.AddListener(InputManager.Actions.Exit, OnCloseButton);

            // Contents are filled 0.1 seconds after the fade starts; a null quests argument is
            // passed through unchanged.
            DOVirtual.DelayedCall(0.1f, () => { contractsPanel.UpdateContents(quests); });
        }

        public void Hide()
        {
            GetComponent<PanelFader>().Show(false);
            InputManager.Instance.PopListeners();
            OnHide.SafeInvoke();
        }

        public void OnCloseButton() { Hide(); }
    }
}
