using Xunit;

// The tests share process-wide state the program keeps in statics (Paths, the embedded Firebird engine),
// so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
