/*
 * Outcome of a finished combat: end state, defeated enemies, experience and loot.
 */
using System.Collections.Generic;

namespace Derelicts
{
	public class CombatResult
	{
		public CombatEnd result;
		public List<CombatUnit> defeatedEnemies;
		public int xpGained;
		public List<InventoryItem> loot;
		public bool lootSpawnIsMovable;
	}
}
