using Xunit;

// The engine stand-in, the Lua environment and the game's singletons are static: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Game.Tests
{
	static class Seed
	{
		// The game seeds its random numbers from the clock; tests take one fixed seed so each run plays the same.
		[System.Runtime.CompilerServices.ModuleInitializer]
		internal static void Fix() => UnityEngine.Random.SeedOverride = 1;
	}
}
