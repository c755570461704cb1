/*
 * Builds a character's worn equipment from a fixed array of mod slots: slot 0 holds the core mod,
 * which sets the equipment type and decides which extensions in later slots may stay. Call
 * Initialize before using Stats, after InitializeTemplateMods when starting from a template,
 * because Initialize creates the Stats object that RecalculateStats clears and refills.
 * RecalculateStats copies each mod's stats and passes every copy through the Lua stat functions of
 * all party characters' abilities. Cards come from the mods too, with one combined replacement map
 * applied to each. The file also holds the equipment type database entry, a static hub of game
 * events, a card hand that raises an event on each change, and protobuf data types.
 */
using Language.Lua;
using PixelCrushers.DialogueSystem;
using ProtoBuf;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using UnityEngine;
using static Derelicts.LuaWrappers;

namespace Derelicts
{
    /// <summary>
    /// An equipment that's worn by a character. It can have a single item installed and several extensions
    /// installed additionally.
    /// </summary>
    [CreateAssetMenu (menuName = "Derelicts/Equipment")]
    public class Equipment : ScriptableObject, IStatSource, ICardSource
    {
        /// <summary>
        /// Slot count used when no count is given: slot 0 is the core mod, so the default leaves
        /// four extension slots.
        /// </summary>
        public const int DefaultSlots = 5;

        /// <summary>
        /// Serialized backing field, so the name set on the asset is stored with it.
        /// </summary>
        [SerializeField]
        private string _name;
        public string Name { get { return _name; } set { _name = value; } }

        /// <summary>
        /// The wearer. RecalculateStats applies Lua hooks only when this character is in
        /// GameManager.State.Characters, and checks skills only when it is non-null.
        /// </summary>
        public Character Character { get; set; }

        /// <summary>
        /// Comes from the core mod in slot 0 and is null while that slot is empty. It reads _mods
        /// directly, so the slots must be allocated first.
        /// </summary>
        public DatabaseEntryRef<EquipmentType> Type
        {
            get
            {
                if (_mods [0] == null)
                    return null;

                return _mods [0].EquipmentType;
            }
        }

        /// <summary>
        /// Template item ids, where entry i fills slot i in InitializeTemplateMods. Null or empty
        /// entries leave that slot empty.
        /// </summary>
        [SerializeField]
        [InventoryItemAttribute (equipmentOnly = true)]
        private string[] _itemIds;

        /// <summary>
        /// Hands out and replaces the live array itself. The setter does not update the mods'
        /// Equipment links or recalculate stats; Initialize does both.
        /// </summary>
        public InventoryItem[] Mods { get { return _mods; } set { _mods = value; } }
        public string[] ItemIds { get { return _itemIds; } set { _itemIds = value; } }

        /// <summary>
        /// Null until Initialize runs.
        /// </summary>
        public Stats Stats { get; private set; }

        /// <summary>
        /// Index 0 is the core mod and later indexes are extensions. A null entry is an empty slot.
        /// </summary>
        InventoryItem[] _mods;

        /// <summary>
        /// Joins the CardsProperty cards of each installed mod in slot order into a new array on
        /// every read. No replacements are applied here; CreateCards applies them.
        /// </summary>
        public EquipmentCard[] Cards
        {
            get
            {
                List<EquipmentCard> cards = new List<EquipmentCard> ();

                foreach (var mod in _mods)
                {
                    if (mod != null)
                    {
                        CardsProperty prop = mod.GetProperty<CardsProperty> ();
                        if (prop != null)
                            cards.AddRange (prop.Cards);
                    }
                }

                return cards.ToArray ();
            }
        }

        /// <summary>
        /// Merges every mod's ReplaceCardsProperty into one map from cardId1 to cardId2.
        /// Dictionary.Add throws ArgumentException if the same cardId1 appears twice, whether
        /// inside one mod or across two mods.
        /// </summary>
        public Dictionary<string, string> GetCardReplacements ()
        {
            var replacements = new Dictionary<string, string> ();

            foreach (var mod in _mods)
            {
                if (mod != null)
                {
                    var prop = mod.GetProperty<ReplaceCardsProperty> ();
                    if (prop != null)
                    {
                        foreach (var card in prop.ReplaceCards)
                            replacements.Add (card.cardId1, card.cardId2);
                    }
                }
            }

            return replacements;
        }

        /// <summary>
        /// Builds the map once and passes the whole map to each mod, so a replacement declared on
        /// one mod reaches the CreateCards call of every mod. Empty slots add nothing.
        /// </summary>
        public List<Card> CreateCards ()
        {
            Dictionary<string, string> replacements = GetCardReplacements ();
            List<Card> cards = new List<Card> ();
            foreach (InventoryItem mod in Mods)
            {
                if (mod != null)
                    cards.AddRange (mod.CreateCards (replacements));
            }

            return cards;
        }

        /// <summary>
        /// Copies only the name and a fresh copy of the id array, so changing the clone's ids
        /// leaves this asset unchanged. Mods, Character and Stats are not copied; the clone needs
        /// InitializeTemplateMods and Initialize before use.
        /// </summary>
        public Equipment Clone ()
        {
            Equipment clone = CreateInstance<Equipment> ();
            clone.Name = Name;
            string[] ids = new string[ItemIds.Length];
            Array.Copy (ItemIds, ids, ItemIds.Length);
            clone.ItemIds = ids;

            return clone;
        }

