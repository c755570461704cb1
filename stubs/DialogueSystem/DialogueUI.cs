// Stand-in for the Dialogue System's dialogue UIs (IDialogueUI, AbstractDialogueUI, StandardDialogueUI) and PixelCrushers.UIPanel.
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PixelCrushers
{
    /// <summary>A panel that is shown by activating its object; it fades with its CanvasGroup and Animator.</summary>
    [RequireComponent(typeof(CanvasGroup), typeof(Animator))]
    public class UIPanel : MonoBehaviour
    {
        public bool isOpen => gameObject.activeSelf;
        /// <summary>
        /// Open and Close switch the object on or off at once and ignore the CanvasGroup and
        /// Animator, so nothing fades; the real UIPanel plays its show and hide animations, and
        /// isOpen there follows the panel's open state rather than whether the object is active.
        /// </summary>
        public virtual void Open() => gameObject.SetActive(true);
        public virtual void Close() => gameObject.SetActive(false);
    }
}

namespace PixelCrushers.DialogueSystem
{
    public class SelectedResponseEventArgs : EventArgs
    {
        public Response response;
        public SelectedResponseEventArgs(Response response) { this.response = response; }
    }

    public interface IDialogueUI
    {
        event EventHandler<SelectedResponseEventArgs> SelectedResponseHandler;
        void Open();
        void Close();
        void ShowSubtitle(Subtitle subtitle);
        void HideSubtitle(Subtitle subtitle);
        void ShowResponses(Subtitle subtitle, Response[] responses, float timeout);
        void HideResponses();
        void ShowAlert(string message, float duration);
        void HideAlert();
    }

    public abstract class AbstractDialogueUI : MonoBehaviour, IDialogueUI
    {
        public event EventHandler<SelectedResponseEventArgs> SelectedResponseHandler;

        public bool isOpen { get; protected set; }

        public virtual void Start() { }
        public virtual void Update() { }
        public virtual void Open() { isOpen = true; }
        public virtual void Close() { isOpen = false; }
        public abstract void ShowSubtitle(Subtitle subtitle);
        public abstract void HideSubtitle(Subtitle subtitle);
        public abstract void ShowResponses(Subtitle subtitle, Response[] responses, float timeout);
        public abstract void HideResponses();
        public abstract void ShowAlert(string message, float duration);
        public abstract void HideAlert();

        /// <summary>The continue button: ends the line that is showing.</summary>
        public virtual void OnContinue()
        {
            if (DialogueManager.HasInstance) DialogueManager.Instance.OnConversationContinue();
        }

        /// <summary>A response button: data is the Response.</summary>
        public virtual void OnClick(object data)
        {
            if (data is Response r) SelectedResponseHandler?.Invoke(this, new SelectedResponseEventArgs(r));
        }
    }

    public class StandardUISubtitlePanel : UIPanel
    {
        public TextMeshProUGUI portraitName;
        public TextMeshProUGUI subtitleText;
        public Image portraitImage;

        public virtual void ShowSubtitle(Subtitle subtitle)
        {
            Open();
            if (portraitName != null) portraitName.text = subtitle.speakerInfo?.Name ?? "";
            if (subtitleText != null) subtitleText.text = subtitle.formattedText.text;
            if (portraitImage != null) portraitImage.sprite = subtitle.speakerInfo?.portraitSprite;
        }

        public virtual void HideSubtitle(Subtitle subtitle) { }
    }

    /// <summary>Builds one button per response (children named "Response 1", "Response 2", ...); a click selects that response.</summary>
    public class StandardUIMenuPanel : UIPanel
    {
        public UIPanel panel;
        readonly List<GameObject> buttons = new List<GameObject>();

        public virtual void ShowResponses(Subtitle subtitle, Response[] responses, AbstractDialogueUI ui)
        {
            HideResponses();
            Open();
            if (panel != null) panel.Open();
            for (int i = 0; i < responses.Length; i++)
            {
                var response = responses[i];
                var go = new GameObject("Response " + (i + 1));
                go.transform.SetParent(transform, false);
                var label = go.AddComponent<TextMeshProUGUI>();
                label.text = response.formattedText.text;
                var button = go.AddComponent<Button>();
                button.interactable = response.enabled;
                button.onClick.AddListener(() => ui.OnClick(response));
                buttons.Add(go);
            }
        }

        public virtual void HideResponses()
        {
            foreach (var b in buttons) if (b != null) Destroy(b);
            buttons.Clear();
            if (panel != null) panel.Close();
        }
    }

    [Serializable]
    public class StandardUIDialogueControls
    {
        public UIPanel mainPanel;
        public StandardUISubtitlePanel defaultNPCSubtitlePanel;
        public StandardUISubtitlePanel defaultPCSubtitlePanel;
        public StandardUIMenuPanel defaultMenuPanel;
    }

    /// <summary>Shows lines in the NPC or PC subtitle panel and responses as buttons in the menu panel; alerts are logged.</summary>
    public class StandardDialogueUI : AbstractDialogueUI
    {
        public StandardUIDialogueControls conversationUIElements = new StandardUIDialogueControls();

        public Subtitle CurrentSubtitle { get; private set; }
        public Response[] CurrentResponses { get; private set; }
        public string CurrentAlert { get; private set; }

        public override void Open()
        {
            base.Open();
            if (conversationUIElements.mainPanel != null) conversationUIElements.mainPanel.Open();
        }

        public override void Close()
        {
            base.Close();
            CurrentSubtitle = null; CurrentResponses = null;
            if (conversationUIElements.defaultMenuPanel != null) conversationUIElements.defaultMenuPanel.HideResponses();
            if (conversationUIElements.mainPanel != null) conversationUIElements.mainPanel.Close();
        }

        public override void ShowSubtitle(Subtitle subtitle)
        {
            CurrentSubtitle = subtitle;
            var panel = subtitle.speakerInfo != null && subtitle.speakerInfo.characterType == CharacterType.PC
                ? conversationUIElements.defaultPCSubtitlePanel : conversationUIElements.defaultNPCSubtitlePanel;
            if (panel != null) panel.ShowSubtitle(subtitle);
        }

        public override void HideSubtitle(Subtitle subtitle)
        {
            if (CurrentSubtitle == subtitle) CurrentSubtitle = null;
        }

        /// <summary>
        /// The timeout argument is ignored here, so the menu stays up until a response is chosen;
        /// the real StandardDialogueUI starts a response timer when the timeout is above zero.
        /// </summary>
        public override void ShowResponses(Subtitle subtitle, Response[] responses, float timeout)
        {
            CurrentResponses = responses;
            if (conversationUIElements.defaultMenuPanel != null) conversationUIElements.defaultMenuPanel.ShowResponses(subtitle, responses, this);
        }

        public override void HideResponses()
        {
            CurrentResponses = null;
            if (conversationUIElements.defaultMenuPanel != null) conversationUIElements.defaultMenuPanel.HideResponses();
        }

        public override void ShowAlert(string message, float duration)
        {
            CurrentAlert = message;
            Debug.Log("Alert: " + message);
        }

        public override void HideAlert() { CurrentAlert = null; }

        /// <summary>Picks the response at index (0-based) of the menu showing.</summary>
        public void SelectResponse(int index)
        {
            if (CurrentResponses != null && index >= 0 && index < CurrentResponses.Length) OnClick(CurrentResponses[index]);
        }
    }
}
