/// <summary>A destination column together with the accessor that reads its value.</summary>
internal class ColumnPair<TColumn, TAccessor>
{
    public readonly TColumn Column;
    public readonly TAccessor Accessor;

    public ColumnPair(TColumn column, TAccessor accessor)
    {
        Column = column;
        Accessor = accessor;
    }
}
