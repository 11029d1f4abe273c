// Some tests point HOME and XDG_* at a throwaway home for the whole process, so test classes run one after another.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
