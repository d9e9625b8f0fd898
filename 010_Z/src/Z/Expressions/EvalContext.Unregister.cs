using System.Collections.Concurrent;
using System.Reflection;
using System.Linq.Expressions;
using System.Collections.Generic;
using System.Linq;
using System;
using System.Runtime.CompilerServices;

#nullable disable
namespace Z.Expressions;

public partial class EvalContext
{
  /// <summary>Unregisters the static field described by types.</summary>
  /// <param name="types">A variable-length parameters list containing types.</param>
  /// <returns>An EvalContext.</returns>
  public EvalContext UnregisterStaticField(params Type[] types)
  {
    FieldInfo[] members = null;
    for (var i = 0; i < types.Length; i++)
    {
      // Only public static fields are collected; non-public fields registered by other means stay
      // registered.
      members = types[i].GetFields(BindingFlags.Static | BindingFlags.Public);
      foreach (var member in members)
        UnregisterStaticField(member);
    }

    return this;
  }

  /// <summary>Unregisters the static field described by fields.</summary>
  /// <param name="fields">A variable-length parameters list containing fields.</param>
  /// <returns>An EvalContext.</returns>
  public EvalContext UnregisterStaticField(params MemberInfo[] fields)
  {
    for (var i = 0; i < fields.Length; i++)
    {
      var field = fields[i];
      // Static members are grouped by simple name; a name with no group is skipped without error.
      if (AliasStaticMembers.TryGetValue(field.Name, out var methods))
        methods.TryRemove(field, out _);
    }

    ChangeRegistrationVersion();
    return this;
  }

  /// <summary>Unregisters the namespace described by assembly and name.</summary>
  /// <param name="assembly">The assembly.</param>
  /// <param name="name">The name.</param>
  /// <returns>An EvalContext.</returns>
  public EvalContext UnregisterNamespace(Assembly assembly, string name)
  {
    // GetTypes throws ReflectionTypeLoadException if any type in the assembly fails to load, and
    // no type is unregistered in that case.
    var types = assembly.GetTypes().Where(type => type.Namespace == name).ToArray();
    // An empty namespace or a name matching no type leaves the context unchanged.
    if (types.Length == 0)
      return this;

    // Generic type definitions are filtered out, so open generics declared in this namespace are
    // left registered.
    UnregisterType(types.Where(t => !t.IsGenericTypeDefinition).ToArray());
    return this;
  }

  /// <summary>Unregisters the local variable described by aliases.</summary>
  /// <param name="aliases">A variable-length parameters list containing aliases.</param>
  /// <returns>An EvalContext.</returns>
  public EvalContext UnregisterLocalVariable(params string[] aliases)
  {
    for (var i = 0; i < aliases.Length; i++)
    {
      var alias = aliases[i];
      // TryRemove ignores aliases that were never registered, so unknown or duplicate names are
      // harmless.
      AliasLocalVariables.TryRemove(alias, out _);
    }

    ChangeRegistrationVersion();
    return this;
  }

  /// <summary>Unregisters the alias described by aliases.</summary>
  /// <param name="aliases">A variable-length parameters list containing aliases.</param>
  /// <returns>An EvalContext.</returns>
  public EvalContext UnregisterAlias(params string[] aliases)
  {
    for (var i = 0; i < aliases.Length; i++)
    {
      var alias = aliases[i];
      // TryRemove ignores aliases that were never registered.
      AliasNames.TryRemove(alias, out _);
    }

    ChangeRegistrationVersion();
    return this;
  }

  /// <summary>Unregisters the all.</summary>
  /// <returns>An EvalContext.</returns>
  public EvalContext UnregisterAll()
  {
    // Every alias table is emptied, including AutoAddMissingTypeAssemblies, so a name still
    // present in this context is one registered after this call.
    AliasExtensionMethods.Clear();
    AliasGlobalConstants.Clear();
    AliasGlobalVariables.Clear();
    AliasKeywords.Clear();
    AliasDictionaryGlobalVariables.Clear();
    AliasStaticMembers.Clear();
    AutoAddMissingTypeAssemblies.Clear();
    AliasTypes.Clear();
    AliasNames.Clear();
    AliasLocalVariables.Clear();
    AliasMembers.Clear();

    ChangeRegistrationVersion();
    return this;
  }

