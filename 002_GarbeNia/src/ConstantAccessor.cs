/*
 * Wraps a fixed value so it can stand where a MemberAccessor is expected: reads ignore the target
 * object and return the stored value, and writes are rejected.
 */
using System.Linq.Expressions;
using System.Reflection;

internal class ConstantAccessor : MemberAccessor
{
    internal readonly object Value;

    public ConstantAccessor(object constantValue) : base(Array.Empty<MemberInfo>())
    {
        Value = constantValue;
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
