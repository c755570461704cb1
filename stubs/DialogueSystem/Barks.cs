// Stand-in for the Dialogue System's barks: IBarkUI, BarkStarter, BarkSubtitleSetting and the TextMeshPro bark UI.
using TMPro;
using UnityEngine;

namespace PixelCrushers.DialogueSystem
{
    public enum BarkSubtitleSetting { SameAsDialogueManager, Show, Hide }

    public interface IBarkUI
    {
        bool isPlaying { get; }
        void Bark(Subtitle subtitle);
        void Hide();
    }

    /// <summary>Barks a line of its conversation through the conversant's (or its own) IBarkUI.</summary>
    public class BarkStarter : MonoBehaviour
    {
        [ConversationPopup(false)] public string conversation;
        public Transform conversant;

        protected virtual void Start() { }

        public virtual void TryBark(Transform target)
        {
            var speaker = conversant != null ? conversant : transform;
            if (string.IsNullOrEmpty(conversation))
            {
                if (DialogueDebug.LogWarnings) Debug.LogWarning("Dialogue System: " + name + " has no bark conversation");
                return;
            }
            DialogueManager.Bark(conversation, speaker, target);
        }
    }
}

namespace PixelCrushers.DialogueSystem.TextMeshProSupport
{
    /// <summary>Shows a bark's text in a TextMeshPro text for a while.</summary>
    public class TextMeshProBarkUI : MonoBehaviour, IBarkUI
    {
        public TextMeshPro barkText;
        public float duration = 4;
        float doneTime;

        public bool isPlaying => DialogueTime.time < doneTime;

        public void Bark(Subtitle subtitle)
        {
            if (barkText != null) { barkText.text = subtitle.formattedText.text; barkText.gameObject.SetActive(true); }
            doneTime = DialogueTime.time + duration;
        }

        public void Hide()
        {
            doneTime = 0;
            if (barkText != null) barkText.gameObject.SetActive(false);
        }
    }
}