        /// <summary>
        /// Discards any current mods and creates fresh items from _itemIds. Because _itemIds[i]
        /// goes into slot i, _itemIds.Length must not exceed numberOfSlots or the assignment
        /// throws. Item links to this equipment are set later by Initialize.
        /// </summary>
        public void InitializeTemplateMods (int numberOfSlots = DefaultSlots)
        {
            _mods = new InventoryItem[numberOfSlots];

            // Initialize mods
            for (int i = 0; i < _itemIds.Length; ++i)
            {
                if (!string.IsNullOrEmpty (_itemIds [i]))
                    _mods [i] = InventoryItem.CreateItem (_itemIds [i]);
            }
        }

        /// <summary>
        /// Keeps an existing _mods array, for example one filled by InitializeTemplateMods or
        /// through Mods, and then ignores numberOfSlots. Stats must exist before RecalculateStats,
        /// which begins by clearing it.
        /// </summary>
        public void Initialize (int numberOfSlots = DefaultSlots)
        {
            if (_mods == null)
                _mods = new InventoryItem[numberOfSlots];

            Stats = new Stats ();

            for (int i = 0; i < _mods.Length; ++i)
            {
                if (_mods [i] != null)
                {
                    // Links each installed mod back to this equipment and marks it as inspected
                    // before stats are computed.
                    _mods [i].UpdateIcon ();
                    _mods [i].Equipment = this;
                    _mods [i].HasBeenInspected = true;
                }
            }

            RecalculateStats ();            
        }

        /// <summary>
        /// Records one ability's Lua stat function with its owner and rank. The list is built once
        /// per recalculation, so every stat copy passes through the same set of hooks.
        /// </summary>
        class AbilityHook
        {
            public Character abilityOwner;
            public CharacterAbility ability;
            public int rank;
            public LuaFunction hook;
        }

        /// <summary>
        /// Collects hooks from every ability of every party character, not only the wearer's, so
        /// one character's ability can change another character's equipment stats. Hooks run in
        /// list order on each copied stat, and each hook sees the value left by the previous one.
        /// Example: two hooks and a mod with 3 stats give 6 Lua calls, and each stat's final value
        /// is the second hook's result.
        /// </summary>
        public void RecalculateStats ()
        {
            var hooks = new List<AbilityHook> ();

            if (GameManager.HasInstance)
            {
                // Find stat hooks
                foreach (var c in GameManager.State.Characters)
                {
                    foreach (var s in c.Abilities.Values)
                    {
                        // An ability whose named function is missing, or is not a function, is
                        // skipped without error.
                        if (!string.IsNullOrEmpty (s.ability.LuaStatFunction))
                        {
                            // Find the function in the Lua environment.
                            LuaValue val = Lua.Environment.GetValue (s.ability.LuaStatFunction);

                            // Add the function to the list of stat hooks.
                            if (val is LuaFunction func)
                                hooks.Add (new AbilityHook
                                {
                                    abilityOwner = c,
                                    ability = s.ability,
                                    rank = s.rank,
                                    hook = func
                                });
                        }
                    }
                }
            }

            // Stats of mods removed since the last pass do not remain, because everything is
            // rebuilt from the current slots.
            Stats.Clear (); // Recalculate all stats even if they haven't changed.

            foreach (InventoryItem mod in _mods)
            {
                if (mod == null)
                    continue;

                StatsProperty prop = mod.GetProperty<StatsProperty> ();
                if (prop != null)
                {
                    List<Stat> stats = new List<Stat> ();

                    foreach (Stat stat in prop.Stats)
                    {
                        // Hooks change a copy, so the mod's own prop.Stats keep their base values
                        // and repeated recalculations do not stack hook changes.
                        Stat clone = stat.Clone ();
                        clone.Source = mod;

                        // Without a game instance, or when the wearer is not a party character,
                        // the stat copies keep their base values.
                        if (GameManager.HasInstance && GameManager.State.Characters.Contains (Character))
                        {
                            // Apply stat hooks
                            foreach (var hook in hooks)
                            {
                                // Each hook call is wrapped in a push and pop of its ability and
                                // rank. The Lua arguments are the ability owner, the wearer, the
                                // stat type, value and modifier type as numbers, and the source
                                // item.
                                PushCurrentAbility (hook.ability, hook.rank);

                                LuaValue[] arguments =
                                {
                                    LuaWrappers.Character (hook.abilityOwner),
                                    LuaWrappers.Character (Character),
                                    new LuaNumber ((double)clone.StatType),
                                    new LuaNumber (clone.Value),
                                    new LuaNumber ((double)clone.ModifierType),
                                    LuaWrappers.InventoryItem (clone.Source as InventoryItem)
                                };

                                LuaValue result = hook.hook.Invoke (arguments);
                                // The hook must return a number; the cast fails on any other Lua
                                // value. Ability ends up as the last hook that ran.
                                clone.Value = (float)((LuaNumber)result).Number;
                                clone.Ability = hook.ability;

                                PopCurrentAbility ();
                            }
                        }

                        stats.Add (clone);
                    }

                    // FinalStats keeps this mod's values after hooks, while Stats collects them
                    // across all mods.
                    prop.FinalStats = stats.ToArray ();
                    Stats.AddStats (stats);
                }
            }

            // Skill achievements are checked after every recalculation that has a wearer,
            // including each SetCoreMod and SetExtensionMod call.
            if (Character != null)
                GameManager.AchievementTracker.CheckSkills (Character);
        }

