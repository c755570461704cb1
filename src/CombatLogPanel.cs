/*
 * Listens to a CombatLog, turns each added event into an indented rich-text line with TMP link
 * tags, and appends it to a scrolling layout. Hovering a link calls back into GetTMPLinkText or
 * OnTMPLinkFocus through the link id. Ids of the form "eventId,index" return hit, damage and
 * effect text and select the unit. Ids of the form "card:eventId" show a pooled CardPanel near the
 * cursor and, after a delay, a tip panel. Show fades a CanvasGroup and swaps the toggle button's
 * sprites, and Update closes the panel on a click outside it or toggles it on the combat-log
 * input. OnEnable must run first, since it resolves the log, scroll rect and tip panel that the
 * other methods use.
 */
using DG.Tweening;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;


namespace Derelicts
{
    public class CombatLogPanel : MonoBehaviour, ICardPanelContainer, ITMPLinkTextProvider, IPointerEnterHandler, IPointerExitHandler
    {
        public Button openCloseButton;

        public Sprite buttonOpenNormal;
        public Sprite buttonCloseNormal;

        public Sprite buttonOpenHoverOn;
        public Sprite buttonCloseHoverOn;

        public GameObject linePrefab;
        public GameObject cardPrefab;
        public GameObject cardTipPanelPrefab;

        /// <summary>
        /// Height passed to CardPanel.SetHeight for the card shown when a card link is hovered.
        /// </summary>
        public float cardHeight;
        public RectTransform layout;

        public float collapsedHeight;
        public float expandedHeight;

        public float collapsedAlpha;
        public float expandedAlpha;

        /// <summary>
        /// cardTipDelay is the delay in seconds before ShowCardTip runs; cardTipSpacing is passed
        /// to CardTipPanel.MoveToRectTransform.
        /// </summary>
        public float cardTipDelay;
        public float cardTipSpacing;

        public bool IsVisible { get; private set; }

        private CombatLog _log;
        private ScrollRect _scrollRect;

        /// <summary>
        /// Link id of the card currently shown, so that hovering a different card link can free the
        /// old panel first.
        /// </summary>
        private string _previousCardId;
        private CardTipPanel _cardTipPanel;
        private CardPanel _cardPanel;
        /// <summary>
        /// Pending delayed call to ShowCardTip; it is killed whenever the card panel is freed, so
        /// the tip is never shown against a pooled-away panel.
        /// </summary>
        private Tween _cardTipTween;

        /// <summary>
        /// Set only when the mouse is pressed outside the panel after it has fully faded in; Update
        /// then closes on the matching release, so both press and release must happen outside.
        /// </summary>
        private bool _mouseClicked;
        private bool _hasFocus;
        private bool _isFullyVisible; // Debounce potential click outside from open button (its placed bellow the log, so clicking to open would trigger a close)

        /// <summary>
        /// Current fade tween; it is killed before each new fade so an opening and a closing fade
        /// never run on the CanvasGroup at once.
        /// </summary>
        private Tweener _fader;

        /// <summary>
        /// Hex colours for UIHelpers.Colorize: cyan for shield damage, green for player units and
        /// evasions, red for enemies, health damage and failed hits.
        /// </summary>
        private const string cyanColor = "046a8c";
        private const string greenColor = "075c07";
        private const string redColor = "962245";

        /// <summary>
        /// ICardPanelContainer answers: the hovered card may extend past this panel, always zooms,
        /// and zoom changes need no reaction.
        /// </summary>
        public bool KeepCardPanelInside() { return false; }
        public bool CardPanelShouldZoom(CardPanel panel, Vector2 mousePosition) { return true; }
        public void CardPanelChangedZoom(CardPanel panel, bool zoomed) { }

        public bool ShowHiddenCards { get { return true; } }

