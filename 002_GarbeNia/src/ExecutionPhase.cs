#pragma warning disable 1591

/// <summary>
/// Pending is zero, so an uninitialized phase reads as Pending.
/// </summary>
internal enum ExecutionPhase
{
    Pending = 0,
    Started = 1,
    Completed = 2,
    Failed = 3
}

#pragma warning restore 1591
