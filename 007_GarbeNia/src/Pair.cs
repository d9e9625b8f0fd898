/// <summary>Two values under properties, the shape a projection of several members is nested into.</summary>
internal class Pair<T1, T2>
{
    public Pair(T1 item1, T2 item2)
    {
        Item1 = item1;
        Item2 = item2;
    }

    public T1 Item1 { get; }
    public T2 Item2 { get; }
}
