/*
 * Runs the SQL Server side of bulk operations by overriding BulkOperationExecutor2 members. Rows
 * are copied with a dynamically created bulk copy object, either straight into the destination
 * table or into a temporary staging table. Insert, merge, update, delete and synchronize commands
 * get their SQL text from one shared BulkSqlBuilder, and their result tables are turned into row
 * counts, audit entries and output values written back to the source entities. Each After*Command
 * method either fetches a result table and passes it to the matching On*Result method, or just
 * executes the command. FetchDataTable, ExecuteCommandWithRetry and BulkCopyWithRetry retry
 * transient DbExceptions by calling themselves again with the next retry count. The context's
 * TemporaryTables dictionary is shared state: OnInsertAction adds a name, OnMergeAction removes
 * it, and OnActionFailed drops whatever is left.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Threading;
using GarbeNia;

/// <summary>
/// Bulk operation provider for SQL Server.
/// </summary>
internal class BulkOperationProvider : BulkOperationExecutor2
{
    /// <summary>
    /// Bit flags for the bulk copy options value. ExecuteBulkCopy and BulkCopyWithRetry combine
    /// them with |, so each one must stay a distinct power of two.
    /// </summary>
    private const int BulkCopyKeepIdentity = 1;
    private const int BulkCopyCheckConstraints = 2;
    private const int BulkCopyTableLock = 4;
    private const int BulkCopyFireTriggers = 16;

    /// <summary>
    /// One builder serves every command this provider prepares. It is called with the command to
    /// fill, and any value it returns is not used here.
    /// </summary>
    private readonly BulkSqlBuilder sqlBuilder = new BulkSqlBuilder();

    /// <summary>
    /// Turns the identity insert off for the destination table after an error.
    /// </summary>
    /// <param name="operationContext">The operation context.</param>
    public override void OnRecordError(OperationContext operationContext)
    {
        var bulkOperation = operationContext.BulkOperation;

        // Gets its connection scope from CreateSessionContext, a new RetryingConnectionOpener,
        // instead of the operation's ConnectionScope. The using declarations dispose the command
        // and the scope when the method returns.
        using var connectionScope = CreateSessionContext(operationContext);
        using var cmd = connectionScope.Connection.CreateCommand();
        cmd.CommandTimeout = bulkOperation.context.CommandTimeout;
        // The command still joins the operation's transaction, so the statement runs inside the
        // same transaction as the work that failed.
        cmd.Transaction = operationContext.Transaction;

        // Logging calls here and throughout the class run only while stopwatch timing is enabled.
        if (bulkOperation.ShouldUseStopwatchTiming())
            bulkOperation.Log_AddLogExecutingSqlCommand(cmd);

        try
        {
            // Replace splices the table name into the text instead of binding a parameter, because
            // SET IDENTITY_INSERT takes an object name. The placeholder must match exactly, or the
            // literal placeholder text is sent to the server.
            cmd.CommandText = @"SET IDENTITY_INSERT @(Model.DestinationTableName) OFF;"
                .Replace("@(Model.DestinationTableName)", bulkOperation.context.DestinationTableName);

            // The affected-row count from ExecuteNonQuery is only used for the log line.
            var s = cmd.ExecuteNonQuery();
            if (bulkOperation.ShouldUseStopwatchTiming())
                bulkOperation.Log_AddLogExecutedSqlCommand(cmd, s.ToString());
        }
        catch (Exception ex)
        {
            // A failing SET statement is logged when timing is on and then swallowed, so this
            // error hook does not raise a second exception.
            if (bulkOperation.ShouldUseStopwatchTiming())
                bulkOperation.Log_AddLogExecutedSqlCommandException(ex);
        }
    }

    /// <summary>
    /// Fills a command the caller supplies with the count query plus the operation's transaction
    /// and timeout. The parameterless overload below creates a command and delegates here.
    /// </summary>
    public override DbCommand BuildCommand(OperationContext operationContext, DbCommand dbCommand)
    {
        dbCommand.Transaction = operationContext.Transaction;
        dbCommand.CommandTimeout = operationContext.BulkOperation.context.CommandTimeout;
        sqlBuilder.BuildCountQuery(operationContext, dbCommand);
        return dbCommand;
    }

    public override DbCommand BuildCommand(OperationContext operationContext)
    {
        // Transaction and timeout are set here and again in the overload it calls, so both
        // overloads give the same command.
        var dbCommand = operationContext.ConnectionScope.Connection.CreateCommand();
        dbCommand.Transaction = operationContext.Transaction;
        dbCommand.CommandTimeout = operationContext.BulkOperation.context.CommandTimeout;
        return BuildCommand(operationContext, dbCommand);
    }

    /// <summary>
    /// Validates the no duplicate key.
    /// </summary>
    /// <param name="dataTable">The datatable.</param>
    /// <exception cref="Exception">
    /// If duplicates are detected.
    /// </exception>
    public override void OnTableLoaded(DataTable dataTable)
    {
        // Reads only the first row, which must carry both count and countGroupBy. If 10 rows fall
        // into 9 key groups, 9 differs from 10 and the method throws. An empty table makes Rows[0]
        // throw IndexOutOfRangeException.
        var row = dataTable.Rows[index: 0];
        if (Convert.ToInt32(row["countGroupBy"]) != Convert.ToInt32(row["count"]))
            throw new Exception("Oops! The options `ValidateNoDuplicateKey` is enabled, and some duplicate rows with the same key were found.");
    }

    public override void OnIdentityAction(OperationContext operationContext)
    {
        // Builds the count query, runs it through FetchDataTable with retry count zero and checks
        // the result. A duplicate key surfaces as the exception thrown by OnTableLoaded.
        using var cmd = BuildCommand(operationContext);
        var dataTable = FetchDataTable(cmd, operationContext.BulkOperation, 0);

        OnTableLoaded(dataTable);
    }

    public void NotifyOperationStarting(BulkOperation bulkOperation)
    {
    }

    public void DelayBetweenBatches3(OperationContext operationContext, BulkOperation bulkOperation)
    {
        // Blocks the calling thread for BatchDelayInterval between batches.
        Thread.Sleep(bulkOperation.BatchDelayInterval);
    }

    /// <summary>
    /// Counts the affected rows and creates the audit entries from the action result.
    /// </summary>
    /// <param name="currentBulkOperation">The current bulk operation.</param>
    /// <param name="dataTable">The datatable.</param>
    public void WriteAuditLog(BulkOperation currentBulkOperation, DataTable dataTable)
    {
        // Each result row stands for one action reported by the statement, and its $action column
        // picks the branch. Every row adds 1 to CurrentTableRowsAffected and 1 to the counter for
        // its action. For example, 3 INSERT rows and 2 UPDATE rows add 5, 3 and 2.
        foreach (DataRow row in dataTable.Rows)
        {
            // Stays null when $action holds none of the four values handled below.
            AuditEntry? audit = null;
            currentBulkOperation.SetRowsAffected(NotificationType.CurrentTableRowsAffected, 1);

            if (row["$action"].ToString() == "INSERT")
            {
                currentBulkOperation.SetRowsAffected(NotificationType.CurrentTableRowsAffectedInserted, 1);

                audit = new AuditEntry
                {
                    TableName = currentBulkOperation.context.DestinationTableName,
                    Date = DateTime.Now,
                    Action = AuditActionType.Insert,
                    Values = [],
                };

                // Insert audits walk AuditInsertColumns, while the other branches walk
                // AuditColumns. New values are read from the property name plus _zzzinserted, so a
                // Name of Price reads Price_zzzinserted and is recorded under DestinationName.
                foreach (var property in currentBulkOperation.context.AuditInsertColumns)
                {
                    var currentValue = row[property.Name + "_zzzinserted"];
                    audit.Values.Add(new AuditEntryItem { ColumnName = property.DestinationName, NewValue = currentValue });
                }
            }
            else if (row["$action"].ToString() == "UPDATE")
            {
                currentBulkOperation.SetRowsAffected(NotificationType.CurrentTableRowsAffectedUpdated, 1);

                audit = new AuditEntry
                {
                    TableName = currentBulkOperation.context.DestinationTableName,
                    Date = DateTime.Now,
                    Action = AuditActionType.Update,
                    Values = [],
                };

                foreach (var property in currentBulkOperation.context.AuditColumns)
                {
                    var currentValue = row[property.Name + "_zzzinserted"];
                    // Updates pair the _zzzdeleted value as OldValue with the _zzzinserted value
                    // as NewValue. If either column is missing from the result table, the DataRow
                    // indexer throws.
                    var oldValue = row[property.Name + "_zzzdeleted"];

                    audit.Values.Add(new AuditEntryItem { ColumnName = property.DestinationName, OldValue = oldValue, NewValue = currentValue });
                }
            }
            else if (row["$action"].ToString() == "DELETE")
            {
                currentBulkOperation.SetRowsAffected(NotificationType.CurrentTableRowsAffectedDeleted, 1);

                audit = new AuditEntry
                {
                    TableName = currentBulkOperation.context.DestinationTableName,
                    Date = DateTime.Now,
                    Action = AuditActionType.Delete,
                    Values = [],
                };

                foreach (var property in currentBulkOperation.context.AuditColumns)
                {
                    // Deletes record only the old value, read from the _zzzdeleted column.
                    var oldValue = row[property.Name + "_zzzdeleted"];
                    audit.Values.Add(new AuditEntryItem { ColumnName = property.DestinationName, OldValue = oldValue });
                }
            }
            else if (row["$action"].ToString() == "SOFTDELETE")
            {
                currentBulkOperation.SetRowsAffected(NotificationType.CurrentTableRowsAffectedSoftDeleted, 1);

                audit = new AuditEntry
                {
                    TableName = currentBulkOperation.context.DestinationTableName,
                    Date = DateTime.Now,
                    Action = AuditActionType.SoftDelete,
                    Values = [],
                };

                foreach (var property in currentBulkOperation.context.AuditColumns)
                {
                    // Soft deletes record both the old and the new value, like updates, because
                    // the row still exists after the change.
                    var oldValue = row[property.Name + "_zzzdeleted"];
                    var currentValue = row[property.Name + "_zzzinserted"];

                    audit.Values.Add(new AuditEntryItem { ColumnName = property.DestinationName, OldValue = oldValue, NewValue = currentValue });
                }
            }

            // Row counts are updated whether or not UseAudit is set. Only collecting audit entries
            // depends on it, so the method also serves callers that just want rows affected.
            if (currentBulkOperation.UseAudit)
                currentBulkOperation.AuditEntries.Add(audit);
        }
    }

    public override DisposableConnectionBase CreateSessionContext(OperationContext operationContext)
    {
        // Each call returns a new RetryingConnectionOpener built from the bulk operation, separate
        // from operationContext.ConnectionScope. The caller disposes it.
        return new RetryingConnectionOpener(operationContext.BulkOperation);
    }

    public virtual void ExecuteInsert(OperationContext operationContext)
    {
        // Copies straight into the destination table on the operation's own connection and
        // transaction, without a staging table.
        ExecuteBulkCopy(operationContext, operationContext.ConnectionScope.Connection, operationContext.Transaction);
    }

    /// <summary>
    /// Executes the bulk copy into the destination table.
    /// </summary>
    /// <param name="operationContext">The operation context.</param>
    /// <param name="connection">The connection.</param>
    /// <param name="transaction">The transaction.</param>
    public void ExecuteBulkCopy(OperationContext operationContext, DbConnection connection, DbTransaction transaction)
    {
        var currentBulkOperation = operationContext.BulkOperation;
        // A null connection falls back to the context's connection scope. The transaction is
        // passed on exactly as given.
        if (connection == null)
            connection = operationContext.ConnectionScope.Connection;

        // An explicit SqlBulkCopyOptionsValue is used as it is. Otherwise FireTriggers is always
        // set, CheckConstraints is added unless it is disabled, and KeepIdentity is added when
        // InsertKeepIdentity is on. Checking constraints and keeping identity gives 16 | 2 | 1 =
        // 19. Disabling constraints without identity gives 16.
        var bulkCopyOption = currentBulkOperation.SqlBulkCopyOptionsValue.HasValue
            ? currentBulkOperation.SqlBulkCopyOptionsValue.Value
            : currentBulkOperation.IsCheckConstraintOnInsertDisabled
                ? (currentBulkOperation.InsertKeepIdentity ? BulkCopyFireTriggers | BulkCopyKeepIdentity : BulkCopyFireTriggers)
                : (currentBulkOperation.InsertKeepIdentity ? BulkCopyFireTriggers | BulkCopyCheckConstraints | BulkCopyKeepIdentity : BulkCopyFireTriggers | BulkCopyCheckConstraints);

        // Sets IsSingleKeyMatch only when identity values are kept and the destination has an
        // identity column. Nothing here sets it back to false.
        if (currentBulkOperation.InsertKeepIdentity && currentBulkOperation.context.DestinationTable.IdentityColumn != null)
            operationContext.IsSingleKeyMatch = true;

        // The bulk copy object is dynamic, so its members below are bound at run time, and a
        // missing member fails only when that line is reached.
        dynamic sqlBulkCopy = BulkCopyFactory.CreateSqlBulkCopy(currentBulkOperation, connection, bulkCopyOption, transaction);

        using (sqlBulkCopy)
        {
            sqlBulkCopy.BatchSize = currentBulkOperation.context.BatchSize;
            sqlBulkCopy.BulkCopyTimeout = currentBulkOperation.context.CommandTimeout;
            sqlBulkCopy.DestinationTableName = currentBulkOperation.context.DestinationTableName;

            // With identity kept, the list includes the identity column. The same list drives both
            // the column mappings and the reader, so their column order always agrees.
            var mappings = currentBulkOperation.InsertKeepIdentity
                ? currentBulkOperation.context.InsertColumnsWithIdentity
                : currentBulkOperation.context.InsertColumns;

            // Mappings go by source ordinal, so reader column i lands in the destination column of
            // mappings[i].
            for (var i = 0; i < mappings.Count; i++)
                sqlBulkCopy.ColumnMappings.Add(i, mappings[i].DestinationColumn.Name);

            // NotifyAfter is set to BatchSize only when a batch delay is configured. Otherwise it
            // keeps the bulk copy's default.
            if (currentBulkOperation.BatchDelayInterval > 0)
                sqlBulkCopy.NotifyAfter = currentBulkOperation.context.BatchSize;

            if (currentBulkOperation.ShouldUseStopwatchTiming())
                currentBulkOperation.CheckInternalExecutionPerforming(sqlBulkCopy);

            // MarkGeographyColumns reports whether any mapped column needs geography handling.
            // When it does, the reader overload that takes the flag is used.
            var hasGeography = SchemaLoader.MarkGeographyColumns(currentBulkOperation, mappings);
            IDataReader? dataReader = null;

            if (hasGeography)
                dataReader = operationContext.Source.ToDataReader(mappings.Select(x => x.Accessor), hasGeography, currentBulkOperation.CancellationToken);
            else
                dataReader = operationContext.Source.ToDataReader(mappings.Select(x => x.Accessor), currentBulkOperation.CancellationToken);

            // WriteToServer streams every row from the reader, using the BatchSize and timeout set
            // above.
            sqlBulkCopy.WriteToServer(dataReader);

            if (currentBulkOperation.ShouldUseStopwatchTiming())
                currentBulkOperation.CheckInternalExecutionPerformed(sqlBulkCopy);
        }
    }

    /// <summary>
    /// Virtual entry point that retries re-enter through, so a subclass override also applies to
    /// every retry attempt.
    /// </summary>
    public virtual DataTable FetchDataTable(DbCommand dbCommand, BulkOperation currentBulkOperation, int userRetryCount = 0)
    {
        return FillDataTable(dbCommand, currentBulkOperation, userRetryCount);
    }

    /// <summary>
    /// Fills the result tables of the command and merges them.
    /// </summary>
    /// <param name="dbCommand">The database command.</param>
    /// <param name="currentBulkOperation">The current bulk operation.</param>
    /// <param name="userRetryCount">Number of user retries.</param>
    /// <returns>The result table.</returns>
    public DataTable FillDataTable(DbCommand dbCommand, BulkOperation currentBulkOperation, int userRetryCount = 0)
    {
	    try
	    {
		    var dataSet = new DataSet();

		    if (currentBulkOperation.ShouldUseStopwatchTiming())
			    currentBulkOperation.Log_AddLogExecutingSqlCommand(dbCommand);

		    // The adapter wraps the same command. Fill puts each result set in its own table,
		    // which can give the one or two tables that MergeResultTables combines.
		    using (var dataAdapter = ProviderAdapterFactory.CreateSqlClientAdapterWithCommand(currentBulkOperation, dbCommand))
			    dataAdapter.Fill(dataSet);

		    return MergeResultTables(dataSet, dbCommand, currentBulkOperation, userRetryCount);
	    }
	    catch (DbException ex)
	    {
		    // Only transient errors are retried, and only when RetryCount is positive.
		    // RetryOnTransientError receives the current count and a callback that reruns
		    // FetchDataTable with the next count i. Any other error is logged when timing is on
		    // and rethrown with its stack trace.
		    if (DbExceptionExtensions.IsTransientError(ex) && currentBulkOperation.RetryCount > 0)
			    return SchemaLoader.RetryOnTransientError<DataTable>(currentBulkOperation, userRetryCount, ex,
				     i => FetchDataTable(dbCommand, currentBulkOperation, i));

		    if (currentBulkOperation.ShouldUseStopwatchTiming())
			    currentBulkOperation.Log_AddLogExecutedSqlCommandException(ex);

		    throw;
	    }
    }

    /// <summary>
    /// Merges the result tables into the table that holds the rows index.
    /// </summary>
    /// <param name="dataSet">The data set.</param>
    /// <param name="dbCommand">The database command.</param>
    /// <param name="currentBulkOperation">The current bulk operation.</param>
    /// <param name="userRetryCount">Number of user retries.</param>
    /// <returns>The result table.</returns>
    public DataTable MergeResultTables(DataSet dataSet, DbCommand dbCommand, BulkOperation currentBulkOperation, int userRetryCount = 0)
    {
        // The first table is the default result. The branches below fold a second table into it
        // when their conditions hold.
        var newDataTable = dataSet.Tables[0];

        // Applies to Update, Merge or Synchronize with output values and exactly two tables. Rows
        // of the second table are matched to rows of the first by ZZZ_Index.
        if (dataSet.Tables.Count == 2 && currentBulkOperation.context.HasOutputValues
            && currentBulkOperation.ActionType is BulkOperationActionType.Update or BulkOperationActionType.Merge or BulkOperationActionType.Synchronize)
        {
            var dataTable = dataSet.Tables[0];
            // Columns found only in the second table are added to the first with the same type, so
            // the copy step below can assign them.
            foreach (DataColumn item in dataSet.Tables[1].Columns)
            {
                // new column to copy
                if (!dataTable.Columns.Contains(item.ColumnName))
                    dataTable.Columns.Add(item.ColumnName, item.DataType);
            }

            // Groups first-table rows by ZZZ_Index. One index can map to several rows, and each of
            // them receives the values. For example, two rows with index 4 both take the values of
            // a second-table row with index 4.
            var dict = new Dictionary<int, List<DataRow>>();

            foreach (DataRow item in dataTable.Rows)
            {
                var index = Convert.ToInt32(item["ZZZ_Index"]);

                if (!dict.ContainsKey(index))
                    dict.Add(index, []);

                dict[index].Add(item);
            }

            foreach (DataRow item in dataSet.Tables[1].Rows)
            {
                var index = Convert.ToInt32(item["ZZZ_Index"]);
                if (!dict.ContainsKey(index))
                {
                    // A second-table row whose index has no match in the first table is appended
                    // as a new row.
                    newDataTable.ImportRow(item);
                    continue;
                }

                // When several second-table rows share an index, the later row's values overwrite
                // the earlier ones, because each assignment replaces the column value.
                foreach (var itemDict in dict[index])
                {
                    foreach (DataColumn column in dataSet.Tables[1].Columns)
                        itemDict[column.ColumnName] = item[column];
                }
            }

            // Removing the second table leaves a single table, so the ZZZ_Index search below is
            // skipped.
            dataSet.Tables.RemoveAt(1);
        }
        else if (dataSet.Tables.Count == 2 && currentBulkOperation.ActionType == BulkOperationActionType.Merge
                 && currentBulkOperation.context.MergeMatchColumns.Count == 0
                 && (currentBulkOperation.UseRowsAffected || currentBulkOperation.context.OutputMappings.Count > 0))
        {
            // Applies to a Merge with no match columns that reports rows affected or has output
            // mappings. Missing columns are added, and then every second-table row is appended
            // without any index matching.
            foreach (DataColumn column in dataSet.Tables[1].Columns)
            {
                if (!newDataTable.Columns.Contains(column.ColumnName))
                    newDataTable.Columns.Add(column.ColumnName, column.DataType);
            }

            foreach (DataRow newDataTableRow in dataSet.Tables[1].Rows)
                newDataTable.ImportRow(newDataTableRow);

            dataSet.Tables.RemoveAt(1);
        }

        // More than one table remains only when neither branch applied. The first table that has a
        // ZZZ_Index column is then returned. If no table has one, the first table stays the
        // result.
        if (dataSet.Tables.Count > 1)
        {
            foreach (DataTable currentDataTable in dataSet.Tables)
            {
                if (!currentDataTable.Columns.Contains("ZZZ_Index")) continue;

                newDataTable = currentDataTable;
                break;
            }
        }

        if (currentBulkOperation.ShouldUseStopwatchTiming())
            currentBulkOperation.Log_AddLogExecutedSqlCommand(dbCommand, $"{newDataTable.Rows.Count.ToString()} rows");

        return newDataTable;
    }

    /// <summary>
    /// Virtual entry point that retries re-enter through, like FetchDataTable.
    /// </summary>
    public virtual int ExecuteCommandWithRetry(DbCommand dbCommand, BulkOperation currentBulkOperation, int userRetryCount = 0)
    {
        return ExecuteCommand(dbCommand, currentBulkOperation, userRetryCount);
    }

    /// <summary>
    /// Executes the command.
    /// </summary>
    /// <param name="dbCommand">The database command.</param>
    /// <param name="currentBulkOperation">The current bulk operation.</param>
    /// <param name="userRetryCount">Number of user retries.</param>
    /// <returns>The number of affected rows.</returns>
    public int ExecuteCommand(DbCommand dbCommand, BulkOperation currentBulkOperation, int userRetryCount = 0)
    {
	    try
	    {
		    if (currentBulkOperation.ShouldUseStopwatchTiming())
			    currentBulkOperation.Log_AddLogExecutingSqlCommand(dbCommand);

		    // Returns the affected-row count that ExecuteNonQuery reports. OnActionStarting uses
		    // this value to decide whether to run another round.
		    var s = dbCommand.ExecuteNonQuery();
		    if (currentBulkOperation.ShouldUseStopwatchTiming())
			    currentBulkOperation.Log_AddLogExecutedSqlCommand(dbCommand, s.ToString());
		    return s;
	    }
	    catch (DbException ex)
	    {
		    // Uses the same retry rule as FillDataTable: transient errors with a positive
		    // RetryCount go back through ExecuteCommandWithRetry with the next count.
		    if (DbExceptionExtensions.IsTransientError(ex) && currentBulkOperation.RetryCount > 0)
			    return SchemaLoader.RetryOnTransientError<int>(currentBulkOperation, userRetryCount, ex,
				     i => ExecuteCommandWithRetry(dbCommand, currentBulkOperation, i));

		    if (currentBulkOperation.ShouldUseStopwatchTiming())
			    currentBulkOperation.Log_AddLogExecutedSqlCommandException(ex);

		    throw;
	    }
    }

    public virtual void BulkCopyToTable(OperationContext operationContext)
    {
        // Stages the source into the temporary table with retry count zero, on the operation's
        // connection and transaction.
        BulkCopyWithRetry(operationContext, operationContext.ConnectionScope.Connection, operationContext.Transaction, 0);
    }

    /// <summary>
    /// Executes the bulk copy into the temporary table.
    /// </summary>
    /// <param name="operationContext">The operation context.</param>
    /// <param name="connection">The connection.</param>
    /// <param name="transaction">The transaction.</param>
    /// <param name="userRetryCount">Number of user retries.</param>
    public bool BulkCopyWithRetry(OperationContext operationContext, DbConnection connection, DbTransaction transaction, int userRetryCount = 0)
    {
	    var currentBulkCopy = operationContext.BulkOperation;

	    // Delete stages only key columns, taking DeleteKeyColumns when there are any and the
	    // primary key otherwise. Every other action stages StagingColumns.
	    var propertyColumns = currentBulkCopy.ActionType == BulkOperationActionType.Delete
		    ? (currentBulkCopy.context.DeleteKeyColumns.Count > 0 ? currentBulkCopy.context.DeleteKeyColumns : currentBulkCopy.context.PrimaryKeyColumns)
		    : currentBulkCopy.context.StagingColumns;

	    if (connection == null)
		    connection = operationContext.ConnectionScope.Connection;

	    try
	    {
		    // On a retry, when the count is above zero, the temporary table is truncated first, so
		    // rows written by the failed attempt are not copied a second time.
		    if (userRetryCount > 0)
		    {
			    using (var dbCommand = connection.CreateCommand())
			    {
				    dbCommand.Connection = connection;
				    dbCommand.Transaction = transaction;
				    dbCommand.CommandText = @"TRUNCATE TABLE " + operationContext.TemporaryTableName;
				    ExecuteCommandWithRetry(dbCommand, currentBulkCopy, userRetryCount);
			    }
		    }

		    // Takes a table lock only when one is requested and the temporary table is not
		    // memory-based. Otherwise the option value is 0, meaning no flags.
		    var bulkCopyOption = currentBulkCopy.TemporaryTableUseTableLock && !currentBulkCopy.TemporaryTableIsMemory
			    ? BulkCopyTableLock
			    : 0;

		    dynamic dynSqlBulkCopy = BulkCopyFactory.CreateSqlBulkCopy(currentBulkCopy, connection, bulkCopyOption, transaction);

		    using (dynSqlBulkCopy)
		    {
			    // Uses TempInsertBatchSize, not the context BatchSize that copies into the
			    // destination table use.
			    dynSqlBulkCopy.BatchSize = currentBulkCopy.TempInsertBatchSize;
			    dynSqlBulkCopy.BulkCopyTimeout = currentBulkCopy.context.CommandTimeout;
			    dynSqlBulkCopy.DestinationTableName = operationContext.TemporaryTableName;

			    // Maps ordinal i to StagingName, matching the reader built from the same
			    // propertyColumns list.
			    for (var i = 0; i < propertyColumns.Count; i++)
				    dynSqlBulkCopy.ColumnMappings.Add(i, propertyColumns[i].StagingName);

			    if (currentBulkCopy.ShouldUseStopwatchTiming())
				    currentBulkCopy.CheckInternalExecutionPerforming(dynSqlBulkCopy);

			    var hasGeography = SchemaLoader.MarkGeographyColumns(currentBulkCopy, propertyColumns);
			    IDataReader? dataReader = null;

			    if (hasGeography)
				    dataReader = operationContext.Source.ToDataReader(propertyColumns.Select(x => x.Accessor), hasGeography, currentBulkCopy.CancellationToken);
			    else
				    dataReader = operationContext.Source.ToDataReader(propertyColumns.Select(x => x.Accessor), currentBulkCopy.CancellationToken);

			    dynSqlBulkCopy.WriteToServer(dataReader);

			    if (currentBulkCopy.ShouldUseStopwatchTiming())
				    currentBulkCopy.CheckInternalExecutionPerformed(dynSqlBulkCopy);
		    }
	    }
	    catch (DbException ex)
	    {
		    // A retry calls this method again with the new count, which triggers the truncate step
		    // above.
		    if (DbExceptionExtensions.IsTransientError(ex) && currentBulkCopy.RetryCount > 0)
			    return SchemaLoader.RetryOnTransientError<bool>(currentBulkCopy, userRetryCount, ex,
				     i => BulkCopyWithRetry(operationContext, connection, transaction, i));

		    if (currentBulkCopy.ShouldUseStopwatchTiming())
			    currentBulkCopy.Log_AddLogExecutedSqlCommandException(ex);

		    throw;
	    }

	    // Returns true only after the copy completes. A failure either throws or returns the
	    // result of the retry.
	    return true;
    }

    /// <summary>
    /// Sets the output values of the result table on the entities.
    /// </summary>
    /// <param name="operationContext">The operation context.</param>
    /// <param name="dataTable">The result table.</param>
    internal void ApplyIdentityValues(OperationContext operationContext, DataTable dataTable)
    {
        var currentBulkOperation = operationContext.BulkOperation;

        // Each result row names its source entity by ZZZ_Index, and every output mapping writes
        // its _zzzinserted value back through Source.SetValue. For example, a row with ZZZ_Index 7
        // and a mapping named Id sets entity 7's Id from Id_zzzinserted.
        foreach (DataRow row in dataTable.Rows)
        {
            var index = Convert.ToInt32(row["ZZZ_Index"]);

            foreach (var column in currentBulkOperation.context.OutputMappings)
            {
                var value = row[column.Name + "_zzzinserted"];
                operationContext.Source.SetValue(index, column.Accessor, value);
            }
        }
    }

    public override void OnNoneAction(OperationContext operationContext)
    {
        // With no specific action, the operation falls back to the direct bulk insert into the
        // destination table.
        ExecuteInsert(operationContext);
    }

    public override void PrepareDeleteCommand(OperationContext operationContext, DbCommand dbCommand)
    {
        sqlBuilder.BuildDeleteCommand(operationContext, dbCommand);
    }

    public override void BindDeleteParameters(OperationContext operationContext, DbCommand dbCommand)
    {
        sqlBuilder.BindParametersForInsert(operationContext, dbCommand);
    }

    public override void OnDeleteResult(OperationContext operationContext, DataTable dataTable)
    {
        var currentBulkOperation = operationContext.BulkOperation;

        // KeepResultTable stores the whole table on the context before the counts and output
        // values are applied.
        if (currentBulkOperation.context.KeepResultTable)
            operationContext.ResultTable = dataTable;

        if (currentBulkOperation.UseRowsAffected)
            WriteAuditLog(currentBulkOperation, dataTable);

        // Output values are never applied for a Delete action, whatever mappings exist.
        if (currentBulkOperation.context.OutputMappings.Count > 0 && currentBulkOperation.ActionType != BulkOperationActionType.Delete)
            ApplyIdentityValues(operationContext, dataTable);
    }

    public override void AfterDeleteCommand(OperationContext operationContext, DbCommand dbCommand)
    {
        var currentBulkOperation = operationContext.BulkOperation;

        // A result table is fetched only when something reads it, either rows affected or a kept
        // result. Otherwise the command runs as a non-query and no rows are loaded.
        if (currentBulkOperation.UseRowsAffected || currentBulkOperation.context.KeepResultTable)
        {
            var dataTable = FetchDataTable(dbCommand, currentBulkOperation, 0);
            OnDeleteResult(operationContext, dataTable);
            return;
        }

        ExecuteCommandWithRetry(dbCommand, currentBulkOperation, 0);
    }

    /// <summary>
    /// Drops the temporary tables created by the operation.
    /// </summary>
    /// <param name="operationContext">The operation context.</param>
    public override void OnActionFailed(OperationContext operationContext)
    {
        // Uses a new session scope but the operation's transaction, and iterates a ToList snapshot
        // of TemporaryTables.
        using var connectionScope = CreateSessionContext(operationContext);
        using var cmd = connectionScope.Connection.CreateCommand();
        cmd.CommandTimeout = operationContext.BulkOperation.context.CommandTimeout;
        cmd.Transaction = operationContext.Transaction;

        foreach (var temporaryTable in operationContext.BulkOperation.context.TemporaryTables.ToList())
        {
            // Each DROP TABLE is tried on its own and any failure is ignored, so one missing table
            // does not stop the rest. Entries stay in TemporaryTables.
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

    public override void PrepareInsertCommand(OperationContext operationContext, DbCommand dbCommand)
    {
        sqlBuilder.BuildInsertCommand(operationContext, dbCommand);
    }

    public override void BindInsertParameters(OperationContext operationContext, DbCommand dbCommand)
    {
        sqlBuilder.BindParametersForMerge(operationContext, dbCommand);
    }

    public override void OnInsertResult(OperationContext operationContext, DataTable dataTable)
    {
        var currentBulkOperation = operationContext.BulkOperation;

        if (currentBulkOperation.UseRowsAffected)
            WriteAuditLog(currentBulkOperation, dataTable);

        // Uses the same Delete exclusion for output values as the delete result path.
        if (currentBulkOperation.context.OutputMappings.Count > 0 && currentBulkOperation.ActionType != BulkOperationActionType.Delete)
            ApplyIdentityValues(operationContext, dataTable);
    }

    public override void AfterInsertCommand(OperationContext operationContext, DbCommand dbCommand)
    {
        var currentBulkOperation = operationContext.BulkOperation;

        // Unlike the delete path, KeepResultTable does not cause a fetch here, and OnInsertResult
        // does not store ResultTable.
        if (currentBulkOperation.UseRowsAffected
            || (currentBulkOperation.context.OutputMappings.Count > 0 && currentBulkOperation.ActionType != BulkOperationActionType.Delete))
        {
            var dataTable = FetchDataTable(dbCommand, currentBulkOperation, 0);
            OnInsertResult(operationContext, dataTable);
            return;
        }

        ExecuteCommandWithRetry(dbCommand, currentBulkOperation, 0);
    }

    public override void PrepareMergeCommand(OperationContext operationContext, DbCommand dbCommand)
    {
        sqlBuilder.BuildMergeCommand(operationContext, dbCommand);
    }

    public override void BindMergeParameters(OperationContext operationContext, DbCommand dbCommand)
    {
        sqlBuilder.BindParametersForUpdate(operationContext, dbCommand);
    }

    public override void OnMergeResult(OperationContext operationContext, DataTable dataTable)
    {
        var currentBulkOperation = operationContext.BulkOperation;

        if (currentBulkOperation.context.KeepResultTable)
            operationContext.ResultTable = dataTable;

        if (currentBulkOperation.UseRowsAffected)
            WriteAuditLog(currentBulkOperation, dataTable);

        // Merge results keep the table, count rows and apply output values in the same order as
        // the delete and update paths.
        if (currentBulkOperation.context.OutputMappings.Count > 0 && currentBulkOperation.ActionType != BulkOperationActionType.Delete)
            ApplyIdentityValues(operationContext, dataTable);
    }

    public override void AfterMergeCommand(OperationContext operationContext, DbCommand dbCommand)
    {
        var currentBulkOperation = operationContext.BulkOperation;

        // Fetches a result table only for rows affected or for output values on a non-Delete
        // action. Otherwise it runs the command as a non-query.
        if (currentBulkOperation.UseRowsAffected
            || (currentBulkOperation.context.OutputMappings.Count > 0 && currentBulkOperation.ActionType != BulkOperationActionType.Delete))
        {
            var dataTable = FetchDataTable(dbCommand, currentBulkOperation, 0);
            OnMergeResult(operationContext, dataTable);
            return;
        }

        ExecuteCommandWithRetry(dbCommand, currentBulkOperation, 0);
    }

    /// <summary>
    /// Runs the synchronize statements in rounds until no more rows are affected.
    /// </summary>
    /// <param name="operationContext">The operation context.</param>
    public override void OnActionStarting(OperationContext operationContext)
    {
        var currentBulkOperation = operationContext.BulkOperation;

        // The separate delete statement runs first only when rows affected and output values are
        // both requested. Its result rows feed the counts and audit entries.
        if (currentBulkOperation.UseRowsAffected && currentBulkOperation.context.HasOutputValues)
        {
            using var deleteCommand = operationContext.ConnectionScope.Connection.CreateCommand();
            // These commands take the operation context's transaction, the external one or the
            // one the library began. Both statements must share it so the delete pass and the
            // merge rounds commit together.
            deleteCommand.Transaction = operationContext.Transaction;
            deleteCommand.CommandTimeout = currentBulkOperation.context.CommandTimeout;
            sqlBuilder.BuildDeleteStatement(operationContext, deleteCommand);
            // Both the delete and the merge commands bind their parameters through
            // BindIndexRangeSorted.
            sqlBuilder.BindIndexRangeSorted(operationContext, deleteCommand);

            var deleteTable = FetchDataTable(deleteCommand, currentBulkOperation, 0);

            if (currentBulkOperation.UseRowsAffected)
                WriteAuditLog(currentBulkOperation, deleteTable);
        }

        using (var dbCommand = operationContext.ConnectionScope.Connection.CreateCommand())
        {
            dbCommand.Transaction = operationContext.Transaction;
            dbCommand.CommandTimeout = currentBulkOperation.context.CommandTimeout;
            // The merge statement is built once and rerun unchanged in each round.
            sqlBuilder.BuildMergeStatement(operationContext, dbCommand);
            sqlBuilder.BindIndexRangeSorted(operationContext, dbCommand);

            // A non-empty SynchronizeSoftDeleteFormula limits the loop to a single round.
            var hasSoftDeleteFormula = !string.IsNullOrEmpty(currentBulkOperation.SynchronizeSoftDeleteFormula);
            bool hasMoreRows;

            do
            {
                // When rows affected is on but there are no output values, each round's result
                // rows are fetched and counted. With output values, the deletes were already
                // counted above and the rounds run as non-queries.
                if (currentBulkOperation.UseRowsAffected && !currentBulkOperation.context.HasOutputValues)
                {
                    var dataTable = FetchDataTable(dbCommand, currentBulkOperation, 0);

                    if (currentBulkOperation.UseRowsAffected)
                        WriteAuditLog(currentBulkOperation, dataTable);

                    // A round counts as productive with any result row, so only an empty table
                    // ends the loop. A soft-delete formula always limits the statement to one
                    // round.
                    hasMoreRows = dataTable.Rows.Count > 0 && !hasSoftDeleteFormula;
                }
                else
                {
                    // Repeats while ExecuteNonQuery reports a positive count. Counts of 500, 200
                    // and then 0 give three rounds, and a count of -1 also ends the loop.
                    hasMoreRows = ExecuteCommandWithRetry(dbCommand, currentBulkOperation, 0) > 0 && !hasSoftDeleteFormula;
                }
            }
            while (hasMoreRows);
        }
    }

    /// <summary>
    /// Fills the command with the statement that creates the temporary table, plus the operation's
    /// transaction and timeout.
    /// </summary>
    public override DbCommand BuildInsertCommand(OperationContext operationContext, DbCommand dbCommand)
    {
        dbCommand.Transaction = operationContext.Transaction;
        dbCommand.CommandTimeout = operationContext.BulkOperation.context.CommandTimeout;
        sqlBuilder.BuildCreateTemporaryTable(operationContext, dbCommand);
        return dbCommand;
    }

    public override DbCommand BuildInsertCommand(OperationContext operationContext)
    {
        var dbCommand = operationContext.ConnectionScope.Connection.CreateCommand();
        dbCommand.Transaction = operationContext.Transaction;
        dbCommand.CommandTimeout = operationContext.BulkOperation.context.CommandTimeout;
        return BuildInsertCommand(operationContext, dbCommand);
    }

    public override void OnInsertAction(OperationContext operationContext)
    {
        // Creates the temporary table first and only then records its name, so OnActionFailed can
        // drop it later. TryAdd ignores a name that is already present.
        using var dbCommand = BuildInsertCommand(operationContext);
        ExecuteCommandWithRetry(dbCommand, operationContext.BulkOperation, 0);
        operationContext.BulkOperation.context.TemporaryTables.TryAdd(operationContext.TemporaryTableName, operationContext.TemporaryTableName);
    }

    public override DbCommand BuildMergeCommand(OperationContext operationContext, DbCommand dbCommand)
    {
        dbCommand.Transaction = operationContext.Transaction;
        dbCommand.CommandTimeout = operationContext.BulkOperation.context.CommandTimeout;
        // Fills the command with the statement that cleans up the temporary table.
        sqlBuilder.BuildCleanupTemporaryTable(operationContext, dbCommand);
        return dbCommand;
    }

    public override DbCommand BuildMergeCommand(OperationContext operationContext)
    {
        var dbCommand = operationContext.ConnectionScope.Connection.CreateCommand();
        dbCommand.Transaction = operationContext.Transaction;
        dbCommand.CommandTimeout = operationContext.BulkOperation.context.CommandTimeout;
        return BuildMergeCommand(operationContext, dbCommand);
    }

    public override void OnMergeAction(OperationContext operationContext)
    {
        using var dbCommand = BuildMergeCommand(operationContext);
        ExecuteCommandWithRetry(dbCommand, operationContext.BulkOperation, 0);
        // The name is removed only after the cleanup command succeeds. If that command throws, the
        // name stays listed and OnActionFailed tries to drop the table.
        operationContext.BulkOperation.context.TemporaryTables.TryRemove(operationContext.TemporaryTableName, out _);
    }

    public override void OnCopyAction(OperationContext operationContext)
    {
        // Copies the source into the temporary table through the staging bulk copy with retry.
        BulkCopyToTable(operationContext);
    }

    public override void PrepareUpdateCommand(OperationContext operationContext, DbCommand dbCommand)
    {
        // Fills the update command with the text from BuildCommandText.
        sqlBuilder.BuildCommandText(operationContext, dbCommand);
    }

    public override void BindUpdateParameters(OperationContext operationContext, DbCommand dbCommand)
    {
        sqlBuilder.BindParametersForDelete(operationContext, dbCommand);
    }

    public override void OnUpdateResult(OperationContext operationContext, DataTable dataTable)
    {
        var currentBulkOperation = operationContext.BulkOperation;

        if (currentBulkOperation.context.KeepResultTable)
            operationContext.ResultTable = dataTable;

        if (currentBulkOperation.UseRowsAffected)
            WriteAuditLog(currentBulkOperation, dataTable);

        // Output values are skipped for Delete actions, as in the other result paths.
        if (currentBulkOperation.context.OutputMappings.Count > 0 && currentBulkOperation.ActionType != BulkOperationActionType.Delete)
            ApplyIdentityValues(operationContext, dataTable);
    }

    public override void AfterUpdateCommand(OperationContext operationContext, DbCommand dbCommand)
    {
        var currentBulkOperation = operationContext.BulkOperation;

        // Uses the same fetch-or-execute choice as the insert and merge paths.
        if (currentBulkOperation.UseRowsAffected
            || (currentBulkOperation.context.OutputMappings.Count > 0 && currentBulkOperation.ActionType != BulkOperationActionType.Delete))
        {
            var dataTable = FetchDataTable(dbCommand, currentBulkOperation, 0);
            OnUpdateResult(operationContext, dataTable);
            return;
        }

        ExecuteCommandWithRetry(dbCommand, currentBulkOperation, 0);
    }
}
