/*
 * Runs the Oracle steps of a bulk operation. Override hooks prepare SQL on a command through the
 * shared CommandBuilder, run it, and, when audit, output values or a concurrency column are in
 * play, read output rows back and turn them into row counts, audit entries and values written back
 * into the source items by ZZZ_INDEX. Temp tables created in OnPassThrough are tracked in
 * context.CachedColumnNames and untracked in OnSelectItem; whatever is still tracked is truncated
 * and dropped in OnItemFinished. Query-based delete and update wrap a LINQ-generated select in a
 * MERGE statement. Several helpers save cmd.CommandText, run a side statement and restore the
 * text, so the caller's prepared statement can still run on the same command.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using GarbeNia;

/// <summary>
/// Keeps no per-run state of its own beyond CommandBuilder; everything that changes during a run is
/// read from or written to the BulkOperationContext passed to each hook.
/// </summary>
internal class OracleBulkProvider3 : BulkOperationProcessor
{
    /// <summary>
    /// Produces almost all SQL text used here. Each Prepare*, Bind* or Append* call rewrites the
    /// given command; only the MERGE templates in OnDeleteFromQuery and OnUpdateFromQuery are
    /// assembled in this class.
    /// </summary>
    internal ParameterBinderBase CommandBuilder = new ParameterBinderBase();

    /// <summary>
    /// Reads the deleted-output rows with cmd's own parameters, then puts the original text back.
    /// AfterDelete relies on that restore to execute its delete statement next on the same command.
    /// </summary>
    public DataTable SelectPreservingText(BulkOperationContext context, DbCommand cmd)
    {
        string commandText = cmd.CommandText;
        CommandBuilder.PrepareSelectDeletedOutput(context, cmd);
        DataTable table = ExecuteQuery(cmd, context.BulkOperation, 0);
        cmd.CommandText = commandText;
        return table;
    }

    /// <summary>
    /// Runs the text from PrepareDropTempTable for tableName. CommandText is not restored, so cmd
    /// keeps that text afterward. OnItemFinished calls this right after RunInsertScript for each
    /// tracked table.
    /// </summary>
    public void RunUpdateScript(BulkOperationContext context, DbCommand cmd, string tableName)
    {
        CommandBuilder.PrepareDropTempTable(context, cmd, tableName);
        ExecuteCommand(cmd, context.BulkOperation, 0);
    }

    /// <summary>
    /// Runs the text from PrepareTruncateTempTable for tableName. Like RunUpdateScript, it leaves
    /// that text on cmd.
    /// </summary>
    public void RunInsertScript(BulkOperationContext context, DbCommand cmd, string tableName)
    {
        CommandBuilder.PrepareTruncateTempTable(context, cmd, tableName);
        ExecuteCommand(cmd, context.BulkOperation, 0);
    }

    /// <summary>
    /// Creates the identity table on a clone, so cmd's prepared text and parameters stay untouched.
    /// It runs through ExecuteNonQuery directly, so no command logging happens. Registering
    /// SequenceIndexTableName in CachedColumnNames means OnItemFinished later runs truncate and
    /// drop on it too, with any failure there swallowed.
    /// </summary>
    public void PrepareSequenceIndex(BulkOperationContext context, DbCommand cmd)
    {
        cmd = CloneCommand(cmd);
        CommandBuilder.PrepareCreateIdentityTable(context, cmd);
        cmd.ExecuteNonQuery();
        context.CachedColumnNames.Value.Add(context.SequenceIndexTableName);
    }

    /// <summary>
    /// Reads the identity rows on a fresh clone through ExecuteQuery, so the transient-error retry
    /// path applies here.
    /// </summary>
    public DataTable SelectAfterSequence(BulkOperationContext context, DbCommand cmd)
    {
        cmd = CloneCommand(cmd);
        CommandBuilder.PrepareSelectInsertedIdentity(context, cmd);
        return ExecuteQuery(cmd, context.BulkOperation, 0);
    }

    /// <summary>
    /// Used when UseOracleGlobalSequenceIndexTable is set. The shared identity table is kept and
    /// only emptied after the inserted rows have been read.
    /// </summary>
    public void ResetSequenceIndex(BulkOperationContext context, DbCommand cmd)
    {
        cmd = CloneCommand(cmd);
        CommandBuilder.PrepareTruncateIdentityTable(context, cmd);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Used when each operation has its own identity table: that table is dropped once the inserted
    /// rows have been read.
    /// </summary>
    public void ClearSequenceIndex(BulkOperationContext context, DbCommand cmd)
    {
        cmd = CloneCommand(cmd);
        CommandBuilder.PrepareDropIdentityTable(context, cmd);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Runs the insert-not-exists step with cmd's parameters and then restores cmd's text.
    /// AfterMerge calls it after the merge whenever no sequence-and-output path was taken.
    /// </summary>
    public void RestoreCommandText(BulkOperationContext context, DbCommand cmd)
    {
        string commandText = cmd.CommandText;
        CommandBuilder.PrepareInsertNotExists(context, cmd);
        ExecuteCommand(cmd, context.BulkOperation, 0);
        cmd.CommandText = commandText;
    }

    /// <summary>
    /// Runs the insert-all-not-exists step on the same command and parameters, then restores the
    /// text. In AfterMerge it runs after the merge and before SelectRecordsPreserving reads the
    /// output.
    /// </summary>
    public void CleanupStaging(BulkOperationContext context, DbCommand cmd)
    {
        string commandText = cmd.CommandText;
        CommandBuilder.PrepareInsertAllNotExists(context, cmd);
        ExecuteCommand(cmd, context.BulkOperation, 0);
        cmd.CommandText = commandText;
    }

    /// <summary>
    /// Returns the merge output rows that SyncTables uses as the inserted image, while keeping
    /// cmd's text unchanged.
    /// </summary>
    public DataTable SelectRecordsPreserving(BulkOperationContext context, DbCommand cmd)
    {
        string commandText = cmd.CommandText;
        CommandBuilder.PrepareSelectMergeOutput(context, cmd);
        DataTable table = ExecuteQuery(cmd, context.BulkOperation, 0);
        cmd.CommandText = commandText;
        return table;
    }

    /// <summary>
    /// Truncates the output table while keeping cmd's text. OnSelectItem then executes that
    /// restored text, which was set by AppendDropTempTable.
    /// </summary>
    public void ExecuteFinalStep(BulkOperationContext context, DbCommand cmd)
    {
        string commandText = cmd.CommandText;
        CommandBuilder.PrepareTruncateOutputTable(context, cmd);
        ExecuteCommand(cmd, context.BulkOperation, 0);
        cmd.CommandText = commandText;
    }

    /// <summary>
    /// Reads the updated-output rows after AfterUpdate has executed the update. The result becomes
    /// the inserted image for SyncTablesWithSet.
    /// </summary>
    public DataTable SelectMatching(BulkOperationContext context, DbCommand cmd)
    {
        string commandText = cmd.CommandText;
        CommandBuilder.PrepareSelectUpdatedOutput(context, cmd);
        DataTable table = ExecuteQuery(cmd, context.BulkOperation, 0);
        cmd.CommandText = commandText;
        return table;
    }

    /// <summary>
    /// Reads the old image before the main statement runs. AfterMerge and AfterUpdate call it only
    /// when UseAudit is set, and otherwise pass an empty table.
    /// </summary>
    public DataTable SelectMergeTable(BulkOperationContext context, DbCommand cmd)
    {
        string commandText = cmd.CommandText;
        CommandBuilder.PrepareSelectUpdatedDeleteOutput(context, cmd);
        DataTable table = ExecuteQuery(cmd, context.BulkOperation, 0);
        cmd.CommandText = commandText;
        return table;
    }

    /// <summary>
    /// Empty body; calling it has no effect.
    /// </summary>
    public void NoopHook(BulkOperation bulkOperation)
    {
    }

    /// <summary>
    /// Sleeps the calling thread for BatchDelayInterval between query batches. OnDeleteFromQuery calls
    /// it only when the value is above zero.
    /// </summary>
    public void ApplyDelay(BulkOperationContext context, BulkOperation bulkOperation)
    {
        Thread.Sleep(bulkOperation.BatchDelayInterval);
    }

    /// <summary>
    /// Turns one output table into counters and audit entries. ZZZ_action picks the branch. INSERT
    /// reads "&lt;DestinationName&gt;_zzzinserted" for each InsertColumns entry. UPDATE reads both
    /// "_zzzdeleted" (old) and "_zzzinserted" (new) for each OutputMappings entry. DELETE reads
    /// only "_zzzdeleted". Example: an UPDATE row with mapping "Name" reads columns Name_zzzdeleted
    /// and Name_zzzinserted.
    /// </summary>
    public void BuildAuditEntries(BulkOperation bulkOperation, DataTable table)
    {
        foreach (DataRow row in table.Rows)
        {
            AuditEntry auditEntry = null;
            // Total grows once for every row, including a row whose ZZZ_action matches none of the
            // three strings; such a row adds to no other counter.
            bulkOperation.AddRowsAffected(BulkOperation.OperationKind.Total, 1);

            // Plain string equality, so the match is case-sensitive. A DBNull action becomes an
            // empty string through ToString and matches no branch.
            if (row["ZZZ_action"].ToString() == "INSERT")
            {
                bulkOperation.AddRowsAffected(BulkOperation.OperationKind.Inserted, 1);
                auditEntry = new AuditEntry { TableName = bulkOperation.Context.DestinationTableName, Date = DateTime.Now, Action = AuditActionType.Insert, Values = new List<AuditEntryItem>() };

                foreach (ColumnMapping2 column in bulkOperation.Context.InsertColumns)
                {
                    object newValue = row[column.DestinationName + "_zzzinserted"];
                    auditEntry.Values.Add(new AuditEntryItem { ColumnName = column.DestinationName, NewValue = newValue });
                }
            }
            else if (row["ZZZ_action"].ToString() == "UPDATE")
            {
                bulkOperation.AddRowsAffected(BulkOperation.OperationKind.Updated, 1);
                auditEntry = new AuditEntry { TableName = bulkOperation.Context.DestinationTableName, Date = DateTime.Now, Action = AuditActionType.Update, Values = new List<AuditEntryItem>() };

                foreach (ColumnMapping2 column in bulkOperation.Context.OutputMappings)
                {
                    object oldValue = row[column.DestinationName + "_zzzdeleted"];
                    object newValue = row[column.DestinationName + "_zzzinserted"];
                    auditEntry.Values.Add(new AuditEntryItem { ColumnName = column.DestinationName, OldValue = oldValue, NewValue = newValue });
                }
            }
            else if (row["ZZZ_action"].ToString() == "DELETE")
            {
                bulkOperation.AddRowsAffected(BulkOperation.OperationKind.Deleted, 1);
                auditEntry = new AuditEntry { TableName = bulkOperation.Context.DestinationTableName, Date = DateTime.Now, Action = AuditActionType.Delete, Values = new List<AuditEntryItem>() };

                foreach (ColumnMapping2 column in bulkOperation.Context.OutputMappings)
                {
                    object oldValue = row[column.DestinationName + "_zzzdeleted"];
                    auditEntry.Values.Add(new AuditEntryItem { ColumnName = column.DestinationName, OldValue = oldValue });
                }
            }

            // The counters above are updated whether or not auditing is on; only storing the entry
            // depends on UseAudit.
            if (bulkOperation.UseAudit)
            {
                bulkOperation.AuditBag.Add(auditEntry);
            }
        }
    }

    /// <summary>
    /// Pairs old-image rows from Tables[0] with new-image rows from Tables[1] by ZZZ_INDEX, then
    /// counts and audits each pair. Example: Tables[0] has an UPDATE row with index 3; Tables[1]
    /// has rows with index 3 and index 7. This gives pair 3, with Left from Tables[0] and Right
    /// from Tables[1], and pair 7, with Left and Right both the index-7 row.
    /// </summary>
    public void BuildRowPairs(BulkOperation bulkOperation, DataSet dataSet)
    {
        // Tables[0] must exist. SyncTables and SyncTablesWithSet always add the deleted table
        // first, so it becomes the Left side.
        DataTable primaryTable = dataSet.Tables[0];
        DataTable secondaryTable = dataSet.Tables.Count > 1 ? dataSet.Tables[1] : null;
        List<RowPair<DataRow, DataRow>> pairs = new List<RowPair<DataRow, DataRow>>();
        Dictionary<int, List<RowPair<DataRow, DataRow>>> pairsByIndex = new Dictionary<int, List<RowPair<DataRow, DataRow>>>();

        foreach (DataRow row in primaryTable.Rows)
        {
            int index = Convert.ToInt32(row["ZZZ_INDEX"]);

            // Rows that share a ZZZ_INDEX each get their own pair, and all of them are grouped
            // under that index, so the Tables[1] row with the same index later becomes the Right
            // of every one of them.
            if (!pairsByIndex.ContainsKey(index))
            {
                RowPair<DataRow, DataRow> pair = new RowPair<DataRow, DataRow>(row);
                pairs.Add(pair);
                pairsByIndex.Add(index, new List<RowPair<DataRow, DataRow>> { pair });
            }
            else
            {
                List<RowPair<DataRow, DataRow>> indexPairs = pairsByIndex[index];
                RowPair<DataRow, DataRow> pair = new RowPair<DataRow, DataRow>(row);
                pairs.Add(pair);
                indexPairs.Add(pair);
            }
        }

        if (secondaryTable != null)
        {
            foreach (DataRow row in secondaryTable.Rows)
            {
                int index = Convert.ToInt32(row["ZZZ_INDEX"]);

                // If several Tables[1] rows share an index, each one overwrites Right on the
                // matching pairs, so the last row read wins.
                if (pairsByIndex.ContainsKey(index))
                {
                    foreach (RowPair<DataRow, DataRow> pair in pairsByIndex[index])
                    {
                        pair.Right = row;
                    }

                    continue;
                }

                // An unmatched Tables[1] row is paired with itself, so its own ZZZ_action decides
                // the branch and both sides read from the same row.
                pairs.Add(new RowPair<DataRow, DataRow>(row, row));
            }
        }

        // Pairs are processed in list order: Tables[0] rows in their original order, then the
        // unmatched Tables[1] rows.
        foreach (RowPair<DataRow, DataRow> pair in pairs)
        {
            DataRow leftRow = pair.Left;
            DataRow rightRow = pair.Right;
            AuditEntry auditEntry = null;
            bulkOperation.AddRowsAffected(BulkOperation.OperationKind.Total, 1);

            // The action comes only from Left. There is no DELETE branch, so a DELETE row counts
            // toward Total only.
            if (leftRow["ZZZ_action"].ToString() == "INSERT")
            {
                bulkOperation.AddRowsAffected(BulkOperation.OperationKind.Inserted, 1);
                auditEntry = new AuditEntry { TableName = bulkOperation.Context.DestinationTableName, Date = DateTime.Now, Action = AuditActionType.Insert, Values = new List<AuditEntryItem>() };

                foreach (ColumnMapping2 column in bulkOperation.Context.InsertColumns)
                {
                    object newValue = leftRow[column.DestinationName + "_zzzinserted"];
                    auditEntry.Values.Add(new AuditEntryItem { ColumnName = column.DestinationName, NewValue = newValue });
                }
            }
            else if (leftRow["ZZZ_action"].ToString() == "UPDATE")
            {
                bulkOperation.AddRowsAffected(BulkOperation.OperationKind.Updated, 1);
                auditEntry = new AuditEntry { TableName = bulkOperation.Context.DestinationTableName, Date = DateTime.Now, Action = AuditActionType.Update, Values = new List<AuditEntryItem>() };

                foreach (ColumnMapping2 column in bulkOperation.Context.OutputMappings)
                {
                    object oldValue = leftRow[column.DestinationName + "_zzzdeleted"];
                    // New values come from Right. An UPDATE pair therefore needs a Tables[1] row
                    // with the same ZZZ_INDEX; otherwise Right is still null at this point.
                    object newValue = rightRow[column.DestinationName + "_zzzinserted"];
                    auditEntry.Values.Add(new AuditEntryItem { ColumnName = column.DestinationName, OldValue = oldValue, NewValue = newValue });
                }
            }

            if (bulkOperation.UseAudit)
            {
                bulkOperation.AuditBag.Add(auditEntry);
            }
        }
    }

    /// <summary>
    /// OnItemFinished disposes the returned scope through its using block, so cleanup runs on this
    /// separately created connection.
    /// </summary>
    public override DisposableConnection CreateConnectionScope(BulkOperationContext context)
    {
        return new BackupConnectionInitializer(context.BulkOperation);
    }

    /// <summary>
    /// Create a copy of the specified src database command
    /// </summary>
    /// <param name="src">The source database command</param>
    /// <returns></returns>
    public DbCommand CloneCommand(DbCommand src)
    {
        // Only Connection, Transaction and CommandTimeout carry over. CommandText and Parameters
        // start empty on the clone, to be filled by the Prepare* call that follows.
        DbCommand cloneCmd = src.Connection.CreateCommand();
        cloneCmd.Transaction = src.Transaction;
        cloneCmd.CommandTimeout = src.CommandTimeout;
        return cloneCmd;
    }

    /// <summary>
    /// OnItemDefault calls this overload. It passes the scope connection and the active
    /// transaction.
    /// </summary>
    public virtual void ApplyBulkCopy(BulkOperationContext context)
    {
        ApplyBulkCopy(context, context.ConnectionScope.Connection, context.ActiveTransaction);
    }

    public virtual void ApplyBulkCopy(BulkOperationContext context, DbConnection destinationConnection, DbTransaction transaction)
    {
        BulkOperation bulkOp = context.BulkOperation;

        // If no connection has been provided then use the current one
        if (destinationConnection == null)
        {
            destinationConnection = context.ConnectionScope.Connection;
        }

        // Writes straight into the destination table using StagingColumns and reads rows from
        // context.Iterator. ExecuteBulkDelete, by contrast, writes into the staging table
        // context.TableName.
        BulkCopyBinder.WriteOracleBulkCopy(
            destinationConnection,
            bulkOp.Context.DestinationTableName,
            bulkOp.Context.StagingColumns.ToArray(),
            context.Iterator,
            context);
    }

    /// <summary>
    /// Fills a new DataTable through an Oracle data adapter. When IsStopwatchRequired is true, it
    /// logs before the query and again after it with the row count, for example "12 rows". A
    /// transient DbException with RetryCount above zero is handed to the retry helper. Any other
    /// DbException is logged when the stopwatch is required and then rethrown with `throw;`, which
    /// keeps the original stack trace.
    /// </summary>
    public virtual DataTable ExecuteQuery(DbCommand cmd, BulkOperation bulkOp, int reEnterTimes = 0)
    {
        try
        {
            DataTable dataTable = new DataTable();

            if (bulkOp.IsStopwatchRequired())
            {
                bulkOp.LogExecutingCommand(cmd);
            }

            using (DbDataAdapter adapter = DataAdapterFactory.CreateOracleAdapter())
            {
                adapter.SelectCommand = cmd;
                adapter.Fill(dataTable);
            }

            if (bulkOp.IsStopwatchRequired())
            {
                bulkOp.LogExecutedCommand(cmd, dataTable.Rows.Count.ToString() + " rows");
            }

            return dataTable;
        }
        catch (DbException ex)
        {
            if (DbExceptionExtensions.IsTransientError(ex) && bulkOp.RetryCount > 0)
            {
                // The lambda re-enters ExecuteQuery with the attempt number the helper passes
                // back. Each retry therefore goes through the same logging and error handling.
                return SqlServerMetadataProvider.HandleTransientRetry<DataTable>(bulkOp, reEnterTimes, ex, retry => ExecuteQuery(cmd, bulkOp, retry));
            }

            if (bulkOp.IsStopwatchRequired())
            {
                bulkOp.LogFailedCommand(ex);
            }

            throw;
        }
    }

    /// <summary>
    /// Unlike ExecuteQuery, there is no catch and no retry; any exception from ExecuteNonQuery
    /// reaches the caller unlogged. The returned count drives the batch loop in OnDeleteFromQuery.
    /// </summary>
    public virtual int ExecuteCommand(DbCommand cmd, BulkOperation bulkOp, int reEnterTimes = 0)
    {
        if (bulkOp.IsStopwatchRequired())
        {
            bulkOp.LogExecutingCommand(cmd);
        }

        int numrows = cmd.ExecuteNonQuery();

        if (bulkOp.IsStopwatchRequired())
        {
            bulkOp.LogExecutedCommand(cmd, numrows.ToString());
        }

        return numrows;
    }

    /// <summary>
    /// OnRowItem calls this overload. It passes the scope connection, the active transaction and a
    /// retry count of zero.
    /// </summary>
    public virtual void ExecuteBulkDelete(BulkOperationContext context)
    {
        ExecuteBulkDelete(context, context.ConnectionScope.Connection, context.ActiveTransaction, 0);
    }

    /// <summary>
    /// Bulk-copies the rows into context.TableName (the staging table), not into the destination
    /// table. A delete action copies only the DeleteKeyMappings; every other action copies the
    /// StagingColumns. This method always returns true.
    /// </summary>
    public virtual bool ExecuteBulkDelete(BulkOperationContext context, DbConnection destinationConnection, DbTransaction transaction, int reEnterTimes = 0)
    {
        BulkOperation bulkOp = context.BulkOperation;

        List<ColumnMapping2> columnInfos = bulkOp.Action == BulkOperationActionType.Delete ? bulkOp.Context.DeleteKeyMappings : bulkOp.Context.StagingColumns;

        // If no connection has been provided then use the current one
        if (destinationConnection == null)
        {
            destinationConnection = context.ConnectionScope.Connection;
        }

        // Rows come from context.Iterator, the same source that SetIndexedValues later writes into
        // by ZZZ_INDEX.
        BulkCopyBinder.WriteOracleBulkCopy(destinationConnection, context.TableName, columnInfos.ToArray(), context.Iterator, context);

        return true;
    }

    /// <summary>
    /// Writes output values back into the source items. ZZZ_INDEX picks the item in
    /// context.Iterator, and each OutputMappings column is read from
    /// "&lt;DestinationName&gt;_zzzinserted" and set through its Accessor. Example: a row with
    /// ZZZ_INDEX 4 and mapping "ID" sets item 4's ID accessor to the row's ID_zzzinserted value. An
    /// empty table changes nothing.
    /// </summary>
    internal void SetIndexedValues(BulkOperationContext context, DataTable table)
    {
        BulkOperation bulkOperation = context.BulkOperation;

        foreach (DataRow row in table.Rows)
        {
            int index = Convert.ToInt32(row["ZZZ_INDEX"]);

            foreach (ColumnMapping2 column in bulkOperation.Context.OutputMappings)
            {
                object value = row[column.DestinationName + "_zzzinserted"];
                context.Iterator.SetValue(index, column.Accessor, value);
            }
        }
    }

    /// <summary>
    /// Default item handling bulk-copies straight into the destination table; no staging table is
    /// used.
    /// </summary>
    public override void OnItemDefault(BulkOperationContext context)
    {
        ApplyBulkCopy(context);
    }

    /// <summary>
    /// Sets the delete text on cmd. OnDelete binds values through BindInsertParameters, and
    /// AfterDelete executes the command; keep these pairings as they stand when changing
    /// CommandBuilder.
    /// </summary>
    public override void BeforeDelete(BulkOperationContext context, DbCommand cmd)
    {
        CommandBuilder.PrepareDeleteCommand(context, cmd);
    }

    public override void OnDelete(BulkOperationContext context, DbCommand cmd)
    {
        CommandBuilder.BindInsertParameters(context, cmd);
    }

    /// <summary>
    /// With HasConcurrencyColumn the staging rows are kept before the audit and identity steps run,
    /// so they hold the output table no matter which of those steps apply.
    /// </summary>
    public override void AfterDeleteData(BulkOperationContext context, DataTable table)
    {
        if (context.BulkOperation.Context.HasConcurrencyColumn)
        {
            context.StagingTable = table;
        }

        if (context.BulkOperation.UseAudit)
        {
            BuildAuditEntries(context.BulkOperation, table);
        }

        if (context.BulkOperation.Context.OutputMappings.Count > 0 && context.BulkOperation.Action != BulkOperationActionType.Delete)
        {
            SetIndexedValues(context, table);
        }
    }

    /// <summary>
    /// When audit or a concurrency column needs the rows, the output select runs before the delete
    /// executes, so it reads the rows as they stand before cmd's statement runs.
    /// </summary>
    public override void AfterDelete(BulkOperationContext context, DbCommand cmd)
    {
        if (context.BulkOperation.UseAudit || context.BulkOperation.Context.HasConcurrencyColumn)
        {
            DataTable deletedTable = SelectPreservingText(context, cmd);
            // Runs the text cmd held before SelectPreservingText, which that method restored.
            ExecuteCommand(cmd, context.BulkOperation, 0);
            AfterDeleteData(context, deletedTable);
            return;
        }

        ExecuteCommand(cmd, context.BulkOperation, 0);
    }

    /// <summary>
    /// Deletes in batches with a MERGE whose source is the user's query, projected to the
    /// primary-key columns and limited to BatchSize rows. Example: with keys Id and TenantId, the
    /// projection is "new (Id,TenantId)" and the join is "StagingTable.Id = DestinationTable.Id AND
    /// StagingTable.TenantId = DestinationTable.TenantId".
    /// </summary>
    public override void OnDeleteFromQuery(BulkOperationContext context)
    {
        BulkOperation bulkOperation = context.BulkOperation;

        string template = "MERGE INTO @(Model.DestinationTableName) AS DestinationTable\r\nUSING\r\n(\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin)\r\nWHEN MATCHED @(Model.RowNumberCondition)THEN\r\n    DELETE\r\n;";

        // Fails before any SQL is built or run.
        if (context.BulkOperation.IsResolvedQueryInvalid)
        {
            throw new Exception("Invalid resolved for ResolveDeleteFromQuery");
        }

        ExecutionResult dynamicQuery = CommandBuilder.BuildMappingContext(context);

        IQueryable query = bulkOperation.GetQueryable(dynamicQuery);

        // SourceName is used on both sides of the join, so the source property names must also be
        // valid destination column names in the SQL.
        List<string> primaryKeyColumnNames = bulkOperation.Context.PrimaryKeyMappings.Select(c => c.SourceName.ToString()).ToList();

        string selectColumns = string.Join(",", primaryKeyColumnNames);
        query = DynamicQueryableExtensions.Select(query, "new (" + selectColumns + ")", new object[0]);
        // Each run of the MERGE touches at most BatchSize rows. The loop below reruns the same
        // command, so it ends only once a run reports no affected rows.
        query = DynamicQueryableExtensions.Take(query, context.BatchSize);

        string joinStaging = string.Join(" AND ", primaryKeyColumnNames.Select(c => "StagingTable." + c + " = " + "DestinationTable." + c));

        // The generated command keeps the query's own parameters; only its text is wrapped into
        // the template.
        DbCommand cmd = dynamicQuery.GetCommand(query);

        // An empty RowNumberCondition leaves "WHEN MATCHED THEN".
        cmd.CommandText = template
            .Replace("@(Model.DestinationTableName)", bulkOperation.Context.DestinationTableName)
            .Replace("@(Model.StagingTable)", cmd.CommandText)
            .Replace("@(Model.PrimaryKeyStagingJoin)", joinStaging)
            .Replace("@(Model.RowNumberCondition)", "");

        using (cmd)
        {
            cmd.Transaction = context.ActiveTransaction;
            cmd.CommandTimeout = context.BulkOperation.Context.BatchTimeout;

            bool hasDeletedRows = true;
            bool isFirstBatch = true;

            while (hasDeletedRows)
            {
                // There is no delay before the first batch. Later batches wait BatchDelayInterval
                // milliseconds when it is positive.
                if (!isFirstBatch && context.BulkOperation.BatchDelayInterval > 0)
                {
                    ApplyDelay(context, context.BulkOperation);
                }

                // A count of zero or less stops the loop; any positive count triggers another
                // batch.
                hasDeletedRows = ExecuteCommand(cmd, bulkOperation, 0) > 0;
                isFirstBatch = false;
            }
        }
    }

    /// <summary>
    /// Cleans up every table still registered in CachedColumnNames: temp tables whose OnSelectItem
    /// did not run, and identity tables added by PrepareSequenceIndex. Each table is truncated and
    /// then dropped. The list itself is not cleared here.
    /// </summary>
    public override void OnItemFinished(BulkOperationContext context)
    {
        using (DisposableConnection connectionScope = CreateConnectionScope(context))
        {
            using (DbCommand cmd = connectionScope.Connection.CreateCommand())
            {
                cmd.CommandTimeout = context.BulkOperation.Context.BatchTimeout;
                cmd.Transaction = context.ActiveTransaction;

                foreach (string tableName in context.CachedColumnNames.Value)
                {
                    // Failures are swallowed per table, so one table that fails to truncate or
                    // drop does not stop cleanup of the rest. If the truncate fails, the drop for
                    // that table is skipped.
                    try
                    {
                        RunInsertScript(context, cmd, tableName);
                        RunUpdateScript(context, cmd, tableName);
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }
    }

    /// <summary>
    /// Sets the insert text. OnInsert binds values through BindUpdateParameters, and AfterInsert
    /// executes the command.
    /// </summary>
    public override void BeforeInsert(BulkOperationContext context, DbCommand cmd)
    {
        CommandBuilder.PrepareInsertCommand(context, cmd);
    }

    public override void OnInsert(BulkOperationContext context, DbCommand cmd)
    {
        CommandBuilder.BindUpdateParameters(context, cmd);
    }

    /// <summary>
    /// Unlike AfterDeleteData, this never sets StagingTable. It only fills audit entries and writes
    /// output values back.
    /// </summary>
    public override void AfterInsertData(BulkOperationContext context, DataTable table)
    {
        if (context.BulkOperation.UseAudit)
        {
            BuildAuditEntries(context.BulkOperation, table);
        }

        if (context.BulkOperation.Context.OutputMappings.Count > 0 && context.BulkOperation.Action != BulkOperationActionType.Delete)
        {
            SetIndexedValues(context, table);
        }
    }

    /// <summary>
    /// Takes one of three paths. With a sequence and a need for output: create the identity table
    /// unless a global one is used, execute the insert, read the identities, then truncate or drop
    /// the table, then process the rows. Without a sequence but with output: execute, then process
    /// an empty table. Otherwise: just execute.
    /// </summary>
    public override void AfterInsert(BulkOperationContext context, DbCommand cmd)
    {
        bool requiresOutput = context.BulkOperation.UseAudit || context.BulkOperation.Context.OutputMappings.Count > 0;

        if (!string.IsNullOrEmpty(context.BulkOperation.Context.Table.SequenceName) && requiresOutput)
        {
            if (!context.BulkOperation.UseOracleGlobalSequenceIndexTable)
            {
                PrepareSequenceIndex(context, cmd);
            }

            // The identity table is in place before this insert executes, and SelectAfterSequence
            // reads it right after; reorder these only together with the SQL CommandBuilder
            // produces.
            ExecuteCommand(cmd, context.BulkOperation, 0);
            DataTable insertedTable = SelectAfterSequence(context, cmd);

            if (context.BulkOperation.UseOracleGlobalSequenceIndexTable)
            {
                ResetSequenceIndex(context, cmd);
            }
            else
            {
                ClearSequenceIndex(context, cmd);
            }

            // Runs after the identity table has been emptied or dropped; the rows survive only in
            // insertedTable.
            AfterInsertData(context, insertedTable);
            return;
        }

        if (requiresOutput)
        {
            ExecuteCommand(cmd, context.BulkOperation, 0);
            // With zero rows, BuildAuditEntries and SetIndexedValues loop over nothing, so this
            // path records no counts, entries or write-backs.
            DataTable emptyTable = new DataTable();
            AfterInsertData(context, emptyTable);
            return;
        }

        ExecuteCommand(cmd, context.BulkOperation, 0);
    }

    /// <summary>
    /// Sets the merge text through PrepareUpdateCommand. OnMerge binds values through
    /// BindDeleteParameters, and AfterMerge executes the command.
    /// </summary>
    public override void BeforeMerge(BulkOperationContext context, DbCommand cmd)
    {
        CommandBuilder.PrepareUpdateCommand(context, cmd);
    }

    public override void OnMerge(BulkOperationContext context, DbCommand cmd)
    {
        CommandBuilder.BindDeleteParameters(context, cmd);
    }

    /// <summary>
    /// Handles merge output. With a concurrency column, the inserted image becomes StagingTable.
    /// With auditing, the old and new images are paired by ZZZ_INDEX. With output mappings, values
    /// are written back from the inserted image. Unlike SyncTablesWithSet, the write-back does not
    /// check for the Delete action.
    /// </summary>
    public void SyncTables(BulkOperationContext context, DataTable deletedTable, DataTable insertedTable)
    {
        if (context.BulkOperation.Context.HasConcurrencyColumn)
        {
            context.StagingTable = insertedTable;
        }

        if (context.BulkOperation.UseAudit)
        {
            DataSet dataSet = new DataSet();
            // The order of adding matters: deletedTable becomes Tables[0], the Left side in
            // BuildRowPairs, and insertedTable becomes Tables[1], the Right side.
            dataSet.Tables.Add(deletedTable);
            dataSet.Tables.Add(insertedTable);
            BuildRowPairs(context.BulkOperation, dataSet);
        }

        if (context.BulkOperation.Context.OutputMappings.Count > 0)
        {
            SetIndexedValues(context, insertedTable);
        }
    }

    /// <summary>
    /// With a sequence and a need for output, the steps are: optional identity-table creation, the
    /// old image read only when auditing, the merge, the insert-all-not-exists step, the output
    /// read, then truncating or dropping the identity table, and finally SyncTables.
    /// </summary>
    public override void AfterMerge(BulkOperationContext context, DbCommand cmd)
    {
        bool requiresOutput = context.BulkOperation.UseAudit || context.BulkOperation.Context.OutputMappings.Count > 0;

        if (!string.IsNullOrEmpty(context.BulkOperation.Context.Table.SequenceName) && requiresOutput)
        {
            if (!context.BulkOperation.UseOracleGlobalSequenceIndexTable)
            {
                PrepareSequenceIndex(context, cmd);
            }

            // Stays empty unless auditing, and then it is only used for BuildRowPairs, which also
            // requires auditing.
            DataTable deletedTable = new DataTable();

            if (context.BulkOperation.UseAudit)
            {
                deletedTable = SelectMergeTable(context, cmd);
            }

            ExecuteCommand(cmd, context.BulkOperation, 0);
            // Both CleanupStaging and SelectRecordsPreserving restore cmd's text, so the command
            // still holds the merge statement afterward.
            CleanupStaging(context, cmd);
            DataTable insertedTable = SelectRecordsPreserving(context, cmd);

            if (context.BulkOperation.UseOracleGlobalSequenceIndexTable)
            {
                ResetSequenceIndex(context, cmd);
            }
            else
            {
                ClearSequenceIndex(context, cmd);
            }

            SyncTables(context, deletedTable, insertedTable);
            return;
        }

        // Without a sequence, with or without output, RestoreCommandText runs the
        // insert-not-exists step after the merge.
        ExecuteCommand(cmd, context.BulkOperation, 0);
        RestoreCommandText(context, cmd);
    }

    /// <summary>
    /// The batch-level and pre-execute hooks here have empty bodies in this processor.
    /// </summary>
    public override void OnBatchesCompleted(BulkOperationContext context)
    {
    }

    public override void OnBatchCompleted(BulkOperationContext context)
    {
    }

    public override void OnBeforeExecute(BulkOperationContext context)
    {
    }

    public override void OnBeforeBuildCommand(BulkOperationContext context)
    {
    }

    public override void OnItemStarting(BulkOperationContext context)
    {
        // Any call fails with a plain Exception carrying this message.
        throw new Exception("BulkSynchronize is not yet supported for Oracle.");
    }

    /// <summary>
    /// Sets transaction and timeout, then lets PrepareCreateTempTable set the text. The same cmd
    /// instance is returned.
    /// </summary>
    public override DbCommand PrepareInsertCommand(BulkOperationContext context, DbCommand cmd)
    {
        cmd.Transaction = context.ActiveTransaction;
        cmd.CommandTimeout = context.BulkOperation.Context.BatchTimeout;
        CommandBuilder.PrepareCreateTempTable(context, cmd);
        return cmd;
    }

    public override DbCommand PrepareInsertCommand(BulkOperationContext context)
    {
        // The new command belongs to the caller; OnPassThrough disposes it through its using
        // block.
        DbCommand cmd = context.ConnectionScope.Connection.CreateCommand();
        cmd.Transaction = context.ActiveTransaction;
        cmd.CommandTimeout = context.BulkOperation.Context.BatchTimeout;
        return PrepareInsertCommand(context, cmd);
    }

    public override void OnPassThrough(BulkOperationContext context)
    {
        using (DbCommand cmd = PrepareInsertCommand(context))
        {
            ExecuteCommand(cmd, context.BulkOperation, 0);
            // The table is registered only after the create statement succeeded, so OnItemFinished
            // truncates and drops only tables that were actually created.
            context.CachedColumnNames.Value.Add(context.TableName);
        }
    }

    public override DbCommand PrepareUpdateCommand(BulkOperationContext context, DbCommand cmd)
    {
        cmd.Transaction = context.ActiveTransaction;
        cmd.CommandTimeout = context.BulkOperation.Context.BatchTimeout;
        // The text added by AppendDropTempTable is what OnSelectItem finally executes.
        CommandBuilder.AppendDropTempTable(context, cmd);
        return cmd;
    }

    public override DbCommand PrepareUpdateCommand(BulkOperationContext context)
    {
        DbCommand cmd = context.ConnectionScope.Connection.CreateCommand();
        cmd.Transaction = context.ActiveTransaction;
        cmd.CommandTimeout = context.BulkOperation.Context.BatchTimeout;
        return PrepareUpdateCommand(context, cmd);
    }

    /// <summary>
    /// Truncates the output table, executes the text set in PrepareUpdateCommand, and then
    /// unregisters context.TableName. If an execution throws, the name stays registered and
    /// OnItemFinished tries to clean it up.
    /// </summary>
    public override void OnSelectItem(BulkOperationContext context)
    {
        using (DbCommand cmd = PrepareUpdateCommand(context))
        {
            ExecuteFinalStep(context, cmd);
            ExecuteCommand(cmd, context.BulkOperation, 0);
            context.CachedColumnNames.Value.Remove(context.TableName);
        }
    }

    public override void OnRowItem(BulkOperationContext context)
    {
        // Bulk-copies into the staging table context.TableName rather than into the destination.
        ExecuteBulkDelete(context);
    }

    /// <summary>
    /// Sets the update-output text. OnUpdate binds values through BindMergeParameters, and
    /// AfterUpdate executes the command.
    /// </summary>
    public override void BeforeUpdate(BulkOperationContext context, DbCommand cmd)
    {
        CommandBuilder.PrepareUpdateOutputCommand(context, cmd);
    }

    public override void OnUpdate(BulkOperationContext context, DbCommand cmd)
    {
        CommandBuilder.BindMergeParameters(context, cmd);
    }

    /// <summary>
    /// Same steps as SyncTables, except that writing back output values is skipped when the action
    /// is Delete.
    /// </summary>
    public void SyncTablesWithSet(BulkOperationContext context, DataTable deletedTable, DataTable insertedTable)
    {
        if (context.BulkOperation.Context.HasConcurrencyColumn)
        {
            context.StagingTable = insertedTable;
        }

        if (context.BulkOperation.UseAudit)
        {
            DataSet dataSet = new DataSet();
            dataSet.Tables.Add(deletedTable);
            dataSet.Tables.Add(insertedTable);
            BuildRowPairs(context.BulkOperation, dataSet);
        }

        if (context.BulkOperation.Context.OutputMappings.Count > 0 && context.BulkOperation.Action != BulkOperationActionType.Delete)
        {
            SetIndexedValues(context, insertedTable);
        }
    }

    /// <summary>
    /// Unlike AfterInsert and AfterMerge, there is no sequence handling. The old image is read
    /// before the update only when auditing, and the updated rows are read after it.
    /// </summary>
    public override void AfterUpdate(BulkOperationContext context, DbCommand cmd)
    {
        if (context.BulkOperation.UseAudit || context.BulkOperation.Context.OutputMappings.Count > 0)
        {
            DataTable deletedTable = new DataTable();

            if (context.BulkOperation.UseAudit)
            {
                deletedTable = SelectMergeTable(context, cmd);
            }

            ExecuteCommand(cmd, context.BulkOperation, 0);
            DataTable updatedTable = SelectMatching(context, cmd);
            SyncTablesWithSet(context, deletedTable, updatedTable);
            return;
        }

        ExecuteCommand(cmd, context.BulkOperation, 0);
    }

    /// <summary>
    /// Builds a single MERGE ... UPDATE SET over the user's query, projected to the key columns.
    /// There is no Take and no loop, so one execution covers every matching row. Each update value
    /// becomes either a bound parameter or an SQL fragment produced from an expression.
    /// </summary>
    public override void OnUpdateFromQuery(BulkOperationContext context)
    {
        BulkOperation bulkOperation = context.BulkOperation;

        string template = "MERGE INTO @(Model.DestinationTableName) AS DestinationTable\r\nUSING\r\n(\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin)\r\nWHEN MATCHED @(Model.RowNumberCondition)THEN\r\n    UPDATE\r\n    SET     @(Model.UpdateSetStagingNames)\r\n;";

        if (context.BulkOperation.IsResolvedQueryInvalid)
        {
            throw new Exception("Invalid resolved for ResolveUpdateFromQuery");
        }

        ExecutionResult dynamicQuery = CommandBuilder.BuildMappingContext(context);

        IQueryable query = bulkOperation.GetQueryable(dynamicQuery);

        // Used only as a factory for DbParameter objects; it is never executed.
        DbCommand parameterCommand = context.ConnectionScope.Connection.CreateCommand();
        parameterCommand.CommandTimeout = context.BulkOperation.Context.BatchTimeout;
        parameterCommand.Transaction = context.BulkOperation.Transaction;

        Dictionary<string, object> updateValues = GetUpdateColumns(bulkOperation);
        List<ColumnMapping2> destinationColumns = bulkOperation.Context.StagingColumns;

        List<string> primaryKeyColumnNames = bulkOperation.Context.PrimaryKeyMappings.Select(c => c.SourceName.ToString()).ToList();

        string selectColumns = string.Join(",", primaryKeyColumnNames);
        query = DynamicQueryableExtensions.Select(query, "new (" + selectColumns + ")", new object[0]);

        string joinStaging = string.Join(" AND ", primaryKeyColumnNames.Select(c => "StagingTable." + c + " = " + "DestinationTable." + c));

        Dictionary<string, object> setValues = new Dictionary<string, object>();
        List<DbParameter> parameters = new List<DbParameter>();
        // Shared by constants and expression parameters, so names stay unique across the whole
        // SET. Example: two constants and then an expression with one parameter give @zzzupdate_1,
        // @zzzupdate_2 and @zzzupdate_3.
        int parameterIndex = 0;

        foreach (KeyValuePair<string, object> updateValue in updateValues)
        {
            // Each update key must match the SourceName of a staging column; otherwise the whole
            // update fails before any SQL runs.
            ColumnMapping2 destinationColumn = destinationColumns.Find(c => c.SourceName.ToString() == updateValue.Key);

            if (destinationColumn == null)
            {
                throw new Exception("The destination column could not be found:" + updateValue.Key);
            }

            if (updateValue.Value is Expression)
            {
                Expression valueExpression = (Expression)updateValue.Value;
                ParameterExpression elementParameter = null;

                // The rewrite is used only to find the lambda parameter of ElementType, and it
                // returns every node unchanged. If several such parameters are visited, the last
                // one is kept.
                ExpressionRewriteExtensions.Rewrite<ParameterExpression>(valueExpression, p =>
                {
                    if (p.Type == bulkOperation.ElementType)
                    {
                        elementParameter = p;
                    }

                    return p;
                });

                // The element type and the value's result type are passed to GetSelectCommand
                // along with the rebuilt lambda.
                Type[] types = new Type[] { bulkOperation.ElementType, valueExpression.Type };
                LambdaExpression selector = Expression.Lambda(valueExpression, new ParameterExpression[] { elementParameter });
                DbCommand selectCommand = bulkOperation.GetSelectCommand(dynamicQuery, types, selector);
                string selectText = selectCommand.CommandText;

                string valueSql;
                // The marker includes Environment.NewLine, so it matches only when the generated
                // SQL puts that line break between "AS [value]" and FROM. Otherwise the cut falls
                // back to the first FROM.
                if (selectText.IndexOf("AS [value]" + Environment.NewLine + "FROM", StringComparison.OrdinalIgnoreCase) != -1)
                {
                    // Drops the first six characters of the select text and keeps everything up to
                    // the marker as the value expression.
                    valueSql = selectText.Substring(6, selectText.IndexOf("AS [value]" + Environment.NewLine + "FROM", StringComparison.OrdinalIgnoreCase) - 6);
                }
                else
                {
                    valueSql = selectText.Substring(6, selectText.IndexOf("FROM", StringComparison.OrdinalIgnoreCase) - 6);
                }

                // Parameters whose name, followed by a space, does not appear in the kept fragment
                // are not carried over.
                foreach (DbParameter parameter in selectCommand.Parameters)
                {
                    // A match needs the trailing space, so a name like @p1 does not also match
                    // @p10. The space is kept in the replacement.
                    if (valueSql.Contains(parameter.ParameterName + " "))
                    {
                        parameterIndex++;
                        string parameterName = "@zzzupdate_" + parameterIndex.ToString();
                        valueSql = valueSql.Replace(parameter.ParameterName + " ", parameterName + " ");
                        parameter.ParameterName = parameterName;
                        parameters.Add(parameter);
                    }
                }

                // Detaches the renamed parameters from selectCommand before
                // cmd.Parameters.AddRange adds the same objects to cmd.
                selectCommand.Parameters.Clear();
                // Points the expression at the MERGE target alias instead of the query's table
                // alias.
                valueSql = valueSql.Replace("[t0]", "DestinationTable");
                // Two update keys that map to the same DestinationName make this Add throw
                // ArgumentException.
                setValues.Add(destinationColumn.DestinationName, valueSql);
            }
            else
            {
                parameterIndex++;
                DbParameter parameter = parameterCommand.CreateParameter();
                parameter.ParameterName = "@zzzupdate_" + parameterIndex.ToString();
                parameter.Value = updateValue.Value ?? DBNull.Value;
                parameters.Add(parameter);
                setValues.Add(destinationColumn.DestinationName, parameter.ParameterName);
            }
        }

        // Produces text such as "Price = @zzzupdate_1, Name = @zzzupdate_2", which fills the SET
        // clause.
        string updateSet = string.Join(", ", setValues.Select(x => string.Format("{0} = {1}", x.Key, x.Value)));

        DbCommand cmd = dynamicQuery.GetCommand(query);
        // The renamed update parameters join the query's own parameters on the command that gets
        // executed.
        cmd.Parameters.AddRange(parameters.ToArray());

        cmd.CommandText = template
            .Replace("@(Model.DestinationTableName)", bulkOperation.Context.DestinationTableName)
            .Replace("@(Model.StagingTable)", cmd.CommandText)
            .Replace("@(Model.PrimaryKeyStagingJoin)", joinStaging)
            .Replace("@(Model.RowNumberCondition)", "")
            .Replace("@(Model.UpdateSetStagingNames)", updateSet);

        using (cmd)
        {
            cmd.Transaction = context.ActiveTransaction;
            cmd.CommandTimeout = context.BulkOperation.Context.BatchTimeout;
            // Runs once; the affected-row count is not checked.
            ExecuteCommand(cmd, context.BulkOperation, 0);
        }
    }

    /// <summary>
    /// Mutable pair with public fields, because BuildRowPairs fills Right only after the pair has
    /// been created and listed.
    /// </summary>
    public class RowPair<TLeft, TRight>
    {
        public TLeft Left;
        public TRight Right;

        /// <summary>
        /// Leaves both sides at their defaults, which is null for reference types.
        /// </summary>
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
