/*
 * Runs the SQL for each bulk action against MySQL and carries its results back: audit entries onto
 * the operation, and output column values onto the operation's entities. Each Resolve method
 * fetches a DataSet when auditing is on or output values are needed, and otherwise runs the
 * command as a non-query. WriteAuditEntries pairs result rows by ZZZ_Index. ApplyRowValues detects
 * a merge result from the table name that the Resolve method sets just before calling it. The two
 * Synchronize steps share key tables through the context's Result and State, and the second
 * deletes the destination keys that the source lacks through a nested BulkOperation.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using GarbeNia;

internal class BulkActionResolver : BaseActionExecutor
{
    internal BulkSqlBuilder2 CommandResolver = new BulkSqlBuilder2();

    /// <summary>
    /// Turns the audit result set into one AuditEntry per row of the first table, in that table's
    /// row order. The second table, when present, supplies the after-values that UPDATE rows read.
    /// </summary>
    public void WriteAuditEntries(BulkOperation bulkOperation, DataSet result)
    {
        DataTable auditTable = result.Tables[0];
        DataTable mergeAuditTable = result.Tables.Count > 1 ? result.Tables[1] : null;

        // allRows keeps the first-table order for output; mergeRows groups the same pair objects
        // by ZZZ_Index so a second-table row can reach all of them.
        List<RowPair<DataRow, DataRow>> allRows = new List<RowPair<DataRow, DataRow>>();

        Dictionary<int, List<RowPair<DataRow, DataRow>>> mergeRows = new Dictionary<int, List<RowPair<DataRow, DataRow>>>();

        foreach (DataRow dr in auditTable.Rows)
        {
            int key = Convert.ToInt32(dr["ZZZ_Index"]);

            RowPair<DataRow, DataRow> allRow;

            // Several first-table rows may share an index; each still gets its own pair, and all
            // of them join that index's list.
            if (!mergeRows.ContainsKey(key))
            {
                allRow = new RowPair<DataRow, DataRow>(dr);
                allRows.Add(allRow);

                mergeRows.Add(key, new List<RowPair<DataRow, DataRow>>() { allRow });
            }
            else
            {
                var newRows = mergeRows[key];

                var t = new RowPair<DataRow, DataRow>(dr);
                allRows.Add(t);
                newRows.Add(t);
            }
        }

        // With a single table no pair gets a Secondary row.
        if (mergeAuditTable != null)
        {
            foreach (DataRow newRow in mergeAuditTable.Rows)
            {
                int key = Convert.ToInt32(newRow["ZZZ_Index"]);
                if (mergeRows.ContainsKey(key))
                {
                    // If several second-table rows share an index, each overwrites Secondary, so
                    // the last one read wins.
                    foreach (var t in mergeRows[key])
                    {
                        t.Secondary = newRow;
                    }
                }
            }
        }

        foreach (var tuple in allRows)
        {
            DataRow actualRow = tuple.Primary;
            DataRow outputRow = tuple.Secondary;
            AuditEntry entry = null;

            if (actualRow["$action"].ToString() == "INSERT")
            {
                entry = new AuditEntry { TableName = bulkOperation.DestinationTableInformation.Name, Date = DateTime.Now, Action = AuditActionType.Insert, Values = new List<AuditEntryItem>() };
                // Inserts record every column in InformationSchemaColumnsBinary, while updates and
                // deletes use AuditColumns instead.
                foreach (var column in bulkOperation.DestinationTableInformation.InformationSchemaColumnsBinary)
                {
                    var v = actualRow[column.Formula + "_zzzinserted"];
                    entry.Values.Add(new AuditEntryItem { ColumnName = column.Formula, NewValue = v });
                }
            }
            else if (actualRow["$action"].ToString() == "UPDATE")
            {
                // Old values come from the first table's "_zzzdeleted" columns and new values from
                // the paired second-table row, so an UPDATE row reads a second-table row with the
                // same ZZZ_Index.
                entry = new AuditEntry { TableName = bulkOperation.DestinationTableInformation.Name, Date = DateTime.Now, Action = AuditActionType.Update, Values = new List<AuditEntryItem>() };
                foreach (var column in bulkOperation.DestinationTableInformation.AuditColumns)
                {
                    var columnOldValue = actualRow[column.Formula + "_zzzdeleted"];
                    var columnNewValue = outputRow[column.Formula + "_zzzinserted"];

                    entry.Values.Add(new AuditEntryItem { ColumnName = column.Formula, OldValue = columnOldValue, NewValue = columnNewValue });
                }
            }
            else if (actualRow["$action"].ToString() == "DELETE")
            {
                // Deletes record only old values, read from the "_zzzdeleted" columns.
                entry = new AuditEntry { TableName = bulkOperation.DestinationTableInformation.Name, Date = DateTime.Now, Action = AuditActionType.Delete, Values = new List<AuditEntryItem>() };
                foreach (var column in bulkOperation.DestinationTableInformation.AuditColumns)
                {
                    var v = actualRow[column.Formula + "_zzzdeleted"];

                    entry.Values.Add(new AuditEntryItem() { ColumnName = column.Formula, OldValue = v });
                }
            }

            // Entries are appended, so entries from earlier batches on the same operation are
            // kept.
            bulkOperation.AuditEntries.Add(entry);
        }
    }

    /// <summary>
    /// Connections for this executor come from StringConnectionOpenerTwo; DefaultActionExecutor
    /// overrides this.
    /// </summary>
    public override ConnectionHolder GetConnectionContainer(BulkOperationContext action)
    {
        return new StringConnectionOpenerTwo(action.Operation);
    }

    /// <summary>
    /// Fills a DataSet from the command through the MySQL adapter; when Log or LogToTrace is set,
    /// the fill is wrapped by start and complete log calls that report the table count.
    /// </summary>
    public virtual DataSet ExecuteDataSet(DbCommand command, BulkOperation bulkOperation)
    {
        var ds = new DataSet();

        if (bulkOperation.Log == null && !bulkOperation.LogToTrace)
        {
            using (var da = DataAdapterFactory.CreateMySqlAdapter())
            {
                da.SelectCommand = command;
                da.Fill(ds);
            }
        }
        else
        {
            bulkOperation.LogCommandStart(command);

            using (var da = DataAdapterFactory.CreateMySqlAdapter())
            {
                da.SelectCommand = command;
                da.Fill(ds);
            }

            if (bulkOperation.Log != null || bulkOperation.LogToTrace)
            {
                bulkOperation.LogCommandComplete(command, ds.Tables.Count + " tables");
            }
        }

        return ds;
    }

    /// <summary>
    /// Same as ExecuteDataSet but fills a single DataTable and logs its row count.
    /// </summary>
    public virtual DataTable ExecuteDataTable(DbCommand command, BulkOperation bulkOperation)
    {
        var dt = new DataTable();

        if (bulkOperation.Log == null && !bulkOperation.LogToTrace)
        {
            using (var da = DataAdapterFactory.CreateMySqlAdapter())
            {
                da.SelectCommand = command;
                da.Fill(dt);
            }
        }
        else
        {
            bulkOperation.LogCommandStart(command);

            using (var da = DataAdapterFactory.CreateMySqlAdapter())
            {
                da.SelectCommand = command;
                da.Fill(dt);
            }

            if (bulkOperation.Log != null || bulkOperation.LogToTrace)
            {
                bulkOperation.LogCommandComplete(command, dt.Rows.Count + " rows");
            }
        }

        return dt;
    }

    /// <summary>
    /// Runs the command and returns the affected-row count, logging start and completion (with the
    /// count) only when logging is enabled.
    /// </summary>
    public virtual int ExecuteNonQuery(DbCommand command, BulkOperation bulkOperation)
    {
        if (bulkOperation.Log == null && !bulkOperation.LogToTrace)
        {
            var i = command.ExecuteNonQuery();

            return i;
        }

        {
            bulkOperation.LogCommandStart(command);

            var i = command.ExecuteNonQuery();

            bulkOperation.LogCommandComplete(command, i.ToString());

            return i;
        }
    }

    /// <summary>
    /// Copies output column values from the result rows into action.Entities, placing each row at
    /// an entity index taken from ZZZ_Index or derived from the row's position.
    /// </summary>
    internal void ApplyRowValues(BulkOperationContext action, DataSet result)
    {
        // With exactly two tables the second holds the output rows; otherwise the first is used.
        DataTable outputTable = result.Tables.Count == 2 ? result.Tables[1] : result.Tables[0];

        // The caller renames the last table to the action type's name, so this branch runs only
        // for Merge operations.
        if (outputTable.TableName == BulkOperationActionType.Merge.ToString())
        {
            var remainingIndexes = new HashSet<int>();

            // The index range runs from EndIndex up to StartIndex inclusive; for example EndIndex
            // 0 and StartIndex 3 gives {0, 1, 2, 3}.
            for (var index = action.EndIndex; index <= action.StartIndex; index++)
            {
                remainingIndexes.Add(index);
            }

            var insertedRows = new List<DataRow>();

            foreach (DataRow row in outputTable.Rows)
            {
                if (row["$action"].ToString() == "INSERT")
                {
                    insertedRows.Add(row);
                }
                else if (row["$action"].ToString() == "UPDATE")
                {
                    var operation = action.Operation;
                    var rowIndex = Convert.ToInt32(row["ZZZ_Index"]);
                    // An updated row claims its own index, leaving only indexes for rows that the
                    // merge inserted.
                    remainingIndexes.Remove(rowIndex);

                    foreach (var column in operation.DestinationTableInformation.OutputColumns)
                    {
                        var value = row[column.Formula + "_zzzinserted"];
                        action.Entities.SetValue(rowIndex, column.Accessor, value);
                    }
                }
            }

            // Inserted rows take the remaining indexes in ascending order: with updates at 1 and
            // 3, the set {0, 2} gives the first inserted row index 0 and the second index 2.
            var orderedIndexes = remainingIndexes.ToList().OrderBy(x => x).ToList();

            for (var i = 0; i < insertedRows.Count; i++)
            {
                var row = insertedRows[i];
                var rowIndex = orderedIndexes[i];

                foreach (var column in action.Operation.DestinationTableInformation.OutputColumns)
                {
                    var value = row[column.Formula + "_zzzinserted"];
                    action.Entities.SetValue(rowIndex, column.Accessor, value);
                }
            }

            return;
        }

        // Outside a merge, an INSERT row's entity index is EndIndex plus its position among all
        // output rows, so EndIndex 10 and row 2 give entity 12.
        for (var i = 0; i < outputTable.Rows.Count; i++)
        {
            DataRow row = outputTable.Rows[i];

            if (row["$action"].ToString() == "INSERT")
            {
                var operation = action.Operation;
                var rowIndex = action.EndIndex + i;

                foreach (var column in operation.DestinationTableInformation.OutputColumns)
                {
                    var value = row[column.Formula + "_zzzinserted"];
                    action.Entities.SetValue(rowIndex, column.Accessor, value);
                }
            }
            else if (row["$action"].ToString() == "UPDATE")
            {
                var operation = action.Operation;
                // Updated rows carry their own entity index in ZZZ_Index.
                var rowIndex = Convert.ToInt32(row["ZZZ_Index"]);

                foreach (var column in operation.DestinationTableInformation.OutputColumns)
                {
                    var value = row[column.Formula + "_zzzinserted"];
                    action.Entities.SetValue(rowIndex, column.Accessor, value);
                }
            }
        }
    }

    #region Delete

    /// <summary>
    /// Delegates the delete command text to the builder's AppendDeleteCommand.
    /// </summary>
    public override void ResolveCommandDelete(BulkOperationContext action, DbCommand command)
    {
        CommandResolver.AppendDeleteCommand(action, command);
    }

    /// <summary>
    /// Delegates to the builder's AppendMergeCommand.
    /// </summary>
    public override void ResolveParameterDelete(BulkOperationContext action, DbCommand command)
    {
        CommandResolver.AppendMergeCommand(action, command);
    }

    /// <summary>
    /// Runs a delete batch, reading back a result set only when auditing or output columns need
    /// one.
    /// </summary>
    public override void ResolveDelete(BulkOperationContext action, DbCommand command)
    {
        bool useBulkSynchronize = action.Operation.Audit;

        // Without auditing, the command runs as a non-query when no output columns are configured
        // or the operation type is Insert, and nothing is read back.
        if (!useBulkSynchronize)
        {
            var count = action.Operation.DestinationTableInformation.OutputColumns.Count;

            if (count <= 0 || action.Operation.ActionType == BulkOperationActionType.Insert)
            {
                ExecuteNonQuery(command, action.Operation);
                return;
            }
        }

        // Reached whenever Audit is on, whatever the column count, so audit rows are always read
        // in that case.
        var ds = ExecuteDataSet(command, action.Operation);

        if (action.Operation.Audit)
        {
            WriteAuditEntries(action.Operation, ds);
        }

        // Auditing alone needs no value copy-back, so the method stops here when there are no
        // output columns.
        if (action.Operation.DestinationTableInformation.OutputColumns.Count <= 0)
        {
            return;
        }

        if (action.Operation.ActionType != BulkOperationActionType.Delete)
        {
            // Naming the last table after the action type is what ApplyRowValues checks to choose
            // its merge branch.
            ds.Tables[ds.Tables.Count - 1].TableName = action.Operation.ActionType.ToString();
            ApplyRowValues(action, ds);
        }
    }

    #endregion

    #region Insert

    public override void ResolveCommandInsert(BulkOperationContext action, DbCommand command)
    {
        CommandResolver.AppendInsertCommand(action, command);
    }

    public override void ResolveParameterInsert(BulkOperationContext action, DbCommand command)
    {
        CommandResolver.AppendSynchronizeCommand(action, command);
    }

    /// <summary>
    /// Same flow as ResolveDelete: non-query unless auditing or output columns need results, then
    /// audit entries, then value copy-back.
    /// </summary>
    public override void ResolveInsert(BulkOperationContext action, DbCommand command)
    {
        bool useBulkSynchronize = action.Operation.Audit;

        if (!useBulkSynchronize)
        {
            var count = action.Operation.DestinationTableInformation.OutputColumns.Count;

            if (count <= 0 || action.Operation.ActionType == BulkOperationActionType.Insert)
            {
                ExecuteNonQuery(command, action.Operation);
                return;
            }
        }

        var ds = ExecuteDataSet(command, action.Operation);

        if (action.Operation.Audit)
        {
            WriteAuditEntries(action.Operation, ds);
        }

        if (action.Operation.DestinationTableInformation.OutputColumns.Count <= 0)
        {
            return;
        }

        if (action.Operation.ActionType != BulkOperationActionType.Delete)
        {
            ds.Tables[ds.Tables.Count - 1].TableName = action.Operation.ActionType.ToString();
            ApplyRowValues(action, ds);
        }
    }

    #endregion

    #region Merge

    /// <summary>
    /// Delegates to the builder's AppendUpdateCommand.
    /// </summary>
    public override void ResolveCommandMerge(BulkOperationContext action, DbCommand command)
    {
        CommandResolver.AppendUpdateCommand(action, command);
    }

    /// <summary>
    /// Delegates to the builder's AppendInsertOrUpdateCommand.
    /// </summary>
    public override void ResolveParameterMerge(BulkOperationContext action, DbCommand command)
    {
        CommandResolver.AppendInsertOrUpdateCommand(action, command);
    }

    /// <summary>
    /// Runs a merge batch; unlike the other Resolve methods, the non-query shortcut applies to
    /// Delete operations, and the last two result tables may be combined.
    /// </summary>
    public override void ResolveMerge(BulkOperationContext action, DbCommand command)
    {
        switch (action.Operation.ActionType)
        {
            case BulkOperationActionType.Save:
                // For Save operations a StartIndex of -1 or less ends the call before any command
                // runs.
                if (action.StartIndex <= -1)
                {
                    return;
                }
                break;
        }

        bool useBulkSynchronize = action.Operation.Audit;

        if (!useBulkSynchronize)
        {
            var count = action.Operation.DestinationTableInformation.OutputColumns.Count;

            if (count <= 0 || action.Operation.ActionType == BulkOperationActionType.Delete)
            {
                ExecuteNonQuery(command, action.Operation);
                return;
            }
        }

        var ds = ExecuteDataSet(command, action.Operation);

        var hasAudit = action.Operation.DestinationTableInformation.OutputColumns.Count > 0;
        var hasAuditResolve = action.Operation.Audit;
        var hasTransaction = action.Operation.Transaction != null;
        // With auditing on, the tables are combined whenever there is no transaction; without
        // auditing, only when output columns exist and there is no transaction.
        if (hasAuditResolve ? !hasTransaction : hasAudit && !hasTransaction)
        {
            // This reads the second-to-last table, so the DataSet must hold at least two tables
            // here.
            DataTable firstAuditResultTable = ds.Tables[ds.Tables.Count - 2];

            DataTable actionResultTable = ds.Tables[ds.Tables.Count - 1];


            // The last table is removed and its rows are imported into the table before it, so the
            // later audit and copy-back steps see a single combined result.
            ds.Tables.Remove(actionResultTable);

            foreach (DataRow row in actionResultTable.Rows)
            {
                firstAuditResultTable.ImportRow(row);
            }
        }

        if (action.Operation.Audit)
        {
            WriteAuditEntries(action.Operation, ds);
        }

        if (action.Operation.DestinationTableInformation.OutputColumns.Count <= 0)
        {
            return;
        }

        if (action.Operation.ActionType != BulkOperationActionType.Delete)
        {
            ds.Tables[ds.Tables.Count - 1].TableName = action.Operation.ActionType.ToString();
            ApplyRowValues(action, ds);
        }
    }

    #endregion

    #region Synchronize

    /// <summary>
    /// Prepares the key sets for synchronization: Result receives an empty table with one column
    /// per primary-key expression, and State receives the distinct key values read from the
    /// destination table.
    /// </summary>
    public override void ResolveSynchronize(BulkOperationContext action)
    {
        var dataTable = new DataTable();

        foreach (var pk in action.Operation.DestinationTableInformation.PrimaryKeys)
        {
            dataTable.Columns.Add(pk.Expression);
        }

        action.Result = dataTable;

        // The placeholders are filled by plain text replacement, for example keys "id, code" and
        // table "orders" give "SELECT DISTINCT id, code FROM orders".
        var selectCommand = "SELECT DISTINCT @(Model.PrimaryKeys) FROM @(Model.DestinationTable)";

        selectCommand = selectCommand.Replace("@(Model.PrimaryKeys)", string.Join(", ", action.Operation.DestinationTableInformation.PrimaryKeys.Select(i => i.Expression))).Replace("@(Model.DestinationTable)", action.Operation.DestinationTableInformation.Name);

        // The query runs on the schema connection inside the action's transaction, with the
        // destination table's command timeout.
        var selectTableInformationCommand = action.Schema.Connection.CreateCommand();
        selectTableInformationCommand.CommandTimeout = action.Operation.DestinationTableInformation.CommandTimeout;
        selectTableInformationCommand.Transaction = action.Transaction;
        selectTableInformationCommand.CommandText = selectCommand;
        var result = ExecuteDataTable(selectTableInformationCommand, action.Operation);

        action.State = result;
    }

    /// <summary>
    /// Deletes the destination rows whose primary keys do not appear among the source's keys, using
    /// the tables stored by ResolveSynchronize.
    /// </summary>
    public override void ResolveSynchronizeDelete(BulkOperationContext action)
    {
        // source table (left)
        DataTable sourceTable = (DataTable)action.Result;

        // destination table (right)
        DataTable destinationTable = (DataTable)action.State;


        // Maps each destination row's composite key text to that row; keys with the same text
        // would make Add throw.
        Dictionary<string, DataRow> rows = new Dictionary<string, DataRow>();

        foreach (DataRow rowImport in destinationTable.Rows)
        {
            var localKey = "";
            foreach (DataColumn column in destinationTable.Columns)
            {
                // The loop appends each key column's text in turn, separated by a control
                // character, so all key columns form the lookup key.
                localKey += (column.Ordinal > 0 ? "\u001F" : "") + (rowImport[column] != DBNull.Value ? rowImport[column].ToString() : "");
            }
            // A key made only of separators means every key column was null or empty, so that row
            // is never indexed and never deleted.
            if (string.IsNullOrEmpty(localKey.Trim('\u001F')))
            {
                continue;
            }
            rows.Add(localKey, rowImport);
        }
        // Removing every key that also appears in the source leaves only destination rows with no
        // source match.
        foreach (DataRow row in sourceTable.Rows)
        {
            var localKey = "";
            foreach (DataColumn column in sourceTable.Columns)
            {
                localKey += (column.Ordinal > 0 ? "\u001F" : "") + (row[column] != DBNull.Value ? row[column].ToString() : "");
            }
            // Keys made only of separators are skipped here too, matching the destination side.
            if (!string.IsNullOrEmpty(localKey.Trim('\u001F')))
            {
                rows.Remove(localKey);
            }
        }
        // The leftover rows feed a new BulkOperation that shares the caller's connection,
        // transaction, batch size and table name.
        BulkOperation b = new BulkOperation();
        b.DataSource = rows.Select(i => i.Value).ToList();
        b.Connection = action.Schema.Connection;
        b.Transaction = action.Operation.Transaction;
        b.BatchSize = action.Operation.BatchSize;
        b.DestinationTableName = action.Operation.DestinationTableInformation.Name;

        // Each key column is mapped by name with the flag set to true.
        foreach (DataColumn column in destinationTable.Columns)
        {
            b.ColumnMappings.Add(column.ColumnName, true);
        }

        // Runs the nested delete within the same connection and transaction as the outer
        // operation.
        b.BulkDelete();
    }

    #endregion

    #region Update

    public override void ResolveCommandUpdate(BulkOperationContext action, DbCommand command)
    {
        CommandResolver.AppendUpdateOnlyCommand(action, command);
    }

    public override void ResolveParameterUpdate(BulkOperationContext action, DbCommand command)
    {
        CommandResolver.AppendDefaultCommand(action, command);
    }

    /// <summary>
    /// Same flow as ResolveDelete, using the update command from AppendUpdateOnlyCommand and
    /// AppendDefaultCommand.
    /// </summary>
    public override void ResolveUpdate(BulkOperationContext action, DbCommand command)
    {
        bool useBulkSynchronize = action.Operation.Audit;

        if (!useBulkSynchronize)
        {
            var count = action.Operation.DestinationTableInformation.OutputColumns.Count;

            if (count <= 0 || action.Operation.ActionType == BulkOperationActionType.Insert)
            {
                ExecuteNonQuery(command, action.Operation);
                return;
            }
        }

        var ds = ExecuteDataSet(command, action.Operation);

        if (action.Operation.Audit)
        {
            WriteAuditEntries(action.Operation, ds);
        }

        if (action.Operation.DestinationTableInformation.OutputColumns.Count <= 0)
        {
            return;
        }

        if (action.Operation.ActionType != BulkOperationActionType.Delete)
        {
            ds.Tables[ds.Tables.Count - 1].TableName = action.Operation.ActionType.ToString();
            ApplyRowValues(action, ds);
        }
    }

    #endregion

    /// <summary>
    /// Holds a row from the first audit table in Primary and, once matched by ZZZ_Index, a row from
    /// the second table in Secondary.
    /// </summary>
    public class RowPair<T0, T1>
    {
        public T0 Primary;
        public T1 Secondary;

        public RowPair()
        {
        }

        public RowPair(T0 primary)
        {
            Primary = primary;
        }

        public RowPair(T0 primary, T1 secondary)
            : this(primary)
        {
            Secondary = secondary;
        }
    }
}
