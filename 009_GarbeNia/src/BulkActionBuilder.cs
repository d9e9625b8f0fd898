/*
 * Turns one BulkOperation into a list of BulkBatch entries that describe how its data is to be
 * processed. Execute starts from a single group holding the context's Options source and may split
 * it into per-task groups for parallel runs. It then picks a builder by ActionType for each group,
 * wraps multi-action results in a Chunked batch when table batching applies, and wraps each group
 * in a Parallel batch when there is more than one group. Builders that need a table name call
 * GenerateTemporaryTableName. That call bumps a static counter shared by every instance and also
 * writes the name into Operation.EncodingName. The flag fields and Operation must be set before
 * Execute runs.
 */
using GarbeNia;
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

/// <summary>
/// Holds per-run switches plus the operation being planned; every builder reads Operation and its
/// Context directly, so Operation must be non-null before any public method is called.
/// </summary>
internal class BulkActionBuilder
{
    /// <summary>
    /// Shared by all instances and only changed through Interlocked.Increment, so concurrent
    /// builders in Sequence mode never draw the same number.
    /// </summary>
    public static int TemporaryTableSequence;
    /// <summary>
    /// CanInsertDirect needs this to be true, together with DisableSqlBulkCopyDirect being false,
    /// before a direct insert is even considered.
    /// </summary>
    internal bool IsBulkCopyDisabled;
    internal bool ParallelEnabled;
    /// <summary>
    /// When false, IsWorkingTableResolution returns true at once and the Resolution and
    /// record-count checks are skipped.
    /// </summary>
    internal bool UseResolutionCheck;
    /// <summary>
    /// When true, the temp-table tests for Delete, Update, Merge and Insert all return false. In
    /// CanInsertDirect it also lets the staging checks run even when there are too few records.
    /// </summary>
    internal bool DisableIdentityInsert;
    internal BulkOperation Operation;
    /// <summary>
    /// Defaults to Sequence; GenerateTemporaryTableName consults it only when no explicit name is
    /// set and TemporaryTableUseSameName is off.
    /// </summary>
    internal TemporaryTableNameGenerationType TemporaryTableNameMode = TemporaryTableNameGenerationType.Sequence;

    /// <summary>
    /// Each Is* predicate compares Operation.ActionType with one enum value; Execute tests them in
    /// a fixed order and uses the first that matches.
    /// </summary>
    public bool IsDelete()
    {
        return Operation.ActionType == BulkOperationActionType.Delete;
    }

    public bool IsDeleteFromQuery()
    {
        return Operation.ActionType == BulkOperationActionType.DeleteFromQuery;
    }

    public bool IsInsert()
    {
        return Operation.ActionType == BulkOperationActionType.Insert;
    }

    public bool IsMerge()
    {
        return Operation.ActionType == BulkOperationActionType.Merge;
    }

    public bool IsSynchronize()
    {
        return Operation.ActionType == BulkOperationActionType.Synchronize;
    }

    public bool IsUpdate()
    {
        return Operation.ActionType == BulkOperationActionType.Update;
    }

    public bool IsUpdateFromQuery()
    {
        return Operation.ActionType == BulkOperationActionType.UpdateFromQuery;
    }

