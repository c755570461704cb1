/*
 * Holds the game's tuning values as a Unity asset created from the Derelicts asset menu and edited
 * in the Inspector, grouped under Music, Crew, Combat and Exploration headers. Its methods turn
 * the per-level crew arrays into progression numbers: total XP for a level, the level reached for
 * an XP amount, and total ability points. GetLevelXP and GetTotalAbilityPointsForLevel clamp the
 * level to GetMaxCharacterLevel before indexing their arrays. Class lookups scan characterClasses
 * for a matching id.
 */
using UnityEngine;


namespace Derelicts
{
  [CreateAssetMenu (menuName = "Derelicts/Game Configuration")]
  public class GameConfiguration : ScriptableObject
  {
    /// <summary>
    /// Pairs a class id with the unit template that GetDefaultCharacterForClass returns for it.
    /// </summary>
    [System.Serializable] public struct ClassSettings
    {
      public string classID;
      public UnitTemplate unitTemplate;
    }

    [Header ("Music")]
    public AudioClip[] mainMenuMusic;
    public AudioClip[] baseMusic;
    public AudioClip[] explorationMusic;
    public AudioClip[] combatMusic;

    [Header ("Crew")]
    public int initialCredits;
    public int healCostPerHP;
    public int reviveCost;
    public int shopRestockTime;
    public int minAvailableMercenaries;
    public int minMercenaryAvailableTime;
    public int maxMercenaryAvailableTime;
    /// <summary>
    /// Entry i is used for level i + 1; GetTotalAbilityPointsForLevel needs at least
    /// GetMaxCharacterLevel entries or it indexes past the end.
    /// </summary>
    public int[] abilityPointsPerLevel;
    /// <summary>
    /// Read in two ways: GetLevelXP sums from index 0, while GetLevelForXP starts its running total
    /// at index 1 and returns the array length past the last entry.
    /// </summary>
    public int[] requiredXPToNextLevel;
    public ClassSettings[] characterClasses;

    [Header ("Combat")]
    public int startingHandSize; // Usual character hand size at combat start
    public int maxSummonsPerTeam;
    public int cardDrawEnergyCost; // Cost of drawing additional cards
    public int emergencyBoostCardDraw; // Added battery cards drawn with energy boost
    
    public float emergencyBoostEnergyPercentage;
    
    public float emergencyBoostShieldRestorePercentage;

    public int ECACardsDrawn;
    public int ECAEnergyCost;

    public int characterQuipPercentage;
    public float minIdleQuipDelay;
    public float maxIdleQuipDelay;
    public float quipDuration;

    public float fearIdlePercentage;
    public float fearToHitPenalty;
    public float fearMisfirePercentage;
    public float confusionEndTurnPercentage;
    public float misfireDamagePercentage;

    [Header ("Exploration")]
    public int scanEnergy;
    public float poweredScanEnergyCostMultiplier; // Multiplier for energy cost for situation when ship battery is disabled
    public int moveEnergy;
    public int lowEnergyWarningCooldownTurns;
    public int restEnergyCost;
    public int restBonusTurns;
    
    public float restHealthRestorePercentage;
    
    public float restMaxHealthPercentage;
    
    public int restCardDrawBonus;

    public float energyRefillCostPerPoint;
    public float outOfEnergyHealthDrainPercentage;
    public float debrisClearScavengingEnergyCostDiscount;
    public int maxTrapDetectionPercentage;
    public int ticksPerPlayerTurn;
    public int defaultScanRadius;
    public int passiveScanRadius;
    public float itemSalvageEnergyPerCredit;
    public AnimationCurve lootValueCurve;
    public float uniqueEquipmentPercentage;
    public SkillBonuses skillBonuses;
    public int enemyRespawnCheckTurnInterval;
    public float minEnemySpawnsPerTile;

    public int minHabitationsPerShip;
    public int maxHabitationsPerShip;

    public int minHabitationQuestRelationshipIncrease;
    public int maxHabitationQuestRelationshipIncrease;

    public float habitationRelationshipIncreasePerCredit;

    public ShipParametersTemplate[] tier1ShipParameters;
    public ShipParametersTemplate[] tier2ShipParameters;
    public ShipParametersTemplate[] tier3ShipParameters;
    public ShipParametersTemplate[] mothershipParameters;

    public ShipConditionsConfig shipConditions;
    public SceneShipInfo[] defaultStarmapContents;

    /// <summary>
    /// A fixed cap of 10 that does not depend on the length of the per-level arrays.
    /// </summary>
    public int GetMaxCharacterLevel () {
      return 10;
    }

    /// <summary>
    /// Clamps the level to 1..10 and then sums the first characterLevel entries, e.g. with entries
    /// 100, 200, 300 level 2 gives 300 and level 0 is treated as 1, giving 100.
    /// </summary>
    public int GetLevelXP (int characterLevel) {
      characterLevel = Mathf.Clamp (characterLevel, 1, GetMaxCharacterLevel ());

      int levelXP = 0;

      for (int i = 0; i < characterLevel; i++) {
        levelXP += requiredXPToNextLevel [i];
      }

      return levelXP;
    }

    /// <summary>
    /// Builds a running total from index 1 and returns the first i whose total exceeds xp, e.g.
    /// with entries 100, 200, 300: xp 150 gives 1, xp 250 gives 2, and xp 600 gives 3, the array
    /// length. No clamp is applied here.
    /// </summary>
    public int GetLevelForXP (int xp) {
      int levelXP = 0;

      for (int i = 1; i < requiredXPToNextLevel.Length; i++) {
        levelXP += requiredXPToNextLevel [i];
        
        if (xp < levelXP) {
          return i;
        }
      }

      return requiredXPToNextLevel.Length;
    }

    /// <summary>
    /// Scales XP by the ratio of enemy level to average player level, e.g. xp 100, player level 4,
    /// enemy level 6 gives 150, and enemy level 2 gives 50.
    /// </summary>
    public static int CalculateScaledEnemyXP (int xp, int averagePlayerLevel, int enemyLevel) {
      return Stats.RoundToInt (xp * ((float) enemyLevel / (float) averagePlayerLevel));
    }

    /// <summary>
    /// Clamps the level to 1..10 like GetLevelXP, then adds up the points granted for each level up
    /// to it.
    /// </summary>
    public int GetTotalAbilityPointsForLevel (int characterLevel) {
      characterLevel = Mathf.Clamp (characterLevel, 1, GetMaxCharacterLevel ());

      int points = 0;

      for (int i = 0; i < characterLevel; i++) {
        points += abilityPointsPerLevel [i];
      }

      return points;
    }

    /// <summary>
    /// Returns the template of the first entry whose id matches exactly, or null when none does.
    /// </summary>
    public UnitTemplate GetDefaultCharacterForClass (string classID) {
      foreach (ClassSettings classSetting in characterClasses) {
        if (classSetting.classID == classID) {
          return classSetting.unitTemplate;
        }
      }

      return null;
    }
  }
}
