/*
 * Shows a Hand's cards as pooled CardPanel objects laid out in a row inside this RectTransform,
 * and keeps them in step with the hand through its events. Setting Hand clears old panels,
 * subscribes to the hand and builds one panel per card; added, discarded, enabled and changed
 * cards then update _cardPanels by index and re-run LayoutCards. LayoutCards places the panels and
 * records each card's screen rect in _cardPanelRects, a list kept parallel to _cardPanels, which
 * Update hit-tests against the mouse to zoom one card at a time. An animated layout disables zoom
 * through a counter until a delayed call ends it, and zoom changes come back through
 * CardPanelChangedZoom to reorder siblings and schedule a tip. Initialize must run first, since it
 * sets _cardSize and _rt.
 */
using System;
using System.Collections.Generic;
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

namespace Derelicts
{
    public class HandPanel : MonoBehaviour, ICardPanelContainer
    {
        /// <summary>
        /// Left places cards from the left edge, Right from the right edge while walking indices
        /// backwards, and Center shifts the row inward when the hand fits.
        /// </summary>
        public enum Alignment { Left, Right, Center }
        
        /// <summary>
        /// Taken from and returned to ObjectPool, one instance per card.
        /// </summary>
        public GameObject cardPrefab;
        /// <summary>
        /// Instantiated once, lazily, in ShowTip; when null no tips are shown.
        /// </summary>
        public GameObject cardTipPanelPrefab;

        /// <summary>
        /// When false, every new panel has DisableNavigation called on it.
        /// </summary>
        public bool allowNavigation;
        public bool showCardTips;
        /// <summary>
        /// Seconds between a card zooming in and ShowTip running.
        /// </summary>
        public float cardTipDelay;
        /// <summary>
        /// Passed to the tip panel to offset it from the zoomed card.
        /// </summary>
        public float cardTipSpacing;

        /// <summary>
        /// Makes Initialize run its body only once.
        /// </summary>
        private bool _isInitialized;
        private Hand _hand;
        /// <summary>
        /// Index i here is the hand's card index i, because hand events address panels by index.
        /// </summary>
        private List<CardPanel> _cardPanels = new List<CardPanel>();
        /// <summary>
        /// Parallel to _cardPanels: entry i is panel i's rect in reference-resolution coordinates,
        /// rebuilt by every LayoutCards call.
        /// </summary>
        private List<Rect> _cardPanelRects = new List<Rect>();
        /// <summary>
        /// Zero until Initialize runs.
        /// </summary>
        private Vector2 _cardSize;
        private RectTransform _rt;
        /// <summary>
        /// Killed before each new Move so two position tweens never run on the container at once.
        /// </summary>
        private Tweener _positionTweener;
        
        // Delayed call that finishes the current animated layout.
        private Tween _layoutTween = null;

        // The card that is currently zoomed.
        private CardPanel _zoomedCard;
        /// <summary>
        /// Index into _cardPanels of the hovered card, or -1 for none; driven by Update.
        /// </summary>
        private int _zoomedCardIndex;
        /// <summary>
        /// Each DisableZoom adds one; zoom works again only after an equal number of EnableZoom
        /// calls bring it back to zero.
        /// </summary>
        private int _zoomDisableCount;

        // Panel for showing card tips.
        private CardTipPanel _cardTipPanel;
        /// <summary>
        /// Pending delayed ShowTip; killed on every zoom change so a stale tip never appears.
        /// </summary>
        private Tween _cardTipTween;
        
        /// <summary>
        /// Gates hover zoom in Update, click selection, and whether UpdateHand animates.
        /// </summary>
        public bool IsActive { get; set; }
        /// <summary>
        /// True from the start of an animated layout until its delayed call finishes; clicks are
        /// ignored meanwhile.
        /// </summary>
        public bool IsInLayout { get; set; }
        /// <summary>
        /// When above zero it replaces the real card count for spacing and preferred width, so
        /// slots are reserved for cards not yet present.
        /// </summary>
        public int NumberOfCardsLayoutHint { get; set; }
        public bool ZoomEnabled { get { return _zoomDisableCount <= 0; } }
        public float FixedWidth { get; set; }
        public Vector2 DeckPosition { get; set; }
        public bool KeepCardsInside { get; set; }
        public bool ShowHiddenCards { get; set; }
        /// <summary>
        /// Updated on every slot visited by LayoutCards, so it ends as the x of the last slot in
        /// iteration order: the rightmost slot for Left and Center, the leftmost for Right.
        /// </summary>
        public float FirstCardPanelPosition { get; private set; }
        