        private void OnEnable()
        {
            // Both handlers are removed again in OnDisable, so a disabled panel gets no log
            // callbacks.
            _log = CombatManager.Instance.GetComponent<CombatLog>();
            _log.OnEventsCleared += OnEventsCleared;
            _log.OnEventAdded += OnEventAdded;

            _scrollRect = GetComponentInChildren<ScrollRect>();

            // One tip panel is created per enable and parented to the canvas root so it is not
            // clipped by the log's layout; OnDisable destroys it.
            _cardTipPanel = Instantiate(cardTipPanelPrefab).GetComponent<CardTipPanel>();
            _cardTipPanel.transform.SetParent(transform.root, false);
        }

        private void OnDisable()
        {
            if (_cardTipPanel != null)
            {
                Destroy(_cardTipPanel.gameObject);
                _cardTipPanel = null;
            }

            _log.OnEventsCleared -= OnEventsCleared;
            _log.OnEventAdded -= OnEventAdded;
        }

        public void OnOpenCloseButton()
        {
            Show(!IsVisible);
        }

        public void OnPointerEnter(PointerEventData data)
        {
            _hasFocus = true;
        }

        public void OnPointerExit(PointerEventData data)
        {
            _hasFocus = false;
        }

        public void Show(bool show)
        {
            var canvasGroup = GetComponent<CanvasGroup>();

            if (show)
            {
                var buttonState = new SpriteState();
                buttonState.highlightedSprite = buttonCloseHoverOn;
                buttonState.pressedSprite = buttonCloseHoverOn;

                openCloseButton.image.sprite = buttonCloseNormal;
                openCloseButton.spriteState = buttonState;

                // Stops a fade-out still in progress so it cannot finish after the fade-in.
                if (_fader != null && _fader.IsActive())
                    _fader.Kill();

                // _isFullyVisible turns true only when the fade-in completes. A click on the open
                // button, which sits below the log, is therefore not taken as a click outside.
                _fader = canvasGroup.DOFade(1f, 0.3f).OnComplete(() => { _isFullyVisible = true; });

                // Raycasts are enabled so the link text receives pointer events. _mouseClicked is
                // reset so that a press recorded before opening cannot close the panel at once.
                canvasGroup.blocksRaycasts = true;
                IsVisible = true;
                _mouseClicked = false;
            }
            else
            {
                if (_fader != null && _fader.IsActive())
                    _fader.Kill();

                // While fading out, the scroll position is pinned to zero on every tween update,
                // which in a ScrollRect is the bottom, so the newest lines show on the next open.
                _fader = canvasGroup.DOFade(0f, 0.3f).OnUpdate(() => { _scrollRect.normalizedPosition = Vector2.zero; });

                var buttonState = new SpriteState();
                buttonState.highlightedSprite = buttonOpenHoverOn;
                buttonState.pressedSprite = buttonOpenHoverOn;

                openCloseButton.image.sprite = buttonOpenNormal;
                openCloseButton.spriteState = buttonState;

                IsVisible = false;
                // Cleared at the start of the fade-out rather than at its end, so presses during
                // the fade-out are not recorded.
                _isFullyVisible = false;
                canvasGroup.blocksRaycasts = false;
            }
        }

        private void Update()
        {
            if (_isFullyVisible && Input.GetMouseButtonDown(0) && !_hasFocus)
            {
                _mouseClicked = true;
            }

            // Closing needs the release outside the panel plus an earlier press recorded by the
            // check above. The else branch means the hotkey is not handled in a frame where a
            // click closes the panel.
            if (IsVisible && Input.GetMouseButtonUp(0) && !_hasFocus && _mouseClicked)
            {
                Show(false);
            }
            else if (InputManager.HasInstance && InputManager.CombatActions.CombatLog.WasPressed)
            {
                // The hotkey always closes and also frees any hovered card panel, but it opens
                // only when no card is being played and no comic scene is showing.
                if (IsVisible)
                {
                    HideCardPanel();
                    Show(false);
                }
                else if (!CombatManager.Instance.IsPlayingCard && !ComicSceneDirector.Instance.IsShowingScene)
                {
                    Show(true);
                }
            }
        }

        private void OnEventsCleared()
        {
            // Destroy is deferred to the end of the frame, so the destroyed lines still count as
            // children until then.
            foreach (Transform child in layout)
            {
                Destroy(child.gameObject);
            }
        }

