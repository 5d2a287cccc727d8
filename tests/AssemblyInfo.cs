using Xunit;

// The sites' application domains are shared by all tests, one job at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
