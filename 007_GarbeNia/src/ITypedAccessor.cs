using System.Collections.Generic;
using System.Data.Common;
using System.Linq.Expressions;

/// <summary>
/// Represents the contract for the member accessor of a particular field.
/// </summary>
internal interface ITypedAccessor<out T> : ColumnValue
{
    /// <summary>
    /// Gets the field value.
    /// </summary>
    /// <returns>The value of the field. This value can be null</returns>
    T GetValue();

    /// <summary>
    /// Gets the field value.
    /// </summary>
    T GetValue(IEnumerable<object> parameterValues);

    /// <summary>
    /// Gets the field value.
    /// </summary>
    /// <returns>The value of the field. This value can be null</returns>
    T GetValue(params object[] parameterValues);

    /// <summary>
    /// Gets the field value.
    /// </summary>
    /// <paparam name="obj">The object whose field value will be returned.</paparam>
    /// <returns>The value of the field. This value can be null</returns>
    T GetValue(object obj);

    /// <summary>
    /// Gets the field value.
    /// </summary>
    /// <paparam name="obj">The object whose field value will be returned.</paparam>
    T GetValue(object obj, IEnumerable<object> parameterValues);

    /// <summary>
    /// Gets the field value.
    /// </summary>
    /// <paparam name="obj">The object whose field value will be returned.</paparam>
    T GetValue(object obj, params object[] parameterValues);
}