        /// <summary>
        /// Returns a new Stats built from the fixed stats whose type is not a support type. Stats
        /// must already be initialized.
        /// </summary>
        public Stats GetAttackStats ()
        {
            IEnumerable<Stat> attackStats = Stats.fixedStats.Where (s => !s.StatType.IsSupport ());
            Stats stats = new Stats ();
            stats.AddStats (attackStats);

            return stats;
        }

        /// <summary>
        /// Tags each effect object held by a mod's property with that mod, so the shared objects
        /// are changed in place. The tagged effects are then folded with CombineEffects in slot
        /// order, starting from an empty array.
        /// </summary>
        public StatusEffect[] GetStatusEffects ()
        {
            StatusEffect[] effects = new StatusEffect[0];

            foreach (InventoryItem mod in _mods)
            {
                if (mod == null)
                    continue;

                StatusEffectsProperty prop = mod.GetProperty<StatusEffectsProperty> ();

                if (prop != null)
                {
                    foreach (StatusEffect effect in prop.StatusEffects)
                        effect.ModSource = mod;

                    effects = StatusEffect.CombineEffects (effects, prop.StatusEffects);
                }
            }

            return effects;
        }

        /// <summary>
        /// Uses the items' own IsCore flag instead of slot position, and skips empty slots.
        /// </summary>
        public InventoryItem[] GetExtensions ()
        {
            return _mods.Where (m => m != null && !m.IsCore).ToArray ();
        }

        /// <summary>
        /// Detaches the old core, attaches the new one, and then removes every extension that is no
        /// longer compatible. A null core counts as incompatible with every extension, so removing
        /// the core empties slots 1 and up. Removed extensions lose their Equipment link.
        /// </summary>
        public void SetCoreMod (InventoryItem mod)
        {
            Debug.Log ("setcoremod " + mod);
            if (_mods [0] != null)
                _mods [0].Equipment = null;

            _mods [0] = mod;

            if (_mods [0] != null)
                _mods [0].Equipment = this;

            // Make sure the equipment is still compatible
            for (int i = 1; i < _mods.Length; ++i)
            {
                if (_mods [i] != null)
                {
                    Debug.Log ("check extension " + i + " " + _mods [i]);

                    if (mod == null || !_mods [i].IsCompatibleWith (mod))
                    {
                        _mods [i].Equipment = null;
                        _mods [i] = null;
                    }
                }
            }

            RecalculateStats ();
        }

        /// <summary>
        /// Returns false and changes nothing when a mod would be installed with no core present, or
        /// when it does not fit the core. Passing null always removes the slot's mod. Index 0 is
        /// the core slot; SetMod sends that case to SetCoreMod.
        /// </summary>
        public bool SetExtensionMod (int index, InventoryItem mod)
        {
            // Can only install extensions when a core mod is installed.
            if (mod != null && _mods [0] == null)
                return false;

            // Make sure the mod is compatible
            if (mod != null && !mod.IsCompatibleWith (_mods [0]))
                return false;

            if (_mods [index] != null)
                _mods [index].Equipment = null;

            _mods [index] = mod;

            if (_mods [index] != null)
                _mods [index].Equipment = this;

            RecalculateStats ();

            return true;
        }

        /// <summary>
        /// Sends slot 0 to SetCoreMod, which always succeeds, and every other slot to
        /// SetExtensionMod, which can refuse.
        /// </summary>
        public bool SetMod (int index, InventoryItem mod)
        {
            if (index == 0)
            {
                SetCoreMod (mod);
                return true;
            }

            return SetExtensionMod (index, mod);
        }
    }


    /// <summary>
    /// An equipment type stored as a database entry and read from XML. Compatibility follows an
    /// optional parent type.
    /// </summary>
    [XmlRoot]
    public class EquipmentType : DatabaseEntry
    {
        /// <summary>
        /// Only this direct parent is checked for compatibility; the chain of parents further up is
        /// not followed.
        /// </summary>
        [XmlElement]
        public DatabaseEntryRef<EquipmentType> ParentType { get; set; }

        [XmlElement]
        public bool IsWeaponType { get; set; }

        [XmlElement]
        public bool IsHeavyWeapon { get; set; }

        [XmlElement]
        public string Name { get; set; }
        /// <summary>
        /// Empty for the None entry. Otherwise it is looked up in the default text table under
        /// "EquipmentType/" followed by the database id.
        /// </summary>
        public string LocalizedName
        {
            get
            {
                if (this == None.Entry)
                    return "";
                else
                    return Localize.GetText ("EquipmentType/" + DatabaseID, Localize.TextTable.Default);
            }
        }

        [XmlElement]
        public int SortOrder { get; set; }

