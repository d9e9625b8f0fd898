/*
 * Runs bulk operations against SQL Server. Entities are streamed into either the destination table
 * or a temporary table through SqlBulkCopy. Commands built by the shared builder are run either as
 * plain non-queries or as result sets, and SqlExceptions judged transient are handed to a retry
 * helper. Result rows are read by column-name convention: "$action" selects the audit kind,
 * "<formula>_zzzinserted" and "<formula>_zzzdeleted" carry new and old values, and "ZZZ_Index"
 * points back to the entity's position. Temporary tables are tracked in
 * DataTableSource.TemporaryTables, so the error path can drop whatever is still registered.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Linq;
using System.Threading;
using GarbeNia;
using static ReflectionHelpers.CoreExtensions;

internal class SqlServerBulkProvider : BaseActionExecutor
{
    /// <summary>
    /// One builder instance serves every command this provider prepares. The Resolve* methods pass
    /// it the action and a command, and it fills in the command text and parameters.
    /// </summary>
    private readonly BulkSqlBuilder4 resolveBulkOperation = new BulkSqlBuilder4();

    public void PrepareBulkOperation(BulkOperation bulkOperation)
    {
    }

    /// <summary>
    /// Blocks the thread that runs the bulk copy for BatchDelayInterval milliseconds. It is called
    /// from the SqlRowsCopied handler, so the pause lands between batches.
    /// </summary>
    public void DelayBetweenBatches(BulkOperationContext action, BulkOperation bulkOperation)
    {
        Thread.Sleep(bulkOperation.BatchDelayInterval);
    }

    /// <summary>
    /// Turns each result row into one AuditEntry appended to bulkOperation.Audits. The "$action"
    /// column picks the kind, and the column formula plus a suffix picks the value cell. For
    /// example, formula "Name" reads "Name_zzzinserted" for the new value and "Name_zzzdeleted" for
    /// the old one. The Date is local DateTime.Now at processing time, not the time the row
    /// changed.
    /// </summary>
    public void CreateAuditEntries(BulkOperation bulkOperation, DataTable dt)
    {
        foreach (DataRow row in dt.Rows)
        {
            AuditEntry audit = null;

            // The "$action" text is compared exactly, so only the upper-case words INSERT, UPDATE
            // and DELETE match a branch.
            if (row["$action"].ToString() == "INSERT")
            {
                audit = new AuditEntry()
                {
                    TableName = bulkOperation.DataTableSource.TableName,
                    Date = DateTime.Now,
                    Action = AuditActionType.Insert,
                    Values = new List<AuditEntryItem>()
                };

                // Inserts read the insert-specific column list and record only new values, because
                // an inserted row has no prior state.
                foreach (var column in bulkOperation.DataTableSource.ColumnsForAuditInsert)
                {
                    var val = row[column.Formula + "_zzzinserted"];

                    audit.Values.Add(new AuditEntryItem()
                    {
                        ColumnName = column.Formula,
                        NewValue = val
                    });
                }
            }
            else if (row["$action"].ToString() == "UPDATE")
            {
                audit = new AuditEntry()
                {
                    TableName = bulkOperation.DataTableSource.TableName,
                    Date = DateTime.Now,
                    Action = AuditActionType.Update,
                    Values = new List<AuditEntryItem>()
                };

                // Updates record both sides per column, so the result set must contain the
                // _zzzdeleted and the _zzzinserted column for every audited formula.
                foreach (var column in bulkOperation.DataTableSource.ColumnsForAudit)
                {
                    var deletedValue = row[column.Formula + "_zzzdeleted"];
                    var insertedValue = row[column.Formula + "_zzzinserted"];

                    audit.Values.Add(new AuditEntryItem()
                    {
                        ColumnName = column.Formula,
                        OldValue = deletedValue,
                        NewValue = insertedValue
                    });
                }
            }
            else if (row["$action"].ToString() == "DELETE")
            {
                audit = new AuditEntry()
                {
                    TableName = bulkOperation.DataTableSource.TableName,
                    Date = DateTime.Now,
                    Action = AuditActionType.Delete,
                    Values = new List<AuditEntryItem>()
                };

                // Deletes record only the old value taken from the _zzzdeleted column.
                foreach (var column in bulkOperation.DataTableSource.ColumnsForAudit)
                {
                    var oldValue = row[column.Formula + "_zzzdeleted"];

                    audit.Values.Add(new AuditEntryItem()
                    {
                        ColumnName = column.Formula,
                        OldValue = oldValue
                    });
                }
            }

            bulkOperation.Audits.Add(audit);
        }
    }

    public override ConnectionHolder GetConnectionContainer(BulkOperationContext action)
    {
        return new RetryingSqlConnectionOpener(action.Operation);
    }

    /// <summary>
    /// Writes straight into the destination table using the schema's connection and the action's
    /// transaction. Both are cast to their SqlClient types, so they must be SQL Server objects.
    /// </summary>
    public virtual void ExecuteBulkCopyTableDirect(BulkOperationContext action)
    {
        PerformBulkCopy(action,
            (SqlConnection)action.Schema.Connection, (SqlTransaction)action.Transaction);
    }

    /// <summary>
    /// Streams action.Entities into DataTableSource.TableName. A null connection falls back to the
    /// schema connection, and the transaction is passed through as given.
    /// </summary>
    public void PerformBulkCopy(BulkOperationContext action, SqlConnection connection,
        SqlTransaction transaction)
    {
        var bulkOperation = action.Operation;
        if (connection == null)
        {
            connection = (SqlConnection)action.Schema.Connection;
        }

        SqlBulkCopyOptions options;

        // An explicitly configured option set wins outright. Otherwise constraints are checked and
        // triggers fire, and KeepIdentity is added only for identity operations so that supplied
        // identity values are kept instead of regenerated.
        if (bulkOperation.BulkCopyOptions.HasValue)
        {
            options = bulkOperation.BulkCopyOptions.Value;
        }
        else if (bulkOperation.IsIdentity)
        {
            options = SqlBulkCopyOptions.KeepIdentity | SqlBulkCopyOptions.CheckConstraints | SqlBulkCopyOptions.FireTriggers;
        }
        else
        {
            options = SqlBulkCopyOptions.CheckConstraints | SqlBulkCopyOptions.FireTriggers;
        }

        using (var sqlBulkCopy = new SqlBulkCopy(connection, options, transaction))
        {
            sqlBulkCopy.BatchSize = bulkOperation.DataTableSource.BatchSize;
            sqlBulkCopy.BulkCopyTimeout = bulkOperation.DataTableSource.BulkCopyTimeout;
            sqlBulkCopy.DestinationTableName = bulkOperation.DataTableSource.TableName;

            // The same column list feeds both the ordinal mappings and the data reader below.
            // Reader ordinal i therefore lines up with mapping i, and the two lists must stay in
            // the same order.
            var columns = action.Operation.IsIdentity
                ? bulkOperation.DataTableSource.ColumnsWithIdentity
                : bulkOperation.DataTableSource.ColumnsWithoutIdentity;

            for (var i = 0; i < columns.Count; i++)
            {
                var column = columns[i];
                sqlBulkCopy.ColumnMappings.Add(i, column.Column.Name);
            }

            // NotifyAfter equal to BatchSize makes SqlRowsCopied fire once per full batch. With
            // BatchSize 1000 and 5000 rows, it fires at 1000, 2000, 3000, 4000 and 5000, each time
            // followed by a sleep. A BatchSize of 0 gives NotifyAfter 0, so no events fire and no
            // delay occurs.
            if (bulkOperation.BatchDelayInterval > 0)
            {
                sqlBulkCopy.NotifyAfter = bulkOperation.DataTableSource.BatchSize;
                sqlBulkCopy.SqlRowsCopied += (s, e) =>
                {
                    DelayBetweenBatches(action, bulkOperation);
                };
            }

            if (bulkOperation.Log != null || bulkOperation.LogToTraceEnable)
            {
                bulkOperation.LogSqlBulkCopyStart(sqlBulkCopy);
            }

            // ReSharper disable once AssignNullToNotNullAttribute
            sqlBulkCopy.WriteToServerCore(action.Entities.ToDataReader(columns.Select(c => c.Accessor)));

            if (bulkOperation.Log != null || bulkOperation.LogToTraceEnable)
            {
                bulkOperation.LogSqlBulkCopyComplete(sqlBulkCopy);
            }

        }
    }

    public virtual DataTable ExecuteDataTable(DbCommand command, BulkOperation bulkOperation, int nbRetry = 0)
    {
        return ExecuteDataTableCore((SqlCommand)command, bulkOperation, nbRetry);
    }

    /// <summary>
    /// Fills every result set of the command into a DataSet and returns the one that carries the
    /// row data. On a transient SqlException, the retry helper receives the current attempt count
    /// and a callback that reruns this same method with a new count.
    /// </summary>
    public DataTable ExecuteDataTableCore(SqlCommand command, BulkOperation bulkOperation, int nbRetry = 0)
    {
        try
        {
            // GET ids (identity or output)
            DataSet ids = new DataSet();

            if (bulkOperation.Log != null || bulkOperation.LogToTraceEnable)
            {
                bulkOperation.LogCommandStart(command);
            }

            // SqlDataAdapter.Fill opens and closes the connection itself only when it finds the
            // connection closed. An already open connection stays open for the later steps.
            using (var ad = new SqlDataAdapter(command))
            {
                ad.Fill(ids);
            }

            // The first result set is the default answer and is read before any checks, so a
            // command that returns no result set fails here.
            var idsTable = ids.Tables[0];

            // This applies to a merge on a table without key columns that returns two result sets
            // and needs their rows for audit or output values. The second set's rows are appended
            // to the first and the second set is removed, so both are processed as one table.
            if (ids.Tables.Count is 2 && bulkOperation.BulkOperationAction is BulkOperationActionType.Merge
                && bulkOperation.DataTableSource.TableKeyColumns.Count is 0)
            {
                if (bulkOperation.IsAuditEnable
                    || bulkOperation.DataTableSource.ColumnsWithOutput.Count > 0)
                {
                    foreach (DataRow rsRow in ids.Tables[1].Rows)
                    {
                        idsTable.ImportRow(rsRow);
                    }
                    ids.Tables.RemoveAt(1);
                }
            }

            // When several sets remain, the first one with a ZZZ_Index column is chosen, because
            // SetOutputValues maps rows back to entities through that column. If none has it, the
            // first set is kept.
            if (ids.Tables.Count > 1)
            {
                foreach (DataTable item in ids.Tables)
                {
                    if (item.Columns.Contains("ZZZ_Index"))
                    {
                        idsTable = item;
                        break;
                    }
                }
            }

            if (bulkOperation.Log != null || bulkOperation.LogToTraceEnable)
            {
                bulkOperation.LogCommandComplete(command, $"{idsTable.Rows.Count} rows");
            }

            return idsTable;
        }
        catch (SqlException ex)
        {
            if (TransientErrorExtensions.IsTransient(ex))
            {
                return SqlServerBulkProvider2.InvokeWithRetry(bulkOperation, nbRetry, ex, i => ExecuteDataTableCore(command, bulkOperation, i));
            }
            else
            {
                if (bulkOperation.Log != null || bulkOperation.LogToTraceEnable)
                {
                    bulkOperation.LogSqlExceptionComplete(ex);
                }
                throw;
            }
        }
    }

    public virtual int ExecuteNonQuery(DbCommand command, BulkOperation bulkOperation, int nbRetry = 0)
    {
        return ExecuteNonQueryCore((SqlCommand)command, bulkOperation, nbRetry);
    }

    /// <summary>
    /// Runs the command and returns the driver's affected-row count. Transient SqlExceptions go to
    /// the retry helper with a callback that reruns this method; other SqlExceptions are logged and
    /// rethrown unchanged.
    /// </summary>
    public int ExecuteNonQueryCore(SqlCommand command, BulkOperation bulkOperation, int nbRetry = 0)
    {
        try
        {
            if (bulkOperation.Log != null || bulkOperation.LogToTraceEnable)
            {
                bulkOperation.LogCommandStart(command);
            }

            var result = command.ExecuteNonQuery();

            if (bulkOperation.Log != null || bulkOperation.LogToTraceEnable)
            {
                bulkOperation.LogCommandComplete(command, result.ToString());
            }

            return result;
        }
        catch (SqlException ex)
        {
            if (TransientErrorExtensions.IsTransient(ex))
            {
                return SqlServerBulkProvider2.InvokeWithRetry(bulkOperation, nbRetry, ex, i => ExecuteNonQueryCore(command, bulkOperation, i));
            }
            else
            {
                if (bulkOperation.Log != null || bulkOperation.LogToTraceEnable)
                {
                    bulkOperation.LogSqlExceptionComplete(ex);
                }
                throw;
            }
        }
    }

    public virtual void ExecuteTemporaryTableInsert(BulkOperationContext action)
    {
        CopyToTemporaryTable(action, (SqlConnection)action.Schema.Connection,
            (SqlTransaction)action.Transaction, 0);
    }

    /// <summary>
    /// Bulk-copies entities into the temporary table named action.BaseTableName. It returns true on
    /// success, or the value produced by the retry helper when a transient error occurs.
    /// </summary>
    public bool CopyToTemporaryTable(BulkOperationContext action, SqlConnection connectionInsert,
        SqlTransaction transaction, int nbRetry = 0)
    {
        var bulkOperation = action.Operation;

        // Deletes copy only the columns needed to find the rows to remove. All other actions copy
        // every custom column except identity.
        var columns = bulkOperation.BulkOperationAction is BulkOperationActionType.Delete
            ? bulkOperation.DataTableSource.AllCustomColumnsForDelete
            : bulkOperation.DataTableSource.AllCustomColumnsWithoutIdentity;

        if (connectionInsert == null)
        {
            connectionInsert = (SqlConnection)action.Schema.Connection;
        }

        try
        {
            // A retry attempt first truncates the temporary table. Rows written by the failed
            // attempt are removed, so they are not inserted twice.
            if (nbRetry > 0)
            {
                using (var command = new SqlCommand())
                {
                    command.Connection = connectionInsert;
                    command.Transaction = transaction;
                    command.CommandText = "TRUNCATE TABLE " + action.BaseTableName;
                    ExecuteNonQueryCore(command, bulkOperation, nbRetry);
                }
            }

            // TableLock is added only when the operation requests it. The temporary table also has
            // its own batch size, separate from the destination table's batch size.
            using (var sqlBulkCopy2 = bulkOperation.TemporaryTableUseTableLock
                ? new SqlBulkCopy(connectionInsert, SqlBulkCopyOptions.TableLock, transaction)
                : new SqlBulkCopy(connectionInsert, SqlBulkCopyOptions.Default, transaction))
            {
                sqlBulkCopy2.BatchSize = bulkOperation.DataTableSource.TemporaryBatchSize;
                sqlBulkCopy2.BulkCopyTimeout = bulkOperation.DataTableSource.BulkCopyTimeout;
                sqlBulkCopy2.DestinationTableName = action.BaseTableName;

                // Mappings use SourceName, the temporary table's column name, rather than the
                // destination column name. Ordinals follow the same list that builds the reader.
                for (int i = 0; i < columns.Count; i++)
                {
                    var column = columns[i];
                    sqlBulkCopy2.ColumnMappings.Add(i, column.SourceName);
                }

                if (bulkOperation.Log != null || bulkOperation.LogToTraceEnable)
                {
                    bulkOperation.LogSqlBulkCopyStart(sqlBulkCopy2);
                }

                var dataReader = action.Entities.ToDataReader(columns.Select(c => c.Accessor));
                sqlBulkCopy2.WriteToServerCore(dataReader);

                if (bulkOperation.Log != null || bulkOperation.LogToTraceEnable)
                {
                    bulkOperation.LogSqlBulkCopyComplete(sqlBulkCopy2);
                }
            }

            return true;
        }
        catch (SqlException ex)
        {
            if (TransientErrorExtensions.IsTransient(ex))
            {
                return SqlServerBulkProvider2.InvokeWithRetry(bulkOperation, nbRetry, ex, i => CopyToTemporaryTable(action,
                    connectionInsert, transaction, i));
            }
            else
            {
                if (bulkOperation.Log != null || bulkOperation.LogToTraceEnable)
                {
                    bulkOperation.LogSqlExceptionComplete(ex);
                }
                throw;
            }
        }
    }

    /// <summary>
    /// Copies server-generated values back into the entities. For each result row, ZZZ_Index gives
    /// the entity position and every output column reads its "&lt;formula&gt;_zzzinserted" cell.
    /// For example, ZZZ_Index 3 and formula "Id" write the row's Id_zzzinserted value into entity 3
    /// through the column accessor.
    /// </summary>
    internal void SetOutputValues(BulkOperationContext action, DataTable ids)
    {
        var bulkOperation = action.Operation;

        foreach (DataRow idRow in ids.Rows)
        {
            // Convert.ToInt32 accepts the integer type the server returns for the index column; a
            // DBNull value here would throw.
            var index = Convert.ToInt32(idRow["ZZZ_Index"]);
            foreach (var column in bulkOperation.DataTableSource.ColumnsWithOutput)
            {
                var value = idRow[column.Formula + "_zzzinserted"];
                action.Entities.SetValue(index, column.Accessor, value);
            }
        }
    }

    public override void ResolveBulkCopyTableDirect(BulkOperationContext action)
    {
        ExecuteBulkCopyTableDirect(action);
    }

    #region ResolveDelete
    public override void ResolveCommandDelete(BulkOperationContext action, DbCommand command)
    {
        resolveBulkOperation.BuildMergeDeleteCommand(action, command);
    }

    public override void ResolveParameterDelete(BulkOperationContext action, DbCommand command)
    {
        resolveBulkOperation.SetMergeUpdateParameters(action, command);
    }

    /// <summary>
    /// Keeps the result as the work table when one is used, then builds audits and, for non-delete
    /// actions, writes output values, all from the same rows.
    /// </summary>
    public override void ResolveDeleteExecuted(BulkOperationContext action, DataTable dt)
    {
        if (action.Operation.DataTableSource.UseWorkTable)
        {
            action.WorkTable = dt;
        }

        if (action.Operation.IsAuditEnable)
        {
            CreateAuditEntries(action.Operation, dt);
        }

        if (action.Operation.DataTableSource.ColumnsWithOutput.Count > 0
            && action.Operation.BulkOperationAction != BulkOperationActionType.Delete)
        {
            SetOutputValues(action, dt);
        }
    }

    public override void ResolveDelete(BulkOperationContext action, DbCommand command)
    {
        // A result set is needed only when audits or a work table will consume rows. Otherwise a
        // non-query avoids loading them into memory.
        if (action.Operation.IsAuditEnable || action.Operation.DataTableSource.UseWorkTable)
        {
            var data = ExecuteDataTable(command, action.Operation);
            ResolveDeleteExecuted(action, data);
        }
        else
        {
            ExecuteNonQuery(command, action.Operation);
        }
    }
    #endregion


    #region ResolveErrorDropTemporaryTable
    /// <summary>
    /// Drops every temporary table still registered, through a connection taken from
    /// GetConnectionContainer. Entries are not removed from TemporaryTables here.
    /// </summary>
    public override void ResolveErrorDropTemporaryTable(BulkOperationContext action)
    {
        using (var context = GetConnectionContainer(action))
        {
            using (var command = context.Connection.CreateCommand())
            {
                command.CommandTimeout = action.Operation.DataTableSource.BulkCopyTimeout;
                command.Transaction = action.Transaction;
                // ToList takes a snapshot, so the loop walks a copy of the registered tables
                // rather than the live collection.
                foreach (var temporaryTable in action.Operation.DataTableSource.TemporaryTables.ToList())
                {
                    // Each drop is tried separately and its failure is swallowed, so one missing
                    // or locked table does not stop the remaining drops.
                    try
                    {
                        command.CommandText = "DROP TABLE " + temporaryTable.Key;
                        command.ExecuteNonQuery();
                    }
                    catch (Exception)
                    {
                        // Forget
                    }
                }
            }
        }
    }
    #endregion


    #region ResolveInsert
    public override void ResolveCommandInsert(BulkOperationContext action, DbCommand command)
    {
        resolveBulkOperation.BuildMergeInsertCommand(action, command);
    }

    public override void ResolveParameterInsert(BulkOperationContext action, DbCommand command)
    {
        resolveBulkOperation.SetMergeInsertParameters(action, command);
    }

    public override void ResolveInsertExecuted(BulkOperationContext action, DataTable dt)
    {
        if (action.Operation.IsAuditEnable)
        {
            CreateAuditEntries(action.Operation, dt);
        }

        if (action.Operation.DataTableSource.ColumnsWithOutput.Count > 0
            && action.Operation.BulkOperationAction != BulkOperationActionType.Delete)
        {
            SetOutputValues(action, dt);
        }
    }

    /// <summary>
    /// Rows come back only when audits are wanted, or when output columns must be copied into
    /// entities for a non-delete action. Every other case runs as a non-query.
    /// </summary>
    public override void ResolveInsert(BulkOperationContext action, DbCommand command)
    {
        if (action.Operation.IsAuditEnable
            || (action.Operation.DataTableSource.ColumnsWithOutput.Count > 0
                && action.Operation.BulkOperationAction != BulkOperationActionType.Delete))
        {
            var data = ExecuteDataTable(command, action.Operation);
            ResolveInsertExecuted(action, data);
        }
        else
        {
            ExecuteNonQuery(command, action.Operation);
        }
    }
    #endregion


    #region ResolveMerge
    public override void ResolveCommandMerge(BulkOperationContext action, DbCommand command)
    {
        resolveBulkOperation.BuildMergeUpdateInsertCommand(action, command);
    }

    public override void ResolveParameterMerge(BulkOperationContext action, DbCommand command)
    {
        resolveBulkOperation.SetMergeDeleteParameters(action, command);
    }

    public override void ResolveMergeExecuted(BulkOperationContext action, DataTable dt)
    {
        if (action.Operation.DataTableSource.UseWorkTable)
        {
            action.WorkTable = dt;
        }

        if (action.Operation.IsAuditEnable)
        {
            CreateAuditEntries(action.Operation, dt);
        }

        if (action.Operation.DataTableSource.ColumnsWithOutput.Count > 0
            && action.Operation.BulkOperationAction != BulkOperationActionType.Delete)
        {
            SetOutputValues(action, dt);
        }
    }

    /// <summary>
    /// Uses the same rule as ResolveInsert: a result set is read only when audit entries or output
    /// values will be taken from it.
    /// </summary>
    public override void ResolveMerge(BulkOperationContext action, DbCommand command)
    {
        if (action.Operation.IsAuditEnable
            || (action.Operation.DataTableSource.ColumnsWithOutput.Count > 0
                && action.Operation.BulkOperationAction != BulkOperationActionType.Delete))
        {
            var data = ExecuteDataTable(command, action.Operation);
            ResolveMergeExecuted(action, data);
        }
        else
        {
            ExecuteNonQuery(command, action.Operation);
        }
    }
    #endregion


    #region ResolveSynchronize
    /// <summary>
    /// Deletes in repeated passes with one command, built once with an unbounded index range, until
    /// a pass reports no rows. The command uses the operation's DataTransaction rather than
    /// action.Transaction.
    /// </summary>
    public override void ResolveSynchronize(BulkOperationContext action)
    {
        using (var command = action.Schema.Connection.CreateCommand())
        {
            command.Transaction = action.Operation.DataTransaction;
            command.CommandTimeout = action.Operation.DataTableSource.BulkCopyTimeout;

            resolveBulkOperation.BuildDeleteCommand(action, command);
            resolveBulkOperation.SetUnboundedIndexRange(action, command);

            var loop = true;
            while (loop)
            {
                loop = false;
                if (action.Operation.IsAuditEnable)
                {
                    var ids = ExecuteDataTable(command, action.Operation);

                    if (action.Operation.IsAuditEnable)
                    {
                        CreateAuditEntries(action.Operation, ids);
                    }

                    // With audit enabled, the loop runs again while a pass returns any row.
                    loop = ids.Rows.Count > 0;
                }
                else
                {
                    // The loop continues while ExecuteNonQuery reports a positive count, so it
                    // ends only when a pass affects no rows or the driver reports 0 or -1.
                    loop = ExecuteNonQuery(command, action.Operation) > 0;
                }
            }
        }
    }
    #endregion


    #region ResolveTemporaryTable
    public override DbCommand GetCommandTemporaryTableCreate(BulkOperationContext action, DbCommand command)
    {
        command.Transaction = action.Transaction;
        command.CommandTimeout = action.Operation.DataTableSource.BulkCopyTimeout;
        resolveBulkOperation.BuildCreateTempTableCommand(action, command);

        return command;
    }

    /// <summary>
    /// Creates a new command on the schema connection. The overload above also sets the transaction
    /// and timeout, then has the builder write the create statement. The caller owns the returned
    /// command and must dispose it.
    /// </summary>
    public override DbCommand GetCommandTemporaryTableCreate(BulkOperationContext action)
    {
        var command = action.Schema.Connection.CreateCommand();
        command.Transaction = action.Transaction;
        command.CommandTimeout = action.Operation.DataTableSource.BulkCopyTimeout;

        return GetCommandTemporaryTableCreate(action, command);
    }

    public override void ResolveTemporaryTableCreate(BulkOperationContext action)
    {
        using (var command = GetCommandTemporaryTableCreate(action))
        {
            ExecuteNonQuery(command, action.Operation);

            // The table is registered only after the create command has succeeded, so the error
            // path only tries to drop tables that were actually created.
            action.Operation.DataTableSource.TemporaryTables.TryAdd(action.BaseTableName,
                action.BaseTableName);
        }
    }

    public override DbCommand GetCommandTemporaryTableDrop(BulkOperationContext action, DbCommand command)
    {
        command.Transaction = action.Transaction;
        command.CommandTimeout = action.Operation.DataTableSource.BulkCopyTimeout;
        resolveBulkOperation.BuildDropTempTableCommand(action, command);

        return command;
    }

    /// <summary>
    /// Same pattern as the create overload: this builds a fresh command that the caller must
    /// dispose, and the other overload fills in the drop statement.
    /// </summary>
    public override DbCommand GetCommandTemporaryTableDrop(BulkOperationContext action)
    {
        var command = action.Schema.Connection.CreateCommand();
        command.Transaction = action.Transaction;
        command.CommandTimeout = action.Operation.DataTableSource.BulkCopyTimeout;

        return GetCommandTemporaryTableDrop(action, command);
    }

    public override void ResolveTemporaryTableDrop(BulkOperationContext action)
    {
        using (var command = GetCommandTemporaryTableDrop(action))
        {
            ExecuteNonQuery(command, action.Operation);

            // Unregistering after a successful drop stops ResolveErrorDropTemporaryTable from
            // trying to drop the same table again.
            action.Operation.DataTableSource.TemporaryTables.TryRemove(action.BaseTableName, out _);
        }
    }
    #endregion

    #region ResolveTemporaryTableInsert
    /// <summary>
    /// Copies entities into the temporary table on the schema connection and transaction, starting
    /// at attempt 0, so no truncate runs first.
    /// </summary>
    public override void ResolveTemporaryTableInsert(BulkOperationContext action)
    {
        ExecuteTemporaryTableInsert(action);
    }
    #endregion

    #region ResolveUpdate
    public override void ResolveCommandUpdate(BulkOperationContext action, DbCommand command)
    {
        resolveBulkOperation.BuildMergeUpdateCommand(action, command);
    }

    public override void ResolveParameterUpdate(BulkOperationContext action, DbCommand command)
    {
        resolveBulkOperation.SetDeleteParameters(action, command);
    }

    public override void ResolveUpdateExecuted(BulkOperationContext action, DataTable dt)
    {
        if (action.Operation.DataTableSource.UseWorkTable)
        {
            action.WorkTable = dt;
        }

        if (action.Operation.IsAuditEnable)
        {
            CreateAuditEntries(action.Operation, dt);
        }

        if (action.Operation.DataTableSource.ColumnsWithOutput.Count > 0
            && action.Operation.BulkOperationAction != BulkOperationActionType.Delete)
        {
            SetOutputValues(action, dt);
        }
    }

    /// <summary>
    /// Follows the insert and merge rule: results are read only for audits or for output columns on
    /// non-delete actions. The update path's executed handler also stores the work table when one
    /// is used.
    /// </summary>
    public override void ResolveUpdate(BulkOperationContext action, DbCommand command)
    {
        if (action.Operation.IsAuditEnable
            || (action.Operation.DataTableSource.ColumnsWithOutput.Count > 0
                && action.Operation.BulkOperationAction != BulkOperationActionType.Delete))
        {
            var data = ExecuteDataTable(command, action.Operation);
            ResolveUpdateExecuted(action, data);
        }
        else
        {
            ExecuteNonQuery(command, action.Operation);
        }
    }
    #endregion
}
