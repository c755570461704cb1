using Xunit;

// The engine stand-in, the Lua environment and the game's singletons are static: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
