/*
 * Describes a stat modifier that may be applied for a number of turns, optionally gated by a
 * chance, together with names of Lua functions to run when it starts or before an attack. Unity
 * serializes the private SerializeField backing fields, while XML and protobuf serialize the
 * public properties; the ability and item sources are kept at runtime only. Static helpers decide
 * which stat types count as status effects, build localized descriptions and merge two effect
 * arrays.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using ProtoBuf;
using Polenter.Serialization;
using UnityEngine;
using Language.Lua;
using PixelCrushers.DialogueSystem;
using LuaEnv = PixelCrushers.DialogueSystem.Lua;
using System.Text.RegularExpressions;

namespace Derelicts {
	[Serializable]
	[ProtoContract]
	public class StatusEffect {
		/// <summary>
		/// Membership here is what IsStatusEffect reports, and it is the only thing that lets
		/// CombineEffects merge an entry; other stat types always stay separate entries.
		/// </summary>
		public static HashSet<StatType> statusEffectTypes = new HashSet<StatType>() {
			StatType.Knockdown,
			StatType.Stun,
			StatType.Invisibility,
			StatType.Accurate,
			StatType.Radiation,
			StatType.DisableActions,
			StatType.Root,
			StatType.Taunt,
			StatType.Overload,
			StatType.Fear,
			StatType.Confusion,
			StatType.FastDeployment,
			StatType.HazardImmunity,
		};

		public static Dictionary<StatType, string> defaultStatusEffectPrefabs = new Dictionary<StatType, string>() {
			{ StatType.Radiation, "RadiationEffect" },
		};

		[SerializeField]
		private float _chancePct;

		/// <summary>
		/// Protobuf member numbers 1 to 12 identify fields in stored data; changing or reusing a
		/// number makes existing data load into the wrong property.
		/// </summary>
		[XmlElement]
		[ProtoMember(1)]
		public float ChancePct {
			get { return _chancePct; }
			set { _chancePct = value; }
		}

		[SerializeField]
		private StatType _chanceStat;

		[XmlElement]
		[ProtoMember(2)]
		public StatType ChanceStat {
			get { return _chanceStat; }
			set { _chanceStat = value; }
		}

		[SerializeField]
		private bool _addChanceStat;
		[XmlElement]
		[ProtoMember(3)]
		public bool AddChanceStat {
			get { return _addChanceStat; }
			set { _addChanceStat = value; }
		}

		[SerializeField]
		private StatType _statType;

		[XmlElement]
		[ProtoMember(4)]
		public StatType StatType {
			get { return _statType; }
			set { _statType = value; }
		}

		[SerializeField]
		private StatModifierType _modifierType;

		[XmlElement]
		[ProtoMember(5)]
		public StatModifierType ModifierType {
			get { return _modifierType; }
			set { _modifierType = value; }
		}

		[SerializeField]
		private float _value;

		[XmlElement]
		[ProtoMember(6)]
		public float Value {
			get { return _value; }
			set { _value = value; }
		}

		[SerializeField]
		private int _turns;

		[XmlElement]
		[ProtoMember(7)]
		public int Turns {
			get { return _turns; }
			set { _turns = value; }
		}

		[SerializeField]
		private string _effectPrefabName;

		[XmlElement]
		[ProtoMember(8)]
		public string EffectPrefabName {
			get { return _effectPrefabName; }
			set { _effectPrefabName = value; }
		}

		[SerializeField]
		private string _startFunc;

		[XmlElement]
		[ProtoMember(9)]
		public string StartFunc {
			get { return _startFunc; }
			set { _startFunc = value; }
		}

		[SerializeField]
		private string _preattackFunc;

		[XmlElement]
		[ProtoMember(10)]
		public string PreAttackFunc {
			get { return _preattackFunc; }
			set { _preattackFunc = value; }
		}

		[XmlElement]
		[ProtoMember(11)]
		public string DescriptionFormatKey { get; set; }

		[XmlElement]
		[ProtoMember(12, OverwriteList = true)]
		public float[] ItemValues { get; set; }

		[XmlIgnore]
		[ExcludeFromSerialization]
		public CharacterAbility AbilitySource { get; set; }

		[XmlIgnore]
		[ExcludeFromSerialization]
		public InventoryItem ModSource { get; set; }

		/// <summary>
		/// Starts with an empty array so descriptions and Clone have an array to work with.
		/// OverwriteList on member 12 makes protobuf replace this array on load instead of
		/// appending to it.
		/// </summary>
		public StatusEffect() {
			ItemValues = new float[0];
		}

		/// <summary>
		/// Copies every serialized field. ItemValues goes into a fresh array so edits to the
		/// clone's values don't touch the original, while AbilitySource and ModSource stay shared
		/// references. A null ItemValues leaves the clone with the constructor's empty array.
		/// </summary>
		public StatusEffect Clone() {
			StatusEffect clone = new StatusEffect();
			clone.ChancePct = ChancePct;
			clone.ChanceStat = ChanceStat;
			clone.AddChanceStat = AddChanceStat;
			clone.StatType = StatType;
			clone.ModifierType = ModifierType;
			clone.Value = Value;
			clone.Turns = Turns;
			clone.EffectPrefabName = EffectPrefabName;
			clone.StartFunc = StartFunc;
			clone.PreAttackFunc = PreAttackFunc;
			clone.DescriptionFormatKey = DescriptionFormatKey;
			if (ItemValues != null) {
				clone.ItemValues = new float[ItemValues.Length];
				Array.Copy(ItemValues, clone.ItemValues, ItemValues.Length);
			}
			clone.AbilitySource = AbilitySource;
			clone.ModSource = ModSource;
			return clone;
		}

		public string GetDescription() {
			if (!string.IsNullOrEmpty(DescriptionFormatKey)) {
				return FormatItemValuesDescription(Localize.GetText(DescriptionFormatKey, Localize.TextTable.Loot), ItemValues);
			}

			// The cast truncates: ChancePct 25.7 gives "+25%" when AddChanceStat is true and "25%"
			// when it is false.
			string prefix = $"{(AddChanceStat ? "+" : "")}{(int)ChancePct}%";
			return $"{prefix} {StatType.GetDisplayName()} ({UIHelpers.Pluralize(Turns, "turn", false)})";
		}

		/// <summary>
		/// Works in two passes. First each $(n:word) token is replaced by the pluralized word for
		/// rounded itemValues[n]. Then string.Format fills the {n} placeholders with the rounded
		/// values as strings.
		/// </summary>
		public static string FormatItemValuesDescription(string descriptionFormat, float[] itemValues) {
			var values = new string[itemValues.Length];
			for (int i = 0; i < itemValues.Length; i++) {
				values[i] = Stats.RoundToInt(itemValues[i]).ToString();
			}

			// The index is a single digit, so only itemValues[0] through [9] can be reached this
			// way; an index past the array's end throws IndexOutOfRangeException.
			string formatPluralized = new Regex(@"\$\((\d):([^)]*)\)").Replace(descriptionFormat, m => {
				int valueIndex = int.Parse(m.Groups[1].Value);
				string plural = m.Groups[2].Value;
				return UIHelpers.Pluralize(Stats.RoundToInt(itemValues[valueIndex]), plural, false);
			});
			return string.Format(formatPluralized, values);
		}

		// Invoke the function specified by this effect before it's applied.
		// The function in the loot table takes effect name, shooter, target, and shot results as arguments.
		// Pass an arbitrary ShotResult (used in ApplyShotResults) to the targeted function.
		public void InvokeStartFunc(CombatUnit attacker, CombatUnit target, ref ShotResult shot) {
			// Looks the function up by name in the Lua global environment; anything that isn't a
			// LuaFunction is logged and leaves shot unchanged.
			var destFunction = LuaEnv.Environment.GetValue(_startFunc) as LuaFunction;
			if (destFunction == null) {
				Debug.LogError("InvokeStartFunc: Function " + _startFunc + " not found");
				return;
			}
			LuaTable res = destFunction.Invoke(
				LuaStatusEffect.Create(this),
				LuaWrappers.Unit(attacker),
				LuaWrappers.Unit(target),
				LuaWrappers.ShotResult(shot)) as LuaTable;
			// Only a table result replaces shot; any other return value keeps the incoming
			// ShotResult.
			if (res != null) {
				shot = LuaWrappers.TableToShotResult(res);
			}
		}

		// Invoke a function specified by this effect which can modify an in flight attack.
		public Attack InvokePreAttackFunc(Attack attack) {
			// Only a null name skips the lookup silently; a name that resolves to no function is
			// logged below.
			if (_preattackFunc == null) {
				return attack;
			}

			var destFunction = LuaEnv.Environment.GetValue(_preattackFunc) as LuaFunction;
			if (destFunction == null) {
				Debug.LogError("InvokePreAttackFunc: Function " + _preattackFunc + " not found");
				return attack;
			}
			var result = destFunction.Invoke(LuaStatusEffect.Create(this), LuaWrappers.Attack(attack));
			// The script must return the wrapped Attack as userdata. The cast below throws
			// InvalidCastException if that userdata holds something other than an Attack.
			if (!(result is LuaUserdata)) {
				Debug.LogError($"PreAttackFunc {_preattackFunc} returned invalid Attack");
				return attack;
			}
			return (Attack)((LuaUserdata)result).Value;
		}

		public static bool IsStatusEffect(StatType type) {
			return statusEffectTypes.Contains(type);
		}

		// effects1, effects2: StatusEffects to combine.  Identical StatusEffects are merged.
		// The resulting array contains cloned StatusEffects.
		public static StatusEffect[] CombineEffects(StatusEffect[] effects1, StatusEffect[] effects2) {
			List<StatusEffect> combinedEffects = new List<StatusEffect>();
			List<StatusEffect> usedEffects = new List<StatusEffect>();

			// Start with the set of effects from effects1.  Any additional effects on effects2 which can be merged
			// with effects from effects1 are merged in.  At the end we add any effects from effects2 which were not
			// merged.
			foreach (StatusEffect effect1 in effects1) {
				StatusEffect clone = effect1.Clone();

				combinedEffects.Add(clone);  // Add all effects from the first set

				if (!IsStatusEffect(clone.StatType)) {
					continue;  // It doesn't get merged with the other effects
				}
				// Otherwise combine with anything in the second set
				foreach (StatusEffect effect2 in effects2) {
					// ChancePct and AddChanceStat are not compared, so effects that differ only in
					// chance still merge, and the result keeps effect1's chance.
					bool statusMatch = effect1.ChanceStat == effect2.ChanceStat &&
						effect1.StatType == effect2.StatType &&
						effect1.ModifierType == effect2.ModifierType;

					if (statusMatch) {
						// Take the larger value of the two
						clone.Value = Mathf.Max(clone.Value, effect2.Value);
						clone.Turns = Mathf.Max(clone.Turns, effect2.Turns);
						// usedEffects relies on reference equality, since StatusEffect doesn't
						// override Equals. One effect2 entry may merge into several effect1 clones
						// and is then left out of the final pass.
						usedEffects.Add(effect2);  // Track the used effects
					}
				}
			}

			// Add in any unmatched effects from the second set.
			foreach (StatusEffect effect in effects2) {
				if (!usedEffects.Contains(effect)) {
					combinedEffects.Add(effect.Clone());
				}
			}

			return combinedEffects.ToArray();
		}
	}
}
