/// <summary>
/// A one-member shape ProjectionRewriter builds projections on, in place of an anonymous type
/// with one member.
/// </summary>
internal class Wrapper<T>
{
    public Wrapper(T item)
    {
        Item = item;
    }

    public T Item { get; private set; }
}
