/*
 * Runs a string of code once: each overload compiles it into a delegate through
 * ExpressionCompiler.Compile and invokes that delegate right away, returning its result. The
 * object-returning overloads only forward to the generic ones with TResult set to object. The
 * single-argument generic path builds a map from names to types, with the key "{0}" standing for
 * the argument itself. It then picks a delegate shape from the argument's runtime kind: an
 * IDictionary is passed as a dictionary, and anything else is passed as a plain object.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace Z.Expressions;

// EvalContext
public partial class EvalContext : IDisposable
{
    #region Methods

    public object Execute(string code)
    {
        return Execute<object>(code);
    }

    public object Execute(string code, object parameters)
    {
        return Execute<object>(code, parameters);
    }

    public object Execute(string code, params object[] parameters)
    {
        return Execute<object>(code, parameters);
    }

    public TResult Execute<TResult>(string code)
    {
        // No name map and EvalCompilerParameterKind.None, so the compiled delegate takes no
        // arguments.
        return ExpressionCompiler.Compile<Func<TResult>>(this, code, null, typeof(TResult), EvalCompilerParameterKind.None, false, false, false).Invoke();
    }

    public TResult Execute<TResult>(string code, object parameters)
    {
        var parameterNames = new Dictionary<string, Type>
        {
            { "{0}", parameters != null ? parameters.GetType() : typeof(object) }
        };

        if (parameters is System.Collections.IDictionary dictionary)
        {
            // Fallback type for null values: the second generic argument when the dictionary type
            // has exactly two, so Dictionary<string, int?> gives int?; otherwise object, as for a
            // Hashtable.
            var valueType = dictionary.GetType().GetGenericArguments() is var ga && ga.Length == 2 ? ga[1] : typeof(object);
            var enumerator = dictionary.GetEnumerator();
            try
            {
                while (enumerator.MoveNext())
                {
                    var entry = (System.Collections.DictionaryEntry)enumerator.Current!;
                    // Dictionary.Add throws on a repeated name, so a key whose text is "{0}"
                    // clashes with the entry made above, as do two keys with the same ToString
                    // text.
                    parameterNames.Add(entry.Key.ToString()!, entry.Value != null ? entry.Value.GetType() : valueType);
                    if (entry.Value is System.Dynamic.ExpandoObject entryExpando)
                    {
                        CollectExpandoTypes(entry.Key.ToString()!, entryExpando, parameterNames);
                    }
                }
            }
            finally
            {
                (enumerator as IDisposable)?.Dispose();
            }
            // Returns here, so dictionaries never reach the ExpandoObject and anonymous-type scans
            // below.
            return ExpressionCompiler.Compile<Func<System.Collections.IDictionary, TResult>>(this, code, parameterNames, typeof(TResult), EvalCompilerParameterKind.SingleDictionary, false, false, false).Invoke(dictionary);
        }

        if (parameters is System.Dynamic.ExpandoObject expandoObject)
        {
            // ExpandoObject is not a System.Collections.IDictionary, so it gets here; its members
            // are read through its IDictionary<string, object> view under the name "{0}".
            var expandoDictionary = (System.Collections.Generic.IDictionary<string, object>)expandoObject;
            CollectExpandoTypes("{0}", expandoDictionary, parameterNames);
        }

        if (parameters != null)
        {
            // Anonymous types are recognised only by this type-name prefix; of their properties,
            // only those holding an ExpandoObject are passed on to CollectExpandoTypes.
            if (parameters.GetType().Name.StartsWith("<>f__AnonymousType"))
            {
                // NOTE: Anonymous Type
                var properties = parameters.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.FlattenHierarchy);
                foreach (var item in properties.ToDictionary(PropertyInfo => PropertyInfo.Name, PropertyInfo => PropertyInfo.GetValue(parameters, null)))
                {
                    if (item.Value is System.Dynamic.ExpandoObject expando)
                    {
                        CollectExpandoTypes(item.Key.ToString(), expando, parameterNames);
                    }
                }
            }
        }

        return ExpressionCompiler.Compile<Func<object, TResult>>(this, code, parameterNames, typeof(TResult), EvalCompilerParameterKind.Untyped, false, false, false).Invoke(parameters);
    }

    #endregion
}