        /// <summary>
        /// Created on first access and cached, so every later read returns the same reference.
        /// </summary>
        static DatabaseEntryRef<EquipmentType> _none;
        public static DatabaseEntryRef<EquipmentType> None
        {
            get
            {
                if (_none == null)
                    _none = new DatabaseEntryRef<EquipmentType> (ID.GetID ("Equipment_None"));

                return _none;
            }
        }

        /// <summary>
        /// True when the ids match or when this type's parent equals other. The check goes one way:
        /// with type A whose parent is B, A.IsCompatibleWith(B) is true, but B.IsCompatibleWith(A)
        /// is false unless B's own parent is A.
        /// </summary>
        public bool IsCompatibleWith (EquipmentType other)
        {
            if (other == null)
                return false;

            if (DatabaseID.Equals (other.DatabaseID))
                return true;

            if (ParentType != null && ParentType.Entry.Equals (other))
                return true;

            return false;
        }

        /// <summary>
        /// Compares database ids only. This is an overload, not an override of object.Equals, and
        /// other must be non-null.
        /// </summary>
        public bool Equals (EquipmentType other)
        {
            return DatabaseID.Equals (other.DatabaseID);
        }
    }

    /// <summary>
    /// Static event hub. Each pair is a raise method and its event, and the method passes its
    /// arguments to the event through SafeInvoke.
    /// </summary>
    public static class Events
    {
        /// <summary>
        /// Raises OnResetState first, while its listeners are still subscribed, and then drops the
        /// handlers of the other events. OnResetState and OnUIStateChanged are not cleared here, so
        /// their subscribers stay after a reset.
        /// </summary>
        public static void ResetState ()
        {
            OnResetState.SafeInvoke ();
            OnResolutionChanged = null;
            OnLanguageChanged = null;
            OnEnergyChanged = null;
            OnCreditsChanged = null;
            OnCharacterShieldsChanged = null;
            OnCharacterHealthChanged = null;
            OnPlayerMoved = null;
            OnTick = null;
            OnXPGained = null;
            OnLevelUp = null;
            OnOutOfEnergyStatusChanged = null;
            OnTileContentDataAdded = null;
            OnDialogueStarted = null;
            OnDialogueEnded = null;
            OnTutorialEvent = null;
            OnSlotSelected = null;
            OnSlotDeselected = null;
            OnSlotClicked = null;
            OnDragAndDropStarted = null;
            OnDragAndDropFinished = null;
            OnRoundStarted = null;
            OnRoundEnded = null;
            OnTurnStarted = null;
            OnTurnEnded = null;
            OnCombatStarted = null;
            OnCombatEnded = null;
            OnStatChanged = null;
            OnStatsChanged = null;
            OnStatModifierAdded = null;
            OnStatModifierRemoved = null;
            OnUnitAdded = null;
            OnUnitSummoned = null;
            OnUnitMoved = null;
            OnUnitAboutToBeKilled = null;
            OnUnitKilled = null;
            OnUnitBoosted = null;
            OnUnitsAttacked = null;
            OnAttackFinished = null;
            OnAttackChainFinished = null;
            OnPostEffectTick = null;
            OnUnitEffectAdded = null;
            OnUnitEffectEnded = null;
            OnPlayingCard = null;
            OnHandChanged = null;
            OnCardPlayed = null;
            OnCardCancelled = null;
        }

        public static event Action OnResetState;

        /// <summary>
        /// Passes width, then height.
        /// </summary>
        public static void ResolutionChanged (int width, int height)
        {
            OnResolutionChanged.SafeInvoke (width, height);
        }
        public static event Action<int, int> OnResolutionChanged;

        /// <summary>
        /// Passes the new language code to listeners.
        /// </summary>
        public static void LanguageChanged (string languageCode)
        {
            OnLanguageChanged.SafeInvoke (languageCode);
        }
        public static event Action<string> OnLanguageChanged;

        /// <summary>
        /// Passes the new UI state from UIManager.
        /// </summary>
        public static void UIStateChanged (UIManager.UIState state)
        {
            OnUIStateChanged.SafeInvoke (state);
        }
        public static event Action<UIManager.UIState> OnUIStateChanged;

        /// <summary>
        /// Fires when the player's energy changes.
        /// </summary>
        public static void EnergyChanged (int newEnergy, int oldEnergy)
        {
            // Argument order is new value, then old value. Shields and health use the opposite
            // order.
            OnEnergyChanged.SafeInvoke (newEnergy, oldEnergy);
        }
        public static event Action<int, int> OnEnergyChanged;

        /// <summary>
        /// Fired when the player's credits change.
        /// </summary>
        public static void CreditsChanged (int newCredits, int oldCredits)
        {
            // Same new-then-old order as energy.
            OnCreditsChanged.SafeInvoke (newCredits, oldCredits);
        }
        public static event Action<int, int> OnCreditsChanged;

        /// <summary>
        /// Fired when a character's shields change.
        /// </summary>
        public static void CharacterShieldsChanged (Character character, int oldShields, int newShields)
        {
            // Argument order here is old value, then new value, which is the reverse of energy and
            // credits.
            OnCharacterShieldsChanged.SafeInvoke (character, oldShields, newShields);
        }
        public static event Action<Character, int, int> OnCharacterShieldsChanged;