        // Events

        // Called to select a card
        public event Action<int> OnCardSelected;

        // Called when the hand changes
        public event Action OnHandChanged;

        // Called when the layout work is done
        public event Action OnLayoutChanged;

        /// <summary>
        /// Expects a hand whose Cards list matches the panel order this class builds.
        /// </summary>
        public Hand Hand
        {
            get { return _hand; }
            set
            {
                // Unsubscribes from any previous hand and returns its panels to the pool, so old
                // hand events stop reaching this panel.
                Clear();
                _hand = value;
                _hand.OnNewHand += OnNewHand;
                _hand.OnCardAdded += OnCardAdded;
                _hand.OnCardEnabled += OnCardEnabled;
                _hand.OnCardDisabled += OnCardDisabled;
                _hand.OnCardDiscarded += OnCardDiscarded;
                _hand.OnCardChanged += OnCardChanged;
                // Builds panels for the cards already in the new hand and lays them out.
                OnNewHand(_hand.Cards);
            }
        }
        
        public float panelHeight; // Height of a single card panel.
        /// <summary>
        /// The step between card centers is at most card width plus this; it shrinks below that
        /// when the hand does not fit.
        /// </summary>
        public float spacing; // Distance between card panels.
        public Alignment alignment; // Where cards start to be placed if there are few.

        /// <summary>
        /// Drops hand subscriptions so a disabled panel does not react to hand events.
        /// </summary>
        private void OnDisable()
        {
            UnsubscribeEvents();
        }

        /// <summary>
        /// Does nothing when no hand is set.
        /// </summary>
        private void UnsubscribeEvents()
        {
            if (_hand != null)
            {
                _hand.OnNewHand -= OnNewHand;
                _hand.OnCardAdded -= OnCardAdded;
                _hand.OnCardEnabled -= OnCardEnabled;
                _hand.OnCardDisabled -= OnCardDisabled;
                _hand.OnCardDiscarded -= OnCardDiscarded;
                _hand.OnCardChanged -= OnCardChanged;
            }
        }

        /// <summary>
        /// Each panel gets its highlight reset and its click handler removed before it goes back to
        /// the pool, because pooled objects are reused by later AddCard calls.
        /// </summary>
        public void Clear()
        {
            UnsubscribeEvents();
            
            foreach (CardPanel cardPanel in _cardPanels)
            {
                cardPanel.SetHighlight(CardHighlight.None);
                cardPanel.OnClick -= OnCardPanelClicked;
                ObjectPool.FreeObject(cardPanel.gameObject);
            }
            _cardPanels.Clear();
            _cardPanelRects.Clear();
            _zoomedCardIndex = -1;
        }

        public List<CardPanel> CardPanels { get { return _cardPanels; } }

        /// <summary>
        /// Clamped at zero, so a surplus call leaves the count at 0 instead of making it negative.
        /// </summary>
        public void EnableZoom()
        {
            _zoomDisableCount = Mathf.Max(_zoomDisableCount - 1, 0);
        }

        public void DisableZoom()
        {
            _zoomDisableCount++;
        }

        /// <summary>
        /// Computes card size from the CardPanel default aspect scaled to panelHeight; for example,
        /// a default of 200 by 300 with panelHeight 150 gives 100 by 150.
        /// </summary>
        public void Initialize(bool addTurnButtons = false)
        {
            if (_isInitialized)
            {
                return;
            }

            _zoomDisableCount = 0;
            _zoomedCardIndex = -1;
            
            // Calculate card size.
            _isInitialized = true;
            float aspect = CardPanel.defaultSize.x / CardPanel.defaultSize.y;
            _cardSize = new Vector2(aspect * panelHeight, panelHeight);

            _rt = transform as RectTransform;
        }

        // Show or hide the panel.
        public void Show(bool show)
        {
            // Only the CanvasGroup alpha changes; IsActive and hover zoom are left as they are.
            GetComponent<CanvasGroup>().alpha = show ? 1 : 0;
        }

        // Show a static hand (e.g. in trade or a tooltip)
        public void ShowHand(Hand hand)
        {           
            // Unlike the Hand setter, this neither subscribes to hand events nor runs a layout, so
            // panels sit at the deck position until LayoutCards is called.
            Clear();
            if (hand == null)
            {
                return;
            }
            _hand = hand;
            foreach (Card card in hand.Cards)
            {
                AddCard(card, false);
            }
        }