    /// <summary>
    /// Returns the top-level batch list; with one group the builder's actions are returned flat,
    /// and with several each group becomes one Parallel batch.
    /// </summary>
    public List<BulkBatch> Execute()
    {
        List<BulkBatch> contextActions = new List<BulkBatch>();
        // The whole Options source starts as the only group, so without a parallel split the loop
        // below runs exactly once.
        List<List<DataSource2>> dataSourcesList = new List<List<DataSource2>> { new List<DataSource2> { Operation.Context.Options } };
        // Replaces the list only when ShouldRunInParallel holds; each resulting group then holds
        // one slice.
        dataSourcesList = ApplyParallelSplit(dataSourcesList);

        foreach (List<DataSource2> dataSources in dataSourcesList)
        {
            // Stays null when ActionType matches none of the branches, which the check below turns
            // into an exception.
            List<BulkBatch> subContextActions = null;

            if (IsInsert())
            {
                subContextActions = BuildInsertActions(dataSources);
            }
            else if (IsUpdate())
            {
                subContextActions = BuildUpdateActions(dataSources);
            }
            else if (IsDelete())
            {
                subContextActions = BuildDeleteActions(dataSources);
            }
            else if (IsMerge())
            {
                subContextActions = BuildMergeActions(dataSources);
            }
            else if (IsSynchronize())
            {
                subContextActions = BuildSynchronizeActions(dataSources);
            }
            else if (IsDeleteFromQuery())
            {
                subContextActions = CreateDeleteFromQueryActions(dataSources);
            }
            else if (IsUpdateFromQuery())
            {
                subContextActions = CreateUpdateActions(dataSources);
            }

            if (subContextActions == null)
                throw new Exception("Actions could not been resolved.");

            // With table batching on and at least two actions, the group's actions become children
            // of one Chunked batch sized by the product computed here.
            if (ShouldSplitBatches() && subContextActions.Count > 1)
            {
                int actualBatchSize = Operation.Context.BatchSize;
                try
                {
                    // Checked multiplication makes an overflow throw; the empty catch then keeps
                    // the plain BatchSize. For example, BatchSize 5000 and TemporaryTableBatchByTableSetting 4 give 20000,
                    // but a product above int.MaxValue falls back to 5000.
                    actualBatchSize = checked(Operation.Context.BatchSize * Operation.TemporaryTableBatchByTableSetting);
                }
                catch (Exception)
                {
                }

                var wrapAction = new BulkBatch
                {
                    Configuration = BatchOptions.Chunked,
                    ChildBatches = subContextActions,
                    Mappings = Operation.Context.Options,
                    BatchSize = actualBatchSize
                };
                subContextActions = new List<BulkBatch> { wrapAction };
            }

            // Checks the number of groups rather than the number of actions, so a single group
            // adds its actions even when there are many.
            if (dataSourcesList.Count == 1)
            {
                contextActions.AddRange(subContextActions);
            }
            else
            {
                var block = new BulkBatch
                {
                    Configuration = BatchOptions.Parallel,
                    ChildBatches = subContextActions
                };
                contextActions.Add(block);
            }
        }

        return contextActions;
    }

    /// <summary>
    /// Decides whether the working-table path applies: always when the check is off, and for small
    /// unvalidated data, else only when Resolution is WorkingTable. For example, Resolution None,
    /// Count 50 and TemporaryTableMinRecord 100 with no duplicate validation gives true; a Count of
    /// -1 never meets the small-data branch.
    /// </summary>
    private bool IsWorkingTableResolution()
    {
        if (!UseResolutionCheck)
        {
            return true;
        }

        if (Operation.Resolution == ResolutionType.None &&
            Operation.Context.Options.Count != -1 &&
            Operation.Context.Options.Count < Operation.TemporaryTableMinRecord &&
            Operation.ValidateNoDuplicateKey == false)
        {
            return true;
        }

        return Operation.Resolution == ResolutionType.WorkingTable;
    }