  /// <summary>Unregisters the assembly described by assemblies.</summary>
  /// <param name="assemblies">A variable-length parameters list containing assemblies.</param>
  /// <returns>An EvalContext.</returns>
  public EvalContext UnregisterAssembly(params Assembly[] assemblies)
  {
    for (var i = 0; i < assemblies.Length; i++)
    {
      var assembly = assemblies[i];
      // Every type in the assembly is passed on, including generic type definitions, unlike
      // UnregisterNamespace.
      var types = assembly.GetTypes();
      UnregisterType(types.ToArray());
    }

    return this;
  }

  /// <summary>Unregisters the extension method described by types.</summary>
  /// <param name="types">A variable-length parameters list containing types.</param>
  /// <returns>An EvalContext.</returns>
  public EvalContext UnregisterExtensionMethod(params Type[] types)
  {
    for (var i = 0; i < types.Length; i++)
    {
      // NonPublic is included here, so internal extension classes are scanned, unlike the
      // Public-only scans elsewhere.
      var methods = types[i]
        .GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
        .Where(x => x.IsDefined(typeof(ExtensionAttribute), true)).ToArray();
      UnregisterExtensionMethod(methods);
    }

    return this;
  }

  /// <summary>Unregisters the extension method described by extensionMethods.</summary>
  /// <param name="extensionMethods">A variable-length parameters list containing extension methods.</param>
  /// <returns>An EvalContext.</returns>
  public EvalContext UnregisterExtensionMethod(params MethodInfo[] extensionMethods)
  {
    for (var i = 0; i < extensionMethods.Length; i++)
    {
      var method = extensionMethods[i];

      // An extension method may also be registered as an ordinary member, so it is removed from
      // both tables.
      UnregisterMember(method);

      if (AliasExtensionMethods.TryGetValue(method.Name, out var methods))
        methods.TryRemove(method, out _);
    }

    return this;
  }

  /// <summary>Unregisters the extension method described by extensionMethods.</summary>
  /// <param name="extensionMethods">A variable-length parameters list containing extension methods.</param>
  /// <returns>An EvalContext.</returns>
  public EvalContext UnregisterExtensionMethod(params string[] extensionMethods)
  {
    for (var i = 0; i < extensionMethods.Length; i++)
    {
      var methodName = extensionMethods[i];

      if (AliasExtensionMethods.TryGetValue(methodName, out var methods))
      {
        // Enumerating a ConcurrentDictionary while removing from it does not throw, so every
        // method registered under this name is removed in one pass.
        foreach (var key in methods.Keys)
        {
          // Removing the member first keeps AliasMembers consistent with the extension method list
          // for the same method.
          UnregisterMember(key);
          methods.TryRemove(key, out _);
        }
      }
    }

    return this;
  }

  /// <summary>Unregisters the global constant described by aliases.</summary>
  /// <param name="aliases">A variable-length parameters list containing aliases.</param>
  /// <returns>An EvalContext.</returns>
  public EvalContext UnregisterGlobalConstant(params string[] aliases)
  {
    for (var i = 0; i < aliases.Length; i++)
    {
      var alias = aliases[i];
      // Unknown aliases are ignored.
      AliasGlobalConstants.TryRemove(alias, out _);
    }

    ChangeRegistrationVersion();
    return this;
  }

  /// <summary>Unregisters the global variable described by aliases.</summary>
  /// <param name="aliases">A variable-length parameters list containing aliases.</param>
  /// <returns>An EvalContext.</returns>
  public EvalContext UnregisterGlobalVariable(params string[] aliases)
  {
    for (var i = 0; i < aliases.Length; i++)
    {
      var alias = aliases[i];
      // Only single variables are removed here; variables supplied through a dictionary are kept
      // in AliasDictionaryGlobalVariables and need the dictionary overload.
      AliasGlobalVariables.TryRemove(alias, out _);
    }

    ChangeRegistrationVersion();
    return this;
  }

