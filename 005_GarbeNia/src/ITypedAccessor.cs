/*
 * Hides each object-returning GetValue overload of IAccessor with one typed as T0. Because T0 is
 * covariant, an ITypedAccessor<string> can be used as an ITypedAccessor<object>.
 */
using System.Collections.Generic;

internal interface ITypedAccessor<out T0> : IAccessor
{
    new T0 GetValue();

    new T0 GetValue(IEnumerable<object> parameterValues);

    new T0 GetValue(params object[] parameterValues);

    new T0 GetValue(object obj);

    new T0 GetValue(object obj, IEnumerable<object> parameterValues);

    new T0 GetValue(object obj, params object[] parameterValues);
}