    /// <summary>
    /// Appends the multi-step sequence that Delete, Merge, Synchronize and Update share, all
    /// pointed at one table name. The steps are Update when the table is to be created or no name
    /// was set, Single with the data, Custom when duplicate keys are validated, FullBatch sized by
    /// BatchSize, and Delete unless the table is persisted.
    /// </summary>
    private void AddTemporaryTableActions(List<BulkBatch> contextActions, DataSource2 dataSource, string targetTableName)
    {
        if (Operation.TemporaryTableCreate || string.IsNullOrWhiteSpace(Operation.TemporaryTableName))
        {
            contextActions.Add(new BulkBatch { Configuration = BatchOptions.Update, Operation = Operation, TableName = targetTableName });
        }

        contextActions.Add(new BulkBatch { Configuration = BatchOptions.Single, Operation = Operation, TableName = targetTableName, Mappings = dataSource });

        if (Operation.ValidateNoDuplicateKey)
        {
            contextActions.Add(new BulkBatch { Configuration = BatchOptions.Custom, Operation = Operation, TableName = targetTableName });
        }

        contextActions.Add(new BulkBatch { Configuration = BatchOptions.FullBatch, Operation = Operation, TableName = targetTableName, BatchSize = Operation.Context.BatchSize, Mappings = dataSource });

        if (Operation.TemporaryTablePersist == false)
        {
            contextActions.Add(new BulkBatch { Configuration = BatchOptions.Delete, Operation = Operation, TableName = targetTableName });
        }
    }

    #region DeleteFromQuery

    /// <summary>
    /// Adds one Batch per source with no table name; used for DeleteFromQuery.
    /// </summary>
    public List<BulkBatch> CreateDeleteFromQueryActions(List<DataSource2> dataSources)
    {
        List<BulkBatch> contextActions = new List<BulkBatch>();

        foreach (var dataSource in dataSources)
        {
            contextActions.Add(new BulkBatch { Configuration = BatchOptions.Batch, Operation = Operation, BatchSize = Operation.Context.BatchSize, Mappings = dataSource });
        }

        return contextActions;
    }

    #endregion

    #region Delete

    /// <summary>
    /// True only on the working-table path with identity insert allowed, and then when no column is
    /// encrypted or the context is not loaded.
    /// </summary>
    public bool ShouldUseTempTable()
    {
        if (IsWorkingTableResolution() && DisableIdentityInsert == false)
        {
            return Operation.HasColumnEncrypted == false || Operation.Context.IsLoaded == false;
        }

        return false;
    }

    public List<BulkBatch> BuildDeleteActions(List<DataSource2> dataSources)
    {
        // A false result sends Delete to the multi-step temp-table sequence; a true result yields
        // one named Batch per source.
        if (ShouldUseTempTable() == false)
        {
            return BuildDeleteTempTableActions(dataSources);
        }

        return CreateDeleteWithTableActions(dataSources);
    }

    public List<BulkBatch> CreateDeleteWithTableActions(List<DataSource2> dataSources)
    {
        List<BulkBatch> contextActions = new List<BulkBatch>();

        foreach (var dataSource in dataSources)
        {
            // A new name is drawn per source, so sources differ unless TemporaryTableName or
            // TemporaryTableUseSameName fixes the name.
            string targetTableName = GenerateTemporaryTableName(Operation);
            contextActions.Add(new BulkBatch { Configuration = BatchOptions.Batch, Operation = Operation, BatchSize = Operation.Context.BatchSize, Mappings = dataSource, TableName = targetTableName });
        }

        return contextActions;
    }

    public List<BulkBatch> BuildDeleteTempTableActions(List<DataSource2> dataSources)
    {
        List<BulkBatch> contextActions = new List<BulkBatch>();

        foreach (var dataSource in dataSources)
        {
            string targetTableName = GenerateTemporaryTableName(Operation);
            AddTemporaryTableActions(contextActions, dataSource, targetTableName);
        }

        return contextActions;
    }

    #endregion

    #region Insert

