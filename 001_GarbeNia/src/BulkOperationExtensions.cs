/*
 * Runs bulk, sync, update-from-query and delete-from-query work on a thread-pool task while
 * holding a database connection open until that work finishes. The bulk runners wrap the caller's
 * configuration action so it runs first and then stamps the cancellation token on the operation.
 * They then open an OpenedConnectionScope, over a ContextDbConnection for the in-memory provider
 * and over the context otherwise, and pass the wrapped action through a snapshot-scope wrapper
 * before handing it to the callback. The rest copies EF Core relational parameters onto a
 * DbCommand, executes commands with an optional interceptor call, and reads a select expression's
 * projection mapping by reflection to list its columns.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Transactions;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Query;
using Microsoft.EntityFrameworkCore.Query.SqlExpressions;
using Microsoft.EntityFrameworkCore.Storage;
using GarbeNia;
using Z.EntityFramework.Extensions;
using Z.EntityFramework.Plus;

internal static class BulkOperationExtensions
{
    /// <summary>
    /// The callback receives the fully wrapped configuration action and returns the work to run.
    /// Because the await sits inside the using block, the connection scope is disposed only after
    /// that work completes or faults.
    /// </summary>
    internal static async Task RunBulkOperationAsync<T>(DbContext context, Func<Action<BulkOperation<T>>, Action> callback, Action<BulkOperation<T>> retrieveInfo, CancellationToken cancellationToken)
        where T : class
    {
        // The original delegate is copied into a separate local because the lambda below would
        // otherwise capture the reassigned parameter and call itself without end.
        Action<BulkOperation<T>> userAction = retrieveInfo;
        retrieveInfo = new Action<BulkOperation<T>>(delegate (BulkOperation<T> info)
        {
            if (userAction != null)
            {
                userAction(info);
            }

            // This runs after the caller's action, so any token the caller set on the operation is
            // replaced by this method's token.
            info.CancellationToken = cancellationToken;
        });
        using (OpenedConnectionScope connectionScope = BulkOperationExtensions2.IsInMemoryProvider(context) ? new OpenedConnectionScope(new ContextDbConnection(context), false) : new OpenedConnectionScope(context, false))
        {
            // The snapshot wrapper is applied last, so it wraps the combined caller-plus-token
            // action.
            retrieveInfo = BulkOperationExtensions2.WithSnapshotScope<T>(retrieveInfo);
            // The token passed to Task.Run only prevents a start that has not happened yet. Once
            // the work is running, cancellation depends on the token stored on the BulkOperation.
            await Task.Run(callback(retrieveInfo), cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
        }
    }

    /// <summary>
    /// Same sequence as RunBulkOperationAsync, except that the callback yields a function whose
    /// BulkOptimizedAnalysis result is returned after the scope is disposed.
    /// </summary>
    internal static async Task<BulkOptimizedAnalysis> AnalyzeBulkOperationAsync<T>(DbContext context, Func<Action<BulkOperation<T>>, Func<BulkOptimizedAnalysis>> callback, Action<BulkOperation<T>> retrieveInfo, CancellationToken cancellationToken)
        where T : class
    {
        Action<BulkOperation<T>> userAction = retrieveInfo;
        retrieveInfo = new Action<BulkOperation<T>>(delegate (BulkOperation<T> info)
        {
            if (userAction != null)
            {
                userAction(info);
            }

            info.CancellationToken = cancellationToken;
        });
        using (OpenedConnectionScope connectionScope = BulkOperationExtensions2.IsInMemoryProvider(context) ? new OpenedConnectionScope(new ContextDbConnection(context), false) : new OpenedConnectionScope(context, false))
        {
            retrieveInfo = BulkOperationExtensions2.WithSnapshotScope<T>(retrieveInfo);
            BulkOptimizedAnalysis result = await Task.Run(callback(retrieveInfo), cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
            return result;
        }
    }

    /// <summary>
    /// Non-generic counterpart of RunBulkOperationAsync, using WithSnapshotScope2 for the untyped
    /// BulkOperation.
    /// </summary>
    internal static async Task RunBulkAsync(DbContext context, Func<Action<BulkOperation>, Action> callback, Action<BulkOperation> retrieveInfo, CancellationToken cancellationToken)
    {
        Action<BulkOperation> userAction = retrieveInfo;
        retrieveInfo = new Action<BulkOperation>(delegate (BulkOperation info)
        {
            if (userAction != null)
            {
                userAction(info);
            }

            info.CancellationToken = cancellationToken;
        });
        using (OpenedConnectionScope connectionScope = BulkOperationExtensions2.IsInMemoryProvider(context) ? new OpenedConnectionScope(new ContextDbConnection(context), false) : new OpenedConnectionScope(context, false))
        {
            retrieveInfo = BulkOperationExtensions2.WithSnapshotScope2(retrieveInfo);
            await Task.Run(callback(retrieveInfo), cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
        }
    }

    /// <summary>
    /// The options object is changed in place and is not wrapped, and the same instance is handed
    /// to the callback.
    /// </summary>
    internal static async Task SyncPropertiesAsync<T>(DbContext context, Func<SyncPropertiesFromDatabaseValuesOptions<T>, Action> callback, SyncPropertiesFromDatabaseValuesOptions<T> options, CancellationToken cancellationToken)
        where T : class
    {
        using (OpenedConnectionScope connectionScope = BulkOperationExtensions2.IsInMemoryProvider(context) ? new OpenedConnectionScope(new ContextDbConnection(context), false) : new OpenedConnectionScope(context, false))
        {
            // These flags are set only when an ambient System.Transactions transaction exists, and
            // they overwrite whatever the caller set. For example, under Serializable isolation
            // OutputValuesOnly becomes true and InputValuesOnly becomes false, while under
            // Snapshot both become true.
            if (Transaction.Current != null)
            {
                options.OutputValuesOnly = true;
                options.InputValuesOnly = Transaction.Current.IsolationLevel == IsolationLevel.Snapshot;
            }

            await Task.Run(callback(options), cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
        }
    }

    /// <summary>
    /// Non-generic counterpart of SyncPropertiesAsync, with the same ambient-transaction handling
    /// of the options.
    /// </summary>
    internal static async Task SyncPropertiesFromDatabaseAsync(DbContext context, Func<SyncPropertiesFromDatabaseValuesOptions, Action> callback, SyncPropertiesFromDatabaseValuesOptions options, CancellationToken cancellationToken)
    {
        using (OpenedConnectionScope connectionScope = BulkOperationExtensions2.IsInMemoryProvider(context) ? new OpenedConnectionScope(new ContextDbConnection(context), false) : new OpenedConnectionScope(context, false))
        {
            if (Transaction.Current != null)
            {
                options.OutputValuesOnly = true;
                options.InputValuesOnly = Transaction.Current.IsolationLevel == IsolationLevel.Snapshot;
            }

            await Task.Run(callback(options), cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
        }
    }

    internal static async Task<int> UpdateFromQueryAsync<T>(this IQueryable<T> query, Func<int> function, CancellationToken cancellationToken) where T : class
    {
        // isAsync holds the result of the in-memory check and only decides which kind of
        // connection scope to open.
        bool isAsync = QueryExtensions.IsUsingInMemoryDatabase<T>(query, "UpdateFromQueryAsync");
        using (OpenedConnectionScope connectionScope = (isAsync ? new OpenedConnectionScope(new ContextDbConnection(QueryExtensions.GetDbContext<T>(query)), false) : new OpenedConnectionScope(QueryExtensions.GetDbContext<T>(query), false)))
        {
            int result = await Task.Run(function, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
            return result;
        }
    }

    /// <summary>
    /// Follows the same path as UpdateFromQueryAsync but takes no cancellation token, so Task.Run
    /// is started without one.
    /// </summary>
    internal static async Task<int> UpdateFromQuery<T>(this IQueryable<T> query, Func<int> function) where T : class
    {
        bool isAsync = QueryExtensions.IsUsingInMemoryDatabase<T>(query, "UpdateFromQueryAsync");
        using (OpenedConnectionScope connectionScope = (isAsync ? new OpenedConnectionScope(new ContextDbConnection(QueryExtensions.GetDbContext<T>(query)), false) : new OpenedConnectionScope(QueryExtensions.GetDbContext<T>(query), false)))
        {
            int result = await Task.Run(function).ConfigureAwait(continueOnCapturedContext: false);
            return result;
        }
    }

    /// <summary>
    /// Same scope-then-run sequence as UpdateFromQueryAsync, with the result of the delete function
    /// returned as an int.
    /// </summary>
    internal static async Task<int> DeleteFromQueryAsync<T>(this IQueryable<T> query, Func<int> function, CancellationToken cancellationToken) where T : class
    {
        bool isAsync = QueryExtensions.IsUsingInMemoryDatabase<T>(query, "DeleteFromQuery");
        using (OpenedConnectionScope connectionScope = (isAsync ? new OpenedConnectionScope(new ContextDbConnection(QueryExtensions.GetDbContext<T>(query)), false) : new OpenedConnectionScope(QueryExtensions.GetDbContext<T>(query), false)))
        {
            int result = await Task.Run(function, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
            return result;
        }
    }

    /// <summary>
    /// Parameters are added in list order. Each value is looked up in the query context by
    /// invariant name, configured onto a new DbParameter, and optionally passed through a value
    /// converter. A missing value throws, so the command is left with only the parameters processed
    /// before the failure.
    /// </summary>
    internal static void ApplyParameters(this DbCommand command, QueryContext queryContext, List<IRelationalParameter> parameters, DbContext context, bool doNotUseTempNames, bool removeOrderIndicator)
    {
        foreach (IRelationalParameter item in parameters)
        {
            var (converter, converterInstance) = QueryExtensions.GetValueConverter(item);
            string parameterNameWithoutPrefix;
            object atValue;
            DbParameter newDbParameter;
            // A missing value whose name starts with "__ef_filter" comes from a query filter and
            // gets its own message. Both branches throw.
            if (!queryContext.Parameters.TryGetValue(item.InvariantName, out atValue))
            {
                if (!item.InvariantName.StartsWith("__ef_filter"))
                {
                    throw new Exception("The following parameter could not be found: " + item);
                }

                throw new Exception("Please use 'IgnoreQueryFilters()'. The HasQueryFilter is not yet supported.");
            }

            parameterNameWithoutPrefix = item.GetParameterName();
            newDbParameter = command.CreateParameter();
            // The converter is applied to the value that ConfigureParameter stored on the
            // parameter, not to the raw value looked up above.
            QueryExtensions.ConfigureParameter(newDbParameter, item, atValue, parameterNameWithoutPrefix, context, doNotUseTempNames, removeOrderIndicator);
            if (converter != null)
            {
                try
                {
                    // The converter is invoked reflectively on converterInstance with the current
                    // parameter value as its single argument.
                    newDbParameter.Value = converter.Invoke(converterInstance, new object[1] { newDbParameter.Value });
                }
                catch (Exception)
                {
                    // If conversion fails and the value is a LINQ Select iterator (full type name
                    // starting "System.Linq.Enumerable+Select" and type name containing
                    // "Iterator"), it is materialized into a List through dynamic dispatch. The
                    // converter is not retried, and the list becomes the parameter value.
                    bool converted = false;
                    if (newDbParameter.Value != null)
                    {
                        Type type = newDbParameter.Value.GetType();
                        if (type.FullName.StartsWith("System.Linq.Enumerable+Select") && type.Name.Contains("Iterator"))
                        {
                            try
                            {
                                dynamic values = newDbParameter.Value;
                                newDbParameter.Value = System.Linq.Enumerable.ToList(values);
                                converted = true;
                            }
                            catch
                            {
                                // ignored
                            }
                        }
                    }

                    if (!converted)
                    {
                        // Any other failure rethrows the converter's exception with its original
                        // stack trace.
                        throw;
                    }
                }
            }

            command.Parameters.Add(newDbParameter);
        }
    }

    /// <summary>
    /// The scope keeps the context's connection open for the call. When requested, the interceptor
    /// runs before execution, and the result is the affected-row count from ExecuteNonQuery.
    /// </summary>
    internal static int ExecuteNonQueryWithHooks(this DbContext context, DbCommand command, bool invokeInterceptorForAllExecute = false)
    {
        using (OpenedConnectionScope connectionScope = new OpenedConnectionScope(context, false))
        {
            if (invokeInterceptorForAllExecute)
            {
                QueryHookCommandInterceptor.InterceptorForAllExecuting(command, context, false, false, false);
            }

            return command.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Async counterpart of ExecuteNonQueryWithHooks. The token reaches only ExecuteNonQueryAsync,
    /// not the interceptor call.
    /// </summary>
    internal static async Task<int> ExecuteNonQueryWithHooksAsync(this DbContext context, DbCommand command, CancellationToken cancellationToken, bool invokeInterceptorForAllExecute = false)
    {
        using (OpenedConnectionScope connectionScope = new OpenedConnectionScope(context, false))
        {
            if (invokeInterceptorForAllExecute)
            {
                QueryHookCommandInterceptor.InterceptorForAllExecuting(command, context, false, false, false);
            }

            int result = await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
            return result;
        }
    }

    internal static List<ProjectionColumn> GetProjectionColumns(IQueryable query, string propertyName)
    {
        SelectExpression rootSelectExpression = QueryExtensions.GetSelectExpression(query);
        // The projection mapping is read from the private _projectionMapping field by reflection,
        // so this depends on that field existing on the SelectExpression type in use.
        Dictionary<ProjectionMember, Expression> expression = (Dictionary<ProjectionMember, Expression>)rootSelectExpression.GetType().GetField("_projectionMapping", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).GetValue(rootSelectExpression);
        // An empty mapping means the query selects an entity rather than individual properties,
        // which is rejected.
        if (expression.Count == 0)
        {
            throw new Exception("Oops! You currently try to map an entity type directly. You need to specify the property of this entity.");
        }

        List<ProjectionColumn> list = new List<ProjectionColumn>();
        foreach (KeyValuePair<ProjectionMember, Expression> item in expression)
        {
            // Each mapping value is cast to a ConstantExpression holding an int, and any other
            // expression shape throws InvalidCastException. Name is the last dot-separated segment
            // of the key, so a key string "Address.City" yields Name "City".
            list.Add(new ProjectionColumn
            {
                Key = item.Key.ToString(),
                Name = System.Linq.Enumerable.Last(item.Key.ToString().Split('.')),
                ColumnIndex = (int)((ConstantExpression)item.Value).Value
            });
        }

        if (propertyName != null)
        {
            // Single throws if no column, or more than one column, has this name. For example,
            // "Home.City" and "Work.City" both yield Name "City".
            list.Remove(System.Linq.Enumerable.Single(list.Where((ProjectionColumn d) => d.Name == propertyName)));
        }

        return list;
    }

    /// <summary>
    /// One projected member: Key is the full member path string, Name is its last segment, and
    /// ColumnIndex is the index read from the projection mapping.
    /// </summary>
    internal class ProjectionColumn
    {
        public string Key;

        public string Name;

        public int ColumnIndex;
    }
}