        /// <summary>
        /// Fired when a character's health changes.
        /// </summary>
        public static void CharacterHealthChanged (Character character, int oldHealth, int newHealth)
        {
            // Old health, then new health.
            OnCharacterHealthChanged.SafeInvoke (character, oldHealth, newHealth);
        }
        public static event Action<Character, int, int> OnCharacterHealthChanged;

        /// <summary>
        /// Fired when the player moved to another tile.
        /// </summary>
        public static void PlayerMoved (Vector2i position)
        {
            // Passes the player's new tile position.
            OnPlayerMoved.SafeInvoke (position);
        }
        public static event Action<Vector2i> OnPlayerMoved;

        /// <summary>
        /// Fires when the engine ticks
        /// </summary>
        public static void Tick (int time)
        {
            OnTick.SafeInvoke (time);
        }
        public static event Action<int> OnTick;

        /// <summary>
        /// Fires when XP is gained.
        /// </summary>
        public static void XPGained (Character character, int xp)
        {
            OnXPGained.SafeInvoke (character, xp);
        }
        public static event Action<Character, int> OnXPGained;

        /// <summary>
        /// Fires when a character levels up.
        /// </summary>
        public static void LevelUp (Character character, int oldLevel, int newLevel)
        {
            // Old level, then new level.
            OnLevelUp.SafeInvoke (character, oldLevel, newLevel);
        }
        public static event Action<Character, int, int> OnLevelUp;

        /// <summary>
        /// Fires when out of energy status changes.
        /// </summary>
        public static void OutOfEnergy (bool outOfEnergy)
        {
            OnOutOfEnergyStatusChanged.SafeInvoke (outOfEnergy);
        }
        public static event Action<bool> OnOutOfEnergyStatusChanged;

        /// <summary>
        /// Fires when new tile content data for a tile is added.
        /// </summary>
        public static void TileContentDataAdded (MapTile tile, IEnumerable<TileContentData> data)
        {
            // Passes the tile together with only the newly added data.
            OnTileContentDataAdded.SafeInvoke (tile, data);
        }

        public static event Action<MapTile, IEnumerable<TileContentData>> OnTileContentDataAdded;

        /// <summary>
        /// Fires when a dialogue is started.
        /// </summary>
        public static void DialogueStarted ()
        {
            OnDialogueStarted.SafeInvoke ();
        }

        public static event Action OnDialogueStarted;

        /// <summary>
        /// Fires when a dialogue has ended.
        /// </summary>
        public static void DialogueEnded ()
        {
            OnDialogueEnded.SafeInvoke ();
        }

        public static event Action OnDialogueEnded;

        /// <summary>
        /// Fires when we need to show a tutorial message.
        /// </summary>
        public static void Tutorial (string eventId)
        {
            // Listeners are notified only while the "Game/Show Tutorial Tips" setting is on and
            // the game is not in arena mode. Otherwise the event id is dropped.
            if (GameManager.Settings.GetBool ("Game/Show Tutorial Tips")
                && !GameManager.State.ArenaMode)
                OnTutorialEvent.SafeInvoke (eventId);
        }

        public static event Action<string> OnTutorialEvent;

        /// <summary>
        /// Fired when a slot is selected
        /// </summary>
        public static void SlotSelected (DragAndDropSlot slot)
        {
            OnSlotSelected.SafeInvoke (slot);
        }
        public static event Action<DragAndDropSlot> OnSlotSelected;

        /// <summary>
        /// Fired when a slot is deselected
        /// </summary>
        public static void SlotDeselected (DragAndDropSlot slot)
        {
            OnSlotDeselected.SafeInvoke (slot);
        }
        public static event Action<DragAndDropSlot> OnSlotDeselected;

        /// <summary>
        /// Fired when a slot is clicked
        /// </summary>
        public static void SlotClicked (DragAndDropSlot slot, int clickCount)
        {
            // Passes the click count along with the slot.
            OnSlotClicked.SafeInvoke (slot, clickCount);
        }
        public static event Action<DragAndDropSlot, int> OnSlotClicked;

        /// <summary>
        /// Fires when drag and drop starts.
        /// </summary>
        public static void DragAndDropStarted ()
        {
            OnDragAndDropStarted.SafeInvoke ();
        }
        public static event Action OnDragAndDropStarted;

        /// <summary>
        /// Fires when drag and drop ends.
        /// </summary>
        public static void DragAndDropFinished ()
        {
            OnDragAndDropFinished.SafeInvoke ();
        }
        public static event Action OnDragAndDropFinished;

        /// <summary>
        /// Fired when a combat round has begun.
        /// </summary>
        public static void RoundStarted (int roundNumber)
        {
            // Passes the round number.
            OnRoundStarted.SafeInvoke (roundNumber);
        }
        public static event Action<int> OnRoundStarted;

        /// <summary>
        /// Fired when a combat round has ended.
        /// </summary>
        public static void RoundEnded (int roundNumber)
        {
            OnRoundEnded.SafeInvoke (roundNumber);
        }
        public static event Action<int> OnRoundEnded;

