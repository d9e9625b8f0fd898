/// <summary>
/// A destination paired with the source that feeds it, e.g. a spatial column with its accessor.
/// </summary>
internal class DestinationSourcePair<TDestination, TSource>
{
    public DestinationSourcePair(TDestination destination, TSource source)
    {
        Destination = destination;
        Source = source;
    }

    public TDestination Destination { get; private set; }

    public TSource Source { get; private set; }
}
