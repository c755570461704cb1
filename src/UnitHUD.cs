/*
 * Shows a floating per-unit HUD with shield and health bars plus numeric labels, a status icon row
 * and turn arrows. Initialize must run before the arrow methods, because it caches the arrow
 * transforms and their starting positions. SetShieldsHealth tweens the bar fills and counts from
 * the values currently displayed, and keeps the tweens so OnDestroy can kill them. Move projects a
 * world position through the battlefield camera into canvas coordinates.
 */
using UnityEngine;
using UnityEngine.UI;
using DG.Tweening;
using TMPro;

namespace Derelicts
{
    /// <summary>
    /// HUD that indicates unit health, shields, status icons, arrows, etc
    /// </summary>
    public class UnitHUD : MonoBehaviour
    {
        // General layout parameters

        public Vector2 iconRowOffset;
        public float arrowBounceHeight, arrowBounceTime;
        public Vector2 smallArrowOffset;
        public CanvasGroup canvasGroup;
        public float baseAlpha = 0.5f;
        public Image shields;
        public TextMeshProUGUI shieldAmount;
        public Color shieldAmountColor;
        public Image shieldBorder;
        public Image health;
        public TextMeshProUGUI healthAmount;
        public Color healthAmountColor;
        public Image activeArrow;
        public Image arrow;

        // Properties

        public StatusIconRow Icons { get; private set; }

        public bool HideShieldsWhenZero { get; set; }

        // References

        float _displayedShields, _displayedHealth;
        /// <summary>
        /// True while shield children are hidden; SetShieldsHealth then leaves shields untouched.
        /// </summary>
        bool _isShieldless;
        RectTransform _activeArrowRT;
        RectTransform _arrowRT;
        /// <summary>
        /// Arrow positions captured by Initialize; the arrow methods restore them before bouncing
        /// or detaching.
        /// </summary>
        Vector2 _activeArrowPos;
        Vector2 _arrowPos;
        /// <summary>
        /// Looping bounce tween, or null when not running; the null check keeps a second bounce
        /// from stacking.
        /// </summary>
        Tweener _arrowBouncer;

        Tweener _shieldTweener, _healthTweener;
        Tweener _shieldTextTweener, _healthTextTweener;

        void Awake()
        {
            Icons = GetComponent<StatusIconRow>();
        }

        /// <summary>
        /// Killing unfinished tweens stops them writing to images and labels of a destroyed HUD.
        /// </summary>
        void OnDestroy()
        {
            // Kill unfinished tweens

            if (_shieldTweener != null && _shieldTweener.IsActive())
            {
                _shieldTweener.Kill();
            }

            if (_shieldTextTweener != null && _shieldTextTweener.IsActive())
            {
                _shieldTextTweener.Kill();
            }

            if (_healthTweener != null && _healthTweener.IsActive())
            {
                _healthTweener.Kill();
            }

            if (_healthTextTweener != null && _healthTextTweener.IsActive())
            {
                _healthTextTweener.Kill();
            }
        }

        /// <summary>
        /// Initialize HUD
        /// </summary>
        public void Initialize(bool leftSide, CombatUnit unit)
        {
            // Set icon row

            Vector2 offset = iconRowOffset;

            // On the left side the icon offset is mirrored, e.g. (30, 10) becomes (-30, 10), and
            // every UIFlippable child is flipped horizontally.
            if (leftSide)
            {
                offset.x = -offset.x;

                foreach (UIFlippable flippable in GetComponentsInChildren<UIFlippable>())
                {
                    flippable.Horizontal = true;
                }
            }
            Icons.SetAnchor(offset, leftSide);

            Icons.Unit = unit;

            _activeArrowRT = activeArrow.transform as RectTransform;
            _arrowRT = arrow.transform as RectTransform;
            _activeArrowPos = _activeArrowRT.anchoredPosition;
            _arrowPos = _arrowRT.anchoredPosition;
        }

        public void HideShields()
        {
            _isShieldless = true;
            
            // Shield elements are found by name: every sibling of the health label whose name
            // starts with "Shield".
            foreach (Transform child in healthAmount.transform.parent)
            {
                if (child.name.StartsWith("Shield"))
                {
                    child.gameObject.SetActive(false);
                }
            }
        }

        public void ShowShields()
        {
            _isShieldless = false;
            
            foreach (Transform child in healthAmount.transform.parent)
            {
                if (child.name.StartsWith("Shield"))
                {
                    child.gameObject.SetActive(true);
                }
            }
        }

        public void ShowArrow(bool show)
        {
            arrow.enabled = show;
        }

