using Xunit;

// The tests share one process-wide TeControl and its board stand-in, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
