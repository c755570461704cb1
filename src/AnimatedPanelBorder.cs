/*
 * Spawns short-lived highlights that slide along the edges of this panel, fading in and out, and
 * reuses them through a pool. Start measures the panel and spawns one effect, and Update then
 * spawns more at random. Each effect is placed on a random edge and tweened along it for
 * effectDuration. Its colour goes from transparent to the prefab's colour and back, and the end of
 * that colour tween returns it to the pool through FreeEffect. OnDisable kills the tweens of the
 * effects in _activeEffects and frees them.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using DG.Tweening;

namespace Derelicts {
    public class AnimatedPanelBorder : MonoBehaviour {
        public GameObject effectPrefab;
        public float effectFrequency;
        public Vector2 effectSize;
        [Tooltip("Panel widths / second")]
        public float effectSpeed;
        public float effectDuration;

        RectTransform _panel;
        Vector2 _panelSize;
        /// <summary>
        /// Panel size minus the distance an effect covers. For width 400, speed 0.5 and duration 1
        /// this is 400 - 200 = 200, and it caps the travel distance per axis.
        /// </summary>
        Vector2 _panelStartRange;
        Color _effectColor;
        Queue<RectTransform> _effectPool;
        List<RectTransform> _activeEffects;

        /// <summary>
        /// In the editor, a zero speed or duration is replaced with 1.
        /// </summary>
        void OnValidate() {
            if (effectSpeed == 0) {
                effectSpeed = 1.0f;
            }

            if (effectDuration == 0) {
                effectDuration = 1.0f;
            }
        }

        void Awake() {
            _panel = transform as RectTransform;
            _effectPool = new Queue<RectTransform>();
            _activeEffects = new List<RectTransform>();

            // Keeps the prefab's colour so that every spawn can start at the same RGB with zero
            // alpha.
            _effectColor = effectPrefab.GetComponent<Image>().color;
        }

        void Start() {
            _panelSize = UIHelpers.GetRectTransformSize(_panel);
            _panelStartRange = new Vector2(_panelSize.x - effectSpeed * _panelSize.x * effectDuration, _panelSize.y - effectSpeed * _panelSize.y * effectDuration);

            SpawnEffect();
        }

        void OnDisable() {
            for (int i = _activeEffects.Count - 1; i >= 0; i--) {
                _activeEffects[i].GetComponent<Image>().DOKill();
                _activeEffects[i].DOKill();
                FreeEffect(_activeEffects[i]);
            }
        }

        void Update() {
            // effectFrequency is a percent chance per frame: a value of 2 spawns on about 2% of
            // Updates.
            if (UnityEngine.Random.value < effectFrequency / 100.0f) {
                SpawnEffect();
            }
        }

        void SpawnEffect() {
            RectTransform effect;

            if (_effectPool.Count == 0) {
                effect = Instantiate(effectPrefab).transform as RectTransform;

            } else {
                effect = _effectPool.Dequeue();
                effect.gameObject.SetActive(true);
                _activeEffects.Add(effect);
            }

            effect.SetParent(_panel, false);
            effect.SetAsFirstSibling();

            // Edges 0 and 2 are horizontal runs at y 0 and at the panel height minus the effect
            // height; 1 and 3 are vertical runs at the right and left sides.
            int edge = UnityEngine.Random.Range(0, 4);
            float direction = UnityEngine.Random.value < 0.5f ? -1 : 1;

            if (edge == 0 || edge == 2) {
                // Top or bottom
                effect.rotation = Quaternion.identity;

                float min = _panelSize.x - effectSize.x;
                effect.anchoredPosition = new Vector2(UnityEngine.Random.Range(min, _panelSize.x - min), edge == 0 ? 0 : _panelSize.y - effectSize.y);
                effect.sizeDelta = effectSize;

                // For width 400, speed 0.5 and duration 1: min(200, 200) = 200 units of travel.
                float distance = Mathf.Min(_panelSize.x * effectSpeed * effectDuration, _panelStartRange.x);

                // The direction is reversed if the target would pass within half an effect width
                // of either end. For example, x 100 moving -200 would reach -100, below 25, so the
                // effect moves to 300 instead.
                if ((effect.anchoredPosition.x + distance * direction < effectSize.x / 2) || (effect.anchoredPosition.x + distance * direction > _panelSize.x - effectSize.x / 2)) {
                    direction = -direction;
                }

                effect.DOAnchorPosX(effect.anchoredPosition.x + distance * direction, effectDuration).SetEase(Ease.InOutSine);

            } else {
                // Left or right
                effect.rotation = Quaternion.Euler(0, 0, -90);

                effect.anchoredPosition = new Vector2(edge == 1 ? _panelSize.x - effectSize.y : 0, UnityEngine.Random.Range(effectSize.x, _panelSize.y));
                effect.sizeDelta = effectSize;

                float distance = Mathf.Min(_panelSize.y * effectSpeed * effectDuration, _panelStartRange.y);

                if ((effect.anchoredPosition.y + distance * direction < effectSize.x) || (effect.anchoredPosition.y + distance * direction > _panelSize.y)) {
                    direction = -direction;
                }

                effect.DOAnchorPosY(effect.anchoredPosition.y + distance * direction, effectDuration).SetEase(Ease.InOutSine);
            }

            Image image = effect.GetComponent<Image>();
            // Two yoyo loops of half the duration make one fade in and one fade out, lasting
            // effectDuration in all.
            image.color = new Color(_effectColor.r, _effectColor.g, _effectColor.b, 0);
            image.DOColor(_effectColor, effectDuration / 2).SetEase(Ease.InOutSine)
              .SetLoops(2, LoopType.Yoyo)
              .OnComplete(() => {
                  FreeEffect(effect);
              });
        }

        /// <summary>
        /// Returns an effect to the pool: deactivated, dropped from the active list and queued for
        /// reuse.
        /// </summary>
        void FreeEffect(RectTransform effect) {
            effect.gameObject.SetActive(false);
            _activeEffects.Remove(effect);
            _effectPool.Enqueue(effect);
        }
    }
}
