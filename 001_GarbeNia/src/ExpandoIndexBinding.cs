/// <summary>The position of the row in its source; the source supplies it, not the item.</summary>
internal class ExpandoIndexBinding : ColumnBinding
{
    internal override object GetValue(object item)
    {
        throw new System.InvalidOperationException("Oops! The row index is read from the column source, not from an item.");
    }

    internal override void SetValue(object item, object value)
    {
        throw new System.InvalidOperationException("Oops! The row index cannot be written back.");
    }
}
