/*
 * Describes a trap loaded from XML data: per-skill disarm thresholds and named numeric values that
 * scale with ship level, plus names of Lua functions to call when it triggers. Detection is a
 * percentage roll based on the best Tech or Scavenging stat among living crew. Disarming succeeds
 * when any living crew member meets the threshold for the chosen skill.
 */
using System;
using System.Linq;
using System.Xml.Serialization;
using Language.Lua;
using UnityEngine;

namespace Derelicts
{
    /// <summary>
    /// One disarm requirement, whose threshold is BaseValue plus ShipLevelIncrease for each ship
    /// level above 1.
    /// </summary>
    [Serializable]
    public class TrapDisarmSkill
    {
        [XmlElement] public StatType Skill { get; set; }
        [XmlElement] public float BaseValue { get; set; }
        [XmlElement] public float ShipLevelIncrease { get; set; }
    }

    /// <summary>
    /// A named number that GetValue looks up case-insensitively and that is passed to Lua.
    /// </summary>
    [Serializable]
    public class TrapValue
    {
        [XmlElement] public string Name { get; set; }
        [XmlElement] public float Value { get; set; }
    }

    public class Trap : DatabaseEntry
    {
        private class TrapDamage
        {
            private Character character;
            private int shieldDamage;
            private int healthDamage;
        }

        [XmlElement] public string Name { get; set; }

        public string LocalizedNameKey => string.Format("Trap/{0}/Name", DatabaseID);
        public string LocalizedName => Localize.GetText(LocalizedNameKey);
        [XmlArray, XmlArrayItem("Item")] public TrapDisarmSkill[] DisarmSkills;
        [XmlArray, XmlArrayItem("Item")] public TrapValue[] Values;
        [XmlElement] public string DisarmConversationTitle { get; set; }
        [XmlElement] public string TriggerConversationTitle { get; set; }
        [XmlElement] public string TriggerFunction { get; set; }
        [XmlElement] public string PostTriggerFunction { get; set; }
        [XmlElement] public string ComicPanelCardId { get; set; }

        public int GetDisarmValue(StatType skill)
        {
            foreach (var disarmSkill in DisarmSkills)
            {
                if (disarmSkill.Skill == skill)
                {
                    // Example: base 3, increase 0.5 and ship level 5 give 3 + 0.5 × 4 = 5.
                    return Stats.RoundToInt(disarmSkill.BaseValue + disarmSkill.ShipLevelIncrease * (GameManager.Instance.CurrentShipLevel - 1));
                }
            }

            // A skill the trap doesn't list gives a threshold of 0.
            return 0;
        }

        public float GetValue(string name)
        {
            foreach (var value in Values)
            {
                // The first case-insensitive match wins; a missing name gives 0.
                if (value.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
                {
                    return value.Value;
                }
            }

            return 0f;
        }

        public int GetDamage()
        {
            // Example: BaseDamage 10, DamageIncrease 2 and ship level 3 give 10 + 2 × 2 = 14.
            return Stats.RoundToInt(
                GetValue("BaseDamage") + GetValue("DamageIncrease") * (GameManager.Instance.CurrentShipLevel - 1));
        }

        public bool CheckDetection()
        {
            // Dead crew members count as 0 for both stats.
            var maxTechStat = Stats.RoundToInt(
                GameManager.State.Characters.Max(c => c.Health > 0 ? c.Stats[StatType.Tech] : 0));
            var maxScavengingStat = Stats.RoundToInt(
                GameManager.State.Characters.Max(c => c.Health > 0 ? c.Stats[StatType.Scavenging] : 0));
            // Capped at maxTrapDetectionPercentage - 1; for example, a best stat of 30 with a cap
            // of 90 gives a 30 percent chance.
            var detectionPercentage =
                Mathf.Clamp(Mathf.Max(maxTechStat, maxScavengingStat), 0, GameManager.Config.maxTrapDetectionPercentage - 1);

            // The integer Range excludes 100, so the roll is 0 to 99 and succeeds
            // detectionPercentage times in 100.
            return UnityEngine.Random.Range(0, 100) < detectionPercentage;
        }

        public bool TryDisarm(StatType skill)
        {
            // Despite its name, the array holds every living member who meets the threshold, and
            // any one of them is enough.
            var crewMemberWithHighestSkill = GameManager.State.Characters.Where(c =>
                c.Health > 0 && c.Stats.GetValue(skill) >= GetDisarmValue(skill)).ToArray();

            return crewMemberWithHighestSkill.Length > 0;

        }

        private LuaTable CollectValues()
        {
            var luaValues = new LuaTable();
            foreach (var value in Values)
            {
                // Builds a table keyed by each value's name, for example BaseDamage mapped to its
                // number.
                luaValues.SetKeyValue(new LuaString(value.Name), new LuaNumber(value.Value));
            }

            return luaValues;
        }

        public void Trigger()
        {
            if (!string.IsNullOrEmpty(TriggerFunction))
            {
                // Looks up a global by name; nothing runs if the name is empty or does not resolve
                // to a Lua function.
                var luaFunction = PixelCrushers.DialogueSystem.Lua.Environment.GetValue(TriggerFunction) as LuaFunction;
                if (luaFunction != null)
                {
                    // The function receives the values table and the current ship level.
                    luaFunction.Invoke(new LuaValue[]
                    {
                        CollectValues(), new LuaNumber(GameManager.Instance.CurrentShipLevel)
                    });
                }
            }
        }

        public void PostTrigger()
        {
            if (!string.IsNullOrEmpty(PostTriggerFunction))
            {
                // Same lookup and arguments as Trigger, using PostTriggerFunction.
                var luaFunction = PixelCrushers.DialogueSystem.Lua.Environment.GetValue(PostTriggerFunction) as LuaFunction;
                if (luaFunction != null)
                {
                    luaFunction.Invoke(new LuaValue[]
                    {
                        CollectValues(), new LuaNumber(GameManager.Instance.CurrentShipLevel)
                    });
                }
            }
        }
    }
}
