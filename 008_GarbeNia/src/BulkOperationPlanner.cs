/// <summary>
/// Turns one bulk operation into an ordered list of BulkContext steps for an executor to run.
/// Execute starts with the whole data source as one batch and lets SplitBatchesForParallel cut it
/// into chunks. It then sends each batch to the Plan method that matches Operation.ActionType and,
/// where needed, wraps the result in ParallelTasks or Batch entries. Plan methods emit either one
/// ExecuteDirect or BulkCopyDirect step per source, or a staged temp-table sequence. The Needs* and
/// CanUseDirectInsert predicates choose between these forms, driven by the flag fields and
/// Operation settings. Temp table names come from GenerateTempTableName, which also writes
/// Operation.JournalName and advances the static TempTableCounter shared by every planner.
/// </summary>
internal class BulkOperationPlanner
{
    /// <summary>
    /// Shared by every planner in the process and advanced with Interlocked.Increment in
    /// GenerateTempTableName, so concurrent planners each get their own sequence number for
    /// Sequence-style names.
    /// </summary>
    public static int TempTableCounter;

    /// <summary>
    /// Read only by CanUseDirectInsert; while it is false, the BulkCopyDirect plan is never chosen
    /// for inserts.
    /// </summary>
    internal bool bulkCopyRequested;

    /// <summary>
    /// Checked first in CanRunParallel; while it is false, Execute keeps the data source as a
    /// single unsplit batch.
    /// </summary>
    internal bool parallelAllowed;

    /// <summary>
    /// When false, every Needs*TempTable* predicate treats the operation as direct without looking
    /// at Resolution or record counts.
    /// </summary>
    internal bool resolveWorkingTable;

    /// <summary>
    /// When true, every Needs*TempTable* predicate returns false, which steers delete, update and
    /// merge into the staged plan, and insert too unless direct bulk copy wins. It also removes the
    /// small-record clause in CanUseDirectInsert.
    /// </summary>
    internal bool noTempTable;

    /// <summary>
    /// Source of every setting the planner reads. Each BulkContext built here carries this same
    /// reference, apart from the ParallelTasks and Batch wrappers made in Execute.
    /// </summary>
    internal GarbeNia.BulkOperation Operation;

    /// <summary>
    /// Consulted by GenerateTempTableName only when the operation gives neither an explicit
    /// temporary table name nor TemporaryTableUseSameName.
    /// </summary>
    internal GarbeNia.TemporaryTableNameGenerationType NameGenerationType =
        GarbeNia.TemporaryTableNameGenerationType.Sequence;

    /// <summary>
    /// Each Is* helper compares Operation.ActionType to one enum value. Execute tests them in a
    /// fixed order, and the first match picks the Plan method.
    /// </summary>
    public bool IsDelete()
    {
        return Operation.ActionType == GarbeNia.BulkOperationActionType.Delete;
    }

    public bool IsDeleteFromQuery()
    {
        return Operation.ActionType == GarbeNia.BulkOperationActionType.DeleteFromQuery;
    }

    public bool IsInsert()
    {
        return Operation.ActionType == GarbeNia.BulkOperationActionType.Insert;
    }

    public bool IsMerge()
    {
        return Operation.ActionType == GarbeNia.BulkOperationActionType.Merge;
    }

    public bool IsSynchronize()
    {
        return Operation.ActionType == GarbeNia.BulkOperationActionType.Synchronize;
    }

    public bool IsUpdate()
    {
        return Operation.ActionType == GarbeNia.BulkOperationActionType.Update;
    }

    public bool IsUpdateFromQuery()
    {
        return Operation.ActionType == GarbeNia.BulkOperationActionType.UpdateFromQuery;
    }

