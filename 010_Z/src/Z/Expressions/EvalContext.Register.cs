using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.CompilerServices;
using Microsoft.Extensions.Caching.Memory;
using Z.Expressions.CodeAnalysis.CSharp;
using Z.Expressions.CodeCompiler.CSharp.OverloadResolution;
using Exception = System.Exception;

namespace Z.Expressions;

/// <summary>
/// Represents a context containing aliases and extended methods for the evaluation.
/// </summary>
public partial class EvalContext : IDisposable
{
    /// <summary>
    /// Determines whether [is registered type] [the specified type].
    /// </summary>
    /// <param name="type">The type.</param>
    /// <returns><c>true</c> if [is registered type] [the specified type]; otherwise, <c>false</c>.</returns>
    public bool IsRegisteredStaticProperty(Type type)
    {
        // This is true only when every public static property of the type is registered. It stops
        // at the first one that is not. A type with no public static properties returns true.
        var properties = type.GetProperties(BindingFlags.Static | BindingFlags.Public);
        var has = true;
        for (var i = 0; i < properties.Length; i++)
        {
            var property = properties[i];
            has = IsRegisteredStaticProperty(property);
            if (!has)
                break;
        }

        return has;
    }

    /// <summary>
    /// Determines whether [is registered type] [the specified property].
    /// </summary>
    /// <param name="property">The property.</param>
    /// <returns><c>true</c> if [is registered type] [the specified property]; otherwise, <c>false</c>.</returns>
    public bool IsRegisteredStaticProperty(PropertyInfo property)
    {
        var has = false;
        // Static members are grouped by simple name, so a property is registered only if its own
        // PropertyInfo is in the set for that name. A method or field with the same name does not
        // count.
        if (AliasStaticMembers.TryGetValue(property.Name, out var members))
            has = members.ContainsKey(property);
        return has;
    }

    /// <summary>
    /// Determines whether [is registered type] [the specified name].
    /// </summary>
    /// <param name="name">The name.</param>
    /// <returns><c>true</c> if [is registered type] [the specified name]; otherwise, <c>false</c>.</returns>
    public bool IsRegisteredType(string name)
    {
        return AliasTypes.ContainsKey(name);
    }

    /// <summary>
    /// Determines whether [is registered type] [the specified type].
    /// </summary>
    /// <param name="type">The type.</param>
    /// <returns><c>true</c> if [is registered type] [the specified type]; otherwise, <c>false</c>.</returns>
    public bool IsRegisteredType(Type type)
    {
        var has = false;

        // A match under the short name only counts when it maps to this exact type. The full name
        // is checked only when no entry exists under the short name, so a different type
        // registered under the same short name makes this return false even if the full name maps
        // to this type.
        if (AliasTypes.TryGetValue(type.Name, out var registeredType))
            has = registeredType == type;
        else if (AliasTypes.TryGetValue(type.FullName, out registeredType)) has = registeredType == type;

        return has;
    }

    /// <summary>
    /// Registers a using directive with the specified name.
    /// </summary>
    /// <param name="name">The name.</param>
    /// <returns>EvalContext.</returns>
    public EvalContext RegisterUsingDirective(string name)
    {
        // Every assembly loaded in the current domain is scanned, so types from assemblies loaded
        // after this call are not picked up.
        var types = AssemblyTypeCollector.CollectTypes(AppDomain.CurrentDomain.GetAssemblies())
            .Where(type => type.Namespace == name)
            .ToList();

        if (types.Count > 0)
        {
            // Two types with the same full name in this namespace, loaded from different
            // assemblies, would register ambiguously, so this throws and registers nothing. The
            // message lists at most five of the duplicated names.
            if (types.Select(type => type.FullName).Distinct().Count() != types.Count)
                throw new Exception(
                    $"Oops! the following types has been found in multiple assemblies: {string.Join(",", types.Select(x => x.FullName).GroupBy(x => x).Where(x => x.Count() > 1).Select(x => x.Key).Take(5).ToList())}");
            RegisterType(types.ToArray());
        }

        return this;
    }

    /// <summary>
    /// Registers a keyword with the specified extension method name.
    /// </summary>
    /// <param name="keyword">The keyword.</param>
    /// <param name="extensionMethodName">Name of the extension method.</param>
    /// <returns>EvalContext.</returns>
    public EvalContext RegisterKeyword(string keyword, string extensionMethodName)
    {
        // A later registration of the same keyword replaces the earlier method name rather than
        // throwing.
        AliasKeywords.AddOrUpdate(keyword, x => extensionMethodName, (x, y) => extensionMethodName);
        ChangeRegistrationVersion();
        return this;
    }

    /// <summary>
    /// Registers an automatic add missing type assembly.
    /// </summary>
    /// <param name="assemblies">The assemblies.</param>
    /// <returns>EvalContext.</returns>
    public EvalContext RegisterAutoAddMissingTypeAssembly(params Assembly[] assemblies)
    {
        for (var i = 0; i < assemblies.Length; i++)
        {
            var assembly = assemblies[i];
            // The assembly is both key and value, so the dictionary acts as a set. Adding an
            // assembly twice is ignored.
            AutoAddMissingTypeAssemblies.TryAdd(assembly, assembly);
        }

        return this;
    }

