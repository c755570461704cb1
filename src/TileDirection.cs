/*
 * Eight tile directions whose numeric values follow declaration order, not compass rotation: N=0,
 * S=1, E=2, NE=3, SE=4, W=5, NW=6, SW=7.
 */
namespace Derelicts
{
	public enum TileDirection
	{
		N,
		S,
		E,
		NE,
		SE,
		W,
		NW,
		SW
	};
}
