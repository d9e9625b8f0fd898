using System;
using System.Collections.Generic;

/// <summary>
/// Primitive Accessor, use for internal purpose and assist in manipulating class properties and runtime generations
/// </summary>
internal interface IAccessor
{
    /// <summary>
    /// String values read through this accessor are cut to TruncateLength characters.
    /// </summary>
    bool IsStringDataType { get; set; }

    int TruncateLength { get; set; }

    /// <summary>
    /// A position accessor reads the row's position instead of a member.
    /// </summary>
    bool IsPosition { get; }

    bool IsGeography { get; set; }

    /// <summary>
    /// This takes an instance, so the resolved type can differ per object.
    /// </summary>
    Type GetMemberType(object obj);

    object GetValue();

    object GetValue(IEnumerable<object> parameterValues);

    object GetValue(params object[] parameterValues);

    /// <summary>
    /// GetValue(x) binds here rather than to the params overload, unless x is an object[].
    /// </summary>
    object GetValue(object obj);

    object GetValue(object obj, IEnumerable<object> parameterValues);

    object GetValue(object obj, params object[] parameterValues);

    /// <summary>
    /// SetValue(a, b) sets b as the value on the target a.
    /// </summary>
    void SetValue(object obj, object value);
}
