using Xunit;

// The tests share one registry, one notification centre and the library's static state.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
