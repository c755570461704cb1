/*
 * Tracks objects that are still animating and runs queued callbacks once all of them finish.
 * Callers open a block with StartAnimationBlock, animated objects report AnimationStart and
 * AnimationComplete, and WaitForCompletion queues a callback with an optional minimum delay
 * measured from when the block opened. EndWait runs the callbacks either at once or from a
 * coroutine when the minimum delay has not yet passed. The block keeps listening until then, so
 * StartAnimationBlock is ignored during the wait.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Derelicts
{
    public class AnimationManager : MonoBehaviour
    {
        static AnimationManager _instance;
        private float _minDelay;
        private float _startTime;
        HashSet<GameObject> _animatingObjects;
        bool _isListening;
        public bool IsAnimating {  get { return _animatingObjects.Count > 0; } }
        List<Action> _callbacks = new List<Action>();

        void Awake()
        {
            if (_instance == null)
            {
                _instance = this;
            }
        }

        public static AnimationManager Instance
        {
            get
            {
                if (_instance == null)
                {
                    // Falls back to a scene search when no instance has registered itself in Awake
                    // yet.
                    _instance = FindObjectOfType<AnimationManager>();
                }
                return _instance;
            }
        }


        public void StartAnimationBlock()
        {
            if(_isListening)
            {
                // While a block is open a repeated call is ignored, keeping the current set,
                // callbacks and start time.
                return;
            }

            _callbacks.Clear();
            _startTime = Time.time;
            if (_animatingObjects != null)
            {
                _animatingObjects.Clear();
            }
            else
            {
                _animatingObjects = new HashSet<GameObject>();
            }
            _isListening = true;
        }

        public void CancelAnimationBlock()
        {
            if (_animatingObjects != null)
            {
                _animatingObjects.Clear();
            }

            _isListening = false;
        }

        public void WaitForCompletion(Action onComplete, float minimumDelay = 0)
        {
            // Each call overwrites the minimum delay, so the last call's value applies to every
            // queued callback.
            _minDelay = minimumDelay;
            
            if (onComplete != null)
            {
                _callbacks.Add(onComplete); 
            }
            
            if (_animatingObjects == null || _animatingObjects.Count == 0)
            {
                EndWait();
            }
        }

        public void AnimationStart(GameObject obj)
        {
            if (_isListening)
            {
                _animatingObjects.Add(obj);
            }
        }

        public void AnimationComplete(GameObject obj)
        {
            if (_animatingObjects != null)
            {
                _animatingObjects.Remove(obj);
            }
            // An object that finishes outside an open block is only removed from the set;
            // callbacks fire only when the last tracked object finishes while listening.
            if (_isListening && _animatingObjects.Count == 0)
            {
                EndWait();
            }
        }

        void EndWait()
        {
            float elapsedTime = Time.time - _startTime;
            // Example: minimum 0.5 s with the block opened at 10.0 and EndWait at 10.2 gives a 0.3
            // s delay; at 10.7 the result is max(-0.2, 0) = 0 and the callbacks run now.
            float delay = Mathf.Max(_minDelay - elapsedTime, 0);
            
            if (delay > 0)
            {
                if (_callbacks.Count > 0)
                {
                    // The list is copied before clearing, so callbacks queued during the wait form
                    // a new batch instead of joining this one.
                    StartCoroutine(InvokeCompletionCallback(delay, new List<Action>(_callbacks)));
                    _callbacks.Clear();
                }
                else
                {
                    StartCoroutine(InvokeCompletionCallback(delay, null));
                }
            }
            else
            {
                _isListening = false;
                // Copying first lets a callback open a new block and queue callbacks without
                // changing the list being looped over.
                var callbacks = new List<Action>(_callbacks);
                _callbacks.Clear();
                foreach (var callback in callbacks)
                {
                    callback.SafeInvoke();
                }
            }
        }

        private IEnumerator InvokeCompletionCallback(float delay, List<Action> callbacks)
        {
            yield return new WaitForSeconds(delay); 
            // Listening ends only after the delay has passed.
            _isListening = false;

            if (callbacks != null)
            {
                foreach (var callback in callbacks)
                {
                    callback.SafeInvoke();
                }
            }
        }
    }
}