        public void ShowActiveArrow(bool show)
        {
            // Show/hide
            if (show)
            {
                activeArrow.enabled = true;
                _activeArrowRT.anchoredPosition = _activeArrowPos;
                _arrowRT.anchoredPosition = _arrowPos;
                // The small arrow is parented under the active arrow, keeping its world position,
                // so it bounces along with it.
                _arrowRT.SetParent(_activeArrowRT, true);

                if (_arrowBouncer == null)
                {
                    // Start new bouncer
                    _arrowBouncer = _activeArrowRT.DOAnchorPosY(_activeArrowPos.y + arrowBounceHeight, arrowBounceTime).SetEase(Ease.InOutQuad).SetLoops(-1, LoopType.Yoyo);
                }
            }
            else
            {
                activeArrow.enabled = false;

                if (_arrowBouncer != null)
                {
                    // Kill bouncer
                    _arrowBouncer.Kill();
                    _arrowBouncer = null;
                }

                // Restore
                _arrowRT.SetParent(_activeArrowRT.parent, false);
                _arrowRT.anchoredPosition = _arrowPos + smallArrowOffset;
            }
        }

        /// <summary>
        /// Move HUD to unit position
        /// </summary>
        public void Move(Vector3 worldPos)
        {
            RectTransform rt = transform as RectTransform;
            // Viewport coordinates from 0 to 1 are scaled to the canvas; e.g. (0.5, 0.25) at
            // 1920x1080 gives (960, 270).
            Vector3 screenPos = CombatUIManager.Instance.BattlefieldCamera.WorldToViewportPoint(worldPos);
            Vector2 referenceResolution = UIHelpers.ScaledResolution();
            Vector2 screenPosCanvas = new Vector2(screenPos.x * referenceResolution.x, screenPos.y * referenceResolution.y);
            rt.anchoredPosition = screenPosCanvas;
        }

        /// <summary>
        /// Update shields and health bars
        /// </summary>
        public void SetShieldsHealth(float newShields, float maxShields, float newHealth, float maxHealth, bool animated = true)
        {
            // Full shields fill only three quarters of the bar; e.g. 20 of 40 gives 0.375.
            float shieldRatio = newShields / maxShields * 0.75f;
            float healthRatio = newHealth / maxHealth;

            // Shield visibility is switched only when this flag is set, and only on a change, so
            // repeated calls do nothing.
            if (HideShieldsWhenZero)
            {
                if (maxShields <= 0f && !_isShieldless)
                {
                    HideShields();
                }
                if (maxShields > 0f && _isShieldless)
                {
                    ShowShields();
                }
            }

            if (animated)
            {
                if (!_isShieldless)
                {
                    // Special case: make sure border is visible before displaying shield fill
                    if (shields.fillAmount == 0f && shieldRatio > 0f)
                    {
                        shieldBorder.enabled = true;
                    }

                    _shieldTweener = shields.DOFillAmount(shieldRatio, 0.5f).SetEase(Ease.Linear).OnComplete(() =>
                    {
                        shieldBorder.enabled = newShields > 0f;
                    });

                    // Counters run from the displayed value to the new one over 0.5 s and are
                    // floored, e.g. 12.7 shows "12".
                    _shieldTextTweener = DOTween.To(() => _displayedShields, s =>
                    {
                        _displayedShields = s;
                        shieldAmount.text = Mathf.FloorToInt(s).ToString();
                    }, newShields, 0.5f).SetEase(Ease.Linear);
                }

                _healthTweener = health.DOFillAmount(healthRatio, 0.5f).SetEase(Ease.Linear);
                _healthTextTweener = DOTween.To(() => _displayedHealth, h =>
                {
                    _displayedHealth = h;
                    healthAmount.text = Mathf.FloorToInt(h).ToString();
                }, newHealth, 0.5f).SetEase(Ease.Linear);
            }
            else
            {
                // Without animation the values are set directly; labels use the float's plain
                // ToString rather than a floored value.
                if (!_isShieldless)
                {
                    shields.fillAmount = shieldRatio;
                    _displayedShields = newShields;
                    shieldAmount.text = newShields.ToString();
                    shieldBorder.enabled = newShields > 0f;
                }
                health.fillAmount = healthRatio;
                _displayedHealth = newHealth;
                healthAmount.text = newHealth.ToString();
            }
        }

        public void SetHighlight(bool highlight)
        {
            // Images under the health label's parent become white when highlighted and 0.8 grey
            // otherwise. Labels are multiplied by 0.8, which scales their alpha too.
            Color dullColor = new Color(0.8f, 0.8f, 0.8f);

            // Lighten parent of health bar, which has all the original graphic elements
            foreach (Image image in healthAmount.transform.parent.GetComponentsInChildren<Image>())
            {
                image.color = highlight ? Color.white : dullColor;
            }

            shieldAmount.color = highlight ? shieldAmountColor : shieldAmountColor * 0.8f;
            healthAmount.color = highlight ? healthAmountColor : healthAmountColor * 0.8f;
        }

        public void SetAlpha(float a)
        {
            canvasGroup.alpha = a;
        }
    }
}
