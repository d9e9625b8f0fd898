/*
 * Typed view of ValueAccessor whose six GetValue overloads return T instead of object.
 */
using System;
using System.Collections.Generic;

using Expression = System.Linq.Expressions.Expression;
using TSchema = System.Object;
using TKey = System.Object;

/// <summary>
/// The out modifier makes it covariant, so a string accessor can stand where an object accessor is
/// expected.
/// </summary>
internal interface ITypedMemberAccessor<out T> : ValueAccessor {
    T GetValue();
    T GetValue(params object[] parameterValues);
    T GetValue(IEnumerable<object> parameterValues);
    T GetValue(object obj);
    T GetValue(object obj, params object[] parameterValues);
    T GetValue(object obj, IEnumerable<object> parameterValues);
}
