/*
 * Keeps combat units in four columns and places their views in the world: player front and support
 * in columns 0 and 1, enemy support and front in 2 and 3. Initialize must run before any other
 * call, because the column lists start out null. Every add or remove re-runs LayoutColumns. It
 * spaces each column's units along z and places any cover beside its unit. It then sets sprite
 * sorting orders per side, so that units further back in z draw beneath nearer ones.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Derelicts
{
	public class Battlefield : MonoBehaviour
	{
		public const int NumberOfColumns = 4;

		/// <summary>
		/// Indices 0 and 1 belong to the player side and 2 and 3 to the other side; AddUnit and
		/// AddSupportUnit choose between them by team.
		/// </summary>
		private List<CombatUnit>[] Columns = new List<CombatUnit>[NumberOfColumns];

		/// <summary>
		/// World x and z (stored in y) of column 0's base; lineSize.x is the spacing between
		/// columns and lineSize.y the depth a column's units are spread over.
		/// </summary>
		public Vector2 origin;
		public Vector2 lineSize;

		public void Initialize()
		{
			for (int i = 0; i < NumberOfColumns; i++)
			{
				Columns[i] = new List<CombatUnit>();
			}
		}

		/// <summary>
		/// If another unit in the column already has the same Order, the new unit's Order becomes
		/// the column's count before insertion; with two units present it becomes 2. A negative
		/// index appends; otherwise Insert shifts later units down, and an index above Count
		/// throws. Layout then runs without animation.
		/// </summary>
		public void AddUnitToColumn(CombatUnit unit, int column, int index = -1)
		{
			if (Columns[column].FindIndex(u => u.Order == unit.Order) != -1)
			{
				unit.Order = Columns[column].Count;
			}
			if (index < 0)
			{
				Columns[column].Add(unit);
			}
			else
			{
				Columns[column].Insert(index, unit);
			}
			LayoutColumns();
		}

		/// <summary>
		/// Returns the position within whichever column holds the unit, not the column number, and
		/// -1 when no column holds it.
		/// </summary>
		public int IndexOfUnit(CombatUnit unit)
		{
			for (int i = 0; i < NumberOfColumns; i++)
			{
				int index = Columns[i].IndexOf(unit);
				if (index != -1)
				{
					return index;
				}
			}
			return -1;
		}

		public void AddUnit(CombatUnit unit, int index = -1)
		{
			// Front columns: 0 for the player, 3 for any other team.
			int column = (unit.Team == CombatTeam.Player ? 0 : 3);
			AddUnitToColumn(unit, column, index);
		}

		public void AddSupportUnit(CombatUnit unit)
		{
			// Support columns sit beside the gap between sides: 1 for the player, 2 for any other
			// team.
			int column = (unit.Team == CombatTeam.Player ? 1 : 2);
			AddUnitToColumn(unit, column);
		}

		public void RemoveUnit(CombatUnit unit)
		{
			// Only the first column that contains the unit is changed and laid out again; a unit
			// found nowhere triggers no layout.
			for (int i = 0; i < NumberOfColumns; i++)
			{
				if (Columns[i].Contains(unit))
				{
					Columns[i].Remove(unit);
					LayoutColumns();
					break;
				}
			}
		}

		/// <summary>
		/// Direction 0 returns the neighbours before and after the unit in its column, -1 only the
		/// one before and 1 only the one after; any other value returns nothing. An unknown unit,
		/// or one alone in its column, gives an empty array.
		/// </summary>
		public CombatUnit[] GetAdjacentUnits(CombatUnit unit, int direction = 0)
		{
			var result = new List<CombatUnit>();
			for (int i = 0; i < NumberOfColumns; i++)
			{
				int index = Columns[i].IndexOf(unit);
				if (index != -1)
				{
					if (direction == -1 || direction == 0)
					{
						var u = GetUnitInColumn(i, index - 1);
						if (u != null)
						{
							result.Add(u);
						}
					}
					// Reaching this check with -1 means the previous neighbour was the only one
					// wanted.
					if (direction != 1 && direction != 0)
					{
						break;
					}

					var unit2 = GetUnitInColumn(i, index + 1);
					if (unit2 == null)
					{
						break;
					}
					result.Add(unit2);
					break;
				}
			}

			return result.ToArray();
		}

		public CombatUnit GetUnitInColumn(int columnIndex, int index)
		{
			var column = Columns[columnIndex];
			// Out-of-range positions give null instead of throwing, which lets GetAdjacentUnits
			// probe index - 1 and index + 1 freely; columnIndex itself is not checked.
			if (index < 0 || index >= column.Count)
			{
				return (null);
			}
			return column[index];
		}

		public CombatUnit[] GetUnitsInColumn(int columnIndex)
		{
			return Columns[columnIndex].ToArray();
		}

		public Vector3 ColumnBase(int column)
		{
			var p = new Vector3(origin.x, 0, origin.y);
			// Columns at or past the middle get one extra column width, leaving a gap between the
			// sides; with origin.x 0 and lineSize.x 2 the bases sit at x 0, 2, 6 and 8.
			p.x += column * lineSize.x + (column >= (NumberOfColumns / 2) ? lineSize.x : 0);
			return p;
		}

		public void LayoutColumns(bool animated = false)
		{
			var allAttackerUnits = new List<CombatUnit>(); // used for sorting units from far to near
			var allDefenderUnits = new List<CombatUnit>();

			for (int c = 0; c < Columns.Length; c++)
			{
				if (Columns[c].Count == 0)
				{
					continue;
				}
				var p = ColumnBase(c);

				float distBetweenUnits;

				// One unit sits at half depth, two sit at a quarter and three quarters, and three
				// or more spread evenly from 0 to lineSize.y; with lineSize.y 4 and three units
				// the z offsets are 0, 2 and 4.
				if (Columns[c].Count == 1)
				{
					distBetweenUnits = lineSize.y / 2;
					p.z += distBetweenUnits;
				}
				else if (Columns[c].Count == 2)
				{
					distBetweenUnits = lineSize.y / 4;
					p.z += distBetweenUnits;
					distBetweenUnits *= 2;
				}
				else
				{
					distBetweenUnits = lineSize.y / (Columns[c].Count - 1);
				}

				for (int i = 0; i < Columns[c].Count; i++)
				{
					var unit = Columns[c][i];
					// Columns 0 and 1 are sorted as one group, columns 2 and 3 as the other.
					if (c < Columns.Length / 2)
					{
						allAttackerUnits.Add(unit);
					}
					else
					{
						allDefenderUnits.Add(unit);
					}


					unit.View.Move(p, animated);

					if (unit.Cover != null)
					{
						// Cover moves 75% of the way toward a neighbouring column (0 toward 1, 1
						// toward 2, 2 toward 1, 3 toward 2) and 0.65 back in z.
						int oppositeColumn = c < NumberOfColumns / 2 ? c + 1 : c - 1;

						var diff = new Vector3((ColumnBase(oppositeColumn).x - p.x) * 0.75f, 0, -0.65f);
						var unitPos = p;

						// Vertically centred cover ignores the unit's slot and uses the column's
						// mid depth instead.
						if (unit.Cover.CenterVertically)
						{
							unitPos = ColumnBase(c) + new Vector3(0, 0, lineSize.y / 2);
						}
						unit.Cover.Move(unitPos + diff, animated);
					}

					p.z += distBetweenUnits;
				}
			}

			SetSortingOrders(allAttackerUnits);
			SetSortingOrders(allDefenderUnits);
		}

		public void SetSortingOrders(List<CombatUnit> units)
		{
			// Sorts the caller's list in place by descending z, so the farthest unit gets order 0
			// and nearer ones draw above it.
			units.Sort((a, b) => b.View.transform.position.z.CompareTo(a.View.transform.position.z));

			int offset = 0;
			foreach (var unit in units)
			{
				var spriter = unit.View.GetComponent<SpriterDotNetUnity.SpriterDotNetBehaviour>();
				// Units without a SpriterDotNetBehaviour still use up an offset, leaving gaps in
				// the orders.
				if (spriter != null)
				{
					spriter.SortingOrder = offset;

					if (unit.Cover != null)
					{
						var renderer = unit.Cover.GetComponent<SpriteRenderer>();
						// Wide cover gets a fixed 2000 plus the unit's sprite count; other cover
						// uses offset * 100 plus that count, so offset 2 with 5 sprites gives 205.
						if (unit.Cover.IsWide)
						{
							renderer.sortingOrder = 2000 + spriter.ChildData.Sprites.Length;
						}
						else
						{
							renderer.sortingOrder = offset * 100 + spriter.ChildData.Sprites.Length;
						}
					}
				}

				offset++;
			}
		}
	}
}
