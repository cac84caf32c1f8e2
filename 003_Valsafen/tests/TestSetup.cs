using Xunit;

// The engine stand-in keeps one scene and the model counters are process-wide, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