  /// <summary>Unregisters the global variable described by dictionary.</summary>
  /// <param name="dictionary">The dictionary.</param>
  /// <returns>An EvalContext.</returns>
  public EvalContext UnregisterGlobalVariable(Dictionary<string, object> dictionary)
  {
    // Matching is by reference, so an equal but distinct dictionary never matches.
    var results = AliasDictionaryGlobalVariables
      .Where(x => ReferenceEquals(x.Value, dictionary)).ToList();
    // Nothing is removed unless exactly one entry holds this dictionary instance; zero matches or
    // the same instance under several keys leaves every entry in place.
    if (results.Count == 1)
    {
      var item = results.First();
      AliasDictionaryGlobalVariables.TryRemove(item.Key, out _);
    }

    ChangeRegistrationVersion();
    return this;
  }

  /// <summary>Unregisters the member described by types.</summary>
  /// <param name="types">A variable-length parameters list containing types.</param>
  /// <returns>An EvalContext.</returns>
  public EvalContext UnregisterMember(params Type[] types)
  {
    for (var i = 0; i < types.Length; i++)
    {
      var type = types[i];
      // Only public constructors, fields, methods and properties are removed; events and nested
      // types stay registered.
      var contructors = type.GetConstructors(BindingFlags.Static | BindingFlags.Instance | BindingFlags.Public);
      var fields = type.GetFields(BindingFlags.Static | BindingFlags.Instance | BindingFlags.Public);
      var methods = type.GetMethods(BindingFlags.Static | BindingFlags.Instance | BindingFlags.Public);
      var properties = type.GetProperties(BindingFlags.Static | BindingFlags.Instance | BindingFlags.Public);

      foreach (var contructor in contructors)
        UnregisterMember(contructor);
      foreach (var field in fields)
        UnregisterMember(field);
      foreach (var method in methods)
        UnregisterMember(method);
      foreach (var property in properties)
        UnregisterMember(property);
    }

    return this;
  }

  /// <summary>Unregisters the member described by members.</summary>
  /// <param name="members">A variable-length parameters list containing members.</param>
  /// <returns>An EvalContext.</returns>
  public EvalContext UnregisterMember(params MemberInfo[] members)
  {
    for (var i = 0; i < members.Length; i++)
    {
      var method = members[i];
      if (method.DeclaringType != null)
        if (AliasTypes.ContainsKey(method.DeclaringType.FullName))
        {
          // Unregistering the declaring type drops its full-name alias, which in safe mode opens
          // every member; its members, extension methods and short name (where it differs from
          // the full name) are registered again, and the member itself is removed from
          // AliasMembers just below.
          UnregisterType(method.DeclaringType);
          RegisterMember(method.DeclaringType);
          RegisterExtensionMethod(method.DeclaringType);
          if (method.DeclaringType.Name != method.DeclaringType.FullName)
            AliasTypes.TryAdd(method.DeclaringType.Name, method.DeclaringType);
        }

      // Members are grouped by simple name, so only the entry keyed by this exact MemberInfo is
      // removed and overloads that share the name stay registered.
      if (AliasMembers.TryGetValue(method.Name, out var methods))
        methods.TryRemove(method, out _);
    }

    ChangeRegistrationVersion();
    return this;
  }

  /// <summary>Unregisters the static member described by types.</summary>
  /// <param name="types">A variable-length parameters list containing types.</param>
  /// <returns>An EvalContext.</returns>
  public EvalContext UnregisterStaticMember(params Type[] types)
  {
    // Fields, methods and properties are each removed through their own per-type method.
    UnregisterStaticField(types);
    UnregisterStaticMethod(types);
    UnregisterStaticProperty(types);
    return this;
  }
}
