/*
 * Runs the MySQL side of bulk delete, insert, update, merge and synchronize. Command text is built
 * by the shared generator, and the command is then run either as a plain counted statement or into
 * a DataSet of result tables. When a bulk operation needs rows-affected validation or generated
 * column values, the output handlers load every result table. CreateAuditEntries uses them to
 * count rows and build audit entries. The handlers then rename the last table after the action
 * type and call WriteBackResults, which copies values into the source rows by index. Synchronize
 * takes two calls: PrepareSynchronizeAction loads destination keys into the context, then
 * ProcessSynchronizeAction compares them with the source keys and passes the leftover rows to a
 * nested BulkOperation that updates or deletes them.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using GarbeNia;
using Transaction = System.Transactions.Transaction;

/// <summary>
/// Implements the BulkExecutor hooks for MySQL. It holds no state of its own other than the shared
/// generator in Executor.
/// </summary>
internal class MySqlBulkOperationProvider : BulkExecutor
{
    /// <summary>
    /// Every key/value parameter hook below forwards to this single generator instance, passing the
    /// same context and command it received.
    /// </summary>
    internal BulkSqlGenerator2 Executor = new BulkSqlGenerator2();

    /// <summary>Releases the table locks taken during the action.</summary>
    /// <param name="context">The context.</param>
    public override void FinalizeAction(BulkContext context)
    {
        // Opens a separate connection scope through CreateConnectionScope rather than reusing
        // context.ConnectionScope; the using block disposes it after the unlock.
        using (var connection = CreateConnectionScope(context))
        {
            using (var cmd = connection.Connection.CreateCommand())
            {
                cmd.CommandTimeout = context.BulkOperation.Context.CommandTimeout;
                // Runs the unlock in the operation's transaction, so it goes through the same
                // connection state as the statements that took the locks.
                cmd.Transaction = context.Transaction;

                // Any exception thrown by the unlock is caught and discarded, so FinalizeAction
                // itself does not throw from here.
                try
                {
                    cmd.CommandText = "UNLOCK TABLES;";
                    cmd.ExecuteNonQuery();
                }
                catch (Exception)
                {
                }
            }
        }
    }

    /// <summary>
    /// Creates the audit entries from the output tables.
    /// </summary>
    /// <param name="model">The bulk operation.</param>
    /// <param name="resultSet">The result set.</param>
    public void CreateAuditEntries(BulkOperation model, DataSet resultSet)
    {
        // Table 0 holds the rows whose $action decides the audit entry. The optional table 1 holds
        // matching output rows that supply new values, keyed by the same DRALAVEL_Index column.
        var normalTab = resultSet.Tables[0];
        var outputTab = resultSet.Tables.Count > 1 ? resultSet.Tables[1] : null;
        // selectedRows keeps the pairs in the order first seen, and that order is the order of the
        // audit entries. dicoTuples groups the pairs by index, so one output row can be matched to
        // several first-table rows.
        var selectedRows = new List<RowPair<DataRow, DataRow>>();
        var dicoTuples = new Dictionary<int, List<RowPair<DataRow, DataRow>>>();

        foreach (DataRow row in normalTab.Rows)
        {
            var auditIndex = Convert.ToInt32(row["DRALAVEL_Index"]);

            // Several first-table rows may share an index; all of them go into the same group and
            // later receive the same Target row.
            if (!dicoTuples.ContainsKey(auditIndex))
            {
                var tuple = new RowPair<DataRow, DataRow>(row);
                dicoTuples.Add(auditIndex, new List<RowPair<DataRow, DataRow>> { tuple });
                selectedRows.Add(tuple);
            }
            else
            {
                var tuples = dicoTuples[auditIndex];
                var tuple = new RowPair<DataRow, DataRow>(row);
                selectedRows.Add(tuple);
                tuples.Add(tuple);
            }
        }

        if (outputTab != null)
        {
            foreach (DataRow row in outputTab.Rows)
            {
                var auditIndex = Convert.ToInt32(row["DRALAVEL_Index"]);

                // An output row whose index is already grouped becomes the Target of every pair in
                // that group. For example, two table-0 rows with index 4 both get output row 4 as
                // their Target.
                if (dicoTuples.ContainsKey(auditIndex))
                {
                    var tuples = dicoTuples[auditIndex];

                    foreach (var tuple in tuples)
                        tuple.Target = row;
                }
                else
                {
                    // An output row with no matching first-table row starts a pair of its own,
                    // with the output row as Source and no Target. UPDATE rows are dropped here
                    // because an update entry needs an old-value row from table 0.
                    var actionType = row["$action"].ToString();

                    if (actionType != "UPDATE")
                    {
                        var tuple = new RowPair<DataRow, DataRow>(row);
                        selectedRows.Add(tuple);
                        dicoTuples.Add(auditIndex, new List<RowPair<DataRow, DataRow>> { tuple });
                    }
                }
            }
        }

        // Worked example: table 0 has index 3 (UPDATE) and index 5 (DELETE), and table 1 has index
        // 3 and index 7 (INSERT). The pairs are (t0 row 3, out 3), (t0 row 5, null) and (out 7,
        // null). Total grows by 3, and Updated, Deleted and Inserted each grow by 1.
        foreach (var tuple in selectedRows)
        {
            var rowNormal = tuple.Source;
            var rowOutput = tuple.Target;

            AuditEntry auditEntry = null;

            // Total is counted for every pair, including pairs whose $action matches none of the
            // cases below.
            model.AddRowsAffected(BulkOperation.RowCountKind.Total, 1);

            // The Source row's $action picks the counter and entry kind. Column values are read
            // from columns named after the audited column plus a fixed suffix: _zzzinserted for
            // new values and _zzzdeleted for old values.
            switch (rowNormal["$action"].ToString())
            {
                case "INSERT":

                    model.AddRowsAffected(BulkOperation.RowCountKind.Inserted, 1);
                    auditEntry = new AuditEntry
                    {
                        TableName = model.Context.DestinationTableName,
                        Date = DateTime.Now,
                        Action = AuditActionType.Insert,
                        Values = new List<AuditEntryItem>()
                    };

                    foreach (var column in model.Context.AuditInsertColumns)
                    {
                        // Insert entries carry only new values, read from the Source row for each
                        // column in AuditInsertColumns.
                        var newValue = rowNormal[column.Name + "_zzzinserted"];
                        auditEntry.Values.Add(new AuditEntryItem { ColumnName = column.Name, NewValue = newValue });
                    }

                    break;

                case "UPDATE":

                    // This flag is set by ProcessSynchronizeAction on its nested soft-delete
                    // update, so those UPDATE rows count as SoftDeleted rather than Updated.
                    if (model.InternalOptions.IsBulkUpdateFromSynchronizeSoftDelete)
                    {
                        model.AddRowsAffected(BulkOperation.RowCountKind.SoftDeleted, 1);
                        auditEntry = new AuditEntry
                        {
                            TableName = model.Context.DestinationTableName,
                            Date = DateTime.Now,
                            Action = AuditActionType.SoftDelete,
                            Values = new List<AuditEntryItem>()
                        };
                    }
                    else
                    {
                        model.AddRowsAffected(BulkOperation.RowCountKind.Updated, 1);
                        auditEntry = new AuditEntry
                        {
                            TableName = model.Context.DestinationTableName,
                            Date = DateTime.Now,
                            Action = AuditActionType.Update,
                            Values = new List<AuditEntryItem>()
                        };
                    }

                    // Update entries take the old value from the Source row and the new value from
                    // the matched Target row.
                    foreach (var column in model.Context.AuditColumns)
                    {
                        var oldValue = rowNormal[column.Name + "_zzzdeleted"];

                        // An UPDATE pair must have a Target from the output table. Without one it
                        // throws, which aborts the remaining entries.
                        if (rowOutput == null)
                        {
                            throw new Exception("Oops! a null DataRow has been found in the method 'CreateAuditEntry.CreateAuditEntry'.");
                        }

                        var newValue = rowOutput[column.Name + "_zzzinserted"];
                        auditEntry.Values.Add(new AuditEntryItem { ColumnName = column.Name, OldValue = oldValue, NewValue = newValue });
                    }

                    break;

                case "DELETE":

                    model.AddRowsAffected(BulkOperation.RowCountKind.Deleted, 1);
                    auditEntry = new AuditEntry
                    {
                        TableName = model.Context.DestinationTableName,
                        Date = DateTime.Now,
                        Action = AuditActionType.Delete,
                        Values = new List<AuditEntryItem>()
                    };

                    // Delete entries carry only old values, read from the Source row.
                    foreach (var column in model.Context.AuditColumns)
                    {
                        var oldValue = rowNormal[column.Name + "_zzzdeleted"];
                        auditEntry.Values.Add(new AuditEntryItem { ColumnName = column.Name, OldValue = oldValue });
                    }

                    break;
            }

            if (model.AuditDisabled)
                model.AuditBag.Add(auditEntry);
        }
    }

    /// <summary>
    /// Each call returns a new CheckedConnectionOpener for the bulk operation, and the caller
    /// disposes it, as FinalizeAction does with its using block.
    /// </summary>
    public override DisposableConnection CreateConnectionScope(BulkContext context)
    {
        return new CheckedConnectionOpener(context.BulkOperation);
    }

    /// <summary>
    /// Fills one DataTable per result set the command returns, which is how the output handlers
    /// receive the main table and the output tables together.
    /// </summary>
    public virtual DataSet ExecuteToDataSet(DbCommand cmd, BulkOperation model)
    {
        var resultSet = new DataSet();

        // Logging happens only when action callbacks are registered. The after-log reports how
        // many tables were read, for example "2 tables".
        if (model.HasActionCallbacks())
            model.LogExecutingCommand(cmd);

        using (var adapter = DataAdapterFactory.CreateMySqlAdapter())
        {
            adapter.SelectCommand = cmd;
            adapter.Fill(resultSet);
        }

        if (model.HasActionCallbacks())
            model.LogExecutedCommand(cmd, resultSet.Tables.Count.ToString() + " tables");

        return resultSet;
    }

    /// <summary>
    /// Used by PrepareSynchronizeAction to load destination keys. The after-log reports the row
    /// count, for example "120 rows".
    /// </summary>
    public virtual DataTable ExecuteToDataTable(DbCommand cmd, BulkOperation model)
    {
        var resultTable = new DataTable();

        if (model.HasActionCallbacks())
            model.LogExecutingCommand(cmd);

        using (var adapter = DataAdapterFactory.CreateMySqlAdapter())
        {
            adapter.SelectCommand = cmd;
            adapter.Fill(resultTable);
        }

        if (model.HasActionCallbacks())
            model.LogExecutedCommand(cmd, resultTable.Rows.Count.ToString() + " rows");

        return resultTable;
    }

    /// <summary>
    /// Runs the command with no result tables and returns the affected-row count.
    /// ExecuteDeleteFromQuery relies on this count to decide when to stop repeating.
    /// </summary>
    public virtual int ExecuteCountedNonQuery(DbCommand cmd, BulkOperation model)
    {
        if (model.HasActionCallbacks())
            model.LogExecutingCommand(cmd);

        var rowsAffected = cmd.ExecuteNonQuery();

        if (model.HasActionCallbacks())
            model.LogExecutedCommand(cmd, rowsAffected.ToString());

        return rowsAffected;
    }

    /// <summary>
    /// Copies output values back into source rows through context.RowAccessor. It chooses the merge
    /// path or the positional path from the name the caller gave the last result table.
    /// </summary>
    internal void WriteBackResults(BulkContext context, DataSet resultSet)
    {
        // INSERT or SYNCHRONIZE
        var outputDataTable = resultSet.Tables.Count == 2 ? resultSet.Tables[1] : resultSet.Tables[0];
        // With exactly two tables the second is the output table; otherwise the first is used.
        var model = context.BulkOperation;

        #region Merge output

        // The merge path applies only when the caller renamed the chosen table to the Merge action
        // name. Because the callers rename the last table, this holds when there are one or two
        // tables.
        if (outputDataTable.TableName == BulkOperationActionType.Merge.ToString())
        {
            DataTable shortList = new DataTable();

            // When output is requested, Result gets a one-column table of indexes. It holds every
            // index from table 0 first, then, in the loop below, each INSERT row's index.
            if (model.Context.IsOutputRequested)
            {
                shortList.Columns.Add(new DataColumn("DRALAVEL_Index"));
                context.Result = shortList;

                foreach (DataRow row in resultSet.Tables[0].Rows)
                {
                    var item = Convert.ToInt32(row["DRALAVEL_Index"]);
                    DataRow newRow = shortList.NewRow();
                    newRow["DRALAVEL_Index"] = item;
                    shortList.Rows.Add(newRow);
                }
            }

            // Starts with every index in the batch range, RangeStart through RangeEnd inclusive.
            // Indexes claimed by UPDATE rows are removed, and INSERT rows fill the rest.
            var hashListOriginal = new HashSet<int>();
            for (var i = context.RangeStart; i <= context.RangeEnd; i++)
                hashListOriginal.Add(i);

            var insertedRows = new List<DataRow>();

            foreach (DataRow rowOutput in outputDataTable.Rows)
            {
                if (rowOutput["$action"].ToString() == "INSERT")
                {
                    insertedRows.Add(rowOutput);

                    if (!model.Context.IsOutputRequested)
                        continue;

                    var item = Convert.ToInt32(rowOutput["DRALAVEL_Index"]);
                    DataRow newRow = shortList.NewRow();
                    newRow["DRALAVEL_Index"] = item;
                    shortList.Rows.Add(newRow);
                    continue;
                }

                // An UPDATE row names its own source index, so its values go straight to that row
                // and the index is no longer free.
                if (rowOutput["$action"].ToString() == "UPDATE")
                {
                    var index = Convert.ToInt32(rowOutput["DRALAVEL_Index"]);
                    hashListOriginal.Remove(index);

                    foreach (var property in model.Context.OutputIdentityColumns)
                    {
                        var objValue = rowOutput[property.Name + "_zzzinserted"];
                        context.RowAccessor.SetValue(index, property.Property, objValue);
                    }
                }
            }

            // The inserted rows take the indexes that were not updated
            var exceptList = hashListOriginal.ToList().OrderBy(t => t).ToList();

            // Worked example: the range is 10..14, UPDATE rows use 11 and 13, and two INSERT rows
            // follow. The free indexes in order are 10, 12, 14, so the first insert writes to 10
            // and the second to 12. Index 14 is not written.
            if (exceptList.Count > 0)
            {
                // Inserted rows are matched to free indexes by position, so the output must list
                // inserts in the same order as their source rows.
                for (var z = 0; z < insertedRows.Count; z++)
                {
                    var outputRow = insertedRows[z];
                    var newIndex = exceptList[z];

                    foreach (var property in model.Context.OutputIdentityColumns)
                    {
                        var objValue = outputRow[property.Name + "_zzzinserted"];
                        context.RowAccessor.SetValue(newIndex, property.Property, objValue);
                    }
                }
            }

            return;
        }

        #endregion

        #region OUTPUT ALL

        // For an Update with two tables, Result is table 0 rather than the output table.
        if (model.Context.IsOutputRequested)
        {
            context.Result = outputDataTable;

            if (resultSet.Tables.Count == 2 && model.ActionType == BulkOperationActionType.Update)
                context.Result = resultSet.Tables[0];
        }

        // INSERT rows are placed by position: index = RangeStart + i, where i counts every output
        // row. For example, with RangeStart 100, an INSERT at the third output row writes to row
        // 102. Rows with other actions are skipped.
        for (var i = 0; i < outputDataTable.Rows.Count; i++)
        {
            var rowOutput = outputDataTable.Rows[i];

            if (rowOutput["$action"].ToString() == "INSERT")
            {
                var index = context.RangeStart + i;

                foreach (var property in model.Context.OutputIdentityColumns)
                {
                    var objValue = rowOutput[property.Name + "_zzzinserted"];
                    context.RowAccessor.SetValue(index, property.Property, objValue);
                }
            }
            else if (rowOutput["$action"].ToString() == "UPDATE")
            {
                // UPDATE rows carry their source index in DRALAVEL_Index instead of relying on
                // position.
                var index = Convert.ToInt32(rowOutput["DRALAVEL_Index"]);

                foreach (var property in model.Context.OutputIdentityColumns)
                {
                    var objValue = rowOutput[property.Name + "_zzzinserted"];
                    context.RowAccessor.SetValue(index, property.Property, objValue);
                }
            }
        }

        #endregion
    }

    #region BulkDelete

    /// <summary>
    /// Forwards to Executor.BuildDeleteCommand with the same context and command.
    /// </summary>
    public override void SetDeleteKeyParameters(BulkContext context, DbCommand command)
    {
        Executor.BuildDeleteCommand(context, command);
    }

    /// <summary>
    /// Forwards to Executor.ExecuteDelete with the same context and command.
    /// </summary>
    public override void PrepareDeleteCommand(BulkContext context, DbCommand command)
    {
        Executor.ExecuteDelete(context, command);
    }

    #endregion

    #region BulkInsert

    /// <summary>Executes the insert statement and reads its output when required.</summary>
    /// <param name="context">The context.</param>
    /// <param name="cmd">The command.</param>
    public override void ExecuteInsertOutput(BulkContext context, DbCommand cmd)
    {
        // Output is read when audit or rows-affected validation is needed, or when identity
        // columns must be written back.
        var model = context.BulkOperation;

        // For a Delete action, identity write-back runs only when output is requested; for any
        // other action, having identity columns is enough.
        bool bulkIdentity = model.Context.OutputIdentityColumns.Count > 0 &&
                            (model.ActionType != BulkOperationActionType.Delete || model.Context.IsOutputRequested);

        if (model.RequiresRowsAffectedValidation || bulkIdentity)
        {
            // SQL OUTPUT
            DataSet resultSet = ExecuteToDataSet(cmd, model);

            if (model.RequiresRowsAffectedValidation)
                CreateAuditEntries(model, resultSet);

            if (bulkIdentity)
            {
                // Renames the last table after the action type. WriteBackResults tests this name
                // to choose its merge path.
                resultSet.Tables[resultSet.Tables.Count - 1].TableName = model.ActionType.ToString();

                // UPDATE IDENTITY
                WriteBackResults(context, resultSet);
            }
        }
        else
        {
            // NO OUTPUT
            ExecuteCountedNonQuery(cmd, model);
        }
    }

    #endregion

    #region BulkDelete

    /// <summary>Deletes the rows returned by a query, repeating the statement until no row is affected.</summary>
    /// <param name="context">The context.</param>
    public override void ExecuteDeleteFromQuery(BulkContext context)
    {
        // Runs a MySQL multi-table DELETE that joins the destination to the generated query on the
        // primary key columns.
        var model = context.BulkOperation;

        string sqlDelete =
"DELETE  DestinationTable\r\nFROM @(Model.DestinationTableName) AS DestinationTable\r\nINNER JOIN (\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin)\r\n;";

        // Delete-from-query is refused when IsDefaultSet is true.
        if (model.IsDefaultSet)
            throw new Exception("Currently not supported for MySQL. Use http://bulk-tools.example/ instead.");

        #region Table Source

        // The mapping query from the generator is shaped by model.BuildQueryable. It is then
        // projected to the primary key properties, for example "new (Id,Code)".
        var query = Executor.CreateMappingSource(context);
        IQueryable tableSource = model.BuildQueryable(query);

        #endregion

        #region Output

        var properties = model.Context.PrimaryKeyColumns.Select(t => t.Property.ToString()).ToList();
        var listPrimaryColumns = string.Join(",", properties);
        tableSource = DynamicQuery.Select(tableSource, "new (" + listPrimaryColumns + ")", new object[0]);

        #endregion

        #region ON

        // For keys Id and Code, this builds "StagingTable.Id = DestinationTable.Id AND
        // StagingTable.Code = DestinationTable.Code".
        var listPrimaryColumnsJoin = string.Join(" AND ", properties.Select(t => "StagingTable." + t + " = " + "DestinationTable." + t));

        #endregion

        // The generated SELECT text is embedded as the StagingTable subquery in the DELETE
        // template.
        var cmd = query.GetCommand(tableSource);

        cmd.CommandText = sqlDelete.Replace("@(Model.DestinationTableName)", model.Context.DestinationTableName)
            .Replace("@(Model.StagingTable)", cmd.CommandText)
            .Replace("@(Model.PrimaryKeyStagingJoin)", listPrimaryColumnsJoin);

        // Turns bracket-quoted identifiers into backtick quoting. The combined "[`" and "`]" forms
        // are replaced first so that "[`Name`]" becomes "`Name`" instead of doubled backticks.
        cmd.CommandText = cmd.CommandText.Replace("[`", "`")
            .Replace("[", "`")
            .Replace("`]", "`")
            .Replace("]", "`");

        using (cmd)
        {
            cmd.Transaction = context.Transaction;
            cmd.CommandTimeout = model.Context.CommandTimeout;

            bool someRowsMissed = true;
            int rowsAffected = 0;

            // Repeats the same DELETE until a pass affects no rows. Cancellation is checked before
            // each pass, and the DeleteFromQueryExecuted callback runs after each pass.
            do
            {
                model.OperationCancellationToken.ThrowIfCancellationRequested();

                var deleteRowsAffected = ExecuteCountedNonQuery(cmd, model);
                rowsAffected += deleteRowsAffected;
                someRowsMissed = deleteRowsAffected > 0;

                if (model.DeleteFromQueryExecuted != null)
                    model.DeleteFromQueryExecuted(model);
            } while (someRowsMissed);

            // RowsAffected is the sum over all passes. For example, passes deleting 1000, 250 and
            // 0 rows give 1250.
            model.RowsAffected = rowsAffected;
        }
    }

    #endregion

    #region BulkInsert

    /// <summary>
    /// Forwards to Executor.BuildInsertCommand with the same context and command.
    /// </summary>
    public override void SetInsertKeyParameters(BulkContext context, DbCommand command)
    {
        Executor.BuildInsertCommand(context, command);
    }

    /// <summary>
    /// Forwards to Executor.ExecuteUpdate with the same context and command.
    /// </summary>
    public override void SetInsertValueParameters(BulkContext context, DbCommand command)
    {
        Executor.ExecuteUpdate(context, command);
    }

    /// <summary>Executes the statement and reads its output when required.</summary>
    /// <param name="context">The context.</param>
    /// <param name="cmd">The command.</param>
    public override void ApplyInsertOutputMapping(BulkContext context, DbCommand cmd)
    {
        var model = context.BulkOperation;

        // Unlike ExecuteInsertOutput, a Delete action never writes identity values back here, even
        // when output is requested.
        bool outputIdentity = model.Context.OutputIdentityColumns.Count > 0 && model.ActionType != BulkOperationActionType.Delete;

        if (model.RequiresRowsAffectedValidation || outputIdentity)
        {
            // SQL OUTPUT
            DataSet resultSet = ExecuteToDataSet(cmd, model);

            if (model.RequiresRowsAffectedValidation)
                CreateAuditEntries(model, resultSet);

            if (outputIdentity)
            {
                // The renamed last table is what WriteBackResults inspects.
                resultSet.Tables[resultSet.Tables.Count - 1].TableName = model.ActionType.ToString();

                // UPDATE IDENTITY
                WriteBackResults(context, resultSet);
            }
        }
        else
        {
            // NO OUTPUT
            ExecuteCountedNonQuery(cmd, model);
        }
    }

    #endregion

    #region BulkMerge

    /// <summary>
    /// Forwards to Executor.BuildMergeCommand with the same context and command.
    /// </summary>
    public override void SetMergeKeyParameters(BulkContext context, DbCommand command)
    {
        Executor.BuildMergeCommand(context, command);
    }

    /// <summary>
    /// Forwards to Executor.ExecuteMerge with the same context and command.
    /// </summary>
    public override void SetMergeValueParameters(BulkContext context, DbCommand command)
    {
        Executor.ExecuteMerge(context, command);
    }

    /// <summary>Executes the merge statement and reads its output when required.</summary>
    /// <param name="context">The context.</param>
    /// <param name="cmd">The command.</param>
    public override void ApplyMergeOutputMapping(BulkContext context, DbCommand cmd)
    {
        var model = context.BulkOperation;

        // For a Synchronize batch with RangeEnd of -1 or less, nothing is executed, not even the
        // plain non-query.
        if (model.ActionType == BulkOperationActionType.Synchronize && context.RangeEnd <= -1)
            return;

        if (model.RequiresRowsAffectedValidation ||
            model.Context.OutputIdentityColumns.Count > 0 && model.ActionType != BulkOperationActionType.Delete)
        {
            // SQL OUTPUT
            DataSet resultSet = ExecuteToDataSet(cmd, model);

            // hasFullOutput means every row's output is needed (audit, validation or requested
            // output). useMergeOutput is true whenever an explicit or ambient transaction exists
            // or UseMergeOutput is set.
            bool hasOutputIdentity = model.Context.OutputIdentityColumns.Count > 0;
            bool hasFullOutput = model.RequiresRowsAffectedValidation || model.Context.IsOutputRequested;
            bool useMergeOutput = model.Transaction != null || Transaction.Current != null || model.UseMergeOutput;

            // HasMatchedRows must be exactly true; a null value counts as not matched when a
            // MatchExpression is set.
            bool hasMatchedRows = model.Context.Options.MatchExpression == null || context.HasMatchedRows == true;
            bool mergeOutputTables = false;

            if ((hasFullOutput || hasOutputIdentity && model.IsDeleteEnabled) && hasMatchedRows)
            {
                // On this path the second-to-last table lists the source indexes that already
                // existed, and the last table holds the action rows.
                var sourceTable = resultSet.Tables[resultSet.Tables.Count - 2];
                var transactTable = resultSet.Tables[resultSet.Tables.Count - 1];
                var existingEntries = new HashSet<int>();

                foreach (DataRow row in sourceTable.Rows)
                {
                    existingEntries.Add(Convert.ToInt32(row["DRALAVEL_Index"]));
                }

                foreach (DataRow transactRow in transactTable.Rows)
                {
                    // TOCHECK rows are resolved by index, case-insensitively: an index found in
                    // the source table becomes UPDATE, any other becomes INSERT. For example, with
                    // existing indexes {2, 5}, TOCHECK rows at 5 and 8 become UPDATE and INSERT.
                    if (transactRow["$action"].ToString().Equals("TOCHECK", StringComparison.OrdinalIgnoreCase))
                    {
                        var index = Convert.ToInt32(transactRow["DRALAVEL_Index"]);
                        if (existingEntries.Contains(index))
                            transactRow["$action"] = "UPDATE";
                        else
                            transactRow["$action"] = "INSERT";
                    }
                }

                // With delete enabled, UPDATE rows are collected first and then removed, so the
                // table is not changed while it is being walked by position.
                if (model.IsDeleteEnabled)
                {
                    List<DataRow> items = new List<DataRow>();
                    for (int i = 0; i < transactTable.Rows.Count; i++)
                    {
                        var row = transactTable.Rows[i];
                        if (row["$action"].ToString() == "UPDATE")
                            items.Add(row);
                    }

                    foreach (var i in items)
                        transactTable.Rows.Remove(i);
                }
            }
            else
            {
                // Without full output or delete, the last two tables are combined only when
                // useMergeOutput is false and output or identity values are needed.
                mergeOutputTables = hasFullOutput ? !useMergeOutput : hasOutputIdentity && !useMergeOutput;

                // A single result table with matched rows has nothing to combine.
                if (mergeOutputTables && hasMatchedRows && resultSet.Tables.Count == 1)
                    mergeOutputTables = false;
            }

            // Rows of the last table are appended to the second-to-last, and the last is removed,
            // so the combined table becomes the one that is renamed and written back.
            if (mergeOutputTables)
            {
                var targetTable = resultSet.Tables[resultSet.Tables.Count - 2];
                var lastTable = resultSet.Tables[resultSet.Tables.Count - 1];

                resultSet.Tables.Remove(lastTable);

                foreach (DataRow row in lastTable.Rows)
                    targetTable.ImportRow(row);
            }

            // Audit entries see the result set after TOCHECK rows are resolved and tables are
            // combined.
            if (model.RequiresRowsAffectedValidation)
                CreateAuditEntries(model, resultSet);

            if (model.Context.OutputIdentityColumns.Count > 0 && model.ActionType != BulkOperationActionType.Delete)
            {
                resultSet.Tables[resultSet.Tables.Count - 1].TableName = model.ActionType.ToString();

                // UPDATE IDENTITY
                WriteBackResults(context, resultSet);
            }
        }
        else
        {
            // NO OUTPUT
            ExecuteCountedNonQuery(cmd, model);
        }
    }

    #endregion

    #region BulkSynchronize

    /// <summary>Loads the keys of the destination table used to find the rows to delete.</summary>
    /// <param name="context">The context.</param>
    public override void PrepareSynchronizeAction(BulkContext context)
    {
        // Creates the empty source key tables that ProcessSynchronizeAction reads, and loads the
        // destination keys into context.DestinationKeyTable.
        var model = context.BulkOperation;

        bool bulkSynchronizeUpdateDelete = model.Context.SynchronizeUpdateColumns.Count > 0;

        var sourceKeyTable = new DataTable();
        context.SourceKeyTable = sourceKeyTable;

        // Source key columns use the destination names in PrimaryKeyColumns order.
        // ProcessSynchronizeAction compares keys as joined strings, so this order must match the
        // SELECT below.
        foreach (var column in model.Context.PrimaryKeyColumns)
            sourceKeyTable.Columns.Add(column.DestinationName);

        if (bulkSynchronizeUpdateDelete)
        {
            var sourceUpdateTable = new DataTable();

            // Update-subset columns carry SubsetPrefix before the name, matching the aliases in
            // the SELECT. This lets them be told apart from key columns later.
            foreach (var column in model.Context.SynchronizeUpdateColumns)
                sourceUpdateTable.Columns.Add(BulkSubsetOperationBase.SubsetPrefix + column.Name);

            context.SourceUpdateTable = sourceUpdateTable;
        }

        string selectRequirements =
@"SELECT DISTINCT @(Model.PrimaryKeys) FROM @(Model.DestinationTable) AS DestinationTable @(Model.DestinationTableFilterFormula)";

        var pkeys = string.Join(", ", model.Context.PrimaryKeyColumns.Select(t => t.DestinationName));
        // For key Id and subset column Status, pkeys becomes "Id, Status AS " plus SubsetPrefix
        // plus "Status". Keys come first, then the aliased subset columns.
        pkeys = pkeys + (bulkSynchronizeUpdateDelete ? ", " + string.Join(", ", model.Context.SynchronizeUpdateColumns.Select(t => t.DestinationName + " AS " + BulkSubsetOperationBase.SubsetPrefix + t.Name)) : "");

        // An empty or null filter formula adds no WHERE clause; otherwise the formula is used
        // verbatim as the condition.
        string whereQueryFormula = string.IsNullOrEmpty(model.SynchronizeDeleteDestinationTableFilterFormula)
            ? ""
            : "WHERE " + model.SynchronizeDeleteDestinationTableFilterFormula;

        selectRequirements = selectRequirements.Replace("@(Model.PrimaryKeys)", pkeys)
            .Replace("@(Model.DestinationTable)", model.Context.DestinationTableName)
            .Replace("@(Model.DestinationTableFilterFormula)", whereQueryFormula);

        // Runs on the context's open connection and transaction, not on a new connection scope.
        DbCommand primaryKeyFormulaCommand = context.ConnectionScope.Connection.CreateCommand();
        primaryKeyFormulaCommand.CommandTimeout = model.Context.CommandTimeout;
        primaryKeyFormulaCommand.Transaction = context.Transaction;
        primaryKeyFormulaCommand.CommandText = selectRequirements;

        var destinationTable = ExecuteToDataTable(primaryKeyFormulaCommand, model);
        context.DestinationKeyTable = destinationTable;
    }

    /// <summary>Deletes, or soft deletes, the destination rows missing from the source.</summary>
    /// <param name="context">The context.</param>
    public override void ProcessSynchronizeAction(BulkContext context)
    {
        // Finds the destination rows whose keys are absent from the source, then soft deletes them
        // through a nested BulkUpdate or deletes them through a nested BulkDelete.
        var model = context.BulkOperation;

        var sourceTable = (DataTable)context.SourceKeyTable;
        var destinationTable = (DataTable)context.DestinationKeyTable;
        DataTable sourceUpdateTable = null;

        bool bulkSynchronizeUpdateDelete = model.Context.SynchronizeUpdateColumns.Count > 0;

        if (bulkSynchronizeUpdateDelete)
        {
            sourceUpdateTable = (DataTable)context.SourceUpdateTable;
        }

        #region Get Key not in Source

        var destinationRows = new Dictionary<string, DataRow>();

        if (destinationTable.Rows.Count > 0)
        {
            // Each destination row's key is its non-subset column values as strings, with DBNull
            // as "", joined by ";dralavel;". For example, Id 5 and Code "A" give "5;dralavel;A".
            foreach (DataRow row in destinationTable.Rows)
            {
                List<string> realHeaderList = new List<string>();
                foreach (DataColumn column in destinationTable.Columns)
                {
                    if (bulkSynchronizeUpdateDelete &&
                        model.Context.SynchronizeUpdateColumns.Select(t => BulkSubsetOperationBase.SubsetPrefix + t.Name).Contains(column.ColumnName, StringComparer.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    realHeaderList.Add(row[column] != DBNull.Value ? row[column].ToString() : "");
                }

                // Rows whose key values are all empty or DBNull are left out, so they are never
                // deleted.
                if (!string.IsNullOrEmpty(string.Join("", realHeaderList)))
                {
                    var keyBulkOp = string.Join(";dralavel;", realHeaderList);
                    destinationRows.Add(keyBulkOp, row);
                }
            }

            // Every source key found among the destination keys is removed, leaving only
            // destination rows missing from the source. Source keys are compared only when the
            // destination has rows.
            foreach (DataRow row in sourceTable.Rows)
            {
                List<string> realHeaderList = new List<string>();
                foreach (DataColumn column in sourceTable.Columns)
                {
                    realHeaderList.Add(row[column] != DBNull.Value ? row[column].ToString() : "");
                }

                if (!string.IsNullOrEmpty(string.Join("", realHeaderList)))
                {
                    var keyBulkOp = string.Join(";dralavel;", realHeaderList);
                    destinationRows.Remove(keyBulkOp);
                }
            }
        }

        // rowsToDelete is the destination rows with no matching source key.
        var rowsToDelete = destinationRows.Select(t => t.Value).ToList();

        #endregion

        #region BulkSynchronizeUpdateDelete

        // With synchronize update columns, the delete is further limited to destination rows whose
        // subset values also appear in the source.
        if (bulkSynchronizeUpdateDelete)
        {
            var destinationGroups = new Dictionary<string, List<DataRow>>();
            var sourceUpdateKeys = new HashSet<string>();

            if (destinationTable.Rows.Count > 0)
            {
                // Groups destination rows by their subset column values, joined the same way as
                // the keys.
                foreach (DataRow row in destinationTable.Rows)
                {
                    List<string> realHeaderList = new List<string>();
                    foreach (DataColumn column in destinationTable.Columns)
                    {
                        if (model.Context.SynchronizeUpdateColumns.Select(t => BulkSubsetOperationBase.SubsetPrefix + t.Name).Contains(column.ColumnName, StringComparer.OrdinalIgnoreCase))
                        {
                            realHeaderList.Add(row[column] != DBNull.Value ? row[column].ToString() : "");
                        }
                    }

                    List<DataRow> groupRows = null;
                    var keyBulkOp = string.Join(";dralavel;", realHeaderList);

                    if (destinationGroups.TryGetValue(keyBulkOp, out groupRows))
                        groupRows.Add(row);
                    else
                        destinationGroups.Add(keyBulkOp, new List<DataRow> { row });
                }
            }

            if (sourceUpdateTable.Rows.Count > 0)
            {
                foreach (DataRow row in sourceUpdateTable.Rows)
                {
                    List<string> realHeaderList = new List<string>();
                    foreach (DataColumn column in sourceUpdateTable.Columns)
                    {
                        realHeaderList.Add(row[column] != DBNull.Value ? row[column].ToString() : "");
                    }

                    var keyBulkOp = string.Join(";dralavel;", realHeaderList);

                    // Collects each distinct set of source subset values.
                    if (!sourceUpdateKeys.Contains(keyBulkOp))
                        sourceUpdateKeys.Add(keyBulkOp);
                }
            }

            // Groups whose subset values never occur in the source are removed from rowsToDelete.
            // For example, with source Status values {X}, missing rows with Status X are deleted
            // and those with Status Y are kept.
            foreach (var group in destinationGroups)
            {
                if (!sourceUpdateKeys.Contains(group.Key))
                {
                    foreach (var row in group.Value)
                        rowsToDelete.Remove(row);
                }
            }
        }

        #endregion

        // SynchronizeSoftDelete - Update from output
        #region BulkUpdate

        if (!string.IsNullOrEmpty(model.SynchronizeSoftDeleteFormula))
        {
            // The soft delete runs as a separate BulkUpdate over rowsToDelete. It uses the same
            // connection, transaction, batch size and destination table, so it belongs to the
            // caller's transaction.
            var bulkOperationUpdate = new BulkOperation();
            bulkOperationUpdate.InternalOptions.IsBulkUpdateFromSynchronizeSoftDelete = true; // Needed to get the OldValue from $deleted
            bulkOperationUpdate.SynchronizeSoftDeleteFormula = model.SynchronizeSoftDeleteFormula;
            bulkOperationUpdate.DataSource = rowsToDelete;
            bulkOperationUpdate.Connection = context.ConnectionScope.Connection;
            bulkOperationUpdate.Transaction = context.Transaction;
            bulkOperationUpdate.BatchSize = model.BatchSize;
            bulkOperationUpdate.DestinationTableName = model.Context.DestinationTableName;

            // Audit entries, result info and log dump are shared with the outer operation only
            // when the outer operation has each feature enabled, so the nested results are added
            // to the outer results.
            if (model.UseAudit)
            {
                bulkOperationUpdate.UseAudit = true;
                bulkOperationUpdate.AuditEntries = model.AuditEntries;
            }

            if (model.UseRowsAffected)
            {
                bulkOperationUpdate.UseRowsAffected = true;
                bulkOperationUpdate.ResultInfo = model.ResultInfo;
            }

            if (model.UseLogDump)
            {
                bulkOperationUpdate.UseLogDump = true;
                bulkOperationUpdate.LogDump = model.LogDump;
            }

            if (model.Log != null)
                bulkOperationUpdate.Log = model.Log;

            // Maps every loaded destination column except the prefixed subset columns, so the
            // nested operation sees only the key columns.
            foreach (DataColumn column in destinationTable.Columns)
            {
                if (bulkSynchronizeUpdateDelete &&
                    model.Context.SynchronizeUpdateColumns.Select(t => BulkSubsetOperationBase.SubsetPrefix + t.Name).Contains(column.ColumnName, StringComparer.OrdinalIgnoreCase))
                {
                    continue;
                }

                bulkOperationUpdate.ColumnMappings.Add(column.ColumnName, true);
            }

            // The soft-delete branch returns, so the hard delete below does not run when a
            // soft-delete formula is set.
            bulkOperationUpdate.BulkUpdate();
            return;
        }

        #endregion

        // SynchronizeSoftDelete - Delete from output
        #region BulkDelete

        var bulkOperationDelete = new BulkOperation();
        // The hard delete is configured the same way as the soft-delete update, without the
        // soft-delete flag or formula.
        bulkOperationDelete.DataSource = rowsToDelete;
        bulkOperationDelete.Connection = context.ConnectionScope.Connection;
        bulkOperationDelete.Transaction = context.Transaction;
        bulkOperationDelete.BatchSize = model.BatchSize;
        bulkOperationDelete.DestinationTableName = model.Context.DestinationTableName;

        if (model.UseAudit)
        {
            bulkOperationDelete.UseAudit = true;
            bulkOperationDelete.AuditEntries = model.AuditEntries;
        }

        if (model.UseRowsAffected)
        {
            bulkOperationDelete.UseRowsAffected = true;
            bulkOperationDelete.ResultInfo = model.ResultInfo;
        }

        if (model.UseLogDump)
        {
            bulkOperationDelete.UseLogDump = true;
            bulkOperationDelete.LogDump = model.LogDump;
        }

        if (model.Log != null)
            bulkOperationDelete.Log = model.Log;

        // As with the update, subset columns are excluded from the mappings, so rows are matched
        // by key columns alone.
        foreach (DataColumn column in destinationTable.Columns)
        {
            if (bulkSynchronizeUpdateDelete &&
                model.Context.SynchronizeUpdateColumns.Select(t => BulkSubsetOperationBase.SubsetPrefix + t.Name).Contains(column.ColumnName, StringComparer.OrdinalIgnoreCase))
            {
                continue;
            }

            bulkOperationDelete.ColumnMappings.Add(column.ColumnName, true);
        }

        bulkOperationDelete.BulkDelete();

        #endregion
    }

    #endregion

    #region BulkUpdate

    /// <summary>
    /// Forwards to Executor.BuildUpdateCommand with the same context and command.
    /// </summary>
    public override void SetUpdateKeyParameters(BulkContext context, DbCommand command)
    {
        Executor.BuildUpdateCommand(context, command);
    }

    /// <summary>
    /// Forwards to Executor.ExecuteSynchronize with the same context and command.
    /// </summary>
    public override void SetUpdateValueParameters(BulkContext context, DbCommand command)
    {
        Executor.ExecuteSynchronize(context, command);
    }

    /// <summary>Executes the update statement and reads its output when required.</summary>
    /// <param name="context">The context.</param>
    /// <param name="cmd">The command.</param>
    public override void ApplyUpdateOutputMapping(BulkContext context, DbCommand cmd)
    {
        var model = context.BulkOperation;

        // As with inserts, a Delete action never writes identity values back here.
        bool outputIdentity = model.Context.OutputIdentityColumns.Count > 0 && model.ActionType != BulkOperationActionType.Delete;

        if (model.RequiresRowsAffectedValidation || outputIdentity)
        {
            // SQL OUTPUT
            DataSet resultSet = ExecuteToDataSet(cmd, model);

            if (model.RequiresRowsAffectedValidation)
                CreateAuditEntries(model, resultSet);

            if (outputIdentity)
            {
                resultSet.Tables[resultSet.Tables.Count - 1].TableName = model.ActionType.ToString();

                // UPDATE IDENTITY
                WriteBackResults(context, resultSet);
            }
        }
        else
        {
            // NO OUTPUT
            ExecuteCountedNonQuery(cmd, model);
        }
    }

    #endregion

    /// <summary>
    /// Pairs a row that decides an audit entry (Source) with the output row matched to it by index
    /// (Target). In CreateAuditEntries, Target stays null when no output row shares the index.
    /// </summary>
    public class RowPair<T0, T1>
    {
        public T0 Source;
        public T1 Target;

        public RowPair()
        {
        }

        public RowPair(T0 source)
        {
            Source = source;
        }

        public RowPair(T0 source, T1 target)
        {
            Source = source;
            Target = target;
        }
    }
}