    /// <summary>
    /// Returns the flat step list when there is one batch, or one Batch wrapper per batch when
    /// splitting produced several.
    /// </summary>
    public System.Collections.Generic.List<BulkContext> Execute()
    {
        // Starts with a single batch holding the whole data source; without parallel splitting
        // this is the only batch Execute plans.
        System.Collections.Generic.List<BulkContext> result =
            new System.Collections.Generic.List<BulkContext>();
        System.Collections.Generic.List<System.Collections.Generic.List<BulkDataReaderFactory>> batches =
            new System.Collections.Generic.List<System.Collections.Generic.List<BulkDataReaderFactory>>()
            {
                new System.Collections.Generic.List<BulkDataReaderFactory>()
                {
                    Operation.Context.DataSource
                }
            };
        // May replace the list with one single-source batch per chunk when CanRunParallel holds;
        // otherwise the same list comes back.
        batches = SplitBatchesForParallel(batches);

        foreach (System.Collections.Generic.List<BulkDataReaderFactory> batch in batches)
        {
            // Stays null when ActionType matches none of the seven checks, which makes the throw
            // below fire for this batch.
            System.Collections.Generic.List<BulkContext> actions = null;
            if (IsInsert())
            {
                actions = PlanInsert(batch);
            }
            else if (IsUpdate())
            {
                actions = PlanUpdate(batch);
            }
            else if (IsDelete())
            {
                actions = PlanDelete(batch);
            }
            else if (IsMerge())
            {
                actions = PlanMerge(batch);
            }
            else if (IsSynchronize())
            {
                actions = PlanSynchronize(batch);
            }
            else if (IsDeleteFromQuery())
            {
                actions = PlanDeleteFromQuery(batch);
            }
            else if (IsUpdateFromQuery())
            {
                actions = PlanUpdateFromQuery(batch);
            }

            if (actions == null)
            {
                throw new System.Exception("Actions could not been resolved.");
            }

            // Only when this batch produced more than one action are they wrapped in a single
            // ParallelTasks entry. That entry takes the place of the actions in the step below.
            if (HasParallelBatches() && actions.Count > 1)
            {
                // If the product overflows, the exception is swallowed and the plain BatchSize
                // stays. For example, BatchSize 1000 and TimeoutSeconds 4 give 4000, while a
                // product past int.MaxValue leaves 1000.
                int taskBatchSize = Operation.Context.BatchSize;
                try
                {
                    taskBatchSize = checked(Operation.Context.BatchSize * Operation.TimeoutSeconds);
                }
                catch (System.Exception)
                {
                }

                // The wrapper carries the whole context data source rather than this batch's
                // chunk, and sets no Operation.
                BulkContext parallelAction = new BulkContext()
                {
                    ActionKind = BulkActionKind.ParallelTasks, Actions = actions,
                    DataSource = Operation.Context.DataSource, BatchSize = taskBatchSize,
                };
                actions = new System.Collections.Generic.List<BulkContext>() {parallelAction};
            }

            // With a single batch, the steps go straight into the result, so an unsplit plan has
            // no Batch wrapper. With several batches, each batch's steps are grouped under their
            // own Batch entry.
            if (batches.Count == 1)
            {
                result.AddRange(actions);
            }
            else
            {
                BulkContext batchAction = new BulkContext() {ActionKind = BulkActionKind.Batch, Actions = actions};
                result.Add(batchAction);
            }
        }

        return result;
    }

    /// <summary>
    /// Emits one ExecuteDirect step per source with no temporary table name, so neither
    /// TempTableCounter nor Operation.JournalName changes.
    /// </summary>
    public System.Collections.Generic.List<BulkContext> PlanDeleteFromQuery(
        System.Collections.Generic.List<BulkDataReaderFactory> dataSources)
    {
        System.Collections.Generic.List<BulkContext> result = new System.Collections.Generic.List<BulkContext>();
        foreach (BulkDataReaderFactory dataSource in dataSources)
        {
            result.Add(new BulkContext()
            {
                ActionKind = BulkActionKind.ExecuteDirect, Operation = Operation,
                BatchSize = Operation.Context.BatchSize, DataSource = dataSource,
            });
        }

        return result;
    }

    /// <summary>
    /// Same logic as NeedsTempTableForMerge and NeedsTempTableForUpdate. Example:
    /// resolveWorkingTable set, Resolution Smart, Count 50, TempTableMinRecord 100 and no
    /// duplicate-key validation make direct true, and the result is true unless noTempTable or the
    /// encrypted-column limit applies. With Count 500 under Smart, direct becomes false, since
    /// Smart is not WorkingTable.
    /// </summary>
    public bool NeedsTempTableForDelete()
    {
        bool direct;
        if (resolveWorkingTable)
        {
            // A Count of -1 never counts as small, so that case falls through to the WorkingTable
            // test below.
            if (Operation.Resolution == GarbeNia.ResolutionType.Smart
                && Operation.Context.DataSource.Count != -1
                && Operation.Context.DataSource.Count < Operation.TempTableMinRecord
                && !Operation.ValidateNoDuplicateKey)
            {
                direct = true;
            }
            else
            {
                direct = Operation.Resolution == GarbeNia.ResolutionType.WorkingTable;
            }
        }
        else
        {
            direct = true;
        }

        // Even when direct is true, the result is false if noTempTable is set, or if the operation
        // has encrypted columns and the context restricts them.
        if (direct && !noTempTable)
        {
            return !Operation.HasColumnEncrypted || !Operation.Context.RestrictsEncryptedColumns;
        }

        return false;
    }

    public System.Collections.Generic.List<BulkContext> PlanDelete(
        System.Collections.Generic.List<BulkDataReaderFactory> dataSources)
    {
        // A false answer leads to the staged temp-table plan. A true answer leads to one
        // ExecuteDirect step per source, each still carrying a generated table name.
        if (!NeedsTempTableForDelete())
        {
            return PlanDeleteViaTempTable(dataSources);
        }

        return PlanDeleteWithTempTable(dataSources);
    }

    /// <summary>
    /// Each source gets its own generated name, so one batch holding one source produces a single
    /// name.
    /// </summary>
    public System.Collections.Generic.List<BulkContext> PlanDeleteWithTempTable(
        System.Collections.Generic.List<BulkDataReaderFactory> dataSources)
    {
        System.Collections.Generic.List<BulkContext> result = new System.Collections.Generic.List<BulkContext>();
        foreach (BulkDataReaderFactory dataSource in dataSources)
        {
            string tableName = GenerateTempTableName(Operation);
            result.Add(new BulkContext()
            {
                ActionKind = BulkActionKind.ExecuteDirect, Operation = Operation,
                BatchSize = Operation.Context.BatchSize, DataSource = dataSource, TemporaryTableName = tableName,
            });
        }

        return result;
    }

