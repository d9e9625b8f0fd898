/*
 * Keeps a process-wide cache of table metadata keyed by table name, and reads live table metadata
 * through an open database connection. GetTable opens the connection only if it is not already
 * open, and closes it only in that case. CloneCacheModel resolves each entity type to its table
 * name and provider by setting up a bulk operation for each context. It requires both providers to
 * match and the source table to be cached already. It then stores a renamed clone of the source
 * entry under the destination name, and refuses to replace an entry that already exists.
 */
using System;
using System.Collections.Concurrent;
using System.Data;
using System.Data.Common;
using GarbeNia.Internal.InformationSchema;
using GarbeNia.Internal;
using Z.EntityFramework.Extensions;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using DbContext = Microsoft.EntityFrameworkCore.DbContext;

namespace GarbeNia
{
    public class InformationSchemaManager
    {
        #region DatabaseInformationSchema
        /// <summary>
        /// Shared by all callers and threads. Keys are table names as resolved from a bulk
        /// operation's context, so two entities mapped to the same name share one entry.
        /// </summary>
        internal static ConcurrentDictionary<string, Table>
            TableCache = new ConcurrentDictionary<string, Table>();

        public static void ClearInformationSchemaTable()
        {
            // Assigns a new dictionary instead of emptying the current one, so any code still
            // holding the old reference keeps seeing the old entries.
            TableCache =
                new ConcurrentDictionary<string, Table>();
        }

        public static Table GetTable(DbConnection connection, string tableName)
        {
            // Records whether this method opened the connection, so a connection the caller
            // already opened is left open afterwards.
            var isClosed = connection.State != ConnectionState.Open;

            if (isClosed)
            {
                connection.Open();
            }

            var bulk = new BulkOperation(connection) { DestinationTableName = tableName };
            var table = bulk.ReadTable();

            if (isClosed)
            {
                connection.Close();
            }

            return table;
        }

        #endregion

        #region Model Caching
        public static void CloneCacheModel<TFrom, TTo>(DbContext contextFrom, DbContext contextTo)
            where TFrom : class
            where TTo : class
        {
            CloneCacheModel(contextFrom, typeof(TFrom), contextTo, typeof(TTo));
        }
        public static void CloneCacheModel(DbContext? contextFrom, Type? typeFrom,
            DbContext? contextTo, Type? typeTo)
        {
            if (contextFrom == null || contextTo == null)
            {
                throw new Exception("Oops! `contextFrom` and `contextTo` cannot be null.");
            }
            if (typeFrom == null || typeTo == null)
            {
                throw new Exception("Oops! `typeFrom` and `typeTo` cannot be null.");
            }

            // Both types must be entity types in their own context's model, and this check runs
            // before any connection is opened.
            IEntityType entityTypeFrom = BulkOperationExtensions2.GetEntityTypeOrThrow(contextFrom.Model.ToZInfo(), typeFrom);
            IEntityType entityTypeTo = BulkOperationExtensions2.GetEntityTypeOrThrow(contextTo.Model.ToZInfo(), typeTo);

            string? nameFrom, nameTo, schemaTo;
            ProviderType providerFrom, providerTo;
            // The source bulk operation is built only to learn the table name and provider. With
            // the in-memory provider, the connection wraps the context instead of a database
            // connection.
            using (var bulkFrom = new BulkOperation())
            {
                var isEFCoreInMemory = BulkOperationExtensions2.IsInMemoryProvider(contextFrom);
                BulkOperationExtensions2.SetDestinationTableName(bulkFrom, entityTypeFrom, contextFrom);
                bulkFrom.IsEFCoreInMemory = isEFCoreInMemory;
                BulkOperationExtensions2.AssignContext(bulkFrom, contextFrom);
                using (var connection = bulkFrom.IsEFCoreInMemory ? new OpenedConnectionScope(new ContextDbConnection(bulkFrom.InMemoryContext), true) : new OpenedConnectionScope(bulkFrom.OriginalContext, true))
                {
                    bulkFrom.IsConnectionOwned = true;
                    bulkFrom.Connection = connection.connection;
                    bulkFrom.InitializeColumnsConfiguration();
                    // The name and provider are read after the columns configuration is
                    // initialized, while the connection scope is still open.
                    nameFrom = bulkFrom.Context.TableName;
                    providerFrom = bulkFrom.Provider;
                }
            }

            // Repeats the source-side steps for the destination context.
            using (var bulkTo = new BulkOperation())
            {
                var isEFCoreInMemory = BulkOperationExtensions2.IsInMemoryProvider(contextTo);
                BulkOperationExtensions2.SetDestinationTableName(bulkTo, entityTypeTo, contextTo);
                bulkTo.IsEFCoreInMemory = isEFCoreInMemory;
                BulkOperationExtensions2.AssignContext(bulkTo, contextTo);
                using (var connection = bulkTo.IsEFCoreInMemory ? new OpenedConnectionScope(new ContextDbConnection(bulkTo.InMemoryContext), true) : new OpenedConnectionScope(bulkTo.OriginalContext, true))
                {
                    bulkTo.IsConnectionOwned = true;
                    bulkTo.Connection = connection.connection;
                    bulkTo.InitializeColumnsConfiguration();
                    nameTo = bulkTo.Context.TableName;
                    schemaTo = bulkTo.Context.SchemaName;
                    providerTo = bulkTo.Provider;
                }
            }

            // A cached table is reused only with the same provider it was read from.
            if (providerFrom != providerTo)
            {
                throw new Exception($"Oops! Cloning a cached model requires the provider to be the same type.");
            }

            // For example, if the source entity maps to "Orders" and the destination to
            // "OrdersArchive", the cached "Orders" entry is cloned, renamed "OrdersArchive", and
            // stored under that key.
            if (!TableCache.TryGetValue(nameFrom, out var existingTable))
            {
                throw new Exception($"Oops! The model must already be cached from the 'From' context before cloning. Use CacheModel to cache it: https://bulk-docs.example/model-caching#cachemodel");
            }

            var modelCached = existingTable.Clone();
            modelCached.Name = nameTo;
            // TryAdd fails when the key exists, so an existing destination entry is never
            // overwritten and the clone is discarded.
            if (!TableCache.TryAdd(nameTo, modelCached))
            {
                throw new Exception($"Oops! You cannot clone a model if it is already cached from the 'To' context.");
            }
        }
        #endregion
    }
}
