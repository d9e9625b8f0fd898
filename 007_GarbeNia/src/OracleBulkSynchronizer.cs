/*
 * Carries out the Oracle side of bulk operations on a BulkContext: rows are bulk-copied into the
 * target or a staging table, SQL text comes from the Statements builder, and commands run through
 * ExecuteCommand or ReadTable so that logging and retry apply. The Finish* methods choose between
 * a plain execute and a path that also reads output rows. Those rows feed audit counting
 * (CreateAuditEntries, BuildAuditPairs) and the write-back of generated values
 * (ApplyInsertedValues). Many helpers swap a command's text, run it and put the old text back, so
 * the same DbCommand can still run its main statement. Temporary table names are shared through
 * context.TemporaryTables between the merge, update and abort hooks.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Threading;
using GarbeNia;

/// <summary>
/// Oracle bulk executor. Rows are staged in temporary tables, and generated values plus audit data
/// are read back from output queries. Every table added to TemporaryTables is dropped by
/// OnActionAborted.
/// </summary>
internal class OracleBulkSynchronizer : BulkExecutor
{
    /// <summary>
    /// Single SQL builder shared by every step; each Set*, Prepare* or Append* call rewrites the
    /// CommandText of the command it is given, which is why callers save and restore the text
    /// around it.
    /// </summary>
    internal BulkSqlBuilder4 Statements = new BulkSqlBuilder4();

    /// <summary>
    /// Reads the delete output rows with the caller's command and then puts the original text back,
    /// because FinishDeleteCommand runs that same command right after; without the restore the
    /// output query would run again in place of the caller's statement.
    /// </summary>
    public DataTable FetchTable(BulkContext context, DbCommand command)
    {
        var commandText = command.CommandText;
        Statements.SetDeleteOutputCommand(context, command);
        var dataTable = ReadTable(command, context.Operation, 0);
        command.CommandText = commandText;
        return dataTable;
    }

    /// <summary>
    /// Loads the drop-table text for tableName and runs it; the text is not restored, so the
    /// command is left holding that statement.
    /// </summary>
    public void RunNonQueryScript(BulkContext context, DbCommand command, string tableName)
    {
        Statements.SetDropTableCommand(context, command, tableName);
        ExecuteCommand(command, context.Operation, 0);
    }

    /// <summary>
    /// Same pattern with the truncate-table text; OnActionAborted calls this first and
    /// RunNonQueryScript second for each registered table.
    /// </summary>
    public void RunDropScript(BulkContext context, DbCommand command, string tableName)
    {
        Statements.SetTruncateTableCommand(context, command, tableName);
        ExecuteCommand(command, context.Operation, 0);
    }

    /// <summary>
    /// Works on a cloned command so the caller's command text stays intact. The identity table is
    /// registered in TemporaryTables so OnActionAborted removes it even if later steps throw.
    /// </summary>
    public void PrepareSequenceIndex(BulkContext context, DbCommand command)
    {
        command = CloneCommand(command);
        Statements.SetCreateIdentityTableCommand(context, command);
        command.ExecuteNonQuery();
        // Registration happens only after ExecuteNonQuery returns, so a failed create leaves
        // nothing for OnActionAborted to drop.
        context.TemporaryTables.Value.Add(context.IdentityTableName);
    }

    public DataTable FetchIndexTable(BulkContext context, DbCommand command)
    {
        // The clone starts with no text or parameters, so the identity output query runs on its
        // own while the caller's command keeps its insert text.
        command = CloneCommand(command);
        Statements.SetIdentityInsertOutputCommand(context, command);
        return ReadTable(command, context.Operation, 0);
    }

    /// <summary>
    /// Empties the identity table without dropping it; the Finish* methods use this when
    /// UseOracleGlobalSequenceIndexTable is set, which is also when PrepareSequenceIndex was
    /// skipped.
    /// </summary>
    public void ApplyIndexScript(BulkContext context, DbCommand command)
    {
        command = CloneCommand(command);
        Statements.SetTruncateIdentityCommand(context, command);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Drops the identity table; used on the path where PrepareSequenceIndex created it for this
    /// operation.
    /// </summary>
    public void ApplyFallbackIndexScript(BulkContext context, DbCommand command)
    {
        command = CloneCommand(command);
        Statements.SetDropIdentityCommand(context, command);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Runs the insert-not-exists statement and restores the text; the merge paths without output
    /// rows call it after the main command.
    /// </summary>
    public void RestoreCommandAndExecute(BulkContext context, DbCommand command)
    {
        var commandText = command.CommandText;
        Statements.PrepareInsertNotExistsCommand(context, command);
        ExecuteCommand(command, context.Operation, 0);
        command.CommandText = commandText;
    }

    /// <summary>
    /// Same swap-and-restore with the insert-all-not-exists statement; FinishMergeCommand runs it
    /// after the main command and before the merge output is read.
    /// </summary>
    public void ExecuteTempTableSetup(BulkContext context, DbCommand command)
    {
        var commandText = command.CommandText;
        Statements.PrepareInsertAllNotExistsCommand(context, command);
        ExecuteCommand(command, context.Operation, 0);
        command.CommandText = commandText;
    }

    public DataTable FetchTableRestoreText(BulkContext context, DbCommand command)
    {
        var commandText = command.CommandText;
        Statements.SetMergeOutputCommand(context, command);
        var dataTable = ReadTable(command, context.Operation, 0);
        command.CommandText = commandText;
        return dataTable;
    }

    /// <summary>
    /// The text is saved and restored so that OnUpdateAction's command still holds the drop-table
    /// text it was built with when it runs next.
    /// </summary>
    public void RunTempTableCleanup(BulkContext context, DbCommand command)
    {
        var commandText = command.CommandText;
        Statements.SetTruncateTemporaryCommand(context, command);
        ExecuteCommand(command, context.Operation, 0);
        command.CommandText = commandText;
    }

    /// <summary>
    /// Reads the update output built from inserted values; FinishUpdateCommand calls it after the
    /// main command, so it sees after-values.
    /// </summary>
    public DataTable FetchSequenceTable(BulkContext context, DbCommand command)
    {
        var commandText = command.CommandText;
        Statements.SetUpdateOutputInsertedCommand(context, command);
        var dataTable = ReadTable(command, context.Operation, 0);
        command.CommandText = commandText;
        return dataTable;
    }

    /// <summary>
    /// Reads the update output built from deleted values; callers run it before the main command so
    /// it captures values as they stood before the change.
    /// </summary>
    public DataTable FetchIndexRows(BulkContext context, DbCommand command)
    {
        var commandText = command.CommandText;
        Statements.SetUpdateOutputDeletedCommand(context, command);
        var dataTable = ReadTable(command, context.Operation, 0);
        command.CommandText = commandText;
        return dataTable;
    }

    public void ResetOperation(BulkOperation bulkOperation)
    {
    }

    /// <summary>
    /// Blocks the calling thread for DelayIntervalValue through Thread.Sleep; the context is not
    /// used.
    /// </summary>
    public void WaitForDelay(BulkContext context, BulkOperation bulkOperation)
    {
        Thread.Sleep(bulkOperation.DelayIntervalValue);
    }

    /// <summary>
    /// Turns each output row into one audit entry, choosing the kind from the DRALAVEL_action
    /// column. Every row adds one to Affected, and INSERT, UPDATE or DELETE adds one to its own
    /// counter: rows INSERT, UPDATE, UPDATE give Affected 3, Inserted 1, Updated 2. The counters
    /// move even when IsAuditEnabled is false.
    /// </summary>
    public void CreateAuditEntries(BulkOperation bulkOperation, DataTable dataTable)
    {
        foreach (DataRow row in dataTable.Rows)
        {
            AuditEntry auditEntry = null;
            bulkOperation.AddAffectedRows(BulkOperation.AffectedRowKind.Affected, 1);

            if (row["DRALAVEL_action"].ToString() == "INSERT")
            {
                bulkOperation.AddAffectedRows(BulkOperation.AffectedRowKind.Inserted, 1);
                auditEntry = new AuditEntry { TableName = bulkOperation.Context.TargetName, Date = DateTime.Now, Action = AuditActionType.Insert, Values = new List<AuditEntryItem>() };

                // Insert entries carry only new values, read from the column name plus
                // _zzzinserted over InputColumns; updates and deletes walk OutputColumns instead.
                foreach (var column in bulkOperation.Context.InputColumns)
                {
                    var newValue = row[column.CollationName + "_zzzinserted"];
                    auditEntry.Values.Add(new AuditEntryItem { ColumnName = column.CollationName, NewValue = newValue });
                }
            }
            else if (row["DRALAVEL_action"].ToString() == "UPDATE")
            {
                bulkOperation.AddAffectedRows(BulkOperation.AffectedRowKind.Updated, 1);
                auditEntry = new AuditEntry { TableName = bulkOperation.Context.TargetName, Date = DateTime.Now, Action = AuditActionType.Update, Values = new List<AuditEntryItem>() };

                foreach (var column in bulkOperation.Context.OutputColumns)
                {
                    // Before and after values come from the same output row here, unlike
                    // BuildAuditPairs, which takes them from two tables.
                    var oldValue = row[column.CollationName + "_zzzdeleted"];
                    var newValue = row[column.CollationName + "_zzzinserted"];
                    auditEntry.Values.Add(new AuditEntryItem { ColumnName = column.CollationName, OldValue = oldValue, NewValue = newValue });
                }
            }
            else if (row["DRALAVEL_action"].ToString() == "DELETE")
            {
                bulkOperation.AddAffectedRows(BulkOperation.AffectedRowKind.Deleted, 1);
                auditEntry = new AuditEntry { TableName = bulkOperation.Context.TargetName, Date = DateTime.Now, Action = AuditActionType.Delete, Values = new List<AuditEntryItem>() };

                foreach (var column in bulkOperation.Context.OutputColumns)
                {
                    // Delete entries carry only the before-value from the _zzzdeleted column.
                    var oldValue = row[column.CollationName + "_zzzdeleted"];
                    auditEntry.Values.Add(new AuditEntryItem { ColumnName = column.CollationName, OldValue = oldValue });
                }
            }

            // Entries are collected only when IsAuditEnabled is true.
            if (bulkOperation.IsAuditEnabled)
            {
                bulkOperation.AuditBag.Add(auditEntry);
            }
        }
    }

    /// <summary>
    /// Pairs rows from the first table (before-values) with rows from the second (after-values) by
    /// ZZZ_INDEX. Duplicate indexes in the first table each get their own pair, and all of
    /// them share the same second row. For example, two first-table rows with index 3 both end up
    /// with the second-table row for index 3.
    /// </summary>
    public void BuildAuditPairs(BulkOperation bulkOperation, DataSet dataSet)
    {
        var firstTable = dataSet.Tables[0];
        var secondTable = dataSet.Tables.Count > 1 ? dataSet.Tables[1] : null;
        var pairs = new List<RowPair<DataRow, DataRow>>();
        // Maps each ZZZ_INDEX to every pair whose primary has that index, while pairs keeps
        // first-table order followed by unmatched second-table rows.
        var pairsByIndex = new Dictionary<int, List<RowPair<DataRow, DataRow>>>();

        foreach (DataRow row in firstTable.Rows)
        {
            // A null ZZZ_INDEX makes Convert.ToInt32 throw, so both tables need it on every row.
            var index = Convert.ToInt32(row["ZZZ_INDEX"]);
            if (pairsByIndex.ContainsKey(index) == false)
            {
                var pair = new RowPair<DataRow, DataRow>(row);
                pairs.Add(pair);
                pairsByIndex.Add(index, new List<RowPair<DataRow, DataRow>> { pair });
            }
            else
            {
                var list = pairsByIndex[index];
                var pair = new RowPair<DataRow, DataRow>(row);
                pairs.Add(pair);
                list.Add(pair);
            }
        }

        if (secondTable != null)
        {
            foreach (DataRow row in secondTable.Rows)
            {
                var index = Convert.ToInt32(row["ZZZ_INDEX"]);
                if (pairsByIndex.ContainsKey(index))
                {
                    foreach (var pair in pairsByIndex[index])
                    {
                        pair.Secondary = row;
                    }
                    continue;
                }

                // A second-table row with no matching index becomes a pair with itself on both
                // sides, so it is still counted and audited from its own values. Example: first
                // indexes 3, 3, 5 and second indexes 3, 7 give four pairs: both 3-rows with second
                // row 3, row 5 with no secondary, and row 7 paired with itself.
                pairs.Add(new RowPair<DataRow, DataRow>(row, row));
            }
        }

        foreach (var pair in pairs)
        {
            var primaryRow = pair.Primary;
            var secondaryRow = pair.Secondary;
            AuditEntry auditEntry = null;
            bulkOperation.AddAffectedRows(BulkOperation.AffectedRowKind.Affected, 1);

            // The action is read from the primary row, and this loop builds entries only for
            // INSERT and UPDATE.
            if (primaryRow["DRALAVEL_action"].ToString() == "INSERT")
            {
                bulkOperation.AddAffectedRows(BulkOperation.AffectedRowKind.Inserted, 1);
                auditEntry = new AuditEntry { TableName = bulkOperation.Context.TargetName, Date = DateTime.Now, Action = AuditActionType.Insert, Values = new List<AuditEntryItem>() };

                foreach (var column in bulkOperation.Context.InputColumns)
                {
                    var newValue = primaryRow[column.CollationName + "_zzzinserted"];
                    auditEntry.Values.Add(new AuditEntryItem { ColumnName = column.CollationName, NewValue = newValue });
                }
            }
            else if (primaryRow["DRALAVEL_action"].ToString() == "UPDATE")
            {
                bulkOperation.AddAffectedRows(BulkOperation.AffectedRowKind.Updated, 1);
                auditEntry = new AuditEntry { TableName = bulkOperation.Context.TargetName, Date = DateTime.Now, Action = AuditActionType.Update, Values = new List<AuditEntryItem>() };

                foreach (var column in bulkOperation.Context.OutputColumns)
                {
                    // The old value comes from the primary (before) row and the new value from the
                    // secondary (after) row.
                    var oldValue = primaryRow[column.CollationName + "_zzzdeleted"];
                    var newValue = secondaryRow[column.CollationName + "_zzzinserted"];
                    auditEntry.Values.Add(new AuditEntryItem { ColumnName = column.CollationName, OldValue = oldValue, NewValue = newValue });
                }
            }

            if (bulkOperation.IsAuditEnabled)
            {
                bulkOperation.AuditBag.Add(auditEntry);
            }
        }
    }

    public override ConnectionHolder CreateConnectionHandle(BulkContext context)
    {
        // OnActionAborted wraps the returned handle in a using block, so it is disposed after
        // cleanup.
        return new ProviderConnectionOpener(context.Operation);
    }

    /// <summary>
    /// Makes a new command on the same connection that shares only the transaction and timeout;
    /// text and parameters start empty, so the caller must load them.
    /// </summary>
    public DbCommand CloneCommand(DbCommand command)
    {
        var newCommand = command.Connection.CreateCommand();
        newCommand.Transaction = command.Transaction;
        newCommand.CommandTimeout = command.CommandTimeout;
        return newCommand;
    }

    public virtual void SaveRows(BulkContext data)
    {
        SaveRows(data, data.ConnectionHandle.Connection, data.Transaction);
    }

    public virtual void SaveRows(BulkContext data, DbConnection connection, DbTransaction transaction)
    {
        var bulkOperation = data.Operation;

        if (connection == null)
        {
            // A null connection falls back to the context's own connection.
            connection = data.ConnectionHandle.Connection;
        }

        // Bulk-copies DataSource straight into the target table, passing SkippedColumns as the
        // column list.
        ProviderBulkCopyHelper.WriteOracleBulkCopy(connection, bulkOperation.Context.TargetName, bulkOperation.Context.SkippedColumns.ToArray(), data.DataSource, data);
    }

    /// <summary>
    /// Fills a DataTable through an Oracle data adapter, logging before the call and afterwards
    /// with the row count when logging is on.
    /// </summary>
    public virtual DataTable ReadTable(DbCommand command, BulkOperation bulkOperation, int recursive = 0)
    {
        try
        {
            var dataTable = new DataTable();
            if (bulkOperation.IsLoggingEnabled())
            {
                bulkOperation.LogCommandExecuting(command);
            }

            using (var adapter = DataAdapterFactory.CreateOracleAdapter())
            {
                adapter.SelectCommand = command;
                adapter.Fill(dataTable);
            }

            if (bulkOperation.IsLoggingEnabled())
            {
                bulkOperation.LogCommandExecuted(command, dataTable.Rows.Count.ToString() + " rows");
            }

            return dataTable;
        }
        catch (DbException ex)
        {
            // Only transient errors with RetryCount above zero go to InvokeWithRetry, which calls
            // back into ReadTable with the retry number; any other DbException is logged and
            // rethrown unchanged. Exceptions that are not DbException pass through without
            // logging.
            if (DbExceptionExtensions.IsTransientDbError(ex) && bulkOperation.RetryCount > 0)
            {
                return SqlBulkProvider.InvokeWithRetry<DataTable>(bulkOperation, recursive, ex, retry => ReadTable(command, bulkOperation, retry));
            }

            if (bulkOperation.IsLoggingEnabled())
            {
                bulkOperation.LogError(ex);
            }

            throw;
        }
    }

    /// <summary>
    /// Runs a non-query and logs its affected-row count; it has no catch, so every failure
    /// propagates to the caller.
    /// </summary>
    public virtual int ExecuteCommand(DbCommand command, BulkOperation bulkOperation, int recursive = 0)
    {
        if (bulkOperation.IsLoggingEnabled())
        {
            bulkOperation.LogCommandExecuting(command);
        }
        int result = command.ExecuteNonQuery();

        if (bulkOperation.IsLoggingEnabled())
        {
            bulkOperation.LogCommandExecuted(command, result.ToString());
        }

        return result;
    }

    public virtual void DeleteRows(BulkContext data)
    {
        DeleteRowsWithConnection(data, data.ConnectionHandle.Connection, data.Transaction, 0);
    }

    /// <summary>
    /// Bulk-copies DataSource into the temporary table rather than the target; a Delete action
    /// copies ReorderedColumns, any other action AddedColumns. It returns true whenever the copy
    /// does not throw.
    /// </summary>
    public virtual bool DeleteRowsWithConnection(BulkContext data, DbConnection connection, DbTransaction transaction, int recursive = 0)
    {
        var bulkOperation = data.Operation;
        var columns = bulkOperation.ActionType == BulkOperationActionType.Delete ? bulkOperation.Context.ReorderedColumns : bulkOperation.Context.AddedColumns;

        if (connection == null)
        {
            connection = data.ConnectionHandle.Connection;
        }

        ProviderBulkCopyHelper.WriteOracleBulkCopy(connection, data.TemporaryTableName, columns.ToArray(), data.DataSource, data);

        return true;
    }

    /// <summary>
    /// Writes database-generated values back into the source entities. ZZZ_INDEX is the row's
    /// position in DataSource, so the output must carry it for every row.
    /// </summary>
    internal void ApplyInsertedValues(BulkContext data, DataTable dataTable)
    {
        var bulkOperation = data.Operation;
        foreach (DataRow row in dataTable.Rows)
        {
            var index = Convert.ToInt32(row["ZZZ_INDEX"]);
            foreach (var column in bulkOperation.Context.DefaultColumns)
            {
                // Example: a row with ZZZ_INDEX 4 and a default column whose CollationName is Id
                // reads Id_zzzinserted and sets it on DataSource position 4.
                var value = row[column.CollationName + "_zzzinserted"];
                data.DataSource.SetValue(index, column.Reference, value);
            }
        }
    }

    public override void OnInsertAction(BulkContext data)
    {
        // Inserts go straight to the target by bulk copy, with no staging table.
        SaveRows(data);
    }

    public override void PrepareDeleteCommand(BulkContext data, DbCommand command)
    {
        Statements.PrepareDeleteCommand(data, command);
    }

    public override void BindDeleteParameters(BulkContext data, DbCommand command)
    {
        Statements.BindDeleteParameters(data, command);
    }

    public override void OnDeleteTableReady(BulkContext data, DataTable dataTable)
    {
        // OutputTable is kept only for transactional contexts; audit counting and value write-back
        // are decided separately, and write-back never runs for a Delete action.
        if (data.Operation.Context.IsTransactional)
        {
            data.OutputTable = dataTable;
        }

        if (data.Operation.RequiresRowsAffectedValidation)
        {
            CreateAuditEntries(data.Operation, dataTable);
        }

        if (data.Operation.Context.DefaultColumns.Count > 0 && data.Operation.ActionType != BulkOperationActionType.Delete)
        {
            ApplyInsertedValues(data, dataTable);
        }
    }

    public override void FinishDeleteCommand(BulkContext data, DbCommand command)
    {
        if (data.Operation.RequiresRowsAffectedValidation || data.Operation.Context.IsTransactional)
        {
            // The output is read before the restored statement runs, so it reflects rows as they
            // stand before this statement.
            var outputTable = FetchTable(data, command);
            ExecuteCommand(command, data.Operation, 0);
            OnDeleteTableReady(data, outputTable);
            return;
        }

        ExecuteCommand(command, data.Operation, 0);
    }

    public override void OnActionAborted(BulkContext data)
    {
        // Uses a fresh connection handle and swallows every error per table, so one failed
        // truncate or drop does not stop cleanup of the rest; if the truncate throws, the drop for
        // that table is skipped.
        using (var connectionHandle = CreateConnectionHandle(data))
        {
            using (var command = connectionHandle.Connection.CreateCommand())
            {
                command.CommandTimeout = data.Operation.Context.TimeoutSeconds;
                command.Transaction = data.Transaction;

                foreach (var tableName in data.TemporaryTables.Value)
                {
                    try
                    {
                        RunDropScript(data, command, tableName);
                        RunNonQueryScript(data, command, tableName);
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }
    }

    public override void PrepareInsertCommand(BulkContext data, DbCommand command)
    {
        Statements.PrepareInsertCommand(data, command);
    }

    public override void BindInsertParameters(BulkContext data, DbCommand command)
    {
        Statements.BindInsertParameters(data, command);
    }

    public override void OnInsertTableReady(BulkContext data, DataTable dataTable)
    {
        if (data.Operation.RequiresRowsAffectedValidation)
        {
            CreateAuditEntries(data.Operation, dataTable);
        }

        if (data.Operation.Context.DefaultColumns.Count > 0 && data.Operation.ActionType != BulkOperationActionType.Delete)
        {
            ApplyInsertedValues(data, dataTable);
        }
    }

    public override void FinishInsertCommand(BulkContext data, DbCommand command)
    {
        var bulkOperation = data.Operation;
        // Output rows are needed either for audit counts or for writing back generated default
        // values.
        var hasCommandForDataTable = bulkOperation.RequiresRowsAffectedValidation || bulkOperation.Context.DefaultColumns.Count > 0;

        // The identity output is read only when the schema has ReadSql; without it the insert runs
        // and OnInsertTableReady gets an empty table, so no audit entries or write-back occur.
        if (!string.IsNullOrEmpty(bulkOperation.Context.SchemaTable.ReadSql) && hasCommandForDataTable)
        {
            // With the global index table the table already exists and is only truncated
            // afterward; otherwise a table is created here for this operation and dropped after
            // reading.
            if (bulkOperation.UseOracleGlobalSequenceIndexTable == false)
            {
                PrepareSequenceIndex(data, command);
            }

            // The insert has to run before the identity output is read, or the read would return
            // nothing from this batch.
            ExecuteCommand(command, bulkOperation, 0);

            var dt = FetchIndexTable(data, command);
            if (bulkOperation.UseOracleGlobalSequenceIndexTable)
            {
                ApplyIndexScript(data, command);
            }
            else
            {
                ApplyFallbackIndexScript(data, command);
            }

            OnInsertTableReady(data, dt);
            return;
        }

        if (hasCommandForDataTable)
        {
            ExecuteCommand(command, bulkOperation, 0);
            OnInsertTableReady(data, new DataTable());
            return;
        }

        ExecuteCommand(command, bulkOperation, 0);
    }

    public override void PrepareMergeCommand(BulkContext data, DbCommand command)
    {
        Statements.PrepareUpdateCommand(data, command);
    }

    public override void BindMergeParameters(BulkContext data, DbCommand command)
    {
        Statements.BindUpdateParameters(data, command);
    }

    /// <summary>
    /// Like MergeTargetTables, but it writes back default values for every action type, including
    /// Delete.
    /// </summary>
    public void MergeSourceTables(BulkContext data, DataTable sourceTable, DataTable outputTable)
    {
        if (data.Operation.Context.IsTransactional)
        {
            data.OutputTable = outputTable;
        }

        if (data.Operation.RequiresRowsAffectedValidation)
        {
            // The before table goes first because BuildAuditPairs treats Tables[0] as the primary
            // side.
            var dataSet = new DataSet();
            dataSet.Tables.Add(sourceTable);
            dataSet.Tables.Add(outputTable);
            BuildAuditPairs(data.Operation, dataSet);
        }

        if (data.Operation.Context.DefaultColumns.Count > 0)
        {
            ApplyInsertedValues(data, outputTable);
        }
    }

    public override void FinishMergeCommand(BulkContext data, DbCommand command)
    {
        var bulkOperation = data.Operation;
        var hasCommandForDataTable = bulkOperation.RequiresRowsAffectedValidation || bulkOperation.Context.DefaultColumns.Count > 0;

        if (!string.IsNullOrEmpty(bulkOperation.Context.SchemaTable.ReadSql) && hasCommandForDataTable)
        {
            if (bulkOperation.UseOracleGlobalSequenceIndexTable == false)
            {
                PrepareSequenceIndex(data, command);
            }

            // sourceTable stays empty when auditing is off; MergeSourceTables then skips
            // BuildAuditPairs and only the write-back uses the output.
            var sourceTable = new DataTable();
            if (bulkOperation.RequiresRowsAffectedValidation)
            {
                sourceTable = FetchIndexRows(data, command);
            }

            // Order matters: main command, then insert-all-not-exists, then the merge output read,
            // then identity cleanup.
            ExecuteCommand(command, bulkOperation, 0);
            ExecuteTempTableSetup(data, command);

            var outputTable = FetchTableRestoreText(data, command);
            if (bulkOperation.UseOracleGlobalSequenceIndexTable)
            {
                ApplyIndexScript(data, command);
            }
            else
            {
                ApplyFallbackIndexScript(data, command);
            }

            MergeSourceTables(data, sourceTable, outputTable);
            return;
        }

        if (hasCommandForDataTable)
        {
            // On this path no output rows are read, so neither audit counts nor write-back happen,
            // even though they were requested.
            ExecuteCommand(command, bulkOperation, 0);
            RestoreCommandAndExecute(data, command);
            return;
        }

        ExecuteCommand(command, bulkOperation, 0);
        RestoreCommandAndExecute(data, command);
    }

    public override void OnBatchEnded(BulkContext data)
    {
    }

    public override void OnBatchIterationCompleted(BulkContext data)
    {
    }

    public override void OnBatchStarting(BulkContext data)
    {
    }

    public override void OnBatchPrepared(BulkContext data)
    {
    }

    public override void OnActionStarting(BulkContext data)
    {
        throw new Exception("BulkSynchronize is not yet supported for Oracle.");
    }

    public override DbCommand BuildMergeCommand(BulkContext data, DbCommand command)
    {
        // Loads the create-temporary-table text plus transaction and timeout into the given
        // command; OnMergeAction runs it.
        command.Transaction = data.Transaction;
        command.CommandTimeout = data.Operation.Context.TimeoutSeconds;
        Statements.PrepareCreateTemporaryTableCommand(data, command);
        return command;
    }

    public override DbCommand BuildMergeCommand(BulkContext data)
    {
        // Creates a new command on the context's connection; the caller owns it and must dispose
        // it, as OnMergeAction does with using.
        var command = data.ConnectionHandle.Connection.CreateCommand();
        command.Transaction = data.Transaction;
        command.CommandTimeout = data.Operation.Context.TimeoutSeconds;
        return BuildMergeCommand(data, command);
    }

    public override void OnMergeAction(BulkContext data)
    {
        using (var command = BuildMergeCommand(data))
        {
            ExecuteCommand(command, data.Operation, 0);
            // The name is registered only after the create succeeds, so OnActionAborted truncates
            // and drops only tables that were created.
            data.TemporaryTables.Value.Add(data.TemporaryTableName);
        }
    }

    public override DbCommand BuildUpdateCommand(BulkContext data, DbCommand command)
    {
        command.Transaction = data.Transaction;
        command.CommandTimeout = data.Operation.Context.TimeoutSeconds;
        // Adds the temporary table's drop statement through AppendDropTableCommand; OnUpdateAction
        // runs it after truncating.
        Statements.AppendDropTableCommand(data, command);
        return command;
    }

    public override DbCommand BuildUpdateCommand(BulkContext data)
    {
        var command = data.ConnectionHandle.Connection.CreateCommand();
        command.Transaction = data.Transaction;
        command.CommandTimeout = data.Operation.Context.TimeoutSeconds;
        return BuildUpdateCommand(data, command);
    }

    /// <summary>
    /// The temporary table is truncated before it is dropped, and is removed from the list so
    /// OnActionAborted does not try to drop it again.
    /// </summary>
    public override void OnUpdateAction(BulkContext data)
    {
        using (var command = BuildUpdateCommand(data))
        {
            RunTempTableCleanup(data, command);
            ExecuteCommand(command, data.Operation, 0);
            data.TemporaryTables.Value.Remove(data.TemporaryTableName);
        }
    }

    public override void OnSynchronizeAction(BulkContext data)
    {
        // Stages the source rows into the temporary table through the DeleteRows bulk copy.
        DeleteRows(data);
    }

    public override void PrepareUpdateCommand(BulkContext data, DbCommand command)
    {
        Statements.PrepareUpdateWithOutputCommand(data, command);
    }

    public override void BindUpdateParameters(BulkContext data, DbCommand command)
    {
        Statements.BindMergeParameters(data, command);
    }

    public void MergeTargetTables(BulkContext data, DataTable sourceTable, DataTable outputTable)
    {
        // Same as MergeSourceTables except that default values are not written back for a Delete
        // action.
        if (data.Operation.Context.IsTransactional)
        {
            data.OutputTable = outputTable;
        }

        if (data.Operation.RequiresRowsAffectedValidation)
        {
            var dataSet = new DataSet();
            dataSet.Tables.Add(sourceTable);
            dataSet.Tables.Add(outputTable);
            BuildAuditPairs(data.Operation, dataSet);
        }

        if (data.Operation.Context.DefaultColumns.Count > 0 && data.Operation.ActionType != BulkOperationActionType.Delete)
        {
            ApplyInsertedValues(data, outputTable);
        }
    }

    public override void FinishUpdateCommand(BulkContext data, DbCommand command)
    {
        var bulkOperation = data.Operation;

        // When neither auditing nor default columns are needed, the update runs alone and no
        // output is read.
        if (bulkOperation.RequiresRowsAffectedValidation || bulkOperation.Context.DefaultColumns.Count > 0)
        {
            var sourceTable = new DataTable();
            if (bulkOperation.RequiresRowsAffectedValidation)
            {
                // Before-values are read ahead of the main command and after-values just after it,
                // giving BuildAuditPairs both sides.
                sourceTable = FetchIndexRows(data, command);
            }

            ExecuteCommand(command, bulkOperation, 0);

            var outputTable = FetchSequenceTable(data, command);
            MergeTargetTables(data, sourceTable, outputTable);
            return;
        }

        ExecuteCommand(command, bulkOperation, 0);
    }

    /// <summary>
    /// Holds a primary row and an optional secondary; Secondary keeps its default (null for
    /// DataRow) until BuildAuditPairs assigns it.
    /// </summary>
    public class RowPair<T0, T1>
    {
        public T0 Primary;
        public T1 Secondary;

        public RowPair()
        {
        }

        public RowPair(T0 primary)
        {
            Primary = primary;
        }

        public RowPair(T0 primary, T1 secondary)
        {
            Primary = primary;
            Secondary = secondary;
        }
    }
}
