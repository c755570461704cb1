/*
 * One card play: the unit and card, success and recycled flags, and attack and other targets.
 */
using System.Collections.Generic;

namespace Derelicts
{
	public class PlayedCard
	{
		public CombatUnit unit;
		public Card card;

		public bool success;
		public bool recycled;

		public IEnumerable<CombatUnit> attackTargets;
		public IEnumerable<CombatUnit> otherTargets;
	}
}
