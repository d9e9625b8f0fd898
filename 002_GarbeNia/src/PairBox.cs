/// <summary>A projection holding two values; ProjectionBuilder nests these for more members.</summary>
public class PairBox<T1, T2>
{
    public PairBox(T1 item1, T2 item2)
    {
        Item1 = item1;
        Item2 = item2;
    }

    public T1 Item1 { get; }

    public T2 Item2 { get; }
}
