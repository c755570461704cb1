/*
 * Applies the effects of hazards in the player's current room once per turn, and carries hazard
 * stat penalties back after combat. ProcessTurn deals random damage to every crew member for star
 * burn, sandstorm and blizzard. For hull breach and blizzard it also builds an initiative penalty
 * that grows each turn and turns into damage once initiative drops below zero. Every effect is
 * skipped while HazardProtectionDuration is positive. Penalties are matched by their source
 * description string, so ProcessTurn, its removal branches and PostCombat must all spell it the
 * same way.
 */
namespace Derelicts
{
    public static class RoomConditions
    {
        public static void ProcessTurn()
        {
            if (PlayerController.RoomHasCondition(MapTile.StatusFlags.StarBurn))
            {
                // Protection blocks the effect only while its duration is above zero.
                if (GameManager.State.HazardProtectionDuration <= 0)
                {
                    foreach (Character character in GameManager.State.Characters)
                    {
                        // Range with int bounds excludes the max, so each character loses 3 to 10
                        // health; characters already at zero are still included.
                        character.Health -= UnityEngine.Random.Range(3, 11);
                    }
                    
                    GameManager.Player.CheckCrewHealthGameOver();
                }
            }

            if (PlayerController.RoomHasCondition(MapTile.StatusFlags.Sandstorm))
            {
                if (GameManager.State.HazardProtectionDuration <= 0)
                {
                    foreach (Character character in GameManager.State.Characters)
                    {
                        character.Health -= UnityEngine.Random.Range(2, 7);
                    }

                    GameManager.Player.CheckCrewHealthGameOver();
                }
            }

            if (PlayerController.RoomHasCondition(MapTile.StatusFlags.Blizzard))
            {
                if (GameManager.State.HazardProtectionDuration <= 0)
                {
                    foreach (Character character in GameManager.State.Characters)
                    {
                        character.Health -= UnityEngine.Random.Range(4, 7);
                    }

                    GameManager.Player.CheckCrewHealthGameOver();
                }
            }
            
            // The hull breach penalty exists only while the room has the breach and protection is
            // off; on any other turn the else branch removes it.
            if (PlayerController.RoomHasCondition(MapTile.StatusFlags.HullBreach) && GameManager.State.HazardProtectionDuration <= 0)
            {
                foreach (Character character in GameManager.State.Characters)
                {
                    // Characters at zero health or below get no penalty and no deficit damage.
                    if (character.Health > 0)
                    {
                        bool statExisted = false;
                        StatModifier modifier = null;
                        foreach (StatModifier statModifier in character.StatModifiers)
                        {
                            if (statModifier.Source.Description == "Map/Hazard/HullBreach/Name")
                            {
                                modifier = statModifier;
                                break;
                            }
                        }

                        // On the first turn a penalty of -3 is created; later turns find it and
                        // lower it by 3, so its value goes -3, -6, -9 over consecutive turns.
                        if (modifier == null)
                        {
                            var source = new GenericCallbackModifier
                            {
                                Description = "Map/Hazard/HullBreach/Name",
                                LocalizedDescription = Localize.GetText("Map/Hazard/HullBreach/Name")
                            };
                            modifier = new StatModifier(StatType.Initiative, -3, -1, source, "");
                            character.StatModifiers.Add(modifier);
                            statExisted = true;
                        }

                        int initativeValue = (int)character.Stats.GetValue(StatType.Initiative);
                        // Only a negative initiative hurts, and the shortfall below zero is dealt
                        // as damage, so -4 deals 4.
                        if (initativeValue < 0)
                        {
                            character.DamageHealth(-initativeValue);
                        }

                        // statExisted is true only when the penalty was created this turn, so the
                        // extra -3 is skipped on that first turn.
                        if (!statExisted)
                        {
                            modifier.Value -= 3;
                        }
                    }
                }
                
                GameManager.Player.CheckCrewHealthGameOver();
            }
            else
            {
                foreach (Character character in GameManager.State.Characters)
                {
                    // Leaving the breach or gaining protection clears the whole built-up penalty
                    // at once.
                    character.StatModifiers.RemoveAll(m => m.Source.Description == "Map/Hazard/HullBreach/Name");
                }
            }

            // A blizzard both deals direct damage above and applies this initiative penalty of -2
            // per turn.
            if (PlayerController.RoomHasCondition(MapTile.StatusFlags.Blizzard) && GameManager.State.HazardProtectionDuration <= 0)
            {
                foreach (Character character in GameManager.State.Characters)
                {
                    if (character.Health > 0)
                    {
                        bool statExisted = false;
                        StatModifier modifier = null;
                        foreach (StatModifier statModifier in character.StatModifiers)
                        {
                            if (statModifier.Source.Description == "Map/Hazard/Blizzard/Name")
                            {
                                modifier = statModifier;
                                break;
                            }
                        }

                        if (modifier == null)
                        {
                            var source = new GenericCallbackModifier
                            {
                                Description = "Map/Hazard/Blizzard/Name",
                                LocalizedDescription = Localize.GetText("Map/Hazard/Blizzard/Name")
                            };
                            modifier = new StatModifier(StatType.Initiative, -2, -1, source, "");
                            character.StatModifiers.Add(modifier);
                            statExisted = true;
                        }

                        int initativeValue = (int)character.Stats.GetValue(StatType.Initiative);
                        if (initativeValue < 0)
                        {
                            character.DamageHealth(-initativeValue);
                        }

                        if (!statExisted)
                        {
                            modifier.Value -= 2;
                        }
                    }
                }

                GameManager.Player.CheckCrewHealthGameOver();
            }
            else
            {
                foreach (Character character in GameManager.State.Characters)
                {
                    character.StatModifiers.RemoveAll(m => m.Source.Description == "Map/Hazard/Blizzard/Name");
                }
            }

            // Refreshes the room hazard icons after this turn's effects.
            UIManager.Instance.roomConditionsPanel.UpdateIcons();
        }

        public static void PostCombat(CombatResult result)
        {
            // Nothing is copied back when combat ended the game.
            if (result.result == CombatEnd.GameOver)
            {
                return;
            }
            
            foreach (CombatUnit unit in CombatManager.Instance.Units)
            {
                if (unit.Team == CombatTeam.Player)
                {
                    if (unit.Character != null)
                    {
                        // The first hazard penalty found on the character, from either source, is
                        // the one that receives values from the combat unit.
                        StatModifier charModifier = null;
                        foreach (StatModifier statModifier in unit.Character.StatModifiers)
                        {
                            if (statModifier.Source.Description == "Map/Hazard/HullBreach/Name" ||
                                statModifier.Source.Description == "Map/Hazard/Blizzard/Name")
                            {
                                charModifier = statModifier;
                                break;
                            }
                        }

                        // Values on the combat unit's hazard modifiers overwrite the character's;
                        // if the character has no hazard penalty, the unit's modifier object
                        // itself is added.
                        foreach (StatModifier statModifier in unit.Stats.modifiers)
                        {
                            if (statModifier.Source.Description == "Map/Hazard/HullBreach/Name" ||
                                statModifier.Source.Description == "Map/Hazard/Blizzard/Name")
                            {
                                if (charModifier != null)
                                {
                                    charModifier.Value = statModifier.Value;
                                }
                                else
                                {
                                    unit.Character.StatModifiers.Add(statModifier);
                                }
                            }
                        }
                    }
                }
            }
        }
    }
}
