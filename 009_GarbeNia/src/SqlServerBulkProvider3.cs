/*
 * Carries out the database side of bulk delete, insert, merge, update and synchronize batches. The
 * Before and After hooks pass the batch and command to one shared BulkSqlBuilder. The Finish hooks
 * run the command, and when audit is on they first read a snapshot of the affected rows. They then
 * copy output parameter values back into the batch mappings. The audit helpers build AuditEntry
 * objects in the operation's AuditBag from output parameters, snapshot tables or merge result
 * sets. Synchronize takes two calls that share state: PrepareSynchronizeOperation fills
 * batch.Parameters and batch.Translator, and ProcessSynchronizeOperation reads both and
 * bulk-deletes the destination keys that the source lacks.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using GarbeNia;

internal class SqlServerBulkProvider3 : BulkOperationExecutor
{
    /// <summary>
    /// One builder instance serves every hook, so all Before, After and audit SQL for this provider
    /// comes from the same object.
    /// </summary>
    private BulkSqlBuilder sqlBuilder = new BulkSqlBuilder();

    /// <summary>
    /// Records the values of the identity columns that the insert just wrote, read from output
    /// parameters, so it must run after the command has executed.
    /// </summary>
    public void AddInsertAudit(BulkOperation bulk, DbCommand command)
    {
        // For any other action type the method adds nothing to the AuditBag.
        if (bulk.ActionType == BulkOperationActionType.Insert)
        {
            var values = new AuditEntry
            {
                Values = new List<AuditEntryItem>()
            };

            foreach (var column in bulk.Context.Identities)
            {
                // The output parameter name comes from the column's Collation, but the audit entry
                // is labelled with its DefaultExpression; for example, Collation "Id" reads
                // "@out_Id".
                var parameterName = "@out_" + column.Collation;

                object newValue = command.Parameters[parameterName].Value;

                values.Values.Add(new AuditEntryItem { ColumnName = column.DefaultExpression, NewValue = newValue });
            }

            bulk.AuditBag.Add(values);
        }
    }

    /// <summary>
    /// Only the first row of the snapshot table is used as the old values, paired with new values
    /// from the output parameters.
    /// </summary>
    public void AddUpdateAudit(BulkOperation bulk, DbCommand command, DataTable dataTable)
    {
        var row = dataTable.Rows.Count > 0 ? dataTable.Rows[0] : null;

        // An update with no snapshot row records nothing. Other action types still record an
        // entry, with every OldValue left null.
        if (bulk.ActionType == BulkOperationActionType.Update)
        {
            if (row == null)
            {
                return;
            }
        }

        var values = new AuditEntry
        {
            Values = new List<AuditEntryItem>()
        };

        foreach (var column in bulk.Context.Identities)
        {
            var parameterName = "@out_" + column.Collation;

            object newValue = command.Parameters[parameterName].Value;

            // The snapshot table must contain a column named by DefaultExpression, because old
            // values are looked up under that name.
            object oldValue = row == null ? null : row[column.DefaultExpression];

            values.Values.Add(new AuditEntryItem { ColumnName = column.DefaultExpression, NewValue = newValue, OldValue = oldValue });
        }

        bulk.AuditBag.Add(values);
    }

    /// <summary>
    /// Builds a delete audit from the snapshot that was taken before the delete ran; with an empty
    /// snapshot nothing is recorded.
    /// </summary>
    public void AddDeleteAudit(BulkOperation bulk, DataTable dataTable)
    {
        var row = dataTable.Rows.Count > 0 ? dataTable.Rows[0] : null;

        if (row == null)
        {
            return;
        }

        var values = new AuditEntry
        {
            Values = new List<AuditEntryItem>()
        };

        foreach (var column in bulk.Context.Identities)
        {
            object oldValue = row[column.DefaultExpression];

            values.Values.Add(new AuditEntryItem { ColumnName = column.DefaultExpression, OldValue = oldValue });
        }

        bulk.AuditBag.Add(values);
    }

    /// <summary>
    /// Pairs each merge result row (table 0) with its output row (table 1) by ZZZ_Index, then
    /// creates one audit entry per result row in its original order.
    /// </summary>
    public void AddMergeAudit(BulkOperation bulk, DataSet dataSet)
    {
        var table = dataSet.Tables[0];
        var tableOutput = dataSet.Tables.Count > 1 ? dataSet.Tables[1] : null;

        var rows = new List<RowPair<DataRow, DataRow>>();
        // Several result rows can share a ZZZ_Index. For example, indexes 0, 0 and 1 give {0: [p1,
        // p2], 1: [p3]}, while rows keeps the order p1, p2, p3.
        var mapIndexRows = new Dictionary<int, List<RowPair<DataRow, DataRow>>>();

        foreach (DataRow row in table.Rows)
        {
            var index = Convert.ToInt32(row["ZZZ_Index"]);

            if (!mapIndexRows.ContainsKey(index))
            {
                var item = new RowPair<DataRow, DataRow>(row);
                mapIndexRows.Add(index, new List<RowPair<DataRow, DataRow>>() { item });
                rows.Add(item);
            }
            else
            {
                var messages = mapIndexRows[index];
                var item = new RowPair<DataRow, DataRow>(row);
                rows.Add(item);
                messages.Add(item);
            }
        }

        // Without a second table every Target stays null. Output rows whose index matches no
        // result row are ignored.
        if (tableOutput != null)
        {
            foreach (DataRow row in tableOutput.Rows)
            {
                var index = Convert.ToInt32(row["ZZZ_Index"]);

                if (mapIndexRows.ContainsKey(index))
                {
                    // One output row becomes the Target of every result row that shares its index.
                    foreach (var item in mapIndexRows[index])
                    {
                        item.Target = row;
                    }
                }
            }
        }

        foreach (var pair in rows)
        {
            var row = pair.Source;
            var rowOutput = pair.Target;

            AuditEntry auditEntry = null;

            // The $action column sets the entry type. Column values are stored under the column
            // name with the suffix _zzzinserted or _zzzdeleted.
            if (row["$action"].ToString() == "INSERT")
            {
                auditEntry = new AuditEntry()
                {
                    TableName = bulk.Context.MappedName,
                    Date = DateTime.Now,
                    Action = AuditActionType.Insert,
                    Values = new List<AuditEntryItem>()
                };

                // Insert entries use the Identities columns, while update and delete entries use
                // PrimaryKeys.
                foreach (var dataColumn in bulk.Context.Identities)
                {
                    var newValue = row[dataColumn.DefaultExpression + "_zzzinserted"];

                    auditEntry.Values.Add(new AuditEntryItem()
                    {
                        ColumnName = dataColumn.DefaultExpression,
                        NewValue = newValue
                    });
                }
            }
            else if (row["$action"].ToString() == "UPDATE")
            {
                auditEntry = new AuditEntry()
                {
                    TableName = bulk.Context.MappedName,
                    Date = DateTime.Now,
                    Action = AuditActionType.Update,
                    Values = new List<AuditEntryItem>()
                };

                foreach (var column in bulk.Context.PrimaryKeys)
                {
                    var oldValue = row[column.DefaultExpression + "_zzzdeleted"];
                    // The old value comes from the result row, but the new value comes from the
                    // matched output row, so an UPDATE row needs a Target.
                    var newValue = rowOutput[column.DefaultExpression + "_zzzinserted"];

                    auditEntry.Values.Add(new AuditEntryItem()
                    {
                        ColumnName = column.DefaultExpression,
                        OldValue = oldValue,
                        NewValue = newValue
                    });
                }
            }
            else if (row["$action"].ToString() == "DELETE")
            {
                auditEntry = new AuditEntry()
                {
                    TableName = bulk.Context.MappedName,
                    Date = DateTime.Now,
                    Action = AuditActionType.Delete,
                    Values = new List<AuditEntryItem>()
                };

                foreach (var column in bulk.Context.PrimaryKeys)
                {
                    var oldValue = row[column.DefaultExpression + "_zzzdeleted"];

                    auditEntry.Values.Add(new AuditEntryItem()
                    {
                        ColumnName = column.DefaultExpression,
                        OldValue = oldValue
                    });
                }
            }

            bulk.AuditBag.Add(auditEntry);
        }
    }

    public override OwnedConnection CreateContext(BulkBatch batch)
    {
        return new SimpleConnectionSetup(batch.Operation);
    }

    /// <summary>
    /// Fills a DataSet and then adds one extra row to the first table that holds the command's
    /// output parameter values. The command must therefore return at least one result set, and that
    /// table must contain every column named by an out_ parameter.
    /// </summary>
    public DataSet FetchDataSet(DbCommand command, BulkOperation bulk)
    {
        var ds = new DataSet();

        if (bulk.IsSqlTimingEnabled())
        {
            bulk.LogExecutingCommand(command);
        }

        var da = DataAdapterFactory.CreateFirebirdAdapter();

        try
        {
            da.SelectCommand = command;
            da.Fill(ds);
        }
        finally
        {
            if (da != null)
            {
                ((IDisposable) da).Dispose();
            }
        }

        // Fill has closed its reader, so the command's output parameters are already set before
        // they are copied below.

        var row = ds.Tables[0].NewRow();
        ds.Tables[0].Rows.Add(row);

        foreach (DbParameter p in command.Parameters)
        {
            if (p.ParameterName.StartsWith("out_"))
            {
                // Strips the four-character "out_" prefix and any double quotes, so a parameter
                // named out_"Id" writes to column Id.
                var name = p.ParameterName.Substring(4).Replace("\"", "");
                row[name] = p.Value;
            }
        }

        if (bulk.IsSqlTimingEnabled())
        {
            // The timing log reports the number of tables, not rows.
            bulk.LogExecutedCommand(command, ds.Tables.Count + " tables");
        }

        return ds;
    }

    /// <summary>
    /// Runs the command through a data adapter and returns the first result set, logging before and
    /// after when SQL timing is on.
    /// </summary>
    public DataTable FetchDataTable(DbCommand command, BulkOperation bulk)
    {
        var dt = new DataTable();

        if (bulk.IsSqlTimingEnabled())
        {
            bulk.LogExecutingCommand(command);
        }

        var da = DataAdapterFactory.CreateFirebirdAdapter();

        try
        {
            da.SelectCommand = command;
            da.Fill(dt);
        }
        finally
        {
            if (da != null)
            {
                ((IDisposable) da).Dispose();
            }
        }

        if (bulk.IsSqlTimingEnabled())
        {
            bulk.LogExecutedCommand(command, dt.Rows.Count + " rows");
        }

        return dt;
    }

    /// <summary>
    /// Returns the row count from ExecuteNonQuery and logs that count when SQL timing is on.
    /// </summary>
    public int ExecuteCommand(DbCommand command, BulkOperation bulk)
    {
        if (bulk.IsSqlTimingEnabled())
        {
            bulk.LogExecutingCommand(command);
        }

        var rowAffected = command.ExecuteNonQuery();

        if (bulk.IsSqlTimingEnabled())
        {
            bulk.LogExecutedCommand(command, rowAffected.ToString());
        }

        return rowAffected;
    }

    /// <summary>
    /// Copies each Filters column's output parameter into the batch mappings, always at
    /// batch.EndIndex, so a single command writes back only one row position.
    /// </summary>
    internal void ApplyOutputValues(BulkBatch batch, DbCommand command)
    {
        var columns = batch.Operation.Context.Filters;
        var i = 0;

        while (i < columns.Count)
        {
            var mapping = columns[i];

            string outputParameterName = "@out_" + mapping.Collation;

            object value = command.Parameters[outputParameterName].Value;

            batch.Mappings.SetValue(batch.EndIndex, mapping.Converter, value);

            i++;
        }
    }

    /// <summary>
    /// Writes merge output values back into batch.Mappings. Table 1 is used when there are exactly
    /// two tables, otherwise table 0.
    /// </summary>
    internal void ApplyMergeResults(BulkBatch batch, DataSet ds)
    {
        var dataRow = ds.Tables.Count == 2 ? ds.Tables[1] : ds.Tables[0];

        // A table named after the Merge enum member ("Merge") takes the index-matching path. Any
        // other name takes the positional path below.
        if (dataRow.TableName == BulkOperationActionType.Merge.ToString())
        {
            var hashIndex = new HashSet<int>();
            // Collects every row index from EndIndex through StartIndex, inclusive. If EndIndex is
            // greater than StartIndex, the set stays empty.
            for (int i = batch.EndIndex; i <= batch.StartIndex; i++)
            {
                hashIndex.Add(i);
            }

            var inserts = new List<DataRow>();

            foreach (DataRow dr in dataRow.Rows)
            {
                if (dr["$action"].ToString() == "INSERT")
                {
                    inserts.Add(dr);
                }
                else if (dr["$action"].ToString() == "UPDATE")
                {
                    // UPDATE rows carry their own ZZZ_Index, so the values go straight to that row
                    // and the index is removed from the pool left for inserts.
                    int index = Convert.ToInt32(dr["ZZZ_Index"]);
                    hashIndex.Remove(index);
                    foreach (var column in batch.Operation.Context.Filters)
                    {
                        object value = dr[column.DefaultExpression + "_zzzinserted"];
                        batch.Mappings.SetValue(index, column.Converter, value);
                    }
                }
            }

            // INSERT rows carry no usable index here. They take the remaining indexes in ascending
            // order: with pool {0,1,2,3} and updates at 1 and 3, the first insert goes to 0 and
            // the second to 2.
            var indexMismatch = hashIndex.ToList().OrderBy(i => i).ToList();

            // The number of INSERT rows must not exceed the number of indexes left in the pool, or
            // indexMismatch[i] runs past the end of the list.
            for (int i = 0; i < inserts.Count; i++)
            {
                int index = indexMismatch[i];
                DataRow dr = inserts[i];
                foreach (var column in batch.Operation.Context.Filters)
                {
                    object value = dr[column.DefaultExpression + "_zzzinserted"];
                    batch.Mappings.SetValue(index, column.Converter, value);
                }
            }
        }
        else
        {
            int index = 0;

            while (index < dataRow.Rows.Count)
            {
                var dr = dataRow.Rows[index];

                if (dr["$action"].ToString() == "INSERT")
                {
                    // An INSERT row is placed by its position in the result, counting UPDATE rows
                    // as well. With EndIndex 10 and results [UPDATE, INSERT], the insert goes to
                    // row 11.
                    int row = batch.EndIndex + index;
                    foreach (var column in batch.Operation.Context.Filters)
                    {
                        object value = dr[column.DefaultExpression + "_zzzinserted"];
                        batch.Mappings.SetValue(row, column.Converter, value);
                    }
                }
                else if (dr["$action"].ToString() == "UPDATE")
                {
                    int rowIndex = Convert.ToInt32(dr["ZZZ_Index"]);

                    foreach (var column in batch.Operation.Context.Filters)
                    {
                        object value = dr[column.DefaultExpression + "_zzzinserted"];
                        batch.Mappings.SetValue(rowIndex, column.Converter, value);
                    }
                }

                index++;
            }
        }
    }

    /// <summary>
    /// Passes the batch and command to the shared builder before the delete runs.
    /// </summary>
    public override void BeforeDeleteCommand(BulkBatch batch, DbCommand command)
    {
        sqlBuilder.ExecuteDeleteCommand(batch, command);
    }

    /// <summary>
    /// Passes the batch and command to the shared builder after the delete hook.
    /// </summary>
    public override void AfterDeleteCommand(BulkBatch batch, DbCommand command)
    {
        sqlBuilder.ExecuteInsertOperation(batch, command);
    }

    public override void FinishDeleteCommand(BulkBatch batch, DbCommand command)
    {
        // The same test appears in every Finish hook: audit is on, or there are Filters columns
        // and the action is not Delete.
        if (batch.Operation.AuditEnabled || (batch.Operation.Context.Filters.Count > 0 && batch.Operation.ActionType != BulkOperationActionType.Delete))
        {
            DataTable dt = null;

            if (batch.Operation.AuditEnabled)
            {
                // SetAuditCommand replaces CommandText, so the original text is saved and put back
                // before the real command runs.
                var cmdBuildTable = command.CommandText;

                sqlBuilder.SetAuditCommand(batch, command);

                // The snapshot must be read before ExecuteCommand, because afterwards the deleted
                // rows no longer exist.
                dt = FetchDataTable(command, batch.Operation);

                command.CommandText = cmdBuildTable;
            }

            ExecuteCommand(command, batch.Operation);

            if (batch.Operation.AuditEnabled)
            {
                AddDeleteAudit(batch.Operation, dt);
            }
        }
        else
        {
            ExecuteCommand(command, batch.Operation);
        }
    }

    /// <summary>
    /// Deletes the destination rows that join on the key columns to the rows of the operation's
    /// source query. The statement is run again until a run affects no rows.
    /// </summary>
    public override void ProcessDeleteFromQuery(BulkBatch batch)
    {
        DbCommand command = default;

        var bulk = batch.Operation;

        var sql = "DELETE  DestinationTable\r\nFROM @(Model.DestinationTableName) AS DestinationTable\r\nINNER JOIN (\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin)\r\n;";

        // Cached operations are rejected before any command is built.
        if (batch.Operation.IsCached)
        {
            throw new Exception("Currently not supported for MySQL. Use http://batch-tools.example/ instead.");
        }

        var tempContext = sqlBuilder.GetNullCommandResult(batch);

        System.Linq.IQueryable query = bulk.BuildSourceQuery(tempContext);

        var columns = bulk.Context.Warnings.Select(c => c.Converter.ToString()).ToList();

        var selectColumns = string.Join(",", columns);
        query = DynamicQueryHelper.Select(query, "new (" + selectColumns + ")", new object[0]);

        // Joins on every key column. For columns [Id, Code], the select becomes "new (Id,Code)"
        // and the join becomes "StagingTable.Id = DestinationTable.Id AND StagingTable.Code =
        // DestinationTable.Code".
        var primaryKeyJoin = string.Join(" AND ", columns.Select(s => "StagingTable." + s + " = DestinationTable." + s));

        command = tempContext.GetCommand(query);

        // The staging placeholder is replaced by the SQL text of the source query, so the
        // generated SELECT is embedded as a derived table.
        command.CommandText = sql.Replace("@(Model.DestinationTableName)", bulk.Context.MappedName).Replace("@(Model.StagingTable)", command.CommandText).Replace("@(Model.PrimaryKeyStagingJoin)", primaryKeyJoin);

        // Turns bracket quoting into backticks without doubling them: "[Name]" becomes "`Name`",
        // and "[`Name`]" also becomes "`Name`", because "[`" and "`]" are replaced first.
        command.CommandText = command.CommandText.Replace("[`", "`").Replace("[", "`").Replace("`]", "`").Replace("]", "`");

        using (command)
        {
            command.Transaction = batch.Transaction;

            command.CommandTimeout = batch.Operation.Context.Timeout;

            var batchOK = true;
            var rowAffected = 0;
            int result;

            do
            {
                batch.Operation.OperationCancellation.ThrowIfCancellationRequested();

                result = ExecuteCommand(command, bulk);
                rowAffected += result;

                // The loop ends after the first run that affects no rows. rowAffected is the sum
                // over all runs, and the event is raised after each run, including the last one.
                batchOK = result > 0;

                // Raise Event DeleteFromQueryExecuted
                if (batch.Operation.DeleteFromQueryExecuted != null)
                {
                    batch.Operation.DeleteFromQueryExecuted(batch.Operation);
                }
            }
            while (batchOK);

            batch.Operation.RowsAffected = rowAffected;
        }
    }

    /// <summary>
    /// Passes the batch and command to the shared builder before the insert runs.
    /// </summary>
    public override void BeforeInsertCommand(BulkBatch batch, DbCommand command)
    {
        sqlBuilder.BuildInsertCommand(batch, command);
    }

    /// <summary>
    /// Passes the batch and command to the shared builder after the insert hook.
    /// </summary>
    public override void AfterInsertCommand(BulkBatch batch, DbCommand command)
    {
        sqlBuilder.ExecuteUpdateOperation(batch, command);
    }

    /// <summary>
    /// Executes the insert first, because both the audit and the write-back read output parameters
    /// that are filled only by execution.
    /// </summary>
    public override void FinishInsertCommand(BulkBatch batch, DbCommand command)
    {
        if (batch.Operation.AuditEnabled || (batch.Operation.Context.Filters.Count > 0 && batch.Operation.ActionType != BulkOperationActionType.Delete))
        {
            ExecuteCommand(command, batch.Operation);

            if (batch.Operation.AuditEnabled)
            {
                AddInsertAudit(batch.Operation, command);
            }

            if (batch.Operation.Context.Filters.Count > 0 && batch.Operation.ActionType != BulkOperationActionType.Delete)
            {
                ApplyOutputValues(batch, command);
            }
        }
        else
        {
            ExecuteCommand(command, batch.Operation);
        }
    }

    /// <summary>
    /// Passes the batch and command to the shared builder before the merge runs.
    /// </summary>
    public override void BeforeMergeCommand(BulkBatch batch, DbCommand command)
    {
        sqlBuilder.BuildMergeCommand(batch, command);
    }

    /// <summary>
    /// Passes the batch and command to the shared builder after the merge hook.
    /// </summary>
    public override void AfterMergeCommand(BulkBatch batch, DbCommand command)
    {
        sqlBuilder.ExecuteMergeOperation(batch, command);
    }

    public override void FinishMergeCommand(BulkBatch batch, DbCommand command)
    {
        // For a Synchronize operation whose StartIndex is -1 or below, the merge hook does
        // nothing.
        if (batch.Operation.ActionType == BulkOperationActionType.Synchronize && batch.StartIndex <= -1)
        {
            return;
        }

        if (batch.Operation.AuditEnabled || (batch.Operation.Context.Filters.Count > 0 && batch.Operation.ActionType != BulkOperationActionType.Delete))
        {
            DataTable dt = null;

            if (batch.Operation.AuditEnabled)
            {
                // The audit SELECT replaces the command text just long enough to read the
                // pre-merge snapshot. The saved text is then put back for the real merge.
                var cmdBuildTable = command.CommandText;

                sqlBuilder.SetAuditCommand(batch, command);

                dt = FetchDataTable(command, batch.Operation);

                command.CommandText = cmdBuildTable;
            }

            ExecuteCommand(command, batch.Operation);

            if (batch.Operation.AuditEnabled)
            {
                AddUpdateAudit(batch.Operation, command, dt);
            }

            if (batch.Operation.Context.Filters.Count > 0 && batch.Operation.ActionType != BulkOperationActionType.Delete)
            {
                ApplyOutputValues(batch, command);
            }
        }
        else
        {
            ExecuteCommand(command, batch.Operation);
        }
    }

    /// <summary>
    /// Loads the distinct destination key values that ProcessSynchronizeOperation will compare
    /// against the source keys.
    /// </summary>
    public override void PrepareSynchronizeOperation(BulkBatch batch)
    {
        DataTable dt = null;

        var columns = new DataTable();
        // The key table is created here with one column per Warnings entry and stored in
        // batch.Parameters. Columns.Add with only a name creates string columns.
        batch.Parameters = columns;

        foreach (var dataColumn in batch.Operation.Context.Warnings)
        {
            columns.Columns.Add(dataColumn.Collation);
        }

        var command = "SELECT DISTINCT @(Model.PrimaryKeys) FROM @(Model.DestinationTable)";
        var primaryKeys = string.Join(", ", batch.Operation.Context.Warnings.Select(x => x.Collation));
        // For key Collations [Id, Code] and table Orders, the query becomes "SELECT DISTINCT Id,
        // Code FROM Orders".
        command = command.Replace("@(Model.PrimaryKeys)", primaryKeys).Replace("@(Model.DestinationTable)", batch.Operation.Context.MappedName);

        var cmd = batch.Adapter.Connection.CreateCommand();
        cmd.CommandTimeout = batch.Operation.Context.Timeout;
        cmd.Transaction = batch.Transaction;
        cmd.CommandText = command;

        dt = FetchDataTable(cmd, batch.Operation);

        // batch.Translator holds the destination keys until ProcessSynchronizeOperation reads
        // them.
        batch.Translator = dt;
    }

    /// <summary>
    /// Requires PrepareSynchronizeOperation to have run first, since it casts batch.Parameters and
    /// batch.Translator back to DataTables. Destination keys missing from the source are
    /// bulk-deleted.
    /// </summary>
    public override void ProcessSynchronizeOperation(BulkBatch batch)
    {
        var sourceTable = (DataTable) batch.Parameters;
        var destinationTable = (DataTable) batch.Translator;

        var rowsToDelete = new Dictionary<string, DataRow>();

        foreach (DataRow row in destinationTable.Rows)
        {
            var key = "";

            // Each pass appends the column's text with its length, so the key covers every key
            // column. A DBNull column contributes an empty value.
            foreach (DataColumn column in destinationTable.Columns)
            {
                var part = row[column] != DBNull.Value ? row[column].ToString() : "";
                key += part.Length + ":" + part + ";";
            }

            if (!string.IsNullOrEmpty(key))
            {
                // Dictionary.Add throws on a duplicate key. The key is empty only when the table
                // has no columns, because each column adds at least "0:;".
                rowsToDelete.Add(key, row);
            }
        }

        foreach (DataRow row in sourceTable.Rows)
        {
            var key = "";

            // Source keys must be built from columns in the same order as the destination SELECT,
            // which both take from the Warnings Collations. They must also produce the same
            // ToString text: the row (12, "AB") gives "2:12;2:AB;" on both sides.
            foreach (DataColumn column in sourceTable.Columns)
            {
                var part = row[column] != DBNull.Value ? row[column].ToString() : "";
                key += part.Length + ":" + part + ";";
            }

            if (!string.IsNullOrEmpty(key))
            {
                // Removing the keys found in the source leaves only the destination rows that have
                // no source match.
                rowsToDelete.Remove(key);
            }
        }

        // A separate BulkOperation deletes the leftover rows on the same connection and
        // transaction, with the same batch size. Each destination key column is mapped with the
        // flag true.
        var keys = new BulkOperation();
        keys.DataSource = rowsToDelete.Select(x => x.Value).ToList();
        keys.Connection = batch.Adapter.Connection;
        keys.Transaction = batch.Operation.Transaction;
        keys.BatchSize = batch.Operation.BatchSize;
        keys.DestinationTableName = batch.Operation.Context.MappedName;
        foreach (DataColumn column in destinationTable.Columns)
        {
            keys.ColumnMappings.Add(column.ColumnName, true);
        }
        keys.BulkDelete();
    }

    /// <summary>
    /// Passes the batch and command to the shared builder before the update runs.
    /// </summary>
    public override void BeforeUpdateCommand(BulkBatch batch, DbCommand command)
    {
        sqlBuilder.BuildUpdateCommand(batch, command);
    }

    /// <summary>
    /// Passes the batch and command to the shared builder after the update hook.
    /// </summary>
    public override void AfterUpdateCommand(BulkBatch batch, DbCommand command)
    {
        sqlBuilder.ExecuteSynchronizeOperation(batch, command);
    }

    public override void FinishUpdateCommand(BulkBatch batch, DbCommand command)
    {
        if (batch.Operation.AuditEnabled || (batch.Operation.Context.Filters.Count > 0 && batch.Operation.ActionType != BulkOperationActionType.Delete))
        {
            DataTable dt = null;

            if (batch.Operation.AuditEnabled)
            {
                // As in the merge hook, the old values are read through the audit SELECT before
                // the update changes them, and then the update text is put back.
                var cmdBuildTable = command.CommandText;

                sqlBuilder.SetAuditCommand(batch, command);

                dt = FetchDataTable(command, batch.Operation);

                command.CommandText = cmdBuildTable;
            }

            ExecuteCommand(command, batch.Operation);

            if (batch.Operation.AuditEnabled)
            {
                AddUpdateAudit(batch.Operation, command, dt);
            }

            if (batch.Operation.Context.Filters.Count > 0 && batch.Operation.ActionType != BulkOperationActionType.Delete)
            {
                ApplyOutputValues(batch, command);
            }
        }
        else
        {
            ExecuteCommand(command, batch.Operation);
        }
    }

    /// <summary>
    /// Links one merge result row (Source) to the output row that shares its ZZZ_Index (Target).
    /// AddMergeAudit fills Target after Source.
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