        /// <summary>
        /// Fires when a turn has started
        /// </summary>
        public static void TurnStarted (CombatUnit unit)
        {
            OnTurnStarted.SafeInvoke (unit);
        }
        public static event Action<CombatUnit> OnTurnStarted;

        /// <summary>
        /// Fires when a turn has ended
        /// </summary>
        public static void TurnEnded (CombatUnit unit)
        {
            OnTurnEnded.SafeInvoke (unit);
        }
        public static event Action<CombatUnit> OnTurnEnded;

        /// <summary>
        /// Fired when combat has started.
        /// </summary>
        public static void CombatStarted ()
        {
            OnCombatStarted.SafeInvoke ();
        }
        public static event Action OnCombatStarted;

        /// <summary>
        /// Fired when combat has ended.
        /// </summary>
        public static void CombatEnded (CombatEnd result)
        {
            // Passes the combat result to listeners.
            OnCombatEnded.SafeInvoke (result);
        }
        public static event Action<CombatEnd> OnCombatEnded;

        /// <summary>
        /// Fires when the value of a stat has changed.
        /// </summary>
        public static void StatChanged (CombatUnit owner, StatType type, float change)
        {
            // Passes the amount of change, not the new value.
            OnStatChanged.SafeInvoke (owner, type, change);
        }
        public static event Action<CombatUnit, StatType, float> OnStatChanged;

        /// <summary>
        /// Fires when the value of any stat has changed.
        /// </summary>
        public static void StatsChanged (CombatUnit owner)
        {
            OnStatsChanged.SafeInvoke (owner);
        }

        public static event Action<CombatUnit> OnStatsChanged;

        /// <summary>
        /// Fires when a temporary stat is added.
        /// </summary>
        public static void StatModifierAdded (CombatUnit owner, StatModifier modifier)
        {
            OnStatModifierAdded.SafeInvoke (owner, modifier);
        }

        public static event Action<CombatUnit, StatModifier> OnStatModifierAdded;

        /// <summary>
        /// Fires when a stat modifier has been removed.
        /// </summary>
        public static void StatModifierRemoved (CombatUnit owner, StatModifier modifier)
        {
            OnStatModifierRemoved.SafeInvoke (owner, modifier);
        }

        public static event Action<CombatUnit, StatModifier> OnStatModifierRemoved;

        /// <summary>
        /// Fires when a character has been added to the arena.
        /// </summary>
        public static void UnitAdded (CombatUnit unit)
        {
            OnUnitAdded.SafeInvoke (unit);
        }

        public static event Action<CombatUnit> OnUnitAdded;

        /// <summary>
        /// Fires when a unit has been summoned.
        /// </summary>
        public static void UnitSummoned (CombatUnit unit)
        {
            OnUnitSummoned.SafeInvoke (unit);
        }

        public static event Action<CombatUnit> OnUnitSummoned;

        /// <summary>
        /// Fires when a unit has moved.
        /// </summary>
        public static void UnitMoved (CombatUnit unit, Vector2i oldPosition)
        {
            // Passes the unit's position before the move.
            OnUnitMoved.SafeInvoke (unit, oldPosition);
        }

        public static event Action<CombatUnit, Vector2i> OnUnitMoved;

        /// <summary>
        /// Fires when a unit is about to be killed. The unit can for example have active abilities that prevent it
        /// from dying.
        /// </summary>
        public static void UnitAboutToBeKilled (CombatUnit unit)
        {
            // Raised before OnUnitKilled, so handlers can act on the unit before the kill event
            // fires.
            OnUnitAboutToBeKilled.SafeInvoke (unit);
        }

        public static event Action<CombatUnit> OnUnitAboutToBeKilled;

        /// <summary>
        /// Fires when a unit is killed.
        /// </summary>
        public static void UnitKilled (CombatUnit unit)
        {
            OnUnitKilled.SafeInvoke (unit);
        }

        public static event Action<CombatUnit> OnUnitKilled;

        /// <summary>
        /// Fires when a unit has been boosted.
        /// </summary>
        public static void UnitBoosted (CombatUnit unit)
        {
            OnUnitBoosted.SafeInvoke (unit);
        }

        public static event Action<CombatUnit> OnUnitBoosted;

        /// <summary>
        /// Fires when a unit attacked a number of targets.
        /// </summary>
        public static void UnitsAttacked (CombatUnit attacker, IEnumerable<CombatUnit> targets, Card card)
        {
            // Passes every target together with the card used in the attack.
            OnUnitsAttacked.SafeInvoke (attacker, targets, card);
        }

        public static event Action<CombatUnit, IEnumerable<CombatUnit>, Card> OnUnitsAttacked;

        /// <summary>
        /// Fires when an attack has been resolved.
        /// </summary>
        public static void AttackFinished (Attack attack, List<AttackResult> results)
        {
            // Passes the attack together with its list of results.
            OnAttackFinished.SafeInvoke (attack, results);
        }

        public static event Action<Attack, List<AttackResult>> OnAttackFinished;

        /// <summary>
        /// Fires after all reaction cards have been resolved.
        /// </summary>
        public static void AttackChainFinished (IEnumerable<Attack> attacks)
        {
            // Passes all attacks in the finished chain.
            OnAttackChainFinished.SafeInvoke (attacks);
        }