        // Highlight or unhighlight a card
        public void SetCardHighlight(int index, CardHighlight type)
        {
            // Out-of-range indices are ignored.
            if (index >= 0 && index < _cardPanels.Count)
            {        
                _cardPanels[index].SetHighlight(type);
            }
        }

        // Get the preferred panel width for the container
        public float GetPreferredWidth()
        {
            // For example, card width 100, spacing 10 and 5 cards give 550.
            int numPanels = NumberOfCardsLayoutHint > 0 ? NumberOfCardsLayoutHint : _cardPanels.Count;
            return (_cardSize.x + spacing) * numPanels;
        }

        // Resize the hand container to the specified width
        public void Resize(float width)
        {
            // Layout is redone only when the width actually changes.
            if (width != _rt.sizeDelta.x)
            {
                _rt.sizeDelta = new Vector2(width, _rt.sizeDelta.y);
                LayoutCards(true);
            }
        }

        // Move the hand container to the specified position
        public void Move(Vector2 pos, bool animated = true)
        {
            // Stops a running move so the new target wins.
            if (_positionTweener != null && _positionTweener.IsActive())
            {
                _positionTweener.Kill();
            }
            
            if (animated)
            {
                _positionTweener = _rt.DOAnchorPos(pos, 0.25f).SetEase(Ease.OutQuad);
            }
            else
            {
                _rt.anchoredPosition = pos;
            }
        }

        /// <summary>
        /// Raises OnHandChanged before the panels are built.
        /// </summary>
        private void OnNewHand(List<Card> cards)
        {
            OnHandChanged.SafeInvoke();
            UpdateHand(cards, true);
        }

        private void UpdateHand(List<Card> cards, bool animated = true)
        {
            foreach (Card card in cards)
            {
                AddCard(card, false);
            }
            
            // An inactive panel snaps cards into place instead of animating.
            LayoutCards(IsActive ? animated : false);
        }

        /// <summary>
        /// Each new panel starts at the deck position, so an animated layout slides it from there
        /// into its slot.
        /// </summary>
        public void AddCard(Card card, bool updateLayout = true)
        {
            GameObject panelObject = ObjectPool.GetObject(cardPrefab);
            CardPanel panel = panelObject.GetComponent<CardPanel>();
            panel.Container = this;
            panel.SetCard(card);
            panel.SetHighlight(CardHighlight.None);
            (panel.transform as RectTransform).anchoredPosition = GetDeckPosition();
            // Passing false keeps the anchored position just set instead of preserving world
            // position.
            panel.transform.SetParent(transform, false);
            // Newer cards draw above older ones.
            panel.transform.SetAsLastSibling();
            panel.SetHeight(_cardSize.y, false);
            panel.SetEnabled(card.Enabled);
            if (!allowNavigation)
            {
                panel.DisableNavigation();
            }
            
            panel.OnClick += OnCardPanelClicked;
            _cardPanels.Add(panel);
            
            if (updateLayout)
            {
                LayoutCards(true);
            }
        }

        /// <summary>
        /// Returns the origin in the crew UI or outside combat; otherwise it maps the bottom-left
        /// corner of the turn buttons into this panel's space.
        /// </summary>
        private Vector2 GetDeckPosition()
        {
            if (UIManager.HasInstance && UIManager.Instance.State == UIManager.UIState.CrewUI)
            {
                return Vector2.zero;
            }
            if (!CombatUIManager.HasInstance)
            {
                return Vector2.zero;
            }
            
            RectTransform rt = CombatUIManager.Instance.TurnOrderPanel.TurnButtons;
            Vector3[] corners = new Vector3[4];
            rt.GetWorldCorners(corners);

            // A null camera treats the world point as already in screen space, as for a
            // screen-space overlay canvas.
            Vector2 screenPoint = RectTransformUtility.WorldToScreenPoint(null, corners[0]);
            Vector2 localPoint;
            RectTransformUtility.ScreenPointToLocalPointInRectangle(_rt, screenPoint, null, out localPoint);
            
            // Converts from pivot-relative to bottom-left-relative coordinates of this panel.
            localPoint += new Vector2(_rt.sizeDelta.x * _rt.pivot.x, _rt.sizeDelta.y * _rt.pivot.y); 
            // Then shifts by the turn buttons' size scaled by their pivot, with half a width added
            // in x.
            localPoint += new Vector2(rt.sizeDelta.x * (rt.pivot.x + 0.5f), rt.sizeDelta.y * rt.pivot.y);

            return localPoint;
        }
        
