/*
 * Weapon categories; None is 0, so an unset field defaults to no weapon.
 */
namespace Derelicts
{
	public enum WeaponType
	{
		None,
		Ranged,
		Melee
	}
}
