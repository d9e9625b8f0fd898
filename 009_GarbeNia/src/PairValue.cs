/// <summary>
/// Holds two projected values; nested pairs stand in for an anonymous type of more members.
/// </summary>
internal class PairValue<T1, T2>
{
    public PairValue(T1 item1, T2 item2)
    {
        Item1 = item1;
        Item2 = item2;
    }

    public T1 Item1 { get; set; }

    public T2 Item2 { get; set; }
}
