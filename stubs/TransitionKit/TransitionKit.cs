// Stands in for Prime31 TransitionKit's runner (Prime31.TransitionKit.TransitionKit): runs a transition's coroutine and raises its two events.
using System;
using System.Collections;
using UnityEngine;

namespace Prime31.TransitionKit
{
    public class TransitionKit : MonoBehaviour
    {
        public static event Action onScreenObscured;
        public static event Action onTransitionComplete;

        static TransitionKit _instance;

        public static TransitionKit instance
        {
            get
            {
                if (_instance == null)
                {
                    var go = new GameObject("TransitionKit");
                    DontDestroyOnLoad(go);
                    _instance = go.AddComponent<TransitionKit>();
                }
                return _instance;
            }
        }

        // The transition's coroutine covers the screen, reports it obscured, then uncovers it;
        // the transition is complete when that coroutine ends.
        public void transitionWithDelegate(TransitionKitDelegate transitionKitDelegate)
        {
            StartCoroutine(runTransition(transitionKitDelegate));
        }

        IEnumerator runTransition(TransitionKitDelegate transition)
        {
            // What the transition draws with is only visual here.
            transition.shaderForTransition();
            transition.meshForDisplay();
            transition.textureForDisplay();
            yield return transition.onScreenObscured(this);
            onTransitionComplete?.Invoke();
        }

        internal void screenObscured() => onScreenObscured?.Invoke();

        // Waits the given seconds of game time (the real kit animates its material meanwhile).
        internal IEnumerator tickProgress(float duration)
        {
            for (float elapsed = 0f; elapsed < duration; elapsed += Time.deltaTime)
                yield return null;
        }
    }
}
