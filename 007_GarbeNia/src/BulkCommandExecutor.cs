/*
 * Runs per-row bulk insert, update, delete and merge commands: the Prepare and Bind methods hand
 * each command to the shared sqlBuilder, and the Finish methods execute it. When auditing is on,
 * most Finish methods first swap in an audit query to read the row's current values, restore the
 * command text, and then execute. Output parameters and the rows that were read are turned into
 * AuditEntry objects on operation.AuditBag. When default columns exist and the action is not a
 * delete, output parameters are written back into context.CurrentData at the current index. For
 * synchronize, OnActionStarting reads the destination's distinct keys, and OnSynchronizeCompleted
 * deletes the keys that were not seen in the source through a second BulkOperation.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using GarbeNia;

/// <summary>
///     Bulk command executor.
/// </summary>
internal class BulkCommandExecutor : BulkExecutor
{
    /// <summary>
    /// One builder instance serves every Prepare, Bind and SetAuditCommand call of this executor,
    /// so the SQL text and the parameters set on a command come from the same object.
    /// </summary>
    private BulkSqlBuilder3 sqlBuilder = new BulkSqlBuilder3();

    /// <summary>
    ///     Creates the audit entry of an insert from the output parameters.
    /// </summary>
    /// <param name="operation"></param>
    /// <param name="selectCommand">Command</param>
    public void CreateInsertAudit(BulkOperation operation, DbCommand selectCommand)
    {
        // Only insert operations produce an entry here; any other action type leaves AuditBag
        // unchanged.
        if (operation.ActionType != BulkOperationActionType.Insert) return;

        var auditEntry = new AuditEntry { Values = new List<AuditEntryItem>() };
        foreach (var columnMapping in operation.Context.InputColumns)
        {
            // The key has to match the name the builder gave the output parameter; for a column
            // whose DbTypeName is ID, the lookup is @out_ID.
            var key = "@out_" + columnMapping.DbTypeName;
            var value = selectCommand.Parameters[key].Value;

            // The entry records only new values under the collation name; table name, date and
            // action are left unset here, unlike the entries built by BuildAuditEntries.
            auditEntry.Values.Add(new AuditEntryItem { ColumnName = columnMapping.CollationName, NewValue = value });
        }

        operation.AuditBag.Add(auditEntry);
    }

    /// <summary>
    ///     Creates the audit entry of an update from the output parameters and the old values.
    /// </summary>
    /// <param name="operation"></param>
    /// <param name="selectCommand">Command</param>
    /// <param name="dataTable">Returned data</param>
    public void CreateUpdateAudit(BulkOperation operation, DbCommand selectCommand, DataTable dataTable)
    {
        // Only the first row read before execution is used as the prior state; any further rows
        // are ignored.
        var row = dataTable.Rows.Count > 0 ? dataTable.Rows[0] : null;
        // An update with no prior row adds no entry, but other action types, such as a merge,
        // continue with row null, so every OldValue stays null.
        if (operation.ActionType == BulkOperationActionType.Update && row == null) return;

        var auditEntry = new AuditEntry { Values = new List<AuditEntryItem>() };
        foreach (var columnMapping in operation.Context.InputColumns)
        {
            var key = "@out_" + columnMapping.DbTypeName;
            var newValue = selectCommand.Parameters[key].Value;
            // The null-conditional indexer yields null when no prior row was read, so the old
            // value is recorded as null rather than being looked up.
            var oldValue = row?[columnMapping.CollationName];

            auditEntry.Values.Add(new AuditEntryItem
            {
                ColumnName = columnMapping.CollationName,
                NewValue = newValue,
                OldValue = oldValue
            });
        }

        operation.AuditBag.Add(auditEntry);
    }

    /// <summary>
    ///     Creates the audit entry of a delete from the old values.
    /// </summary>
    /// <param name="operation"></param>
    /// <param name="deletedDataTable">Returned data</param>
    public void CreateDeleteAudit(BulkOperation operation, DataTable deletedDataTable)
    {
        // The audit table is filled before the delete runs, so its first row holds the values
        // being removed; with no row, nothing matched and no entry is added.
        var row = deletedDataTable.Rows.Count > 0 ? deletedDataTable.Rows[0] : null;
        if (row == null)
            return;

        var auditEntry = new AuditEntry { Values = new List<AuditEntryItem>() };
        foreach (var columnMapping in operation.Context.InputColumns)
        {
            // Values are looked up by CollationName, so the audit query must return its columns
            // under those names.
            var oldValue = row[columnMapping.CollationName];

            auditEntry.Values.Add(new AuditEntryItem
            {
                ColumnName = columnMapping.CollationName,
                OldValue = oldValue
            });
        }

        operation.AuditBag.Add(auditEntry);
    }

    /// <summary>
    ///     Builds the audit entries from the returned rows.
    /// </summary>
    /// <param name="operation"></param>
    /// <param name="dataSet">Returned data</param>
    public void BuildAuditEntries(BulkOperation operation, DataSet dataSet)
    {
        // The first table holds one row per affected target row with $action and ZZZ_Index; an
        // optional second table holds the new values used for updates.
        var targetDataTable = dataSet.Tables[0];
        var auditDataTable = dataSet.Tables.Count > 1 ? dataSet.Tables[1] : null;

        var rows = new List<RowPair<DataRow, DataRow>>();
        // rowMap groups pairs by ZZZ_Index because several target rows can share one index, while
        // rows keeps the original row order for the output.
        var rowMap = new Dictionary<int, List<RowPair<DataRow, DataRow>>>();

        for (var i = 0; i <= targetDataTable.Rows.Count - 1; ++i)
        {
            var targetDataRow = targetDataTable.Rows[i];
            var index = Convert.ToInt32(targetDataRow["ZZZ_Index"]);

            if (!rowMap.ContainsKey(index))
            {
                var valueRow = new RowPair<DataRow, DataRow>(targetDataRow);
                rowMap.Add(index, new List<RowPair<DataRow, DataRow>>() { valueRow });
                rows.Add(valueRow);
            }
            else
            {
                var valueRows = rowMap[index];
                var valueRow = new RowPair<DataRow, DataRow>(targetDataRow);
                rows.Add(valueRow);
                valueRows.Add(valueRow);
            }
        }

        if (auditDataTable != null)
        {
            for (var i = 0; i <= auditDataTable.Rows.Count - 1; ++i)
            {
                var auditDataRow = auditDataTable.Rows[i];
                var index = Convert.ToInt32(auditDataRow["ZZZ_Index"]);

                // Each audit row is attached as Target to every pair with the same index; if two
                // audit rows share an index, the later one overwrites the earlier one.
                if (rowMap.ContainsKey(index))
                {
                    foreach (var valueRow in rowMap[index])
                    {
                        valueRow.Target = auditDataRow;
                    }
                }
            }
        }

        // Entries are produced in the order the target rows were returned.
        foreach (var valueRow in rows)
        {
            var targetDataRow = valueRow.Source;
            var auditDataRow = valueRow.Target;
            var auditEntry = default(AuditEntry);

            // For inserts, every InputColumns value comes from the column with the _zzzinserted
            // suffix, for example NAME_zzzinserted for column NAME.
            if (targetDataRow["$action"].ToString() == "INSERT")
            {
                // Date is local time taken separately for each row, so the entries of one batch
                // can differ slightly.
                auditEntry = new AuditEntry
                {
                    TableName = operation.Context.TargetName,
                    Date = DateTime.Now,
                    Action = AuditActionType.Insert,
                    Values = new List<AuditEntryItem>()
                };
                foreach (var column in operation.Context.InputColumns)
                {
                    var newValue = targetDataRow[column.CollationName + "_zzzinserted"];
                    auditEntry.Values.Add(new AuditEntryItem
                    {
                        ColumnName = column.CollationName,
                        NewValue = newValue,
                    });
                }
            }
            else if (targetDataRow["$action"].ToString() == "UPDATE")
            {
                auditEntry = new AuditEntry
                {
                    TableName = operation.Context.TargetName,
                    Date = DateTime.Now,
                    Action = AuditActionType.Update,
                    Values = new List<AuditEntryItem>()
                };
                // Updates iterate OutputColumns and take the old value from the target row's
                // _zzzdeleted column and the new value from the attached audit row's _zzzinserted
                // column. An UPDATE row therefore needs a second-table row with the same
                // ZZZ_Index.
                foreach (var column in operation.Context.OutputColumns)
                {
                    var oldValue = targetDataRow[column.CollationName + "_zzzdeleted"];
                    var newValue = auditDataRow[column.CollationName + "_zzzinserted"];
                    auditEntry.Values.Add(new AuditEntryItem
                    {
                        ColumnName = column.CollationName,
                        OldValue = oldValue,
                        NewValue = newValue,
                    });
                }
            }
            else if (targetDataRow["$action"].ToString() == "DELETE")
            {
                auditEntry = new AuditEntry
                {
                    TableName = operation.Context.TargetName,
                    Date = DateTime.Now,
                    Action = AuditActionType.Delete,
                    Values = new List<AuditEntryItem>()
                };
                // Deletes carry only old values, read from the _zzzdeleted columns.
                foreach (var column in operation.Context.OutputColumns)
                {
                    var oldValue = targetDataRow[column.CollationName + "_zzzdeleted"];
                    auditEntry.Values.Add(new AuditEntryItem
                    {
                        ColumnName = column.CollationName,
                        OldValue = oldValue
                    });
                }
            }

            operation.AuditBag.Add(auditEntry);
        }
    }

    public override ConnectionHolder CreateConnectionHandle(BulkContext context)
    {
        // The handle is built from the operation; OnActionStarting and OnSynchronizeCompleted
        // later reach its connection through context.ConnectionHandle.
        return new ConnectionResolverFirst(context.Operation);
    }

    public DataSet FillDataSet(DbCommand command, BulkOperation operation)
    {
        var dataSet = new DataSet();

        // Logging brackets the fill so that the completion message can report how many tables came
        // back.
        if (operation.IsLoggingEnabled())
        {
            operation.LogCommandExecuting(command);
        }

        var dataAdapter = DataAdapterFactory.CreateFirebirdAdapter();
        // The adapter runs the command once and fills the result tables.
        using (dataAdapter)
        {
            dataAdapter.SelectCommand = command;
            dataAdapter.Fill(dataSet);
        }

        // After filling, one extra row is appended to the first table to carry the output
        // parameter values. The first table must therefore exist and have columns named after
        // those parameters.
        var row = dataSet.Tables[0].NewRow();
        dataSet.Tables[0].Rows.Add(row);

        foreach (DbParameter rowParameter in command.Parameters)
        {
            // Only parameters whose name starts with out_ are copied into the appended row.
            if (!rowParameter.ParameterName.StartsWith("out_"))
                continue;

            // Substring(4) drops the out_ prefix and double quotes are removed, so a parameter
            // named out_"NAME" fills column NAME.
            var columnName = rowParameter.ParameterName.Substring(4).Replace("\"", "");
            row[columnName] = rowParameter.Value;
        }

        if (operation.IsLoggingEnabled())
        {
            operation.LogCommandExecuted(command, dataSet.Tables.Count + " tables");
        }

        return dataSet;
    }

    public DataTable FillDataTable(DbCommand command, BulkOperation operation)
    {
        // Follows the same pattern as FillDataSet but uses a single table and no output-parameter
        // row; the log reports the row count, for example 3 rows.
        var dataTable = new DataTable();
        if (operation.IsLoggingEnabled())
        {
            operation.LogCommandExecuting(command);
        }

        var dataAdapter = DataAdapterFactory.CreateFirebirdAdapter();
        using (dataAdapter)
        {
            dataAdapter.SelectCommand = command;
            dataAdapter.Fill(dataTable);
        }

        if (operation.IsLoggingEnabled())
        {
            operation.LogCommandExecuted(command, $"{dataTable.Rows.Count} rows");
        }

        return dataTable;
    }

    public int ExecuteNonQueryLogged(DbCommand command, BulkOperation operation)
    {
        if (operation.IsLoggingEnabled())
        {
            operation.LogCommandExecuting(command);
        }

        // The affected-row count is both logged and returned, though every caller in this class
        // discards the return value.
        var count = command.ExecuteNonQuery();

        if (operation.IsLoggingEnabled())
        {
            operation.LogCommandExecuted(command, count.ToString());
        }

        return count;
    }

    /// <summary>
    /// Set values of the current entity from the output parameters of the command.
    /// </summary>
    /// <param name="context">Context object containing entity and database object.</param>
    /// <param name="selectCommand">Command being executed.</param>
    internal void ApplyOutputValues(BulkContext context, DbCommand selectCommand)
    {
        // Only DefaultColumns are copied back, and only for the entity at context.CurrentIndex, so
        // this suits commands that handle one entity per execution.
        var columns = context.Operation.Context.DefaultColumns;
        for (int i = 0; i < columns.Count; i++)
        {
            var mapping = columns[i];

            // This uses the same @out_ naming that CreateInsertAudit and CreateUpdateAudit read
            // from.
            var key = $"@out_{mapping.DbTypeName}";

            var value = selectCommand.Parameters[key].Value;

            context.CurrentData.SetValue(context.CurrentIndex, mapping.Reference, value);
        }
    }

    /// <summary>
    /// Set items in a collection from the returned rows.
    /// </summary>
    /// <param name="context">Context object containing entity and database object.</param>
    /// <param name="dataSet">DataSet with returned data.</param>
    internal void ApplyReturnedValues(BulkContext context, DataSet dataSet)
    {
        // startIndex fixes the batch's first entity index before any write, because non-merge
        // inserts are placed relative to it.
        var startIndex = context.CurrentIndex;
        // With exactly two tables, the second holds the returned rows; with any other count, the
        // first is used.
        var sourceDataTable = dataSet.Tables.Count == 2 ? dataSet.Tables[1] : dataSet.Tables[0];
        // Merge handling is chosen by the table name, so the returned table must be named Merge
        // for unmatched inserts to be paired with leftover indexes.
        var isMerge = sourceDataTable.TableName == BulkOperationActionType.Merge.ToString();

        if (isMerge)
        {
            // indexList starts as every entity index in the batch, CurrentIndex to MaxIndex
            // inclusive. Updated rows remove their index, and the indexes left over are treated as
            // the inserted entities.
            var indexList = new HashSet<int>();
            for (int i = context.CurrentIndex; i <= context.MaxIndex; i++)
            {
                indexList.Add(i);
            }

            var insertRowList = new List<DataRow>();
            for (int i = 0; i <= sourceDataTable.Rows.Count - 1; i++)
            {
                var sourceDataRow = sourceDataTable.Rows[i];
                if (sourceDataRow["$action"].ToString() == "INSERT")
                {
                    insertRowList.Add(sourceDataRow);
                }
                else if (sourceDataRow["$action"].ToString() == "UPDATE")
                {
                    var index = Convert.ToInt32(sourceDataRow["ZZZ_Index"]);
                    indexList.Remove(index);

                    foreach (var mapping in context.Operation.Context.DefaultColumns)
                    {
                        var value = sourceDataRow[mapping.CollationName + "_zzzinserted"];

                        context.CurrentData.SetValue(index, mapping.Reference, value);
                    }
                }
            }

            var deleteIndexes = indexList.ToList();
            // Sorting pairs the leftover indexes with insert rows in ascending order. For
            // CurrentIndex 0, MaxIndex 3 and updates at 1 and 3, indexes 0 and 2 remain, so the
            // first INSERT row fills entity 0 and the second fills entity 2.
            deleteIndexes = deleteIndexes.OrderBy(x => x).ToList();

            for (int i = 0; i <= insertRowList.Count - 1; i++)
            {
                var sourceDataRow = insertRowList[i];
                var index = deleteIndexes[i];

                foreach (var mapping in context.Operation.Context.DefaultColumns)
                {
                    var value = sourceDataRow[mapping.CollationName + "_zzzinserted"];

                    context.CurrentData.SetValue(index, mapping.Reference, value);
                }
            }
        }
        else
        {
            // Without merge, INSERT rows are placed by their position in the returned table, while
            // UPDATE rows use ZZZ_Index.
            for (int i = 0; i <= sourceDataTable.Rows.Count - 1; i++)
            {
                var dataRow = sourceDataTable.Rows[i];

                var index = 0;
                if (dataRow["$action"].ToString() == "INSERT")
                {
                    // i counts all returned rows, including UPDATE rows; with startIndex 10, an
                    // INSERT at row 2 fills entity 12.
                    index = startIndex + i;
                    foreach (var mapping in context.Operation.Context.DefaultColumns)
                    {
                        var value = dataRow[mapping.CollationName + "_zzzinserted"];

                        context.CurrentData.SetValue(index, mapping.Reference, value);
                    }
                }
                else if (dataRow["$action"].ToString() == "UPDATE")
                {
                    // ZZZ_Index is used as given, not offset by startIndex, so it must already be
                    // an absolute entity index.
                    index = Convert.ToInt32(dataRow["ZZZ_Index"]);
                    foreach (var mapping in context.Operation.Context.DefaultColumns)
                    {
                        var value = dataRow[mapping.CollationName + "_zzzinserted"];

                        context.CurrentData.SetValue(index, mapping.Reference, value);
                    }
                }
            }
        }
    }

    public override void PrepareDeleteCommand(BulkContext context, DbCommand command)
    {
        // SQL building and parameter binding for every action live in sqlBuilder; this executor
        // only decides when commands run and what is done with their results.
        sqlBuilder.PrepareDeleteCommand(context, command);
    }

    public override void BindDeleteParameters(BulkContext context, DbCommand command)
    {
        sqlBuilder.BindInsertValues(context, command);
    }

    public override void FinishDeleteCommand(BulkContext context, DbCommand command)
    {
        var operation = context.Operation;

        // Because && binds tighter than ||, the extended path runs when auditing is on, or when
        // there are default columns and the action is not a delete.
        if (operation.IsAuditEnabled || operation.Context.DefaultColumns.Count > 0 && operation.ActionType != BulkOperationActionType.Delete)
        {
            DataTable dataTable = null;

            if (operation.IsAuditEnabled)
            {
                // The original text is saved because SetAuditCommand rewrites this same command
                // object, which is then reused for the real delete once the text is restored.
                var beforeCommandText = command.CommandText;

                sqlBuilder.SetAuditCommand(context, command);
                // The read runs before ExecuteNonQueryLogged so that the rows still exist and
                // their values can be audited.
                dataTable = FillDataTable(command, operation);

                command.CommandText = beforeCommandText;
            }

            // The command itself runs exactly once, in either branch.
            ExecuteNonQueryLogged(command, operation);

            if (operation.IsAuditEnabled)
            {
                CreateDeleteAudit(operation, dataTable);
            }
        }
        else
        {
            ExecuteNonQueryLogged(command, operation);
        }
    }

    public override void PrepareInsertCommand(BulkContext context, DbCommand command)
    {
        sqlBuilder.PrepareInsertCommand(context, command);
    }

    public override void BindInsertParameters(BulkContext context, DbCommand command)
    {
        sqlBuilder.BindDeleteValues(context, command);
    }

    public override void FinishInsertCommand(BulkContext context, DbCommand command)
    {
        var operation = context.Operation;

        if (operation.IsAuditEnabled || operation.Context.DefaultColumns.Count > 0 && operation.ActionType != BulkOperationActionType.Delete)
        {
            // Inserts need no prior read: the command runs first, and its output parameters then
            // feed both the audit entry and the entity's default columns.
            ExecuteNonQueryLogged(command, operation);

            if (operation.IsAuditEnabled)
            {
                CreateInsertAudit(operation, command);
            }

            // The default-column part of the condition is checked again because the branch may
            // have been entered only because auditing is on.
            if (operation.Context.DefaultColumns.Count > 0 && operation.ActionType != BulkOperationActionType.Delete)
            {
                ApplyOutputValues(context, command);
            }
        }
        else
        {
            ExecuteNonQueryLogged(command, operation);
        }
    }

    public override void PrepareMergeCommand(BulkContext context, DbCommand command)
    {
        sqlBuilder.PrepareMergeCommand(context, command);
    }

    public override void BindMergeParameters(BulkContext context, DbCommand command)
    {
        sqlBuilder.BindUpdateValues(context, command);
    }

    public override void FinishMergeCommand(BulkContext context, DbCommand command)
    {
        var operation = context.Operation;

        // A synchronize call with MaxIndex of -1 or less has no entities in this batch, so no
        // command is executed.
        if (operation.ActionType == BulkOperationActionType.Synchronize && context.MaxIndex <= -1)
        {
            return;
        }

        if (operation.IsAuditEnabled || operation.Context.DefaultColumns.Count > 0 && operation.ActionType != BulkOperationActionType.Delete)
        {
            DataTable dataTable = null;

            if (operation.IsAuditEnabled)
            {
                // As in FinishDeleteCommand, the audit query runs first against the current state,
                // and the original text is restored before the real execution.
                var beforeCommandText = command.CommandText;

                sqlBuilder.SetAuditCommand(context, command);
                dataTable = FillDataTable(command, operation);

                command.CommandText = beforeCommandText;
            }

            ExecuteNonQueryLogged(command, operation);

            if (operation.IsAuditEnabled)
            {
                // If the audit read returned no row, a merge still records an entry, with every
                // old value null.
                CreateUpdateAudit(operation, command, dataTable);
            }

            if (operation.Context.DefaultColumns.Count > 0 && operation.ActionType != BulkOperationActionType.Delete)
            {
                ApplyOutputValues(context, command);
            }
        }
        else
        {
            ExecuteNonQueryLogged(command, operation);
        }
    }

    public override void OnActionStarting(BulkContext context)
    {
        // The source key table only gets its columns here; rows are expected to be added while the
        // action runs, and OnSynchronizeCompleted keeps every destination key missing from it.
        var sourceKeyTable = new DataTable();
        context.SourceKeyTable = sourceKeyTable;

        foreach (var column in context.Operation.Context.ConvertedColumns)
        {
            // Column names are the DbTypeName values also used in the SELECT below, so source and
            // destination key tables line up column by column.
            sourceKeyTable.Columns.Add(column.DbTypeName);
        }

        // DISTINCT keeps duplicate destination keys out, since OnSynchronizeCompleted adds each key to
        // a dictionary and a repeated key would throw.
        var sql = "SELECT DISTINCT @(Model.PrimaryKeys) FROM @(Model.DestinationTable)";
        var primaryKeys = string.Join(", ", context.Operation.Context.ConvertedColumns.Select(x => x.DbTypeName));

        // With key columns ID and CODE and target T, the text becomes SELECT DISTINCT ID, CODE
        // FROM T; the names are inserted exactly as given.
        sql = sql.Replace("@(Model.PrimaryKeys)", primaryKeys).Replace("@(Model.DestinationTable)", context.Operation.Context.TargetName);

        var command = context.ConnectionHandle.Connection.CreateCommand();
        command.CommandTimeout = context.Operation.Context.TimeoutSeconds;
        // Assigning context.Transaction keeps this read inside the action's transaction.
        command.Transaction = context.Transaction;
        command.CommandText = sql;

        var destinationKeyTable = FillDataTable(command, context.Operation);
        context.DestinationKeyTable = destinationKeyTable;
    }

    public override void OnSynchronizeCompleted(BulkContext context)
    {
        var sourceKeyTable = context.SourceKeyTable;
        var destinationKeyTable = context.DestinationKeyTable;
        // Keyed by the joined key string, this holds the destination rows that remain candidates
        // for deletion.
        var rowsToDelete = new Dictionary<string, DataRow>();

        foreach (DataRow row in destinationKeyTable.Rows)
        {
            var key = "";
            foreach (DataColumn column in destinationKeyTable.Columns)
            {
                // DBNull becomes an empty string and values are joined with |, so key values 5 and
                // A give 5|A.
                var value = row[column] != DBNull.Value ? row[column].ToString() : "";
                key = key.Length == 0 ? value : key + "|" + value;
            }

            // An empty key, such as a single null key column, is skipped and never scheduled for
            // deletion.
            if (!string.IsNullOrEmpty(key))
            {
                rowsToDelete.Add(key, row);
            }
        }

        // Source keys are built the same way, so matching relies on both tables having the same
        // column order and the same ToString form.
        foreach (DataRow row in sourceKeyTable.Rows)
        {
            var key = "";
            foreach (DataColumn column in sourceKeyTable.Columns)
            {
                var value = row[column] != DBNull.Value ? row[column].ToString() : "";
                key = key.Length == 0 ? value : key + "|" + value;
            }

            if (!string.IsNullOrEmpty(key))
            {
                // Dictionary.Remove ignores keys that are absent, so source keys not present in
                // the destination change nothing here.
                rowsToDelete.Remove(key);
            }
        }

        // A separate BulkOperation deletes the remaining rows, sharing the connection, transaction
        // and batch size of the current operation.
        var deleteOperation = new BulkOperation();
        deleteOperation.DataSource = rowsToDelete.Select(x => x.Value).ToList();
        deleteOperation.Connection = context.ConnectionHandle.Connection;
        deleteOperation.Transaction = context.Operation.Transaction;
        deleteOperation.BatchSize = context.Operation.BatchSize;
        deleteOperation.DestinationTableName = context.Operation.Context.TargetName;

        foreach (DataColumn column in destinationKeyTable.Columns)
        {
            // Every destination key column is mapped with the flag set to true, so the delete
            // matches on the same columns that were read.
            deleteOperation.ColumnMappings.Add(column.ColumnName, true);
        }

        // BulkDelete is called even when no destination rows remain.
        deleteOperation.BulkDelete();
    }

    public override void PrepareUpdateCommand(BulkContext context, DbCommand command)
    {
        sqlBuilder.PrepareUpdateCommand(context, command);
    }

    public override void BindUpdateParameters(BulkContext context, DbCommand command)
    {
        sqlBuilder.BindMergeParameters(context, command);
    }

    public override void FinishUpdateCommand(BulkContext context, DbCommand command)
    {
        var operation = context.Operation;

        // This follows the same sequence as FinishMergeCommand: an optional audit read, one
        // execution, then audit and output-value handling.
        if (operation.IsAuditEnabled || operation.Context.DefaultColumns.Count > 0 && operation.ActionType != BulkOperationActionType.Delete)
        {
            DataTable dataTable = null;

            if (operation.IsAuditEnabled)
            {
                var beforeCommandText = command.CommandText;

                sqlBuilder.SetAuditCommand(context, command);
                dataTable = FillDataTable(command, operation);

                command.CommandText = beforeCommandText;
            }

            ExecuteNonQueryLogged(command, operation);

            if (operation.IsAuditEnabled)
            {
                // The prior values come from the audit read, and the new values come from the
                // output parameters.
                CreateUpdateAudit(operation, command, dataTable);
            }

            if (operation.Context.DefaultColumns.Count > 0 && operation.ActionType != BulkOperationActionType.Delete)
            {
                ApplyOutputValues(context, command);
            }
        }
        else
        {
            ExecuteNonQueryLogged(command, operation);
        }
    }

    /// <summary>
    /// Pairs a row from the first result table (Source) with the matching second-table row (Target)
    /// in BuildAuditEntries; Target stays null when no row matches.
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
