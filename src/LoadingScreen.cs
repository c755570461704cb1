/*
 * Fades a canvas group in or out, enabling the canvas for the whole time it is visible, and runs
 * the callback when the fade ends. Any running fade is killed first, so its completion callback
 * does not run.
 */
using System;
using DG.Tweening;
using UnityEngine;

namespace Derelicts
{
	public class LoadingScreen : MonoBehaviour
	{
		public GameObject loadingText;

		public bool IsVisible { get; private set; }

		private Canvas _canvas;
		private CanvasGroup _canvasGroup;
		private Tweener _fader;

		private void Awake()
		{
			Debug.Log("LoadingScreen");
			_canvas = GetComponent<Canvas>();
			_canvasGroup = GetComponent<CanvasGroup>();
		}

		public void ShowLoadingText(bool show)
		{
			loadingText.gameObject.SetActive(show);
		}

		public void Show(bool show, Action callback, float fadeTime = 1f)
		{
			// Stop previous tween.
			if (_fader != null && _fader.IsActive())
				_fader.Kill();

			if (show)
			{
				IsVisible = true;
				_canvas.enabled = true;
				// Fading in always starts from transparent, whatever alpha the canvas had.
				_canvasGroup.alpha = 0f;
				_fader = _canvasGroup.DOFade(1f, fadeTime).OnComplete(() =>
				{
					callback.SafeInvoke();
				});
			}
			else
			{
				// IsVisible and the canvas stay on until the fade out completes, and the loading
				// text is turned back on for the next show.
				_fader = _canvasGroup.DOFade(0f, fadeTime).OnComplete(() =>
				{
					IsVisible = false;
					_canvas.enabled = false;
                    ShowLoadingText(true);
					callback.SafeInvoke();
				});
			}
		}
	}
}