    internal EvalContext RegisterEntityFrameworkAssembly(IQueryable query)
    {
        // The provider is chosen only by the query type's namespace prefix. Any other query type
        // throws rather than being ignored.
        if (query.GetType().FullName != null && query.GetType().FullName.StartsWith("System.Data.Entity"))
            EntityFrameworkRegistrar.RegisterEf6Provider(query, this);
        else
            throw new Exception("Oops! We cannot retrieve the EF assembly from the current query.");

        return this;
    }

    internal EvalContext RegisterEntityFrameworkCoreAssembly(IQueryable query)
    {
        // This is the same prefix test as for EF, but for EF Core types. A query type whose full
        // name is null also throws.
        if (query.GetType().FullName != null && query.GetType().FullName.StartsWith("Microsoft.EntityFrameworkCore"))
            EntityFrameworkRegistrar.RegisterEfCoreProvider(query, this);
        else
            throw new Exception("Oops! We cannot retrieve the EF Core assembly from the current query.");

        return this;
    }

    /// <summary>
    /// Registers a static method from the specified type.
    /// </summary>
    /// <param name="types">The types.</param>
    /// <returns>EvalContext.</returns>
    public EvalContext RegisterStaticMethod(params Type[] types)
    {
        for (var i = 0; i < types.Length; i++)
        {
            var methods = types[i].GetMethods(BindingFlags.Static | BindingFlags.Public);
            RegisterStaticMethod(methods);
        }

        return this;
    }

    /// <summary>
    /// Registers an static method with the specified method.
    /// </summary>
    /// <param name="methods">The methods.</param>
    /// <returns>EvalContext.</returns>
    public EvalContext RegisterStaticMethod(params MethodInfo[] methods)
    {
        for (var i = 0; i < methods.Length; i++)
        {
            var method = methods[i];
            // Each name maps to a set of members, so overloads and same-named members from
            // different types live side by side under one key. Registering the same method again
            // is a no-op, because TryAdd keeps the first entry and the byte value is unused.
            AliasStaticMembers.AddOrUpdate(method.Name, _ =>
            {
                var dictionary = new ConcurrentDictionary<MemberInfo, byte>();
                dictionary.TryAdd(method, 0);
                return dictionary;
            }, (_, d) =>
            {
                d.TryAdd(method, 0);
                return d;
            });
        }

        ChangeRegistrationVersion();
        return this;
    }

    /// <summary>
    /// Registers a static propery from the specified type.
    /// </summary>
    /// <param name="types">The types.</param>
    /// <returns>EvalContext.</returns>
    public EvalContext RegisterStaticProperty(params Type[] types)
    {
        for (var i = 0; i < types.Length; i++)
        {
            var properties = types[i].GetProperties(BindingFlags.Static | BindingFlags.Public);
            RegisterStaticProperty(properties);
        }

        return this;
    }

    /// <summary>
    /// Registers an static method with the specified property.
    /// </summary>
    /// <param name="properties">The properties.</param>
    /// <returns>EvalContext.</returns>
    public EvalContext RegisterStaticProperty(params PropertyInfo[] properties)
    {
        for (var i = 0; i < properties.Length; i++)
        {
            var property = properties[i];
            // This shares the name-keyed set with static methods and fields. A property and a
            // method with the same name end up in one set.
            AliasStaticMembers.AddOrUpdate(property.Name, _ =>
            {
                var dictionary = new ConcurrentDictionary<MemberInfo, byte>();
                dictionary.TryAdd(property, 0);
                return dictionary;
            }, (_, d) =>
            {
                d.TryAdd(property, 0);
                return d;
            });
        }

        ChangeRegistrationVersion();
        return this;
    }


    /// <summary>
    /// Registers a static field from the specified type.
    /// </summary>
    /// <param name="types">The types.</param>
    /// <returns>EvalContext.</returns>
    public EvalContext RegisterStaticField(params Type[] types)
    {
        for (var i = 0; i < types.Length; i++)
        {
            var fields = types[i].GetFields(BindingFlags.Static | BindingFlags.Public);
            RegisterStaticField(fields);
        }

        return this;
    }

    /// <summary>
    /// Registers an static method with the specified field.
    /// </summary>
    /// <param name="fields">The fields.</param>
    /// <returns>EvalContext.</returns>
    public EvalContext RegisterStaticField(params FieldInfo[] fields)
    {
        for (var i = 0; i < fields.Length; i++)
        {
            var field = fields[i];
            // This goes into the same name-keyed set as static methods and properties.
            AliasStaticMembers.AddOrUpdate(field.Name, _ =>
            {
                var dictionary = new ConcurrentDictionary<MemberInfo, byte>();
                dictionary.TryAdd(field, 0);
                return dictionary;
            }, (_, d) =>
            {
                d.TryAdd(field, 0);
                return d;
            });
        }

        ChangeRegistrationVersion();
        return this;
    }

