using Xunit;

// The engine stand-in and the application model keep process-wide state: run test classes one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
