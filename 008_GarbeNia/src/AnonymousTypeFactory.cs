/*
 * Emits and caches public classes whose public fields match an ordered list of names and types,
 * all defined in one in-memory dynamic module built once by the static constructor.
 * CreateAnonymousObject reads each field type from a value's runtime type, then creates and fills
 * an instance through reflection. CreateMemberInitExpression reads field types from expressions
 * and returns a tree that constructs and assigns the fields when compiled or translated. Both get
 * their type from GetOrCreateAnonymousType, which reuses a cached type when the key matches.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Reflection;
using System.Reflection.Emit;
using System.Text;
using GarbeNia;

#pragma warning disable 1591

internal static class AnonymousTypeFactory
{
    private static readonly AssemblyName AssemblyName;
    private static readonly ModuleBuilder ModuleBuilder;
    /// <summary>
    /// Keyed by the field names and assembly-qualified type names in order, so the same fields in another order
    /// produce a different type.
    /// </summary>
    private static readonly Dictionary<string, Tuple<string, Type>> ModuleBuilderTypes;  // tuple: hashKey + typeName + Type 
    private static int TypeNameCounter;

    static AnonymousTypeFactory()
    {
        AssemblyName = new AssemblyName() { Name = "<>f__AnonymousType" };
        // AssemblyBuilderAccess.Run keeps the emitted types in memory only, for the life of the
        // process.
        ModuleBuilder = System.Threading.Thread.GetDomain()
            .DefineDynamicAssembly(AssemblyName, AssemblyBuilderAccess.Run)
            .DefineDynamicModule(AssemblyName.Name);
        ModuleBuilderTypes = new Dictionary<string, Tuple<string, Type>>();
    }

    public static object CreateAnonymousObject(List<Tuple<string, object>> list)
    {
        if (list == null || list.Count == 0)
        {
            throw new Exception(ExceptionMessage.GeneralException);
        }

        // Field types come from each value's runtime type, so a null value cannot be used here.
        List<Tuple<string, Type>> typeList = new List<Tuple<string, Type>>();

        foreach (Tuple<string, object> item in list)
        {
            typeList.Add(new Tuple<string, Type>(item.Item1, item.Item2.GetType()));
        }

        Type type = GetOrCreateAnonymousType(typeList);
        // No constructor is defined on the generated type, so this is the default public
        // constructor that CreateType adds.
        object obj = type.GetConstructor(Type.EmptyTypes).Invoke(new object[] { });

        foreach (Tuple<string, object> item in list)
        {
            type.GetField(item.Item1).SetValue(obj, item.Item2);
        }

        return obj;
    }

    public static Expression CreateMemberInitExpression(List<Tuple<string, Expression>> list)
    {
        if (list == null || list.Count == 0)
        {
            throw new Exception(ExceptionMessage.GeneralException);
        }

        List<Tuple<string, Type>> typeList = new List<Tuple<string, Type>>();
        List<MemberAssignment> assignmentList = new List<MemberAssignment>();

        foreach (var item in list)
        {
            typeList.Add(new Tuple<string, Type>(item.Item1, item.Item2.Type));
        }

        Type type = GetOrCreateAnonymousType(typeList);
        // The constructor and fields are resolved now so the returned tree refers to this exact
        // generated type.
        ConstructorInfo constructorInfo = type.GetConstructor(Type.EmptyTypes);

        foreach (var item in list)
        {
            // Each field's type was taken from the same expression's Type, so Bind always finds a
            // matching field type.
            assignmentList.Add(Expression.Bind(type.GetField(item.Item1), item.Item2));
        }

        return Expression.MemberInit(Expression.New(constructorInfo), assignmentList);
    }

    /// <summary>
    /// For [("Id", int), ("Name", string)] the key is "Id;", Int32's assembly-qualified name,
    /// ";Name;", String's assembly-qualified name and ";".
    /// </summary>
    private static string GetTypeBuilderKey(List<Tuple<string, Type>> list)
    {
        StringBuilder resultBuilder = new StringBuilder();

        foreach (Tuple<string, Type> item in list)
        {
            resultBuilder.Append(item.Item1);
            resultBuilder.Append(";");
            // The assembly-qualified type name is used, so two types with the same short name in
            // different namespaces get separate generated types.
            resultBuilder.Append(item.Item2.AssemblyQualifiedName);
            resultBuilder.Append(";");
        }

        return resultBuilder.ToString();
    }

    public static Type GetOrCreateAnonymousType(List<Tuple<string, Type>> list)
    {
        try
        {
            // Holding the lock across lookup, definition and Add stops two threads from emitting
            // two types for one key.
            System.Threading.Monitor.Enter(ModuleBuilderTypes);

            string hashKey = GetTypeBuilderKey(list);
            string typeName;
            Type type;

            if (ModuleBuilderTypes.ContainsKey(hashKey) == false)
            {
                // The suffix comes from a counter advanced on every attempt, so names stay unique
                // even when a type creation fails.
                typeName = "<>f__AnonymousType" + TypeNameCounter++;

                TypeBuilder keyMembersBuilder = ModuleBuilder.DefineType(typeName, TypeAttributes.Public | TypeAttributes.Serializable);

                foreach (Tuple<string, Type> item in list)
                {
                    keyMembersBuilder.DefineField(item.Item1, item.Item2, FieldAttributes.Public);
                }

                // The entry is stored only after CreateType succeeds, so a failed build leaves no
                // cache entry.
                ModuleBuilderTypes.Add(hashKey, new Tuple<string, Type>(typeName, keyMembersBuilder.CreateType()));
            }

            type = ModuleBuilderTypes[hashKey].Item2;

            return type;
        }
        finally
        {
            System.Threading.Monitor.Exit(ModuleBuilderTypes);
        }
    }
}
