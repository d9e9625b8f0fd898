/*
 * Routes an Entity Framework Core save through bulk operations instead of one statement per row.
 * ExecuteBulkSaveChanges asks EF Core's batch preparer for command batches and splits each batch
 * into per-table command lists. Each list is either gathered into a shared BulkSaveContext so
 * several tables can go out together, or handed to ExecuteBatchByEntityState, which runs a single
 * BulkInsert, BulkUpdate or BulkDelete over that list's entities. ExecuteCombinedBulkSave takes a
 * list of BulkBatch steps, orders them into groups around temporary-table steps and runs them on
 * one opened connection. Both execution methods end by calling PropagateResults on the commands
 * they were given.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking.Internal;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.EntityFrameworkCore.Update;
using Microsoft.EntityFrameworkCore.Update.Internal;
using GarbeNia;
using Z.EntityFramework.Extensions;

internal static partial class BulkOperationDispatcher
{
    /// <summary>
    /// The return value is always 0, whatever is written. customAction is stored as the save
    /// context's callback and is also run once on a fresh BulkOperation to read its options.
    /// </summary>
    internal static int ExecuteBulkSaveChanges(DbContext @this, StateManager stateManager, IReadOnlyList<InternalEntityEntry> entries, Action<BulkOperation> customAction)
    {
        var saveContext = new BulkSaveContext();
        saveContext.Callback = customAction;
        saveContext.Context = @this;

        // The database is cast to RelationalDatabase, so a provider whose database is not
        // relational fails here with an InvalidCastException.
        var database = (RelationalDatabase)StateManagerDatabase(stateManager);
        var commandBatchPreparer = GetDatabaseDependencies(database).BatchPreparer;
        object updateAdapter = ((dynamic)DatabaseDependencies(database)).UpdateAdapterFactory.Create();
        // The tracked entries are handed to EF Core's CommandBatchPreparer, which groups them into
        // the ModificationCommandBatch objects looped over below.
        var commandBatches = CreateCommandBatches((CommandBatchPreparer)commandBatchPreparer, updateAdapter, entries.Cast<IUpdateEntry>().ToList());

        // Combining tables is considered only on SQL Server, and only when none of the three
        // global flags (PreserveCommandOrder, DisableBulkCommandBatch, ForceSelectOutput) is set.
        bool useTransaction = BulkOperationExtensions2.IsSqlServerProvider(@this) && !Z.EntityFramework.Extensions.EFCoreConfig.PreserveCommandOrder && !Z.EntityFramework.Extensions.EFCoreConfig.DisableBulkCommandBatch && !Z.EntityFramework.Extensions.EFCoreConfig.ForceSelectOutput;

        var bulkOperationInfo = new BulkOperation() { OriginalContext = @this };

        // customAction runs before AssignContext and before the checks on the next lines, so
        // options it sets, such as ForceSelectOutput, ForceTriggerResolution or UnsafeMode, take
        // effect for this whole save.
        customAction?.Invoke(bulkOperationInfo);

        BulkOperationExtensions2.AssignContext(bulkOperationInfo, @this);
        useTransaction = useTransaction && !bulkOperationInfo.ForceSelectOutput && !bulkOperationInfo.ForceTriggerResolution;
        bulkOperationInfo.Connection = BulkOperationExtensions2.GetProviderDbConnection(bulkOperationInfo.OriginalContext);

        // Unless UnsafeMode is set, any reader batch with a result-set mapping matching
        // HasOutputFlag aborts the save before any batch is run.
        if (!bulkOperationInfo.UnsafeMode)
        {
            foreach (var item in commandBatches)
            {
                if (item is ReaderModificationCommandBatch)
                {
                    var resultSetMappingList = ResultSetMappingsAccessor((ReaderModificationCommandBatch)item);
                    if (resultSetMappingList.Any(DelegateCache.Instance.HasOutputFlag))
                    {
                        throw new Exception("Oops! A command has been found with the following unsupported flag `ResultSetMapping.ResultSetWithRowsAffectedOnly`." + GarbeNia.ExceptionMessage.PleaseReportTheIssue29());
                    }
                }
            }
        }

        // The accumulation state is reset before the loop, because the tables gathered for
        // combining are collected across all command batches.
        saveContext.Entries = new List<BulkBatch>();
        saveContext.Commands = new List<ModificationCommand>();
        saveContext.Counter = 0;
        // Prepare is bound to this saveContext and passed to BulkSaveEntries as its after-action.
        Action<BulkOperation<object>> customActionAfter = new Action<BulkOperation<object>>(saveContext.Prepare);
        foreach (var batch in commandBatches)
        {
            var commands = BuildModificationBatches(batch, bulkOperationInfo);
            // A batch that yields only one table list is never combined, and that list goes
            // straight to ExecuteBatchByEntityState.
            bool useTransactionBatch = commands.Count == 1 ? false : useTransaction;
            foreach (var tableCommands in commands)
            {
                // The table name is taken from the first entry of the first command in the list.
                var tableName = BulkOperationExtensions2.GetFullTableName(tableCommands[0].Entries[0].EntityType, false);
                if (useTransactionBatch)
                {

                    var informationSchemaRetrieveActionKey = new RetryPolicy()
                    {
                        Operation = bulkOperationInfo
                    };

                    // Table information is cached per key, so the schema is read from the database
                    // only on a cache miss.
                    var informationSchemaKey = informationSchemaRetrieveActionKey.BuildCacheKey(tableName);
                    if (!InformationSchemaManager.TableCache.TryGetValue(informationSchemaKey, out var informationSchemaInfo))
                    {
                        // A connection is opened only for this schema read, and
                        // bulkOperationInfo.Connection is switched to it.
                        using (var connectionScope = new OpenedConnectionScope(bulkOperationInfo.OriginalContext, false))
                        {
                            bulkOperationInfo.Connection = connectionScope.connection;
                            informationSchemaInfo = informationSchemaRetrieveActionKey.LoadTable(true, tableName);
                            if (informationSchemaInfo == null)
                            {
                                // When LoadTable returns null, the value is looked up in the cache
                                // again.
                                InformationSchemaManager.TableCache.TryGetValue(informationSchemaKey, out informationSchemaInfo);
                            }
                        }
                    }

                    // Combining survives only for a table with no table variable, no identity
                    // column and no computed columns. For example, a table with an identity column
                    // sets useTransactionBatch to false and runs on its own.
                    if (!informationSchemaInfo.UseTableVariable)
                    {
                        if (informationSchemaInfo.IdentityColumn == null)
                        {
                            if (informationSchemaInfo.HasComputedColumns)
                            {
                                useTransactionBatch = false;
                            }
                        }
                        else
                        {
                            useTransactionBatch = false;
                        }
                    }
                    else
                    {
                        useTransactionBatch = false;
                    }
                }
                // A table that will not be combined first clears what has built up so far with
                // ClearState(true), before it is run by itself.
                if (saveContext.Entries.Count > 0)
                {
                    if (!useTransactionBatch)
                    {
                        saveContext.ClearState(true);
                    }
                }

                if (useTransactionBatch)
                {
                    // tableId marks where this table's batches start in Entries, so the
                    // duplicate-column split below can cut them off.
                    var tableId = saveContext.Entries.Count;
                    BulkSaveEntries(@this, tableCommands, saveContext.Entries, saveContext.Commands, customActionAfter);
                    var columnInfosToCompare = saveContext.Entries.Where(DelegateCache.Instance.IsCreateTemporaryTable).ToList();
                    // If the create-temporary-table entries gathered so far name the same column more than
                    // once, this table's entries are cut off, passed to
                    // MergeBulkOperationCommandList with the full list, the rest is flushed with
                    // ClearState(false), and they are then added back on their own.
                    if (columnInfosToCompare.Count() != columnInfosToCompare.Select(DelegateCache.Instance.GetColumnName).Distinct().Count())
                    {
                        var lastAdditionalCommandList = saveContext.Entries.Skip(tableId).ToList();
                        BulkOperation.MergeBatches(lastAdditionalCommandList, saveContext.Entries);
                        saveContext.Entries.RemoveRange(tableId, saveContext.Entries.Count - tableId);
                        saveContext.ClearState(false);
                        saveContext.Entries.AddRange(lastAdditionalCommandList);
                    }

                    // The table's commands are recorded only after the split check, so they sit
                    // with the entries that are kept.
                    saveContext.Commands.AddRange(tableCommands);
                }
                else
                {
                    // This path receives the caller's original customAction, not the Prepare
                    // callback.
                    ExecuteBatchByEntityState(@this, tableCommands, customAction);
                }
            }

            // Anything still gathered at the end of a command batch is cleared with
            // ClearState(true), so no entries carry over into the next batch.
            if (saveContext.Entries.Count > 0)
            {
                saveContext.ClearState(true);
            }
        }

        return 0;
    }

    /// <summary>
    /// Commands[0] is read, so the list must hold at least one command. The first command's state
    /// picks one bulk call for every entity in the list. For any state other than Added, Modified
    /// or Deleted, no bulk call runs, but PropagateResults is still called.
    /// </summary>
    public static void ExecuteBatchByEntityState(DbContext @this, List<ModificationCommand> writeExecutionCommands, Action<BulkOperation> customAction)
    {
        var commandsAssigner = new BulkCommandsAssigner();
        commandsAssigner.Callback = customAction;
        commandsAssigner.Commands = writeExecutionCommands;

        var entityList = new List<object>();
        foreach (var item in commandsAssigner.Commands)
        {
            // ResolveOwnedEntry reduces each command's entries to a single entry, whose entity is
            // what the bulk call writes.
            var entry = BulkOperationExtensions2.ResolveOwnedEntry(item.Entries);
            entityList.Add(entry.ToEntityEntry().Entity);
        }

        // Apply is bound to the assigner that holds these commands, and is passed to the bulk call
        // as its after-action.
        var customActionAfter = new Action<BulkOperation<object>>(commandsAssigner.Apply);

        if (commandsAssigner.Commands[0].EntityState == EntityState.Added)
        {
            BulkInsert<object>(@this, entityList, null, customActionAfter, true, false);
        }
        else if (commandsAssigner.Commands[0].EntityState == EntityState.Modified)
        {
            BulkUpdate<object>(@this, entityList, null, customActionAfter, true);
        }
        else if (commandsAssigner.Commands[0].EntityState == EntityState.Deleted)
        {
            BulkDelete<object>(@this, entityList, null, customActionAfter, true);
        }
        PropagateResults(commandsAssigner.Commands);
    }

    public static void ExecuteCombinedBulkSave(DbContext @this, List<BulkBatch> batches, List<ModificationCommand> writeExecutionCommands, Action<BulkOperation> customAction)
    {
        // The BulkOperation is disposed when the using block ends, after PropagateResults has run.
        using (var bulkOperationInfo = new BulkOperation())
        {
            bulkOperationInfo.OriginalContext = @this;

            customAction?.Invoke(bulkOperationInfo);

            BulkOperationExtensions2.AssignContext(bulkOperationInfo, @this);
            using (var connectionScope = new OpenedConnectionScope(bulkOperationInfo.OriginalContext, false))
            {
                bulkOperationInfo.Connection = connectionScope.connection;
                var executor = new SqlBulkOperationExecutor();
                // The list starts with one empty group, so slot 0 always exists for the
                // temporary-table steps.
                var batchGroups = new List<List<BulkBatch>>() { new List<BulkBatch>() };

                // Group and Chunk batches cannot be combined, and they are rejected before any SQL is
                // run.
                if (batches.Any(DelegateCache.Instance.IsGroupOrChunk))
                {
                    throw new Exception("Oops! `Parallel` and `TemporaryTableLimit` is not supported with BulkSaveChanges Combine");
                }

                foreach (var batch in batches.Where(DelegateCache.Instance.IsCopyOrCreateTemporaryTable))
                {
                    batchGroups[0].Add(batch);
                }

                // Group 0 holds the CopyToTemporaryTable and CreateTemporaryTable batches. A new slot is opened only if that
                // group is non-empty, otherwise later batches reuse slot 0.
                var groupIndex = 0;
                if (batchGroups[0].Count > 0)
                {
                    groupIndex++;
                    batchGroups.Add(new List<BulkBatch>());
                }

                foreach (var batch in batches.Where(DelegateCache.Instance.IsNotTemporaryTableStep))
                {
                    // A new group starts when a batch with no Options follows one that has
                    // Options, so a group never has optioned batches before plain ones. DropTemporaryTable
                    // is left out here.
                    if (batchGroups[groupIndex].Count != 0 && batch.Options == 0 && batchGroups[groupIndex].Last().Options != 0)
                    {
                        batchGroups.Add(new List<BulkBatch>());
                        groupIndex++;
                    }

                    // For example, batches whose Options are 0, 2, 0, 0, 3 form the groups [0, 2]
                    // and [0, 0, 3].
                    batchGroups[groupIndex].Add(batch);
                }

                // A group can meet both conditions, in which case ExecuteSequential runs before
                // ExecuteBatches on the same group. An empty group meets neither and runs nothing.
                foreach (var batchGroup in batchGroups)
                {
                    if (batchGroup.Any(DelegateCache.Instance.IsCopyCreateTemporaryTableOrBulkCopy))
                    {
                        executor.ExecuteSequential(bulkOperationInfo.Connection, bulkOperationInfo.Transaction, batchGroup);
                    }

                    if (batchGroup.Any(DelegateCache.Instance.IsDirectOrFromTemporaryTable))
                    {
                        executor.ExecuteBatches(bulkOperationInfo.Connection, bulkOperationInfo.Transaction, batchGroup);
                    }
                }

                // DropTemporaryTable batches run after every group, and only those matching IsDropTemporaryTableToRun
                // are passed on.
                if (batches.Any(DelegateCache.Instance.IsDropTemporaryTable))
                {
                    // The filtered drop steps run through ExecuteDirect on the same connection and
                    // transaction as the groups.
                    executor.ExecuteDirect(bulkOperationInfo.Connection, bulkOperationInfo.Transaction, batches.Where(DelegateCache.Instance.IsDropTemporaryTableToRun).ToList());
                }
            }

            // Results are copied back after the connection scope has been disposed, but while the
            // BulkOperation is still alive.
            PropagateResults(writeExecutionCommands);
        }
    }
}
