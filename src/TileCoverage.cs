/*
 * Four tile coverage states; Invisible is declared first, so it has value 0 and is the default.
 */
namespace Derelicts
{
	public enum TileCoverage
	{
		Invisible,
		Covered,
		Scanned,
		Fog
	};
}
