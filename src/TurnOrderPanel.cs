/*
 * Builds and drives a combat bar: a row of unit portraits in turn order, a round indicator that
 * separates this round's units from next round's, turn buttons, an ECA button and a hand panel of
 * cards. Awake creates and parents the child prefabs. OnEnable hooks turn start and end events and
 * the hand panel's change and layout callbacks. Layout sorts the portraits, tweens everything into
 * place and records hit rects in _elementRects. Update reads those rects by position to raise the
 * portrait under the cursor. Layout must run again after any change to the portrait list or to
 * CombatManager's turn order.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using DG.Tweening;
using TMPro;

namespace Derelicts
{
    /// <summary>
    /// Panel that holds the tiny unit portraits that indicate the turn order
    /// </summary>
    public class TurnOrderPanel : MonoBehaviour 
    {
        // Prefabs

        public GameObject elementPrefab;
        public GameObject handPanelPrefab;
        public GameObject roundIndicatorPrefab;
        public GameObject turnButtonsPrefab;
        public GameObject ECAButtonPrefab;

        // Layout

        public Vector2 normalPortraitSize;
        /// <summary>
        /// Width of the current unit's portrait; Layout reserves it for the first slot and again
        /// for the gap left of the row. Awake divides normalPortraitSize by it to get the shrink
        /// scale for waiting portraits.
        /// </summary>
        public Vector2 expandedPortraitSize;
        /// <summary>
        /// Fractions of the panel width, not pixels; Layout multiplies both by the panel width to
        /// clamp the portrait area.
        /// </summary>
        public float minPortraitAreaWidth;
        public float maxPortraitAreaWidth;
        public float bigSpacing;
        public float mediumSpacing;
        public float smallSpacing;
        public float cardHeight;

        // Events

        public Action<TurnOrderElement, bool> OnElementHover;

        // References

        RectTransform _rt;
        CanvasGroup _canvas;
        HandPanel _handPanel;
        RectTransform _handPanelRT;
        RectTransform _turnButtonsRT;
        RectTransform _ecaButtonRT;
        Button _drawCardButton, _endTurnButton, _ecaButton;
        GameObject _actionsLeftIcon;
        TextMeshProUGUI _actionsLeftText;
        /// <summary>
        /// Set once SetActionsLeft has shown a count; it lets a count of 1 stay visible. Cleared at
        /// each turn start and end.
        /// </summary>
        bool _showActionsLeft;
        RectTransform _roundIndicator;
        List<TurnOrderElement> _elements;
        /// <summary>
        /// Hit rects in reference-resolution coordinates, rebuilt by Layout. Update pairs
        /// _elementRects[i] with _elements[i] by position.
        /// </summary>
        List<Rect> _elementRects;
        /// <summary>
        /// Index of the raised portrait, or -1 for none; Layout resets it to -1.
        /// </summary>
        int _focusedIndex;
        /// <summary>
        /// Per-axis ratio of normal to expanded size, e.g. 60x60 over 90x90 gives about 0.667.
        /// Inactive portraits use this scale and the active one uses Vector3.one.
        /// </summary>
        Vector3 _normalPortraitScale;

        void Awake()
        {
            _rt = transform as RectTransform;
            _elements = new List<TurnOrderElement>();
            _elementRects = new List<Rect>();
            _canvas = GetComponent<CanvasGroup>();

            // Handpanel

            _handPanel = Instantiate(handPanelPrefab).GetComponent<HandPanel>();
            _handPanel.panelHeight = cardHeight;
            _handPanel.IsActive = true;
            _handPanel.alignment = HandPanel.Alignment.Right;
            _handPanelRT = _handPanel.transform as RectTransform;
            _handPanelRT.SetParent(transform, false);
            // Height follows cardHeight; the width stays 0 here and is set later by Layout's
            // Resize call.
            _handPanelRT.sizeDelta = new Vector2(0f, cardHeight);
            _handPanel.ShowHiddenCards = true;
            _handPanel.Initialize(true);

            // Turn buttons

            _turnButtonsRT = Instantiate(turnButtonsPrefab).transform as RectTransform;
            _turnButtonsRT.SetParent(transform, false);
            // Kept hidden until Layout first runs with at least one portrait.
            _turnButtonsRT.gameObject.SetActive(false);
            _drawCardButton = _turnButtonsRT.Find("ButtonContainer/DrawCardButton").GetComponent<Button>();
            _endTurnButton = _turnButtonsRT.Find("EndTurnButton").GetComponent<Button>();

            // ECA button

            _ecaButtonRT = Instantiate(ECAButtonPrefab).GetComponent<RectTransform>();
            _ecaButtonRT.SetParent(transform, false);
            _ecaButton = _ecaButtonRT.GetComponent<Button>();

            // Horizontal position

            _handPanelRT.anchoredPosition = new Vector2(_ecaButtonRT.sizeDelta.x + mediumSpacing, 0f);
            // The hand panel starts just right of the ECA button. The button starts at the
            // horizontal middle of the panel at half the card height, and the hand panel callbacks
            // later move it along x.
            Vector2 size = UIHelpers.GetRectTransformSize(_rt);
            _ecaButtonRT.anchoredPosition = new Vector2(size.x / 2f, _handPanel.panelHeight / 2f);

            // Actions left icon

            // The turn buttons were hidden above, so the search has to include inactive objects.
            _actionsLeftIcon = _turnButtonsRT.Find("ActionsLeftIcon").gameObject;
            _actionsLeftText = _actionsLeftIcon.transform.GetComponentInChildren<TextMeshProUGUI>(true);

            // Round indicator

            _roundIndicator = Instantiate(roundIndicatorPrefab).transform as RectTransform;
            _roundIndicator.SetParent(transform, false);
            _roundIndicator.gameObject.SetActive(false);

            // Scales

            _normalPortraitScale = new Vector3(normalPortraitSize.x / expandedPortraitSize.x, normalPortraitSize.y / expandedPortraitSize.y, 1f);
        }

        /// <summary>
        /// Subscriptions mirror OnDisable exactly; _handPanel already exists because Awake runs
        /// first.
        /// </summary>
        void OnEnable()
        {
            Events.OnTurnStarted += StartUnitTurn;
            Events.OnTurnEnded += EndUnitTurn;
            _handPanel.OnHandChanged += OnHandPanelChanged;
            _handPanel.OnLayoutChanged += OnHandPanelLayout;
        }

        void OnDisable()
        {
            _handPanel.OnHandChanged -= OnHandPanelChanged;
            _handPanel.OnLayoutChanged -= OnHandPanelLayout;
            Events.OnTurnStarted -= StartUnitTurn;
            Events.OnTurnEnded -= EndUnitTurn;
        }

        public HandPanel HandPanel { get { return _handPanel; } }

        public Button DrawCardButton { get { return _drawCardButton; } }

        public Button EndTurnButton { get { return _endTurnButton; } }

        public Button ECAButton { get { return _ecaButton; } }

        public RectTransform TurnButtons { get { return _turnButtonsRT; } }

        /// <summary>
        /// Set by Layout to the turn buttons' target position; OnHandPanelChanged aligns the ECA
        /// button's x to it.
        /// </summary>
        public Vector2 DeckPosition { get; set; }

        /// <summary>
        /// Left edge of the portrait row, i.e. where the current unit's portrait is placed.
        /// </summary>
        public Vector2 PortraitPosition { get; private set; }

        void Start()
        {
            // Zoom stays off until Show(true) or the delayed call in StartUnitTurn turns it on.
            _handPanel.DisableZoom();
        }
        
        /// <summary>
        /// Immediately show or hide the panel
        /// </summary>
        public void Show(bool show)
        {
            // Only the alpha changes; the CanvasGroup's interactable and raycast settings are left
            // as they are.
            _canvas.alpha = show? 1 : 0;

            if (show)
            {
                _handPanel.EnableZoom();
            }
            else
            {
                _handPanel.DisableZoom();
            }
        }

        /// <summary>
        /// Appends to any existing portraits rather than replacing them, so call Clear first for a
        /// fresh list.
        /// </summary>
        public void SetUnits(List<CombatUnit> units)
        {
            foreach (CombatUnit unit in units)
            {
                // Create turn order element
                TurnOrderElement element = CreateElement(unit);

                // Add to list
                _elements.Add(element);
            }

            _roundIndicator.gameObject.SetActive(true);

            Layout();
        }

        public void AddUnit(CombatUnit unit)
        {
            // Create turn order element
            TurnOrderElement element = CreateElement(unit);

            // Add to list
            _elements.Add(element);

            Layout();
        }

        public void RemoveUnit(CombatUnit unit)
        {
            // Only the first element whose Unit matches is removed; an unknown unit changes
            // nothing and skips the relayout.
            int i = _elements.FindIndex(e => e.Unit == unit);
            if (i != -1)
            {
                // Destroy element
                Destroy(_elements[i].gameObject);

                // Remove from list
                _elements.RemoveAt(i);

                // Rebuild
                Layout();
            }
        }

        /// <summary>
        /// Destroys portraits and forgets their hit rects but leaves the turn buttons and round
        /// indicator as they are and does not relayout.
        /// </summary>
        public void Clear()
        {
            // Destroy all elements
            foreach (TurnOrderElement element in _elements)
            {
                Destroy(element.gameObject);
            }

            // Empty list
            _elements.Clear();
            _elementRects.Clear();
        }

        public void EnableECAButton(bool enable, string disableReason = null)
        {
            // Returns quietly if the button no longer exists.
            if (_ecaButtonRT == null) return;

            // Determine text
            string text = string.Format(Localize.GetText("Combat/ECATooltipFormat"), GameManager.Config.ECAEnergyCost);

            _ecaButtonRT.GetComponent<Button>().interactable = enable;
            if (enable)
            {
                _ecaButtonRT.GetComponent<Image>().color = Color.white;
            }
            else
            {
                // Disabled buttons stay visible at 75% opacity, and the reason is placed above the
                // cost text.
                _ecaButtonRT.GetComponent<Image>().color = new Color(1f, 1f, 1f, 0.75f);
                text = $"{disableReason.Colorize("a94976")}\n\n{text}";
            }

            _ecaButtonRT.GetComponent<DetailsTooltip>().SetText(text);
        }
        
        /// <summary>
        /// Create and add a single unit to the end of the list
        /// </summary>
        TurnOrderElement CreateElement(CombatUnit unit)
        {
            // Parented without keeping world position so the prefab's local layout applies; Layout
            // moves it into place afterwards.
            TurnOrderElement element = Instantiate(elementPrefab).GetComponent<TurnOrderElement>();
            element.transform.SetParent(transform, false);
            element.transform.SetAsLastSibling();

            // Set portrait and text
            element.Unit = unit;
            element.Portrait = unit.Portrait;
            // Player units that are not summoned and whose character text was written in a
            // different language than the current one get the whole character via SetCharacter;
            // every other unit just shows its name.
            if (unit.Team == CombatTeam.Player && unit.Summoner == null && unit.Character.OriginalLanguageCode != Localize.CurrentLanguageCode)
            {
                element.SetCharacter(unit.Character);
            }
            else
            {
                element.UnitName = unit.Name;
            }
            // New portraits start inactive and at the small scale with no tween, like any unit
            // whose turn has not begun.
            element.SetActive(false);
            element.SetScale(_normalPortraitScale, false);

            // Add callbacks
            element.GetComponent<Button>().onClick.AddListener(() =>
            {
                // The lambda captures this element, so each button reports its own portrait.
                OnElementClicked(element);
            });
            element.OnElementPointer += OnElementPointer;

            return element;
        }

        #region Events

        /// <summary>
        /// Called at start of the round, changes what each element represents
        /// </summary>
        public void StartRound(int roundNumber, List<CombatUnit> units)
        {
            // Reset flags for all units
            for (int i = 0; i < units.Count; i++)
            {
                // Clearing the flag makes Layout pass true as Move's third argument the next time
                // this unit is placed in the next-round section.
                GetUnitElement(units[i]).WasMovedToNextRound = false;
            }

            Layout();
        }

        /// <summary>
        /// End of a round
        /// </summary>
        public void EndRound()
        {
            Layout();
        }

        /// <summary>
        /// At the start of a unit turn
        /// </summary>
        public void StartUnitTurn(CombatUnit unit)
        {
            // Activates the portrait and grows it to full scale with a tween; Layout then gives it
            // the expanded first slot.
            TurnOrderElement element = GetUnitElement(unit);

            // Set unit to active
            element.SetActive(true);
            element.SetScale(Vector3.one, true);

            // Show or hide hand
            if (unit.Controller is PlayerUnitController)
            {
                _handPanel.Show(true);
                _ecaButton.gameObject.SetActive(true);
            }
            else
            {
                // Enemy hands appear only when CombatUIManager allows enemy cards to be seen; the
                // ECA button is hidden on enemy turns.
                _handPanel.Show(CombatUIManager.Instance.AreEnemyCardsVisible);
                _ecaButton.gameObject.SetActive(false);
            }

            // Show the hand
            _handPanel.Hand = unit.Hand;

            Layout();

            // Reset so a count of 1 stays hidden until a count of 2 or more is shown this turn.
            // Zoom comes back after a one-second delay.
            _showActionsLeft = false;

            // Enable hand panel zoom after a short delay
            DOVirtual.DelayedCall(1f, _handPanel.EnableZoom);
        }

        /// <summary>
        /// At the end of a unit turn
        /// </summary>
        public void EndUnitTurn(CombatUnit unit)
        {
            // Returns early when no portrait belongs to the unit.
            if (GetUnitElement(unit) == null)
                return;

            // Deactivate unit
            TurnOrderElement element = GetUnitElement(unit);
            element.SetActive(false);
            element.SetScale(_normalPortraitScale, true);

            // Zoom stays off between turns until the next StartUnitTurn schedules it again.
            _handPanel.DisableZoom();

            _showActionsLeft = false;
        }

        /// <summary>
        /// Update cards left to be played
        /// </summary>
        public void SetActionsLeft(int actions)
        {
            string tooltipText;

            // A count of 0 or less always hides the icon.
            if (actions <= 0)
            {
                _actionsLeftIcon.SetActive(false);
                return;
            }

            // A count of 1 is hidden unless a higher count was shown earlier this turn. Example:
            // 3, 2, 1 shows all three values, but a first call with 1 shows nothing.
            if (actions <= 1 && !_showActionsLeft)
            {
                _actionsLeftIcon.SetActive(false);
                return;
            }

            _showActionsLeft = true;
            _actionsLeftIcon.SetActive(true);
            _actionsLeftText.text = actions.ToString();
            tooltipText = $"{Localize.GetText("Stat/CardsToPlay", Localize.TextTable.Stats)}: {actions}";
            _actionsLeftIcon.GetComponent<DetailsTooltip>().SetText(tooltipText);
        }
        
        #endregion

        #region Widget methods

        public TurnOrderElement GetUnitElement(CombatUnit unit)
        {
            return _elements.Find(e => e.Unit == unit);
        }

        void OnElementClicked(TurnOrderElement element)
        {
            // Character info toggles only when no target selector is open and no card is being
            // played.
            if (CombatUIManager.Instance.ActiveSelector == null && CombatManager.Instance.GetCurrentCard() == null)
            {
                CombatUIManager.Instance.ToggleCharacterInfo(element.Unit);
            }
        }

        void OnElementPointer(TurnOrderElement element, bool hovering)
        {
            OnElementHover.SafeInvoke(element, hovering);
        }

        void Update()
        {
            Vector2 screenScale = UIManager.ReferenceResolution;
            // Converts pixel coordinates to reference resolution; e.g. mouse x 1920 on a 3840-wide
            // screen with a 1920 reference width gives 960.
            Vector2 mousePosInCanvas = new Vector2(Input.mousePosition.x / Screen.width * screenScale.x, Input.mousePosition.y / Screen.height * screenScale.y);

            // Find which element (if any) the mouse cursor is currently hovering
            int hoveringIndex = -1;
            for (int i = 0; i < _elements.Count; ++i)
            {
                // Portraits that are still animating are skipped, as are indices without a rect.
                // The first matching rect wins.
                if (!_elements[i].IsAnimating && i < _elementRects.Count)
                {
                    if (_elementRects[i].Contains(mousePosInCanvas))
                    {
                        hoveringIndex = i;
                        break;
                    }
                }
            }

            // See if the focused index has changed
            if (hoveringIndex != _focusedIndex)
            {
                // Revert old index
                if (_focusedIndex >= 0 && _focusedIndex < _elements.Count)
                {
                    // Earlier portraits get higher sibling indices, so they draw over later ones
                    // as in Layout, while the old focused portrait tweens back to y 0.
                    for (int i = 0; i < _elements.Count; ++i)
                    {
                        _elements[i].transform.SetSiblingIndex(_elements.Count + 1 - i);
                        ((RectTransform)_elements[_focusedIndex].transform).DOAnchorPosY(0f, 0.1f);
                    }
                }

                _focusedIndex = hoveringIndex;

                // Show new index
                if (_focusedIndex >= 0 && _focusedIndex < _elements.Count)
                {
                    // The hovered portrait is drawn last, on top, and lifted 10 units.
                    _elements[_focusedIndex].transform.SetAsLastSibling();
                    ((RectTransform)_elements[_focusedIndex].transform).DOAnchorPosY(10f, 0.1f);
                }
            }
        }
        /// <summary>
        /// Update element layout
        /// </summary>
        public void Layout()
        {
            // Rects are cleared first so Update finds no stale targets, even when there are no
            // portraits to lay out.
            _elementRects.Clear();
            if (_elements.Count == 0)
            {
                return;
            }

            // Show turn buttons
            _turnButtonsRT.gameObject.SetActive(true);

            // Clear focused index
            _focusedIndex = -1;

            // Allocate width

            Vector2 panelSize = UIHelpers.GetRectTransformSize(_rt);

            // Available width
            //      2 element + bigSpacing +
            //      (n - 1) * (normal + space) + space + airdrop
            //= 
            //      2*expand + small + big +
            //      (n - 1)*normal + (n - 2)*small + small + airdrop
            float requiredWidth = 2f * expandedPortraitSize.x + smallSpacing + bigSpacing;
            // Example with 4 portraits, expanded width 100, normal width 60, small spacing 5, big
            // spacing 20 and a round indicator 40 wide: 225 + (180 + 10 + 50) = 465. This is then
            // clamped between panel width times the min and max fractions.
            float remainingWidth = (_elements.Count - 1) * normalPortraitSize.x;
            remainingWidth += Mathf.Max(_elements.Count - 2, 0) * smallSpacing;
            remainingWidth += _roundIndicator.sizeDelta.x + 2f * smallSpacing;
            requiredWidth += remainingWidth;

            // Constrain width
            requiredWidth = Mathf.Clamp(requiredWidth, panelSize.x * minPortraitAreaWidth, panelSize.x * maxPortraitAreaWidth);

            // Space between element
            remainingWidth = requiredWidth - (_roundIndicator.sizeDelta.x + 2f * smallSpacing) - 2f * expandedPortraitSize.x - bigSpacing - smallSpacing;
            // After the clamp, the width left for the row beyond the first slot: 465 - 50 - 200 -
            // 20 - 5 = 190. With two or fewer portraits the spacing stays 0.
            float elementSpacing = 0f;
            if (_elements.Count > 2)
            {
                float maxSpacing = (normalPortraitSize.x + smallSpacing);
                // Spacing is bounded between mediumSpacing and one portrait plus small spacing; in
                // the example (190 - 60) / 3 ≈ 43.3, which lies within 10..65 when mediumSpacing
                // is 10.
                elementSpacing = Mathf.Clamp((remainingWidth - normalPortraitSize.x) / (_elements.Count - 1), mediumSpacing, maxSpacing);
            }

            // Tween turn buttons in
            Vector2 turnButtonsPos = new Vector2(panelSize.x - requiredWidth, 0f);
            // The turn buttons sit at the left edge of the portrait area; e.g. 1920 - 465 = 1455.
            _turnButtonsRT.DOAnchorPos(turnButtonsPos, 0.25f).SetEase(Ease.OutQuad);

            DeckPosition = turnButtonsPos;

            // Pivot row towards the turn buttons
            Vector2 pivotPos = turnButtonsPos + new Vector2(expandedPortraitSize.x + smallSpacing, 0);

            // Start of element row
            Vector2 elementPos = pivotPos;
            // The row starts one expanded width plus small spacing right of the turn buttons, e.g.
            // 1455 + 105 = 1560.
            PortraitPosition = pivotPos;

            // Sort elements in turn order
            _elements.Sort((e1, e2) =>
            {
                // Order comes from CombatManager's turn index for each unit, ascending.
                int idx1 = CombatManager.Instance.GetUnitTurnIndex(e1.Unit);
                int idx2 = CombatManager.Instance.GetUnitTurnIndex(e2.Unit);
                return idx1.CompareTo(idx2);
            });

            // Position current round elements
            for (int i = 0; i < CombatManager.Instance.TurnOrder.Count; i++)
            {
                // Units from CombatManager's list without a portrait are skipped and get no rect.
                CombatUnit unit = CombatManager.Instance.TurnOrder[i];
                TurnOrderElement element = GetUnitElement(unit);
                if (element == null)
                    continue;

                // Move element
                element.Move(elementPos, animated: true);

                Rect rect;

                // First element is expanded
                if (i == 0)
                {
                    // The first unit takes an expanded slot followed by big spacing; later ones
                    // advance only by elementSpacing, so they may overlap.
                    rect = new Rect(elementPos.x, 0, expandedPortraitSize.x, expandedPortraitSize.y);
                    // Rect origins are measured from the panel's left-bottom corner; subtracting
                    // panel size times pivot makes them relative to the pivot before UIHelpers
                    // converts them.
                    rect.center -= new Vector2(panelSize.x * _rt.pivot.x, panelSize.y * _rt.pivot.y);
                    element.transform.SetAsFirstSibling();
                    elementPos.x += expandedPortraitSize.x + bigSpacing;
                }
                else
                {
                    rect = new Rect(elementPos.x, 0, normalPortraitSize.x, normalPortraitSize.y);
                    rect.center -= new Vector2(panelSize.x * _rt.pivot.x, panelSize.y * _rt.pivot.y);
                    element.transform.SetAsFirstSibling();
                    elementPos.x += elementSpacing;
                }

                // Transform rects to reference resolution
                _elementRects.Add(UIHelpers.TransformRectToReferenceResolution(rect, _rt));
            }

            // Round indicator and airdrop space
            elementPos.x += normalPortraitSize.x + smallSpacing - elementSpacing;

            // The last spacing step is undone and replaced by one normal width plus small spacing.
            // The round indicator tweens to that x, and next-round portraits start after its width
            // plus small spacing.
            _roundIndicator.DOAnchorPosX(elementPos.x, 0.25f).SetEase(Ease.OutQuad);

            elementPos.x += _roundIndicator.sizeDelta.x + smallSpacing;

            // Position airdropped elements
            for (int i = 0; i < CombatManager.Instance.NextRoundOrder.Count; i++)
            {
                CombatUnit unit = CombatManager.Instance.NextRoundOrder[i];
                TurnOrderElement element = GetUnitElement(unit);
                if (element == null)
                    continue;

                // Move element
                element.Move(elementPos, true, !element.WasMovedToNextRound);
                // Each is moved to sibling index 0, so later portraits draw behind earlier ones.
                element.transform.SetAsFirstSibling();

                // Marked so that repeated Layouts in the same round pass false as Move's third
                // argument.
                if (!element.WasMovedToNextRound)
                {
                    element.WasMovedToNextRound = true;
                }

                // Adjust rect
                Rect rect = new Rect(elementPos.x, 0, normalPortraitSize.x, normalPortraitSize.y);
                rect.center -= new Vector2(panelSize.x * _rt.pivot.x, panelSize.y * _rt.pivot.y);

                // Transform rect to reference resolution
                _elementRects.Add(UIHelpers.TransformRectToReferenceResolution(rect, _rt));

                elementPos.x += elementSpacing;
            }

            // Resize hand panel
            float handPanelWidth = panelSize.x - requiredWidth - bigSpacing - _ecaButtonRT.sizeDelta.x - mediumSpacing;
            // The hand gets whatever is left of the ECA button and the portrait area; e.g. 1920 -
            // 465 - 20 - 80 - 10 = 1345 with an 80-wide button.
            _handPanel.Resize(handPanelWidth);

            // Round indicator in front of elements
            _roundIndicator.transform.SetAsFirstSibling();

            // Hand panel in front of round indicator
            _handPanel.transform.SetAsFirstSibling();

            // ECA button in front of panel
            _ecaButtonRT.SetAsFirstSibling();
        }
        #endregion

        void OnHandPanelChanged()
        {
            // Keeps the button's y and aligns its x with DeckPosition.
            _ecaButtonRT.anchoredPosition = new Vector2(DeckPosition.x, _ecaButtonRT.anchoredPosition.y);
        }

        void OnHandPanelLayout()
        {
            // Places the button left of the hand's first card, offset by half its width and the
            // medium spacing.
            float ecaButtonRight = _handPanel.FirstCardPanelPosition - _ecaButtonRT.sizeDelta.x / 2f - mediumSpacing;
            _ecaButtonRT.DOAnchorPosX(ecaButtonRight, 0.25f);
        }
    }
}
