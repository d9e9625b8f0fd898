/*
 * Produces values through delegates rather than member reflection. A plain getter is used when one
 * is given. Otherwise an external function is called with Key and the sender, and the Fallback
 * accessor is used when that function returns the sender itself.
 */
using System;
using System.Reflection;

internal class DelegateAccessor : MemberAccessor
{
    private readonly Func<object, object> getter;
    private readonly Func<string, object, object> getValueFunctionExternalFunc;

    public string Key;
    public Accessor Fallback;

    public DelegateAccessor(Func<object, object> getter)
        : base(new MemberInfo[0])
    {
        this.getter = getter;
    }

    public DelegateAccessor(string value, Func<string, object, object> getValueFunctionExternalFunc, Accessor getValueFunction)
        : base(new MemberInfo[0])
    {
        this.Key = value;
        this.getValueFunctionExternalFunc = getValueFunctionExternalFunc;
        this.Fallback = getValueFunction;
    }

    public override object GetValue(object sender)
    {
        if (getter != null)
            return getter(sender);

        // This is a reference comparison, so only the exact sender object triggers the fallback.
        var value = getValueFunctionExternalFunc(this.Key, sender);

        // nested lambda without parameter
        if (value == sender)
            value = this.Fallback.GetValue(sender);

        return value;
    }

    /// <summary>
    /// Always throws, so values from this accessor are read-only.
    /// </summary>
    public override void SetValue(object obj, object value)
    {
        throw new Exception("Cannot set value to a constant variable.");
    }
}
