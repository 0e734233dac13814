using Xunit;

// CommandKeeper, the formula time and the data directory are the program's process-wide state: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
