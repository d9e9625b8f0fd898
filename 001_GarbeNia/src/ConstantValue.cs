/// <summary>A column that takes the same value for every row.</summary>
internal class ConstantValue : ColumnBinding
{
    internal readonly object Value;

    public ConstantValue(object value)
    {
        Value = value;
    }

    internal override object GetValue(object item)
    {
        return Value;
    }

    internal override void SetValue(object item, object value)
    {
        throw new System.InvalidOperationException("Oops! A constant column value cannot be written back.");
    }

    public override string ToString()
    {
        return Value?.ToString() ?? "";
    }
}
