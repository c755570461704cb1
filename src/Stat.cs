/*
 * Defines Stat, one serializable stat entry holding a stat type, how it combines (add, multiply or
 * override), a numeric value, an optional text value and flags. Stats sums or applies these lists
 * to get final values. Each public property wraps a Unity-serialized field, so Unity, XML and
 * protobuf all see the same data. Source and Ability exist only at runtime and are kept out of
 * serialization. The description methods render an entry for the UI and for logs.
 */
using ProtoBuf;
using System;
using DG.Tweening;
using MoonSharp.Interpreter;
using Polenter.Serialization;
using UnityEngine;

namespace Derelicts
{
    /// <summary>
    /// A minimal IStatSource that only carries a name and a localization key.
    /// </summary>
    public class GenericStatSource : IStatSource
    {
        public string Name { get; set; }
        public string LocalizedNameKey { get; set; }
    }

    [System.Serializable, ProtoContract]
    public class Stat
    {
        /// <summary>
        /// Runtime-only link back to whatever granted this stat; it is not saved with the entry.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore, ExcludeFromSerialization] public IStatSource Source { get; set; }

        [System.Xml.Serialization.XmlIgnore, ExcludeFromSerialization] public CharacterAbility Ability { get; set; }

        [SerializeField] StatType _statType;
        [System.Xml.Serialization.XmlElement, ProtoMember(1)] public StatType StatType { get => _statType; set => _statType = value; }

        [SerializeField] StatModifierType _modifierType;
        [System.Xml.Serialization.XmlElement, ProtoMember(2)] public StatModifierType ModifierType { get => _modifierType; set => _modifierType = value; }

        [SerializeField] float _value;
        [System.Xml.Serialization.XmlElement, ProtoMember(3)] public float Value { get => _value; set => _value = value; }

        [SerializeField] string _textValue;
        [System.Xml.Serialization.XmlElement, ProtoMember(4)] public string TextValue { get => _textValue; set => _textValue = value; }

        /// <summary>
        /// Unlike the other data, this auto-property has no [SerializeField] backing field, so only
        /// the XML and protobuf paths carry it.
        /// </summary>
        [System.Xml.Serialization.XmlElement, ProtoMember(5)] public StatFlags ExtraFlags { get; set; }

        public Stat Clone()
        {
            // Source is copied by reference, while Ability is not copied to the clone.
            return new Stat()
            {
                StatType = this.StatType,
                ModifierType = this.ModifierType,
                Value = this.Value,
                TextValue = this.TextValue,
                ExtraFlags = this.ExtraFlags,
                Source = this.Source,
            };
        }

        public string GetDescription(bool signed = false)
        {
            string name = this.StatType.GetDisplayName();
            string text = "";
            if (ModifierType == StatModifierType.Multiply)
            {
                string multSign = Localize.GetPercentSign();
                // Multiply values are stored as factors, so 1.25 is displayed as +25 and 0.8 as
                // -20. The "+#;-#;0" format adds an explicit sign and prints zero as "0".
                text = string.Format("{1:+#;-#;0}{2} {0}", name, (Value - 1f) * 100f, multSign);
            }
            else
            {
                // The unit suffix is a percent sign only for stats marked as percent values.
                string unit = StatType.IsPercentValue() ? Localize.GetPercentSign() : "";
                if (signed)
                {
                    text = string.Format("{1:+#;-#;0}{2} {0}", name, Stats.RoundToInt(Value), unit);
                }
                else
                {
                    text = string.Format("{1}{2} {0}", name, Stats.RoundToInt(Value), unit);
                }
            }

            // Entries flagged UniqueItem get a highlight color around the whole description.
            if ((ExtraFlags & StatFlags.UniqueItem) != 0)
            {
                text = $"<color=#e19c14>{text}</color>";
            }

            return text;
        }

        public static string MakeDescription(StatType type, float value, bool signed = false)
        {
            string name = type.GetDisplayName();
            // Status effects are shown by name alone, with no value.
            if (StatusEffect.IsStatusEffect(type))
            {
                return name;
            }

            string unit = type.IsPercentValue() ? Localize.GetPercentSign() : "";

            if (signed)
            {
                return string.Format("{0}: {1:+#;-#;0}{2}", name, Stats.RoundToInt(value), unit);
            }
            else
            {
                return string.Format("{0}: {1}{2}", name, Stats.RoundToInt(value), unit);
            }
        }

        public override string ToString()
        {
            string s;

            if (ModifierType == StatModifierType.Multiply)
            {
                // The log form shows the raw factor (for example *1.25), not a percent.
                s = $"{StatType} *{Value}";
            }
            else
            {
                s = $"{StatType} {Value:+#;-#;0}";
            }

            if (Source != null)
            {
                s += $" ({Source.Name})";
            }

            return s;
        }
    }
}
