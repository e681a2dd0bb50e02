using Xunit;

// The process monitors behind the service counters are shared by the whole process, and a monitor's
// Dispose disposes them: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