    /// <summary>
    /// Direct insert first needs related keys or tables, the bulk-copy flags and no
    /// internal-feature skip. Unless the provider is one of the four SQL Server entries with check
    /// constraints off, it also needs copy options or no staging-only options, ErrorMode
    /// ThrowException and a writable target.
    /// </summary>
    public bool CanInsertDirect()
    {
        // InsertKeepIdentitySetting chooses whether SortKeys or ChildTables is counted; an empty
        // collection makes direct insert impossible.
        bool hasRelatedTables = (Operation.InsertKeepIdentitySetting ? Operation.Context.SortKeys : Operation.Context.ChildTables).Count > 0;

        // Both operands are plain bools, so the non-short-circuit & gives the same value as &&
        // would.
        bool bulkCopyAllowed = (IsBulkCopyDisabled && Operation.DisableSqlBulkCopyDirect == false) & hasRelatedTables;
        bool canUseBulkCopy = bulkCopyAllowed && Operation.InternalOptions.SkipInsertForInternalFeatures == false;

        bool providerCompatible = Operation.IsCheckConstraintOnInsertDisabled &&
            (Operation.Provider == ProviderType.SqlServer ||
            Operation.Provider == ProviderType.GlimpseSqlServer ||
            Operation.Provider == ProviderType.HibernatingRhinosAppenderSqlServer ||
            Operation.Provider == ProviderType.MiniProfilerSqlServer);

        // Copy options count only when errors are not suppressed and SqlBulkCopyOptionsSetting has
        // a value.
        bool hasSqlBulkCopyOptions = Operation.SuppressErrors == false && Operation.SqlBulkCopyOptionsSetting.HasValue;

        bool insertStagingTableNotUsedOptions = false;
        if (Operation.Resolution == ResolutionType.None)
        {
            // For example, Count 50 with TemporaryTableMinRecord 100 sets notEnoughData; unless
            // DisableIdentityInsert is on, the staging check below is skipped and stays false.
            bool notEnoughData = Operation.Context.Options.Count != -1 && Operation.Context.Options.Count < Operation.TemporaryTableMinRecord;

            if (notEnoughData == false || DisableIdentityInsert)
            {
                // Every listed feature must be absent, since any one of them leaves the
                // staging-not-used case false.
                insertStagingTableNotUsedOptions = Operation.Context.Filters.Count == 0 &&
                    Operation.RequiresRowsAffected == false &&
                    Operation.InsertIfNotExistsSetting == false &&
                    Operation.AllowDuplicateKeys == false &&
                    Operation.UsePostgreSqlInsertOverridingSystemValue == false &&
                    Operation.UsePostgreSqlInsertOverridingUserValue == false &&
                    Operation.Context.IsEnabled == false &&
                    Operation.RetryCount == 0 &&
                    string.IsNullOrEmpty(Operation.InsertPrimaryKeyAndFormula) &&
                    string.IsNullOrEmpty(Operation.InsertStagingTableFilterFormula) &&
                    string.IsNullOrEmpty(Operation.InsertNotMatchedAndFormula) &&
                    Operation.ValidateNoDuplicateKey == false &&
                    Operation.Context.TargetTable.HasDatabaseGeneratedOption == false;
            }
        }

        // A compatible provider keeps canUseBulkCopy as it is; otherwise the extra option,
        // error-mode and read-only tests must also pass.
        bool result = canUseBulkCopy;
        if (result && providerCompatible == false)
        {
            result = (hasSqlBulkCopyOptions | insertStagingTableNotUsedOptions) &&
                Operation.ErrorMode == ErrorModeType.ThrowException &&
                Operation.IsReadOnlySetting == false;
        }

        return result;
    }

    /// <summary>
    /// Same test as the Delete and Update ones, plus the internal-feature skip must be off.
    /// </summary>
    public bool ShouldUseTempTableForInsert()
    {
        if (IsWorkingTableResolution() &&
            Operation.InternalOptions.SkipInsertForInternalFeatures == false &&
            DisableIdentityInsert == false)
        {
            return Operation.HasColumnEncrypted == false || Operation.Context.IsLoaded == false;
        }

        return false;
    }

    /// <summary>
    /// Tries the direct path first, then the single named Batch, and falls back to the multi-step
    /// temp-table sequence.
    /// </summary>
    public List<BulkBatch> BuildInsertActions(List<DataSource2> dataSources)
    {
        List<BulkBatch> contextActions;

        if (CanInsertDirect())
        {
            contextActions = CreateDirectInsertActions(dataSources);
        }
        else if (ShouldUseTempTableForInsert())
        {
            contextActions = CreateInsertWithNameActions(dataSources);
        }
        else
        {
            contextActions = BuildInsertTempTableActions(dataSources);
        }
        return contextActions;
    }

