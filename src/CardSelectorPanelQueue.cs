/*
 * Serializes card-selection requests so only one selector dialog is open at a time. SelectCards
 * enqueues a request and starts RunQueue if no run is active. RunQueue shows each request on the
 * shared panel and waits for the panel's OnComplete to clear _waitingForPanel. It pauses 0.1 s
 * between requests and raises OnQueueComplete once the queue is empty.
 */
using PixelCrushers;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Derelicts
{
    public class CardSelectorPanelQueue : MonoBehaviour
    {
        public CardSelectorPanel panel;
        public Action OnQueueComplete;

        Queue<CardSelectorPanel.SelectorParameters> _queue = new Queue<CardSelectorPanel.SelectorParameters>();
        /// <summary>
        /// Non-null while a run is in progress, and cleared only when RunQueue finishes, so
        /// OnEnable can tell a stopped run from none.
        /// </summary>
        Coroutine _queueRoutine;
        /// <summary>
        /// Set when a request goes to the panel and cleared by OnPanelComplete whether the
        /// selection was confirmed or cancelled.
        /// </summary>
        bool _waitingForPanel;


        void OnEnable()
        {
            panel.OnComplete += OnPanelComplete;
            // A run that was interrupted by disabling carries on from where it stopped.
            if (_queueRoutine != null)
            {
                _queueRoutine = StartCoroutine(RunQueue());
            }
        }

        void OnDisable()
        {
            panel.OnComplete -= OnPanelComplete;
            if (_queueRoutine != null)
            {
                StopCoroutine(_queueRoutine);
            }
        }

        public void SelectCards(Card[] cards, int amount, string panelTitle, string panelDescription, Action<bool, List<Card>> onComplete, bool allowSelectingDisabled)
        {
            var p = new CardSelectorPanel.SelectorParameters
            {
                cards = cards,
                maxCards = amount,
                panelTitle = panelTitle,
                panelDescription = panelDescription,
                onComplete = onComplete,
                allowSelectingDisabled = allowSelectingDisabled,
            };
            _queue.Enqueue(p);

            // Requests added during a run are picked up by its loop instead of starting a second
            // coroutine.
            if (_queueRoutine == null)
            {
                _queueRoutine = StartCoroutine(RunQueue());
            }
        }


        IEnumerator RunQueue()
        {
            // A resumed run first waits for a request that is still open on the panel.
            while (_waitingForPanel)
            {
                yield return null;
            }
            while (_queue.Count > 0)
            {
                _waitingForPanel = true;
                panel.ShowSelector(_queue.Dequeue());
                while (_waitingForPanel)
                {
                    yield return null;
                }
                yield return new WaitForSeconds(0.1f);
            }

            _queueRoutine = null;
            OnQueueComplete?.SafeInvoke();
        }


        void OnPanelComplete(bool success)
        {
            _waitingForPanel = false;
        }
    }
}
