/*
 * Runs the Oracle side of a bulk operation: the overridden hooks build, bind and run the commands
 * for each action, then turn the rows those commands return into row counts, audit entries and
 * values written back into the source items. Command text always comes from the shared SqlHelper
 * builder. Most helpers either save and restore CommandText on the caller's command or work on a
 * fresh CloneCommand, so the caller's statement can still run afterwards. Created temporary and
 * identity tables are recorded in TablesToDrop, and OnActionFailed cleans up whatever is still
 * listed. Reads go through FillTable, which can retry transient errors, and writes go through
 * ExecuteCounted.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Threading;
using GarbeNia;

/// <summary>
/// Provides the Oracle-specific implementation for bulk operations.
/// </summary>
internal class OracleBulkOperationProvider : BulkOperationExecutor2
{
    internal BulkCommandBuilder SqlHelper = new BulkCommandBuilder();

    /// <summary>
    /// The caller's CommandText is saved and put back after the read, because AfterDeleteCommand
    /// runs that same command right after this select.
    /// </summary>
    public DataTable SelectRowsPreservingText(OperationContext bulkOperation, DbCommand command)
    {
        string originalCommandText = command.CommandText;
        SqlHelper.SetDeleteOutputText(bulkOperation, command);
        // The depth of 0 starts FillTable's retry counting from the beginning.
        DataTable local = FillTable(command, bulkOperation.BulkOperation, 0);
        command.CommandText = originalCommandText;
        return local;
    }

    /// <summary>
    /// Overwrites the command's text without restoring it. OnActionFailed reuses the command for
    /// each listed table, so the next table's text replaces it anyway.
    /// </summary>
    public void ExecuteCommandText(OperationContext bulkOperation, DbCommand command, string tableName)
    {
        SqlHelper.SetDropTempTableText(bulkOperation, command, tableName);
        ExecuteCounted(command, bulkOperation.BulkOperation, 0);
    }

    public void ExecuteCommandTextFallback(OperationContext bulkOperation, DbCommand command, string tableName)
    {
        SqlHelper.SetTruncateTempTableText(bulkOperation, command, tableName);
        ExecuteCounted(command, bulkOperation.BulkOperation, 0);
    }

    /// <summary>
    /// Works on a clone, so the caller's CommandText stays intact for the insert or merge that
    /// follows.
    /// </summary>
    public void PrepareAndExecute(OperationContext bulkOperation, DbCommand command)
    {
        command = CloneCommand(command);
        SqlHelper.SetCreateIdentityTableText(bulkOperation, command);
        command.ExecuteNonQuery();
        // The identity table name is registered only after ExecuteNonQuery returns, so
        // OnActionFailed can pick it up only if it was created.
        bulkOperation.TablesToDrop.Value.Add(bulkOperation.IdentityTableName);
    }

    /// <summary>
    /// Runs on a clone after the main statement has executed, and returns the rows that
    /// AfterInsertCommand hands to OnInsertResult.
    /// </summary>
    public DataTable SelectRowsAfterPrepare(OperationContext bulkOperation, DbCommand command)
    {
        command = CloneCommand(command);
        SqlHelper.SetSelectInsertedIdentityText(bulkOperation, command);
        return FillTable(command, bulkOperation.BulkOperation, 0);
    }

    /// <summary>
    /// This is the cleanup step when UseOracleGlobalSequenceIndexTable is set. The shared table is
    /// emptied through SetTruncateIdentityText rather than removed.
    /// </summary>
    public void ExecuteSequenceSetup(OperationContext bulkOperation, DbCommand command)
    {
        command = CloneCommand(command);
        SqlHelper.SetTruncateIdentityText(bulkOperation, command);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// This is the cleanup step for the per-batch identity table created by PrepareAndExecute. It
    /// also runs on a clone.
    /// </summary>
    public void ExecuteBatchSetup(OperationContext bulkOperation, DbCommand command)
    {
        command = CloneCommand(command);
        SqlHelper.SetDropIdentityBlockText(bulkOperation, command);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Used after the main merge statement on the path without an identity sequence. The saved text
    /// is put back so the command still holds the main statement afterwards.
    /// </summary>
    public void ApplyTextAndRestore(OperationContext bulkOperation, DbCommand command)
    {
        string originalCommandText = command.CommandText;
        SqlHelper.SetInsertNotExistsText(bulkOperation, command);
        ExecuteCounted(command, bulkOperation.BulkOperation, 0);
        command.CommandText = originalCommandText;
    }

    public void ExecuteRestoringText(OperationContext bulkOperation, DbCommand command)
    {
        string originalCommandText = command.CommandText;
        SqlHelper.SetInsertAllNotExistsText(bulkOperation, command);
        ExecuteCounted(command, bulkOperation.BulkOperation, 0);
        command.CommandText = originalCommandText;
    }

    /// <summary>
    /// Its result becomes the "inserted" table in FillAuditTables. It supplies both the audit
    /// pairing and the values written back to Source.
    /// </summary>
    public DataTable SelectRowsKeepingText(OperationContext bulkOperation, DbCommand command)
    {
        string originalCommandText = command.CommandText;
        SqlHelper.SetSelectOutputUnionText(bulkOperation, command);
        DataTable dtGeneratedAlwaysAs = FillTable(command, bulkOperation.BulkOperation, 0);
        command.CommandText = originalCommandText;
        return dtGeneratedAlwaysAs;
    }

    /// <summary>
    /// Called by OnMergeAction before the command's own text runs. Restoring the text matters
    /// because that text was built by BuildMergeCommand.
    /// </summary>
    public void RestoreCommandText(OperationContext bulkOperation, DbCommand command)
    {
        string originalCommandText = command.CommandText;
        SqlHelper.SetTruncateTempText(bulkOperation, command);
        ExecuteCounted(command, bulkOperation.BulkOperation, 0);
        command.CommandText = originalCommandText;
    }

    public DataTable SelectSequenceRows(OperationContext bulkOperation, DbCommand command)
    {
        string originalCommandText = command.CommandText;
        SqlHelper.SetSelectUpdatedInsertedText(bulkOperation, command);
        DataTable dtSource = FillTable(command, bulkOperation.BulkOperation, 0);
        command.CommandText = originalCommandText;
        return dtSource;
    }

    /// <summary>
    /// Callers run this before executing the main statement, so the rows it returns reflect the
    /// state before the change. PairRowsByIndex reads old values from them.
    /// </summary>
    public DataTable SelectIndexedRows(OperationContext bulkOperation, DbCommand command)
    {
        string originalCommandText = command.CommandText;
        SqlHelper.SetSelectUpdatedDeletedText(bulkOperation, command);
        DataTable local = FillTable(command, bulkOperation.BulkOperation, 0);
        command.CommandText = originalCommandText;
        return local;
    }

    public void NoOpInitialize(BulkOperation bulkOperation)
    {
    }

    /// <summary>
    /// Blocks the calling thread for BatchDelayInterval milliseconds between batches.
    /// </summary>
    public void PauseBetweenBatches(OperationContext context, BulkOperation bulkOperation)
    {
        // Thread.Sleep takes milliseconds. A value of 0 only yields the current time slice, and -1
        // blocks indefinitely.
        System.Threading.Thread.Sleep(bulkOperation.BatchDelayInterval);
    }

    /// <summary>
    /// Each row counts toward RowsAffected and toward the counter for its ZZZ_action value. Audit
    /// entries are collected only when UseAudit is set.
    /// </summary>
    public void WriteAuditEntries(BulkOperation bulkOperation, DataTable dt)
    {
        // For example, rows with actions INSERT, UPDATE and DELETE add 3 to
        // CurrentTableRowsAffected and 1 to each of the three action counters.
        foreach (DataRow dataRow in dt.Rows)
        {
            AuditEntry ae = null;

            // This total is counted before the action is checked, so a row with any other
            // ZZZ_action value still counts here but in no action counter.
            bulkOperation.SetRowsAffected(NotificationType.CurrentTableRowsAffected, 1);

            if (dataRow["ZZZ_action"].ToString() == "INSERT")
            {
                bulkOperation.SetRowsAffected(NotificationType.CurrentTableRowsAffectedInserted, 1);

                ae = new AuditEntry()
                {
                    TableName = bulkOperation.context.DestinationTableName,
                    Date = System.DateTime.Now,
                    Action = AuditActionType.Insert,
                    Values = new List<AuditEntryItem>()
                };
                // Insert entries use the InsertedOutputColumns mappings. Update and delete entries use DeletedOutputColumns. The
                // column names come from the mapping name plus the "_zzzinserted" or "_zzzdeleted"
                // suffix.
                foreach (ColumnMapping2 bm in bulkOperation.context.InsertedOutputColumns)
                {
                    var value = dataRow[bm.Name + "_zzzinserted"];
                    ae.Values.Add(new AuditEntryItem { ColumnName = bm.Name, NewValue = value });
                }
            }
            else
            if (dataRow["ZZZ_action"].ToString() == "UPDATE")
            {
                bulkOperation.SetRowsAffected(NotificationType.CurrentTableRowsAffectedUpdated, 1);

                ae = new AuditEntry()
                {
                    TableName = bulkOperation.context.DestinationTableName,
                    Date = System.DateTime.Now,
                    Action = AuditActionType.Update,
                    Values = new List<AuditEntryItem>()
                };
                // An update entry takes both the old and the new value from the same row, reading
                // the "_zzzdeleted" and "_zzzinserted" columns side by side.
                foreach (ColumnMapping2 bm in bulkOperation.context.DeletedOutputColumns)
                {
                    var oldValue = dataRow[bm.Name + "_zzzdeleted"];
                    var newValue = dataRow[bm.Name + "_zzzinserted"];
                    ae.Values.Add(new AuditEntryItem { ColumnName = bm.Name, OldValue = oldValue, NewValue = newValue });
                }
            }
            else
            if (dataRow["ZZZ_action"].ToString() == "DELETE")
            {
                bulkOperation.SetRowsAffected(NotificationType.CurrentTableRowsAffectedDeleted, 1);

                ae = new AuditEntry()
                {
                    TableName = bulkOperation.context.DestinationTableName,
                    Date = System.DateTime.Now,
                    Action = AuditActionType.Delete,
                    Values = new List<AuditEntryItem>()
                };
                foreach (ColumnMapping2 bm in bulkOperation.context.DeletedOutputColumns)
                {
                    var value = dataRow[bm.Name + "_zzzdeleted"];
                    ae.Values.Add(new AuditEntryItem { ColumnName = bm.Name, OldValue = value });
                }
            }

            // The counters above are updated whether or not UseAudit is set. Only collecting the
            // entry depends on it.
            if (bulkOperation.UseAudit)
                bulkOperation.AuditBag.Add(ae);
        }
    }

    /// <summary>
    /// Joins two result sets on ZZZ_INDEX. Table 0 holds the primary rows and the optional table 1
    /// supplies the Second row of each pair. Pairs are then processed in the order they were added
    /// to the process list.
    /// </summary>
    public void PairRowsByIndex(BulkOperation bulkOperation, DataSet ds)
    {
        DataTable dtGeneratedAlwaysAs = ds.Tables[0];
        DataTable dtMergeResult = ds.Tables.Count > 1 ? ds.Tables[1] : null;
        List<RowPair<DataRow, DataRow>> process = new List<RowPair<DataRow, DataRow>>();
        Dictionary<int, List<RowPair<DataRow, DataRow>>> indexed = new Dictionary<int, List<RowPair<DataRow, DataRow>>>();
        foreach (DataRow dr in dtGeneratedAlwaysAs.Rows)
        {
            // ZZZ_INDEX can repeat in table 0. Every row gets its own pair, and the dictionary
            // groups pairs by index so that one table 1 row can complete all of them.
            int index = System.Convert.ToInt32(dr["ZZZ_INDEX"]);
            if (!indexed.ContainsKey(index))
            {
                RowPair<DataRow, DataRow> t = new RowPair<DataRow, DataRow>(dr);
                indexed.Add(index, new List<RowPair<DataRow, DataRow>> { t });
                process.Add(t);
            }
            else
            {
                List<RowPair<DataRow, DataRow>> list = indexed[index];
                RowPair<DataRow, DataRow> x = new RowPair<DataRow, DataRow>(dr);
                process.Add(x);
                list.Add(x);
            }
        }

        if (dtMergeResult != null)
        {
            foreach (DataRow dr in dtMergeResult.Rows)
            {
                int index = System.Convert.ToInt32(dr["ZZZ_INDEX"]);
                if (indexed.ContainsKey(index))
                {
                    // For example, two table 0 rows with index 5 and one table 1 row with index 5
                    // give both pairs that table 1 row as Second.
                    foreach (RowPair<DataRow, DataRow> dr2 in indexed[index])
                    {
                        dr2.Second = dr;
                    }
                }
                else
                    process.Add(new RowPair<DataRow, DataRow>(dr, dr));
            }
        }

        foreach (var data in process)
        {
            DataRow first = data.First;
            DataRow second = data.Second;
            AuditEntry ae = null;

            bulkOperation.SetRowsAffected(NotificationType.CurrentTableRowsAffected, 1);

            // The action is read from First. Only INSERT and UPDATE build entries here; any other
            // action counts only toward CurrentTableRowsAffected.
            if (first["ZZZ_action"].ToString() == "INSERT")
            {
                bulkOperation.SetRowsAffected(NotificationType.CurrentTableRowsAffectedInserted, 1);

                ae = new AuditEntry()
                {
                    TableName = bulkOperation.context.DestinationTableName,
                    Date = System.DateTime.Now,
                    Action = AuditActionType.Insert,
                    Values = new List<AuditEntryItem>()
                };
                foreach (ColumnMapping2 bm in bulkOperation.context.InsertedOutputColumns)
                {
                    var value = first[bm.Name + "_zzzinserted"];
                    ae.Values.Add(new AuditEntryItem { ColumnName = bm.Name, NewValue = value });
                }
            }
            else
            if (first["ZZZ_action"].ToString() == "UPDATE")
            {
                bulkOperation.SetRowsAffected(NotificationType.CurrentTableRowsAffectedUpdated, 1);

                ae = new AuditEntry()
                {
                    TableName = bulkOperation.context.DestinationTableName,
                    Date = System.DateTime.Now,
                    Action = AuditActionType.Update,
                    Values = new List<AuditEntryItem>()
                };
                foreach (ColumnMapping2 bm in bulkOperation.context.DeletedOutputColumns)
                {
                    var oldValue = first[bm.Name + "_zzzdeleted"];
                    // Old values come from the pre-statement row (First) and new values come from
                    // the matched post-statement row (Second).
                    var newValue = second[bm.Name + "_zzzinserted"];
                    ae.Values.Add(new AuditEntryItem { ColumnName = bm.Name, OldValue = oldValue, NewValue = newValue });
                }
            }

            if (bulkOperation.UseAudit)
                bulkOperation.AuditBag.Add(ae);
        }
    }

    public override DisposableConnectionBase CreateSessionContext(OperationContext bulkOperation)
    {
        return new DefaultConnectionOpener(bulkOperation.BulkOperation);
    }

    /// <summary>
    /// Only the connection, transaction and timeout are copied. CommandText and parameters start
    /// empty, so the clone is ready for a Set* call without touching the original.
    /// </summary>
    public DbCommand CloneCommand(DbCommand command)
    {
        DbCommand local = command.Connection.CreateCommand();
        local.Transaction = command.Transaction;
        local.CommandTimeout = command.CommandTimeout;
        return local;
    }

    public virtual void BulkCopy(OperationContext bulkOperation)
    {
        BulkCopy(bulkOperation, bulkOperation.ConnectionScope.Connection, bulkOperation.Transaction);
    }

    public virtual void BulkCopy(OperationContext bulkOperation, DbConnection connection, DbTransaction transaction)
    {
        BulkOperation o = bulkOperation.BulkOperation; // clearer code

        if (connection == null)
            connection = bulkOperation.ConnectionScope.Connection;
        // The columns come from InsertColumns and the target is DestinationTableName, so this path
        // writes straight to the destination table rather than to a temporary one.
        BulkCopyFactory.CreateOracleBulkCopy(connection, o.context.DestinationTableName, o.context.InsertColumns.ToArray(), bulkOperation.Source, bulkOperation);
    }

    public virtual DataTable FillTable(DbCommand command, BulkOperation bulkOperation, int depth = 0)
    {
        try
        {
            DataTable dt = new DataTable();
            // Both log calls depend on ShouldUseStopwatchTiming, so with timing off the adapter
            // fill runs without logging.
            if (bulkOperation.ShouldUseStopwatchTiming())
                bulkOperation.Log_AddLogExecutingSqlCommand(command);
            using (DbDataAdapter adapter = ProviderAdapterFactory.CreateOracleAdapter())
            {
                adapter.SelectCommand = command;
                adapter.Fill(dt);
            }
            if (bulkOperation.ShouldUseStopwatchTiming())
                bulkOperation.Log_AddLogExecutedSqlCommand(command, dt.Rows.Count + " rows");
            return dt;
        }
        catch (DbException ex)
        {
            // Only transient errors are retried, and only when RetryCount is above 0.
            // RetryOnTransientError gets the current depth and a callback that calls FillTable
            // again with the next depth. Any other error is logged when timing is on and rethrown.
            if (DbExceptionExtensions.IsTransientError(ex) && bulkOperation.RetryCount > 0)
                return SchemaLoader.RetryOnTransientError<DataTable>(bulkOperation, depth, ex, retryDepth => FillTable(command, bulkOperation, retryDepth));

            if (bulkOperation.ShouldUseStopwatchTiming())
                bulkOperation.Log_AddLogExecutedSqlCommandException(ex);
            throw;
        }
    }

    /// <summary>
    /// This method does not retry. The depth parameter is accepted but unused, and a DbException
    /// goes straight to the caller.
    /// </summary>
    public virtual int ExecuteCounted(DbCommand command, BulkOperation bulkOperation, int depth = 0)
    {
        if (bulkOperation.ShouldUseStopwatchTiming())
            bulkOperation.Log_AddLogExecutingSqlCommand(command);
        int result = command.ExecuteNonQuery();
        if (bulkOperation.ShouldUseStopwatchTiming())
            bulkOperation.Log_AddLogExecutedSqlCommand(command, result.ToString());
        return result;
    }

    public virtual void BulkDelete(OperationContext bulkOperation)
    {
        BulkDelete(bulkOperation, bulkOperation.ConnectionScope.Connection, bulkOperation.Transaction, 0);
    }

    /// <summary>
    /// Copies the rows into the temporary table TemporaryTableName, using the delete mappings for a delete and the
    /// StagingColumns mappings otherwise. The depth argument is not used here.
    /// </summary>
    public virtual bool BulkDelete(OperationContext bulkOperation, DbConnection connection, DbTransaction transaction, int depth = 0)
    {
        BulkOperation o = bulkOperation.BulkOperation; // clearer code
        // A delete copies only PrimaryKeyColumns into the temporary table, while every other
        // action type copies StagingColumns.
        List<ColumnMapping2> maps = o.ActionType == BulkOperationActionType.Delete ? o.context.PrimaryKeyColumns : o.context.StagingColumns;

        if (connection == null)
            connection = bulkOperation.ConnectionScope.Connection;
        BulkCopyFactory.CreateOracleBulkCopy(connection, bulkOperation.TemporaryTableName, maps.ToArray(), bulkOperation.Source, bulkOperation);
        return true;
    }

    /// <summary>
    /// ZZZ_INDEX is the position of the source item in Source. Each mapped column in OutputMappings is copied
    /// back from its "_zzzinserted" column into that item.
    /// </summary>
    internal void WriteSequenceValues(OperationContext bulkOperation, DataTable dt)
    {
        BulkOperation bo = bulkOperation.BulkOperation; // clearer code
        foreach (DataRow dr in dt.Rows)
        {
            // For example, a row with ZZZ_INDEX 2 and an output mapping named Id writes the value
            // of column "Id_zzzinserted" into source item 2 through that mapping's Accessor.
            int index = System.Convert.ToInt32(dr["ZZZ_INDEX"]);
            foreach (ColumnMapping2 bm in bo.context.OutputMappings)
            {
                object newValue = dr[bm.Name + "_zzzinserted"];
                bulkOperation.Source.SetValue(index, bm.Accessor, newValue);
            }
        }
    }

    public override void OnNoneAction(OperationContext bulkOperation)
    {
        // No action type here copies rows straight into the destination table with no
        // temporary-table step.
        BulkCopy(bulkOperation);
    }

    public override void PrepareDeleteCommand(OperationContext bulkOperation, DbCommand command)
    {
        SqlHelper.SetDeleteCommandText(bulkOperation, command);
    }

    public override void BindDeleteParameters(OperationContext bulkOperation, DbCommand command)
    {
        SqlHelper.ApplyDelete(bulkOperation, command);
    }

    /// <summary>
    /// The shape of dt depends on the text SetDeleteOutputText produced, and the columns read here
    /// must match it. HasCustomKey exposes the raw table, UseRowsAffected counts and audits the
    /// rows, and write-back is skipped for a Delete action.
    /// </summary>
    public override void OnDeleteResult(OperationContext bulkOperation, DataTable dt)
    {
        if (bulkOperation.BulkOperation.context.HasCustomKey)
        {
            bulkOperation.ResultTable = dt;
        }

        if (bulkOperation.BulkOperation.UseRowsAffected)
        {
            WriteAuditEntries(bulkOperation.BulkOperation, dt);
        }

        if (bulkOperation.BulkOperation.context.OutputMappings.Count > 0 && bulkOperation.BulkOperation.ActionType != BulkOperationActionType.Delete)
        {
            WriteSequenceValues(bulkOperation, dt);
        }
    }

    public override void AfterDeleteCommand(OperationContext bulkOperation, DbCommand command)
    {
        // The select runs first, while the target rows still exist. The command's restored text
        // then executes, and the captured table is processed afterwards.
        if (bulkOperation.BulkOperation.UseRowsAffected || bulkOperation.BulkOperation.context.HasCustomKey)
        {
            DataTable dt = SelectRowsPreservingText(bulkOperation, command);
            ExecuteCounted(command, bulkOperation.BulkOperation, 0);
            OnDeleteResult(bulkOperation, dt);
            return;
        }

        ExecuteCounted(command, bulkOperation.BulkOperation, 0);
    }

    public override void OnActionFailed(OperationContext bulkOperation)
    {
        // Cleanup after a failed action: every temporary table still listed in TablesToDrop is truncated
        // and then dropped.
        using (DisposableConnectionBase connection = CreateSessionContext(bulkOperation))
        using (DbCommand command = connection.Connection.CreateCommand())
        {
            // The command runs on a new connection from CreateSessionContext, but it is given the
            // operation's transaction.
            command.CommandTimeout = bulkOperation.BulkOperation.context.CommandTimeout;
            command.Transaction = bulkOperation.Transaction;

            foreach (string tableName in bulkOperation.TablesToDrop.Value)
            {
                // Any exception for one table is swallowed, so the remaining listed tables are
                // still tried. A failed table also stays in TablesToDrop.
                try
                {
                    ExecuteCommandTextFallback(bulkOperation, command, tableName);
                    ExecuteCommandText(bulkOperation, command, tableName);
                }
                catch (Exception)
                {
                }
            }
        }
    }

    public override void PrepareInsertCommand(OperationContext bulkOperation, DbCommand command)
    {
        SqlHelper.SetInsertCommandText(bulkOperation, command);
    }

    public override void BindInsertParameters(OperationContext bulkOperation, DbCommand command)
    {
        SqlHelper.ApplyInsert(bulkOperation, command);
    }

    public override void OnInsertResult(OperationContext bulkOperation, DataTable dt)
    {
        if (bulkOperation.BulkOperation.UseRowsAffected)
        {
            WriteAuditEntries(bulkOperation.BulkOperation, dt);
        }

        if (bulkOperation.BulkOperation.context.OutputMappings.Count > 0 && bulkOperation.BulkOperation.ActionType != BulkOperationActionType.Delete)
        {
            WriteSequenceValues(bulkOperation, dt);
        }
    }

    /// <summary>
    /// With an identity column name in DestinationTable.IdentitySequenceName and a need for output, the order is: create the
    /// identity table (unless a global sequence index table is used), run the insert, read the
    /// inserted identities, then truncate the global table or drop the per-batch one. Reading after
    /// the insert is required because the rows only exist then.
    /// </summary>
    public override void AfterInsertCommand(OperationContext bulkOperation, DbCommand command)
    {
        // The output is needed when rows affected are counted or when OutputMappings must be
        // written back into Source.
        bool hasOutput = bulkOperation.BulkOperation.UseRowsAffected || bulkOperation.BulkOperation.context.OutputMappings.Count > 0;
        if (!string.IsNullOrEmpty(bulkOperation.BulkOperation.context.DestinationTable.IdentitySequenceName) && hasOutput)
        {
            if (!bulkOperation.BulkOperation.UseOracleGlobalSequenceIndexTable)
                PrepareAndExecute(bulkOperation, command);

            ExecuteCounted(command, bulkOperation.BulkOperation, 0);

            DataTable dt = SelectRowsAfterPrepare(bulkOperation, command);

            if (bulkOperation.BulkOperation.UseOracleGlobalSequenceIndexTable)
                ExecuteSequenceSetup(bulkOperation, command);
            else
                ExecuteBatchSetup(bulkOperation, command);

            OnInsertResult(bulkOperation, dt);
            return;
        }

        if (hasOutput)
        {
            ExecuteCounted(command, bulkOperation.BulkOperation, 0);
            // Without a sequence name there is nothing to read back. The empty table adds no
            // counts or audit entries and writes no values back.
            DataTable dt = new DataTable();
            OnInsertResult(bulkOperation, dt);
            return;
        }

        ExecuteCounted(command, bulkOperation.BulkOperation, 0);
    }

    public override void PrepareMergeCommand(OperationContext bulkOperation, DbCommand command)
    {
        SqlHelper.SetUpdateCommandText(bulkOperation, command);
    }

    public override void BindMergeParameters(OperationContext bulkOperation, DbCommand command)
    {
        SqlHelper.ApplyUpdate(bulkOperation, command);
    }

    /// <summary>
    /// existing holds the rows from before the statement and inserted holds the rows from after it.
    /// Both are added to a new DataSet, existing first, because PairRowsByIndex treats table 0 as
    /// First and table 1 as Second.
    /// </summary>
    public void FillAuditTables(OperationContext bulkOperation, DataTable existing, DataTable inserted)
    {
        if (bulkOperation.BulkOperation.context.HasCustomKey)
        {
            bulkOperation.ResultTable = inserted;
        }

        if (bulkOperation.BulkOperation.UseRowsAffected)
        {
            var ds = new DataSet();
            ds.Tables.Add(existing);
            ds.Tables.Add(inserted);

            PairRowsByIndex(bulkOperation.BulkOperation, ds);
        }

        if (bulkOperation.BulkOperation.context.OutputMappings.Count > 0)
        {
            WriteSequenceValues(bulkOperation, inserted);
        }
    }

    public override void AfterMergeCommand(OperationContext bulkOperation, DbCommand command)
    {
        DataTable dtOutput = null;
        bool hasOutput = bulkOperation.BulkOperation.UseRowsAffected || bulkOperation.BulkOperation.context.OutputMappings.Count > 0;
        if (!string.IsNullOrEmpty(bulkOperation.BulkOperation.context.DestinationTable.IdentitySequenceName) && hasOutput)
        {
            if (!bulkOperation.BulkOperation.UseOracleGlobalSequenceIndexTable)
                PrepareAndExecute(bulkOperation, command);

            DataTable dtSource = new DataTable();
            // The pre-statement rows are read only when UseRowsAffected is set. Otherwise dtSource
            // stays empty, and FillAuditTables does not pair rows.
            if (bulkOperation.BulkOperation.UseRowsAffected)
                dtSource = SelectIndexedRows(bulkOperation, command);

            ExecuteCounted(command, bulkOperation.BulkOperation, 0);

            // After the main statement, SetInsertAllNotExistsText runs and the output select
            // follows. The select comes before the identity cleanup, since that cleanup empties or
            // drops the table.
            ExecuteRestoringText(bulkOperation, command);
            dtOutput = SelectRowsKeepingText(bulkOperation, command);

            if (bulkOperation.BulkOperation.UseOracleGlobalSequenceIndexTable)
                ExecuteSequenceSetup(bulkOperation, command);
            else
                ExecuteBatchSetup(bulkOperation, command);

            FillAuditTables(bulkOperation, dtSource, dtOutput);
            return;
        }

        // With or without output, the merge is followed by an insert of the rows that do not exist yet.
        ExecuteCounted(command, bulkOperation.BulkOperation, 0);
        ApplyTextAndRestore(bulkOperation, command);
    }

    public override void OnBatchCompleted(OperationContext bulkOperation)
    {
    }

    public override void OnBatchExecuted(OperationContext bulkOperation)
    {
    }

    public override void OnBeforeBatch(OperationContext bulkOperation)
    {
    }

    public override void OnBatchPrepared(OperationContext bulkOperation)
    {
    }

    public override void OnActionStarting(OperationContext bulkOperation)
    {
        // Every call throws, so no operation that reaches this hook gets past it.
        throw new Exception("BulkSynchronize is not yet supported for Oracle.");
    }

    /// <summary>
    /// The overload without a command creates one on the scope connection and passes it in, so both
    /// overloads end with SetCreateTempTableText applied.
    /// </summary>
    public override DbCommand BuildInsertCommand(OperationContext bulkOperation, DbCommand command)
    {
        command.Transaction = bulkOperation.Transaction;
        command.CommandTimeout = bulkOperation.BulkOperation.context.CommandTimeout;
        SqlHelper.SetCreateTempTableText(bulkOperation, command);
        return command;
    }

    public override DbCommand BuildInsertCommand(OperationContext bulkOperation)
    {
        DbCommand command = bulkOperation.ConnectionScope.Connection.CreateCommand();
        command.Transaction = bulkOperation.Transaction;
        command.CommandTimeout = bulkOperation.BulkOperation.context.CommandTimeout;
        return BuildInsertCommand(bulkOperation, command);
    }

    /// <summary>
    /// The temporary table is added to TablesToDrop only after it was created, so failure cleanup never
    /// tries to drop a table that does not exist.
    /// </summary>
    public override void OnInsertAction(OperationContext bulkOperation)
    {
        DbCommand command = BuildInsertCommand(bulkOperation);
        try
        {
            ExecuteCounted(command, bulkOperation.BulkOperation, 0);
            bulkOperation.TablesToDrop.Value.Add(bulkOperation.TemporaryTableName);
        }
        finally
        {
            command.Dispose();
        }
    }

    /// <summary>
    /// The caller's command is returned with AppendDropTempTableText applied. OnMergeAction later
    /// runs that text after RestoreCommandText.
    /// </summary>
    public override DbCommand BuildMergeCommand(OperationContext bulkOperation, DbCommand command)
    {
        command.Transaction = bulkOperation.Transaction;
        command.CommandTimeout = bulkOperation.BulkOperation.context.CommandTimeout;
        SqlHelper.AppendDropTempTableText(bulkOperation, command);
        return command;
    }

    public override DbCommand BuildMergeCommand(OperationContext bulkOperation)
    {
        DbCommand command = bulkOperation.ConnectionScope.Connection.CreateCommand();
        command.Transaction = bulkOperation.Transaction;
        command.CommandTimeout = bulkOperation.BulkOperation.context.CommandTimeout;
        return BuildMergeCommand(bulkOperation, command);
    }

    /// <summary>
    /// Truncates and then drops the temporary table. It is removed from TablesToDrop only after both
    /// succeeded. If either step fails, the table stays listed, and OnActionFailed tries again.
    /// </summary>
    public override void OnMergeAction(OperationContext bulkOperation)
    {
        DbCommand command = BuildMergeCommand(bulkOperation);
        try
        {
            RestoreCommandText(bulkOperation, command);
            ExecuteCounted(command, bulkOperation.BulkOperation, 0);
            bulkOperation.TablesToDrop.Value.Remove(bulkOperation.TemporaryTableName);
        }
        finally
        {
            command.Dispose();
        }
    }

    /// <summary>
    /// Routed to BulkDelete, which fills the temporary table TemporaryTableName rather than the
    /// destination.
    /// </summary>
    public override void OnCopyAction(OperationContext bulkOperation)
    {
        BulkDelete(bulkOperation);
    }

    public override void PrepareUpdateCommand(OperationContext bulkOperation, DbCommand command)
    {
        SqlHelper.SetUpdateOutputText(bulkOperation, command);
    }

    public override void BindUpdateParameters(OperationContext bulkOperation, DbCommand command)
    {
        SqlHelper.ApplyMerge(bulkOperation, command);
    }

    /// <summary>
    /// Same steps as FillAuditTables, except write-back into Source is also skipped when the action
    /// type is Delete.
    /// </summary>
    public void FillAuditTablesWithRetry(OperationContext bulkOperation, DataTable existing, DataTable inserted)
    {
        if (bulkOperation.BulkOperation.context.HasCustomKey)
        {
            bulkOperation.ResultTable = inserted;
        }

        if (bulkOperation.BulkOperation.UseRowsAffected)
        {
            var ds = new DataSet();
            ds.Tables.Add(existing);
            ds.Tables.Add(inserted);

            PairRowsByIndex(bulkOperation.BulkOperation, ds);
        }

        if (bulkOperation.BulkOperation.context.OutputMappings.Count > 0 && bulkOperation.BulkOperation.ActionType != BulkOperationActionType.Delete)
        {
            WriteSequenceValues(bulkOperation, inserted);
        }
    }

    public override void AfterUpdateCommand(OperationContext bulkOperation, DbCommand command)
    {
        // The pre-statement rows are read only for UseRowsAffected. The post-statement rows from
        // SelectSequenceRows are always read on this path, because OutputMappings write-back needs
        // them too.
        if (bulkOperation.BulkOperation.UseRowsAffected || bulkOperation.BulkOperation.context.OutputMappings.Count > 0)
        {
            DataTable dtSource = new DataTable();
            if (bulkOperation.BulkOperation.UseRowsAffected)
                dtSource = SelectIndexedRows(bulkOperation, command);

            ExecuteCounted(command, bulkOperation.BulkOperation, 0);

            DataTable dtInserted = SelectSequenceRows(bulkOperation, command);
            FillAuditTablesWithRetry(bulkOperation, dtSource, dtInserted);
            return;
        }

        ExecuteCounted(command, bulkOperation.BulkOperation, 0);
    }

    /// <summary>
    /// Holds two related rows. Second stays null (for reference types) until PairRowsByIndex finds
    /// a table 1 row with the same ZZZ_INDEX.
    /// </summary>
    public class RowPair<T0, T1>
    {
        public T0 First;
        public T1 Second;

        public RowPair()
        {
        }

        public RowPair(T0 first)
        {
            First = first;
        }

        public RowPair(T0 first, T1 second)
        {
            First = first;
            Second = second;
        }
    }
}
