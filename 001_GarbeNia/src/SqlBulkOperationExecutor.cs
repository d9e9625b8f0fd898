/*
 * Runs the SQL Server steps of a bulk operation batch: it bulk-copies rows into the destination
 * table or into a per-batch staging table, runs T-SQL commands filled in by the shared
 * BulkCommandBuilder2, and reads their results. Each Apply*Command/Apply*Options pair fills a
 * command through the builder, and each Apply*Result runs it. When a result table is needed, the
 * matching On*TableLoaded turns $action rows into counts and audit entries and writes output
 * values back through batch.Mappings. ExecuteTable and ExecuteCommand are the single execution
 * path, with logging and transient-error retry that re-enters through these virtual methods.
 * Staging tables created in OnRawInsert are recorded in Context.TemporaryTables. OnRowsMerged
 * removes them after dropping them, and RestorePendingColumns drops any that remain.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Threading;
using GarbeNia;

/// <summary>Executes bulk operations for SQL Server.</summary>
internal class SqlBulkOperationExecutor : BulkExecutor4
{
    /// <summary>
    /// Bit flags OR-ed into the int option value passed to the bulk-copy factory. Each is a
    /// distinct power of two, so any combination can be told apart.
    /// </summary>
    private const int KeepIdentityOption = 1;
    private const int CheckConstraintsOption = 2;
    private const int TableLockOption = 4;
    private const int FireTriggersOption = 16;

    /// <summary>
    /// One builder serves every command-building override; it writes SQL text and parameters into
    /// commands created or passed in here.
    /// </summary>
    private readonly BulkCommandBuilder2 commandBuilder = new BulkCommandBuilder2();

    /// <summary>
    /// Turns IDENTITY_INSERT off on the destination table, using a fresh connection from
    /// CreateConnectionContext together with the batch's active transaction. An exception from the
    /// statement is only logged when logging is on and never leaves this method.
    /// </summary>
    public override void OnOperationFailed(BulkBatch batch)
    {
        var bulkOperation = batch.Operation;
        using (var connectionContext = CreateConnectionContext(batch))
        using (var cmd = connectionContext.Connection.CreateCommand())
        {
            cmd.CommandTimeout = bulkOperation.Context.BatchTimeout;
            cmd.Transaction = batch.ActiveTransaction;

            if (bulkOperation.IsLoggingRequired())
            {
                bulkOperation.LogCommandExecuting(cmd);
            }

            try
            {
                // The placeholder is replaced with Context.TableName exactly as stored, so that
                // value must already be a table reference the server accepts.
                cmd.CommandText = "SET IDENTITY_INSERT @(Model.DestinationTableName) OFF;".Replace("@(Model.DestinationTableName)", bulkOperation.Context.TableName);
                var rowsAffected = cmd.ExecuteNonQuery();
                if (bulkOperation.IsLoggingRequired())
                {
                    bulkOperation.LogCommandCompleted(cmd, rowsAffected.ToString());
                }
            }
            catch (Exception ex)
            {
                // The failure is recorded only through the operation's log; execution continues
                // normally afterwards.
                if (bulkOperation.IsLoggingRequired())
                {
                    bulkOperation.LogException(ex);
                }
            }
        }
    }

    /// <summary>
    /// Fills a caller-supplied command with the builder's group-by count query, whose single result
    /// row OnTableLoaded checks.
    /// </summary>
    public override DbCommand ResolveCommand(BulkBatch batch, DbCommand cmd)
    {
        cmd.Transaction = batch.ActiveTransaction;
        cmd.CommandTimeout = batch.Operation.Context.BatchTimeout;
        commandBuilder.AppendGroupByCountCommand(batch, cmd);
        return cmd;
    }

    /// <summary>
    /// Creates the command on the batch's connection and hands it to the other overload, which sets
    /// the transaction and timeout as well.
    /// </summary>
    public override DbCommand ResolveCommand(BulkBatch batch)
    {
        var cmd = batch.Context.Connection.CreateCommand();
        cmd.Transaction = batch.ActiveTransaction;
        cmd.CommandTimeout = batch.Operation.Context.BatchTimeout;
        return ResolveCommand(batch, cmd);
    }

    /// <summary>
    /// Expects a result whose first row has equal count and countGroupBy values; a pair such as
    /// count 10 against countGroupBy 9 raises the duplicate-key exception. An empty table fails
    /// earlier with IndexOutOfRangeException from Rows[0].
    /// </summary>
    public override void OnTableLoaded(DataTable table)
    {
        var row = table.Rows[0];
        if (Convert.ToInt32(row["countGroupBy"]) != Convert.ToInt32(row["count"]))
        {
            throw new Exception("Oops! The options `ValidateNoDuplicateKey` is enabled, and some duplicate rows with the same key were found.");
        }
    }

    public override void OnSynchronized(BulkBatch batch)
    {
        // The command is created, executed at attempt 0, checked and disposed within this block,
        // so nothing is kept on the batch.
        using (var cmd = ResolveCommand(batch))
        {
            var table = ExecuteTable(cmd, batch.Operation, 0);
            OnTableLoaded(table);
        }
    }

    public void OnBeforeExecute(BulkOperation bulkOperation)
    {
    }

    public void WaitBetweenBatches2(BulkBatch batch, BulkOperation bulkOperation)
    {
        // Blocks the calling thread for BatchDelayInterval milliseconds, the unit Thread.Sleep
        // uses for its numeric argument.
        Thread.Sleep(bulkOperation.BatchDelayInterval);
    }

    /// <summary>
    /// For each output row, reads the $action value, adds one to Total and to the matching kind,
    /// and builds an AuditEntry whose values come from columns named after each audit column plus a
    /// suffix. For example, for audit column Name on an UPDATE row, OldValue is read from
    /// Name_zzzdeleted and NewValue from Name_zzzinserted.
    /// </summary>
    public void BuildAuditEntries(BulkOperation bulkOperation, DataTable table)
    {
        foreach (DataRow row in table.Rows)
        {
            AuditEntry auditEntry = null;
            // Total is incremented before the action is examined, so every row counts toward it
            // whatever its $action value.
            bulkOperation.RecordRowsAffected(BulkOperation.AffectedKind.Total, 1);

            // An inserted row has no prior state, so only the _zzzinserted column is read for each
            // audit column.
            if (row["$action"].ToString() == "INSERT")
            {
                bulkOperation.RecordRowsAffected(BulkOperation.AffectedKind.Inserted, 1);
                auditEntry = new AuditEntry
                {
                    TableName = bulkOperation.Context.TableName,
                    RawTableName = bulkOperation.GetRawTableName(),
                    Date = DateTime.Now,
                    Action = AuditActionType.Insert,
                    Values = new List<AuditEntryItem>()
                };

                foreach (var column in bulkOperation.Context.AuditColumns)
                {
                    var newValue = row[column.Name + "_zzzinserted"];
                    auditEntry.Values.Add(new AuditEntryItem { ColumnName = column.Name, NewValue = newValue });
                }
            }
            else if (row["$action"].ToString() == "UPDATE")
            {
                bulkOperation.RecordRowsAffected(BulkOperation.AffectedKind.Updated, 1);
                auditEntry = new AuditEntry
                {
                    TableName = bulkOperation.Context.TableName,
                    RawTableName = bulkOperation.GetRawTableName(),
                    Date = DateTime.Now,
                    Action = AuditActionType.Update,
                    Values = new List<AuditEntryItem>()
                };

                foreach (var column in bulkOperation.Context.AuditColumns)
                {
                    var oldValue = row[column.Name + "_zzzdeleted"];
                    var newValue = row[column.Name + "_zzzinserted"];
                    auditEntry.Values.Add(new AuditEntryItem { ColumnName = column.Name, OldValue = oldValue, NewValue = newValue });
                }
            }
            else if (row["$action"].ToString() == "DELETE")
            {
                // A deleted row has no new state, so only the _zzzdeleted column is read.
                bulkOperation.RecordRowsAffected(BulkOperation.AffectedKind.Deleted, 1);
                auditEntry = new AuditEntry
                {
                    TableName = bulkOperation.Context.TableName,
                    RawTableName = bulkOperation.GetRawTableName(),
                    Date = DateTime.Now,
                    Action = AuditActionType.Delete,
                    Values = new List<AuditEntryItem>()
                };

                foreach (var column in bulkOperation.Context.AuditColumns)
                {
                    var oldValue = row[column.Name + "_zzzdeleted"];
                    auditEntry.Values.Add(new AuditEntryItem { ColumnName = column.Name, OldValue = oldValue });
                }
            }
            else if (row["$action"].ToString() == "SOFTDELETE")
            {
                // A soft delete records both old and new values, the same way as an update.
                bulkOperation.RecordRowsAffected(BulkOperation.AffectedKind.SoftDeleted, 1);
                auditEntry = new AuditEntry
                {
                    TableName = bulkOperation.Context.TableName,
                    RawTableName = bulkOperation.GetRawTableName(),
                    Date = DateTime.Now,
                    Action = AuditActionType.SoftDelete,
                    Values = new List<AuditEntryItem>()
                };

                foreach (var column in bulkOperation.Context.AuditColumns)
                {
                    var oldValue = row[column.Name + "_zzzdeleted"];
                    var newValue = row[column.Name + "_zzzinserted"];
                    auditEntry.Values.Add(new AuditEntryItem { ColumnName = column.Name, OldValue = oldValue, NewValue = newValue });
                }
            }

            // Counts are recorded whether or not auditing is on; only adding the entry to AuditBag
            // depends on UseAudit.
            if (bulkOperation.UseAudit)
            {
                bulkOperation.AuditBag.Add(auditEntry);
            }
        }
    }

    /// <summary>
    /// Returns a new RetryingConnectionInitializer on each call; OnOperationFailed and
    /// RestorePendingColumns dispose it with using after taking its Connection.
    /// </summary>
    public override ConnectionHolder CreateConnectionContext(BulkBatch batch)
    {
        return new RetryingConnectionInitializer(batch.Operation);
    }

    /// <summary>
    /// Copies the batch's rows directly into the destination table on the batch's own connection
    /// and transaction.
    /// </summary>
    public virtual void BulkCopy(BulkBatch batch)
    {
        PerformBulkCopy(batch, batch.Context.Connection, batch.ActiveTransaction);
    }

    public void PerformBulkCopy(BulkBatch batch, DbConnection connection, DbTransaction transaction)
    {
        var bulkOperation = batch.Operation;
        // A null connection falls back to the batch's connection; the transaction is passed
        // through as given, null included.
        if (connection == null)
        {
            connection = batch.Context.Connection;
        }

        // An explicit BulkCopyOptions value is used as is. Otherwise FireTriggers is always set,
        // CheckConstraints is added unless check on insert is disabled, and KeepIdentity is added
        // with InsertKeepIdentity. For example, checks on with identity kept gives 16|2|1 = 19;
        // checks off without identity gives 16.
        var bulkCopyOptions = bulkOperation.BulkCopyOptions.HasValue
            ? bulkOperation.BulkCopyOptions.Value
            : bulkOperation.IsCheckConstraintOnInsertDisabled
                ? (bulkOperation.InsertKeepIdentity ? FireTriggersOption | KeepIdentityOption : FireTriggersOption)
                : (bulkOperation.InsertKeepIdentity ? FireTriggersOption | CheckConstraintsOption | KeepIdentityOption : FireTriggersOption | CheckConstraintsOption);

        // IsRunning is set only when identity values are kept and the context has an identity
        // column; otherwise it is left unchanged.
        if (bulkOperation.InsertKeepIdentity)
        {
            if (bulkOperation.Context.Identity.Column != null)
            {
                batch.IsRunning = true;
            }
        }

        // The bulk copy object is dynamic, so BatchSize, ColumnMappings and WriteToServer below
        // are bound at run time, and a member the object lacks fails only when that line runs.
        dynamic dr = ProviderBulkCopyAdapters.CreateSqlClientBulkCopy(bulkOperation, connection, bulkCopyOptions, transaction);
        using (dr)
        {
            dr.BatchSize = bulkOperation.Context.BatchSize;
            dr.BulkCopyTimeout = bulkOperation.Context.BatchTimeout;
            dr.DestinationTableName = bulkOperation.Context.TableName;

            // With InsertKeepIdentity every column is sent; otherwise only insert columns. Ordinal
            // i of the reader maps to the Binding name of props[i]. The reader below is built from
            // the same props sequence, so the ordinals line up.
            var props = batch.Operation.InsertKeepIdentity ? bulkOperation.Context.AllColumns : bulkOperation.Context.InsertColumns;
            for (var i = 0; i < props.Count; i++)
            {
                var item = props[i];
                dr.ColumnMappings.Add(i, item.Binding.ToString());
            }

            // Progress notification every BatchSize rows is requested only when a delay between
            // batches is configured.
            if (bulkOperation.BatchDelayInterval > 0)
            {
                dr.NotifyAfter = bulkOperation.Context.BatchSize;
            }

            if (bulkOperation.IsLoggingRequired())
            {
                bulkOperation.Log_AddLogExecutingBulkCopy(dr);
            }

            // Both CreateDataReader overloads read the same bindings in the same order;
            // RequiresConversion only selects the overload that takes the conversion flag.
            var requiresConversion = RetryPolicy.RequiresConversion(bulkOperation, props);

            IDataReader reader = null;
            if (requiresConversion)
            {
                reader = batch.Mappings.CreateDataReader(props.Select(p => p.Binding), requiresConversion, batch.Operation.ReaderOptions);
            }
            else
            {
                reader = batch.Mappings.CreateDataReader(props.Select(p => p.Binding), batch.Operation.ReaderOptions);
            }

            // Errors from the copy are not caught in this method, so a failed direct insert
            // reaches the caller without the retry used for staging copies.
            dr.WriteToServer(reader);

            if (bulkOperation.IsLoggingRequired())
            {
                bulkOperation.Log_AddLogExecutedBulkCopy(dr);
            }
        }
    }

    /// <summary>
    /// Virtual entry point for commands that return rows. Retries re-enter through it, so an
    /// override sees each retry attempt as well as the first call.
    /// </summary>
    public virtual DataTable ExecuteTable(DbCommand cmd, BulkOperation bulkOperation, int retry = 0)
    {
        return FillTableWithRetry(cmd, bulkOperation, retry);
    }

    /// <summary>
    /// Fills a DataSet through the adapter and reduces it to one table with MergeResultTables. On a
    /// transient DbException with RetryCount above zero, RetryPolicy.Retry receives the current
    /// attempt and calls back into ExecuteTable with the attempt number it supplies.
    /// </summary>
    public DataTable FillTableWithRetry(DbCommand cmd, BulkOperation bulkOperation, int retry = 0)
    {
        try
        {
            var ds = new DataSet();
            if (bulkOperation.IsLoggingRequired())
            {
                bulkOperation.LogCommandExecuting(cmd);
            }

            using (var da = AdapterFactory.CreateDataAdapter(bulkOperation, cmd))
            {
                da.Fill(ds);
            }

            var table = MergeResultTables(ds, cmd, bulkOperation, retry);
            return table;
        }
        catch (DbException ex)
        {
            if (TransientErrorExtensions.IsTransientError(ex) && bulkOperation.RetryCount > 0)
            {
                var result = RetryPolicy.Retry<DataTable>(bulkOperation, retry, ex, a => ExecuteTable(cmd, bulkOperation, a));
                return result;
            }

            // Non-transient errors, and transient ones when retries are disabled, are logged here.
            // Exceptions that are not DbException skip this block and propagate unlogged.
            if (bulkOperation.IsLoggingRequired())
            {
                bulkOperation.LogCommandError(ex);
            }

            // Rethrowing with a bare throw keeps the original stack trace.
            throw;
        }
    }

    /// <summary>
    /// Reduces a multi-table result to one table. With two tables, output columns and an Update,
    /// Merge or Synchronize action, the second table is joined into the first by ZZZ_Index. A Merge
    /// without a primary key appends the second table's rows. After that, if several tables remain,
    /// the first one carrying ZZZ_Index is returned.
    /// </summary>
    public DataTable MergeResultTables(DataSet ds, DbCommand cmd, BulkOperation bulkOperation, int retry = 0)
    {
        var resultTable = ds.Tables[0];

        if (ds.Tables.Count == 2 && bulkOperation.Context.HasOutput
            && (bulkOperation.ActionType == BulkOperationActionType.Update || bulkOperation.ActionType == BulkOperationActionType.Merge || bulkOperation.ActionType == BulkOperationActionType.Synchronize))
        {
            // The first table is widened with any missing columns from the second before values
            // are copied, so the assignments below always find their target column.
            var dtLazy = ds.Tables[0];
            foreach (DataColumn columnLazy in ds.Tables[1].Columns)
            {
                if (!dtLazy.Columns.Contains(columnLazy.ColumnName))
                {
                    dtLazy.Columns.Add(columnLazy.ColumnName, columnLazy.DataType);
                }
            }

            // Groups first-table rows by ZZZ_Index so that every row sharing an index receives the
            // values; for example, two rows with index 3 both take the columns of the second
            // table's row 3.
            var rowsLazy = new Dictionary<int, List<DataRow>>();
            foreach (DataRow row in dtLazy.Rows)
            {
                var index = Convert.ToInt32(row["ZZZ_Index"]);
                if (!rowsLazy.ContainsKey(index))
                {
                    rowsLazy.Add(index, new List<DataRow>());
                }

                rowsLazy[index].Add(row);
            }

            // A second-table row with no matching index is appended as a new row. A match copies
            // every second-table column onto each matching row, overwriting same-named columns.
            foreach (DataRow row in ds.Tables[1].Rows)
            {
                var index = Convert.ToInt32(row["ZZZ_Index"]);
                if (!rowsLazy.ContainsKey(index))
                {
                    resultTable.ImportRow(row);
                    continue;
                }

                foreach (var newRow in rowsLazy[index])
                {
                    foreach (DataColumn c in ds.Tables[1].Columns)
                    {
                        newRow[c.ColumnName] = row[c];
                    }
                }
            }

            // Removing the joined table leaves a single table, so the final selection step is
            // skipped and table 0 is returned.
            ds.Tables.RemoveAt(1);
        }
        else if (ds.Tables.Count == 2 && bulkOperation.ActionType == BulkOperationActionType.Merge)
        {
            // This branch does anything only when the context has no primary key columns; with
            // keys, both tables stay and the final step picks between them.
            if (bulkOperation.Context.PrimaryKeyColumns.Count == 0)
            {
                if (!bulkOperation.UseAudit)
                {
                    // Without audit, rows are appended only when output columns exist, and only
                    // from a later table that has ZZZ_Index. The break right after RemoveAt keeps
                    // the loop from continuing over shifted indexes.
                    if (bulkOperation.Context.OutputColumns.Count > 0)
                    {
                        for (var i = 1; i < ds.Tables.Count; i++)
                        {
                            var dtLazy = ds.Tables[i];
                            if (!dtLazy.Columns.Contains("ZZZ_Index"))
                            {
                                continue;
                            }

                            foreach (DataRow row in dtLazy.Rows)
                            {
                                resultTable.ImportRow(row);
                            }

                            ds.Tables.RemoveAt(i);
                            break;
                        }
                    }
                }
                else
                {
                    // With audit, missing columns are added to the first table before ImportRow,
                    // which copies values only into columns the target already has.
                    foreach (DataColumn column in ds.Tables[1].Columns)
                    {
                        if (!resultTable.Columns.Contains(column.ColumnName))
                        {
                            resultTable.Columns.Add(column.ColumnName, column.DataType);
                        }
                    }

                    foreach (DataRow row in ds.Tables[1].Rows)
                    {
                        resultTable.ImportRow(row);
                    }

                    ds.Tables.RemoveAt(1);
                }
            }
        }

        // If several tables are still present, the first one with ZZZ_Index wins; if none has it,
        // table 0 is kept.
        if (ds.Tables.Count > 1)
        {
            foreach (DataTable dt in ds.Tables)
            {
                if (dt.Columns.Contains("ZZZ_Index"))
                {
                    resultTable = dt;
                    break;
                }
            }
        }

        if (bulkOperation.IsLoggingRequired())
        {
            // The logged count is the row count of the table actually returned, after merging.
            bulkOperation.LogCommandCompleted(cmd, resultTable.Rows.Count + " rows");
        }

        return resultTable;
    }

    /// <summary>
    /// Virtual entry point for commands run without a result set; retries re-enter through it with
    /// the next attempt number.
    /// </summary>
    public virtual int ExecuteCommand(DbCommand cmd, BulkOperation bulkOperation, int retry = 0)
    {
        return ExecuteCommandWithRetry(cmd, bulkOperation, retry);
    }

    /// <summary>
    /// Uses the same logging and retry scheme as FillTableWithRetry but returns the affected-row
    /// count from ExecuteNonQuery; callers such as OnPrepare rely on that count being above zero.
    /// </summary>
    public int ExecuteCommandWithRetry(DbCommand cmd, BulkOperation bulkOperation, int retry = 0)
    {
        try
        {
            if (bulkOperation.IsLoggingRequired())
            {
                bulkOperation.LogCommandExecuting(cmd);
            }

            var rowsAffected = cmd.ExecuteNonQuery();
            if (bulkOperation.IsLoggingRequired())
            {
                bulkOperation.LogCommandCompleted(cmd, rowsAffected.ToString());
            }

            return rowsAffected;
        }
        catch (DbException ex)
        {
            if (TransientErrorExtensions.IsTransientError(ex) && bulkOperation.RetryCount > 0)
            {
                var result = RetryPolicy.Retry<int>(bulkOperation, retry, ex, a => ExecuteCommand(cmd, bulkOperation, a));
                return result;
            }

            if (bulkOperation.IsLoggingRequired())
            {
                bulkOperation.LogCommandError(ex);
            }

            throw;
        }
    }

    /// <summary>
    /// Loads the batch's rows into the batch's own staging table (batch.TableName), starting at
    /// attempt 0.
    /// </summary>
    public virtual void ExecuteBatch(BulkBatch batch)
    {
        ExecuteBatchedMerge(batch, batch.Context.Connection, batch.ActiveTransaction, 0);
    }

    public bool ExecuteBatchedMerge(BulkBatch batch, DbConnection connection, DbTransaction transaction, int retry = 0)
    {
        var bulkOperation = batch.Operation;
        // A Delete stages only key columns: DeleteKeyColumns when any are configured, otherwise
        // PrimaryKeyColumns. Every other action stages TemporaryTableColumns.
        List<ColumnMapping2> props = bulkOperation.ActionType == BulkOperationActionType.Delete
            ? bulkOperation.Context.DeleteKeyColumns.Count > 0 ? bulkOperation.Context.DeleteKeyColumns : bulkOperation.Context.PrimaryKeyColumns
            : bulkOperation.Context.TemporaryTableColumns;

        if (connection == null)
        {
            connection = batch.Context.Connection;
        }

        try
        {
            // On a retry attempt the staging table is truncated first, so rows copied by a failed
            // attempt are not loaded a second time.
            if (retry > 0)
            {
                using (var cmd = connection.CreateCommand())
                {
                    cmd.Connection = connection;
                    cmd.Transaction = transaction;
                    cmd.CommandText = "TRUNCATE TABLE " + batch.TableName;
                    ExecuteCommand(cmd, bulkOperation, retry);
                }
            }

            // A table lock is requested only when TemporaryTableUseTableLock is set and the
            // staging table is not a memory table; otherwise no flags are passed.
            var bulkCopyOptions = bulkOperation.TemporaryTableUseTableLock && !bulkOperation.TemporaryTableIsMemory ? TableLockOption : 0;

            dynamic dr = ProviderBulkCopyAdapters.CreateSqlClientBulkCopy(bulkOperation, connection, bulkCopyOptions, transaction);
            using (dr)
            {
                dr.BatchSize = bulkOperation.Context.TemporaryTableBatchSize;
                dr.BulkCopyTimeout = bulkOperation.Context.BatchTimeout;
                dr.DestinationTableName = batch.TableName;
                for (var i = 0; i < props.Count; i++)
                {
                    var item = props[i];
                    // Destination columns are named by StagingName here, while the reader still
                    // produces each column's Binding values in props order.
                    dr.ColumnMappings.Add(i, item.StagingName);
                }

                if (bulkOperation.IsLoggingRequired())
                {
                    bulkOperation.Log_AddLogExecutingBulkCopy(dr);
                }

                var requiresConversion = RetryPolicy.RequiresConversion(bulkOperation, props);

                IDataReader reader = null;
                if (requiresConversion)
                {
                    reader = batch.Mappings.CreateDataReader(props.Select(p => p.Binding), requiresConversion, batch.Operation.ReaderOptions);
                }
                else
                {
                    reader = batch.Mappings.CreateDataReader(props.Select(p => p.Binding), batch.Operation.ReaderOptions);
                }

                dr.WriteToServer(reader);

                if (bulkOperation.IsLoggingRequired())
                {
                    bulkOperation.Log_AddLogExecutedBulkCopy(dr);
                }
            }
        }
        catch (DbException ex)
        {
            // On a transient error the whole staging step is retried, including the truncate,
            // which runs again because the next attempt number is above zero.
            if (TransientErrorExtensions.IsTransientError(ex) && bulkOperation.RetryCount > 0)
            {
                var result = RetryPolicy.Retry<bool>(bulkOperation, retry, ex, a => ExecuteBatchedMerge(batch, connection, transaction, a));
                return result;
            }

            if (bulkOperation.IsLoggingRequired())
            {
                bulkOperation.LogCommandError(ex);
            }

            throw;
        }

        // True is returned only after a successful copy; failures either come back through the
        // retry result or are rethrown.
        return true;
    }

    /// <summary>
    /// Writes server-produced values back into the source through batch.Mappings. Each row's
    /// ZZZ_Index selects the source item, and each output column reads its _zzzinserted value; for
    /// example, index 4 with output column Id stores Id_zzzinserted into item 4's Id binding. A
    /// DBNull index makes Convert.ToInt32 throw InvalidCastException.
    /// </summary>
    internal void ApplyOutputValues(BulkBatch batch, DataTable table)
    {
        var bulkOperation = batch.Operation;
        foreach (DataRow row in table.Rows)
        {
            var index = Convert.ToInt32(row["ZZZ_Index"]);
            foreach (var column in bulkOperation.Context.OutputColumns)
            {
                var value = row[column.Name + "_zzzinserted"];
                batch.Mappings.SetValue(index, column.Binding, value);
            }
        }
    }

    /// <summary>
    /// The insert path copies straight into the destination table rather than going through a
    /// staging table.
    /// </summary>
    public override void OnInsertStarted(BulkBatch batch)
    {
        BulkCopy(batch);
    }

    public override void ApplyDeleteCommand(BulkBatch batch, DbCommand cmd)
    {
        commandBuilder.PrepareDelete(batch, cmd);
    }

    public override void ApplyDeleteOptions(BulkBatch batch, DbCommand cmd)
    {
        commandBuilder.RunInsertBatch(batch, cmd);
    }

    /// <summary>
    /// Keeps the table on the batch when KeepResultTable is set, audits when UseAudit is set, and
    /// applies output values for every action except Delete.
    /// </summary>
    public override void OnDeleteTableLoaded(BulkBatch batch, DataTable table)
    {
        if (batch.Operation.Context.KeepResultTable)
        {
            batch.BatchTable = table;
        }

        if (batch.Operation.UseAudit)
        {
            BuildAuditEntries(batch.Operation, table);
        }

        if (batch.Operation.Context.OutputColumns.Count > 0 && batch.Operation.ActionType != BulkOperationActionType.Delete)
        {
            ApplyOutputValues(batch, table);
        }
    }

    /// <summary>
    /// A result table is read only for audit or KeepResultTable; output columns alone do not cause
    /// a read here, unlike the other Apply*Result methods, and otherwise the affected count is
    /// discarded.
    /// </summary>
    public override void ApplyDeleteResult(BulkBatch batch, DbCommand cmd)
    {
        if (batch.Operation.UseAudit || batch.Operation.Context.KeepResultTable)
        {
            var table = ExecuteTable(cmd, batch.Operation, 0);
            OnDeleteTableLoaded(batch, table);
        }
        else
        {
            ExecuteCommand(cmd, batch.Operation, 0);
        }
    }

    /// <summary>
    /// Drops each table recorded in TemporaryTables on a fresh connection, iterating a ToList
    /// snapshot. Every failure is swallowed so one missing table does not stop the rest, and the
    /// recorded entries stay in the collection.
    /// </summary>
    public override void RestorePendingColumns(BulkBatch batch)
    {
        using (var connectionContext = CreateConnectionContext(batch))
        using (var cmd = connectionContext.Connection.CreateCommand())
        {
            cmd.CommandTimeout = batch.Operation.Context.BatchTimeout;
            cmd.Transaction = batch.ActiveTransaction;

            foreach (var temporaryTable in batch.Operation.Context.TemporaryTables.ToList())
            {
                try
                {
                    cmd.CommandText = "DROP TABLE " + temporaryTable.Key;
                    cmd.ExecuteNonQuery();
                }
                catch (Exception)
                {
                }
            }
        }
    }

    public override void ApplyInsertCommand(BulkBatch batch, DbCommand cmd)
    {
        commandBuilder.PrepareInsert(batch, cmd);
    }

    public override void ApplyInsertOptions(BulkBatch batch, DbCommand cmd)
    {
        commandBuilder.RunMergeBatch(batch, cmd);
    }

    public override void OnInsertTableLoaded(BulkBatch batch, DataTable table)
    {
        if (batch.Operation.UseAudit)
        {
            BuildAuditEntries(batch.Operation, table);
        }

        if (batch.Operation.Context.OutputColumns.Count > 0 && batch.Operation.ActionType != BulkOperationActionType.Delete)
        {
            ApplyOutputValues(batch, table);
        }
    }

    /// <summary>
    /// Reads a table only when auditing or when output values must be written back. A Delete with
    /// output columns but no audit therefore runs as a plain non-query.
    /// </summary>
    public override void ApplySynchronizeCommand(BulkBatch batch, DbCommand cmd)
    {
        if (batch.Operation.UseAudit
            || (batch.Operation.Context.OutputColumns.Count > 0 && batch.Operation.ActionType != BulkOperationActionType.Delete))
        {
            var table = ExecuteTable(cmd, batch.Operation, 0);
            OnInsertTableLoaded(batch, table);
        }
        else
        {
            ExecuteCommand(cmd, batch.Operation, 0);
        }
    }

    public override void ApplyMergeCommand(BulkBatch batch, DbCommand cmd)
    {
        commandBuilder.BuildCommand(batch, cmd);
    }

    public override void ApplyMergeOptions(BulkBatch batch, DbCommand cmd)
    {
        commandBuilder.RunUpdateBatch(batch, cmd);
    }

    /// <summary>
    /// Follows the same rules as OnDeleteTableLoaded: keep the table if asked, audit, then apply
    /// output values unless the action is Delete.
    /// </summary>
    public override void OnMergeTableLoaded(BulkBatch batch, DataTable table)
    {
        if (batch.Operation.Context.KeepResultTable)
        {
            batch.BatchTable = table;
        }

        if (batch.Operation.UseAudit)
        {
            BuildAuditEntries(batch.Operation, table);
        }

        if (batch.Operation.Context.OutputColumns.Count > 0 && batch.Operation.ActionType != BulkOperationActionType.Delete)
        {
            ApplyOutputValues(batch, table);
        }
    }

    /// <summary>
    /// Same decision as ApplySynchronizeCommand; KeepResultTable alone does not make this method
    /// read a table.
    /// </summary>
    public override void ApplyMergeResult(BulkBatch batch, DbCommand cmd)
    {
        if (batch.Operation.UseAudit
            || (batch.Operation.Context.OutputColumns.Count > 0 && batch.Operation.ActionType != BulkOperationActionType.Delete))
        {
            var table = ExecuteTable(cmd, batch.Operation, 0);
            OnMergeTableLoaded(batch, table);
        }
        else
        {
            ExecuteCommand(cmd, batch.Operation, 0);
        }
    }

    /// <summary>
    /// When both audit and output are on, first runs the builder's delete command once and audits
    /// its rows. Then the synchronize-delete command runs repeatedly until an execution returns no
    /// rows or affects none; for example, 5000 rows and then 0 means two runs. Both commands use
    /// the operation's Transaction rather than the batch's ActiveTransaction.
    /// </summary>
    public override void OnPrepare(BulkBatch batch)
    {
        var bulkOperation = batch.Operation;

        if (bulkOperation.UseAudit && bulkOperation.Context.HasOutput)
        {
            using (var cmd = batch.Context.Connection.CreateCommand())
            {
                cmd.Transaction = bulkOperation.Transaction;
                cmd.CommandTimeout = bulkOperation.Context.BatchTimeout;
                commandBuilder.AppendDelete(batch, cmd);
                commandBuilder.BindRangeEnd(batch, cmd);

                var table = ExecuteTable(cmd, bulkOperation, 0);
                if (bulkOperation.UseAudit)
                {
                    BuildAuditEntries(bulkOperation, table);
                }
            }
        }

        using (var cmd = batch.Context.Connection.CreateCommand())
        {
            cmd.Transaction = bulkOperation.Transaction;
            cmd.CommandTimeout = bulkOperation.Context.BatchTimeout;
            commandBuilder.AppendSynchronizeDelete(batch, cmd);
            commandBuilder.BindRangeEnd(batch, cmd);

            // A non-empty soft-delete formula forces hasMoreRows to false, so in that case the
            // loop body runs exactly once.
            var isSoftDelete = !string.IsNullOrEmpty(bulkOperation.SynchronizeSoftDeleteFormula);
            bool hasMoreRows;
            do
            {
                if (bulkOperation.UseAudit && bulkOperation.Context.HasOutput)
                {
                    var table = ExecuteTable(cmd, bulkOperation, 0);
                    if (bulkOperation.UseAudit)
                    {
                        BuildAuditEntries(bulkOperation, table);
                    }

                    // With audit and output, progress is judged by the number of returned rows;
                    // otherwise ExecuteCommand's affected count is used.
                    hasMoreRows = table.Rows.Count > 0 && !isSoftDelete;
                }
                else
                {
                    hasMoreRows = ExecuteCommand(cmd, bulkOperation, 0) > 0 && !isSoftDelete;
                }
            }
            while (hasMoreRows);
        }
    }

    /// <summary>
    /// Fills the command that creates the batch's staging table; OnRawInsert executes it.
    /// </summary>
    public override DbCommand PrepareOutputCommand(BulkBatch batch, DbCommand cmd)
    {
        cmd.Transaction = batch.ActiveTransaction;
        cmd.CommandTimeout = batch.Operation.Context.BatchTimeout;
        commandBuilder.AppendCreateTemporaryTable(batch, cmd);
        return cmd;
    }

    public override DbCommand PrepareOutputCommand(BulkBatch batch)
    {
        var cmd = batch.Context.Connection.CreateCommand();
        cmd.Transaction = batch.ActiveTransaction;
        cmd.CommandTimeout = batch.Operation.Context.BatchTimeout;
        return PrepareOutputCommand(batch, cmd);
    }

    public override void OnRawInsert(BulkBatch batch)
    {
        using (var cmd = PrepareOutputCommand(batch))
        {
            ExecuteCommand(cmd, batch.Operation, 0);
            // Records the staging table so RestorePendingColumns can drop it later; TryAdd returns
            // false and leaves the entry unchanged when the name is already present.
            batch.Operation.Context.TemporaryTables.TryAdd(batch.TableName, batch.TableName);
        }
    }

    /// <summary>
    /// Fills the command that drops the batch's staging table; OnRowsMerged executes it.
    /// </summary>
    public override DbCommand PrepareRawCommand(BulkBatch batch, DbCommand cmd)
    {
        cmd.Transaction = batch.ActiveTransaction;
        cmd.CommandTimeout = batch.Operation.Context.BatchTimeout;
        commandBuilder.AppendDropTemporaryTable(batch, cmd);
        return cmd;
    }

    public override DbCommand PrepareRawCommand(BulkBatch batch)
    {
        var cmd = batch.Context.Connection.CreateCommand();
        cmd.Transaction = batch.ActiveTransaction;
        cmd.CommandTimeout = batch.Operation.Context.BatchTimeout;
        return PrepareRawCommand(batch, cmd);
    }

    public override void OnRowsMerged(BulkBatch batch)
    {
        using (var cmd = PrepareRawCommand(batch))
        {
            ExecuteCommand(cmd, batch.Operation, 0);
            // After a successful drop the name is forgotten, so RestorePendingColumns will not try
            // to drop it again; if the drop throws, the entry stays.
            batch.Operation.Context.TemporaryTables.TryRemove(batch.TableName, out string _);
        }
    }

    public override void OnRowsUpdated(BulkBatch batch)
    {
        // Updates go through the staging copy in ExecuteBatch, the same path used for merges and
        // deletes.
        ExecuteBatch(batch);
    }

    public override void ApplyUpdateCommand(BulkBatch batch, DbCommand cmd)
    {
        commandBuilder.PrepareMergeCommand(batch, cmd);
    }

    public override void ApplyUpdateOptions(BulkBatch batch, DbCommand cmd)
    {
        commandBuilder.BindBoundaries(batch, cmd);
    }

    /// <summary>
    /// Keeps the table if requested, audits, and applies output values unless the action is Delete,
    /// in the same way as the other table-loaded handlers.
    /// </summary>
    public override void OnUpdateTableLoaded(BulkBatch batch, DataTable table)
    {
        if (batch.Operation.Context.KeepResultTable)
        {
            batch.BatchTable = table;
        }

        if (batch.Operation.UseAudit)
        {
            BuildAuditEntries(batch.Operation, table);
        }

        if (batch.Operation.Context.OutputColumns.Count > 0 && batch.Operation.ActionType != BulkOperationActionType.Delete)
        {
            ApplyOutputValues(batch, table);
        }
    }

    /// <summary>
    /// Reads a table only when auditing or applying output values; otherwise the command runs
    /// without returning rows and its affected count is discarded.
    /// </summary>
    public override void ApplyUpdateResult(BulkBatch batch, DbCommand cmd)
    {
        if (batch.Operation.UseAudit
            || (batch.Operation.Context.OutputColumns.Count > 0 && batch.Operation.ActionType != BulkOperationActionType.Delete))
        {
            var table = ExecuteTable(cmd, batch.Operation, 0);
            OnUpdateTableLoaded(batch, table);
        }
        else
        {
            ExecuteCommand(cmd, batch.Operation, 0);
        }
    }
}
