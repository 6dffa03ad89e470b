using Xunit;

// The registry and service stand-ins are found through process-wide environment variables.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
