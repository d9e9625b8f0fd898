/*
 * Turns one bulk operation into an ordered list of BulkContext actions for an executor to run.
 * Execute starts from a single group holding the context's Metadata writer, may split it into
 * parallel groups, then builds actions for each group according to the operation's ActionType.
 * Delete, update, merge, insert and synchronize choose between one Execute action with a generated
 * temporary table name and a create, insert, validate, execute, drop sequence on a temporary
 * table. Several actions may be wrapped in a Batch context, and several groups in Group contexts.
 * Every name comes from GenerateTempTableName, which also writes the last name it made back onto
 * Operation.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading;
using GarbeNia;

internal class BulkExecution
{
    #region Constant

    /// <summary>
    /// Marker that GenerateTempTableName swaps for the lower-cased action type; it is built into
    /// the name used when TemporaryTableUseSameName is set.
    /// </summary>
    private const string ActionPlaceHolder = "{DRALAVEL_action}";

    #endregion

    #region Fields

    /// <summary>
    /// Static, so every instance draws from one counter; Interlocked.Increment keeps each Sequence
    /// name's number distinct across threads.
    /// </summary>
    public static int SequenceCounter;

    /// <summary>
    /// Must be true for CanUseBulkCopy to ever return true.
    /// </summary>
    internal bool BulkCopyAllowed;

    /// <summary>
    /// Must be true, together with Operation.DisableSourceCopy, for ShouldRunInParallel to split
    /// the data.
    /// </summary>
    internal bool ParallelEnabled;

    /// <summary>
    /// When false, every RequiresWorkingTable check starts as true, and only the
    /// SuppressDirectInsert and encryption gates can still turn it false.
    /// </summary>
    internal bool ResolutionCheckEnabled;

    /// <summary>
    /// Forces the RequiresWorkingTable checks to false and stops a small record count from ruling
    /// out direct insert in CanUseBulkCopy.
    /// </summary>
    internal bool SuppressDirectInsert;

    internal BulkOperation Operation;

    /// <summary>
    /// Picks the GenerateTempTableName branch used when no explicit name is set and
    /// TemporaryTableUseSameName is off; it starts as Sequence.
    /// </summary>
    internal TemporaryTableNameGenerationType TempTableNameGeneration = TemporaryTableNameGenerationType.Sequence;

    #endregion

    #region Methods

    /// <summary>
    /// Each Is* predicate compares the operation's ActionType with one enum value; Execute tries
    /// them in a fixed order, and at most one can match.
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
    /// Builds the action list in three steps: group the data, build actions per group, then wrap.
    /// With one group its actions go straight into the result; with several, each group's actions
    /// become one Group context, so one result entry is made per group.
    /// </summary>
    public List<BulkContext> Execute()
    {
        // The starting point is always a single group holding only Operation.Context.Metadata.
        var groupByItemCollection =
            new List<List<BulkDataWriter>> { new List<BulkDataWriter> { Operation.Context.Metadata } };
        var result = new List<BulkContext>();

        // Without parallelism this returns the same single group; with it, each chunk of the
        // writer becomes its own group.
        groupByItemCollection = SplitIfParallel(groupByItemCollection);

        foreach (var groupByItem in groupByItemCollection)
        {
            // Stays null only when ActionType matches none of the seven branches below, which the
            // following check turns into an exception.
            List<BulkContext>? bulkOperationQueryCollection = null;

            if (IsInsert())
            {
                bulkOperationQueryCollection = CreateInsertActions(groupByItem);
            }
            else if (IsUpdate())
            {
                bulkOperationQueryCollection = CreateUpdateActions(groupByItem);
            }
            else if (IsDelete())
            {
                bulkOperationQueryCollection = CreateDeleteActions(groupByItem);
            }
            else if (IsMerge())
            {
                bulkOperationQueryCollection = CreateMergeActions(groupByItem);
            }
            else if (IsSynchronize())
            {
                bulkOperationQueryCollection = CreateSynchronizeActions(groupByItem);
            }
            else if (IsDeleteFromQuery())
            {
                bulkOperationQueryCollection = CreateDeleteFromQueryActions(groupByItem);
            }
            else if (IsUpdateFromQuery())
            {
                bulkOperationQueryCollection = CreateUpdateFromQueryActions(groupByItem);
            }

            if (bulkOperationQueryCollection == null)
            {
                throw new Exception("Actions could not been resolved.");
            }

            // A single action is never wrapped; wrapping needs IsMultiBatch and at least two
            // actions.
            if (IsMultiBatch() && bulkOperationQueryCollection.Count > 1)
            {
                // The Batch context's size is BatchSize times BatchMultiplier, for example 5000 ×
                // 4 = 20000; if the product overflows int, the checked multiply throws and the
                // plain BatchSize is kept.
                var batchSize = Operation.Context.BatchSize;

                try
                {
                    batchSize = checked(Operation.Context.BatchSize * Operation.BatchMultiplier);
                }
                catch (Exception)
                {
                }

                var bulkOperationQuery = new BulkContext
                {
                    Kind = ActionKind.Batch,
                    Actions = bulkOperationQueryCollection,
                    DataSource = Operation.Context.Metadata,
                    BatchSize = batchSize
                };

                // The Batch action stands in for the group's actions, which it runs itself.
                bulkOperationQueryCollection = new List<BulkContext> { bulkOperationQuery };
            }

            // The count is the number of groups after SplitIfParallel, so any parallel split
            // produces Group wrappers even when a group holds one action.
            if (groupByItemCollection.Count == 1)
            {
                result.AddRange(bulkOperationQueryCollection);
            }
            else
            {
                var bulkOperationCollectionQuery = new BulkContext
                {
                    Kind = ActionKind.Group,
                    Actions = bulkOperationQueryCollection
                };
                result.Add(bulkOperationCollectionQuery);
            }
        }

        return result;
    }

    #endregion

    #region BulkDeleteFromQuery

    /// <summary>
    /// Delete-from-query never uses a temporary table: each writer gets one Execute action with no
    /// temporary table name.
    /// </summary>
    public List<BulkContext> CreateDeleteFromQueryActions(List<BulkDataWriter> dataWriters)
    {
        var result = new List<BulkContext>();

        foreach (var dataWriter in dataWriters)
        {
            result.Add(new BulkContext
            {
                Kind = ActionKind.Execute,
                Operation = Operation,
                BatchSize = Operation.Context.BatchSize,
                DataSource = dataWriter
            });
        }

        return result;
    }

    #endregion

    #region BulkDelete

    /// <summary>
    /// Decides which delete path to build; a true result gives one named Execute action per writer,
    /// false the full temporary table sequence. The same rule is repeated for insert, merge and
    /// update.
    /// </summary>
    public bool RequiresWorkingTableForDelete()
    {
        // True when resolution checking is off, when Resolution is WorkingTable, or when
        // Resolution is default, the count is known and below the minimum, and no duplicate check
        // is asked for. With TemporaryTableMinRecord 20 and Count 5 it is true; a Count of -1
        // never meets the small-count test.
        var useWorkingTable = !ResolutionCheckEnabled
                              || (Operation.Resolution == default
                                  && Operation.Context.Metadata.Count != -1
                                  && Operation.Context.Metadata.Count < Operation.TemporaryTableMinRecord
                                  && !Operation.ValidateNoDuplicateKey)
                              || Operation.Resolution == ResolutionType.WorkingTable;

        // SuppressDirectInsert forces false, and so does having both an encrypted column and an
        // SqlVariant in the context.
        return useWorkingTable && !SuppressDirectInsert &&
               (!Operation.HasColumnEncrypted || !Operation.Context.HasSqlVariant);
    }

    public List<BulkContext> CreateDeleteActions(List<BulkDataWriter> dataWriters)
    {
        if (!RequiresWorkingTableForDelete())
        {
            return CreateDeleteTempTableActions(dataWriters);
        }

        return CreateDeleteWithNameActions(dataWriters);
    }

    /// <summary>
    /// Each writer gets one Execute action that carries its own generated temporary table name and
    /// the context batch size.
    /// </summary>
    public List<BulkContext> CreateDeleteWithNameActions(List<BulkDataWriter> dataWriters)
    {
        var result = new List<BulkContext>();

        foreach (var dataWriter in dataWriters)
        {
            var temporaryTableName = GenerateTempTableName(Operation);

            result.Add(new BulkContext
            {
                Kind = ActionKind.Execute,
                Operation = Operation,
                BatchSize = Operation.Context.BatchSize,
                DataSource = dataWriter,
                TemporaryTableName = temporaryTableName
            });
        }

        return result;
    }

    /// <summary>
    /// For each writer, adds the steps in the order they must run: create the table, fill it from
    /// the writer, optionally check duplicate keys, run the operation from it, then drop it. The
    /// drop comes last so the execute step can still read the table.
    /// </summary>
    public List<BulkContext> CreateDeleteTempTableActions(List<BulkDataWriter> dataWriters)
    {
        var result = new List<BulkContext>();

        foreach (var dataWriter in dataWriters)
        {
            var temporaryTableName = GenerateTempTableName(Operation);

            // The table is created when TemporaryTableCreate is set or when no name was
            // configured; a configured name without TemporaryTableCreate is used as an existing
            // table.
            if (Operation.TemporaryTableCreate || string.IsNullOrWhiteSpace(Operation.TemporaryTableName))
            {
                result.Add(new BulkContext { Kind = ActionKind.CreateTemporaryTable, Operation = Operation, TemporaryTableName = temporaryTableName });
            }

            result.Add(new BulkContext { Kind = ActionKind.InsertTemporaryTable, Operation = Operation, TemporaryTableName = temporaryTableName, DataSource = dataWriter });

            if (Operation.ValidateNoDuplicateKey)
            {
                result.Add(new BulkContext { Kind = ActionKind.ValidateDuplicateKey, Operation = Operation, TemporaryTableName = temporaryTableName });
            }

            result.Add(new BulkContext { Kind = ActionKind.ExecuteFromTemporaryTable, Operation = Operation, TemporaryTableName = temporaryTableName, BatchSize = Operation.Context.BatchSize, DataSource = dataWriter });

            // TemporaryTablePersist leaves the table in place by skipping the drop step.
            if (!Operation.TemporaryTablePersist)
            {
                result.Add(new BulkContext { Kind = ActionKind.DropTemporaryTable, Operation = Operation, TemporaryTableName = temporaryTableName });
            }
        }

        return result;
    }

    #endregion

    #region BulkInsert

    /// <summary>
    /// Returns true only when direct bulk copy may write straight to the destination with no
    /// temporary table, and CreateInsertActions tries it before any other insert path.
    /// </summary>
    public bool CanUseBulkCopy()
    {
        // The insert columns count: with InsertKeepIdentity the list that includes the identity,
        // otherwise the plain insert list. With no columns, direct bulk copy is never chosen.
        var hasColumns = (Operation.InsertKeepIdentity
            ? Operation.Context.ExpressionColumns
            : Operation.Context.SkippedColumns).Count > 0;

        // Direct copy needs BulkCopyAllowed to be set. It is ruled out by
        // DisableSqlBulkCopyDirect and by SkipInsertForInternalFeatures.
        var canCopyDirect = ((BulkCopyAllowed && !Operation.DisableSqlBulkCopyDirect) & hasColumns) &&
                            !Operation.InternalOptions.SkipInsertForInternalFeatures;

        // On the SQL Server family of providers with check constraints disabled, the stricter test
        // further down is skipped, so canCopyDirect alone decides.
        var isSqlServerWithoutCheckConstraint = Operation.IsCheckConstraintOnInsertDisabled &&
                                                (Operation.Provider == ProviderType.SqlServer ||
                                                 Operation.Provider == ProviderType.GlimpseSqlServer ||
                                                 Operation.Provider == ProviderType.HibernatingRhinosAppenderSqlServer ||
                                                 Operation.Provider == ProviderType.MiniProfilerSqlServer);

        var hasBulkCopyOption = !Operation.IgnoreMappingErrors && Operation.SqlBulkCopyOptions.HasValue;

        // For example, with TemporaryTableMinRecord 20 and Count 5 this is true, which makes
        // canInsertDirect false, unless SuppressDirectInsert is set.
        var fewRecords = Operation.Context.Metadata.Count != -1 &&
                         Operation.Context.Metadata.Count < Operation.TemporaryTableMinRecord &&
                         !SuppressDirectInsert;

        // Any feature that needs extra SQL around the insert rules this out: default columns,
        // rows-affected checks, output selection, duplicate handling, PostgreSQL overriding
        // clauses, transactions, retries, filter formulas or computed read-only columns.
        var canInsertDirect = Operation.Resolution == default
                              && !fewRecords
                              && Operation.Context.DefaultColumns.Count == 0
                              && !Operation.RequiresRowsAffectedValidation
                              && !Operation.ForceSelectOutput
                              && !Operation.AllowDuplicateKeys
                              && !Operation.UsePostgreSqlInsertOverridingSystemValue
                              && !Operation.UsePostgreSqlInsertOverridingUserValue
                              && !Operation.Context.IsTransactional
                              && Operation.RetryCount == 0
                              && string.IsNullOrEmpty(Operation.InsertPrimaryKeyAndFormula)
                              && string.IsNullOrEmpty(Operation.InsertStagingTableFilterFormula)
                              && string.IsNullOrEmpty(Operation.InsertNotMatchedAndFormula)
                              && !Operation.ValidateNoDuplicateKey
                              && !Operation.Context.ReadOnlyColumns.Any(x => x.IsComputed);

        // Starts from canCopyDirect, so a false there is final and the later checks only narrow a
        // true.
        var result = canCopyDirect;

        if (result && !isSqlServerWithoutCheckConstraint)
        {
            // Either explicit SqlBulkCopyOptions (with mapping errors not ignored) or a clean
            // direct-insert case is enough, but ErrorMode must be default and ForceStagingTable
            // off.
            result = (hasBulkCopyOption | canInsertDirect) && Operation.ErrorMode == default && !Operation.ForceStagingTable;
        }

        return result;
    }

    /// <summary>
    /// The insert version of the working-table rule; it adds SkipInsertForInternalFeatures as one
    /// more case that makes it false.
    /// </summary>
    public bool RequiresStagingForInsert()
    {
        var useWorkingTable = !ResolutionCheckEnabled
                              || (Operation.Resolution == default
                                  && Operation.Context.Metadata.Count != -1
                                  && Operation.Context.Metadata.Count < Operation.TemporaryTableMinRecord
                                  && !Operation.ValidateNoDuplicateKey)
                              || Operation.Resolution == ResolutionType.WorkingTable;

        return useWorkingTable && !Operation.InternalOptions.SkipInsertForInternalFeatures && !SuppressDirectInsert &&
               (!Operation.HasColumnEncrypted || !Operation.Context.HasSqlVariant);
    }

    /// <summary>
    /// Tries three paths in order: direct bulk copy, then one staged Execute per writer, then the
    /// full temporary table sequence as the fallback.
    /// </summary>
    public List<BulkContext> CreateInsertActions(List<BulkDataWriter> dataWriters)
    {
        List<BulkContext> result;

        if (CanUseBulkCopy())
        {
            result = CreateDirectInsertActions(dataWriters);
        }
        else if (RequiresStagingForInsert())
        {
            result = CreateStagedInsertActions(dataWriters);
        }
        else
        {
            result = CreateTempTableInsertActions(dataWriters);
        }

        return result;
    }

    /// <summary>
    /// Each writer becomes one BulkCopy action with the context batch size and no temporary table
    /// name.
    /// </summary>
    public List<BulkContext> CreateDirectInsertActions(List<BulkDataWriter> dataWriters)
    {
        var result = new List<BulkContext>();

        foreach (var dataWriter in dataWriters)
        {
            result.Add(new BulkContext
            {
                Kind = ActionKind.BulkCopy,
                Operation = Operation,
                BatchSize = Operation.Context.BatchSize,
                DataSource = dataWriter
            });
        }

        return result;
    }

    /// <summary>
    /// Same shape as the named delete path: one Execute action per writer, each with a freshly
    /// generated temporary table name.
    /// </summary>
    public List<BulkContext> CreateStagedInsertActions(List<BulkDataWriter> dataWriters)
    {
        var result = new List<BulkContext>();

        foreach (var dataWriter in dataWriters)
        {
            var temporaryTableName = GenerateTempTableName(Operation);

            result.Add(new BulkContext
            {
                Kind = ActionKind.Execute,
                Operation = Operation,
                BatchSize = Operation.Context.BatchSize,
                DataSource = dataWriter,
                TemporaryTableName = temporaryTableName
            });
        }

        return result;
    }

    /// <summary>
    /// Builds the temporary table sequence for insert; with SkipInsertForInternalFeatures the
    /// sequence ends after the table is filled.
    /// </summary>
    public List<BulkContext> CreateTempTableInsertActions(List<BulkDataWriter> dataWriters)
    {
        var result = new List<BulkContext>();

        foreach (var dataWriter in dataWriters)
        {
            var temporaryTableName = GenerateTempTableName(Operation);

            if (Operation.TemporaryTableCreate || string.IsNullOrWhiteSpace(Operation.TemporaryTableName))
            {
                // When internal features skip the insert, ToCopyTableName ties the table name to
                // the caller's holder in both directions.
                if (Operation.InternalOptions.SkipInsertForInternalFeatures)
                {
                    var dynamicToCopyTableName = Operation.InternalOptions.ToCopyTableName;
                    if (dynamicToCopyTableName != null)
                    {
                        var dynamicToCopyTableNameString = dynamicToCopyTableName.ToString();

                        // An empty holder receives the generated name; a non-empty one replaces
                        // it, so several calls reuse the first name written.
                        if (string.IsNullOrEmpty(dynamicToCopyTableNameString))
                        {
                            Operation.InternalOptions.ToCopyTableName.Append(temporaryTableName);
                        }
                        else
                        {
                            temporaryTableName = dynamicToCopyTableNameString;
                        }
                    }
                }

                result.Add(new BulkContext { Kind = ActionKind.CreateTemporaryTable, Operation = Operation, TemporaryTableName = temporaryTableName });
            }

            result.Add(new BulkContext { Kind = ActionKind.InsertTemporaryTable, Operation = Operation, TemporaryTableName = temporaryTableName, DataSource = dataWriter });

            // With SkipInsertForInternalFeatures set, no validate, execute or drop steps are
            // added, so the filled table is left in place.
            if (!Operation.InternalOptions.SkipInsertForInternalFeatures)
            {
                if (Operation.ValidateNoDuplicateKey)
                {
                    result.Add(new BulkContext { Kind = ActionKind.ValidateDuplicateKey, Operation = Operation, TemporaryTableName = temporaryTableName });
                }

                result.Add(new BulkContext { Kind = ActionKind.ExecuteFromTemporaryTable, Operation = Operation, TemporaryTableName = temporaryTableName, BatchSize = Operation.Context.BatchSize, DataSource = dataWriter });

                if (!Operation.TemporaryTablePersist)
                {
                    result.Add(new BulkContext { Kind = ActionKind.DropTemporaryTable, Operation = Operation, TemporaryTableName = temporaryTableName });
                }
            }
        }

        return result;
    }

    #endregion

    #region BulkMerge

    /// <summary>
    /// The merge copy of the working-table rule; a true result gives one named Execute per writer.
    /// </summary>
    public bool RequiresWorkingTableForMerge()
    {
        var useWorkingTable = !ResolutionCheckEnabled
                              || (Operation.Resolution == default
                                  && Operation.Context.Metadata.Count != -1
                                  && Operation.Context.Metadata.Count < Operation.TemporaryTableMinRecord
                                  && !Operation.ValidateNoDuplicateKey)
                              || Operation.Resolution == ResolutionType.WorkingTable;

        return useWorkingTable && !SuppressDirectInsert &&
               (!Operation.HasColumnEncrypted || !Operation.Context.HasSqlVariant);
    }

    /// <summary>
    /// A false result from the rule gives the temporary table sequence; a true one gives named
    /// Execute actions.
    /// </summary>
    public List<BulkContext> CreateMergeActions(List<BulkDataWriter> dataWriters)
    {
        if (!RequiresWorkingTableForMerge())
        {
            return CreateMergeTempTableActions(dataWriters);
        }

        return CreateMergeWithNameActions(dataWriters);
    }

    /// <summary>
    /// One Execute action per writer, each carrying its own generated temporary table name.
    /// </summary>
    public List<BulkContext> CreateMergeWithNameActions(List<BulkDataWriter> dataWriters)
    {
        var result = new List<BulkContext>();

        foreach (var dataWriter in dataWriters)
        {
            var temporaryTableName = GenerateTempTableName(Operation);

            result.Add(new BulkContext
            {
                Kind = ActionKind.Execute,
                Operation = Operation,
                BatchSize = Operation.Context.BatchSize,
                DataSource = dataWriter,
                TemporaryTableName = temporaryTableName
            });
        }

        return result;
    }

    /// <summary>
    /// Same create, insert, validate, execute, drop order as the delete and update sequences.
    /// </summary>
    public List<BulkContext> CreateMergeTempTableActions(List<BulkDataWriter> dataWriters)
    {
        var result = new List<BulkContext>();

        foreach (var dataWriter in dataWriters)
        {
            var temporaryTableName = GenerateTempTableName(Operation);

            if (Operation.TemporaryTableCreate || string.IsNullOrWhiteSpace(Operation.TemporaryTableName))
            {
                result.Add(new BulkContext { Kind = ActionKind.CreateTemporaryTable, Operation = Operation, TemporaryTableName = temporaryTableName });
            }

            result.Add(new BulkContext { Kind = ActionKind.InsertTemporaryTable, Operation = Operation, TemporaryTableName = temporaryTableName, DataSource = dataWriter });

            if (Operation.ValidateNoDuplicateKey)
            {
                result.Add(new BulkContext { Kind = ActionKind.ValidateDuplicateKey, Operation = Operation, TemporaryTableName = temporaryTableName });
            }

            result.Add(new BulkContext { Kind = ActionKind.ExecuteFromTemporaryTable, Operation = Operation, TemporaryTableName = temporaryTableName, BatchSize = Operation.Context.BatchSize, DataSource = dataWriter });

            if (!Operation.TemporaryTablePersist)
            {
                result.Add(new BulkContext { Kind = ActionKind.DropTemporaryTable, Operation = Operation, TemporaryTableName = temporaryTableName });
            }
        }

        return result;
    }

    #endregion

    #region Parallel

    /// <summary>
    /// Every condition must hold: parallelism enabled, DisableSourceCopy set, enough records,
    /// enough batches, and an action other than Synchronize.
    /// </summary>
    public bool ShouldRunInParallel()
    {
        if (ParallelEnabled && Operation.DisableSourceCopy)
        {
            // ParallelMinRecord 0 turns off the record threshold; otherwise the count must be
            // strictly above it.
            if (Operation.ParallelMinRecord == 0 || Operation.Context.Metadata.Count > Operation.ParallelMinRecord)
            {
                // The batch count is a ceiling division: with Count 25000 and BatchSize 10000,
                // (25000 + 9999) / 10000 = 3, which must be above ParallelMinBatch. A
                // ParallelBatchByTask of 0 skips the test.
                if (Operation.ParallelBatchByTask == 0 ||
                    (Operation.Context.Metadata.Count + Operation.Context.BatchSize - 1) / Operation.Context.BatchSize > Operation.ParallelMinBatch)
                {
                    return Operation.ActionType != BulkOperationActionType.Synchronize;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Returns the input list untouched when parallelism does not apply, so Execute can always
    /// reassign its result.
    /// </summary>
    public List<List<BulkDataWriter>> SplitIfParallel(List<List<BulkDataWriter>> groupByItemCollection)
    {
        if (ShouldRunInParallel())
        {
            groupByItemCollection = SplitBatchesByParallelism(groupByItemCollection);
        }

        return groupByItemCollection;
    }

    /// <summary>
    /// Puts each chunk of every writer into a group of its own, so Execute builds separate actions
    /// for each chunk.
    /// </summary>
    public List<List<BulkDataWriter>> SplitBatchesByParallelism(List<List<BulkDataWriter>> groupByItemCollection)
    {
        var result = new List<List<BulkDataWriter>>();
        // The chunk size is BatchSize times ParallelBatchCount; on overflow the checked multiply
        // throws and plain BatchSize is kept.
        var batchSize = Operation.Context.BatchSize;

        try
        {
            batchSize = checked(Operation.Context.BatchSize * Operation.ParallelBatchCount);
        }
        catch (Exception)
        {
        }

        foreach (var items in groupByItemCollection)
        {
            foreach (var dataWriter in items)
            {
                // A writer no larger than the chunk size stays whole in one group; a larger one is
                // read out with Take while Position2 is below Count - 1.
                if (dataWriter.Count > batchSize)
                {
                    while (dataWriter.Position2 < dataWriter.Count - 1)
                    {
                        result.Add(new List<BulkDataWriter> { dataWriter.Take(batchSize) });
                    }
                }
                else
                {
                    result.Add(new List<BulkDataWriter> { dataWriter });
                }
            }
        }

        return result;
    }

    #endregion

    #region BulkSynchronize

    /// <summary>
    /// MySQL and SQLite providers get one named Execute action per writer; every other provider
    /// gets the temporary table sequence.
    /// </summary>
    public List<BulkContext> CreateSynchronizeActions(List<BulkDataWriter> dataWriters)
    {
        var result = new List<BulkContext>();

        foreach (var dataWriter in dataWriters)
        {
            var temporaryTableName = GenerateTempTableName(Operation);

            if (Operation.Provider == ProviderType.MySql ||
                Operation.Provider == ProviderType.MySqlDevArt ||
                Operation.Provider == ProviderType.MySqlConnector ||
                Operation.Provider == ProviderType.SQLite ||
                Operation.Provider == ProviderType.SQLiteMicrosoft ||
                Operation.Provider == ProviderType.SQLiteDevArt)
            {
                result.Add(new BulkContext
                {
                    Kind = ActionKind.Execute,
                    Operation = Operation,
                    BatchSize = Operation.Context.BatchSize,
                    DataSource = dataWriter,
                    TemporaryTableName = temporaryTableName
                });
                // Skips the temporary table steps for these providers.
                continue;
            }

            // From here on it is the same create, insert, validate, execute, drop order as the
            // other temporary table paths.
            if (Operation.TemporaryTableCreate || string.IsNullOrWhiteSpace(Operation.TemporaryTableName))
            {
                result.Add(new BulkContext { Kind = ActionKind.CreateTemporaryTable, Operation = Operation, TemporaryTableName = temporaryTableName });
            }

            result.Add(new BulkContext { Kind = ActionKind.InsertTemporaryTable, Operation = Operation, TemporaryTableName = temporaryTableName, DataSource = dataWriter });

            if (Operation.ValidateNoDuplicateKey)
            {
                result.Add(new BulkContext { Kind = ActionKind.ValidateDuplicateKey, Operation = Operation, TemporaryTableName = temporaryTableName });
            }

            result.Add(new BulkContext { Kind = ActionKind.ExecuteFromTemporaryTable, Operation = Operation, TemporaryTableName = temporaryTableName, BatchSize = Operation.Context.BatchSize, DataSource = dataWriter });

            if (!Operation.TemporaryTablePersist)
            {
                result.Add(new BulkContext { Kind = ActionKind.DropTemporaryTable, Operation = Operation, TemporaryTableName = temporaryTableName });
            }
        }

        return result;
    }

    #endregion

    #region Batch

    /// <summary>
    /// Needs a BatchMultiplier above 1; Synchronize is always excluded.
    /// </summary>
    public bool IsMultiBatch()
    {
        return Operation.BatchMultiplier > 1 && Operation.ActionType != BulkOperationActionType.Synchronize;
    }

    /// <summary>
    /// Returns the input untouched unless IsMultiBatch holds.
    /// </summary>
    public List<List<BulkDataWriter>> SplitIfMultiBatch(List<List<BulkDataWriter>> groupByItemCollection)
    {
        if (IsMultiBatch())
        {
            groupByItemCollection = SplitIntoBatches(groupByItemCollection);
        }

        return groupByItemCollection;
    }

    /// <summary>
    /// Unlike SplitBatchesByParallelism, each input group stays one group here and its pieces are
    /// collected inside it.
    /// </summary>
    public List<List<BulkDataWriter>> SplitIntoBatches(List<List<BulkDataWriter>> groupByItemCollection)
    {
        var result = new List<List<BulkDataWriter>>();
        // Kept as the chunk size only when BatchSize × BatchMultiplier overflows int and the
        // checked multiply throws.
        var batchSize = 1000000;

        try
        {
            batchSize = checked(Operation.Context.BatchSize * Operation.BatchMultiplier);
        }
        catch (Exception)
        {
        }

        foreach (var items in groupByItemCollection)
        {
            var batch = new List<BulkDataWriter>();
            // The group list is added before it is filled, so an input group with no writers still
            // yields an empty group.
            result.Add(batch);

            foreach (var dataWriter in items)
            {
                // A writer larger than the chunk size is cut with repeated Take calls while
                // Position2 is below Count - 1; smaller writers go in whole.
                if (dataWriter.Count > batchSize)
                {
                    while (dataWriter.Position2 < dataWriter.Count - 1)
                    {
                        batch.Add(dataWriter.Take(batchSize));
                    }
                }
                else
                {
                    batch.Add(dataWriter);
                }
            }
        }

        return result;
    }

    #endregion

    #region Helper

    /// <summary>
    /// Picks one template by priority: an explicit TemporaryTableName, then a name built from the
    /// destination table, then the TempTableNameGeneration style. The prefix, schema and action
    /// placeholder are applied after that.
    /// </summary>
    public string GenerateTempTableName(BulkOperation bulkOperation)
    {
        var temporaryTableNameTemplate = "";

        // An explicit name wins over every other option, including TemporaryTableUseSameName.
        if (!string.IsNullOrEmpty(bulkOperation.TemporaryTableName))
        {
            temporaryTableNameTemplate = bulkOperation.TemporaryTableName;
        }
        else if (bulkOperation.TemporaryTableUseSameName)
        {
            // Each character outside a–z, A–Z and 0–9 becomes "_", so "dbo.Order Items" turns into
            // "dbo_Order_Items".
            var charFilterRegex = new Regex("[^a-zA-Z0-9]");

            var sqlObjectName = charFilterRegex.Replace(bulkOperation.DestinationTableName, "_");

            temporaryTableNameTemplate = "#DRALAVEL_" + ActionPlaceHolder + "_" + sqlObjectName;
        }
        else if (TempTableNameGeneration == default)
        {
            // Guid dashes become underscores, giving names such as "QuaroRix_" followed by 36
            // characters of letters, digits and underscores.
            var prefix = "QuaroRix_";

            temporaryTableNameTemplate = prefix + Guid.NewGuid().ToString().Replace("-", "_");
        }
        else if (TempTableNameGeneration == TemporaryTableNameGenerationType.HashGuid)
        {
            // Same as the Guid style above, but with a leading "#".
            var prefix = "#QuaroRix_";

            temporaryTableNameTemplate = prefix + Guid.NewGuid().ToString().Replace("-", "_");
        }
        else if (TempTableNameGeneration == TemporaryTableNameGenerationType.Sequence)
        {
            // A new Random is made on each call; the counter part alone already keeps the names
            // apart.
            var random = new Random();

            temporaryTableNameTemplate = string.Concat("QUARORIX_", Interlocked.Increment(ref SequenceCounter), "_", random.Next(0, int.MaxValue));

            // The name is cut to at most 30 characters. For example, "QUARORIX_12_1234567890" is
            // 22 characters and stays whole, but a long counter plus random number loses its tail.
            temporaryTableNameTemplate = temporaryTableNameTemplate.Substring(0, Math.Min(temporaryTableNameTemplate.Length, 30));
        }

        // With prefix "tmp_", the name "#QuaroRix_ab" becomes "#tmp_QuaroRix_ab" and "QuaroRix_ab"
        // becomes "tmp_QuaroRix_ab".
        if (bulkOperation.UseTemporaryTablePrefix)
        {
            // A leading # (a SQL Server temporary table) stays first.
            temporaryTableNameTemplate = temporaryTableNameTemplate.StartsWith("#") ? "#" + bulkOperation.TemporaryTablePrefix + temporaryTableNameTemplate.Substring(1) : bulkOperation.TemporaryTablePrefix + temporaryTableNameTemplate;
        }

        // The schema is read from the Operation field, not the parameter; with schema "stage" the
        // result is "stage." followed by the name.
        temporaryTableNameTemplate = string.IsNullOrEmpty(Operation.TemporaryTableSchemaName) ? temporaryTableNameTemplate : Operation.TemporaryTableSchemaName + "." + temporaryTableNameTemplate;

        // The placeholder is matched without regard to case. It is replaced by the lower-cased
        // action type, so "{DRALAVEL_action}" becomes "delete" for a delete.
        var actionPlaceHolderIndex = temporaryTableNameTemplate.IndexOf(ActionPlaceHolder, StringComparison.OrdinalIgnoreCase);
        // Only the first occurrence is replaced; a Merge turns
        // "#DRALAVEL_{DRALAVEL_action}_Orders" into "#DRALAVEL_merge_Orders".
        if (actionPlaceHolderIndex != -1)
        {
            var prefix = temporaryTableNameTemplate.Substring(0, actionPlaceHolderIndex);
            var suffix = temporaryTableNameTemplate.Substring(actionPlaceHolderIndex + ActionPlaceHolder.Length);
            temporaryTableNameTemplate = prefix + bulkOperation.ActionType.ToString().ToLowerInvariant() + suffix;
        }

        // Written on every call, so when several writers each generate a name, Operation keeps the
        // last one.
        Operation.ResolvedTemporaryTableName = temporaryTableNameTemplate;
        return temporaryTableNameTemplate;
    }

    #endregion

    #region BulkUpdateFromQuery

    /// <summary>
    /// Update-from-query never uses a temporary table: each writer gets one Execute action with no
    /// temporary table name.
    /// </summary>
    public List<BulkContext> CreateUpdateFromQueryActions(List<BulkDataWriter> dataWriters)
    {
        var result = new List<BulkContext>();

        foreach (var dataWriter in dataWriters)
        {
            result.Add(new BulkContext
            {
                Kind = ActionKind.Execute,
                Operation = Operation,
                BatchSize = Operation.Context.BatchSize,
                DataSource = dataWriter
            });
        }

        return result;
    }

    #endregion

    #region BulkUpdate

    /// <summary>
    /// The update copy of the working-table rule used by delete and merge; a true result gives one
    /// named Execute per writer.
    /// </summary>
    public bool RequiresWorkingTableForUpdate()
    {
        var useWorkingTable = !ResolutionCheckEnabled
                              || (Operation.Resolution == default
                                  && Operation.Context.Metadata.Count != -1
                                  && Operation.Context.Metadata.Count < Operation.TemporaryTableMinRecord
                                  && !Operation.ValidateNoDuplicateKey)
                              || Operation.Resolution == ResolutionType.WorkingTable;

        return useWorkingTable && !SuppressDirectInsert &&
               (!Operation.HasColumnEncrypted || !Operation.Context.HasSqlVariant);
    }

    /// <summary>
    /// A false result from the rule gives the temporary table sequence; a true one gives named
    /// Execute actions.
    /// </summary>
    public List<BulkContext> CreateUpdateActions(List<BulkDataWriter> dataWriters)
    {
        if (!RequiresWorkingTableForUpdate())
        {
            return CreateUpdateTempTableActions(dataWriters);
        }

        return CreateUpdateWithNameActions(dataWriters);
    }

    /// <summary>
    /// One Execute action per writer, each with its own generated temporary table name.
    /// </summary>
    public List<BulkContext> CreateUpdateWithNameActions(List<BulkDataWriter> dataWriters)
    {
        var result = new List<BulkContext>();

        foreach (var dataWriter in dataWriters)
        {
            var temporaryTableName = GenerateTempTableName(Operation);

            result.Add(new BulkContext
            {
                Kind = ActionKind.Execute,
                Operation = Operation,
                BatchSize = Operation.Context.BatchSize,
                DataSource = dataWriter,
                TemporaryTableName = temporaryTableName
            });
        }

        return result;
    }

    /// <summary>
    /// Creates, fills, optionally validates, executes from and drops one temporary table per
    /// writer, in that order.
    /// </summary>
    public List<BulkContext> CreateUpdateTempTableActions(List<BulkDataWriter> dataWriters)
    {
        var result = new List<BulkContext>();

        foreach (var dataWriter in dataWriters)
        {
            var temporaryTableName = GenerateTempTableName(Operation);

            // The table is created only when asked for, or when no table name was configured.
            if (Operation.TemporaryTableCreate || string.IsNullOrWhiteSpace(Operation.TemporaryTableName))
            {
                result.Add(new BulkContext { Kind = ActionKind.CreateTemporaryTable, Operation = Operation, TemporaryTableName = temporaryTableName });
            }

            result.Add(new BulkContext { Kind = ActionKind.InsertTemporaryTable, Operation = Operation, TemporaryTableName = temporaryTableName, DataSource = dataWriter });

            if (Operation.ValidateNoDuplicateKey)
            {
                result.Add(new BulkContext { Kind = ActionKind.ValidateDuplicateKey, Operation = Operation, TemporaryTableName = temporaryTableName });
            }

            result.Add(new BulkContext { Kind = ActionKind.ExecuteFromTemporaryTable, Operation = Operation, TemporaryTableName = temporaryTableName, BatchSize = Operation.Context.BatchSize, DataSource = dataWriter });

            // TemporaryTablePersist skips the drop, so the table is still there after the update
            // runs.
            if (!Operation.TemporaryTablePersist)
            {
                result.Add(new BulkContext { Kind = ActionKind.DropTemporaryTable, Operation = Operation, TemporaryTableName = temporaryTableName });
            }
        }

        return result;
    }

    #endregion
}
