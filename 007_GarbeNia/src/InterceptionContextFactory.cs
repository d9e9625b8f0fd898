using System;
using System.Data.Common;
using System.Data.Entity.Core.EntityClient;
using System.Data.Entity.Core.Objects;
using System.Data.Entity.Infrastructure.Interception;
using System.Linq;
using System.Reflection;

/// <summary>
/// Reaches what Entity Framework keeps internal for a command the library runs itself: the
/// interception context of an ObjectContext, the ObjectQuery behind a LINQ query, and the SQL and
/// parameters of that query.
/// </summary>
internal static class InterceptionContextFactory
{
    private const BindingFlags Instance = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;

    /// <summary>An interception context carrying the ObjectContext and its DbContext, as Entity Framework builds its own.</summary>
    internal static DbInterceptionContext CreateInterceptionContext(ObjectContext objectContext)
    {
        var context = new DbInterceptionContext();
        var withObjectContext = typeof(DbInterceptionContext).GetMethod("WithObjectContext", Instance);
        return (DbInterceptionContext)withObjectContext.Invoke(context, new object[] { objectContext });
    }

    /// <summary>A command of the store connection under the ObjectContext.</summary>
    internal static DbCommand CreateStoreCommand(ObjectContext objectContext)
    {
        return ((EntityConnection)objectContext.Connection).StoreConnection.CreateCommand();
    }

    /// <summary>The ObjectQuery a LINQ to Entities query is.</summary>
    internal static ObjectQuery GetObjectQuery(IQueryable query)
    {
        if (query is ObjectQuery objectQuery)
        {
            return objectQuery;
        }

        // A DbQuery holds its ObjectQuery in its internal query.
        var internalQuery = query.GetType().GetProperty("InternalQuery", Instance)?.GetValue(query, null);
        var result = internalQuery?.GetType().GetProperty("ObjectQuery", Instance)?.GetValue(internalQuery, null) as ObjectQuery;
        return result ?? throw new Exception("Oops! The query is not an Entity Framework query: " + query.GetType().FullName);
    }

    internal static ObjectQuery<T> GetObjectQuery<T>(IQueryable<T> query)
    {
        return (ObjectQuery<T>)GetObjectQuery((IQueryable)query);
    }

    /// <summary>
    /// The SQL of the query and its parameters, made by the store connection's provider. The query
    /// hooks of the query see it when the command runs, so hasQueryHook changes nothing here.
    /// </summary>
    internal static Tuple<string, DbParameterCollection> GetCommandText(ObjectQuery query, bool hasQueryHook)
    {
        var command = CreateStoreCommand(query.Context);
        var sql = query.ToTraceString();

        foreach (var objectParameter in query.Parameters)
        {
            var parameter = command.CreateParameter();
            parameter.ParameterName = objectParameter.Name;
            parameter.Value = objectParameter.Value ?? DBNull.Value;
            command.Parameters.Add(parameter);
        }

        return new Tuple<string, DbParameterCollection>(sql, command.Parameters);
    }

    /// <summary>Copies the settings of source into target.</summary>
    internal static void Clone(DbParameter target, DbParameter source)
    {
        target.ParameterName = source.ParameterName;
        target.DbType = source.DbType;
        target.Direction = source.Direction;
        target.IsNullable = source.IsNullable;
        target.Size = source.Size;
        target.Precision = source.Precision;
        target.Scale = source.Scale;
        target.SourceColumn = source.SourceColumn;
        target.Value = source.Value;
    }

    internal static void CloneWithName(DbParameter target, DbParameter source, string name)
    {
        Clone(target, source);
        target.ParameterName = name;
    }
}
