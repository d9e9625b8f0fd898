using System;
using System.Reflection;

/// <summary>
/// Represent a delegate mapping.
/// </summary>
internal class ComputedAccessor : MemberAccessor
{
    /// <summary>
    /// The delegate of get value.
    /// </summary>
    private readonly Func<object, object> getValueDelegate;

    /// <summary>
    /// The delegate of get value for constant value with parameter.
    /// </summary>
    private readonly Func<string, object, object> getValueParameterizedDelegate;

    /// <summary>
    /// The constant value (used with <see cref="getValueParameterizedDelegate"/>).
    /// </summary>
    public string MemberName;

    /// <summary>
    /// The related mapping (used with <see cref="getValueParameterizedDelegate"/>).
    /// </summary>
    public ColumnValue Fallback;

    /// <summary>
    /// Initializes a new instance of the <see cref="ComputedAccessor" /> class.
    /// </summary>
    /// <param name="getValueDelegate">The delegate of get value.</param>
    public ComputedAccessor(Func<object, object> getValueDelegate) : base(new MemberInfo[0])
    {
        this.getValueDelegate = getValueDelegate;
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="ComputedAccessor" /> class.
    /// </summary>
    /// <param name="getValueParameterizedDelegate">The delegate of get value for constant value with parameter.</param>
    public ComputedAccessor(string constantValue, Func<string, object, object> getValueParameterizedDelegate, ColumnValue relatedMapping) : base(new MemberInfo[0])
    {
        this.MemberName = constantValue;
        this.getValueParameterizedDelegate = getValueParameterizedDelegate;
        this.Fallback = relatedMapping;
    }

    /// <summary>
    /// Gets the value of the member represented by this <see cref="MemberAccessor" />.
    /// </summary>
    /// <param name="sender">The object whose member value will be returned.</param>
    /// <returns>
    /// An <see cref="T:System.Object" /> containing the value of the member reflected by this
    /// <see cref="MemberAccessor" /> for the specified object.
    /// </returns>
    public override object GetValue(object sender)
    {
        if (this.getValueDelegate != null)
            return this.getValueDelegate(sender);

        // Reached only through the parameterized constructor; with the single-delegate constructor
        // the branch above always returns first.
        object value = this.getValueParameterizedDelegate(this.MemberName, sender);

        // The delegate signals "no value" by returning the sender itself; then the related mapping
        // supplies the value, so Fallback must be set whenever that can happen.
        if (value == sender)
            value = this.Fallback.GetValue(sender);

        return value;
    }

    /// <summary>
    /// Sets the value of the member represented by this <see cref="MemberAccessor" />.
    /// </summary>
    /// <param name="obj">The object whose value will be set.</param>
    /// <param name="value">The value to set to the object.</param>
    public override void SetValue(object obj, object value)
    {
        // Computed values are read-only; any write throws.
        throw new Exception("Cannot set value to a constant variable.");
    }
}
