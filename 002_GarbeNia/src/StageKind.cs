#pragma warning disable 1591

/// <summary>
/// The kind of step a planned OperationContext stands for, as BatchPlanner plans them and
/// BulkOperationExecutor2 runs them.
/// </summary>
internal enum StageKind
{
    /// <summary>Bulk copy straight into the destination table.</summary>
    None = 0,
    /// <summary>The action itself, with the rows sent as command parameters.</summary>
    Streaming = 1,
    /// <summary>The action itself, reading the rows staged in the temporary table by index range.</summary>
    Batch = 2,
    /// <summary>A group of steps run over chunks of the source.</summary>
    Chunked = 3,
    /// <summary>A group of steps run in parallel.</summary>
    Parallel = 4,
    /// <summary>Creates the temporary table.</summary>
    Insert = 5,
    /// <summary>Copies the rows into the temporary table.</summary>
    Copy = 6,
    /// <summary>Drops the temporary table.</summary>
    Merge = 7,
    /// <summary>Adds the primary key to the temporary table.</summary>
    Identity = 8
}

#pragma warning restore 1591