        /// <summary>
        /// Adds only the given event and not its children; AddEventRecursive adds an event and then
        /// its children depth-first.
        /// </summary>
        private void OnEventAdded(CombatLog.Event e)
        {
            AddEvent(e);
        }

        private void AddEventRecursive(CombatLog.Event e)
        {
            AddEvent(e);

            foreach (var child in e.children)
            {
                AddEventRecursive(child);
            }
        }

        private void AddEvent(CombatLog.Event e)
        {
            string text = null;

            // StartTurn and EndTurn return without a line. Any type not listed leaves text null
            // and is dropped by the empty check below, as is any handler that returns an empty
            // string.
            switch (e.type)
            {
                case CombatLog.EventType.StartRound:
                    text = ProcessStartRound(e);
                    break;

                case CombatLog.EventType.Action:
                    text = ProcessAction(e);
                    break;

                case CombatLog.EventType.UnitKilled: 
                    text = ProcessUnitKilled(e);
                    break;

                case CombatLog.EventType.Custom: 
                    text = ProcessCustomEvent(e);
                    break;

                case CombatLog.EventType.StartTurn:
                case CombatLog.EventType.EndTurn:
                    return;
            }

            if (string.IsNullOrEmpty(text))
                return;

            var line = Instantiate(linePrefab).GetComponent<TextMeshProUGUI>();

            // Counts the event itself plus every ancestor: a top-level event gives level 1 and two
            // spaces of indent, its child level 2 and four spaces.
            var level = 0;

            CombatLog.Event parent;
            for (parent = e; parent != null; parent = parent.parent)
            {
                level++;
            }

            var spacing = new string(' ', level * 2);
            line.text = $"{spacing}{text}";

            line.transform.SetParent(layout, false);
            // Makes the line's link popup call back into this panel when its links are hovered.
            line.GetComponent<TMPLinkPopup>().LinkTextProvider = this;

            // Scrolls after every added line so the log follows the newest entry.
            StartCoroutine(ScrollToEnd());
        }

        /// <summary>
        /// Waits two frames so the layout has had time to resize the content for the new line
        /// before the position is set to the bottom.
        /// </summary>
        private IEnumerator ScrollToEnd()
        {
            yield return null;
            yield return null;
            _scrollRect.normalizedPosition = new Vector2(0, 0);
        }

        /// <summary>
        /// The acting unit's name links with index -1 and each target with its result index,
        /// matching what GetTMPLinkText parses.
        /// </summary>
        private string ProcessAction(CombatLog.Event e)
        {
            string result = null;

            var unitName = e.unit != null ? Linkify(ColorizeUnit(e.unit), e.id, -1) : null;

            if (e.results.Count == 0)
            {
                result = $"{unitName}: {LinkifyAction(e.action, e.id)}";
            }
            else if (e.results.Count == 1 && e.results[0].unit == e.unit && e.results[0].bestHit != HitResult.Misfire)
            {
                result = $"{unitName}: {LinkifyAction(e.action, e.id)}";
            }
            else
            {
                //List of units hit, except original unit (if its in the list) so we dont show it twice
                var targetNames = new List<string>();
                for (int i = 0; i < e.results.Count; i++)
                {
                    // Targets are skipped when they are the acting unit or when GetResultText
                    // returns empty, that is when there is no hit outcome, damage or effect to
                    // show.
                    if (e.results[i].unit != e.unit && !string.IsNullOrEmpty(GetResultText(e, i)))
                    {
                        targetNames.Add(Linkify(ColorizeUnit(e.results[i].unit), e.id, i));
                    }
                }

                // With no acting unit the line is "Action -> A, B", or just the action when no
                // target has anything to show.
                if (e.unit == null)
                {
                    if (targetNames.Count > 0)
                    {
                        result = $"{LinkifyAction(e.action, e.id)} -> {string.Join(", ", targetNames.ToArray())}";
                    }
                    else
                    {
                        result = LinkifyAction(e.action, e.id);
                    }
                }
                else if (e.bypassHitCheck)
                {
                    result = $"{LinkifyAction(e.action, e.id)} ({unitName}): {string.Join(", ", targetNames.ToArray())}";
                }
                else if (targetNames.Count > 0)
                {
                    result = $"{unitName}: {LinkifyAction(e.action, e.id)} -> {string.Join(", ", targetNames.ToArray())}";
                }
                else
                {
                    result = $"{unitName}: {LinkifyAction(e.action, e.id)}";
                }
            }

            return result;
        }

