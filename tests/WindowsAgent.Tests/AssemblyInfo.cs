using Xunit;

// The stand-ins share process-wide state (environment, Mono's registry and event log), so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
