using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using Z.Expressions.CodeAnalysis.CSharp;

namespace Z.Expressions;

public partial class EvalContext : IDisposable
{
    /// <summary>Register a variable with the specified object to the global context that can be used everywhere in your evaluation expression.</summary>
    /// <returns>The current EvalContext instance.</returns>
    /// <examples>
    /// Here's a simple example that register value as alias:
    /// <code>
    /// var context = new EvalContext();
    /// context.RegisterGlobalVariable("gender","Male");
    /// context.RegisterGlobalVariable("higher", (n, m) => n > m? n : m);
    /// var result = context.PrepareExpression("higher(2, 7) == 7 && gender == \"Male\"").Execute{numeric type(bool)}();
    /// </code>
    /// </examples>
    public EvalContext RegisterGlobalVariable(string name, object value, bool includeMembers = false)
    {
        // A repeated name throws and leaves everything unchanged, because the member aliases below
        // are only added after this add succeeds.
        if (!AliasGlobalVariables.TryAdd(name, value))
        {
            throw new Exception($"The alias: '{name}' is already registered.");
        }
        ChangeRegistrationVersion();

        // With includeMembers, a null value throws at GetType, but only after the alias itself has
        // already been stored.
        if (includeMembers)
        {
            var type = value.GetType();
            // Indexers are skipped because Expression.Property with no arguments cannot represent
            // a property that takes an index.
            var properties = type.GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.FlattenHierarchy).Where(p => p.GetIndexParameters().Length == 0).ToArray();
            var fields = type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.FlattenHierarchy);
            var methods = type.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.FlattenHierarchy);

            // Each member alias is built on the same constant, so it reads the live state of this
            // one instance each time it runs.
            var cValue = Expression.Constant(value);
            for (int i = 0; i < properties.Length; i++)
            {
                var property = properties[i];
                // The first registration of a member name is kept. A later object with the same
                // member name is skipped silently and does not throw.
                if (AliasGlobalExpressionVariables.ContainsKey(property.Name))
                {
                    continue;
                }
                AliasGlobalExpressionVariables.TryAdd(property.Name, Expression.Property(cValue, property));
            }
            foreach (var field in fields)
            {
                if (AliasGlobalExpressionVariables.ContainsKey(field.Name))
                {
                    continue;
                }
                AliasGlobalExpressionVariables.TryAdd(field.Name, Expression.Field(cValue, field));
            }
            // Methods are grouped by name so that all overloads go in under a single alias, and
            // the call can pick an overload later. For example, two ToString overloads become one
            // entry with a list of two.
            foreach (var methodGroup in methods.GroupBy(m => m.Name))
            {
                var overloads = methodGroup.ToList();
                // This skips the whole overload group if the name was already taken, even by a
                // different type.
                if (AliasGlobalMethodVariables.ContainsKey(overloads[0].Name))
                {
                    continue;
                }
                AliasGlobalMethodVariables.TryAdd(overloads[0].Name, new Tuple<List<MethodInfo>, Expression>(overloads, cValue));
            }
        }
        return this;
    }

    /// <summary>Register a dictionary in the global context in order to use it directly in a script or expression.</summary>
    /// <returns>The current EvalContext instance.
    /// <code>
    /// var dictionary = new Dictionary{string(string, object)}
    /// {
    ///   {"Name", "Jon"},
    ///   {"Age", 30},
    ///   {"Increment", (Func(int,int))((n) => n + 1)},
    ///   {"IsAdult", (Func(int, bool))((age) => age > 17)},
    ///   {"Add", (Func(int,int,int))((n, m) => n + m)},
    /// };
    /// var result = new EvalContext().RegisterGlobalVariable(dictionary).ScriptEvaluate{string(string)}(@"
    /// if(IsAdult(Age))
    ///   return Name + "" has "" + Age + "" years old and will be ."" + Increment(Age) + "" next birthday."";
    /// else
    ///   return ""We can joke because "" + Name + "" will be an adult in the next "" + (18 - Age) + "" years."";
    /// ");
    /// </code>
    /// </returns>
    public EvalContext RegisterGlobalVariable(Dictionary<string, object> dictionary)
    {
        // This compares by reference, so an equal but separate dictionary can still be added. The
        // scan is linear in the number of registered dictionaries.
        if (AliasDictionaryGlobalVariables.Any(p => p.Value == dictionary))
        {
            throw new Exception("Oops! The dictionary has already been added to the global variable list.");
        }

        // A new Guid key means two dictionaries never collide on their key, even if their own keys
        // overlap.
        AliasDictionaryGlobalVariables.TryAdd(Guid.NewGuid(), dictionary);
        ChangeRegistrationVersion();
        return this;
    }

    /// <summary>Define the specified member to be able to resolve its use as a member expression.</summary>
    /// <returns>The current EvalContext instance.</returns>
    /// <remarks>If you need faster executions, you can register all require members before your execution.</remarks>
    public EvalContext RegisterMember(params Type[] types)
    {
        foreach (var type in types)
        {
            // Public instance and static members are all registered under their plain member name,
            // so overloads and same-named members from different types share one entry.
            RegisterMember(type.GetConstructors(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public));
            RegisterMember(type.GetFields(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public));
            RegisterMember(type.GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public));
            RegisterMember(type.GetProperties(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public));
        }
        return this;
    }

    /// <summary>Define the specified member to be able to resolve its use as a member expression.</summary>
    /// <returns>The current EvalContext instance.</returns>
    /// <remarks>If you need faster executions, you can register all require members before your execution.</remarks>
    public EvalContext RegisterMember(params MemberInfo[] members)
    {
        foreach (var member in members)
        {
            // A new name creates its set with the member marked 1. Later members added to an
            // existing set are marked 0, and a member that is already present is left as it is.
            AliasMembers.AddOrUpdate(member.Name, _ => new ConcurrentDictionary<MemberInfo, byte>(new[] { new KeyValuePair<MemberInfo, byte>(member, 1) }), (_, d) =>
            {
                if (d.ContainsKey(member)) { return d; }
                d.TryAdd(member, 0);
                return d;
            });
        }
        ChangeRegistrationVersion();
        return this;
    }

    /// <summary>Define the specified static member to be able to resolve its use as a member expression.</summary>
    /// <returns>The current EvalContext instance.</returns>
    /// <remarks>If you need faster executions, you can register all require members before your execution.</remarks>
    public EvalContext RegisterStaticMember(params Type[] types)
    {
        // The fields, then the methods, then the properties of each type are registered, through
        // separate per-kind registrations.
        RegisterStaticField(types);
        RegisterStaticMethod(types);
        RegisterStaticProperty(types);
        return this;
    }

    /// <summary>Define the specified static member to be able to resolve its use as a member expression.</summary>
    /// <returns>The current EvalContext instance.</returns>
    /// <remarks>If you need faster executions, you can register all require members before your execution.</remarks>
    public EvalContext RegisterStaticMember(params MemberInfo[] members)
    {
        // OfType drops every member that is not a field, method or property, such as constructors,
        // events or nested types, without raising an error.
        var fields = members.OfType<FieldInfo>();
        var methods = members.OfType<MethodInfo>();
        var properties = members.OfType<PropertyInfo>();

        RegisterStaticField(fields.ToArray());
        RegisterStaticMethod(methods.ToArray());
        RegisterStaticProperty(properties.ToArray());
        return this;
    }

    /// <summary>Define the specified type for using its constructors, static fields, static methods, static properties, extension methods, and nested types.</summary>
    /// <returns>The current EvalContext instance.</returns>
    public EvalContext RegisterType(params Type[] types)
    {
        foreach (var type in types)
        {
            // Each type is stored under both its short name and its full name, and later
            // registrations replace earlier ones. Two types with the same short name therefore
            // leave only the last one reachable by that short name.
            AliasTypes.AddOrUpdate(type.Name, type, (_, _) => type);
            // FullName is asserted non-null. Generic parameter types and some constructed generic
            // types can have a null FullName.
            AliasTypes.AddOrUpdate(type.FullName!, type, (_, _) => type);
        }

        // Extension methods are registered from the same types after the aliases are stored.
        RegisterExtensionMethod(types);
        ChangeRegistrationVersion();
        return this;
    }

    /// <summary>Tokenize a C# code using the Eval engine.</summary>
    /// <param name="code">The code to tokenize.</param>
    /// <returns>A token list.</returns>
    public List<TokenInfo> Tokenize(string code)
    {
        // The tokenizer options mirror this context's flags, so tokens match how this context
        // would parse the code.
        return SyntaxParser.Tokenize(new SyntaxParserOptions
        {
            ForceCharAsString = ForceCharAsString, UseEqualsAssignmentAsEqualsOperator = UseEqualsAssignmentAsEqualsOperator
        }, code, false);
    }

    /// <summary>Unregister all using directives with specified name that return provided namespace, type.</summary>
    /// <returns>The current EvalContext instance.</returns>
    public EvalContext UnregisterUsingDirective(string name)
    {
        // This scans the types of every assembly currently loaded. It matches the namespace
        // exactly, so nested namespaces are not included.
        var types = AssemblyTypeCollector.CollectTypes(AppDomain.CurrentDomain.GetAssemblies())
            .Where(t => t.Namespace == name).ToList();

        // If no loaded type is in the namespace, the call does nothing.
        if (types.Count > 0)
        {
            UnregisterType(types.ToArray());
        }
        return this;
    }

    /// <summary>Remove the specified keyword in the context cache.</summary>
    /// <returns>The current EvalContext instance.</returns>
    public EvalContext UnregisterKeyword(string keyword)
    {
        // Removing a keyword that is not registered does nothing.
        AliasKeywords.TryRemove(keyword, out _);
        ChangeRegistrationVersion();
        return this;
    }

    /// <summary>Stop auto-add type using assemblies in context cache.</summary>
    /// <returns>The current EvalContext instance.</returns>
    public EvalContext UnregisterAutoAddMissingTypeAssembly(params Assembly[] assemblies)
    {
        for (var i = 0; i < assemblies.Length; i++)
        {
            var assembly = assemblies[i];
            AutoAddMissingTypeAssemblies.TryRemove(assembly, out _);
        }
        return this;
    }

    /// <summary>Remove the specified method and all its information in the context cache.</summary>
    /// <returns>The current EvalContext instance.</returns>
    public EvalContext UnregisterStaticMethod(params Type[] types)
    {
        for (int i = 0; i < types.Length; i++)
        {
            var type = types[i];
            var methods = type.GetMethods(BindingFlags.Static | BindingFlags.Public);
            UnregisterStaticMethod(methods);
        }
        return this;
    }

    /// <summary>Remove the specified method and all its information in the context cache.</summary>
    /// <returns>The current EvalContext instance.</returns>
    public EvalContext UnregisterStaticMethod(params MemberInfo[] methods)
    {
        for (int i = 0; i < methods.Length; i++)
        {
            var method = methods[i];
            // This removes only that exact MemberInfo. Other overloads under the same name stay,
            // and the name entry itself is kept even when its set becomes empty.
            if (AliasStaticMembers.TryGetValue(method.Name, out var members))
            {
                members.TryRemove(method, out _);
            }
        }
        ChangeRegistrationVersion();
        return this;
    }

    /// <summary>Remove the specified method and all its information in the context cache.</summary>
    /// <returns>The current EvalContext instance.</returns>
    public EvalContext UnregisterStaticMethod(params string[] extensionMethods)
    {
        for (int i = 0; i < extensionMethods.Length; i++)
        {
            var extensionMethod = extensionMethods[i];
            if (AliasStaticMembers.TryGetValue(extensionMethod, out var members))
            {
                // Every member under the name is removed, whatever type declared it, but the
                // now-empty entry for the name remains.
                foreach (var memberInfo in members.Keys)
                {
                    members.TryRemove(memberInfo, out _);
                }
            }
        }
        ChangeRegistrationVersion();
        return this;
    }

    /// <summary>Remove the specified property and all its information in the context cache.</summary>
    /// <returns>The current EvalContext instance.</returns>
    public EvalContext UnregisterStaticProperty(params Type[] types)
    {
        for (var i = 0; i < types.Length; i++)
        {
            var type = types[i];
            var properties = type.GetProperties(BindingFlags.Static | BindingFlags.Public);
            UnregisterStaticProperty(properties);
        }
        return this;
    }

    /// <summary>Remove the specified method and all its information in the context cache.</summary>
    /// <returns>The current EvalContext instance.</returns>
    public EvalContext UnregisterStaticProperty(params MemberInfo[] properties)
    {
        for (var i = 0; i < properties.Length; i++)
        {
            var property = properties[i];
            // This matches by name, then removes the exact member. Members that were never
            // registered are ignored.
            if (AliasStaticMembers.TryGetValue(property.Name!, out var members))
            {
                members.TryRemove(property, out _);
            }
        }
        ChangeRegistrationVersion();
        return this;
    }
}