    public System.Collections.Generic.List<BulkContext> PlanDeleteViaTempTable(
        System.Collections.Generic.List<BulkDataReaderFactory> dataSources)
    {
        System.Collections.Generic.List<BulkContext> result = new System.Collections.Generic.List<BulkContext>();
        foreach (BulkDataReaderFactory dataSource in dataSources)
        {
            string tableName = GenerateTempTableName(Operation);
            // A create step is emitted when creation is forced or no table name was supplied. With
            // a supplied name and TemporaryTableCreate false, the steps target that existing
            // table, because GenerateTempTableName returns the supplied name with only any schema
            // prefix added.
            if (Operation.TemporaryTableCreate || string.IsNullOrWhiteSpace(Operation.TemporaryTableName))
            {
                result.Add(new BulkContext()
                {
                    ActionKind = BulkActionKind.CreateTempTable, Operation = Operation, TemporaryTableName = tableName,
                });
            }

            // The fill step carries the data source; the create step before it carries none.
            result.Add(new BulkContext()
            {
                ActionKind = BulkActionKind.FillTempTable, Operation = Operation, TemporaryTableName = tableName,
                DataSource = dataSource,
            });
            // Sits between fill and execute in the list, so in list order the check sees the
            // filled table before the execute step.
            if (Operation.ValidateNoDuplicateKey)
            {
                result.Add(new BulkContext()
                {
                    ActionKind = BulkActionKind.ValidateDuplicateKey, Operation = Operation,
                    TemporaryTableName = tableName,
                });
            }

            // The execute step carries the temp table name, the data source and the context's
            // batch size together.
            result.Add(new BulkContext()
            {
                ActionKind = BulkActionKind.ExecuteFromTempTable, Operation = Operation,
                TemporaryTableName = tableName, BatchSize = Operation.Context.BatchSize, DataSource = dataSource,
            });
            // With TemporaryTablePersist set, no drop is planned and the table remains after
            // execution.
            if (!Operation.TemporaryTablePersist)
            {
                result.Add(new BulkContext()
                {
                    ActionKind = BulkActionKind.DropTempTable, Operation = Operation, TemporaryTableName = tableName,
                });
            }
        }

        return result;
    }

    /// <summary>
    /// Decides whether inserts go straight to bulk copy with no staging, and useBulkCopy must hold
    /// first. On the four SQL Server providers with insert check constraints disabled, the answer
    /// is then true outright. Otherwise it also needs retry or directAllowed, ErrorMode
    /// ThrowException and an unsorted operation.
    /// </summary>
    public bool CanUseDirectInsert()
    {
        // Traced operations look at TracedColumnMappings instead of ColumnMappings; an empty
        // mapping list rules out direct bulk copy.
        bool hasColumns = (Operation.IsTraced
            ? Operation.Context.TracedColumnMappings
            : Operation.Context.ColumnMappings).Count > 0;
        bool useBulkCopy = bulkCopyRequested && !Operation.DisableSqlBulkCopyDirect && hasColumns
                           && !Operation.InternalOptions.SkipInsertForInternalFeatures;
        bool checkConstraintDisabled = Operation.IsCheckConstraintOnInsertDisabled
                                       && (Operation.Provider == GarbeNia.ProviderType.SqlServer
                                           || Operation.Provider == GarbeNia.ProviderType.GlimpseSqlServer
                                           || Operation.Provider == GarbeNia.ProviderType.HibernatingRhinosAppenderSqlServer
                                           || Operation.Provider == GarbeNia.ProviderType.MiniProfilerSqlServer);
        bool hasRetry = !Operation.RetryDisabled && Operation.MaxRetries.HasValue;

        bool directAllowed = false;
        // directAllowed needs Smart resolution with every listed feature off. The small-set clause
        // blocks it: Count 50 against TempTableMinRecord 100 with noTempTable false blocks it,
        // while a Count of -1 or 500 passes.
        if (Operation.Resolution == GarbeNia.ResolutionType.Smart
            && !(Operation.Context.DataSource.Count != -1
                 && Operation.Context.DataSource.Count < Operation.TempTableMinRecord
                 && !noTempTable)
            && Operation.Context.OutputColumns.Count == 0
            && !Operation.RequiresRowsAffectedValidation
            && !Operation.IsSynchronized
            && !Operation.AllowDuplicateKeys
            && !Operation.UsePostgreSqlInsertOverridingSystemValue
            && !Operation.UsePostgreSqlInsertOverridingUserValue
            && !Operation.Context.ForceStagingInsert
            && Operation.RetryCount == 0
            && string.IsNullOrEmpty(Operation.InsertPrimaryKeyAndFormula)
            && string.IsNullOrEmpty(Operation.InsertStagingTableFilterFormula)
            && string.IsNullOrEmpty(Operation.InsertNotMatchedAndFormula)
            && !Operation.ValidateNoDuplicateKey)
        {
            // Even when every condition passes, a settings-level UseStagingTable keeps
            // directAllowed false.
            directAllowed = !Operation.Context.Settings.UseStagingTable;
        }

        bool result = useBulkCopy;
        // Skipped when useBulkCopy is already false. It is also skipped when check constraints are
        // disabled, so a true useBulkCopy becomes the final answer.
        if (result && !checkConstraintDisabled)
        {
            result = (hasRetry || directAllowed)
                     && Operation.ErrorMode == GarbeNia.ErrorModeType.ThrowException
                     && !Operation.IsSorted;
        }

        return result;
    }

