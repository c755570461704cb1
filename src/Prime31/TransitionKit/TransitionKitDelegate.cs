/*
 * Declares what a transition must supply: a shader, a display mesh and a texture, plus a coroutine
 * hook that is given the TransitionKit.
 */
using UnityEngine;
using System.Collections;

namespace Prime31.TransitionKit
{
	public interface TransitionKitDelegate
	{
		Shader shaderForTransition();
		Mesh meshForDisplay();
		Texture2D textureForDisplay();
		IEnumerator onScreenObscured(TransitionKit transitionKit);
	}
}
