/*
 * Plain serializable containers for Inspector data: SkillBonuses groups tuning floats by skill
 * (weaponry, tech, medical, scavenging, speech) and is held by GameConfiguration.skillBonuses, and
 * ClassUnitView pairs a class id with a unit view prefab.
 */
using UnityEngine;


namespace Derelicts
{
  [System.Serializable] public class SkillBonuses
  {
    public float weaponryDamage;
    public float weaponryDuration;
    public float weaponryCriticalChance;

    public float techShieldDamage;
    public float techShieldRestore;
    public float techDuration;

    public float medicalBuff;
    public float medicalTemporaryHealth;
    public float medicalDuration;

    public float scavengingDamage;
    public float scavengingCardDraw;
    public float scavengingLoot;

    public float speechBuff;
    public float speechDuration;
    public float speechCredits;
  }

  [System.Serializable] public class ClassUnitView
  {
    /// <summary>
    /// The CharacterClassProperty attribute marks this string as a class id, matching
    /// ClassSettings.classID.
    /// </summary>
    [CharacterClassProperty] public string classID;
    public GameObject unitViewPrefab;
  }
}
