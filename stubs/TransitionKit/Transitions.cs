// Stands in for Prime31 TransitionKit's FadeTransition and WindTransition (Prime31.TransitionKit): timing and events, no drawing.
using System.Collections;
using UnityEngine;

namespace Prime31.TransitionKit
{
    // Fades to a colour over half the duration, reports the screen obscured, then fades back.
    public class FadeTransition : TransitionKitDelegate
    {
        public Color fadeToColor = Color.black;
        public float duration = 0.5f;

        public Shader shaderForTransition() => null;
        public Mesh meshForDisplay() => null;
        public Texture2D textureForDisplay() => null;

        public IEnumerator onScreenObscured(TransitionKit transitionKit)
        {
            yield return transitionKit.tickProgress(duration * 0.5f);
            transitionKit.screenObscured();
            yield return transitionKit.tickProgress(duration * 0.5f);
        }
    }

    // A snapshot of the old screen covers it at once and is blown away over the duration.
    public class WindTransition : TransitionKitDelegate
    {
        public float duration = 0.5f;
        public float size = 0.3f;

        public Shader shaderForTransition() => null;
        public Mesh meshForDisplay() => null;
        public Texture2D textureForDisplay() => null;

        public IEnumerator onScreenObscured(TransitionKit transitionKit)
        {
            yield return null;
            transitionKit.screenObscured();
            yield return transitionKit.tickProgress(duration);
        }
    }
}
