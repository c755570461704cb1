/*
 * Runs turn-based combat from setup to the end result: it registers units, orders their turns by
 * Initiative, runs their card scripts through Lua, resolves attacks and direct damage, and plays
 * back the results before handing control to the next unit. Control passes in a cycle of
 * StartCombat, StartRound, SelectNextUnit, SelectUnit, a controller's StartTurn, ExecuteUnitAction
 * or PlayCard, EndUnitTurn, and back to SelectNextUnit, with EndRound starting a fresh round once
 * the current turn order is empty. Attacks and damage made while a card or turn is resolving
 * collect in a shared attack chain that is cleared at the start of each card and turn, then shown
 * as comic panels or unit popups. Most steps wait on the AnimationManager before continuing, and
 * win, loss and retreat are checked each time a new unit is selected.
 */
using UnityEngine;
using System;
using System.Linq;
using System.IO;
using System.Text;
using System.Collections;
using System.Collections.Generic;
using DG.Tweening;
using Language.Lua;
using PixelCrushers.DialogueSystem;

namespace Derelicts
{
    /// <summary>
    /// Scene-level singleton that owns the unit list, both turn-order lists and the attack chain;
    /// other systems reach it through Instance and call back into it from Lua scripts and unit
    /// controllers.
    /// </summary>
    public class CombatManager : MonoBehaviour
    {
        /// <summary>
        /// Prefab instantiated by CreateCover; it must carry a UnitCover component.
        /// </summary>
        public GameObject unitCoverPrefab;
        /// <summary>
        /// Passed to the color manager only when the scene runs in combat test mode.
        /// </summary>
        public string testColorTheme;
        /// <summary>
        /// One-shot actions run during the next StartCombat and then cleared, so each registered
        /// callback fires at most once.
        /// </summary>
        private List<Action> _startCombatCallbacks = new List<Action>();
        
        /// <summary>
        /// Hex color strings embedded in rich-text color tags in the attack preview tooltips built
        /// by GetAttackPopupDetails.
        /// </summary>
        private readonly string redPopupColor = "7f3242";
        private readonly string yellowPopupColor = "775f32";
        private readonly string bluePopupColor = "353667";

        /// <summary>
        /// True from StartCombat until EndCombat; EndCombat returns early when this is false, so a
        /// second end call has no effect.
        /// </summary>
        public bool IsCombatActive { get; private set; }
        /// <summary>
        /// Resources folder from which ReplaceUnit and CanSummonUnit load UnitTemplate assets by
        /// name.
        /// </summary>
        private const string unitResourcesPath = "UnitTemplates";
        private static CombatManager _instance;

        public Battlefield Battlefield
        {
            get { return _battlefield; }
        }

        private Battlefield _battlefield;
        private int _roundNumber = 0;

        public List<CombatUnit> Units
        {
            get { return _units; }
        }

        public List<CombatUnit> TurnOrder
        {
            get { return _turnOrder; }
        }

        public List<CombatUnit> NextRoundOrder
        {
            get { return _nextRoundOrder; }
        }

        /// <summary>
        /// Looks up the component on every access rather than caching it.
        /// </summary>
        public CombatLog CombatLog
        {
            get { return GetComponent<CombatLog>(); }
        }

        /// <summary>
        /// Units hit by attacks or direct damage during the current card or turn; cleared along
        /// with the attack chain and passed out in the CardPlayed event.
        /// </summary>
        public HashSet<CombatUnit> CardAttackTargets
        {
            get { return _lastCardAttackTargets; }
        }

        /// <summary>
        /// Cleared whenever the attack chain is cleared and handed out as otherTargets in the
        /// CardPlayed event.
        /// </summary>
        public HashSet<CombatUnit> CardTargets
        {
            get { return _lastCardTargets; }
        }

        /// <summary>
        /// Cards collected here during a turn return to the unit's hand when the turn ends; the
        /// list is emptied at each SelectNextUnit.
        /// </summary>
        public List<Card> RecycledCards
        {
            get { return _recycledCards; }
        }

        /// <summary>
        /// Enemies killed in this combat, handed to the player in the CombatResult when the combat
        /// ends.
        /// </summary>
        public List<CombatUnit> DefeatedEnemies
        {
            get { return _defeatedEnemies; }
        }

        public int CurrentRound
        {
            get { return _roundNumber; }
        }

        public bool IsPlayingCard { get; private set; }
        public bool BossFight { get; private set; }
        /// <summary>
        /// Counts AttackUnits calls since the chain was last reset; any count above zero marks the
        /// next attack as a reaction.
        /// </summary>
        public int AttacksInChain { get { return _attacksStartedInChain; } }

        private List<CombatUnit> _units;
        private List<CombatUnit> _defeatedEnemies;
        /// <summary>
        /// Incremented before each use, so the first unit added in a combat gets ID 1; EndCombat
        /// resets it to zero.
        /// </summary>
        private int _unitSerial = 0;

        /// <summary>
        /// Units still to act this round; index 0 is the unit whose turn is running.
        /// </summary>
        private List<CombatUnit> _turnOrder;
        /// <summary>
        /// Units that have acted or will act next round; StartRound copies it into the turn order
        /// and then empties it.
        /// </summary>
        private List<CombatUnit> _nextRoundOrder;
        private CombatUnit _currentUnit;
        private Card _currentCard;
        private PlayCardAction _currentCardAction;
        /// <summary>
        /// Set when a card's script hands off to asynchronous work (attacks, queued cards);
        /// PlayCard then leaves finishing the card to CardFinished.
        /// </summary>
        private bool _currentActionIsAsync;
        /// <summary>
        /// Unit that started the retreat; while it is set, every selected unit is marked as
        /// retreated and player turns end at once.
        /// </summary>
        private CombatUnit _retreating;
        /// <summary>
        /// Guards EndUnitTurn so a turn ends only once; SelectNextUnit clears it.
        /// </summary>
        private bool _turnEnding;
        /// <summary>
        /// When set, end-of-turn effect ticking is skipped and SummonUnit creates nothing, letting
        /// the pending win or loss be detected on the next selection.
        /// </summary>
        private bool _combatEnding;
        /// <summary>
        /// Raised when an Initiative modifier is added; CardAnimationFinished then re-sorts both
        /// turn lists.
        /// </summary>
        private bool _turnOrderNeedsSorting;
        private HashSet<CombatUnit> _lastCardAttackTargets;
        private HashSet<CombatUnit> _lastCardTargets;
        private List<Card> _recycledCards;
        /// <summary>
        /// Units summoned while a card is resolving; they join the turn order only after the card
        /// succeeds or its comic panels finish.
        /// </summary>
        private List<CombatUnit> _lastCardSummons;
        /// <summary>
        /// Pool of environmental cards built at combat start, from which DrawECACards offers
        /// copies.
        /// </summary>
        private Deck _ecaCardDeck;

        /// <summary>
        /// Shared fallback weapons created on first use and destroyed with the manager.
        /// </summary>
        private static Equipment _defaultRangedEquipment;
        private static Equipment _defaultMeleeEquipment;

        /// <summary>
        /// One attack or direct-damage event in the current chain, with its per-target results and
        /// how it should be shown.
        /// </summary>
        private class AttackEntry
        {
            public Attack attack;
            public List<AttackResult> results;
            /// <summary>
            /// True for attacks from AttackUnits; ApplyDamage entries leave it false so they reach
            /// the comic panels only when flagged as a damage-over-time death.
            /// </summary>
            public bool showPanel;
            /// <summary>
            /// Set in SelectUnit when start-of-turn damage killed the unit whose turn it is, which
            /// routes the entry to the death scene.
            /// </summary>
            public bool dotDeath;
            /// <summary>
            /// Lua callback owner captured when the damage was applied, restored while the death
            /// scene plays.
            /// </summary>
            public IModifierSource dotSource;
        }

        /// <summary>
        /// Every attack and direct damage of the current card or turn, in the order made; reaction
        /// attacks append to the same list.
        /// </summary>
        private List<AttackEntry> _attackChain;
        private int _attacksStartedInChain = 0;
        /// <summary>
        /// Per-target extra stats consumed by the next BuildAttack; cleared after AttackUnits and
        /// in CardFinished so they apply to one attack only.
        /// </summary>
        private Stats[] _bonusStats;

        /// <summary>
        /// Keeps the first instance as the singleton; outside test mode the AudioListener on the
        /// combat camera is removed so the scene does not keep a second listener.
        /// </summary>
        void Awake()
        {
            if (_instance == null)
                _instance = this;

            if (!GameSceneManager.Instance.combatTestMode)
            {
                Destroy(GameObject.Find("CombatCamera").GetComponent<AudioListener>());
            }
        }

        public static bool HasInstance
        {
            get { return _instance != null; }
        }

