/// <summary>One value under a property, the shape a projection of a single member is built into.</summary>
internal class Box<T>
{
    public Box(T item1)
    {
        Item1 = item1;
    }

    public T Item1 { get; }
}
