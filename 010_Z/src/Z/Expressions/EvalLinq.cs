/*
 * Runs a LINQ-style code string against runtime arguments. An optional expression is turned into
 * text and spliced in at the "{expression}" placeholder. Each argument is then stored under a
 * "{n}" key in a value map and a type map, and anonymous-type values may be rebuilt with their
 * runtime property types. The code is compiled against the type map with the default context, and
 * the delegate is called with the value map.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace Z.Expressions
{
    /// <summary>Class for evaluate linq.</summary>
    public class EvalLinq
    {
        /// <summary>Executes.</summary>
        /// <param name="code">The code.</param>
        /// <param name="isQueryable">True if this {0} is queryable.</param>
        /// <param name="exp">The expression.</param>
        /// <param name="parameters">Options for controlling the operation.</param>
        /// <returns>An object.</returns>
        public static object Execute(string code, bool isQueryable, Expression exp = null, params object[] parameters)
        {
            if (exp != null)
            {
                var frameQuery = "";

                if (exp is LambdaExpression lambda)
                {
                    if (lambda.Body.Type == typeof(string))
                    {
                        var strQuery = exp.ToString();

                        // For a constant body, keeps the text up to and including "=>" and appends
                        // the string unquoted: x => "a > 1" becomes "x => a > 1".
                        if (lambda.Body is ConstantExpression constantExpression)
                        {
                            var objValue = constantExpression.Value;

                            frameQuery = strQuery.Substring(0, strQuery.IndexOf("=>", StringComparison.OrdinalIgnoreCase) + 2) + " " + (objValue != null ? objValue.ToString() : null);
                        }

                        // Any other string body is compiled as a parameterless Func<string> and
                        // called; if that fails, for example because the body uses the lambda's
                        // own parameter, the exception is swallowed and frameQuery stays empty.
                        if (string.IsNullOrEmpty(frameQuery))
                        {
                            try
                            {
                                var strValue = Expression
                                    .Lambda<Func<string>>(lambda.Body)
                                    .Compile();

                                frameQuery = strQuery.Substring(0, strQuery.IndexOf("=>", StringComparison.OrdinalIgnoreCase) + 2) + " " + strValue();
                            }
                            catch { }
                        }
                    }
                }

                // Fallback: the expression's text with its first and last double quote removed, so
                // x => x.Where("y > 2") becomes x => x.Where(y > 2).
                if (string.IsNullOrEmpty(frameQuery))
                {
                    frameQuery = exp.ToString();
                    frameQuery = frameQuery.Remove(frameQuery.IndexOf('"'), 1);
                    frameQuery = frameQuery.Remove(frameQuery.LastIndexOf('"'), 1);
                }

                code = code.Replace("{expression}", frameQuery);
            }

            var dynamicParameter = new Dictionary<string, object>();
            var typeParameter = new Dictionary<string, Type>();

            for (var i = 0; i < parameters.Length; i++)
            {
                // These local functions capture the loop variable i and run within the same
                // iteration, so they see the current index.
                void ProcessObjectParameter()
                {
                    // The first argument is keyed by the argument count, not by zero. With two
                    // arguments it becomes "{2}" and the second becomes "{1}"; with one argument
                    // it becomes "{1}". So "{1}" exists whenever there is an argument.
                    var index = i + parameters.Length;

                    dynamicParameter.Add("{" + index.ToString() + "}", parameters[i]);

                    if (parameters[i] != null)
                    {
                        typeParameter.Add("{" + index.ToString() + "}", parameters[i].GetType());
                    }
                    else
                    {
                        typeParameter.Add("{" + index.ToString() + "}", typeof(object));
                    }

                    // With exactly two arguments, a dictionary is also stored under a fixed name,
                    // and each of its keys gets its value's runtime type, or object for null.
                    // Returning skips the expando check.
                    if (parameters.Length == 2)
                    {
                        if (parameters[i] != null)
                        {
                            if (parameters[i] is System.Collections.IDictionary dictionary)
                            {
                                typeParameter.Add("zzzlinqdictzzz_", parameters[i].GetType());
                                dynamicParameter.Add("zzzlinqdictzzz_", dictionary);

                                foreach (System.Collections.DictionaryEntry item in dictionary)
                                {
                                    typeParameter.Add("zzzlinqdictkeyzzz_" + item.Key.ToString(), (item.Value != null ? item.Value.GetType() : null) ?? typeof(object));
                                }

                                return;
                            }
                        }
                    }

                    if (parameters.Length == 2)
                    {
                        if (parameters[i] != null)
                        {
                            // An ExpandoObject is passed as a string-keyed dictionary to
                            // CollectExpandoTypes, together with its placeholder key and the type
                            // map.
                            if (parameters[i] is System.Dynamic.ExpandoObject)
                            {
                                var dictionary = (IDictionary<string, object>)parameters[i];

                                EvalContext.CollectExpandoTypes("{" + index.ToString() + "}", dictionary, typeParameter);
                            }
                        }
                    }
                }

                void ProcessBaseParameter()
                {
                    dynamicParameter.Add("{" + i.ToString() + "}", parameters[i]);

                    if (parameters[i] != null)
                    {
                        typeParameter.Add("{" + i.ToString() + "}", parameters[i].GetType());
                    }
                    else
                    {
                        typeParameter.Add("{" + i.ToString() + "}", typeof(object));
                    }
                }

                if (i == 0)
                    ProcessObjectParameter();
                else
                    ProcessBaseParameter();
            }

            if (isQueryable)
            {
                foreach (var item in dynamicParameter.Where(x => x.Key != "{1}" && x.Value != null).ToList()) // {1} is the ienumerable
                {
                    // C# anonymous types have compiler-generated names beginning
                    // "<>f__AnonymousType" and are generic over their property types.
                    if (item.Value.GetType().Name.StartsWith("<>f__AnonymousType"))
                    {
                        var type = item.Value.GetType();
                        var properties = type.GetProperties();

                        var types = new Type[properties.Length];
                        var values = new object[properties.Length];
                        var changed = false;

                        // For new { A = (object)5 }, the declared type is object but the value is
                        // int, so changed becomes true; null values keep the declared type.
                        for (var i = 0; i < properties.Length; i++)
                        {
                            var property = properties[i];
                            var value = property.GetValue(item.Value, null);
                            var propertyType = value == null ? property.PropertyType : value.GetType();

                            types[i] = propertyType;
                            values[i] = value;

                            changed = changed || propertyType != property.PropertyType;
                        }

                        if (changed)
                        {
                            // Closes the generic definition over the runtime types and invokes its
                            // constructor with the values in GetProperties order.
                            var newAnoType = type
                                .GetGenericTypeDefinition()
                                .MakeGenericType(types)
                                .GetConstructors()[0]
                                .Invoke(values);

                            dynamicParameter[item.Key] = newAnoType;
                            typeParameter[item.Key] = newAnoType.GetType();
                        }
                    }
                }
            }

            var isInlineQueryableMethod = false;

            // IsEfCoreQuery's answer alone sets the inline flag; the EF6 check runs only when that
            // answer is false.
            if (typeParameter.Count > 0)
            {
                if (dynamicParameter["{1}"] is IQueryable queryable)
                {
                    isInlineQueryableMethod = EntityFrameworkRegistrar.IsEfCoreQuery(queryable, EvalManager.DefaultContext);

                    if (!isInlineQueryableMethod)
                        EntityFrameworkRegistrar.IsEf6Query(queryable, EvalManager.DefaultContext);
                }
            }

            // The resulting delegate takes the value map as its single IDictionary argument.
            var func = ExpressionCompiler.CompileDelegate<Func<IDictionary, dynamic>>(EvalManager.DefaultContext, code, typeParameter, typeof(object), EvalCompilerParameterKind.Linq, true, true, isInlineQueryableMethod);

            dynamic ret = func(dynamicParameter);

            return ret;
        }
    }
}