        public static event Action<IEnumerable<Attack>> OnAttackChainFinished;

        /// <summary>
        /// Fires when a round effect, like a status effect, have been "ticked".
        /// </summary>
        public static void PostEffectTick (ITickEffect effect)
        {
            OnPostEffectTick.SafeInvoke (effect);
        }

        public static event Action<ITickEffect> OnPostEffectTick;

        /// <summary>
        /// Fires when a unit effect has started.
        /// </summary>
        public static void UnitEffectAdded (CombatUnit unit, UnitEffect effect)
        {
            OnUnitEffectAdded.SafeInvoke (unit, effect);
        }

        public static event Action<CombatUnit, UnitEffect> OnUnitEffectAdded;

        /// <summary>
        /// Fires when a unit effect ended.
        /// </summary>
        public static void UnitEffectEnded (UnitEffect effect)
        {
            OnUnitEffectEnded.SafeInvoke (effect);
        }

        public static event Action<UnitEffect> OnUnitEffectEnded;

        /// <summary>
        /// Raised as a card is being played. CardPlayed passes the resulting PlayedCard instead.
        /// </summary>
        public static void PlayingCard (CombatUnit unit, Card card)
        {
            OnPlayingCard.SafeInvoke (unit, card);
        }

        public static event Action<CombatUnit, Card> OnPlayingCard;

        public static void HandChanged (CombatUnit unit, bool drawing, IEnumerable<Card> cards)
        {
            // The flag tells listeners whether the change came from drawing.
            OnHandChanged.SafeInvoke (unit, drawing, cards);
        }

        public static event Action<CombatUnit, bool, IEnumerable<Card>> OnHandChanged;

        public static void CardPlayed (PlayedCard played)
        {
            OnCardPlayed.SafeInvoke (played);
        }

        public static event Action<PlayedCard> OnCardPlayed;

        /// <summary>
        /// Passes the unit and the card that was cancelled.
        /// </summary>
        public static void CardCancelled (CombatUnit unit, Card card)
        {
            OnCardCancelled.SafeInvoke (unit, card);
        }

        public static event Action<CombatUnit, Card> OnCardCancelled;
    }

    /// <summary>
    /// The cards held by one combat unit. Each change through these methods raises an event
    /// carrying the affected index, so listeners can keep a matching list.
    /// </summary>
    public class Hand
    {
        public CombatUnit Unit { get; set; }

        /// <summary>
        /// Always non-null: set in the constructor and replaced only by SetCards.
        /// </summary>
        List<Card> _cards;

        /// <summary>
        /// Fires when a new hand has been set because of draw or discard.
        /// </summary>
        public event Action<List<Card>> OnNewHand;

        public event Action<Card> OnCardAdded;

        /// <summary>
        /// Fired when a card is disabled - discarded or added with a disable count.
        /// </summary>
        public event Action<int, Card> OnCardDisabled;

        /// <summary>
        /// Fired when a card is enabled because of a disable count.
        /// </summary>
        public event Action<int, Card> OnCardEnabled;

        /// <summary>
        /// Fired when a card is discarded, useful for UI.
        /// </summary>
        public event Action<int> OnCardDiscarded;

        public event Action<int, Card> OnCardChanged;

        public int Count
        {
            get { return _cards.Count; }
        }

        public bool IsEmpty { get { return _cards.Count == 0; } }

        /// <summary>
        /// Copies the given cards, so later changes to the caller's list do not reach the hand.
        /// Null gives an empty hand.
        /// </summary>
        public Hand (List<Card> cards = null)
        {
            _cards = new List<Card> ();

            if (cards != null)
                _cards.AddRange (cards);
        }

        /// <summary>
        /// Copies the list, then gives listeners the hand's own new list rather than the caller's.
        /// </summary>
        public void SetCards (List<Card> cards)
        {
            _cards = new List<Card> (cards);
            OnNewHand.SafeInvoke (_cards);
        }

        /// <summary>
        /// Returns the live list, so changes made through it raise no events.
        /// </summary>
        public List<Card> Cards { get { return _cards; } }

        /// <summary>
        /// Builds a new list on each read, holding the cards whose Enabled is false, in hand order.
        /// </summary>
        public List<Card> DisabledCards
        {
            get
            {
                List<Card> disabledCards = new List<Card> ();

                foreach (Card card in _cards)
                {
                    if (!card.Enabled)
                        disabledCards.Add (card);
                }

                return disabledCards;
            }
        }

        /// <summary>
        /// The setter replaces the card at that index and raises OnCardChanged with the new card.
        /// </summary>
        public Card this [int index]
        {
            get { return _cards [index]; }
            set { _cards [index] = value; OnCardChanged.SafeInvoke (index, _cards [index]); }
        }

        /// <summary>
        /// The new card goes to the end, at index Count - 1.
        /// </summary>
        public void AddCard (Card card)
        {
            _cards.Add (card);
            OnCardAdded.SafeInvoke (card);
        }

        /// <summary>
        /// Raises the event and returns the card only when Card.Disable reports success; otherwise
        /// it returns null.
        /// </summary>
        public Card DisableCard (int index)
        {
            Card card = _cards [index];

            if (card.Disable (""))
            {
                OnCardDisabled.SafeInvoke (index, card);
                return card;
            }

            return null;
        }

