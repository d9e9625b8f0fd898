/*
 * Runs a code string as a LINQ expression over the given parameters. It first splices an optional
 * lambda's text into the "{expression}" placeholder, then puts each parameter in a value
 * dictionary and a type dictionary under "{n}" keys. For queryables it retypes anonymous-type
 * arguments to their runtime property types and tries Entity Framework auto-registration. It then
 * compiles the code against the type map and calls the delegate with the value map.
 */
using System.Collections;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using Z.Expressions;

namespace Z.Expressions;
/// <summary>A LINQ.</summary>
public class EvalLinq
{
    /// <summary>Executes.</summary>
    /// <param name="code">        The code.</param>
    /// <param name="isQueryable"> True if is queryable, false if not.</param>
    /// <param name="exp">         (Optional) The expression.</param>
    /// <param name="parameters">  Options for controlling the operation.</param>
    /// <returns>An object.</returns>
    public static object Execute(string code, bool isQueryable, Expression? exp = null, params object[] parameters)
    {
        if (exp != null)
        {
            string filter = "";
            if (exp is LambdaExpression lambda)
            {
                if (lambda.Body.Type == typeof(string))
                {
                    string original = exp.ToString();

                    if (lambda.Body is ConstantExpression c)
                        filter = original.Substring(0, original.IndexOf("=>", System.StringComparison.OrdinalIgnoreCase) + 2) + " " + c.Value;

                    if (string.IsNullOrEmpty(filter))
                    {
                        try
                        {
                            // Compiles the body with no parameters; if the body uses the lambda's
                            // parameter this fails, the exception is swallowed, and the
                            // quote-stripping fallback below runs instead.
                            string? value = Expression.Lambda<System.Func<string>>(lambda.Body).Compile().Invoke();
                            filter = original.Substring(0, original.IndexOf("=>", System.StringComparison.OrdinalIgnoreCase) + 2) + " " + value;
                        }
                        catch { }
                    }
                }
            }

            if (string.IsNullOrEmpty(filter))
            {
                // Takes the whole expression text and removes its first and last double quote.
                filter = exp.ToString();
                filter = filter.Remove(filter.IndexOf('"'), 1);
                filter = filter.Remove(filter.LastIndexOf('"'), 1);
            }
            code = code.Replace("{expression}", filter);
        }

        var dm = new Dictionary<string, object>();
        var dmt = new Dictionary<string, System.Type>();
        for (var i = 0; i < parameters.Length; i++)
        {
            if (i == 0)
            {
                // The first parameter's key is the parameter count, not zero: with two parameters
                // it becomes "{2}" and the second stays "{1}".
                var plus = i + parameters.Length;
                dm.Add("{" + plus + "}", parameters[i]);
                if (parameters[i] != null)
                    dmt.Add("{" + plus + "}", parameters[i].GetType());
                else
                    dmt.Add("{" + plus + "}", typeof(object));

                if (parameters.Length == 2 && parameters[i] != null)
                {
                    if (parameters[i] is IDictionary obj)
                    {
                        // A dictionary is also registered whole, and each entry's value type under
                        // a prefixed key name; continue skips the ExpandoObject check below.
                        dmt.Add("zzzlinqdictzzz_", parameters[i].GetType());
                        dm.Add("zzzlinqdictzzz_", obj);
                        foreach (DictionaryEntry item in obj)
                            dmt.Add("zzzlinqdictkeyzzz_" + item.Key.ToString(), item.Value?.GetType() ?? typeof(object));
                        continue;
                    }
                }

                if (parameters.Length == 2 && parameters[i] != null && parameters[i] is ExpandoObject)
                {
                    var dic = (IDictionary<string, object?>)parameters[i];
                    // Expando members are registered as typed entries in the type map under the
                    // "{n}" prefix.
                    EvalContext.RegisterExpandoParameterTypes("{" + plus + "}", dic, dmt);
                }
            }
            else
            {
                dm.Add("{" + i + "}", parameters[i]);
                if (parameters[i] != null)
                    dmt.Add("{" + i + "}", parameters[i].GetType());
                else
                    dmt.Add("{" + i + "}", typeof(object));
            }
        }

        if (isQueryable)
        {
            // ToList copies the entries first because dm is written to inside the loop; "{1}" and
            // null values are left out.
            foreach (var kv in dm.Where(it => it.Key != "{1}" && it.Value != null).ToList())
            {
                var o = kv.Value;

                if (o.GetType().Name.StartsWith("<>f__AnonymousType"))
                {
                    var prop = o.GetType().GetProperties();
                    var types = new System.Type[prop.Length];
                    var objs = new object?[prop.Length];
                    bool isDifferent = false;
                    for (var j = 0; j < prop.Length; j++)
                    {
                        var p = prop[j];
                        var v = p.GetValue(o, null);
                        // A null value keeps the declared property type, otherwise the runtime
                        // type is used.
                        var t = v == null ? p.PropertyType : v.GetType();
                        objs[j] = v;
                        types[j] = t;
                        isDifferent = isDifferent || t != p.PropertyType;
                    }

                    if (isDifferent)
                    {
                        // Closes the anonymous type's generic definition over the runtime types
                        // and calls its constructor with the values, so a property declared as
                        // object but holding an int is typed as int.
                        var o2 = o.GetType().GetGenericTypeDefinition().MakeGenericType(types.ToArray()).GetConstructors()[0].Invoke(objs.ToArray());
                        dm[kv.Key] = o2;
                        dmt[kv.Key] = o2.GetType();
                    }
                }
            }
        }

        var lambdaQueryable = false;
        // EF Core registration decides whether the compiler is told the root is queryable; EF6 is
        // only tried when EF Core returns false, and its result is not used.
        if (dmt.Count > 0 && dm["{1}"] is IQueryable queryableRoot)
        {
            lambdaQueryable = EntityFrameworkIntegration.TryAutoRegisterEfCore(queryableRoot, EvalManager.DefaultContext);
            if (lambdaQueryable == false)
            {
                EntityFrameworkIntegration.TryAutoRegisterEf6(queryableRoot, EvalManager.DefaultContext);
            }
        }

        // The compiler gets only the type map; the values are supplied when the delegate is
        // invoked.
        var func = EvalCompiler.GetDelegateCreateRead<System.Func<IDictionary, object>>(EvalManager.DefaultContext, code, dmt, typeof(object), EvalCompilerParameterKind.Linq, true, true, lambdaQueryable);
        var result = func(dm);

        return result;
    }
}
