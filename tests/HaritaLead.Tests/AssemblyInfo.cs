using Xunit;

// Browser tests change process-wide Playwright settings (environment variables), so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
