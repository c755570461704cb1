/*
 * Shows text alerts one at a time in a panel that slides in from the right. Each alert stays up
 * for its duration or until the panel is clicked, and the panel slides out once the queue is
 * empty. ShowText adds an alert to the queue and starts the RunQueue coroutine if none is running.
 * Between StartBatch and EndBatch, ShowText instead collects messages into one multi-line text,
 * which EndBatch queues as a single alert. RunQueue drives what is visible: it sets the content,
 * calls Show for the first alert and calls Hide after the last.
 */
using System.Collections;
using System.Collections.Generic;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using DG.Tweening;

namespace Derelicts {
    public class AlertPopup : MonoBehaviour, IPointerClickHandler {
        public class AlertInfo {
            public string content;
            public float duration;
        }

        public float defaultDuration = 3.0f;
        public float maxWidth = 480;
        public TextMeshProUGUI content;

        public bool IsVisible { get; private set; }

        Queue<AlertInfo> _alertQueue = new Queue<AlertInfo>();
        RectTransform _rt;
        /// <summary>
        /// Resting anchored position, captured on the first ShowText; the slide-in and slide-out
        /// offsets are measured from it.
        /// </summary>
        Vector2 _position;
        /// <summary>
        /// Null means no coroutine is draining the queue; RunQueue clears it before Hide so that a
        /// later ShowText starts a new one.
        /// </summary>
        Coroutine _queueRoutine;
        /// <summary>
        /// Set by a click and cleared after each alert, so one click skips only the alert that is
        /// showing.
        /// </summary>
        bool _wasContinuePressed;

        StringBuilder _batchMessage = new StringBuilder();
        bool _isBatching;

        public void ShowText(string message, float duration = 0) {
            if (_isBatching) {
                _batchMessage.Append(message);
                if (!message.EndsWith("\n")) {
                    _batchMessage.Append("\n");
                }
            } else {
                // Cached lazily on the first call because Show and Hide need _rt and _position
                // before the queue runs.
                if (_rt == null) {
                    _rt = transform as RectTransform;
                    _position = _rt.anchoredPosition;
                }

                AlertInfo info = new AlertInfo();
                info.content = message;
                // A duration of zero or less falls back to defaultDuration, so ShowText("x") waits
                // 3 seconds.
                info.duration = duration > 0 ? duration : defaultDuration;
                _alertQueue.Enqueue(info);

                if (_queueRoutine == null) {
                    gameObject.SetActive(true);
                    _queueRoutine = StartCoroutine(RunQueue());
                }
            }
        }

        public void StartBatch(string message) {
            _batchMessage.Clear();
            if (!string.IsNullOrEmpty(message)) {
                _batchMessage.Append(message);
                if (!message.EndsWith("\n")) {
                    _batchMessage.Append("\n");
                }
            }
            _isBatching = true;
        }

        public void EndBatch(float duration) {
            _isBatching = false;
            ShowText(_batchMessage.ToString(), duration);
        }

        void Show() {
            gameObject.SetActive(true);
            IsVisible = true;

            _rt.DOKill();
            // Starts 500 units to the right of the resting spot and eases back to it over 0.3
            // seconds.
            _rt.anchoredPosition = _position + new Vector2(500, 0);
            _rt.DOAnchorPosX(_position.x, 0.3f).SetEase(Ease.OutSine);
        }

        public void Hide() {
            if (IsVisible) {
                IsVisible = false;
                _rt.DOAnchorPosX(_position.x + 500, 0.3f).SetEase(Ease.InBack)
                .OnComplete(() => {
                    gameObject.SetActive(false);
                });
            }
        }

        public void OnPointerClick(PointerEventData data) {
            _wasContinuePressed = true;
        }

        void SetContent(AlertInfo info) {
            content.text = info.content;
            Vector2 size = content.GetPreferredValues();
            // Adds 24 of padding and caps the width at maxWidth: a preferred width of 300 gives
            // 324, and 600 gives 480.
            content.GetComponent<LayoutElement>().preferredWidth = Mathf.Min(size.x + 24, maxWidth);

            // Only a following alert, which replaces the text while the panel is already up, gets
            // the shake.
            if (IsVisible) {
                _rt.DOPunchPosition(new Vector3(UnityEngine.Random.Range(-24f, 24f), UnityEngine.Random.Range(-24f, 24f)), 0.25f, 10, 1);
            }
        }

        IEnumerator RunQueue() {
            while (_alertQueue.Count > 0) {
                AlertInfo info = _alertQueue.Dequeue();
                SetContent(info);

                if (!IsVisible) {
                    Show();
                }

                float wait = info.duration;
                // The wait ends when the duration runs out or a click arrives, whichever comes
                // first.
                while (wait > 0 && !_wasContinuePressed) {
                    yield return null;
                    wait -= Time.deltaTime;
                }

                _wasContinuePressed = false;
            }

            _queueRoutine = null;
            Hide();
        }

    }
}
