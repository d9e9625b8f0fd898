/*
 * Reads values through a supplied delegate instead of member lookups. One form calls a function of
 * the source object. The other also passes a key and can defer to another accessor. Writing always
 * throws.
 */
using System;
using System.Reflection;

internal class DelegateAccessor : MemberAccessor
{
    #region Fields

    private readonly Func<object, object> _getValue;
    private readonly Func<string, object, object> _getValue2;
    public string Key;
    public ValueAccessor Fallback;

    #endregion

    #region Constructors

    public DelegateAccessor(Func<object, object> getValue)
        : base(new MemberInfo[0])
    {
        _getValue = getValue;
    }

    public DelegateAccessor(string variableName, Func<string, object, object> getValue, ValueAccessor originalGetValue)
        : base(new MemberInfo[0])
    {
        Key = variableName;
        _getValue2 = getValue;
        Fallback = originalGetValue;
    }

    #endregion

    #region Public Methods

    public override object GetValue(object sender)
    {
        if (_getValue != null)
            return _getValue(sender);

        // A keyed delegate signals "no value" by returning the sender itself (reference equality),
        // which hands the read to Fallback.
        var val = (_getValue2(Key, sender));
        if (val == sender)
            val = Fallback.GetValue(sender);

        return val;
    }

    public override void SetValue(object obj, object value)
    {
        throw new Exception("Cannot set value to a constant variable.");
    }

    #endregion
}
