using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Linq.Expressions;
using System.Reflection;
using System.Reflection.Emit;
using System.Threading;
using GarbeNia;

internal static class DynamicTypeFactory
{
    // Create assembly and module info, once per execution
    private static readonly AssemblyName ass = new AssemblyName { Name = "<>f__AnonymousType" };
    /// <summary>
    /// Created once per process with Run access, so every emitted type stays loaded until the
    /// process ends.
    /// </summary>
    private static readonly ModuleBuilder module = AssemblyBuilder.DefineDynamicAssembly(ass, AssemblyBuilderAccess.Run).DefineDynamicModule(ass.Name);
    // Cache, so the initialization (expensive part) is done once per projection
    private static readonly Dictionary<string, Tuple<string, Type>> cachedTypes = new Dictionary<string, Tuple<string, Type>>();
    private static int typeNameCounter;

    // Initialize a new instance
    public static object Create(List<Tuple<string, object>> values)
    {
        // A projection needs at least one field.
        if (values == null || values.Count == 0)
            throw new Exception(ExceptionMessage.GeneralException);

        // initiate the projection
        List<Tuple<string, Type>> tuples = new List<Tuple<string, Type>>();
        // Field types come from the runtime values, so a null value fails here on GetType.
        foreach (var item in values)
            tuples.Add(new Tuple<string, Type>(item.Item1, item.Item2.GetType()));
        // The same names and types in the same order reuse one cached type, while a different
        // order gives a new type.
        Type projection = GetOrCreateAnonymousType(tuples);
        // instanciate and pass the values from the expression tree
        var instance = projection.GetConstructor(Type.EmptyTypes).Invoke(new object[] { });
        foreach (var item in values)
            projection.GetField(item.Item1).SetValue(instance, item.Item2);

        return instance;
    }

    /// <summary>
    /// Field types come from each expression's static Type, and the result has the form new Proj {
    /// Name = expr, ... }.
    /// </summary>
    public static Expression CreateMemberInit(List<Tuple<string, Expression>> values)
    {
        if (values == null || values.Count == 0)
            throw new Exception(ExceptionMessage.GeneralException);

        List<Tuple<string, Type>> tuples = new List<Tuple<string, Type>>();
        List<MemberAssignment> bindings = new List<MemberAssignment>();
        foreach (var item in values)
            tuples.Add(new Tuple<string, Type>(item.Item1, item.Item2.Type));
        Type projection = GetOrCreateAnonymousType(tuples);
        // No constructor is defined on the builder, so the emitted type gets a public
        // parameterless one.
        var ctor = projection.GetConstructor(Type.EmptyTypes);
        foreach (var item in values)
            bindings.Add(Expression.Bind(projection.GetField(item.Item1), item.Item2));
        return Expression.MemberInit(Expression.New(ctor), bindings);
    }

    /// <summary>
    /// Example: ("Id", int), ("Name", string) gives "Id" and the assembly-qualified name of Int32,
    /// then "Name" and that of String, each pair ending with ";".
    /// </summary>
    private static string GetKey(List<Tuple<string, Type>> pairs)
    {
        var sb = new StringBuilder();
        foreach (var item in pairs)
            sb.Append(item.Item1).Append(item.Item2.AssemblyQualifiedName).Append(";");
        return sb.ToString();
    }

    // Initialize the type
    public static Type GetOrCreateAnonymousType(List<Tuple<string, Type>> values)
    {

        try
        {
            // The lock covers lookup, naming and creation, because DefineType throws on a
            // duplicate type name. The counter moves on every attempt, so a failed creation does
            // not leave its name to the next layout.
            Monitor.Enter(cachedTypes);
            var key = GetKey(values);
            // return the type if we already know the projection
            if (cachedTypes.ContainsKey(key))
                return cachedTypes[key].Item2;

            // the type name need do be unique
            var name = "<>f__AnonymousType" + (typeNameCounter++).ToString();

            // create a public class type, without any base class or interface 
            var tb = module.DefineType(name, TypeAttributes.Public | TypeAttributes.Serializable, null, Type.EmptyTypes);

            // Create a public field for each value
            foreach (Tuple<string, Type> ft in values)
                tb.DefineField(ft.Item1, ft.Item2, FieldAttributes.Public);

            // create the type and store the info
            cachedTypes[key] = new Tuple<string, Type>(name, tb.CreateType());

            // return the type
            return cachedTypes[key].Item2;
        }
        finally
        {
            Monitor.Exit(cachedTypes);
        }
    }

}
