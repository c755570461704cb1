/*
 * Data records for a combat unit's action: playing a card, or retreating.
 */
namespace Derelicts
{
	public abstract class UnitAction
	{
		public CombatUnit unit;
	}

	public class PlayCardAction : UnitAction
	{
		public int cardIndex;
		public Card card;
		public bool recycle;

		public bool success;
	}

	public class RetreatAction : UnitAction
	{

	}
}
