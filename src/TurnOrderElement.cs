/*
 * One entry in the turn order bar: shows a unit's portrait, name and rounded initiative, resizes
 * and moves with DOTween tweens, and reports pointer enter and exit through OnElementPointer. It
 * keeps the initiative text current by listening to stat and modifier events for its own unit.
 * When that unit draws cards from a named source it plays a short animation of card panels
 * dropping into the element. Unit must be set before Start, which reads its initiative.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Derelicts
{
    public class TurnOrderElement : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        const float tweenDuration = 0.4f;

        public Image initiativeFrame;
        public TextMeshProUGUI initiativeText;
        public Color activeColor;
        public Color inactiveColor;

        public Action<TurnOrderElement, bool> OnElementPointer;

        private RectTransform _rt;
        private Image _portrait;
        private TextMeshProUGUI _unitName;
        private Image _unitArrow;
        /// <summary>
        /// Shared by SetSize and SetScale, so starting one kills a running tween of the other.
        /// </summary>
        private Tweener _sizeTweener;
        private Tweener _positionTweener;

        private CombatUnit _unit;
        public CombatUnit Unit
        {
            get { return _unit; }
            set
            {
                _unit = value;
                initiativeText.text = Stats.RoundToInt(_unit.Stats[StatType.Initiative]).ToString();
            }
        }

        public Sprite Portrait
        {
            set { _portrait.sprite = value; }
        }

        public string UnitName
        {
            set { _unitName.text = value; }
        }

        public bool WasMovedToNextRound { get; set; }

        /// <summary>
        /// True while the size or scale tween or the x position tween is active; the hop played by
        /// Move for toNextRound is not tracked here.
        /// </summary>
        public bool IsAnimating
        {
            get
            {
                return (_sizeTweener != null && _sizeTweener.IsActive()) ||
                        (_positionTweener != null && _positionTweener.IsActive());
            }
        }

        void Awake()
        {
            _rt = transform as RectTransform;
            // Needs child objects named Portrait, UnitName and UnitArrow; the arrow starts hidden.
            _portrait = transform.Find("Portrait").GetComponent<Image>();
            _unitName = transform.Find("UnitName").GetComponent<TextMeshProUGUI>();
            _unitArrow = transform.Find("UnitArrow").GetComponent<Image>();
            _unitArrow.enabled = false;
        }

        void Start()
        {
            Events.OnStatsChanged += OnStatsChanged;
            Events.OnStatModifierAdded += OnStatModifiersChanged;
            Events.OnStatModifierRemoved += OnStatModifiersChanged;
            Events.OnHandChanged += OnHandChanged;
            initiativeText.text = Stats.RoundToInt(_unit.Stats[StatType.Initiative]).ToString();
        }

        void OnDestroy()
        {
            Events.OnStatsChanged -= OnStatsChanged;
            Events.OnStatModifierAdded -= OnStatModifiersChanged;
            Events.OnStatModifierRemoved -= OnStatModifiersChanged;
            Events.OnHandChanged -= OnHandChanged;
        }

        public void SetActive(bool active)
        {
            _portrait.color = active ? activeColor : inactiveColor;
        }

        public void SetUnit(CombatUnit unit)
        {
            StartCoroutine(SetName(unit, null));
        }

        public void SetCharacter(Character character)
        {
            StartCoroutine(SetName(null, character));
        }

        /// <summary>
        /// Sets the name one frame later. A character name with its language code takes precedence;
        /// otherwise the unit name is used with a null language code.
        /// </summary>
        private IEnumerator SetName(CombatUnit unit, Character character)
        {
            yield return null;

            if (character != null)
            {
                UIHelpers.SetCharacterName(_unitName, character.Name, character.OriginalLanguageCode);
            }
            else
            {
                UIHelpers.SetCharacterName(_unitName, unit.Name, null);
            }
        }

        public void ShowArrow(bool show)
        {
            _unitArrow.enabled = show;
        }

        public void SetSize(Vector2 size, bool animated = true)
        {
            if (_sizeTweener != null && _sizeTweener.IsActive())
            {
                _sizeTweener.Kill();
            }

            if (animated)
            {
                _sizeTweener = _rt.DOSizeDelta(size, tweenDuration).SetEase(Ease.OutQuad);
            }
            else
            {
                _rt.sizeDelta = size;
            }
        }

        public void SetScale(Vector3 size, bool animated = true)
        {
            if (_sizeTweener != null && _sizeTweener.IsActive())
            {
                _sizeTweener.Kill();
            }

            if (animated)
            {
                _sizeTweener = _rt.DOScale(size, tweenDuration).SetEase(Ease.OutQuad);
            }
            else
            {
                _rt.localScale = size;
            }
        }

        public void Move(Vector2 pos, bool animated = true, bool toNextRound = false)
        {
            if (_positionTweener != null && _positionTweener.IsActive())
            {
                _positionTweener.Kill();
            }

            if (animated)
            {
                // Only x is tweened, so an animated move leaves y alone unless toNextRound is set.
                // In that case a separate sequence lifts the element 100 up and back down, 0.2 s
                // each, which matches the 0.4 s x tween.
                _positionTweener = _rt.DOAnchorPosX(pos.x, tweenDuration).SetEase(Ease.OutQuad);

                if (toNextRound)
                {
                    Sequence seq = DOTween.Sequence();
                    seq.Append(_rt.DOAnchorPosY(pos.y + 100, 0.2f));
                    seq.Append(_rt.DOAnchorPosY(pos.y, 0.2f));
                }
            }
            else
            {
                _rt.anchoredPosition = pos;
            }
        }

        public void OnPointerEnter(PointerEventData data)
        {
            OnElementPointer.SafeInvoke(this, true);
        }

        public void OnPointerExit(PointerEventData data)
        {
            OnElementPointer.SafeInvoke(this, false);
        }

        private void OnStatsChanged(CombatUnit unit)
        {
            if (_unit == unit)
            {
                initiativeText.text = Stats.RoundToInt(_unit.Stats[StatType.Initiative]).ToString();
            }
        }

        private void OnStatModifiersChanged(CombatUnit unit, StatModifier modifier)
        {
            if (_unit == unit)
            {
                initiativeText.text = Stats.RoundToInt(_unit.Stats[StatType.Initiative]).ToString();
            }
        }

        private void OnHandChanged(CombatUnit unit, bool drawing, IEnumerable<Card> cards)
        {
            // Only card draws by this element's own unit play the animation.
            if (_unit != unit || !drawing)
            {
                return;
            }

            // Don't animate draws caused by gameplay effects (i.e. not from a card played)
            if (string.IsNullOrEmpty(LuaCombat.GetCurrentSourceName()))
            {
                return;
            }

            StartCoroutine(AnimateCardDraw(cards));
        }

        /// <summary>
        /// Plays the animation directly, without the unit and source checks in OnHandChanged.
        /// </summary>
        public void ShowCardDraw(IEnumerable<Card> cards)
        {
            StartCoroutine(AnimateCardDraw(cards));
        }

        private IEnumerator AnimateCardDraw(IEnumerable<Card> cards)
        {
            foreach (Card card in cards)
            {
                // Card panels come from ObjectPool and are freed when their drop finishes. Each is
                // made the first child so it is drawn behind the element's other children.
                CardPanel panel = ObjectPool.GetObject(CombatUIManager.Instance.TurnOrderPanel.HandPanel.cardPrefab).GetComponent<CardPanel>();
                RectTransform rt = panel.transform as RectTransform;
                rt.SetParent(transform, false);
                rt.SetAsFirstSibling();
                panel.Container = null;
                panel.SetCard(card);
                panel.SetHighlight(CardHighlight.None);
                panel.SetHeight(CombatUIManager.Instance.TurnOrderPanel.cardHeight * 1.25f, false);

                // Starts 50 above the element's top, centred with a random ±75 offset, e.g. width
                // 200 gives x between 25 and 175. It then drops to the bottom centre over 0.6 s
                // after a 0.4 s delay.
                rt.anchoredPosition = new Vector2(_rt.sizeDelta.x * 0.5f + UnityEngine.Random.Range(-75f, 75f), _rt.sizeDelta.y + 50);
                rt.DOAnchorPos(new Vector2(_rt.sizeDelta.x * 0.5f, 0), 0.6f).SetEase(Ease.InOutQuad).OnComplete(() => ObjectPool.FreeObject(panel.gameObject)).SetDelay(tweenDuration);

                // Fades in for 0.4 s, holds 0.4 s and fades out for 0.2 s, so the fade ends at 1
                // s, the same time as the drop.
                Sequence seq = DOTween.Sequence();
                CanvasGroup cg = panel.GetComponent<CanvasGroup>();
                cg.alpha = 0;
                seq.Append(cg.DOFade(1, tweenDuration));
                seq.AppendInterval(tweenDuration);
                seq.Append(cg.DOFade(0, 0.2f));

                // Each following card starts 0.5 s after the previous one.
                yield return new WaitForSeconds(0.5f);
            }
        }
    }
}
