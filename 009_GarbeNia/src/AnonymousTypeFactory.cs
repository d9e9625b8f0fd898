/*
 * Generates runtime classes whose public fields match an ordered list of name and type pairs, then
 * either creates and fills an instance or builds an expression that constructs one. Both public
 * builders turn their input into that pair list and call GetAnonymousType, which returns a cached
 * type or emits a new one into a single in-memory dynamic module. The cache and module are shared
 * static state set up by the static constructor, and access to the cache is serialized by locking
 * on it.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.Entity;
using System.Data.Entity.Infrastructure;
using System.Data.SqlClient;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

using System.Text;
using System.Reflection.Emit;
using GarbeNia;

#pragma warning disable 1591
// Creates new types based on various expressions
// (such as when a query projects into an anonymous type,
//  it is translated into an expression representing 
//  the construction of a new, anonymous type).
internal static class AnonymousTypeFactory
{
    /// <summary>
    /// The same name is used for the dynamic module and as the prefix of every generated type name.
    /// </summary>
    private static readonly AssemblyName _assemblyName = new AssemblyName()
    {
        Name = "<>f__AnonymousType"
    };

    private static readonly ModuleBuilder _moduleBuilder;
    /// <summary>
    /// Maps a projection key to the generated type's name and the type itself; entries are never
    /// removed.
    /// </summary>
    private static readonly Dictionary<string, Tuple<string, Type>> _cache;

    public static object CreateAnonymousObject(List<Tuple<string, object>> properties)
    {
        if (properties == null || properties.Count == 0)
        {
            // A null or empty list is rejected, so every generated type has at least one field.
            throw new Exception(ExceptionMessage.GeneralException);
        }

        var propertyList = new List<Tuple<string, Type>>();
        foreach (var tuple in properties)
        {
            // The field type is the runtime type of the value rather than a declared type, and a
            // null value throws here.
            propertyList.Add(new Tuple<string, Type>(tuple.Item1, tuple.Item2.GetType()));
        }

        Type type = GetAnonymousType(propertyList);

        // No constructor is defined on the TypeBuilder, so the emitted type gets a default
        // parameterless constructor.
        object result = type.GetConstructor(Type.EmptyTypes).Invoke(new object[0]);

        foreach (var tuple in properties)
        {
            type.GetField(tuple.Item1).SetValue(result, tuple.Item2);
        }

        return result;
    }

    public static Expression CreateMemberInitExpression(List<Tuple<string, Expression>> expressions)
    {
        if (expressions == null || expressions.Count == 0)
        {
            throw new Exception(ExceptionMessage.GeneralException);
        }

        var propertyList = new List<Tuple<string, Type>>();
        var bindings = new List<MemberAssignment>();

        foreach (var tuple in expressions)
        {
            propertyList.Add(new Tuple<string, Type>(tuple.Item1, tuple.Item2.Type));
        }

        var type = GetAnonymousType(propertyList);
        var ctor = type.GetConstructor(Type.EmptyTypes);

        foreach (var tuple in expressions)
        {
            // Each expression's Type became its field's type, so every binding is type-compatible.
            bindings.Add(Expression.Bind(type.GetField(tuple.Item1), tuple.Item2));
        }

        return Expression.MemberInit(Expression.New(ctor), bindings);
    }

    /// <summary>
    /// The key follows list order and uses the assembly-qualified type name, so the same fields
    /// in another order give a different type.
    /// </summary>
    private static string CreateProjectionKey(
        List<Tuple<string, Type>> tupleList)
    {
        var builder = new StringBuilder();

        foreach (var tuple in tupleList)
        {
            builder.Append(tuple.Item1);
            builder.Append(tuple.Item2.AssemblyQualifiedName);
            builder.Append(";");
        }

        return builder.ToString();
    }

    public static Type GetAnonymousType(List<Tuple<string, Type>> tupleList)
    {
        lock (_cache)
        {
            // A list of ("Id", int) gives "Id", then int's assembly-qualified name, then ";".
            string key = CreateProjectionKey(tupleList);
            if (_cache.ContainsKey(key))
            {
                return _cache[key].Item2;
            }

            // The suffix is the cache size, so the third new type is named "<>f__AnonymousType2"
            // and no two names repeat.
            string typeName = "<>f__AnonymousType" + _cache.Count.ToString();
            TypeBuilder tb = _moduleBuilder.DefineType(typeName, TypeAttributes.Public | TypeAttributes.Serializable, null,
              Type.EmptyTypes);

            foreach (var tuple in tupleList)
            {
                // Fields are public so that the GetField lookups by name in the builders can find
                // them.
                tb.DefineField(tuple.Item1, tuple.Item2, System.Reflection.FieldAttributes.Public);
            }

            _cache[key] = new Tuple<string, Type>(typeName, tb.CreateType());

            return _cache[key].Item2;
        }
    }

    static AnonymousTypeFactory()
    {
        _cache = new Dictionary<string, Tuple<string, Type>>();
        _moduleBuilder = AppDomain.CurrentDomain.DefineDynamicAssembly(_assemblyName, AssemblyBuilderAccess.Run).DefineDynamicModule(_assemblyName.Name);
    }
}
#pragma warning restore 1591