    public List<BulkBatch> CreateDirectInsertActions(List<DataSource2> dataSources)
    {
        List<BulkBatch> contextActions = new List<BulkBatch>();

        foreach (var dataSource in dataSources)
        {
            contextActions.Add(new BulkBatch { Configuration = BatchOptions.None, Operation = Operation, BatchSize = Operation.Context.BatchSize, Mappings = dataSource });
        }

        return contextActions;
    }

    public List<BulkBatch> CreateInsertWithNameActions(List<DataSource2> dataSources)
    {
        List<BulkBatch> contextActions = new List<BulkBatch>();

        foreach (var dataSource in dataSources)
        {
            string targetTableName = GenerateTemporaryTableName(Operation);
            contextActions.Add(new BulkBatch { Configuration = BatchOptions.Batch, Operation = Operation, BatchSize = Operation.Context.BatchSize, Mappings = dataSource, TableName = targetTableName });
        }

        return contextActions;
    }

    /// <summary>
    /// Differs from AddTemporaryTableActions in two ways: the internal-feature skip can reuse or
    /// publish the table name through ToCopyTableName, and when that skip is on only the Update and
    /// Single steps are added.
    /// </summary>
    public List<BulkBatch> BuildInsertTempTableActions(List<DataSource2> dataSources)
    {
        List<BulkBatch> contextActions = new List<BulkBatch>();

        foreach (var dataSource in dataSources)
        {
            string targetTableName = GenerateTemporaryTableName(Operation);

            if (Operation.TemporaryTableCreate || string.IsNullOrWhiteSpace(Operation.TemporaryTableName))
            {
                if (Operation.InternalOptions.SkipInsertForInternalFeatures)
                {
                    // The StringBuilder belongs to InternalOptions and is shared, so a name
                    // written here is visible outside this method.
                    StringBuilder text = Operation.InternalOptions.ToCopyTableName;
                    if (text != null)
                    {
                        string copyName = text.ToString();
                        if (string.IsNullOrEmpty(copyName))
                        {
                            // An empty builder receives the generated name; the next source then
                            // finds it non-empty and reuses that same name.
                            Operation.InternalOptions.ToCopyTableName.Append(targetTableName);
                        }
                        else
                        {
                            // A non-empty builder overrides the freshly generated name, so every
                            // such source targets the first table.
                            targetTableName = copyName;
                        }
                    }
                }

                contextActions.Add(new BulkBatch { Configuration = BatchOptions.Update, Operation = Operation, TableName = targetTableName });
            }

            contextActions.Add(new BulkBatch { Configuration = BatchOptions.Single, Operation = Operation, TableName = targetTableName, Mappings = dataSource });

            if (Operation.InternalOptions.SkipInsertForInternalFeatures == false)
            {
                if (Operation.ValidateNoDuplicateKey)
                {
                    contextActions.Add(new BulkBatch { Configuration = BatchOptions.Custom, Operation = Operation, TableName = targetTableName });
                }

                contextActions.Add(new BulkBatch { Configuration = BatchOptions.FullBatch, Operation = Operation, TableName = targetTableName, BatchSize = Operation.Context.BatchSize, Mappings = dataSource });

                if (Operation.TemporaryTablePersist == false)
                {
                    contextActions.Add(new BulkBatch { Configuration = BatchOptions.Delete, Operation = Operation, TableName = targetTableName });
                }
            }
        }

        return contextActions;
    }

    #endregion

    #region Merge

    /// <summary>
    /// Same test as the other temp-table checks; true gives one named Batch per source, false the
    /// multi-step sequence.
    /// </summary>
    public bool CanMergeDirect()
    {
        if (IsWorkingTableResolution() && DisableIdentityInsert == false)
        {
            return Operation.HasColumnEncrypted == false || Operation.Context.IsLoaded == false;
        }

        return false;
    }

