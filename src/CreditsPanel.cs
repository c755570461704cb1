/*
 * Shows the credits in the current language inside a scroll view. The view scrolls itself downward
 * at a speed derived from the text's line count, and controller up/down can nudge it. Once it
 * reaches the bottom it waits three seconds and then restarts from the top. Show fades the panel
 * in and subscribes Hide to cancel. Hide unsubscribes, fades out, deactivates the object and only
 * then invokes the callback.
 */
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Derelicts
{
    public class CreditsPanel : MonoBehaviour
    {
        // Fields

        public TextAsset[] creditsTexts;
        public float scrollSpeed;
        public ScrollRect scrollRect;
        public TextMeshProUGUI textField;
        public Button backButton;

        private System.Action _callback;
        /// <summary>
        /// Set on the first Update that finds non-empty text. Nothing here sets it back to zero, so
        /// it keeps that value for the component's lifetime.
        /// </summary>
        private float _verticalSpeed;
        private bool _ended;
        private float _endTime;

        // Public Methods

        public void Show(System.Action callback)
        {
            _callback = callback;
            backButton.interactable = true;
            gameObject.SetActive(true);
            GetComponent<CanvasGroup>().DOFade(1, 0.3f);

            textField.text = GetLocalizedCredits();
            scrollRect.verticalNormalizedPosition = 1;

            _endTime = 0f;
            InputManager.Instance.onCancel += Hide;
        }

        public void Hide()
        {
            InputManager.Instance.onCancel -= Hide;
            backButton.interactable = false;
            GetComponent<CanvasGroup>().DOFade(0, 0.3f).OnComplete(() =>
            {
                gameObject.SetActive(false);
                _callback.SafeInvoke();
            });
        }

        // Private Methods

        private string GetLocalizedCredits()
        {
            // creditsTexts needs seven entries in this language order. Any other language code
            // falls back to index 0.
            switch (Localize.CurrentLanguageCode)
            {
                case "en":
                    return creditsTexts[0].text;

                case "fr":
                    return creditsTexts[1].text;

                case "de":
                    return creditsTexts[2].text;

                case "es":
                    return creditsTexts[3].text;

                case "pl":
                    return creditsTexts[4].text;

                case "ru":
                    return creditsTexts[5].text;

                case "zh":
                    return creditsTexts[6].text;

                default:
                    return creditsTexts[0].text;
            }
        }

        void Update()
        {
            // Controller moving with up and down

            if (InputManager.Actions.MoveUp)
                MoveCredits(-_verticalSpeed);

            if (InputManager.Actions.MoveDown)
                MoveCredits(_verticalSpeed);

            // Scrolling the credits from bottom to top

            if (_verticalSpeed == 0 && !string.IsNullOrEmpty(textField.text))
            {
                // Lines are counted as newlines plus one. For example, 99 newlines give 100 lines,
                // so the speed is 50/100 × scrollSpeed = 0.5 × scrollSpeed normalized units per
                // second, and a full pass takes 2/scrollSpeed seconds.
                int numberOfLines = 1;
                int pos = 0;
                while ((pos = textField.text.IndexOf('\n', pos)) != -1)
                {
                    numberOfLines++;
                    // Advancing past the found newline is required; otherwise IndexOf keeps
                    // returning the same position and the loop never ends.
                    pos++;
                }

                _verticalSpeed = (50f / numberOfLines * scrollSpeed);
            }

            if (scrollRect.verticalNormalizedPosition > 0)
            {
                scrollRect.verticalNormalizedPosition -= _verticalSpeed * Time.deltaTime;
            }
            else
            {
                // The first frame at the bottom records the time, and later frames wait until
                // three seconds have passed before jumping back to the top.
                if (!_ended)
                {
                    _ended = true;
                    _endTime = Time.time;
                }
                else
                {
                    if (Time.time > _endTime + 3)
                    {
                        _ended = false;
                        scrollRect.verticalNormalizedPosition = 1;
                    }
                }
            }
        }

        private void MoveCredits(float direction)
        {
            // A manual step is ten times the auto-scroll rate per second. A negative direction
            // lowers the normalized position toward the bottom end.
            scrollRect.verticalNormalizedPosition += direction * 10 * Time.deltaTime;
        }
    }
}
