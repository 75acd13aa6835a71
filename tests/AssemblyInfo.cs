using Xunit;

// The tests share one host, its process-wide state and the HOME variable.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
