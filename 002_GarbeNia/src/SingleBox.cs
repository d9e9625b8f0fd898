/// <summary>A projection holding one value; ProjectionBuilder builds it with its constructor and property.</summary>
public class SingleBox<T>
{
    public SingleBox(T item1)
    {
        Item1 = item1;
    }

    public T Item1 { get; }
}
