using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.EntityFrameworkCore.Update;
using Microsoft.EntityFrameworkCore.Update.Internal;
using Z.EntityFramework.Extensions;
using Z.EntityFramework.Plus;

namespace GarbeNia.Tests
{
    /// <summary>
    /// Runs a job the way the EF Core layer does for one entity type (BulkOperationDispatcher:
    /// Prepare, then the context's connection), then the engine behind the licence gate:
    /// PrepareExecution and ExecuteBulk, the two halves BulkOperation.Execute runs around the gate.
    /// </summary>
    internal static class BehindGate
    {
        internal static BulkOperation<T> Run<T>(DbContext context, IEnumerable<T> entities, BulkOperationActionType action, Action<BulkOperation<T>> options = null) where T : class
        {
            return RunList(context, entities.Cast<object>().ToList(), action, options);
        }

        /// <summary>The same for a list of other objects that carry the entity's columns.</summary>
        internal static BulkOperation<T> RunList<T>(DbContext context, List<object> list, BulkOperationActionType action, Action<BulkOperation<T>> options) where T : class
        {
            var operation = new BulkOperation<T>();
            operation.OriginalContext = context;
            options?.Invoke(operation);

            var entityType = BulkOperationExtensions2.ResolveEntityType<T>(context, list);
            BulkOperationExtensions2.Prepare(operation, context, entityType, list, action);

            using (var scope = new OpenedConnectionScope(context))
            {
                operation.Connection = scope.connection;
                operation.ActionType = action;
                if (operation.PrepareExecution())
                {
                    operation.ExecuteBulk();
                }
            }

            return operation;
        }

        /// <summary>
        /// IncludeGraph as the dispatcher runs it (BulkOperationFactory's saving selectors, then
        /// BulkOperationRunner2.DispatchBulkOperation group by group), each selector behind the gate.
        /// </summary>
        internal static void RunGraph<T>(DbContext context, IEnumerable<T> entities, BulkOperationActionType action) where T : class
        {
            var list = entities.Cast<object>().ToList();
            var entityType = BulkOperationExtensions2.ResolveEntityType<T>(context, list);
            var set = BulkOperationFactory.Create<T>(context, entityType.ToZInfo(), null, list, action, null, true, false, false);
            using var scope = new OpenedConnectionScope(context);

            for (var i = 0; i < set.Threshold; i++)
            {
                foreach (var selector in set.SelectorGroups[i])
                {
                    var operation = new BulkOperation<T> { OriginalContext = context, SavingSelector = selector };
                    BulkOperationExtensions2.Prepare(operation, context, selector.EntityType, selector.Entities, action);
                    operation.Connection = scope.connection;
                    operation.ActionType = action;
                    if (operation.PrepareExecution())
                    {
                        operation.ExecuteBulk();
                    }
                }
            }
        }

        /// <summary>
        /// BulkSaveChanges as BulkOperationDispatcher runs it on a database other than SQL Server
        /// (ExecuteBulkSaveChanges, then ExecuteBatchByEntityState for each group of commands),
        /// each group run behind the gate; then the values the database made go back to the
        /// entries and the changes are accepted.
        /// </summary>
        internal static void SaveChanges(DbContext context)
        {
            // BulkSaveChanges asks ChangeTracker.HasChanges() first, which detects the changes.
            context.ChangeTracker.DetectChanges();
            var stateManager = BulkOperationExtensions2.GetStateManager(context);
            var entries = BulkOperationExtensions2.GetEntriesToSave(stateManager);
            var database = (RelationalDatabase)BulkOperationDispatcher.StateManagerDatabase(stateManager);
            var preparer = (CommandBatchPreparer)BulkOperationDispatcher.GetDatabaseDependencies(database).BatchPreparer;
            object updateAdapter = ((dynamic)BulkOperationDispatcher.DatabaseDependencies(database)).UpdateAdapterFactory.Create();
            var info = new BulkOperation { OriginalContext = context };

            using (var transaction = context.Database.BeginTransaction())
            {
                foreach (var batch in BulkOperationDispatcher.CreateCommandBatches(preparer, updateAdapter, entries.Cast<IUpdateEntry>().ToList()))
                {
                    foreach (var commands in BulkOperationDispatcher.BuildModificationBatches(batch, info))
                    {
                        var list = commands.Select(x => BulkOperationExtensions2.ResolveOwnedEntry(x.Entries).ToEntityEntry().Entity).ToList();
                        var action = commands[0].EntityState == EntityState.Added ? BulkOperationActionType.Insert
                            : commands[0].EntityState == EntityState.Modified ? BulkOperationActionType.Update
                            : BulkOperationActionType.Delete;

                        var operation = new BulkOperation<object> { OriginalContext = context };
                        new BulkCommandsAssigner { Commands = commands }.Apply(operation);
                        var entityType = BulkOperationExtensions2.ResolveEntityType<object>(context, list, commands);
                        BulkOperationExtensions2.Prepare(operation, context, entityType, list, action);
                        operation.Connection = context.Database.GetDbConnection();
                        operation.ActionType = action;
                        if (operation.PrepareExecution())
                        {
                            operation.ExecuteBulk();
                        }

                        BulkOperationDispatcher.PropagateResults(commands);
                    }
                }

                transaction.Commit();
            }

            entries.ForEach(x => x.AcceptChanges());
        }

