/*
 * Extension methods that reach under an Entity Framework `DbContext`, `DbQuery` or `DbSet` to the
 * `ObjectContext`-level objects and the raw ADO.NET store objects, mostly by reading non-public
 * members through reflection. `AsObjectQuery` and `AsObjectQueryOf` unwrap a queryable to its
 * `ObjectQuery`, and `GetSqlAndParameters` then yields its SQL text and parameters.
 * `CreateStoreCommand` builds a provider command on the store connection, inside any open
 * transaction that `GetCurrentTransaction` and `GetStoreTransaction` find. The `Copy*` methods
 * move values from EF or provider parameters onto such a command's parameters. `OrderByNames` and
 * `OrderByNamesUntyped` build and run a `Queryable.Select` projection over named properties.
 */
using Z.EntityFramework.Extensions;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.Entity;
using System.Data.Entity.Infrastructure;
using System.Data.EntityClient;
using System.Data.Objects;
using System.Data.SqlClient;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Text;
using GarbeNia;

internal static class EntityExtensions
{
    /// <summary>
    /// Creates a command on the underlying provider connection, not the `EntityConnection`, so it
    /// can run plain store SQL that shares the context's connection.
    /// </summary>
    public static DbCommand CreateStoreCommand(this ObjectContext i)
    {
        DbCommand command = null;
        int? commandTimeout = null;

        var connection = (EntityConnection) i.Connection;

        // The timeout is copied only when the context has one set, so otherwise the provider's
        // default command timeout stays in effect.
        if (i.CommandTimeout.HasValue)
            commandTimeout = i.CommandTimeout.Value;
        command = connection.StoreConnection.CreateCommand();
        // Enlists the command in the store transaction behind the current `EntityTransaction`.
        // Without it, a command on a connection with an open transaction would run outside that
        // transaction. When no transaction is open, null is assigned.
        command.Transaction = connection.GetStoreTransaction();
        if (commandTimeout.HasValue) command.CommandTimeout = commandTimeout.Value;
        return command;
    }

    public static void CopyParameter(this DbParameter i, DbParameter from)
    {
        // Keeps the source name; use `CopyParameterWithName` when the copy needs a new name, such
        // as to avoid clashes in a combined command.
        i.CopyParameterWithName(from, from.ParameterName);
    }

    public static void CopyParameterWithName(this DbParameter i, DbParameter from, string parameterName)
    {
        // The destination's type name chooses the provider-specific branch below.
        var dbProviderName = i.GetType().FullName;

        i.Direction = from.Direction;
        i.ParameterName = parameterName;
        i.Size = from.Size;
        i.DbType = from.DbType;
        i.IsNullable = from.IsNullable;

        // Special Parameter Type case optimization
        if (from is SqlParameter)
        {
            // Both sides are cast, so this branch expects the destination to be a `SqlParameter`
            // as well. `SqlDbType` and `UdtTypeName` carry SQL Server types that `DbType` alone
            // cannot express.
            var fromSqlParameter = (SqlParameter) from;
            var toSqlParameter = (SqlParameter) i;
            toSqlParameter.SqlDbType = fromSqlParameter.SqlDbType;
            toSqlParameter.UdtTypeName = fromSqlParameter.UdtTypeName;
        }

        // The provider's own type enum is reached by reflection, so this assembly needs no
        // compile-time reference to that provider. The property is looked up on the source type
        // and written to the destination.
        if (dbProviderName.Contains("Oracle")
            && from.GetType().GetProperty("OracleDbType") != null)
        {
            var property = from.GetType().GetProperty("OracleDbType");
            if (property != null)
                property.SetValue(i, property.GetValue(from, null));

            var propertyEx = from.GetType().GetProperty("OracleDbTypeEx");
            if (propertyEx != null)
                propertyEx.SetValue(i, propertyEx.GetValue(from, null));
        }
        else if (dbProviderName.Contains("Npgsql"))
        {
            var property = from.GetType().GetProperty("NpgsqlDbType");
            if (property != null)
                property.SetValue(i, property.GetValue(from, null));
        }

        // A null value becomes `DBNull.Value`, the ADO.NET marker that sends a database NULL.
        i.Value = from.Value ?? DBNull.Value;
    }

    public static void CopyFromObjectParameter(this DbParameter i, ObjectParameter from)
    {
        // Only name and value are taken from an `ObjectParameter`; size, direction and type are
        // left to the provider's inference from the value.
        i.ParameterName = from.Name;
        i.Value = from.Value ?? DBNull.Value;
    }

