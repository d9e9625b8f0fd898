using System;

/// <summary>
/// Passes the value another binding reads through the operation's ColumnValueFunction, with the
/// column name, so the user can change a value before it is sent.
/// </summary>
internal class ColumnValueWrapper : ColumnBinding
{
    private readonly string columnName;

    private readonly Func<string, object, object> function;

    private readonly ColumnBinding inner;

    public ColumnValueWrapper(string columnName, Func<string, object, object> function, ColumnBinding inner)
    {
        this.columnName = columnName;
        this.function = function;
        this.inner = inner;
    }

    internal override object GetValue(object item)
    {
        return function(columnName, inner.GetValue(item));
    }

    internal override void SetValue(object item, object value)
    {
        inner.SetValue(item, value);
    }

    public override string ToString()
    {
        return inner.ToString();
    }
}