        /// <summary>
        /// WhereBulkContainsFilterList as BulkFilterQuery.ExecuteBoost runs it on PostgreSQL: the
        /// query's command with the index placeholder, the list copied into a temporary table by
        /// BulkCopy's insert (behind the gate), the command joined to that table, then the positions
        /// of the matched items read.
        /// </summary>
        internal static List<int> FilterList<T>(DbContext context, IQueryable<T> query, List<object> items) where T : class
        {
            var filter = new BulkFilterQuery<T> { SourceQuery = query, BulkCopyItems = items };
            filter.ConfigProvider(context);
            var entityType = context.Model.FindEntityType(typeof(T));
            var command = filter.CreateCommand(query.Select(x => new { ZZZ_Index = "[ZZZ_Index]" }).Distinct(), entityType);
            var propertyNames = new List<string>();
            var columnNames = new List<string>();
            WhereBulkContainsBuilder<T>.ResolveKeyProperties(null, null, propertyNames, columnNames, entityType, null);

            context.Database.OpenConnection();
            var tableName = new StringBuilder();
            Run(context, items.Cast<T>(), BulkOperationActionType.Insert, WhereBulkContainsBuilder<T>.CopyOptions(propertyNames, 1, false, tableName));
            command.CommandText = filter.CommandTextBuilder(entityType.GetSchema(), entityType.GetTableName(), tableName.ToString(), columnNames, command.CommandText, true, false, true, null);

            var matched = new List<int>();
            using (var reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    matched.Add(reader.GetInt32(0));
                }
            }

            context.Database.CloseConnection();
            return matched;
        }

        /// <summary>
        /// WhereBulkContains as the query hook runs it when the hooked query's command executes
        /// (QueryHookCommandInterceptor, then WhereBulkContainsBuilder&lt;T&gt;.WhereBulkContains):
        /// the provider checked, the list's keys copied into a temporary table by an insert with
        /// BulkCopy's options (behind the gate), the command's table replaced by its join to that
        /// table; an empty list reads the table through the nothing builder. Gives the first column
        /// of the rows read.
        /// </summary>
        internal static List<object> BulkContains<T>(DbContext context, IQueryable query) where T : class
        {
            var commandText = query.ToQueryString();
            var builder = QueryHookManager.AddOrGetHookActionDictionary(context).Values.OfType<WhereBulkContainsBuilder<T>>().Single(x => commandText.Contains(x.GetKey()));
            var entityType = builder.ResolveEntityType(context, null);
            var commandTableBuilders = new List<QueryHookCommandTableBuilder> { new QueryHookCommandTableBuilder { SchemaName = entityType.GetSchema(), TableName = entityType.GetTableName(), WhereBulkContainsBuilder = builder } };
            context.Database.OpenConnection();
            commandText = builder.WhereBulkContains(context, commandText, commandTableBuilders, false, (db, keyNames, items, type, uniqueNameCounter, isSqlServer) =>
            {
                var tableName = new StringBuilder();
                RunList<T>(db, items, BulkOperationActionType.Insert, WhereBulkContainsBuilder<T>.CopyOptions(keyNames, uniqueNameCounter, isSqlServer, tableName));
                return tableName;
            });

            var values = new List<object>();
            using (var command = context.Database.GetDbConnection().CreateCommand())
            {
                command.CommandText = commandText;
                using var reader = command.ExecuteReader();
                while (reader.Read())
                {
                    values.Add(reader.GetValue(0));
                }
            }

            context.Database.CloseConnection();
            return values;
        }
    }
}
