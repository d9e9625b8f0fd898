/// <summary>A destination column together with the accessor that reads its value.</summary>
internal class ColumnPair<TColumn, TAccessor>
{
    public readonly TColumn jpq;
    public readonly TAccessor jpr;

    public ColumnPair(TColumn column, TAccessor accessor)
    {
        jpq = column;
        jpr = accessor;
    }
}
