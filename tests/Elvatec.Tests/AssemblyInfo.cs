// The game's state (instances, keys, Harmony patches) is global: tests run one after another.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
