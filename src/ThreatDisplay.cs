/*
 * Shows a threat prompt and a blinking signal bar whose strength depends on how close the nearest
 * unspotted trap or hidden content is, within the player's scan radius. It refreshes when a scene
 * transition into the map ends, unless the player is loading or landing. UpdateDisplay works out
 * the strength. SetStrength drives the prompt, the bar, the sound and the blink tween. The first
 * scan research level is needed for anything to show; the second adds the bar and the sound.
 */
using UnityEngine;
using TMPro;
using UnityEngine.UI;
using DG.Tweening;
using System.Linq;

namespace Derelicts
{
    public class ThreatDisplay : MonoBehaviour
    {
        public Image signalBar;
        public Color defaultBarColor;

        /// <summary>
        /// The bar's looping colour tween. It is kept so the next SetStrength can stop it before
        /// starting another.
        /// </summary>
        Tweener _blinker;

        bool _isVisible;

        void Awake()
        {
            GameSceneManager.Instance.OnSceneTransitionEnded += OnSceneChanged;
            // The object starts inactive. The Awake subscription still delivers scene events while
            // it is hidden.
            gameObject.SetActive(false);
        }

        void OnDestroy()
        {
            if (GameSceneManager.HasInstance)
            {
                GameSceneManager.Instance.OnSceneTransitionEnded -= OnSceneChanged;
            }
        }

        void OnSceneChanged(ActiveScene scene)
        {
            if (scene == ActiveScene.Map && GameManager.Player != null && GameManager.Player.PlayerState != ExplorationState.Loading && 
                !GameManager.Player.IsLanding)
            {
                UpdateDisplay(true);
            }
        }

        public void UpdateDisplay(bool playSound = true)
        {
            if (!GameManager.State.HasResearch("Research_Scan_Detail_1"))
            {
                return;
            }

            int radius = GameManager.State.GetScanRadius();
            Map map = GameManager.Instance.MapView.Map;
            // Only scanned tiles within the scan radius of the player's tile are checked.
            var tiles = map.Tiles.Where(t => map.Distance(GameManager.Player.CurrentTile.Position, t.Position) <= radius && t.Coverage == TileCoverage.Scanned).ToList();
            // This sentinel means nothing was found. It is always larger than the radius, so it
            // leads to strength 0.
            int minDist = 100000;
            foreach (var tile in tiles)
            {
                TrapTileData trap = tile.GetContentData<TrapTileData>();
                if (trap != null && !trap.HasBeenSpotted)
                {
                    minDist = Mathf.Min(minDist, map.Distance(GameManager.Player.CurrentTile.Position, tile.Position));
                }

                HiddenContentData hidden = tile.GetContentData<HiddenContentData>();
                if (hidden != null && !hidden.HasBeenSpotted)
                {
                    minDist = Mathf.Min(minDist, map.Distance(GameManager.Player.CurrentTile.Position, tile.Position));
                }
            }
            if (minDist > radius)
            {
                SetStrength(0.0f, playSound);
            }
            else
            {
                // The distance is clamped to 1..3 before inverting. Distance 0 or 1 gives 1, 2
                // gives 0.5, and 3 or more gives 1/3.
                SetStrength(1.0f / Mathf.Clamp(minDist, 1, 3), playSound);
            }
        }

        public void SetStrength(float strength, bool playSound)
        {
            // Stopping the old blink first means only one loop runs at a time.
            if (_blinker != null && _blinker.IsActive())
            {
                _blinker.Kill();
                _blinker = null;
            }

            // The prompt is cleared and the object hidden only if it was visible. Repeated zero
            // strength does nothing more.
            if (strength <= 0.0f)
            {
                if (_isVisible)
                {
                    UIManager.Instance.ShowPrompt(null);
                    gameObject.SetActive(false);
                }
                _isVisible = false;
                return;
            }

            _isVisible = true;

            string tmp = string.Format(@"<color=#a94976>{0}</color>", Localize.GetText("Map/ThreatDetected"));
            UIManager.Instance.ShowPrompt(tmp);

            // Without the second research level the prompt still appears, but the bar is not
            // activated or changed here.
            if (GameManager.State.HasResearch("Research_Scan_Detail_2"))
            {
                if (playSound && !GameSceneManager.Instance.IsInTransition)
                {
                    AudioSource audio = AudioManager.PlayUISound("Scan Spotting");
                    // Pitch rises with strength: 1 gives 1.6, and 1/3 gives about 1.07.
                    audio.pitch = 0.8f + strength * 0.8f;
                }

                gameObject.SetActive(true);
                signalBar.transform.localScale = new Vector3(strength, 1.0f, 1.0f);

                signalBar.color = defaultBarColor;
                // Loops forever between full and 75% colour. Stronger signals blink faster:
                // strength 1 gives 0.25 seconds per half cycle, 1/3 about 0.42.
                _blinker = signalBar.DOColor(defaultBarColor * 0.75f, 0.5f * (1.0f - strength * 0.5f)).SetLoops(-1, LoopType.Yoyo);
            }
        }
    }
}
