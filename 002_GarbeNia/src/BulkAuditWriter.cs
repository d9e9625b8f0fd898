/*
 * Runs the SQL for bulk insert, update, merge, delete and synchronize batches through Firebird
 * data adapters, and turns the results into audit entries and identity values written back to the
 * source items. The Prepare and Bind overrides pass the command to one shared BulkCommandBuilder4,
 * which sets its text and parameters. The After overrides then execute the command. When auditing
 * is on, some of them first run a rewritten audit query and restore the original text. They then
 * record entries in bulk.AuditEntries and copy @out_ parameter values into the source item at
 * StartIndex. For Synchronize, OnActionStarting snapshots the destination key values, and
 * OnSynchronizeCompleted bulk-deletes every destination row whose key has no match in the source
 * table.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using GarbeNia;

internal class BulkAuditWriter : BulkOperationExecutor2
{
    /// <summary>
    /// One builder instance serves every Prepare and Bind call on this writer.
    /// </summary>
    private BulkCommandBuilder4 commandBuilder = new BulkCommandBuilder4();

    public void AddOutputAudit(BulkOperation bulk, DbCommand command)
    {
        if (bulk.ActionType == BulkOperationActionType.Insert)
        {
            var auditEntry = new AuditEntry();
            auditEntry.Values = new List<AuditEntryItem>();

            foreach (var col in bulk.context.AuditColumns)
            {
                string parameterName;
                object? newValue;

                parameterName = "@out_" + col.Name;
                newValue = command.Parameters[parameterName].Value;

                auditEntry.Values.Add(new AuditEntryItem
                {
                    ColumnName = col.Name,
                    NewValue = newValue
                });
            }
            bulk.AuditEntries.Add(auditEntry);
        }
    }

    public void AddUpdateAudit(BulkOperation bulk, DbCommand command, DataTable entities)
    {
        // Only the first row of the audit snapshot is read, so each call records at most one
        // entry.
        DataRow? row = entities.Rows.Count > 0 ? entities.Rows[0] : null;

        // For Update, an empty snapshot means nothing is recorded. For any other action, an entry
        // is still made, with every OldValue left null.
        if (bulk.ActionType == BulkOperationActionType.Update && row == null)
        {
            return;
        }

        var auditEntry = new AuditEntry();
        auditEntry.Values = new List<AuditEntryItem>();
        foreach (var col in bulk.context.AuditColumns)
        {
            string parameterName;
            object? newValue, oldValue;

            parameterName = "@out_" + col.Name;
            // New values come from the output parameters, which the executed statement has filled.
            // Old values come from the snapshot row taken before it ran.
            newValue = command.Parameters[parameterName].Value;
            oldValue = null;
            if (row != null)
            {
                oldValue = row[col.Name];
            }

            auditEntry.Values.Add(new AuditEntryItem
            {
                ColumnName = col.Name,
                OldValue = oldValue,
                NewValue = newValue
            });
        }
        bulk.AuditEntries.Add(auditEntry);
    }

    public void AddDeleteAudit(BulkOperation bulk, DataTable entities)
    {
        object? oldValue;
        // Only the first snapshot row is used. An empty snapshot records nothing, because there
        // are no old values to keep.
        DataRow? row = entities.Rows.Count > 0 ? entities.Rows[0] : null;

        if (row == null)
        {
            return;
        }

        var auditEntry = new AuditEntry();
        auditEntry.Values = new List<AuditEntryItem>();
        foreach (var col in bulk.context.AuditColumns)
        {
            oldValue = row[col.Name];

            auditEntry.Values.Add(new AuditEntryItem
            {
                ColumnName = col.Name,
                OldValue = oldValue
            });
        }
        bulk.AuditEntries.Add(auditEntry);
    }

    /// <summary>
    /// Joins the result tables on ZZZ_Index and makes one entry per first-table row, picking the
    /// entry kind from the row's $action text.
    /// </summary>
    public void BuildAuditEntries(BulkOperation bulk, DataSet dataSet)
    {
        DataTable dataTable1 = dataSet.Tables[0];
        DataTable? dataTable2 = dataSet.Tables.Count > 1 ? dataSet.Tables[1] : null;

        var joinList = new List<RowPair<DataRow, DataRow>>();

        // Maps each ZZZ_Index to every first-table row that carries it. joinList keeps all pairs
        // in first-table order, so entries follow that order even when an index repeats.
        var t1Dic = new Dictionary<int, List<RowPair<DataRow, DataRow>>>();
        foreach (DataRow row in dataTable1.Rows)
        {
            var index = Convert.ToInt32(row["ZZZ_Index"]);
            if (!t1Dic.ContainsKey(index))
            {
                var join = new RowPair<DataRow, DataRow>(row);
                joinList.Add(join);
                t1Dic.Add(index, new List<RowPair<DataRow, DataRow>> { join });
            }
            else
            {
                var values = t1Dic[index];
                var join = new RowPair<DataRow, DataRow>(row);
                joinList.Add(join);
                values.Add(join);
            }
        }

        if (dataTable2 != null)
        {
            foreach (DataRow row in dataTable2.Rows)
            {
                var index = Convert.ToInt32(row["ZZZ_Index"]);
                // A second-table row is attached to every first-table row with the same index. If
                // the second table has two rows for one index, the later one wins. Second-table
                // rows whose index is not in the first table are ignored.
                if (t1Dic.ContainsKey(index))
                {
                    foreach (var value in t1Dic[index])
                    {
                        value.Secondary = row;
                    }
                }
            }
        }

        foreach (var item in joinList)
        {
            var row1 = item.Primary;
            var row2 = item.Secondary;

            AuditEntry? auditEntry = null;

            // An INSERT entry lists every audit column, taking each new value from the column
            // named with the _zzzinserted suffix.
            if (row1["$action"].ToString() == "INSERT")
            {
                auditEntry = new AuditEntry
                {
                    TableName = bulk.context.DestinationTableName,
                    Date = DateTime.Now,
                    Action = AuditActionType.Insert,
                    Values = new List<AuditEntryItem>()
                };

                foreach (var col in bulk.context.AuditColumns)
                {
                    var newValue = row1[col.Name + "_zzzinserted"];

                    auditEntry.Values.Add(new AuditEntryItem
                    {
                        ColumnName = col.Name,
                        NewValue = newValue
                    });
                }
            }
            else if (row1["$action"].ToString() == "UPDATE")
            {
                // An UPDATE entry lists only the primary key columns. Each old value comes from
                // the first row's _zzzdeleted column and each new value from the paired
                // second-table row's _zzzinserted column. An UPDATE row therefore needs a
                // second-table row with the same ZZZ_Index.
                auditEntry = new AuditEntry
                {
                    TableName = bulk.context.DestinationTableName,
                    Date = DateTime.Now,
                    Action = AuditActionType.Update,
                    Values = new List<AuditEntryItem>()
                };

                foreach (var col in bulk.context.PrimaryKeyColumns)
                {
                    object? oldValue = row1[col.Name + "_zzzdeleted"];
                    object? newValue = row2[col.Name + "_zzzinserted"];

                    auditEntry.Values.Add(new AuditEntryItem
                    {
                        ColumnName = col.Name,
                        OldValue = oldValue,
                        NewValue = newValue
                    });
                }
            }
            else if (row1["$action"].ToString() == "DELETE")
            {
                // A DELETE entry lists only the primary key columns, with old values from the
                // _zzzdeleted columns and no new values.
                auditEntry = new AuditEntry
                {
                    TableName = bulk.context.DestinationTableName,
                    Date = DateTime.Now,
                    Action = AuditActionType.Delete,
                    Values = new List<AuditEntryItem>()
                };

                foreach (var col in bulk.context.PrimaryKeyColumns)
                {
                    var oldValue = row1[col.Name + "_zzzdeleted"];

                    auditEntry.Values.Add(new AuditEntryItem
                    {
                        ColumnName = col.Name,
                        OldValue = oldValue
                    });
                }
            }

            bulk.AuditEntries.Add(auditEntry!);
        }
    }

    public override DisposableConnectionBase CreateSessionContext(OperationContext execute)
    {
        // Each operation gets a connection wrapper built from its BulkOperation.
        return new CachedConnectionOpener(execute.BulkOperation);
    }

    public DataSet ExecuteToDataSet(DbCommand command, BulkOperation bulk)
    {
        var dataSet = new DataSet();

        // The executing and executed log lines are written only when stopwatch timing is enabled
        // on the operation.
        if (bulk.ShouldUseStopwatchTiming()) bulk.Log_AddLogExecutingSqlCommand(command);

        var adapter = ProviderAdapterFactory.CreateFirebirdAdapter();
        try
        {
            // ReSharper disable once UseObjectOrCollectionInitializer
            adapter.SelectCommand = command;
            adapter.Fill(dataSet);
        }
        finally
        {
            // The adapter is disposed even when Fill throws. The command is not disposed here and
            // stays owned by the caller.
            adapter?.Dispose();
        }

        var dataTable = dataSet.Tables[0];

        // The output parameter values are appended as one extra row to the first result table.
        // Fill must therefore have produced at least one table, with a column for each such
        // parameter name.
        var row = dataTable.NewRow();
        dataTable.Rows.Add(row);
        foreach (DbParameter param in command.Parameters)
        {
            // Only parameters named with a plain out_ prefix, without @, are copied. For a name
            // like out_"Id", the first four characters are cut and the quotes removed, giving
            // column Id.
            if (!param.ParameterName.StartsWith("out_")) continue;

            var name = param.ParameterName.Substring(4).Replace("\"", "");
            row[name] = param.Value;
        }

        // The log reports how many tables came back, not how many rows.
        if (bulk.ShouldUseStopwatchTiming()) bulk.Log_AddLogExecutedSqlCommand(command, dataSet.Tables.Count + " tables");

        return dataSet;
    }

    public DataTable ExecuteToDataTable(DbCommand command, BulkOperation bulk)
    {
        var output = new DataTable();
        if (bulk.ShouldUseStopwatchTiming()) bulk.Log_AddLogExecutingSqlCommand(command);

        var adapter = ProviderAdapterFactory.CreateFirebirdAdapter();
        try
        {
            // ReSharper disable once UseObjectOrCollectionInitializer
            adapter.SelectCommand = command;
            adapter.Fill(output);
        }
        finally
        {
            adapter?.Dispose();
        }

        if (bulk.ShouldUseStopwatchTiming()) bulk.Log_AddLogExecutedSqlCommand(command, output.Rows.Count + " rows");

        return output;
    }

    public int ExecuteNonQueryLogged(DbCommand command, BulkOperation bulk)
    {
        if (bulk.ShouldUseStopwatchTiming()) bulk.Log_AddLogExecutingSqlCommand(command);

        // The count is whatever the provider reports for the executed statement.
        var rowsAffected = command.ExecuteNonQuery();

        if (bulk.ShouldUseStopwatchTiming()) bulk.Log_AddLogExecutedSqlCommand(command, rowsAffected.ToString());

        return rowsAffected;
    }

    internal void ApplyOutputValues(OperationContext execute, DbCommand commandQuery)
    {
        int i = 0;

        var primaryKeyProperties = execute.BulkOperation.context.IdentityColumns;

        while (i < primaryKeyProperties.Count)
        {
            var primaryKeyProperty = primaryKeyProperties[i];

            string parameterName = "@out_" + primaryKeyProperty.Name;
            var value = commandQuery.Parameters[parameterName].Value;
            execute.Source.SetValue(execute.StartIndex, primaryKeyProperty.Accessor, value);
            i += 1;
        }
    }

    internal void SyncInsertedValues(OperationContext execute, DataSet dataSet)
    {
        int dataSetIndex;
        DataRow dataSetRow;
        int iIndex;
        // With exactly two result tables, the second holds the action rows. Otherwise the first is
        // used.
        var dataTable = dataSet.Tables.Count == 2 ? dataSet.Tables[1] : dataSet.Tables[0];

        // A table named after the Merge action matches rows to items by index. Any other table
        // matches INSERT rows by their position.
        if (dataTable.TableName == BulkOperationActionType.Merge.ToString())
        {
            // This starts as every item index in the batch, StartIndex to EndIndex inclusive.
            // Each UPDATE row then removes its own index.
            var idsNoUpdated = new HashSet<int>();
            for (int i = execute.StartIndex; i <= execute.EndIndex; i++)
            {
                idsNoUpdated.Add(i);
            }

            var dataSetRowsNoInsert = new List<DataRow>();
            foreach (DataRow row in dataTable.Rows)
            {
                if (row["$action"].ToString() == "INSERT")
                {
                    dataSetRowsNoInsert.Add(row);
                }
                else if (row["$action"].ToString() == "UPDATE")
                {
                    // UPDATE rows name their item directly through ZZZ_Index, so their identity
                    // values are written there whatever their position in the table.
                    var index = Convert.ToInt32(row["ZZZ_Index"]);
                    idsNoUpdated.Remove(index);
                    foreach (var prop in execute.BulkOperation.context.IdentityColumns)
                    {
                        var value = row[prop.Name + "_zzzinserted"];
                        execute.Source.SetValue(index, prop.Accessor, value);
                    }
                }
            }

            // The indices left here belong to items the MERGE inserted. They are sorted ascending
            // and paired by position with the INSERT rows, in the order those rows came back. For
            // example, with StartIndex 10, EndIndex 13 and one UPDATE row for index 11, the
            // INSERT rows fill items 10, 12 and 13 in that order. There must be no more INSERT
            // rows than remaining indices, or the lookup below goes out of range.
            var idsNoInserted = idsNoUpdated.ToList().OrderBy(i => i).ToList();

            dataSetIndex = 0;
            while (dataSetIndex < dataSetRowsNoInsert.Count)
            {
                dataSetRow = dataSetRowsNoInsert[dataSetIndex];
                iIndex = idsNoInserted[dataSetIndex];

                foreach (var col in execute.BulkOperation.context.IdentityColumns)
                {
                    var value = dataSetRow[col.Name + "_zzzinserted"];
                    execute.Source.SetValue(iIndex, col.Accessor, value);
                }

                dataSetIndex += 1;
            }
        }
        else
        {
            // A non-Merge table is read in row order. Rows of any action advance the position.
            dataSetIndex = 0;
            while (dataSetIndex < dataTable.Rows.Count)
            {
                var row = dataTable.Rows[dataSetIndex];

                if (row["$action"].ToString() == "INSERT")
                {
                    // An INSERT row's position picks its item. With StartIndex 4, the INSERT row
                    // at position 2 goes to item 6.
                    iIndex = execute.StartIndex + dataSetIndex;

                    foreach (var prop in execute.BulkOperation.context.IdentityColumns)
                    {
                        var value = row[prop.Name + "_zzzinserted"];
                        execute.Source.SetValue(iIndex, prop.Accessor, value);
                    }
                }
                else if (row["$action"].ToString() == "UPDATE")
                {
                    // As in the Merge path, an UPDATE row is placed by its ZZZ_Index, not by its
                    // position.
                    var index = Convert.ToInt32(row["ZZZ_Index"]);

                    foreach (var prop in execute.BulkOperation.context.IdentityColumns)
                    {
                        var value = row[prop.Name + "_zzzinserted"];
                        execute.Source.SetValue(index, prop.Accessor, value);
                    }
                }

                dataSetIndex += 1;
            }
        }
    }

    public override void PrepareDeleteCommand(OperationContext execute, DbCommand command)
    {
        // The builder writes the delete statement into the command.
        commandBuilder.ExecuteDeleteCommand(execute, command);
    }

    public override void BindDeleteParameters(OperationContext execute, DbCommand command)
    {
        // Parameter binding for delete is handed to the builder's ExecuteInsertBatch.
        commandBuilder.ExecuteInsertBatch(execute, command);
    }

    public override void AfterDeleteCommand(OperationContext execute, DbCommand command)
    {
        // && binds tighter than ||. So this branch runs when auditing is on, or when identity
        // columns exist and the action is not Delete. The other branch just runs the statement.
        if (execute.BulkOperation.UseAudit || execute.BulkOperation.context.IdentityColumns.Count > 0 && execute.BulkOperation.ActionType != BulkOperationActionType.Delete)
        {
            DataTable? output = null;
            if (execute.BulkOperation.UseAudit)
            {
                // The text is saved because PrepareAuditCommand rewrites the same command. The
                // audit query runs first, and the original text is put back so the next execute
                // runs the delete itself rather than the audit query again.
                var commandText = command.CommandText;
                commandBuilder.PrepareAuditCommand(execute, command);
                output = ExecuteToDataTable(command, execute.BulkOperation);
                command.CommandText = commandText;
            }

            ExecuteNonQueryLogged(command, execute.BulkOperation);

            if (execute.BulkOperation.UseAudit)
            {
                // Old values come from the snapshot read before the delete ran. The output is null
                // only when auditing is off, and then this line is not reached.
                AddDeleteAudit(execute.BulkOperation, output!);
            }
        }
        else
        {
            ExecuteNonQueryLogged(command, execute.BulkOperation);
        }
    }

    public override void PrepareInsertCommand(OperationContext execute, DbCommand command)
    {
        // The builder writes the insert statement into the command.
        commandBuilder.ExecuteInsertCommand(execute, command);
    }

    public override void BindInsertParameters(OperationContext execute, DbCommand command)
    {
        // Parameter binding for insert is handed to the builder's ExecuteDeleteBatch.
        commandBuilder.ExecuteDeleteBatch(execute, command);
    }

    public override void AfterInsertCommand(OperationContext execute, DbCommand command)
    {
        // No audit query runs before an insert. Both the audit and the identity write-back read
        // output parameters, so they can only follow execution.
        if (execute.BulkOperation.UseAudit || execute.BulkOperation.context.IdentityColumns.Count > 0 && execute.BulkOperation.ActionType != BulkOperationActionType.Delete)
        {
            ExecuteNonQueryLogged(command, execute.BulkOperation);

            if (execute.BulkOperation.UseAudit)
            {
                AddOutputAudit(execute.BulkOperation, command);
            }

            if (execute.BulkOperation.context.IdentityColumns.Count > 0 && execute.BulkOperation.ActionType != BulkOperationActionType.Delete)
            {
                // The identity values returned by the insert are copied back into the source item
                // at StartIndex.
                ApplyOutputValues(execute, command);
            }
        }
        else
        {
            ExecuteNonQueryLogged(command, execute.BulkOperation);
        }
    }

    public override void PrepareMergeCommand(OperationContext execute, DbCommand command)
    {
        // The builder writes the merge statement into the command.
        commandBuilder.ExecuteMergeCommand(execute, command);
    }

    public override void BindMergeParameters(OperationContext execute, DbCommand command)
    {
        // Parameter binding for merge is handed to the builder's ExecuteUpdateBatch.
        commandBuilder.ExecuteUpdateBatch(execute, command);
    }

    public override void AfterMergeCommand(OperationContext execute, DbCommand command)
    {
        // A Synchronize batch with EndIndex of -1 or less holds no items, so no statement is run.
        if (execute.BulkOperation.ActionType == BulkOperationActionType.Synchronize && execute.EndIndex <= -1)
        {
            return;
        }

        // Same precedence as in AfterDeleteCommand: auditing alone is enough, and otherwise
        // identity columns must exist on a non-Delete action.
        if (execute.BulkOperation.UseAudit || execute.BulkOperation.context.IdentityColumns.Count > 0 && execute.BulkOperation.ActionType != BulkOperationActionType.Delete)
        {
            DataTable? output = null;
            if (execute.BulkOperation.UseAudit)
            {
                // The audit query runs on the rewritten command before the merge. The original
                // text is then restored for the merge itself.
                var commandText = command.CommandText;
                commandBuilder.PrepareAuditCommand(execute, command);
                output = ExecuteToDataTable(command, execute.BulkOperation);
                command.CommandText = commandText;
            }

            ExecuteNonQueryLogged(command, execute.BulkOperation);

            if (execute.BulkOperation.UseAudit)
            {
                // Pairs the snapshot row from before the merge with the @out_ values from after
                // it. When the snapshot is empty, the entry still records the new values.
                AddUpdateAudit(execute.BulkOperation, command, output!);
            }

            if (execute.BulkOperation.context.IdentityColumns.Count > 0 && execute.BulkOperation.ActionType != BulkOperationActionType.Delete)
            {
                ApplyOutputValues(execute, command);
            }
        }
        else
        {
            ExecuteNonQueryLogged(command, execute.BulkOperation);
        }
    }

    /// <summary>
    /// Prepares for Synchronize by building an empty source table and reading the destination's
    /// distinct key values.
    /// </summary>
    public override void OnActionStarting(OperationContext execute)
    {
        // The source table is given one column per mapped column, named by Name, so its layout
        // matches the destination snapshot.
        var dataSource = new DataTable();
        execute.SourceTable = dataSource;
        foreach (var col in execute.BulkOperation.context.StagingColumns)
        {
            dataSource.Columns.Add(col.Name);
        }

        // The placeholders are plain text replacements. With staging columns Id and Code and table
        // T, the query becomes SELECT DISTINCT Id, Code FROM T. Column and table names are
        // inserted unquoted.
        var selectSql = "SELECT DISTINCT @(Model.PrimaryKeys) FROM @(Model.DestinationTable)";

        var primaryKeys = string.Join(", ", execute.BulkOperation.context.StagingColumns.Select(i => i.Name));

        selectSql = selectSql.Replace("@(Model.PrimaryKeys)", primaryKeys).Replace("@(Model.DestinationTable)", execute.BulkOperation.context.DestinationTableName);

        // The reader command uses the operation's connection, timeout and transaction, so it sees
        // the destination as that transaction does.
        var cmdReader = execute.ConnectionScope.Connection.CreateCommand();
        cmdReader.CommandTimeout = execute.BulkOperation.context.CommandTimeout;
        cmdReader.Transaction = execute.Transaction;
        cmdReader.CommandText = selectSql;
        var destination = ExecuteToDataTable(cmdReader, execute.BulkOperation);
        execute.DestinationTable = destination;
    }

    public override void OnSynchronizeCompleted(OperationContext execute)
    {
        // Both tables come from OnActionStarting, with columns in the same StagingColumns order.
        // Each row's key is built from column ordinals, so keys from the two tables can only match
        // because that order is shared.
        var tableSource = (DataTable)execute.SourceTable;
        var tableTarget = (DataTable)execute.DestinationTable;

        var dictPrimaryKeys = new Dictionary<string, DataRow>();

        foreach (DataRow row in tableTarget.Rows)
        {
            var linePrimaryKey = "";
            foreach (DataColumn col in tableTarget.Columns)
            {
                // A key joins the ordinal and text of each non-null value. Id 5 and Code A give
                // "0=5;1=A;", and a null Code gives "0=5;". Values are compared as text, since the
                // source columns were created without a type and hold strings.
                linePrimaryKey += row[col] != DBNull.Value ? col.Ordinal + "=" + row[col].ToString() + ";" : "";
            }

            // Rows whose values are all null give an empty key and are skipped.
            if (!string.IsNullOrEmpty(linePrimaryKey))
            {
                dictPrimaryKeys.Add(linePrimaryKey, row);
            }
        }

        foreach (DataRow row in tableSource.Rows)
        {
            var linePrimaryKey = "";
            foreach (DataColumn col in tableSource.Columns)
            {
                linePrimaryKey += row[col] != DBNull.Value ? col.Ordinal + "=" + row[col].ToString() + ";" : "";
            }

            if (!string.IsNullOrEmpty(linePrimaryKey))
            {
                // Removing a key that is absent does nothing. What remains afterwards are the
                // destination rows with no matching source row.
                dictPrimaryKeys.Remove(linePrimaryKey);
            }
        }

        // The leftover destination rows are deleted through a new bulk operation. It uses the same
        // batch size, table, connection and transaction, so the delete joins the running
        // transaction.
        var bulkDelete = new BulkOperation();

        // ReSharper disable once UseObjectOrCollectionInitializer
        bulkDelete.DataSource = dictPrimaryKeys.Select(i => i.Value).ToList();
        bulkDelete.BatchSize = execute.BulkOperation.BatchSize;
        bulkDelete.DestinationTableName = execute.BulkOperation.context.DestinationTableName;
        bulkDelete.Connection = execute.ConnectionScope.Connection;
        bulkDelete.Transaction = execute.Transaction;
        foreach (DataColumn col in tableTarget.Columns)
        {
            // Every destination column is mapped by name, passing true for each.
            bulkDelete.ColumnMappings.Add(col.ColumnName, true);
        }

        bulkDelete.BulkDelete();
    }

    public override void PrepareUpdateCommand(OperationContext execute, DbCommand command)
    {
        // The builder's ExecuteMergeUpdateCommand writes the update statement.
        commandBuilder.ExecuteMergeUpdateCommand(execute, command);
    }

    public override void BindUpdateParameters(OperationContext execute, DbCommand command)
    {
        // Parameter binding for update is handed to the builder's ExecuteMergeBatch.
        commandBuilder.ExecuteMergeBatch(execute, command);
    }

    /// <summary>
    /// Follows the same steps as AfterMergeCommand, without the empty Synchronize check. When
    /// auditing, it snapshots, executes, audits old against new values, then copies identity values
    /// back.
    /// </summary>
    public override void AfterUpdateCommand(OperationContext execute, DbCommand command)
    {
        if (execute.BulkOperation.UseAudit || execute.BulkOperation.context.IdentityColumns.Count > 0 && execute.BulkOperation.ActionType != BulkOperationActionType.Delete)
        {
            DataTable? output = null;
            if (execute.BulkOperation.UseAudit)
            {
                var commandText = command.CommandText;
                commandBuilder.PrepareAuditCommand(execute, command);
                output = ExecuteToDataTable(command, execute.BulkOperation);
                command.CommandText = commandText;
            }

            ExecuteNonQueryLogged(command, execute.BulkOperation);

            if (execute.BulkOperation.UseAudit)
            {
                AddUpdateAudit(execute.BulkOperation, command, output!);
            }

            if (execute.BulkOperation.context.IdentityColumns.Count > 0 && execute.BulkOperation.ActionType != BulkOperationActionType.Delete)
            {
                ApplyOutputValues(execute, command);
            }
        }
        else
        {
            ExecuteNonQueryLogged(command, execute.BulkOperation);
        }
    }

    /// <summary>
    /// Used by BuildAuditEntries to pair a first-table row with its matching second-table row.
    /// Secondary keeps its default, null for DataRow, until a match is attached.
    /// </summary>
    public class RowPair<TPrimary, TSecondary>
    {
        public TPrimary Primary;
        public TSecondary Secondary;

        public RowPair()
        {
        }

        public RowPair(TPrimary primary)
        {
            Primary = primary;
        }

        public RowPair(TPrimary primary, TSecondary secondary)
        {
            Primary = primary;
            Secondary = secondary;
        }
    }
}
