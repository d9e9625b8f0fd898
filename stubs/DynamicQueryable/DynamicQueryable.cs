// Stand-in for DynamicQueryable of the maker's string-expression LINQ library, which the original
// product ships with. Only what 005 calls is here: Select with a "new (a, b.c)"
// projection of member paths, and Take.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Reflection.Emit;

public static class DynamicQueryable
{
    private static readonly ModuleBuilder Module = AssemblyBuilder
        .DefineDynamicAssembly(new AssemblyName("DynamicQueryableProjections"), AssemblyBuilderAccess.Run)
        .DefineDynamicModule("DynamicQueryableProjections");

    private static readonly ConcurrentDictionary<string, Type> ProjectionTypes = new ConcurrentDictionary<string, Type>();
    private static int projectionCount;

    /// <summary>
    /// Projects each element on the members the selector names: "new (Id, Address.City)" gives
    /// elements of a generated class with the properties Id and City. Other selector forms, and
    /// arguments, are not supported.
    /// </summary>
    public static IQueryable Select(IQueryable source, string selector, params object[] values)
    {
        if (source == null) throw new ArgumentNullException("source");
        if (values != null && values.Length > 0) throw new NotSupportedException("Selector arguments are not supported.");

        var text = (selector ?? "").Trim();
        if (!text.StartsWith("new", StringComparison.Ordinal) || !text.EndsWith(")", StringComparison.Ordinal) || text.IndexOf('(') < 0)
            throw new NotSupportedException("Only a 'new (member, ...)' selector is supported: " + selector);

        var paths = text.Substring(text.IndexOf('(') + 1, text.Length - text.IndexOf('(') - 2)
            .Split(',').Select(x => x.Trim()).Where(x => x.Length > 0).ToList();
        if (paths.Count == 0) throw new NotSupportedException("The selector names no member: " + selector);

        var parameter = Expression.Parameter(source.ElementType, "x");
        var members = paths.Select(path => path.Split('.').Aggregate((Expression)parameter, Expression.PropertyOrField)).ToList();
        var names = paths.Select(path => path.Split('.').Last()).ToList();

        var type = GetProjectionType(names, members.Select(x => x.Type).ToList());
        var body = Expression.MemberInit(Expression.New(type), names.Select((name, i) => (MemberBinding)Expression.Bind(type.GetProperty(name), members[i])));
        var lambda = Expression.Lambda(body, parameter);

        return source.Provider.CreateQuery(Expression.Call(typeof(Queryable), "Select", new[] { source.ElementType, type }, source.Expression, Expression.Quote(lambda)));
    }

    /// <summary>The first count elements.</summary>
    public static IQueryable Take(IQueryable source, int count)
    {
        if (source == null) throw new ArgumentNullException("source");

        return source.Provider.CreateQuery(Expression.Call(typeof(Queryable), "Take", new[] { source.ElementType }, source.Expression, Expression.Constant(count)));
    }

    /// <summary>A class with one public read-write property per name, built once per shape.</summary>
    private static Type GetProjectionType(List<string> names, List<Type> types)
    {
        var key = string.Join(";", names.Select((name, i) => name + ":" + types[i].AssemblyQualifiedName));
        return ProjectionTypes.GetOrAdd(key, _ =>
        {
            lock (Module)
            {
                var builder = Module.DefineType("Projection" + (projectionCount++), TypeAttributes.Public | TypeAttributes.Class | TypeAttributes.Sealed);
                for (int i = 0; i < names.Count; i++)
                {
                    var field = builder.DefineField("_" + names[i], types[i], FieldAttributes.Private);
                    var property = builder.DefineProperty(names[i], PropertyAttributes.None, types[i], null);
                    const MethodAttributes accessor = MethodAttributes.Public | MethodAttributes.SpecialName | MethodAttributes.HideBySig;

                    var getter = builder.DefineMethod("get_" + names[i], accessor, types[i], Type.EmptyTypes);
                    var il = getter.GetILGenerator();
                    il.Emit(OpCodes.Ldarg_0);
                    il.Emit(OpCodes.Ldfld, field);
                    il.Emit(OpCodes.Ret);
                    property.SetGetMethod(getter);

                    var setter = builder.DefineMethod("set_" + names[i], accessor, null, new[] { types[i] });
                    il = setter.GetILGenerator();
                    il.Emit(OpCodes.Ldarg_0);
                    il.Emit(OpCodes.Ldarg_1);
                    il.Emit(OpCodes.Stfld, field);
                    il.Emit(OpCodes.Ret);
                    property.SetSetMethod(setter);
                }

                return builder.CreateType();
            }
        });
    }
}
