/*
 * Queues text and colour pairs and shows them one at a time through CombatUIManager.ShowPopup at
 * this object's position plus offset, at least timeBetweenPopups seconds apart. One coroutine
 * empties the queue; StartQueue starts it only when none is running, and the coroutine clears its
 * handle on exit so a later StartQueue can start it again. QueuePopup alone shows nothing until
 * StartQueue is called.
 */
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;

namespace Derelicts
{
    public class TextPopupQueue : MonoBehaviour
    {
        private struct TextPopup
        {
            public string text;
            public Color color;
        }

        public float timeBetweenPopups = 0.75f;
        public Vector2 offset;

        public int Count
        {
            get { return _textPopups.Count; }
        }

        private Queue<TextPopup> _textPopups;
        private Coroutine _popupQueueCoroutine;
        /// <summary>
        /// Kept between runs, so the first popup of a new run still keeps the gap from the last one
        /// shown.
        /// </summary>
        private float _lastPopupTime = 0f;

        void Awake()
        {
            _textPopups = new Queue<TextPopup>();
        }

        public void QueuePopup(string text, Color color)
        {
            _textPopups.Enqueue(new TextPopup { text = text, color = color });
        }

        public void StartQueue()
        {
            if (_popupQueueCoroutine == null)
            {
                _popupQueueCoroutine = StartCoroutine(ShowQueuedPopups());
            }
        }

        public void ShowPopup(string text, Color color)
        {
            QueuePopup(text, color);
            StartQueue();
        }

        private IEnumerator ShowQueuedPopups()
        {
            while (_textPopups.Count > 0)
            {
                // Wait until enough time has passed since the last popup was shown
                if (Time.time - _lastPopupTime < timeBetweenPopups)
                {
                    // Waits only for the rest of the gap, e.g. with 0.75 s between popups and the
                    // last one 0.3 s ago it waits 0.45 s.
                    yield return new WaitForSeconds(timeBetweenPopups - (Time.time - _lastPopupTime));
                }

                // Show next popup
                TextPopup popup = _textPopups.Dequeue();
                CombatUIManager.Instance.ShowPopup(transform.position + (Vector3)offset, popup.text, popup.color);

                // Keep track of last time we showed a popup
                _lastPopupTime = Time.time;

                yield return null;
            }

            _popupQueueCoroutine = null;
        }
    }
}
