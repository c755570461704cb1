/*
 * Fades in an office panel, plays an intro conversation after a delay and, when a conversation
 * ends, waits and returns to the base. Show(true) hides the pause-menu button and fades the
 * PanelFader in with StartGovernor as its callback. StartGovernor waits preConversationDelay and
 * then starts introConversation. OnConversationEnd unsubscribes itself and starts ExitOffice,
 * which waits postConversationDelay before calling ReturnToBase.
 */
using System.Collections;
using DG.Tweening;
using PixelCrushers.DialogueSystem;
using UnityEngine;

namespace Derelicts
{
    public class GovernorOfficeScreen : MonoBehaviour
    {
        [ConversationName]
        public string introConversation;

        public float preFadeDelay;
        public float preConversationDelay;
        public float postConversationDelay;

        public void Show(bool show)
        {
            // Each Show call clears the end listener and adds it again only when showing. It is
            // also removed when a conversation ends.
            var onConversationEnd = DialogueManager.Instance.GetComponent<DialogueSystemEvents>().conversationEvents.onConversationEnd;
            onConversationEnd.RemoveListener(OnConversationEnd);
            if (show)
                onConversationEnd.AddListener(OnConversationEnd);
            
            PanelFader panel = GetComponent<PanelFader>();

            if (show)
            {
                BaseUIManager.Instance.ShowPauseMenuButton(false, preFadeDelay);
                panel.Show(true, StartGovernor);
            } else
            {
                panel.Show(false, null);
                BaseUIManager.Instance.ShowPauseMenuButton(true, preFadeDelay);
            }

        }

        /// <summary>
        /// Shows the panel at once at full alpha, with no fade and no intro conversation. The next
        /// conversation end still leads to ExitOffice.
        /// </summary>
        public void ShowQuick()
        {
            DialogueManager.Instance.GetComponent<DialogueSystemEvents>().conversationEvents.onConversationEnd.AddListener(OnConversationEnd);
            BaseUIManager.Instance.menuButton.gameObject.SetActive(false);
            gameObject.SetActive(true);
            GetComponent<CanvasGroup>().alpha = 1f;
        }

        public void StartGovernor()
        {
            StartCoroutine(StartGovernorConversation());
        }

        IEnumerator StartGovernorConversation()
        {
            yield return new WaitForSeconds(preConversationDelay);
            DialogueManager.StartConversation(introConversation);
        }

        public void OnConversationEnd(Transform actor)
        {
            // Removing the listener here means only the first conversation end after showing
            // starts the exit.
            DialogueManager.Instance.GetComponent<DialogueSystemEvents>().conversationEvents.onConversationEnd.RemoveListener(OnConversationEnd);
            StartCoroutine(ExitOffice());
        }

        IEnumerator ExitOffice()
        {
            yield return new WaitForSeconds(postConversationDelay);
            BaseUIManager.Instance.ReturnToBase();
        }

    }
}