        /// <summary>
        /// Announces the card's current state again without changing it. Cards not in the hand are
        /// ignored.
        /// </summary>
        public void UpdateCardEnabledStatus (Card card)
        {
            int index = _cards.IndexOf (card);
            if (index == -1)
                return;

            if (card.Enabled)
                OnCardEnabled.SafeInvoke (index, card);
            else
                OnCardDisabled.SafeInvoke (index, card);
        }

        /// <summary>
        /// Returns null when the card is not in the hand.
        /// </summary>
        public Card DisableCard (Card card)
        {
            int index = _cards.IndexOf (card);
            if (index == -1)
                return null;

            return DisableCard (index);
        }

        /// <summary>
        /// Force sets DisableCount to zero before Enable, so a card disabled several times can be
        /// enabled in one call. The event fires only when Enable reports success.
        /// </summary>
        public void EnableCard (int index, bool force = false)
        {
            Card card = _cards [index];
            if (force)
                card.DisableCount = 0;

            if (card.Enable ())
                OnCardEnabled.SafeInvoke (index, card);
        }

        /// <summary>
        /// Does nothing when the card is not in the hand.
        /// </summary>
        public void EnableCard (Card card, bool force = false)
        {
            int index = _cards.IndexOf (card);
            if (index != -1)
                EnableCard (index, force);
        }

        /// <summary>
        /// Discard a card - remove it from the hand.
        /// </summary>
        public void Discard (int index)
        {
            // Later cards move down one index, and listeners receive the index the card was
            // removed from.
            _cards.RemoveAt (index);
            OnCardDiscarded.SafeInvoke (index);
        }

        /// <summary>
        /// Collects the cards first and then removes each by looking up its current position,
        /// because later indexes shift after each removal. Example: with cards A to E and indexes
        /// [1, 3], B is removed at 1, then D, now at 2, is removed at 2, so listeners see 1 and
        /// then 2. Out-of-range indexes are ignored.
        /// </summary>
        public List<Card> Discard (List<int> indexes)
        {
            List<Card> cards = new List<Card> ();

            for (int i = 0; i < indexes.Count; ++i)
            {
                if (indexes [i] >= 0 && indexes [i] < _cards.Count)
                    cards.Add (_cards [indexes [i]]);
            }

            foreach (Card card in cards)
            {
                int index = _cards.IndexOf (card);
                Discard (index);
            }

            return cards;
        }

        /// <summary>
        /// Cards that are not in the hand are skipped. The result lists only the cards actually
        /// removed, in the order given.
        /// </summary>
        public List<Card> Discard (List<Card> cards)
        {
            List<Card> discard = new List<Card> ();

            foreach (Card card in cards)
            {
                int index = _cards.IndexOf (card);
                if (index != -1)
                {
                    discard.Add (card);
                    Discard (index);
                }
            }

            return discard;
        }
    }

    /// <summary>
    /// Protobuf-serialized pair of a card id and an amount. The field numbers fix the wire format.
    /// </summary>
    [ProtoContract]
    [Serializable]
    public struct EquipmentCard
    {
        [ProtoMember (1)]
        public int amount { get; set; }

        [ProtoMember (2)]
        public string cardId { get; set; }
    }

    /// <summary>
    /// Protobuf-serialized rule where cardId1 is the key and cardId2 the value in
    /// GetCardReplacements.
    /// </summary>
    [ProtoContract]
    [Serializable]
    public class EquipmentReplaceCard
    {
        [ProtoMember (1)]
        public string cardId1 { get; set; }

        [ProtoMember (2)]
        public string cardId2 { get; set; }

        /// <summary>
        /// Both ids start as empty strings rather than null.
        /// </summary>
        public EquipmentReplaceCard ()
        {
            cardId1 = "";
            cardId2 = "";
        }

        public EquipmentReplaceCard (string id1, string id2)
        {
            cardId1 = id1;
            cardId2 = id2;
        }
    }

    [ProtoContract]
    public class InventoryItemList
    {
        /// <summary>
        /// OverwriteList makes protobuf-net replace the list on deserialization instead of
        /// appending to the empty list the constructor creates.
        /// </summary>
        [ProtoMember (1, OverwriteList = true)]
        public List<InventoryItem> Items { get; set; }

        public InventoryItemList ()
        {
            Items = new List<InventoryItem> ();
        }
    }

    /// <summary>
    /// Protobuf-serialized outer list of item lists. It relies on the same OverwriteList setting,
    /// for the same reason.
    /// </summary>
    [ProtoContract]
    public class EquipmentList
    {
        [ProtoMember (1, OverwriteList = true)]
        public List<InventoryItemList> Equipment { get; set; }

        public EquipmentList ()
        {
            Equipment = new List<InventoryItemList> ();
        }
    }

    /// <summary>
    /// Unity property attribute for string fields that hold item ids. _itemIds sets equipmentOnly
    /// to true.
    /// </summary>
    public class InventoryItemAttribute : PropertyAttribute
    {
        public bool equipmentOnly = false;
    }
}