        /// <summary>
        /// Reports the panel's list index, which matches the hand's card index.
        /// </summary>
        private void OnCardPanelClicked(CardPanel panel)
        {
            if (!IsActive || IsInLayout)
            {
                return;
            }
            
            int index = _cardPanels.IndexOf(panel);
            OnCardSelected.SafeInvoke(index);
        }
        
        private void OnCardAdded(Card card)
        {
            AddCard(card);
        }

        /// <summary>
        /// Out-of-range indices from the hand are ignored.
        /// </summary>
        private void OnCardEnabled(int index, Card card)
        {
            if (index < 0 || index >= _cardPanels.Count)
            {
                return;
            }
            _cardPanels[index].SetEnabled(true);
        }

        private void OnCardDisabled(int index, Card card)
        {
            if (index < 0 || index >= _cardPanels.Count)
            {
                return;
            }
            _cardPanels[index].SetEnabled(false);
        }

        /// <summary>
        /// Keeps the zoom index on the same card: if card 3 is zoomed and card 1 is discarded, the
        /// index becomes 2; discarding the zoomed card clears it and hides its tip.
        /// </summary>
        private void OnCardDiscarded(int index)
        {
            if (index == _zoomedCardIndex)
            {
                _zoomedCardIndex = -1;
                if (_cardTipPanel != null && _cardTipPanel.IsVisible)
                {
                    _cardTipPanel.Hide();
                }
            }
            else if (index < _zoomedCardIndex)
            {
                _zoomedCardIndex--;
            }

            // The panel leaves both lists at once so later index-based hand events line up, while
            // pooling and relayout wait until the discard effect ends.
            CardPanel panel = _cardPanels[index];
            _cardPanels.RemoveAt(index);
            _cardPanelRects.RemoveAt(index);
            panel.PlayDiscardEffect(() => {
                panel.OnClick -= OnCardPanelClicked;
                ObjectPool.FreeObject(panel.gameObject);
                LayoutCards(true);
            });
        }

        /// <summary>
        /// Reuses the existing panel for the new card.
        /// </summary>
        private void OnCardChanged(int index, Card card)
        {
            _cardPanels[index].SetCard(card);
        }

        private void SetWidth(float width)
        {
            _rt.sizeDelta = new Vector2(width, _rt.sizeDelta.y);
            LayoutCards(false);
        }

