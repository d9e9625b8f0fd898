/*
 * Runs code strings against caller-supplied arguments and answers whether types, members, aliases
 * and values are registered with the context. Execute has two modes. Without smart resolution, it
 * names positional arguments "{0}", "{1}" and so on, records each one's runtime type and compiles
 * a delegate that reads them from a dictionary. With smart resolution, it merges named values from
 * pair sequences and anonymous objects into one dictionary and passes that to another Execute
 * call. The IsRegistered methods look up alias tables held by the rest of the class; the per-type
 * overloads stop at the first unregistered member.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Z.Expressions.CodeCompiler.CSharp;

namespace Z.Expressions;

public partial class EvalContext : IDisposable
{
    /// <summary>
    /// Maps each expando property to its value's runtime type, or object for null, under a key
    /// built from "zzzexpando;", the parent name, ExpressionScope.PreferedTypePrefixForFind and the
    /// property name. Nested ExpandoObject values recurse with the property's own key as the
    /// parent, so a key holds one level of parent name, not the full path. For example, {a: {b: 1}}
    /// gives an entry for a as ExpandoObject and one for b under parent "a" as Int32.
    /// </summary>
    internal static void CollectExpandoTypes(string? parentName, IDictionary<string, object?> initialDictionary, Dictionary<string, Type> variables)
    {
        foreach (var property in initialDictionary)
        {
            var key = "zzzexpando;" + parentName + ExpressionScope.PreferedTypePrefixForFind + property.Key;
            // The first type recorded for a key is kept; a repeated key is skipped rather than
            // throwing.
            if (!variables.ContainsKey(key))
            {
                variables.Add(key, property.Value != null ? property.Value.GetType() : typeof(object));
            }

            if (property.Value != null && property.Value is ExpandoObject expando)
            {
                CollectExpandoTypes(property.Key, expando, variables);
            }
        }
    }

    public TResult? Execute<TResult>(string code, params object?[] parameters)
    {
        // Positional mode: a null argument is typed as object, since it has no runtime type to
        // read.
        if (UseSmartExecuteParameterResolution == false)
        {
            var dictionary = new Dictionary<string, object?>();
            var variables = new Dictionary<string, Type>();

            for (var Index = 0; Index < parameters.Length; Index++)
            {
                var key = "{" + Index + "}";
                var value = parameters[Index];
                variables.Add(key, value != null ? value.GetType() : typeof(object));
                dictionary.Add(key, value);
            }

            var compilerParameterKind = EvalCompilerParameterKind.Dictionary;
            // The compiled delegate receives the values dictionary, while the parallel variables
            // map supplies each name's static type for compilation.
            var scriptMethod = ExpressionCompiler.Compile<Func<IDictionary, TResult>>(this, code, variables, typeof(TResult), compilerParameterKind, false, false, false);
            return scriptMethod(dictionary);
        }
        else
        {
            var initialDictionary = new Dictionary<string, object?>();
            var variableNames = new List<string>();
            // When a name is already present, it is collected instead of overwritten or thrown on,
            // so every repeat across all parameters can be reported together after the scan.
            var addVariable = (Dictionary<string, object?> dictionary, KeyValuePair<string, object?> e) =>
            {
                if (dictionary.ContainsKey(e.Key))
                {
                    variableNames.Add(e.Key);
                }
                else
                {
                    dictionary.Add(e.Key, e.Value);
                }
            };
            foreach (var parameter in parameters)
            {
                // A sequence of string/object pairs, such as a dictionary, is merged entry by
                // entry in its enumeration order.
                var element = parameter as IEnumerable<KeyValuePair<string, object?>>;
                if (element != null)
                {
                    foreach (var e in element)
                    {
                        addVariable(initialDictionary, e);
                    }
                }
                else
                {
                    if (parameter is ExpandoObject)
                    {
                        foreach (var e in (IDictionary<string, object?>)parameter)
                        {
                            addVariable(initialDictionary, e);
                        }
                    }
                    else
                    {
                        // Anonymous objects are recognised by the generated type-name prefix;
                        // their public instance properties are read once, here, and merged by
                        // property name.
                        if (parameter != null && parameter.GetType().Name.StartsWith("<>f__AnonymousType"))
                        {
                            foreach (var e in parameter.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.FlattenHierarchy).ToDictionary(x => x.Name, x => x.GetValue(parameter)))
                            {
                                addVariable(initialDictionary, e);
                            }

                            continue;
                        }

                        // Any other argument, including null or an ordinary class instance, stops
                        // execution with this exception.
                        throw new Exception("Oops! The following type '" + (parameter != null ? parameter.GetType().FullName : "null") + "' is not yet supported for the UseSmartExecuteParameterResolution option.");
                    }
                }
            }

            // A name seen three times appears twice in the message, once for each extra
            // occurrence.
            if (variableNames.Count > 0)
            {
                throw new Exception("Oops! Some variable names have been found more than once with the option 'UseSmartExecuteParameterResolution': '" + string.Join("; ", variableNames) + "'");
            }

            return Execute<TResult>(code, initialDictionary);
        }
    }

    /// <summary>
    /// Scans every type in all loaded assemblies whose namespace equals name; if no type matches,
    /// the loop never runs and the result stays true.
    /// </summary>
    public bool IsRegisteredUsingDirective(string name)
    {
        var result = true;
        foreach (var type in AssemblyTypeCollector.CollectTypes(AppDomain.CurrentDomain.GetAssemblies()).Where(x => x.Namespace == name).ToList())
        {
            result = IsRegisteredType(type);
            if (!result)
            {
                break;
            }
        }

        return result;
    }

    public bool IsRegisteredKeyword(string keyword)
    {
        return AliasKeywords.ContainsKey(keyword);
    }

    public bool IsRegisteredAutoAddMissingTypeAssembly(Assembly assembly)
    {
        return AutoAddMissingTypeAssemblies.ContainsKey(assembly);
    }

    public bool IsRegisteredAlias(string alias)
    {
        return AliasNames.ContainsKey(alias);
    }

    /// <summary>
    /// True only when the alias exists and its stored name equals the given one by case-sensitive
    /// string comparison.
    /// </summary>
    public bool IsRegisteredAlias(string alias, string name)
    {
        var result = false;
        if (AliasNames.TryGetValue(alias, out var name2))
        {
            result = name.Equals(name2);
        }

        return result;
    }

    public bool IsRegisteredAssembly(Assembly assembly)
    {
        var result = true;
        // By-ref-like types are left out before checking; GetTypes throws
        // ReflectionTypeLoadException if some of the assembly's types cannot be loaded.
        var types = assembly.GetTypes().Where(x => x.IsByRefLike == false).ToArray();

        for (var i = 0; i < types.Length; i++)
        {
            var type = types[i];
            result = IsRegisteredType(type);
            if (!result) break;
        }

        return result;
    }

    public bool IsRegisteredExtensionMethod(Type type)
    {
        var result = true;
        // Only static methods carrying ExtensionAttribute, public or not, are checked, so a type
        // without any gives true.
        var methods = type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic).Where(x => x.IsDefined(typeof(ExtensionAttribute), false)).ToArray();

        for (var i = 0; i < methods.Length; i++)
        {
            var mi = methods[i];
            result = IsRegisteredExtensionMethod(mi);
            if (!result) break;
        }

        return result;
    }

    public bool IsRegisteredExtensionMethod(MethodInfo extensionMethod)
    {
        var result = false;
        // The table is keyed first by method name and then by MethodInfo, so each overload sharing
        // a name needs its own entry.
        if (AliasExtensionMethods.TryGetValue(extensionMethod.Name, out var d))
        {
            result = d.ContainsKey(extensionMethod);
        }

        return result;
    }

    public bool IsRegisteredGlobalConstant(string name)
    {
        return AliasGlobalConstants.ContainsKey(name);
    }

    public bool IsRegisteredGlobalConstant(string name, object? value)
    {
        var result = false;
        if (AliasGlobalConstants.TryGetValue(name, out var constant))
        {
            // Equals is called on the supplied value, so value must be non-null whenever the name
            // is registered; a missing name gives false before that.
            result = value!.Equals(constant.Value);
        }

        return result;
    }

    public bool IsRegisteredGlobalVariable(string name)
    {
        return AliasGlobalVariables.ContainsKey(name);
    }

    public bool IsRegisteredGlobalVariable(string name, object? value)
    {
        var result = false;
        if (AliasGlobalVariables.TryGetValue(name, out var variable))
        {
            // Unlike constants, the stored variable entry itself is compared, not a Value property
            // of it.
            result = value!.Equals(variable);
        }

        return result;
    }

    public bool IsRegisteredLocalVariable(string name)
    {
        return AliasLocalVariables.ContainsKey(name);
    }

    public bool IsRegisteredLocalVariable(string name, object? value)
    {
        var result = false;
        if (AliasLocalVariables.TryGetValue(name, out var variable))
        {
            result = value!.Equals(variable);
        }

        return result;
    }

    /// <summary>
    /// GetMethods here also returns property accessors and public instance methods inherited from
    /// base types such as object, so those too must be in AliasMembers for a true result.
    /// </summary>
    public bool IsRegisteredMember(Type type)
    {
        var result = true;
        var members = new List<MemberInfo>();
        members.AddRange(type.GetConstructors(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public));
        members.AddRange(type.GetFields(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public));
        members.AddRange(type.GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public));
        members.AddRange(type.GetProperties(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public));

        foreach (var mi in members)
        {
            result = IsRegisteredMember(mi);
            if (!result) break;
        }

        return result;
    }

    public bool IsRegisteredMember(MemberInfo member)
    {
        var result = false;
        // Lookup is by member name, then by the exact MemberInfo, so the same name declared on
        // another type counts as a different member.
        if (AliasMembers.TryGetValue(member.Name, out var d))
        {
            result = d.ContainsKey(member);
        }

        return result;
    }

    public bool IsRegisteredNamespace(Assembly assembly, string name)
    {
        var result = true;
        // Unlike IsRegisteredUsingDirective, only this assembly's types are scanned; an unmatched
        // namespace gives true.
        var types = assembly.GetTypes().Where(x => x.Namespace == name).ToArray();

        for (var i = 0; i < types.Length; i++)
        {
            var type = types[i];
            result = IsRegisteredType(type);
            if (!result)
            {
                break;
            }
        }

        return result;
    }

    public bool IsRegisteredStaticField(Type type)
    {
        var result = true;
        var fields = type.GetFields(BindingFlags.Static | BindingFlags.Public);

        for (var i = 0; i < fields.Length; i++)
        {
            var fi = fields[i];
            result = IsRegisteredStaticField(fi);
            if (!result) break;
        }

        return result;
    }

    public bool IsRegisteredStaticField(FieldInfo field)
    {
        var result = false;
        // Static fields share the AliasStaticMembers table with static methods, keyed by name and
        // then by the member.
        if (AliasStaticMembers.TryGetValue(field.Name, out var d))
        {
            result = d.ContainsKey(field);
        }

        return result;
    }

    /// <summary>
    /// True only when static fields, methods and properties of the type are all registered; methods
    /// are checked only if fields pass, and properties only if methods pass.
    /// </summary>
    public bool IsRegisteredStaticMember(Type type)
    {
        var result = false;
        if (IsRegisteredStaticField(type))
        {
            return IsRegisteredStaticMethod(type)
                ? IsRegisteredStaticProperty(type)
                : false;
        }

        return result;
    }

    /// <summary>
    /// A member that is not a field, method or property, such as a constructor or event, gives
    /// false.
    /// </summary>
    public bool IsRegisteredStaticMember(MemberInfo member)
    {
        var result = false;
        var isField = member is FieldInfo;
        var isMethod = member is MethodInfo;
        var isProperty = member is PropertyInfo;

        if (isField)
        {
            result = IsRegisteredStaticField((FieldInfo)member);
        }
        else if (isMethod)
        {
            result = IsRegisteredStaticMethod((MethodInfo)member);
        }
        else if (isProperty)
        {
            result = IsRegisteredStaticProperty((PropertyInfo)member);
        }

        return result;
    }

    public bool IsRegisteredStaticMethod(Type type)
    {
        var result = true;
        // Public static methods include accessors of static properties and operator methods, so
        // each of them must be registered for a true result.
        var methods = type.GetMethods(BindingFlags.Static | BindingFlags.Public);

        for (var i = 0; i < methods.Length; i++)
        {
            var mi = methods[i];
            result = IsRegisteredStaticMethod(mi);
            if (!result) break;
        }

        return result;
    }

    public bool IsRegisteredStaticMethod(MethodInfo method)
    {
        var result = false;
        if (AliasStaticMembers.TryGetValue(method.Name, out var d))
        {
            result = d.ContainsKey(method);
        }

        return result;
    }
}