    /// <summary>
    /// Like the other Needs* predicates, with one more exit: SkipInsertForInternalFeatures forces
    /// false here and also makes CanUseDirectInsert false. Such inserts therefore always take the
    /// staged path.
    /// </summary>
    public bool NeedsTempTableForInsert()
    {
        bool direct;
        if (resolveWorkingTable)
        {
            // As in the other predicates, only a known Count below TempTableMinRecord without
            // duplicate-key validation takes the small-set branch.
            if (Operation.Resolution == GarbeNia.ResolutionType.Smart
                && Operation.Context.DataSource.Count != -1
                && Operation.Context.DataSource.Count < Operation.TempTableMinRecord
                && !Operation.ValidateNoDuplicateKey)
            {
                direct = true;
            }
            else
            {
                direct = Operation.Resolution == GarbeNia.ResolutionType.WorkingTable;
            }
        }
        else
        {
            direct = true;
        }

        if (direct && !Operation.InternalOptions.SkipInsertForInternalFeatures && !noTempTable)
        {
            return !Operation.HasColumnEncrypted || !Operation.Context.RestrictsEncryptedColumns;
        }

        return false;
    }

    public System.Collections.Generic.List<BulkContext> PlanInsert(
        System.Collections.Generic.List<BulkDataReaderFactory> dataSources)
    {
        System.Collections.Generic.List<BulkContext> result;
        // Direct bulk copy is tried first. Only when it is ruled out does NeedsTempTableForInsert
        // choose between a named ExecuteDirect step and the staged plan.
        if (CanUseDirectInsert())
        {
            result = PlanInsertDirect(dataSources);
        }
        else if (NeedsTempTableForInsert())
        {
            result = PlanInsertWithName(dataSources);
        }
        else
        {
            result = PlanInsertViaTempTable(dataSources);
        }

        return result;
    }

    /// <summary>
    /// One BulkCopyDirect step per source, with no temporary table name and no call to
    /// GenerateTempTableName.
    /// </summary>
    public System.Collections.Generic.List<BulkContext> PlanInsertDirect(
        System.Collections.Generic.List<BulkDataReaderFactory> dataSources)
    {
        System.Collections.Generic.List<BulkContext> result = new System.Collections.Generic.List<BulkContext>();
        foreach (BulkDataReaderFactory dataSource in dataSources)
        {
            result.Add(new BulkContext()
            {
                ActionKind = BulkActionKind.BulkCopyDirect, Operation = Operation,
                BatchSize = Operation.Context.BatchSize, DataSource = dataSource,
            });
        }

        return result;
    }

    /// <summary>
    /// Emits ExecuteDirect per source, but unlike PlanInsertDirect each step gets a generated table
    /// name, which also updates Operation.JournalName.
    /// </summary>
    public System.Collections.Generic.List<BulkContext> PlanInsertWithName(
        System.Collections.Generic.List<BulkDataReaderFactory> dataSources)
    {
        System.Collections.Generic.List<BulkContext> result = new System.Collections.Generic.List<BulkContext>();
        foreach (BulkDataReaderFactory dataSource in dataSources)
        {
            string tableName = GenerateTempTableName(Operation);
            result.Add(new BulkContext()
            {
                ActionKind = BulkActionKind.ExecuteDirect, Operation = Operation,
                BatchSize = Operation.Context.BatchSize, DataSource = dataSource, TemporaryTableName = tableName,
            });
        }

        return result;
    }

    public System.Collections.Generic.List<BulkContext> PlanInsertViaTempTable(
        System.Collections.Generic.List<BulkDataReaderFactory> dataSources)
    {
        System.Collections.Generic.List<BulkContext> result = new System.Collections.Generic.List<BulkContext>();
        foreach (BulkDataReaderFactory dataSource in dataSources)
        {
            string tableName = GenerateTempTableName(Operation);
            if (Operation.TemporaryTableCreate || string.IsNullOrWhiteSpace(Operation.TemporaryTableName))
            {
                // For internal features, a StringBuilder on the internal options shares the table
                // name. The first call writes the generated name into it, and later calls find it
                // filled and reuse that name, so all sources fill one table. A null builder leaves
                // the generated name in use.
                if (Operation.InternalOptions.SkipInsertForInternalFeatures)
                {
                    System.Text.StringBuilder copyTableName = Operation.InternalOptions.ToCopyTableName;
                    if (copyTableName != null)
                    {
                        string existingName = copyTableName.ToString();
                        if (string.IsNullOrEmpty(existingName))
                        {
                            Operation.InternalOptions.ToCopyTableName.Append(tableName);
                        }
                        else
                        {
                            // The freshly generated name is dropped here, although generating it
                            // already set Operation.JournalName to that discarded name.
                            tableName = existingName;
                        }
                    }
                }

                // Uses tableName after any swap above, so the create and fill steps agree on one
                // name.
                result.Add(new BulkContext()
                {
                    ActionKind = BulkActionKind.CreateTempTable, Operation = Operation, TemporaryTableName = tableName,
                });
            }

            result.Add(new BulkContext()
            {
                ActionKind = BulkActionKind.FillTempTable, Operation = Operation, TemporaryTableName = tableName,
                DataSource = dataSource,
            });
            // Internal-feature inserts end after create and fill. No validation, execution or drop
            // is planned, so the filled table remains.
            if (!Operation.InternalOptions.SkipInsertForInternalFeatures)
            {
                if (Operation.ValidateNoDuplicateKey)
                {
                    result.Add(new BulkContext()
                    {
                        ActionKind = BulkActionKind.ValidateDuplicateKey, Operation = Operation,
                        TemporaryTableName = tableName,
                    });
                }

                result.Add(new BulkContext()
                {
                    ActionKind = BulkActionKind.ExecuteFromTempTable, Operation = Operation,
                    TemporaryTableName = tableName, BatchSize = Operation.Context.BatchSize, DataSource = dataSource,
                });
                if (!Operation.TemporaryTablePersist)
                {
                    result.Add(new BulkContext()
                    {
                        ActionKind = BulkActionKind.DropTempTable, Operation = Operation,
                        TemporaryTableName = tableName,
                    });
                }
            }
        }

        return result;
    }

