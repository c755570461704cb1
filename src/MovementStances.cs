using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Language.Lua;
using System;
using System.Diagnostics;
using PixelCrushers.DialogueSystem;

namespace Derelicts
{
	/// <summary>
	/// This module determines the effects of a player taking a movement stance (Cautious, Stealth, Rush) on ambushes
	/// 
	/// (Use the shorthand/acronym of Enemy = E and Player = P)
	/// 
	/// Cautious: this is the default stance. no ambush.
	/// 
	/// Stealth: P may ambush E, based on the average levels of P and E.
	///  A successful ambush gives P initiative and damage bonuses at the start of combat; a critical success lasts longer.
	///  A critical failure reverses the result: E ambushes P.
	/// 
	/// Rush: E ambushes P. E gets the initiative and damage bonuses and the rush penalty is applied.
	/// 
	/// </summary>

	public static class MovementStances
	{
		private const string AmbushCriticalFailureVar = "Ambush_IsCriticalFailure";
		private const string AmbushInitiativeBonusVar = "Ambush_InitiativeBonus";
		private const string AmbushDamageBonusVar = "Ambush_DamageBonus";
		private const string AmbushBonusDurationVar = "Ambush_BonusDuration";

		[Conditional("UNITY_EDITOR")]
		private static void Log(string text)
		{
			UnityEngine.Debug.Log(text);
		}

		/// <summary>
		/// The ratio is ambusher level over enemy level plus one, capped at 0.95. Example: 4 vs 4
		/// gives 0.8; 10 vs 4 gives 2.0, capped to 0.95.
		/// </summary>
		public static float GetAmbushChance(int averageAmbusherLevel, int averageEnemyLevel)
		{
			return Mathf.Min((float)averageAmbusherLevel / (averageEnemyLevel + 1.0f), .95f);
		}

		public static AmbushState CheckAmbush()
		{
			// <summary>
			// Ambush must be checked, first, to see if any ambush will occur by the player.
			// Second, we determine if it was a success, critical success, or critical failure.
			// Ambush, if successful, will grant bonuses to the ambushing side in the initial combat encounter only. 
			// </summary>
			AmbushState result = AmbushState.None;
			if (GameManager.State.Stance == MovementStance.Normal)
			{
				return result;
			}

			if (GameManager.State.Stance == MovementStance.Stealth)
			{
				// At least one non-player unit is required, since Average throws on an empty
				// sequence.
				var averageLevel = Stats.RoundToInt(CombatManager.Instance.Units.Where(u => u.Team != CombatTeam.Player).Average(u => (float)u.Level));
				var chance = GetAmbushChance(GameManager.State.GetAverageCharacterLevel(), averageLevel);
				
				// Get a random value to determine which of four ambush outcomes can happen
				// 1.0) Chance for a successful ambush. Based on P Average Level and E Average Level.
				// 2.0) Chance for a critical success ambush. 1/5 of the ambush chance, happens ONLY when ambush is successful.
				// 3.0) Chance for ambush to fail and give the typical exepcted result of the stance if possible. (no effects)
				// 4.0) Chance for critical failure that will reverse the actual result (Forcing the Ambush to occur by E.)

				var resultChance = UnityEngine.Random.value;
				// Bands for chance 0.5: below 0.1 is a critical success, below 0.5 a success,
				// below 0.9 a failure, and the last 10% a critical failure.
				if (resultChance < chance)
				{
					result = (resultChance < chance / 5f) ? AmbushState.PlayerAmbushCritical : AmbushState.PlayerAmbush;
					UnityEngine.Debug.Log("Ambush result: " + result);

					// Set bonus duration global luavalue
					PixelCrushers.DialogueSystem.Lua.Environment.SetNameValue(AmbushBonusDurationVar, new LuaNumber((resultChance < chance / 5f) ? 2 : 1));

					// Set critical failure global luavalue
					PixelCrushers.DialogueSystem.Lua.Environment.SetNameValue(AmbushCriticalFailureVar, LuaBoolean.False);
				}
				else if (resultChance < 1f - (1f - chance) / 5f)
				{
					result = AmbushState.None;
					UnityEngine.Debug.Log("Ambush: failed");
				}
				else
				{
					UnityEngine.Debug.Log("Ambush: critical failure");
					result = AmbushState.EnemyAmbush;
					
					// Set critical failure global luavalue
					PixelCrushers.DialogueSystem.Lua.Environment.SetNameValue(AmbushCriticalFailureVar, LuaBoolean.True);
					PixelCrushers.DialogueSystem.Lua.Environment.SetNameValue(AmbushBonusDurationVar, new LuaNumber(1));
				}
			}
			else if (GameManager.State.Stance == MovementStance.Rush)
			{
				UnityEngine.Debug.Log("Enemy ambush");
				result = AmbushState.EnemyAmbush;
			}

			if (result != AmbushState.None)
			{
				// The bonus is applied only when combat starts, and only if some side ambushes.
				CombatManager.Instance.AddStartCombatCallback(AddAmbushBonus);
			}

			return result;
		}

