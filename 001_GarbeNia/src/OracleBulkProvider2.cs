/*
 * Runs the Oracle side of bulk insert, update, delete and merge batches. Rows reach the database
 * through a bulk-copy adapter, and statements from the shared SQL builder then apply them and can
 * read result rows back. Most steps borrow the caller's command, let the builder fill it, run it
 * through ExecuteCommand or FillDataTable, and put the old text back. Index-table steps use fresh
 * clones on the same connection and transaction instead. Result rows carry ZZZ_action, ZZZ_INDEX
 * and suffixed column values, which become row counts, audit entries and output values written
 * back into the batch mappings. Tables made for a batch are listed in PendingColumns so that
 * RestorePendingColumns can truncate and drop them later.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Threading;
using GarbeNia;

internal class OracleBulkProvider2 : BulkExecutor4
{
    /// <summary>
    /// A single builder instance serves every method of this provider; each call writes statement
    /// text into the command it is handed.
    /// </summary>
    internal BulkOperationSqlBuilder SqlHelper = new BulkOperationSqlBuilder();

    /// <summary>
    /// Runs the builder's delete-output select on the caller's command. It then restores the saved
    /// text, so a later ExecuteCommand on the same command runs the original statement and not this
    /// select.
    /// </summary>
    public DataTable FetchTable(BulkBatch batch, DbCommand cmd)
    {
        string oldCmdText = cmd.CommandText;
        SqlHelper.BuildDeleteOutputSelect(batch, cmd);
        DataTable dt = FillDataTable(cmd, batch.Operation, 0);
        cmd.CommandText = oldCmdText;
        return dt;
    }

    /// <summary>
    /// The builder writes a drop statement for tableName, and it runs at once. The text is not
    /// restored, so the caller's command keeps the drop text afterward.
    /// </summary>
    public void RunStatement(BulkBatch batch, DbCommand cmd, string tableName)
    {
        SqlHelper.DropTemporaryTable(batch, cmd, tableName);
        ExecuteCommand(cmd, batch.Operation, 0);
    }

    /// <summary>
    /// Same pattern as RunStatement, but with the builder's truncate statement;
    /// RestorePendingColumns calls this before RunStatement.
    /// </summary>
    public void RunKeyedStatement(BulkBatch batch, DbCommand cmd, string tableName)
    {
        SqlHelper.TruncateTemporaryTable(batch, cmd, tableName);
        ExecuteCommand(cmd, batch.Operation, 0);
    }

    /// <summary>
    /// Works on a clone, so the caller's command text is untouched. The table name is recorded in
    /// PendingColumns right after creation, so RestorePendingColumns can clean it up if the batch
    /// fails before ApplyIndexReset.
    /// </summary>
    public void PrepareSequenceIndex(BulkBatch batch, DbCommand cmd)
    {
        cmd = CloneCommand(cmd);
        SqlHelper.CreateIdentityTable(batch, cmd);
        cmd.ExecuteNonQuery();
        batch.PendingColumns.Value.Add(batch.SequenceIndexTableName);
    }

    /// <summary>
    /// Reads the output rows through a clone; these rows later become audit entries and output
    /// values.
    /// </summary>
    public DataTable FetchPendingRows(BulkBatch batch, DbCommand cmd)
    {
        cmd = CloneCommand(cmd);
        SqlHelper.SelectIdentityOutput(batch, cmd);
        return FillDataTable(cmd, batch.Operation, 0);
    }

    /// <summary>
    /// Truncate is used when the operation shares one global index table, which must be kept for
    /// reuse; per-batch tables go through ApplyIndexReset instead.
    /// </summary>
    public void ApplyIndexUpdates(BulkBatch batch, DbCommand cmd)
    {
        cmd = CloneCommand(cmd);
        SqlHelper.TruncateIdentityTable(batch, cmd);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Drops the per-batch index table on a clone. The name is not removed from PendingColumns, so
    /// a later cleanup pass may meet a table that no longer exists; RestorePendingColumns ignores
    /// errors per table.
    /// </summary>
    public void ApplyIndexReset(BulkBatch batch, DbCommand cmd)
    {
        cmd = CloneCommand(cmd);
        SqlHelper.DropIdentityTable(batch, cmd);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Runs the builder's insert-if-missing statement and restores the caller's text.
    /// ApplyMergeResult uses it on its path without output.
    /// </summary>
    public void RunWithCommandRestore(BulkBatch batch, DbCommand cmd)
    {
        string oldCmdText = cmd.CommandText;
        SqlHelper.BuildInsertNotExistsCommand(batch, cmd);
        ExecuteCommand(cmd, batch.Operation, 0);
        cmd.CommandText = oldCmdText;
    }

    /// <summary>
    /// Variant of RunWithCommandRestore with the builder's Oracle-specific insert-if-missing text;
    /// ApplyMergeResult uses it on its output path, before the merge output is read.
    /// </summary>
    public void RunAfterRestore(BulkBatch batch, DbCommand cmd)
    {
        string oldCmdText = cmd.CommandText;
        SqlHelper.BuildOracleInsertNotExistsCommand(batch, cmd);
        ExecuteCommand(cmd, batch.Operation, 0);
        cmd.CommandText = oldCmdText;
    }

    public DataTable FetchCommandTable(BulkBatch batch, DbCommand cmd)
    {
        string oldCmdText = cmd.CommandText;
        SqlHelper.SelectMergeOutput(batch, cmd);
        DataTable dt = FillDataTable(cmd, batch.Operation, 0);
        cmd.CommandText = oldCmdText;
        return dt;
    }

    /// <summary>
    /// Runs the temp-table truncate and then puts the earlier text back. In OnRowsMerged that
    /// earlier text is the drop statement, so truncate runs before drop.
    /// </summary>
    public void RunCleanup(BulkBatch batch, DbCommand cmd)
    {
        string oldCmdText = cmd.CommandText;
        SqlHelper.TruncateTempTable(batch, cmd);
        ExecuteCommand(cmd, batch.Operation, 0);
        cmd.CommandText = oldCmdText;
    }

    /// <summary>
    /// Reads the updated rows after the statement has run. ApplyUpdateResult pairs them with the
    /// rows read beforehand.
    /// </summary>
    public DataTable FetchDeletedRows(BulkBatch batch, DbCommand cmd)
    {
        string oldCmdText = cmd.CommandText;
        SqlHelper.SelectUpdatedRows(batch, cmd);
        DataTable dt = FillDataTable(cmd, batch.Operation, 0);
        cmd.CommandText = oldCmdText;
        return dt;
    }

    /// <summary>
    /// Both ApplyUpdateResult and ApplyMergeResult call this before executing the main statement,
    /// so the table holds the rows as they stood before the change; these supply the _zzzdeleted
    /// old values.
    /// </summary>
    public DataTable FetchInsertedRows(BulkBatch batch, DbCommand cmd)
    {
        string oldCmdText = cmd.CommandText;
        SqlHelper.SelectUpdatedDeletedRows(batch, cmd);
        DataTable dt = FillDataTable(cmd, batch.Operation, 0);
        cmd.CommandText = oldCmdText;
        return dt;
    }

    public void OnBeforeBatch(BulkOperation bulk)
    {
    }

    /// <summary>
    /// Blocks the calling thread for bulk.BatchDelayInterval; nothing else is waited on.
    /// </summary>
    public void WaitBetweenRetries(BulkBatch batch, BulkOperation bulk)
    {
        Thread.Sleep(bulk.BatchDelayInterval);
    }

    /// <summary>
    /// Walks every result row once. Each row adds one to the Total count, and its ZZZ_action text
    /// picks the specific counter and audit kind. Rows whose action is not INSERT, UPDATE or DELETE
    /// add only to Total. Column values come from the same row: _zzzinserted for new values and
    /// _zzzdeleted for old ones.
    /// </summary>
    public void BuildAuditEntries(BulkOperation bulk, DataTable dtResult)
    {
        foreach (DataRow dr in dtResult.Rows)
        {
            AuditEntry audit = null;

            // Counted before the action is checked, so Total equals the number of rows in
            // dtResult.
            bulk.RecordRowsAffected(BulkOperation.AffectedKind.Total, 1);

            // The action text is compared exactly and is case-sensitive; "insert" would match none
            // of the branches.
            if (dr["ZZZ_action"].ToString() == "INSERT")
            {
                bulk.RecordRowsAffected(BulkOperation.AffectedKind.Inserted, 1);

                audit = new AuditEntry
                {
                    TableName = bulk.Context.TableName,
                    RawTableName = bulk.GetRawTableName(),
                    Date = DateTime.Now,
                    Action = AuditActionType.Insert,
                    Values = new List<AuditEntryItem>()
                };

                foreach (ColumnMapping2 item in bulk.Context.AuditColumns)
                {
                    var value = dr[item.Name + "_zzzinserted"];

                    audit.Values.Add(new AuditEntryItem
                    {
                        ColumnName = item.Name,
                        NewValue = value
                    });
                }
            }
            else if (dr["ZZZ_action"].ToString() == "UPDATE")
            {
                bulk.RecordRowsAffected(BulkOperation.AffectedKind.Updated, 1);

                audit = new AuditEntry
                {
                    TableName = bulk.Context.TableName,
                    RawTableName = bulk.GetRawTableName(),
                    Date = DateTime.Now,
                    Action = AuditActionType.Update,
                    Values = new List<AuditEntryItem>()
                };

                foreach (ColumnMapping2 item in bulk.Context.AuditColumns)
                {
                    var oldValue = dr[item.Name + "_zzzdeleted"];
                    var newValue = dr[item.Name + "_zzzinserted"];

                    audit.Values.Add(new AuditEntryItem
                    {
                        ColumnName = item.Name,
                        OldValue = oldValue,
                        NewValue = newValue
                    });
                }
            }
            else if (dr["ZZZ_action"].ToString() == "DELETE")
            {
                bulk.RecordRowsAffected(BulkOperation.AffectedKind.Deleted, 1);

                audit = new AuditEntry
                {
                    TableName = bulk.Context.TableName,
                    RawTableName = bulk.GetRawTableName(),
                    Date = DateTime.Now,
                    Action = AuditActionType.Delete,
                    Values = new List<AuditEntryItem>()
                };

                foreach (ColumnMapping2 item in bulk.Context.AuditColumns)
                {
                    var oldValue = dr[item.Name + "_zzzdeleted"];

                    audit.Values.Add(new AuditEntryItem
                    {
                        ColumnName = item.Name,
                        OldValue = oldValue
                    });
                }
            }

            // Counts are recorded whether audit is on or off; only the AuditBag append depends on
            // UseAudit.
            if (bulk.UseAudit)
            {
                bulk.AuditBag.Add(audit);
            }
        }
    }

    /// <summary>
    /// Pairs rows from two result tables by ZZZ_INDEX, so an UPDATE can take old values from the
    /// first table and new values from the second. Pairs are processed in order: all first-table
    /// rows in their row order, then second-table rows that had no match.
    /// </summary>
    public void PairAuditRows(BulkOperation bulk, DataSet dataSet)
    {
        DataTable dtIn = dataSet.Tables[0];
        // A DataSet with one table gives no right-hand rows; every pair then has Right null.
        DataTable dtOn = dataSet.Tables.Count > 1 ? dataSet.Tables[1] : null;

        List<RowPair<DataRow, DataRow>> drsAll = new List<RowPair<DataRow, DataRow>>();
        Dictionary<int, List<RowPair<DataRow, DataRow>>> drsJoin = new Dictionary<int, List<RowPair<DataRow, DataRow>>>();

        // Several first-table rows may share an index. Each gets its own pair, and all of them are
        // listed under that index so that one second-table row can fill them all.
        foreach (DataRow dr in dtIn.Rows)
        {
            int index = Convert.ToInt32(dr["ZZZ_INDEX"]);
            if (!drsJoin.ContainsKey(index))
            {
                var t = new RowPair<DataRow, DataRow>(dr);
                drsAll.Add(t);
                drsJoin.Add(index, new List<RowPair<DataRow, DataRow>> { t });
            }
            else
            {
                var drs = drsJoin[index];
                var t = new RowPair<DataRow, DataRow>(dr);
                drsAll.Add(t);
                drs.Add(t);
            }
        }

        // Example: first-table rows with index 3 and 3, plus a second-table row with index 3, give
        // two pairs, both with that second-table row as Right.
        if (dtOn != null)
        {
            foreach (DataRow dr in dtOn.Rows)
            {
                int index = Convert.ToInt32(dr["ZZZ_INDEX"]);
                if (drsJoin.ContainsKey(index))
                {
                    foreach (var v in drsJoin[index])
                    {
                        v.Right = dr;
                    }
                }
                else
                {
                    // An unmatched second-table row becomes a pair with itself on both sides, so
                    // its own _zzzinserted and _zzzdeleted columns supply the values.
                    drsAll.Add(new RowPair<DataRow, DataRow>(dr, dr));
                }
            }
        }

        // Only INSERT and UPDATE are handled here; other actions add to Total only.
        foreach (var x in drsAll)
        {
            DataRow dr = x.Left;
            DataRow dr2 = x.Right;
            AuditEntry audit = null;

            bulk.RecordRowsAffected(BulkOperation.AffectedKind.Total, 1);

            if (dr["ZZZ_action"].ToString() == "INSERT")
            {
                bulk.RecordRowsAffected(BulkOperation.AffectedKind.Inserted, 1);

                audit = new AuditEntry
                {
                    TableName = bulk.Context.TableName,
                    RawTableName = bulk.GetRawTableName(),
                    Date = DateTime.Now,
                    Action = AuditActionType.Insert,
                    Values = new List<AuditEntryItem>()
                };

                foreach (ColumnMapping2 item in bulk.Context.AuditColumns)
                {
                    var value = dr[item.Name + "_zzzinserted"];

                    audit.Values.Add(new AuditEntryItem
                    {
                        ColumnName = item.Name,
                        NewValue = value
                    });
                }
            }
            else if (dr["ZZZ_action"].ToString() == "UPDATE")
            {
                bulk.RecordRowsAffected(BulkOperation.AffectedKind.Updated, 1);

                audit = new AuditEntry
                {
                    TableName = bulk.Context.TableName,
                    RawTableName = bulk.GetRawTableName(),
                    Date = DateTime.Now,
                    Action = AuditActionType.Update,
                    Values = new List<AuditEntryItem>()
                };

                foreach (ColumnMapping2 item in bulk.Context.AuditColumns)
                {
                    var oldValue = dr[item.Name + "_zzzdeleted"];
                    // New values are read from the paired second-table row, and old values from
                    // the first-table row.
                    var newValue = dr2[item.Name + "_zzzinserted"];

                    audit.Values.Add(new AuditEntryItem
                    {
                        ColumnName = item.Name,
                        OldValue = oldValue,
                        NewValue = newValue
                    });
                }
            }

            // Same rule as BuildAuditEntries: counts are always recorded, and entries are kept
            // only when audit is on.
            if (bulk.UseAudit)
            {
                bulk.AuditBag.Add(audit);
            }
        }
    }

    public override ConnectionHolder CreateConnectionContext(BulkBatch batch)
    {
        return new ConnectionInitializer04(batch.Operation);
    }

    /// <summary>
    /// Creates an empty command on the same connection, with the same transaction and timeout. No
    /// text or parameters are copied, so the builder must write the full statement.
    /// </summary>
    public DbCommand CloneCommand(DbCommand cmd)
    {
        DbCommand command = cmd.Connection.CreateCommand();
        command.Transaction = cmd.Transaction;
        command.CommandTimeout = cmd.CommandTimeout;
        return command;
    }

    public virtual void WriteBulk(BulkBatch batch)
    {
        WriteBulk(batch, batch.Context.Connection, batch.ActiveTransaction);
    }

    /// <summary>
    /// A null connection falls back to the batch context connection. The transaction argument is
    /// not passed to the adapter.
    /// </summary>
    public virtual void WriteBulk(BulkBatch batch, DbConnection cn, DbTransaction transaction)
    {
        BulkOperation bulk = batch.Operation;

        if (cn == null)
        {
            cn = batch.Context.Connection;
        }

        // Copies the mapped batch rows into the context's target table, using the insert column
        // list.
        ProviderBulkCopyAdapters.BulkCopyOracleDataAccess(cn, bulk.Context.TableName, bulk.Context.InsertColumns.ToArray(), batch.Mappings, batch);
    }

    /// <summary>
    /// Fills a new table through a provider data adapter and logs before and after when logging is
    /// on. A DbException that is transient, while RetryCount is above zero, is handed to
    /// RetryPolicy.Retry together with a delegate that calls this method again with the count it is
    /// given. Any other DbException is logged and rethrown unchanged.
    /// </summary>
    public virtual DataTable FillDataTable(DbCommand cmd, BulkOperation bulk, int retryCount = 0)
    {
        Func<int, DataTable> retry = (count) => FillDataTable(cmd, bulk, count);

        try
        {
            DataTable dt = new DataTable();

            if (bulk.IsLoggingRequired())
            {
                bulk.LogCommandExecuting(cmd);
            }

            using (DbDataAdapter adapter = AdapterFactory.CreateDataAdapter())
            {
                adapter.SelectCommand = cmd;
                adapter.Fill(dt);
            }

            if (bulk.IsLoggingRequired())
            {
                bulk.LogCommandCompleted(cmd, $"{dt.Rows.Count} rows");
            }

            return dt;
        }
        catch (DbException ex)
        {
            // With RetryCount zero, even transient errors skip the retry and are rethrown.
            if (TransientErrorExtensions.IsTransientError(ex) && bulk.RetryCount > 0)
            {
                return RetryPolicy.Retry<DataTable>(bulk, retryCount, ex, retry);
            }

            if (bulk.IsLoggingRequired())
            {
                bulk.LogCommandError(ex);
            }
            throw;
        }
    }

    /// <summary>
    /// Runs the statement once, with logging around it; it has no retry, and the affected-row count
    /// is returned as the driver reports it.
    /// </summary>
    public virtual int ExecuteCommand(DbCommand cmd, BulkOperation bulk, int retryCount = 0)
    {
        if (bulk.IsLoggingRequired())
        {
            bulk.LogCommandExecuting(cmd);
        }

        int result = cmd.ExecuteNonQuery();

        if (bulk.IsLoggingRequired())
        {
            bulk.LogCommandCompleted(cmd, result.ToString());
        }

        return result;
    }

    public virtual void WriteFromReader(BulkBatch batch)
    {
        WriteFromReader(batch, batch.Context.Connection, batch.ActiveTransaction, 0);
    }

    /// <summary>
    /// Delete batches copy the delete column list, and all other actions copy the update list. Rows
    /// go into batch.TableName, the batch table and not the context's target table. The method
    /// returns true whenever the copy does not throw.
    /// </summary>
    public virtual bool WriteFromReader(BulkBatch batch, DbConnection connection, DbTransaction transaction, int retryCount = 0)
    {
        BulkOperation bulk = batch.Operation;

        List<ColumnMapping2> cols = bulk.ActionType == BulkOperationActionType.Delete ? bulk.Context.DeleteColumns : bulk.Context.UpdateColumns;

        if (connection == null)
        {
            connection = batch.Context.Connection;
        }

        ProviderBulkCopyAdapters.BulkCopyOracleDataAccess(connection, batch.TableName, cols.ToArray(), batch.Mappings, batch);
        return true;
    }

    /// <summary>
    /// Writes output values back into the caller's mapped rows. ZZZ_INDEX picks the row position,
    /// and each output column's _zzzinserted value is set through its Binding.
    /// </summary>
    internal void SetInsertedValues(BulkBatch batch, DataTable dtOut)
    {
        BulkOperation bulk = batch.Operation;

        foreach (DataRow dr in dtOut.Rows)
        {
            int index = Convert.ToInt32(dr["ZZZ_INDEX"]);

            foreach (ColumnMapping2 item in bulk.Context.OutputColumns)
            {
                object value = dr[item.Name + "_zzzinserted"];
                batch.Mappings.SetValue(index, item.Binding, value);
            }
        }
    }

    public override void OnInsertStarted(BulkBatch batch)
    {
        WriteBulk(batch);
    }

    public override void ApplyDeleteCommand(BulkBatch batch, DbCommand cmd)
    {
        SqlHelper.BuildDeleteBatchCommand(batch, cmd);
    }

    public override void ApplyDeleteOptions(BulkBatch batch, DbCommand cmd)
    {
        SqlHelper.BuildMergeCommand(batch, cmd);
    }

    /// <summary>
    /// Three independent steps on the same result table. HasOutput keeps it as BatchTable, audit
    /// turns it into entries and counts, and output columns write values back, except for delete
    /// operations.
    /// </summary>
    public override void OnDeleteTableLoaded(BulkBatch batch, DataTable dtOut)
    {
        if (batch.Operation.Context.HasOutput)
        {
            batch.BatchTable = dtOut;
        }

        if (batch.Operation.UseAudit)
        {
            BuildAuditEntries(batch.Operation, dtOut);
        }

        if (batch.Operation.Context.OutputColumns.Count > 0 && batch.Operation.ActionType != BulkOperationActionType.Delete)
        {
            SetInsertedValues(batch, dtOut);
        }
    }

    /// <summary>
    /// With audit or output on, the output select runs first through FetchTable; its restored text
    /// then lets ExecuteCommand run the builder's delete command. Without either, only the delete
    /// runs.
    /// </summary>
    public override void ApplyDeleteResult(BulkBatch batch, DbCommand cmd)
    {
        if (batch.Operation.UseAudit || batch.Operation.Context.HasOutput)
        {
            DataTable dt = FetchTable(batch, cmd);
            ExecuteCommand(cmd, batch.Operation, 0);
            OnDeleteTableLoaded(batch, dt);
            return;
        }

        ExecuteCommand(cmd, batch.Operation, 0);
    }

    /// <summary>
    /// Cleans up every table recorded in PendingColumns, on a connection from
    /// CreateConnectionContext that joins the batch transaction.
    /// </summary>
    public override void RestorePendingColumns(BulkBatch batch)
    {
        using (ConnectionHolder holder = CreateConnectionContext(batch))
        {
            using (DbCommand command = holder.Connection.CreateCommand())
            {
                command.CommandTimeout = batch.Operation.Context.BatchTimeout;
                command.Transaction = batch.ActiveTransaction;

                foreach (string tableName in batch.PendingColumns.Value)
                {
                    // Truncate runs before drop for each table. A failure on one table is
                    // swallowed so that the remaining tables are still tried.
                    try
                    {
                        RunKeyedStatement(batch, command, tableName);
                        RunStatement(batch, command, tableName);
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }
    }

    public override void ApplyInsertCommand(BulkBatch batch, DbCommand cmd)
    {
        SqlHelper.BuildIdentityInsertCommand(batch, cmd);
    }

    public override void ApplyInsertOptions(BulkBatch batch, DbCommand cmd)
    {
        SqlHelper.BuildSynchronizeCommand(batch, cmd);
    }

    public override void OnInsertTableLoaded(BulkBatch batch, DataTable dtOut)
    {
        if (batch.Operation.UseAudit)
        {
            BuildAuditEntries(batch.Operation, dtOut);
        }

        if (batch.Operation.Context.OutputColumns.Count > 0 && batch.Operation.ActionType != BulkOperationActionType.Delete)
        {
            SetInsertedValues(batch, dtOut);
        }
    }

    /// <summary>
    /// performOutput holds when audit is on or any output column exists. With MergeSourceSql and
    /// output, the statement runs, its output is read from the index table, and that table is
    /// truncated (global) or dropped (per-batch) before results are applied. With output but no
    /// MergeSourceSql, an empty table is passed on, so no audit entries or values result.
    /// </summary>
    public override void ApplySynchronizeCommand(BulkBatch batch, DbCommand command)
    {
        DataTable dt = null;
        bool performOutput = batch.Operation.UseAudit || batch.Operation.Context.OutputColumns.Count > 0;

        // A per-batch index table is created before the statement runs; the global one is assumed
        // to exist already.
        if (!string.IsNullOrEmpty(batch.Operation.Context.MergeSourceSql) && performOutput)
        {
            if (batch.Operation.UseOracleGlobalSequenceIndexTable == false)
            {
                PrepareSequenceIndex(batch, command);
            }

            ExecuteCommand(command, batch.Operation, 0);
            var dtTable = FetchPendingRows(batch, command);

            if (batch.Operation.UseOracleGlobalSequenceIndexTable)
            {
                ApplyIndexUpdates(batch, command);
            }
            else
            {
                ApplyIndexReset(batch, command);
            }

            OnInsertTableLoaded(batch, dtTable);
            return;
        }

        if (performOutput)
        {
            ExecuteCommand(command, batch.Operation, 0);
            dt = new DataTable();
            OnInsertTableLoaded(batch, dt);
            return;
        }

        ExecuteCommand(command, batch.Operation, 0);
    }

    public override void ApplyMergeCommand(BulkBatch batch, DbCommand cmd)
    {
        SqlHelper.BuildUpdateCommand(batch, cmd);
    }

    public override void ApplyMergeOptions(BulkBatch batch, DbCommand cmd)
    {
        SqlHelper.BuildUpsertCommand(batch, cmd);
    }

    /// <summary>
    /// dtIn is table 0 and dtOn is table 1 of a new DataSet, which is how PairAuditRows reads them.
    /// A DataTable can belong to only one DataSet, and these tables come fresh from FillDataTable.
    /// Unlike BuildSyncDataSetFromRows, output values are set even for delete operations.
    /// </summary>
    public void BuildSyncDataSet(BulkBatch batch, DataTable dtIn, DataTable dtOn)
    {
        if (batch.Operation.Context.HasOutput)
        {
            batch.BatchTable = dtOn;
        }

        if (batch.Operation.UseAudit)
        {
            DataSet ds = new DataSet();
            ds.Tables.Add(dtIn);
            ds.Tables.Add(dtOn);
            PairAuditRows(batch.Operation, ds);
        }

        if (batch.Operation.Context.OutputColumns.Count > 0)
        {
            SetInsertedValues(batch, dtOn);
        }
    }

    /// <summary>
    /// Merge result handling. With MergeSourceSql and output: prepare the index table, snapshot old
    /// rows when auditing, run the merge, run the Oracle insert-if-missing, read the output, clean
    /// the index table, then pair and apply. Output without MergeSourceSql falls to the plain path,
    /// so nothing is audited or written back.
    /// </summary>
    public override void ApplyMergeResult(BulkBatch batch, DbCommand cmd)
    {
        DataTable dtOut = null;
        bool performOutput = batch.Operation.UseAudit || batch.Operation.Context.OutputColumns.Count > 0;

        if (!string.IsNullOrEmpty(batch.Operation.Context.MergeSourceSql) && performOutput)
        {
            if (batch.Operation.UseOracleGlobalSequenceIndexTable == false)
            {
                PrepareSequenceIndex(batch, cmd);
            }

            DataTable dataTableIn = new DataTable();

            if (batch.Operation.UseAudit)
            {
                // Without audit, dataTableIn stays an empty table, so PairAuditRows sees only
                // second-table rows, each paired with itself.
                dataTableIn = FetchInsertedRows(batch, cmd);
            }

            ExecuteCommand(cmd, batch.Operation, 0);
            RunAfterRestore(batch, cmd);
            dtOut = FetchCommandTable(batch, cmd);

            // Cleanup comes after FetchCommandTable has read the output rows.
            if (batch.Operation.UseOracleGlobalSequenceIndexTable)
            {
                ApplyIndexUpdates(batch, cmd);
            }
            else
            {
                ApplyIndexReset(batch, cmd);
            }

            BuildSyncDataSet(batch, dataTableIn, dtOut);
            return;
        }

        ExecuteCommand(cmd, batch.Operation, 0);
        // The insert-if-missing step runs after the merge, with or without output.
        RunWithCommandRestore(batch, cmd);
    }

    public override void OnBatchEnded(BulkBatch batch)
    {
    }

    public override void OnBatchCompleted(BulkBatch batch)
    {
    }

    public override void OnBeforeCommand(BulkBatch batch)
    {
    }

    public override void OnBeforeBatch(BulkBatch batch)
    {
    }

    /// <summary>
    /// Always throws, so synchronize preparation can't be used with this provider.
    /// </summary>
    public override void OnPrepare(BulkBatch batch)
    {
        throw new Exception("BulkSynchronize is not yet supported for Oracle.");
    }

    /// <summary>
    /// Takes a caller's command, joins it to the batch transaction and timeout, and lets the
    /// builder write the temp-table creation text.
    /// </summary>
    public override DbCommand PrepareOutputCommand(BulkBatch batch, DbCommand command)
    {
        command.Transaction = batch.ActiveTransaction;
        command.CommandTimeout = batch.Operation.Context.BatchTimeout;
        SqlHelper.CreateTempTableCommand(batch, command);
        return command;
    }

    /// <summary>
    /// Builds the command on the batch context connection; the settings are applied again in the
    /// overload.
    /// </summary>
    public override DbCommand PrepareOutputCommand(BulkBatch batch)
    {
        var command = batch.Context.Connection.CreateCommand();
        command.Transaction = batch.ActiveTransaction;
        command.CommandTimeout = batch.Operation.Context.BatchTimeout;
        return PrepareOutputCommand(batch, command);
    }

    /// <summary>
    /// Creates the batch table and lists it in PendingColumns right away, so a failure later in the
    /// batch still leaves it for RestorePendingColumns.
    /// </summary>
    public override void OnRawInsert(BulkBatch batch)
    {
        using (DbCommand command = PrepareOutputCommand(batch))
        {
            ExecuteCommand(command, batch.Operation, 0);
            batch.PendingColumns.Value.Add(batch.TableName);
        }
    }

    /// <summary>
    /// Leaves the builder's drop text on the command; OnRowsMerged runs it after the truncate.
    /// </summary>
    public override DbCommand PrepareRawCommand(BulkBatch batch, DbCommand command)
    {
        command.Transaction = batch.ActiveTransaction;
        command.CommandTimeout = batch.Operation.Context.BatchTimeout;
        SqlHelper.DropTempTable(batch, command);
        return command;
    }

    public override DbCommand PrepareRawCommand(BulkBatch batch)
    {
        var command = batch.Context.Connection.CreateCommand();
        command.Transaction = batch.ActiveTransaction;
        command.CommandTimeout = batch.Operation.Context.BatchTimeout;
        return PrepareRawCommand(batch, command);
    }

    /// <summary>
    /// Truncate runs first through RunCleanup, which restores the drop text. ExecuteCommand then
    /// drops the table, and only after both succeed is the name removed from PendingColumns.
    /// </summary>
    public override void OnRowsMerged(BulkBatch batch)
    {
        using (DbCommand command = PrepareRawCommand(batch))
        {
            RunCleanup(batch, command);
            ExecuteCommand(command, batch.Operation, 0);
            batch.PendingColumns.Value.Remove(batch.TableName);
        }
    }

    public override void OnRowsUpdated(BulkBatch batch)
    {
        WriteFromReader(batch);
    }

    public override void ApplyUpdateCommand(BulkBatch batch, DbCommand cmd)
    {
        SqlHelper.BuildUpdateWithOutput(batch, cmd);
    }

    public override void ApplyUpdateOptions(BulkBatch batch, DbCommand cmd)
    {
        SqlHelper.BuildDuplicateCommand(batch, cmd);
    }

    /// <summary>
    /// Same as BuildSyncDataSet, except that output values are skipped for delete operations.
    /// </summary>
    public void BuildSyncDataSetFromRows(BulkBatch batch, DataTable dtIn, DataTable dtOn)
    {
        if (batch.Operation.Context.HasOutput)
        {
            batch.BatchTable = dtOn;
        }

        if (batch.Operation.UseAudit)
        {
            DataSet ds = new DataSet();
            ds.Tables.Add(dtIn);
            ds.Tables.Add(dtOn);
            PairAuditRows(batch.Operation, ds);
        }

        if (batch.Operation.Context.OutputColumns.Count > 0 && batch.Operation.ActionType != BulkOperationActionType.Delete)
        {
            SetInsertedValues(batch, dtOn);
        }
    }

    /// <summary>
    /// With audit or output columns, old rows are read before the update only when auditing,
    /// updated rows are read after it, and both are paired and applied. Otherwise the update just
    /// runs.
    /// </summary>
    public override void ApplyUpdateResult(BulkBatch batch, DbCommand cmd)
    {
        DataTable dtOut = null;

        if (batch.Operation.UseAudit || batch.Operation.Context.OutputColumns.Count > 0)
        {
            DataTable dataTableIn = new DataTable();

            if (batch.Operation.UseAudit)
            {
                dataTableIn = FetchInsertedRows(batch, cmd);
            }

            ExecuteCommand(cmd, batch.Operation, 0);
            dtOut = FetchDeletedRows(batch, cmd);
            BuildSyncDataSetFromRows(batch, dataTableIn, dtOut);
            return;
        }

        ExecuteCommand(cmd, batch.Operation, 0);
    }

    /// <summary>
    /// Pairs two values: Left always comes from the first table or the unmatched row, and Right
    /// stays default until PairAuditRows finds a match.
    /// </summary>
    public class RowPair<TLeft, TRight>
    {
        public TLeft Left;
        public TRight Right;

        public RowPair()
        {
        }

        public RowPair(TLeft left)
        {
            Left = left;
        }

        public RowPair(TLeft left, TRight right)
        {
            Left = left;
            Right = right;
        }
    }
}
