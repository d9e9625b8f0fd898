/*
 * Carries out bulk operations against SQL Server. It streams source items into destination or
 * staging tables with SqlBulkCopy, runs generated statements, and reads back their output rows.
 * Commands get their transaction and timeout from the context and their text from the shared
 * generator field. Their results are either executed as non-queries or loaded into a DataTable,
 * which then feeds row counts, audit entries and output values written back to source items
 * through ctx.Iterator. ExecuteNonQuery, LoadDataTable and TryBulkCopy share one retry pattern: a
 * transient DbException is handed to HandleTransientRetry with a retry counter, and any other
 * failure is logged and rethrown. Temporary tables are registered in Context.TemporaryTables after
 * creation, unregistered after a drop, and any still listed are dropped in OnItemFinished.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Linq.Expressions;
using System.Threading;
using GarbeNia;

/// <summary>
/// SQL Server implementation of the bulk operations
/// </summary>
internal class SqlServerBulkProvider : BulkOperationProcessor
{
    private readonly BulkSqlGenerator sqlGenerator = new BulkSqlGenerator();

    /// <summary>
    /// Turn the identity insert off on the destination table
    /// </summary>
    /// <param name="ctx">The context with all properties need to execute the bulk operations</param>
    public override void OnItemFailed(BulkOperationContext ctx)
    {
        // Uses its own scope from CreateConnectionScope rather than ctx.ConnectionScope, and
        // disposes it when the block ends. The command is still bound to ctx.ActiveTransaction.
        using (DisposableConnection scope = CreateConnectionScope(ctx))
        using (DbCommand cmd = scope.Connection.CreateCommand())
        {
            cmd.CommandTimeout = ctx.BulkOperation.Context.BatchTimeout;
            cmd.Transaction = ctx.ActiveTransaction;

            // Logging throughout this class is gated on IsStopwatchRequired, so when it is false
            // nothing is logged, including exceptions.
            if (ctx.BulkOperation.IsStopwatchRequired())
            {
                ctx.BulkOperation.LogExecutingCommand(cmd);
            }

            // Any exception from this statement is caught and only logged, so the caller never
            // sees a failure here and processing continues.
            try
            {
                // The table name is spliced into the text, not bound as a parameter, because SET
                // IDENTITY_INSERT takes an object name. DestinationTableName must therefore
                // already be a valid SQL Server table name.
                cmd.CommandText = "SET IDENTITY_INSERT @(Model.DestinationTableName) OFF;".Replace("@(Model.DestinationTableName)", ctx.BulkOperation.Context.DestinationTableName);
                int rowsAffected = cmd.ExecuteNonQuery();

                if (ctx.BulkOperation.IsStopwatchRequired())
                {
                    ctx.BulkOperation.LogExecutedCommand(cmd, rowsAffected.ToString());
                }
            }
            catch (Exception ex)
            {
                if (ctx.BulkOperation.IsStopwatchRequired())
                {
                    ctx.BulkOperation.LogException(ex);
                }
            }
        }
    }

    /// <summary>
    /// Prepare the command that counts the rows
    /// </summary>
    /// <param name="ctx">The context with all properties need to execute the bulk operations</param>
    /// <param name="cmd">Command to prepare</param>
    /// <returns>A command</returns>
    public override DbCommand PrepareCommand(BulkOperationContext ctx, DbCommand cmd)
    {
        // Transaction and timeout are set before the generator runs, so whatever it writes
        // executes in the active transaction with the batch timeout.
        cmd.Transaction = ctx.ActiveTransaction;
        cmd.CommandTimeout = ctx.BulkOperation.Context.BatchTimeout;
        sqlGenerator.GenerateCountCommand(ctx, cmd);
        return cmd;
    }

    /// <summary>
    /// Create a command
    /// </summary>
    /// <param name="ctx">The context with all properties need to execute the bulk operations</param>
    /// <returns>A command</returns>
    public override DbCommand PrepareCommand(BulkOperationContext ctx)
    {
        // The command comes from the context's shared connection scope. The caller owns the
        // returned command and must dispose it, as OnItemSkipped does with using.
        DbCommand cmd = ctx.ConnectionScope.Connection.CreateCommand();
        cmd.Transaction = ctx.ActiveTransaction;
        cmd.CommandTimeout = ctx.BulkOperation.Context.BatchTimeout;
        return PrepareCommand(ctx, cmd);
    }

    /// <summary>
    /// Validate that no duplicate key was found
    /// </summary>
    /// <param name="dt">Datatable with the counts</param>
    public override void OnDataTable(DataTable dt)
    {
        // Reads only the first row, so the result must have at least one row; an empty table makes
        // the indexer throw. Example: count 10 and countGroupBy 9 means two rows share a key, so
        // the exception is thrown.
        DataRow row = dt.Rows[0];
        if (Convert.ToInt32(row["countGroupBy"]) != Convert.ToInt32(row["count"]))
        {
            throw new Exception("Oops! The options `ValidateNoDuplicateKey` is enabled, and some duplicate rows with the same key were found.");
        }
    }

    /// <summary>
    /// Loads the result of the prepared command with a fresh retry counter, then hands it to
    /// OnDataTable for the comparison of count and countGroupBy.
    /// </summary>
    public override void OnItemSkipped(BulkOperationContext ctx)
    {
        using (DbCommand cmd = PrepareCommand(ctx))
        {
            DataTable dt = LoadDataTable(cmd, ctx.BulkOperation, 0);
            OnDataTable(dt);
        }
    }

    public void OnBulkOperationStarting(BulkOperation operation)
    {
    }

    /// <summary>
    /// Wait the batch delay between two batches
    /// </summary>
    public void WaitBetweenRetries(BulkOperationContext ctx, BulkOperation operation)
    {
        // Blocks the calling thread for BatchDelayInterval via Thread.Sleep. The context argument
        // is not used.
        Thread.Sleep(operation.BatchDelayInterval);
    }

    /// <summary>
    /// Create the audit entries from the output rows
    /// </summary>
    /// <param name="operation">The bulk operation</param>
    /// <param name="dt">Datatable with all columns affected</param>
    public void WriteAuditEntries(BulkOperation operation, DataTable dt)
    {
        // Each output row adds 1 to Total whatever its action, and then adds 1 to the counter for
        // its $action value. Old values come from the DestinationName + "_zzzdeleted" column and
        // new values from DestinationName + "_zzzinserted". Example: for an UPDATE row and audit
        // column Name, OldValue is Name_zzzdeleted and NewValue is Name_zzzinserted.
        foreach (DataRow row in dt.Rows)
        {
            AuditEntry entry = null;
            operation.AddRowsAffected(BulkOperation.OperationKind.Total, 1);
            string action = row["$action"].ToString();

            if (action == "INSERT")
            {
                operation.AddRowsAffected(BulkOperation.OperationKind.Inserted, 1);
                // Each entry is stamped with local time from DateTime.Now, taken separately per
                // row, so entries from one call can differ slightly.
                entry = new AuditEntry { TableName = operation.Context.DestinationTableName, Date = DateTime.Now, Action = AuditActionType.Insert, Values = new List<AuditEntryItem>() };

                foreach (ColumnMapping2 column in operation.Context.AuditColumns)
                {
                    object newValue = row[column.DestinationName + "_zzzinserted"];
                    entry.Values.Add(new AuditEntryItem { ColumnName = column.DestinationName, NewValue = newValue });
                }
            }
            else if (action == "UPDATE")
            {
                operation.AddRowsAffected(BulkOperation.OperationKind.Updated, 1);
                entry = new AuditEntry { TableName = operation.Context.DestinationTableName, Date = DateTime.Now, Action = AuditActionType.Update, Values = new List<AuditEntryItem>() };

                foreach (ColumnMapping2 column in operation.Context.AuditColumns)
                {
                    object oldValue = row[column.DestinationName + "_zzzdeleted"];
                    object newValue = row[column.DestinationName + "_zzzinserted"];
                    entry.Values.Add(new AuditEntryItem { ColumnName = column.DestinationName, OldValue = oldValue, NewValue = newValue });
                }
            }
            else if (action == "DELETE")
            {
                operation.AddRowsAffected(BulkOperation.OperationKind.Deleted, 1);
                entry = new AuditEntry { TableName = operation.Context.DestinationTableName, Date = DateTime.Now, Action = AuditActionType.Delete, Values = new List<AuditEntryItem>() };

                foreach (ColumnMapping2 column in operation.Context.AuditColumns)
                {
                    object oldValue = row[column.DestinationName + "_zzzdeleted"];
                    entry.Values.Add(new AuditEntryItem { ColumnName = column.DestinationName, OldValue = oldValue });
                }
            }
            else if (action == "SOFTDELETE")
            {
                operation.AddRowsAffected(BulkOperation.OperationKind.SoftDeleted, 1);
                entry = new AuditEntry { TableName = operation.Context.DestinationTableName, Date = DateTime.Now, Action = AuditActionType.SoftDelete, Values = new List<AuditEntryItem>() };

                foreach (ColumnMapping2 column in operation.Context.AuditColumns)
                {
                    object oldValue = row[column.DestinationName + "_zzzdeleted"];
                    object newValue = row[column.DestinationName + "_zzzinserted"];
                    entry.Values.Add(new AuditEntryItem { ColumnName = column.DestinationName, OldValue = oldValue, NewValue = newValue });
                }
            }

            // Row counters are updated even when UseAudit is false; only collecting entries into
            // AuditBag depends on it.
            if (operation.UseAudit)
            {
                operation.AuditBag.Add(entry);
            }
        }
    }

    public override DisposableConnection CreateConnectionScope(BulkOperationContext ctx)
    {
        // Each call builds a new RetryingConnectionInitializer for the operation. OnItemFailed and
        // OnItemFinished take their connection from here, not from ctx.ConnectionScope.
        return new RetryingConnectionInitializer(ctx.BulkOperation);
    }

    /// <summary>
    /// Bulk copy data from source to destination
    /// </summary>
    /// <param name="ctx">The context with all properties need to execute the bulk operations</param>
    public virtual void ExecuteBulkInsert(BulkOperationContext ctx)
    {
        // Copies source rows straight into the destination table, not a staging table, on the
        // context's connection and active transaction.
        BulkCopyToServer(ctx, ctx.ConnectionScope.Connection, ctx.ActiveTransaction);
    }

    /// <summary>
    /// Bulk copy data from source to the destination table
    /// </summary>
    /// <param name="ctx">The context with all properties need to execute the bulk operations</param>
    /// <param name="connection">Connection to use</param>
    /// <param name="transaction">Transaction to use</param>
    public void BulkCopyToServer(BulkOperationContext ctx, DbConnection connection, DbTransaction transaction)
    {
        BulkOperation operation = ctx.BulkOperation;
        // A null connection falls back to the context's scope, so callers may pass null to mean
        // the shared connection.
        if (connection == null)
        {
            connection = ctx.ConnectionScope.Connection;
        }

        // An explicit SqlBulkCopyOptions value wins. Otherwise FireTriggers is always set,
        // CheckConstraints is added unless checks are disabled, and KeepIdentity is added when
        // InsertKeepIdentity is set. Example: checks enabled and keep identity on give
        // FireTriggers | CheckConstraints | KeepIdentity.
        int options = operation.SqlBulkCopyOptions.HasValue
            ? operation.SqlBulkCopyOptions.Value
            : operation.IsCheckConstraintOnInsertDisabled
                ? (operation.InsertKeepIdentity ? (int)(SqlBulkCopyOptions.FireTriggers | SqlBulkCopyOptions.KeepIdentity) : (int)SqlBulkCopyOptions.FireTriggers)
                : (operation.InsertKeepIdentity ? (int)(SqlBulkCopyOptions.FireTriggers | SqlBulkCopyOptions.CheckConstraints | SqlBulkCopyOptions.KeepIdentity) : (int)(SqlBulkCopyOptions.FireTriggers | SqlBulkCopyOptions.CheckConstraints));

        if (operation.InsertKeepIdentity && operation.Context.Table.IdentityColumn != null)
        {
            ctx.UseMemorySource = true;
        }

        // The binder returns a dynamic object, so its members are resolved at run time. The using
        // needs the explicit IDisposable cast to dispose it.
        dynamic bulkCopy = BulkCopyBinder.CreateSqlBulkCopy(operation, connection, options, transaction);
        using ((IDisposable)bulkCopy)
        {
            bulkCopy.BatchSize = operation.Context.BatchSize;
            bulkCopy.BulkCopyTimeout = operation.Context.BatchTimeout;
            bulkCopy.DestinationTableName = operation.Context.DestinationTableName;

            // The same list feeds both ColumnMappings and ToDataReader, so mapping index i lines
            // up with reader ordinal i. Changing one list without the other would put values into
            // the wrong columns.
            List<ColumnMapping2> columns = ctx.BulkOperation.InsertKeepIdentity ? operation.Context.InsertColumnsWithIdentity : operation.Context.InsertColumns;
            for (int i = 0; i < columns.Count; i++)
            {
                ColumnMapping2 column = columns[i];
                bulkCopy.ColumnMappings.Add(i, column.DestinationColumn.Name);
            }

            // NotifyAfter is set to the batch size only when a delay is configured. No
            // SqlRowsCopied handler is attached in this method.
            if (operation.BatchDelayInterval > 0)
            {
                bulkCopy.NotifyAfter = operation.Context.BatchSize;
            }

            if (operation.IsStopwatchRequired())
            {
                operation.Log_AddLogExecutingBulkCopy(bulkCopy);
            }

            // When geography columns are marked, the reader is built through the overload that
            // takes that flag; otherwise through the plain overload. Both receive the operation's
            // cancellation token.
            bool hasGeography = SqlServerMetadataProvider.TryMarkGeographyColumns(operation, columns);
            IDataReader reader = null;
            if (hasGeography)
            {
                reader = ctx.Iterator.ToDataReader(columns.Select(x => x.Accessor), hasGeography, ctx.BulkOperation.CancellationToken);
            }
            else
            {
                reader = ctx.Iterator.ToDataReader(columns.Select(x => x.Accessor), ctx.BulkOperation.CancellationToken);
            }

            bulkCopy.WriteToServer(reader);

            if (operation.IsStopwatchRequired())
            {
                operation.Log_AddLogExecutedBulkCopy(bulkCopy);
            }
        }
    }

    /// <summary>
    /// Virtual entry point. The retry callback in LoadDataTableWithRetry calls back through here,
    /// so an override also sees every retry.
    /// </summary>
    public virtual DataTable LoadDataTable(DbCommand cmd, BulkOperation operation, int retryCount = 0)
    {
        return LoadDataTableWithRetry(cmd, operation, retryCount);
    }

    /// <summary>
    /// Fill a datatable from the command and retry on transient errors
    /// </summary>
    public DataTable LoadDataTableWithRetry(DbCommand cmd, BulkOperation operation, int retryCount = 0)
    {
        try
        {
            // A DataSet is filled rather than a single table because the command may return more
            // than one result set. MergeDataTables then reduces them to one table.
            DataSet ds = new DataSet();

            if (operation.IsStopwatchRequired())
            {
                operation.LogExecutingCommand(cmd);
            }

            using (DbDataAdapter adapter = DataAdapterFactory.CreateSqlAdapterForCommand(operation, cmd))
            {
                adapter.Fill(ds);
            }

            return MergeDataTables(ds, cmd, operation, retryCount);
        }
        catch (DbException ex)
        {
            // Only DbException is caught. A transient one is retried when RetryCount > 0 by
            // passing a callback that reruns LoadDataTable with the next retry number; every other
            // case is logged and rethrown unchanged.
            if (DbExceptionExtensions.IsTransientError(ex) && operation.RetryCount > 0)
            {
                return SqlServerMetadataProvider.HandleTransientRetry<DataTable>(operation, retryCount, ex, retry => LoadDataTable(cmd, operation, retry));
            }

            if (operation.IsStopwatchRequired())
            {
                operation.LogFailedCommand(ex);
            }

            throw;
        }
    }

    /// <summary>
    /// Merge the result sets returned by the command into one datatable
    /// </summary>
    public DataTable MergeDataTables(DataSet ds, DbCommand cmd, BulkOperation operation, int retryCount = 0)
    {
        // Defaults to the first result set. The branches below fold a second result set into it,
        // and the final check may choose a different table.
        DataTable result = ds.Tables[0];

        // First case: two result sets with a resolved output key for Update, Merge or Synchronize.
        // The second set's columns are added to the first, then its rows are joined to first-set
        // rows on ZZZ_Index.
        if (ds.Tables.Count == 2
            && operation.Context.IsOutputKeyResolved
            && (operation.Action == BulkOperationActionType.Update || operation.Action == BulkOperationActionType.Merge || operation.Action == BulkOperationActionType.Synchronize))
        {
            DataTable first = ds.Tables[0];

            foreach (DataColumn column in ds.Tables[1].Columns)
            {
                if (!first.Columns.Contains(column.ColumnName))
                {
                    first.Columns.Add(column.ColumnName, column.DataType);
                }
            }

            // Groups first-set rows by ZZZ_Index as lists, because several output rows can share
            // one source index and each of them must receive the second set's values.
            Dictionary<int, List<DataRow>> rowsByIndex = new Dictionary<int, List<DataRow>>();
            foreach (DataRow row in first.Rows)
            {
                int index = Convert.ToInt32(row["ZZZ_Index"]);
                if (!rowsByIndex.ContainsKey(index))
                {
                    rowsByIndex.Add(index, new List<DataRow>());
                }
                rowsByIndex[index].Add(row);
            }

            // Example: a second-set row with ZZZ_Index 3 overwrites every matching column of each
            // first-set row indexed 3. A second-set row with index 7 and no first-set match is
            // imported as a new row, with values copied by column name.
            foreach (DataRow row in ds.Tables[1].Rows)
            {
                int index = Convert.ToInt32(row["ZZZ_Index"]);
                if (!rowsByIndex.ContainsKey(index))
                {
                    result.ImportRow(row);
                }
                else
                {
                    foreach (DataRow existingRow in rowsByIndex[index])
                    {
                        foreach (DataColumn column in ds.Tables[1].Columns)
                        {
                            existingRow[column.ColumnName] = row[column];
                        }
                    }
                }
            }

            // Removing the folded table keeps the Count > 1 check below from selecting it instead
            // of the merged result.
            ds.Tables.RemoveAt(1);
        }
        else if (ds.Tables.Count == 2
            && operation.Action == BulkOperationActionType.Merge
            && operation.Context.OutputKeyColumns.Count == 0
            && (operation.UseAudit || operation.Context.OutputMappings.Count > 0))
        {
            // Second case: Merge with no output key columns, but with audit or output mappings.
            // The column sets are unioned and all second-set rows are appended without joining on
            // an index.
            foreach (DataColumn column in ds.Tables[1].Columns)
            {
                if (!result.Columns.Contains(column.ColumnName))
                {
                    result.Columns.Add(column.ColumnName, column.DataType);
                }
            }

            foreach (DataRow row in ds.Tables[1].Rows)
            {
                result.ImportRow(row);
            }

            ds.Tables.RemoveAt(1);
        }

        // When more than one table remains, the first table that has a ZZZ_Index column becomes
        // the result. If none has it, the first table is kept.
        if (ds.Tables.Count > 1)
        {
            foreach (DataTable table in ds.Tables)
            {
                if (table.Columns.Contains("ZZZ_Index"))
                {
                    result = table;
                    break;
                }
            }
        }

        if (operation.IsStopwatchRequired())
        {
            operation.LogExecutedCommand(cmd, result.Rows.Count.ToString() + " rows");
        }

        return result;
    }

    /// <summary>
    /// Virtual entry point, reached again by the retry callback in ExecuteNonQueryWithRetry, so an
    /// override sees every retry.
    /// </summary>
    public virtual int ExecuteNonQuery(DbCommand cmd, BulkOperation operation, int retryCount = 0)
    {
        return ExecuteNonQueryWithRetry(cmd, operation, retryCount);
    }

    /// <summary>
    /// Execute the command and retry on transient errors
    /// </summary>
    public int ExecuteNonQueryWithRetry(DbCommand cmd, BulkOperation operation, int retryCount = 0)
    {
        try
        {
            if (operation.IsStopwatchRequired())
            {
                operation.LogExecutingCommand(cmd);
            }

            // ADO.NET returns -1 here for statements that report no row count. Callers that loop
            // on a positive count, such as OnDeleteFromQuery, stop on that value.
            int rowsAffected = cmd.ExecuteNonQuery();

            if (operation.IsStopwatchRequired())
            {
                operation.LogExecutedCommand(cmd, rowsAffected.ToString());
            }

            return rowsAffected;
        }
        catch (DbException ex)
        {
            // Same retry rule as LoadDataTableWithRetry: transient errors with RetryCount > 0 are
            // retried with the next counter; anything else is logged and rethrown.
            if (DbExceptionExtensions.IsTransientError(ex) && operation.RetryCount > 0)
            {
                return SqlServerMetadataProvider.HandleTransientRetry<int>(operation, retryCount, ex, retry => ExecuteNonQuery(cmd, operation, retry));
            }

            if (operation.IsStopwatchRequired())
            {
                operation.LogFailedCommand(ex);
            }

            throw;
        }
    }

    /// <summary>
    /// Copies into the staging table once, with the retry counter starting at 0, on the context's
    /// connection and active transaction.
    /// </summary>
    public virtual void ExecuteBulkCopyOnce(BulkOperationContext ctx)
    {
        TryBulkCopy(ctx, ctx.ConnectionScope.Connection, ctx.ActiveTransaction, 0);
    }

    /// <summary>
    /// Bulk copy data from source to the staging table and retry on transient errors
    /// </summary>
    public bool TryBulkCopy(BulkOperationContext ctx, DbConnection connection, DbTransaction transaction, int retryCount = 0)
    {
        BulkOperation operation = ctx.BulkOperation;
        List<ColumnMapping2> columns;
        // A Delete copies only key columns: DeleteKeyMappings when there are any, otherwise the
        // primary key mappings. Every other action copies all staging columns.
        if (operation.Action == BulkOperationActionType.Delete)
        {
            columns = operation.Context.DeleteKeyMappings.Count > 0 ? operation.Context.DeleteKeyMappings : operation.Context.PrimaryKeyMappings;
        }
        else
        {
            columns = operation.Context.StagingColumns;
        }

        if (connection == null)
        {
            connection = ctx.ConnectionScope.Connection;
        }

        try
        {
            // On a retry (retryCount > 0), the staging table is truncated first, so rows written
            // by the failed attempt are not copied a second time.
            if (retryCount > 0)
            {
                using (DbCommand cmd = connection.CreateCommand())
                {
                    cmd.Connection = connection;
                    cmd.Transaction = transaction;
                    cmd.CommandText = "TRUNCATE TABLE " + ctx.TableName;
                    ExecuteNonQuery(cmd, operation, retryCount);
                }
            }

            // TableLock is requested only when TemporaryTableUseTableLock is set and
            // TemporaryTableIsMemory is not; otherwise no options are passed.
            int options = operation.TemporaryTableUseTableLock && !operation.TemporaryTableIsMemory ? (int)SqlBulkCopyOptions.TableLock : 0;

            dynamic bulkCopy = BulkCopyBinder.CreateSqlBulkCopy(operation, connection, options, transaction);
            using ((IDisposable)bulkCopy)
            {
                // The staging copy uses TemporaryTableInsertBatchSize rather than the context
                // batch size, but the same batch timeout.
                bulkCopy.BatchSize = operation.TemporaryTableInsertBatchSize;
                bulkCopy.BulkCopyTimeout = operation.Context.BatchTimeout;
                bulkCopy.DestinationTableName = ctx.TableName;

                for (int i = 0; i < columns.Count; i++)
                {
                    ColumnMapping2 column = columns[i];
                    // Maps reader ordinals to StagingName, not to the destination column name,
                    // because the target here is the staging table ctx.TableName.
                    bulkCopy.ColumnMappings.Add(i, column.StagingName);
                }

                if (operation.IsStopwatchRequired())
                {
                    operation.Log_AddLogExecutingBulkCopy(bulkCopy);
                }

                bool hasGeography = SqlServerMetadataProvider.TryMarkGeographyColumns(operation, columns);
                IDataReader reader = null;
                if (hasGeography)
                {
                    reader = ctx.Iterator.ToDataReader(columns.Select(x => x.Accessor), hasGeography, ctx.BulkOperation.CancellationToken);
                }
                else
                {
                    reader = ctx.Iterator.ToDataReader(columns.Select(x => x.Accessor), ctx.BulkOperation.CancellationToken);
                }

                bulkCopy.WriteToServer(reader);

                if (operation.IsStopwatchRequired())
                {
                    operation.Log_AddLogExecutedBulkCopy(bulkCopy);
                }
            }
        }
        catch (DbException ex)
        {
            if (DbExceptionExtensions.IsTransientError(ex) && operation.RetryCount > 0)
            {
                // The retry callback captures the connection already resolved above, so a retried
                // copy runs on that same connection and transaction.
                return SqlServerMetadataProvider.HandleTransientRetry<bool>(operation, retryCount, ex, retry => TryBulkCopy(ctx, connection, transaction, retry));
            }

            if (operation.IsStopwatchRequired())
            {
                operation.LogFailedCommand(ex);
            }

            throw;
        }

        return true;
    }

    /// <summary>
    /// Set the output values on the source items
    /// </summary>
    /// <param name="ctx">The context with all properties need to execute the bulk operations</param>
    /// <param name="dt">Datatable with all columns affected</param>
    internal void SetInsertedValues(BulkOperationContext ctx, DataTable dt)
    {
        BulkOperation operation = ctx.BulkOperation;
        foreach (DataRow row in dt.Rows)
        {
            // ZZZ_Index holds the position of the source item that produced this output row. Each
            // output mapping's "_zzzinserted" value is written back to that item. Example: a row
            // with ZZZ_Index 4 and mapping Id sets item 4's Id to the row's Id_zzzinserted.
            int index = Convert.ToInt32(row["ZZZ_Index"]);
            foreach (ColumnMapping2 column in operation.Context.OutputMappings)
            {
                object value = row[column.DestinationName + "_zzzinserted"];
                ctx.Iterator.SetValue(index, column.Accessor, value);
            }
        }
    }

    public override void OnItemDefault(BulkOperationContext ctx)
    {
        // The default item path performs the direct bulk copy into the destination table.
        ExecuteBulkInsert(ctx);
    }

    /// <summary>
    /// Each Before* hook asks the generator to build the statement into cmd, and each On* hook
    /// passes cmd to another generator method. The matching After* hook decides whether to read
    /// output rows or just execute.
    /// </summary>
    public override void BeforeDelete(BulkOperationContext ctx, DbCommand cmd)
    {
        sqlGenerator.GenerateDeleteCommand(ctx, cmd);
    }

    public override void OnDelete(BulkOperationContext ctx, DbCommand cmd)
    {
        sqlGenerator.ExecuteInsertOperation(ctx, cmd);
    }

    /// <summary>
    /// With a concurrency column, the output table is kept on ctx.StagingTable. Output values are
    /// written back only when the action is not Delete.
    /// </summary>
    public override void AfterDeleteData(BulkOperationContext ctx, DataTable dt)
    {
        if (ctx.BulkOperation.Context.HasConcurrencyColumn)
        {
            ctx.StagingTable = dt;
        }

        if (ctx.BulkOperation.UseAudit)
        {
            WriteAuditEntries(ctx.BulkOperation, dt);
        }

        if (ctx.BulkOperation.Context.OutputMappings.Count > 0 && ctx.BulkOperation.Action != BulkOperationActionType.Delete)
        {
            SetInsertedValues(ctx, dt);
        }
    }

    public override void AfterDelete(BulkOperationContext ctx, DbCommand cmd)
    {
        // Output rows are read only for audit or a concurrency column; without either, the
        // statement runs as a non-query and any output is discarded.
        if (ctx.BulkOperation.UseAudit || ctx.BulkOperation.Context.HasConcurrencyColumn)
        {
            DataTable dt = LoadDataTable(cmd, ctx.BulkOperation, 0);
            AfterDeleteData(ctx, dt);
        }
        else
        {
            ExecuteNonQuery(cmd, ctx.BulkOperation, 0);
        }
    }

    /// <summary>
    /// Delete in batches the rows returned by the query
    /// </summary>
    /// <param name="ctx">The context with all properties need to execute the bulk operations</param>
    public override void OnDeleteFromQuery(BulkOperationContext ctx)
    {
        // The LINQ query is projected onto the primary key columns and limited to BatchSize rows.
        // Its SQL becomes the USING source of a MERGE that deletes matched destination rows.
        BulkOperation operation = ctx.BulkOperation;
        string template = "MERGE INTO @(Model.DestinationTableName) AS DestinationTable\r\nUSING\r\n(\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin)\r\nWHEN MATCHED @(Model.RowNumberCondition)THEN\r\n    DELETE\r\n;";

        if (ctx.BulkOperation.IsCustomResolved)
        {
            throw new Exception("Invalid resolved for ResolveDeleteFromQuery");
        }

        ExecutionResult result = sqlGenerator.CreateXmlMappingSource(ctx);
        IQueryable query = operation.GetQueryable(result);
        // Each key's Accessor text is used both as a Dynamic LINQ property name and as a SQL
        // column name in the join. Example: keys Id and TenantId give "StagingTable.Id =
        // DestinationTable.Id AND StagingTable.TenantId = DestinationTable.TenantId".
        List<string> keys = operation.Context.PrimaryKeyMappings.Select(x => x.Accessor.ToString()).ToList();

        string keyList = string.Join(",", keys);
        query = DynamicQueryable.Select(query, "new (" + keyList + ")", new object[0]);
        query = DynamicQueryable.Take(query, ctx.BatchSize);
        string joinCondition = string.Join(" AND ", keys.Select(x => "StagingTable." + x + " = " + "DestinationTable." + x));

        DbCommand cmd = result.GetCommand(query);
        // The generated query text is embedded in the template, and the row-number placeholder is
        // replaced with an empty string, leaving "WHEN MATCHED THEN".
        cmd.CommandText = template.Replace("@(Model.DestinationTableName)", operation.Context.DestinationTableName)
            .Replace("@(Model.StagingTable)", cmd.CommandText)
            .Replace("@(Model.PrimaryKeyStagingJoin)", joinCondition)
            .Replace("@(Model.RowNumberCondition)", "");

        using (cmd)
        {
            cmd.Transaction = ctx.ActiveTransaction;
            cmd.CommandTimeout = ctx.BulkOperation.Context.BatchTimeout;

            bool hasMoreRows = true;
            bool isFirstBatch = true;
            int totalRowsAffected = 0;

            // The same command runs again on each pass; because matched rows are already deleted,
            // Take returns the next batch. Example: 2500 rows with batch size 1000 delete 1000,
            // 1000, 500, then 0, so there are four executions and a total of 2500.
            while (hasMoreRows)
            {
                // The delay is skipped before the first pass and applied before each later pass.
                if (!isFirstBatch && ctx.BulkOperation.BatchDelayInterval > 0)
                {
                    WaitBetweenRetries(ctx, ctx.BulkOperation);
                }

                CancellationToken cancellationToken = ctx.BulkOperation.CancellationToken;
                // Cancellation is checked before every pass, so a cancel stops the loop between
                // batches. Batches already deleted stay deleted.
                cancellationToken.ThrowIfCancellationRequested();

                isFirstBatch = false;
                int rowsAffected = ExecuteNonQuery(cmd, operation, 0);
                totalRowsAffected += rowsAffected;
                hasMoreRows = rowsAffected > 0;

                // The callback fires after every pass, including the final pass that deletes
                // nothing.
                if (ctx.BulkOperation.DeleteFromQueryExecuted != null)
                {
                    ctx.BulkOperation.DeleteFromQueryExecuted(ctx.BulkOperation);
                }
            }

            // Overwrites RowsAffected with the sum over all passes rather than adding to any
            // earlier value.
            ctx.BulkOperation.RowsAffected = totalRowsAffected;
        }
    }

    /// <summary>
    /// Drop all temporary tables created
    /// </summary>
    /// <param name="ctx">The context with all properties need to execute the bulk operations</param>
    public override void OnItemFinished(BulkOperationContext ctx)
    {
        // Drops every table still listed in TemporaryTables on a connection from
        // CreateConnectionScope. The list is copied with ToList before the loop.
        using (DisposableConnection scope = CreateConnectionScope(ctx))
        using (DbCommand cmd = scope.Connection.CreateCommand())
        {
            cmd.CommandTimeout = ctx.BulkOperation.Context.BatchTimeout;
            cmd.Transaction = ctx.ActiveTransaction;

            foreach (KeyValuePair<string, string> temporaryTable in ctx.BulkOperation.Context.TemporaryTables.ToList())
            {
                // Each drop is tried separately and its errors are swallowed, so one failed drop
                // does not stop the others. Entries are not removed from TemporaryTables here.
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

    public override void BeforeInsert(BulkOperationContext ctx, DbCommand cmd)
    {
        sqlGenerator.GenerateInsertCommand(ctx, cmd);
    }

    public override void OnInsert(BulkOperationContext ctx, DbCommand cmd)
    {
        sqlGenerator.ExecuteUpdateOperation(ctx, cmd);
    }

    public override void AfterInsertData(BulkOperationContext ctx, DataTable dt)
    {
        if (ctx.BulkOperation.UseAudit)
        {
            WriteAuditEntries(ctx.BulkOperation, dt);
        }

        if (ctx.BulkOperation.Context.OutputMappings.Count > 0 && ctx.BulkOperation.Action != BulkOperationActionType.Delete)
        {
            SetInsertedValues(ctx, dt);
        }
    }

    /// <summary>
    /// Output rows are loaded when audit is on, or when output mappings exist for a non-Delete
    /// action. Otherwise the statement runs as a non-query.
    /// </summary>
    public override void AfterInsert(BulkOperationContext ctx, DbCommand cmd)
    {
        if (ctx.BulkOperation.UseAudit
            || (ctx.BulkOperation.Context.OutputMappings.Count > 0 && ctx.BulkOperation.Action != BulkOperationActionType.Delete))
        {
            DataTable dt = LoadDataTable(cmd, ctx.BulkOperation, 0);
            AfterInsertData(ctx, dt);
        }
        else
        {
            ExecuteNonQuery(cmd, ctx.BulkOperation, 0);
        }
    }

    public override void BeforeMerge(BulkOperationContext ctx, DbCommand cmd)
    {
        sqlGenerator.GenerateMergeCommand(ctx, cmd);
    }

    public override void OnMerge(BulkOperationContext ctx, DbCommand cmd)
    {
        sqlGenerator.ExecuteMergeOperation(ctx, cmd);
    }

    /// <summary>
    /// Same handling as the update path: a concurrency column keeps the output table, audit writes
    /// entries, and output mappings write values back.
    /// </summary>
    public override void AfterMergeData(BulkOperationContext ctx, DataTable dt)
    {
        if (ctx.BulkOperation.Context.HasConcurrencyColumn)
        {
            ctx.StagingTable = dt;
        }

        if (ctx.BulkOperation.UseAudit)
        {
            WriteAuditEntries(ctx.BulkOperation, dt);
        }

        if (ctx.BulkOperation.Context.OutputMappings.Count > 0 && ctx.BulkOperation.Action != BulkOperationActionType.Delete)
        {
            SetInsertedValues(ctx, dt);
        }
    }

    public override void AfterMerge(BulkOperationContext ctx, DbCommand cmd)
    {
        if (ctx.BulkOperation.UseAudit
            || (ctx.BulkOperation.Context.OutputMappings.Count > 0 && ctx.BulkOperation.Action != BulkOperationActionType.Delete))
        {
            DataTable dt = LoadDataTable(cmd, ctx.BulkOperation, 0);
            AfterMergeData(ctx, dt);
        }
        else
        {
            ExecuteNonQuery(cmd, ctx.BulkOperation, 0);
        }
    }

    /// <summary>
    /// Delete rows missing from the source and soft delete the remaining ones
    /// </summary>
    /// <param name="ctx">The context with all properties need to execute the bulk operations</param>
    public override void OnItemStarting(BulkOperationContext ctx)
    {
        // When audit is on and the output key is resolved, the generator's delete-from-source
        // command runs once and its output rows are audited before the soft-delete step. Both
        // commands bind BulkOperation.Transaction rather than ctx.ActiveTransaction.
        if (ctx.BulkOperation.UseAudit && ctx.BulkOperation.Context.IsOutputKeyResolved)
        {
            using (DbCommand cmd = ctx.ConnectionScope.Connection.CreateCommand())
            {
                cmd.Transaction = ctx.BulkOperation.Transaction;
                cmd.CommandTimeout = ctx.BulkOperation.Context.BatchTimeout;
                sqlGenerator.GenerateDeleteFromSourceCommand(ctx, cmd);
                sqlGenerator.BindDefaultIndexParameters(ctx, cmd);

                DataTable dt = LoadDataTable(cmd, ctx.BulkOperation, 0);

                if (ctx.BulkOperation.UseAudit)
                {
                    WriteAuditEntries(ctx.BulkOperation, dt);
                }
            }
        }

        using (DbCommand cmd = ctx.ConnectionScope.Connection.CreateCommand())
        {
            cmd.Transaction = ctx.BulkOperation.Transaction;
            cmd.CommandTimeout = ctx.BulkOperation.Context.BatchTimeout;
            sqlGenerator.GenerateSynchronizeSoftDeleteCommand(ctx, cmd);
            sqlGenerator.BindDefaultIndexParameters(ctx, cmd);

            // With a soft-delete formula, hasMoreRows is always false, so the loop body runs
            // exactly once. Without it, the command repeats while a pass returns or affects rows.
            // Example: passes affecting 500, 200, then 0 rows mean three executions.
            bool hasSoftDeleteFormula = !string.IsNullOrEmpty(ctx.BulkOperation.SynchronizeSoftDeleteFormula);
            bool hasMoreRows;

            do
            {
                // Rows are loaded here only when audit is on and the output key is not resolved.
                // With a resolved key, the audit was already taken above and this command runs as
                // a non-query.
                if (ctx.BulkOperation.UseAudit && !ctx.BulkOperation.Context.IsOutputKeyResolved)
                {
                    DataTable dt = LoadDataTable(cmd, ctx.BulkOperation, 0);

                    if (ctx.BulkOperation.UseAudit)
                    {
                        WriteAuditEntries(ctx.BulkOperation, dt);
                    }

                    // Repeats while a pass returns any row, so only an empty pass stops the
                    // loop.
                    hasMoreRows = dt.Rows.Count > 0 && !hasSoftDeleteFormula;
                }
                else
                {
                    hasMoreRows = ExecuteNonQuery(cmd, ctx.BulkOperation, 0) > 0 && !hasSoftDeleteFormula;
                }
            }
            while (hasMoreRows);
        }
    }

    /// <summary>
    /// Sets transaction and timeout, then has the generator build into cmd the statement that
    /// OnPassThrough executes before registering ctx.TableName as a temporary table.
    /// </summary>
    public override DbCommand PrepareInsertCommand(BulkOperationContext ctx, DbCommand cmd)
    {
        cmd.Transaction = ctx.ActiveTransaction;
        cmd.CommandTimeout = ctx.BulkOperation.Context.BatchTimeout;
        sqlGenerator.GenerateTempTableCreateCommand(ctx, cmd);
        return cmd;
    }

    /// <summary>
    /// Creates the command on the shared connection scope; the caller disposes it.
    /// </summary>
    public override DbCommand PrepareInsertCommand(BulkOperationContext ctx)
    {
        DbCommand cmd = ctx.ConnectionScope.Connection.CreateCommand();
        cmd.Transaction = ctx.ActiveTransaction;
        cmd.CommandTimeout = ctx.BulkOperation.Context.BatchTimeout;
        return PrepareInsertCommand(ctx, cmd);
    }

    /// <summary>
    /// Create the temporary table
    /// </summary>
    /// <param name="ctx">The context with all properties need to execute the bulk operations</param>
    public override void OnPassThrough(BulkOperationContext ctx)
    {
        using (DbCommand cmd = PrepareInsertCommand(ctx))
        {
            ExecuteNonQuery(cmd, ctx.BulkOperation, 0);
            // Registers the table only after the statement succeeded, so a failed statement leaves
            // nothing for OnItemFinished to drop. TryAdd does not throw on a name that is already
            // listed.
            ctx.BulkOperation.Context.TemporaryTables.TryAdd(ctx.TableName, ctx.TableName);
        }
    }

    /// <summary>
    /// Sets transaction and timeout, then has the generator build into cmd the statement that
    /// OnSelectItem executes before unregistering ctx.TableName.
    /// </summary>
    public override DbCommand PrepareUpdateCommand(BulkOperationContext ctx, DbCommand cmd)
    {
        cmd.Transaction = ctx.ActiveTransaction;
        cmd.CommandTimeout = ctx.BulkOperation.Context.BatchTimeout;
        sqlGenerator.GenerateTempTableDropCommand(ctx, cmd);
        return cmd;
    }

    public override DbCommand PrepareUpdateCommand(BulkOperationContext ctx)
    {
        DbCommand cmd = ctx.ConnectionScope.Connection.CreateCommand();
        cmd.Transaction = ctx.ActiveTransaction;
        cmd.CommandTimeout = ctx.BulkOperation.Context.BatchTimeout;
        return PrepareUpdateCommand(ctx, cmd);
    }

    /// <summary>
    /// Drop the temporary table
    /// </summary>
    /// <param name="ctx">The context with all properties need to execute the bulk operations</param>
    public override void OnSelectItem(BulkOperationContext ctx)
    {
        using (DbCommand cmd = PrepareUpdateCommand(ctx))
        {
            // After the statement runs, the table name is removed from TemporaryTables so
            // OnItemFinished does not try to drop it again.
            ExecuteNonQuery(cmd, ctx.BulkOperation, 0);
            string removedTable;
            ctx.BulkOperation.Context.TemporaryTables.TryRemove(ctx.TableName, out removedTable);
        }
    }

    public override void OnRowItem(BulkOperationContext ctx)
    {
        // Staging copy for a single item run, starting with a retry counter of 0.
        ExecuteBulkCopyOnce(ctx);
    }

    public override void BeforeUpdate(BulkOperationContext ctx, DbCommand cmd)
    {
        sqlGenerator.GenerateUpdateCommandText(ctx, cmd);
    }

    public override void OnUpdate(BulkOperationContext ctx, DbCommand cmd)
    {
        sqlGenerator.ExecuteSynchronizeOperation(ctx, cmd);
    }

    public override void AfterUpdateData(BulkOperationContext ctx, DataTable dt)
    {
        if (ctx.BulkOperation.Context.HasConcurrencyColumn)
        {
            ctx.StagingTable = dt;
        }

        if (ctx.BulkOperation.UseAudit)
        {
            WriteAuditEntries(ctx.BulkOperation, dt);
        }

        if (ctx.BulkOperation.Context.OutputMappings.Count > 0 && ctx.BulkOperation.Action != BulkOperationActionType.Delete)
        {
            SetInsertedValues(ctx, dt);
        }
    }

    public override void AfterUpdate(BulkOperationContext ctx, DbCommand cmd)
    {
        // The same read-or-execute decision as AfterInsert and AfterMerge: output rows are loaded
        // for audit or for output mappings on a non-Delete action.
        if (ctx.BulkOperation.UseAudit
            || (ctx.BulkOperation.Context.OutputMappings.Count > 0 && ctx.BulkOperation.Action != BulkOperationActionType.Delete))
        {
            DataTable dt = LoadDataTable(cmd, ctx.BulkOperation, 0);
            AfterUpdateData(ctx, dt);
        }
        else
        {
            ExecuteNonQuery(cmd, ctx.BulkOperation, 0);
        }
    }

    /// <summary>
    /// Update the rows returned by the query with the given values
    /// </summary>
    /// <param name="ctx">The context with all properties need to execute the bulk operations</param>
    public override void OnUpdateFromQuery(BulkOperationContext ctx)
    {
        // Builds a MERGE whose USING source is the key projection of the query, with a SET list
        // from GetUpdateColumns. Unlike OnDeleteFromQuery, it has no Take and runs in a single
        // execution.
        BulkOperation operation = ctx.BulkOperation;
        string template = "MERGE INTO @(Model.DestinationTableName) AS DestinationTable\r\nUSING\r\n(\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin)\r\nWHEN MATCHED @(Model.RowNumberCondition)THEN\r\n    UPDATE\r\n    SET     @(Model.UpdateSetStagingNames)\r\n;";

        if (ctx.BulkOperation.IsCustomResolved)
        {
            throw new Exception("Invalid resolved for ResolveUpdateFromQuery");
        }

        ExecutionResult result = sqlGenerator.CreateXmlMappingSource(ctx);
        IQueryable query = operation.GetQueryable(result);

        // This command is used only as a factory for DbParameter objects for constant values; it
        // is never executed.
        DbCommand parameterCommand = ctx.ConnectionScope.Connection.CreateCommand();
        parameterCommand.CommandTimeout = ctx.BulkOperation.Context.BatchTimeout;
        parameterCommand.Transaction = ctx.BulkOperation.Transaction;

        Dictionary<string, object> updateColumns = GetUpdateColumns(operation);
        List<ColumnMapping2> stagingColumns = operation.Context.StagingColumns;

        List<string> keys = operation.Context.PrimaryKeyMappings.Select(x => x.Accessor.ToString()).ToList();
        string keyList = string.Join(",", keys);
        query = DynamicQueryable.Select(query, "new (" + keyList + ")", new object[0]);
        string joinCondition = string.Join(" AND ", keys.Select(x => "StagingTable." + x + " = " + "DestinationTable." + x));

        Dictionary<string, object> setValues = new Dictionary<string, object>();
        List<DbParameter> parameters = new List<DbParameter>();
        int parameterIndex = 0;

        foreach (KeyValuePair<string, object> updateColumn in updateColumns)
        {
            KeyValuePair<string, object> entry = updateColumn;
            // Each update key must match the Accessor text of a staging column; an unknown key
            // throws before any SQL is built.
            ColumnMapping2 column = stagingColumns.Find(x => x.Accessor.ToString() == entry.Key);
            if (column == null)
            {
                throw new Exception("The destination column could not be found:" + entry.Key);
            }

            if (entry.Value is Expression)
            {
                Expression expression = (Expression)entry.Value;
                ParameterExpression elementParameter = null;
                // The rewrite returns every parameter unchanged. It is used only to find the
                // lambda parameter whose type is the element type, so the expression can be
                // wrapped in a lambda for translation.
                ExpressionRewriteExtensions.Rewrite<ParameterExpression>(expression, parameter =>
                {
                    if (parameter.Type == operation.ElementType)
                    {
                        elementParameter = parameter;
                    }
                    return parameter;
                });

                Type[] types = new Type[] { operation.ElementType, expression.Type };
                LambdaExpression lambda = Expression.Lambda(expression, new ParameterExpression[] { elementParameter });
                DbCommand selectCommand = operation.GetSelectCommand(result, types, lambda);
                string commandText = selectCommand.CommandText;

                string selectText;
                // Substring(6, …) drops the leading "SELECT" and keeps the select list up to "AS
                // [value]" plus a newline and FROM, or up to the first FROM. Example: "SELECT
                // [t0].[Price] * @p0 AS [value]" followed by a newline and FROM yields "
                // [t0].[Price] * @p0 ".
                if (commandText.IndexOf("AS [value]" + Environment.NewLine + "FROM", StringComparison.OrdinalIgnoreCase) != -1)
                {
                    selectText = commandText.Substring(6, commandText.IndexOf("AS [value]" + Environment.NewLine + "FROM", StringComparison.OrdinalIgnoreCase) - 6);
                }
                else
                {
                    selectText = commandText.Substring(6, commandText.IndexOf("FROM", StringComparison.OrdinalIgnoreCase) - 6);
                }

                foreach (DbParameter parameter in selectCommand.Parameters)
                {
                    // Only parameters followed by a space in the text are renamed. They get
                    // @zzzupdate_N from the counter shared with constant values, so names never
                    // collide across columns. Example: a first constant takes @zzzupdate_1, and an
                    // expression's @p0 then becomes @zzzupdate_2.
                    if (selectText.Contains(parameter.ParameterName + " "))
                    {
                        parameterIndex++;
                        string parameterName = "@zzzupdate_" + parameterIndex.ToString();
                        selectText = selectText.Replace(parameter.ParameterName + " ", parameterName + " ");
                        parameter.ParameterName = parameterName;
                        parameters.Add(parameter);
                    }
                }

                // The parameters are cleared from the select command so the same DbParameter
                // objects can be added to the final command; an ADO.NET parameter can belong to
                // only one collection.
                selectCommand.Parameters.Clear();
                // The translator's table alias [t0] is replaced with DestinationTable, so the
                // expression reads the existing row inside the MERGE.
                selectText = selectText.Replace("[t0]", "DestinationTable");
                setValues.Add(column.DestinationName, selectText);
            }
            else
            {
                parameterIndex++;
                DbParameter parameter = parameterCommand.CreateParameter();
                parameter.ParameterName = "@zzzupdate_" + parameterIndex.ToString();
                // Null becomes DBNull.Value, because ADO.NET sends SQL NULL only for DBNull.
                parameter.Value = entry.Value ?? DBNull.Value;
                parameters.Add(parameter);
                setValues.Add(column.DestinationName, parameter.ParameterName);
            }
        }

        // Example: a constant for Status and an expression on Total give "Status = @zzzupdate_1,
        // Total = DestinationTable.[Total] + @zzzupdate_2".
        string setText = string.Join(", ", setValues.Select(x => string.Format("{0} = {1}", x.Key, x.Value)));

        // The command created for the key query keeps its own parameters; the update parameters
        // are appended before its text is wrapped into the template.
        DbCommand cmd = result.GetCommand(query);
        cmd.Parameters.AddRange(parameters.ToArray());
        cmd.CommandText = template.Replace("@(Model.DestinationTableName)", operation.Context.DestinationTableName)
            .Replace("@(Model.StagingTable)", cmd.CommandText)
            .Replace("@(Model.PrimaryKeyStagingJoin)", joinCondition)
            .Replace("@(Model.RowNumberCondition)", "")
            .Replace("@(Model.UpdateSetStagingNames)", setText);

        using (cmd)
        {
            cmd.Transaction = ctx.ActiveTransaction;
            cmd.CommandTimeout = ctx.BulkOperation.Context.BatchTimeout;
            int rowsAffected = ExecuteNonQuery(cmd, ctx.BulkOperation, 0);
            // RowsAffected is set to the count from this single execution.
            ctx.BulkOperation.RowsAffected = rowsAffected;
        }
    }
}
