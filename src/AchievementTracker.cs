/*
 * Watches game, combat and quest events and unlocks achievements or bumps stats through
 * GameManager.Achievements when their conditions are met. Start subscribes to game start and
 * Dialogue System quest changes, while the gameplay events are attached only when outside code
 * calls HookEvents; OnDestroy detaches both sets. Most checks test the current game state, but
 * four fields carry state across events: two flags reset at combat start and cleared by damage or
 * death, the latest round number, and a card count reset at each turn start. OnCombatEnded and
 * OnCardPlayed read that state later. Other code can call the public Check methods at any time.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using PixelCrushers.DialogueSystem;

namespace Derelicts
{
    public class AchievementTracker : MonoBehaviour
    {
        /// <summary>
        /// Set true at combat start and cleared when a non-summoned player unit takes damage; read
        /// for ACH_WIN_NO_DAMAGE.
        /// </summary>
        private bool _noCombatDamageReceived;
        /// <summary>
        /// Set true at combat start and cleared when a non-summoned player unit dies; gates the
        /// necroguard check at combat end.
        /// </summary>
        private bool _noUnitKilled;
        /// <summary>
        /// Latest round number from OnRoundStarted, so at combat end it holds the last round
        /// reached.
        /// </summary>
        private int _combatRoundNum;
        /// <summary>
        /// Successful cards played by non-summoned player units since the most recent turn start of
        /// any unit.
        /// </summary>
        private int _cardsPlayedDuringTurn;

        public void Start()
        {
            // Only game start and quest changes are attached here; combat and progress events wait
            // for HookEvents.
            GameManager.Instance.OnGameStarted += OnGameStarted;

            var events = DialogueManager.Instance.GetComponent<DialogueSystemEvents>();
            if(events != null)
            {
                events.questEvents.onQuestStateChange.AddListener(OnQuestStateChanged);
            }
        }

        public void HookEvents()
        {
            // Start does not call this, so none of these handlers run until outside code calls
            // HookEvents.
            Events.OnLevelUp += OnLevelUp;
            Events.OnUnitKilled += OnUnitKilled;
            Events.OnCreditsChanged += OnCreditsChanged;
            Events.OnAttackFinished += OnAttackFinished;
            Events.OnRoundStarted += OnRoundStarted;
            Events.OnCombatStarted += OnCombatStarted;
            Events.OnStatChanged += OnStatChanged;
            Events.OnCombatEnded += OnCombatEnded;
            Events.OnTurnStarted += OnTurnStarted;
            Events.OnTurnEnded += OnTurnEnded;
            Events.OnCardPlayed += OnCardPlayed;
            Debug.Log("AchievementTracker events hooked");
        }

        private void OnDestroy()
        {
            Events.OnLevelUp -= OnLevelUp;
            Events.OnUnitKilled -= OnUnitKilled;
            Events.OnCreditsChanged -= OnCreditsChanged;
            Events.OnAttackFinished -= OnAttackFinished;
            Events.OnRoundStarted -= OnRoundStarted;
            Events.OnCombatStarted -= OnCombatStarted;
            Events.OnStatChanged -= OnStatChanged;
            Events.OnCombatEnded -= OnCombatEnded;
            Events.OnTurnStarted -= OnTurnStarted;
            Events.OnTurnEnded -= OnTurnEnded;
            Events.OnCardPlayed -= OnCardPlayed;
            // Each manager is checked with HasInstance before its Instance is touched during
            // teardown.
            if(GameManager.HasInstance)
            {
                GameManager.Instance.OnGameStarted -= OnGameStarted;
            }

            if(DialogueManager.HasInstance)
            {
                var events = DialogueManager.Instance.GetComponent<DialogueSystemEvents>();
                if(events != null)
                {
                    events.questEvents.onQuestStateChange.RemoveListener(OnQuestStateChanged);
                }
            }
        }

        public void CheckResearch()
        {
            // Returns at the first research entry not yet owned, so the unlock is reached only
            // when every entry is researched; an empty database unlocks at once.
            foreach(var upgrade in Database.Instance.GetEntries<ResearchUpgrade>())
            {
                if(!GameManager.State.HasResearch(upgrade._DatabaseIDSurrogate))
                {
                    return;
                }
            }
            GameManager.Achievements.UnlockAchievement("ACH_ALL_RESEARCH");
        }

        public void CheckEquipment()
        {
            foreach(var character in GameManager.State.Characters)
            {
                bool anyEmpty = false;
                var equipment = character.Inventory.Equipment;
                // Checks the four equipment slots; a slot whose allowed type is null or None is
                // skipped and never counts as empty.
                for(int i = 0; i < 4; i++)
                {
                    if(character.Inventory.AllowedEquipmentTypes[i] != null 
                        && !character.Inventory.AllowedEquipmentTypes[i].Equals(EquipmentType.None))
                    {
                        //If item not present, or fewer than 3 mods, or an empty mod slot
                        if (equipment[i] == null || 
                            equipment[i].Mods == null ||
                            equipment[i].Mods.Length < 3)
                        {
                            anyEmpty = true;
                        }
                        else
                        {
                            // Only the first three mods are checked; any null one marks the slot
                            // unfilled.
                            for(int j = 0; j < 3; j++)
                            {
                                // A mod with the unique property unlocks the illustrious
                                // achievement on its own, whatever the slot's fill state.
                                if(equipment[i].Mods[j] != null && equipment[i].Mods[j].GetProperty<UniqueEquipmentProperty>(false) != null)
                                {
                                    GameManager.Achievements.UnlockAchievement("ACH_FIND_EQUIP_ILLUSTRIOUS");
                                }
                                if(equipment[i].Mods[j] == null)
                                {
                                    anyEmpty = true;
                                }
                            }
                            
                        }
                    }
                }

                // Evaluated per character, so one fully equipped character is enough; a character
                // with no usable slots also passes.
                if(!anyEmpty)
                {
                    GameManager.Achievements.UnlockAchievement("ACH_EQUIPMENT_SLOTS_FILLED");
                }
            }
        }

        public void CheckAbilities(Character character)
        {
            // Stops at the first ability whose rank has reached its rank count, e.g. rank 3 of 3.
            foreach(var ownedAbility in character.Abilities)
            {
                var ability = ownedAbility.Value.ability;
                if(ownedAbility.Value.rank >= ability.NumberOfRanks)
                {
                    GameManager.Achievements.UnlockAchievement("ACH_MAX_ABILITY");
                    return;
                }
            }
        }

        public void CheckSkills(Character character)
        {
            // Any one of the five skills at 200 or more qualifies.
            if(character.Stats[StatType.Weaponry] >= 200
                || character.Stats[StatType.Tech] >= 200
                || character.Stats[StatType.Medical] >= 200
                || character.Stats[StatType.Scavenging] >= 200
                || character.Stats[StatType.Speech] >= 200)
            {
                GameManager.Achievements.UnlockAchievement("ACH_BIG_SKILL");
            }
        }

        public void CheckArena()
        {
            if(GameManager.State.ArenaMode)
            {
                // Thresholds are cumulative: 12 rooms cleared unlocks the 5-win and 10-win
                // achievements but not the 15-win one.
                if(GameManager.State.ArenaScore.RoomsCleared >= 5)
                {
                    GameManager.Achievements.UnlockAchievement("ACH_ARENA_5_WINS");
                }
                
                if(GameManager.State.ArenaScore.RoomsCleared >= 10)
                {
                    GameManager.Achievements.UnlockAchievement("ACH_ARENA_10_WINS");
                }
                
                if(GameManager.State.ArenaScore.RoomsCleared >= 15)
                {
                    GameManager.Achievements.UnlockAchievement("ACH_ARENA_15_WINS");
                }
            }
        }

        private void OnLevelUp(Character character, int oldLevel, int newLevel)
        {
            if(newLevel >= 10)
            {
                GameManager.Achievements.UnlockAchievement("ACH_CHARACTER_LEVEL_10");
            }

            if(character.Class != null)
            {
                // The stat key is LevelsGained plus the class name, the same form
                // SteamAchievementManager loads; going from level 3 to 5 adds 2.
                var statID = string.Format("LevelsGained{0}", character.Class.Name);
                GameManager.Achievements.IncrementStat(statID, newLevel - oldLevel);

                CheckAllClassesLeveledUp();
            }
            
            // Skills are checked on every level-up, including for characters without a class.
            CheckSkills(character);
        }

        public void CheckAllClassesLeveledUp()
        {
            // Only classes that need no DLC (-1) or whose DLC is installed take part.
            var classes = Database.Instance.GetEntries<CharacterClass>().Where(c => c.DLCRequired == -1 || GameManager.SaveManager.DLC.IsDLCInstalled(c.DLCRequired)).ToArray();
            bool succeeded = true;
            foreach(var characterClass in classes)
            {
                var statID = string.Format("LevelsGained{0}", characterClass.Name);
                // Stops at the first class with no levels gained; with no eligible classes the
                // achievement unlocks.
                if(GameManager.Achievements.GetStat(statID) < 1)
                {
                    succeeded = false;
                    break;
                }
            }

            if(succeeded)
            {
                GameManager.Achievements.UnlockAchievement("ACH_ALL_CLASSES_LEVEL_2");
            }
        }

        private void OnUnitKilled(CombatUnit unit)
        { 
            // Summoned units and enemies don't count; a crew death also clears the no-death flag
            // for the current combat.
            if(unit.Team == CombatTeam.Player && unit.Summoner == null)
            {
                GameManager.Achievements.UnlockAchievement("ACH_CHARACTER_KILLED");
                _noUnitKilled = false;
            }
        }

        private void OnGameStarted()
        {
            int aggressiveCount = 0;
            int samePersonalities = 0;
            ID charClass = null;
            foreach(var character in GameManager.State.Characters)
            {
                if(character.Class == null)
                {
                    continue;
                }

                // The first classed character sets the reference class and the count then tracks
                // only matches with it, e.g. classes A, B, B give 1 while A, A, A give 3.
                if(charClass == null)
                {
                    charClass = character.Class.DatabaseID;
                    samePersonalities = 1;
                }
                else if(character.Class.DatabaseID == charClass)
                {
                    samePersonalities++;
                }

                // Personality is matched by its _IDSurrogate string.
                if(character.Personality != null
                    && character.Personality._IDSurrogate == "Personality_Aggressive")
                {
                    aggressiveCount++;
                }
            }

            if(aggressiveCount >= 3)
            {
                GameManager.Achievements.UnlockAchievement("ACH_CREW_AGGRESSIVE");
            }

            if(samePersonalities >= 3)
            {
                GameManager.Achievements.UnlockAchievement("ACH_CREW_SAME_CLASS");
            }

            if(GameManager.Instance.CurrentShip != null)
            {
                int maxLevel = GameManager.State.GetMaxCharacterLevel();
                // The ship must be at least two levels above the highest character, e.g. a top
                // character at level 4 needs ship level 6.
                if(GameManager.Instance.CurrentShipLevel >= maxLevel + 2)
                {
                    GameManager.Achievements.UnlockAchievement("ACH_HIGH_LEVEL_SHIP");
                }
            }
            
            CheckResearch();
        }

        private void OnQuestStateChanged(string quest)
        {
            var state = QuestLog.GetQuestState(quest);
            if(state == QuestState.Success)
            {
                // Whether a quest is a contract comes from its Is_Contract field in Dialogue Lua.
                var isContract = DialogueLua.GetQuestField(quest, "Is_Contract").AsBool;
                if(isContract)
                {
                    GameManager.Achievements.UnlockAchievement("ACH_COMPLETE_CONTRACT");
                }
            }

            // Runs on every quest state change, not just on successes.
            CheckAllSideQuests();

            if(state == QuestState.Success && quest == "Standard_Field_Procedure")
            {
                GameManager.Achievements.UnlockAchievement("ACH_DELIVER_FUNGUS");
            }
        }

        public void CheckAllSideQuests()
        {
            // Nothing is checked until at least one tier 3 data item has been found.
            if(GameManager.State.Tier3DataFound < 1)
            {
                return;
            }

            bool allSideQuestsComplete = true;
            foreach(var shipInfo in GameManager.State.Starmap)
            {
                foreach(var quest in shipInfo.Quests)
                {
                    if(QuestTracker.GetQuestGroup(quest) == "Side")
                    {
                        var questState = QuestLog.GetQuestState(quest);
                        if(questState != QuestState.Success)
                        {
                            allSideQuestsComplete = false;
                            // The break leaves only this ship's quest loop; later ships are still
                            // scanned, but the flag cannot turn true again.
                            break;
                        }
                    }
                }
            }

            // With no side quests anywhere the flag stays true and the achievement unlocks.
            if(allSideQuestsComplete)
            {
                GameManager.Achievements.UnlockAchievement("ACH_ALL_SIDE_MISSIONS");
            }
        }

        private void OnCreditsChanged(int newCredits, int oldCredits)
        {
            // Only the new balance matters; the parameters arrive new first, then old.
            if(newCredits >= 100000)
            {
                GameManager.Achievements.UnlockAchievement("ACH_BIG_CASH_BALANCE");
            }
        }

        private void OnAttackFinished(Attack attack, List<AttackResult> results)
        {
            int killCount = 0;
            foreach(var result in results)
            {
                // Any single target taking 100 or more from a player-team attacker counts.
                if(result.totalDamage >= 100 && attack.attacker != null && attack.attacker.Team == CombatTeam.Player)
                {
                    GameManager.Achievements.UnlockAchievement("ACH_BIG_DAMAGE_ATTACK");
                }

                // Damage to summoned units leaves the no-damage flag set.
                if(result.totalDamage > 0 && result.target.Team == CombatTeam.Player && result.target.Summoner == null)
                {
                    _noCombatDamageReceived = false;
                }

                // Counts non-player targets that are dead after the attack; two or more in one
                // attack is a multikill.
                if(result.target.Team != CombatTeam.Player && result.target.IsDead)
                {
                    killCount++;
                }
            }

            if(killCount > 1)
            {
                GameManager.Achievements.UnlockAchievement("ACH_MULTIKILL");
            }
        }

        private void OnCombatStarted()
        {
            _noCombatDamageReceived = true;
            _noUnitKilled = true;
        }

        private void OnRoundStarted(int roundNum)
        {
            // Stored for OnCombatEnded, which tests whether the fight ended in round 1.
            _combatRoundNum = roundNum;

            if(roundNum >= 50)
            {
                GameManager.Achievements.UnlockAchievement("ACH_LONG_COMBAT");
            }
        }

        private void OnStatChanged(CombatUnit unit, StatType type, float change)
        {
            // Any stat change triggers the check; the changed type and amount are ignored and the
            // unit's current shields are read instead.
            if(   unit.Team == CombatTeam.Player 
               && unit.Summoner == null 
               && !unit.IsDead
               && unit.Stats[StatType.Shields] >= 200)
            {
                GameManager.Achievements.UnlockAchievement("ACH_BIG_SHIELD");
            }
        }

        private void OnTurnStarted(CombatUnit unit)
        {
            // Resets on every unit's turn start, enemies included.
            _cardsPlayedDuringTurn = 0;
        }

        private void OnCardPlayed(PlayedCard played)
        {
            if(played.success && played.unit.Team == CombatTeam.Player && played.unit.Summoner == null)
            {
                _cardsPlayedDuringTurn++;
                // The fourth successful card in one turn unlocks it; later cards in that turn call
                // the unlock again.
                if(_cardsPlayedDuringTurn >= 4)
                {
                    GameManager.Achievements.UnlockAchievement("ACH_CARDS_ONE_ROUND");
                }
            }
        }

        private void OnTurnEnded(CombatUnit unit)
        {

        }

        private void OnCombatEnded(CombatEnd result)
        {
            if(result == CombatEnd.PlayerWon)
            {
                // Holds the last round started, so 1 means the fight was won within its first
                // round.
                if(_combatRoundNum == 1)
                {
                    GameManager.Achievements.UnlockAchievement("ACH_WIN_ONE_ROUND");
                }

                if(_noCombatDamageReceived)
                {
                    GameManager.Achievements.UnlockAchievement("ACH_WIN_NO_DAMAGE");
                }

                // Exactly one living, non-summoned player unit must remain.
                int numPlayerUnits = CombatManager.Instance.Units.Count(u => u.Team == CombatTeam.Player && u.Summoner == null && !u.IsDead);
                if(numPlayerUnits == 1)
                {
                    GameManager.Achievements.UnlockAchievement("ACH_WIN_ONE_SURVIVOR");
                }

                // Rival fights are recognised by the content title of the player's current tile.
                if(GameManager.Player != null && GameManager.Player.CurrentTile != null 
                    && GameManager.Player.CurrentTile.ContentTitle == "Rival Scavenger")
                {
                    GameManager.Achievements.UnlockAchievement("ACH_KILL_RIVALS");
                }

                // Necroguard counts only when no crew member died this combat, and the name match
                // ignores case.
                if(_noUnitKilled)
                {
                    foreach(var unit in CombatManager.Instance.DefeatedEnemies)
                    {
                        if(unit.TemplateName.Equals("necroguard", System.StringComparison.OrdinalIgnoreCase))
                        {
                            GameManager.Achievements.UnlockAchievement("ACH_NECROGUARD_CLEAN");
                        }
                    }
                }
            }
        }
    }
}
