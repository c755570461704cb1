/*
 * Bit flags for unit kinds, so values can be combined: Biological|Mechanical is 3, and no member
 * is named for 0.
 */
using System;

namespace Derelicts
{
	[Flags]
	public enum UnitType
	{
		Biological = 1 << 0,
		Mechanical = 1 << 1
	}
}
