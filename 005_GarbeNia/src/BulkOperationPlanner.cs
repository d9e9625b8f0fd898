/*
 * Turns one bulk operation into ordered BulkOperationContext steps for an executor to run. Execute
 * starts from the operation's single row iterator and may cut it into chunks for parallel runs. It
 * then calls the builder for the operation's action, which emits either one step per iterator or a
 * temporary-table sequence: create, bulk copy, optional duplicate-key check, action, optional
 * drop. Every method reads the operation field, so it must be set first. Results may be wrapped in
 * Parallel or Group contexts whose children keep that step order.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using GarbeNia;

/// <summary>
/// The four boolean fields are read directly as conditions by the decision methods below. Each is
/// tested for true exactly as its name stands.
/// </summary>
internal class BulkOperationPlanner
{
    /// <summary>
    /// Marker that GenerateTemporaryTableName replaces with the lower-cased action name, wherever
    /// it appears in the final table name.
    /// </summary>
    private const string ActionPlaceholder = "{ZZZ_action}";

    /// <summary>
    /// Static, so every planner instance in the process shares one sequence of temporary table
    /// numbers. It is only changed through Interlocked.Increment, so concurrent planners never draw
    /// the same value.
    /// </summary>
    public static int TempNameCounter;

    internal bool BulkCopyDisabled;
    internal bool ParallelDisabled;
    internal bool SkipResolutionCheck;
    internal bool SkipTableCreation;

    /// <summary>
    /// The operation being planned. Every generated context points back to this same object through
    /// its BulkOperation property.
    /// </summary>
    internal BulkOperation operation;

    /// <summary>
    /// Chooses the naming branch in GenerateTemporaryTableName when the operation gives neither an
    /// explicit name nor same-name mode.
    /// </summary>
    internal TemporaryTableNameGenerationType TemporaryTableNaming = TemporaryTableNameGenerationType.Sequence;

    public bool IsDelete()
    {
        return operation.Action == BulkOperationActionType.Delete;
    }

    public bool IsDeleteFromQuery()
    {
        return operation.Action == BulkOperationActionType.DeleteFromQuery;
    }

    public bool IsInsert()
    {
        return operation.Action == BulkOperationActionType.Insert;
    }

    public bool IsMerge()
    {
        return operation.Action == BulkOperationActionType.Merge;
    }

    public bool IsSynchronize()
    {
        return operation.Action == BulkOperationActionType.Synchronize;
    }

    public bool IsUpdate()
    {
        return operation.Action == BulkOperationActionType.Update;
    }

    public bool IsUpdateFromQuery()
    {
        return operation.Action == BulkOperationActionType.UpdateFromQuery;
    }

    public List<BulkOperationContext> Execute()
    {
        List<BulkOperationContext> result = new List<BulkOperationContext>();

        // Starts with one partition holding the whole source iterator. The parallel split may
        // replace it with one single-iterator partition per chunk.
        List<List<AccessorIteratorBase>> partitionList = new List<List<AccessorIteratorBase>>() { new List<AccessorIteratorBase>() { operation.Context.Iterator } };
        partitionList = ApplyParallelSplit(partitionList);

        foreach (List<AccessorIteratorBase> listLine in partitionList)
        {
            List<BulkOperationContext> contexts = null;
            if (IsInsert()) contexts = CreateInsertBatches(listLine);
            else if (IsUpdate()) contexts = CreateUpdateBatches(listLine);
            else if (IsDelete()) contexts = CreateDeleteBatches(listLine);
            else if (IsMerge()) contexts = CreateMergeBatches(listLine);
            else if (IsSynchronize()) contexts = CreateSynchronizeBatches(listLine);
            else if (IsDeleteFromQuery()) contexts = CreateDeleteFromQueryBatches(listLine);
            else if (IsUpdateFromQuery()) contexts = CreateUpdateFromQueryBatches(listLine);

            // Reached only when the action is none of the seven handled kinds, since every builder
            // returns a non-null list.
            if (contexts == null) throw new Exception("Actions could not been resolved.");

            // With TemporaryTableBatchByTable above 1, a list of two or more contexts is wrapped
            // in one Parallel context. A temp-table sequence of create, copy, action and drop has
            // Count 4, so it is wrapped even for a single iterator.
            if (UsesMultipleTasks() && contexts.Count > 1)
            {
                int batchSize = operation.Context.BatchSize;

                // If the product overflows int, the plain BatchSize is kept. Example: BatchSize
                // 2000 with TemporaryTableBatchByTable 5 gives 10000.
                try { batchSize = checked(operation.Context.BatchSize * operation.TemporaryTableBatchByTable); }
                catch (Exception) { }

                BulkOperationContext parallelContext = new BulkOperationContext()
                {
                    Kind = BatchKind.Parallel,
                    ChildContexts = contexts,
                    Iterator = operation.Context.Iterator,
                    BatchSize = batchSize
                };

                contexts = new List<BulkOperationContext>() { parallelContext };
            }

            // One partition means no parallel split took place, so its steps are returned flat.
            // Otherwise each partition's steps become the children of one Group context, one group
            // per chunk.
            if (partitionList.Count == 1)
            {
                result.AddRange(contexts);
            }
            else
            {
                BulkOperationContext groupContext = new BulkOperationContext()
                {
                    Kind = BatchKind.Group,
                    ChildContexts = contexts
                };

                result.Add(groupContext);
            }
        }

        return result;
    }

    /// <summary>
    /// Emits one DirectStatement per iterator with no temporary table name.
    /// </summary>
    public List<BulkOperationContext> CreateDeleteFromQueryBatches(List<AccessorIteratorBase> partitionList)
    {
        List<BulkOperationContext> result = new List<BulkOperationContext>();
        foreach (AccessorIteratorBase listLine in partitionList)
            result.Add(new BulkOperationContext() { Kind = BatchKind.DirectStatement, BulkOperation = operation, BatchSize = operation.Context.BatchSize, Iterator = listLine });

        return result;
    }

    /// <summary>
    /// Without SkipResolutionCheck, useWorkingTable stays true. With it, useWorkingTable holds only
    /// for Smart resolution with a known count (not -1) below TemporaryTableMinRecord and no
    /// duplicate validation, or for WorkingTable resolution. Example: Smart, Count 50,
    /// TemporaryTableMinRecord 20 gives false unless resolution is WorkingTable.
    /// </summary>
    public bool NeedsTempTableForDelete()
    {
        bool useWorkingTable = true;
        if (SkipResolutionCheck)
        {
            bool isSmallBatch = operation.Resolution == ResolutionType.Smart &&
                operation.Context.Iterator.Count != -1 &&
                operation.Context.Iterator.Count < operation.TemporaryTableMinRecord &&
                !operation.ValidateNoDuplicateKey;

            useWorkingTable = isSmallBatch || operation.Resolution == ResolutionType.WorkingTable;
        }

        // True is returned unless the operation has encrypted columns and the context also
        // supports column encryption.
        if (useWorkingTable && !SkipTableCreation)
        {
            return !operation.HasColumnEncrypted || !operation.Context.SupportsColumnEncryption;
        }

        return false;
    }

    /// <summary>
    /// A false result from NeedsTempTableForDelete builds the multi-step temporary-table plan. A
    /// true result builds one DirectStatement per iterator.
    /// </summary>
    public List<BulkOperationContext> CreateDeleteBatches(List<AccessorIteratorBase> partitionList)
    {
        if (!NeedsTempTableForDelete())
        {
            return CreateDeleteBatchesWithTempTable(partitionList);
        }

        return CreateDeleteBatchesWithTableName(partitionList);
    }

    /// <summary>
    /// A fresh name is generated per iterator and passed as TableName on the single DirectStatement
    /// step. Generating it also updates the operation's provisional name.
    /// </summary>
    public List<BulkOperationContext> CreateDeleteBatchesWithTableName(List<AccessorIteratorBase> partitionList)
    {
        List<BulkOperationContext> result = new List<BulkOperationContext>();
        foreach (AccessorIteratorBase listLine in partitionList)
        {
            string temporaryTableName = GenerateTemporaryTableName(operation);
            result.Add(new BulkOperationContext() { Kind = BatchKind.DirectStatement, BulkOperation = operation, BatchSize = operation.Context.BatchSize, Iterator = listLine, TableName = temporaryTableName });
        }

        return result;
    }

    /// <summary>
    /// Per iterator, steps come in a fixed order. The table is created first, then filled by bulk
    /// copy, then checked for duplicate keys, then used by the action, and finally dropped. Moving
    /// the drop or the copy would leave a later step without its table or its rows.
    /// </summary>
    public List<BulkOperationContext> CreateDeleteBatchesWithTempTable(List<AccessorIteratorBase> partitionList)
    {
        List<BulkOperationContext> result = new List<BulkOperationContext>();
        foreach (AccessorIteratorBase listLine in partitionList)
        {
            string temporaryTableName = GenerateTemporaryTableName(operation);

            // With a fixed TemporaryTableName and TemporaryTableCreate false, no create step is
            // emitted, so the table is expected to exist already. Such a fixed name is also
            // returned unchanged for every iterator, so all iterators share one table.
            if (operation.TemporaryTableCreate || string.IsNullOrWhiteSpace(operation.TemporaryTableName))
                result.Add(new BulkOperationContext() { Kind = BatchKind.CreateTemporaryTable, BulkOperation = operation, TableName = temporaryTableName });

            // Only the copy and the action steps carry the iterator. The create, validate and drop
            // steps work on the table name alone.
            result.Add(new BulkOperationContext() { Kind = BatchKind.BulkCopyToTemporaryTable, BulkOperation = operation, TableName = temporaryTableName, Iterator = listLine });

            if (operation.ValidateNoDuplicateKey)
                result.Add(new BulkOperationContext() { Kind = BatchKind.ValidateDuplicateKey, BulkOperation = operation, TableName = temporaryTableName });

            result.Add(new BulkOperationContext() { Kind = BatchKind.Action, BulkOperation = operation, TableName = temporaryTableName, BatchSize = operation.Context.BatchSize, Iterator = listLine });

            // When TemporaryTablePersist is set, the table is left in place after the action.
            if (!operation.TemporaryTablePersist)
                result.Add(new BulkOperationContext() { Kind = BatchKind.DropTemporaryTable, BulkOperation = operation, TableName = temporaryTableName });
        }

        return result;
    }

    /// <summary>
    /// Returns true only if the BulkCopyDisabled field is true, DisableSqlBulkCopyDirect is off,
    /// staging columns exist and SkipInsertForInternalFeatures is off. For the SQL Server family
    /// with IsCheckConstraintOnInsertDisabled, nothing more is checked. Any other provider also
    /// needs bulk copy options or a key-safe insert, ThrowException error mode and no LINQ insert
    /// mode.
    /// </summary>
    public bool UseDirectInsert()
    {
        // Both branches of the condition read StagingColumns. The value is true whenever that list
        // has at least one column.
        bool hasItemsToInsert = (operation.WithBulkCopyMappingInput ? operation.Context.StagingColumns : operation.Context.StagingColumns).Count > 0;
        bool fourBoolean = BulkCopyDisabled && !operation.DisableSqlBulkCopyDirect && hasItemsToInsert;
        bool notSkip = fourBoolean && !operation.InternalOptions.SkipInsertForInternalFeatures;
        // Holds only when check constraints on insert are disabled and the provider is one of the
        // four SQL Server-based provider types.
        bool isSqlServerDirect =
            operation.IsCheckConstraintOnInsertDisabled &&
            (
            operation.Provider == ProviderType.SqlServer ||
            operation.Provider == ProviderType.GlimpseSqlServer ||
            operation.Provider == ProviderType.HibernatingRhinosAppenderSqlServer ||
            operation.Provider == ProviderType.MiniProfilerSqlServer
            );
        // Counts as set only when nested mapping is off and SqlBulkCopyOptions has a value.
        bool hasBulkCopyOptions = !operation.AllowNestedMapping && operation.SqlBulkCopyOptions.HasValue;

        bool isKeySafe = false;
        // Key safety is only ever granted under Smart resolution. Any other resolution leaves
        // isKeySafe false.
        if (operation.Resolution == ResolutionType.Smart)
        {
            // A count of -1 is never treated as small, so an unknown count passes this gate.
            // Example: Count 500 with TemporaryTableMinRecord 20 is not small, so the feature
            // checks below run.
            bool isSmallBatch = operation.Context.Iterator.Count != -1 && operation.Context.Iterator.Count < operation.TemporaryTableMinRecord;
            if (!isSmallBatch || SkipTableCreation)
            {
                if (operation.Context.OutputMappings.Count == 0 &&
                    !operation.UseAudit &&
                    !operation.HasColumnFormulas &&
                    !operation.AllowDuplicateKeys &&
                    !operation.UsePostgreSqlInsertOverridingSystemValue &&
                    !operation.UsePostgreSqlInsertOverridingUserValue &&
                    !operation.Context.HasIdentityColumn &&
                    operation.RetryCount == 0 &&
                    string.IsNullOrEmpty(operation.InsertPrimaryKeyAndFormula) &&
                    string.IsNullOrEmpty(operation.InsertStagingTableFilterFormula) &&
                    string.IsNullOrEmpty(operation.InsertNotMatchedAndFormula) &&
                    !operation.ValidateNoDuplicateKey)
                {
                    // Every listed feature must be absent; any output mapping, audit, formula,
                    // retry or identity column keeps isKeySafe false. Even then, an insert trigger
                    // on the destination table keeps it false.
                    isKeySafe = !operation.Context.Table.HasInsertTrigger;
                }
            }
        }

        // A false notSkip ends the decision here, whatever the provider.
        bool result = notSkip;
        if (result && !isSqlServerDirect)
        {
            result = (hasBulkCopyOptions || isKeySafe) &&
                operation.ErrorMode == ErrorModeType.ThrowException &&
                !operation.InsertUsingLinqMode;
        }

        return result;
    }

    /// <summary>
    /// Same rule as NeedsTempTableForDelete, with one more requirement before true can be returned:
    /// SkipInsertForInternalFeatures must be off.
    /// </summary>
    public bool NeedsTempTableForInsert()
    {
        bool useWorkingTable = true;
        if (SkipResolutionCheck)
        {
            bool isSmallBatch = operation.Resolution == ResolutionType.Smart &&
                operation.Context.Iterator.Count != -1 &&
                operation.Context.Iterator.Count < operation.TemporaryTableMinRecord &&
                !operation.ValidateNoDuplicateKey;

            useWorkingTable = isSmallBatch || operation.Resolution == ResolutionType.WorkingTable;
        }

        if (useWorkingTable && !operation.InternalOptions.SkipInsertForInternalFeatures && !SkipTableCreation)
        {
            return !operation.HasColumnEncrypted || !operation.Context.SupportsColumnEncryption;
        }

        return false;
    }

    /// <summary>
    /// The order of tests matters. Direct insert wins first, then a true NeedsTempTableForInsert
    /// gives DirectStatement steps, and every remaining case gets the temporary-table plan.
    /// </summary>
    public List<BulkOperationContext> CreateInsertBatches(List<AccessorIteratorBase> partitionList)
    {
        List<BulkOperationContext> result;
        if (UseDirectInsert())
        {
            result = CreateDirectInsertBatches(partitionList);
        }
        else if (NeedsTempTableForInsert())
        {
            result = CreateInsertBatchesWithTableName(partitionList);
        }
        else
        {
            result = CreateInsertBatchesWithTempTable(partitionList);
        }

        return result;
    }

    /// <summary>
    /// One BulkCopy step per iterator, with no table name. The rows go straight to the destination
    /// without a temporary table.
    /// </summary>
    public List<BulkOperationContext> CreateDirectInsertBatches(List<AccessorIteratorBase> partitionList)
    {
        List<BulkOperationContext> result = new List<BulkOperationContext>();
        foreach (AccessorIteratorBase listLine in partitionList)
            result.Add(new BulkOperationContext() { Kind = BatchKind.BulkCopy, BulkOperation = operation, BatchSize = operation.Context.BatchSize, Iterator = listLine });

        return result;
    }

    /// <summary>
    /// Same shape as the delete variant: one DirectStatement per iterator, each with a freshly
    /// generated table name.
    /// </summary>
    public List<BulkOperationContext> CreateInsertBatchesWithTableName(List<AccessorIteratorBase> partitionList)
    {
        List<BulkOperationContext> result = new List<BulkOperationContext>();
        foreach (AccessorIteratorBase listLine in partitionList)
        {
            string temporaryTableName = GenerateTemporaryTableName(operation);
            result.Add(new BulkOperationContext() { Kind = BatchKind.DirectStatement, BulkOperation = operation, BatchSize = operation.Context.BatchSize, Iterator = listLine, TableName = temporaryTableName });
        }

        return result;
    }

    /// <summary>
    /// Follows the same create, copy, validate, action and drop order as the other temp-table
    /// builders. When SkipInsertForInternalFeatures is set, only the create and copy steps are
    /// emitted.
    /// </summary>
    public List<BulkOperationContext> CreateInsertBatchesWithTempTable(List<AccessorIteratorBase> partitionList)
    {
        List<BulkOperationContext> result = new List<BulkOperationContext>();
        foreach (AccessorIteratorBase listLine in partitionList)
        {
            string temporaryTableName = GenerateTemporaryTableName(operation);

            if (operation.TemporaryTableCreate || string.IsNullOrWhiteSpace(operation.TemporaryTableName))
            {
                // The first iterator writes its generated name into the shared ToCopyTableName
                // builder. Later iterators find it non-empty and reuse that name, so all copies
                // land in one table whose name the builder's holder can read. If the builder is
                // null, each iterator keeps its own name.
                if (operation.InternalOptions.SkipInsertForInternalFeatures)
                {
                    StringBuilder toCopyTableName = operation.InternalOptions.ToCopyTableName;
                    if (toCopyTableName != null)
                    {
                        // The create step below is still added when an existing name is reused,
                        // naming the same table again.
                        string existingTableName = toCopyTableName.ToString();
                        if (string.IsNullOrEmpty(existingTableName))
                            operation.InternalOptions.ToCopyTableName.Append(temporaryTableName);
                        else
                            temporaryTableName = existingTableName;
                    }
                }

                result.Add(new BulkOperationContext() { Kind = BatchKind.CreateTemporaryTable, BulkOperation = operation, TableName = temporaryTableName });
            }

            result.Add(new BulkOperationContext() { Kind = BatchKind.BulkCopyToTemporaryTable, BulkOperation = operation, TableName = temporaryTableName, Iterator = listLine });

            // Skipping these steps leaves the filled table in place, because no action or drop
            // step is emitted for it.
            if (!operation.InternalOptions.SkipInsertForInternalFeatures)
            {
                if (operation.ValidateNoDuplicateKey)
                    result.Add(new BulkOperationContext() { Kind = BatchKind.ValidateDuplicateKey, BulkOperation = operation, TableName = temporaryTableName });

                result.Add(new BulkOperationContext() { Kind = BatchKind.Action, BulkOperation = operation, TableName = temporaryTableName, BatchSize = operation.Context.BatchSize, Iterator = listLine });

                if (!operation.TemporaryTablePersist)
                    result.Add(new BulkOperationContext() { Kind = BatchKind.DropTemporaryTable, BulkOperation = operation, TableName = temporaryTableName });
            }
        }

        return result;
    }

    /// <summary>
    /// Same rule as NeedsTempTableForDelete: resolution, then SkipTableCreation, then column
    /// encryption.
    /// </summary>
    public bool NeedsTempTableForMerge()
    {
        bool useWorkingTable = true;
        if (SkipResolutionCheck)
        {
            bool isSmallBatch = operation.Resolution == ResolutionType.Smart &&
                operation.Context.Iterator.Count != -1 &&
                operation.Context.Iterator.Count < operation.TemporaryTableMinRecord &&
                !operation.ValidateNoDuplicateKey;

            useWorkingTable = isSmallBatch || operation.Resolution == ResolutionType.WorkingTable;
        }

        if (useWorkingTable && !SkipTableCreation)
        {
            return !operation.HasColumnEncrypted || !operation.Context.SupportsColumnEncryption;
        }

        return false;
    }

    /// <summary>
    /// A false result builds the temporary-table plan; a true result builds one DirectStatement per
    /// iterator.
    /// </summary>
    public List<BulkOperationContext> CreateMergeBatches(List<AccessorIteratorBase> partitionList)
    {
        if (!NeedsTempTableForMerge())
        {
            return CreateMergeBatchesWithTempTable(partitionList);
        }

        return CreateMergeBatchesWithTableName(partitionList);
    }

    public List<BulkOperationContext> CreateMergeBatchesWithTableName(List<AccessorIteratorBase> partitionList)
    {
        List<BulkOperationContext> result = new List<BulkOperationContext>();
        foreach (AccessorIteratorBase listLine in partitionList)
        {
            string temporaryTableName = GenerateTemporaryTableName(operation);
            result.Add(new BulkOperationContext() { Kind = BatchKind.DirectStatement, BulkOperation = operation, BatchSize = operation.Context.BatchSize, Iterator = listLine, TableName = temporaryTableName });
        }

        return result;
    }

    /// <summary>
    /// Same five-step sequence per iterator as the delete and update temp-table builders.
    /// </summary>
    public List<BulkOperationContext> CreateMergeBatchesWithTempTable(List<AccessorIteratorBase> partitionList)
    {
        List<BulkOperationContext> result = new List<BulkOperationContext>();
        foreach (AccessorIteratorBase listLine in partitionList)
        {
            string temporaryTableName = GenerateTemporaryTableName(operation);

            if (operation.TemporaryTableCreate || string.IsNullOrWhiteSpace(operation.TemporaryTableName))
                result.Add(new BulkOperationContext() { Kind = BatchKind.CreateTemporaryTable, BulkOperation = operation, TableName = temporaryTableName });

            result.Add(new BulkOperationContext() { Kind = BatchKind.BulkCopyToTemporaryTable, BulkOperation = operation, TableName = temporaryTableName, Iterator = listLine });

            if (operation.ValidateNoDuplicateKey)
                result.Add(new BulkOperationContext() { Kind = BatchKind.ValidateDuplicateKey, BulkOperation = operation, TableName = temporaryTableName });

            result.Add(new BulkOperationContext() { Kind = BatchKind.Action, BulkOperation = operation, TableName = temporaryTableName, BatchSize = operation.Context.BatchSize, Iterator = listLine });

            if (!operation.TemporaryTablePersist)
                result.Add(new BulkOperationContext() { Kind = BatchKind.DropTemporaryTable, BulkOperation = operation, TableName = temporaryTableName });
        }

        return result;
    }

    /// <summary>
    /// All conditions must hold: the ParallelDisabled field and UseParallel are both true, and the
    /// count exceeds ParallelMinRecord unless that minimum is 0. The batch count must also exceed
    /// ParallelMinBatch unless ParallelBatchByTask is 0, and Synchronize is always excluded.
    /// </summary>
    public bool CanRunInParallel()
    {
        if (ParallelDisabled && operation.UseParallel)
        {
            if (operation.ParallelMinRecord == 0 || operation.Context.Iterator.Count > operation.ParallelMinRecord)
            {
                // Ceiling division gives the number of batches. Example: Count 10500 and BatchSize
                // 1000 give (10500 + 999) / 1000 = 11, which passes when ParallelMinBatch is 10.
                if (operation.ParallelBatchByTask == 0 ||
                    (operation.Context.Iterator.Count + operation.Context.BatchSize - 1) / operation.Context.BatchSize > operation.ParallelMinBatch)
                {
                    return operation.Action != BulkOperationActionType.Synchronize;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Returns the input list unchanged when parallel execution is not allowed.
    /// </summary>
    public List<List<AccessorIteratorBase>> ApplyParallelSplit(List<List<AccessorIteratorBase>> partitionList)
    {
        if (CanRunInParallel())
        {
            partitionList = SplitIntoParallelBatches(partitionList);
        }
        return partitionList;
    }

    /// <summary>
    /// Each chunk, or each unsplit iterator, is placed in its own single-element list. Execute
    /// therefore sees several partitions and wraps each one's steps in a Group.
    /// </summary>
    public List<List<AccessorIteratorBase>> SplitIntoParallelBatches(List<List<AccessorIteratorBase>> partitionList)
    {
        List<List<AccessorIteratorBase>> result = new List<List<AccessorIteratorBase>>();

        int generatedBatchSize = operation.Context.BatchSize;
        // If the product overflows int, the plain BatchSize is kept. Example: BatchSize 1000 with
        // ParallelBatchByTask 4 gives chunks of 4000 rows.
        try { generatedBatchSize = checked(operation.Context.BatchSize * operation.ParallelBatchByTask); }
        catch (Exception) { }

        foreach (List<AccessorIteratorBase> listLine in partitionList)
        {
            foreach (AccessorIteratorBase listLine1 in listLine)
            {
                // Example: Count 10000 with a chunk size of 4000 is split; Take(4000) is called
                // repeatedly until Position reaches 9999.
                if (listLine1.Count > generatedBatchSize)
                {
                    // The loop ends only when Position reaches Count - 1, so every Take call
                    // must move Index forward. Otherwise this loop never ends.
                    while (listLine1.Position < listLine1.Count - 1)
                        result.Add(new List<AccessorIteratorBase>() { listLine1.Take(generatedBatchSize) });
                }
                else
                {
                    // An iterator no larger than the chunk size is passed on as is, in a list of
                    // its own.
                    result.Add(new List<AccessorIteratorBase>() { listLine1 });
                }
            }
        }

        return result;
    }

    /// <summary>
    /// Synchronize is never split for parallel runs, since CanRunInParallel returns false for it.
    /// </summary>
    public List<BulkOperationContext> CreateSynchronizeBatches(List<AccessorIteratorBase> partitionList)
    {
        List<BulkOperationContext> result = new List<BulkOperationContext>();
        foreach (AccessorIteratorBase listLine in partitionList)
        {
            string temporaryTableName = GenerateTemporaryTableName(operation);

            // For the MySQL and SQLite provider types, a single DirectStatement carrying the
            // generated name replaces the whole temp-table sequence.
            if (operation.Provider == ProviderType.MySql ||
                operation.Provider == ProviderType.MySqlDevArt ||
                operation.Provider == ProviderType.MySqlConnector ||
                operation.Provider == ProviderType.SQLite ||
                operation.Provider == ProviderType.SQLiteMicrosoft ||
                operation.Provider == ProviderType.SQLiteDevArt)
            {
                result.Add(new BulkOperationContext() { Kind = BatchKind.DirectStatement, BulkOperation = operation, BatchSize = operation.Context.BatchSize, Iterator = listLine, TableName = temporaryTableName });
                continue;
            }

            // Every other provider gets the standard create, copy, validate, action and drop
            // sequence.
            if (operation.TemporaryTableCreate || string.IsNullOrWhiteSpace(operation.TemporaryTableName))
                result.Add(new BulkOperationContext() { Kind = BatchKind.CreateTemporaryTable, BulkOperation = operation, TableName = temporaryTableName });

            result.Add(new BulkOperationContext() { Kind = BatchKind.BulkCopyToTemporaryTable, BulkOperation = operation, TableName = temporaryTableName, Iterator = listLine });

            if (operation.ValidateNoDuplicateKey)
                result.Add(new BulkOperationContext() { Kind = BatchKind.ValidateDuplicateKey, BulkOperation = operation, TableName = temporaryTableName });

            result.Add(new BulkOperationContext() { Kind = BatchKind.Action, BulkOperation = operation, TableName = temporaryTableName, BatchSize = operation.Context.BatchSize, Iterator = listLine });

            if (!operation.TemporaryTablePersist)
                result.Add(new BulkOperationContext() { Kind = BatchKind.DropTemporaryTable, BulkOperation = operation, TableName = temporaryTableName });
        }

        return result;
    }

    /// <summary>
    /// True only when more than one batch per table is requested and the action is not Synchronize.
    /// Execute also uses this to decide on a Parallel wrapper.
    /// </summary>
    public bool UsesMultipleTasks()
    {
        return operation.TemporaryTableBatchByTable > 1 &&
            operation.Action != BulkOperationActionType.Synchronize;
    }

    /// <summary>
    /// Returns the input list unchanged when UsesMultipleTasks is false.
    /// </summary>
    public List<List<AccessorIteratorBase>> ApplyTaskSplit(List<List<AccessorIteratorBase>> partitionList)
    {
        if (UsesMultipleTasks())
        {
            partitionList = SplitBatchesByTask(partitionList);
        }
        return partitionList;
    }

    /// <summary>
    /// Sources are tried in priority order: an explicit TemporaryTableName, then same-name mode,
    /// then the Guid, HashGuid or Sequence naming. Every caller here passes operation, so op and
    /// the operation field are the same object.
    /// </summary>
    public string GenerateTemporaryTableName(BulkOperation op)
    {
        string defaultTemporaryTableName = "";

        // An explicit name is used as given on every call, so repeated calls yield the same table
        // name.
        if (!string.IsNullOrEmpty(op.TemporaryTableName))
        {
            defaultTemporaryTableName = op.TemporaryTableName;
        }
        else if (op.TemporaryTableUseSameName)
        {
            // Every character outside ASCII letters and digits becomes an underscore. Example:
            // "dbo.Orders" becomes "dbo_Orders".
            Regex regex = new Regex("[^a-zA-Z0-9]");
            string tableNameValid = regex.Replace(op.DestinationTableName, "_");

            // Example: "dbo_Orders" gives "#ZZZ_{ZZZ_action}_dbo_Orders", and the placeholder step
            // below turns it into "#ZZZ_insert_dbo_Orders" for an insert.
            defaultTemporaryTableName = "#ZZZ_" + ActionPlaceholder + "_" + tableNameValid;
        }
        else if (TemporaryTableNaming == TemporaryTableNameGenerationType.Guid)
        {
            // Guid.ToString() yields hyphen-separated hex groups; each hyphen is replaced with an
            // underscore so the result is a plain identifier.
            string prefix = "QuaroRix_";
            Guid guid = Guid.NewGuid();
            defaultTemporaryTableName = prefix + guid.ToString().Replace("-", "_");
        }
        else if (TemporaryTableNaming == TemporaryTableNameGenerationType.HashGuid)
        {
            // Same as the Guid branch, except the leading # marks a local temporary table on SQL
            // Server.
            string prefix = "#QuaroRix_";
            Guid guid = Guid.NewGuid();
            defaultTemporaryTableName = prefix + guid.ToString().Replace("-", "_");
        }
        else if (TemporaryTableNaming == TemporaryTableNameGenerationType.Sequence)
        {
            // The counter part keeps names distinct within the process; the random suffix
            // separates names across processes that restart the counter.
            Random randomFileNumber = new Random();

            defaultTemporaryTableName = "QUARORIX_" + Interlocked.Increment(ref TempNameCounter) + "_" + randomFileNumber.Next(0, int.MaxValue);
            // The name is cut to at most 30 characters. "QUARORIX_" plus a counter of up to 10
            // digits plus "_" plus a random number of up to 10 digits is at most 30, so the cut
            // normally removes nothing.
            defaultTemporaryTableName = defaultTemporaryTableName.Substring(0, Math.Min(defaultTemporaryTableName.Length, 30));
        }

        // A non-empty TemporaryTableSchemaName is joined to the name with a dot.
        string temporaryTableNameFinal = string.IsNullOrEmpty(operation.TemporaryTableSchemaName) ? defaultTemporaryTableName : operation.TemporaryTableSchemaName + "." + defaultTemporaryTableName;

        // The search ignores case, so a user-supplied name or schema containing the placeholder
        // text is also rewritten.
        int pos = temporaryTableNameFinal.IndexOf(ActionPlaceholder, StringComparison.OrdinalIgnoreCase);
        if (pos != -1)
        {
            string temporaryTableNameFinalStart = temporaryTableNameFinal.Substring(0, pos);
            string temporaryTableNameFinalEnd = temporaryTableNameFinal.Substring(pos + ActionPlaceholder.Length);
            // Only the first occurrence of the placeholder is replaced. Example: Action Merge
            // inserts "merge".
            temporaryTableNameFinal = temporaryTableNameFinalStart + op.Action.ToString().ToLowerInvariant() + temporaryTableNameFinalEnd;
        }

        // Each call overwrites the provisional name, so after planning it holds the last name
        // generated.
        operation.TemporaryTableNameProvisional = temporaryTableNameFinal;

        return temporaryTableNameFinal;
    }

    /// <summary>
    /// Unlike SplitIntoParallelBatches, each input partition stays one output partition. Its
    /// iterators are cut into chunks inside that same list, so the partition count does not change.
    /// </summary>
    public List<List<AccessorIteratorBase>> SplitBatchesByTask(List<List<AccessorIteratorBase>> partitionList)
    {
        List<List<AccessorIteratorBase>> result = new List<List<AccessorIteratorBase>>();

        // 1000000 is used only when the product below overflows int. Otherwise the chunk size is
        // BatchSize times TemporaryTableBatchByTable; example: 5000 × 3 = 15000.
        int generatedBatchSize =
            1000000;
        try
        {
            generatedBatchSize = checked(operation.Context.BatchSize * operation.TemporaryTableBatchByTable);
        }
        catch (Exception)
        {
        }

        foreach (List<AccessorIteratorBase> listLine in partitionList)
        {
            List<AccessorIteratorBase> listLines1 = new List<AccessorIteratorBase>();
            // The output list is added before it is filled, so every input partition yields one
            // output partition, even an empty one.
            result.Add(listLines1);

            foreach (AccessorIteratorBase listLine1 in listLine)
            {
                // Iterators larger than the chunk size are cut with repeated Take calls until
                // Position reaches Count - 1; smaller ones are kept whole.
                if (listLine1.Count > generatedBatchSize)
                {
                    while (listLine1.Position < listLine1.Count - 1)
                        listLines1.Add(listLine1.Take(generatedBatchSize));
                }
                else
                {
                    listLines1.Add(listLine1);
                }
            }
        }

        return result;
    }

    /// <summary>
    /// Emits one DirectStatement per iterator with no temporary table name, as in
    /// CreateDeleteFromQueryBatches.
    /// </summary>
    public List<BulkOperationContext> CreateUpdateFromQueryBatches(List<AccessorIteratorBase> partitionList)
    {
        List<BulkOperationContext> result = new List<BulkOperationContext>();
        foreach (AccessorIteratorBase listLine in partitionList)
            result.Add(new BulkOperationContext() { Kind = BatchKind.DirectStatement, BulkOperation = operation, BatchSize = operation.Context.BatchSize, Iterator = listLine });

        return result;
    }

    /// <summary>
    /// Same rule as NeedsTempTableForDelete: resolution, then SkipTableCreation, then column
    /// encryption.
    /// </summary>
    public bool NeedsTempTableForUpdate()
    {
        bool useWorkingTable = true;
        if (SkipResolutionCheck)
        {
            bool isSmallBatch = operation.Resolution == ResolutionType.Smart &&
                operation.Context.Iterator.Count != -1 &&
                operation.Context.Iterator.Count < operation.TemporaryTableMinRecord &&
                !operation.ValidateNoDuplicateKey;

            useWorkingTable = isSmallBatch || operation.Resolution == ResolutionType.WorkingTable;
        }

        if (useWorkingTable && !SkipTableCreation)
        {
            return !operation.HasColumnEncrypted || !operation.Context.SupportsColumnEncryption;
        }

        return false;
    }

    /// <summary>
    /// A false result builds the temporary-table plan; a true result builds one DirectStatement per
    /// iterator.
    /// </summary>
    public List<BulkOperationContext> CreateUpdateBatches(List<AccessorIteratorBase> partitionList)
    {
        if (!NeedsTempTableForUpdate())
        {
            return CreateUpdateBatchesWithTempTable(partitionList);
        }

        return CreateUpdateBatchesWithTableName(partitionList);
    }

    public List<BulkOperationContext> CreateUpdateBatchesWithTableName(List<AccessorIteratorBase> partitionList)
    {
        List<BulkOperationContext> result = new List<BulkOperationContext>();
        foreach (AccessorIteratorBase listLine in partitionList)
        {
            string temporaryTableName = GenerateTemporaryTableName(operation);
            result.Add(new BulkOperationContext() { Kind = BatchKind.DirectStatement, BulkOperation = operation, BatchSize = operation.Context.BatchSize, Iterator = listLine, TableName = temporaryTableName });
        }

        return result;
    }

    /// <summary>
    /// Same five-step sequence per iterator as the delete and merge temp-table builders.
    /// </summary>
    public List<BulkOperationContext> CreateUpdateBatchesWithTempTable(List<AccessorIteratorBase> partitionList)
    {
        List<BulkOperationContext> result = new List<BulkOperationContext>();
        foreach (AccessorIteratorBase listLine in partitionList)
        {
            string temporaryTableName = GenerateTemporaryTableName(operation);

            if (operation.TemporaryTableCreate || string.IsNullOrWhiteSpace(operation.TemporaryTableName))
                result.Add(new BulkOperationContext() { Kind = BatchKind.CreateTemporaryTable, BulkOperation = operation, TableName = temporaryTableName });

            result.Add(new BulkOperationContext() { Kind = BatchKind.BulkCopyToTemporaryTable, BulkOperation = operation, TableName = temporaryTableName, Iterator = listLine });

            if (operation.ValidateNoDuplicateKey)
                result.Add(new BulkOperationContext() { Kind = BatchKind.ValidateDuplicateKey, BulkOperation = operation, TableName = temporaryTableName });

            result.Add(new BulkOperationContext() { Kind = BatchKind.Action, BulkOperation = operation, TableName = temporaryTableName, BatchSize = operation.Context.BatchSize, Iterator = listLine });

            if (!operation.TemporaryTablePersist)
                result.Add(new BulkOperationContext() { Kind = BatchKind.DropTemporaryTable, BulkOperation = operation, TableName = temporaryTableName });
        }

        return result;
    }
}