    public List<BulkBatch> BuildMergeActions(List<DataSource2> dataSources)
    {
        if (CanMergeDirect() == false)
        {
            return BuildMergeTempTableActions(dataSources);
        }

        return CreateMergeActions(dataSources);
    }

    public List<BulkBatch> CreateMergeActions(List<DataSource2> dataSources)
    {
        List<BulkBatch> contextActions = new List<BulkBatch>();

        foreach (var dataSource in dataSources)
        {
            string targetTableName = GenerateTemporaryTableName(Operation);
            contextActions.Add(new BulkBatch { Configuration = BatchOptions.Batch, Operation = Operation, BatchSize = Operation.Context.BatchSize, Mappings = dataSource, TableName = targetTableName });
        }

        return contextActions;
    }

    public List<BulkBatch> BuildMergeTempTableActions(List<DataSource2> dataSources)
    {
        List<BulkBatch> contextActions = new List<BulkBatch>();

        foreach (var dataSource in dataSources)
        {
            string targetTableName = GenerateTemporaryTableName(Operation);
            AddTemporaryTableActions(contextActions, dataSource, targetTableName);
        }

        return contextActions;
    }

    #endregion

    #region Split

    /// <summary>
    /// Parallel runs need ParallelEnabled and UseParallelSetting, enough records unless ParallelMinRecord is 0,
    /// and enough batches unless ParallelBatchByTask is 0. Synchronize always stays sequential.
    /// </summary>
    public bool ShouldRunInParallel()
    {
        if (ParallelEnabled && Operation.UseParallelSetting)
        {
            if (Operation.ParallelMinRecord == 0 || Operation.Context.Options.Count > Operation.ParallelMinRecord)
            {
                if (Operation.ParallelBatchByTask == 0 ||
                    (Operation.Context.Options.Count + Operation.Context.BatchSize - 1) / Operation.Context.BatchSize > Operation.ParallelMinBatchValue)
                {
                    return Operation.ActionType != BulkOperationActionType.Synchronize;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Returns the input list unchanged when parallel conditions fail.
    /// </summary>
    public List<List<DataSource2>> ApplyParallelSplit(List<List<DataSource2>> dataSourcesList)
    {
        if (ShouldRunInParallel())
        {
            dataSourcesList = SplitBatchesBySize(dataSourcesList);
        }

        return dataSourcesList;
    }

    /// <summary>
    /// Each group of the result holds exactly one source, so Execute turns every slice into its own
    /// Parallel batch.
    /// </summary>
    public List<List<DataSource2>> SplitBatchesBySize(List<List<DataSource2>> dataSourcesList)
    {
        var optimizeDataSourcesList = new List<List<DataSource2>>();

        int batchSize = Operation.Context.BatchSize;
        try
        {
            // Overflow leaves batchSize at BatchSize. For example, BatchSize 1000 and
            // ParallelBatchTaskValue 4 give 4000.
            batchSize = checked(Operation.Context.BatchSize * Operation.ParallelBatchTaskValue);
        }
        catch (Exception)
        {
        }

        foreach (var dataSourceList in dataSourcesList)
        {
            foreach (var dataSource in dataSourceList)
            {
                if (dataSource.Count > batchSize)
                {
                    // Depends on TakeBatch moving Position forward; the loop stops once Position
                    // reaches Count - 1.
                    while (dataSource.Position < dataSource.Count - 1)
                    {
                        optimizeDataSourcesList.Add(new List<DataSource2> { dataSource.TakeBatch(batchSize) });
                    }
                }
                else
                {
                    // Sources within the limit are kept whole, as one single-item group each.
                    optimizeDataSourcesList.Add(new List<DataSource2> { dataSource });
                }
            }
        }

        return optimizeDataSourcesList;
    }

    /// <summary>
    /// A setting of 0 or 1 disables table batching, and Synchronize never uses it.
    /// </summary>
    public bool ShouldSplitBatches()
    {
        return Operation.TemporaryTableBatchByTableSetting > 1 && Operation.ActionType != BulkOperationActionType.Synchronize;
    }

    public List<List<DataSource2>> SplitBatchesIfNeeded(List<List<DataSource2>> dataSourcesList)
    {
        if (ShouldSplitBatches())
        {
            dataSourcesList = SplitBatchesByCount(dataSourcesList);
        }

        return dataSourcesList;
    }

    /// <summary>
    /// Unlike SplitBatchesBySize, this keeps the group structure: slices of a large source stay in
    /// the inner list of their group.
    /// </summary>
    public List<List<DataSource2>> SplitBatchesByCount(List<List<DataSource2>> dataSourcesList)
    {
        var optimizeDataSourcesList = new List<List<DataSource2>>();

        // Used only when the product below overflows, giving a fixed slice limit of one million
        // records.
        int batchSize = 1000000;
        try
        {
            batchSize = checked(Operation.Context.BatchSize * Operation.TemporaryTableBatchByTableSetting);
        }
        catch (Exception)
        {
        }

        foreach (var dataSourceList in dataSourcesList)
        {
            var item = new List<DataSource2>();
            optimizeDataSourcesList.Add(item);

            foreach (var dataSource in dataSourceList)
            {
                if (dataSource.Count > batchSize)
                {
                    while (dataSource.Position < dataSource.Count - 1)
                    {
                        item.Add(dataSource.TakeBatch(batchSize));
                    }
                }
                else
                {
                    item.Add(dataSource);
                }
            }
        }

        return optimizeDataSourcesList;
    }

    #endregion

    #region Synchronize

    /// <summary>
    /// The three MySql and three SQLite provider entries get one named Batch per source; every
    /// other provider gets the multi-step temp-table sequence.
    /// </summary>
    public List<BulkBatch> BuildSynchronizeActions(List<DataSource2> dataSources)
    {
        List<BulkBatch> contextActions = new List<BulkBatch>();

        foreach (var dataSource in dataSources)
        {
            string targetTableName = GenerateTemporaryTableName(Operation);

            if (Operation.Provider == ProviderType.MySql ||
                Operation.Provider == ProviderType.MySqlConnector ||
                Operation.Provider == ProviderType.MySqlDevArt ||
                Operation.Provider == ProviderType.SQLite ||
                Operation.Provider == ProviderType.SQLiteMicrosoft ||
                Operation.Provider == ProviderType.SQLiteDevArt)
            {
                contextActions.Add(new BulkBatch { Configuration = BatchOptions.Batch, Operation = Operation, BatchSize = Operation.Context.BatchSize, Mappings = dataSource, TableName = targetTableName });
                continue;
            }

            AddTemporaryTableActions(contextActions, dataSource, targetTableName);
        }

        return contextActions;
    }

    #endregion

    #region TemporaryTable

    /// <summary>
    /// Picks the first rule that applies: an explicit TemporaryTableName, then a name derived from
    /// the destination, then the Guid, HashGuid or Sequence mode. A mode outside those three leaves
    /// the name empty before the schema step.
    /// </summary>
    public string GenerateTemporaryTableName(BulkOperation bulkOperation)
    {
        string temporaryTableName = "";

        if (string.IsNullOrEmpty(bulkOperation.TemporaryTableName) == false)
        {
            temporaryTableName = bulkOperation.TemporaryTableName;
        }
        else if (bulkOperation.TemporaryTableUseSameName)
        {
            Regex rgx = new Regex("[^a-zA-Z0-9]");
            // Every character outside ASCII letters and digits becomes an underscore, so
            // "dbo.Orders" becomes "dbo_Orders".
            var name = rgx.Replace(bulkOperation.DestinationTableName, "_");
            temporaryTableName = "#DRALAVEL_" + name;
        }
        else if (TemporaryTableNameMode == TemporaryTableNameGenerationType.Guid)
        {
            // Guid.ToString gives 36 characters with four hyphens, and all four become
            // underscores.
            temporaryTableName = "QuaroRix_" + Guid.NewGuid().ToString().Replace("-", "_");
        }
        else if (TemporaryTableNameMode == TemporaryTableNameGenerationType.HashGuid)
        {
            temporaryTableName = "#QuaroRix_" + Guid.NewGuid().ToString().Replace("-", "_");
        }
        else if (TemporaryTableNameMode == TemporaryTableNameGenerationType.Sequence)
        {
            // A new Random is made on each call; the counter, not the random part, is what keeps
            // names distinct.
            Random generator = new Random();
            temporaryTableName = "QUARORIX_" + Interlocked.Increment(ref TemporaryTableSequence) + "_" + generator.Next(0, int.MaxValue);
            // For example, "QUARORIX_12_1234567890" is 22 characters and stays whole; only longer
            // names are cut to 30.
            temporaryTableName = temporaryTableName.Substring(0, Math.Min(temporaryTableName.Length, 30)); // Prevent Oracle 30 characters limitations
        }

        // The schema is added after the 30-character cut, so a schema-qualified name can be longer
        // than 30.
        temporaryTableName = string.IsNullOrEmpty(Operation.TemporaryTableSchemaName) ? temporaryTableName : Operation.TemporaryTableSchemaName + "." + temporaryTableName;

        // A side effect on the shared operation: when several sources are built, the last
        // generated name is what remains here.
        Operation.EncodingName = temporaryTableName;

        return temporaryTableName;
    }

    #endregion

    #region UpdateFromQuery

    /// <summary>
    /// Used for UpdateFromQuery; adds one Batch per source with no table name, like the
    /// DeleteFromQuery builder.
    /// </summary>
    public List<BulkBatch> CreateUpdateActions(List<DataSource2> dataSources)
    {
        List<BulkBatch> contextActions = new List<BulkBatch>();

        foreach (var dataSource in dataSources)
        {
            contextActions.Add(new BulkBatch { Configuration = BatchOptions.Batch, Operation = Operation, BatchSize = Operation.Context.BatchSize, Mappings = dataSource });
        }

        return contextActions;
    }

    #endregion

    #region Update

    /// <summary>
    /// Same test as ShouldUseTempTable, kept separate for the Update path.
    /// </summary>
    public bool ShouldUseTempTableForUpdate()
    {
        if (IsWorkingTableResolution() && DisableIdentityInsert == false)
        {
            return Operation.HasColumnEncrypted == false || Operation.Context.IsLoaded == false;
        }

        return false;
    }

    public List<BulkBatch> BuildUpdateActions(List<DataSource2> dataSources)
    {
        // False sends Update to the multi-step temp-table sequence; true yields one named Batch
        // per source.
        if (ShouldUseTempTableForUpdate() == false)
        {
            return BuildUpdateTempTableActions(dataSources);
        }

        return CreateUpdateWithNameActions(dataSources);
    }

    public List<BulkBatch> CreateUpdateWithNameActions(List<DataSource2> dataSources)
    {
        List<BulkBatch> contextActions = new List<BulkBatch>();

        foreach (var dataSource in dataSources)
        {
            string targetTableName = GenerateTemporaryTableName(Operation);
            contextActions.Add(new BulkBatch { Configuration = BatchOptions.Batch, Operation = Operation, BatchSize = Operation.Context.BatchSize, Mappings = dataSource, TableName = targetTableName });
        }

        return contextActions;
    }

    public List<BulkBatch> BuildUpdateTempTableActions(List<DataSource2> dataSources)
    {
        List<BulkBatch> contextActions = new List<BulkBatch>();

        foreach (var dataSource in dataSources)
        {
            // Each source gets its own name and its own full step sequence, added in source order.
            string targetTableName = GenerateTemporaryTableName(Operation);
            AddTemporaryTableActions(contextActions, dataSource, targetTableName);
        }

        return contextActions;
    }

    #endregion
}
