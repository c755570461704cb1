/*
 * Six tile visibility states; Invisible is 0 and is therefore the default value.
 */
namespace Derelicts
{
	public enum TileVisibility
	{
		Invisible,
		Covered,
		Unexplored,
		Explored,
		ExploredInFog,
		Fog
	};
}