    public static void CopyFromObjectParameterWithName(this DbParameter i, ObjectParameter from, string parameterName)
    {
        i.ParameterName = parameterName;
        i.Value = from.Value ?? DBNull.Value;
    }

    public static Tuple<string, ObjectParameterCollection> GetSqlAndParameters(this ObjectQuery i)
    {
        // NOTE: ToTraceString must be called before
        string sqlCommand = i.ToTraceString();
        var queryParameters = i.Parameters;
        return new Tuple<string, ObjectParameterCollection>(sqlCommand, queryParameters);
    }

    /// <summary>
    /// Reads the private `_currentTransaction` field, because `EntityConnection` does not expose
    /// its open transaction publicly. If that field is absent, `GetField` returns null and the next
    /// line throws.
    /// </summary>
    public static EntityTransaction GetCurrentTransaction(this EntityConnection i)
    {
        var type = i.GetType();
        var field = type.GetField("_currentTransaction", BindingFlags.Instance | BindingFlags.NonPublic);
        var value = field.GetValue(i);
        return (EntityTransaction) value;
    }

    /// <summary>
    /// Returns null when no entity transaction is open. Otherwise it reads `StoreTransaction`,
    /// which may be public or non-public, to get the provider transaction wrapped by the entity
    /// transaction.
    /// </summary>
    public static DbTransaction GetStoreTransaction(this EntityConnection i)
    {
        var entityTransaction = i.GetCurrentTransaction();
        if (entityTransaction == null) return null;

        var type = entityTransaction.GetType();
        var property = type.GetProperty("StoreTransaction", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        var value = property.GetValue(entityTransaction, null);
        return (DbTransaction) value;
    }

    /// <summary>
    /// Tries, in order: a direct `ObjectQuery`; a `DbQuery` or `DbQuery&lt;&gt;`/`DbSet&lt;&gt;`,
    /// through non-public `InternalQuery` and then its `ObjectQuery`; then a wrapper's `inner`
    /// field or `InnerQuery` property, followed recursively. If nothing matches it throws.
    /// </summary>
    internal static ObjectQuery AsObjectQuery(this IQueryable i)
    {
        var result = i as ObjectQuery;
        if (result != null)
        {
            return result;
        }

        var dbQuery = i as DbQuery;
        if (dbQuery != null)
        {
            var dbQueryInternalQuery = dbQuery.GetType().GetProperty("InternalQuery", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(dbQuery, null);
            result = dbQueryInternalQuery.GetType().GetProperty("ObjectQuery", BindingFlags.Instance | BindingFlags.Public).GetValue(dbQueryInternalQuery, null) as ObjectQuery;

            return result;
        }

        // Code First
        //http://msdn.microsoft.com/en-us/library/gg696460(v=VS.103).aspx
        if (i.GetType().IsGenericType)
        {
            if (i.GetType().GetGenericTypeDefinition() == typeof (DbQuery<>))
            {
                // `GetProperty` is called on the closed `DbQuery<ElementType>`, since the open
                // generic type's property cannot read a value from an instance.
                var interalQuery = typeof (DbQuery<>).MakeGenericType(i.ElementType).GetProperty("InternalQuery", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(i, null);
                result = interalQuery.GetType().GetProperty("ObjectQuery", BindingFlags.Instance | BindingFlags.Public).GetValue(interalQuery, null) as ObjectQuery;

                return result;
            }
        }

        // Custom Attribute
        // http://msdn.microsoft.com/en-us/library/vstudio/gg696447
        if (i.GetType().IsGenericType)
        {
            if (i.GetType().GetGenericTypeDefinition() == typeof (DbSet<>))
            {
                var interalQuery = typeof (DbSet<>).MakeGenericType(i.ElementType).GetProperty("InternalQuery", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(i, null);
                result = interalQuery.GetType().GetProperty("ObjectQuery", BindingFlags.Instance | BindingFlags.Public).GetValue(interalQuery, null) as ObjectQuery;

                return result;
            }
        }

        PropertyInfo propertyInfo = null;
        FieldInfo fieldInfo = null;

        // `IgnoreCase` lets a field named `Inner` or `INNER` match as well.
        fieldInfo = i.GetType().GetField("inner", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.IgnoreCase);
        if (fieldInfo != null)
        {
            var queryInner = fieldInfo.GetValue(i) as IQueryable;
            if (queryInner != null)
            {
                // A wrapper whose inner query is itself would recurse forever, so that case falls
                // through to the next attempt.
                if (i != queryInner)
                {
                    return queryInner.AsObjectQuery();
                }
            }
        }

        propertyInfo = i.GetType().GetProperty("InnerQuery", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.IgnoreCase);
        if (propertyInfo != null)
        {
            var queryInner = propertyInfo.GetValue(i, null) as IQueryable;
            if (queryInner != null)
            {
                if (i != queryInner)
                {
                    return queryInner.AsObjectQuery();
                }
            }
        }

        throw new Exception(ExceptionMessage.GeneralException);
    }

    /// <summary>
    /// Walks the query provider's `InternalContext` to its `Owner`. It works only when the provider
    /// exposes those members; otherwise `GetValue` is called on a null `PropertyInfo` and throws.
    /// </summary>
    internal static DbContext GetDbContext<T>(this IQueryable<T> i)
    {
        var provider = i.Provider;

        // http://msdn.microsoft.com/en-us/library/gg696248(v=vs.103).aspx
        var internalContext = provider.GetType().GetProperty("InternalContext", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).GetValue(provider, null);
        var context = internalContext.GetType().GetProperty("Owner", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).GetValue(internalContext, null);

        return (DbContext) context;
    }

    public static bool IsEffortProvider(this DbContext i)
    {
        // Exact full-name match, so a subclass of that connection type is not detected.
        return i.Database.Connection.GetType().FullName == "Effort.Provider.EffortConnection";
    }

    // Since the generic Select (Select<T,OtherType>) is not supported on EF 5.x, since the object is not DbQuery of T
    // we have to create a new Select (Select<T,OtherType>) on the fly.
    internal static IQueryable OrderByNames<T>(this IQueryable<T> queryable, List<string> propertyNames)
    {
        // Builds `q => Queryable.Select(q, x => ...)` as an expression, compiles it and calls it
        // at once on `queryable`; the result is the projected query, not an ordered one.
        var queryableE = Expression.Parameter(typeof (IQueryable<T>));
        var entityType = typeof (T);

        if (propertyNames.Count == 1)
        {
            var propertyE = Expression.Parameter(entityType);
            MemberExpression propertyMemberE = Expression.Property(propertyE, entityType.GetProperty(propertyNames[0]));
            var propertyLambdaE = Expression.Lambda(propertyMemberE, propertyE);

            // Picks the `Select` overload whose selector is `Func<T, TResult>` (two type
            // arguments), skipping the indexed overload whose `Func<T, int, TResult>` has three.
            var method = typeof (Queryable).GetMethods().First(i => i.Name == "Select" && i.GetParameters().Length == 2 && i.GetParameters()[1].ParameterType.GetGenericArguments()[0].GetGenericArguments().Length == 2);
            // Example: T = Customer and names ["Name"] give `queryable.Select(x => x.Name)` with
            // element type the property's type, such as string.
            return (IQueryable) Expression.Lambda<Func<IQueryable<T>, object>>(
                Expression.Call(method.MakeGenericMethod(typeof (T), propertyMemberE.Type), queryableE, propertyLambdaE),
                queryableE).Compile().Invoke(queryable);
        }

        var anonymousTypeParameterE = Expression.Parameter(typeof (T));
        // With more than one name, each name pairs with a property access on the parameter, and
        // `AnonymousTypeFactory` builds the member-init body. Non-public properties are found
        // here, unlike the single-name path. For ["Id", "Name"] the selector has the form `x =>
        // new {Id = x.Id, Name = x.Name}` on the factory's type.
        var expr = AnonymousTypeFactory.CreateMemberInitExpression(propertyNames.Select((i, s) => new Tuple<string, Expression>(i, Expression.Property(anonymousTypeParameterE, entityType.GetProperty(propertyNames[s], BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic)))).ToList());
        var selectLambda = Expression.Lambda(expr, anonymousTypeParameterE);

        var method1 = typeof (Queryable).GetMethods().First(
            i => i.Name == "Select" && i.GetParameters().Length == 2 && i.GetParameters()[1].ParameterType.GetGenericArguments()[0].GetGenericArguments().Length == 2
            );

        var q = Expression.Parameter(typeof (IQueryable<T>));
        return (IQueryable) Expression.Lambda<Func<IQueryable<T>, object>>(
            Expression.Call(method1.MakeGenericMethod(typeof (T), expr.Type), q, selectLambda),
            q //Parameter list 
            ).Compile().Invoke(queryable);
    }

    /// <summary>
    /// Same projection as `OrderByNames`, for callers that hold only a non-generic `IQueryable` and
    /// its element `Type`.
    /// </summary>
    internal static IQueryable OrderByNamesUntyped(this IQueryable queryable, Type type, List<string> propNames)
    {
        var queryableE = Expression.Parameter(typeof (IQueryable));

        if (propNames.Count == 1)
        {
            var propertyE = Expression.Parameter(type);
            MemberExpression propertyMemberE = Expression.Property(propertyE, type.GetProperty(propNames[0]));
            var propertyLambdaE = Expression.Lambda(propertyMemberE, propertyE);
            // The untyped parameter is converted to `IQueryable<type>` inside the expression. If
            // `queryable` does not implement that interface, the compiled delegate throws an
            // `InvalidCastException` when invoked.
            var castQueryableE = Expression.Convert(queryableE, typeof (IQueryable<>).MakeGenericType(type));

            var method = typeof (Queryable).GetMethods().First(i => i.Name == "Select" && i.GetParameters().Length == 2 && i.GetParameters()[1].ParameterType.GetGenericArguments()[0].GetGenericArguments().Length == 2);
            return (IQueryable) Expression.Lambda<Func<IQueryable, object>>(
                Expression.Call(method.MakeGenericMethod(type, propertyMemberE.Type), castQueryableE, propertyLambdaE),
                queryableE).Compile().Invoke(queryable);
        }

        var anonymousTypeParameterE = Expression.Parameter(type);
        var expr = AnonymousTypeFactory.CreateMemberInitExpression(propNames.Select((i, s) => new Tuple<string, Expression>(i, Expression.Property(anonymousTypeParameterE, type.GetProperty(propNames[s], BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic)))).ToList());
        var selectLambda = Expression.Lambda(expr, anonymousTypeParameterE);
        var castQueryableE1 = Expression.Convert(queryableE, typeof (IQueryable<>).MakeGenericType(type));

        var method1 = typeof (Queryable).GetMethods().First(
            i => i.Name == "Select" && i.GetParameters().Length == 2 && i.GetParameters()[1].ParameterType.GetGenericArguments()[0].GetGenericArguments().Length == 2
            );

        return (IQueryable) Expression.Lambda<Func<IQueryable, object>>(
            Expression.Call(method1.MakeGenericMethod(type, expr.Type), castQueryableE1, selectLambda),
            queryableE //Parameter list 
            ).Compile().Invoke(queryable);
    }

    /// <summary>
    /// Generic form of `AsObjectQuery`. The `as ObjectQuery&lt;T&gt;` casts yield null instead of
    /// throwing when the found query has a different element type.
    /// </summary>
    internal static ObjectQuery<T> AsObjectQueryOf<T>(this IQueryable<T> i)
    {
        var objectQuery = i as ObjectQuery<T>;

        if (objectQuery != null)
        {
            return objectQuery;
        }

        var dbQuery = i as DbQuery<T>;
        if (dbQuery != null)
        {
            var dbQueryInternalQuery = dbQuery.GetType().GetProperty("InternalQuery", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(dbQuery, null);
            objectQuery = dbQueryInternalQuery.GetType().GetProperty("ObjectQuery", BindingFlags.Instance | BindingFlags.Public).GetValue(dbQueryInternalQuery, null) as ObjectQuery<T>;
            return objectQuery;
        }

        // Code First and Custom Attribute
        PropertyInfo propertyInfo = null;
        FieldInfo fieldInfo = null;

        // Any type with a non-public `InternalQuery` property is handled here, which covers the
        // generic `DbQuery<>` and `DbSet<>` cases without comparing generic definitions. That
        // property is read twice on the next line.
        propertyInfo = i.GetType().GetProperty("InternalQuery", BindingFlags.Instance | BindingFlags.NonPublic);
        if (propertyInfo != null)
        {
            objectQuery = propertyInfo.GetValue(i, null).GetType().GetProperty("ObjectQuery", BindingFlags.Instance | BindingFlags.Public).GetValue(propertyInfo.GetValue(i, null), null) as ObjectQuery<T>;
            return objectQuery;
        }

        fieldInfo = i.GetType().GetField("inner", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.IgnoreCase);
        if (fieldInfo != null)
        {
            var queryInner = fieldInfo.GetValue(i) as IQueryable<T>;
            if (queryInner != null)
            {
                // Guards against a wrapper whose inner query is the wrapper itself, which would
                // recurse without end.
                if (i != queryInner)
                {
                    return queryInner.AsObjectQueryOf();
                }
            }
        }

        propertyInfo = i.GetType().GetProperty("InnerQuery", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
        if (propertyInfo != null)
        {
            var queryInner = propertyInfo.GetValue(i, null) as IQueryable<T>;
            if (queryInner != null)
            {
                if (i != queryInner)
                {
                    return queryInner.AsObjectQueryOf();
                }
            }
        }

        // Reached when no known wrapper shape matched, including when an inner member was null or
        // not an `IQueryable<T>`.
        throw new Exception(ExceptionMessage.GeneralException);
    }
}
