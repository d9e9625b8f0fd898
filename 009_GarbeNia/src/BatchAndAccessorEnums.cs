/// <summary>
/// Four small enumerations: batch modes, a tracking state, accessor member kinds, and column
/// binding by name or ordinal.
/// </summary>
internal enum BatchOptions
{
    None,

    Batch,

    FullBatch,

    Parallel,

    Update,

    Custom,

    Delete,

    Single,

    Chunked,

    Option9
}

internal enum TrackingState
{
    Default
}

internal enum AccessorKind
{
    Field,

    Property,

    Method,

    Indexer
}

internal enum ColumnBinding
{
    ByName,

    ByOrdinal
}
