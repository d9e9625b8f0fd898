/*
 * Declares how one value is read from or written to an object. GetValue overloads take a target
 * object or none, plus parameter values as a sequence or an array. Flags describe the value.
 */
using System;
using System.Collections.Generic;

internal interface Accessor
{
    bool IsOptional { get; set; }

    int Precision { get; set; }

    bool IsComputed { get; }

    bool IsGeography { get; set; }

    Type GetPropertyType(object obj);

    object GetValue();

    object GetValue(IEnumerable<object> parameterValues);

    object GetValue(params object[] parameterValues);

    object GetValue(object obj);

    object GetValue(object obj, IEnumerable<object> parameterValues);

    object GetValue(object obj, params object[] parameterValues);

    void SetValue(object obj, object value);
}