        /// <summary>
        /// For example, width 500, card width 100, spacing 10 and 3 cards with Left alignment:
        /// maxSpacing is 400, 400 / 2 = 200 is capped at 110, giving centers 50, 160, 270; with 6
        /// cards the step is 400 / 5 = 80, so cards overlap and the last ends at the right edge.
        /// </summary>
        public void LayoutCards(bool animated)
        {
            if (animated)
            {
                // The zoomed card is unzoomed without animation, since its stored rect is about to
                // change.
                if (_zoomedCardIndex != -1)
                {
                    _cardPanels[_zoomedCardIndex].SetZoom(false, false);
                    _zoomedCardIndex = -1;
                }
                
                // Paired with the EnableZoom in the delayed call below.
                DisableZoom();
                IsInLayout = true;
            }

            // Make sure we have the right number of calculated panel rects.
            _cardPanelRects.Clear();
            // One slot per panel so the indexed assignments below stay in range.
            for (int i = 0; i < _cardPanels.Count; i++)
            {
                _cardPanelRects.Add(new Rect());
            }
            
            // Calculate maximum container width.
            Vector2 rtSize = UIHelpers.GetRectTransformSize(_rt);
            float maxWidth;
            if (FixedWidth > 0)
            {
                // Width explicitly set, use that instead of the container size.
                maxWidth = FixedWidth;
            }
            else
            {
                // Width is determined by container.
                maxWidth = rtSize.x;
            }
            
            
            // Calculate spacing.
            float maxSpacing = maxWidth - _cardSize.x;
            int numCards = NumberOfCardsLayoutHint > 0 ? NumberOfCardsLayoutHint : _cardPanels.Count;
            // Dividing by at least 1 avoids division by zero with 0 or 1 card.
            float cardSpacing = maxSpacing / Mathf.Max(numCards - 1, 1);
            // Cards never spread further apart than width plus spacing.
            cardSpacing = Mathf.Min(_cardSize.x + spacing, cardSpacing);
                                           
            float posX;
            int start;
            int end;
            int step;

            // Alignment calculated here.
            if (alignment == Alignment.Left)
            {
                // Start with the left-most card.
                posX = _cardSize.x * 0.5f;
                start = 0;
                end = numCards;
                step = 1;
            }
            else if (alignment == Alignment.Center)
            {
                // Start with the left-most card, shifted to center the hand if it fits.
                posX = _cardSize.x * 0.5f;
                float maxWidthSpacing = maxSpacing;       // Default is maximum width.
                if (maxWidthSpacing > GetPreferredWidth()) // Center if less than max, overflow if needed.
                {
                    // With maxSpacing 400, card width 100 and preferred width 330: posX = 50 + 200
                    // - 165 + 50 = 135, giving centers 135, 245, 355.
                    posX += maxWidthSpacing * 0.5f - GetPreferredWidth() * 0.5f + _cardSize.x * 0.5f;
                }
                else
                {
                    // Keep within bounds.
                    cardSpacing = maxWidthSpacing / Mathf.Max(numCards - 1, 1);
                }
                start = 0;
                end = numCards;
                step = 1;
            }
            else
            {
                // Start with the right-most card.
                posX = maxWidth - _cardSize.x * 0.5f;
                // Walks indices downward while posX moves left, so the last card sits at the right
                // edge.
                start = numCards - 1;
                end = -1;
                step = -1;
            }
            
            FirstCardPanelPosition = posX;

            // Move the cards to the correct positions.
            for (int i = start; i != end; i += step)
            {
                FirstCardPanelPosition = posX;
                // Slots reserved by NumberOfCardsLayoutHint with no panel are skipped but still
                // advance posX.
                if (i < _cardPanels.Count)
                {
                    _cardPanels[i].MoveAnchorPos(new Vector2(posX, 0), animated);
                    Rect cardRect = new Rect(posX - _cardSize.x * 0.5f, 0, _cardSize.x, _cardSize.y);
                    // Moves the rect from bottom-left-relative to pivot-relative coordinates
                    // before converting it to reference resolution for the mouse test in Update.
                    cardRect.center -= new Vector2(maxWidth * _rt.pivot.x, rtSize.y * _rt.pivot.y);
                    _cardPanelRects[i] = UIHelpers.TransformRectToReferenceResolution(cardRect, _rt);
                }
                posX += cardSpacing * step;
            }

            if (animated)
            {
                // The earlier pending call will never run its EnableZoom, so it is done here to
                // balance that layout's DisableZoom.
                if (_layoutTween != null)
                {
                    EnableZoom();
                    _layoutTween.Kill();
                }
                
                // After 0.25 seconds sibling order is reset to list order, panel rects are
                // refreshed and zoom is allowed again.
                _layoutTween = DOVirtual.DelayedCall(0.25f, () =>
                {
                    foreach (CardPanel panel in _cardPanels)
                    {                        
                        panel.transform.SetAsLastSibling();
                        panel.UpdateRect();
                    }

                    EnableZoom();
                    IsInLayout = false;
                    _layoutTween = null;
                });
            }
            
            // Fires right away, not when the animation ends.
            OnLayoutChanged.SafeInvoke();
        }
        
        public bool KeepCardPanelInside()
        {
            return KeepCardsInside;
        }

        /// <summary>
        /// Hover zoom: the mouse is converted from screen pixels to reference resolution, so with a
        /// 1920 by 1080 screen and a 1280 by 720 reference, (960, 540) becomes (640, 360).
        /// </summary>
        void Update()
        {
            if (UIManager.HasInstance && UIManager.Instance.pauseMenu.IsVisible)
            {
                return;
            }

            if (!IsActive || !ZoomEnabled || _cardPanelRects == null || _cardPanelRects.Count == 0)
            {
                return;
            }
            
            Vector2 ev = UIManager.ReferenceResolution;
            Vector2 mousePos = new Vector2(Input.mousePosition.x / Screen.width * ev.x, 
                Input.mousePosition.y / Screen.height * ev.y);

            int zoomIndex = -1;
            // Searching from the last index finds the later card first, which is the one drawn on
            // top where cards overlap.
            for (int i = _cardPanels.Count - 1; i >= 0; i--)
            {
                if (_cardPanelRects[i].Contains(mousePos))
                {
                    zoomIndex = i;
                    break;
                }
            }
            
            if (zoomIndex == -1)
            {
                // Mouse outside window, unzoom from current zoomed card.
                if (_zoomedCardIndex != -1 && _zoomedCardIndex < _cardPanels.Count)
                {
                    _cardPanels[_zoomedCardIndex].SetZoom(false);
                    _zoomedCardIndex = -1;
                    
                    return;
                }
            }
            else
            {
                // Mouse is in new card, unzoom old card and zoom new card.
                if (_zoomedCardIndex != -1 && _zoomedCardIndex != zoomIndex)
                {
                    _cardPanels[_zoomedCardIndex].SetZoom(false);
                    _zoomedCardIndex = -1;
                    
                }

                if (zoomIndex != _zoomedCardIndex)
                {
                    _zoomedCardIndex = zoomIndex;
                    _cardPanels[_zoomedCardIndex].SetZoom(true);
                }
            }
        }

