using System;
using System.Collections.Generic;
using System.Text;
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Derelicts
{
    /// <summary>
    /// The combat scene's UI: shows and hides it, holds the turn order panel and its buttons, the
    /// unit HUDs and indicator, status texts, popups and quips, and runs unit and card selection by
    /// handing the choice to the selector panels and calling back with the result.
    /// </summary>
    public class CombatUIManager : MonoBehaviour
    {
        static CombatUIManager _instance;

        public TurnOrderPanel turnOrderPanel;
        public QueuedCardsPanel queuedCardsPanel;
        public CardSelectorPanelQueue cardSelectorQueue;
        public UnitTargetSelector unitSelector;
        public MultiUnitTargetSelector multiUnitSelector;
        public UnitIndicator unitIndicator;
        public CharacterCombatPopup characterPopup;
        public ListBox listBox;
        public CardPanel specialCard;
        public Button retreatButton;
        public TextMeshProUGUI statusText;
        public TextMeshProUGUI cardPrompt;
        public RectTransform hudContainer;
        public GameObject quipPrefab;
        public GameObject textPopupPrefab;
        public float fadeDuration = 0.3f;
        public Vector2 referenceResolution = new Vector2(1920f, 1080f);

        class StatusTextEntry
        {
            public int id;
            public string text;
            public string color;
        }

        CanvasGroup _canvasGroup;
        Tweener _fadeTween;
        Camera _battlefieldCamera;
        Camera _mainCamera;
        QuipSpeechBubble _quip;
        List<UnitHUD> _unitHUDs = new List<UnitHUD>();
        List<StatusTextEntry> _statusTexts = new List<StatusTextEntry>();
        int _lastStatusTextId;

        /// <summary>
        /// Raised when the player cancels (Escape or right click) while no selector or card
        /// selection takes the input itself.
        /// </summary>
        public event Action OnCancelPressed;

        /// <summary>
        /// Raised when the last queued card selection has closed.
        /// </summary>
        public event Action OnCardSelectorQueueComplete;

        public static CombatUIManager Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = FindObjectOfType<CombatUIManager>();
                }
                return _instance;
            }
        }

        public static bool HasInstance { get { return _instance != null; } }

        public TurnOrderPanel TurnOrderPanel { get { return turnOrderPanel; } }
        public QueuedCardsPanel QueuedCardsPanel { get { return queuedCardsPanel; } }
        public UnitIndicator UnitIndicator { get { return unitIndicator; } }

        public Button DrawCardButton { get { return turnOrderPanel.DrawCardButton; } }
        public Button EndTurnButton { get { return turnOrderPanel.EndTurnButton; } }
        public Button ECAButton { get { return turnOrderPanel.ECAButton; } }
        public Button RetreatButton { get { return retreatButton; } }

        public bool IsCombatUIVisible { get; private set; } = true;
        public bool IsCombatSceneVisible { get; private set; } = true;
        public bool IsSelectingCards { get; private set; }
        public bool AreEnemyCardsVisible { get; private set; }

        /// <summary>
        /// The unit selector waiting for the player, or null.
        /// </summary>
        public TargetSelector ActiveSelector { get; private set; }

        /// <summary>
        /// The units last chosen or offered for the current card; null while a selection runs.
        /// </summary>
        public List<CombatUnit> SelectorTargets { get; private set; }

        /// <summary>
        /// Camera of the object named "BattlefieldCamera", found on first use.
        /// </summary>
        public Camera BattlefieldCamera
        {
            get
            {
                if (_battlefieldCamera == null)
                {
                    _battlefieldCamera = FindCamera("BattlefieldCamera");
                }
                return _battlefieldCamera;
            }
        }

        /// <summary>
        /// The combat scene's own camera ("CombatCamera"), else the main camera.
        /// </summary>
        public Camera MainCamera
        {
            get
            {
                if (_mainCamera == null)
                {
                    _mainCamera = FindCamera("CombatCamera");
                    if (_mainCamera == null)
                    {
                        _mainCamera = Camera.main != null ? Camera.main : BattlefieldCamera;
                    }
                }
                return _mainCamera;
            }
        }

        void Awake()
        {
            if (_instance == null)
            {
                _instance = this;
            }

            _canvasGroup = GetComponent<CanvasGroup>();
            if (_canvasGroup == null)
            {
                _canvasGroup = gameObject.AddComponent<CanvasGroup>();
            }

            RefreshStatusTexts();
            SetCardPrompt(null);
            if (specialCard != null)
            {
                specialCard.gameObject.SetActive(false);
            }
        }

        void OnDestroy()
        {
            if (cardSelectorQueue != null)
            {
                cardSelectorQueue.OnQueueComplete -= OnCardSelectorQueueDone;
            }

            if (_instance == this)
            {
                _instance = null;
            }
        }

        void Update()
        {
            if (!IsCombatUIVisible)
            {
                return;
            }

            if (Input.GetKeyDown(KeyCode.Escape) || Input.GetMouseButtonDown(1))
            {
                // The card selector and the unit selectors read the cancel themselves.
                if (IsSelectingCards || ActiveSelector != null)
                {
                    return;
                }

                if (characterPopup != null && characterPopup.IsVisible)
                {
                    HideCharacterInfo();
                    return;
                }

                OnCancelPressed.SafeInvoke();
            }
        }

        #region Visibility

        /// <summary>
        /// Fades the whole combat UI; a hidden UI takes no input.
        /// </summary>
        public void ShowCombatUI(bool show, bool animated = true)
        {
            IsCombatUIVisible = show;
            if (!show)
            {
                HideCharacterInfo();
            }

            if (_fadeTween != null && _fadeTween.IsActive())
            {
                _fadeTween.Kill();
            }
            _fadeTween = null;

            _canvasGroup.interactable = show;
            _canvasGroup.blocksRaycasts = show;
            if (animated)
            {
                _fadeTween = _canvasGroup.DOFade(show ? 1f : 0f, fadeDuration);
            }
            else
            {
                _canvasGroup.alpha = show ? 1f : 0f;
            }
        }

        /// <summary>
        /// Turns the combat scene's cameras on or off, so the battlefield is drawn only when shown.
        /// </summary>
        public void ShowCombatScene(bool show)
        {
            IsCombatSceneVisible = show;
            if (BattlefieldCamera != null)
            {
                BattlefieldCamera.enabled = show;
            }

            Camera combatCamera = FindCamera("CombatCamera");
            if (combatCamera != null)
            {
                combatCamera.enabled = show;
            }
        }

        #endregion

        #region Unit selection

        public void SelectUnit(TargetSelectorDelegate callback, Dictionary<string, object> args = null)
        {
            StartUnitSelection(unitSelector, callback, args);
        }

        /// <summary>
        /// Selects a unit with its neighbours when args hold "adjacent".
        /// </summary>
        public void SelectUnits(TargetSelectorDelegate callback, Dictionary<string, object> args = null)
        {
            StartUnitSelection(multiUnitSelector, callback, args);
        }

        void StartUnitSelection(TargetSelector selector, TargetSelectorDelegate callback, Dictionary<string, object> args)
        {
            // Only one selection at a time: an open one is cancelled, which reports it as invalid.
            if (ActiveSelector != null)
            {
                ActiveSelector.Cancel();
            }

            HideCharacterInfo();
            ActiveSelector = selector;
            selector.SelectTarget(callback, args);
        }

        public void SetSelectorTargets(List<CombatUnit> units)
        {
            SelectorTargets = units != null ? new List<CombatUnit>(units) : null;
        }

        /// <summary>
        /// Cancels the open unit selection, whose callback then gets an invalid result.
        /// </summary>
        public void CancelUnitSelection()
        {
            if (ActiveSelector != null)
            {
                ActiveSelector.Cancel();
            }
        }

        /// <summary>
        /// Called by the selector when it stops, accepted or cancelled.
        /// </summary>
        public void StopUnitSelection()
        {
            ActiveSelector = null;
        }

        #endregion

        #region Card selection

        /// <summary>
        /// Queues a pick of up to amount cards; onComplete gets true and the picks, or false and
        /// null when cancelled. Requests made while one is open wait their turn.
        /// </summary>
        public void SelectCards(Card[] cards, int amount, string title, string description, Action<bool, List<Card>> onComplete, bool allowSelectingDisabled = false)
        {
            IsSelectingCards = true;
            HideCharacterInfo();
            // Hooked here rather than in Awake, which may run before the fields are set.
            cardSelectorQueue.OnQueueComplete -= OnCardSelectorQueueDone;
            cardSelectorQueue.OnQueueComplete += OnCardSelectorQueueDone;
            cardSelectorQueue.SelectCards(cards, amount, title, description, onComplete, allowSelectingDisabled);
        }

        void OnCardSelectorQueueDone()
        {
            // Cleared first, so handlers of the event may play a card at once.
            IsSelectingCards = false;
            OnCardSelectorQueueComplete.SafeInvoke();
        }

        public void SetCardPrompt(string text)
        {
            if (cardPrompt == null)
            {
                return;
            }

            cardPrompt.text = text ?? "";
            cardPrompt.gameObject.SetActive(!string.IsNullOrEmpty(text));
        }

        /// <summary>
        /// Shows a card played from outside the hand, e.g. an improvised one; null hides it.
        /// </summary>
        public void ShowSpecialCard(Card card)
        {
            if (card == null)
            {
                specialCard.gameObject.SetActive(false);
                return;
            }

            specialCard.gameObject.SetActive(true);
            specialCard.SetCard(card);
        }

        /// <summary>
        /// Lets the player see enemy hands; an enemy's turn already running shows or hides its hand
        /// at once.
        /// </summary>
        public void ShowEnemyCards(bool show)
        {
            AreEnemyCardsVisible = show;

            CombatUnit current = CombatManager.HasInstance ? CombatManager.Instance.GetCurrentUnit() : null;
            if (current != null && !(current.Controller is PlayerUnitController))
            {
                turnOrderPanel.HandPanel.Show(show);
            }
        }

        public void UpdateDrawCardButton(int energyCost, int boostsLeft)
        {
            DetailsTooltip tooltip = DrawCardButton.GetComponent<DetailsTooltip>();
            if (tooltip != null)
            {
                tooltip.SetText(string.Format("{0} ({1})\n\n{2}", Localize.GetText("Combat/Boost"), boostsLeft,
                    string.Format(Localize.GetText("UI/EnergyCostFormat"), energyCost)));
            }
        }

        #endregion

        #region Units

        public void EnableUnitIndicator(bool enable)
        {
            unitIndicator.SetEnabled(enable);
        }

        public void AddUnitHUD(UnitHUD hud)
        {
            hud.transform.SetParent(hudContainer, false);
            _unitHUDs.Add(hud);
            SortUnitHUDs();
        }

        /// <summary>
        /// Draws HUDs lower on the screen, which belong to nearer units, over the higher ones.
        /// Destroyed HUDs are dropped.
        /// </summary>
        public void SortUnitHUDs()
        {
            _unitHUDs.RemoveAll(h => h == null);
            _unitHUDs.Sort((a, b) => HUDHeight(b).CompareTo(HUDHeight(a)));
            for (int i = 0; i < _unitHUDs.Count; i++)
            {
                _unitHUDs[i].transform.SetSiblingIndex(i);
            }
        }

        static float HUDHeight(UnitHUD hud)
        {
            RectTransform rt = hud.transform as RectTransform;
            return rt != null ? rt.anchoredPosition.y : hud.transform.position.y;
        }

        public void ToggleCharacterInfo(CombatUnit unit)
        {
            if (characterPopup.IsVisible && characterPopup.Unit == unit)
            {
                characterPopup.Show(false);
                return;
            }

            characterPopup.SetUnit(unit);
            if (!characterPopup.IsVisible)
            {
                characterPopup.Show(true);
            }
        }

        public void HideCharacterInfo()
        {
            if (characterPopup != null && characterPopup.IsVisible)
            {
                characterPopup.Show(false);
            }
        }

        #endregion

        #region Texts and popups

        /// <summary>
        /// Adds a line to the status text, in the given hex colour (e.g. "a94976") if any, and
        /// returns its id for UpdateStatusText and RemoveStatusText. Ids start at 1.
        /// </summary>
        public int AddStatusText(string text, string color = null)
        {
            var entry = new StatusTextEntry { id = ++_lastStatusTextId, text = text, color = color };
            _statusTexts.Add(entry);
            RefreshStatusTexts();
            return entry.id;
        }

        public void UpdateStatusText(int index, string text)
        {
            StatusTextEntry entry = _statusTexts.Find(e => e.id == index);
            if (entry != null)
            {
                entry.text = text;
                RefreshStatusTexts();
            }
        }

        public void RemoveStatusText(int index)
        {
            _statusTexts.RemoveAll(e => e.id == index);
            RefreshStatusTexts();
        }

        public void ClearStatusTexts()
        {
            _statusTexts.Clear();
            RefreshStatusTexts();
        }

        void RefreshStatusTexts()
        {
            if (statusText == null)
            {
                return;
            }

            var text = new StringBuilder();
            foreach (StatusTextEntry entry in _statusTexts)
            {
                if (text.Length > 0)
                {
                    text.Append('\n');
                }

                if (string.IsNullOrEmpty(entry.color))
                {
                    text.Append(entry.text);
                }
                else
                {
                    text.AppendFormat("<color=#{0}>{1}</color>", entry.color, entry.text);
                }
            }

            statusText.text = text.ToString();
            statusText.gameObject.SetActive(_statusTexts.Count > 0);
        }

        /// <summary>
        /// A floating text at a point of the battlefield.
        /// </summary>
        public void ShowPopup(Vector3 worldPosition, string text, Color color)
        {
            if (textPopupPrefab == null)
            {
                return;
            }

            GameObject popupObject = ObjectPool.GetObject(textPopupPrefab);
            TextPopup popup = popupObject.GetComponent<TextPopup>();
            if (popup == null)
            {
                ObjectPool.FreeObject(popupObject);
                return;
            }

            popupObject.transform.SetParent(hudContainer, false);
            popup.Popup(text, color, WorldToCanvas(worldPosition));
        }

        /// <summary>
        /// A speech bubble over the unit; a new quip replaces the one showing.
        /// </summary>
        public void ShowQuip(CombatUnit unit, string text)
        {
            if (_quip != null)
            {
                _quip.Hide();
            }

            if (unit == null || unit.View == null || quipPrefab == null)
            {
                return;
            }

            GameObject quipObject = Instantiate(quipPrefab);
            QuipSpeechBubble quip = quipObject.GetComponent<QuipSpeechBubble>();
            if (quip == null)
            {
                Destroy(quipObject);
                return;
            }

            quipObject.transform.SetParent(hudContainer, false);
            Vector3? head = unit.View.GetHeadPosition();
            Vector3 position = head != null ? head.Value : unit.View.transform.position;
            // Player units stand on the left, so their bubbles read from the left.
            TextAnchor anchor = unit.Team == CombatTeam.Player ? TextAnchor.MiddleLeft : TextAnchor.MiddleRight;

            _quip = quip;
            quip.Show(WorldToCanvas(position), text, anchor);
        }

        /// <summary>
        /// Called by the quip bubble as it goes.
        /// </summary>
        public void OnHideQuip()
        {
            _quip = null;
        }

        /// <summary>
        /// A list of choices; callback gets the 1-based index of the choice, or -1 when dismissed.
        /// </summary>
        public void ShowListBox(string title, List<string> options, Action<int> callback)
        {
            listBox.gameObject.SetActive(true);
            listBox.Show(title, options, callback);
        }

        #endregion

        Vector2 WorldToCanvas(Vector3 worldPosition)
        {
            Vector3 viewport = BattlefieldCamera.WorldToViewportPoint(worldPosition);
            return new Vector2(viewport.x * referenceResolution.x, viewport.y * referenceResolution.y);
        }

        static Camera FindCamera(string objectName)
        {
            GameObject cameraObject = GameObject.Find(objectName);
            return cameraObject != null ? cameraObject.GetComponent<Camera>() : null;
        }
    }
}
