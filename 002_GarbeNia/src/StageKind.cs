#pragma warning disable 1591

/// <summary>
/// The kind of step a planned OperationContext stands for.
/// </summary>
internal enum StageKind
{
    None = 0,
    Streaming = 1,
    Batch = 2,
    Chunked = 3,
    Parallel = 4,
    Insert = 5,
    Copy = 6,
    Merge = 7,
    Identity = 8
}

#pragma warning restore 1591
