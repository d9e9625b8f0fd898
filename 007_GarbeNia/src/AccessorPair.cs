/// <summary>A destination column with the accessor of its source value.</summary>
internal class AccessorPair<TColumn, TAccessor>
{
    public AccessorPair(TColumn destinationColumn, TAccessor sourceAccessor)
    {
        DestinationColumn = destinationColumn;
        SourceAccessor = sourceAccessor;
    }

    public TColumn DestinationColumn { get; }
    public TAccessor SourceAccessor { get; }
}
