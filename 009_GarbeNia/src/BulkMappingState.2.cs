internal enum BatchOptions
{
    Option0,

    Option1,

    Option2,

    Option3,

    Option4,

    Option5,

    Option6,

    Option7,

    Option8,

    Option9
}

/// <summary>
/// Default is 0, the value an unset TrackingState field holds.
/// </summary>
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
