/*
 * Runs only when no GameSceneManager exists yet. It then starts async loads of five unit-view
 * asset bundles and polls them once per frame until every request is done. After that it logs the
 * elapsed milliseconds and loads scene index 1 additively, so this scene stays loaded.
 * ShowLoadingScreen shows the screen at full alpha at once and hides it with a one-second fade,
 * after which the camera and this object are deactivated.
 */
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using DG.Tweening;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Derelicts
{
	public class LoadingScene : MonoBehaviour
	{
		public GameObject loadingCamera;

		private CanvasGroup _loadingScreenGroup;

		private void Awake()
		{
			_loadingScreenGroup = GetComponent<CanvasGroup>();
		}

		private void Start()
		{
			if (GameSceneManager.HasInstance == false)
				StartCoroutine(PreloadCharacterViews());
		}

		private IEnumerator PreloadCharacterViews()
		{
			var stopwatch = new Stopwatch();
			stopwatch.Start();

			var assets = new string[]
			{
				"UnitViews/s02_assnavs",
				"UnitViews/s03_batwreckers",
				"UnitViews/s06___caps",
				"UnitViews/s01_scrapper",
				"UnitViews/s04_suptechs"
			};

			var requests = new List<AssetBundleCreateRequest>();
			foreach (var asset in assets)
				requests.Add(AssetLoader.LoadBundleAsync(asset));

			bool done = false;
			while (done == false)
			{
				// Each pass assumes done and any unfinished request resets it, so the loop waits
				// one frame per pass until all requests finish.
				done = true;
				foreach (var request in requests)
					if (request.isDone == false)
						done = false;
				yield return null;
			}

			UnityEngine.Debug.Log("*** character views: " + stopwatch.ElapsedMilliseconds);
			SceneManager.LoadScene(1, LoadSceneMode.Additive);
		}

		public void ShowLoadingScreen(bool show)
		{
			if (show)
			{
				gameObject.SetActive(true);
				loadingCamera.SetActive(true);
				_loadingScreenGroup.alpha = 1f;
			}
			else
			{
				var tweenFade = _loadingScreenGroup.DOFade(0f, 1f);
				tweenFade.OnComplete(() =>
				{
					loadingCamera.SetActive(false);
					gameObject.SetActive(false);
				});
			}
		}
	}
}