        private string ProcessStartRound(CombatLog.Event e)
        {
            var round = string.Format(Localize.GetText("Combat/StartRoundFormat"), e.roundOrTurnId);
            // The leading newline puts a blank line before each round header, and the header is
            // underlined.
            return $"\n<u>{round}</u>";
        }

        private string ProcessUnitKilled(CombatLog.Event e)
        {
            var unit = ColorizeUnit(e.unit);

            // Player units that were not summoned are reported as knocked out; summoned player
            // units and all other teams are reported as killed.
            if (e.unit.Team == CombatTeam.Player && e.unit.Summoner == null)
            {
                return string.Format(Localize.GetText("Combat/UnitKnockedOut"), unit);
            }
            else
            {
                return string.Format(Localize.GetText("Combat/UnitKilled"), unit);
            }
        }

        private string ProcessCustomEvent(CombatLog.Event e)
        {
            var desc = e.freeText;
            var unit = ColorizeUnit(e.unit);
            // The unit name links with index -1, so hovering it selects the unit and shows its own
            // result, if it has one.
            return $"<link=\"{e.id},-1\">{unit}</link>: {desc}";
        }

        private string ColorizeUnit(CombatUnit unit)
        {
            // Player units are green: characters that were not summoned get their name with font
            // tags, and summons or units without a character use DisplayName. Every other team is
            // red.
            if (unit.Team == CombatTeam.Player)
            {
                if (unit.Character != null && unit.Summoner == null)
                {
                    return UIHelpers.Colorize(UIHelpers.GetCharacterNameWithFontTags(unit.Character, LanguageFontType.ActionMan), greenColor);
                }

                return UIHelpers.Colorize(unit.DisplayName, greenColor);
            }

            return UIHelpers.Colorize(unit.DisplayName, redColor);
        }

        /// <summary>
        /// Builds a link like &lt;link="12,3"&gt;, where 12 is the event id and 3 the result index,
        /// or -1 for the acting unit.
        /// </summary>
        private string Linkify(string text, int eventId, int index)
        {
            var link = $"{eventId},{index}";
            return $"<link=\"{link}\">{text}</link>";
        }

        private string LinkifyAction(IModifierSource action, int eventId)
        {
            // Only card modifiers with a card get a "card:eventId" link; other actions are plain
            // text with nothing to hover.
            if (action is CardModifier cardModifier && cardModifier.card != null)
            {
                var link = $"card:{eventId}";
                return $"<link=\"{link}\">{cardModifier.LocalizedDescription}</link>";
            }

            return action.LocalizedDescription;
        }

        /// <summary>
        /// Does nothing when no card panel is shown; otherwise it hides the tip, cancels a pending
        /// tip and returns the panel to the pool.
        /// </summary>
        private void HideCardPanel()
        {
            if (_cardPanel != null)
            {
                if (_cardTipPanel.IsVisible)
                {
                    _cardTipPanel.Hide();
                }

                if (_cardTipTween != null)
                {
                    _cardTipTween.Kill();
                    _cardTipTween = null;
                }

                ObjectPool.FreeObject(_cardPanel.gameObject);
                _cardPanel = null;
                _previousCardId = null;
            }
        }

