using System;
using System.Collections.Generic;

/// <summary>
/// Get and set contract for one member. Overloads taking obj target that instance, and
/// parameterValues pass extra arguments as a sequence or an array.
/// </summary>
internal interface Accessor
{
    bool IsNullable { get; set; }

    int Precision { get; set; }

    bool IsReadOnly { get; }

    bool IsGeography { get; set; }

    Type GetMemberType(object obj);

    object GetValue();

    object GetValue(IEnumerable<object> parameterValues);

    object GetValue(params object[] parameterValues);

    object GetValue(object obj);

    object GetValue(object obj, IEnumerable<object> parameterValues);

    object GetValue(object obj, params object[] parameterValues);

    void SetValue(object value);

    void SetValue(object value, IEnumerable<object> parameterValues);

    void SetValue(object value, params object[] parameterValues);

    void SetValue(object obj, object value);

    void SetValue(object obj, object value, IEnumerable<object> parameterValues);

    void SetValue(object obj, object value, params object[] parameterValues);
}
