/*
 * Supplies read-only values from delegates: either a plain delegate applied to the sender, or a
 * keyed delegate that defers to a fallback accessor.
 */
using System;
using System.Reflection;
using System.Transactions;
using IsolationLevel = System.Transactions.IsolationLevel;

internal class FuncValueAccessor : MemberAccessor
{
    public FuncValueAccessor(Func<object, object> constantDelegate) : base(new MemberInfo[0])
    {
        this._constantDelegate = constantDelegate;
    }

    public FuncValueAccessor(string key, Func<string, object, object> constantStringDelegate, IAccessor fallback) : base(new MemberInfo[0])
    {
        this.Key = key;
        this._constantStringDelegate = constantStringDelegate;
        this.Fallback = fallback;
    }

    private readonly Func<object, object> _constantDelegate;
    private readonly Func<string, object, object> _constantStringDelegate;

    public string Key;

    public IAccessor Fallback;

    public override object GetValue(object sender)
    {
        // The plain delegate wins when it is set; the keyed constructor leaves it null.
        if (_constantDelegate != null)
            return _constantDelegate(sender);

        var result = _constantStringDelegate(Key, sender);
        // A keyed delegate that returns the sender itself means it has no value for the key, so
        // the fallback reads the sender instead.
        if (result == sender)
            result = Fallback.GetValue(sender);

        return result;
    }

    public override void SetValue(object obj, object value)
    {
        // Every write throws, whichever constructor was used.
        throw new Exception("Cannot set value to a constant variable.");
    }
}