        public void OnTMPLinkFocus(string linkId)
        {
            if (!IsVisible)
                return;

            // A null link id means the pointer left every link, so the unit highlight is cleared.
            if (linkId == null)
            {
                CombatUIManager.Instance.UnitIndicator.SetSelectedUnit(null);
            }

            if (linkId == null || !linkId.StartsWith("card"))
            {
                HideCardPanel();
                return;
            }

            // Hovering a different card link returns the previous panel to the pool and cancels
            // its pending tip before a new one is taken.
            if (_previousCardId != null && linkId != _previousCardId && _cardPanel != null)
            {
                ObjectPool.FreeObject(_cardPanel.gameObject);

                if (_cardTipTween != null)
                {
                    _cardTipTween.Kill();
                    _cardTipTween = null;
                }

                _cardPanel = null;
            }

            // Skips the five characters of "card:", so "card:42" gives 42; int.Parse throws if the
            // rest is not a number.
            var eventIdString = linkId.Substring(5);
            var eventId = int.Parse(eventIdString);
            var logEvent = _log.GetEvent(eventId);

            if (logEvent == null)
            {
                Debug.LogError("Event not found for link id " + linkId);
                return;
            }

            if (!(logEvent.action is CardModifier cardModifier) || cardModifier.card == null)
                return;

            _previousCardId = linkId;

            _cardPanel = ObjectPool.GetObject(cardPrefab).GetComponent<CardPanel>();
            var panelTransform = (RectTransform)_cardPanel.transform;
            panelTransform.SetParent(transform.root, false);
            panelTransform.GetComponent<CanvasGroup>().blocksRaycasts = false;
            _cardPanel.Container = this;
            _cardPanel.SetCard(cardModifier.card);
            _cardPanel.SetHighlight(CardHighlight.None);
            _cardPanel.SetHeight(cardHeight, false);

            // A top-left pivot makes the card hang down and to the right from the cursor.
            panelTransform.pivot = new Vector2(0, 1);

            var mousePosition = InputManager.Instance.CursorPosition;
            var resolution = UIHelpers.ScaledResolution();
            // Converts cursor pixels to scaled canvas units: with a cursor x of 960 on a
            // 1920-pixel-wide screen and a scaled width of 1280, x becomes 640.
            panelTransform.anchoredPosition = new Vector2(mousePosition.x / Screen.width * resolution.x, mousePosition.y / Screen.height * resolution.y);

            //Prevent panel from going outside of screen
            var difference = panelTransform.anchoredPosition.y - _cardPanel.GetSize().y;
            // If the card's bottom would fall below zero it is moved up: with y 100 and a card
            // height of 300 the difference is -200, so y becomes 300.
            if (difference < 0)
            {
                panelTransform.anchoredPosition += new Vector2(0, -difference);
            }

            if (cardModifier.card.TipTags.Length > 0)
            {
                // The tip is scheduled only for cards that have tip tags.
                _cardTipTween = DOVirtual.DelayedCall(cardTipDelay, ShowCardTip);
            }
        }

        private void ShowCardTip()
        {
            // Clears the field first because the delayed call has already fired and no longer
            // needs killing.
            _cardTipTween = null;
            _cardTipPanel.MoveToRectTransform((RectTransform)_cardPanel.transform, cardTipSpacing);
            _cardTipPanel.Show(_cardPanel.Card.TipTags, "");
        }

        public string GetTMPLinkText(string linkId)
        {
            // Returns null for card links, since OnTMPLinkFocus shows those as a card panel rather
            // than text.
            if (!IsVisible)
                return null;

            if (linkId.StartsWith("card"))
                return null;

            // Expects exactly two parts: "12,-1" splits into "12" and "-1"; any other count is
            // logged and returns null.
            var split = linkId.Split(new char[] { ',' }, System.StringSplitOptions.RemoveEmptyEntries);
            if (split.Length != 2)
            {
                Debug.LogError("Invalid combat log link?? " + linkId);
                return null;
            }

            var eventId = int.Parse(split[0]);
            var logEvent = _log.GetEvent(eventId);
            if (logEvent == null)
            {
                Debug.LogError("Event not found for link id " + linkId);
                return null;
            }

            var targetIndex = int.Parse(split[1]);
            // Index -1 selects the acting unit and returns its own result text, or null if the
            // unit is not among the results.
            if (targetIndex == -1)
            {
                CombatUIManager.Instance.UnitIndicator.SetSelectedUnit(logEvent.unit);

                for (int i = 0; i < logEvent.results.Count; i++)
                {
                    if (logEvent.results[i].unit == logEvent.unit)
                    {
                        return GetResultText(logEvent, i);
                    }
                }

                return null;
            }

            if (targetIndex >= logEvent.results.Count)
            {
                Debug.LogError("Invalid target index for link id " + linkId);
                return null;
            }

            // The target is highlighted only when the result has a unit; the text is returned
            // either way.
            if (logEvent.results[targetIndex].unit != null)
            {
                CombatUIManager.Instance.UnitIndicator.SetSelectedUnit(logEvent.results[targetIndex].unit);
            }

            return GetResultText(logEvent, targetIndex);
        }