        /// <summary>
        /// Falls back to a scene search when no instance has registered yet, for callers that run
        /// before Awake.
        /// </summary>
        public static CombatManager Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = FindObjectOfType<CombatManager>();
                }
                return _instance;
            }
        }

        // Use this for initialization
        void Start()
        {
            // Setup waits for the scene-loaded event because it needs the battlefield, database
            // and UI managers to be present.
            GameSceneManager.Instance.OnScenesLoaded += OnScenesLoaded;
        }

        /// <summary>
        /// Unsubscribes the event handlers added in OnScenesLoaded, destroys the shared default
        /// weapons and clears the singleton so a later scene can register its own manager.
        /// </summary>
        void OnDestroy()
        {
            Events.OnUnitKilled -= OnUnitKilled;
            Events.OnStatModifierAdded -= OnStatModifierAdded;

            if (_defaultRangedEquipment != null)
                Destroy(_defaultRangedEquipment);

            if (_defaultMeleeEquipment != null)
                Destroy(_defaultMeleeEquipment);

            _instance = null;
        }

        /// <summary>
        /// Lazily builds a single shared ranged weapon holding one mod; BuildAttack uses it when an
        /// attacker has no suitable weapon.
        /// </summary>
        public static Equipment GetDefaultRangedEquipment()
        {
            if (_defaultRangedEquipment == null)
            {
                _defaultRangedEquipment = ScriptableObject.CreateInstance<Equipment>();
                var mod = InventoryItem.CreateItemNamed("DefaultRangedWeapon");
                _defaultRangedEquipment.Mods = new InventoryItem[] { mod };
                _defaultRangedEquipment.Initialize(3);
            }
            return _defaultRangedEquipment;
        }

        /// <summary>
        /// Melee counterpart of GetDefaultRangedEquipment, built and cached the same way.
        /// </summary>
        public static Equipment GetDefaultMeleeEquipment()
        {
            if (_defaultMeleeEquipment == null)
            {
                _defaultMeleeEquipment = ScriptableObject.CreateInstance<Equipment>();
                var mod = InventoryItem.CreateItemNamed("DefaultMeleeWeapon");
                _defaultMeleeEquipment.Mods = new InventoryItem[] { mod };
                _defaultMeleeEquipment.Initialize(3);
            }
            return _defaultMeleeEquipment;
        }

        /// <summary>
        /// Runs once: the handler removes itself first, then prepares the battlefield, subscribes
        /// to kill and modifier events and creates the unit list and attack chain that later calls
        /// expect to exist.
        /// </summary>
        private void OnScenesLoaded()
        {
            GameSceneManager.Instance.OnScenesLoaded -= OnScenesLoaded;

            if (GameSceneManager.Instance.combatTestMode)
            {
                GameSceneManager.Instance.ColorManager.UpdateColorTheme(testColorTheme);
            }
            
            CombatUIManager.Instance.TurnOrderPanel.Show(false);
            // Loads the database only if no instance exists yet, such as when the combat scene is
            // started directly.
            if (!Database.HasInstance()) DatabaseManager.Load(false);

            _battlefield = FindObjectOfType<Battlefield>();
            _battlefield.Initialize();

            Events.OnUnitKilled += OnUnitKilled;
            Events.OnStatModifierAdded += OnStatModifierAdded;
            _attackChain = new List<AttackEntry>();

            _units = new List<CombatUnit>();

            // Outside test mode units are added and combat started by other code; here the scene's
            // own units are used immediately.
            if (GameSceneManager.Instance.combatTestMode)
            {
                FindTestUnits();
                StartCombat();
            }
        }

        /// <summary>
        /// Builds a test combat: every party character, then every non-player UnitTemplate in the
        /// scene in ascending order value.
        /// </summary>
        private void FindTestUnits()
        {
            foreach (var character in GameManager.State.Characters)
            {
                var unit = character.GetCombatUnit();
                AddUnit(unit, character.UnitView, character.CharacterMap);
            }
            
            var enemies = FindObjectsOfType<UnitTemplate>().Where(t => t.team != CombatTeam.Player).ToArray();
            Array.Sort(enemies, (UnitTemplate a, UnitTemplate b) => { return a.order.CompareTo(b.order); });
            foreach (var enemy in enemies)
            {
                // Normally we wouldn't want our level 0 enemies to be generating equipment that might end up with level 1 names, but for combat testing, its fine
                var spawnLevel = Mathf.Max(enemy.level, 1);
                // Templates with random equipment are spawned at level 1 or above, get rolled gear
                // and its stats, and are scaled by level unless sheet stats are ignored; the rest
                // are spawned as defined.
                if (enemy.randomEquipment != null && enemy.randomEquipment.Length > 0)
                {
                    var unit = enemy.GetUnit(spawnLevel);
                    var equipList = EnemySpawnGenerator.RollRandomEquipment(enemy, spawnLevel);
                    unit.SetEquipment(equipList);
                    unit.AddEquipmentStats();
                    if (!enemy.ignoreSheetStats)
                    {
                        EnemySpawnGenerator.SetEnemyStatsForLevel(unit);
                    }
                    AddUnit(unit, enemy.GetUnitView(), unit.CharacterMap);
                }
                else
                {
                    var unit = enemy.GetUnit(0, true);
                    AddUnit(unit, enemy.GetUnitView(), unit.CharacterMap);
                }
            }
        }

        /// <summary>
        /// Only sets the flag; the combat actually ends when a later unit selection finds one side
        /// wiped out.
        /// </summary>
        public void ForceEndCombat()
        {
            _combatEnding = true;
        }

        public void AddStartCombatCallback(Action callback)
        {
            _startCombatCallbacks.Add(callback);
        }

        /// <summary>
        /// Defers the re-sort to the end of the current card's animations.
        /// </summary>
        public void TurnOrderNeedsSorting()
        {
            _turnOrderNeedsSorting = true;
        }

        /// <summary>
        /// Destroys every unit view and drops all Lua callbacks; turn-order lists and defeated
        /// enemies are left as they are.
        /// </summary>
        public void Reset()
        {
            foreach (var unit in _units)
            {
                this.Battlefield.RemoveUnit(unit);
                Destroy(unit.View.gameObject);
            }

            LuaEvents.RemoveAllCallbacks();

            // Update UI
            CombatUIManager.Instance.TurnOrderPanel.Clear();

            _units.Clear();
            _retreating = null;
        }

        /// <summary>
        /// Registers a unit for combat: assigns its ID and view, gives it a player or AI
        /// controller, places it on the battlefield and adds its boosts. The unit is not put into
        /// any turn list, so this must run before StartCombat builds the initial order.
        /// </summary>
        public CombatUnit AddUnit(CombatUnit unit, GameObject viewPrefab, string characterMap)
        {
            unit.Initialize();            
            unit.ID = ++_unitSerial;
            unit.CharacterMap = characterMap;

            var unitView = Instantiate(viewPrefab).GetComponent<UnitView>();
            unitView.characterMap = unit.CharacterMap;
            if (unit.Template != null) unit.Template.SetUnitPortrait(unit);
            // Suffixing the object name with the ID keeps several views of the same prefab apart,
            // for example "Drone#3".
            unitView.gameObject.name = string.Format("{0}#{1}", unitView.gameObject.name, unit.ID);

            // Units with no AI script get a plain player controller; AI controllers live as
            // components on the view object.
            if (unit.AIScript == null)
            {
                unit.Controller = new PlayerUnitController();
                unit.Controller.Initialize(unit, ExecuteUnitAction, EndUnitTurn);
            }
            else
            {
                unit.Controller = unitView.gameObject.AddComponent<AIUnitController>();
                unit.Controller.Initialize(unit, ExecuteUnitAction, EndUnitTurn);
            }

            unit.Controller.SetUnitView(unitView);
            unitView.AddColliders();
            unit.Controller.SetHandPanel(CombatUIManager.Instance.TurnOrderPanel.HandPanel);

            // Players start in column 0 and every other team in column 3.
            Battlefield.AddUnitToColumn(unit, unit.Team ==  CombatTeam.Player ? 0 : 3, -1);

            // default value is 1, but add any addition boosts using the Overcharging Boost ability
            unit.NumBoosts = 1;
            if (unit.Team == CombatTeam.Player && unit.Character != null)
            {
                var ability = CharacterAbility.GetAbility("Overcharging Boost");
                if (ability != null)
                {
                    int rank = unit.Character.GetAbilityRank(ability);
                    if (rank > 0)
                    {
                        // Example: one rank of the ability with a BoostCount of 1 gives the unit 2
                        // boosts in total.
                        unit.NumBoosts += (int)ability.GetValue("BoostCount", rank);
                    }
                }
            }
            
            CombatUIManager.Instance.SortUnitHUDs();
            _units.Add(unit);

            Events.UnitAdded(unit);

            return unit;
        }

        /// <summary>
        /// Removes a unit from the battlefield, UI, defender lists and Lua callbacks and destroys
        /// its view; the turn lists are not touched, so callers that need that remove it there
        /// first, as ReplaceUnit does.
        /// </summary>
        public void RemoveUnit(CombatUnit unit)
        {
            this.Battlefield.RemoveUnit(unit);
            GameObject.Destroy(unit.View.gameObject);

            CombatUIManager.Instance.TurnOrderPanel.RemoveUnit(unit);

            RemoveDefender(unit);
            LuaEvents.RemoveCallbacksForUnit(unit);

            _units.Remove(unit);
        }

        /// <summary>
        /// Swaps a unit for a fresh one loaded from a template, keeping its battlefield column. The
        /// work is deferred until running animations complete so the removed view is not destroyed
        /// mid-animation.
        /// </summary>
        public void ReplaceUnit(CombatUnit oldUnit, string unitPrefabName)
        {
            Action action = () =>
            {
                var column = this.Battlefield.IndexOfUnit(oldUnit);

                // Remove shields
                oldUnit.SetShieldsHealth(0f, 0f);
                UnitCover cover = null;
                // Cover the old unit created is destroyed with it; cover it only borrowed from
                // another unit is handed over to the replacement.
                if (oldUnit.Cover != null)
                {
                    if (oldUnit.Cover.Owner == oldUnit)
                    {
                        oldUnit.Cover.Remove();
                    }
                    else
                    {
                        cover = oldUnit.Cover;
                    }
                }

                _turnOrder.Remove(oldUnit);
                _nextRoundOrder.Remove(oldUnit);
                RemoveUnit(oldUnit);

                // Ending the turn here moves play on, since the replaced unit can no longer act.
                if (oldUnit == _currentUnit)
                {
                    EndUnitTurn(_currentUnit);
                }

                var template = Resources.Load<UnitTemplate>(Path.Combine(unitResourcesPath, unitPrefabName));
                if (template == null)
                {
                    Debug.LogError("ReplaceUnit: failed to load template " + unitPrefabName);
                    // The old unit has already been removed at this point, so a failed load leaves
                    // its column empty.
                    return; 
                }

                var newUnit = template.GetUnit(0, true);
                newUnit.CharacterMap = template.PickCharacterMap();
                template.SetUnitPortrait(newUnit);
                newUnit.Team = newUnit.Team;  // triggers player/enemy bonus stats
                newUnit.Level = newUnit.Level;  // trigger AdjustNewStatForLevel
                newUnit.Cover = cover;

                if (!template.ignoreSheetStats)
                {
                    EnemySpawnGenerator.SetEnemyStatsForLevel(newUnit);
                }

                // Start with full shields
                newUnit.Stats.SetBaseValue(StatType.Shields, newUnit.Stats.GetValue(StatType.MaxShields));

                newUnit.Initialize();
                LuaWrappers.ResetUnitHand(newUnit);
                var unitView = Instantiate(template.GetUnitView()).GetComponent<UnitView>();
                unitView.characterMap = newUnit.CharacterMap;

                if (newUnit.AIScript == null)
                {
                    newUnit.Controller = new PlayerUnitController();
                    newUnit.Controller.Initialize(newUnit, ExecuteUnitAction, EndUnitTurn);
                }
                else
                {
                    newUnit.Controller = unitView.gameObject.AddComponent<AIUnitController>();
                    newUnit.Controller.Initialize(newUnit, ExecuteUnitAction, EndUnitTurn);
                }
                newUnit.Controller.SetUnitView(unitView);
                unitView.AddColliders();

                this.Battlefield.AddUnit(newUnit, column);
                _units.Add(newUnit);
                Events.UnitAdded(newUnit);

                // The new unit has no summoner, so it goes to the next round and does not act in
                // the current one.
                AddSummonsToTurnOrder(new[] { newUnit });
            };

            if (AnimationManager.Instance.IsAnimating)
            {
                AnimationManager.Instance.WaitForCompletion(action, 0f);
            }
            else
            {
                action.Invoke();
            }
        }

        /// <summary>
        /// Collects enemies into a separate list first because RemoveUnit changes the unit list
        /// being scanned.
        /// </summary>
        public void RemoveEnemyUnits()
        {
            var units = new List<CombatUnit>();
            foreach (var unit in _units)
            {
                if (unit.Team == CombatTeam.Enemy) units.Add(unit);
            }

            foreach (var unit in units)
            {
                RemoveUnit(unit);
            }
        }

        /// <summary>
        /// Player units are never treated as taunters; for other teams any unit with a positive
        /// Taunt stat counts.
        /// </summary>
        public CombatUnit[] GetTaunters(CombatTeam team)
        {
            if (team == CombatTeam.Player)
                return new CombatUnit[] { };

            return _units.Where(u => u.Team == team && u.Stats.GetValue(StatType.Taunt) > 0f).ToArray();
        }

        /// <summary>
        /// Gives one index across both lists: units waiting this round first, then next round's.
        /// Example: with 3 units left this round, a unit at index 1 of next round's list gets 4.
        /// </summary>
        public int GetUnitTurnIndex(CombatUnit unit)
        {
            var index = TurnOrder.IndexOf(unit);
            if (index != -1) return index;
            return TurnOrder.Count + NextRoundOrder.IndexOf(unit);
        }

        /// <summary>
        /// Removes the unit from every other unit's defender list so later attacks are not
        /// redirected to it.
        /// </summary>
        private void RemoveDefender(CombatUnit unit)
        {
            foreach (var u in _units)
            {
                if (u != unit)
                    u.Defenders.Remove(unit);
            }
        }

        /// <summary>
        /// Applies ForceCards components: for each named unit, matching card IDs are pulled from
        /// the deck into the hand, optionally discarding the hand first, and the deck is reshuffled
        /// if anything was drawn.
        /// </summary>
        private void DrawDebugCards()
        {
            var forcers = GetComponents<ForceCards>();
            for (int forcer = 0; forcer < forcers.Length; ++forcer)
            {
                var force = forcers[forcer];
                // Unit names are matched case-insensitively, and the first match wins.
                var unit = _units.Find(delegate (CombatUnit u) { return u.Name.Equals(force.unitName, StringComparison.OrdinalIgnoreCase); });
                bool drawn = false;
                if (unit != null)
                {
                    foreach (var cardId in force.cards)
                    {
                        var ii = unit.Deck.Cards.FindIndex(delegate (Card c) { return c.DatabaseID.ToString().Equals(cardId); });
                        if (ii != -1)
                        {
                            if (force.discard)
                                unit.Discard(new List<Card>(unit.Hand.Cards));

                            unit.Hand.AddCard(unit.Deck.DrawCard(ii));
                            drawn = true;
                        }
                    }
                    if (drawn)
                        unit.Deck.Shuffle();
                }
            }
        }

        /// <summary>
        /// Starts combat with the units already added: prepares the per-combat lists and decks,
        /// runs start-of-combat scripts from equipment, abilities, registered callbacks, room
        /// hazards and the encounter, sets shields and the retreat button, builds the first turn
        /// order and starts round one.
        /// </summary>
        public void StartCombat()
        {
            if (UIManager.HasInstance)
            {
                UIManager.Instance.LockRoomUI();
            }
            _combatEnding = false;

            DrawDebugCards();

            InitializeECADeck();

            IsCombatActive = true;

            string encounterCallback = null;
            if (GameManager.Player != null && GameManager.Player.CurrentTile != null)
            {
                // Check for enemy waves
                var data = GameManager.Player.CurrentTile.GetContentData<EnemySpawnData>();

                if (data.ExtraSpawnTemplatePaths != null && data.ExtraSpawnTemplatePaths.Count > 0 && data.AutoAdvanceWaves)
                {
                    // Example: LastCombatSpawnIndex 0 with two extra spawn templates fills the
                    // format with 1 and 3.
                    string text = string.Format(Localize.GetText("Combat/EnemyWaveFormat"), data.LastCombatSpawnIndex + 1, data.ExtraSpawnTemplatePaths.Count + 1);
                    CombatUIManager.Instance.AddStatusText(text, "");
                }

                var encounterData = GameManager.Player.CurrentTile.GetContentData<EncounterTileData>();
                if (encounterData != null)
                {
                    encounterCallback = encounterData.StartCombatCallback;
                }
            }

            _roundNumber = 0;

            _turnOrder = new List<CombatUnit>();
            _nextRoundOrder = new List<CombatUnit>();
            _defeatedEnemies = new List<CombatUnit>();

            _lastCardAttackTargets = new HashSet<CombatUnit>();
            _lastCardTargets = new HashSet<CombatUnit>();
            _lastCardSummons = new List<CombatUnit>();
            _recycledCards = new List<Card>();

            AudioManager.Instance.PlayRandomMusic(GameManager.Instance.config.combatMusic, 2.0f);

            foreach (var unit in _units)
            {
                unit.View.ShowHUD(true);
            }

            // Let the ECA do her thing
            LuaWrappers.SetupCombat();

            bool retreat;

            // Start any equipment scripts
            RunEquipmentScripts();

            // Start any ability scripts
            RunAbilityScripts();

            // Callbacks run after the equipment and ability scripts and before shields are set,
            // then the list is emptied so they fire for this combat only.
            foreach (var callback in _startCombatCallbacks)
            {
                callback.SafeInvoke();
            }
            _startCombatCallbacks.Clear();

            // Set up initial shield values, play defend animation
            retreat = true;
            BossFight = false;

            foreach (var unit in _units)
            {
                // Set shield strength to max unless the player is out of energy, 
                // in which case the player is forced to retreat
                if (unit.Team == CombatTeam.Player && GameManager.State.OutOfEnergy())
                {
                    unit.Stats.SetBaseValue(StatType.Shields, 0f);
                }
                else
                {
                    unit.Stats.SetBaseValue(StatType.Shields, unit.Stats.GetValue(StatType.MaxShields));
                }

                unit.View.UpdateHealthBars();

                // Any unit from the "Neurone" template marks a boss fight, which always hides the
                // retreat button.
                if (unit.TemplateName == "Neurone") { BossFight = true; retreat = false; }
            }

            if (!BossFight && GameManager.Player != null && GameManager.Player.CurrentTile != null)
            {
                var encounterTile = GameManager.Player.CurrentTile.GetContents<EncounterTile>();
                if (encounterTile != null)
                {
                    var neverRetreat = encounterTile.GetEV("NoRetreat");
                    // Only a boolean NoRetreat value changes the default; a true value hides the
                    // retreat button.
                    if (neverRetreat != null && neverRetreat is bool) retreat = !(bool)neverRetreat;
                }
            }
            CombatUIManager.Instance.RetreatButton.gameObject.SetActive(retreat);

            CombatUIManager.Instance.TurnOrderPanel.SetUnits(_units);
            CombatUIManager.Instance.TurnOrderPanel.Show(true);
            CombatUIManager.Instance.EnableUnitIndicator(true);

            // The first order goes into next round's list because StartRound copies that list into
            // the turn order.
            _nextRoundOrder.AddRange(_units);
            _nextRoundOrder.Sort((CombatUnit u1, CombatUnit u2) => 
            {
                if (u1.Stats[StatType.Initiative] > u2.Stats[StatType.Initiative]) return -1;
                if (u1.Stats[StatType.Initiative] < u2.Stats[StatType.Initiative]) return 1;
                // Equal Initiative is settled by a coin flip, so tied units may act in any order
                // from one combat to the next.
                if (u1 != u2) return UnityEngine.Random.value < 0.5f ? -1 : 1;
                return 0; 
            });

            // Raises the modifier event for modifiers units already carry, so subscribers see them
            // as they would modifiers added later in combat.
            foreach (var unit in _units)
            {
                foreach (var m in unit.Stats.modifiers)
                {
                    Events.StatModifierAdded(unit, m);
                }
            }

            RunRoomConditionScripts();

            if (!string.IsNullOrEmpty(encounterCallback))
            {
                LuaCombat.SetCallbackOwner(new GenericCallbackModifier() { Description = "Encounter script" });
                // The encounter script is wrapped in a do...end block, as are other scripts run
                // here, so its locals stay in their own block.
                PixelCrushers.DialogueSystem.Lua.Run(string.Format("do\n{0}\nend\n", encounterCallback));
            }

            Events.CombatStarted();

            StartRound();
        }

        /// <summary>
        /// Re-sorts both turn lists by descending Initiative after Initiative changed, keeping the
        /// current unit first and breaking ties by the previous order.
        /// </summary>
        private void UpdateTurnOrder()
        {
            var remaining = new List<CombatUnit>();

            // Sort the remaining units (if any) on top of the current unit

            // Some caution here - the current unit creates an attack that kills another unit's turn, leaving it at the head of the turn order.
            int start = 1;
            // Normally index 0 is the acting unit and is left out of the sort; if that unit was
            // already removed, index 0 belongs to someone else and must be sorted too.
            if (_turnOrder.Count > 0 && _turnOrder[0] != _currentUnit)
            {
                start = 0;
            }

            for (int i = start; i < _turnOrder.Count; ++i)
                remaining.Add(_turnOrder[i]);

            remaining.Sort(delegate (CombatUnit u1, CombatUnit u2) {
                if (u1.Stats[StatType.Initiative] > u2.Stats[StatType.Initiative]) return -1;
                if (u1.Stats[StatType.Initiative] < u2.Stats[StatType.Initiative]) return 1;
                // Ties fall back to each unit's old position, so units with equal Initiative never
                // swap places during a re-sort.
                if (u1 != u2) return _turnOrder.IndexOf(u1).CompareTo(_turnOrder.IndexOf(u2));
                return 0;
            });

            // A dead current unit is not put back, so the next SelectNextUnit starts with whoever
            // now leads.
            if (!_currentUnit.IsDead) remaining.Insert(0, _currentUnit);
            _turnOrder = remaining;

            var order = new List<CombatUnit>(_nextRoundOrder);
            order.Sort(delegate (CombatUnit u1, CombatUnit u2) {
                if (u1.Stats[StatType.Initiative] > u2.Stats[StatType.Initiative]) return -1;
                if (u1.Stats[StatType.Initiative] < u2.Stats[StatType.Initiative]) return 1;
                if (u1 != u2) return _nextRoundOrder.IndexOf(u1).CompareTo(_nextRoundOrder.IndexOf(u2));
                return 0;
            });
            _nextRoundOrder = order;
        }

        /// <summary>
        /// For each equipped mod of each unit, runs its start-of-combat script text and functions;
        /// functions get the unit and the mod. The callback owner is set to the mod so any effects
        /// the script registers can be traced back to it, and cleared after every mod.
        /// </summary>
        private void RunEquipmentScripts()
        {
            foreach (var unit in _units) {
                foreach (var equipment in unit.Inventory.Equipment) {
                    if (equipment == null) continue;

                    foreach (var mod in equipment.Mods) {
                        if (mod == null) continue;

                        var scriptsProp = mod.GetProperty<ScriptsProperty>();
                        if (scriptsProp != null) {
                            LuaCombat.SetCallbackOwner(new GenericCallbackModifier() { Description = string.Format("{0}: start combat script", mod.Name) });
                            
                            var startCombatScript = scriptsProp.OnStartCombatScript;
                            if (!string.IsNullOrEmpty(startCombatScript)) {
                                // Set before the script runs so the script's references to the
                                // current unit resolve to this unit.
                                LuaCombat.UpdateCurrentUnit(unit);
                                PixelCrushers.DialogueSystem.Lua.Run(string.Format("do\n{0}\nend\n", startCombatScript));
                            }

                            if (!string.IsNullOrEmpty(scriptsProp.OnStartCombatFunction)) {
                                // A function name that does not resolve to a Lua function is
                                // skipped without error.
                                var startCombatFunc = PixelCrushers.DialogueSystem.Lua.Environment.GetValue(scriptsProp.OnStartCombatFunction) as LuaFunction;
                                if (startCombatFunc != null) {
                                    LuaCombat.SetCallbackOwner(new GenericCallbackModifier() { Description = scriptsProp.OnStartCombatFunction, LocalizedDescription = mod.LocalizedName });
                                    startCombatFunc.Invoke(new LuaValue[] { LuaWrappers.Unit(unit), LuaWrappers.InventoryItem(mod) });
                                }
                            }
                        }

                        var unique = mod.GetProperty<UniqueEquipmentProperty>();
                        if (unique != null && !string.IsNullOrEmpty(unique.OnStartCombatFunction)) {
                            var startCombatFunc = PixelCrushers.DialogueSystem.Lua.Environment.GetValue(unique.OnStartCombatFunction) as LuaFunction;
                            if (startCombatFunc != null) {
                                LuaCombat.SetCallbackOwner(new GenericCallbackModifier() { Description = mod.Name, LocalizedDescription = mod.LocalizedName });
                                startCombatFunc.Invoke(new LuaValue[] { LuaWrappers.Unit(unit), LuaWrappers.InventoryItem(mod) });
                            }
                        }

                        LuaCombat.SetCallbackOwner(null);
                    }
                }
            }
        }

        /// <summary>
        /// Calls the Lua start function of every ability each player character has, passing the
        /// unit and rank, then the personality's start function. Player units are expected to have
        /// a Character here.
        /// </summary>
        private void RunAbilityScripts()
        {
            foreach (var unit in _units)
            {
                if (unit.Team == CombatTeam.Player)
                {
                    LuaEvents.callbackOwnerUnit = unit;

                    foreach (var ability in unit.Character.Abilities.Values)
                    {
                        var startFunc = PixelCrushers.DialogueSystem.Lua.Environment.GetValue(ability.ability.LuaStartFunction) as LuaFunction;
                        if (startFunc != null)
                        {
                            LuaCombat.SetCallbackOwner(new AbilityModifier() { Description = ability.ability.Name, LocalizedDescription = ability.ability.LocalizedName });

                            // The ability is pushed for the duration of the call so value
                            // expansion during it uses this ability and rank.
                            LuaWrappers.PushCurrentAbility(ability.ability, ability.rank);
                            startFunc.Invoke(new LuaValue[2] { LuaWrappers.Unit(unit), new LuaNumber(ability.rank) });
                            LuaWrappers.PopCurrentAbility();
                        }
                    }

                    if (unit.Character.Personality != null)
                    {
                        var personality = unit.Character.Personality.Entry;
                        var personalityFunc = PixelCrushers.DialogueSystem.Lua.Environment.GetValue(personality.LuaStartFunction) as LuaFunction;
                        if (personalityFunc != null)
                        {
                            LuaCombat.SetCallbackOwner(new AbilityModifier() { Description = personality.Name, LocalizedDescription = personality.LocalizedName });
                            personalityFunc.Invoke(new LuaValue[1] { LuaWrappers.Unit(unit) });
                        }
                    }
                }
            }
            // Both owners are cleared after the whole pass so later callbacks are not credited to
            // the last ability or unit.
            LuaCombat.SetCallbackOwner(null);
            LuaEvents.callbackOwnerUnit = null;
        }

        /// <summary>
        /// Starts at most one room-wide hazard script, with hull breach taking precedence over
        /// blizzard; neither runs while hazard protection lasts.
        /// </summary>
        private void RunRoomConditionScripts()
        {
            // Run status flags (hull breach, blizzard)
            if (PlayerController.RoomHasCondition(MapTile.StatusFlags.HullBreach) && GameManager.State.HazardProtectionDuration <= 0)
            {
                var startFunc = PixelCrushers.DialogueSystem.Lua.Environment.GetValue("HullBreachEffectStart") as LuaFunction;
                if (startFunc != null)
                {
                    LuaCombat.SetCallbackOwner(new GenericCallbackModifier() { Description = "Hull Breach", LocalizedDescription = Localize.GetText("Map/Hazard/HullBreach/Name") });
                    startFunc.Invoke(new LuaValue[0]);
                    LuaCombat.SetCallbackOwner(null);
                }
            }
            else if (PlayerController.RoomHasCondition(MapTile.StatusFlags.Blizzard) && GameManager.State.HazardProtectionDuration <= 0)
            {
                var startFunc = PixelCrushers.DialogueSystem.Lua.Environment.GetValue("BlizzardEffectStart") as LuaFunction;
                if (startFunc != null)
                {
                    LuaCombat.SetCallbackOwner(new GenericCallbackModifier() { Description = "Blizzard", LocalizedDescription = Localize.GetText("Map/Hazard/Blizzard/Name") });
                    startFunc.Invoke(new LuaValue[0]);
                    LuaCombat.SetCallbackOwner(null);
                }
            }
        }

        /// <summary>
        /// Writes player health back to characters, ends events, callbacks and UI, and outside test
        /// mode hands the result and defeated enemies to the player object. Units stay in the list;
        /// Reset or RemoveEnemyUnits clear them.
        /// </summary>
        public void EndCombat(CombatEnd result)
        {
            if (!IsCombatActive) return;

            // Clearing the current unit first lets pending turn-end logic see there is no active
            // unit.
            _currentUnit = null;

            foreach (var unit in _units)
            {
                if (unit.Cover != null && unit.Cover.Owner == unit)
                {
                    unit.Cover.Remove();
                }

                // Update player health
                if (unit.Character != null)
                {
                    // Health is rounded and clamped to 0 through MaxHealth; a unit ending at -4
                    // health stores 0.
                    unit.Character.Health = Stats.RoundToInt(unit.Stats[StatType.Health]);
                    unit.Character.Health = Mathf.Clamp(unit.Character.Health, 0, unit.Character.MaxHealth);
                }
            }

            Events.CombatEnded(result);
            LuaEvents.RemoveAllCallbacks();

            CombatUIManager.Instance.ClearStatusTexts();
            CombatUIManager.Instance.ShowCombatUI(false, true);
            CombatUIManager.Instance.EnableUnitIndicator(false);

            if (UIManager.HasInstance)
            {
                UIManager.Instance.UnlockRoomUI();
            }

            IsCombatActive = false;
            _unitSerial = 0;

            if (!GameSceneManager.Instance.combatTestMode)
            {
                var combatResult = new CombatResult();
                combatResult.result       = result;
                combatResult.defeatedEnemies = _defeatedEnemies;

                GameManager.Player.EndCombat(combatResult);
            }
        }

        /// <summary>
        /// Begins the next round with the units collected for it; dead units stay in the list and
        /// are cleared by the kill handler.
        /// </summary>
        private void StartRound()
        {
            _roundNumber++;
            Debug.Log("CombatManager: StartRound " + _roundNumber);

            _turnOrder = new List<CombatUnit>(_nextRoundOrder);
            _nextRoundOrder.Clear();

            CombatUIManager.Instance.TurnOrderPanel.StartRound(_roundNumber, _turnOrder);

            // Prep units
            foreach (var unit in _turnOrder)
            {
                if (!unit.IsDead)
                {
                    unit.CanPlayThisTurn = true;
                }
            }

            Events.RoundStarted(_roundNumber);

            // With an empty order no unit is selected, so combat stops advancing until something
            // selects a unit.
            if (_turnOrder.Count > 0)
            {
                SelectNextUnit();
            }
            else
            {
                Debug.Log("StartRound: No units to select from");
            }                
        }

        public void SetAsyncAction()
        {
            _currentActionIsAsync = true;
        }

        public CombatUnit GetCurrentUnit()
        {
            return _currentUnit;
        }

        public Card GetCurrentCard()
        {
            return _currentCard;
        }

        /// <summary>
        /// Resets per-turn state, checks for a winner and then starts the first unit in the turn
        /// order, or ends the round when the order is empty.
        /// </summary>
        public void SelectNextUnit()
        {
            Debug.Log("CombatManager: SelectNextUnit");

            _recycledCards.Clear();

            _turnEnding = false;
            
            if (_currentUnit != null && !_currentUnit.IsDead)
                _currentUnit.Controller.Deactivate();

            // Check win/loss conditions
            var player = _units.Find(delegate (CombatUnit u) { return (u.Team == CombatTeam.Player && !u.IsDead); });
            // The player side is checked first, so if both sides are wiped out the result is a
            // game over.
            if (player == null)
            {
                Debug.Log("Player dead, game over");
                EndCombat(CombatEnd.GameOver);
                return;
            }

            var enemy = _units.Find(delegate (CombatUnit u) { return (u.Team == CombatTeam.Enemy && !u.IsDead); });
            if (enemy == null)
            {
                Debug.Log("Enemies dead, yay");
                EndCombat(CombatEnd.PlayerWon);                
                return;
            }

            if (_turnOrder.Count == 0)
            {
                EndRound();
            }
            else
            {
                SelectUnit(_turnOrder[0]);
            }            
        }

        /// <summary>
        /// Makes the unit the active one: handles an ongoing retreat or a forced retreat, applies
        /// start-of-turn hazards, shows any damage they caused and then starts the controller's
        /// turn.
        /// </summary>
        public void SelectUnit(CombatUnit unit)
        {
            Debug.Log("CombatManager: SelectUnit " + unit.Name);
            
            if (_currentUnit != null)
                _currentUnit.Controller.Deactivate();

            // During a retreat each selected unit is marked retreated, whatever its team; once
            // every living player unit is marked the player escapes.
            if (_retreating != null)
            {
                Debug.Log("retreat: " + unit.Name);
                unit.HasRetreated = true;
                if (CheckRetreat())
                {
                    Debug.Log("Player escaped");
                    EndCombat(CombatEnd.PlayerEscaped);
                    return;
                }
            }
            
            _currentUnit = unit;
            _currentActionIsAsync = false;
            LuaCombat.UpdateCurrentUnit(_currentUnit);

            // An out-of-energy player unit starts the retreat instead of acting; StartRetreat then
            // ends this turn.
            if (unit.Team == CombatTeam.Player && GameManager.State.OutOfEnergy() && _retreating == null)
            {
                CombatUIManager.Instance.AddStatusText(Localize.GetText("UI/OutOfEnergyWarning"), "a94976");
                StartRetreat(unit);
            }
            else
            {
                unit.Controller.Activate();

                // Runs once the start-of-turn animations complete: AI turns start after a 0.4
                // second delay, and player units skip their turn during a retreat.
                Action startTurnAction = () =>
                {
                    if (unit.Controller is AIUnitController)
                    {
                        DOVirtual.DelayedCall(0.4f, unit.Controller.StartTurn);
                    }
                    else if (unit.Team == CombatTeam.Player && _retreating != null)
                    {
                        EndUnitTurn(unit);
                    }
                    else
                    {
                        unit.Controller.StartTurn();
                    }
                };

                // The chain is cleared before TurnStarted so damage dealt by turn-start handlers
                // and hazards is collected in it and shown before the unit acts.
                _attackChain.Clear();
                _attacksStartedInChain = 0;
                _lastCardAttackTargets.Clear();
                _lastCardTargets.Clear();
                _lastCardSummons.Clear();
                Events.TurnStarted(unit);

                ProcessRoomConditions(unit);

                AnimationManager.Instance.StartAnimationBlock();
                if (_attackChain.Count > 0)
                {
                    // Special handling for reaction animations, bypass the comic panel and show the results with the unit
                    if (_attackChain[0].attack.bypassHitCheck)
                    {
                        var attack = _attackChain[0].attack;
                        if (attack.targets.Count > 0 && attack.targets[0].targetUnit == unit && unit.IsDead)
                        {
                            _attackChain[0].dotDeath = true;
                            ShowAttackResults();
                        }
                        else
                        {
                            CheckDOTQuip();
                            ShowUnitResults();
                        }
                    }
                    else
                    {
                        ShowAttackResults();
                    }

                    if (!unit.IsDead)
                    {
                        AnimationManager.Instance.WaitForCompletion(startTurnAction, 0.0f);
                    }
                    else
                    {
                        // Do nothing, the unit is dead.
                        // We're currently going through RemoveUnit, which will call EndUnitTurn, which will call SelectNextUnit.
                        // Calling AnimationManager.WaitForCompletion will cancel that wait, screwing up the combat flow.
                    }
                }
                else
                {
                    // With nothing to show, the turn starts after half a second.
                    AnimationManager.Instance.WaitForCompletion(startTurnAction, 0.5f);
                }
            }
        }

        /// <summary>
        /// Rolls hazard damage for the unit at the start of its turn; several hazards in one room
        /// each apply. Random.Range on integers excludes the upper bound, so toxic deals 3 to 6,
        /// star burn 3 to 10 and sandstorm 2 to 6.
        /// </summary>
        private void ProcessRoomConditions(CombatUnit unit)
        {
            // Room conditions which affect units
            if (PlayerController.RoomHasCondition(MapTile.StatusFlags.Toxic) && !unit.HasHazardImmunity() && unit.Type != UnitType.Mechanical && unit.Stats[StatType.Shields] <= 0f)
            {
                int toxicDamage = UnityEngine.Random.Range(3, 7);
                LuaCombat.SetCallbackOwner(new GenericCallbackModifier() { Description = "Toxic Room", LocalizedDescription = Localize.GetText("Map/Hazard/Toxic/Name") });
                ApplyDamage(unit, null, (float)toxicDamage, new Stats());
                LuaCombat.SetCallbackOwner(null);
            }

            if (PlayerController.RoomHasCondition(MapTile.StatusFlags.StarBurn) && !unit.HasHazardImmunity())
            {
                int burnDamage = UnityEngine.Random.Range(3, 11);
                LuaCombat.SetCallbackOwner(new GenericCallbackModifier() { Description = "Star Burn", LocalizedDescription = Localize.GetText("Map/Hazard/StarBurn/Name")});
                ApplyDamage(unit, null, (float)burnDamage, new Stats());
                LuaCombat.SetCallbackOwner(null);
            }

            if (PlayerController.RoomHasCondition(MapTile.StatusFlags.Sandstorm) && !unit.HasHazardImmunity())
            {
                int burrDamage = UnityEngine.Random.Range(2, 7);
                LuaCombat.SetCallbackOwner(new GenericCallbackModifier() { Description = "Sandstorm", LocalizedDescription = Localize.GetText("Map/Hazard/Sandstorm/Name")});
                ApplyDamage(unit, null, (float)burrDamage, new Stats());
                LuaCombat.SetCallbackOwner(null);
            }
        }

        /// <summary>
        /// Shows one damage-over-time quip for a living player character when an entry in the chain
        /// from a card with a dot, bleed or burn property dealt damage to it; the first match ends
        /// the search.
        /// </summary>
        private void CheckDOTQuip()
        {
            if (_currentUnit.IsDead || _currentUnit.Character == null || _currentUnit.Character.Personality == null)
            {
                return;
            }

            // Check any attack info in the call stack triggered by environment hazards for DOT cards
            for (var i = 0; i < _attackChain.Count; ++i)
            {
                var attack = _attackChain[i].attack;

                if (attack.card != null)
                {
                    if (attack.card.HasProperty("dot") || attack.card.HasProperty("bleed") || attack.card.HasProperty("burn"))
                    {
                        foreach (var ar in _attackChain[i].results)
                        {
                            if (ar.target == _currentUnit && ar.totalDamage > 0)
                            {
                                string quip = Localize.GetQuip(_currentUnit.Character.Personality, QuipType.DOT);
                                CombatUIManager.Instance.ShowQuip(_currentUnit, quip);
                                return;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// True only when no living player unit is left without the retreated mark.
        /// </summary>
        private bool CheckRetreat()
        {
            foreach (var unit in _units)
            {
                if (unit.Team == CombatTeam.Player && !unit.IsDead && !unit.HasRetreated)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Controller callback: card plays and retreats are handled, and any other action type is
        /// ignored.
        /// </summary>
        public void ExecuteUnitAction(CombatUnit unit, UnitAction action)
        {
            Debug.Log("CombatManager: ExecuteUnitAction " + action);

            if (action is PlayCardAction)
            {
                PlayCard((PlayCardAction)action);
            }
            else if (action is RetreatAction)
            {
                StartRetreat(unit);
            }
        }

        /// <summary>
        /// Ends the turn of the current unit only, once: returns its recycled cards, deactivates
        /// its controller and, after a one second animation block, ticks its effects, moves it to
        /// next round's order and selects the next unit.
        /// </summary>
        public void EndUnitTurn(CombatUnit unit)
        {
            if (unit != _currentUnit || _turnEnding)
                return;
            Debug.Log("CombatManager: EndUnitTurn " + unit.Name);

            _turnEnding = true;

            if (!unit.IsDead)
            {
                foreach (var recycle in _recycledCards)
                {
                    unit.Hand.AddCard(recycle);
                }

                // Show animation
                var element = CombatUIManager.Instance.TurnOrderPanel.GetUnitElement(unit);
                if (element != null)
                    element.ShowCardDraw(new List<Card>(_recycledCards));
            }

            unit.Controller.Deactivate();

            Action moveToNextTurn = () =>
            {
                Events.TurnEnded(unit);
                bool moveNext = true;

                // Handle DelayTurn
                if (_currentUnit != null && _currentUnit.Stats[StatType.DelayTurn] < 0f && !unit.IsDead)
                {
                    // A negative DelayTurn moves the unit to the requested position in the turn order.
                    int newIndex = Mathf.Min(-(int)_currentUnit.Stats[StatType.DelayTurn] - 1, _turnOrder.Count - 1);
                    _turnOrder.RemoveAt(0);
                    _turnOrder.Insert(newIndex, _currentUnit);
                    CombatUIManager.Instance.TurnOrderPanel.Layout();

                    _currentUnit.Stats.SetBaseValue(StatType.DelayTurn, 0f);
                    moveNext = false;
                }

                bool waitToShowAttack = false;

                if (_currentUnit != null && !_currentUnit.IsDead)
                {
                    _attackChain.Clear();
                    _attacksStartedInChain = 0;
                    _lastCardAttackTargets.Clear();
                    _lastCardTargets.Clear();
                    _lastCardSummons.Clear();

                    // Effects and modifiers tick only while combat continues; temporary cards are
                    // removed either way.
                    if (!_combatEnding)
                    {
                        _currentUnit.TickEffects();
                        _currentUnit.Stats.TickModifiers();
                    }
                    _currentUnit.Deck.DeleteTemporaryCards();

                    if (moveNext && _currentUnit != null)
                    {
                        _currentUnit.CanPlayThisTurn = false;
                        if (!_currentUnit.IsDead)
                            MoveUnitToNextRound(_currentUnit);
                    }

                    // Ticking effects can deal damage and add to the chain; its results are shown
                    // before the next unit is selected.
                    if (_attackChain.Count > 0)
                    {
                        waitToShowAttack = true;

                        AnimationManager.Instance.StartAnimationBlock();
                        ShowUnitResults();
                        AnimationManager.Instance.WaitForCompletion(SelectNextUnit, 0f);
                    }
                }

                if (!waitToShowAttack)
                {
                    SelectNextUnit();
                }
            };

            AnimationManager.Instance.StartAnimationBlock();
            AnimationManager.Instance.WaitForCompletion(moveToNextTurn, 1.0f);
        }

        /// <summary>
        /// Inserts the unit into next round's order by descending Initiative, placing it at random
        /// among units with equal Initiative, and removes it from this round's order.
        /// </summary>
        private int MoveUnitToNextRound(CombatUnit unit)
        {
            // Find the first place among the new ordered units
            // where all later units are below this one
            int firstDropoff = -1;

            // Also find the first place where later units are strictly below this one
            int lastDropoff = -1;

            float myInitiative = unit.Stats[StatType.Initiative];
            for (int index = 0; index < _nextRoundOrder.Count; ++index)
            {
                if (firstDropoff == -1 && _nextRoundOrder[index].Stats[StatType.Initiative] <= myInitiative)
                {
                    firstDropoff = index;
                }

                if (lastDropoff == -1 && _nextRoundOrder[index].Stats[StatType.Initiative] < myInitiative)
                {
                    lastDropoff = index;
                }
            }

            // Return the index to which the unit was moved
            int finalPosition = -1;

            // No unit with equal or lower Initiative: the unit goes last.
            if (firstDropoff == -1)
            {
                _nextRoundOrder.Add(unit);
                finalPosition = _nextRoundOrder.Count;
            }
            else if (firstDropoff == lastDropoff)
            {
                // Insert the unit and exit
                finalPosition = firstDropoff;
                _nextRoundOrder.Insert(finalPosition, unit);
            }
            else
            {
                // Otherwise, consider that the lastDropoff may be a tie
                if (lastDropoff == -1)
                {
                    lastDropoff = _nextRoundOrder.Count;
                }

                // Insert the unit at a random place using Random.Range(a,b)
                // https://docs.unity3d.com/ScriptReference/Random.Range.html
                finalPosition = UnityEngine.Random.Range(firstDropoff, lastDropoff);
                _nextRoundOrder.Insert(finalPosition, unit);
            }

            _turnOrder.Remove(unit);

            return finalPosition;
        }

        /// <summary>
        /// Pushes a unit back by numPositions within whichever list holds it, clamped to the last
        /// position; units in neither list are ignored. Example: index 1, 5 positions and 4 units
        /// gives index 3.
        /// </summary>
        public void DelayUnit(CombatUnit unit, int numPositions)
        {
            int index = _turnOrder.IndexOf(unit);
            if (index == -1)
            {
                index = _nextRoundOrder.IndexOf(unit);
                if (index == -1)
                    return;

                var newIndex = Mathf.Min(index + numPositions, _nextRoundOrder.Count - 1);
                _nextRoundOrder.RemoveAt(index);
                _nextRoundOrder.Insert(newIndex, unit);
            }
            else
            {
                var newIndex = Mathf.Min(index + numPositions, _turnOrder.Count - 1);
                _turnOrder.RemoveAt(index);
                _turnOrder.Insert(newIndex, unit);
            }
            CombatUIManager.Instance.TurnOrderPanel.Layout();
        }

        /// <summary>
        /// Only flags the re-sort; UpdateTurnOrder runs when the current card's animations finish.
        /// </summary>
        private void OnStatModifierAdded(CombatUnit unit, StatModifier mod)
        {
            // Assumes manual modification of the initiative stat, so we need to preserve the unit's relative speed in the turn and next round lists
            if (mod.StatType == StatType.Initiative)
            {
                _turnOrderNeedsSorting = true;
            }
        }

        /// <summary>
        /// Handles a kill event for a unit in this combat, deferred until running animations
        /// complete. It records enemy kills, removes the unit everywhere and, if a side is wiped
        /// out by a kill other than the acting unit's own death, ends the current turn so the next
        /// selection ends combat.
        /// </summary>
        private void OnUnitKilled(CombatUnit unit)
        {
            if (_units.IndexOf(unit) == -1)
            {
                return;
            }

            Action killUnitAction = () =>
            {
                if (unit.Team == CombatTeam.Enemy)
                {
                    _defeatedEnemies.Add(unit);
                }

                _units.Remove(unit);
                _turnOrder.Remove(unit);
                _nextRoundOrder.Remove(unit);

                _battlefield.RemoveUnit(unit);
                GameObject.Destroy(unit.View.gameObject);

                RemoveDefender(unit);
                CombatUIManager.Instance.TurnOrderPanel.RemoveUnit(unit);

                if (unit.Cover != null && unit.Cover.Owner == unit)
                {
                    unit.Cover.Remove();
                }

                // Check for end of combat
                var player = _units.Find(delegate (CombatUnit u) { return (u.Team == CombatTeam.Player && !u.IsDead); });
                // A dead acting unit already leads to SelectNextUnit through its own turn flow, so
                // the turn is only ended here for other units.
                if (player == null && unit != _currentUnit)
                {
                    _combatEnding = true;
                    EndUnitTurn(_currentUnit);
                    return;
                }

                var enemy = _units.Find(delegate (CombatUnit u) { return (u.Team == CombatTeam.Enemy && !u.IsDead); });
                if (enemy == null && unit != _currentUnit)
                {
                    _combatEnding = true;
                    EndUnitTurn(_currentUnit);                    
                    return;
                }
            };

            if (AnimationManager.Instance.IsAnimating)
            {
                AnimationManager.Instance.WaitForCompletion(killUnitAction, 0f);
            }
            else
            {
                killUnitAction.Invoke();
            }
        }
        
        /// <summary>
        /// Announces the round's end and starts the next round after one second.
        /// </summary>
        public void EndRound()
        {
            Debug.Log("CombatManager: EndRound");
            Events.RoundEnded(_roundNumber);
            CombatUIManager.Instance.TurnOrderPanel.EndRound();

            DOVirtual.DelayedCall(1f, StartRound);
        }

        /// <summary>
        /// Starts a retreat once per combat and ends the current unit's turn; the remaining units
        /// are then marked as they are selected until SelectUnit ends combat.
        /// </summary>
        public void StartRetreat(CombatUnit unit)
        {
            if (_retreating != null) return;

            Debug.Log("Start retreat: " + unit.Name);
            _retreating = unit;

            CombatUIManager.Instance.AddStatusText(Localize.GetText("Combat/Retreating"), "a94976");
            CombatUIManager.Instance.RetreatButton.interactable = false;

            CombatUIManager.Instance.CancelUnitSelection();

            // End this unit's turn
            EndUnitTurn(_currentUnit);
        }

        /// <summary>
        /// Runs a card's Lua script for the acting unit. Synchronous scripts finish here, showing
        /// any attack chain or finishing the card at once; scripts that start asynchronous work are
        /// finished later through CardFinished.
        /// </summary>
        public void PlayCard(PlayCardAction action)
        {
            Debug.Log("CombatManager: PlayCard " + action.unit.Name + " " + action.card.Name + " " + action.cardIndex);

            // All per-card state is reset before the script runs so the chain, targets and summons
            // belong to this card only.
            _turnOrderNeedsSorting = false;
            _attackChain.Clear();
            _attacksStartedInChain = 0;
            _lastCardAttackTargets.Clear();
            _lastCardTargets.Clear();
            _lastCardSummons.Clear();

            _currentCardAction = action;
            _currentActionIsAsync = false;
            _currentCard = action.card;
            LuaCombat.UpdateCurrentCard(_currentCard);
            IsPlayingCard = true;

            Events.PlayingCard(action.unit, action.card);

            // Execute script
            var script = string.Format("do\n{0}\nend\n", action.card.Script);

            // Expand script with the unit's stats
            var stats = action.unit.Stats.Clone();
            stats.AddStats(action.unit.Inventory.GetBonusAttackStats());

            var ability = _currentCard.Source as CharacterAbility;
            if (ability != null)
            {
                // Ability cards are first expanded at the current unit's rank in that ability,
                // then by the card's own values.
                script = ability.ExpandValues(script, _currentUnit.Character.GetAbilityRank(ability), false, stats, action.card.Type);
            }

            script = _currentCard.ExpandValues(script, stats, false);

            try
            {
                var result = PixelCrushers.DialogueSystem.Lua.Run(script, false, true);
                if (!_currentActionIsAsync)
                {
                    // Only an explicit false return fails the card; no return value or any other
                    // value counts as success.
                    if (result.HasReturnValue && result.luaValue is Language.Lua.LuaBoolean && !result.AsBool)
                    {
                        // Script did not succeed
                        _currentUnit.Controller.CardFinished(false, action);
                    }
                    else
                    {
                        if (_attackChain.Count > 0)
                        {
                            AnimationManager.Instance.StartAnimationBlock();
                            ShowAttackResults();
                        }
                        else
                        {
                            _currentUnit.Controller.CardFinished(true, action);
                            CardAnimationFinished();
                        }
                    }

                    // Card state is cleared here only on the synchronous path; asynchronous cards
                    // keep it until CardFinished or CardAnimationFinished.
                    _currentCard = null;
                    LuaCombat.UpdateCurrentCard(null);
                    _currentCardAction = null;
                }
            }
            catch (Exception e)
            {
                Debug.LogError(e);

                // After an error the controller is told the card failed only when the bug report
                // panel was not already open.
                if (UIManager.HasInstance && !UIManager.Instance.pauseMenu.bugReportPanel.IsVisible)
                {
                    UIManager.Instance.pauseMenu.ShowBugReportPanel(true);
                    _currentUnit.Controller.CardFinished(false, action);
                }
            }
        }

        /// <summary>
        /// Called when a card queues a follow-up card; the current card is treated as asynchronous
        /// and the controller is told the next card's type.
        /// </summary>
        public void CardQueued(CardType nextCardType)
        {
            _currentActionIsAsync = true;
            if (_currentCardAction != null)
            {
                _currentUnit.Controller.CardQueued(_currentCardAction, nextCardType);
            }
            CombatUIManager.Instance.SetCardPrompt(null);
        }

        /// <summary>
        /// Completes an asynchronous card: marks its success, adds its summons on success, then
        /// plays its attack chain or finishes it directly. Synchronous cards were finished in
        /// PlayCard and only get the bonus stats and prompt reset here.
        /// </summary>
        public void CardFinished(bool success)
        {
            _bonusStats = null;

            if (_currentCardAction == null)
            {
                // CardFinished should only be called once
                return;
            }

            _currentCardAction.success = success;

            if (success && _lastCardSummons.Count > 0)
            {
                AddSummonsToTurnOrder(_lastCardSummons);
                _lastCardSummons.Clear();
            }

            if (_currentActionIsAsync)
            {
                AnimationManager.Instance.StartAnimationBlock();
                if (success && _attackChain.Count > 0)
                {
                    ShowAttackResults();
                }
                else
                {
                    _currentUnit.Controller.CardFinished(success, _currentCardAction);
                    // A successful card without attacks finishes after a half-second wait; a
                    // failed one cancels the animation block and is reported as unsuccessful
                    // straight away.
                    if (success)
                    {                        
                        AnimationManager.Instance.WaitForCompletion(CardAnimationFinished, 0.5f);

                    }
                    else
                    {
                        AnimationManager.Instance.CancelAnimationBlock();
                        Events.CardPlayed(new PlayedCard() { unit = _currentUnit, card = _currentCardAction.card, success = false });
                        
                        _currentCard = null;
                        LuaCombat.UpdateCurrentCard(null);
                        IsPlayingCard = false;
                        _currentCardAction = null;
                    }
                }
            }

            CombatUIManager.Instance.SetCardPrompt(null);
        }

        /// <summary>
        /// Places new units into the turn lists. Units without fast deployment join next round's
        /// order; those whose summoner has FastDeployment act this round.
        /// </summary>
        void AddSummonsToTurnOrder(IEnumerable<CombatUnit> summons)
        {
            foreach (var summon in summons)
            {
                // Some summons come out before the summoner
                if (summon.Summoner == null || summon.Summoner.Stats[StatType.FastDeployment] == 0f)
                {
                    // Appended first because MoveUnitToNextRound removes the unit from this
                    // round's list before returning.
                    _turnOrder.Add(summon);
                    MoveUnitToNextRound(summon);
                }
                else
                {
                    int turnOrderIndex = _turnOrder.Count;
                    // The search starts at 1 so the acting unit stays first. Example: Initiatives
                    // 8, 6 and 4 with a summon of 5 insert it at index 2; with no match it goes
                    // last.
                    for (int i = 1; i < _turnOrder.Count; ++i)
                    {
                        if (summon.Stats[StatType.Initiative] >= _turnOrder[i].Stats[StatType.Initiative])
                        {
                            turnOrderIndex = i;
                            break;
                        }
                    }
                    _turnOrder.Insert(turnOrderIndex, summon);
                }

                CombatUIManager.Instance.TurnOrderPanel.AddUnit(summon);
                summon.Controller.SetHandPanel(CombatUIManager.Instance.TurnOrderPanel.HandPanel);
            }

            CombatUIManager.Instance.SortUnitHUDs();
        }

        /// <summary>
        /// Final step of a card: re-sorts turns if needed, raises CardPlayed, queues a recycled
        /// card, shows popups, drops temporary modifiers and clears the card state. It expects a
        /// card action to be in progress.
        /// </summary>
        void CardAnimationFinished()
        {
            if (_turnOrderNeedsSorting)
            {
                UpdateTurnOrder();
                CombatUIManager.Instance.TurnOrderPanel.Layout();
            }

            Events.CardPlayed(new PlayedCard() { unit = _currentUnit, card = _currentCardAction.card, success = _currentCardAction.success, recycled = _currentCardAction.recycle, attackTargets = _lastCardAttackTargets, otherTargets = _lastCardTargets });

            // Environmental cards are never recycled into the hand.
            if (_currentCardAction.recycle && !_currentCardAction.card.HasProperty("environmental"))
            {
                _recycledCards.Add(_currentCardAction.card);
            }

            _currentUnit.Controller.CardAnimationFinished(_currentCardAction);

            foreach (var unit in _units)
            {
                unit.View.ShowPopups();

                // Remove all modifiers tagged as temporary
                unit.Stats.RemoveTemporaryModifiers();
            }

            // Reset force flag
            ComicSceneDirector.Instance.ForceAttackerAnimations = null;
            ComicSceneDirector.Instance.ForceDefenderAnimations = null;

            _currentCard = null;
            _currentCardAction = null;
            LuaCombat.UpdateCurrentCard(null);
            IsPlayingCard = false;
        }

        /// <summary>
        /// The array is indexed by target, matching the targets passed to the next attack.
        /// </summary>
        public void SetBonusAttackStats(Stats[] stats)
        {
            _bonusStats = stats;
        }

        /// <summary>
        /// Builds preview tooltips for the current attack card per target, or null for non-attack
        /// cards and cards with hidden damage. It calls BuildAttack, so PreAttack handlers and
        /// status effect functions run for the preview as well.
        /// </summary>
        public Dictionary<CombatUnit, string> GetAttackPopupDetails(List<CombatUnit> targets)
        {
            if (_currentCard == null || !_currentCard.IsAttack || _currentCard.HideDamageValue) {
                return null;
            }

            var attack = BuildAttack(_currentUnit, targets.ToArray());
            var details = new Dictionary<CombatUnit, string>();

            for (int i = 0; i < attack.targets.Count; ++i)
            {
                var target = attack.targets[i].targetUnit;
                // A target reached twice, for example through a shared defender, gets one tooltip.
                if (!details.ContainsKey(target))
                {
                    int toHit = Stats.RoundToInt(attack.targets[i].attackStats.GetToHitChance(_currentCard));
                    int evasion = Stats.RoundToInt(target.Stats.GetEvasionChance(_currentCard));

                    if (PlayerController.RoomHasCondition(MapTile.StatusFlags.HighGravity) && !target.HasHazardImmunity())
                    {
                        // High gravity lowers displayed evasion by 33 points, not below 0: 20%
                        // evasion is shown as 0%.
                        evasion -= 33;
                        if (evasion < 0) evasion = 0;
                    }

                    int numAttacks = attack.targets[i].attackStats.GetTotalNumberOfAttacks(_currentCard.IsMultiHit);
                    Stats.CalculateAttackDamage(attack, target, attack.targets[i].attackStats, out float min, out float max);
                    var details2 = new StringBuilder();

                    details2.Append("<size=-4>");
                    
                    // A to-hit chance of 100 or more is left out; lower values are shown, floored
                    // at 0.
                    if (toHit < 100f)
                    {
                        if (toHit < 0) toHit = 0;
                        details2.Append(string.Format("{0}% {1}\n", toHit, Localize.GetText("Stat/ToHitChance", Localize.TextTable.Stats)));
                    }

                    if (evasion > 0f)
                    {
                        details2.Append(string.Format("{0}% {1}\n", evasion, Localize.GetText("Stat/Evasion", Localize.TextTable.Stats)));
                    }
                    if (toHit < 100f || evasion > 0f)
                    {
                        details2.Append("\n");
                    }

                    
                    details2.Append(string.Format("<color=#{0}><size=-2>", redPopupColor));
                    // Example: three hits of 4 to 6 damage read "3 x 4-6" before the damage label.
                    if (numAttacks > 1) details2.Append(string.Format("{0} x ", numAttacks));
                    details2.Append(min);
                    if (max > min) details2.Append(string.Format("-{0}", max));

                    if (attack.targets[i].attackStats[StatType.ShieldDamageOnly] > 0f)
                    {
                        details2.Append(" ");
                        details2.Append(Localize.GetText("Combat/ShieldDamage"));
                        details2.Append("\n");
                    }
                    else
                    {
                        details2.Append(" ");
                        details2.Append(Localize.GetText("Stat/Damage", Localize.TextTable.Stats));
                        details2.Append("\n");
                    }
                    
                    int shieldPercent = Stats.RoundToInt(attack.targets[i].attackStats[StatType.ShieldDamage]);
                    if (shieldPercent > 0)
                    {
                        details2.Append(string.Format("+{0}% {1}\n", shieldPercent, Localize.GetText("Combat/ShieldDamage")));
                    }
                    details2.Append("</size>");
                    details2.Append("</color>");

                    // Bonus damage from focused target
                    var focusStat = Stats.RoundToInt(attack.attacker.GetFocusForTarget(target));
                    if (focusStat > 0)
                    {
                        string text = string.Format("+{0}% {1}", focusStat, Localize.GetText("Stat/Focus", Localize.TextTable.Stats));
                        details2.Append(UIHelpers.Colorize(text, yellowPopupColor));
                        details2.Append("\n");
                    };

                    if (_currentCard.HasProperty("mental"))
                    {
                        var mentalResist = Stats.RoundToInt(target.Stats[StatType.MentalResistance]);
                        if (mentalResist > 0f)
                        {
                            details2.Append(string.Format("<color=#{0}>", bluePopupColor));
                            details2.Append(string.Format("\n{0}% {1}", mentalResist, Localize.GetText("Stat/MentalResistance", Localize.TextTable.Stats)));
                            details2.Append("</color>");
                        }
                    };

                    if (_currentCard.HasProperty("mental") == false)
                    {
                        float actualDamageResistance = Stats.RoundToInt(target.Stats[StatType.DamageResistance]);
                        // Resistance is reduced by the attack's ignore percentage. Example: 40%
                        // resistance and 50% ignore shows a struck-out 40% followed by 20%.
                        float percentOfDamageResistance = (actualDamageResistance > 0f)
                            ? Stats.RoundToInt(actualDamageResistance * (1f - attack.targets[i].attackStats[StatType.IgnoreDamageResistance] / 100f))
                            : actualDamageResistance;
                        float actualArmor = Stats.RoundToInt(target.Stats[StatType.Armor]);

                        if (actualDamageResistance > 0f || actualArmor > 0f)
                        {
                            if (actualDamageResistance > 0f)
                            {
                                details2.Append(string.Format("<color=#{0}>", bluePopupColor));
                                if (percentOfDamageResistance != actualDamageResistance)
                                {
                                    details2.Append(string.Format("\n<s>{0}%</s> {1}% {2}",
                                        actualDamageResistance, percentOfDamageResistance, Localize.GetText("Stat/DamageResistance", Localize.TextTable.Stats)));
                                }
                                else
                                {
                                    details2.Append(string.Format("\n{0}% {1}", actualDamageResistance, Localize.GetText("Stat/DamageResistance", Localize.TextTable.Stats)));
                                }
                                details2.Append("</color>");
                            };

                            // Armor is not listed for attacks that only damage shields.
                            if (actualArmor > 0f && attack.targets[i].attackStats[StatType.ShieldDamageOnly] == 0f)
                            {
                                details2.Append(string.Format("\n{0} {1}", actualArmor, Localize.GetText("Stat/Armor", Localize.TextTable.Stats)));
                            };
                        };
                    }

                    if (_currentCard.IsMelee && PlayerController.RoomHasCondition(MapTile.StatusFlags.LowGravity) && !_currentUnit.HasHazardImmunity())
                    {
                        details2.Append("\n");
                        details2.Append(Localize.GetText("Map/Hazard/LowGravity/Name"));
                    }

                    details2.Append("</size>");
                    details.Add(target, details2.ToString());
                }
            }

            return details;
        }
        
        /// <summary>
        /// Assembles an attack without resolving it: picks the card and weapon, combines weapon,
        /// inventory, attacker and card stats, applies fear and interference penalties, adds spread
        /// targets and defender redirection, and lets PreAttack handlers and status effects change
        /// the result.
        /// </summary>
        public Attack BuildAttack(CombatUnit attacker, CombatUnit[] targets, Stats[] addedStats = null, Card attackCard = null, WeaponType weaponType = WeaponType.None)
        {
            var attack = new Attack();
            
            // Grab the current card
            attack.card = attackCard;
            // The card comes from the argument, then the card being played, then the original card
            // known to the Lua layer.
            if (attack.card == null) attack.card = GetCurrentCard();
            if (attack.card == null) attack.card = LuaCombat.GetOriginalCard();

            // Grab the current equipment whether we're bracing vs. the last card's equipment
            var rangedWeapon = attacker.Inventory.GetBestWeapon("Equipment_Weapon_Ranged");
            var meleeWeapon = attacker.Inventory.GetBestWeapon("Equipment_Weapon_Melee");
            if (weaponType == WeaponType.Ranged)
            {
                if (rangedWeapon != null)
                    attack.equipment = rangedWeapon;
            }
            else if (weaponType == WeaponType.Melee)
            {
                if (meleeWeapon != null)
                    attack.equipment = meleeWeapon;
            }
            else
            {
                // With no weapon type forced, equipment that is the card's source wins; otherwise
                // the best weapon matching the card's melee or ranged type.
                attack.equipment = attack.card.Source as Equipment;

                if (attack.equipment == null)
                    attack.equipment = attack.card.IsMelee ? meleeWeapon : rangedWeapon;
            }

            // Seems like there should be a better way to handle creating default equipment
            if (attack.equipment == null)
            {
                if (weaponType == WeaponType.Ranged || !attack.card.IsMelee)
                    attack.equipment = CombatManager.GetDefaultRangedEquipment();
                else
                    attack.equipment = CombatManager.GetDefaultMeleeEquipment();
            }

            attack.baseAttackStats = attack.equipment.GetAttackStats();
            attack.baseAttackStats.AddStats(attacker.Inventory.GetBonusAttackStats());
            attack.baseAttackStats.AddStats(attacker.Stats);
            attack.baseAttackStats.AddStats(attack.card.Stats);

            if (attacker.Stats[StatType.Fear] > 0)
            {
                attack.baseAttackStats.AddStats(new Stat[]
                {
                    new Stat() { StatType = StatType.ToHitChance, ModifierType = StatModifierType.Add, Value = -GameManager.Config.fearToHitPenalty },
                    new Stat() { StatType = StatType.MisfireChance, ModifierType = StatModifierType.Add, Value = GameManager.Config.fearMisfirePercentage }
                });
            }

            if (attack.card.IsRanged && PlayerController.RoomHasCondition(MapTile.StatusFlags.MagneticInterference) && !attacker.HasHazardImmunity())
            {
                attack.baseAttackStats.AddStats(new Stat[] { new Stat() { StatType = StatType.ToHitChance, ModifierType = StatModifierType.Add, Value = -33 } });
            }

            attack.statusEffects = StatusEffect.CombineEffects(attack.equipment.GetStatusEffects(), attack.card.StatusEffects);

            attack.attacker = attacker;
            
            // Speech cards with an overriding weapon damage never spread.
            bool bypassSpread = (attack.baseAttackStats[StatType.OverrideWeaponDamage] > 0f && attack.card.Type == CardType.Speech);
            var ssTargetStats = new List<Stats>();
            // Spread only applies to a single-target ranged attack with a positive ShotSpread.
            if (!bypassSpread && !attack.card.IsMelee && targets.Length == 1 && attack.baseAttackStats[StatType.ShotSpread] > 0f)
            {
                targets = AddSpreadTargets(targets[0], attack.baseAttackStats[StatType.ShotSpread], out ssTargetStats);
            }
            
            attack.targets = new List<AttackTarget>();
            for (int i = 0; i < targets.Length; i++)
            {
                var target = new AttackTarget();
                target.targetUnit = targets[i];

                if (target.targetUnit.Defenders.Count > 0)
                {
                    // A target with defenders has the shot taken by one of them chosen at random.
                    target.targetUnit = target.targetUnit.Defenders[UnityEngine.Random.Range(0, target.targetUnit.Defenders.Count)];
                }

                var tempStats = attack.baseAttackStats.Clone();
                // The extra per-target stats are also kept apart so they can be added again after
                // handlers change the base stats.
                var attackNotStats = new Stats();
                if (addedStats != null && addedStats.Length >= i + 1)
                {
                    attackNotStats.AddStats(addedStats[i]);
                    tempStats.AddStats(addedStats[i]);
                }

                if (_bonusStats != null && _bonusStats.Length >= i + 1)
                {
                    attackNotStats.AddStats(_bonusStats[i]);
                    tempStats.AddStats(_bonusStats[i]);
                }

                if (ssTargetStats.Count > i)
                {
                    attackNotStats.AddStats(ssTargetStats[i]);
                    tempStats.AddStats(ssTargetStats[i]);
                }

                target.additionalStats = attackNotStats;
                target.attackStats = tempStats;
                target.shotResults = new List<ShotResult>();
                attack.targets.Add(target);
            }
            
            // Any unit hooking into an attack happens here.
            foreach (var unit in _units)
                attack = LuaEvents.InvokeHandlers<Attack>(unit, LuaHandlerType.PreAttack, attack, new object[] { unit });

            // status effects do the same
            foreach (var effect in attack.statusEffects)
                attack = effect.InvokePreAttackFunc(attack);

            // Calculate damage values prior to performing the attack
            foreach (var target in attack.targets) {
                // Rebuild the per-target stats in case the base attack stats were augmented
                var tempStats = attack.baseAttackStats.Clone();
                tempStats.AddStats(target.additionalStats);

                target.attackStats = tempStats;
            }

            attack.damageValue = attack.baseAttackStats.GetBaseDamage();
            
            return attack;
        }

        /// <summary>
        /// Adds the units adjacent to the target and splits damage by ShotSpread. Example: spread
        /// 50 gives the main target 0.333 + 0.667 x 0.5, about 0.67 damage, and each adjacent unit
        /// about 0.17; spread 0 keeps full damage on the target.
        /// </summary>
        CombatUnit[] AddSpreadTargets(CombatUnit target, float shotSpread, out List<Stats> damageStats)
        {
            var targets = new List<CombatUnit>();
            damageStats = new List<Stats>();
            targets.Add(target);

            var adjacentUnits = CombatManager.Instance.Battlefield.GetAdjacentUnits(target, 0);
            targets.AddRange(adjacentUnits);

            // Decrease damage by shotspread
            float primaryRatio = 0.333f + 0.667f * ((100f - shotSpread) / 100f);
            float spreadRatio = (1f - primaryRatio) / 2f;

            // for primary target
            var primeStats = new Stats();
            primeStats.fixedStats.Add(new Stat() { StatType = StatType.Damage, ModifierType = StatModifierType.Multiply, Value = primaryRatio });
            damageStats.Add(primeStats);

            // for spread targets
            var spreadStat = new Stats();
            // Every adjacent unit gets the same Stats instance.
            spreadStat.fixedStats.Add(new Stat() { StatType = StatType.Damage, ModifierType = StatModifierType.Multiply, Value = spreadRatio });
            for (int i = 0; i < adjacentUnits.Length; i++)
            {
                damageStats.Add(spreadStat);
            }

            return targets.ToArray();
        }

        /// <summary>
        /// Resolves an attack fully: builds it, lets ModifyAttack handlers change or cancel it,
        /// rolls hits, runs defense and attack handlers per target, applies results to units and
        /// appends the entry to the chain for later display.
        /// </summary>
        public AttackResult[] AttackUnits(CombatUnit attacker, CombatUnit[] targets, Stats[] addedStats = null, Card attackCard = null, WeaponType weaponType = WeaponType.None)
        {
            // Marks the running card as asynchronous so its results are shown through CardFinished
            // instead of at the end of PlayCard.
            SetAsyncAction();

            var results = new List<AttackResult>();
            bool isReactionAttack = _attacksStartedInChain > 0;
            _attacksStartedInChain++;

            var attack = BuildAttack(attacker, targets, addedStats, attackCard, weaponType);
            _bonusStats = null;

            // Now allow other units (armor, techs) to modify this template attack
            foreach (var unit in _units)
            {
                attack = LuaEvents.InvokeHandlers<Attack>(unit, LuaHandlerType.ModifyAttack, attack, new object[] { unit });
                // A null from any handler cancels the attack; the caller gets one result with no
                // shots.
                if (attack == null)
                {
                    Debug.Log("attack canceled by ModifyAttack");

                    var result = new AttackResult();
                    result.card = attackCard;
                    result.shotResults = new ShotResult[] { };
                    return new AttackResult[] { result };
                }
            }
            foreach (var target in attack.targets)
            {
                // Rebuild the per-target stats in case the base attack stats were augmented
                var tempStats = attack.baseAttackStats.Clone();
                tempStats.AddStats(target.additionalStats);

                target.attackStats = tempStats;
            }
            Stats.CalculateHits(attack);

            var unitsAttacked = attack.targets.Select((at) => at.targetUnit);
            Events.UnitsAttacked(attacker, unitsAttacked, attack.card);
            
            var attackEntry = new AttackEntry() { attack = attack, showPanel = true };
            for (int t = 0; t < attack.targets.Count; ++t)
            {
                AttackTarget target = attack.targets[t];
                AttackResult result = Stats.CalculateAttackResult(attack, target);
                result.isReaction = isReactionAttack;

                // A unit hitting itself skips the defense and attack handlers.
                if (attacker == target.targetUnit)                
                {
                    // Attacker reactions were already updated with results, carry them forward without another mod invocation.
                    result.bypassHitCheck = true;
                }
                else
                {
                    // Only run the defense and attack handlers when there are shot results to modify.
                    if (target.shotResults.Count > 0)
                    {
                        result = LuaEvents.InvokeHandlers<AttackResult>(target.targetUnit, LuaHandlerType.Defense, result, new object[] { attacker, attack.card });
                        result = LuaEvents.InvokeHandlers<AttackResult>(attacker, LuaHandlerType.Attack, result, new object[] { target.targetUnit, attack.card });
                    }
                }

                // Done with panel animation, clear the damage value so we don't get the unit's hit animation/sound as a double hit.
                result.totalRawDamage = 0f;
                result.totalDamage = 0f;
                result.totalShieldDamage = 0f;
                result.totalHealthDamage = 0f;

                // Processing applies the attack to the unit; the cleared totals are what the later
                // display reads.
                target.targetUnit.ProcessAttackResult(attack, target, result);

                // Cache result for animations, logging, etc
                target.attackResult = result;
                results.Add(result);

                _lastCardAttackTargets.Add(target.targetUnit);
            }

            attackEntry.results = results;
            _attackChain.Add(attackEntry);

            Events.AttackFinished(attackEntry.attack, attackEntry.results);

            return results.ToArray();
        }

        /// <summary>
        /// Deals fixed damage that always hits, with no attacker, such as hazard or effect damage;
        /// it goes through defender redirection and is added to the chain without a comic panel.
        /// </summary>
        public void ApplyDamage(CombatUnit target, Card card, float damage, Stats attackStats)
        {
            var attack = new Attack();
            attack.card = card;
            attack.damageValue = damage;
            attack.bypassHitCheck = true;
            attack.baseAttackStats = attackStats;
            // Store in the stats for combat log purposes
            var dmgStat = new Stat() { StatType = StatType.Damage, Value = damage, ModifierType = StatModifierType.Add };

            dmgStat.Source = card;
            attack.baseAttackStats.AddStats(new Stat[] { dmgStat });

            var t = new AttackTarget();
            attack.targets = new List<AttackTarget>();
            attack.targets.Add(t);

            t.targetUnit = target;
            if (target.Defenders.Count > 0)
            {
                t.targetUnit = target.Defenders[UnityEngine.Random.Range(0, target.Defenders.Count)];
            }
            t.attackStats = attackStats;
            t.shotResults = new List<ShotResult>();
            t.shotResults.Add(new ShotResult() { hit = HitResult.Hit });
            var result = Stats.CalculateAttackResult(attack, t);

            // Damage dealt while other entries are already in the chain counts as a reaction.
            result.isReaction = _attackChain.Count > 0;

            AttackEntry entry = new AttackEntry();
            entry.attack = attack;
            // The current Lua source is kept so a death scene can credit the effect that caused
            // it.
            entry.dotSource = LuaCombat.GetCurrentSource();

            _attackChain.Add(entry);

            // Clear damage for animations
            result.totalRawDamage = 0f;
            result.totalDamage = 0f;
            result.totalShieldDamage = 0f;
            result.totalHealthDamage = 0f;
            
            t.targetUnit.ProcessAttackResult(attack, t, result);

            // Cache result for animations, logging, etc
            t.attackResult = result;
            
            entry.results = new List<AttackResult>();
            entry.results.Add(result);

            Events.AttackFinished(entry.attack, entry.results);

            _lastCardAttackTargets.Add(t.targetUnit);
        }

        /// <summary>
        /// Picks the chain entries that get comic panels, orders them and plays them; with none to
        /// show, it shows unit results and finishes the card directly.
        /// </summary>
        void ShowAttackResults()
        {
            var panelAttacks = _attackChain.Where(entry => entry.showPanel || entry.dotDeath).OrderBy(entry =>
            {
                if (entry.attack.card != null)
                {
                    // Cards marked "before" come first and "after" last, keeping chain order
                    // within each group. Example: in a chain of three where the third is "before",
                    // keys 0, 1 and -98 put it first.
                    if (entry.attack.card.HasProperty("before")) return -100 + _attackChain.IndexOf(entry);
                    if (entry.attack.card.HasProperty("after")) return 100 + _attackChain.IndexOf(entry);
                }
                else
                {
                    // Reaction card, probably
                }
                return _attackChain.IndexOf(entry);
            }).ToList();
            
            var panelAttacks2 = new List<AttackEntry>();
            bool jump = false;
            foreach (var panel in panelAttacks) {
                // Entries whose results skip the comic panel are dropped, and a card marked "skip"
                // drops the entry after it.
                if (jump || panel.results.Find(r => r.skipComicPanel) != null) {
                    jump = false;
                    continue;
                }

                if (panel.attack.card != null && panel.attack.card.HasProperty("skip")) {
                    jump = true;
                }
                panelAttacks2.Add(panel);
            }

            bool showComics = true;
            if (panelAttacks2.Count > 0 && showComics) {
                StartCoroutine(ShowComicPanels(panelAttacks2));
            }
            else {
                ShowUnitResults();
                AnimationManager.Instance.CancelAnimationBlock();
                if (_currentCardAction != null)
                    _currentUnit.Controller.CardFinished(true, _currentCardAction);

                Events.AttackChainFinished(_attackChain.Select((AttackEntry c) => c.attack).ToArray());
                if (_currentCardAction != null)
                    CardAnimationFinished();
            }
        }

        /// <summary>
        /// Plays the panels one at a time, waiting each frame until the scene's callback sets done,
        /// then applies results, adds summons and finishes the card.
        /// </summary>
        IEnumerator ShowComicPanels(List<AttackEntry> panelAttacks)
        {
            foreach (var entry in panelAttacks)
            {
                bool done = false;
                if (entry.dotDeath)
                {
                    IModifierSource oldSource = LuaCombat.callbackOwner;
                    // The stored damage source is made the callback owner during the death scene
                    // and restored when it ends.
                    LuaCombat.SetCallbackOwner(entry.dotSource);
                    ComicSceneDirector.Instance.ShowDOTDeathScene(entry.attack.card, entry.attack.targets[0].targetUnit, () =>
                    {
                        LuaCombat.SetCallbackOwner(oldSource);
                        done = true;
                    });
                }
                else
                {
                    ComicSceneDirector.Instance.ShowScene(entry.attack, entry.results.ToArray(), () => { done = true; });
                }

                while (!done)
                    yield return null;
            }

            ShowUnitResults();

            if (_lastCardSummons.Count > 0)
            {
                AddSummonsToTurnOrder(_lastCardSummons);
                _lastCardSummons.Clear();
            }

            if (_currentCardAction != null)
                _currentUnit.Controller.CardFinished(true, _currentCardAction);

            Events.AttackChainFinished(_attackChain.Select(c => c.attack).ToArray());

            if (_currentCardAction != null)
                CardAnimationFinished();
        }

        /// <summary>
        /// Runs post-processing and the on-unit result display for each target of each chain entry.
        /// </summary>
        private void ShowUnitResults()
        {
            for (int i = 0; i < _attackChain.Count; i++)
            {
                var attack = _attackChain[i].attack;

                foreach (var target in attack.targets)
                {
                    // Stats will be null when showing comic panels
                    if (attack.baseAttackStats != null && target.attackStats != null)
                    {
                        Stats.PostProcessAttack(attack, target.targetUnit, target.attackStats, target.attackResult);
                        target.targetUnit.ShowAttackResults(attack, target.attackResult);
                    }
                }
            }
        }

        /// <summary>
        /// Works out how many units of a template the summoner may still create, returning the
        /// template or null. Example: team cap 4 with 1 summon out, a limit of 2 with 1 already
        /// from this summoner and a maximum of 3 with 2 on the field allow 1.
        /// </summary>
        public UnitTemplate CanSummonUnit(string unitPrefabName, CombatUnit summoner, int amount, int summonLimit, int maxUnits, out int numSummons)
        {
            Debug.Log("CanSummonUnit " + unitPrefabName);

            numSummons = 0;

            // Counts every summoned unit on the summoner's team, whatever its template.
            int numSummoned = _units.Count((u => { return u.Summoner != null && u.Team == summoner.Team; }));
            if (numSummoned >= GameManager.Config.maxSummonsPerTeam) return null;

            var template = Resources.Load<UnitTemplate>(Path.Combine(unitResourcesPath, unitPrefabName));
            if (template == null)
            {
                Debug.LogError("SummonUnit: failed to load template " + unitPrefabName);
                return null;
            }

            int totalSummoned = 0;
            int thisCasterSummoned = 0;
            foreach (var u in _units)
            {
                // Counts all units of this template on any team, summoned or not, and separately
                // those from this summoner.
                if (u.Template != null && u.Template.unitName == template.unitName)
                {
                    totalSummoned++;
                    if (u.Summoner == summoner) thisCasterSummoned++;
                }
            }

            numSummons = Mathf.Min(GameManager.Config.maxSummonsPerTeam - numSummoned, summonLimit - thisCasterSummoned);
            numSummons = Mathf.Min(numSummons, maxUnits - totalSummoned);
            if (numSummons <= 0) return null;

            return template;
        }

        /// <summary>
        /// Creates up to amount units, within CanSummonUnit's limit, on the summoner's team and at
        /// its level unless one is given, and puts them on the battlefield. Summons made outside a
        /// card join the turn order at once; during a card they wait until it succeeds.
        /// </summary>
        public CombatUnit[] SummonUnit(string unitPrefabName, CombatUnit summoner, int amount, int summonLimit, int maxUnits, bool sameColumn = false, int level = 0)
        {
            Debug.Log("SummonUnit " + unitPrefabName);
            if (_combatEnding) {
                return new CombatUnit[] { };
            }

            int numSummons;
            var template = CanSummonUnit(unitPrefabName, summoner, amount, summonLimit, maxUnits, out numSummons);
            if (template == null) return new CombatUnit[] { };

            var summons = new CombatUnit[Mathf.Min(amount, numSummons)];
            for (int i = 0; i < summons.Length; i++)
            {
                var unit = template.GetUnit(0, true);
                unit.Team = summoner.Team;                
                unit.Level = level > 0 ? level : summoner.Level;

                if (!template.ignoreSheetStats)
                {
                    EnemySpawnGenerator.SetEnemyStatsForLevel(unit);
                }

                // Start with full shields
                unit.Stats.SetBaseValue(StatType.Shields, unit.Stats.GetValue(StatType.MaxShields));

                unit.Summoner = summoner;
                summoner.SummonedUnits.Add(unit);
                Events.UnitSummoned(unit);

                unit.Initialize();
                LuaWrappers.ResetUnitHand(unit);
                var unitView = Instantiate(template.GetUnitView()).GetComponent<UnitView>();
                unitView.characterMap = unit.CharacterMap;

                if (unit.AIScript == null)
                {
                    unit.Controller = new PlayerUnitController();
                    unit.Controller.Initialize(unit, ExecuteUnitAction, EndUnitTurn);
                }
                else
                {
                    unit.Controller = unitView.gameObject.AddComponent<AIUnitController>();
                    unit.Controller.Initialize(unit, ExecuteUnitAction, EndUnitTurn);
                }
                unit.Controller.SetUnitView(unitView);
                unitView.AddColliders();

                // sameColumn puts the summon in column 0; otherwise the battlefield chooses a
                // support position.
                if (sameColumn)
                {
                    CombatManager.Instance.Battlefield.AddUnit(unit, 0);
                }
                else
                {
                    CombatManager.Instance.Battlefield.AddSupportUnit(unit);
                }

                _lastCardSummons.Add(unit);
                _units.Add(unit);

                Events.UnitAdded(unit);
                summons[i] = unit;
            }

            if (_lastCardSummons.Count > 0 && _currentCard == null)
            {
                // Unit abilities
                AddSummonsToTurnOrder(_lastCardSummons);
                _lastCardSummons.Clear();
            }

            return summons;
        }

        /// <summary>
        /// Each unit holds one cover at most; a second request returns null and creates nothing.
        /// </summary>
        public UnitCover CreateCover(string spritePath, CombatUnit unit, int maxHealth, LuaFunction callback, bool centerVertically = false)
        {
            if (unit.Cover != null)
            {
                return null;
            }

            var cover = UnityEngine.Object.Instantiate(this.unitCoverPrefab).GetComponent<UnitCover>();
            cover.Initialize(spritePath, unit, maxHealth, callback, centerVertically);
            cover.Owner = unit;

            this.Battlefield.LayoutColumns();

            return cover;
        }

        /// <summary>
        /// Fills a new deck with an instance of every database card that has the environmental
        /// property.
        /// </summary>
        private void InitializeECADeck()
        {
            _ecaCardDeck = new Deck();

            var cards = Database.Instance.GetEntries<Card>().Where((c) => c.HasProperty("environmental"));
            foreach (var card in cards)
            {
                var c = Card.CreateInstance(card.CardID);
                _ecaCardDeck.AddCard(c);
            }
        }

        /// <summary>
        /// Shuffles the environmental deck and returns copies of its top cards owned by the acting
        /// unit, with descriptions expanded from its stats and their enabled state set for it.
        /// </summary>
        public Card[] DrawECACards(int numCards)
        {
            _ecaCardDeck.Shuffle();

            var drawn = _ecaCardDeck.PeekCards(numCards);

            List<Card> hand = new List<Card>();
            foreach (var card in drawn)
            {
                var copy = new Card();
                card.CopyTo(copy);
                copy.Owner = _currentUnit;

                copy.Description = copy.ExpandValues(copy.LocalizedDescription, _currentUnit.Stats, true);
                hand.Add(copy);
            }
            _currentUnit.UpdateCardEnabledStatus(hand);

            return hand.ToArray();
        }

    }
}
