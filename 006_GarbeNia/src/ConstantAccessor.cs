/*
 * Returns a fixed value from GetValue whatever target object is passed, and rejects any attempt to
 * set it.
 */
using System;
using System.Data.Common;

internal class ConstantAccessor : Accessor
{
    internal readonly object Constant;

    public ConstantAccessor(object value) : base()
    {
        Constant = value;
    }

    public override object GetValue(object sender)
    {
        return Constant;
    }

    public override void SetValue(object obj, object value)
    {
        throw new Exception("Cannot set value to a constant variable.");
    }
}
