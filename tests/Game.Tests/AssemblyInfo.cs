using Xunit;

// The stand-in engine keeps its scene in static state, as the engine does: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
