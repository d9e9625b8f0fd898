using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using TSchema = System.Object;
using TKey = System.Object;
using GarbeNia;
using System.Collections;
using System.Data.Common;
using GarbeNia.Internal;

#if !MINI
using System.Diagnostics.CodeAnalysis;
#endif

internal interface ValueAccessor {
    object GetValue();
    object GetValue(params object[] parameterValues);
    object GetValue(IEnumerable<object> parameterValues);
    object GetValue(object obj);
    object GetValue(object obj, params object[] parameterValues);
    object GetValue(object obj, IEnumerable<object> parameterValues);
    System.Type GetValueType(object obj);
    void SetValue(object value);
    /// <summary>
    /// Set he current value to the specified value. 
    /// </summary>
    /// <param name="value">The value to set.</param>
    void SetValue(object value, params object[] parameterValues);
    void SetValue(object value, IEnumerable<object> parameterValues);
    void SetValue(object obj, object value);
    void SetValue(object obj, object value, params object[] parameterValues);
    void SetValue(object obj, object value, IEnumerable<object> parameterValues);
    bool IsKey {
        get;
        set;
    }
    int Ordinal {
        get;
        set;
    }
    bool IsReadOnly {
        get;
    }
    /// <summary>
    /// Indicates whether the value should be viewed as a geography enumerable type.
    /// </summary>
    bool IsGeography {
        get;
        set;
    }
}