		/// <summary>
		/// Roles are swapped from CheckAmbush, and there is no critical failure band: a miss is
		/// simply None.
		/// </summary>
		public static AmbushState CheckEnemyAmbush()
		{
			// <SUMMARY>
			// Determines if the enemies ambush the player, based on E Average Level and P Average Level.
			// </SUMMARY>

			AmbushState result = AmbushState.None;
			var averageLevel = CombatManager.Instance.Units.Where(u => u.Team != CombatTeam.Player).Average(u => (float)u.Level);
			var chance = GetAmbushChance(Stats.RoundToInt(averageLevel), GameManager.State.GetAverageCharacterLevel());
			
			// Get a random value to determine 3 enemy outcomes.
			// 1.0) Chance for a successful enemy ambush. Based on P Average Level and E Average Level.
			// 2.0) Chance for a low (1/5 of the actual chance) chance for an ambush critical success ambush. Its bonuses last longer.
			// 3.0) Chance for ambush to fail and give the typical exepcted result of the stance if possible. (no effects)

			var value = UnityEngine.Random.value;
			if (value < chance)
			{
				result = (value < (chance / 5f)) ? AmbushState.EnemyAmbushCritical : AmbushState.EnemyAmbush;
				UnityEngine.Debug.Log("Ambush result: " + result);
				
				// Set bonus duration LuaVals
				PixelCrushers.DialogueSystem.Lua.Environment.SetNameValue(AmbushBonusDurationVar, new LuaNumber((value < (chance / 5f)) ? 2 : 1));

				// Set Critical Failure LuaVals
				PixelCrushers.DialogueSystem.Lua.Environment.SetNameValue(AmbushCriticalFailureVar, LuaBoolean.False);
			}

			if (result != AmbushState.None)
			{
				CombatManager.Instance.AddStartCombatCallback(AddAmbushBonus);
			}

			return result;
		}

		/// <summary>
		/// The side and duration come from GameManager.Player.AmbushState, not from the Check
		/// methods' return value, so that state must be set before combat starts.
		/// </summary>
		public static void AddAmbushBonus()
		{
			// Initiative bonus and damage bonus for the ambushing side at the start of combat.
			var initiativeBonus = UnityEngine.Random.Range(3, 7);
			var damageBonusPercent = UnityEngine.Random.Range(10, 21);
			var duration = 1;

			if (GameManager.Player.AmbushState == AmbushState.PlayerAmbushCritical || GameManager.Player.AmbushState == AmbushState.EnemyAmbushCritical)
			{
				duration = 2;
			}

			// Check to see if the enemy ambush is occurring instead of the player ambushing. Bonuses -> Enemies instead of the player
			IEnumerable<CombatUnit> units = null;
			if (GameManager.Player.AmbushState == AmbushState.EnemyAmbush || GameManager.Player.AmbushState == AmbushState.EnemyAmbushCritical)
			{
				units = CombatManager.Instance.Units.Where(u => u.Team != CombatTeam.Player);
			}
			else
			{
				units = CombatManager.Instance.Units.Where(u => u.Team == CombatTeam.Player);
			}

			var mod = new AbilityModifier
			{
				Description = "Ambush",
				LocalizedDescription = Localize.GetText("Combat/Ambush")
			};
			
			foreach (var unit in units)
			{
				unit.Stats.AddModifier(StatType.Initiative, initiativeBonus, duration, mod, null, StatModifierType.Add);
				// Example: 15 percent becomes a ×1.15 damage multiplier.
				unit.Stats.AddModifier(StatType.Damage, 1f + (float)damageBonusPercent / 100f, duration, mod, null, StatModifierType.Multiply);
			}

			// The rush penalty applies under Rush whichever side got the bonus. The owner swap
			// lets Lua-added effects attach to the ambush modifier.
			if (GameManager.State.Stance == MovementStance.Rush)
			{
				var oldCallbackOwner = LuaCombat.callbackOwner;
				LuaCombat.SetCallbackOwner(mod);
				var initiativePenalty = PixelCrushers.DialogueSystem.Lua.Environment.GetValue("AddRushPenalty") as LuaFunction;
				if (initiativePenalty != null)
				{
					initiativePenalty.Invoke(new LuaValue[0]);
				}
				LuaCombat.SetCallbackOwner(oldCallbackOwner);
			}
		}
	}
}
