using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq.Expressions;

/// <summary>
/// Represents the contract for the member accessor of a particular field.
/// </summary>
internal interface ColumnValue
{
    /// <summary>
    /// A call with one non-array argument binds to GetValue(object obj), and SetValue(x, y) binds
    /// to SetValue(object obj, object value), not to the params overloads. Pass an explicit
    /// object[] to reach those.
    /// </summary>
    bool IsKey { get; set; }
    int Size { get; set; }
    /// <summary>
    /// Unlike the other flags it has no setter here, so only the implementation decides it.
    /// </summary>
    bool CanCache { get; }
    bool IsGeography { get; set; }

    /// <summary>
    /// Takes the entity, so the reported type can depend on the instance and not only on the
    /// declared member.
    /// </summary>
    Type PrepareGetter(object obj);
    /// <summary>
    /// Gets the field value.
    /// </summary>
    /// <returns>The value of the field. This value can be null</returns>
    object GetValue();

    /// <summary>
    /// Gets the field value.
    /// </summary>
    object GetValue(IEnumerable<object> parameterValues);

    /// <summary>
    /// Gets the field value.
    /// </summary>
    /// <returns>The value of the field. This value can be null</returns>
    object GetValue(params object[] parameterValues);

    /// <summary>
    /// Gets the field value.
    /// </summary>
    /// <paparam name="obj">The object whose field value will be returned.</paparam>
    /// <returns>The value of the field. This value can be null</returns>
    object GetValue(object obj);

    /// <summary>
    /// Gets the field value.
    /// </summary>
    /// <paparam name="obj">The object whose field value will be returned.</paparam>
    object GetValue(object obj, IEnumerable<object> parameterValues);

    /// <summary>
    /// Gets the field value.
    /// </summary>
    /// <paparam name="obj">The object whose field value will be returned.</paparam>
    object GetValue(object obj, params object[] parameterValues);

    /// <summary>
    /// Sets the field value.
    /// </summary>
    /// <paparam name="value">The value to set.</paparam>
    void SetValue(object value);

    /// <summary>
    /// Sets the field value.
    /// </summary>
    /// <paparam name="value">The value to set.</paparam>
    void SetValue(object value, IEnumerable<object> parameterValues);

    /// <summary>
    /// Sets the field value.
    /// </summary>
    /// <paparam name="value">The value to set.</paparam>
    void SetValue(object value, params object[] parameterValues);

    /// <summary>
    /// Sets the field value for a given object instance.
    /// </summary>
    /// <paparam name="obj">The object whose field value will be set.</paparam>
    /// <paparam name="value">The value to set.</paparam>
    void SetValue(object obj, object value);

    /// <summary>
    /// Sets the field value for a given object instance.
    /// </summary>
    /// <paparam name="obj">The object whose field value will be set.</paparam>
    /// <paparam name="value">The value to set.</paparam>
    void SetValue(object obj, object value, IEnumerable<object> parameterValues);

    /// <summary>
    /// Sets the field value for a given object instance.
    /// </summary>
    /// <paparam name="obj">The object whose field value will be set.</paparam>
    /// <paparam name="value">The value to set.</paparam>
    void SetValue(object obj, object value, params object[] parameterValues);
}
