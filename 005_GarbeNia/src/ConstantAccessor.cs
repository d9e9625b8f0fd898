/*
 * Accessor that ignores its target and returns the value it was built with; setting a value
 * through it throws an exception.
 */
using System;
using System.Reflection;

internal class ConstantAccessor : MemberAccessor
{
    internal readonly object Value;

    public ConstantAccessor(object constValue) : base(new MemberInfo[0])
    {
        Value = constValue;
    }

    public override object GetValue(object sender)
    {
        return Value;
    }

    public override void SetValue(object obj, object value)
    {
        throw new Exception("Cannot set value to a constant variable.");
    }
}