    /// <summary>
    /// Mirrors NeedsTempTableForDelete. PlanMerge maps a true result to PlanMergeDirect and a false
    /// result to the staged plan.
    /// </summary>
    public bool NeedsTempTableForMerge()
    {
        bool direct;
        if (resolveWorkingTable)
        {
            if (Operation.Resolution == GarbeNia.ResolutionType.Smart
                && Operation.Context.DataSource.Count != -1
                && Operation.Context.DataSource.Count < Operation.TempTableMinRecord
                && !Operation.ValidateNoDuplicateKey)
            {
                direct = true;
            }
            else
            {
                direct = Operation.Resolution == GarbeNia.ResolutionType.WorkingTable;
            }
        }
        else
        {
            direct = true;
        }

        if (direct && !noTempTable)
        {
            return !Operation.HasColumnEncrypted || !Operation.Context.RestrictsEncryptedColumns;
        }

        return false;
    }

    public System.Collections.Generic.List<BulkContext> PlanMerge(
        System.Collections.Generic.List<BulkDataReaderFactory> dataSources)
    {
        if (!NeedsTempTableForMerge())
        {
            return PlanMergeViaTempTable(dataSources);
        }

        return PlanMergeDirect(dataSources);
    }

    /// <summary>
    /// One ExecuteDirect step per source, each still given its own generated table name.
    /// </summary>
    public System.Collections.Generic.List<BulkContext> PlanMergeDirect(
        System.Collections.Generic.List<BulkDataReaderFactory> dataSources)
    {
        System.Collections.Generic.List<BulkContext> result = new System.Collections.Generic.List<BulkContext>();
        foreach (BulkDataReaderFactory dataSource in dataSources)
        {
            string tableName = GenerateTempTableName(Operation);
            result.Add(new BulkContext()
            {
                ActionKind = BulkActionKind.ExecuteDirect, Operation = Operation,
                BatchSize = Operation.Context.BatchSize, DataSource = dataSource, TemporaryTableName = tableName,
            });
        }

        return result;
    }

    public System.Collections.Generic.List<BulkContext> PlanMergeViaTempTable(
        System.Collections.Generic.List<BulkDataReaderFactory> dataSources)
    {
        System.Collections.Generic.List<BulkContext> result = new System.Collections.Generic.List<BulkContext>();
        foreach (BulkDataReaderFactory dataSource in dataSources)
        {
            string tableName = GenerateTempTableName(Operation);
            if (Operation.TemporaryTableCreate || string.IsNullOrWhiteSpace(Operation.TemporaryTableName))
            {
                result.Add(new BulkContext()
                {
                    ActionKind = BulkActionKind.CreateTempTable, Operation = Operation, TemporaryTableName = tableName,
                });
            }

            result.Add(new BulkContext()
            {
                ActionKind = BulkActionKind.FillTempTable, Operation = Operation, TemporaryTableName = tableName,
                DataSource = dataSource,
            });
            // Planned only when ValidateNoDuplicateKey is on; that same flag keeps
            // NeedsTempTableForMerge out of its small-set branch.
            if (Operation.ValidateNoDuplicateKey)
            {
                result.Add(new BulkContext()
                {
                    ActionKind = BulkActionKind.ValidateDuplicateKey, Operation = Operation,
                    TemporaryTableName = tableName,
                });
            }

            result.Add(new BulkContext()
            {
                ActionKind = BulkActionKind.ExecuteFromTempTable, Operation = Operation,
                TemporaryTableName = tableName, BatchSize = Operation.Context.BatchSize, DataSource = dataSource,
            });
            // Without TemporaryTablePersist, the drop comes last, after the execute step that
            // reads the table.
            if (!Operation.TemporaryTablePersist)
            {
                result.Add(new BulkContext()
                {
                    ActionKind = BulkActionKind.DropTempTable, Operation = Operation, TemporaryTableName = tableName,
                });
            }
        }

        return result;
    }

