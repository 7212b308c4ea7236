using Xunit;

// The library keeps its state in static members and one data folder, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
