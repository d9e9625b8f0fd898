using System;
using System.Collections.Generic;

/// <summary>
/// Primitive Accessor, use for internal purpose and assist in manipulating class properties and runtime generations
/// </summary>
internal interface IAccessor
{
    bool IsNullable { get; set; }

    int Ordinal { get; set; }

    bool IsWritable { get; }

    bool IsGeography { get; set; }

    /// <summary>
    /// This takes an instance, so the resolved type can differ per object.
    /// </summary>
    Type ResolveType(object obj);

    object GetValue();

    object GetValue(IEnumerable<object> parameterValues);

    object GetValue(params object[] parameterValues);

    /// <summary>
    /// GetValue(x) binds here rather than to the params overload, unless x is an object[].
    /// </summary>
    object GetValue(object obj);

    object GetValue(object obj, IEnumerable<object> parameterValues);

    object GetValue(object obj, params object[] parameterValues);

    void SetValue(object value);

    void SetValue(object value, IEnumerable<object> parameterValues);

    void SetValue(object value, params object[] parameterValues);

    /// <summary>
    /// SetValue(a, b) binds here, with a as the target and b as the value, not to the params
    /// overload.
    /// </summary>
    void SetValue(object obj, object value);

    void SetValue(object obj, object value, IEnumerable<object> parameterValues);

    void SetValue(object obj, object value, params object[] parameterValues);
}
