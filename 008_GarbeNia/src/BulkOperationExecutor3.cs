/*
 * Runs bulk inserts, updates, merges and deletes for a provider by having `SqlHelper` write SQL
 * into commands, then running those commands and reading back output rows. Source rows go into a
 * staging or destination table through `BuildOracleBulkWriter`, the main command runs, and
 * optional output tables drive audit entries, row counts and the copy of generated values back
 * into `context.DataSource` by `ZZZ_INDEX`. Tables created along the way are recorded in
 * `context.CreatedTables`, and `FinalizeAction` later runs cleanup commands for each of them.
 * Helpers that borrow the caller's command save and restore its `CommandText` so that the same
 * command can run again afterwards. The query-based delete and update build `MERGE` statements
 * from LINQ-generated SQL and accept only `SqlCommand`.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using GarbeNia;
using GarbeNia.Internal;

/// <summary>
/// Executes bulk operations through staging tables and MERGE statements.
/// </summary>
internal class BulkOperationExecutor3 : BulkExecutor
{
    /// <summary>
    /// Single generator that every `Set*` call in this class goes through to write command text or
    /// parameters into a command.
    /// </summary>
    internal BulkSqlGenerator3 SqlHelper = new BulkSqlGenerator3();

    #region Methods

    /// <summary>
    /// Swaps in the `SetDeleteOutputCommand` text, fills a table from it and then puts the original
    /// text back, so the caller can still run its own statement on the same command. Parameters
    /// stay on the command throughout.
    /// </summary>
    public DataTable QueryWithPreservedText(BulkContext context, DbCommand command)
    {
        var oldCommandText = command.CommandText;
        SqlHelper.SetDeleteOutputCommand(context, command);
        DataTable dt = FillDataTable(command, context.BulkOperation, 0);
        command.CommandText = oldCommandText;
        return dt;
    }

    /// <summary>
    /// Writes the `SetDropTempTableCommand` text for `tableName` into the shared command and runs
    /// it. `FinalizeAction` calls this for each recorded table, right after
    /// `ExecuteUpdateStatement`.
    /// </summary>
    public void ExecuteInsertStatement(BulkContext context, DbCommand command, string tableName)
    {
        SqlHelper.SetDropTempTableCommand(context, command, tableName);
        ExecuteNonQueryLogged(command, context.BulkOperation, 0);
    }

    /// <summary>
    /// Writes the `SetTruncateTempTableCommand` text for `tableName` and runs it. In
    /// `FinalizeAction` it runs before `ExecuteInsertStatement` for the same table.
    /// </summary>
    public void ExecuteUpdateStatement(BulkContext context, DbCommand command, string tableName)
    {
        SqlHelper.SetTruncateTempTableCommand(context, command, tableName);
        ExecuteNonQueryLogged(command, context.BulkOperation, 0);
    }

    /// <summary>
    /// Works on a fresh command from `CloneCommandSettings`, so the caller's text and parameters
    /// stay as they were. It runs the `SetCreateIdentityTableCommand` text and records
    /// `IdentityTableName` so `FinalizeAction` later processes it.
    /// </summary>
    public void EnsureGlobalSequenceIndex(BulkContext context, DbCommand command)
    {
        command = CloneCommandSettings(command);
        SqlHelper.SetCreateIdentityTableCommand(context, command);
        command.ExecuteNonQuery();
        // Recorded only after `ExecuteNonQuery` returns. A failed create leaves nothing for
        // `FinalizeAction` to clean.
        context.CreatedTables.Value.Add(context.IdentityTableName);
    }

    /// <summary>
    /// Reads rows from the `SetIdentitySelectCommand` text on a cloned command. It must run after
    /// the main statement, because that statement is what populates what this select reads.
    /// </summary>
    public DataTable QueryStagingRows(BulkContext context, DbCommand command)
    {
        command = CloneCommandSettings(command);
        SqlHelper.SetIdentitySelectCommand(context, command);
        return FillDataTable(command, context.BulkOperation, 0);
    }

    /// <summary>
    /// Runs the `SetTruncateIdentityTableCommand` text on a cloned command. Callers use it when
    /// `UseOracleGlobalSequenceIndexTable` is set.
    /// </summary>
    public void ApplyStagingIndexes(BulkContext context, DbCommand command)
    {
        command = CloneCommandSettings(command);
        SqlHelper.SetTruncateIdentityTableCommand(context, command);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Runs the `SetDropIdentityTableCommand` text on a cloned command. Callers use it when the
    /// identity table was created per operation by `EnsureGlobalSequenceIndex`.
    /// </summary>
    public void ApplyDestinationIndexes(BulkContext context, DbCommand command)
    {
        command = CloneCommandSettings(command);
        SqlHelper.SetDropIdentityTableCommand(context, command);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Runs the `SetInsertNotExistsCommand` text on the caller's command, then restores the
    /// previous `CommandText`.
    /// </summary>
    public void RestoreCommandText(BulkContext context, DbCommand command)
    {
        var oldCommandText = command.CommandText;
        SqlHelper.SetInsertNotExistsCommand(context, command);
        ExecuteNonQueryLogged(command, context.BulkOperation, 0);
        command.CommandText = oldCommandText;
    }

    /// <summary>
    /// Runs the `SetInsertAllCommand` text with the same save-and-restore of `CommandText`.
    /// `ApplyMergeOutputMapping` runs it between the main statement and `QueryIndexedRows`.
    /// </summary>
    public void ExecuteMergeDelete(BulkContext context, DbCommand command)
    {
        var oldCommandText = command.CommandText;
        SqlHelper.SetInsertAllCommand(context, command);
        ExecuteNonQueryLogged(command, context.BulkOperation, 0);
        command.CommandText = oldCommandText;
    }

    /// <summary>
    /// Fills a table from the `SetMergeOutputCommand` text and restores the command text, giving
    /// `MergeOutputTables` its output rows.
    /// </summary>
    public DataTable QueryIndexedRows(BulkContext context, DbCommand command)
    {
        var oldCommandText = command.CommandText;
        SqlHelper.SetMergeOutputCommand(context, command);
        DataTable dt = FillDataTable(command, context.BulkOperation, 0);
        command.CommandText = oldCommandText;
        return dt;
    }

    /// <summary>
    /// Runs the `SetTruncateOutputTableCommand` text and restores the text. `ProcessReadAction`
    /// runs it before executing the command's own text.
    /// </summary>
    public void ExecuteCleanup(BulkContext context, DbCommand command)
    {
        var oldCommandText = command.CommandText;
        SqlHelper.SetTruncateOutputTableCommand(context, command);
        ExecuteNonQueryLogged(command, context.BulkOperation, 0);
        command.CommandText = oldCommandText;
    }

    /// <summary>
    /// Fills a table from the `SetUpdateOutputSelectCommand` text after the update has run, and
    /// restores the command text.
    /// </summary>
    public DataTable QueryDeletedRows(BulkContext context, DbCommand command)
    {
        var oldCommandText = command.CommandText;
        SqlHelper.SetUpdateOutputSelectCommand(context, command);
        DataTable dt = FillDataTable(command, context.BulkOperation, 0);
        command.CommandText = oldCommandText;
        return dt;
    }

    /// <summary>
    /// Fills a table from the `SetUpdateDeletedOutputCommand` text and restores the command text.
    /// Callers run it before the main statement, so it captures rows as they were beforehand.
    /// </summary>
    public DataTable QueryInsertedRows(BulkContext context, DbCommand command)
    {
        var oldCommandText = command.CommandText;
        SqlHelper.SetUpdateDeletedOutputCommand(context, command);
        DataTable dt = FillDataTable(command, context.BulkOperation, 0);
        command.CommandText = oldCommandText;
        return dt;
    }

    /// <summary>
    /// Intentionally empty hook; this executor does no work before execution.
    /// </summary>
    public void OnBeforeExecute(BulkOperation bulkOperation)
    {
    }

    /// <summary>
    /// Blocks the calling thread for `BatchDelayValue` as passed to `Thread.Sleep`. `context` is
    /// not read.
    /// </summary>
    public void ApplyDelay(BulkContext context, BulkOperation bulkOperation)
    {
        Thread.Sleep(bulkOperation.BatchDelayValue);
    }

    /// <summary>Adds an audit entry and the affected row counts for each output row.</summary>
    /// <param name="bulkOperation">The current bulk operation.</param>
    /// <param name="table">The output rows.</param>
    public void WriteAuditEntries(BulkOperation bulkOperation, DataTable table)
    {
        // Each output row adds one to the total count and, by its `ZZZ_action` value, one to the
        // inserted, updated or deleted count.
        foreach (DataRow row in table.Rows)
        {
            AuditEntry entry = null;
            bulkOperation.AddRowsAffected(BulkOperation.RowCountKind.Total, 1);

            // The table must have a `ZZZ_action` column. A `DBNull` value turns into an empty
            // string, which matches no branch and leaves `entry` null, though the total was
            // already counted.
            var action = row["ZZZ_action"].ToString();

            if (action == "INSERT")
            {
                bulkOperation.AddRowsAffected(BulkOperation.RowCountKind.Inserted, 1);
                entry = new AuditEntry
                {
                    TableName = bulkOperation.Context.DestinationTableName,
                    Date = DateTime.Now,
                    Action = AuditActionType.Insert,
                    Values = new List<AuditEntryItem>()
                };

                // Inserts log only new values, read from `<column>_zzzinserted` for each insert
                // column. For example, column `Name` reads `Name_zzzinserted`.
                foreach (var column in bulkOperation.Context.InsertColumns)
                {
                    var newValue = row[column.ColumnName + "_zzzinserted"];
                    entry.Values.Add(new AuditEntryItem { ColumnName = column.ColumnName, NewValue = newValue });
                }
            }
            else if (action == "UPDATE")
            {
                bulkOperation.AddRowsAffected(BulkOperation.RowCountKind.Updated, 1);
                entry = new AuditEntry
                {
                    TableName = bulkOperation.Context.DestinationTableName,
                    Date = DateTime.Now,
                    Action = AuditActionType.Update,
                    Values = new List<AuditEntryItem>()
                };

                // Updates use the output columns and read both `<column>_zzzdeleted` and
                // `<column>_zzzinserted` from the same row. Both suffixed columns must therefore
                // exist in the table.
                foreach (var column in bulkOperation.Context.OutputColumns)
                {
                    var oldValue = row[column.ColumnName + "_zzzdeleted"];
                    var newValue = row[column.ColumnName + "_zzzinserted"];
                    entry.Values.Add(new AuditEntryItem { ColumnName = column.ColumnName, OldValue = oldValue, NewValue = newValue });
                }
            }
            else if (action == "DELETE")
            {
                bulkOperation.AddRowsAffected(BulkOperation.RowCountKind.Deleted, 1);
                entry = new AuditEntry
                {
                    TableName = bulkOperation.Context.DestinationTableName,
                    Date = DateTime.Now,
                    Action = AuditActionType.Delete,
                    Values = new List<AuditEntryItem>()
                };

                // Deletes record only the old values, from `<column>_zzzdeleted`.
                foreach (var column in bulkOperation.Context.OutputColumns)
                {
                    var oldValue = row[column.ColumnName + "_zzzdeleted"];
                    entry.Values.Add(new AuditEntryItem { ColumnName = column.ColumnName, OldValue = oldValue });
                }
            }

            // `entry` goes into `AuditBag` only when `AuditDisabled` is true. An unrecognised
            // action adds a null entry here.
            if (bulkOperation.AuditDisabled)
            {
                bulkOperation.AuditBag.Add(entry);
            }
        }
    }

    /// <summary>Pairs the rows of the output tables by index and adds an audit entry for each pair.</summary>
    /// <param name="bulkOperation">The current bulk operation.</param>
    /// <param name="dataSet">The output tables.</param>
    public void PairRowsForAudit(BulkOperation bulkOperation, DataSet dataSet)
    {
        // The `DataSet` must hold at least one table. A second table is optional and supplies the
        // rows that pair with the first table's rows.
        var firstTable = dataSet.Tables[0];
        var secondTable = dataSet.Tables.Count > 1 ? dataSet.Tables[1] : null;

        var pairs = new List<RowPair<DataRow, DataRow>>();
        // Maps each `ZZZ_INDEX` to every pair started from a first-table row with that index.
        // Duplicate indexes therefore share one list instead of overwriting each other.
        var pairsByIndex = new Dictionary<int, List<RowPair<DataRow, DataRow>>>();

        foreach (DataRow row in firstTable.Rows)
        {
            // `Convert.ToInt32` throws on `DBNull`, so every output row must carry an index.
            var index = Convert.ToInt32(row["ZZZ_INDEX"]);

            // Each first-table row always becomes its own pair, in table order. The branches
            // differ only in whether the index list is created or extended.
            if (!pairsByIndex.ContainsKey(index))
            {
                var pair = new RowPair<DataRow, DataRow>(row);
                pairs.Add(pair);
                pairsByIndex.Add(index, new List<RowPair<DataRow, DataRow>> { pair });
            }
            else
            {
                var indexPairs = pairsByIndex[index];
                var pair = new RowPair<DataRow, DataRow>(row);
                pairs.Add(pair);
                indexPairs.Add(pair);
            }
        }

        // Without a second table, every pair keeps a null `TargetRow`.
        if (secondTable != null)
        {
            foreach (DataRow row in secondTable.Rows)
            {
                var index = Convert.ToInt32(row["ZZZ_INDEX"]);

                if (pairsByIndex.ContainsKey(index))
                {
                    // Every pair with this index gets this row as its target. If several
                    // second-table rows share an index, the last one read wins.
                    foreach (var pair in pairsByIndex[index])
                    {
                        pair.TargetRow = row;
                    }
                    continue;
                }

                // A second-table row with no matching first-table row becomes a pair whose source
                // and target are that same row, appended after all first-table pairs.
                pairs.Add(new RowPair<DataRow, DataRow>(row, row));
            }
        }

        // Example: first-table indexes 0, 0, 1 and second-table indexes 1, 2 give the pairs (a0,
        // null), (b0, null), (c1, s1), (s2, s2). Each pair counts once toward the total.
        foreach (var pair in pairs)
        {
            var sourceRow = pair.SourceRow;
            var targetRow = pair.TargetRow;
            AuditEntry entry = null;

            bulkOperation.AddRowsAffected(BulkOperation.RowCountKind.Total, 1);

            // The action always comes from the source row. Only `INSERT` and `UPDATE` are handled
            // here, so any other action leaves `entry` null.
            var action = sourceRow["ZZZ_action"].ToString();

            if (action == "INSERT")
            {
                bulkOperation.AddRowsAffected(BulkOperation.RowCountKind.Inserted, 1);
                entry = new AuditEntry
                {
                    TableName = bulkOperation.Context.DestinationTableName,
                    Date = DateTime.Now,
                    Action = AuditActionType.Insert,
                    Values = new List<AuditEntryItem>()
                };

                foreach (var column in bulkOperation.Context.InsertColumns)
                {
                    var newValue = sourceRow[column.ColumnName + "_zzzinserted"];
                    entry.Values.Add(new AuditEntryItem { ColumnName = column.ColumnName, NewValue = newValue });
                }
            }
            else if (action == "UPDATE")
            {
                bulkOperation.AddRowsAffected(BulkOperation.RowCountKind.Updated, 1);
                entry = new AuditEntry
                {
                    TableName = bulkOperation.Context.DestinationTableName,
                    Date = DateTime.Now,
                    Action = AuditActionType.Update,
                    Values = new List<AuditEntryItem>()
                };

                foreach (var column in bulkOperation.Context.OutputColumns)
                {
                    var oldValue = sourceRow[column.ColumnName + "_zzzdeleted"];
                    // For an update, the old value comes from the source row and the new value
                    // from the paired target row. This is how the before and after tables are
                    // combined into one entry.
                    var newValue = targetRow[column.ColumnName + "_zzzinserted"];
                    entry.Values.Add(new AuditEntryItem { ColumnName = column.ColumnName, OldValue = oldValue, NewValue = newValue });
                }
            }

            // Same gate as in `WriteAuditEntries`: entries are added only when `AuditDisabled` is
            // true.
            if (bulkOperation.AuditDisabled)
            {
                bulkOperation.AuditBag.Add(entry);
            }
        }
    }

    /// <summary>
    /// Cleanup in `FinalizeAction` runs its commands on the connection of the scope returned here.
    /// </summary>
    public override DisposableConnection CreateConnectionScope(BulkContext context)
    {
        return new EffortConnectionOpener(context.BulkOperation);
    }

    /// <summary>
    /// Creates a command on the same connection with the same transaction and timeout, but with no
    /// text or parameters. The identity-table helpers use it so the caller's command stays
    /// untouched.
    /// </summary>
    public DbCommand CloneCommandSettings(DbCommand command)
    {
        var newCommand = command.Connection.CreateCommand();
        newCommand.Transaction = command.Transaction;
        newCommand.CommandTimeout = command.CommandTimeout;
        return newCommand;
    }

    /// <summary>
    /// Uses the context's connection and transaction.
    /// </summary>
    public virtual void InsertRows(BulkContext context)
    {
        InsertRows(context, context.Connection.Connection, context.Transaction);
    }

    /// <summary>Writes the rows to the destination table.</summary>
    /// <param name="context">The current bulk context.</param>
    /// <param name="connection">The connection.</param>
    /// <param name="transaction">The transaction.</param>
    public virtual void InsertRows(BulkContext context, DbConnection connection, DbTransaction transaction)
    {
        BulkOperation bulk = context.BulkOperation;

        // A null connection falls back to the context's connection.
        if (connection == null)
        {
            connection = context.Connection.Connection;
        }

        // Source rows from `context.DataSource` are written straight to the destination table
        // using the operation's column mappings.
        BulkCopyHelper.BuildOracleBulkWriter(connection, bulk.Context.DestinationTableName, bulk.Context.ColumnMappings.ToArray(), context.DataSource, context);
    }

    /// <summary>Executes the command and fills a data table with its result.</summary>
    /// <param name="command">The command to execute.</param>
    /// <param name="bulkOperation">The current bulk operation.</param>
    /// <param name="retry">The number of retries already done.</param>
    /// <returns>A data table.</returns>
    public virtual DataTable FillDataTable(DbCommand command, BulkOperation bulkOperation, int retry = 0)
    {
        // The adapter fill is wrapped so transient database errors can be retried with a higher
        // attempt number.
        try
        {
            var dataTable = new DataTable();

            // Logging happens only when action callbacks are registered, both before execution and
            // after it with the row count.
            if (bulkOperation.HasActionCallbacks())
            {
                bulkOperation.LogExecutingCommand(command);
            }

            // The adapter only borrows `command` as its select command. The caller keeps ownership
            // and may change its text afterwards.
            using (var adapter = DataAdapterFactory.CreateOracleAdapter())
            {
                adapter.SelectCommand = command;
                adapter.Fill(dataTable);
            }

            if (bulkOperation.HasActionCallbacks())
            {
                bulkOperation.LogExecutedCommand(command, dataTable.Rows.Count.ToString() + " rows");
            }

            return dataTable;
        }
        catch (DbException ex)
        {
            // Retries happen only for errors judged transient and only when `RetryCount` is above
            // zero. Any other error is logged if callbacks exist and then rethrown.
            if (TransientErrorDetector.IsTransient(ex) && bulkOperation.RetryCount > 0)
            {
                // The retry helper gets the attempt number and a callback that re-enters this
                // method with `nextRetry`, so the attempt count travels through the recursion.
                return SqlServerBulkProvider2.RetryOnTransientError<DataTable>(bulkOperation, retry, ex, nextRetry => FillDataTable(command, bulkOperation, nextRetry));
            }

            if (bulkOperation.HasActionCallbacks())
            {
                bulkOperation.LogDbError(ex);
            }

            // A bare `throw` keeps the original stack trace.
            throw;
        }
    }

    /// <summary>Executes the command and logs it when callbacks are set.</summary>
    /// <param name="command">The command to execute.</param>
    /// <param name="bulkOperation">The current bulk operation.</param>
    /// <param name="retry">The number of retries already done.</param>
    /// <returns>A number of rows.</returns>
    public virtual int ExecuteNonQueryLogged(DbCommand command, BulkOperation bulkOperation, int retry = 0)
    {
        // Same logging pattern as `FillDataTable`. The executed-command log carries the
        // affected-row count as text.
        if (bulkOperation.HasActionCallbacks())
        {
            bulkOperation.LogExecutingCommand(command);
        }

        // Runs with no retry handling. The return value is what `ProcessDeleteFromQuery` uses to
        // decide whether to keep looping.
        var affectedRows = command.ExecuteNonQuery();

        if (bulkOperation.HasActionCallbacks())
        {
            bulkOperation.LogExecutedCommand(command, affectedRows.ToString());
        }

        return affectedRows;
    }

    /// <summary>
    /// Uses the context's connection and transaction, with no retries done yet.
    /// </summary>
    public virtual void DeleteRows(BulkContext context)
    {
        DeleteRows(context, context.Connection.Connection, context.Transaction, 0);
    }

    /// <summary>Writes the rows to the temporary table.</summary>
    /// <param name="context">The current bulk context.</param>
    /// <param name="connection">The connection.</param>
    /// <param name="transaction">The transaction.</param>
    /// <param name="retry">The number of retries already done.</param>
    /// <returns>true.</returns>
    public virtual bool DeleteRows(BulkContext context, DbConnection connection, DbTransaction transaction, int retry = 0)
    {
        BulkOperation bulkOperation = context.BulkOperation;

        // A delete only needs the key columns in the staging table. Every other action stages all
        // columns.
        var columns = bulkOperation.ActionType == BulkOperationActionType.Delete
                ? bulkOperation.Context.DeleteKeyColumns
                : bulkOperation.Context.AllColumns;

        if (connection == null)
        {
            connection = context.Connection.Connection;
        }

        // Writes the source rows into `TempTableName` rather than the destination table.
        BulkCopyHelper.BuildOracleBulkWriter(connection, context.TempTableName, columns.ToArray(), context.DataSource, context);

        // Always reports success; failures surface as exceptions from the writer.
        return true;
    }

    /// <summary>
    /// Writes output values back into the source rows so callers see generated values such as
    /// sequence or identity results.
    /// </summary>
    internal void CopyIdentityValues(BulkContext context, DataTable table)
    {
        BulkOperation bulkOperation = context.BulkOperation;

        foreach (DataRow row in table.Rows)
        {
            // `ZZZ_INDEX` is the position of the source row in `context.DataSource`. For example,
            // index 3 updates the fourth source item.
            var index = Convert.ToInt32(row["ZZZ_INDEX"]);

            foreach (var column in bulkOperation.Context.OutputValueColumns)
            {
                var value = row[column.ColumnName + "_zzzinserted"];
                // Each output value column is read from `<column>_zzzinserted` and set on the
                // source member of that column.
                context.DataSource.SetValue(index, column.SourceMember, value);
            }
        }
    }

    /// <summary>
    /// A bulk insert here consists only of writing the rows directly to the destination.
    /// </summary>
    public override void ProcessBulkInsert(BulkContext context)
    {
        InsertRows(context);
    }

    /// <summary>
    /// These overrides only forward to the matching `SqlHelper` writer. The pairing of override and
    /// helper is fixed by this wiring.
    /// </summary>
    public override void SetDeleteKeyParameters(BulkContext context, DbCommand command)
    {
        SqlHelper.SetDeleteCommand(context, command);
    }

    public override void PrepareDeleteCommand(BulkContext context, DbCommand command)
    {
        SqlHelper.SetInsertParameters(context, command);
    }

    /// <summary>
    /// Handles the output rows of a delete: it optionally keeps them, writes audit entries and
    /// copies output values back.
    /// </summary>
    public override void OnDeleteTableResult(BulkContext context, DataTable table)
    {
        if (context.BulkOperation.Context.KeepOutputTable)
        {
            context.OutputTable = table;
        }

        if (context.BulkOperation.RequiresRowsAffectedValidation)
        {
            WriteAuditEntries(context.BulkOperation, table);
        }

        // Values are copied only for non-delete actions that have output value columns.
        if (context.BulkOperation.Context.OutputValueColumns.Count > 0 && context.BulkOperation.ActionType != BulkOperationActionType.Delete)
        {
            CopyIdentityValues(context, table);
        }
    }

    /// <summary>
    /// When output is needed, the output query runs before the command itself.
    /// `QueryWithPreservedText` restores the command text so the original statement can run next.
    /// </summary>
    public override void ExecuteDeleteCommand(BulkContext context, DbCommand command)
    {
        if (context.BulkOperation.RequiresRowsAffectedValidation || context.BulkOperation.Context.KeepOutputTable)
        {
            // Reads the output through the `SetDeleteOutputCommand` text before the main statement
            // runs.
            var outputTable = QueryWithPreservedText(context, command);
            ExecuteNonQueryLogged(command, context.BulkOperation, 0);
            OnDeleteTableResult(context, outputTable);
            return;
        }

        ExecuteNonQueryLogged(command, context.BulkOperation, 0);
    }

    /// <summary>Deletes, batch after batch, the rows matched by the query.</summary>
    /// <param name="context">The current bulk context.</param>
    public override void ProcessDeleteFromQuery(BulkContext context)
    {
        // Deletes rows matched by a query in repeated `MERGE` batches until a batch affects no
        // rows.
        BulkOperation bulkOperation = context.BulkOperation;
        DbCommand command;

        // The `@(Model...)` placeholders are filled by plain string replacement below.
        // `RowNumberCondition` is always replaced with an empty string.
        var commandTemplate = "MERGE INTO @(Model.DestinationTableName) AS DestinationTable\r\nUSING\r\n(\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin)\r\nWHEN MATCHED @(Model.RowNumberCondition)THEN\r\n    DELETE\r\n;";

        // `IsDefaultSet` means the query comes from `DefaultValue` as an `IQueryable`. Otherwise a
        // query is built from a mapping source over the operation.
        if (context.BulkOperation.IsDefaultSet)
        {
            var connectionToUse = context.Connection.Connection;
            var transactionToUse = context.BulkOperation.Transaction;

            // When the connection is a profiler wrapper around a `SqlConnection`, the inner
            // connection and transaction are used instead. The unwrapped transaction is also
            // stored on the context, because it is applied again before execution.
            if (connectionToUse.GetType().FullName.StartsWith("HibernatingRhinos.Profiler.Appender", StringComparison.InvariantCulture)
                && CoreExtensions.IsOfTypeName(ConnectionFactory.UnwrapInnerConnectionOrInner(connectionToUse).GetType(), "SqlConnection"))
            {
                connectionToUse = ConnectionFactory.UnwrapInnerConnectionOrInner(connectionToUse);

                if (transactionToUse != null)
                {
                    transactionToUse = TransactionHelper.UnwrapTransaction(transactionToUse);
                    context.Transaction = transactionToUse;
                }
            }

            command = connectionToUse.CreateCommand();
            command.Transaction = transactionToUse;
            command.CommandTimeout = context.BulkOperation.Context.CommandTimeout;

            // Only `SqlCommand` is accepted. Any other provider throws here, before any SQL runs.
            if (!CoreExtensions.IsOfTypeName(command.GetType(), "SqlCommand"))
            {
                throw new Exception("Only work for SQL Server, please contact us for support more provider");
            }

            // Each tuple holds a parameter name, a type that is turned into a `DbType`, and a
            // value. They are added so the generated SQL text can run on this command.
            foreach (var parameter in GetQueryParametersFromOperation(context.BulkOperation))
            {
                var param = command.CreateParameter();
                param.ParameterName = parameter.Item1;
                param.DbType = ColumnNameBuilder.GetDbType(parameter.Item2);
                param.Value = parameter.Item3;
                command.Parameters.Add(param);
            }

            var columns = new List<string>();

            var queryable = (IQueryable)context.BulkOperation.DefaultValue;
            // A single-row read of the query finds its column names. Those names become the join
            // between the staging rows and the destination.
            var top1Query = DynamicQuery.Take(queryable, 1);
            command.CommandText = top1Query.ToString();
            var top1Result = FillDataTable(command, context.BulkOperation, 0);
            // A column named `C1` is dropped, so it never takes part in the join.
            if (top1Result.Columns.Contains("C1"))
            {
                top1Result.Columns.Remove("C1");
            }

            foreach (DataColumn column in top1Result.Columns)
            {
                columns.Add(column.ColumnName);
            }

            // Each `MERGE` round handles at most `BatchSize` rows of the query.
            queryable = DynamicQuery.Take(queryable, context.BatchSize);

            // Example: columns `Id` and `Code` give `StagingTable.Id = DestinationTable.Id AND
            // StagingTable.Code = DestinationTable.Code`.
            var destinationJoin = string.Join(" AND ", columns.Select(i => String.Concat("StagingTable.", i, " = ",
                "DestinationTable.", i)));

            // The query's SQL text becomes the `USING` source of the `MERGE`.
            command.CommandText = commandTemplate.Replace("@(Model.DestinationTableName)", bulkOperation.Context.DestinationTableName)
                .Replace("@(Model.StagingTable)", queryable.ToString())
                .Replace("@(Model.PrimaryKeyStagingJoin)", destinationJoin)
                .Replace("@(Model.RowNumberCondition)", "");
        }
        else
        {
            // Builds the source query from the operation itself and then reduces it to its primary
            // key members.
            var bulkQuery = SqlHelper.CreateMappingSource(context);
            var queryable = bulkOperation.BuildQueryable(bulkQuery);

            var keyNames = bulkOperation.Context.PrimaryKeyColumns.Select(x => x.SourceMember.ToString()).ToList();
            var keySelector = string.Join(",", keyNames);
            // Projects the query to an anonymous type of the primary key members only. For
            // example, keys `Id` and `Code` give `new (Id,Code)`.
            queryable = DynamicQuery.Select(queryable, "new (" + keySelector + ")", new object[0]);
            queryable = DynamicQuery.Take(queryable, context.BatchSize);

            var destinationJoin = string.Join(" AND ", keyNames.Select(i => String.Concat("StagingTable.", i, " = ",
                "DestinationTable.", i)));

            // `GetCommand` supplies the command and its parameters. Its text is then wrapped into
            // the `MERGE` template.
            command = bulkQuery.GetCommand(queryable);
            command.CommandText = commandTemplate.Replace("@(Model.DestinationTableName)", bulkOperation.Context.DestinationTableName)
                .Replace("@(Model.StagingTable)", command.CommandText)
                .Replace("@(Model.PrimaryKeyStagingJoin)", destinationJoin)
                .Replace("@(Model.RowNumberCondition)", "");
        }

        using (var commandToUse = command)
        {
            // `context.Transaction` is applied again here. In the default-set branch it replaces
            // the transaction set when the command was created.
            commandToUse.Transaction = context.Transaction;
            commandToUse.CommandTimeout = context.BulkOperation.Context.CommandTimeout;

            var deleteOccured = true;
            var isFirstBatch = true;

            // Each round deletes up to `BatchSize` matching rows. The loop ends on the first round
            // that affects zero rows, so at least one round always runs.
            while (deleteOccured)
            {
                // The delay applies only between rounds, never before the first one, and only when
                // `BatchDelayValue` is positive.
                if (!isFirstBatch && context.BulkOperation.BatchDelayValue > 0)
                {
                    ApplyDelay(context, context.BulkOperation);
                }

                deleteOccured = ExecuteNonQueryLogged(commandToUse, bulkOperation, 0) > 0;
                isFirstBatch = false;
            }
        }
    }

    public override void FinalizeAction(BulkContext context)
    {
        using (var connectionScope = CreateConnectionScope(context))
        using (var command = connectionScope.Connection.CreateCommand())
        {
            command.CommandTimeout = context.BulkOperation.Context.CommandTimeout;
            command.Transaction = context.Transaction;

            // Each recorded table gets the two cleanup commands in a fixed order: the
            // `ExecuteUpdateStatement` text first, then the `ExecuteInsertStatement` text.
            foreach (var tableName in context.CreatedTables.Value)
            {
                // Errors are swallowed for each table, so a failure on one table does not stop
                // cleanup of the rest.
                try
                {
                    ExecuteUpdateStatement(context, command, tableName);
                    ExecuteInsertStatement(context, command, tableName);
                }
                catch (Exception)
                {
                }
            }
        }
    }

    public override void SetInsertKeyParameters(BulkContext context, DbCommand command)
    {
        SqlHelper.SetInsertCommand(context, command);
    }

    public override void SetInsertValueParameters(BulkContext context, DbCommand command)
    {
        SqlHelper.SetUpdateParameters(context, command);
    }

    /// <summary>
    /// Unlike `OnDeleteTableResult`, this never stores the output table on the context.
    /// </summary>
    public override void OnInsertTableResult(BulkContext context, DataTable table)
    {
        if (context.BulkOperation.RequiresRowsAffectedValidation)
        {
            WriteAuditEntries(context.BulkOperation, table);
        }

        if (context.BulkOperation.Context.OutputValueColumns.Count > 0 && context.BulkOperation.ActionType != BulkOperationActionType.Delete)
        {
            CopyIdentityValues(context, table);
        }
    }

    /// <summary>
    /// `needOutput` is true when audit validation is required or output value columns exist. Both
    /// conditions are evaluated with non-short-circuit `&amp;` below.
    /// </summary>
    public override void ApplyInsertOutputMapping(BulkContext context, DbCommand command)
    {
        var needOutput = context.BulkOperation.RequiresRowsAffectedValidation || context.BulkOperation.Context.OutputValueColumns.Count > 0;

        // The sequence path applies only when a sequence name is set and output is needed. It
        // reads output through the identity table.
        if (!string.IsNullOrEmpty(context.BulkOperation.Context.SequenceInfo.SequenceName) & needOutput)
        {
            // Without the global index table, a per-operation identity table is created first and
            // recorded for `FinalizeAction`.
            if (!context.BulkOperation.UseOracleGlobalSequenceIndexTable)
            {
                EnsureGlobalSequenceIndex(context, command);
            }

            // Order matters: the main statement runs, then the identity select reads what it
            // produced, then the identity table is cleaned up.
            ExecuteNonQueryLogged(command, context.BulkOperation, 0);
            var stagingRows = QueryStagingRows(context, command);

            // The global table goes through the truncate helper. A per-operation table goes
            // through the drop helper.
            if (context.BulkOperation.UseOracleGlobalSequenceIndexTable)
            {
                ApplyStagingIndexes(context, command);
            }
            else
            {
                ApplyDestinationIndexes(context, command);
            }

            OnInsertTableResult(context, stagingRows);
            return;
        }

        // Output is needed but there is no sequence, so an empty table is passed. Auditing and the
        // value copy then see no rows.
        if (needOutput)
        {
            ExecuteNonQueryLogged(command, context.BulkOperation, 0);
            var emptyTable = new DataTable();
            OnInsertTableResult(context, emptyTable);
            return;
        }

        ExecuteNonQueryLogged(command, context.BulkOperation, 0);
    }

    public override void SetMergeKeyParameters(BulkContext context, DbCommand command)
    {
        SqlHelper.SetUpdateCommand(context, command);
    }

    public override void SetMergeValueParameters(BulkContext context, DbCommand command)
    {
        SqlHelper.SetDeleteParameters(context, command);
    }

    /// <summary>
    /// Combines the before and after tables of a merge. It optionally keeps the after table, pairs
    /// both tables for audit and copies output values.
    /// </summary>
    public void MergeOutputTables(BulkContext context, DataTable insertedTable, DataTable outputTable)
    {
        if (context.BulkOperation.Context.KeepOutputTable)
        {
            context.OutputTable = outputTable;
        }

        // Both tables are added to a new `DataSet`. Because a `DataTable` can belong to only one
        // `DataSet`, neither table may already be in another one.
        if (context.BulkOperation.RequiresRowsAffectedValidation)
        {
            var dataSet = new DataSet();
            dataSet.Tables.Add(insertedTable);
            dataSet.Tables.Add(outputTable);
            PairRowsForAudit(context.BulkOperation, dataSet);
        }

        // Copies values back for every action type, unlike `MergeOutputTablesAlternate`, which
        // skips deletes.
        if (context.BulkOperation.Context.OutputValueColumns.Count > 0)
        {
            CopyIdentityValues(context, outputTable);
        }
    }

    /// <summary>
    /// Merge follows the same sequence and output decisions as `ApplyInsertOutputMapping`, with
    /// extra steps around the main statement.
    /// </summary>
    public override void ApplyMergeOutputMapping(BulkContext context, DbCommand command)
    {
        var needOutput = context.BulkOperation.RequiresRowsAffectedValidation || context.BulkOperation.Context.OutputValueColumns.Count > 0;

        if (!string.IsNullOrEmpty(context.BulkOperation.Context.SequenceInfo.SequenceName) & needOutput)
        {
            if (!context.BulkOperation.UseOracleGlobalSequenceIndexTable)
            {
                EnsureGlobalSequenceIndex(context, command);
            }

            // The "before" table is queried only when audit validation is required. Otherwise an
            // empty table stands in, and every output row pairs with itself.
            var insertedTable = new DataTable();
            if (context.BulkOperation.RequiresRowsAffectedValidation)
            {
                insertedTable = QueryInsertedRows(context, command);
            }

            // Order: the main statement, then the `SetInsertAllCommand` text, then a read of the
            // merge output, then identity-table cleanup, then result handling.
            ExecuteNonQueryLogged(command, context.BulkOperation, 0);
            ExecuteMergeDelete(context, command);
            var indexedTable = QueryIndexedRows(context, command);

            if (context.BulkOperation.UseOracleGlobalSequenceIndexTable)
            {
                ApplyStagingIndexes(context, command);
            }
            else
            {
                ApplyDestinationIndexes(context, command);
            }

            MergeOutputTables(context, insertedTable, indexedTable);
            return;
        }

        // Output is needed without a sequence: the main statement runs, then the
        // `SetInsertNotExistsCommand` text, and no output is read.
        if (needOutput)
        {
            ExecuteNonQueryLogged(command, context.BulkOperation, 0);
            RestoreCommandText(context, command);
            return;
        }

        // With no output needed, the steps are the same as in the branch above.
        ExecuteNonQueryLogged(command, context.BulkOperation, 0);
        RestoreCommandText(context, command);
    }

    /// <summary>
    /// These batch and preparation hooks do nothing in this executor.
    /// </summary>
    public override void FinishBatch(BulkContext context)
    {
    }

    public override void CompleteBatch(BulkContext context)
    {
    }

    public override void PrepareCommand(BulkContext context)
    {
    }

    public override void BeforeBatchExecute(BulkContext context)
    {
    }

    /// <summary>
    /// Synchronize always throws for this executor.
    /// </summary>
    public override void ProcessSynchronizeAction(BulkContext context)
    {
        throw new Exception("BulkSynchronize is not yet supported for Oracle.");
    }

    /// <summary>
    /// Applies the context's transaction and timeout and writes the `SetCreateTempTableCommand`
    /// text.
    /// </summary>
    public override DbCommand CreateDeleteCommand(BulkContext context, DbCommand command)
    {
        command.Transaction = context.Transaction;
        command.CommandTimeout = context.BulkOperation.Context.CommandTimeout;
        SqlHelper.SetCreateTempTableCommand(context, command);
        return command;
    }

    /// <summary>
    /// Creates the command on the context's connection. The overload above then sets the
    /// transaction and timeout again.
    /// </summary>
    public override DbCommand CreateDeleteCommand(BulkContext context)
    {
        var command = context.Connection.Connection.CreateCommand();
        command.Transaction = context.Transaction;
        command.CommandTimeout = context.BulkOperation.Context.CommandTimeout;
        return CreateDeleteCommand(context, command);
    }

    /// <summary>
    /// Runs the `SetCreateTempTableCommand` text and records `TempTableName` so that
    /// `FinalizeAction` runs cleanup for it.
    /// </summary>
    public override void ProcessTruncateAction(BulkContext context)
    {
        using (var command = CreateDeleteCommand(context))
        {
            ExecuteNonQueryLogged(command, context.BulkOperation, 0);
            // Added only after the command succeeds.
            context.CreatedTables.Value.Add(context.TempTableName);
        }
    }

    /// <summary>
    /// Applies the context's transaction and timeout and writes the `SetDropOutputTableCommand`
    /// text.
    /// </summary>
    public override DbCommand CreateUpdateCommand(BulkContext context, DbCommand command)
    {
        command.Transaction = context.Transaction;
        command.CommandTimeout = context.BulkOperation.Context.CommandTimeout;
        SqlHelper.SetDropOutputTableCommand(context, command);
        return command;
    }

    public override DbCommand CreateUpdateCommand(BulkContext context)
    {
        var command = context.Connection.Connection.CreateCommand();
        command.Transaction = context.Transaction;
        command.CommandTimeout = context.BulkOperation.Context.CommandTimeout;
        return CreateUpdateCommand(context, command);
    }

    /// <summary>
    /// Runs the `SetTruncateOutputTableCommand` text first, then the command's own
    /// `SetDropOutputTableCommand` text. After that it removes `TempTableName` from the recorded
    /// tables so `FinalizeAction` skips it.
    /// </summary>
    public override void ProcessReadAction(BulkContext context)
    {
        using (var command = CreateUpdateCommand(context))
        {
            ExecuteCleanup(context, command);
            ExecuteNonQueryLogged(command, context.BulkOperation, 0);
            context.CreatedTables.Value.Remove(context.TempTableName);
        }
    }

    /// <summary>
    /// An embedded action only stages rows into the temp table.
    /// </summary>
    public override void ProcessEmbeddedAction(BulkContext context)
    {
        DeleteRows(context);
    }

    public override void SetUpdateKeyParameters(BulkContext context, DbCommand command)
    {
        SqlHelper.SetUpdateWithOutputCommand(context, command);
    }

    public override void SetUpdateValueParameters(BulkContext context, DbCommand command)
    {
        SqlHelper.SetDefaultParameters(context, command);
    }

    /// <summary>
    /// Same as `MergeOutputTables`, except that output values are not copied back when the action
    /// is a delete.
    /// </summary>
    public void MergeOutputTablesAlternate(BulkContext context, DataTable insertedTable, DataTable outputTable)
    {
        if (context.BulkOperation.Context.KeepOutputTable)
        {
            context.OutputTable = outputTable;
        }

        if (context.BulkOperation.RequiresRowsAffectedValidation)
        {
            var dataSet = new DataSet();
            dataSet.Tables.Add(insertedTable);
            dataSet.Tables.Add(outputTable);
            PairRowsForAudit(context.BulkOperation, dataSet);
        }

        if (context.BulkOperation.Context.OutputValueColumns.Count > 0 && context.BulkOperation.ActionType != BulkOperationActionType.Delete)
        {
            CopyIdentityValues(context, outputTable);
        }
    }

    /// <summary>
    /// When output is needed, the "before" rows are read ahead of the update (only under audit
    /// validation) and the "after" rows are read once it has run. The two are then paired.
    /// </summary>
    public override void ApplyUpdateOutputMapping(BulkContext context, DbCommand command)
    {
        if (context.BulkOperation.RequiresRowsAffectedValidation || context.BulkOperation.Context.OutputValueColumns.Count > 0)
        {
            var insertedTable = new DataTable();
            if (context.BulkOperation.RequiresRowsAffectedValidation)
            {
                insertedTable = QueryInsertedRows(context, command);
            }

            ExecuteNonQueryLogged(command, context.BulkOperation, 0);
            var deletedTable = QueryDeletedRows(context, command);
            MergeOutputTablesAlternate(context, insertedTable, deletedTable);
            return;
        }

        ExecuteNonQueryLogged(command, context.BulkOperation, 0);
    }

    /// <summary>Updates the rows matched by the query with the values or expressions to set.</summary>
    /// <param name="context">The current bulk context.</param>
    public override void ProcessUpdateFromQuery(BulkContext context)
    {
        // Updates rows matched by a query with one `MERGE` whose `SET` clause comes from constant
        // values or expressions.
        BulkOperation bulkOperation = context.BulkOperation;
        DbCommand command;

        // `UpdateSetStagingNames` receives the comma-joined `column = value` list built below.
        var commandTemplate = "MERGE INTO @(Model.DestinationTableName) AS DestinationTable\r\nUSING\r\n(\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin)\r\nWHEN MATCHED @(Model.RowNumberCondition)THEN\r\n    UPDATE\r\n    SET     @(Model.UpdateSetStagingNames)\r\n;";
        // Marks the end of the value expression in the generated select SQL: `AS [value]`, a new
        // line, then `FROM`.
        var valueSeparator = "AS [value]" + Environment.NewLine + "FROM";

        if (context.BulkOperation.IsDefaultSet)
        {
            var connectionToUse = context.Connection.Connection;
            var transactionToUse = context.BulkOperation.Transaction;

            if (connectionToUse.GetType().FullName.StartsWith("HibernatingRhinos.Profiler.Appender", StringComparison.InvariantCulture)
                && CoreExtensions.IsOfTypeName(ConnectionFactory.UnwrapInnerConnectionOrInner(connectionToUse).GetType(), "SqlConnection"))
            {
                connectionToUse = ConnectionFactory.UnwrapInnerConnectionOrInner(connectionToUse);

                if (transactionToUse != null)
                {
                    transactionToUse = TransactionHelper.UnwrapTransaction(transactionToUse);
                    context.Transaction = transactionToUse;
                }
            }

            command = connectionToUse.CreateCommand();
            command.Transaction = transactionToUse;
            command.CommandTimeout = context.BulkOperation.Context.CommandTimeout;

            if (!CoreExtensions.IsOfTypeName(command.GetType(), "SqlCommand"))
            {
                throw new Exception("Only work for SQL Server, please contact us for support more provider");
            }

            foreach (var parameter in GetQueryParametersFromOperation(context.BulkOperation))
            {
                var param = command.CreateParameter();
                param.ParameterName = parameter.Item1;
                param.DbType = ColumnNameBuilder.GetDbType(parameter.Item2);
                param.Value = parameter.Item3;
                command.Parameters.Add(param);
            }

            var queryable = (IQueryable)context.BulkOperation.DefaultValue;
            // Each update value is keyed by a source member name. It is either an `Expression`,
            // which is turned into SQL, or a constant, which becomes a parameter.
            var updateValues = BuildUpdateColumns(bulkOperation);
            var destinationColumns = bulkOperation.Context.AllColumns;

            // This command only creates parameter objects. The parameters are later moved onto the
            // `MERGE` command.
            var parameterCommand = connectionToUse.CreateCommand();
            parameterCommand.Transaction = transactionToUse;
            parameterCommand.CommandTimeout = context.BulkOperation.Context.CommandTimeout;

            // A `Dictionary` keyed by destination column, so setting the same column twice throws
            // on `Add`.
            var setValues = new Dictionary<string, object>();
            var updateParameters = new List<DbParameter>();
            var parameterIndex = 0;

            foreach (var updateValue in updateValues)
            {
                // The key must match the `SourceMember` text of a destination column. Otherwise
                // the method throws before any SQL runs.
                var destinationColumn = destinationColumns.Find(x => x.SourceMember.ToString() == updateValue.Key);

                if (destinationColumn == null)
                {
                    throw new Exception("The destination column could not be found:" + updateValue.Key);
                }

                if (updateValue.Value is Expression)
                {
                    var valueExpression = (Expression)updateValue.Value;

                    // Finds the lambda parameter of the entity type inside the expression. The
                    // visitor returns every node unchanged and is only used to find it.
                    ParameterExpression entityParameter = null;
                    ExpressionVisitorExtensions.ReplaceNodes<ParameterExpression>(valueExpression, x =>
                    {
                        if (x.Type == bulkOperation.EntityType)
                        {
                            entityParameter = x;
                        }
                        return x;
                    });

                    var typeArguments = new[] { bulkOperation.EntityType, valueExpression.Type };
                    var selector = Expression.Lambda(valueExpression, new[] { entityParameter });
                    // Builds `Queryable.Select` over `CachedValue`, with the expression as
                    // selector, so the query provider can render the expression as SQL.
                    var selectCall = Expression.Call(typeof(Queryable), "Select", typeArguments, Expression.Constant(bulkOperation.CachedValue), selector);
                    // Compiling and invoking the call yields an `IQueryable`, whose `ToString`
                    // gives the select SQL.
                    var selectSql = ((IQueryable)Expression.Lambda(selectCall).Compile().DynamicInvoke()).ToString();

                    // The cut starts at character 6. Example: `SELECT x + 1 AS [value]` followed
                    // by a new line and `FROM t` has the separator at index 13, so `Substring(6,
                    // 7)` gives ` x + 1 `.
                    var valueIndex = selectSql.IndexOf(valueSeparator, StringComparison.OrdinalIgnoreCase);
                    // Without the separator, the cut ends at the first `FROM` instead.
                    var expressionSql = valueIndex != -1
                        ? selectSql.Substring(6, valueIndex - 6)
                        : selectSql.Substring(6, selectSql.IndexOf("FROM", StringComparison.OrdinalIgnoreCase) - 6);

                    // Strips the `C1` alias and points `[Extent1]` at the `MERGE` target alias, so
                    // the expression reads destination columns.
                    expressionSql = expressionSql.Replace("AS [C1]", "");
                    expressionSql = expressionSql.Replace("[Extent1]", "DestinationTable");
                    setValues.Add(destinationColumn.ColumnName, expressionSql);
                }
                else
                {
                    // Constants become `@zzzupdate_1`, `@zzzupdate_2` and so on, numbered in the
                    // order of the update values. A null value is sent as `DBNull.Value`.
                    parameterIndex++;
                    var updateParameter = parameterCommand.CreateParameter();
                    updateParameter.ParameterName = "@zzzupdate_" + parameterIndex.ToString();
                    updateParameter.Value = updateValue.Value ?? DBNull.Value;
                    updateParameters.Add(updateParameter);
                    setValues.Add(destinationColumn.ColumnName, updateParameter.ParameterName);
                }
            }

            // Example: `Price` set to `@zzzupdate_1` and `Qty` to an expression give `Price =
            // @zzzupdate_1, Qty = <expression sql>`.
            var updateSet = string.Join(", ", setValues.Select(x => string.Format("{0} = {1}", x.Key, x.Value)));

            var columns = new List<string>();
            // As in `ProcessDeleteFromQuery`, a single-row read finds the columns to join on,
            // dropping `C1`.
            var top1Query = DynamicQuery.Take(queryable, 1);
            command.CommandText = top1Query.ToString();
            var top1Result = FillDataTable(command, context.BulkOperation, 0);
            if (top1Result.Columns.Contains("C1"))
            {
                top1Result.Columns.Remove("C1");
            }

            foreach (DataColumn column in top1Result.Columns)
            {
                columns.Add(column.ColumnName);
            }

            var destinationJoin = string.Join(" AND ", columns.Select(i => String.Concat("StagingTable.", i, " = ",
                "DestinationTable.", i)));

            // Unlike the delete, this branch uses the whole query with no `Take`, so one `MERGE`
            // covers every matched row.
            command.CommandText = commandTemplate.Replace("@(Model.DestinationTableName)", bulkOperation.Context.DestinationTableName)
                .Replace("@(Model.StagingTable)", queryable.ToString())
                .Replace("@(Model.PrimaryKeyStagingJoin)", destinationJoin)
                .Replace("@(Model.RowNumberCondition)", "")
                .Replace("@(Model.UpdateSetStagingNames)", updateSet);
            // The update parameters are added after the query's own parameters from
            // `GetQueryParametersFromOperation`.
            command.Parameters.AddRange(updateParameters.ToArray());
        }
        else
        {
            var bulkQuery = SqlHelper.CreateMappingSource(context);
            var queryable = bulkOperation.BuildQueryable(bulkQuery);

            // Only creates parameter objects for constant values. It takes the operation's
            // transaction, not the context's.
            var parameterCommand = context.Connection.Connection.CreateCommand();
            parameterCommand.CommandTimeout = context.BulkOperation.Context.CommandTimeout;
            parameterCommand.Transaction = context.BulkOperation.Transaction;

            var updateValues = BuildUpdateColumns(bulkOperation);
            var destinationColumns = bulkOperation.Context.AllColumns;

            // The source is projected to its primary key members, which also form the join. For
            // example, keys `Id` and `Code` give `new (Id,Code)`.
            var keyNames = bulkOperation.Context.PrimaryKeyColumns.Select(x => x.SourceMember.ToString()).ToList();
            var keySelector = string.Join(",", keyNames);
            queryable = DynamicQuery.Select(queryable, "new (" + keySelector + ")", new object[0]);

            var destinationJoin = string.Join(" AND ", keyNames.Select(i => String.Concat("StagingTable.", i, " = ",
                "DestinationTable.", i)));

            var setValues = new Dictionary<string, object>();
            var updateParameters = new List<DbParameter>();
            var parameterIndex = 0;

            // Same rules as the default-set branch. The difference is that expression SQL comes
            // from `BuildCommand` and carries its own parameters.
            foreach (var updateValue in updateValues)
            {
                var destinationColumn = destinationColumns.Find(x => x.SourceMember.ToString() == updateValue.Key);

                if (destinationColumn == null)
                {
                    throw new Exception("The destination column could not be found:" + updateValue.Key);
                }

                if (updateValue.Value is Expression)
                {
                    var valueExpression = (Expression)updateValue.Value;

                    ParameterExpression entityParameter = null;
                    ExpressionVisitorExtensions.ReplaceNodes<ParameterExpression>(valueExpression, x =>
                    {
                        if (x.Type == bulkOperation.EntityType)
                        {
                            entityParameter = x;
                        }
                        return x;
                    });

                    var typeArguments = new[] { bulkOperation.EntityType, valueExpression.Type };
                    var selector = Expression.Lambda(valueExpression, new[] { entityParameter });
                    // The expression's SQL and parameters come from a separate command built on
                    // the same mapping source.
                    var expressionCommand = bulkOperation.BuildCommand(bulkQuery, typeArguments, selector);
                    var selectSql = expressionCommand.CommandText;

                    // The cut uses the same rule as above, from character 6 up to the value
                    // separator or the first `FROM`.
                    var valueIndex = selectSql.IndexOf(valueSeparator, StringComparison.OrdinalIgnoreCase);
                    var expressionSql = valueIndex != -1
                        ? selectSql.Substring(6, valueIndex - 6)
                        : selectSql.Substring(6, selectSql.IndexOf("FROM", StringComparison.OrdinalIgnoreCase) - 6);

                    // `parameterIndex` is shared with the constant values, so numbers stay unique
                    // across all expressions and constants in one `MERGE`.
                    foreach (DbParameter expressionParameter in expressionCommand.Parameters)
                    {
                        // Parameters from each expression command are renamed to @zzzupdate_n,
                        // because separate commands can reuse the same names and all of them end
                        // up on one MERGE command. A parameter is renamed only where its name is
                        // followed by a space in the cut text. The trailing space is also written back
                        // by the replacement text.
                        if (expressionSql.Contains(expressionParameter.ParameterName + " "))
                        {
                            parameterIndex++;
                            var parameterName = "@zzzupdate_" + parameterIndex.ToString();
                            expressionSql = expressionSql.Replace(expressionParameter.ParameterName + " ", parameterName + " ");
                            expressionParameter.ParameterName = parameterName;
                            updateParameters.Add(expressionParameter);
                        }
                    }

                    // Removes the moved parameters from the expression command before they are
                    // added to the `MERGE` command.
                    expressionCommand.Parameters.Clear();
                    // Points the `[t0]` alias at the `MERGE` target alias.
                    expressionSql = expressionSql.Replace("[t0]", "DestinationTable");
                    setValues.Add(destinationColumn.ColumnName, expressionSql);
                }
                else
                {
                    // Constants take the next number after any renamed expression parameters.
                    parameterIndex++;
                    var updateParameter = parameterCommand.CreateParameter();
                    updateParameter.ParameterName = "@zzzupdate_" + parameterIndex.ToString();
                    updateParameter.Value = updateValue.Value ?? DBNull.Value;
                    updateParameters.Add(updateParameter);
                    setValues.Add(destinationColumn.ColumnName, updateParameter.ParameterName);
                }
            }

            var updateSet = string.Join(", ", setValues.Select(x => string.Format("{0} = {1}", x.Key, x.Value)));

            // The command from `GetCommand` keeps the query's parameters. The renamed and constant
            // update parameters are appended to them.
            command = bulkQuery.GetCommand(queryable);
            command.Parameters.AddRange(updateParameters.ToArray());
            command.CommandText = commandTemplate.Replace("@(Model.DestinationTableName)", bulkOperation.Context.DestinationTableName)
                .Replace("@(Model.StagingTable)", command.CommandText)
                .Replace("@(Model.PrimaryKeyStagingJoin)", destinationJoin)
                .Replace("@(Model.RowNumberCondition)", "")
                .Replace("@(Model.UpdateSetStagingNames)", updateSet);
        }

        // Runs one `MERGE` with no batching or delay loop. The command is disposed afterwards.
        using (var commandToUse = command)
        {
            // Here too, `context.Transaction` replaces any transaction set when the command was
            // created.
            commandToUse.Transaction = context.Transaction;
            commandToUse.CommandTimeout = context.BulkOperation.Context.CommandTimeout;
            ExecuteNonQueryLogged(commandToUse, context.BulkOperation, 0);
        }
    }

    #endregion Methods

    /// <summary>
    /// Holds one row from each output table for `PairRowsForAudit`. `TargetRow` stays at its
    /// default until a matching row is found.
    /// </summary>
    public class RowPair<T0, T1>
    {
        public T0 SourceRow;
        public T1 TargetRow;

        public RowPair()
        {
        }

        /// <summary>
        /// Leaves `TargetRow` at its default until `PairRowsForAudit` finds a match.
        /// </summary>
        public RowPair(T0 sourceRow)
        {
            SourceRow = sourceRow;
        }

        /// <summary>
        /// `PairRowsForAudit` uses this with the same row twice for second-table rows that have no
        /// first-table match.
        /// </summary>
        public RowPair(T0 sourceRow, T1 targetRow)
        {
            SourceRow = sourceRow;
            TargetRow = targetRow;
        }
    }
}