        /// <summary>
        /// Every panel may zoom in this container.
        /// </summary>
        public bool CardPanelShouldZoom(CardPanel panel, Vector2 mousePosition)
        {
            return true;
        }

        /// <summary>
        /// Any zoom change cancels a pending tip and hides a visible one.
        /// </summary>
        public void CardPanelChangedZoom(CardPanel panel, bool zoomed)
        {
            if (_cardTipTween != null)
            {
                _cardTipTween.Kill();
                _cardTipTween = null;
            }

            if (_cardTipPanel != null && _cardTipPanel.IsVisible)
            {
                _cardTipPanel.Hide();
            }
            
            if (zoomed)
            {
                // Put at back
                if (_zoomedCard != null)
                {
                    // The previous zoomed card goes back to its list position in sibling order,
                    // and the new one moves last to draw on top.
                    int index = _cardPanels.IndexOf(_zoomedCard);
                    _zoomedCard.transform.SetSiblingIndex(index);
                }
                _zoomedCard = panel;
                _zoomedCard.transform.SetAsLastSibling();

                // A tip is scheduled only for a visible card that is disabled or has tip tags.
                if (!_zoomedCard.Card.IsHidden &&
                    (_zoomedCard.Card.DisableCount > 0 || _zoomedCard.Card.TipTags.Length > 0))
                {
                    _cardTipTween = DOVirtual.DelayedCall(cardTipDelay, ShowTip);
                }
            }
            else
            {
                // Remove as zoomed card
                if (_zoomedCard == panel)
                {
                    _zoomedCard = null;
                }

                // Example: with B zoomed and drawn last, the order is A, C, B; unzooming C gives
                // index 2, which is above B's index 1, so C goes to sibling 1 and B stays last.
                int index = _cardPanels.IndexOf(panel);
                if (_zoomedCard != null)
                {
                    // Minus one because there is a gap at the wanted index.
                    int zoomedIndex = _cardPanels.IndexOf(_zoomedCard);
                    if (index > zoomedIndex)
                    {
                        index--;
                    }
                }
                
                panel.transform.SetSiblingIndex(index);
            }
        }

        /// <summary>
        /// Runs from the delayed call; since every zoom change kills that call, _zoomedCard is
        /// still the card that scheduled it.
        /// </summary>
        private void ShowTip()
        {
            // No tips if we don't have a prefab for it.
            if (cardTipPanelPrefab == null)
            {
                return;
            }
            
            // Create the tip panel
            if (_cardTipPanel == null)
            {
                // Parented to the root transform, not to this hand.
                _cardTipPanel = Instantiate(cardTipPanelPrefab).GetComponent<CardTipPanel>();
                _cardTipPanel.transform.SetParent(_rt.root, false);
            }
            
            _cardTipPanel.MoveToRectTransform(_zoomedCard.transform as RectTransform, cardTipSpacing);
            
            if (_zoomedCard.Card.DisableCount > 0)
            {
                // A disabled card's tip starts with a localized reason line, wrapped in a
                // rich-text color tag and followed by a blank line.
                string disableReasonPhrase = string.Format(Localize.GetText("Combat/CardDisabledBy", 
                    Localize.TextTable.Default), _zoomedCard.Card.DisableReason);
                string disableReason = $"<color=#a94976>{disableReasonPhrase}</color>\n\n";
                _cardTipPanel.Show(_zoomedCard.Card.TipTags, disableReason);
            }
            else
            {
                _cardTipPanel.Show(_zoomedCard.Card.TipTags, "");
            }   
        }
    }
}
