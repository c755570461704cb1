/*
 * Dialogue System bark UI that shows a speaker's portrait, name and speech bubble at a screen
 * position supplied by the trigger. Bark fills in the portrait and name, places the panel at
 * TriggerPosition, picks the bubble's alignment and flip, and starts ShowBark. ShowBark waits a
 * frame for layout, offsets the bubble and fades the canvas group in. The bark is closed by a
 * timed Invoke of Hide, by OnBarkEnd when waiting for the sequence, or by OnContinue. Hide fades
 * out and then deactivates the object.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using PixelCrushers.DialogueSystem;
using DG.Tweening;
using System.Collections;

namespace Derelicts {
    public class BarkUI : MonoBehaviour, IBarkUI {
        public Image portrait;
        public TextMeshProUGUI nameText;
        public TMPSpeechBubble speechBubble;
        public Vector2 speechBubbleOffset;
        public float duration = 12.0f;
        public float fadeDuration = 0.3f;
        public bool waitUntilSequenceEnds;
        public bool waitForContinueButton;
        public BarkSubtitleSetting textDisplaySetting;

        CanvasGroup _canvasGroup;
        /// <summary>
        /// Set in ShowBark to the current dialogue time plus duration; isPlaying is true until then
        /// while the object is active, whichever hide path applies.
        /// </summary>
        float _doneTime;
        /// <summary>
        /// The one fade tween; it is killed before each new fade so that a fade in and a fade out
        /// never run together.
        /// </summary>
        Tweener _fader;

        public bool isPlaying {
            get { return gameObject.activeSelf && DialogueTime.time < _doneTime; }
        }

        public bool ShowPortrait { get; set; }
        public Sprite OverridePortrait { get; set; }
        public string PortraitName { get; set; }
        public TextAnchor SpeechBubbleAlignment { get; set; }
        public Vector2 TriggerPosition { get; set; }

        protected virtual void Awake() {
            _canvasGroup = GetComponent<CanvasGroup>();
        }

        /// <summary>
        /// Starts hidden, at zero alpha and inactive, until Bark activates it.
        /// </summary>
        protected virtual void Start() {
            if (_canvasGroup != null) {
                _canvasGroup.alpha = 0;
            }

            gameObject.SetActive(false);
        }

        public bool ShouldShowText(Subtitle subtitle) {
            // Show always displays text, while SameAsDialogueManager follows the NPC subtitle
            // setting. A null subtitle or empty text shows nothing.
            bool showText = (textDisplaySetting == BarkSubtitleSetting.Show) || 
                ((textDisplaySetting == BarkSubtitleSetting.SameAsDialogueManager) && 
                DialogueManager.DisplaySettings.subtitleSettings.showNPCSubtitlesDuringLine);

            bool hasText = (subtitle != null) && !string.IsNullOrEmpty(subtitle.formattedText.text);
            return showText && hasText;
        }

        public void Bark(Subtitle subtitle) {
            if (ShouldShowText(subtitle)) {
                gameObject.SetActive(true);

                if (ShowPortrait) {
                    portrait.gameObject.SetActive(true);
                    // OverridePortrait takes priority over the speaker's own sprite.
                    portrait.sprite = (OverridePortrait != null) ? OverridePortrait : subtitle.speakerInfo.portraitSprite;

                } else {
                    portrait.gameObject.SetActive(false);
                }

                if (nameText != null) {
                    nameText.text = !string.IsNullOrEmpty(PortraitName) ? PortraitName : subtitle.speakerInfo.Name;
                }

                // Speech bubble:
                (transform as RectTransform).anchoredPosition = TriggerPosition;

                TextAnchor alignment = SpeechBubbleAlignment;
                // Upper corners flip the bubble vertically and lower corners don't, and both map
                // to middle left or middle right. Other anchors pass through and keep the current
                // flip.
                if (SpeechBubbleAlignment == TextAnchor.UpperLeft || SpeechBubbleAlignment == TextAnchor.UpperRight) {
                    speechBubble.flipVertical = true;
                    alignment = SpeechBubbleAlignment == TextAnchor.UpperLeft ? TextAnchor.MiddleLeft : TextAnchor.MiddleRight;
                } else if (SpeechBubbleAlignment == TextAnchor.LowerLeft || SpeechBubbleAlignment == TextAnchor.LowerRight) {
                    speechBubble.flipVertical = false;
                    alignment = SpeechBubbleAlignment == TextAnchor.LowerLeft ? TextAnchor.MiddleLeft : TextAnchor.MiddleRight;
                }

                speechBubble.SetText(subtitle.formattedText.text, alignment, Color.white);
                StartCoroutine(ShowBark(speechBubble, alignment));
            }
        }

        IEnumerator ShowBark(TMPSpeechBubble bubble, TextAnchor alignment) {
            // Waits one frame before FinalizeLayout reads the bubble's size.
            yield return null;
            Vector2 size = bubble.FinalizeLayout();

            // With offset (10, 20) and size (200, 80), y is 20 + 40 = 60, and x is 110 for left, 0
            // for center and -110 for right.
            Vector2 adjustment = new Vector2(0, speechBubbleOffset.y + size.y / 2);
            
            switch (alignment) {
            case TextAnchor.MiddleLeft:
            case TextAnchor.LowerLeft:
            case TextAnchor.UpperLeft:
                adjustment.x = speechBubbleOffset.x + size.x / 2;
                break;

            case TextAnchor.MiddleCenter:
            case TextAnchor.LowerCenter:
            case TextAnchor.UpperCenter:
                adjustment.x = 0;
                break;

            case TextAnchor.MiddleRight:
            case TextAnchor.LowerRight:
            case TextAnchor.UpperRight:
                adjustment.x = -(speechBubbleOffset.x + size.x / 2);
                break;
            }

            bubble.Show(adjustment);

            if (_fader != null && _fader.IsActive()) {
                _fader.Kill();
            }

            _fader = _canvasGroup.DOFade(1, fadeDuration);

            // Cancels any pending timed Hide from an earlier bark so it can't cut this one short.
            CancelInvoke("Hide");

            // The timed hide applies only when neither wait option is set.
            if (!waitUntilSequenceEnds && !waitForContinueButton) {
                Invoke("Hide", duration);
            }

            _doneTime = DialogueTime.time + duration;
        }

        public void OnBarkEnd(Transform actor) {
            if (waitUntilSequenceEnds && !waitForContinueButton) {
                Hide();
            }
        }

        public void OnContinue() {
            Hide();
        }

        public void Hide() {
            if (_fader != null && _fader.IsActive()) {
                _fader.Kill();
            }

            _fader = _canvasGroup.DOFade(0, fadeDuration).OnComplete(() => {
                gameObject.SetActive(false);
            });

            // The tutorial event fires on every Hide while this Lua variable is still false.
            if (!DialogueLua.GetVariable("TutorialBarkPortrait_InsidePDA_Shown").AsBool) {
                Events.Tutorial("02_Open_PDA");
            }
        }


    }
}
