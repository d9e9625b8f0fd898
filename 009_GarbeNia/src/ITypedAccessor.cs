/*
 * Adds typed GetValue overloads to Accessor. Because T is covariant, a reference-typed
 * ITypedAccessor can stand in for one of a base type.
 */
using System.Collections.Generic;

internal interface ITypedAccessor<out T> : Accessor
{
    T GetValue();

    T GetValue(IEnumerable<object> parameterValues);

    T GetValue(params object[] parameterValues);

    T GetValue(object obj);

    T GetValue(object obj, IEnumerable<object> parameterValues);

    T GetValue(object obj, params object[] parameterValues);
}
