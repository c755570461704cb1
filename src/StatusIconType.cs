/*
 * Status icon categories with explicit values 0 to 27; None is 0, the default for an unset field,
 * and pinning the numbers keeps each existing value stable if members are reordered or added.
 */
namespace Derelicts
{
	public enum StatusIconType
	{
		None = 0, 
		Buff = 1, 
		Debuff = 2, 
		ArmorBuff = 3, 
		ArmorDebuff = 4, 
		DmgResBuff = 5, 
		DmgResDebuff = 6, 
		AbilityLock = 7, 
		CardDebuff = 8, 
		CardBuff = 9, 
		Disruption = 10, 
		EvationBuff = 11, 
		EvationDebuff = 12, 
		InitiativeBuff = 13, 
		Knockback = 14, 
		MentalBuff = 15, 
		MentalDebuff = 16, 
		MissChance = 17, 
		Bleed = 18, 
		DamageOverTime = 19, 
		Overload = 20, 
		Taunt = 21, 
		Stun = 22, 
		Energize = 23, 
		BlockMelee = 24, 
		BlockRanged = 25, 
		BlockAll = 26, 
		Plague = 27
	}
}
