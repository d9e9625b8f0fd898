/// <summary>
/// A two-member shape ProjectionRewriter nests to build projections of any width: a, b, c becomes
/// Pair(a, Pair(b, c)). The constructor takes the members in property order.
/// </summary>
internal class LeftRightPair<TLeft, TRight>
{
    public LeftRightPair(TLeft left, TRight right)
    {
        Left = left;
        Right = right;
    }

    public TLeft Left { get; private set; }

    public TRight Right { get; private set; }
}
