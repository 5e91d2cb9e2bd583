// Windows Forms and libgdiplus under Mono are not safe across threads: run the tests one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