    /// <summary>
    /// Every condition must hold: parallelAllowed, DisableMemorySource, enough records, enough
    /// pages, and an action other than Synchronize.
    /// </summary>
    public bool CanRunParallel()
    {
        if (parallelAllowed && Operation.DisableMemorySource)
        {
            // ParallelMinRecord 0 turns off the record threshold. Otherwise Count must exceed it
            // strictly, so a Count equal to the minimum stays serial.
            if (Operation.ParallelMinRecord == 0
                || Operation.Context.DataSource.Count > Operation.ParallelMinRecord)
            {
                // ParallelBatchByTask 0 skips this test. Otherwise, (Count + BatchSize - 1) /
                // BatchSize is the page count rounded up: Count 10500 with BatchSize 1000 gives
                // 11499 / 1000 = 11, which must exceed Operation.RowCount. BatchSize must be
                // nonzero here or the division throws.
                if (Operation.ParallelBatchByTask == 0
                    || (Operation.Context.DataSource.Count + Operation.Context.BatchSize - 1)
                    / Operation.Context.BatchSize > Operation.RowCount)
                {
                    return !(Operation.ActionType == GarbeNia.BulkOperationActionType.Synchronize);
                }
            }
        }

        return false;
    }

    /// <summary>
    /// When CanRunParallel is false, the input list object is returned untouched.
    /// </summary>
    public System.Collections.Generic.List<System.Collections.Generic.List<BulkDataReaderFactory>>
        SplitBatchesForParallel(
            System.Collections.Generic.List<System.Collections.Generic.List<BulkDataReaderFactory>> batches)
    {
        if (CanRunParallel())
        {
            batches = SplitBatchesBySize(batches);
        }

        return batches;
    }

    public System.Collections.Generic.List<System.Collections.Generic.List<BulkDataReaderFactory>>
        SplitBatchesBySize(
            System.Collections.Generic.List<System.Collections.Generic.List<BulkDataReaderFactory>> batches)
    {
        System.Collections.Generic.List<System.Collections.Generic.List<BulkDataReaderFactory>> result =
            new System.Collections.Generic.List<System.Collections.Generic.List<BulkDataReaderFactory>>();
        // The chunk size is BatchSize times parallelBatchByTask, falling back to BatchSize when
        // the product overflows. For example, BatchSize 1000 and 5 give 5000.
        int maxSize = Operation.Context.BatchSize;
        try
        {
            maxSize = checked(Operation.Context.BatchSize * Operation.parallelBatchByTask);
        }
        catch (System.Exception)
        {
        }

        foreach (System.Collections.Generic.List<BulkDataReaderFactory> batch in batches)
        {
            foreach (BulkDataReaderFactory dataSource in batch)
            {
                // A source of 12000 records against maxSize 5000 is cut by repeated
                // TakeBatch(5000) calls, each chunk in its own batch. A source of 5000 or fewer
                // stays whole in a batch of its own.
                if (dataSource.Count > maxSize)
                {
                    // The loop ends only when Position reaches Count - 1, so it depends on
                    // TakeBatch moving Position forward on each call.
                    while (dataSource.Position < dataSource.Count - 1)
                    {
                        result.Add(new System.Collections.Generic.List<BulkDataReaderFactory>()
                        {
                            dataSource.TakeBatch(maxSize)
                        });
                    }
                }
                else
                {
                    result.Add(new System.Collections.Generic.List<BulkDataReaderFactory>() {dataSource});
                }
            }
        }

        return result;
    }

    /// <summary>
    /// Synchronize is never split for parallel runs and never gets a ParallelTasks wrapper, because
    /// CanRunParallel and HasParallelBatches both exclude it.
    /// </summary>
    public System.Collections.Generic.List<BulkContext> PlanSynchronize(
        System.Collections.Generic.List<BulkDataReaderFactory> dataSources)
    {
        System.Collections.Generic.List<BulkContext> result = new System.Collections.Generic.List<BulkContext>();
        foreach (BulkDataReaderFactory dataSource in dataSources)
        {
            string tableName = GenerateTempTableName(Operation);
            // On the MySQL and SQLite providers, a single ExecuteDirect step with a generated name
            // replaces the staged sequence. The continue skips the steps below.
            if (Operation.Provider == GarbeNia.ProviderType.MySql
                || Operation.Provider == GarbeNia.ProviderType.MySqlDevArt
                || Operation.Provider == GarbeNia.ProviderType.MySqlConnector
                || Operation.Provider == GarbeNia.ProviderType.SQLite
                || Operation.Provider == GarbeNia.ProviderType.SQLiteMicrosoft
                || Operation.Provider == GarbeNia.ProviderType.SQLiteDevArt)
            {
                result.Add(new BulkContext()
                {
                    ActionKind = BulkActionKind.ExecuteDirect, Operation = Operation,
                    BatchSize = Operation.Context.BatchSize, DataSource = dataSource, TemporaryTableName = tableName,
                });
                continue;
            }

            // Other providers get the same staged sequence as the Via plans: optional create,
            // fill, optional duplicate-key check, execute, then drop unless persisted.
            if (Operation.TemporaryTableCreate || string.IsNullOrWhiteSpace(Operation.TemporaryTableName))
            {
                result.Add(new BulkContext()
                {
                    ActionKind = BulkActionKind.CreateTempTable, Operation = Operation, TemporaryTableName = tableName,
                });
            }

            result.Add(new BulkContext()
            {
                ActionKind = BulkActionKind.FillTempTable, Operation = Operation, TemporaryTableName = tableName,
                DataSource = dataSource,
            });
            if (Operation.ValidateNoDuplicateKey)
            {
                result.Add(new BulkContext()
                {
                    ActionKind = BulkActionKind.ValidateDuplicateKey, Operation = Operation,
                    TemporaryTableName = tableName,
                });
            }

            result.Add(new BulkContext()
            {
                ActionKind = BulkActionKind.ExecuteFromTempTable, Operation = Operation,
                TemporaryTableName = tableName, BatchSize = Operation.Context.BatchSize, DataSource = dataSource,
            });
            if (!Operation.TemporaryTablePersist)
            {
                result.Add(new BulkContext()
                {
                    ActionKind = BulkActionKind.DropTempTable, Operation = Operation, TemporaryTableName = tableName,
                });
            }
        }

        return result;
    }

