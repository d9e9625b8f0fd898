using System;

/// <summary>A column whose value the user's factory makes, once per row.</summary>
internal class ValueFactory : ColumnBinding
{
    internal readonly Func<object> Factory;

    public ValueFactory(Func<object> factory)
    {
        Factory = factory;
    }

    internal override object GetValue(object item)
    {
        return Factory();
    }

    internal override void SetValue(object item, object value)
    {
        throw new InvalidOperationException("Oops! A column made by a value factory cannot be written back.");
    }

    public override string ToString()
    {
        return "";
    }
}
