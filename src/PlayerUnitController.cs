/*
 * Runs a player-controlled combat unit's turn. StartTurn skips the turn for stunned, knocked-down
 * or action-disabled units and draws a card. Under Fear or Confusion it forces a random play;
 * otherwise it hooks the end-turn, boost, retreat and ECA buttons and input actions, which
 * Deactivate unhooks. A hand click clones the stats for undo, sets the Executing state and passes
 * a PlayCardAction to the action delegate. CardQueued, CardFinished and CardAnimationFinished are
 * called back to reset that state, count plays and end the turn once CardsToPlay is reached.
 * Initialize must precede SetUnitView, and SetHandPanel must precede Activate.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using DG.Tweening;
using PixelCrushers.DialogueSystem;
using UnityEngine;

namespace Derelicts
{
    /// <summary>
    /// One entry of the queue stack. It holds the pending action and the stats snapshot taken
    /// before that card was selected, which cancel restores. It also holds the card type the next
    /// selection must match, where CardType.None allows any type.
    /// </summary>
    public class QueuedCard
    {
        public PlayCardAction action;
        public Stats statsBackup;
        public CardType nextCardType;
    }

    /// <summary>
    /// IUnitController for a unit driven by hand-panel clicks, UI buttons and input actions rather
    /// than AI.
    /// </summary>
    public class PlayerUnitController : IUnitController
    {
        private CombatUnit _unit;
        /// <summary>
        /// Cards queued but not yet resolved this turn, used as a stack. It is cleared at StartTurn
        /// and emptied when a card succeeds, which discards them, or when the turn ends by button,
        /// which unqueues them. Cancel pops only the last entry.
        /// </summary>
        private List<QueuedCard> _queuedCards = new List<QueuedCard>();

        /// <summary>
        /// Set by Activate and cleared by Deactivate; OnUnitKilled ends the turn only while this is
        /// true.
        /// </summary>
        private bool _activated;

        // Action card will call to affect the game
        private UnitActionDelegate _actionDelegate;
        /// <summary>
        /// Called by EndTurn with this unit; when null, EndTurn only updates the UI.
        /// </summary>
        private EndUnitTurnDelegate _endTurnDelegate;

        private UnitView _unitView;

        // The panel displaying the player's cards
        private HandPanel _handPanel;

        // Who's initiating a given turn
        private enum ControllerState
        {
            Default,
            /// <summary>
            /// Set while the action delegate handles a card, and during the delay before a forced
            /// play. Clicks, cancel and the end-turn button are ignored until CardQueued,
            /// CardFinished or Activate resets it to Default.
            /// </summary>
            Executing
        }

        // The current state of this unit's controller
        private ControllerState _state;

        // Number of cards played so far this turn
        private int _numCardsPlayed;

        // Previous stat snapshot for undo purposes
        private Stats _previousStats;

        // Automatically targeted units
        private List<CombatUnit> _autoTargets;

        // Idle quip timer
        private Tween _idleQuipTimer;

        public HandPanel HandPanel
        {
            get
            {
                return _handPanel;
            }
        }

        /// <summary>
        /// Must run before any other member, since all of them read _unit. Subscribes to the global
        /// unit-killed event and the UI cancel event; OnDestroy removes both.
        /// </summary>
        public void Initialize(CombatUnit unit, UnitActionDelegate actionDelegate, EndUnitTurnDelegate endTurnDelegate)
        {
            _unit = unit;
            _actionDelegate = actionDelegate;
            _endTurnDelegate = endTurnDelegate;

            _state = ControllerState.Default;

            Events.OnUnitKilled += OnUnitKilled;
            CombatUIManager.Instance.OnCancelPressed += OnCancelPressed;
        }

        /// <summary>
        /// Unhooks the handlers added in Initialize and Activate. The null check allows this to run
        /// when SetHandPanel never did.
        /// </summary>
        private void OnDestroy()
        {
            Events.OnUnitKilled -= OnUnitKilled;
            CombatUIManager.Instance.OnCancelPressed -= OnCancelPressed;
            if (_handPanel != null)
            {
                _handPanel.OnCardSelected -= OnCardSelected;
            }
        }

        /// <summary>
        /// Needs Initialize first because it writes the view onto _unit. The view starts hidden
        /// until Activate shows it.
        /// </summary>
        public void SetUnitView(UnitView unitView)
        {
            _unitView = unitView;

            // Set the unit's view so that the unit can tell the view about its stats
            _unit.View = _unitView;

            _unitView.Initialize(_unit);
            _unitView.SetActive(false);
        }

        public void SetHandPanel(HandPanel handPanel)
        {
            _handPanel = handPanel;
        }

        /// <summary>
        /// Energy price of an emergency boost. The base is the configured percentage of MaxEnergy.
        /// It is reduced by the unit's EnergyEfficiency, plus 20 for the second research level or
        /// else 10 for the first, plus the Overcharging Boost ability value at the character's
        /// rank. Efficiency is clamped to 0..100, so the cost never goes negative. For example, 20%
        /// of 150 max energy is 30; efficiency 15 plus 10 from research gives 25, leaving 75%, so
        /// 22.5 is passed to Stats.RoundToInt.
        /// </summary>
        private int BoostCost()
        {
            float cost = GameManager.Instance.config.emergencyBoostEnergyPercentage / 100f * GameManager.State.MaxEnergy;
            float energyEfficiency = _unit.Stats[StatType.EnergyEfficiency];
            //reduce energy cost here if this unit has research that relates to this
            if (GameManager.State.HasResearch("Research_Energy_Cost_2"))
            {
                energyEfficiency += 20;
            }
            else if (GameManager.State.HasResearch("Research_Energy_Cost_1"))
            {
                energyEfficiency += 10;
            }

            // Units without a Character skip the ability bonus, and a rank of 0 adds nothing.
            if (_unit.Character != null)
            {
                CharacterAbility ability = CharacterAbility.GetAbility("Overcharging Boost");
                if (ability != null)
                {
                    int rank = _unit.Character.GetAbilityRank(ability);
                    if (rank > 0)
                    {
                        energyEfficiency += ability.GetValue("BoostCost", rank);
                    }
                }
            }

            energyEfficiency = Mathf.Clamp(energyEfficiency, 0, 100);
            float energyAfterEfficiency = 100f - energyEfficiency;
            float finalEnergy = cost * (energyAfterEfficiency / 100f);
            return (int)Stats.RoundToInt(finalEnergy);
        }

        /// <summary>
        /// Recomputed on each call because the cost depends on live stats and research.
        /// </summary>
        private void UpdateDrawButton()
        {
            CombatUIManager.Instance.UpdateDrawCardButton(BoostCost(), _unit.NumBoosts);
        }

        /// <summary>
        /// Order matters here. The skip checks come first, so skipped units end their turn without
        /// drawing. The free draw comes next. The forced Fear and Confusion paths return before any
        /// button or input listener is added.
        /// </summary>
        public void StartTurn()
        {
            // GetCardTargets returns null unless a forced play picks targets this turn.
            _autoTargets = null;

            // Knockdown and stun both skip the turn, but only stun shows a popup and writes a log
            // entry.
            if (_unit.Stats[StatType.Knockdown] > 0f || _unit.Stats[StatType.Stun] > 0f)
            {
                if (_unit.Stats[StatType.Stun] > 0f)
                {
                    // Show stun message
                    string stunText = Localize.GetText("Stat/Stun", Localize.TextTable.Stats);
                    _unit.View.ShowTextPopup(stunText, Color.white);
                    CombatManager.Instance.CombatLog.AddCustomEvent(_unit, stunText);
                }

                EndTurn();
                return;
            }

            // Check if actions are disabled
            if (_unit.Stats[StatType.DisableActions] > 0f)
            {
                EndTurn();
                return;
            }

            _queuedCards.Clear();

            // Draw a card if there's a free slot
            if (_unit.Stats[StatType.Overload] == 0f && GameManager.State.EnergyAvailable(1))
            {
                AudioManager.PlayUISound("Draw Card");
                _unit.DrawCard(false);
                UseEnergy(GameManager.Config.cardDrawEnergyCost);

                if (PlayerController.RoomHasCondition(MapTile.StatusFlags.EnergySurge) || PlayerController.RoomHasCondition(MapTile.StatusFlags.EnergyFlux))
                {
                    _unit.DrawCard(false);
                }
            }

            // If unit is feared, we don't show any UI elements - just force them to play a random card that targets the enemy or end turn
            if (_unit.Stats[StatType.Fear] > 0f)
            {
                string notificationText = Localize.GetText("Stat/Fear", Localize.TextTable.Stats);
                _unit.View.ShowTextPopup(notificationText, Color.white);
                CombatManager.Instance.CombatLog.AddCustomEvent(_unit, notificationText);

                // Executing makes hand clicks and cancel do nothing during the one-second delay
                // before HandleFear runs.
                _state = ControllerState.Executing;
                DOVirtual.DelayedCall(1f, () => HandleFear());
                return;
            }

            // If unit is confused, force them to play a random card
            if (_unit.Stats[StatType.Confusion] > 0f)
            {
                string notificationText = Localize.GetText("Stat/Confusion", Localize.TextTable.Stats);
                _unit.View.ShowTextPopup(notificationText, Color.white);
                CombatManager.Instance.CombatLog.AddCustomEvent(_unit, notificationText);

                _state = ControllerState.Executing;
                DOVirtual.DelayedCall(1f, () => HandleConfusion());
                return;
            }

            UpdateDrawButton();

            // Check if we have any relevant room status
            if (PlayerController.RoomHasCondition(MapTile.StatusFlags.EnergySurge))
            {
                if (UnityEngine.Random.value < 0.25f)
                {
                    // Buff our card count
                    GenericCallbackModifier modifier = new GenericCallbackModifier
                    {
                        Description = "Energy Surge",
                        LocalizedDescription = Localize.GetText("Map/Hazard/EnergySurge/Name")
                    };
                    StatModifier statMod = _unit.Stats.AddModifier(StatType.CardsToPlay, 1f, 0, modifier);
                    if (statMod != null)
                    {
                        _unit.View.ShowTextPopup(Localize.GetText("Combat/Energize"), Color.cyan);
                    }
                }
            }
            else if (PlayerController.RoomHasCondition(MapTile.StatusFlags.EnergyFlux))
            {
                // Buff our card count
                GenericCallbackModifier modifier = new GenericCallbackModifier
                {
                    Description = "Energy Flux",
                    LocalizedDescription = Localize.GetText("Map/Hazard/EnergyFlux/Name")
                };
                StatModifier statMod = _unit.Stats.AddModifier(StatType.CardsToPlay, 1f, 0, modifier);
                if (statMod != null)
                {
                    _unit.View.ShowTextPopup(Localize.GetText("Combat/Energize"), Color.cyan);
                }
            }

            // Feed max actions to the update order panel
            CombatUIManager.Instance.TurnOrderPanel.SetActionsLeft((int)_unit.Stats[StatType.CardsToPlay]);

            // StartTurn adds these listeners and Deactivate removes them, so calls to the two must
            // alternate.
            CombatUIManager.Instance.EndTurnButton.onClick.AddListener(OnEndTurnButton);
            CombatUIManager.Instance.EndTurnButton.interactable = true;

            CombatUIManager.Instance.DrawCardButton.onClick.AddListener(OnDrawCard);
            InputManager.Instance.AddListener(InputManager.CombatActions.Boost, OnDrawCard);
            InputManager.Instance.AddListener(InputManager.CombatActions.EndTurn, OnEndTurnButton);

            // Check if we can use the emergency boost
            if (_unit.NumBoosts > 0 && _unit.Stats[StatType.Overload] == 0f && GameManager.State.EnergyAvailable(BoostCost()))
            {
                CombatUIManager.Instance.DrawCardButton.interactable = true;
                UpdateDrawButton();
                CombatUIManager.Instance.DrawCardButton.GetComponent<BoostButton>().SetUsed(false);
            }
            else
            {
                CombatUIManager.Instance.DrawCardButton.interactable = false;
                CombatUIManager.Instance.DrawCardButton.GetComponent<BoostButton>().SetUsed(true);
            }

            CombatUIManager.Instance.RetreatButton.onClick.AddListener(OnRetreat);
            CombatUIManager.Instance.RetreatButton.interactable = true;

            // When ECAEnergyCost is unaffordable, the ECA button is disabled with a
            // not-enough-energy reason, and its click listener is only added when it is enabled.
            bool showEnergyCirculationButton = true;
            string reason = null;
            if (!GameManager.State.EnergyAvailable(GameManager.Config.ECAEnergyCost))
            {
                showEnergyCirculationButton = false;
                reason = Localize.GetText("UI/NotEnoughEnergy");
            }

            CombatUIManager.Instance.TurnOrderPanel.EnableECAButton(showEnergyCirculationButton, reason);

            if (showEnergyCirculationButton)
            {
                CombatUIManager.Instance.ECAButton.onClick.AddListener(OnECAButton);
            }

            StartIdleQuipTimer();
        }

        /// <summary>
        /// Starts a one-shot DOTween delay that calls ShowIdleQuip. Killing any active timer first
        /// keeps at most one quip pending.
        /// </summary>
        private void StartIdleQuipTimer()
        {
            if (_idleQuipTimer != null && _idleQuipTimer.IsActive())
            {
                _idleQuipTimer.Kill();
            }

            // Float overload, so the delay can fall anywhere between the configured min and max.
            float duration = UnityEngine.Random.Range((float)GameManager.Config.minIdleQuipDelay, (float)GameManager.Config.maxIdleQuipDelay);
            _idleQuipTimer = DOVirtual.DelayedCall(duration, ShowIdleQuip);
        }

        private void StopIdleQuipTimer()
        {
            if (_idleQuipTimer != null && _idleQuipTimer.IsActive())
            {
                _idleQuipTimer.Kill();
            }
        }

        /// <summary>
        /// Combat may have ended while the timer ran. Needs _unit.Character to be non-null for the
        /// personality lookup.
        /// </summary>
        private void ShowIdleQuip()
        {
            // In case we idled too long
            if (!CombatManager.Instance.IsCombatActive)
            {
                return;
            }

            _idleQuipTimer = null;
            string quip = Localize.GetQuip(_unit.Character.Personality, QuipType.Idle);
            if (!string.IsNullOrEmpty(quip))
            {
                CombatUIManager.Instance.ShowQuip(_unit, quip);
            }
        }

        /// <summary>
        /// Makes this unit receive hand-panel clicks, shows its view and resets the play counter.
        /// Needs SetHandPanel and SetUnitView first.
        /// </summary>
        public void Activate()
        {
            _activated = true;
            _numCardsPlayed = 0;

            _handPanel.IsActive = true;
            _handPanel.OnCardSelected += OnCardSelected;

            _unit.View.SetActive(true);

            _state = ControllerState.Default;
        }

        /// <summary>
        /// Undoes Activate and removes the button and input listeners StartTurn adds. Removing the
        /// ECA click listener when it was never added has no effect on a UnityEvent.
        /// </summary>
        public void Deactivate()
        {
            _activated = false;

            _handPanel.IsActive = false;
            _handPanel.OnCardSelected -= OnCardSelected;

            CombatUIManager.Instance.TurnOrderPanel.SetActionsLeft(0);

            if (_unit.View != null)
            {
                _unit.View.SetActive(false);
            }

            CombatUIManager.Instance.EndTurnButton.onClick.RemoveListener(OnEndTurnButton);
            CombatUIManager.Instance.DrawCardButton.onClick.RemoveListener(OnDrawCard);
            CombatUIManager.Instance.ECAButton.onClick.RemoveListener(OnECAButton);

            InputManager.Instance.RemoveListener(InputManager.CombatActions.Boost, OnDrawCard);
            InputManager.Instance.RemoveListener(InputManager.CombatActions.EndTurn, OnEndTurnButton);

            CombatUIManager.Instance.RetreatButton.onClick.RemoveListener(OnRetreat);
        }

        /// <summary>
        /// Same reduction as BoostCost, but without the ability bonus. For example, 10 energy with
        /// efficiency 30 leaves 70%, about 7 before rounding. Efficiency of 100, or a rounded
        /// result of 0, spends nothing.
        /// </summary>
        public void UseEnergy(int amount)
        {
            //last chance to reduce the amount if certain research is in place
            float energyEfficiency = _unit.Stats[StatType.EnergyEfficiency];
            if (GameManager.State.HasResearch("Research_Energy_Cost_2"))
            {
                energyEfficiency += 20;
            }
            else if (GameManager.State.HasResearch("Research_Energy_Cost_1"))
            {
                energyEfficiency += 10;
            }
            energyEfficiency = Mathf.Clamp(energyEfficiency, 0, 100);

            float energyAfterEfficiency = 100f - energyEfficiency;
            int finalEnergy = Stats.RoundToInt(amount * (energyAfterEfficiency / 100f));

            if (finalEnergy > 0)
            {
                GameManager.State.UseEnergyRaw(finalEnergy);
            }
        }

        /// <summary>
        /// Called back when a played card is held in the queue rather than resolved. It stores the
        /// card with the stats snapshot from before it was selected, so cancel can restore them. It
        /// shows the card in the queued panel and returns to Default so another card can be picked.
        /// The stored nextCardType then limits which hand cards stay enabled.
        /// </summary>
        public void CardQueued(PlayCardAction action, CardType nextCardType)
        {
            action.card.IsQueued = true;
            _queuedCards.Add(new QueuedCard { action = action, statsBackup = _previousStats, nextCardType = nextCardType });

            // Clear hand panel highlight
            int handIndex = _unit.Hand.Cards.IndexOf(action.card);
            if (handIndex != -1)
            {
                _handPanel.SetCardHighlight(handIndex, CardHighlight.None);
            }

            CombatUIManager.Instance.QueuedCardsPanel.QueueCard(_handPanel.CardPanels[action.cardIndex]);
            UpdateEnabledCards();
            _state = ControllerState.Default;
        }

        /// <summary>
        /// Called back when a card action ends. On success it counts the play, may flag the card
        /// for recycling and discards every queued card. On failure the count is unchanged: forced
        /// plays and environmental cards end the turn, and other cards just return to Default so
        /// the player can try again.
        /// </summary>
        public void CardFinished(bool success, PlayCardAction action)
        {
            // A dead unit ignores this callback; OnUnitKilled ends its turn instead.
            if (_unit.IsDead)
            {
                return;
            }
            Debug.Log("CardFinished " + success);
            _state = ControllerState.Default;

            // Clear hand panel highlight
            int handIndex = _unit.Hand.Cards.IndexOf(action.card);
            if (handIndex != -1)
            {
                _handPanel.SetCardHighlight(handIndex, CardHighlight.None);
            }

            CombatUIManager.Instance.ShowSpecialCard(null);

            if (success)
            {
                _numCardsPlayed++;

                // Environmental cards never recycle. RecycleChance is a percentage, so 25 means a
                // 25% chance. CardAnimationFinished reads the flag to show the recycle popup.
                if (!action.card.HasProperty("environmental"))
                {
                    if (UnityEngine.Random.Range(0f, 100f) < _unit.Stats[StatType.RecycleChance])
                    {
                        action.recycle = true;
                    }
                }

                // The queued cards are used up by this play. The played card itself is discarded
                // later, in CardAnimationFinished.
                foreach (QueuedCard queuedCard in _queuedCards)
                {
                    CombatUIManager.Instance.QueuedCardsPanel.Dequeue();
                    _unit.Discard(queuedCard.action.card);
                }
                _queuedCards.Clear();
                UpdateEnabledCards();
            }
            else
            {
                // A forced unit has no end-turn button or input hooked, so without this delayed
                // EndTurn a failed forced play would leave the turn open.
                if ((_unit.Stats[StatType.Confusion] > 0f || _unit.Stats[StatType.Fear] > 0f) && !action.card.HasProperty("environmental"))
                {
                    DOVirtual.DelayedCall(0.2f, EndTurn);
                }
                if (action.card.HasProperty("environmental"))
                {
                    _unit.Discard(action.card);
                    EndTurn();
                }
            }
        }

        /// <summary>
        /// Last callback of a play. It discards the card, then ends the turn after 0.2 seconds once
        /// plays reach CardsToPlay or the unit is feared or confused. Otherwise it shows the
        /// actions left: with CardsToPlay 2, one play shows 1 left, and a second play ends the
        /// turn.
        /// </summary>
        public void CardAnimationFinished(PlayCardAction action)
        {
            if (_unit.IsDead)
            {
                return;
            }

            if (action.recycle)
            {
                _unit.View.ShowTextPopup(Localize.GetText("Stat/RecycleChance", Localize.TextTable.Stats), new Color(0f, 0.75f, 0f));
            }

            _unit.Discard(action.card);

            if (!_unit.IsDead)
            {
                if (_numCardsPlayed >= _unit.Stats[StatType.CardsToPlay] || _unit.Stats[StatType.Confusion] > 0f
                || _unit.Stats[StatType.Fear] > 0f)
                {
                    CombatUIManager.Instance.EndTurnButton.interactable = false;
                    DOVirtual.DelayedCall(0.2f, EndTurn);
                    return;
                }
            }

            CombatUIManager.Instance.TurnOrderPanel.SetActionsLeft((int)_unit.Stats[StatType.CardsToPlay] - _numCardsPlayed);
        }

        /// <summary>
        /// Targets picked by a forced Fear or Confusion play, or null for normal plays this turn.
        /// </summary>
        public List<CombatUnit> GetCardTargets()
        {
            return _autoTargets;
        }

        /// <summary>
        /// Forced play under Fear. With a chance of fearIdlePercentage (30 means 30%), the turn
        /// just ends. Otherwise a random enabled attack card is played at random targets, and the
        /// turn ends if no card or target exists. It takes the same stats snapshot and state change
        /// as OnCardSelected but skips its queue and play-count checks.
        /// </summary>
        private void HandleFear()
        {
            // Idle percent check
            if (UnityEngine.Random.value < GameManager.Config.fearIdlePercentage/100f)
            {
                EndTurn();
                return;
            }

            // Pick card randomly
            List<Card> filteredCards = _unit.Hand.Cards.FindAll((c) =>
            {
                bool filter = c.IsAttack && c.Enabled;
                return filter;
            });

            if (filteredCards.Count == 0)
            {
                EndTurn();
                return;
            }

            Card card = filteredCards[UnityEngine.Random.Range(0, filteredCards.Count)];
            // The index is in the full hand, not the filtered list, because the hand panel and the
            // action use hand positions.
            int cardIndex = _unit.Hand.Cards.IndexOf(card);

            // Pick a target
            _autoTargets = _unit.PickRandomTargets(card, true);
            if (_autoTargets.Count == 0)
            {
                EndTurn();
                return;
            }

            // Set new stats so we can undo
            _previousStats = _unit.Stats.Clone();

            _handPanel.SetCardHighlight(cardIndex, CardHighlight.Highlight);
            _state = ControllerState.Executing;
            _actionDelegate(_unit, new PlayCardAction { unit = _unit, cardIndex = cardIndex, card = card });
        }

        /// <summary>
        /// Works like HandleFear, but any enabled card qualifies, the end-turn chance comes from
        /// confusionEndTurnPercentage, and PickRandomTargets is passed false instead of true.
        /// </summary>
        private void HandleConfusion()
        {
            // Chance to end turn
            if (UnityEngine.Random.value < GameManager.Config.confusionEndTurnPercentage / 100f)
            {
                EndTurn();
                return;
            }

            // Pick random card
            List<Card> filteredCards = _unit.Hand.Cards.FindAll((Card c) =>
            {
                bool filter = c.Enabled;
                return filter;
            });

            if (filteredCards.Count == 0)
            {
                EndTurn();
                return;
            }

            Card card = filteredCards[UnityEngine.Random.Range(0, filteredCards.Count)];
            int cardIndex = _unit.Hand.Cards.IndexOf(card);

            // Pick a target
            _autoTargets = _unit.PickRandomTargets(card, false);
            if (_autoTargets.Count == 0)
            {
                EndTurn();
                return;
            }

            // Set new stats so we can undo
            _previousStats = _unit.Stats.Clone();

            _handPanel.SetCardHighlight(cardIndex, CardHighlight.Highlight);
            _state = ControllerState.Executing;
            _actionDelegate(_unit, new PlayCardAction { unit = _unit, cardIndex = cardIndex, card = card });
        }

        /// <summary>
        /// Shared exit for every turn-ending path. It stops the idle quip, disables the ECA and
        /// end-turn buttons, then hands control back through the delegate. Listener removal is left
        /// to Deactivate.
        /// </summary>
        private void EndTurn()
        {
            StopIdleQuipTimer();
            CombatUIManager.Instance.TurnOrderPanel.EnableECAButton(false, null);
            CombatUIManager.Instance.EndTurnButton.interactable = false;
            if (_endTurnDelegate != null)
            {
                _endTurnDelegate(_unit);
            }
        }

        private void OnEnergyChanged(int newEnergy, int oldEnergy)
        {
            CombatUIManager.Instance.DrawCardButton.interactable = GameManager.State.EnergyAvailable(BoostCost());
        }

        /// <summary>
        /// Undoes only the most recently queued card. It pops it from the panel and the list,
        /// unmarks it, and restores the stats snapshot from before its selection. StatsChanged is
        /// raised so listeners see the restored values. Nothing happens while executing or when
        /// nothing is queued.
        /// </summary>
        private void OnCancelPressed()
        {
            if (_state != ControllerState.Default)
            {
                return;
            }

            if (_queuedCards.Count > 0)
            {
                CombatUIManager.Instance.QueuedCardsPanel.Dequeue();
                QueuedCard queued = _queuedCards[_queuedCards.Count - 1];
                queued.action.card.IsQueued = false;
                queued.statsBackup.CopyTo(_unit.Stats);
                Events.StatsChanged(_unit);
                _queuedCards.RemoveAt(_queuedCards.Count - 1);
                UpdateEnabledCards();
            }
        }

        /// <summary>
        /// Ignored while the card selector is open; otherwise the retreat goes through the same
        /// action delegate as card plays.
        /// </summary>
        private void OnRetreat()
        {
            if (CombatUIManager.Instance.IsSelectingCards)
            {
                return;
            }

            _actionDelegate(_unit, new RetreatAction());
        }

        /// <summary>
        /// Enables each hand panel from its card's Enabled flag, further limited to the required
        /// type when the last queued card set a nextCardType. For example, if that card requires
        /// type X, an enabled card of type Y is set disabled, but queued cards keep their plain
        /// Enabled state. The loop stops at the shorter of the hand and the panel list.
        /// </summary>
        private void UpdateEnabledCards()
        {
            QueuedCard queuedCard = (_queuedCards.Count > 0 ? _queuedCards[_queuedCards.Count - 1] : null);
            for (int i = 0; i < _unit.Hand.Cards.Count; i++)
            {
                if (i >= _handPanel.CardPanels.Count)
                {
                    break;
                }
                if (queuedCard == null || queuedCard.nextCardType == CardType.None || _unit.Hand[i].IsQueued)
                {
                    _handPanel.CardPanels[i].SetEnabled(_unit.Hand.Cards[i].Enabled);
                }
                else
                {
                    _handPanel.CardPanels[i].SetEnabled(_unit.Hand.Cards[i].Enabled && _unit.Hand[i].Type == queuedCard.nextCardType);
                }
            }
        }

        /// <summary>
        /// Unqueues every card without discarding it or restoring stats. This differs from
        /// CardFinished's success path, which discards them, and from cancel, which restores stats.
        /// </summary>
        private void ClearQueuedCards()
        {
            foreach (QueuedCard queuedCard in _queuedCards)
            {
                CombatUIManager.Instance.QueuedCardsPanel.Dequeue();
                queuedCard.action.card.IsQueued = false;
            }
            _queuedCards.Clear();
            UpdateEnabledCards();
        }

        /// <summary>
        /// Reached by button or input; it does nothing while a card is executing or the card
        /// selector is open. Queued cards return to the hand first.
        /// </summary>
        private void OnEndTurnButton()
        {
            if (_state != ControllerState.Default || CombatUIManager.Instance.IsSelectingCards)
            {
                return;
            }

            ClearQueuedCards();

            if (_numCardsPlayed == 0)
            {
                // Add an end turn modifier that lets this unit play another card
                string description = CultureInfo.CurrentCulture.TextInfo.ToTitleCase(Localize.GetText("Combat/EndTurn").ToLower());
                _unit.Stats.AddModifier(StatType.CardsToPlay, 1f, 1, new GenericCallbackModifier { Description = "End Turn", LocalizedDescription = description });
            }

            AudioManager.PlayUISound("End Turn");

            EndTurn();
        }

        /// <summary>
        /// Emergency boost from button or input. The interactable check makes the input shortcut
        /// follow the button's availability. One debug setting turns this into a single plain draw
        /// at draw cost; the other skips spending the boost charge and energy.
        /// </summary>
        private void OnDrawCard()
        {
            if (CombatUIManager.Instance.IsSelectingCards)
            {
                return;
            }


            if (!CombatUIManager.Instance.DrawCardButton.interactable)
            {
                return;
            }

            bool treatBoostAsDrawCard = GameManager.Settings.GetBool("Debug/Boost acts as Draw Card");
            bool freeBoost = GameManager.Settings.GetBool("Debug/Free Boost");
            if (treatBoostAsDrawCard)
            {
                AudioManager.PlayUISound("Draw Card");
                _unit.DrawCard(false);
                if (!freeBoost)
                {
                    UseEnergy(GameManager.Config.cardDrawEnergyCost);
                }
                return;
            }

            // Both buttons stay off during the boost sequence. End turn is turned back on after
            // the heal, but the draw button is not turned back on here.
            CombatUIManager.Instance.EndTurnButton.interactable = false;
            CombatUIManager.Instance.DrawCardButton.interactable = false;

            if (!freeBoost)
            {
                _unit.NumBoosts -= 1;
                // Uses UseEnergyRaw because BoostCost already includes efficiency, so it is not
                // applied twice.
                GameManager.State.UseEnergyRaw(BoostCost(), true, true);
                if (_unit.NumBoosts <= 0)
                {
                    CombatUIManager.Instance.DrawCardButton.GetComponent<BoostButton>().SetUsed(true);
                }

                AudioManager.PlayUISound("Emergency Boost");
            }

            AudioManager.PlayUISound("Draw Card");
            _unit.DrawCard(false);

            // Boost in total: one immediate draw, a second draw 0.3 s later, then 0.3 s after that
            // a shield heal. The heal is emergencyBoostShieldRestorePercentage of MaxShields, so
            // 40% of 50 is 20, and UnitBoosted fires after it.
            Sequence sequence = DOTween.Sequence();
            sequence.Append(DOVirtual.DelayedCall(0.3f, delegate 
            {
                AudioManager.PlayUISound("Draw Card");
                _unit.DrawCard(false);
            }));

            sequence.Append(DOVirtual.DelayedCall(0.3f, delegate
            {
                _unit.Heal(_unit.Stats[StatType.MaxShields] * GameManager.Instance.config.emergencyBoostShieldRestorePercentage / 100f, 0f);

                CombatUIManager.Instance.EndTurnButton.interactable = true;

                Events.UnitBoosted(_unit);
            }));
        }

        /// <summary>
        /// Spends 15 energy directly, draws ECACardsDrawn cards and opens a selector for one of
        /// them; OnECACardPicked handles the result.
        /// </summary>
        private void OnECAButton()
        {
            if (_state == ControllerState.Executing || CombatUIManager.Instance.IsSelectingCards)
            {
                return;
            }

            GameManager.State.UseEnergyRaw(15, true, false);

            AudioManager.PlayUISound("Emergency Boost");

            Card[] cards = CombatManager.Instance.DrawECACards(GameManager.Config.ECACardsDrawn);
            CombatUIManager.Instance.SelectCards(cards, 1, Localize.GetText("Combat/Improvise"), Localize.GetText("Combat/ECASelectCards"), OnECACardPicked);
        }

        /// <summary>
        /// Cancelling or picking nothing ends the turn. Otherwise the picked card is added to the
        /// end of the hand as this unit's card, and PlayECAAfterCardSelector plays it once the
        /// selector queue finishes. The button is disabled if energy no longer covers another use.
        /// </summary>
        private void OnECACardPicked(bool isValid, List<Card> picked)
        {
            if (!isValid || picked.Count == 0)
            {
                EndTurn();
                return;
            }

            if (!GameManager.State.EnergyAvailable(GameManager.Config.ECAEnergyCost))
            {
                string reason = Localize.GetText("UI/NotEnoughEnergy");
                CombatUIManager.Instance.TurnOrderPanel.EnableECAButton(false, reason);
            }

            // Temporarily equip the card
            Card card = picked[0];
            card.Owner = _unit;
            card.Character = _unit.Character;
            _unit.Hand.AddCard(card);
            _unit.UpdateCardEnabledStatus();

            // Wait for card selector to complete before playing the card
            CombatUIManager.Instance.OnCardSelectorQueueComplete += PlayECAAfterCardSelector;
        }

        /// <summary>
        /// Unsubscribes itself first so it runs once, then plays the last hand card, which is the
        /// ECA card added just before.
        /// </summary>
        private void PlayECAAfterCardSelector()
        {
            CombatUIManager.Instance.OnCardSelectorQueueComplete -= PlayECAAfterCardSelector;
            CombatUIManager.Instance.ShowSpecialCard(_unit.Hand.Cards[_unit.Hand.Count - 1]);
            OnCardSelected(_unit.Hand.Count - 1);
        }

        /// <summary>
        /// Entry point for hand clicks and ECA plays. A click while executing with a selector open
        /// cancels that selector instead. While cards are queued, the new card must match the last
        /// nextCardType and the CardsToPlay limit is not checked. With an empty queue, plays must
        /// be below CardsToPlay. Before the delegate runs, stats are cloned for undo and the state
        /// becomes Executing.
        /// </summary>
        private void OnCardSelected(int index)
        {
            // If there is a selector visible, cancel it
            if (_state == ControllerState.Executing && CombatUIManager.Instance.ActiveSelector != null)
            {
                CombatUIManager.Instance.ActiveSelector.Cancel();
                return;
            }

            if (_state != ControllerState.Default || CombatUIManager.Instance.IsSelectingCards)
            {
                return;
            }

            if (_queuedCards.Count > 0)
            {
                QueuedCard queuedCard = _queuedCards[_queuedCards.Count - 1];
                Card queued = _unit.Hand[index];
                if (queuedCard.nextCardType != CardType.None && queued.Type != queuedCard.nextCardType)
                {
                    return;
                }
            }
            else if (_numCardsPlayed >= _unit.Stats[StatType.CardsToPlay])
            {
                return;
            }

            if (index < 0 || index >= _unit.Hand.Count)
            {
                Debug.LogError("Card index out of bounds: " + index);
                foreach (Card card in _unit.Hand.Cards)
                {
                    Debug.LogError(card.Name);
                }
                return;
            }

            if (_actionDelegate != null)
            {
                StopIdleQuipTimer();
                // Set new stats so we can undo
                _previousStats = _unit.Stats.Clone();

                _handPanel.SetCardHighlight(index, CardHighlight.Highlight);
                CombatUIManager.Instance.HideCharacterInfo();

                _state = ControllerState.Executing;
                _actionDelegate(_unit, new PlayCardAction { unit = _unit, cardIndex = index, card = _unit.Hand[index] });
            }
        }

        /// <summary>
        /// Gets every unit's death event but acts only for this unit. It blocks further play, hides
        /// the view and ends the turn if it was this unit's active turn.
        /// </summary>
        private void OnUnitKilled(CombatUnit unit)
        {
            if (unit == _unit)
            {
                // Player was killed, there's nothing to do
                _unit.CanPlayThisTurn = false;
                _unit.View.Hide(true);

                // If it's our turn, end it
                if (CombatManager.Instance.GetCurrentUnit() == _unit && _activated)
                {
                    EndTurn();
                }
            }
        }
    }
}
