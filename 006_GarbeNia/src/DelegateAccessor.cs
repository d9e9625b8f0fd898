/*
 * Computes each read by calling a supplied function on the target object; writes are rejected with
 * an exception.
 */
using System;

internal class DelegateAccessor : Accessor
{
    readonly Func<object, object> func;

    public DelegateAccessor(Func<object, object> func) : base()
    {
        this.func = func;
    }

    public override object GetValue(object sender)
    {
        return func(sender);
    }

    public override void SetValue(object obj, object value)
    {
        throw new Exception("Cannot set value to a constant variable.");
    }
}
