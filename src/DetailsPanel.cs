/*
 * Shows a pooled detail panel with a title row, body text and an optional row of cards. It places
 * itself beside a target rect or a screen point and then sizes and clamps itself once layout has
 * run. Callers set ForceSide and MaxWidth, position the panel (which picks a side and sets
 * pivots), then fill it through SetDetails, SetItem, SetAbility or SetCards. Show and SetItem
 * start AdjustSize. It waits a frame for layout, picks a width, waits again, pushes the container
 * inside the vertical margins and only then raises alpha to 1. The side chosen while positioning
 * is stored in _rightSide and read by AdjustSize, so positioning has to happen before AdjustSize
 * resumes.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using DG.Tweening;
using TMPro;
using UnityEngine.UI;


namespace Derelicts
{
    public class DetailsPanel : MonoBehaviour, IPoolable
    {
        public RectTransform container;
        public RectTransform panelLayout;
        public TextMeshProUGUI title;
        public TextMeshProUGUI details;
        public HandPanel handPanel;
        public float margin;

        /// <summary>
        /// Details text longer than this many characters takes the big-text path in AdjustSize.
        /// That path swaps MaxWidth for BigTextWidth and prefixes a smaller size tag.
        /// </summary>
        private const int BigTextLength = 1000;
        private const float BigTextWidth = 1024f;

        /// <summary>
        /// None lets positioning choose the side from where the target sits on screen. Left and
        /// Right override that choice.
        /// </summary>
        public enum PanelSide
        {
            None,
            Left,
            Right
        }

        private CanvasGroup _canvasGroup;
        private Tweener _fader;
        /// <summary>
        /// True when the container extends to the right of the anchor point. AdjustSize only clamps
        /// horizontally when this is false.
        /// </summary>
        private bool _rightSide;
        /// <summary>
        /// Captured once in Awake so SetCards can restore the padding after overwriting it with 14
        /// for the card row.
        /// </summary>
        private int _originalBottomMargin;

        public InventoryItem Item { get; private set; }
        public HandPanel HandPanel { get { return handPanel; } }
        /// <summary>
        /// Null whenever the hand panel currently holds no hand.
        /// </summary>
        public List<Card> Cards { get { return handPanel.Hand == null ? null : handPanel.Hand.Cards; } }
        public bool IsVisible { get; private set; }
        public bool DontSetAsLastSibling { get; set; }
        public float FixedWidth { get; set; }
        public float MaxWidth { get; set; }
        public bool KeepOnScreen { get; set; }
        public bool KeepOnScreenVertical { get; set; }
        public PanelSide ForceSide { get; set; }

        /// <summary>
        /// The panel starts transparent and stays so until AdjustSize finishes. Recycle resets only
        /// IsVisible and DontSetAsLastSibling, so FixedWidth, MaxWidth, ForceSide and the
        /// keep-on-screen flags carry over from the previous user.
        /// </summary>
        private void Awake()
        {
            _canvasGroup = GetComponent<CanvasGroup>();
            _canvasGroup.alpha = 0f;
            KeepOnScreen = true;

            _originalBottomMargin = panelLayout.GetComponent<VerticalLayoutGroup>().padding.bottom;
        }

        public void Recycle()
        {
            IsVisible = false;
            DontSetAsLastSibling = false;
        }

        /// <summary>
        /// Uses Unity's corner order (0 bottom-left, 1 top-left, 2 top-right, 3 bottom-right) and
        /// takes the target's centre to decide the side. The panel is then anchored at the middle
        /// of the target's left or right edge. Example: on a 1920-wide screen, a target centred at
        /// x=1500 puts the panel on its left edge, opening leftwards.
        /// </summary>
        public void MoveToRectTransform(RectTransform target)
        {
            var corners = new Vector3[4];
            target.GetWorldCorners(corners);
            var cursorPosition = (corners[0] + corners[2]) / 2;

            var myCanvas = transform.root.GetComponent<Canvas>();
            var targetCanvas = target.transform.root.GetComponent<Canvas>();
            var cursorScreenPosition = UIHelpers.PointToScreenPoint(cursorPosition, targetCanvas);
            Vector2 screenPosition;
            RectTransform rt = (RectTransform)transform;
            // Camera canvas: the edge point goes to screen pixels through the panel canvas's
            // camera, then is scaled to the scaled resolution. Example: screen x 960 of 1920 with
            // resolution.x 1280 gives 640.
            if (myCanvas.renderMode == RenderMode.ScreenSpaceCamera)
            {
                // && binds tighter than ||, so this reads as forced Left, or no forced side and
                // the target in the right half. A forced Right always falls to the else branch.
                if (ForceSide == PanelSide.Left || ForceSide == PanelSide.None && cursorScreenPosition.x > Screen.width / 2f)
                {
                    screenPosition = myCanvas.worldCamera.WorldToScreenPoint((corners[0] + corners[1]) / 2);
                    SetRightSide(false);
                }
                else
                {
                    screenPosition = myCanvas.worldCamera.WorldToScreenPoint((corners[2] + corners[3]) / 2);
                    SetRightSide(true);
                }
                
                var resolution = UIHelpers.ScaledResolution();
                rt.anchoredPosition = new Vector2(
                    screenPosition.x / Screen.width * resolution.x,
                    screenPosition.y / Screen.height * resolution.y);
            }
            else
            {
                // Overlay canvas: the edge point is converted through the target's canvas, then
                // into the parent's local space with no camera.
                if (ForceSide == PanelSide.Left || ForceSide == PanelSide.None && cursorScreenPosition.x > Screen.width / 2f)
                {
                    cursorScreenPosition = UIHelpers.PointToScreenPoint((corners[0] + corners[1]) / 2, targetCanvas);
                    SetRightSide(false);
                }
                else
                {
                    cursorScreenPosition = UIHelpers.PointToScreenPoint((corners[2] + corners[3]) / 2, targetCanvas);
                    SetRightSide(true);
                }

                RectTransformUtility.ScreenPointToLocalPointInRectangle((RectTransform)rt.parent, cursorScreenPosition, null, out screenPosition);
                rt.anchoredPosition = screenPosition;
            }
        }

        /// <summary>
        /// A point in the left half of the screen opens the panel to the right, unless ForceSide
        /// overrides it through SetSide.
        /// </summary>
        public void MoveToScreenPoint(Vector2 screenPoint, Canvas canvas)
        {
            RectTransform rt = (RectTransform)transform;
            SetSide(screenPoint.x < Screen.width / 2f);
            if (canvas.renderMode == RenderMode.ScreenSpaceCamera)
            {
                var resolution = UIHelpers.ScaledResolution();
                rt.anchoredPosition = new Vector2(
                    screenPoint.x / Screen.width * resolution.x,
                    screenPoint.y / Screen.height * resolution.y);
            }
            else
            {
                Vector2 localPoint;
                RectTransformUtility.ScreenPointToLocalPointInRectangle(rt, screenPoint, null, out localPoint);
                rt.anchoredPosition = localPoint;
            }
        }

        private void SetSide(bool right)
        {
            if (ForceSide != PanelSide.None)
            {
                SetRightSide(ForceSide == PanelSide.Right);
                return;
            }
            
            SetRightSide(right);
        }

        /// <summary>
        /// Child 0 is treated as the connector arrow. Right side: pivot at left-middle so the
        /// container grows rightwards, offset 20 units from the anchor. Left side mirrors this. The
        /// `as` cast leaves the arrow untouched when child 0 is not a RectTransform.
        /// </summary>
        public void SetRightSide(bool right)
        {
            _rightSide = right;
            var arrow = transform.GetChild(0) as RectTransform;
            if (right)
            {
                var pivot = new Vector2(0f, 0.5f);
                if (arrow != null)
                {
                    arrow.pivot = pivot;
                    arrow.anchoredPosition = new Vector3(-1f, 0f, 0f);
                }
                container.pivot = pivot;
                container.anchoredPosition = new Vector3(20f, 0f, 0f);
                container.GetComponent<VerticalLayoutGroup>().childAlignment = TextAnchor.UpperLeft;
            }
            else
            {
                var pivot = new Vector2(1f, 0.5f);
                if (arrow != null)
                {
                    arrow.pivot = pivot;
                    arrow.anchoredPosition = new Vector3(1f, 0f, 0f);
                }
                container.pivot = pivot;
                container.anchoredPosition = new Vector3(-20f, 0f, 0f);
                container.GetComponent<VerticalLayoutGroup>().childAlignment = TextAnchor.UpperRight;
            }
        }

        /// <summary>
        /// Toggles the same child 0 that SetRightSide treats as the arrow.
        /// </summary>
        public void ShowConnector(bool show)
        {
            transform.GetChild(0).gameObject.SetActive(show);
        }

        /// <summary>
        /// Always clears the card row. If the panel is already visible, AdjustSize is not rerun, so
        /// the size measured for earlier content stays.
        /// </summary>
        public void SetDetails(string titleText, string detailsText)
        {
            SetTitle(titleText);
            details.text = detailsText;
            SetCards(null);

            if (!IsVisible)
            {
                Show();
            }
        }

        /// <summary>
        /// An empty or null title hides the whole title row (the text's parent) instead of leaving
        /// a blank line.
        /// </summary>
        public void SetTitle(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                title.transform.parent.gameObject.SetActive(false);
            }
            else
            {
                title.transform.parent.gameObject.SetActive(true);
                title.text = text;
            }
        }

        /// <summary>
        /// Cards are built only when the item has a CardsProperty listing at least one card. If the
        /// panel is already visible, alpha drops to 0 and AdjustSize reruns, so the panel reappears
        /// only once it has been measured for the new item.
        /// </summary>
        public void SetItem(InventoryItem item)
        {
            Item = item;

            SetTitle(item.LocalizedName.ToUpper());
            details.text = UIHelpers.GetItemDetailsText(item);
            var cardsProp = item.GetProperty<CardsProperty>();
            if (cardsProp != null && cardsProp.Cards.Count > 0)
            {
                var cards = item.CreateCards();
                SetCards(cards);
            }
            else
            {
                SetCards(null);
            }

            if (IsVisible)
            {
                _canvasGroup.alpha = 0f;
                StartCoroutine(AdjustSize());
            }
            else
            {
                Show();
            }
        }

        /// <summary>
        /// Neither shows the panel nor reruns AdjustSize, so the caller has to do that.
        /// Descriptions are expanded here with the rank, so SetCards gets expandDescription false
        /// and keeps them.
        /// </summary>
        public void SetAbility(CharacterAbility ability, int rank, int enabledCards, bool showingNextRank, Stats skillStats)
        {
            SetTitle(ability.LocalizedName);
            details.text = UIHelpers.GetAbilityDetailsText(ability, rank, showingNextRank, false);

            if (string.IsNullOrEmpty(ability.CardId))
            {
                SetCards(null);
            }
            else
            {
                var cards = new List<Card>();
                // Rank is floored at 1 for the lookup, so rank 0 previews the rank-1 card count.
                var cardCount = ability.GetValue("Cards", Mathf.Max(rank, 1));
                for (int i = 0; i < cardCount; ++i)
                {
                    var card = Card.CreateInstance(ability.CardId);
                    card.Source = ability;
                    card.Description = CharacterAbility.GetTextForRank(card.LocalizedDescription, rank);
                    card.Description = ability.ExpandValues(card.Description, rank, true, skillStats, card.Type);
                    card.ExpandAbilityStats(rank);
                    // Cards past the enabled count are shown disabled. Example: 3 cards with
                    // enabledCards 1 leaves cards 1 and 2 disabled.
                    if (i >= enabledCards)
                    {
                        card.Disable("");
                    }
                    cards.Add(card);
                }

                SetCards(cards, false);
            }
        }

        /// <summary>
        /// A non-empty list needs CrewUI.Instance with a current character; its Stats expand the
        /// descriptions. The layout element gets the hand's preferred width and panelHeight + 14,
        /// and bottom padding becomes 14. Null or empty hides the hand, zeroes its height and
        /// restores the padding captured in Awake.
        /// </summary>
        public void SetCards(List<Card> cards, bool expandDescription = true)
        {
            if (cards != null && cards.Count > 0)
            {
                handPanel.Initialize(false);

                var hand = new Hand();

                var skillStats = CrewUI.Instance.GetCurrentCharacter().Stats;

                var currentUnit = CrewUI.Instance.GetCurrentCharacter().GetCombatUnit();
                LuaCombat.UpdateCurrentUnit(currentUnit);

                foreach (var card in cards)
                {
                    if (expandDescription)
                    {
                        card.Description = card.ExpandValues(card.LocalizedDescription, skillStats, true);
                    }
                    hand.AddCard(card);
                }
                handPanel.ShowHand(hand);
                handPanel.enabled = true;

                var layout = handPanel.GetComponent<LayoutElement>();
                layout.preferredWidth = handPanel.GetPreferredWidth();
                layout.preferredHeight = handPanel.panelHeight + 14f;
                panelLayout.GetComponent<VerticalLayoutGroup>().padding.bottom = 14;
            }
            else
            {
                handPanel.ShowHand(null);
                handPanel.enabled = false;

                handPanel.GetComponent<LayoutElement>().preferredHeight = 0f;
                panelLayout.GetComponent<VerticalLayoutGroup>().padding.bottom = _originalBottomMargin;
            }
        }

        /// <summary>
        /// Does nothing if already visible. The GameObject is activated before StartCoroutine
        /// because Unity cannot start coroutines on an inactive object. Alpha stays 0 until
        /// AdjustSize completes.
        /// </summary>
        public void Show()
        {
            if (IsVisible)
            {
                return;
            }

            if (_fader != null)
            {
                _fader.Kill();
            }

            _canvasGroup.alpha = 0f;
            gameObject.SetActive(true);
            IsVisible = true;

            StartCoroutine(AdjustSize());
        }

        /// <summary>
        /// Deactivating the GameObject hides the panel at once and stops a running AdjustSize. The
        /// tween is kept in _fader so Show and AdjustSize can kill it before it overrides the alpha
        /// they set.
        /// </summary>
        public void Hide()
        {
            if (_fader != null)
            {
                _fader.Kill();
            }
            _fader = _canvasGroup.DOFade(0f, 0.1f);

            IsVisible = false;

            gameObject.SetActive(false);
        }

        /// <summary>
        /// The first yield lets the layout system rebuild, so the preferred widths below reflect
        /// the newly set text and cards.
        /// </summary>
        private IEnumerator AdjustSize()
        {
            yield return null;

            bool bigText = false;
            float newFontSize = 0;
            float maxWidth = MaxWidth;

            // Example: 1200 characters sets the width cap to 1024 whatever MaxWidth is, and the
            // size tag to -1 (-3 if the width is later squeezed).
            if (details.text.Length > BigTextLength)
            {
                bigText = true;
                newFontSize = -1;
                maxWidth = BigTextWidth;
            }

            float width;
            // A positive FixedWidth skips measuring and the horizontal keep-on-screen clamp
            // entirely.
            if (FixedWidth > 0f)
            {
                width = FixedWidth;
            }
            else
            {
                float titleWidth = LayoutUtility.GetPreferredWidth(title.transform as RectTransform);
                float detailsWidth = LayoutUtility.GetPreferredWidth(details.transform as RectTransform);
                float cardsWidth = handPanel.enabled ? handPanel.GetPreferredWidth() : 0f;
                if (handPanel.enabled)
                {
                    handPanel.LayoutCards(false);
                }

                // Widest of title, details and cards plus 40 of padding, capped only when maxWidth
                // is positive. Example: 200, 350 and 0 give 390; MaxWidth 300 makes it 300.
                var x = Mathf.Max(titleWidth, detailsWidth, cardsWidth) + 40f;
                width = maxWidth > 0f ? Mathf.Min(x, maxWidth) : x;

                // Only left-side panels are clamped. rt.anchoredPosition.x is treated as the room
                // available to the left. Example: anchor x 300, container x -20, margin 10, width
                // 390: 390+20+10 > 300, so width becomes 300-20-10 = 270.
                if (KeepOnScreen && !_rightSide)
                {
                    RectTransform rt = (RectTransform)transform;
                    if (width - container.anchoredPosition.x + margin > rt.anchoredPosition.x)
                    {
                        width = rt.anchoredPosition.x + container.anchoredPosition.x - margin;
                        if (bigText)
                        {
                            newFontSize -= 2f;
                        }
                    }
                }
            }

            container.sizeDelta = new Vector2(width, container.sizeDelta.y);
            if (bigText)
            {
                // The size tag is left unclosed, so it applies to the whole body text.
                string newText = string.Format("<size={0}>{1}", newFontSize, details.text);
                details.text = newText;
            }

            // The second yield lets the new width relayout before the corners are read.
            yield return null;

            if (handPanel.enabled)
            {
                handPanel.LayoutCards(false);
            }

            if (KeepOnScreen || KeepOnScreenVertical)
            {
                var corners = new Vector3[4];
                container.GetWorldCorners(corners);

                Vector3 topLeft;
                Vector3 bottomLeft;

                // Overlay canvas: corners are mapped into canvas space, then y is rescaled from
                // reference units to screen pixels so both branches compare in pixels.
                var canvas = container.transform.root.GetComponent<Canvas>();
                if (canvas.renderMode == RenderMode.ScreenSpaceCamera)
                {
                    topLeft = canvas.worldCamera.WorldToScreenPoint(corners[1]);
                    bottomLeft = canvas.worldCamera.WorldToScreenPoint(corners[0]);
                }
                else
                {
                    var canvasRt = (RectTransform)canvas.transform;
                    topLeft = (Vector3)UIHelpers.TransformPointToRectTransform(corners[1], canvasRt);
                    bottomLeft = (Vector3)UIHelpers.TransformPointToRectTransform(corners[0], canvasRt);
                    topLeft.y = topLeft.y / UIManager.ReferenceResolution.y * Screen.height;
                    bottomLeft.y = bottomLeft.y / UIManager.ReferenceResolution.y * Screen.height;
                }

                // A new RectOffset is all zeros, so during active combat only the hand adjustment
                // below affects the top guard.
                var margins = new RectOffset();
                if ((CombatManager.Instance == null) || (CombatManager.Instance.IsCombatActive == false))
                {
                    if (UIManager.HasInstance)
                    {
                        margins = UIManager.Instance.GetMargins();
                    }
                    else if (BaseUIManager.HasInstance)
                    {
                        margins = BaseUIManager.Instance.GetMargins();
                    }
                }

                if (HandPanel.IsActive && HandPanel.CardPanels.Count > 0)
                {
                    // If a zoomed card is taller than the container, the top margin grows by the
                    // excess plus 30, rounded up. Example: zoomed 300 and container 200 add 130.
                    var handHeightLoss = HandPanel.CardPanels[0].GetZoomedSize().y - container.sizeDelta.y + 18f + 12f;
                    if (handHeightLoss > 0)
                    {
                        margins.top += Mathf.CeilToInt(handHeightLoss);
                    }
                }

                // Margins are in reference units and converted to pixels. Example: reference
                // height 1080, screen 2160, top margin 50 gives guardTop 2160 - 100 = 2060.
                var guardTop = Screen.height - margins.top / UIManager.ReferenceResolution.y * Screen.height;
                var guardBottom = margins.bottom / UIManager.ReferenceResolution.y * Screen.height;
                // The overshoot is converted back to reference units and applied relative to
                // panelLayout's y. When both edges overflow, the bottom adjustment runs last and
                // wins.
                if (topLeft.y > guardTop)
                {
                    var normalizedDistance = ((topLeft.y - guardTop) / Screen.height) * UIManager.ReferenceResolution.y;
                    container.anchoredPosition = new Vector2(container.anchoredPosition.x, panelLayout.anchoredPosition.y - normalizedDistance);
                }
                if (bottomLeft.y < guardBottom)
                {
                    var normalizedDistance = ((guardBottom - bottomLeft.y) / Screen.height) * UIManager.ReferenceResolution.y;
                    container.anchoredPosition = new Vector2(container.anchoredPosition.x, panelLayout.anchoredPosition.y + normalizedDistance);
                }

                if (handPanel.enabled)
                {
                    handPanel.LayoutCards(false);
                }
            }

            // Kills any Hide fade still running so it cannot pull alpha back down after it is set
            // to 1.
            if (_fader != null)
            {
                _fader.Kill();
            }
            _canvasGroup.alpha = 1f;

            if (!DontSetAsLastSibling)
            {
                transform.SetAsLastSibling();
            }
        }
    }
}
