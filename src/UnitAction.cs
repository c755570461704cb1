/*
 * Callback signature that receives a CombatUnit together with a UnitAction.
 */
namespace Derelicts
{
	public delegate void UnitActionDelegate(CombatUnit unit, UnitAction action);
}
