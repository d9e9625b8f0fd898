/// <summary>
/// Produces read-only values from a delegate. It calls either a plain function of the sender, or a
/// replacement function given the stored key and the sender. If the replacement function returns
/// the sender itself, the fallback accessor's value is used instead. Setting a value always throws.
/// </summary>
internal class ConstantOrDelegateAccessor : MemberAccessor
{
    private readonly Func<object?, object?>? fnDelegate;
    private readonly Func<string, object?, object?>? fnValueToReplaceDelegate;
    public string? _key;
    public Accessor? _fallback;

    public ConstantOrDelegateAccessor(Func<object?, object?> fn)
        : base([])
    {
        this.fnDelegate = fn;
    }

    public ConstantOrDelegateAccessor(string valueToReplace, Func<string, object?, object?> fn, Accessor defaultDataReaderAccessor)
        : base([])
    {
        this._key = valueToReplace;
        this.fnValueToReplaceDelegate = fn;
        this._fallback = defaultDataReaderAccessor;
    }

    #region Overrides

    public override object? GetValue(object? sender)
    {
        if (this.fnDelegate is not null)
            return this.fnDelegate(sender);

        var value = this.fnValueToReplaceDelegate!(this._key!, sender);

        // == on object compares references, so the delegate signals "no replacement" by returning
        // the same sender instance.
        if (value == sender)
            value = this._fallback!.GetValue(sender);

        return value;
    }

    public override void SetValue(object? obj, object? value)
    {
        throw new Exception("Cannot set value to a constant variable.");
    }

    #endregion
}
