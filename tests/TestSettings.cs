// The device and web stand-in tests time their replies; run the test classes one after another.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
