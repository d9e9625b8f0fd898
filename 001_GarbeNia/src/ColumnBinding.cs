/// <summary>
/// How one column's value is read from, and written back to, an item of a column source: a
/// member path, a table column, a constant, or a wrapper around another binding.
/// </summary>
internal abstract class ColumnBinding
{
    /// <summary>The value is text cut to MaxLength characters.</summary>
    internal bool HasMaxLength;

    internal int MaxLength;

    internal abstract object GetValue(object item);

    internal abstract void SetValue(object item, object value);
}
