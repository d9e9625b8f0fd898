/*
 * Runs bulk operations against SQL Server. Rows are streamed with SqlBulkCopy either straight into
 * the destination table or into a staging table, and the shared sqlBuilder then writes SQL that
 * inserts, updates, merges, deletes or synchronizes from that staging table. Each
 * Apply*OutputMapping method runs its command either as a non-query or as a result set; result
 * sets feed BuildAuditEntries for row counts and audits, and SyncInsertedValues for copying output
 * values back to source items. Most commands run through ExecuteDataTable or
 * ExecuteNonQueryWithRetry, which log through the operation's callbacks and retry timeouts.
 * Staging tables are recorded in TemporaryTableDictionary when created and dropped by
 * FinalizeAction, while the *FromQuery methods turn a LINQ query into a MERGE against the
 * destination.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Linq;
using System.Linq.Expressions;
using System.Text.RegularExpressions;
using System.Threading;
using GarbeNia;
using GarbeNia.Internal;

internal class SqlServerBulkProvider : BulkExecutor
{
    private readonly BulkSqlBuilder sqlBuilder = new BulkSqlBuilder();

    /// <summary>
    /// Turns IDENTITY_INSERT off for the destination table on a connection scope of its own, opened
    /// through CreateConnectionScope and disposed at the end. The command still joins
    /// context.BulkTransaction, and any failure is logged rather than rethrown, so this cleanup
    /// never masks the error that led here.
    /// </summary>
    public override void OnRecordError(BulkContext context)
    {
        using (var conn = CreateConnectionScope(context))
        {
            using (var cmd = conn.Connection.CreateCommand())
            {
                cmd.CommandTimeout = context.BulkOperation.Context.BulkCopyTimeout;
                cmd.Transaction = context.BulkTransaction;

                if (context.BulkOperation.HasActionCallbacks())
                    context.BulkOperation.LogExecutingCommand(cmd);

                try
                {
                    // The table name is spliced into the text by plain string replacement, because
                    // SET IDENTITY_INSERT takes an object name and cannot take a parameter.
                    cmd.CommandText = "SET IDENTITY_INSERT @(Model.DestinationTableName) OFF;".Replace("@(Model.DestinationTableName)", context.BulkOperation.Context.DestinationTableName);
                    int result = cmd.ExecuteNonQuery();

                    if (context.BulkOperation.HasActionCallbacks())
                        context.BulkOperation.LogExecutedCommand(cmd, result.ToString());
                }
                catch (Exception ex)
                {
                    if (context.BulkOperation.HasActionCallbacks())
                        context.BulkOperation.LogError(ex);
                }
            }
        }
    }

    /// <summary>
    /// Finishes a command for the duplicate-key check: the builder appends the SQL that returns the
    /// count and countGroupBy columns read by OnTableLoaded. The transaction and timeout are set
    /// here as well, so a command passed in from outside is also complete.
    /// </summary>
    public override DbCommand CreateInsertCommand(BulkContext context, DbCommand cmd)
    {
        cmd.Transaction = context.BulkTransaction;
        sqlBuilder.AppendCountGroupBySql(context, cmd);
        cmd.CommandTimeout = context.BulkOperation.Context.BulkCopyTimeout;

        return cmd;
    }

    /// <summary>
    /// Creates the command on the staging connection and hands it to the overload above, which sets
    /// the same transaction and timeout again and appends the SQL.
    /// </summary>
    public override DbCommand CreateInsertCommand(BulkContext context)
    {
        var cmd = context.StagingContext.Connection.CreateCommand();

        cmd.CommandTimeout = context.BulkOperation.Context.BulkCopyTimeout;
        cmd.Transaction = context.BulkTransaction;

        return CreateInsertCommand(context, cmd);
    }

    /// <summary>
    /// Expects at least one row, because Rows[0] throws on an empty table. When the grouped count
    /// differs from the plain count, at least one key occurs more than once. For example, count 10
    /// and countGroupBy 9 means two rows share a key, so the operation stops with the duplicate-key
    /// error.
    /// </summary>
    public override void OnTableLoaded(DataTable table)
    {
        var row = table.Rows[0];

        if (Convert.ToInt32(row["countGroupBy"]) != Convert.ToInt32(row["count"]))
            throw new Exception("Oops! The options `ValidateNoDuplicateKey` is enabled, and some duplicate rows with the same key were found.");
    }

    /// <summary>
    /// Builds the duplicate-check command, reads its result set with retry enabled, and validates
    /// it. The command is disposed when the check ends, whether it passes or throws.
    /// </summary>
    public override void ProcessCustomAction(BulkContext context)
    {
        using (var cmd = CreateInsertCommand(context))
        {
            var dt = ExecuteDataTable(cmd, context.BulkOperation, 0);
            OnTableLoaded(dt);
        }
    }

    public void InitializeOperation(BulkOperation bulkOperation)
    {
    }

    /// <summary>
    /// Blocks the calling thread for BatchDelayValue milliseconds. The context argument is not
    /// read.
    /// </summary>
    public void ApplyNotifyDelay(BulkContext context, BulkOperation bulkOperation)
    {
        Thread.Sleep(bulkOperation.BatchDelayValue);
    }

    /// <summary>
    /// Reads one row per affected record, where $action holds INSERT, UPDATE, DELETE or SOFTDELETE.
    /// Every row adds 1 to Total, and rows with a known action also add 1 to their own counter. Old
    /// values come from columns suffixed _zzzdeleted and new values from columns suffixed
    /// _zzzinserted. A row whose action matches none of the four branches is counted only in Total
    /// and leaves auditEntry null.
    /// </summary>
    public void BuildAuditEntries(BulkOperation bulkOperation, DataTable table)
    {
        foreach (DataRow row in table.Rows)
        {
            AuditEntry auditEntry = null;

            bulkOperation.AddRowsAffected(BulkOperation.RowCountKind.Total, 1);

            if (row["$action"].ToString() == "INSERT")
            {
                bulkOperation.AddRowsAffected(BulkOperation.RowCountKind.Inserted, 1);
                auditEntry = new AuditEntry { TableName = bulkOperation.Context.DestinationTableName, Date = DateTime.Now, Action = AuditActionType.Insert, Values = new List<AuditEntryItem>() };

                // Inserts read AuditInsertColumns and record only new values, since an inserted
                // row has no previous state.
                foreach (var column in bulkOperation.Context.AuditInsertColumns)
                {
                    object newValue = row[column.ColumnName + "_zzzinserted"];
                    auditEntry.Values.Add(new AuditEntryItem { ColumnName = column.ColumnName, NewValue = newValue });
                }
            }
            else if (row["$action"].ToString() == "UPDATE")
            {
                bulkOperation.AddRowsAffected(BulkOperation.RowCountKind.Updated, 1);
                auditEntry = new AuditEntry { TableName = bulkOperation.Context.DestinationTableName, Date = DateTime.Now, Action = AuditActionType.Update, Values = new List<AuditEntryItem>() };

                // Updates use AuditColumns and record both sides, so each column name must appear
                // in the result with both suffixes or the indexer throws.
                foreach (var column in bulkOperation.Context.AuditColumns)
                {
                    object oldValue = row[column.ColumnName + "_zzzdeleted"];
                    object newValue = row[column.ColumnName + "_zzzinserted"];
                    auditEntry.Values.Add(new AuditEntryItem { ColumnName = column.ColumnName, OldValue = oldValue, NewValue = newValue });
                }
            }
            else if (row["$action"].ToString() == "DELETE")
            {
                bulkOperation.AddRowsAffected(BulkOperation.RowCountKind.Deleted, 1);
                auditEntry = new AuditEntry { TableName = bulkOperation.Context.DestinationTableName, Date = DateTime.Now, Action = AuditActionType.Delete, Values = new List<AuditEntryItem>() };

                // Deletes record only old values, read from the _zzzdeleted columns.
                foreach (var column in bulkOperation.Context.AuditColumns)
                {
                    object oldValue = row[column.ColumnName + "_zzzdeleted"];
                    auditEntry.Values.Add(new AuditEntryItem { ColumnName = column.ColumnName, OldValue = oldValue });
                }
            }
            else if (row["$action"].ToString() == "SOFTDELETE")
            {
                bulkOperation.AddRowsAffected(BulkOperation.RowCountKind.SoftDeleted, 1);
                auditEntry = new AuditEntry { TableName = bulkOperation.Context.DestinationTableName, Date = DateTime.Now, Action = AuditActionType.SoftDelete, Values = new List<AuditEntryItem>() };

                // Soft deletes record old and new values like updates, because the row stays in
                // place with changed columns.
                foreach (var column in bulkOperation.Context.AuditColumns)
                {
                    object oldValue = row[column.ColumnName + "_zzzdeleted"];
                    object newValue = row[column.ColumnName + "_zzzinserted"];
                    auditEntry.Values.Add(new AuditEntryItem { ColumnName = column.ColumnName, OldValue = oldValue, NewValue = newValue });
                }
            }

            if (bulkOperation.AuditDisabled)
                bulkOperation.AuditBag.Add(auditEntry);
        }
    }

    /// <summary>
    /// Callers wrap the returned scope in using, so the connection it opens is released when the
    /// scope is disposed.
    /// </summary>
    public override DisposableConnection CreateConnectionScope(BulkContext context)
    {
        return new RetryingConnectionOpener(context.BulkOperation);
    }

    /// <summary>
    /// Virtual entry point for copying straight into the destination table, using the staging
    /// connection and the bulk transaction.
    /// </summary>
    public virtual void ExecuteBulkCopy(BulkContext context)
    {
        PerformBulkCopy(context, context.StagingContext.Connection, context.BulkTransaction);
    }

    /// <summary>
    /// Streams the source rows straight into DestinationTableName with no staging table. A null
    /// connection falls back to the staging connection. The SqlBulkCopy options are packed into an
    /// int for BulkCopyHelper and depend on MaxRetries, IsCheckConstraintOnInsertDisabled and
    /// IsTraced.
    /// </summary>
    public void PerformBulkCopy(BulkContext context, DbConnection connection, DbTransaction transaction)
    {
        var bulkOperation = context.BulkOperation;

        if (connection == null)
            connection = context.StagingContext.Connection;

        // If MaxRetries has no value, FireTriggers is always set, CheckConstraints is added unless
        // check constraints on insert are disabled, and KeepIdentity is added when IsTraced is
        // set. For example, traced with checks enabled gives FireTriggers | CheckConstraints |
        // KeepIdentity.
        int options = bulkOperation.MaxRetries.HasValue
            ? bulkOperation.MaxRetries.Value
            : bulkOperation.IsCheckConstraintOnInsertDisabled
                ? (bulkOperation.IsTraced ? (int)(SqlBulkCopyOptions.FireTriggers | SqlBulkCopyOptions.KeepIdentity) : (int)SqlBulkCopyOptions.FireTriggers)
                : (bulkOperation.IsTraced ? (int)(SqlBulkCopyOptions.FireTriggers | SqlBulkCopyOptions.CheckConstraints | SqlBulkCopyOptions.KeepIdentity) : (int)(SqlBulkCopyOptions.FireTriggers | SqlBulkCopyOptions.CheckConstraints));

        // With KeepIdentity the identity values come from the source, so the context records that
        // identity insert is in effect; OnRecordError turns IDENTITY_INSERT off for this table.
        if (bulkOperation.IsTraced && bulkOperation.Context.TableInfo.IdentityColumn != null)
            context.HasIdentityInsert = true;

        // Use bulk insert of ADO.NET
        dynamic bulkCopy = BulkCopyHelper.CreateSqlBulkCopy(bulkOperation, connection, options, transaction);

        using (bulkCopy)
        {
            bulkCopy.BatchSize = bulkOperation.Context.BatchSize;
            bulkCopy.BulkCopyTimeout = bulkOperation.Context.BulkCopyTimeout;
            bulkCopy.DestinationTableName = bulkOperation.Context.DestinationTableName;

            // A traced operation copies the column set that includes the identity column, matching
            // the KeepIdentity option chosen above.
            var columns = context.BulkOperation.IsTraced ? bulkOperation.Context.MergeColumnsIdentity : bulkOperation.Context.MergeColumns;

            // Map column between table destination and bulk object
            for (int i = 0; i < columns.Count; i++)
            {
                var columnMap = columns[i];
                // Mappings go by ordinal: reader column i, produced from columns[i].Accessor
                // below, feeds the destination column named by the property. The list order
                // therefore has to match the order of the reader.
                bulkCopy.ColumnMappings.Add(i, columnMap.Property.Name);
            }

            // NotifyAfter raises progress notifications once per batch, and is set only when a
            // batch delay is configured.
            if (bulkOperation.BatchDelayValue > 0)
                bulkCopy.NotifyAfter = bulkOperation.Context.BatchSize;

            if (bulkOperation.HasActionCallbacks())
                bulkOperation.Log_AddLogExecutingBulkCopy(bulkCopy);

            // The geography flag picks which reader overload is used; both read the same accessors
            // and observe the operation's cancellation token.
            bool useGeography = SqlServerBulkProvider2.ResolveGeographyFlag(bulkOperation, columns);
            IDataReader reader;

            if (useGeography)
                reader = context.DataReaderFactory.CreateReader(columns.Select(x => x.Accessor), useGeography, context.BulkOperation.OperationCancellationToken);
            else
                reader = context.DataReaderFactory.CreateReader(columns.Select(x => x.Accessor), context.BulkOperation.OperationCancellationToken);

            bulkCopy.WriteToServer(reader);

            if (bulkOperation.HasActionCallbacks())
                bulkOperation.Log_AddLogExecutedBulkCopy(bulkCopy);
        }
    }

    /// <summary>
    /// Virtual so that overrides are also used by the retry path, since FillDataTable retries
    /// through this method rather than calling itself.
    /// </summary>
    public virtual DataTable ExecuteDataTable(DbCommand cmd, BulkOperation bulkOperation, int retryCount = 0)
    {
        return FillDataTable(cmd, bulkOperation, retryCount);
    }

    /// <summary>
    /// Fills a DataSet from the command through the operation's adapter, then reduces it to one
    /// table with MergeResultTables. A DbException classified as a timeout is retried through
    /// RetryOnTransientError when RetryCount is above zero. Any other database error is logged and
    /// rethrown unchanged.
    /// </summary>
    public DataTable FillDataTable(DbCommand cmd, BulkOperation bulkOperation, int retryCount = 0)
    {
        try
        {
            var ds = new DataSet();

            if (bulkOperation.HasActionCallbacks())
                bulkOperation.LogExecutingCommand(cmd);

            using (DbDataAdapter da = DataAdapterFactory.CreateSqlAdapter(bulkOperation, cmd))
            {
                da.Fill(ds);
            }

            return MergeResultTables(ds, cmd, bulkOperation, retryCount);
        }
        catch (DbException ex)
        {
            if (TransientErrorDetector.IsTimeoutException(ex) && bulkOperation.RetryCount > 0)
                return SqlServerBulkProvider2.RetryOnTransientError(bulkOperation, retryCount, ex, origRetryCnt => ExecuteDataTable(cmd, bulkOperation, origRetryCnt));

            if (bulkOperation.HasActionCallbacks())
                bulkOperation.LogDbError(ex);

            throw;
        }
    }

    /// <summary>
    /// Reduces a multi-result DataSet to the one table the caller reads. Rows are matched between
    /// results by their DRALAVEL_Index value, and the table is logged with its row count.
    /// </summary>
    public DataTable MergeResultTables(DataSet ds, DbCommand cmd, BulkOperation bulkOperation, int retryCount = 0)
    {
        DataTable resultTable = ds.Tables[0];

        // For Update, Merge and Synchronize with output requested, the second result is folded
        // into the first. Its columns are added to the first table, and each of its rows is copied
        // onto every first-table row with the same index. For example, if table 0 holds indices 1
        // and 2 and table 1 holds index 2 with X = 5 and index 3, then row 2 gets X = 5 and row 3
        // is appended as a new row.
        if (ds.Tables.Count == 2 && bulkOperation.Context.HasOutputResult && (bulkOperation.ActionType == BulkOperationActionType.Update || bulkOperation.ActionType == BulkOperationActionType.Merge || bulkOperation.ActionType == BulkOperationActionType.Synchronize))
        {
            // dtResult and resultTable refer to the same table 0, so rows imported into
            // resultTable end up in dtResult as well.
            var dtResult = ds.Tables[0];
            foreach (DataColumn item in ds.Tables[1].Columns)
                if (!dtResult.Columns.Contains(item.ColumnName))
                    dtResult.Columns.Add(item.ColumnName, item.DataType);

            // Several first-table rows may share an index, so each key holds a list and every
            // matching row receives the values.
            var dic = new Dictionary<int, List<DataRow>>();

            foreach (DataRow row in dtResult.Rows)
            {
                var currentIndex = Convert.ToInt32(row["DRALAVEL_Index"]);

                if (!dic.ContainsKey(currentIndex))
                    dic.Add(currentIndex, new List<DataRow>());

                dic[currentIndex].Add(row);
            }

            foreach (DataRow row in ds.Tables[1].Rows)
            {
                var currentIndex = Convert.ToInt32(row["DRALAVEL_Index"]);

                if (!dic.ContainsKey(currentIndex))
                {
                    resultTable.ImportRow(row);
                    continue;
                }

                foreach (DataRow resultRow in dic[currentIndex])
                    foreach (DataColumn col in ds.Tables[1].Columns)
                        resultRow[col.ColumnName] = row[col];
            }

            // Removing the folded table leaves one table, so the selection step below is skipped.
            ds.Tables.RemoveAt(1);

            resultTable = dtResult;
        }
        else if (ds.Tables.Count == 2 && bulkOperation.ActionType == BulkOperationActionType.Merge)
        {
            // For a merge with no update columns, the second result is appended below the first,
            // but only when audit validation or output columns need its rows.
            if (bulkOperation.Context.MergeColumnUpdate.Count == 0 && (bulkOperation.RequiresRowsAffectedValidation || bulkOperation.Context.OutputColumns.Count > 0))
            {
                foreach (DataColumn item in ds.Tables[1].Columns)
                    if (!resultTable.Columns.Contains(item.ColumnName))
                        resultTable.Columns.Add(item.ColumnName, item.DataType);

                foreach (DataRow row in ds.Tables[1].Rows)
                    resultTable.ImportRow(row);

                ds.Tables.RemoveAt(1);
            }
        }

        // If two or more tables still remain, the first one carrying DRALAVEL_Index is returned;
        // when none has it, table 0 is kept.
        if (ds.Tables.Count > 1)
            foreach (DataTable dt in ds.Tables)
                if (dt.Columns.Contains("DRALAVEL_Index"))
                {
                    resultTable = dt;
                    break;
                }

        if (bulkOperation.HasActionCallbacks())
        {
            var msg = resultTable.Rows.Count.ToString() + " rows";
            bulkOperation.LogExecutedCommand(cmd, msg);
        }

        return resultTable;
    }

    /// <summary>
    /// Virtual entry point that the retry callback re-enters, mirroring ExecuteDataTable.
    /// </summary>
    public virtual int ExecuteNonQueryWithRetry(DbCommand cmd, BulkOperation bulkOperation, int retryCount = 0)
    {
        return ExecuteNonQueryCore(cmd, bulkOperation, retryCount);
    }

    /// <summary>
    /// Runs the command once and returns its affected-row count, logging before and after. A
    /// timeout with RetryCount above zero is retried through ExecuteNonQueryWithRetry, and other
    /// database errors are logged and rethrown.
    /// </summary>
    public int ExecuteNonQueryCore(DbCommand cmd, BulkOperation bulkOperation, int retryCount = 0)
    {
        try
        {
            if (bulkOperation.HasActionCallbacks())
                bulkOperation.LogExecutingCommand(cmd);

            var result = cmd.ExecuteNonQuery();

            if (bulkOperation.HasActionCallbacks())
                bulkOperation.LogExecutedCommand(cmd, result.ToString());

            return result;
        }
        catch (DbException ex)
        {
            if (TransientErrorDetector.IsTimeoutException(ex) && bulkOperation.RetryCount > 0)
                return SqlServerBulkProvider2.RetryOnTransientError(bulkOperation, retryCount, ex, origRetryCnt => ExecuteNonQueryWithRetry(cmd, bulkOperation, origRetryCnt));

            if (bulkOperation.HasActionCallbacks())
                bulkOperation.LogDbError(ex);

            throw;
        }
    }

    /// <summary>
    /// Copies the source rows into the staging table named context.TableName, starting with no
    /// retries.
    /// </summary>
    public virtual void RunBulkCopy(BulkContext context)
    {
        TryBulkCopy(context, context.StagingContext.Connection, context.BulkTransaction, 0);
    }

    /// <summary>
    /// Copies the source rows into the staging table context.TableName and returns true when it
    /// succeeds. A delete copies only key columns, taking DeleteKeyColumns when any exist and
    /// KeyColumns otherwise; every other action copies DestinationColumns. A timeout is retried by
    /// running this method again with a higher retry count.
    /// </summary>
    public bool TryBulkCopy(BulkContext context, DbConnection connection, DbTransaction transaction, int retryCount = 0)
    {
        var bulkOperation = context.BulkOperation;

        List<ColumnMapping2> columns = bulkOperation.ActionType == BulkOperationActionType.Delete
            ? (bulkOperation.Context.DeleteKeyColumns.Count > 0 ? bulkOperation.Context.DeleteKeyColumns : bulkOperation.Context.KeyColumns)
            : bulkOperation.Context.DestinationColumns;

        if (connection == null)
            connection = context.StagingContext.Connection;

        try
        {
            // On a retry the staging table is emptied first, so rows written by the failed attempt
            // are not copied a second time.
            if (retryCount > 0)
            {
                using (var cmd = connection.CreateCommand())
                {
                    cmd.Connection = connection;
                    cmd.Transaction = transaction;
                    cmd.CommandText = "TRUNCATE TABLE " + context.TableName;
                    ExecuteNonQueryWithRetry(cmd, bulkOperation, retryCount);
                }
            }

            // A table lock is requested only when UseTableLock is set and the temporary table is
            // not held in memory; otherwise the default options apply.
            int options = bulkOperation.UseTableLock && !bulkOperation.TemporaryTableIsMemory ? (int)SqlBulkCopyOptions.TableLock : (int)SqlBulkCopyOptions.Default;

            dynamic bulkCopy = BulkCopyHelper.CreateSqlBulkCopy(bulkOperation, connection, options, transaction);

            using (bulkCopy)
            {
                bulkCopy.BatchSize = bulkOperation.Context.StagingBatchSize;
                bulkCopy.BulkCopyTimeout = bulkOperation.Context.BulkCopyTimeout;
                bulkCopy.DestinationTableName = context.TableName;

                // Map column between table destination and bulk object
                for (int i = 0; i < columns.Count; i++)
                {
                    var columnMap = columns[i];
                    // Ordinal mapping again: reader column i goes to the staging column of
                    // columns[i], so the reader below must be built from this same list in this
                    // order.
                    bulkCopy.ColumnMappings.Add(i, columnMap.StagingColumnName);
                }

                if (bulkOperation.HasActionCallbacks())
                    bulkOperation.Log_AddLogExecutingBulkCopy(bulkCopy);

                bool useGeography = SqlServerBulkProvider2.ResolveGeographyFlag(bulkOperation, columns);
                IDataReader reader;

                if (useGeography)
                    reader = context.DataReaderFactory.CreateReader(columns.Select(x => x.Accessor), useGeography, context.BulkOperation.OperationCancellationToken);
                else
                    reader = context.DataReaderFactory.CreateReader(columns.Select(x => x.Accessor), context.BulkOperation.OperationCancellationToken);

                bulkCopy.WriteToServer(reader);

                if (bulkOperation.HasActionCallbacks())
                    bulkOperation.Log_AddLogExecutedBulkCopy(bulkCopy);
            }
        }
        catch (DbException ex)
        {
            if (TransientErrorDetector.IsTimeoutException(ex) && bulkOperation.RetryCount > 0)
                return SqlServerBulkProvider2.RetryOnTransientError(bulkOperation, retryCount, ex, origRetryCnt => TryBulkCopy(context, connection, transaction, origRetryCnt));

            if (bulkOperation.HasActionCallbacks())
                bulkOperation.LogDbError(ex);

            throw;
        }

        return true;
    }

    /// <summary>
    /// Writes database-generated values back into the source items. DRALAVEL_Index gives the
    /// position of the item in the source, and each output column's _zzzinserted value is set
    /// through its accessor. For example, a row with index 4 and Id_zzzinserted = 57 sets Id on
    /// source item 4 to 57.
    /// </summary>
    internal void SyncInsertedValues(BulkContext context, DataTable table)
    {
        var bulkOperation = context.BulkOperation;

        foreach (DataRow row in table.Rows)
        {
            int index = Convert.ToInt32(row["DRALAVEL_Index"]);

            foreach (var column in bulkOperation.Context.OutputColumns)
            {
                object value = row[column.ColumnName + "_zzzinserted"];
                context.DataReaderFactory.SetValue(index, column.Accessor, value);
            }
        }
    }

    /// <summary>
    /// Sends the bulk-copy action straight to the destination table rather than to a staging table.
    /// </summary>
    public override void ProcessBulkCopyAction(BulkContext context)
    {
        ExecuteBulkCopy(context);
    }

    public override void SetDeleteKeyParameters(BulkContext context, DbCommand cmd)
    {
        sqlBuilder.BuildDeleteCommand(context, cmd);
    }

    public override void PrepareDeleteCommand(BulkContext context, DbCommand cmd)
    {
        sqlBuilder.BindInsertParameters(context, cmd);
    }

    /// <summary>
    /// Handles the delete result set. When KeepResultTable is set, the table is kept on the
    /// context. When validation is required, it feeds the counts and audits. Output columns are
    /// copied back only for actions other than Delete.
    /// </summary>
    public override void OnDeleteTableResult(BulkContext context, DataTable table)
    {
        if (context.BulkOperation.Context.KeepResultTable)
            context.ResultTable = table;

        if (context.BulkOperation.RequiresRowsAffectedValidation)
            BuildAuditEntries(context.BulkOperation, table);

        if (context.BulkOperation.Context.OutputColumns.Count > 0 && context.BulkOperation.ActionType != BulkOperationActionType.Delete)
            SyncInsertedValues(context, table);
    }

    /// <summary>
    /// A result set is read only when the rows are needed for audit validation or for keeping the
    /// result table; otherwise the command runs as a non-query.
    /// </summary>
    public override void ApplyDeleteOutputMapping(BulkContext context, DbCommand cmd)
    {
        if (context.BulkOperation.RequiresRowsAffectedValidation || context.BulkOperation.Context.KeepResultTable)
        {
            var table = ExecuteDataTable(cmd, context.BulkOperation, 0);
            OnDeleteTableResult(context, table);
        }
        else
        {
            ExecuteNonQueryWithRetry(cmd, context.BulkOperation, 0);
        }
    }

    /// <summary>
    /// Deletes the destination rows selected by a LINQ query, using a MERGE whose source is that
    /// query, run in batches until a pass deletes nothing. RowsAffected is set to the sum of all
    /// passes, or to 0 on the early exits. The first branch works from the operation's own query
    /// text; the second builds a key-only query from the mapping source.
    /// </summary>
    public override void ProcessDeleteFromQuery(BulkContext context)
    {
        var bulkOperation = context.BulkOperation;
        DbCommand cmd;
        const string sql = "MERGE INTO @(Model.DestinationTableName) AS DestinationTable\r\n" +
                           "USING\r\n" +
                           "(\r\n" +
                           "@(Model.StagingTable)\r\n" +
                           ") AS StagingTable\r\n" +
                           "ON @(Model.PrimaryKeyStagingJoin)\r\n" +
                           "WHEN MATCHED @(Model.RowNumberCondition)THEN\r\n" +
                           "    DELETE\r\n" +
                           ";";

        if (context.BulkOperation.IsDefaultSet)
        {
            // A query whose expression contains a constant-false Where cannot match any row, so no
            // SQL is sent and zero rows are reported.
            if (Regex.IsMatch(((IQueryable)context.BulkOperation.CachedValue).Expression.ToString(), "\\.Where\\(\\w+ => False\\)"))
            {
                context.BulkOperation.RowsAffected = 0;
                return;
            }

            DbConnection sourceConn = context.StagingContext.Connection;
            // The bulk transaction wins when present; otherwise the operation's own transaction is
            // used.
            DbTransaction transaction = context.BulkTransaction ?? context.BulkOperation.Transaction;
            var prop = sourceConn.GetType().FullName;

            // Each wrapped-connection check also requires the unwrapped inner connection to be a
            // SqlConnection, so only wrappers around SQL Server connections are unwrapped.
            bool isGlimpseConnection = sourceConn.GetType().Name == "GlimpseDbConnection" && ConnectionFactory.UnwrapInnerConnection(sourceConn).GetType().IsOfTypeName("SqlConnection");
            bool isSqlProfConnection = sourceConn.GetType().Name == "ProfiledDbConnection" && ConnectionFactory.UnwrapWrappedConnection(sourceConn).GetType().IsOfTypeName("SqlConnection");
            bool isMiniProfilerConnection = prop.StartsWith("HibernatingRhinos.Profiler.Appender", StringComparison.InvariantCulture) && ConnectionFactory.UnwrapInnerConnectionOrInner(sourceConn).GetType().IsOfTypeName("SqlConnection");

            // When a wrapper is found, the inner connection is used and the transaction is
            // converted to match it. The converted transaction is stored back on the context,
            // because the execution block below reassigns cmd.Transaction from
            // context.BulkTransaction.
            if (isGlimpseConnection)
            {
                sourceConn = ConnectionFactory.UnwrapInnerConnection(sourceConn);

                if (transaction != null)
                {
                    transaction = TransactionHelper.ToSqlTransaction(transaction);
                    context.BulkTransaction = transaction;
                }
            }
            else if (isMiniProfilerConnection)
            {
                sourceConn = ConnectionFactory.UnwrapInnerConnectionOrInner(sourceConn);

                if (transaction != null)
                {
                    transaction = TransactionHelper.ToMiniSqlTransaction(transaction);
                    context.BulkTransaction = transaction;
                }
            }
            else if (isSqlProfConnection)
            {
                sourceConn = ConnectionFactory.UnwrapWrappedConnection(sourceConn);

                if (transaction != null)
                {
                    transaction = TransactionHelper.ToProfSqlTransaction(transaction);
                    context.BulkTransaction = transaction;
                }
            }

            cmd = sourceConn.CreateCommand();
            cmd.Transaction = transaction;
            cmd.CommandTimeout = context.BulkOperation.Context.BulkCopyTimeout;

            // Check if it's really a SqlCommand => will not work with Oracle, MySql, SqlLite, etc
            if (!cmd.GetType().IsOfTypeName("SqlCommand"))
                throw new Exception("Only work for SQL Server, please contact us for support more provider");

            // Copies the query's parameters onto the command. Each tuple holds a name, a CLR type
            // mapped to a DbType, and a value, with null sent as DBNull.
            foreach (var tuple in GetQueryParametersFromOperation(context.BulkOperation))
            {
                var p = cmd.CreateParameter();

                p.ParameterName = tuple.Item1;
                p.DbType = ColumnNameBuilder.ToDbType(tuple.Item2);
                p.Value = tuple.Item3 ?? DBNull.Value;

                cmd.Parameters.Add(p);
            }

            var columnNames = new List<string>();
            var query = (IQueryable)context.BulkOperation.DefaultValue;

            // Runs the query for a single row only to learn the column names it projects; those
            // columns become the join between staging and destination.
            cmd.CommandText = DynamicQuery.Take(query, 1).ToString();

            // This text marks a query already known to return no rows, so the delete is skipped
            // and zero rows are reported.
            if (cmd.CommandText.EndsWith("WHERE 1 = 0"))
            {
                context.BulkOperation.RowsAffected = 0;
                return;
            }

            DataTable dt = ExecuteDataTable(cmd, context.BulkOperation, 0);

            // A C1 column is dropped from the probe result, so it is not part of the join.
            if (dt.Columns.Contains("C1"))
                dt.Columns.Remove("C1");

            foreach (DataColumn column in dt.Columns)
            {
                if (!column.ColumnName.Contains("["))
                {
                    if (!column.ColumnName.Contains("]"))
                    {
                        // Names are bracketed unless they already contain a bracket: ID becomes
                        // [ID], and [ID] is left as is.
                        column.ColumnName = "[" + column.ColumnName + "]";
                    }
                }
                columnNames.Add(column.ColumnName);
            }

            // Each MERGE pass deletes at most BatchSize rows, because the source query is limited
            // with Take.
            query = DynamicQuery.Take(query, context.BatchSize);

            // Joins on every projected column. For example, [ID] and [Code] give StagingTable.[ID]
            // = DestinationTable.[ID] AND StagingTable.[Code] = DestinationTable.[Code].
            var primaryKeyStagingJoin = String.Join(" AND ", columnNames.Select(x => "StagingTable." + x + " = " + "DestinationTable." + x));

            cmd.CommandText = sql
                .Replace("@(Model.DestinationTableName)", bulkOperation.Context.DestinationTableName)
                .Replace("@(Model.StagingTable)", query.ToString())
                .Replace("@(Model.PrimaryKeyStagingJoin)", primaryKeyStagingJoin)
                .Replace("@(Model.RowNumberCondition)", "");
        }
        else
        {
            // In this branch the query comes from the mapping source, so its text is produced by
            // bulkQuery.GetCommand, and its parameters travel with that command.
            BulkQuery bulkQuery = sqlBuilder.CreateMappingSource(context);
            IQueryable query = bulkOperation.BuildQueryable(bulkQuery);
            List<string> keyNames = bulkOperation.Context.PrimaryKeyColumns.Select(x => x.Accessor.ToString()).ToList();

            string keyList = string.Join(",", keyNames);
            // Projects only the primary key accessors, so the MERGE source carries just the keys
            // it joins on.
            query = DynamicQuery.Select(query, "new (" + keyList + ")", new object[0]);
            query = DynamicQuery.Take(query, context.BatchSize);

            var primaryKeyStagingJoin = String.Join(" AND ", keyNames.Select(x => "StagingTable." + x + " = " + "DestinationTable." + x));

            cmd = bulkQuery.GetCommand(query);
            cmd.CommandText = sql
                .Replace("@(Model.DestinationTableName)", bulkOperation.Context.DestinationTableName)
                .Replace("@(Model.StagingTable)", cmd.CommandText)
                .Replace("@(Model.PrimaryKeyStagingJoin)", primaryKeyStagingJoin)
                .Replace("@(Model.RowNumberCondition)", "");
        }

        // The same command runs once per batch; the transaction and timeout are set again here
        // because the command may have come from bulkQuery.GetCommand.
        using (cmd)
        {
            cmd.Transaction = context.BulkTransaction;
            cmd.CommandTimeout = context.BulkOperation.Context.BulkCopyTimeout;

            bool hasMoreRows = true;
            bool first = true;
            int total = 0;

            // Loops until a pass deletes zero rows. For example, with BatchSize 1000 and 2500
            // matching rows the passes delete 1000, 1000, 500 and 0, giving a total of 2500. The
            // delay is applied before every pass except the first, and the cancellation token is
            // checked before each one.
            while (hasMoreRows)
            {
                // Only delayed on more than 1 batch loop
                if (!first && context.BulkOperation.BatchDelayValue > 0)
                    ApplyNotifyDelay(context, context.BulkOperation);

                // Test for cancellationToken
                context.BulkOperation.OperationCancellationToken.ThrowIfCancellationRequested();

                int rowCount = ExecuteNonQueryWithRetry(cmd, bulkOperation, 0);
                total += rowCount;
                hasMoreRows = rowCount > 0;
                first = false;

                // The callback, when set, is invoked after every pass, including the final pass
                // that deleted nothing.
                if (context.BulkOperation.DeleteFromQueryExecuted != null)
                    context.BulkOperation.DeleteFromQueryExecuted(context.BulkOperation);
            }

            context.BulkOperation.RowsAffected = total;
        }
    }

    /// <summary>
    /// Drops every staging table still listed in TemporaryTableDictionary, using a fresh connection
    /// scope joined to the bulk transaction.
    /// </summary>
    public override void FinalizeAction(BulkContext context)
    {
        using (var conn = CreateConnectionScope(context))
        {
            using (var cmd = conn.Connection.CreateCommand())
            {
                cmd.CommandTimeout = context.BulkOperation.Context.BulkCopyTimeout;
                cmd.Transaction = context.BulkTransaction;

                // ToList takes a snapshot of the entries, so the loop runs over a copy rather than
                // the live dictionary.
                foreach (var pair in context.BulkOperation.Context.TemporaryTableDictionary.ToList())
                {
                    // A failed drop is ignored, so the remaining tables are still attempted.
                    try
                    {
                        cmd.CommandText = "DROP TABLE " + pair.Key;
                        cmd.ExecuteNonQuery();
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }
    }

    public override void SetInsertKeyParameters(BulkContext context, DbCommand cmd)
    {
        sqlBuilder.BuildInsertCommand(context, cmd);
    }

    public override void SetInsertValueParameters(BulkContext context, DbCommand cmd)
    {
        sqlBuilder.BindMergeParameters(context, cmd);
    }

    /// <summary>
    /// Handles the insert result set: it feeds counts and audits when validation is required, and
    /// output values are copied back for actions other than Delete. Unlike the other handlers, it
    /// never stores the result table on the context.
    /// </summary>
    public override void OnInsertTableResult(BulkContext context, DataTable table)
    {
        if (context.BulkOperation.RequiresRowsAffectedValidation)
            BuildAuditEntries(context.BulkOperation, table);

        if (context.BulkOperation.Context.OutputColumns.Count > 0 && context.BulkOperation.ActionType != BulkOperationActionType.Delete)
            SyncInsertedValues(context, table);
    }

    /// <summary>
    /// A result set is read when audits need it or when output values must be copied back;
    /// otherwise the command runs as a non-query.
    /// </summary>
    public override void ApplyInsertOutputMapping(BulkContext context, DbCommand cmd)
    {
        if (context.BulkOperation.RequiresRowsAffectedValidation || (context.BulkOperation.Context.OutputColumns.Count > 0 && context.BulkOperation.ActionType != BulkOperationActionType.Delete))
        {
            var table = ExecuteDataTable(cmd, context.BulkOperation, 0);
            OnInsertTableResult(context, table);
        }
        else
        {
            ExecuteNonQueryWithRetry(cmd, context.BulkOperation, 0);
        }
    }

    public override void SetMergeKeyParameters(BulkContext context, DbCommand cmd)
    {
        sqlBuilder.BuildMergeCommand(context, cmd);
    }

    public override void SetMergeValueParameters(BulkContext context, DbCommand cmd)
    {
        sqlBuilder.BindDeleteParameters(context, cmd);
    }

    /// <summary>
    /// Handles the merge result set in the same way as OnUpdateTableResult: it keeps the table when
    /// KeepResultTable is set, audits when validation is required, and copies output values back
    /// for actions other than Delete.
    /// </summary>
    public override void OnMergeTableResult(BulkContext context, DataTable table)
    {
        if (context.BulkOperation.Context.KeepResultTable)
            context.ResultTable = table;

        if (context.BulkOperation.RequiresRowsAffectedValidation)
            BuildAuditEntries(context.BulkOperation, table);

        if (context.BulkOperation.Context.OutputColumns.Count > 0 && context.BulkOperation.ActionType != BulkOperationActionType.Delete)
            SyncInsertedValues(context, table);
    }

    public override void ApplyMergeOutputMapping(BulkContext context, DbCommand cmd)
    {
        if (context.BulkOperation.RequiresRowsAffectedValidation || (context.BulkOperation.Context.OutputColumns.Count > 0 && context.BulkOperation.ActionType != BulkOperationActionType.Delete))
        {
            var table = ExecuteDataTable(cmd, context.BulkOperation, 0);
            OnMergeTableResult(context, table);
        }
        else
        {
            ExecuteNonQueryWithRetry(cmd, context.BulkOperation, 0);
        }
    }

    /// <summary>
    /// Synchronize removes destination rows that are absent from the staging data. When audits need
    /// output, a separate select of the rows that will be removed is read first. The removal
    /// command is then run repeatedly until it affects nothing. Both commands use ActiveTransaction
    /// rather than BulkTransaction.
    /// </summary>
    public override void ProcessSynchronizeAction(BulkContext context)
    {
        var bulkOperation = context.BulkOperation;

        if (bulkOperation.RequiresRowsAffectedValidation && bulkOperation.Context.HasOutputResult)
        {
            using (var cmd = context.StagingContext.Connection.CreateCommand())
            {
                cmd.Transaction = bulkOperation.ActiveTransaction;
                cmd.CommandTimeout = bulkOperation.Context.BulkCopyTimeout;

                sqlBuilder.AppendDeleteOutputSelect(context, cmd);
                // The index range is left unbounded, so the command covers all staging rows rather
                // than one slice.
                sqlBuilder.BindUnboundedIndexRange(context, cmd);

                var table = ExecuteDataTable(cmd, bulkOperation, 0);

                if (bulkOperation.RequiresRowsAffectedValidation)
                    BuildAuditEntries(bulkOperation, table);
            }
        }

        using (var cmd = context.StagingContext.Connection.CreateCommand())
        {
            cmd.Transaction = bulkOperation.ActiveTransaction;
            cmd.CommandTimeout = bulkOperation.Context.BulkCopyTimeout;

            sqlBuilder.AppendSynchronizeDeleteCommand(context, cmd);
            sqlBuilder.BindUnboundedIndexRange(context, cmd);

            // With a soft-delete formula only one pass runs: the loop condition becomes false
            // whatever the count.
            bool isSoftDelete = !string.IsNullOrEmpty(bulkOperation.SynchronizeSoftDeleteFormula);
            bool hasMoreRows = true;

            while (hasMoreRows)
            {
                // Without a separate output select, the delete command's own result set supplies
                // the audit rows, and the row count of each pass decides whether to loop again.
                if (bulkOperation.RequiresRowsAffectedValidation && !bulkOperation.Context.HasOutputResult)
                {
                    var table = ExecuteDataTable(cmd, bulkOperation, 0);

                    BuildAuditEntries(bulkOperation, table);

                    hasMoreRows = table.Rows.Count > 0 && !isSoftDelete;
                }
                else
                {
                    hasMoreRows = ExecuteNonQueryWithRetry(cmd, bulkOperation, 0) > 0 && !isSoftDelete;
                }
            }
        }
    }

    /// <summary>
    /// Completes the command that creates the staging table; the create SQL comes from the builder.
    /// </summary>
    public override DbCommand CreateDeleteCommand(BulkContext context, DbCommand cmd)
    {
        cmd.Transaction = context.BulkTransaction;
        cmd.CommandTimeout = context.BulkOperation.Context.BulkCopyTimeout;
        sqlBuilder.AppendCreateTempTableCommand(context, cmd);

        return cmd;
    }

    public override DbCommand CreateDeleteCommand(BulkContext context)
    {
        var cmd = context.StagingContext.Connection.CreateCommand();

        cmd.Transaction = context.BulkTransaction;
        cmd.CommandTimeout = context.BulkOperation.Context.BulkCopyTimeout;

        return CreateDeleteCommand(context, cmd);
    }

    /// <summary>
    /// Creates the staging table and records its name, so FinalizeAction drops it later. TryAdd
    /// leaves an existing entry unchanged.
    /// </summary>
    public override void ProcessTruncateAction(BulkContext context)
    {
        using (var cmd = CreateDeleteCommand(context))
        {
            ExecuteNonQueryWithRetry(cmd, context.BulkOperation, 0);
            context.BulkOperation.Context.TemporaryTableDictionary.TryAdd(context.TableName, context.TableName);
        }
    }

    /// <summary>
    /// Completes the command with the cleanup SQL for the staging table, built by the builder.
    /// </summary>
    public override DbCommand CreateUpdateCommand(BulkContext context, DbCommand cmd)
    {
        cmd.Transaction = context.BulkTransaction;
        cmd.CommandTimeout = context.BulkOperation.Context.BulkCopyTimeout;
        sqlBuilder.AppendCleanupTempTableCommand(context, cmd);

        return cmd;
    }

    public override DbCommand CreateUpdateCommand(BulkContext context)
    {
        var cmd = context.StagingContext.Connection.CreateCommand();

        cmd.Transaction = context.BulkTransaction;
        cmd.CommandTimeout = context.BulkOperation.Context.BulkCopyTimeout;

        return CreateUpdateCommand(context, cmd);
    }

    /// <summary>
    /// Runs the cleanup and then removes the table from the dictionary, so FinalizeAction does not
    /// try to drop it again.
    /// </summary>
    public override void ProcessReadAction(BulkContext context)
    {
        using (var cmd = CreateUpdateCommand(context))
        {
            ExecuteNonQueryWithRetry(cmd, context.BulkOperation, 0);

            string removed;
            context.BulkOperation.Context.TemporaryTableDictionary.TryRemove(context.TableName, out removed);
        }
    }

    /// <summary>
    /// Fills the staging table through the retrying bulk copy.
    /// </summary>
    public override void ProcessEmbeddedAction(BulkContext context)
    {
        RunBulkCopy(context);
    }

    public override void SetUpdateKeyParameters(BulkContext context, DbCommand cmd)
    {
        sqlBuilder.BuildUpdateCommand(context, cmd);
    }

    public override void SetUpdateValueParameters(BulkContext context, DbCommand cmd)
    {
        sqlBuilder.BindUpdateParameters(context, cmd);
    }

    public override void OnUpdateTableResult(BulkContext context, DataTable table)
    {
        if (context.BulkOperation.Context.KeepResultTable)
            context.ResultTable = table;

        if (context.BulkOperation.RequiresRowsAffectedValidation)
            BuildAuditEntries(context.BulkOperation, table);

        if (context.BulkOperation.Context.OutputColumns.Count > 0 && context.BulkOperation.ActionType != BulkOperationActionType.Delete)
            SyncInsertedValues(context, table);
    }

    /// <summary>
    /// A result set is read when validation or output copy-back needs the rows; otherwise the
    /// command runs as a non-query.
    /// </summary>
    public override void ApplyUpdateOutputMapping(BulkContext context, DbCommand cmd)
    {
        if (context.BulkOperation.RequiresRowsAffectedValidation || (context.BulkOperation.Context.OutputColumns.Count > 0 && context.BulkOperation.ActionType != BulkOperationActionType.Delete))
        {
            var table = ExecuteDataTable(cmd, context.BulkOperation, 0);
            OnUpdateTableResult(context, table);
        }
        else
        {
            ExecuteNonQueryWithRetry(cmd, context.BulkOperation, 0);
        }
    }

    public override void ProcessUpdateFromQuery(BulkContext context)
    {
        var bulkOperation = context.BulkOperation;
        DbCommand cmd;
        const string sql = "MERGE INTO @(Model.DestinationTableName) AS DestinationTable\r\n" +
                           "USING\r\n" +
                           "(\r\n" +
                           "@(Model.StagingTable)\r\n" +
                           ") AS StagingTable\r\n" +
                           "ON @(Model.PrimaryKeyStagingJoin)\r\n" +
                           "WHEN MATCHED @(Model.RowNumberCondition)THEN\r\n" +
                           "    UPDATE\r\n" +
                           "    SET     @(Model.UpdateSetStagingNames)\r\n" +
                           ";";

        if (context.BulkOperation.IsDefaultSet)
        {
            // A query with a constant-false Where updates nothing, so the method returns before
            // touching the database.
            if (Regex.IsMatch(((IQueryable)context.BulkOperation.CachedValue).Expression.ToString(), "\\.Where\\(\\w+ => False\\)"))
            {
                context.BulkOperation.RowsAffected = 0;
                return;
            }

            DbConnection sourceConn = context.StagingContext.Connection;
            DbTransaction transaction = context.BulkTransaction ?? context.BulkOperation.Transaction;
            var prop = sourceConn.GetType().FullName;

            bool isGlimpseConnection = sourceConn.GetType().Name == "GlimpseDbConnection" && ConnectionFactory.UnwrapInnerConnection(sourceConn).GetType().IsOfTypeName("SqlConnection");
            bool isSqlProfConnection = sourceConn.GetType().Name == "ProfiledDbConnection" && ConnectionFactory.UnwrapWrappedConnection(sourceConn).GetType().IsOfTypeName("SqlConnection");
            bool isMiniProfilerConnection = prop.StartsWith("HibernatingRhinos.Profiler.Appender", StringComparison.InvariantCulture) && ConnectionFactory.UnwrapInnerConnectionOrInner(sourceConn).GetType().IsOfTypeName("SqlConnection");

            // As in ProcessDeleteFromQuery, a wrapped connection is replaced by its inner
            // connection, and the converted transaction is written back to the context for the
            // execution block below.
            if (isGlimpseConnection)
            {
                sourceConn = ConnectionFactory.UnwrapInnerConnection(sourceConn);

                if (transaction != null)
                {
                    transaction = TransactionHelper.ToSqlTransaction(transaction);
                    context.BulkTransaction = transaction;
                }
            }
            else if (isMiniProfilerConnection)
            {
                sourceConn = ConnectionFactory.UnwrapInnerConnectionOrInner(sourceConn);

                if (transaction != null)
                {
                    transaction = TransactionHelper.ToMiniSqlTransaction(transaction);
                    context.BulkTransaction = transaction;
                }
            }
            else if (isSqlProfConnection)
            {
                sourceConn = ConnectionFactory.UnwrapWrappedConnection(sourceConn);

                if (transaction != null)
                {
                    transaction = TransactionHelper.ToProfSqlTransaction(transaction);
                    context.BulkTransaction = transaction;
                }
            }

            cmd = sourceConn.CreateCommand();
            cmd.Transaction = transaction;
            cmd.CommandTimeout = context.BulkOperation.Context.BulkCopyTimeout;

            // Check if it's really a SqlCommand => will not work with Oracle, MySql, SqlLite, etc
            if (!cmd.GetType().IsOfTypeName("SqlCommand"))
                throw new Exception("Only work for SQL Server, please contact us for support more provider");

            // Copies the query's own parameters. DateTime is switched to DateTime2 here too, so
            // these values reach SQL Server as datetime2.
            foreach (var tuple in GetQueryParametersFromOperation(context.BulkOperation))
            {
                var p = cmd.CreateParameter();

                p.ParameterName = tuple.Item1;
                p.DbType = ColumnNameBuilder.ToDbType(tuple.Item2);

                // BUG: Throw a SQLException with DbType.DateTime
                // Must set to SqlDbType.DateTime2 to work with date < 1-1-1753
                if (p.DbType == DbType.DateTime)
                    p.DbType = DbType.DateTime2;

                p.Value = tuple.Item3 ?? DBNull.Value;

                cmd.Parameters.Add(p);
            }

            var query = (IQueryable)context.BulkOperation.DefaultValue;
            Dictionary<string, object> updateColumns = BuildUpdateColumns(bulkOperation);
            List<ColumnMapping2> destinationColumns = bulkOperation.Context.DestinationColumns;

            // This command only serves as a factory for the constant SET parameters; it is never
            // executed.
            var parameterCommand = sourceConn.CreateCommand();
            parameterCommand.Transaction = transaction;
            parameterCommand.CommandTimeout = context.BulkOperation.Context.BulkCopyTimeout;

            Dictionary<string, object> dicUpdateColumnPair = new Dictionary<string, object>();
            List<DbParameter> updateSetParameters = new List<DbParameter>();
            int i = 0;
            var expressionParameters = new List<Tuple<string, Type, object>>();
            // columnIndex is 1-based per update entry and serves as the suffix that keeps
            // expression parameters from different columns distinct.
            int columnIndex = 0;

            foreach (var mapPair in updateColumns)
            {
                columnIndex++;

                // The column is resolved in three steps: an exact accessor match first; then a
                // two-part accessor whose first part equals the key; then, for keys containing an
                // underscore, an accessor whose dots become underscores, so Address_City matches
                // Address.City. SingleOrDefault throws if more than one column matches, and an
                // unresolved key ends the operation with an exception.
                var idMergeColumn = destinationColumns.Find(x => x.Accessor.ToString() == mapPair.Key);

                if (idMergeColumn == null)
                {
                    idMergeColumn = destinationColumns.Where(x => x.Accessor.ToString().Split('.').Length == 2).SingleOrDefault(x => x.Accessor.ToString().Split('.')[0] == mapPair.Key);

                    if (idMergeColumn == null)
                    {
                        if (mapPair.Key.Contains("_"))
                            idMergeColumn = destinationColumns.SingleOrDefault(x => x.Accessor.ToString().Replace(".", "_") == mapPair.Key);

                        if (idMergeColumn == null)
                            throw new Exception("The destination column could not be found:" + mapPair.Key);
                    }
                }

                // Expression values are translated by running them as a Select over the cached
                // query and cutting the column expression out of the generated SQL.
                if (mapPair.Value is Expression)
                {
                    ParameterExpression parameter = null;

                    // The visitor returns every node unchanged and is used only to find the
                    // parameter of the entity type; the last such parameter found becomes the
                    // lambda parameter.
                    ExpressionVisitorExtensions.ReplaceNodes<ParameterExpression>((Expression)mapPair.Value, p =>
                    {
                        if (p.Type == bulkOperation.EntityType)
                            parameter = p;

                        return p;
                    });

                    var typeArguments = new Type[] { bulkOperation.EntityType, ((Expression)mapPair.Value).Type };
                    var selector = Expression.Lambda((Expression)mapPair.Value, parameter);
                    // Builds Queryable.Select(CachedValue, selector) as an expression, then
                    // compiles and invokes it to get a query whose SQL text contains the
                    // translated expression.
                    object selectQuery = Expression.Lambda(Expression.Call(typeof(Queryable), "Select", typeArguments, Expression.Constant(bulkOperation.CachedValue), selector)).Compile().DynamicInvoke();
                    string querySql = ((IQueryable)selectQuery).ToString();
                    var allConstant = GetQueryParameters((IQueryable)selectQuery);

                    string sqlExpression;

                    // Substring(6) skips the leading SELECT. If the rest opens with a parenthesis
                    // and the last closing parenthesis is the one before " AS ", the whole
                    // parenthesized expression is taken from the first "(" through that ")".
                    if (querySql.Substring(6).Trim().StartsWith("(", StringComparison.OrdinalIgnoreCase) && querySql.LastIndexOf(")") == querySql.LastIndexOf(") AS "))
                    {
                        int start = querySql.IndexOf("(");
                        int end = querySql.LastIndexOf(")");
                        sqlExpression = querySql.Substring(start, end - start + 1);
                    }
                    else
                    {
                        // Otherwise the text between SELECT and FROM is taken; the three newline
                        // forms are tried before a bare FROM, so the first FROM of the outer
                        // select is the one chosen. The length subtracts 6 because the substring
                        // starts after SELECT, then the column alias is cut off at " AS [".
                        int length = querySql.IndexOf("AS [value]" + Environment.NewLine + "FROM", StringComparison.OrdinalIgnoreCase) != -1
                            ? querySql.IndexOf("AS [value]" + Environment.NewLine + "FROM", StringComparison.OrdinalIgnoreCase) - 6
                            : querySql.IndexOf(Environment.NewLine + "    FROM", StringComparison.OrdinalIgnoreCase) != -1
                                ? querySql.IndexOf(Environment.NewLine + "    FROM", StringComparison.OrdinalIgnoreCase) - 6
                                : querySql.IndexOf(Environment.NewLine + "FROM", StringComparison.OrdinalIgnoreCase) != -1
                                    ? querySql.IndexOf(Environment.NewLine + "FROM", StringComparison.OrdinalIgnoreCase) - 6
                                    : querySql.IndexOf("FROM", StringComparison.OrdinalIgnoreCase) - 6;

                        sqlExpression = querySql.Substring(6, length).Split(new string[] { " AS [" }, StringSplitOptions.None)[0];
                        sqlExpression = sqlExpression.Replace("AS [C1]", "");
                    }

                    // Every extent and filter alias is renamed to DestinationTable, so the
                    // expression reads the MERGE target row.
                    sqlExpression = sqlExpression
                        .Replace("[Extent1]", "DestinationTable")
                        .Replace("[Extent2]", "DestinationTable")
                        .Replace("[Extent3]", "DestinationTable")
                        .Replace("[Extent4]", "DestinationTable")
                        .Replace("[Extent5]", "DestinationTable")
                        .Replace("[Extent6]", "DestinationTable")
                        .Replace("[Extent7]", "DestinationTable")
                        .Replace("[Extent8]", "DestinationTable")
                        .Replace("[Extent9]", "DestinationTable")
                        .Replace("[Filter1]", "DestinationTable")
                        .Replace("[Filter2]", "DestinationTable")
                        .Replace("[Filter3]", "DestinationTable")
                        .Replace("[Filter4]", "DestinationTable");

                    // Each constant the expression uses is renamed with the column index and
                    // queued for the command. For example, @p0 used by the second entry becomes
                    // @p0_2, so two columns that both use @p0 do not collide.
                    foreach (var constant in allConstant)
                    {
                        var newKey = constant.Item1 + "_" + columnIndex.ToString();

                        if (sqlExpression.Contains(constant.Item1))
                        {
                            expressionParameters.Add(new Tuple<string, Type, object>(newKey, constant.Item2, constant.Item3));
                            sqlExpression = sqlExpression.Replace(constant.Item1, newKey);
                        }
                    }

                    // Removes a trailing alias that is still left. For example, x + 1 AS [C1]
                    // becomes x + 1, because four characters are cut before the last "[", which
                    // removes " AS ".
                    if (sqlExpression.LastIndexOf('[') != -1)
                    {
                        if (sqlExpression.Substring(0, sqlExpression.LastIndexOf('[')).EndsWith(" AS ", StringComparison.InvariantCulture))
                            sqlExpression = sqlExpression.Substring(0, sqlExpression.LastIndexOf('[') - 4);
                    }

                    dicUpdateColumnPair.Add(idMergeColumn.ColumnName, sqlExpression);
                }
                else
                {
                    // i numbers the constant parameters 1, 2, and so on in the order of
                    // updateColumns.
                    i++;

                    var p = parameterCommand.CreateParameter();

                    p.ParameterName = "@zzzupdate_" + i.ToString();
                    p.Value = mapPair.Value ?? DBNull.Value;

                    updateSetParameters.Add(p);

                    // Must set to SqlDbType.DateTime2 to work with date < 1-1-1753
                    if ((SqlDbType)((dynamic)p).SqlDbType == SqlDbType.DateTime)
                        ((dynamic)p).SqlDbType = SqlDbType.DateTime2;

                    dicUpdateColumnPair.Add(idMergeColumn.ColumnName, p.ParameterName);
                }
            }

            // Produces the SET list with bracketed column names. For example, it gives [Name] =
            // @zzzupdate_1, [Total] = DestinationTable.[Total] + 1.
            var updateSetNames = string.Join(", ", dicUpdateColumnPair.Select(pair => string.Format("{0} = {1}", SqlServerBulkProvider2.BracketIdentifier(pair.Key), pair.Value)));
            var columnNames = new List<string>();

            // As in the delete path, a one-row probe yields the projected column names used for
            // the join, and a WHERE 1 = 0 query returns early with zero rows.
            cmd.CommandText = DynamicQuery.Take(query, 1).ToString();

            if (cmd.CommandText.EndsWith("WHERE 1 = 0"))
            {
                context.BulkOperation.RowsAffected = 0;
                return;
            }

            DataTable dt = ExecuteDataTable(cmd, context.BulkOperation, 0);

            if (dt.Columns.Contains("C1"))
                dt.Columns.Remove("C1");

            foreach (DataColumn column in dt.Columns)
            {
                if (!column.ColumnName.Contains("["))
                {
                    if (!column.ColumnName.Contains("]"))
                    {
                        column.ColumnName = "[" + column.ColumnName + "]";
                    }
                }
                columnNames.Add(column.ColumnName);
            }

            // Expression parameters are added only if the command does not already hold the name,
            // so a constant shared across queued entries is added once.
            if (expressionParameters.Count > 0)
            {
                foreach (var tuple in expressionParameters)
                {
                    if (!cmd.Parameters.Contains(tuple.Item1))
                    {
                        var p = cmd.CreateParameter();

                        p.ParameterName = tuple.Item1;
                        p.DbType = ColumnNameBuilder.ToDbType(tuple.Item2);

                        // Must set to SqlDbType.DateTime2 to work with date < 1-1-1753
                        if (p.DbType == DbType.DateTime)
                            p.DbType = DbType.DateTime2;

                        p.Value = tuple.Item3 ?? DBNull.Value;

                        cmd.Parameters.Add(p);
                    }
                }
            }

            var primaryKeyStagingJoin = String.Join(" AND ", columnNames.Select(x => "StagingTable." + x + " = " + "DestinationTable." + x));

            cmd.CommandText = sql
                .Replace("@(Model.DestinationTableName)", bulkOperation.Context.DestinationTableName)
                .Replace("@(Model.StagingTable)", query.ToString())
                .Replace("@(Model.PrimaryKeyStagingJoin)", primaryKeyStagingJoin)
                .Replace("@(Model.RowNumberCondition)", "")
                .Replace("@(Model.UpdateSetStagingNames)", updateSetNames);

            // The constant parameters are attached after the text is final; their @zzzupdate_N
            // names match the SET list built above.
            cmd.Parameters.AddRange(updateSetParameters.ToArray());
        }
        else
        {
            BulkQuery bulkQuery = sqlBuilder.CreateMappingSource(context);
            IQueryable query = bulkOperation.BuildQueryable(bulkQuery);

            // Unlike the first branch, this parameter factory takes the operation's transaction;
            // it too is used only to create parameters.
            var parameterCommand = context.StagingContext.Connection.CreateCommand();
            parameterCommand.CommandTimeout = context.BulkOperation.Context.BulkCopyTimeout;
            parameterCommand.Transaction = context.BulkOperation.Transaction;

            Dictionary<string, object> updateColumns = BuildUpdateColumns(bulkOperation);
            List<ColumnMapping2> destinationColumns = bulkOperation.Context.DestinationColumns;
            List<string> keyNames = bulkOperation.Context.PrimaryKeyColumns.Select(x => x.Accessor.ToString()).ToList();

            string keyList = string.Join(",", keyNames);
            query = DynamicQuery.Select(query, "new (" + keyList + ")", new object[0]);

            var primaryKeyStagingJoin = String.Join(" AND ", keyNames.Select(x => "StagingTable." + x + " = " + "DestinationTable." + x));

            Dictionary<string, object> dicUpdateColumnPair = new Dictionary<string, object>();
            List<DbParameter> updateSetParameters = new List<DbParameter>();
            int i = 0;

            foreach (var mapPair in updateColumns)
            {
                // Here only an exact accessor match is accepted; a key with no match ends the
                // operation with an exception.
                var idMergeColumn = destinationColumns.Find(x => x.Accessor.ToString() == mapPair.Key);

                if (idMergeColumn == null)
                    throw new Exception("The destination column could not be found:" + mapPair.Key);

                if (mapPair.Value is Expression)
                {
                    ParameterExpression parameter = null;

                    ExpressionVisitorExtensions.ReplaceNodes<ParameterExpression>((Expression)mapPair.Value, p =>
                    {
                        if (p.Type == bulkOperation.EntityType)
                            parameter = p;

                        return p;
                    });

                    var typeArguments = new Type[] { bulkOperation.EntityType, ((Expression)mapPair.Value).Type };
                    var selector = Expression.Lambda((Expression)mapPair.Value, parameter);
                    // The expression is turned into SQL by a command from the operation, built
                    // over the same mapping source.
                    DbCommand commandForExpression = bulkOperation.BuildCommand(bulkQuery, typeArguments, selector);
                    string expressionSource = commandForExpression.CommandText;
                    string sqlExpression;

                    // The SELECT prefix and the FROM tail are cut away, keeping the column
                    // expression; the "AS [value]" form is checked first, so its alias goes as
                    // well.
                    if (expressionSource.IndexOf("AS [value]" + Environment.NewLine + "FROM", StringComparison.OrdinalIgnoreCase) != -1)
                        sqlExpression = expressionSource.Substring(6, expressionSource.IndexOf("AS [value]" + Environment.NewLine + "FROM", StringComparison.OrdinalIgnoreCase) - 6);
                    else
                        sqlExpression = expressionSource.Substring(6, expressionSource.IndexOf("FROM", StringComparison.OrdinalIgnoreCase) - 6);

                    // A parameter is moved over only when its name is followed by a space in the
                    // expression. It is renamed to the next @zzzupdate_N, sharing the counter with
                    // the constants, so names stay unique across all SET items.
                    foreach (DbParameter param in commandForExpression.Parameters)
                    {
                        if (sqlExpression.Contains(param.ParameterName + " "))
                        {
                            i++;

                            var newKey = "@zzzupdate_" + i.ToString();

                            sqlExpression = sqlExpression.Replace(param.ParameterName + " ", newKey + " ");

                            param.ParameterName = newKey;
                            updateSetParameters.Add(param);
                        }
                    }

                    // Clearing detaches the moved parameters from the helper command, so they can
                    // be added to the MERGE command.
                    commandForExpression.Parameters.Clear();

                    // The [t0] alias is renamed, so the expression reads the destination row in
                    // the MERGE.
                    sqlExpression = sqlExpression.Replace("[t0]", "DestinationTable");

                    dicUpdateColumnPair.Add(idMergeColumn.ColumnName, sqlExpression);
                }
                else
                {
                    i++;

                    var p = parameterCommand.CreateParameter();

                    p.ParameterName = "@zzzupdate_" + i.ToString();
                    p.Value = mapPair.Value ?? DBNull.Value;

                    updateSetParameters.Add(p);

                    dicUpdateColumnPair.Add(idMergeColumn.ColumnName, p.ParameterName);
                }
            }

            var updateSetNames = string.Join(", ", dicUpdateColumnPair.Select(pair => string.Format("{0} = {1}", pair.Key, pair.Value)));

            // The query's own parameters come with GetCommand; the SET parameters are added
            // alongside them before the text is swapped for the MERGE.
            cmd = bulkQuery.GetCommand(query);
            cmd.Parameters.AddRange(updateSetParameters.ToArray());
            cmd.CommandText = sql
                .Replace("@(Model.DestinationTableName)", bulkOperation.Context.DestinationTableName)
                .Replace("@(Model.StagingTable)", cmd.CommandText)
                .Replace("@(Model.PrimaryKeyStagingJoin)", primaryKeyStagingJoin)
                .Replace("@(Model.RowNumberCondition)", "")
                .Replace("@(Model.UpdateSetStagingNames)", updateSetNames);
        }

        // The update runs once, with no batching, and RowsAffected is the count of that single
        // MERGE.
        using (cmd)
        {
            cmd.Transaction = context.BulkTransaction;
            cmd.CommandTimeout = context.BulkOperation.Context.BulkCopyTimeout;

            var rowCount = ExecuteNonQueryWithRetry(cmd, context.BulkOperation, 0);
            context.BulkOperation.RowsAffected = rowCount;
        }
    }
}
