using Xunit;

// The device stand-ins share one USB setting and the windows share one display: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