    /// <summary>
    /// Drives both the ParallelTasks wrapping in Execute and SplitIntoParallelTasks; a
    /// TimeoutSeconds of 0 or 1 turns both off.
    /// </summary>
    public bool HasParallelBatches()
    {
        return Operation.TimeoutSeconds > 1
               && !(Operation.ActionType == GarbeNia.BulkOperationActionType.Synchronize);
    }

    /// <summary>
    /// Splits through SplitByTaskCount only when HasParallelBatches holds; otherwise it returns the
    /// same list.
    /// </summary>
    public System.Collections.Generic.List<System.Collections.Generic.List<BulkDataReaderFactory>>
        SplitIntoParallelTasks(
            System.Collections.Generic.List<System.Collections.Generic.List<BulkDataReaderFactory>> batches)
    {
        if (HasParallelBatches())
        {
            batches = SplitByTaskCount(batches);
        }

        return batches;
    }

    /// <summary>
    /// Name priority is the explicit TemporaryTableName, then a name built from the destination
    /// table, then NameGenerationType. The schema prefix and JournalName come from the planner's
    /// own Operation, not from the argument.
    /// </summary>
    public string GenerateTempTableName(GarbeNia.BulkOperation operation)
    {
        string name = "";
        if (!string.IsNullOrEmpty(operation.TemporaryTableName))
        {
            name = operation.TemporaryTableName;
        }
        else if (operation.TemporaryTableUseSameName)
        {
            // Every character outside ASCII letters and digits becomes an underscore: destination
            // dbo.[Order Items] gives #BulkTmp_dbo__Order_Items_. Each call for the same
            // destination yields the same name.
            System.Text.RegularExpressions.Regex invalidCharacters =
                new System.Text.RegularExpressions.Regex("[^a-zA-Z0-9]");
            string destinationName = invalidCharacters.Replace(operation.DestinationTableName, "_");
            name = "#BulkTmp_" + destinationName;
        }
        else if (NameGenerationType == GarbeNia.TemporaryTableNameGenerationType.Guid)
        {
            // Guid mode has no # prefix, while HashGuid adds one. Both swap the GUID's hyphens for
            // underscores.
            name = "BulkTmp_" + System.Guid.NewGuid().ToString().Replace("-", "_");
        }
        else if (NameGenerationType == GarbeNia.TemporaryTableNameGenerationType.HashGuid)
        {
            name = "#BulkTmp_" + System.Guid.NewGuid().ToString().Replace("-", "_");
        }
        else if (NameGenerationType == GarbeNia.TemporaryTableNameGenerationType.Sequence)
        {
            // Joins the shared counter with a random number, then caps the result at 30
            // characters. Counter 7 and random 1234567890 give BULKTMP_7_1234567890, 20
            // characters, kept whole. The atomic counter keeps names apart within the process.
            System.Random random = new System.Random();
            name = string.Concat(new object[]
            {
                "BULKTMP_", System.Threading.Interlocked.Increment(ref TempTableCounter), "_",
                random.Next(0, int.MaxValue)
            });
            name = name.Substring(0, System.Math.Min(name.Length, 30));
        }

        // The schema prefix is added after the 30-character cap, so the returned name can be
        // longer than 30 characters.
        name = string.IsNullOrEmpty(Operation.TemporaryTableSchemaName)
            ? name
            : Operation.TemporaryTableSchemaName + "." + name;
        // JournalName holds only the most recent name, so a plan with several sources leaves it at
        // the last one generated.
        Operation.JournalName = name;
        return name;
    }

    /// <summary>
    /// Unlike SplitBatchesBySize, this keeps the input batch grouping: each input batch yields one
    /// output batch holding all of its chunks.
    /// </summary>
    public System.Collections.Generic.List<System.Collections.Generic.List<BulkDataReaderFactory>>
        SplitByTaskCount(
            System.Collections.Generic.List<System.Collections.Generic.List<BulkDataReaderFactory>> batches)
    {
        System.Collections.Generic.List<System.Collections.Generic.List<BulkDataReaderFactory>> result =
            new System.Collections.Generic.List<System.Collections.Generic.List<BulkDataReaderFactory>>();
        // Defaults to 1000000 and stays there if BatchSize times TimeoutSeconds overflows. For
        // example, 1000 and 4 give 4000.
        int maxSize = 1000000;
        try
        {
            maxSize = checked(Operation.Context.BatchSize * Operation.TimeoutSeconds);
        }
        catch (System.Exception)
        {
        }

        foreach (System.Collections.Generic.List<BulkDataReaderFactory> batch in batches)
        {
            System.Collections.Generic.List<BulkDataReaderFactory> taskBatch =
                new System.Collections.Generic.List<BulkDataReaderFactory>();
            // Added to the result before it is filled; later Add calls still show up, because the
            // result holds a reference to the same list.
            result.Add(taskBatch);
            foreach (BulkDataReaderFactory dataSource in batch)
            {
                if (dataSource.Count > maxSize)
                {
                    // As in SplitBatchesBySize, the loop ends only once TakeBatch has moved
                    // Position to Count - 1.
                    while (dataSource.Position < dataSource.Count - 1)
                    {
                        taskBatch.Add(dataSource.TakeBatch(maxSize));
                    }
                }
                else
                {
                    // Sources at or below maxSize join the task batch whole.
                    taskBatch.Add(dataSource);
                }
            }
        }

        return result;
    }

