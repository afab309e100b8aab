// The GL context and the game's queues belong to one thread at a time, so tests run one by one.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
