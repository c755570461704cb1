/*
 * Runs one AI-controlled combat unit's turn by driving a Panda behaviour tree compiled from the
 * unit's AIScript. StartTurn applies status checks and start-of-turn draws, then enables the tree.
 * The tree calls the [Task] methods below. Selector tasks fill the shared _autoTargets list,
 * condition tasks read its first entry, and PlayCard or PlayCardTagged hand a PlayCardAction to
 * the action delegate. The result comes back through CardFinished and CardAnimationFinished, which
 * set _cardStatus so the running play task can succeed or fail on a later tick. EndTurn returns
 * control through the end-turn delegate and stops the tree; the Watchdog ends the turn if the tree
 * keeps finishing without ending it.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Panda;
using DG.Tweening;

namespace Derelicts
{   
    public class AIUnitController : MonoBehaviour, IUnitController
    {
        public bool pauseOnStart;

        /// <summary>
        /// The unit this controller drives. Every task reads its stats, hand, team or active
        /// effects, and OnUnitKilled compares incoming units against it.
        /// </summary>
        CombatUnit _unit;
        /// <summary>
        /// Receives each PlayCardAction this controller builds. The outcome of that play comes back
        /// later through CardFinished and CardAnimationFinished, not as a return value.
        /// </summary>
        UnitActionDelegate _actionDelegate;
        /// <summary>
        /// Invoked once per EndTurn call to hand the turn back, with this controller's unit as the
        /// argument.
        /// </summary>
        EndUnitTurnDelegate _endTurnDelegate;
        UnitView _unitView;
        /// <summary>
        /// Only Deactivate reads this panel. SetHandPanel must have been called before the first
        /// Deactivate.
        /// </summary>
        HandPanel _handPanel;

        /// <summary>
        /// Cards played this turn. StartTurn resets it, and CardFinished raises it for each
        /// successful play, recycled ones included. CanPlayCard compares it with CardsToPlay,
        /// CardAnimationFinished uses it for the actions-left display, and EndTurn checks it for
        /// zero.
        /// </summary>
        int _numCardsPlayed;
        /// <summary>
        /// Draws made by the DrawCard task this turn, reset in StartTurn. The draws StartTurn makes
        /// itself do not add to it, so the tree still gets its one extra draw.
        /// </summary>
        int _numCardsDrawn;

        /// <summary>
        /// Selection shared by every task. Selectors clear it and add units, conditions read entry
        /// 0, and the play tasks consume it. GetCardTargets returns this same list instance rather
        /// than a copy. Several tasks put the unit itself in it when it is empty, so self is the
        /// default target.
        /// </summary>
        List<CombatUnit> _autoTargets = new List<CombatUnit>();

        /// <summary>
        /// Created and compiled in Initialize and kept disabled until StartTurn, so the tree only
        /// ticks during this unit's turn.
        /// </summary>
        PandaBehaviour _panda;

        /// <summary>
        /// Must run before any other member is used, because it sets the unit, both delegates and
        /// the behaviour tree.
        /// </summary>
        public void Initialize(CombatUnit unit, UnitActionDelegate actionDelegate, EndUnitTurnDelegate endTurnDelegate)
        {
            _unit = unit;
            _actionDelegate = actionDelegate;
            _endTurnDelegate = endTurnDelegate;

            // Subscribes to a static event for every unit's death. OnDestroy removes the handler
            // so a destroyed controller is not called.
            Events.OnUnitKilled += OnUnitKilled;

            // The PandaBehaviour sits on this GameObject, so the [Task] methods of this component
            // are what the script's task names bind to.
            _panda = gameObject.AddComponent<PandaBehaviour>();
            // The tree script comes from the unit's AIScript asset, with one inspector data entry
            // created alongside it.
            _panda.scripts = new[] { unit.AIScript };
            _panda.sourceInfos = new[] { new BehaviourTree.InspectorGuiData() };
            _panda.Apply();
            _panda.Compile();
            // Apply and Compile build the tree. Disabling it straight after keeps it from ticking
            // until StartTurn enables it.
            _panda.enabled = false;
        }

        /// <summary>
        /// Pairs with the subscription in Initialize. Without it, the static event would keep
        /// calling into a destroyed component.
        /// </summary>
        void OnDestroy()
        {
            Events.OnUnitKilled -= OnUnitKilled;
        }

        /// <summary>
        /// Links the view both ways and initializes it with the unit. StartTurn and the popup code
        /// reach the view through _unit.View, so this must run before the first turn.
        /// </summary>
        public void SetUnitView(UnitView unitView)
        {
            _unitView = unitView;
            _unit.View = _unitView;
            _unitView.Initialize(_unit);
        }

        public void SetHandPanel(HandPanel handPanel)
        {
            _handPanel = handPanel;
        }

        /// <summary>
        /// Order matters here. Turn-skipping statuses are checked first, then counters and targets
        /// are reset, then start-of-turn draws happen. Fear and Confusion then divert to scripted
        /// handlers, and room energy bonuses are applied. Only after all of that is the tree
        /// enabled. Each early return leaves the tree disabled, which is what lets the card
        /// callbacks end the turn themselves.
        /// </summary>
        public void StartTurn()
        {
            Debug.Log( "AI: StartTurn: " + _unit.Name);

            // Knockdown and Stun both end the turn at once. Only Stun shows a popup and writes a
            // combat log entry.
            if(_unit.Stats[StatType.Knockdown] > 0 || _unit.Stats[StatType.Stun] > 0 ) {
                if(_unit.Stats[StatType.Stun] > 0) {
                    string stunText = Localize.GetText("Stat/Stun", Localize.TextTable.Stats);
                    _unit.View.ShowTextPopup(stunText, Color.white);
                    CombatManager.Instance.CombatLog.AddCustomEvent(_unit, stunText);
                }
                
                EndTurn();
                return;
            }
    
            // DisableActions ends the turn silently, before counters are reset and before any card
            // is drawn.
            if(_unit.Stats[StatType.DisableActions] > 0) {
                EndTurn();
                return;
            }
            
            // Per-turn counters start at zero here and nowhere else. DrawCard and CanPlayCard
            // depend on that.
            _numCardsPlayed = 0;
            _numCardsDrawn = 0;

            // Clears any target left from the previous turn so the tree starts with no selection.
            _autoTargets.Clear();

            // A start-of-turn draw happens only when Overload is 0. A Player-team unit also needs
            // GameManager.State.Energy above 0; any other team draws regardless. An EnergySurge or
            // EnergyFlux room then gives one more draw, so at most two cards are drawn here.
            if(_unit.Stats[StatType.Overload] == 0) {
                if(GameManager.State.Energy > 0 || _unit.Team != CombatTeam.Player) {
                    _unit.DrawCard(false);

                    if(PlayerController.RoomHasCondition(MapTile.StatusFlags.EnergySurge) || PlayerController.RoomHasCondition(MapTile.StatusFlags.EnergyFlux)) 
                    {
                        _unit.DrawCard(false);
                    }
                }
            }
            
            //Skip Turn, if it has Fear
            if(_unit.Stats[StatType.Fear] > 0) {
                string fearText = Localize.GetText("Stat/Fear", Localize.TextTable.Stats);
                _unit.View.ShowTextPopup(fearText, Color.white);
                CombatManager.Instance.CombatLog.AddCustomEvent(_unit, fearText);

                // After the popup, HandleFear runs half a second later and the tree stays disabled
                // for this turn. Because of that, CardFinished and CardAnimationFinished see the
                // tree disabled and end the turn after the forced card resolves.
                DOVirtual.DelayedCall(.5f, HandleFear);
                return;
            }

            //If Confused - Force Hands to play
            if(_unit.Stats[StatType.Confusion] > 0) {
                string fearText = Localize.GetText("Stat/Confusion", Localize.TextTable.Stats);
                _unit.View.ShowTextPopup(fearText, Color.white);
                CombatManager.Instance.CombatLog.AddCustomEvent(_unit, fearText);

                // Confusion is checked after Fear, so a unit with both goes through HandleFear
                // only. The tree stays disabled here as well.
                DOVirtual.DelayedCall(.5f, HandleConfusion);
                return;
            }
            
            // EnergySurge is tested first. A room flagged with both gets only the surge's chance
            // roll and never the flux's guaranteed bonus.
            if(PlayerController.RoomHasCondition(MapTile.StatusFlags.EnergySurge))
            {
                // Random.value lies in 0..1, so values under .25 give the extra play about one
                // turn in four.
                if(Random.value < .25f) {
                    GenericCallbackModifier modifier = new GenericCallbackModifier {
                        Description = "Energy Surge",
                        LocalizedDescription = Localize.GetText("Map/Hazard/EnergySurge/Name", Localize.TextTable.Default),
                    };
                    
                    // Adds one to CardsToPlay for this turn through a modifier. The popup is shown
                    // only when AddModifier returns non-null.
                    if(_unit.Stats.AddModifier(StatType.CardsToPlay, 1, 0, modifier) != null)
                        _unit.View.ShowTextPopup(Localize.GetText("Combat/Energize", Localize.TextTable.Default), Color.cyan);
                }
            }
            //EnergyFlux = A burst of arcane energy briefly empowers you with an additional action.
            else if(PlayerController.RoomHasCondition(MapTile.StatusFlags.EnergyFlux))
            {
                GenericCallbackModifier modifier = new GenericCallbackModifier {
                    Description = "Energy Flux",
                    LocalizedDescription = Localize.GetText("Map/Hazard/EnergyFlux/Name", Localize.TextTable.Default),
                };
                
                if(_unit.Stats.AddModifier(StatType.CardsToPlay, 1, 0, modifier) != null)
                    _unit.View.ShowTextPopup(Localize.GetText("Combat/Energize", Localize.TextTable.Default), Color.cyan);
            }

            // Shows CardsToPlay, including any surge or flux bonus just added, as the actions
            // left. With a base of 2 and a flux bonus this shows 3.
            CombatUIManager.Instance.TurnOrderPanel.SetActionsLeft((int) _unit.Stats[StatType.CardsToPlay]);

            // The safeguard is zeroed before the Watchdog is hooked, so the new turn's count
            // starts fresh. Reset then restarts the tree from its root instead of resuming where
            // the last turn stopped.
            _loopSafeguard = 0;
            _panda.OnTicked += Watchdog;
            _panda.enabled = true;
            _panda.Reset();
        }

        public void Activate()
        {
            _unit.View.SetActive(true);
        }

        /// <summary>
        /// Clears the actions-left display, deactivates the hand panel and view, then stops the
        /// tree so it cannot act outside this unit's turn.
        /// </summary>
        public void Deactivate()
        {
            CombatUIManager.Instance.TurnOrderPanel.SetActionsLeft(0);
            _handPanel.IsActive = false;
            _unit.View.SetActive(false);
            StopPanda();
        }

        /// <summary>
        /// Does nothing when Initialize has not created the behaviour. Removing the Watchdog
        /// matters because StartTurn adds it again each turn; otherwise handlers would pile up.
        /// </summary>
        public void StopPanda() {
            if (_panda != null)
            {
                _panda.OnTicked -= Watchdog;
                _panda.enabled = false;
            }
        }

        /// <summary>
        /// Counts ticks across the whole turn and is reset only in StartTurn, so the 50-tick limit
        /// covers every tick of the turn where the tree has finished, not each card. Ticks where
        /// the tree is still running, such as waiting on a card, are not counted. Past the limit
        /// the turn is forced to end.
        /// </summary>
        int _loopSafeguard;
        /// <summary>
        /// Handler for the tree's OnTicked event, attached in StartTurn and detached by StopPanda
        /// and EndTurn.
        /// </summary>
        void Watchdog()
        {
            if (_panda.status != Status.Running)
                _loopSafeguard++;

            if (_loopSafeguard > 50)
            {
                // With the limit of 50, the 51st counted tick logs the script and object names and
                // forces EndTurn, which also detaches this handler.
                Debug.LogError($"{_unit.AIScript.name} ({_unit.View.gameObject.name}) is in an infinite loop!");
                EndTurn();
            }
        }

        /// <summary>
        /// Result of the card currently being played. None means still waiting. Success is set by
        /// CardAnimationFinished. Fail is set by CardFinished or by a play task that found no card.
        /// </summary>
        enum CardStatus {
            None,
            Success,
            Fail
        }
        /// <summary>
        /// Written by the card callbacks and read by PlayCard and PlayCardTagged on each tick. The
        /// start of a play task resets it to None.
        /// </summary>
        CardStatus _cardStatus;

        public void CardQueued(PlayCardAction action, CardType nextCardType)
        {

        }

        /// <summary>
        /// Ignored once the unit is dead. Either way the target list is cleared, so a finished play
        /// leaves no selection behind. A success counts toward _numCardsPlayed but does not mark
        /// _cardStatus; that waits for CardAnimationFinished, so a play task keeps running until
        /// the animation ends.
        /// </summary>
        public void CardFinished(bool success, PlayCardAction action)
        {
            if (_unit.IsDead)
                return;

            Debug.Log("AI: CardFinished " + success.ToString());

            _autoTargets.Clear();

            if (success) {
                _numCardsPlayed++;
                
                // Recycle -----
                if (action.card.Source as Equipment != null && !(action.card.HasProperty("environmental")))
                {
                    // Equipment-sourced cards without the "environmental" property may be
                    // recycled. With RecycleChance 30, a roll drawn from 0..100 that lands under
                    // 30 recycles the card, about 30% of the time.
                    if (Random.Range(0f, 100f) < _unit.Stats[StatType.RecycleChance])
                    {
                        action.recycle = true;
                        // Setting action.recycle is what CardAnimationFinished checks to skip the
                        // discard.
                        return;
                    }
                }
            }
            // Fail
            else {
                // A failed play fails the running play task on its next tick.
                _cardStatus = CardStatus.Fail;

                // The tree is disabled only on the Fear or Confusion path, where no task is
                // waiting on the result. In that case the turn ends 0.2 seconds later.
                if( !_panda.enabled) {
                    DOVirtual.DelayedCall(.2f, () => EndTurn());
                }
            }
        }

        /// <summary>
        /// Runs after a played card's animation. It either shows the recycle popup or discards the
        /// card, then marks the play as a success so a waiting PlayCard task can complete.
        /// </summary>
        public void CardAnimationFinished(PlayCardAction action)
        {
            if (_unit.IsDead)
                return;

            Debug.Log("AI: CardAnimationFinished: " + action.card.Name);

            if (action.recycle) {
                _unit.View.ShowTextPopup(Localize.GetText("Stat/RecycleChance", Localize.TextTable.Stats), new Color(0, .75f, 0));
            }

            else {
               _unit.Discard(action.card); 
            }

            // Setting Success here rather than in CardFinished makes the tree wait for the
            // animation before choosing its next action.
            _cardStatus = CardStatus.Success;

            // Actions left equals CardsToPlay minus cards played. With CardsToPlay 3 and two
            // plays, the panel shows 1.
            CombatUIManager.Instance.TurnOrderPanel.SetActionsLeft((int)_unit.Stats[StatType.CardsToPlay] - _numCardsPlayed);

            // The Fear and Confusion paths play a single card with the tree disabled, so their
            // turn ends 0.2 seconds after that card's animation.
            if (!_panda.enabled) {                
                DOVirtual.DelayedCall(.2f, () => EndTurn());          
            }
        }

        /// <summary>
        /// Returns the live selection list itself, not a copy. A later Clear in this class empties
        /// what the caller holds.
        /// </summary>
        public List<CombatUnit> GetCardTargets()
        {
            return _autoTargets;
        }

        /// <summary>
        /// Forced Fear turn. A roll against fearIdlePercentage / 100 may end the turn idle.
        /// Otherwise one random enabled attack card is played at targets from PickRandomTargets.
        /// When no such card or no target exists, the turn ends.
        /// </summary>
        void HandleFear()
        {
            if (Random.value < GameManager.Config.fearIdlePercentage / 100)
            {
                EndTurn();
                return;
            }

            // Only enabled attack cards are eligible. An empty result ends the turn rather than
            // falling back to other cards.
            var cards = _unit.Hand.Cards.FindAll((Card c) => c.IsAttack && c.Enabled);
            if (cards.Count == 0)
            {
                EndTurn();
                return;
            }

            // Picks uniformly among eligible cards, then finds its position in the hand, which
            // PlayCardAction carries alongside the card.
            var card = cards[UnityEngine.Random.Range(0, cards.Count)];
            var cardIndex = _unit.Hand.Cards.IndexOf(card);
            // Replaces _autoTargets with the picked units, so GetCardTargets returns them during
            // this play.
            _autoTargets = _unit.PickRandomTargets(card, true);
            if (_autoTargets.Count == 0)
            {
                EndTurn();
                return;
            }
            // No _cardStatus bookkeeping is needed here. With the tree disabled, the card
            // callbacks end the turn directly.
            _actionDelegate(_unit, new PlayCardAction {
                unit = _unit,
                cardIndex = cardIndex,
                card = card,
            });
        }

        /// <summary>
        /// Forced Confusion turn. It works the same way as HandleFear, but with its own end-turn
        /// percentage, any enabled card rather than only attacks, and false as PickRandomTargets'
        /// second argument.
        /// </summary>
        void HandleConfusion()
        {
            if (Random.value < GameManager.Config.confusionEndTurnPercentage / 100)
            {
                EndTurn();
                return;
            }

            var cards = _unit.Hand.Cards.FindAll((Card c) => c.Enabled);
            if (cards.Count == 0)
            {
                EndTurn();
                return;
            }

            var card = cards[UnityEngine.Random.Range(0, cards.Count)];
            var cardIndex = _unit.Hand.Cards.IndexOf(card);
            _autoTargets = _unit.PickRandomTargets(card, false);
            if (_autoTargets.Count == 0)
            {
                EndTurn();
                return;
            }
            _actionDelegate(_unit, new PlayCardAction {
                unit = _unit,
                cardIndex = cardIndex,
                card = card,
            });
        }

        /// <summary>
        /// Receives every unit's death but acts only on its own. It marks the unit unable to play,
        /// hides the view, and ends the turn only when this unit is the one currently acting.
        /// </summary>
        void OnUnitKilled(CombatUnit unit)
        {
            if (unit == _unit)
            {
                _unit.CanPlayThisTurn = false;
                _unit.View.Hide(true);
                if (CombatManager.Instance.GetCurrentUnit() == _unit)
                    EndTurn();
            }
        }

        /// <summary>
        /// Tree-callable draw, allowed once per turn. The second call in the same turn returns
        /// false without drawing.
        /// </summary>
        [Task]
        bool DrawCard()
        {
            Debug.Log("AI: DrawCard");

            if (_numCardsDrawn > 0)
                return false;

            _unit.DrawCard(false);
            _numCardsDrawn++;
            return true;
        }

        /// <summary>
        /// True while plays remain and the hand is non-empty. With CardsToPlay 2 and one card
        /// played, 1 &gt;= 2 is false, so it returns whether the hand has cards.
        /// </summary>
        [Task]
        bool CanPlayCard()
        {
            Debug.Log("AI: CanPlayCard");

            if (_numCardsPlayed >= _unit.Stats[StatType.CardsToPlay])
                return false;
            return _unit.Hand.Cards.Count > 0;
        }

        /// <summary>
        /// Compares the number of units this unit has summoned with num.
        /// </summary>
        [Task]
        bool SummonedLessThan(int num)
        {
            return _unit.SummonedUnits.Count < num;
        }

        /// <summary>
        /// Counts units on this team, subtracts one for the unit itself, and compares the rest with
        /// num. With three teammates in Units including self and num 3, 2 &lt; 3 gives true.
        /// </summary>
        [Task]
        bool FriendsLessThan(int num)
        {
            Debug.Log("AI: FriendsLessThan");
            List<CombatUnit> friends = CombatManager.Instance.Units.Where(u => u.Team == _unit.Team).ToList();
            Debug.Log("AI: FriendsLessThan. Friends amount: " + friends.Count);
            if (friends.Count - 1 < num)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Counts every unit on other teams, invisible ones included, unlike the enemy selectors
        /// below.
        /// </summary>
        [Task]
        bool EnemiesLessThan(int num)
        {
            Debug.Log("AI: EnemiesLessThan");
            List<CombatUnit> enemies = CombatManager.Instance.Units.Where(u => u.Team != _unit.Team).ToList();
            Debug.Log("AI: enemiesLessThan. enemies amount: " + enemies.Count);
            if (enemies.Count < num)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// The argument is a fraction of MaxShields. With MaxShields 40 and s 0.5, this is true
        /// below 20. A unit with MaxShields 0 gets 0 &lt; 0, which is false.
        /// </summary>
        [Task]
        bool ShieldsLessThan(float s)
        {
            return _unit.Stats[StatType.Shields] < _unit.Stats[StatType.MaxShields] * s;
        }

        /// <summary>
        /// Reads the first selected unit, so a selector or a default-to-self task must have filled
        /// _autoTargets earlier in the tree.
        /// </summary>
        [Task]
        bool TargetHasShieldsLessThan(float s)
        {
            return _autoTargets[0].Stats[StatType.Shields] < _autoTargets[0].Stats[StatType.MaxShields] * s;
        }

        [Task]
        bool ShieldsMoreThan(float s)
        {
            return _unit.Stats[StatType.Shields] > _unit.Stats[StatType.MaxShields] * s;
        }

        /// <summary>
        /// The argument is a fraction of MaxHealth. With MaxHealth 80 and h 0.25, this is true when
        /// Health is below 20.
        /// </summary>
        [Task]
        bool HealthLessThan(float h)
        {
            Debug.Log("AI: HealthLessThan: " + _unit.Stats[StatType.Health] + " " + _unit.Stats[StatType.MaxHealth] * h);
            return _unit.Stats[StatType.Health] < _unit.Stats[StatType.MaxHealth] * h;
        }

        /// <summary>
        /// Same fraction test as HealthLessThan, applied to the first selected unit.
        /// </summary>
        [Task]
        bool TargetHasHealthLessThan(float h)
        {
            Debug.Log("AI: TargetHasHealthLessThan: " + _autoTargets[0].Stats[StatType.Health] + " " + _autoTargets[0].Stats[StatType.MaxHealth] * h);
            return _autoTargets[0].Stats[StatType.Health] < _autoTargets[0].Stats[StatType.MaxHealth] * h;
        }


        /// <summary>
        /// True while the unit's Invisibility stat is above zero.
        /// </summary>
        [Task]
        bool CurrentlyInvisible() {
            bool invis =  _unit.Stats[StatType.Invisibility] > 0;

            Debug.Log("AI: CurrentlyInvisible " + invis.ToString());

            return invis;
        }

        /// <summary>
        /// Plays a card by name, matched case-insensitively against enabled cards in hand; the
        /// first match wins. On the first tick it issues the play, or marks Fail when no card
        /// matches. Each tick it returns Succeed or Fail once _cardStatus is set; while the status
        /// is None the task stays running and is ticked again.
        /// </summary>
        [Task]
        void PlayCard(string cardName)
        {
            // Panda sets isStarting only on the task's first tick, so the play is issued once per
            // run of the task, not once per tick.
            if (Task.current.isStarting)
            {
                Debug.Log("AI: PlayCard: " + cardName);
                _cardStatus = CardStatus.None;
                
                // With nothing selected, the card targets the unit itself.
                if (_autoTargets.Count < 1) {
                    _autoTargets.Add(_unit);
                }

                // cardIndex stays -1 unless an enabled card with the given name is found, and that
                // sentinel selects the failure branch below.
                int cardIndex = -1;
                for(int i = 0; i < _unit.Hand.Cards.Count; i ++) {
                    var card = _unit.Hand.Cards[i];
                    if (string.Equals(card.Name, cardName, System.StringComparison.OrdinalIgnoreCase) && card.Enabled)
                    {
                        cardIndex = i;
                        break;
                    }
                }

                if (cardIndex != -1)
                {
                    _actionDelegate(_unit, new PlayCardAction {
                        unit = _unit,
                        cardIndex = cardIndex,
                        card = _unit.Hand.Cards[cardIndex],
                    });
                }
                else
                {
                    // A missing or disabled card fails the task on this same tick, because the
                    // status check below runs immediately.
                    _cardStatus = CardStatus.Fail;
                }
            }
            
            // Runs on every tick, so the selection is spent by this play. Later ticks and the next
            // task start from an empty list.
            _autoTargets.Clear();
            if (_cardStatus == CardStatus.Success)
            {
                Debug.Log("AI: PlayCard success: " + cardName);
                Task.current.Succeed();
            }
            else if (_cardStatus == CardStatus.Fail)
            {
                Debug.Log("AI: PlayCard fail: " + cardName);
                Task.current.Fail();
            }
        }

        /// <summary>
        /// Plays a card chosen by tag filter from enabled cards in hand. Parsing and filtering
        /// follow the same rules as the other tag tasks. Among cards that pass, those matching the
        /// most optional tags win, and ties are broken at random. Completion works like PlayCard.
        /// </summary>
        [Task]
        void PlayCardTagged(string tagString)
        {
            if (Task.current.isStarting)
            {
                Debug.Log("AI: PlayCardTagged: "+tagString);
                _cardStatus = CardStatus.None;

                if (_autoTargets.Count < 1)
                {
                    _autoTargets.Add(_unit);
                    Debug.Log("AI: PlayCardTagged. Selected the self:" + _unit.Name);
                }

                // Parse the input string
                List<string> includeTags = new List<string>();
                List<string> excludeTags = new List<string>();
                List<string> optionalTags = new List<string>();

                // Splits on comma, semicolon or space, with empties dropped. "+attack -melee fire"
                // gives includes [attack], excludes [melee] and optional [fire].
                string[] tags = tagString.Split(new char[] { ',', ';', ' ' }, System.StringSplitOptions.RemoveEmptyEntries);
                foreach (string tag in tags)
                {
                    if (tag.StartsWith("+"))
                    {
                        includeTags.Add(tag.Substring(1)); // Remove the '+' prefix
                    }
                    else if (tag.StartsWith("-"))
                    {
                        excludeTags.Add(tag.Substring(1)); // Remove the '-' prefix
                    }
                    else
                    {
                        optionalTags.Add(tag);
                    }
                }

                // Filter cards based on the parsed tags
                List<Card> cards = new List<Card>();
                // A card passes if it is enabled, has every include tag and no exclude tag. When
                // there are no include tags, it must also have at least one optional tag. If there
                // are no include and no optional tags, no card passes, so an exclude-only string
                // always ends in Fail.
                foreach (Card card in _unit.Hand.Cards)
                {
                    bool shouldAdd = true;

                    if (!card.Enabled)
                    {
                        shouldAdd = false;
                    }
                    // Check for include tags
                    else if (MatchCardProperties(card, includeTags) < includeTags.Count)
                    {
                        shouldAdd = false; // Exclude if not all include tags are present
                    }
                    // Check for exclude tags
                    else if (MatchCardProperties(card, excludeTags) > 0)
                    {
                        shouldAdd = false; // Exclude if any exclude tag is present
                    }
                    // Check for optional tags if there are no include tags
                    else if (includeTags.Count == 0 && MatchCardProperties(card, optionalTags) == 0)
                    {
                        shouldAdd = false; // Exclude if none of the optional tags are present
                    }

                    if (shouldAdd)
                    {
                        cards.Add(card);
                    }
                }

                // Sort the cards
                var sortedCards = cards
                    .GroupBy(c => MatchCardProperties(c, optionalTags)) // Group cards by number of matching optional tags
                    .OrderByDescending(group => group.Key); // Sort groups by match count, descending

                // Pick a card
                if (sortedCards.Any())
                {
                    // Take all cards from the group with the highest number of matching tags
                    var topMatches = sortedCards.First();

                    // Select a random card from the topmost matches
                    var chosenCard = topMatches.ElementAt(Random.Range(0, topMatches.Count()));
                    // Grouping by optional-match count and taking the highest group favours better
                    // matches. With cards A (attack, fire) and B (attack) and "+attack fire", A
                    // scores 1 and B scores 0, so A is played. IndexOf returns the first equal
                    // entry in the hand.
                    int cardIndex = _unit.Hand.Cards.IndexOf(chosenCard);

                    Debug.Log("picked: " + chosenCard.Name);

                    // Play the chosen card
                    _actionDelegate(_unit, new PlayCardAction
                    {
                        unit = _unit,
                        cardIndex = cardIndex,
                        card = chosenCard
                    });
                }
                else
                {
                    // No card passed the filter, so the task fails on this same tick.
                    _cardStatus = CardStatus.Fail;
                }
            }

            // Runs on every tick, so the selection is spent by this play.
            _autoTargets.Clear();
            if (_cardStatus == CardStatus.Success)
            {
                Debug.Log("AI: PlayCard Tagged success: " + tagString);
                Task.current.Succeed();
            }
            else if (_cardStatus == CardStatus.Fail)
            {
                Debug.Log("AI: PlayCard Tagged *failed: " + tagString);
                Task.current.Fail();
            }   
        }

        /// <summary>
        /// Returns how many entries of tags appear, case-insensitively, among the card's
        /// properties. Each tag counts at most once, but a tag listed twice counts twice. Callers
        /// compare the result with list sizes, so "+fire +fire" still requires just the fire
        /// property.
        /// </summary>
        private int MatchCardProperties(Card card, List<string> tags)
        {
            int matches = 0;
            foreach (string tag in tags)
            {
                foreach (string prop in card.Properties)
                {
                    if (prop.Equals(tag, System.StringComparison.OrdinalIgnoreCase))
                    {
                        matches++;
                        break; // Once a property match is found for this tag, no need to check further properties
                    }
                }
            }
            return matches;
        }

        /// <summary>
        /// True when the first selected unit holds at least amount cards in hand. With nothing
        /// selected it selects the unit itself, and that selection stays for later tasks.
        /// </summary>
        [Task]
        bool IsEnoughCards(int amount = 1) {

            // Resets _cardStatus on its first tick, as the play tasks do.
            if (Task.current.isStarting)
            {
                Debug.Log("AI: IsEnoughCards ");

                _cardStatus = CardStatus.None;
            }

            if (_autoTargets.Count < 1) {
                _autoTargets.Add(_unit);
            }

            bool boolean = false;

            if(_autoTargets[0].Hand.Cards.Count >= amount)
                boolean = true;

            return boolean;
        }

        /// <summary>
        /// Counts properties across the first selected unit's hand that equal tagString, ignoring
        /// case. A card listing the tag twice counts twice. With two fire cards and amount 2, the
        /// result is 2 &gt;= 2, so true.
        /// </summary>
        [Task]
        bool IsEnoughCardsWithTag(string tagString, int amount = 1) {

            if (Task.current.isStarting)
            {
                Debug.Log("AI: IsEnoughCardsWithTag: " + tagString);

                _cardStatus = CardStatus.None;
            }

            if (_autoTargets.Count < 1) {
                _autoTargets.Add(_unit);
            }

            bool boolean = false;
            int result = 0;

            //count how many cards
            foreach (Card card in _autoTargets[0].Hand.Cards) {
                // Every matching property adds one; there is no break after the first match.
                foreach (var tag in card.Properties) {
                    if (tag.Equals(tagString, System.StringComparison.OrdinalIgnoreCase))
                    {
                        result++;
                    }
                }
            }

            Debug.Log("AI: IsEnoughCardsWithTag: Result: " + result);


            //compare
            if(result >= amount)
                boolean = true;

            return boolean;
        }

        /// <summary>
        /// True when any of the unit's own stat modifiers or effects records a CardName equal to
        /// cardName, ignoring case. Modifiers are checked first.
        /// </summary>
        [Task]
        bool IsCardInUse(string cardName)
        {
            for (int i = 0; i < _unit.Stats.modifiers.Count; i++) 
            {
                if (string.Equals(cardName, _unit.Stats.modifiers[i].CardName, System.StringComparison.OrdinalIgnoreCase))
                {
                    Debug.Log(" IsCardInUse >  Modifier: " + cardName + " **");

                    return true;
                }
            }

            for (int i = 0; i < _unit.Effects.Count; i++)
            {
                if (string.Equals(cardName, _unit.Effects[i].CardName, System.StringComparison.OrdinalIgnoreCase))
                {
                    Debug.Log(" IsCardInUse > Effected by: " + cardName);

                    return true;
                }
            }

            return false;
        }


        /// <summary>
        /// Answers whether this unit is currently under any card that fits a tag filter. Matching
        /// cards are gathered from the decks and hands of every unit in combat with the usual tag
        /// rules. The unit's own modifiers and effects are then checked against those card names.
        /// </summary>
        [Task]
        bool IsCardTaggedInUse(string cardTag)
        {
            //Parse the tag
            List<string> includeTags = new List<string>();
            List<string> excludeTags = new List<string>();
            List<string> optionalTags = new List<string>();

            string[] tags = cardTag.Split(new char[] { ',', ';', ' ' }, System.StringSplitOptions.RemoveEmptyEntries);
            foreach (string tag in tags)
            {
                if (tag.StartsWith("+"))
                {
                    includeTags.Add(tag.Substring(1)); // Remove the '+' prefix
                }
                else if (tag.StartsWith("-"))
                {
                    excludeTags.Add(tag.Substring(1)); // Remove the '-' prefix
                }
                else
                {
                    optionalTags.Add(tag);
                }
            }

            // Get the cards
            List<CombatUnit> everybody = CombatManager.Instance.Units.ToList();
            // Uses every unit, friendly or not, because the pool only supplies card names to look
            // for.
            Debug.Log("IsCardTaggedInUse >  everybody.Count: " + everybody.Count + " **");

            // The pool covers each unit's deck and hand only. Cards held anywhere else are not
            // collected.
            List<Card> allTheCards = new List<Card>();
            foreach (CombatUnit friend in everybody) {
                List<Card> deck = friend.Deck.Cards;
                List<Card> hand = friend.Hand.Cards;
                foreach(Card c in deck) 
                {
                    allTheCards.Add(c);
                }
                foreach(Card c in hand) 
                {
                    allTheCards.Add(c);
                }
            }

            Debug.Log("IsCardTaggedInUse > allTheCards.Count: " + allTheCards.Count + " **");

            // Filter cards based on the parsed tags
            List<Card> cards = new List<Card>();
            // Same pass rules as PlayCardTagged. If there are no include and no optional tags,
            // nothing passes and the method returns false.
            foreach (Card card in allTheCards)
            {
                bool shouldFilter = true;

                if (!card.Enabled)
                {
                    shouldFilter = false;
                }
                // Check for include tags
                else if (MatchCardProperties(card, includeTags) < includeTags.Count)
                {
                    shouldFilter = false; // Exclude if not all include tags are present
                }
                // Check for exclude tags
                else if (MatchCardProperties(card, excludeTags) > 0)
                {
                    shouldFilter = false; // Exclude if any exclude tag is present
                }
                // Check for optional tags if there are no include tags
                else if (includeTags.Count == 0 && MatchCardProperties(card, optionalTags) == 0)
                {
                    shouldFilter = false; // Exclude if none of the optional tags are present
                }

                if (shouldFilter)
                {
                    cards.Add(card);
                }
            }

            Debug.Log("IsCardTaggedInUse >  cards.Count: " + cards.Count + " **");

            //Now see if any cards are in use
            for (int i = 0; i < _unit.Stats.modifiers.Count; i++) 
            {
                // Names are the only link between a pooled card and an active modifier or effect,
                // compared ignoring case.
                foreach (Card card in cards) 
                {
                    if (string.Equals(card.Name, _unit.Stats.modifiers[i].CardName, System.StringComparison.OrdinalIgnoreCase))
                    {
                        Debug.Log("IsCardTaggedInUse >  Modifier: " + _unit.Stats.modifiers[i].CardName + " **");

                        return true;
                    }
                }
            }

            for (int i = 0; i < _unit.Effects.Count; i++)
            {
                foreach (Card card in cards) 
                {
                    if (string.Equals(card.Name, _unit.Effects[i].CardName, System.StringComparison.OrdinalIgnoreCase))
                    {
                        Debug.Log("IsCardTaggedInUse > effected: " + _unit.Effects[i].CardName);

                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Checks every unit in combat, on either team, for a modifier or effect carrying cardName.
        /// Each unit's modifiers are checked before its effects.
        /// </summary>
        [Task]
        bool IsCardActiveInCombat(string cardName)
        {
            List<CombatUnit> everybody = CombatManager.Instance.Units.ToList();
            Debug.Log("IsCardActiveInCombat >  everybody.Count: " + everybody.Count + " **");
            
            foreach (var target in everybody)
            {
                for (int i = 0; i < target.Stats.modifiers.Count; i++) 
                {
                    if (string.Equals(cardName, target.Stats.modifiers[i].CardName, System.StringComparison.OrdinalIgnoreCase))
                    {
                        Debug.Log(" IsCardActiveInCombat >  Modifier: " + cardName + " **");

                        return true;
                    }
                }

                for (int i = 0; i < target.Effects.Count; i++)
                {
                    if (string.Equals(cardName, target.Effects[i].CardName, System.StringComparison.OrdinalIgnoreCase))
                    {
                        Debug.Log(" IsCardActiveInCombat > Effected by: " + cardName  + " **");

                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Same test as IsCardInUse, applied to the first selected unit instead of this unit.
        /// </summary>
        [Task]
        bool TargetHasCardUsed(string cardName)
        {
            for (int i = 0; i < _autoTargets[0].Stats.modifiers.Count; i++) 
            {
                if (string.Equals(cardName, _autoTargets[0].Stats.modifiers[i].CardName, System.StringComparison.OrdinalIgnoreCase))
                {
                    Debug.Log("TargetHasCardUsed > Modifier: " + cardName + " *");

                    return true;
                }
            }

            for (int i = 0; i < _autoTargets[0].Effects.Count; i++)
            {
                if (string.Equals(cardName, _autoTargets[0].Effects[i].CardName, System.StringComparison.OrdinalIgnoreCase))
                {
                    Debug.Log("TargetHasCardUsed > effected: " + cardName);

                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Selects the first teammate, in Units order, whose effects or modifiers carry cardName.
        /// Effects are checked before modifiers, and self counts as a teammate. The list is cleared
        /// before searching, so false leaves nothing selected.
        /// </summary>
        [Task]
        bool FindFriendHasCardUsed(string cardName)
        {
            Debug.Log("AI: FindFriendHasCardUsed");
            List<CombatUnit> friends = CombatManager.Instance.Units.Where(u => u.Team == _unit.Team).ToList();
            _autoTargets.Clear();
            
            for (int j = 0; j < friends.Count; j++) 
            {
                for (int i = 0; i < friends[j].Effects.Count; i++)
                {
                    if (string.Equals(cardName, friends[j].Effects[i].CardName, System.StringComparison.OrdinalIgnoreCase))
                    {
                        _autoTargets.Add(friends[j]);
                        Debug.Log("selected: " + _autoTargets[0].Name);

                        return true;
                    }
                }

                for (int i = 0; i < friends[j].Stats.modifiers.Count; i++) 
                {
                    if (string.Equals(cardName, friends[j].Stats.modifiers[i].CardName, System.StringComparison.OrdinalIgnoreCase))
                    {
                        _autoTargets.Add(friends[j]);
                        Debug.Log("selected: " + _autoTargets[0].Name);

                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Enemy version of FindFriendHasCardUsed. It selects the first visible enemy, after the
        /// taunt rule, that has an effect or modifier from cardName.
        /// </summary>
        [Task]
        bool FindTargetHasCardUsed(string cardName)
        {
            Debug.Log("AI: FindEnemyHasCardUsed");
            // Enemies are units on another team with Invisibility 0. Every enemy selector below
            // starts from this set.
            List<CombatUnit> enemies = CombatManager.Instance.Units.Where(u => u.Team != _unit.Team && u.Stats[StatType.Invisibility] == 0).ToList();
            
            // Check if any of the enemies has an Taunt status.
            // Since the opponent (or AI-controlled unit) has Taunt, you will face the temptation to focus attacks on units with Taunt. This makes combat more reactive and less predictable, as you might have planned to attack a different enemy.
            List<CombatUnit> tauntedEnemies = enemies.Where(e => e.Stats.GetValue(StatType.Taunt) > 0).ToList();
            // When any candidate has Taunt, only taunting candidates remain, so taunt overrides
            // every other criterion.
            if(tauntedEnemies.Count > 0)
                enemies = tauntedEnemies;

            // Returns before clearing the list, so with no candidates any earlier selection
            // survives the false result.
            if(enemies.Count == 0)
                return false;

            _autoTargets.Clear();

            for (int j = 0; j < enemies.Count; j++) 
            {
                for (int i = 0; i < enemies[j].Effects.Count; i++)
                {
                    if (string.Equals(cardName, enemies[j].Effects[i].CardName, System.StringComparison.OrdinalIgnoreCase))
                    {
                        _autoTargets.Add(enemies[j]);
                        Debug.Log("selected: " + _autoTargets[0].Name);

                        return true;
                    }
                }

                for (int i = 0; i < enemies[j].Stats.modifiers.Count; i++) 
                {
                    if (string.Equals(cardName, enemies[j].Stats.modifiers[i].CardName, System.StringComparison.OrdinalIgnoreCase))
                    {
                        _autoTargets.Add(enemies[j]);
                        Debug.Log("selected: " + _autoTargets[0].Name);

                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Selects the first teammate carrying neither an effect nor a modifier from cardName.
        /// isSelfIncluded decides whether the unit itself is a candidate. The list is cleared
        /// first, so false leaves nothing selected.
        /// </summary>
        [Task]
        bool FindFriendWithoutCardUsed(string cardName, bool isSelfIncluded = true)
        {
            Debug.Log("AI: FindFriendWithoutCardUsed");
            List<CombatUnit> friends = new List<CombatUnit>();
            if (isSelfIncluded) {
                friends = CombatManager.Instance.Units.Where(u => u.Team == _unit.Team).ToList();
            }else {
                friends = CombatManager.Instance.Units.Where(u => u.Team == _unit.Team && u != _unit).ToList();
            }
            _autoTargets.Clear();
            
            for (int j = 0; j < friends.Count; j++) {
                // hasCard stays true only when no effect and no modifier carries the name, and
                // true is what makes the teammate selectable.
                bool hasCard = true;
                for (int i = 0; i < friends[j].Effects.Count; i++)
                {
                    if (string.Equals(cardName, friends[j].Effects[i].CardName, System.StringComparison.OrdinalIgnoreCase))
                    {
                        hasCard = false;
                    }
                }

                for (int i = 0; i < friends[j].Stats.modifiers.Count; i++) 
                {
                    if (string.Equals(cardName, friends[j].Stats.modifiers[i].CardName, System.StringComparison.OrdinalIgnoreCase))
                    {
                        hasCard = false;
                    }
                }

                if(hasCard) {
                    _autoTargets.Add(friends[j]);
                    Debug.Log("selected: " + _autoTargets[0].Name);

                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Picks a random visible enemy, after the taunt rule, that carries no effect or modifier
        /// from cardName. No candidates returns false before clearing; no enemy lacking the card
        /// returns false with the list cleared.
        /// </summary>
        [Task]
        bool FindTargetWithoutCardUsed(string cardName)
        {
            Debug.Log("AI: FindEnemyWithoutCardUsed");
            List<CombatUnit> enemies = CombatManager.Instance.Units.Where(u => u.Team != _unit.Team && u.Stats[StatType.Invisibility] == 0).ToList();
            
            // Check if any of the enemies has an Taunt status.
            // Since the opponent (or AI-controlled unit) has Taunt, you will face the temptation to focus attacks on units with Taunt. This makes combat more reactive and less predictable, as you might have planned to attack a different enemy.
            List<CombatUnit> tauntedEnemies = enemies.Where(e => e.Stats.GetValue(StatType.Taunt) > 0).ToList();
            if(tauntedEnemies.Count > 0)
                enemies = tauntedEnemies;

            if(enemies.Count == 0)
                return false;

            _autoTargets.Clear();

            // Create a temporary list to store potential targets
            List<CombatUnit> potentialTargets = new List<CombatUnit>();

            // Collect potential targets that don't have the card
            for (int j = 0; j < enemies.Count; j++)
            {
                bool hasCard = true;
                for (int i = 0; i < enemies[j].Effects.Count; i++)
                {
                    if (string.Equals(cardName, enemies[j].Effects[i].CardName, System.StringComparison.OrdinalIgnoreCase))
                    {
                        hasCard = false;
                    }
                }

                for (int i = 0; i < enemies[j].Stats.modifiers.Count; i++)
                {
                    if (string.Equals(cardName, enemies[j].Stats.modifiers[i].CardName, System.StringComparison.OrdinalIgnoreCase))
                    {
                        hasCard = false;
                    }
                }

                if (hasCard)
                {
                    potentialTargets.Add(enemies[j]);
                }
            }

            // Randomly select one target from potential targets
            if (potentialTargets.Count > 0)
            {
                // Uniform pick over all qualifying enemies, unlike the friend version, which takes
                // the first.
                int randomIndex = UnityEngine.Random.Range(0, potentialTargets.Count);
                _autoTargets.Add(potentialTargets[randomIndex]);
                Debug.Log("selected: " + _autoTargets[0].Name);

                return true;
            }

            return false;
        }

        /// <summary>
        /// Selects the first visible enemy, after the taunt rule, under any card that fits the tag
        /// filter. Candidate names come from the decks and hands of all units, filtered with the
        /// usual rules. Modifiers are checked before effects for each enemy.
        /// </summary>
        [Task]
        bool FindTargetWithTagInUse(string cardTag)
        {
            //Parse the tag
            List<string> includeTags = new List<string>();
            List<string> excludeTags = new List<string>();
            List<string> optionalTags = new List<string>();

            Debug.Log("FindTargetWithTagInUse >  tag: " + cardTag + " **");

            string[] tags = cardTag.Split(new char[] { ',', ';', ' ' }, System.StringSplitOptions.RemoveEmptyEntries);
            foreach (string tag in tags)
            {
                if (tag.StartsWith("+"))
                {
                    includeTags.Add(tag.Substring(1)); // Remove the '+' prefix
                }
                else if (tag.StartsWith("-"))
                {
                    excludeTags.Add(tag.Substring(1)); // Remove the '-' prefix
                }
                else
                {
                    optionalTags.Add(tag);
                }
            }


            // Get the cards
            List<CombatUnit> enemies = CombatManager.Instance.Units.Where(u => u.Team != _unit.Team && u.Stats[StatType.Invisibility] == 0).ToList();
            
            // Check if any of the enemies has an Taunt status.
            // Since the opponent (or AI-controlled unit) has Taunt, you will face the temptation to focus attacks on units with Taunt. This makes combat more reactive and less predictable, as you might have planned to attack a different enemy.
            List<CombatUnit> tauntedEnemies = enemies.Where(e => e.Stats.GetValue(StatType.Taunt) > 0).ToList();
            if(tauntedEnemies.Count > 0)
                enemies = tauntedEnemies;

            if(enemies.Count == 0)
                return false;

            // Card names are gathered from every unit, not just enemies, since the filter concerns
            // which cards exist, not who holds them.
            List<Card> allTheCards = new List<Card>();
            foreach (CombatUnit friend in CombatManager.Instance.Units.ToList()) {
                List<Card> deck = friend.Deck.Cards;
                List<Card> hand = friend.Hand.Cards;
                foreach(Card c in deck) 
                {
                    allTheCards.Add(c);
                }
                foreach(Card c in hand) 
                {
                    allTheCards.Add(c);
                }
            }

            // Filter cards based on the parsed tags
            List<Card> cards = new List<Card>();
            foreach (Card card in allTheCards)
            {
                bool shouldFilter = true;

                if (!card.Enabled)
                {
                    shouldFilter = false;
                }
                // Check for include tags
                else if (MatchCardProperties(card, includeTags) < includeTags.Count)
                {
                    shouldFilter = false; // Exclude if not all include tags are present
                }
                // Check for exclude tags
                else if (MatchCardProperties(card, excludeTags) > 0)
                {
                    shouldFilter = false; // Exclude if any exclude tag is present
                }
                // Check for optional tags if there are no include tags
                else if (includeTags.Count == 0 && MatchCardProperties(card, optionalTags) == 0)
                {
                    shouldFilter = false; // Exclude if none of the optional tags are present
                }

                if (shouldFilter)
                {
                    cards.Add(card);
                }
            }

            // Cleared only after the candidate check passed. A false result from here on leaves
            // nothing selected.
            _autoTargets.Clear();

            // Enemies are searched in list order and the first match is taken, so the selection is
            // deterministic for a given Units order.
            foreach(CombatUnit target in enemies) 
            {
                for (int i = 0; i < target.Stats.modifiers.Count; i++)
                {
                    foreach (Card card in cards) 
                    {
                        if (string.Equals(card.Name, target.Stats.modifiers[i].CardName, System.StringComparison.OrdinalIgnoreCase))
                        {
                            Debug.Log("FindTargetWithTagInUse >  tag: " + cardTag + " Modifier: " + target.Stats.modifiers[i].CardName + " **");
                            
                            _autoTargets.Add(target);
                            Debug.Log("selected: " + _autoTargets[0].Name);

                            return true;
                        }
                    }
                }

                for (int i = 0; i < target.Effects.Count; i++)
                {
                    foreach (Card card in cards) 
                    {
                        if (string.Equals(card.Name, target.Effects[i].CardName, System.StringComparison.OrdinalIgnoreCase))
                        {
                            Debug.Log("FindTargetWithTagInUse >  tag: " + cardTag + " effected: " + target.Effects[i].CardName);
                            
                            _autoTargets.Add(target);
                            Debug.Log("selected: " + _autoTargets[0].Name);

                            return true;
                        }
                    }
                }
            }

            Debug.Log("FindTargetWithTagInUse >  tag: " + cardTag + " cards.Count: " + cards.Count + " ** False, didn't found target!");

            return false;
        }

        /// <summary>
        /// Counts how many modifiers and effects on the first selected unit came from cards fitting
        /// the tag filter, then compares that count with limit. Modifiers and effects are counted
        /// separately, each at most once.
        /// </summary>
        [Task]
        bool IsAmountOfEffectsWithTagInTargetLessThan(string cardTag, int limit)
        {
            //Parse the tag
            List<string> includeTags = new List<string>();
            List<string> excludeTags = new List<string>();
            List<string> optionalTags = new List<string>();

            string[] tags = cardTag.Split(new char[] { ',', ';', ' ' }, System.StringSplitOptions.RemoveEmptyEntries);
            foreach (string tag in tags)
            {
                if (tag.StartsWith("+"))
                {
                    includeTags.Add(tag.Substring(1)); // Remove the '+' prefix
                }
                else if (tag.StartsWith("-"))
                {
                    excludeTags.Add(tag.Substring(1)); // Remove the '-' prefix
                }
                else
                {
                    optionalTags.Add(tag);
                }
            }

            // Get the cards
            List<Card> allTheCards = new List<Card>();
            foreach (CombatUnit friend in CombatManager.Instance.Units.ToList()) {
                List<Card> deck = friend.Deck.Cards;
                List<Card> hand = friend.Hand.Cards;
                foreach(Card c in deck) 
                {
                    allTheCards.Add(c);
                }
                foreach(Card c in hand) 
                {
                    allTheCards.Add(c);
                }
            }

            // Filter cards based on the parsed tags
            List<Card> cards = new List<Card>();
            foreach (Card card in allTheCards)
            {
                bool shouldFilter = true;

                if (!card.Enabled)
                {
                    shouldFilter = false;
                }
                // Check for include tags
                else if (MatchCardProperties(card, includeTags) < includeTags.Count)
                {
                    shouldFilter = false; // Exclude if not all include tags are present
                }
                // Check for exclude tags
                else if (MatchCardProperties(card, excludeTags) > 0)
                {
                    shouldFilter = false; // Exclude if any exclude tag is present
                }
                // Check for optional tags if there are no include tags
                else if (includeTags.Count == 0 && MatchCardProperties(card, optionalTags) == 0)
                {
                    shouldFilter = false; // Exclude if none of the optional tags are present
                }

                if (shouldFilter)
                {
                    cards.Add(card);
                }
            }

            // Each modifier or effect counts once even when several pooled cards share its name,
            // because the inner loop breaks on the first match.
            int amountOfEffects = 0;
            

            //Now see if any cards are in use
            for (int i = 0; i < _autoTargets[0].Stats.modifiers.Count; i++) 
            {
                foreach (Card card in cards) 
                {
                    if (string.Equals(card.Name, _autoTargets[0].Stats.modifiers[i].CardName, System.StringComparison.OrdinalIgnoreCase))
                    {
                        amountOfEffects++;
                        break;
                    }
                }
            }

            for (int i = 0; i < _autoTargets[0].Effects.Count; i++)
            {
                foreach (Card card in cards) 
                {
                    if (string.Equals(card.Name, _autoTargets[0].Effects[i].CardName, System.StringComparison.OrdinalIgnoreCase))
                    {
                        amountOfEffects++;
                        break;
                    }
                }
            }

            // Strictly less. With two matching modifiers and one matching effect, limit 3 gives 3
            // < 3, which is false, while limit 4 gives true.
            if(amountOfEffects < limit) {
                Debug.Log("IsAmountOfEffectsWithTagInTargetLessThan >  amountOfEffects: " + amountOfEffects + " limit: " + limit + " >> True!");
                return true;
            }

            Debug.Log("IsAmountOfEffectsWithTagInTargetLessThan >  amountOfEffects: " + amountOfEffects + " limit: " + limit + " >> False!");
            return false;
        }

        /// <summary>
        /// Same counting and comparison as the target version, also on the first selected unit.
        /// Only the log text differs, so a friend-selecting task must run first for the name to
        /// hold.
        /// </summary>
        [Task]
        bool IsAmountOfEffectsWithTagInFriendLessThan(string cardTag, int limit)
        {
            //Parse the tag
            List<string> includeTags = new List<string>();
            List<string> excludeTags = new List<string>();
            List<string> optionalTags = new List<string>();

            string[] tags = cardTag.Split(new char[] { ',', ';', ' ' }, System.StringSplitOptions.RemoveEmptyEntries);
            foreach (string tag in tags)
            {
                if (tag.StartsWith("+"))
                {
                    includeTags.Add(tag.Substring(1)); // Remove the '+' prefix
                }
                else if (tag.StartsWith("-"))
                {
                    excludeTags.Add(tag.Substring(1)); // Remove the '-' prefix
                }
                else
                {
                    optionalTags.Add(tag);
                }
            }

            // Get the cards
            List<Card> allTheCards = new List<Card>();
            foreach (CombatUnit friend in CombatManager.Instance.Units.ToList()) {
                List<Card> deck = friend.Deck.Cards;
                List<Card> hand = friend.Hand.Cards;
                foreach(Card c in deck) 
                {
                    allTheCards.Add(c);
                }
                foreach(Card c in hand) 
                {
                    allTheCards.Add(c);
                }
            }

            // Filter cards based on the parsed tags
            List<Card> cards = new List<Card>();
            foreach (Card card in allTheCards)
            {
                bool shouldFilter = true;

                if (!card.Enabled)
                {
                    shouldFilter = false;
                }
                // Check for include tags
                else if (MatchCardProperties(card, includeTags) < includeTags.Count)
                {
                    shouldFilter = false; // Exclude if not all include tags are present
                }
                // Check for exclude tags
                else if (MatchCardProperties(card, excludeTags) > 0)
                {
                    shouldFilter = false; // Exclude if any exclude tag is present
                }
                // Check for optional tags if there are no include tags
                else if (includeTags.Count == 0 && MatchCardProperties(card, optionalTags) == 0)
                {
                    shouldFilter = false; // Exclude if none of the optional tags are present
                }

                if (shouldFilter)
                {
                    cards.Add(card);
                }
            }

            // Each matching modifier or effect adds one, as in the target version.
            int amountOfEffects = 0;
            

            //Now see if any cards are in use
            for (int i = 0; i < _autoTargets[0].Stats.modifiers.Count; i++) 
            {
                foreach (Card card in cards) 
                {
                    if (string.Equals(card.Name, _autoTargets[0].Stats.modifiers[i].CardName, System.StringComparison.OrdinalIgnoreCase))
                    {
                        amountOfEffects++;
                        break;
                    }
                }
            }

            for (int i = 0; i < _autoTargets[0].Effects.Count; i++)
            {
                foreach (Card card in cards) 
                {
                    if (string.Equals(card.Name, _autoTargets[0].Effects[i].CardName, System.StringComparison.OrdinalIgnoreCase))
                    {
                        amountOfEffects++;
                        break;
                    }
                }
            }

            if(amountOfEffects < limit) {
                Debug.Log("IsAmountOfEffectsWithTagInFriendLessThan >  amountOfEffects: " + amountOfEffects + " limit: " + limit + " >> True!");
                return true;
            }

            Debug.Log("IsAmountOfEffectsWithTagInFriendLessThan >  amountOfEffects: " + amountOfEffects + " limit: " + limit + " >> False!");
            return false;
        }


        /// <summary>
        /// Selects the first teammate, self included, whose count of negative modifiers plus
        /// negative effects reaches atLeast. With atLeast 2, one negative modifier and one negative
        /// effect qualify. The list is cleared first.
        /// </summary>
        [Task]
        bool FindFriendWithNegativeEffect(int atLeast = 1)
        {
            Debug.Log("AI >  FindFriendWithNegativeEffect.");
            List<CombatUnit> friends = CombatManager.Instance.Units.Where(u => u.Team == _unit.Team).ToList();
            _autoTargets.Clear();

            bool boolean = false;
            
            for (int j = 0; j < friends.Count; j++) 
            {
                int result = 0;

                for (int i = 0; i < friends[j].Stats.modifiers.Count; i++) 
                {
                    if(friends[j].Stats.modifiers[i].IsNegative()) 
                    {
                        result++;
                        Debug.Log("AI >  FindFriendWithNegativeEffect:"+ friends[j].Stats.modifiers[i].StatType);
                    }
                }

                for (int i = 0; i < friends[j].Effects.Count; i++)
                {
                    if(friends[j].Effects[i].IsNegative()) 
                    {
                        result++;

                        Debug.Log("AI >  FindFriendWithNegativeEffect:  " + friends[j].Effects[i].CardName);
                    }
                }

                // Inclusive threshold. The loop breaks on the first qualifying teammate, so later
                // teammates are not considered.
                if(result >= atLeast) 
                {
                    boolean = true;

                    _autoTargets.Add(friends[j]);
                    Debug.Log("selected: " + _autoTargets[0].Name);

                    break;
                }

            }

            if(boolean) {
                Debug.Log("AI >  FindFriendWithNegativeEffect >> True!");
            }else {
                Debug.Log("AI >  FindFriendWithNegativeEffect >> False!");
            }

            return boolean;
        }


        /// <summary>
        /// Selects the first visible enemy, after the taunt rule, whose positive modifiers plus
        /// positive effects reach atLeast. The flag named failure is the found flag, true when a
        /// target was chosen.
        /// </summary>
        [Task]
        bool FindTargetWithPositiveEffect(int atLeast = 1)
        {
            Debug.Log("AI >  FindTargetWithPositiveEffect.");
            List<CombatUnit> enemies = CombatManager.Instance.Units.Where(u => u.Team != _unit.Team && u.Stats[StatType.Invisibility] == 0).ToList();
            
            // Check if any of the enemies has an Taunt status.
            // Since the opponent (or AI-controlled unit) has Taunt, you will face the temptation to focus attacks on units with Taunt. This makes combat more reactive and less predictable, as you might have planned to attack a different enemy.
            List<CombatUnit> tauntedEnemies = enemies.Where(e => e.Stats.GetValue(StatType.Taunt) > 0).ToList();
            if(tauntedEnemies.Count > 0)
                enemies = tauntedEnemies;

            // There is no candidate-count check before this, so with no enemies the list is still
            // cleared and false is returned.
            _autoTargets.Clear();

            bool failure = false;
            
            for (int j = 0; j < enemies.Count; j++) 
            {
                int result = 0;

                for (int i = 0; i < enemies[j].Stats.modifiers.Count; i++) 
                {
                    if(enemies[j].Stats.modifiers[i].IsPositive()) 
                    {
                        result++;
                    }
                }

                for (int i = 0; i < enemies[j].Effects.Count; i++)
                {
                    if(enemies[j].Effects[i].IsPositive()) 
                    {
                        result++;
                    }
                }

                if(result >= atLeast) 
                {
                    failure = true;

                    _autoTargets.Add(enemies[j]);
                    Debug.Log("selected: " + _autoTargets[0].Name);

                    break;
                }

            }

            if(failure) {
                Debug.Log("AI >  FindTargetWithPositiveEffect >> True!");
            }else {
                Debug.Log("AI > FindTargetWithPositiveEffect >> False!");
                return false;
            }

            return true;
        }

        /// <summary>
        /// True when the first selected unit, or the unit itself when nothing is selected, has at
        /// least one positive modifier or effect. The loops do not stop early, but the result is
        /// the same.
        /// </summary>
        [Task]
        bool HasPositiveEffect()
        {
            Debug.Log("AI > HasPositiveEffect.");

            if (_autoTargets.Count < 1) {
                _autoTargets.Add(_unit);
            }

            bool hasEffect = false;
            
            for (int i = 0; i < _autoTargets[0].Stats.modifiers.Count; i++) 
            {
                if(_autoTargets[0].Stats.modifiers[i].IsPositive()) 
                {
                    hasEffect = true;
                }
            }

            for (int i = 0; i < _autoTargets[0].Effects.Count; i++)
            {
                if(_autoTargets[0].Effects[i].IsPositive()) 
                {
                    hasEffect = true;
                }
            }


            if(hasEffect) {
                Debug.Log("AI >  HasPositiveEffect >> True!");

                return true;
            }

            Debug.Log("AI > HasPositiveEffect >> False!");

            return false;
        }

        /// <summary>
        /// Mirror of HasPositiveEffect using IsNegative, with the same default to self.
        /// </summary>
        [Task]
        bool HasNegativeEffect()
        {
            Debug.Log("AI > HasNegativeEffect.");

            if (_autoTargets.Count < 1) {
                _autoTargets.Add(_unit);
            }

            bool hasEffect = false;
            
            for (int i = 0; i < _autoTargets[0].Stats.modifiers.Count; i++) 
            {
                if(_autoTargets[0].Stats.modifiers[i].IsNegative()) 
                {
                    hasEffect = true;
                }
            }

            for (int i = 0; i < _autoTargets[0].Effects.Count; i++)
            {
                if(_autoTargets[0].Effects[i].IsNegative()) 
                {
                    hasEffect = true;
                }
            }


            if(hasEffect) {
                Debug.Log("AI >  HasNegativeEffect >> True!");

                return true;
            }

            Debug.Log("AI > HasNegativeEffect >> False!");

            return false;
        }

        /// <summary>
        /// Picks a random visible enemy, after the taunt rule, that is under none of the cards
        /// fitting the tag filter. If nothing passes the filter, every enemy qualifies.
        /// </summary>
        [Task]
        bool FindTargetWithoutThisTagInUse(string cardTag)
        {
            //Parse the tag
            List<string> includeTags = new List<string>();
            List<string> excludeTags = new List<string>();
            List<string> optionalTags = new List<string>();

            Debug.Log("FindTargetWithoutThisTagInUse >  tag: " + cardTag + " **");

            string[] tags = cardTag.Split(new char[] { ',', ';', ' ' }, System.StringSplitOptions.RemoveEmptyEntries);
            foreach (string tag in tags)
            {
                if (tag.StartsWith("+"))
                {
                    includeTags.Add(tag.Substring(1)); // Remove the '+' prefix
                }
                else if (tag.StartsWith("-"))
                {
                    excludeTags.Add(tag.Substring(1)); // Remove the '-' prefix
                }
                else
                {
                    optionalTags.Add(tag);
                }
            }


            // Get the cards
            List<CombatUnit> enemies = CombatManager.Instance.Units.Where(u => u.Team != _unit.Team && u.Stats[StatType.Invisibility] == 0).ToList();

            // Check if any of the enemies has an Taunt status.
            // Since the opponent (or AI-controlled unit) has Taunt, you will face the temptation to focus attacks on units with Taunt. This makes combat more reactive and less predictable, as you might have planned to attack a different enemy.
            List<CombatUnit> tauntedEnemies = enemies.Where(e => e.Stats.GetValue(StatType.Taunt) > 0).ToList();
            if(tauntedEnemies.Count > 0)
                enemies = tauntedEnemies;

            Debug.Log("FindTargetWithoutThisTagInUse >  tag: " + cardTag + "  everybody.Count: " + enemies.Count + " **");

            // Returns before clearing, so an earlier selection survives when no enemy is a
            // candidate.
            if(enemies.Count == 0)
                return false;

            List<Card> allTheCards = new List<Card>();
            foreach (CombatUnit friend in CombatManager.Instance.Units.ToList()) {
                List<Card> deck = friend.Deck.Cards;
                List<Card> hand = friend.Hand.Cards;
                foreach(Card c in deck) 
                {
                    allTheCards.Add(c);
                }
                foreach(Card c in hand) 
                {
                    allTheCards.Add(c);
                }
            }

            Debug.Log("FindTargetWithoutThisTagInUse >  tag: " + cardTag + " allTheCards.Count: " + allTheCards.Count + " **");

            // Filter cards based on the parsed tags
            List<Card> cards = new List<Card>();
            foreach (Card card in allTheCards)
            {
                bool shouldFilter = true;

                if (!card.Enabled)
                {
                    shouldFilter = false;
                }
                // Check for include tags
                else if (MatchCardProperties(card, includeTags) < includeTags.Count)
                {
                    shouldFilter = false; // Exclude if not all include tags are present
                }
                // Check for exclude tags
                else if (MatchCardProperties(card, excludeTags) > 0)
                {
                    shouldFilter = false; // Exclude if any exclude tag is present
                }
                // Check for optional tags if there are no include tags
                else if (includeTags.Count == 0 && MatchCardProperties(card, optionalTags) == 0)
                {
                    shouldFilter = false; // Exclude if none of the optional tags are present
                }

                if (shouldFilter)
                {
                    cards.Add(card);
                }
            }

            Debug.Log("FindTargetWithoutThisTagInUse >  tag: " + cardTag + " cards.Count: " + cards.Count + " **");

            _autoTargets.Clear();

            // Collects every qualifying enemy first so the final pick can be uniform.
            List<CombatUnit> potentialTargets = new List<CombatUnit>();

            for(int j = 0; j < enemies.Count; j ++) 
            {
                // Stays true only when no modifier or effect on this enemy matches a filtered card
                // name.
                bool shouldFilter = true;

                for (int i = 0; i < enemies[j].Stats.modifiers.Count; i++)
                {
                    foreach (Card card in cards) 
                    {
                        if (string.Equals(card.Name, enemies[j].Stats.modifiers[i].CardName, System.StringComparison.OrdinalIgnoreCase))
                        {
                            shouldFilter = false;
                        }
                    }
                }

                for (int i = 0; i < enemies[j].Effects.Count; i++)
                {
                    foreach (Card card in cards) 
                    {
                        if (string.Equals(card.Name, enemies[j].Effects[i].CardName, System.StringComparison.OrdinalIgnoreCase))
                        {
                            shouldFilter = false;
                        }
                    }
                }

                if(shouldFilter) {
                    potentialTargets.Add(enemies[j]);
                }
            }

            // Randomly select one target from potential targets
            if (potentialTargets.Count > 0)
            {
                int randomIndex = UnityEngine.Random.Range(0, potentialTargets.Count);
                _autoTargets.Add(potentialTargets[randomIndex]);
                Debug.Log("selected: " + _autoTargets[0].Name);

                return true;
            }

            return false;
        }

        /// <summary>
        /// Checks effects only, by HasTag, not modifiers. With withCurrentTag true it selects the
        /// first enemy holding an effect with the tag. With false it selects the first enemy
        /// holding none.
        /// </summary>
        [Task]
        bool FindTargetWithEffect(string effectTag, bool withCurrentTag)
        {
            List<CombatUnit> enemies = CombatManager.Instance.Units.Where(u => u.Team != _unit.Team && u.Stats[StatType.Invisibility] == 0).ToList();
            
            // Check if any of the enemies has an Taunt status.
            // Since the opponent (or AI-controlled unit) has Taunt, you will face the temptation to focus attacks on units with Taunt. This makes combat more reactive and less predictable, as you might have planned to attack a different enemy.
            List<CombatUnit> tauntedEnemies = enemies.Where(e => e.Stats.GetValue(StatType.Taunt) > 0).ToList();
            if(tauntedEnemies.Count > 0)
                enemies = tauntedEnemies;

            Debug.Log("FindTargetWithEffect >  tag: " + effectTag + "  everybody.Count: " + enemies.Count + " **");

            if(enemies.Count == 0)
                return false;

            _autoTargets.Clear();
            
            for(int j = 0; j < enemies.Count; j ++) 
            {
                bool hasTheTagSomewhere = false;

                // For withCurrentTag false, a tagged effect only marks this enemy, and the search
                // moves to the next enemy after the loop.
                for (int i = 0; i < enemies[j].Effects.Count; i++)
                {
                    if (enemies[j].Effects[i].HasTag(effectTag)) 
                    {
                        Debug.Log("FindTargetWithEffect MATCH! >  tag: " + effectTag + " Found with: " + enemies[j].Effects[i].CardName);

                        if(withCurrentTag) {
                            _autoTargets.Add(enemies[j]);

                            Debug.Log("selected: " + _autoTargets[0].Name);

                            return true;
                        } else {
                            hasTheTagSomewhere = true;
                        }
                    }
                }

                if(!withCurrentTag && !hasTheTagSomewhere) {
                    _autoTargets.Add(enemies[j]);
                    Debug.Log("selected: " + _autoTargets[0].Name);

                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Sums Shields and MaxShields over teammates that have MaxShields above 0. Returns true
        /// when the total is at or below the fraction. Teammates 30 and 20 max with 20 current and
        /// min 0.5 give 20 &gt; 25 false, so true. No shielded teammates gives 0 &gt; 0, so true.
        /// </summary>
        [Task]
        bool IsTeamShieldsLessThan(float min)
        {   
            Debug.Log("AI: IsTeamShieldsLessThan");
            List<CombatUnit> friends = CombatManager.Instance.Units.Where(u => u.Team == _unit.Team && u.Stats[StatType.MaxShields] > 0).ToList();
            float maxTeamShieldAmount = 0;
            float currentTeamShieldAmount = 0;

            for(int i = 0; i < friends.Count; i ++) 
            {
                maxTeamShieldAmount = maxTeamShieldAmount + friends[i].Stats[StatType.MaxShields];
                currentTeamShieldAmount = currentTeamShieldAmount + friends[i].Stats[StatType.Shields];
            }

            Debug.Log("AI: IsTeamShieldsLessThan. CurrentTeamShieldAmount: " + currentTeamShieldAmount + " limit: " + maxTeamShieldAmount);

            // The comparison is inverted, so equality counts as less than and returns true.
            if(currentTeamShieldAmount > (maxTeamShieldAmount * min))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Same comparison as IsTeamShieldsLessThan but on Health, over teammates with Health above
        /// 0. Maxima 100 and 50 with 60 current and min 0.5 give 60 &gt; 75 false, so true.
        /// </summary>
        [Task]
        bool IsTeamHealthLessThan(float min)
        {
            Debug.Log("AI: IsTeamHealthLessThan");
            List<CombatUnit> friends = CombatManager.Instance.Units.Where(u => u.Team == _unit.Team && u.Stats[StatType.Health] > 0).ToList();
            float maxTeamHealth = 0;
            float currentTeamHealth = 0;

            for(int i = 0; i < friends.Count; i ++) 
            {
                maxTeamHealth = maxTeamHealth + friends[i].Stats[StatType.MaxHealth];
                currentTeamHealth = currentTeamHealth + friends[i].Stats[StatType.Health];
            }

            Debug.Log("AI: IsTeamHealthLessThan. CurrentTeamHealth: " + currentTeamHealth + " limit " + maxTeamHealth * min);
            if(currentTeamHealth > (maxTeamHealth * min))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// True when any living teammate, self included, is below its own MaxHealth fraction.
        /// Unlike the team total, one badly hurt unit is enough.
        /// </summary>
        [Task]
        bool IsAllyHealthLessThan(float min)
        {
            Debug.Log("AI: IsAllyHealthLessThan");
            List<CombatUnit> friends = CombatManager.Instance.Units.Where(u => u.Team == _unit.Team && u.Stats[StatType.Health] > 0).ToList();
            bool atLeastOneLessThanMin = false;

            for(int i = 0; i < friends.Count; i ++) 
            {
                if(friends[i].Stats[StatType.Health] < friends[i].Stats[StatType.MaxHealth] * min) {
                    Debug.Log("AI: IsAllyHealthLessThan. Health: " + friends[i].Stats[StatType.Health] + " limit: " + friends[i].Stats[StatType.MaxHealth] * min);
                    atLeastOneLessThanMin = true;
                }
            }

            Debug.Log("AI: IsAllyHealthLessThan. Return: " + atLeastOneLessThanMin);
            return atLeastOneLessThanMin;
        }

        /// <summary>
        /// Sums shields over units on other teams with MaxShields above 0, invisible ones included.
        /// True only when current exceeds max times min, so no such units gives 0 &gt; 0, which is
        /// false.
        /// </summary>
        [Task]
        bool IsEnemyTeamShieldsMoreThan(float min)
        {   
            Debug.Log("AI: IsEnemyTeamShieldsMoreThan");
            List<CombatUnit> friends = CombatManager.Instance.Units.Where(u => u.Team != _unit.Team && u.Stats[StatType.MaxShields] > 0).ToList();
            float maxTeamShieldAmount = 0;
            float currentTeamShieldAmount = 0;

            for(int i = 0; i < friends.Count; i ++) 
            {
                maxTeamShieldAmount = maxTeamShieldAmount + friends[i].Stats[StatType.MaxShields];
                currentTeamShieldAmount = currentTeamShieldAmount + friends[i].Stats[StatType.Shields];
            }

            Debug.Log("AI: IsEnemyTeamShieldsMoreThan. Max:" + maxTeamShieldAmount + " Current:" + currentTeamShieldAmount  +  " Percentage: " + (maxTeamShieldAmount * min));
            if(currentTeamShieldAmount > maxTeamShieldAmount * min)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Selects the teammate with the highest (isMost) or lowest value of a stat named by arg.
        /// The unit itself is skipped unless it is the only teammate.
        /// </summary>
        [Task]
        bool SelectFriendlyWithStatType(string arg, bool isMost)
        {
            StatType toFind = StatType.None;

            try {
                // Enum.Parse maps a member name, case-sensitively, or a numeric string to a
                // StatType. Any parse error makes the task return false.
                toFind = (StatType) System.Enum.Parse(typeof(StatType), arg);
            }catch(System.Exception ex) {
                Debug.Log("AI: SelectFriendlyWithStatType. Error: " + ex + ". With " + arg);
                return false;
            }

            // StatType.None is rejected, whether it was named directly or reached through a
            // number.
            if(toFind == StatType.None) {
                Debug.Log("AI: SelectFriendlyWithStatType. StatType: None. With " + arg);
                return false;
            }
            
            List<CombatUnit> friends = CombatManager.Instance.Units.Where(u => u.Team == _unit.Team).ToList();
            Debug.Log("AI: SelectFriendlyWithStatType > Friends: " + friends.Count);
            if(friends.Count < 1)
                return false;

            // The starting index avoids self when self is first and others exist. With [self, A
            // Health 10, B Health 4] and isMost false, the search starts at A and B wins with 4.
            // Ties keep the earlier unit, because comparisons are strict.
            int unitIndex = (friends[0] == _unit && friends.Count > 1) ? 1 : 0;
            for(int i = 0; i < friends.Count; i ++) 
            {
                if(friends[i] != _unit) 
                {
                    if(isMost) {
                        if(friends[i].Stats[toFind] > friends[unitIndex].Stats[toFind]) 
                        {
                            unitIndex = i;
                        }
                    }
                    else {
                        if(friends[i].Stats[toFind] < friends[unitIndex].Stats[toFind]) 
                        {
                            unitIndex = i;
                        }
                    }
                }
            }

            
            _autoTargets.Clear();
            _autoTargets.Add(friends[unitIndex]);
            Debug.Log("selected: " + _autoTargets[0].Name);
            return true;
        }

        /// <summary>
        /// Enemy version of the stat selector, over visible enemies after the taunt rule. It has no
        /// self to skip, so it starts at index 0, and ties keep the earlier enemy.
        /// </summary>
        [Task]
        bool SelectTargetWithStatType(string arg, bool isMost)
        {
            StatType toFind = StatType.None;

            try {
                toFind = (StatType) System.Enum.Parse(typeof(StatType), arg);
            }catch(System.Exception ex) {
                Debug.Log("AI: SelectTargetWithStatType. Error: " + ex + ". With " + arg);
                return false;
            }

            if(toFind == StatType.None) {
                Debug.Log("AI: SelectTargetWithStatType. StatType: None. With " + arg);
                return false;
            }

            Debug.Log("AI: SelectTargetWithStatType : " + arg);

            List<CombatUnit> enemies = CombatManager.Instance.Units.Where(u => u.Team != _unit.Team && u.Stats[StatType.Invisibility] == 0).ToList();
            
            // Check if any of the enemies has an Taunt status.
            // Since the opponent (or AI-controlled unit) has Taunt, you will face the temptation to focus attacks on units with Taunt. This makes combat more reactive and less predictable, as you might have planned to attack a different enemy.
            List<CombatUnit> tauntedEnemies = enemies.Where(e => e.Stats.GetValue(StatType.Taunt) > 0).ToList();
            if(tauntedEnemies.Count > 0)
                enemies = tauntedEnemies;


            Debug.Log("AI: SelectTargetWithStatType > enemies: " + enemies.Count);
            if(enemies.Count < 1)
                return false;

            int unitIndex = 0;
            for(int i = 0; i < enemies.Count; i ++) 
            {
                if(isMost) {
                    if(enemies[i].Stats[toFind] > enemies[unitIndex].Stats[toFind]) 
                    {
                        unitIndex = i;
                    }
                }
                else {
                    if(enemies[i].Stats[toFind] < enemies[unitIndex].Stats[toFind]) 
                    {
                        unitIndex = i;
                    }
                }
            }

            _autoTargets.Clear();
            _autoTargets.Add(enemies[unitIndex]);
            Debug.Log("selected: " + _autoTargets[0].Name);
            return true;
        }

        /// <summary>
        /// Uniform pick over all teammates, the unit itself included.
        /// </summary>
        [Task]
        bool SelectRandomFriendly()
        {
            Debug.Log("AI: Select Random Friendly");
            List<CombatUnit> friends = CombatManager.Instance.Units.Where(u => u.Team == _unit.Team).ToList();
            if(friends.Count == 0)
                return false;
            
            _autoTargets.Clear();
            _autoTargets.Add(friends[UnityEngine.Random.Range(0, friends.Count)]);
            Debug.Log("selected: " + _autoTargets[0].Name);
            return true;
        }

        /// <summary>
        /// Uniform pick over visible enemies after the taunt rule. Returns false before clearing
        /// when there are none.
        /// </summary>
        [Task]
        bool SelectRandomTarget()
        {
            Debug.Log("AI: SelectRandomTarget");
            List<CombatUnit> enemies = CombatManager.Instance.Units.Where(u => u.Team != _unit.Team && u.Stats[StatType.Invisibility] == 0).ToList();
            
            // Check if any of the enemies has an Taunt status.
            // Since the opponent (or AI-controlled unit) has Taunt, you will face the temptation to focus attacks on units with Taunt. This makes combat more reactive and less predictable, as you might have planned to attack a different enemy.
            List<CombatUnit> tauntedEnemies = enemies.Where(e => e.Stats.GetValue(StatType.Taunt) > 0).ToList();
            if(tauntedEnemies.Count > 0)
                enemies = tauntedEnemies;

            if(enemies.Count == 0)
                return false;

            _autoTargets.Clear();
            _autoTargets.Add(enemies[UnityEngine.Random.Range(0, enemies.Count)]);
            Debug.Log("selected: " + _autoTargets[0].Name);
            return true;
        }

        /// <summary>
        /// Picks at random among teammates whose Name equals unitName exactly, case-sensitively,
        /// unlike the card-name tasks.
        /// </summary>
        [Task]
        bool SelectFriend(string unitName)
        {
            Debug.Log("AI: SelectFriend - Name : " + unitName);
            List<CombatUnit> friends = CombatManager.Instance.Units.Where(u => u.Team == _unit.Team && u.Name == unitName).ToList();
            if(friends.Count == 0)
                return false;
            
            _autoTargets.Clear();
            _autoTargets.Add(friends[UnityEngine.Random.Range(0, friends.Count)]);
            Debug.Log("selected: " + _autoTargets[0].Name);
            return true;
        }

        /// <summary>
        /// Same name test as SelectFriend, but it leaves _autoTargets untouched.
        /// </summary>
        [Task]
        bool HasFriend(string unitName)
        {
            Debug.Log("AI: HasFriend - Name : " + unitName);
            List<CombatUnit> friends = CombatManager.Instance.Units.Where(u => u.Team == _unit.Team && u.Name == unitName).ToList();
            if(friends.Count == 0)
                return false;
            return true;
        }

        /// <summary>
        /// True when any unit on another team, invisible or not, has a Level strictly above min.
        /// With min 1, only level 2 and above counts.
        /// </summary>
        [Task]
        bool IsEnemyLevelOver(int min = 1)
        {
            Debug.Log("AI: SelectTargetWithMeleeCards");
            List<CombatUnit> enemies = CombatManager.Instance.Units.Where(u => u.Team != _unit.Team).ToList();

            foreach(CombatUnit enemy in enemies) {
                if(enemy.Level > min) 
                {
                    return true;
                }
            }

            return false;
        }

         /// <summary>
         /// Reads the first selected unit, so a target must already be selected.
         /// </summary>
         [Task]
        bool TargetHasShields()
        {
            return _autoTargets[0].Stats[StatType.Shields] > 0;
        }

        /// <summary>
        /// Reads the first selected unit's Stun stat, so a target must already be selected.
        /// </summary>
        [Task]
        bool TargetIsStunned()
        {
            return _autoTargets[0].Stats[StatType.Stun] > 0;
        }

        /// <summary>
        /// Builds a multi-unit target group from the visible units in one battlefield column:
        /// column 3 for a Player-team unit, otherwise column 0. The taunt rule applies. One unit
        /// becomes the primary target and adjacent units are added after it.
        /// </summary>
        [Task]
        bool SelectRandomArea(int numTargets)    // 1 or 3
        {
            //Get the frontLineUnits
            CombatUnit[] frontLineUnits = CombatManager.Instance.Battlefield.GetUnitsInColumn(_unit.Team == CombatTeam.Player ? 3 : 0).Where(u => u.Stats[StatType.Invisibility] == 0).ToArray();
            // An empty column fails the task before the list is cleared.
            if(frontLineUnits.Length == 0)
                return false;

            // Check if any of the enemies has an Taunt status.
            // Since the opponent (or AI-controlled unit) has Taunt, you will face the temptation to focus attacks on units with Taunt. This makes combat more reactive and less predictable, as you might have planned to attack a different enemy.
            CombatUnit[] tauntedEnemies = frontLineUnits.Where(e => e.Stats.GetValue(StatType.Taunt) > 0).ToArray();
            if(tauntedEnemies.Length > 0)
                frontLineUnits = tauntedEnemies;

            _autoTargets.Clear();
            CombatUnit chosenTarget = new CombatUnit();
            // With exactly three units, the middle one at index 1 is the primary target. Otherwise
            // the primary is picked at random.
            if(frontLineUnits.Length == 3)
            {
                chosenTarget = frontLineUnits[1];
            }
            else
            {
                chosenTarget = frontLineUnits[Random.Range(0, frontLineUnits.Length)];
            }
            _autoTargets.Add(chosenTarget);

            // 0 is passed through as GetAdjacentUnits' second argument; adjacent units follow the
            // primary in _autoTargets.
            CombatUnit[] adjacentTargets = CombatManager.Instance.Battlefield.GetAdjacentUnits(chosenTarget, 0);

            // At 3 or more every adjacent unit is added. Any smaller numTargets adds one random
            // neighbour when there is one, so a request for 1 can still give two targets.
            if(numTargets >= 3)
            {
                _autoTargets.AddRange(adjacentTargets);
            }
            else if(adjacentTargets.Length > 0)
            {
                _autoTargets.Add(adjacentTargets[Random.Range(0, adjacentTargets.Length)]);
            }

            return true;
        }

        /// <summary>
        /// Selects the first visible enemy, after the taunt rule, whose deck has at least min melee
        /// cards. Only the deck is counted, not the hand.
        /// </summary>
        [Task]
        bool SelectTargetWithMeleeDeck(int min = 1)
        {
            Debug.Log("AI: SelectTargetWithMeleeCards");
            List<CombatUnit> enemies = CombatManager.Instance.Units.Where(u => u.Team != _unit.Team && u.Stats[StatType.Invisibility] == 0).ToList();
            
            // Check if any of the enemies has an Taunt status.
            // Since the opponent (or AI-controlled unit) has Taunt, you will face the temptation to focus attacks on units with Taunt. This makes combat more reactive and less predictable, as you might have planned to attack a different enemy.
            List<CombatUnit> tauntedEnemies = enemies.Where(e => e.Stats.GetValue(StatType.Taunt) > 0).ToList();
            if(tauntedEnemies.Count > 0)
                enemies = tauntedEnemies;

            if(enemies.Count == 0)
                return false;

            int unitIndex = 0;
            int meleeUnitAmount = 0;
            for(int i = 0; i < enemies.Count; i ++) 
            {
                int unitMeleeAmount = 0;
                foreach(Card card in enemies[i].Deck.Cards) {
                    if(card.IsMelee) {
                        unitMeleeAmount++;
                    }
                }

                // The loop breaks on the first enemy reaching min, so the counter can only be 0 or
                // 1 and acts as a found flag.
                if(unitMeleeAmount >= min) {
                    Debug.Log("AI: SelectTargetWithMeleeCards > Melee Cards: " + unitMeleeAmount);
                    meleeUnitAmount++;
                    unitIndex = i;
                    break;
                }
            }

            Debug.Log("AI: SelectTargetWithMeleeCards > meleeUnitAmount: " + meleeUnitAmount);
            if(meleeUnitAmount < 1)
                return false;

            _autoTargets.Clear();
            _autoTargets.Add(enemies[unitIndex]);
            Debug.Log("selected: " + _autoTargets[0].Name);
            return true;
        }

        /// <summary>
        /// Same pattern as the melee selector, but it counts non-attack cards in each enemy's deck.
        /// </summary>
        [Task]
        bool SelectTargetWithSupportDeck(int min = 1)
        {
            Debug.Log("AI: SelectTargetWithSupportCardsAtLeast");
            List<CombatUnit> enemies = CombatManager.Instance.Units.Where(u => u.Team != _unit.Team && u.Stats[StatType.Invisibility] == 0).ToList();
            
            // Check if any of the enemies has an Taunt status.
            // Since the opponent (or AI-controlled unit) has Taunt, you will face the temptation to focus attacks on units with Taunt. This makes combat more reactive and less predictable, as you might have planned to attack a different enemy.
            List<CombatUnit> tauntedEnemies = enemies.Where(e => e.Stats.GetValue(StatType.Taunt) > 0).ToList();
            if(tauntedEnemies.Count > 0)
                enemies = tauntedEnemies;

            if(enemies.Count == 0)
                return false;

            int unitIndex = 0;
            int supportUnitAmount = 0;
            for(int i = 0; i < enemies.Count; i ++) 
            {
                int supportCardAmount= 0;
                foreach(Card card in enemies[i].Deck.Cards) {
                    if(!card.IsAttack) {
                        supportCardAmount++;
                    }
                }

                if(supportCardAmount >= min) {
                    supportUnitAmount++;
                    unitIndex = i;
                    break;
                }
            }

            if(supportUnitAmount < 1)
                return false;

            _autoTargets.Clear();
            _autoTargets.Add(enemies[unitIndex]);
            Debug.Log("selected: " + _autoTargets[0].Name);
            return true;
        }

        /// <summary>
        /// Same pattern, counting Speech-type cards in each enemy's deck.
        /// </summary>
        [Task]
        bool SelectTargetWithMentalDeck(int min = 1)
        {
            Debug.Log("AI:  SelectTargetWithMentalDeck");
            List<CombatUnit> enemies = CombatManager.Instance.Units.Where(u => u.Team != _unit.Team && u.Stats[StatType.Invisibility] == 0).ToList();
            
            // Check if any of the enemies has an Taunt status.
            // Since the opponent (or AI-controlled unit) has Taunt, you will face the temptation to focus attacks on units with Taunt. This makes combat more reactive and less predictable, as you might have planned to attack a different enemy.
            List<CombatUnit> tauntedEnemies = enemies.Where(e => e.Stats.GetValue(StatType.Taunt) > 0).ToList();
            if(tauntedEnemies.Count > 0)
                enemies = tauntedEnemies;

            if(enemies.Count == 0)
                return false;

            int unitIndex = 0;
            int mentalUnitAmount = 0;
            for(int i = 0; i < enemies.Count; i ++) 
            {
                int speechCardAmount= 0;
                foreach(Card card in enemies[i].Deck.Cards) {
                    if(card.Type == CardType.Speech) {
                        speechCardAmount++;
                    }
                }

                if(speechCardAmount >= min) {
                    mentalUnitAmount++;
                    unitIndex = i;
                    break;
                }
            }

            if(mentalUnitAmount < 1)
                return false;

            _autoTargets.Clear();
            _autoTargets.Add(enemies[unitIndex]);
            Debug.Log("selected: " + _autoTargets[0].Name);
            return true;
        }

        /// <summary>
        /// Same pattern, counting Tech-type cards in each enemy's deck.
        /// </summary>
        [Task]
        bool SelectTargetWithTechDeck(int min = 1)
        {
            Debug.Log("AI: SelectTargetWithTechDeck");
            List<CombatUnit> enemies = CombatManager.Instance.Units.Where(u => u.Team != _unit.Team && u.Stats[StatType.Invisibility] == 0).ToList();
            
            // Check if any of the enemies has an Taunt status.
            // Since the opponent (or AI-controlled unit) has Taunt, you will face the temptation to focus attacks on units with Taunt. This makes combat more reactive and less predictable, as you might have planned to attack a different enemy.
            List<CombatUnit> tauntedEnemies = enemies.Where(e => e.Stats.GetValue(StatType.Taunt) > 0).ToList();
            if(tauntedEnemies.Count > 0)
                enemies = tauntedEnemies;

            if(enemies.Count == 0)
                return false;

            int unitIndex = 0;
            int techUnitAmount = 0;
            for(int i = 0; i < enemies.Count; i ++) 
            {
                int techCardAmount= 0;
                foreach(Card card in enemies[i].Deck.Cards) {
                    if(card.Type == CardType.Tech) {
                        techCardAmount++;
                    }
                }

                if(techCardAmount >= min) {
                    techUnitAmount++;
                    unitIndex = i;
                    break;
                }
            }

            if(techUnitAmount < 1)
                return false;

            _autoTargets.Clear();
            _autoTargets.Add(enemies[unitIndex]);
            Debug.Log("selected: " + _autoTargets[0].Name);
            return true;
        }

        /// <summary>
        /// Same as SelectTargetWithTechDeck but counts Tech cards in the enemy's current hand.
        /// </summary>
        [Task]
        bool SelectTargetWithTechHand(int min = 1)
        {
            Debug.Log("AI: SelectTargetWithTechHand");
            List<CombatUnit> enemies = CombatManager.Instance.Units.Where(u => u.Team != _unit.Team && u.Stats[StatType.Invisibility] == 0).ToList();
            
            // Check if any of the enemies has an Taunt status.
            // Since the opponent (or AI-controlled unit) has Taunt, you will face the temptation to focus attacks on units with Taunt. This makes combat more reactive and less predictable, as you might have planned to attack a different enemy.
            List<CombatUnit> tauntedEnemies = enemies.Where(e => e.Stats.GetValue(StatType.Taunt) > 0).ToList();
            if(tauntedEnemies.Count > 0)
                enemies = tauntedEnemies;

            if(enemies.Count == 0)
                return false;

            int unitIndex = 0;
            int techUnitAmount = 0;
            for(int i = 0; i < enemies.Count; i ++) 
            {
                int techCardAmount= 0;
                foreach(Card card in enemies[i].Hand.Cards) {
                    if(card.Type == CardType.Tech) {
                        techCardAmount++;
                    }
                }

                if(techCardAmount >= min) {
                    techUnitAmount++;
                    unitIndex = i;
                    break;
                }
            }

            if(techUnitAmount < 1)
                return false;

            _autoTargets.Clear();
            _autoTargets.Add(enemies[unitIndex]);
            Debug.Log("selected: " + _autoTargets[0].Name);
            return true;
        }


        /// <summary>
        /// Counts attack cards in each enemy's hand and selects the first enemy with at least min.
        /// </summary>
        [Task]
        bool SelectTargetWithAttackCardsAtLeast(int min = 1)
        {
            Debug.Log("AI: SelectTargetWithAttackCardsAtLeast");
            List<CombatUnit> enemies = CombatManager.Instance.Units.Where(u => u.Team != _unit.Team && u.Stats[StatType.Invisibility] == 0).ToList();
            
            // Check if any of the enemies has an Taunt status.
            // Since the opponent (or AI-controlled unit) has Taunt, you will face the temptation to focus attacks on units with Taunt. This makes combat more reactive and less predictable, as you might have planned to attack a different enemy.
            List<CombatUnit> tauntedEnemies = enemies.Where(e => e.Stats.GetValue(StatType.Taunt) > 0).ToList();
            if(tauntedEnemies.Count > 0)
                enemies = tauntedEnemies;

            if(enemies.Count == 0)
                return false;

            int unitIndex = 0;
            int attackUnitAmount = 0;
            for(int i = 0; i < enemies.Count; i ++) 
            {
                int attackCardAmount= 0;
                foreach(Card card in enemies[i].Hand.Cards) {
                    if(card.IsAttack) {
                        attackCardAmount++;
                    }
                }

                if(attackCardAmount >= min) {
                    attackUnitAmount++;
                    unitIndex = i;
                    break;
                }
            }

            if(attackUnitAmount < 1)
                return false;

            _autoTargets.Clear();
            _autoTargets.Add(enemies[unitIndex]);
            Debug.Log("selected: " + _autoTargets[0].Name);
            return true;
        }

        /// <summary>
        /// Selects the first teammate, self included, whose hand holds at most max cards. The bound
        /// is inclusive, so with max 1 a teammate with one card qualifies.
        /// </summary>
        [Task]
        bool FindFriendCardsLessThan(int max = 1)
        {
            Debug.Log("AI: FindFriendCardsAtLeast");
            List<CombatUnit> friends = CombatManager.Instance.Units.Where(u => u.Team == _unit.Team).ToList();
            int unitIndex = 0;
            int unitWithJust = 0;

            for(int i = 0; i < friends.Count; i ++) 
            {
                // Breaking on the first match makes unitWithJust a found flag.
                if(friends[i].Hand.Cards.Count <= max) {
                    unitWithJust++;
                    unitIndex = i;
                    break;
                }
            }

            Debug.Log("AI: FindFriendCardsAtLeast. Friend:" + friends[unitIndex].Name + " cards: " + friends[unitIndex].Hand.Cards.Count);

            if(unitWithJust < 1)
                return false;

            _autoTargets.Clear();
            _autoTargets.Add(friends[unitIndex]);
            Debug.Log("selected: " + _autoTargets[0].Name);
            return true;
        }

        /// <summary>
        /// Selects the visible enemy, after the taunt rule, that has the largest GetFocusForTarget
        /// value from this unit. Ties keep the earlier enemy.
        /// </summary>
        [Task]
        bool FindTargetWithMostFocus()
        {
            Debug.Log("AI: FindFocusedTarget");
            List<CombatUnit> enemies = CombatManager.Instance.Units.Where(u => u.Team != _unit.Team && u.Stats[StatType.Invisibility] == 0).ToList();
            
            // Check if any of the enemies has an Taunt status.
            // Since the opponent (or AI-controlled unit) has Taunt, you will face the temptation to focus attacks on units with Taunt. This makes combat more reactive and less predictable, as you might have planned to attack a different enemy.
            List<CombatUnit> tauntedEnemies = enemies.Where(e => e.Stats.GetValue(StatType.Taunt) > 0).ToList();
            if(tauntedEnemies.Count > 0)
                enemies = tauntedEnemies;

            if(enemies.Count == 0)
                return false;

            int unitIndex = 0;
            float mostFocusAmount = 0;

            for(int i = 0; i < enemies.Count; i ++) 
            {
                // The running best starts at 0, so only enemies with positive focus can be chosen.
                if(_unit.GetFocusForTarget(enemies[i]) > mostFocusAmount) 
                {
                    mostFocusAmount = _unit.GetFocusForTarget(enemies[i]);
                    unitIndex = i;
                }
            }

            Debug.Log("AI: FindFocusedTarget > mostFocusAmount: " + mostFocusAmount);
            // A best focus under 1 counts as no focused target. A top value of 0.5 fails the task
            // even though an index was recorded.
            if(mostFocusAmount < 1)
                return false;

            _autoTargets.Clear();
            _autoTargets.Add(enemies[unitIndex]);
            Debug.Log("selected: " + _autoTargets[0].Name);
            return true;
        }

        /// <summary>
        /// True only when no teammate, self included, has a Cover or any summoned units. A single
        /// covered or summoning teammate makes it false.
        /// </summary>
        [Task]
        bool AbleToSummonUnitOrCreateCover() 
        {
            Debug.Log("AI: AbleToSummonOrCover");
            List<CombatUnit> friends = CombatManager.Instance.Units.Where(u => u.Team == _unit.Team).ToList();

            bool boolean = true;

            foreach (CombatUnit friend in friends)
            {
                if(friend.Cover != null)
                {
                    boolean = false;
                }

                if(friend.SummonedUnits.Count > 0) 
                {
                    boolean = false;
                }
            }

            Debug.Log("AI: AbleToSummonOrCover : " + boolean);

            return boolean;
        }

        /// <summary>
        /// Checks only this unit's own Cover, not the selection.
        /// </summary>
        [Task]
        bool HasCover()
        {
            Debug.Log("AI: HasCover.");
            return _unit.Cover != null;
        }

        /// <summary>
        /// Ends the turn. It can be called by the tree as a task or internally from StartTurn, the
        /// card callbacks, the fear and confusion handlers, OnUnitKilled and the Watchdog. It
        /// returns true so the tree sees success.
        /// </summary>
        [Task]
        bool EndTurn() 
        {
            Debug.Log("*** AI: EndTurn. Cards Played: " + _numCardsPlayed);

            AudioManager.PlayUISound("End Turn");

            // A turn with no card played that was not lost to Fear, Confusion or Stun adds one to
            // CardsToPlay through a modifier. The modifier is labelled with the title-cased "End
            // Turn" text and passes 1 as the third argument, where the energy bonuses pass 0.
            if(_numCardsPlayed == 0 && 
                _unit.Stats[StatType.Fear] == 0 && _unit.Stats[StatType.Confusion] == 0 && _unit.Stats[StatType.Stun] == 0) 
            {
                string endTurn = System.Globalization.CultureInfo.CurrentCulture.TextInfo.ToTitleCase(Localize.GetText("Combat/EndTurn", Localize.TextTable.Default).ToLower());
                _unit.Stats.AddModifier(StatType.CardsToPlay, 1, 1, new GenericCallbackModifier {
                    Description = "End Turn",
                    LocalizedDescription = endTurn,
                });
            }

            // The delegate is called before the tree is stopped.
            _endTurnDelegate(_unit);

            // Same teardown as StopPanda. Detaching the Watchdog keeps handlers from piling up
            // across turns, and disabling stops further ticks until the next StartTurn.
            if (_panda != null)
            {
                _panda.OnTicked -= Watchdog;
                _panda.enabled = false;
            }

            return true;
        }


    }
}