        /// <summary>
        /// Returns null when the index is out of range. Otherwise it joins three parts with
        /// newlines: a coloured misfire, miss or evade line, the damage line and the effect text.
        /// </summary>
        private string GetResultText(CombatLog.Event e, int index)
        {
            if (index < 0 || index >= e.results.Count)
                return null;

            var result = e.results[index];
            var resultText = ResultText(e, result);

            var sb = new StringBuilder();
            if (result.bestHit == HitResult.Misfire)
            {
                sb.Append(UIHelpers.Colorize(Localize.GetMisfireText(result.isMelee), redColor));
                sb.Append("\n");
            }
            else if (result.bestHit == HitResult.Missed)
            {
                sb.Append(UIHelpers.Colorize(Localize.GetText("Combat/Miss"), redColor));
                sb.Append("\n");
            }
            else if (result.bestHit == HitResult.Evaded)
            {
                sb.Append(UIHelpers.Colorize(Localize.GetText("Combat/Evaded"), greenColor));
                sb.Append("\n");
            }

            // For shield 3, health 5 and result text "Critical\n", the output is the formatted
            // "3/5", a newline, then "Critical\n".
            if (result.shieldDamage > 0 || result.healthDamage > 0)
            {
                sb.Append(DamageText(result));
                if (!string.IsNullOrEmpty(resultText))
                    sb.Append("\n");
            }

            sb.Append(resultText);

            return sb.ToString();
        }

        /// <summary>
        /// Shield damage is cyan and health damage red, joined by "/" only when both are above
        /// zero; the result fills the localized damage format.
        /// </summary>
        private string DamageText(CombatLog.UnitResult result)
        {
            var d = new StringBuilder();

            if (result.shieldDamage > 0)
            {
                d.Append(UIHelpers.Colorize(result.shieldDamage.ToString(), cyanColor));
                if (result.healthDamage > 0)
                    d.Append("/");
            }

            if (result.healthDamage > 0)
            {
                d.Append(UIHelpers.Colorize(result.healthDamage.ToString(), redColor));
            }

            return string.Format(Localize.GetText("UI/DamageFormat"), d.ToString());
        }

        /// <summary>
        /// Adds one coloured line for each of the four shot effects in a fixed order, then the
        /// detail text of every applied effect, with the event's action as its source.
        /// </summary>
        private string ResultText(CombatLog.Event e, CombatLog.UnitResult result)
        {
            var sb = new StringBuilder();

            if (result.triggeredShotEffects.Contains(StatType.InstantKillChance))
            {
                sb.Append(UIHelpers.Colorize(Localize.GetText("Combat/Lethal"), redColor));
                sb.Append("\n");
            }

            if (result.triggeredShotEffects.Contains(StatType.CriticalChance))
            {
                sb.Append(UIHelpers.Colorize(Localize.GetText("Combat/Critical"), redColor));
                sb.Append("\n");
            }

            if (result.triggeredShotEffects.Contains(StatType.PunctureChance))
            {
                sb.Append(UIHelpers.Colorize(Localize.GetText("Combat/Puncture"), redColor));
                sb.Append("\n");
            }

            if (result.triggeredShotEffects.Contains(StatType.StaggerChance))
            {
                sb.Append(UIHelpers.Colorize(Localize.GetText("Combat/Stagger"), redColor));
                sb.Append("\n");
            }

            foreach (var v in result.effects)
            {
                sb.Append(UIHelpers.GetEffectDetailsText(v.effect, e.action));
            }

            return sb.ToString();
        }
    }
}
