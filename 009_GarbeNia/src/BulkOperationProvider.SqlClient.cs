/*
 * Runs SQL Server bulk work one batch at a time. It bulk-copies rows into the destination or a
 * staging table, runs statements produced by a shared command builder for insert, update, delete,
 * merge and synchronize steps, and turns LINQ queries into MERGE statements for delete-from-query
 * and update-from-query. Every command goes through ExecuteNonQuery or LoadDataTable, which log
 * when SQL timing is on and pass transient DbExceptions to a retry helper that calls the virtual
 * entry point again with the next count. Result tables flow back into the operation as
 * rows-affected counters and audit entries read from the $action column, and as generated values
 * written into batch mappings by ZZZ_Index. Batch table names go into the context's NameCache
 * after ProcessKindFour, leave it in ProcessKindSix, and FinalizeOperation drops any that remain.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Linq.Expressions;
using System.Text.RegularExpressions;
using System.Threading;
using GarbeNia;
using GarbeNia.Internal;

/// <summary>Executes bulk operations against SQL Server.</summary>
internal class SqlServerBulkProvider : BulkOperationExecutor
{
    /// <summary>
    /// One builder instance serves every call on this provider; each Before/After/Build override
    /// only asks it to write SQL text and parameters into a command that this class owns and runs.
    /// </summary>
    private readonly BulkCommandBuilder commandBuilder = new BulkCommandBuilder();

    /// <summary>
    /// Runs on a separate connection from CreateContext, disposed at the end, and switches identity
    /// insert off for the mapped destination table.
    /// </summary>
    public override void OnRowError(BulkBatch batch)
    {
        using (OwnedConnection connection = CreateContext(batch))
        using (DbCommand command = connection.Connection.CreateCommand())
        {
            command.CommandTimeout = batch.Operation.Context.Timeout;
            command.Transaction = batch.Transaction;

            if (batch.Operation.IsSqlTimingEnabled())
                batch.Operation.LogExecutingCommand(command);

            try
            {
                // The placeholder is swapped by plain string replacement, so MappedName goes into
                // the SQL text exactly as stored in the context.
                command.CommandText = "SET IDENTITY_INSERT @(Model.DestinationTableName) OFF;".Replace("@(Model.DestinationTableName)", batch.Operation.Context.MappedName);
                int affected = command.ExecuteNonQuery();

                if (batch.Operation.IsSqlTimingEnabled())
                    batch.Operation.LogExecutedCommand(command, affected.ToString());
            }
            catch (Exception ex)
            {
                // A failure is logged only when SQL timing is enabled and is never rethrown, so
                // this method returns normally even if the statement could not run.
                if (batch.Operation.IsSqlTimingEnabled())
                    batch.Operation.LogException(ex);
            }
        }
    }

    /// <summary>
    /// Reuses a command supplied by the caller, sets its transaction and timeout, and lets the
    /// builder append the count query; the caller disposes it.
    /// </summary>
    public override DbCommand BuildCommand(BulkBatch batch, DbCommand command)
    {
        command.Transaction = batch.Transaction;
        command.CommandTimeout = batch.Operation.Context.Timeout;
        commandBuilder.AppendCountQuery(batch, command);
        return command;
    }

    /// <summary>
    /// Creates the command on the batch adapter's connection and then goes through the overload
    /// above, so both paths give identical settings.
    /// </summary>
    public override DbCommand BuildCommand(BulkBatch batch)
    {
        DbCommand command = batch.Adapter.Connection.CreateCommand();
        command.Transaction = batch.Transaction;
        command.CommandTimeout = batch.Operation.Context.Timeout;
        return BuildCommand(batch, command);
    }

    /// <summary>
    /// Expects the count query result with at least one row; with zero rows the Rows[0] lookup
    /// throws before any comparison. Only the first row is read.
    /// </summary>
    public override void OnDataTableCreated(DataTable table)
    {
        DataRow row = table.Rows[0];
        // Two totals of the same data disagree only when some key occurs more than once; for
        // example count 10 with countGroupBy 9 means one key appears twice, and the operation is
        // stopped.
        if (Convert.ToInt32(row["countGroupBy"]) != Convert.ToInt32(row["count"]))
        {
            throw new Exception("Oops! The options `ValidateNoDuplicateKey` is enabled, and some duplicate rows with the same key were found.");
        }
    }

    /// <summary>
    /// Builds the count query, loads its result table and checks it for duplicate keys in one step;
    /// the command is disposed even when the check throws.
    /// </summary>
    public override void ProcessKindFive(BulkBatch batch)
    {
        using (DbCommand command = BuildCommand(batch))
        {
            DataTable table = LoadDataTable(command, batch.Operation, 0);
            OnDataTableCreated(table);
        }
    }

    public void OnBeforeOperation(BulkOperation operation)
    {
    }

    /// <summary>
    /// Blocks the calling thread for the configured delay; used between repeated executions in
    /// ProcessDeleteFromQuery.
    /// </summary>
    public void WaitBetweenBatches(BulkBatch batch, BulkOperation operation)
    {
        Thread.Sleep(operation.BatchDelayIntervalValue);
    }

    /// <summary>
    /// Each result row is counted once in Total and once more in the counter matching its $action
    /// value; a row whose $action is none of INSERT, UPDATE, DELETE or SOFTDELETE is counted only
    /// in Total.
    /// </summary>
    public void BuildAuditEntries(BulkOperation operation, DataTable table)
    {
        foreach (DataRow row in table.Rows)
        {
            AuditEntry entry = null;
            operation.AddRowsAffected(BulkOperation.RowOperationKind.Total, 1);

            // Inserted rows record identity columns with new values only, read from columns named
            // after each DefaultExpression plus the _zzzinserted suffix, e.g. Id gives
            // Id_zzzinserted.
            if (row["$action"].ToString() == "INSERT")
            {
                operation.AddRowsAffected(BulkOperation.RowOperationKind.Inserted, 1);
                entry = new AuditEntry { TableName = operation.Context.MappedName, Date = DateTime.Now, Action = AuditActionType.Insert, Values = new List<AuditEntryItem>() };
                foreach (var column in operation.Context.Identities)
                {
                    object newValue = row[column.DefaultExpression + "_zzzinserted"];
                    entry.Values.Add(new AuditEntryItem { ColumnName = column.DefaultExpression, NewValue = newValue });
                }
            }
            else if (row["$action"].ToString() == "UPDATE")
            {
                operation.AddRowsAffected(BulkOperation.RowOperationKind.Updated, 1);
                entry = new AuditEntry { TableName = operation.Context.MappedName, Date = DateTime.Now, Action = AuditActionType.Update, Values = new List<AuditEntryItem>() };
                foreach (var column in operation.Context.PrimaryKeys)
                {
                    // Updated rows record primary key columns with both sides: the value before
                    // from the _zzzdeleted column and the value after from the _zzzinserted
                    // column.
                    object oldValue = row[column.DefaultExpression + "_zzzdeleted"];
                    object newValue = row[column.DefaultExpression + "_zzzinserted"];
                    entry.Values.Add(new AuditEntryItem { ColumnName = column.DefaultExpression, OldValue = oldValue, NewValue = newValue });
                }
            }
            else if (row["$action"].ToString() == "DELETE")
            {
                operation.AddRowsAffected(BulkOperation.RowOperationKind.Deleted, 1);
                entry = new AuditEntry { TableName = operation.Context.MappedName, Date = DateTime.Now, Action = AuditActionType.Delete, Values = new List<AuditEntryItem>() };
                foreach (var column in operation.Context.PrimaryKeys)
                {
                    object oldValue = row[column.DefaultExpression + "_zzzdeleted"];
                    entry.Values.Add(new AuditEntryItem { ColumnName = column.DefaultExpression, OldValue = oldValue });
                }
            }
            else if (row["$action"].ToString() == "SOFTDELETE")
            {
                operation.AddRowsAffected(BulkOperation.RowOperationKind.SoftDeleted, 1);
                entry = new AuditEntry { TableName = operation.Context.MappedName, Date = DateTime.Now, Action = AuditActionType.SoftDelete, Values = new List<AuditEntryItem>() };
                foreach (var column in operation.Context.PrimaryKeys)
                {
                    object oldValue = row[column.DefaultExpression + "_zzzdeleted"];
                    object newValue = row[column.DefaultExpression + "_zzzinserted"];
                    entry.Values.Add(new AuditEntryItem { ColumnName = column.DefaultExpression, OldValue = oldValue, NewValue = newValue });
                }
            }

            // Counters are always updated; entries reach AuditBag only when auditing is enabled.
            if (operation.AuditEnabled)
                operation.AuditBag.Add(entry);
        }
    }

    /// <summary>
    /// Each call returns a new owned connection wrapper for the operation; callers dispose it with
    /// using.
    /// </summary>
    public override OwnedConnection CreateContext(BulkBatch batch)
    {
        return new RetryingConnectionSetup(batch.Operation);
    }

    /// <summary>
    /// Virtual entry for the plain insert path; it copies on the batch adapter's connection inside
    /// the batch transaction.
    /// </summary>
    public virtual void BulkInsertRows(BulkBatch batch)
    {
        ExecuteBulkCopy(batch, batch.Adapter.Connection, batch.Transaction);
    }

    /// <summary>
    /// A null connection falls back to the batch adapter's connection, so callers may pass only a
    /// transaction.
    /// </summary>
    public void ExecuteBulkCopy(BulkBatch batch, DbConnection connection, DbTransaction transaction)
    {
        BulkOperation operation = batch.Operation;
        if (connection == null)
            connection = batch.Adapter.Connection;

        // When SqlBulkCopyOptionsSetting is set, its value is passed as the bulk copy option flags, and the
        // computed flags are ignored. Otherwise the flags combine bits 16 and 2, and add 1 when
        // cascades are used, giving 16, 17, 18 or 19.
        int copyOptions = operation.SqlBulkCopyOptionsSetting.HasValue
            ? operation.SqlBulkCopyOptionsSetting.Value
            : operation.IsCheckConstraintOnInsertDisabled
                ? (operation.InsertKeepIdentitySetting ? 17 : 16)
                : (operation.InsertKeepIdentitySetting ? 19 : 18);

        // Flags the batch as using an external connection when identity values are kept and the
        // target table carries its own connection.
        if (operation.InsertKeepIdentitySetting && operation.Context.TargetTable.ExternalConnection != null)
            batch.IsExternalConnection = true;

        // The bulk copy object comes from a factory and is used through dynamic, so property names
        // such as BatchSize and ColumnMappings are bound only at run time.
        dynamic bulkCopy = BulkCopyCompiler.InvokeSqlBulkCopyFactory(operation, connection, copyOptions, transaction);
        using (bulkCopy)
        {
            bulkCopy.BatchSize = operation.Context.BatchSize;
            bulkCopy.BulkCopyTimeout = operation.Context.Timeout;
            bulkCopy.DestinationTableName = operation.Context.MappedName;

            // The column list depends on identity handling: SortKeys when identity values are
            // kept, otherwise ChildTables. Reader ordinals and column mappings both follow this
            // order.
            List<BulkColumnInfo> columns = batch.Operation.InsertKeepIdentitySetting ? operation.Context.SortKeys : operation.Context.ChildTables;
            // Source ordinal i maps to the schema column name of columns[i], so the data reader
            // must expose its fields in the same order as the list.
            for (int index = 0; index < columns.Count; index++)
            {
                BulkColumnInfo column = columns[index];
                bulkCopy.ColumnMappings.Add(index, column.SchemaColumn.Name);
            }

            // NotifyAfter is set to the batch size only when a delay between batches is
            // configured.
            if (operation.BatchDelayIntervalValue > 0)
                bulkCopy.NotifyAfter = operation.Context.BatchSize;

            if (operation.IsSqlTimingEnabled())
                operation.Log_AddLogExecutingBulkCopy(bulkCopy);

            // The geography flag, when set, selects the reader overload that receives it;
            // otherwise the plain converter reader is used.
            bool useGeography = SqlServerBulkProvider2.ApplyGeographyFlag(operation, columns);
            IDataReader reader = null;
            if (useGeography)
                reader = batch.Mappings.ToDataReader(columns.Select(x => x.Converter), useGeography, batch.Operation.OperationCancellation);
            else
                reader = batch.Mappings.ToDataReader(columns.Select(x => x.Converter), batch.Operation.OperationCancellation);

            // Streams every row from the mappings reader to the server; cancellation is handed to
            // the reader through OperationCancellation.
            bulkCopy.WriteToServer(reader);

            if (operation.IsSqlTimingEnabled())
                operation.Log_AddLogExecutedBulkCopy(bulkCopy);
        }
    }

    /// <summary>
    /// Virtual so that retries, which call back through this method, also reach any override.
    /// </summary>
    public virtual DataTable LoadDataTable(DbCommand command, BulkOperation operation, int retryCount = 0)
    {
        return LoadDataTableCore(command, operation, retryCount);
    }

    /// <summary>
    /// Fills a DataSet from the command, then reduces it to a single table with MergeResultTables.
    /// </summary>
    public DataTable LoadDataTableCore(DbCommand command, BulkOperation operation, int retryCount = 0)
    {
        DataTable table;
        try
        {
            var dataSet = new DataSet();

            if (operation.IsSqlTimingEnabled())
                operation.LogExecutingCommand(command);

            // The adapter is built from the command by a factory and disposed right after Fill;
            // the filled DataSet stays usable.
            using (DbDataAdapter adapter = DataAdapterFactory.CreateSqlAdapterFromCommand(operation, command))
            {
                adapter.Fill(dataSet);
            }

            table = MergeResultTables(dataSet, command, operation, retryCount);
        }
        catch (DbException ex)
        {
            // Transient errors with retries configured go to the retry helper, which calls
            // LoadDataTable again with a later count; its result replaces this attempt's.
            if (DbExceptionExtensions.IsTransientError(ex) && operation.RetryCount > 0)
                return SqlServerBulkProvider2.InvokeWithRetry<DataTable>(operation, retryCount, ex, count => LoadDataTable(command, operation, count));

            if (operation.IsSqlTimingEnabled())
                operation.LogFailedCommand(ex);

            // Errors that are not retried are logged when timing is on and rethrown with their
            // original stack.
            throw;
        }

        return table;
    }

    /// <summary>
    /// Starts from the first result set and folds a second one into it, depending on the action
    /// type and context state.
    /// </summary>
    public DataTable MergeResultTables(DataSet dataSet, DbCommand command, BulkOperation operation, int retryCount = 0)
    {
        DataTable result = dataSet.Tables[0];

        // For update, merge and synchronize on a loaded context, the second result set is joined
        // to the first by ZZZ_Index, after any columns missing from the first table are added with
        // their types.
        if (dataSet.Tables.Count == 2 && operation.Context.IsLoaded
            && (operation.ActionType == BulkOperationActionType.Update || operation.ActionType == BulkOperationActionType.Merge || operation.ActionType == BulkOperationActionType.Synchronize))
        {
            DataTable table = dataSet.Tables[0];
            foreach (DataColumn column in dataSet.Tables[1].Columns)
            {
                if (!table.Columns.Contains(column.ColumnName))
                    table.Columns.Add(column.ColumnName, column.DataType);
            }

            // Groups first-table rows by ZZZ_Index because one index can occur in several rows.
            var rowsByIndex = new Dictionary<int, List<DataRow>>();
            foreach (DataRow row in table.Rows)
            {
                int index = Convert.ToInt32(row["ZZZ_Index"]);
                if (!rowsByIndex.ContainsKey(index))
                    rowsByIndex.Add(index, new List<DataRow>());
                rowsByIndex[index].Add(row);
            }

            // A second-table row whose index is absent is appended; otherwise its values overwrite
            // every first-table row with that index. For example, rows index 3 (twice) and a
            // second row index 3 gives both updated, while a second row index 5 is imported.
            foreach (DataRow row in dataSet.Tables[1].Rows)
            {
                int index = Convert.ToInt32(row["ZZZ_Index"]);
                if (!rowsByIndex.ContainsKey(index))
                {
                    result.ImportRow(row);
                }
                else
                {
                    foreach (DataRow target in rowsByIndex[index])
                    {
                        foreach (DataColumn column in dataSet.Tables[1].Columns)
                        {
                            target[column.ColumnName] = row[column];
                        }
                    }
                }
            }

            // Dropping the merged table keeps the multiple-table check below from choosing it.
            dataSet.Tables.RemoveAt(1);
        }
        else if (dataSet.Tables.Count == 2 && operation.ActionType == BulkOperationActionType.Merge
            && operation.Context.Batches.Count == 0
            && (operation.RequiresRowsAffected || operation.Context.Filters.Count > 0))
        {
            // A merge with no batches that needs row counts or has filter columns simply appends
            // the second set's rows to the first after widening its columns.
            foreach (DataColumn column in dataSet.Tables[1].Columns)
            {
                if (!result.Columns.Contains(column.ColumnName))
                    result.Columns.Add(column.ColumnName, column.DataType);
            }

            foreach (DataRow row in dataSet.Tables[1].Rows)
            {
                result.ImportRow(row);
            }

            dataSet.Tables.RemoveAt(1);
        }

        // If more than one table remains, the first table that has a ZZZ_Index column becomes the
        // result; if none has it, the first table stays.
        if (dataSet.Tables.Count > 1)
        {
            foreach (DataTable table in dataSet.Tables)
            {
                if (table.Columns.Contains("ZZZ_Index"))
                {
                    result = table;
                    break;
                }
            }
        }

        // The logged outcome is the row count of the returned table, not the server's affected
        // count.
        if (operation.IsSqlTimingEnabled())
            operation.LogExecutedCommand(command, result.Rows.Count.ToString() + " rows");

        return result;
    }

    /// <summary>
    /// Virtual entry point; retries call back through it so an override sees each attempt.
    /// </summary>
    public virtual int ExecuteNonQuery(DbCommand command, BulkOperation operation, int retryCount = 0)
    {
        return ExecuteNonQueryCore(command, operation, retryCount);
    }

    /// <summary>
    /// Returns the affected-row count from the server, with the same log, retry and rethrow rules
    /// as LoadDataTableCore.
    /// </summary>
    public int ExecuteNonQueryCore(DbCommand command, BulkOperation operation, int retryCount = 0)
    {
        int result;
        try
        {
            if (operation.IsSqlTimingEnabled())
                operation.LogExecutingCommand(command);

            int affected = command.ExecuteNonQuery();

            if (operation.IsSqlTimingEnabled())
                operation.LogExecutedCommand(command, affected.ToString());

            result = affected;
        }
        catch (DbException ex)
        {
            // The retry helper receives the current count and the failed exception, and its
            // returned count becomes the result.
            if (DbExceptionExtensions.IsTransientError(ex) && operation.RetryCount > 0)
                return SqlServerBulkProvider2.InvokeWithRetry<int>(operation, retryCount, ex, count => ExecuteNonQuery(command, operation, count));

            if (operation.IsSqlTimingEnabled())
                operation.LogFailedCommand(ex);

            throw;
        }

        return result;
    }

    /// <summary>
    /// Copies the whole batch into batch.TableName through BulkCopyCore on the adapter connection
    /// and transaction, starting at retry count 0.
    /// </summary>
    public virtual void BulkCopyAll(BulkBatch batch)
    {
        BulkCopyCore(batch, batch.Adapter.Connection, batch.Transaction, 0);
    }

    /// <summary>
    /// Returns true once the copy finishes; failures either retry through the helper or rethrow, so
    /// false is never returned here.
    /// </summary>
    public bool BulkCopyCore(BulkBatch batch, DbConnection connection, DbTransaction transaction, int retryCount = 0)
    {
        BulkOperation operation = batch.Operation;

        List<BulkColumnInfo> columns;
        // Delete operations copy Sequences when there are any and Fallbacks otherwise; every other
        // action copies Overrides.
        if (operation.ActionType == BulkOperationActionType.Delete)
            columns = operation.Context.Sequences.Count > 0 ? operation.Context.Sequences : operation.Context.Fallbacks;
        else
            columns = operation.Context.Overrides;

        if (connection == null)
            connection = batch.Adapter.Connection;

        try
        {
            // On a retry the target table is truncated first, so rows written by the failed
            // attempt are not kept next to the new copy.
            if (retryCount > 0)
            {
                using (DbCommand command = connection.CreateCommand())
                {
                    command.Connection = connection;
                    command.Transaction = transaction;
                    command.CommandText = "TRUNCATE TABLE " + batch.TableName;
                    ExecuteNonQuery(command, operation, retryCount);
                }
            }

            object bulkCopyObject;
            // The factory receives option value 4 only when a table lock is requested and the
            // temporary table is not in memory; otherwise it receives 0.
            if (operation.UseTableLock && !operation.TemporaryTableIsMemory)
                bulkCopyObject = BulkCopyCompiler.InvokeSqlBulkCopyFactory(operation, connection, 4, transaction);
            else
                bulkCopyObject = BulkCopyCompiler.InvokeSqlBulkCopyFactory(operation, connection, 0, transaction);

            dynamic bulkCopy = bulkCopyObject;
            using (bulkCopy)
            {
                bulkCopy.BatchSize = operation.Context.RetryCount;
                bulkCopy.BulkCopyTimeout = operation.Context.Timeout;
                bulkCopy.DestinationTableName = batch.TableName;

                // Ordinal i maps to SourceName of columns[i], unlike ExecuteBulkCopy, which maps
                // to schema column names.
                for (int index = 0; index < columns.Count; index++)
                {
                    BulkColumnInfo column = columns[index];
                    bulkCopy.ColumnMappings.Add(index, column.SourceName);
                }

                if (operation.IsSqlTimingEnabled())
                    operation.Log_AddLogExecutingBulkCopy(bulkCopy);

                bool useGeography = SqlServerBulkProvider2.ApplyGeographyFlag(operation, columns);
                IDataReader reader = null;
                if (useGeography)
                    reader = batch.Mappings.ToDataReader(columns.Select(x => x.Converter), useGeography, batch.Operation.OperationCancellation);
                else
                    reader = batch.Mappings.ToDataReader(columns.Select(x => x.Converter), batch.Operation.OperationCancellation);

                // Writes all rows to batch.TableName; the truncate above is what keeps repeated
                // attempts from stacking rows.
                bulkCopy.WriteToServer(reader);

                if (operation.IsSqlTimingEnabled())
                    operation.Log_AddLogExecutedBulkCopy(bulkCopy);
            }
        }
        catch (DbException ex)
        {
            // The retry lambda reuses the same connection and transaction and passes the next
            // count, which triggers the truncate on the next attempt.
            if (DbExceptionExtensions.IsTransientError(ex) && operation.RetryCount > 0)
                return SqlServerBulkProvider2.InvokeWithRetry<bool>(operation, retryCount, ex, count => BulkCopyCore(batch, connection, transaction, count));

            if (operation.IsSqlTimingEnabled())
                operation.LogFailedCommand(ex);

            throw;
        }

        return true;
    }

    /// <summary>
    /// Writes server-generated values back into the source items: ZZZ_Index picks the item, and
    /// each Filters column is read from its _zzzinserted column, e.g. Id from Id_zzzinserted.
    /// </summary>
    internal void CopyInsertedValues(BulkBatch batch, DataTable table)
    {
        BulkOperation operation = batch.Operation;
        foreach (DataRow row in table.Rows)
        {
            int index = Convert.ToInt32(row["ZZZ_Index"]);
            foreach (BulkColumnInfo column in operation.Context.Filters)
            {
                object value = row[column.DefaultExpression + "_zzzinserted"];
                batch.Mappings.SetValue(index, column.Converter, value);
            }
        }
    }

    /// <summary>
    /// Kind zero is a straight bulk insert through the virtual BulkInsertRows.
    /// </summary>
    public override void ProcessKindZero(BulkBatch batch)
    {
        BulkInsertRows(batch);
    }

    /// <summary>
    /// The Before/After pairs let the base class build one command in two steps: first the
    /// statement text, then the parameters.
    /// </summary>
    public override void BeforeDeleteCommand(BulkBatch batch, DbCommand command)
    {
        commandBuilder.BuildDeleteCommand(batch, command);
    }

    public override void AfterDeleteCommand(BulkBatch batch, DbCommand command)
    {
        commandBuilder.ApplyParametersForInsert(batch, command);
    }

    /// <summary>
    /// Stores the result table on the batch when the context asks for it, builds audit entries when
    /// counts are needed, and copies generated values back for non-delete actions.
    /// </summary>
    public override void PrepareDeleteTable(BulkBatch batch, DataTable table)
    {
        if (batch.Operation.Context.IsTableResolved)
            batch.Table = table;

        if (batch.Operation.RequiresRowsAffected)
            BuildAuditEntries(batch.Operation, table);

        // Copying back needs Filters columns and is skipped for Delete, since deleted rows have no
        // new values to return.
        if (batch.Operation.Context.Filters.Count > 0 && batch.Operation.ActionType != BulkOperationActionType.Delete)
            CopyInsertedValues(batch, table);
    }

    /// <summary>
    /// Reads the statement as a table only when its rows are needed; otherwise runs it as a
    /// non-query for speed.
    /// </summary>
    public override void FinishDeleteCommand(BulkBatch batch, DbCommand command)
    {
        if (batch.Operation.RequiresRowsAffected || batch.Operation.Context.IsTableResolved)
        {
            DataTable table = LoadDataTable(command, batch.Operation, 0);
            PrepareDeleteTable(batch, table);
        }
        else
        {
            ExecuteNonQuery(command, batch.Operation, 0);
        }
    }

    /// <summary>
    /// Deletes rows matching a query in chunks with a MERGE whose USING source is the query limited
    /// to BatchSize rows, repeated until a run affects nothing.
    /// </summary>
    public override void ProcessDeleteFromQuery(BulkBatch batch)
    {
        BulkOperation operation = batch.Operation;
        DbCommand command;
        // The row-number condition placeholder is always replaced by an empty string below, so
        // every matched row is deleted.
        string template = "MERGE INTO @(Model.DestinationTableName) AS DestinationTable\r\nUSING\r\n(\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin)\r\nWHEN MATCHED @(Model.RowNumberCondition)THEN\r\n    DELETE\r\n;";

        // Cached operations take their SQL from the cached IQueryable; the other path builds the
        // source query through a mapping context.
        if (batch.Operation.IsCached)
        {
            // An expression containing a Where with a constant False matches no rows, so the count
            // is set to 0 and nothing is sent to the server.
            if (Regex.IsMatch(((IQueryable)batch.Operation.ExtraState).Expression.ToString(), @"\.Where\(\w+ => False\)"))
            {
                batch.Operation.RowsAffected = 0;
                return;
            }

            DbConnection connection = batch.Adapter.Connection;
            // Uses the batch transaction when there is one, else the operation's transaction.
            DbTransaction transaction = batch.Transaction ?? batch.Operation.Transaction;
            string connectionTypeName = connection.GetType().FullName;

            // Each check matches a profiling wrapper by type name and confirms the wrapped
            // connection is a SqlConnection; the branches below unwrap at most one layer.
            bool isGlimpse = connection.GetType().Name == "GlimpseDbConnection" && CoreExtensions.IsOfTypeName(ConnectionUnwrapper.UnwrapGlimpse(connection).GetType(), "SqlConnection");
            bool isProfiled = connection.GetType().Name == "ProfiledDbConnection" && CoreExtensions.IsOfTypeName(ConnectionUnwrapper.UnwrapProfiled(connection).GetType(), "SqlConnection");
            bool isHibernatingRhinos = connectionTypeName.StartsWith("HibernatingRhinos.Profiler.Appender", StringComparison.InvariantCulture) && CoreExtensions.IsOfTypeName(ConnectionUnwrapper.UnwrapHibernatingRhinos(connection).GetType(), "SqlConnection");

            // When a connection is unwrapped, its transaction is unwrapped the same way and stored
            // back on the batch, so the command at 607 gets the matching inner transaction.
            if (isGlimpse)
            {
                connection = ConnectionUnwrapper.UnwrapGlimpse(connection);
                if (transaction != null)
                {
                    transaction = TransactionWrapper.UnwrapGlimpseTransaction(transaction);
                    batch.Transaction = transaction;
                }
            }
            else if (isHibernatingRhinos)
            {
                connection = ConnectionUnwrapper.UnwrapHibernatingRhinos(connection);
                if (transaction != null)
                {
                    transaction = TransactionWrapper.UnwrapProfiledTransaction(transaction);
                    batch.Transaction = transaction;
                }
            }
            else if (isProfiled)
            {
                connection = ConnectionUnwrapper.UnwrapProfiled(connection);
                if (transaction != null)
                {
                    transaction = TransactionWrapper.UnwrapWrappedTransaction(transaction);
                    batch.Transaction = transaction;
                }
            }

            command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandTimeout = batch.Operation.Context.Timeout;

            // Only a SqlCommand is accepted, because the MERGE text and query parsing below assume
            // SQL Server.
            if (!CoreExtensions.IsOfTypeName(command.GetType(), "SqlCommand"))
                throw new Exception("Only work for SQL Server, please contact us for support more provider");

            // Parameters of the cached query are copied so its SQL text can run unchanged inside
            // the MERGE; a null value is sent as DBNull.
            foreach (Tuple<string, Type, object> queryParameter in ReadQueryParameters(batch.Operation))
            {
                DbParameter parameter = command.CreateParameter();
                parameter.ParameterName = queryParameter.Item1;
                parameter.DbType = CollectionHelpers.ToDbType(queryParameter.Item2);
                parameter.Value = queryParameter.Item3 ?? DBNull.Value;
                command.Parameters.Add(parameter);
            }

            var keys = new List<string>();
            IQueryable query = (IQueryable)batch.Operation.CachedValue;

            // Running the query limited to one row reveals the column names it returns, which
            // become the join keys for the MERGE.
            IQueryable firstQuery = DynamicQueryHelper.Take(query, 1);
            command.CommandText = firstQuery.ToString();
            // The generated SQL ending with WHERE 1 = 0 can match nothing, so the operation stops
            // with zero rows affected.
            if (command.CommandText.EndsWith("WHERE 1 = 0"))
            {
                batch.Operation.RowsAffected = 0;
                return;
            }

            DataTable table = LoadDataTable(command, batch.Operation, 0);
            // A C1 column is removed before the names become join keys, so it is not joined on.
            if (table.Columns.Contains("C1"))
                table.Columns.Remove("C1");

            // Unbracketed names get brackets, e.g. Id becomes [Id]; names already containing a
            // bracket are left as is.
            foreach (DataColumn column in table.Columns)
            {
                if (!column.ColumnName.Contains("[") && !column.ColumnName.Contains("]"))
                    column.ColumnName = "[" + column.ColumnName + "]";

                keys.Add(column.ColumnName);
            }

            // The staging query is limited to BatchSize rows, which sets how many rows each MERGE
            // execution can delete.
            query = DynamicQueryHelper.Take(query, batch.BatchSize);
            // Each key becomes StagingTable.[Id] = DestinationTable.[Id], and keys are joined with
            // AND.
            string join = string.Join(" AND ", keys.Select(x => "StagingTable." + x + " = " + "DestinationTable." + x));

            command.CommandText = template.Replace("@(Model.DestinationTableName)", operation.Context.MappedName)
                .Replace("@(Model.StagingTable)", query.ToString())
                .Replace("@(Model.PrimaryKeyStagingJoin)", join)
                .Replace("@(Model.RowNumberCondition)", "");
        }
        else
        {
            BulkDataContext context = commandBuilder.CreateMappingSource(batch);
            IQueryable query = operation.BuildSourceQuery(context);
            // Join keys come from the converter text of Warnings columns, and the source query is
            // projected to just those members.
            List<string> keys = operation.Context.Warnings.Select(x => x.Converter.ToString()).ToList();

            string select = string.Join(",", keys);
            query = DynamicQueryHelper.Select(query, "new (" + select + ")", new object[0]);
            query = DynamicQueryHelper.Take(query, batch.BatchSize);

            string join = string.Join(" AND ", keys.Select(x => "StagingTable." + x + " = " + "DestinationTable." + x));

            command = context.GetCommand(query);
            command.CommandText = template.Replace("@(Model.DestinationTableName)", operation.Context.MappedName)
                .Replace("@(Model.StagingTable)", command.CommandText)
                .Replace("@(Model.PrimaryKeyStagingJoin)", join)
                .Replace("@(Model.RowNumberCondition)", "");
        }

        // Both branches produce one command that is reused for every chunk and disposed at the
        // end.
        using (command)
        {
            // The command's transaction is reset from batch.Transaction, which the unwrap step may
            // have replaced.
            command.Transaction = batch.Transaction;
            command.CommandTimeout = batch.Operation.Context.Timeout;

            bool hasMore = true;
            bool isFirst = true;
            int total = 0;

            // Loops until a run deletes nothing: 2500 matching rows with batch size 1000 affect
            // 1000, 1000, 500, then 0, for four runs and a total of 2500.
            while (hasMore)
            {
                // The delay applies only between runs, never before the first.
                if (!isFirst && batch.Operation.BatchDelayIntervalValue > 0)
                    WaitBetweenBatches(batch, batch.Operation);

                CancellationToken cancellation = batch.Operation.OperationCancellation;
                // Cancellation is checked before each run, so a cancel stops the loop with earlier
                // chunks already deleted.
                cancellation.ThrowIfCancellationRequested();

                int affected = ExecuteNonQuery(command, operation, 0);
                total += affected;
                hasMore = affected > 0;
                isFirst = false;

                // The callback fires after every run, including the final one that deletes
                // nothing.
                if (batch.Operation.DeleteFromQueryExecuted != null)
                    batch.Operation.DeleteFromQueryExecuted.Invoke(batch.Operation);
            }

            batch.Operation.RowsAffected = total;
        }
    }

    /// <summary>
    /// Drops every table name still listed in NameCache, using its own connection, which is
    /// disposed afterwards.
    /// </summary>
    public override void FinalizeOperation(BulkBatch batch)
    {
        using (OwnedConnection connection = CreateContext(batch))
        using (DbCommand command = connection.Connection.CreateCommand())
        {
            command.CommandTimeout = batch.Operation.Context.Timeout;
            command.Transaction = batch.Transaction;

            // Iterates a snapshot of the cache, and a failure on one DROP is ignored so the
            // remaining names are still tried.
            foreach (KeyValuePair<string, string> tableName in batch.Operation.Context.NameCache.ToList())
            {
                try
                {
                    command.CommandText = "DROP TABLE " + tableName.Key;
                    command.ExecuteNonQuery();
                }
                catch (Exception)
                {
                }
            }
        }
    }

    public override void BeforeInsertCommand(BulkBatch batch, DbCommand command)
    {
        commandBuilder.BuildInsertCommand(batch, command);
    }

    public override void AfterInsertCommand(BulkBatch batch, DbCommand command)
    {
        commandBuilder.ApplyParametersForUpdate(batch, command);
    }

    /// <summary>
    /// Same follow-up as PrepareDeleteTable except that the result table is never stored on the
    /// batch.
    /// </summary>
    public override void OnInsertTableLoaded(BulkBatch batch, DataTable table)
    {
        if (batch.Operation.RequiresRowsAffected)
            BuildAuditEntries(batch.Operation, table);

        if (batch.Operation.Context.Filters.Count > 0 && batch.Operation.ActionType != BulkOperationActionType.Delete)
            CopyInsertedValues(batch, table);
    }

    public override void FinishInsertCommand(BulkBatch batch, DbCommand command)
    {
        // A table is loaded only when counts are needed or when generated values must be copied
        // back for a non-delete action.
        if (batch.Operation.RequiresRowsAffected
            || (batch.Operation.Context.Filters.Count > 0 && batch.Operation.ActionType != BulkOperationActionType.Delete))
        {
            DataTable table = LoadDataTable(command, batch.Operation, 0);
            OnInsertTableLoaded(batch, table);
        }
        else
        {
            ExecuteNonQuery(command, batch.Operation, 0);
        }
    }

    public override void BeforeMergeCommand(BulkBatch batch, DbCommand command)
    {
        commandBuilder.BuildMergeCommand(batch, command);
    }

    public override void AfterMergeCommand(BulkBatch batch, DbCommand command)
    {
        commandBuilder.ApplyParametersForMerge(batch, command);
    }

    /// <summary>
    /// Stores the table when the context asks for it, then audits and copies back values just like
    /// the other handlers.
    /// </summary>
    public override void OnMergeTableLoaded(BulkBatch batch, DataTable table)
    {
        if (batch.Operation.Context.IsTableResolved)
            batch.Table = table;

        if (batch.Operation.RequiresRowsAffected)
            BuildAuditEntries(batch.Operation, table);

        if (batch.Operation.Context.Filters.Count > 0 && batch.Operation.ActionType != BulkOperationActionType.Delete)
            CopyInsertedValues(batch, table);
    }

    public override void FinishMergeCommand(BulkBatch batch, DbCommand command)
    {
        if (batch.Operation.RequiresRowsAffected
            || (batch.Operation.Context.Filters.Count > 0 && batch.Operation.ActionType != BulkOperationActionType.Delete))
        {
            DataTable table = LoadDataTable(command, batch.Operation, 0);
            OnMergeTableLoaded(batch, table);
        }
        else
        {
            ExecuteNonQuery(command, batch.Operation, 0);
        }
    }

    /// <summary>
    /// For synchronize, optionally loads the rows removed by the delete step for auditing, then
    /// runs the soft-delete command in a loop.
    /// </summary>
    public override void ProcessSynchronizeOperation(BulkBatch batch)
    {
        // The audit-only pass runs only for a loaded context that needs counts; it uses the
        // operation's transaction rather than the batch's.
        if (batch.Operation.RequiresRowsAffected && batch.Operation.Context.IsLoaded)
        {
            using (DbCommand command = batch.Adapter.Connection.CreateCommand())
            {
                command.Transaction = batch.Operation.Transaction;
                command.CommandTimeout = batch.Operation.Context.Timeout;
                commandBuilder.BuildSynchronizeDeleteCommand(batch, command);
                commandBuilder.SetRowLimitParameters(batch, command);

                DataTable table = LoadDataTable(command, batch.Operation, 0);
                if (batch.Operation.RequiresRowsAffected)
                    BuildAuditEntries(batch.Operation, table);
            }
        }

        // Builds the soft-delete command with row-limit parameters, so each run handles a bounded
        // number of rows.
        using (DbCommand command = batch.Adapter.Connection.CreateCommand())
        {
            command.Transaction = batch.Operation.Transaction;
            command.CommandTimeout = batch.Operation.Context.Timeout;
            commandBuilder.BuildSoftDeleteCommand(batch, command);
            commandBuilder.SetRowLimitParameters(batch, command);

            // With a soft-delete formula the loop body runs once; without one it repeats while
            // runs still affect rows.
            bool isSoftDelete = !string.IsNullOrEmpty(batch.Operation.SynchronizeSoftDeleteFormula);
            bool hasMore = true;

            while (hasMore)
            {
                hasMore = false;

                if (batch.Operation.RequiresRowsAffected && !batch.Operation.Context.IsLoaded)
                {
                    DataTable table = LoadDataTable(command, batch.Operation, 0);
                    if (batch.Operation.RequiresRowsAffected)
                        BuildAuditEntries(batch.Operation, table);

                    // When counts are needed and the context is not loaded, rows are read as a
                    // table for auditing, and the table's row count decides whether to repeat.
                    hasMore = table.Rows.Count > 0 && !isSoftDelete;
                }
                else
                {
                    hasMore = ExecuteNonQuery(command, batch.Operation, 0) > 0 && !isSoftDelete;
                }
            }
        }
    }

    /// <summary>
    /// Same pattern as BuildCommand, but the builder writes the temporary-table statement.
    /// </summary>
    public override DbCommand BuildUpdateCommand(BulkBatch batch, DbCommand command)
    {
        command.Transaction = batch.Transaction;
        command.CommandTimeout = batch.Operation.Context.Timeout;
        commandBuilder.BuildTemporaryTableCommand(batch, command);
        return command;
    }

    public override DbCommand BuildUpdateCommand(BulkBatch batch)
    {
        DbCommand command = batch.Adapter.Connection.CreateCommand();
        command.Transaction = batch.Transaction;
        command.CommandTimeout = batch.Operation.Context.Timeout;
        return BuildUpdateCommand(batch, command);
    }

    /// <summary>
    /// Runs the statement, then records batch.TableName in NameCache so FinalizeOperation drops it
    /// if it is still listed.
    /// </summary>
    public override void ProcessKindFour(BulkBatch batch)
    {
        using (DbCommand command = BuildUpdateCommand(batch))
        {
            ExecuteNonQuery(command, batch.Operation, 0);
            batch.Operation.Context.NameCache.TryAdd(batch.TableName, batch.TableName);
        }
    }

    /// <summary>
    /// Same pattern again; the builder writes the cleanup statement.
    /// </summary>
    public override DbCommand BuildDeleteCommand(BulkBatch batch, DbCommand command)
    {
        command.Transaction = batch.Transaction;
        command.CommandTimeout = batch.Operation.Context.Timeout;
        commandBuilder.BuildCleanupCommand(batch, command);
        return command;
    }

    public override DbCommand BuildDeleteCommand(BulkBatch batch)
    {
        DbCommand command = batch.Adapter.Connection.CreateCommand();
        command.Transaction = batch.Transaction;
        command.CommandTimeout = batch.Operation.Context.Timeout;
        return BuildDeleteCommand(batch, command);
    }

    /// <summary>
    /// After the cleanup statement runs, the name is removed from NameCache so FinalizeOperation
    /// does not drop it again.
    /// </summary>
    public override void ProcessKindSix(BulkBatch batch)
    {
        using (DbCommand command = BuildDeleteCommand(batch))
        {
            ExecuteNonQuery(command, batch.Operation, 0);
            string removed;
            batch.Operation.Context.NameCache.TryRemove(batch.TableName, out removed);
        }
    }

    /// <summary>
    /// Kind seven copies the batch into its staging table through BulkCopyAll.
    /// </summary>
    public override void ProcessKindSeven(BulkBatch batch)
    {
        BulkCopyAll(batch);
    }

    /// <summary>
    /// The builder's Before/After methods are paired by name only: this update step applies the
    /// synchronize parameters.
    /// </summary>
    public override void BeforeUpdateCommand(BulkBatch batch, DbCommand command)
    {
        commandBuilder.BuildUpdateCommand(batch, command);
    }

    public override void AfterUpdateCommand(BulkBatch batch, DbCommand command)
    {
        commandBuilder.ApplyParametersForSynchronize(batch, command);
    }

    /// <summary>
    /// Stores the table when asked, then audits and copies back generated values like the other
    /// handlers.
    /// </summary>
    public override void OnUpdateTableLoaded(BulkBatch batch, DataTable table)
    {
        if (batch.Operation.Context.IsTableResolved)
            batch.Table = table;

        if (batch.Operation.RequiresRowsAffected)
            BuildAuditEntries(batch.Operation, table);

        if (batch.Operation.Context.Filters.Count > 0 && batch.Operation.ActionType != BulkOperationActionType.Delete)
            CopyInsertedValues(batch, table);
    }

    public override void FinishUpdateCommand(BulkBatch batch, DbCommand command)
    {
        if (batch.Operation.RequiresRowsAffected
            || (batch.Operation.Context.Filters.Count > 0 && batch.Operation.ActionType != BulkOperationActionType.Delete))
        {
            DataTable table = LoadDataTable(command, batch.Operation, 0);
            OnUpdateTableLoaded(batch, table);
        }
        else
        {
            ExecuteNonQuery(command, batch.Operation, 0);
        }
    }

    /// <summary>
    /// Updates rows matching a query with a single MERGE whose SET clause mixes parameter values
    /// and SQL expressions taken from translated LINQ lambdas.
    /// </summary>
    public override void ProcessUpdateFromQuery(BulkBatch batch)
    {
        BulkOperation operation = batch.Operation;
        DbCommand command;
        // Unlike the delete template, this one has an UpdateSetStagingNames slot, which is filled
        // with the joined assignment list.
        string template = "MERGE INTO @(Model.DestinationTableName) AS DestinationTable\r\nUSING\r\n(\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin)\r\nWHEN MATCHED @(Model.RowNumberCondition)THEN\r\n    UPDATE\r\n    SET     @(Model.UpdateSetStagingNames)\r\n;";

        // As in the delete version, a Where with constant False or SQL ending in WHERE 1 = 0 ends
        // with zero rows and no update is sent.
        if (batch.Operation.IsCached)
        {
            if (Regex.IsMatch(((IQueryable)batch.Operation.ExtraState).Expression.ToString(), @"\.Where\(\w+ => False\)"))
            {
                batch.Operation.RowsAffected = 0;
                return;
            }

            DbConnection connection = batch.Adapter.Connection;
            // The transaction choice and unwrapping below are the same as in
            // ProcessDeleteFromQuery.
            DbTransaction transaction = batch.Transaction ?? batch.Operation.Transaction;
            string connectionTypeName = connection.GetType().FullName;

            bool isGlimpse = connection.GetType().Name == "GlimpseDbConnection" && CoreExtensions.IsOfTypeName(ConnectionUnwrapper.UnwrapGlimpse(connection).GetType(), "SqlConnection");
            bool isProfiled = connection.GetType().Name == "ProfiledDbConnection" && CoreExtensions.IsOfTypeName(ConnectionUnwrapper.UnwrapProfiled(connection).GetType(), "SqlConnection");
            bool isHibernatingRhinos = connectionTypeName.StartsWith("HibernatingRhinos.Profiler.Appender", StringComparison.InvariantCulture) && CoreExtensions.IsOfTypeName(ConnectionUnwrapper.UnwrapHibernatingRhinos(connection).GetType(), "SqlConnection");

            if (isGlimpse)
            {
                connection = ConnectionUnwrapper.UnwrapGlimpse(connection);
                if (transaction != null)
                {
                    transaction = TransactionWrapper.UnwrapGlimpseTransaction(transaction);
                    batch.Transaction = transaction;
                }
            }
            else if (isHibernatingRhinos)
            {
                connection = ConnectionUnwrapper.UnwrapHibernatingRhinos(connection);
                if (transaction != null)
                {
                    transaction = TransactionWrapper.UnwrapProfiledTransaction(transaction);
                    batch.Transaction = transaction;
                }
            }
            else if (isProfiled)
            {
                connection = ConnectionUnwrapper.UnwrapProfiled(connection);
                if (transaction != null)
                {
                    transaction = TransactionWrapper.UnwrapWrappedTransaction(transaction);
                    batch.Transaction = transaction;
                }
            }

            command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandTimeout = batch.Operation.Context.Timeout;

            if (!CoreExtensions.IsOfTypeName(command.GetType(), "SqlCommand"))
                throw new Exception("Only work for SQL Server, please contact us for support more provider");

            foreach (Tuple<string, Type, object> queryParameter in ReadQueryParameters(batch.Operation))
            {
                DbParameter parameter = command.CreateParameter();
                parameter.ParameterName = queryParameter.Item1;
                parameter.DbType = CollectionHelpers.ToDbType(queryParameter.Item2);
                // DateTime parameters are widened to DateTime2 so they keep full .NET precision
                // and range.
                if (parameter.DbType == DbType.DateTime)
                    parameter.DbType = DbType.DateTime2;
                parameter.Value = queryParameter.Item3 ?? DBNull.Value;
                command.Parameters.Add(parameter);
            }

            IQueryable query = (IQueryable)batch.Operation.CachedValue;
            // Maps update targets to values: each value is either a constant for a parameter or an
            // Expression turned into SQL.
            Dictionary<string, object> updateValues = BuildUpdateDictionary(operation);
            List<BulkColumnInfo> columns = operation.Context.Overrides;

            // Used only as a parameter factory; its parameters are moved to the main command, and
            // the command itself is never run.
            DbCommand valueCommand = connection.CreateCommand();
            valueCommand.Transaction = transaction;
            valueCommand.CommandTimeout = batch.Operation.Context.Timeout;

            var setValues = new Dictionary<string, object>();
            var valueParameters = new List<DbParameter>();
            int parameterIndex = 0;
            var expressionParameters = new List<Tuple<string, Type, object>>();
            int valueIndex = 0;

            foreach (KeyValuePair<string, object> pair in updateValues)
            {
                // valueIndex counts every update entry and is used to suffix expression parameter
                // names, so equal names from different expressions don't collide.
                valueIndex++;

                // Column lookup has three steps: exact converter text, then a two-part converter
                // whose first part equals the key, then for keys with an underscore the converter
                // text with dots turned to underscores, e.g. key Address_City matches
                // Address.City.
                BulkColumnInfo column = columns.Find(x => x.Converter.ToString() == pair.Key);
                if (column == null)
                {
                    // SingleOrDefault throws when more than one column matches, so an ambiguous
                    // key fails here instead of picking a column.
                    column = columns.Where(x => x.Converter.ToString().Split('.').Length == 2)
                        .SingleOrDefault(x => x.Converter.ToString().Split('.')[0] == pair.Key);

                    if (column == null)
                    {
                        if (pair.Key.Contains("_"))
                            column = columns.SingleOrDefault(x => x.Converter.ToString().Replace(".", "_") == pair.Key);

                        if (column == null)
                            throw new Exception("The destination column could not be found:" + pair.Key);
                    }
                }

                if (pair.Value is Expression)
                {
                    ParameterExpression parameter = null;
                    Expression expression = (Expression)pair.Value;

                    // The visitor returns every node unchanged and only captures the parameter of
                    // the entity type, which becomes the lambda parameter.
                    ExpressionExtensions.Replace<ParameterExpression>(expression, x =>
                    {
                        if (x.Type == operation.EntityType)
                            parameter = x;
                        return x;
                    });

                    Type[] types = new Type[] { operation.EntityType, expression.Type };
                    LambdaExpression lambda = Expression.Lambda(expression, parameter);
                    // Builds and invokes Queryable.Select over ExtraState with the lambda, so the
                    // query provider translates the expression to SQL text.
                    object selectQuery = Expression.Lambda(Expression.Call(typeof(Queryable), "Select", types, Expression.Constant(operation.ExtraState), lambda)).Compile().DynamicInvoke();
                    string sql = ((IQueryable)selectQuery).ToString();
                    List<Tuple<string, Type, object>> selectParameters = ReadQueryParameters((IQueryable)selectQuery);

                    string setSql;
                    // After the six characters of SELECT, a projection starting with a parenthesis
                    // whose last closing parenthesis comes right before an AS alias is taken
                    // whole, from the first ( to the last ).
                    if (sql.Substring(6).Trim().StartsWith("(", StringComparison.OrdinalIgnoreCase) && sql.LastIndexOf(")") == sql.LastIndexOf(") AS "))
                    {
                        int start = sql.IndexOf("(");
                        int end = sql.LastIndexOf(")");
                        setSql = sql.Substring(start, end - start + 1);
                    }
                    else
                    {
                        // Otherwise the projection ends at the first FROM form found, tried in
                        // order; for example SELECT [Extent1].[Price] + 1 AS [C1] followed by a
                        // newline and FROM gives [Extent1].[Price] + 1 after the split on AS [.
                        int length = sql.IndexOf("AS [value]" + Environment.NewLine + "FROM", StringComparison.OrdinalIgnoreCase) != -1
                            ? sql.IndexOf("AS [value]" + Environment.NewLine + "FROM", StringComparison.OrdinalIgnoreCase) - 6
                            : sql.IndexOf(Environment.NewLine + "    FROM", StringComparison.OrdinalIgnoreCase) != -1
                                ? sql.IndexOf(Environment.NewLine + "    FROM", StringComparison.OrdinalIgnoreCase) - 6
                                : sql.IndexOf(Environment.NewLine + "FROM", StringComparison.OrdinalIgnoreCase) != -1
                                    ? sql.IndexOf(Environment.NewLine + "FROM", StringComparison.OrdinalIgnoreCase) - 6
                                    : sql.IndexOf("FROM", StringComparison.OrdinalIgnoreCase) - 6;

                        setSql = sql.Substring(6, length).Split(new string[] { " AS [" }, StringSplitOptions.None)[0];
                        setSql = setSql.Replace("AS [C1]", "");
                    }

                    // The query's table aliases are rewritten to DestinationTable so the
                    // expression refers to the MERGE target row.
                    setSql = setSql.Replace("[Extent1]", "DestinationTable")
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

                    foreach (Tuple<string, Type, object> selectParameter in selectParameters)
                    {
                        // For example p__linq__0 in the second update entry becomes p__linq__0_2;
                        // only parameters that appear in the extracted SQL are kept.
                        string parameterName = selectParameter.Item1 + "_" + valueIndex.ToString();
                        if (setSql.Contains(selectParameter.Item1))
                        {
                            expressionParameters.Add(new Tuple<string, Type, object>(parameterName, selectParameter.Item2, selectParameter.Item3));
                            setSql = setSql.Replace(selectParameter.Item1, parameterName);
                        }
                    }

                    // Removes a trailing alias, e.g. (x) AS [C1] becomes (x).
                    if (setSql.LastIndexOf('[') != -1 && setSql.Substring(0, setSql.LastIndexOf('[')).EndsWith(" AS ", StringComparison.InvariantCulture))
                        setSql = setSql.Substring(0, setSql.LastIndexOf('[') - 4);

                    // Keys by DefaultExpression, so two entries that resolve to the same column
                    // throw on Add.
                    setValues.Add(column.DefaultExpression, setSql);
                }
                else
                {
                    // parameterIndex counts only constant values, giving @zzzupdate_1,
                    // @zzzupdate_2 and so on.
                    parameterIndex++;
                    DbParameter valueParameter = valueCommand.CreateParameter();
                    valueParameter.ParameterName = "@zzzupdate_" + parameterIndex.ToString();
                    valueParameter.Value = pair.Value ?? DBNull.Value;
                    valueParameters.Add(valueParameter);

                    // The parameter's SqlDbType is inferred from its value; a DateTime result is
                    // widened to DateTime2 through dynamic access.
                    if ((SqlDbType)((dynamic)valueParameter).SqlDbType == SqlDbType.DateTime)
                        ((dynamic)valueParameter).SqlDbType = SqlDbType.DateTime2;

                    setValues.Add(column.DefaultExpression, valueParameter.ParameterName);
                }
            }

            // Each assignment reads as name = value, e.g. [Price] = @zzzupdate_1, with the name
            // passed through BracketIdentifier.
            string setClause = string.Join(", ", setValues.Select(x => string.Format("{0} = {1}", SqlServerBulkProvider2.BracketIdentifier(x.Key), x.Value)));

            var keys = new List<string>();
            // The one-row probe finds the key columns, as in the delete version.
            IQueryable firstQuery = DynamicQueryHelper.Take(query, 1);
            command.CommandText = firstQuery.ToString();
            if (command.CommandText.EndsWith("WHERE 1 = 0"))
            {
                batch.Operation.RowsAffected = 0;
                return;
            }

            DataTable table = LoadDataTable(command, batch.Operation, 0);
            if (table.Columns.Contains("C1"))
                table.Columns.Remove("C1");

            foreach (DataColumn column in table.Columns)
            {
                if (!column.ColumnName.Contains("[") && !column.ColumnName.Contains("]"))
                    column.ColumnName = "[" + column.ColumnName + "]";

                keys.Add(column.ColumnName);
            }

            // Expression parameters are added to the main command unless a parameter with that
            // name is already there from the query's own parameters.
            if (expressionParameters.Count > 0)
            {
                foreach (Tuple<string, Type, object> expressionParameter in expressionParameters)
                {
                    if (!command.Parameters.Contains(expressionParameter.Item1))
                    {
                        DbParameter parameter = command.CreateParameter();
                        parameter.ParameterName = expressionParameter.Item1;
                        parameter.DbType = CollectionHelpers.ToDbType(expressionParameter.Item2);
                        if (parameter.DbType == DbType.DateTime)
                            parameter.DbType = DbType.DateTime2;
                        parameter.Value = expressionParameter.Item3 ?? DBNull.Value;
                        command.Parameters.Add(parameter);
                    }
                }
            }

            // The join is built from the probed key columns.
            string join = string.Join(" AND ", keys.Select(x => "StagingTable." + x + " = " + "DestinationTable." + x));

            command.CommandText = template.Replace("@(Model.DestinationTableName)", operation.Context.MappedName)
                .Replace("@(Model.StagingTable)", query.ToString())
                .Replace("@(Model.PrimaryKeyStagingJoin)", join)
                .Replace("@(Model.RowNumberCondition)", "")
                .Replace("@(Model.UpdateSetStagingNames)", setClause);
            // Constant-value parameters are attached last, after the final text is set.
            command.Parameters.AddRange(valueParameters.ToArray());
        }
        else
        {
            // The uncached path builds the source query through the mapping context and joins on
            // the Warnings converter keys, as in the delete version.
            BulkDataContext context = commandBuilder.CreateMappingSource(batch);
            IQueryable query = operation.BuildSourceQuery(context);

            DbCommand valueCommand = batch.Adapter.Connection.CreateCommand();
            valueCommand.CommandTimeout = batch.Operation.Context.Timeout;
            valueCommand.Transaction = batch.Operation.Transaction;

            Dictionary<string, object> updateValues = BuildUpdateDictionary(operation);
            List<BulkColumnInfo> columns = operation.Context.Overrides;
            List<string> keys = operation.Context.Warnings.Select(x => x.Converter.ToString()).ToList();

            string select = string.Join(",", keys);
            query = DynamicQueryHelper.Select(query, "new (" + select + ")", new object[0]);

            string join = string.Join(" AND ", keys.Select(x => "StagingTable." + x + " = " + "DestinationTable." + x));

            var setValues = new Dictionary<string, object>();
            var valueParameters = new List<DbParameter>();
            int parameterIndex = 0;

            foreach (KeyValuePair<string, object> pair in updateValues)
            {
                // This path accepts only an exact converter text match and throws otherwise.
                BulkColumnInfo column = columns.Find(x => x.Converter.ToString() == pair.Key);
                if (column == null)
                    throw new Exception("The destination column could not be found:" + pair.Key);

                if (pair.Value is Expression)
                {
                    ParameterExpression parameter = null;
                    Expression expression = (Expression)pair.Value;

                    ExpressionExtensions.Replace<ParameterExpression>(expression, x =>
                    {
                        if (x.Type == operation.EntityType)
                            parameter = x;
                        return x;
                    });

                    Type[] types = new Type[] { operation.EntityType, expression.Type };
                    LambdaExpression lambda = Expression.Lambda(expression, parameter);
                    // The operation builds a select command for the lambda; its text is cut after
                    // SELECT and up to FROM or AS [value] plus FROM.
                    DbCommand selectCommand = operation.BuildSelectCommand(context, types, lambda);
                    string sql = selectCommand.CommandText;

                    string setSql = sql.IndexOf("AS [value]" + Environment.NewLine + "FROM", StringComparison.OrdinalIgnoreCase) != -1
                        ? sql.Substring(6, sql.IndexOf("AS [value]" + Environment.NewLine + "FROM", StringComparison.OrdinalIgnoreCase) - 6)
                        : sql.Substring(6, sql.IndexOf("FROM", StringComparison.OrdinalIgnoreCase) - 6);

                    foreach (DbParameter selectParameter in selectCommand.Parameters)
                    {
                        // Only parameters followed by a space are renamed to the shared
                        // @zzzupdate_N series, so constant and expression parameters never share a
                        // name.
                        if (setSql.Contains(selectParameter.ParameterName + " "))
                        {
                            parameterIndex++;
                            string parameterName = "@zzzupdate_" + parameterIndex.ToString();
                            setSql = setSql.Replace(selectParameter.ParameterName + " ", parameterName + " ");
                            selectParameter.ParameterName = parameterName;
                            valueParameters.Add(selectParameter);
                        }
                    }

                    // Clears the select command's collection so the moved parameter objects can be
                    // added to the MERGE command at 1178.
                    selectCommand.Parameters.Clear();
                    // The select's [t0] alias is rewritten to DestinationTable.
                    setSql = setSql.Replace("[t0]", "DestinationTable");
                    setValues.Add(column.DefaultExpression, setSql);
                }
                else
                {
                    parameterIndex++;
                    DbParameter valueParameter = valueCommand.CreateParameter();
                    valueParameter.ParameterName = "@zzzupdate_" + parameterIndex.ToString();
                    valueParameter.Value = pair.Value ?? DBNull.Value;
                    valueParameters.Add(valueParameter);
                    setValues.Add(column.DefaultExpression, valueParameter.ParameterName);
                }
            }

            // Here the key is used as DefaultExpression gives it, without BracketIdentifier.
            string setClause = string.Join(", ", setValues.Select(x => string.Format("{0} = {1}", x.Key, x.Value)));

            // The context's command for the projected query supplies both the staging SQL text and
            // the query's own parameters.
            command = context.GetCommand(query);
            command.Parameters.AddRange(valueParameters.ToArray());
            command.CommandText = template.Replace("@(Model.DestinationTableName)", operation.Context.MappedName)
                .Replace("@(Model.StagingTable)", command.CommandText)
                .Replace("@(Model.PrimaryKeyStagingJoin)", join)
                .Replace("@(Model.RowNumberCondition)", "")
                .Replace("@(Model.UpdateSetStagingNames)", setClause);
        }

        using (command)
        {
            command.Transaction = batch.Transaction;
            command.CommandTimeout = batch.Operation.Context.Timeout;
            // Unlike delete, the update runs once, and the server's affected count becomes
            // RowsAffected.
            int affected = ExecuteNonQuery(command, batch.Operation, 0);
            batch.Operation.RowsAffected = affected;
        }
    }
}
