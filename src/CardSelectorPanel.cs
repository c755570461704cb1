/*
 * Runs a modal dialog for choosing up to N cards. ShowSelector sizes the panel, points the
 * embedded hand's deck position at the turn buttons and starts a coroutine that deals the cards in
 * one at a time. Clicks on dealt cards toggle them in a set of selected indices. OK reports the
 * selected cards with true, and Escape reports false with null. Either way the hand is cleared,
 * OnComplete fires and the panel hides itself.
 */
using DG.Tweening;
using PixelCrushers;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Derelicts
{
    public class CardSelectorPanel : MonoBehaviour
    {
        public GameObject cardPanelPrefab;
        public TMPro.TextMeshProUGUI title, description;
        public HandPanel handPanel;
        public float borderWidth, spacing, maxWidth;

        public Action<bool> OnComplete;

        public class SelectorParameters
        {
            public Card[] cards;
            public int maxCards;
            public string panelTitle;
            public string panelDescription;
            public Action<bool, List<Card>> onComplete;
            public bool allowSelectingDisabled;
        }

        /// <summary>
        /// Cards are shown 240 units high, a scale of 240 / 560 of the default size.
        /// </summary>
        const float cardHeight = 240;

        SelectorParameters _parameters;
        HashSet<int> _selected = new HashSet<int>();
        RectTransform _rt;
        Vector2 _cardSize;
        UnityEngine.UI.Button _okButton;
        Card[] _cards;
        CardPanel[] _cardPanels;
        CardPanel _zoomedCard;
        int _maxCards;
        Action<bool, List<Card>> _callback;


        void Awake()
        {
            _rt = transform as RectTransform;
            _okButton = _rt.Find("OkButton").GetComponent<UnityEngine.UI.Button>();
            _okButton.onClick.AddListener(OnOkButton);
        }


        public void ShowSelector(SelectorParameters p)
        {
            _parameters = p;
            gameObject.SetActive(true);

            _cards = p.cards;
            _maxCards = p.maxCards;
            _callback = p.onComplete;
            _selected.Clear();

            title.text = p.panelTitle;
            description.text = p.panelDescription;

            handPanel.Initialize(false);
            handPanel.IsActive = false;
            handPanel.ShowHiddenCards = true;
            handPanel.ShowHand(null);

            _cardPanels = new CardPanel[_cards.Length];

            var scale = cardHeight / CardPanel.defaultSize.y;
            _cardSize = new Vector2(CardPanel.defaultSize.x * scale, cardHeight);

            // Width fits at least two cards. For example, card width 399 * 240 / 560 = 171,
            // borderWidth 20, spacing 10 and three cards give 40 + 513 + 20 = 573, capped at
            // maxWidth.
            var cardCount = Math.Max(_cards.Length, 2);
            _rt.sizeDelta = new Vector2(
                2 * borderWidth + cardCount * _cardSize.x + (cardCount - 1) * spacing,
                _rt.sizeDelta.y);
            if (_rt.sizeDelta.x > maxWidth) { _rt.sizeDelta = new Vector2(maxWidth, _rt.sizeDelta.y); }

            var deckButton = CombatUIManager.Instance.TurnOrderPanel.TurnButtons;
            var corners = new Vector3[4];
            deckButton.GetWorldCorners(corners);
            var viewPos = RectTransformUtility.WorldToScreenPoint(null, corners[0]);
            var localPos = new Vector2();
            // Converts the turn buttons' bottom-left corner into panel-local coordinates. It then
            // offsets by the panel pivot, so the point is measured from the panel's corner, and by
            // the button's size relative to its pivot.
            RectTransformUtility.ScreenPointToLocalPointInRectangle(_rt, viewPos, null, out localPos);
            localPos += new Vector2(_rt.sizeDelta.x * _rt.pivot.x, _rt.sizeDelta.y * _rt.pivot.y);
            localPos += new Vector2(deckButton.sizeDelta.x * (deckButton.pivot.x + 0.5f), deckButton.sizeDelta.y * deckButton.pivot.y);
            handPanel.DeckPosition = localPos;

            StartCoroutine(LayoutCards());
        }


        IEnumerator LayoutCards()
        {
            var delay = new WaitForSeconds(0.1f);
            handPanel.NumberOfCardsLayoutHint = _cards.Length;
            // Deals one card every 0.1 s and relays out the hand after each. Clicks are handled
            // only once all cards are in, when the hand becomes active and the handler is
            // attached.
            for (int i = 0; i < _cards.Length; i++)
            {
                handPanel.AddCard(_cards[i], false);
                // Relies on the hand having been emptied by ShowHand(null), so the newest panel
                // sits at index i.
                _cardPanels[i] = handPanel.CardPanels[i];
                _cardPanels[i].AllowClickWhenDisabled = _parameters.allowSelectingDisabled;

                var group = _cardPanels[i].GetComponent<CanvasGroup>();
                var fade = _cardPanels[i].Card.Enabled ? 1f : 0.6f;
                group.DOFade(fade, 0.25f);
                handPanel.LayoutCards(true);
                yield return delay;
            }
            handPanel.IsActive = true;

            handPanel.OnCardSelected += OnCardPanelClicked;
        }


        void OnCardPanelClicked(int index)
        {
            // A click on an unselected card adds it while below the limit. Any other click removes
            // and unhighlights it, so clicking past the limit leaves the card unselected.
            if (!_selected.Contains(index) && _selected.Count < _maxCards)
            {
                _selected.Add(index);
                _cardPanels[index].SetHighlight(CardHighlight.Highlight);
            }
            else
            {
                _selected.Remove(index);
                _cardPanels[index].SetHighlight(CardHighlight.None);
            }
        }


        void StopSelection()
        {
            handPanel.OnCardSelected -= OnCardPanelClicked;
            handPanel.Clear();
        }


        void OnOkButton()
        {
            var result = new List<Card>();
            foreach (var i in _selected)
            {
                // Selected indices map back to the cards passed in the parameters.
                result.Add(_cards[i]);
            }
            // The caller's callback runs before the hand is cleared and before OnComplete tells
            // any queue to continue.
            _callback?.SafeInvoke(true, result);
            StopSelection();
            OnComplete?.SafeInvoke(true);

            gameObject.SetActive(false);
        }


        void Update()
        {
            if (Input.GetKeyDown(KeyCode.Escape))
            {
                _callback?.SafeInvoke(false, null);
                StopSelection();
                OnComplete?.SafeInvoke(false);

                gameObject.SetActive(false);
            }
        }
    }
}
