/*
 * Runs an ObjectContext's DbCommand through Entity Framework's interception dispatcher, and reads
 * scalar column positions out of an ObjectQuery's cached plan. The execute methods open the
 * context's connection only when it is not already open, and close it afterwards only if they
 * opened it. A connection the caller opened stays open. GetColumnMappings walks the query state by
 * member names down to a root column map. CollectColumnInfos then flattens that map recursively
 * into name/position pairs.
 */
using Z.EntityFramework.Extensions;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.Entity;
using System.Data.Entity.Core;
using System.Data.Entity.Core.Common;
using System.Data.Entity.Core.EntityClient;
using System.Data.Entity.Core.Mapping;
using System.Data.Entity.Core.Objects;
using System.Data.Entity.Infrastructure.Interception;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;
using Z.EntityFramework.Plus;

internal static class DbExtensions
{
    /// <summary>
    /// Gives this command its own parameter objects rather than reusing ones held by another
    /// collection, since an ADO.NET parameter normally belongs to one collection at a time. Each
    /// new parameter is created by this command and passed with its source to
    /// InterceptionContextFactory.Clone before being added.
    /// </summary>
    internal static void AddParameters(this DbCommand @this, DbParameterCollection parameters)
    {
        foreach (DbParameter param in parameters)
        {
            DbParameter cloneParameter = @this.CreateParameter();
            InterceptionContextFactory.Clone(cloneParameter, param);


            @this.Parameters.Add(cloneParameter);
        }
    }

    internal static int ExecuteNonQueryIntercepted(this ObjectContext @this, DbCommand command, DbContext dbContext = null, bool useInterceptor = false)
    {
        // Records whether this call opened the connection, so the finally block closes only what
        // it opened.
        bool openConnection = false;
        try
        {
            if (@this.Connection.State != ConnectionState.Open)
            {
                openConnection = true;
                @this.Connection.Open();
            }

            // The context is built from this ObjectContext, so registered DbInterception
            // interceptors see the command as coming from it.
            DbCommandInterceptionContext interceptionContext = new DbCommandInterceptionContext(InterceptionContextFactory
                                                                      .CreateInterceptionContext(@this));

            // When requested, the query hook runs on the command before dispatch, with dbContext
            // passed along (null by default).
            if (useInterceptor)
                new QueryHookCommandInterceptor().HookExecuting(command, dbContext);

            return DbInterception.Dispatch.Command.NonQuery(command, interceptionContext);
        }
        finally
        {
            if (openConnection)
            {
                // Close is skipped when the connection is already Closed.
                if (@this.Connection.State != ConnectionState.Closed)
                {
                    @this.Connection.Close();
                }
            }
        }
    }

    /// <summary>
    /// Same flow as ExecuteNonQueryIntercepted, but dispatched through NonQueryAsync with the
    /// cancellation token. ConfigureAwait(false) lets the continuation and the closing finally
    /// block run without the captured synchronization context.
    /// </summary>
    internal static async Task<int> ExecuteNonQueryInterceptedAsync(this ObjectContext @this, DbCommand command, CancellationToken cancellationToken, DbContext dbContext = null,
                                                            bool useInterceptor = false)
    {
        bool openConnection = false;
        try
        {
            if (@this.Connection.State != ConnectionState.Open)
            {
                openConnection = true;
                @this.Connection.Open();
            }

            DbCommandInterceptionContext interceptionContext = new DbCommandInterceptionContext(InterceptionContextFactory
                                                                     .CreateInterceptionContext(@this));

            if (useInterceptor)
                new QueryHookCommandInterceptor().HookExecuting(command, dbContext);

            return
                await DbInterception.Dispatch.Command.NonQueryAsync(command, interceptionContext, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            if (openConnection)
            {
                if (@this.Connection.State != ConnectionState.Closed)
                {
                    @this.Connection.Close();
                }
            }
        }
    }

    internal static List<ColumnInfo> GetColumnMappings(ObjectQuery query)
    {
        // Each nested call reads one named member, innermost first: QueryState, _cachedPlan,
        // CommandDefinition, _columnMapGenerators, its element at index 0, _columnMap, Element and
        // Properties. The last value is cast with as Array.
        Array array = ReflectionExtensions2.GetPropertyValue(ReflectionExtensions2.GetPropertyValue(ReflectionExtensions2.GetFieldValue(
            ReflectionExtensions2.GetIndexedValue(ReflectionExtensions2.GetFieldValue(ReflectionExtensions2.GetFieldValue(
                ReflectionExtensions2.GetFieldValue(
                    ReflectionExtensions2.GetPropertyValue(query, "QueryState"), "_cachedPlan"), "CommandDefinition"), "_columnMapGenerators"),
                0), "_columnMap"), "Element"), "Properties") as Array;
        List<ColumnInfo> cols = new List<ColumnInfo>();
        // The top level starts with an empty prefix.
        CollectColumnInfos(cols, array, "");
        return cols;
    }


    /// <summary>
    /// Scalar maps add a ColumnInfo with their Name and ColumnPos. Record maps recurse into their
    /// own Properties, passing their name plus a dot. Discriminated collection maps add nothing,
    /// and entity maps and every other map type throw. Example: a record holding scalars at
    /// positions 0 and 1 yields two entries, in array order.
    /// </summary>
    internal static void CollectColumnInfos(List<ColumnInfo> list, Array array, string name = "")
    {
        foreach (object item in array)
        {
            // Map kinds are matched by the runtime type's simple name.
            if (item.GetType().Name == "ScalarColumnMap")
            {
                var pos = ReflectionExtensions2.GetPropertyValue(item, "ColumnPos");
                var tmp = ReflectionExtensions2.GetPropertyValue2<string>(item, "Name");
                var tmp2 = new ColumnInfo { Name = tmp, Position = (int)pos };
                list.Add(tmp2);
            }
            else if (item.GetType().Name == "DiscriminatedCollectionColumnMap")
            {
            }
            else if (item.GetType().Name == "EntityColumnMap")
            {
                throw new Exception(
                    string.Format("Oops! You currently try to map an entity type directly '{0}'. You need to specify the property of this entity.", ReflectionExtensions2.GetPropertyValue2<string>(item, "Name")));
            }
            else if (item.GetType().Name == "RecordColumnMap")
            {
                var tmp1 = ReflectionExtensions2.GetPropertyValue(item, "Properties");
                CollectColumnInfos(list, (Array)tmp1, ReflectionExtensions2.GetPropertyValue2<string>(item, "Name") + ".");
            }
            else
            {
                throw new Exception(
                    string.Format(
                        "Oops! You currently use a ColumnMap '{0}' that's not yet supported." + GarbeNia.ExceptionMessage.PleaseReportTheIssue23(), item.GetType().Name));
            }
        }
    }

    /// <summary>
    /// One result column: Name from the scalar map and Position from its ColumnPos.
    /// </summary>
    internal class ColumnInfo
    {
        public string Name;
        public int Position;
    }
}
