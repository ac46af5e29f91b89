using Xunit;

// The program keeps its state in static classes and in folders under its own root, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
