/// <summary>
/// Holds one projected value; the generic type stands in for a one-member anonymous type.
/// </summary>
internal class SingleValue<T>
{
    public SingleValue(T item1)
    {
        Item1 = item1;
    }

    public T Item1 { get; set; }
}
