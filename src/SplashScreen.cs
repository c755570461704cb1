/*
 * Runs the startup sequence: caps the frame rate, fades a logo in and out, plays an intro video,
 * waits for Steam to initialize, then moves to LoadingScene. By default the scene loads additively
 * in the background during the logo, with activation held back until the end. The -use-sync-load
 * argument instead loads it synchronously after the video, replacing the current scene. Select,
 * Cancel or a left click skips the logo wait and the video.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using DG.Tweening;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.Video;
using InControl;

namespace Derelicts {
    public class SplashScreen : MonoBehaviour {
        public VideoPlayer videoPlayer;
        public float logoWait;
        public VideoClip clip;
        public CanvasGroup logoCanvas;
        public Camera mainCamera;
        public CanvasGroup loadingCanvas;

        private bool _isSteamReady;

        private void Start() {
            // Parse command line args and set the fps to 60 if applicable
            var clArgs = Environment.GetCommandLineArgs();
            // The 60 fps cap applies unless -no-fps-cap is passed.
            var i = Array.IndexOf(clArgs, "-no-fps-cap");
            if (i == -1) {
                Application.targetFrameRate = 60;
            }
            AssetLoader.Initialize();
            StartCoroutine(PlayVideos());
        }

        private IEnumerator PlayVideos() {
            var clArgs = Environment.GetCommandLineArgs();
            var syncLoad = false;
            if (clArgs != null) {
                var i = Array.IndexOf(clArgs, "-use-sync-load");
                if (i != -1) {
                    syncLoad = true;
                }
            }
            yield return new WaitForSeconds(0.5f);
            // Fade in logo
            Tweener tween;
            tween = logoCanvas.DOFade(1, 1);
            yield return tween.WaitForCompletion();
            AsyncOperation sceneLoad = null;
            if (!syncLoad) {
                // Begin load of next scene
                sceneLoad = SceneManager.LoadSceneAsync("LoadingScene", LoadSceneMode.Additive);
                // With activation held back, Unity stops progress at 0.9 until
                // allowSceneActivation is set, and the wait at the end relies on that.
                sceneLoad.allowSceneActivation = false;
            }
            // Wait (with input interruption)
            var time = Time.time;
            // Ends after logoWait seconds or on the first Select, Cancel or left mouse press.
            while (Time.time < time + logoWait && !InputManager.Actions.Select.WasPressed &&
                   !InputManager.Actions.Cancel.WasPressed && !Input.GetMouseButtonDown(0)) {
                yield return null;

            }
            // Fade out logo
            var duration = 1f;
            // The same frame's input that ended the wait makes the fade-out instant.
            if (InputManager.Actions.Select.WasPressed || InputManager.Actions.Cancel.WasPressed ||
                Input.GetMouseButtonDown(0)) {
                duration = 0f;
            }
            tween = logoCanvas.DOFade(0, duration);
            yield return tween.WaitForCompletion();
            logoCanvas.gameObject.SetActive(false);
            // Play intro
            videoPlayer.clip = clip;
            videoPlayer.Prepare();
            time = Time.time;
            // Playback starts after 3 seconds even if preparation has not finished.
            while (!videoPlayer.isPrepared && Time.time < time + 3) {
                yield return null;
            }
            videoPlayer.Play();
            while (videoPlayer.isPlaying && !InputManager.Actions.Select.WasPressed &&
                   !InputManager.Actions.Cancel.WasPressed && !Input.GetMouseButtonDown(0))
            {
                yield return null;
            }
            mainCamera.gameObject.SetActive(false);
            videoPlayer.Stop();
            yield return null;

            if (!SteamManager.InitComplete) {
                _isSteamReady = false;
                // Poll a flag set by the handler, which also unsubscribes itself.
                SteamManager.OnInitialized += OnSteamInitialized;
                while (!_isSteamReady) {
                    yield return null;
                }
            }
            if (syncLoad) {
                yield return null;
                SceneManager.LoadScene("LoadingScene", LoadSceneMode.Single);
                yield break;
            }
            // Progress reaching 0.9 means loading is done apart from activation.
            while (sceneLoad.progress < 0.9f) {
                yield return null;
            }
            sceneLoad.allowSceneActivation = true;
        }

        private void OnSteamInitialized(bool success) {
            SteamManager.OnInitialized -= OnSteamInitialized;
            _isSteamReady = true;
        }
    }
}