    /// <summary>
    /// Like PlanDeleteFromQuery, this emits one ExecuteDirect step per source with no generated
    /// table name.
    /// </summary>
    public System.Collections.Generic.List<BulkContext> PlanUpdateFromQuery(
        System.Collections.Generic.List<BulkDataReaderFactory> dataSources)
    {
        System.Collections.Generic.List<BulkContext> result = new System.Collections.Generic.List<BulkContext>();
        foreach (BulkDataReaderFactory dataSource in dataSources)
        {
            result.Add(new BulkContext()
            {
                ActionKind = BulkActionKind.ExecuteDirect, Operation = Operation,
                BatchSize = Operation.Context.BatchSize, DataSource = dataSource,
            });
        }

        return result;
    }

    /// <summary>
    /// Mirrors NeedsTempTableForDelete. A true result sends PlanUpdate to PlanUpdateDirect, and a
    /// false result sends it to the staged plan.
    /// </summary>
    public bool NeedsTempTableForUpdate()
    {
        bool direct;
        if (resolveWorkingTable)
        {
            if (Operation.Resolution == GarbeNia.ResolutionType.Smart
                && Operation.Context.DataSource.Count != -1
                && Operation.Context.DataSource.Count < Operation.TempTableMinRecord
                && !Operation.ValidateNoDuplicateKey)
            {
                direct = true;
            }
            else
            {
                direct = Operation.Resolution == GarbeNia.ResolutionType.WorkingTable;
            }
        }
        else
        {
            direct = true;
        }

        if (direct && !noTempTable)
        {
            return !Operation.HasColumnEncrypted || !Operation.Context.RestrictsEncryptedColumns;
        }

        return false;
    }

    public System.Collections.Generic.List<BulkContext> PlanUpdate(
        System.Collections.Generic.List<BulkDataReaderFactory> dataSources)
    {
        if (!NeedsTempTableForUpdate())
        {
            return PlanUpdateViaTempTable(dataSources);
        }

        return PlanUpdateDirect(dataSources);
    }

    /// <summary>
    /// One ExecuteDirect step per source, each with its own generated table name.
    /// </summary>
    public System.Collections.Generic.List<BulkContext> PlanUpdateDirect(
        System.Collections.Generic.List<BulkDataReaderFactory> dataSources)
    {
        System.Collections.Generic.List<BulkContext> result = new System.Collections.Generic.List<BulkContext>();
        foreach (BulkDataReaderFactory dataSource in dataSources)
        {
            string tableName = GenerateTempTableName(Operation);
            result.Add(new BulkContext()
            {
                ActionKind = BulkActionKind.ExecuteDirect, Operation = Operation,
                BatchSize = Operation.Context.BatchSize, DataSource = dataSource, TemporaryTableName = tableName,
            });
        }

        return result;
    }

    public System.Collections.Generic.List<BulkContext> PlanUpdateViaTempTable(
        System.Collections.Generic.List<BulkDataReaderFactory> dataSources)
    {
        System.Collections.Generic.List<BulkContext> result = new System.Collections.Generic.List<BulkContext>();
        foreach (BulkDataReaderFactory dataSource in dataSources)
        {
            string tableName = GenerateTempTableName(Operation);
            // The create step is skipped only when a table name is supplied and
            // TemporaryTableCreate is off; the fill and execute steps then use that supplied name.
            if (Operation.TemporaryTableCreate || string.IsNullOrWhiteSpace(Operation.TemporaryTableName))
            {
                result.Add(new BulkContext()
                {
                    ActionKind = BulkActionKind.CreateTempTable, Operation = Operation, TemporaryTableName = tableName,
                });
            }

            result.Add(new BulkContext()
            {
                ActionKind = BulkActionKind.FillTempTable, Operation = Operation, TemporaryTableName = tableName,
                DataSource = dataSource,
            });
            // Planned only when ValidateNoDuplicateKey is on, and placed ahead of the execute step
            // in the list.
            if (Operation.ValidateNoDuplicateKey)
            {
                result.Add(new BulkContext()
                {
                    ActionKind = BulkActionKind.ValidateDuplicateKey, Operation = Operation,
                    TemporaryTableName = tableName,
                });
            }

            result.Add(new BulkContext()
            {
                ActionKind = BulkActionKind.ExecuteFromTempTable, Operation = Operation,
                TemporaryTableName = tableName, BatchSize = Operation.Context.BatchSize, DataSource = dataSource,
            });
            if (!Operation.TemporaryTablePersist)
            {
                result.Add(new BulkContext()
                {
                    ActionKind = BulkActionKind.DropTempTable, Operation = Operation, TemporaryTableName = tableName,
                });
            }
        }

        return result;
    }
}
