/// <summary>A cursor over a sequence of T that can move to any position and write a value there.</summary>
internal interface IRandomCursor<T>
{
    bool MoveAt(int index);

    void SetValue(int position, ColumnValue accessor, object value);
}
