// WinForms on several test threads crashes the Mono test host.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
