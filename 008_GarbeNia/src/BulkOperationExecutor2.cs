/*
 * Runs the per-row SQL for bulk insert, update, delete, merge and synchronize and gathers audit
 * and output values from the results. Each Set*Parameters override hands SQL building and
 * parameter binding to the shared helper. Each Apply*OutputMapping override then executes the
 * command, and when AuditDisabled is set and output columns exist, it reads `@out_` parameters or
 * pre-execution rows into the AuditBag or back onto the entity. CollectMergeAudit and
 * SynchronizeRows read staging rows tagged by `$action` and `ZZZ_Index`. Synchronize runs in two
 * steps: PrepareSynchronizeAction loads the destination keys, and ProcessSynchronizeAction
 * bulk-deletes those keys that are missing from staging.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Threading;
using GarbeNia;

// ReSharper disable once CheckNamespace
internal class BulkOperationExecutor2 : BulkExecutor
{
    BulkSqlBuilder2 helper = new BulkSqlBuilder2();

    public void CollectInsertAudit(BulkOperation bulkOperation, DbCommand command)
    {
        if (bulkOperation.ActionType == default(BulkOperationActionType))
        {
            AuditEntry item = new AuditEntry()
            {
                Values = new List<AuditEntryItem>()
            };
            foreach (ColumnMapping2 column in bulkOperation.Context.Properties)
            {
                string str = "@out_" + column.DestinationColumnName;
                // Indexing Parameters by name expects every mapped property to have a matching
                // `@out_` parameter bound on the command.
                object obj = command.Parameters[str].Value;
                AuditEntryItem auditEntryItem = new AuditEntryItem()
                {
                    ColumnName = column.ColumnName,
                    NewValue = obj
                };
                item.Values.Add(auditEntryItem);
            }
            bulkOperation.AuditBag.Add(item);
        }
    }

    public void CollectUpdateAudit(BulkOperation bulkOperation, DbCommand command, DataTable read)
    {
        DataRow row = read.Rows.Count > 0 ? read.Rows[0] : null;
        if (bulkOperation.ActionType == BulkOperationActionType.Update && row == null)
            return;

        AuditEntry item = new AuditEntry()
        {
            Values = new List<AuditEntryItem>()
        };
        foreach (ColumnMapping2 column in bulkOperation.Context.Properties)
        {
            object oldValue = null;
            string str = "@out_" + column.DestinationColumnName;
            object newValue = command.Parameters[str].Value;
            // Only the first row of the pre-select is used, so this assumes one target row per
            // command.
            if (row != null)
                oldValue = row[column.ColumnName];
            AuditEntryItem auditEntryItem = new AuditEntryItem()
            {
                ColumnName = column.ColumnName,
                NewValue = newValue,
                OldValue = oldValue
            };
            item.Values.Add(auditEntryItem);
        }
        bulkOperation.AuditBag.Add(item);
    }

    /// <summary>
    /// Builds a delete audit entry holding only old values from the first pre-delete row; an empty
    /// table adds nothing.
    /// </summary>
    public void CollectDeleteAudit(BulkOperation bulkOperation, DataTable read)
    {
        DataRow row = read.Rows.Count > 0 ? read.Rows[0] : null;
        if (row == null)
            return;

        object obj;
        AuditEntry item = new AuditEntry()
        {
            Values = new List<AuditEntryItem>()
        };
        foreach (ColumnMapping2 column in bulkOperation.Context.Properties)
        {
            obj = row[column.ColumnName];
            AuditEntryItem auditEntryItem = new AuditEntryItem()
            {
                ColumnName = column.ColumnName,
                OldValue = obj
            };
            item.Values.Add(auditEntryItem);
        }
        bulkOperation.AuditBag.Add(item);
    }

    /// <summary>
    /// Table 0 holds one row per merge output, keyed by `ZZZ_Index` (the source entity position);
    /// optional table 1 holds rows whose `_zzzinserted` columns give the new values for updates.
    /// Rows are paired by index, then one audit entry is added per row of table 0, in table order.
    /// </summary>
    public void CollectMergeAudit(BulkOperation bulkOperation, DataSet read)
    {
        DataTable dataTable = read.Tables[0];
        DataTable changes = read.Tables.Count > 1 ? read.Tables[1] : null;

        // entryByIndex keeps table 0 order for the final pass; entryIn2Index groups pairs by
        // ZZZ_Index so a table 1 row can reach every pair sharing that index.
        var entryByIndex = new List<RowPair<DataRow, DataRow>>();
        var entryIn2Index = new Dictionary<int, List<RowPair<DataRow, DataRow>>>();

        foreach (DataRow dataRowMerge in dataTable.Rows)
        {
            int key = Convert.ToInt32(dataRowMerge["ZZZ_Index"]);

            if (entryIn2Index.ContainsKey(key))
            {
                var parent = entryIn2Index[key];

                var item = new RowPair<DataRow, DataRow>(dataRowMerge);
                entryByIndex.Add(item);
                parent.Add(item);
            }
            else
            {
                var item = new RowPair<DataRow, DataRow>(dataRowMerge);
                entryByIndex.Add(item);
                entryIn2Index.Add(key, new List<RowPair<DataRow, DataRow>>() { item });
            }
        }

        // A table 1 row whose index has no table 0 row is ignored; when several table 1 rows share
        // an index, the last one wins.
        if (changes != null)
        {
            foreach (DataRow dr in changes.Rows)
            {
                var index = Convert.ToInt32(dr["ZZZ_Index"]);

                if (entryIn2Index.ContainsKey(index))
                {
                    foreach (var item in entryIn2Index[index])
                    {
                        item.Second = dr;
                    }
                }
            }
        }

        foreach (var item in entryByIndex)
        {
            var dataRow = item.First;
            var dataRow1 = item.Second;

            var auditEntry = (AuditEntry)null;

            // `$action` is read as a string; for any value other than INSERT, UPDATE or DELETE,
            // auditEntry stays null and null is what gets added to the bag.
            if (dataRow["$action"].ToString() == "INSERT")
            {
                auditEntry = new AuditEntry()
                {
                    TableName = bulkOperation.Context.TableName,
                    Date = DateTime.Now,
                    Action = AuditActionType.Insert,
                    Values = new List<AuditEntryItem>()
                };

                // Inserts iterate Properties, while updates and deletes below iterate Columns, so
                // the set of audited columns can differ by action.
                foreach (var property in bulkOperation.Context.Properties)
                {
                    var value = dataRow[property.ColumnName + "_zzzinserted"];
                    auditEntry.Values.Add(new AuditEntryItem()
                    {
                        ColumnName = property.ColumnName,
                        NewValue = value,
                    });
                }
            }
            else if (dataRow["$action"].ToString() == "UPDATE")
            {
                auditEntry = new AuditEntry()
                {
                    TableName = bulkOperation.Context.TableName,
                    Date = DateTime.Now,
                    Action = AuditActionType.Update,
                    Values = new List<AuditEntryItem>()
                };

                foreach (var property in bulkOperation.Context.Columns)
                {
                    var valueOld = dataRow[property.ColumnName + "_zzzdeleted"];
                    // New values come from the paired table 1 row, so an UPDATE row needs a table
                    // 1 row with the same ZZZ_Index; otherwise dataRow1 is null here.
                    var valueNew = dataRow1[property.ColumnName + "_zzzinserted"];
                    auditEntry.Values.Add(new AuditEntryItem()
                    {
                        ColumnName = property.ColumnName,
                        OldValue = valueOld,
                        NewValue = valueNew,
                    });
                }
            }
            else if (dataRow["$action"].ToString() == "DELETE")
            {
                auditEntry = new AuditEntry()
                {
                    TableName = bulkOperation.Context.TableName,
                    Date = DateTime.Now,
                    Action = AuditActionType.Delete,
                    Values = new List<AuditEntryItem>()
                };

                foreach (var property in bulkOperation.Context.Columns)
                {
                    var value = dataRow[property.ColumnName + "_zzzdeleted"];

                    auditEntry.Values.Add(new AuditEntryItem()
                    {
                        ColumnName = property.ColumnName,
                        OldValue = value,
                    });
                }
            }

            bulkOperation.AuditBag.Add(auditEntry);
        }
    }

    /// <summary>
    /// Wraps the operation's connection in the scope object the base executor uses around its
    /// command runs.
    /// </summary>
    public override DisposableConnection CreateConnectionScope(BulkContext info)
    {
        return new TimedConnectionOpener(info.BulkOperation);
    }

    /// <summary>
    /// Fills a DataSet from the command's result sets, then runs the command again as a non-query
    /// and appends one row to table 0 built from the output parameters. Table 0 must exist and
    /// contain a column for each `out_` parameter.
    /// </summary>
    public DataSet FillDataSet(DbCommand command, BulkOperation bulkOperation)
    {
        DataSet dataSet = new DataSet();

        if (bulkOperation.HasActionCallbacks())
        {
            bulkOperation.LogExecutingCommand(command);
        }

        DbDataAdapter adapter = DataAdapterFactory.CreateFirebirdAdapter();
        try
        {
            adapter.SelectCommand = command;
            adapter.Fill(dataSet);
        }
        finally
        {
            // The adapter is disposed even when Fill throws; the command itself is left to the
            // caller.
            adapter?.Dispose();
        }

        command.ExecuteNonQuery();

        DataRow dataRow = dataSet.Tables[0].NewRow();
        dataSet.Tables[0].Rows.Add(dataRow);

        foreach (DbParameter dbParameter in command.Parameters)
        {
            // Parameter names are matched without the `@`; the prefix and any double quotes are
            // stripped to find the column, for example `out_"Id"` fills column Id.
            if (dbParameter.ParameterName.StartsWith("out_"))
            {
                string column = dbParameter.ParameterName.Substring(4).Replace("\"", "");
                dataRow[column] = dbParameter.Value;
            }
        }

        // The logged summary is a table count, not a row count.
        if (bulkOperation.HasActionCallbacks())
            bulkOperation.LogExecutedCommand(command, dataSet.Tables.Count + " tables");

        return dataSet;
    }

    /// <summary>
    /// Runs the command through a data adapter and returns its first result set, wrapped in the
    /// optional before/after logging callbacks.
    /// </summary>
    public DataTable FillDataTable(DbCommand command, BulkOperation bulkOperation)
    {
        DataTable dataTable = new DataTable();

        if (bulkOperation.HasActionCallbacks())
        {
            bulkOperation.LogExecutingCommand(command);
        }

        DbDataAdapter adapter = DataAdapterFactory.CreateFirebirdAdapter();
        try
        {
            adapter.SelectCommand = command;
            adapter.Fill(dataTable);
        }
        finally
        {
            adapter?.Dispose();
        }

        if (bulkOperation.HasActionCallbacks())
            bulkOperation.LogExecutedCommand(command, dataTable.Rows.Count + " rows");

        return dataTable;
    }

    /// <summary>
    /// Executes once and returns the provider's affected-row count; callbacks fire only when the
    /// operation has any registered.
    /// </summary>
    public int ExecuteNonQueryLogged(DbCommand command, BulkOperation bulkOperation)
    {
        if (bulkOperation.HasActionCallbacks())
            bulkOperation.LogExecutingCommand(command);
        int num = command.ExecuteNonQuery();
        if (bulkOperation.HasActionCallbacks())
            bulkOperation.LogExecutedCommand(command, num.ToString());
        return num;
    }

    internal void ApplyOutputParameters(BulkContext info, DbCommand command)
    {
        List<ColumnMapping2> columns = info.BulkOperation.Context.ColumnOutput;

        for (int i = 0; i < columns.Count; i++)
        {
            ColumnMapping2 column = columns[i];
            string str = "@out_" + column.DestinationColumnName;
            object value = command.Parameters[str].Value;
            info.ContextManager.SetValue(info.EntityStartIndex, column.MemberName, value);
        }
    }

    /// <summary>
    /// Writes output column values from staging rows back onto entities. With exactly two tables
    /// the second is used, otherwise the first.
    /// </summary>
    internal void SynchronizeRows(BulkContext info, DataSet dataSet)
    {
        DataTable outputTable = dataSet.Tables.Count == 2 ? dataSet.Tables[1] : dataSet.Tables[0];

        // In the Merge table, UPDATE rows carry their own entity index, while INSERT rows do not.
        // Those rows fill the indexes in the batch range that no UPDATE claimed, in ascending
        // order.
        if (outputTable.TableName == BulkOperationActionType.Merge.ToString())
        {
            var remainingIndexes = new HashSet<int>();
            for (int i = info.EntityStartIndex; i <= info.EntityEndIndex; i++)
            {
                remainingIndexes.Add(i);
            }

            var insertedRows = new List<DataRow>();

            foreach (DataRow stagingRow in outputTable.Rows)
            {
                if (stagingRow["$action"].ToString() == "INSERT")
                {
                    insertedRows.Add(stagingRow);
                }
                else if (stagingRow["$action"].ToString() == "UPDATE")
                {
                    int index = Convert.ToInt32(stagingRow["ZZZ_Index"]);
                    remainingIndexes.Remove(index);
                    foreach (var member in info.BulkOperation.Context.ColumnOutput)
                    {
                        object value = stagingRow[member.ColumnName + "_zzzinserted"];
                        info.ContextManager.SetValue(index, member.MemberName, value);
                    }
                }
            }

            // Example: start 0, end 3, one UPDATE at index 1 leaves 0, 2, 3; two INSERT rows then
            // go to entities 0 and 2. There must be no more INSERT rows than free indexes, or
            // insertIndexes[i] goes out of range.
            List<int> insertIndexes = remainingIndexes.ToList().OrderBy(x => x).ToList();

            for (int i = 0; i < insertedRows.Count; i++)
            {
                int index = insertIndexes[i];
                DataRow stagingRow = insertedRows[i];
                foreach (var member in info.BulkOperation.Context.ColumnOutput)
                {
                    object value = stagingRow[member.ColumnName + "_zzzinserted"];
                    info.ContextManager.SetValue(index, member.MemberName, value);
                }
            }

            return;
        }

        // Outside the Merge table, an INSERT row maps by its position: with start 10, the row at
        // position 2 goes to entity 12. The position counts every row, including UPDATE rows.
        for (int i = 0; i < outputTable.Rows.Count; i++)
        {
            DataRow stagingRow = outputTable.Rows[i];

            if (stagingRow["$action"].ToString() == "INSERT")
            {
                int index = info.EntityStartIndex + i;
                foreach (var member in info.BulkOperation.Context.ColumnOutput)
                {
                    object value = stagingRow[member.ColumnName + "_zzzinserted"];
                    info.ContextManager.SetValue(index, member.MemberName, value);
                }
            }
            else if (stagingRow["$action"].ToString() == "UPDATE")
            {
                int index = Convert.ToInt32(stagingRow["ZZZ_Index"]);
                foreach (var member in info.BulkOperation.Context.ColumnOutput)
                {
                    object value = stagingRow[member.ColumnName + "_zzzinserted"];
                    info.ContextManager.SetValue(index, member.MemberName, value);
                }
            }
        }
    }

    public override void SetDeleteKeyParameters(BulkContext info, DbCommand command)
    {
        helper.BuildDeleteCommand(info, command);
    }

    public override void PrepareDeleteCommand(BulkContext info, DbCommand command)
    {
        helper.BindInsertParameters(info, command);
    }

    /// <summary>
    /// When AuditDisabled is set, the command text is swapped for an audit select so the rows are
    /// captured before they are deleted. The original SQL is restored before the real execute;
    /// without that restore the select would run in its place.
    /// </summary>
    public override void ApplyDeleteOutputMapping(BulkContext info, DbCommand command)
    {
        if (info.BulkOperation.AuditDisabled || (info.BulkOperation.Context.ColumnOutput.Count > 0 && info.BulkOperation.ActionType != BulkOperationActionType.Delete))
        {
            DataTable dataTable = null;

            if (info.BulkOperation.AuditDisabled)
            {
                string sql = command.CommandText;

                helper.BuildAuditSelectCommand(info, command);
                dataTable = FillDataTable(command, info.BulkOperation);

                command.CommandText = sql;
            }

            ExecuteNonQueryLogged(command, info.BulkOperation);

            if (info.BulkOperation.AuditDisabled)
            {
                CollectDeleteAudit(info.BulkOperation, dataTable);
            }
        }
        else
        {
            ExecuteNonQueryLogged(command, info.BulkOperation);
        }
    }

    /// <summary>
    /// Deletes destination rows joined on primary keys to the query built for the operation. The
    /// statement is repeated until a pass affects no rows, and the total becomes RowsAffected.
    /// </summary>
    public override void DeleteFromQuery(BulkContext info)
    {
        BulkOperation bulkOperation = info.BulkOperation;

        string sql = @"DELETE  DestinationTable
FROM @(Model.DestinationTableName) AS DestinationTable
INNER JOIN (
@(Model.StagingTable)
) AS StagingTable
ON @(Model.PrimaryKeyStagingJoin)
;";

        if (info.BulkOperation.IsDefaultSet)
            throw new Exception("Currently not supported for MySQL. Use http://query-tools.example/ instead.");

        BulkQuery query = helper.GetDefaultResult(info);
        IQueryable queryable = bulkOperation.BuildQueryable(query);

        // The projection and the join both use member names, so the primary keys' member names
        // must match their column names. Example: keys Id and Code give `StagingTable.Id =
        // DestinationTable.Id AND StagingTable.Code = DestinationTable.Code`.
        var columnNames = bulkOperation.Context.PrimaryKeys.Select(x => x.MemberName.ToString()).ToList();
        var selectClause = string.Join(",", columnNames);
        queryable = DynamicQuery.Select(queryable, "new (" + selectClause + ")", new object[0]);

        string primaryKeyJoinCondition = string.Join(" AND ", columnNames.Select(x => "StagingTable." + x + " = " + "DestinationTable." + x));

        using (var command = query.GetCommand(queryable))
        {
            // Prepare SQL
            command.CommandText = sql.Replace("@(Model.DestinationTableName)", bulkOperation.Context.TableName)
                .Replace("@(Model.StagingTable)", command.CommandText)
                .Replace("@(Model.PrimaryKeyStagingJoin)", primaryKeyJoinCondition);

            // Order matters: `[`` and `` `]` are collapsed first so already-backticked names are
            // not doubled; for example "[`Name`]" becomes "`Name`" and "[Name]" also becomes
            // "`Name`".
            command.CommandText = command.CommandText
                .Replace("[`", "`")
                .Replace("[", "`") // SQL Server to MySQL
                .Replace("`]", "`")
                .Replace("]", "`"); // SQL Server to MySQL

            command.Transaction = info.ContextTransaction;
            command.CommandTimeout = info.BulkOperation.Context.CommandTimeout;

            bool hasDeletedRows = true;
            int rowsAffected = 0;

            // Cancellation is checked before each pass and the DeleteFromQueryExecuted callback
            // runs after each pass. Example: passes affecting 5 and then 0 rows give two
            // executions and RowsAffected 5.
            do
            {
                CancellationToken cancellationToken = info.BulkOperation.OperationCancellationToken;
                cancellationToken.ThrowIfCancellationRequested();

                int affected = ExecuteNonQueryLogged(command, bulkOperation);
                rowsAffected += affected;
                hasDeletedRows = affected > 0;

                if (info.BulkOperation.DeleteFromQueryExecuted != null)
                    info.BulkOperation.DeleteFromQueryExecuted.Invoke(info.BulkOperation);
            } while (hasDeletedRows);

            info.BulkOperation.RowsAffected = rowsAffected;
        }
    }

    public override void SetInsertKeyParameters(BulkContext info, DbCommand command)
    {
        helper.BuildInsertCommand(info, command);
    }

    public override void SetInsertValueParameters(BulkContext info, DbCommand command)
    {
        helper.BindUpdateParameters(info, command);
    }

    public override void ApplyInsertOutputMapping(BulkContext info, DbCommand command)
    {
        if (info.BulkOperation.AuditDisabled || (info.BulkOperation.Context.ColumnOutput.Count > 0 && info.BulkOperation.ActionType != BulkOperationActionType.Delete))
        {
            ExecuteNonQueryLogged(command, info.BulkOperation);

            if (info.BulkOperation.AuditDisabled)
            {
                CollectInsertAudit(info.BulkOperation, command);
            }

            if (info.BulkOperation.Context.ColumnOutput.Count > 0 && info.BulkOperation.ActionType != BulkOperationActionType.Delete)
            {
                ApplyOutputParameters(info, command);
            }
        }
        else
        {
            ExecuteNonQueryLogged(command, info.BulkOperation);
        }
    }

    public override void SetMergeKeyParameters(BulkContext info, DbCommand command)
    {
        helper.BuildMergeCommand(info, command);
    }

    public override void SetMergeValueParameters(BulkContext info, DbCommand command)
    {
        helper.BindMergeParameters(info, command);
    }

    /// <summary>
    /// A synchronize batch with EntityEndIndex at or below -1 has no entities, so nothing is
    /// executed.
    /// </summary>
    public override void ApplyMergeOutputMapping(BulkContext info, DbCommand command)
    {
        if (info.BulkOperation.ActionType == BulkOperationActionType.Synchronize && info.EntityEndIndex <= -1) return;

        if (info.BulkOperation.AuditDisabled || (info.BulkOperation.Context.ColumnOutput.Count > 0 && info.BulkOperation.ActionType != BulkOperationActionType.Delete))
        {
            DataTable dataTable = null;

            if (info.BulkOperation.AuditDisabled)
            {
                string sql = command.CommandText;

                helper.BuildAuditSelectCommand(info, command);
                dataTable = FillDataTable(command, info.BulkOperation);

                command.CommandText = sql;
            }

            ExecuteNonQueryLogged(command, info.BulkOperation);

            if (info.BulkOperation.AuditDisabled)
            {
                CollectUpdateAudit(info.BulkOperation, command, dataTable);
            }

            if (info.BulkOperation.Context.ColumnOutput.Count > 0 && info.BulkOperation.ActionType != BulkOperationActionType.Delete)
            {
                ApplyOutputParameters(info, command);
            }
        }
        else
        {
            ExecuteNonQueryLogged(command, info.BulkOperation);
        }
    }

    /// <summary>
    /// Prepares a staging table with one column per primary key, in PrimaryKeys order. It also
    /// loads the distinct primary keys currently in the destination table into info.Destination.
    /// </summary>
    public override void PrepareSynchronizeAction(BulkContext info)
    {
        var tableStaging = new DataTable();

        info.Staging = tableStaging;

        foreach (var property in info.BulkOperation.Context.PrimaryKeys)
        {
            tableStaging.Columns.Add(property.DestinationColumnName);
        }

        string sql = "SELECT DISTINCT @(Model.PrimaryKeys) FROM @(Model.DestinationTable)";

        // Both tables list the keys in the same PrimaryKeys order, which lets
        // ProcessSynchronizeAction compare the two tables' rows by one joined string.
        string primaryKeysFriendlyName = string.Join(", ", info.BulkOperation.Context.PrimaryKeys.Select(x => x.DestinationColumnName));

        sql = sql.Replace("@(Model.PrimaryKeys)", primaryKeysFriendlyName).Replace("@(Model.DestinationTable)", info.BulkOperation.Context.TableName);

        DbCommand command = info.ContextConnection.Connection.CreateCommand();
        command.CommandTimeout = info.BulkOperation.Context.CommandTimeout;
        command.Transaction = info.ContextTransaction;
        command.CommandText = sql;

        DataTable tableDestination = FillDataTable(command, info.BulkOperation);
        info.Destination = tableDestination;
    }

    /// <summary>
    /// Deletes every destination key that does not appear in staging. It builds a composite string
    /// key per row, removes the keys found in staging, and sends the remaining destination rows to
    /// a separate BulkDelete on the same connection and transaction.
    /// </summary>
    public override void ProcessSynchronizeAction(BulkContext info)
    {
        DataTable dt_upsert = (DataTable)info.Staging;
        DataTable dt_destination = (DataTable)info.Destination;

        var rowsByPrimaryKey = new Dictionary<string, DataRow>();

        foreach (DataRow dr in dt_destination.Rows)
        {
            var primaryKey = "";

            foreach (DataColumn dc in dt_destination.Columns)
            {
                // Column values are joined with a U+001F separator, for example (1, "A") becomes
                // "1␟A" and DBNull becomes an empty part.
                primaryKey += (dc.Ordinal > 0 ? "\u001F" : "") + (dr[dc] != DBNull.Value ? dr[dc].ToString() : "");
            }

            // Keys whose parts are all empty are skipped. Dictionary.Add throws on a repeated key;
            // the DISTINCT in the destination query keeps keys unique.
            if (!string.IsNullOrEmpty(primaryKey.Replace("\u001F", "")))
            {
                rowsByPrimaryKey.Add(primaryKey, dr);
            }
        }

        foreach (DataRow row in dt_upsert.Rows)
        {
            var primaryKey = "";

            foreach (DataColumn dc in dt_upsert.Columns)
            {
                primaryKey += (dc.Ordinal > 0 ? "\u001F" : "") + (row[dc] != DBNull.Value ? row[dc].ToString() : "");
            }

            // Removing a key that is not present is a no-op, so staging keys absent from the
            // destination are ignored.
            if (!string.IsNullOrEmpty(primaryKey.Replace("\u001F", "")))
            {
                rowsByPrimaryKey.Remove(primaryKey);
            }
        }

        var bulkDelete = new BulkOperation();
        bulkDelete.DataSource = rowsByPrimaryKey.Select(x => x.Value).ToList();
        bulkDelete.Connection = info.ContextConnection.Connection;
        bulkDelete.Transaction = info.BulkOperation.Transaction;
        bulkDelete.BatchSize = info.BulkOperation.BatchSize;
        bulkDelete.DestinationTableName = info.BulkOperation.Context.TableName;

        // Every destination column, that is every primary key column, is mapped with the flag true
        // for the delete.
        foreach (DataColumn dc in dt_destination.Columns)
        {
            bulkDelete.ColumnMappings.Add(dc.ColumnName, true);
        }

        bulkDelete.BulkDelete();
    }

    public override void SetUpdateKeyParameters(BulkContext info, DbCommand command)
    {
        helper.BuildUpdateCommand(info, command);
    }

    public override void SetUpdateValueParameters(BulkContext info, DbCommand command)
    {
        helper.BindDeleteParameters(info, command);
    }

    /// <summary>
    /// Same flow as the merge mapping: when AuditDisabled is set, the old row is captured by a
    /// temporary audit select and the original SQL is restored. The command then runs, audit pairs
    /// old and new values, and output columns are copied to the entity.
    /// </summary>
    public override void ApplyUpdateOutputMapping(BulkContext info, DbCommand command)
    {
        if (info.BulkOperation.AuditDisabled || (info.BulkOperation.Context.ColumnOutput.Count > 0 && info.BulkOperation.ActionType != BulkOperationActionType.Delete))
        {
            DataTable dataTable = null;

            if (info.BulkOperation.AuditDisabled)
            {
                string sql = command.CommandText;

                helper.BuildAuditSelectCommand(info, command);
                dataTable = FillDataTable(command, info.BulkOperation);

                command.CommandText = sql;
            }

            ExecuteNonQueryLogged(command, info.BulkOperation);

            if (info.BulkOperation.AuditDisabled)
            {
                CollectUpdateAudit(info.BulkOperation, command, dataTable);
            }

            if (info.BulkOperation.Context.ColumnOutput.Count > 0 && info.BulkOperation.ActionType != BulkOperationActionType.Delete)
            {
                ApplyOutputParameters(info, command);
            }
        }
        else
        {
            ExecuteNonQueryLogged(command, info.BulkOperation);
        }
    }

    /// <summary>
    /// Mutable pair used by CollectMergeAudit: First is the table 0 merge row, and Second is filled
    /// in later with the matching table 1 row, or stays default if none matches.
    /// </summary>
    public class RowPair<T0, T1>
    {
        public T0 First;
        public T1 Second;

        public RowPair()
        {
        }

        public RowPair(T0 first)
        {
            First = first;
        }

        public RowPair(T0 first, T1 second)
        {
            First = first;
            Second = second;
        }
    }
}