    /// <summary>
    /// Registers a namespace from the specified assembly.
    /// </summary>
    /// <param name="assembly">The assembly.</param>
    /// <param name="name">The name.</param>
    /// <returns>EvalContext.</returns>
    public EvalContext RegisterNamespace(Assembly assembly, string name)
    {
        // This matches the namespace exactly, so types in nested namespaces are not included. An
        // empty result registers nothing.
        var types = assembly.GetTypes().Where(t => t.Namespace == name).ToArray();
        if (types.Length != 0)
            RegisterType(types);
        return this;
    }

    /// <summary>
    /// Registers a local variable.
    /// </summary>
    /// <param name="name">The name.</param>
    /// <param name="value">The value.</param>
    /// <returns>EvalContext.</returns>
    /// <exception cref="Exception">The alias: '{name}' is already registered.</exception>
    public EvalContext RegisterLocalVariable(string name, object value)
    {
        // Local variables never overwrite an existing name. A duplicate throws, and the first
        // value is kept.
        if (!AliasLocalVariables.TryAdd(name, value))
            throw new Exception($"The alias: '{name}' is already registered.");

        ChangeRegistrationVersion();
        return this;
    }

    /// <summary>
    /// Registers an alias with the specified name.
    /// </summary>
    /// <param name="alias">The alias.</param>
    /// <param name="name">The name.</param>
    /// <returns>EvalContext.</returns>
    /// <exception cref="Exception">The alias: '{alias}' is already registered.</exception>
    public EvalContext RegisterAlias(string alias, string name)
    {
        // Aliases are add-only. Registering the same alias a second time throws even if it maps to
        // the same name.
        if (!AliasNames.TryAdd(alias, name))
            throw new Exception($"The alias: '{alias}' is already registered.");

        ChangeRegistrationVersion();
        return this;
    }

    /// <summary>
    /// Registers an assembly.
    /// </summary>
    /// <param name="assemblies">The assemblies.</param>
    /// <returns>EvalContext.</returns>
    public EvalContext RegisterAssembly(params Assembly[] assemblies)
    {
        for (var i = 0; i < assemblies.Length; i++)
        {
            var assembly = assemblies[i];
            // Only top-level public types pass IsPublic. Nested public types are excluded.
            var types = assembly.GetTypes().Where(t => t.IsPublic).ToArray();
            RegisterType(types);
        }

        return this;
    }

    /// <summary>
    /// Registers the domain assemblies.
    /// </summary>
    /// <returns>EvalContext.</returns>
    public EvalContext RegisterDomainAssemblies()
    {
        var assemblies = AppDomain.CurrentDomain.GetAssemblies();

        var types = AssemblyTypeCollector.CollectTypes(assemblies)
            .Where(type => type.IsPublic)
            .ToArray();
        RegisterType(types);

        return this;
    }

    /// <summary>
    /// Registers an extension method from the specified types.
    /// </summary>
    /// <param name="types">The types.</param>
    /// <returns>EvalContext.</returns>
    public EvalContext RegisterExtensionMethod(params Type[] types)
    {
        for (var i = 0; i < types.Length; i++)
        {
            // NonPublic is included, so internal or private extension methods are registered too.
            // Only methods marked with ExtensionAttribute are taken.
            var methods = types[i].GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
                .Where(m => m.IsDefined(typeof(ExtensionAttribute), false)).ToArray()
                ;
            RegisterExtensionMethod(methods);
        }

        return this;
    }

    /// <summary>
    /// Registers an extension method with the specified method.
    /// </summary>
    /// <param name="extensionMethods">The extension methods.</param>
    /// <returns>EvalContext.</returns>
    public EvalContext RegisterExtensionMethod(params MethodInfo[] extensionMethods)
    {
        for (var i = 0; i < extensionMethods.Length; i++)
        {
            var method = extensionMethods[i];
            // This keeps a name-keyed set just like static members. Adding the same MethodInfo
            // twice leaves a single entry.
            AliasExtensionMethods.AddOrUpdate(method.Name, _ =>
            {
                var dictionary = new ConcurrentDictionary<MethodInfo, byte>();
                dictionary.TryAdd(method, 0);
                return dictionary;
            }, (_, d) =>
            {
                d.TryAdd(method, 0);
                return d;
            });
            // The method is also registered as a member so it can be resolved by name apart from
            // the extension-method lookup.
            RegisterMember(method);
        }

        return this;
    }

    /// <summary>
    /// Registers a global constant.
    /// </summary>
    /// <param name="name">The name.</param>
    /// <param name="value">The value.</param>
    /// <returns>EvalContext.</returns>
    /// <exception cref="Exception">The alias: '{name}' is already registered.</exception>
    public EvalContext RegisterGlobalConstant(string name, object value)
    {
        // The value is wrapped as a constant expression when it is registered, so later changes to
        // a reference type's contents are seen, but reassigning the variable is not. A duplicate
        // name throws.
        if (!AliasGlobalConstants.TryAdd(name, Expression.Constant(value)))
            throw new Exception($"The alias: '{name}' is already registered.");

        ChangeRegistrationVersion();
        return this;
    }
}
