/*
 * Executes bulk insert, update, delete, merge and synchronize commands, records audit entries for
 * them and copies database-generated output values back to the source rows. Each Apply*Command and
 * Apply*Options hook hands the shared command to a BulkSqlBuilder, and the result hooks then run
 * it through the logging-aware Execute* helpers. When auditing is on, old values are read by
 * temporarily swapping in an audit query before the real command runs, and new values are read
 * afterwards from "@out_" output parameters. For synchronize, OnPrepare caches the destination's
 * distinct keys in ctx.CachedValue and an empty key table in ctx.CachedKey, and
 * OnSynchronizeCompleted bulk-deletes cached keys that do not appear in the key table.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using GarbeNia;

internal class BulkOperationAuditor : BulkExecutor4
{
    /// <summary>
    /// One builder per auditor, shared by every Apply*Command and Apply*Options hook, which write
    /// SQL text and parameters into the command they are given.
    /// </summary>
    private BulkSqlBuilder sqlBuilder = new BulkSqlBuilder();

    /// <summary>
    /// Only acts for Insert operations and builds a single entry from the command's output
    /// parameters, so it must run after the command has executed.
    /// </summary>
    public void AuditInsertedValues(BulkOperation bulkOperation, DbCommand command)
    {
        if (bulkOperation.ActionType == BulkOperationActionType.Insert)
        {
            var auditEntry = new AuditEntry();
            auditEntry.Values = new List<AuditEntryItem>();
            foreach (var column in bulkOperation.Context.AuditColumns)
            {
                // Output parameters follow the "@out_" + staging name pattern, the same lookup
                // used by AuditUpdatedValues and ApplyOutputValues.
                var parameterName = "@out_" + column.StagingName;
                var value = command.Parameters[parameterName].Value;
                
                auditEntry.Values.Add(new AuditEntryItem()
                {
                    ColumnName = column.Name,
                    NewValue = value
                });
            }

            bulkOperation.AuditBag.Add(auditEntry);
        }
    }

    /// <summary>
    /// Old values come only from the first row of existingDataTable, which the audit query filled
    /// before the command ran.
    /// </summary>
    public void AuditUpdatedValues(BulkOperation bulkOperation, DbCommand command, DataTable existingDataTable)
    {
        var row = existingDataTable.Rows.Count > 0 ? existingDataTable.Rows[0] : null;

        // For an Update with no existing row nothing is recorded; for any other action type an
        // entry is still written, with every OldValue left null.
        if (bulkOperation.ActionType == BulkOperationActionType.Update)
        {
            if (row == null)
            {
                return;
            }
        }
        
        var auditEntry = new AuditEntry();
        auditEntry.Values = new List<AuditEntryItem>();
        foreach (var column in bulkOperation.Context.AuditColumns)
        {
            var parameterName = "@out_" + column.StagingName;
            var newValue = command.Parameters[parameterName].Value;
            object oldValue = null;

            if (row != null)
            {
                oldValue = row[column.Name];
            }

            auditEntry.Values.Add(new AuditEntryItem()
            {
                ColumnName = column.Name,
                NewValue = newValue,
                OldValue = oldValue
            });
        }

        bulkOperation.AuditBag.Add(auditEntry);
    }

    /// <summary>
    /// Records one entry from the first pre-delete row only; if the audit query returned no rows,
    /// nothing is recorded.
    /// </summary>
    public void AuditDeletedValues(BulkOperation bulkOperation, DataTable existingDataTable)
    {
        var row = existingDataTable.Rows.Count > 0 ? existingDataTable.Rows[0] : null;

        if (row == null)
        { 
            return;
        }
        
        var auditEntry = new AuditEntry();
        auditEntry.Values = new List<AuditEntryItem>();

        foreach (var column in bulkOperation.Context.AuditColumns)
        {
            object oldValue = null;

            if (row != null)
            {
                oldValue = row[column.Name];
            }

            auditEntry.Values.Add(new AuditEntryItem()
            {
                ColumnName = column.Name,
                OldValue = oldValue
            });
        }

        bulkOperation.AuditBag.Add(auditEntry);
    }

    /// <summary>
    /// Table 0 holds the merge output rows and the optional table 1 the production rows, both
    /// carrying a "ZZZ_Index" column that links them. Each output row becomes one entry, in the
    /// order the rows were returned.
    /// </summary>
    public void AuditMergeResults(BulkOperation bulkOperation, DataSet dataSet)
    {
        var dataTableWithAuditInformation = dataSet.Tables[0];
        
        var dataTableInProduction = dataSet.Tables.Count > 1 ?dataSet.Tables[1] : null;
        
        // listCheckTable keeps every output row in its original order, while checkTableByIndex
        // groups the same pairs by "ZZZ_Index" so production rows can be attached to all of them.
        var listCheckTable = new List<RowPair<DataRow, DataRow>>();

        var checkTableByIndex = new Dictionary<int, List<RowPair<DataRow, DataRow>>>();
        
        foreach (DataRow dataRow in dataTableWithAuditInformation.Rows)
        {
            int dataRowIndex = Convert.ToInt32(dataRow["ZZZ_Index"]);

            // Several output rows can share an index, for example a DELETE and an INSERT for the
            // same source row, so each index maps to a list.
            if (!checkTableByIndex.ContainsKey(dataRowIndex))
            {
                var tuple = new RowPair<DataRow, DataRow>(dataRow);
                listCheckTable.Add(tuple);
                checkTableByIndex.Add(dataRowIndex, new List<RowPair<DataRow, DataRow>>() { tuple });
            }
            else
            {
                var checkTable = checkTableByIndex[dataRowIndex];
                var tuple = new RowPair<DataRow, DataRow>(dataRow);
                listCheckTable.Add(tuple);
                checkTable.Add(tuple);
            }
        }

        if (dataTableInProduction != null)
        {
            foreach (DataRow dataRow in dataTableInProduction.Rows)
            {
                var rowIndex = Convert.ToInt32(dataRow["ZZZ_Index"]);

                if (checkTableByIndex.ContainsKey(rowIndex))
                {
                    // If several production rows share an index, the last one read ends up as the
                    // Target of every pair for that index.
                    foreach (var tuple in checkTableByIndex[rowIndex])
                    {
                        tuple.Target = dataRow;
                    }
                }
            }
        }

        foreach (var tuple in listCheckTable)
        {
            var auditTable = tuple.Source;
            var existingTable = tuple.Target;

            AuditEntry auditEntry = null;
            
            // The "$action" text decides the entry kind; INSERT reads only the "_zzzinserted"
            // columns of the output row.
            if (auditTable["$action"].ToString() == "INSERT")
            {
                auditEntry = new AuditEntry()
                {
                    TableName = bulkOperation.Context.TableName,
                    RawTableName = bulkOperation.GetRawTableName(),
                    Date = DateTime.Now,
                    Action = AuditActionType.Insert,
                    Values = new List<AuditEntryItem>()
                };

                foreach (var key in bulkOperation.Context.AuditColumns)
                {
                    var newValue = auditTable[key.Name + "_zzzinserted"];
                    
                    auditEntry.Values.Add(new AuditEntryItem()
                    {
                        ColumnName = key.Name,
                        NewValue = newValue
                    });
                }


            }
            else if (auditTable["$action"].ToString() == "UPDATE")
            {
                auditEntry = new AuditEntry()
                {
                    TableName = bulkOperation.Context.TableName,
                    RawTableName = bulkOperation.GetRawTableName(),
                    Date = DateTime.Now,
                    Action = AuditActionType.Update,
                    Values = new List<AuditEntryItem>()
                };

                foreach (var column in bulkOperation.Context.AuditColumns)
                {
                    // The old value comes from the output row's "_zzzdeleted" column, while the
                    // new value comes from the paired production row.
                    var oldValue = auditTable[column.Name + "_zzzdeleted"];
                    var newValue = existingTable[column.Name + "_zzzinserted"];
                    
                    auditEntry.Values.Add(new AuditEntryItem()
                    {
                        ColumnName = column.Name,
                        OldValue = oldValue,
                        NewValue = newValue
                    });
                }
            }
            else if (auditTable["$action"].ToString() == "DELETE")
            {
                auditEntry = new AuditEntry()
                {
                    TableName = bulkOperation.Context.TableName,
                    RawTableName = bulkOperation.GetRawTableName(),
                    Date = DateTime.Now,
                    Action = AuditActionType.Delete,
                    Values = new List<AuditEntryItem>()
                };

                foreach (var column in bulkOperation.Context.AuditColumns)
                {
                    var oldValue = auditTable[column.Name + "_zzzdeleted"];
                    
                    auditEntry.Values.Add(new AuditEntryItem()
                    {
                        ColumnName = column.Name,
                        OldValue = oldValue
                    });
                }
            }
            
            bulkOperation.AuditBag.Add(auditEntry);
        }
    }

    /// <summary>
    /// Wraps the batch's operation in a ConnectionInitializer12 as the connection context for this
    /// batch.
    /// </summary>
    public override ConnectionHolder CreateConnectionContext(BulkBatch ctx)
    {
        return new ConnectionInitializer12(ctx.Operation);
    }

    /// <summary>
    /// Filling the adapter runs the command once; the output parameter values are the ones it
    /// leaves.
    /// </summary>
    public DataSet ExecuteToDataSet(DbCommand cmd, BulkOperation bulkOperation)
    {
        DataRow dataRow;
        var ds = new DataSet();

        if (bulkOperation.IsLoggingRequired())
        {
            bulkOperation.LogCommandExecuting(cmd);
        }

        using (var da = AdapterFactory.CreateDataAdapter())
        {
            da.SelectCommand = cmd;
            da.Fill(ds);
        }

        // After the fill, one extra row is appended to the first table and given the output
        // parameter values. For a parameter named out_"Id", the column is Id: four characters are
        // dropped and any double quotes are removed. The first table must exist and contain that
        // column.
        dataRow = ds.Tables[0].NewRow();
        ds.Tables[0].Rows.Add(dataRow);
        foreach (DbParameter parameter in cmd.Parameters)
        {
            if (parameter.ParameterName.StartsWith("out_"))
            {
                var columnName = parameter.ParameterName.Substring(4).Replace("\"", "");

                dataRow[columnName] = parameter.Value;
            }
        }

        if (bulkOperation.IsLoggingRequired())
        {
            bulkOperation.LogCommandCompleted(cmd, ds.Tables.Count + " tables");
        }

        return ds;
    }

    /// <summary>
    /// Used both by the audit reads, which need the pre-change rows, and by OnPrepare to load the
    /// existing keys.
    /// </summary>
    public DataTable ExecuteToDataTable(DbCommand cmd, BulkOperation bulkOperation)
    {
        var table = new DataTable();
        
        if (bulkOperation.IsLoggingRequired())
        {
            bulkOperation.LogCommandExecuting(cmd);
        }

        using (var da = AdapterFactory.CreateDataAdapter())
        {
            da.SelectCommand = cmd;
            da.Fill(table);
        }

        if (bulkOperation.IsLoggingRequired())
        {
            bulkOperation.LogCommandCompleted(cmd, table.Rows.Count + " rows");
        }

        return table;
    }

    /// <summary>
    /// Returns the affected-row count from ExecuteNonQuery; with logging on, that count is also the
    /// completion message.
    /// </summary>
    public int ExecuteCommand(DbCommand cmd, BulkOperation bulkOperation)
    {
        if (bulkOperation.IsLoggingRequired())
        {
            bulkOperation.LogCommandExecuting(cmd);
        }

        var result = cmd.ExecuteNonQuery();

        if (bulkOperation.IsLoggingRequired())
        {
            bulkOperation.LogCommandCompleted(cmd, result.ToString());
        }

        return result;
    }

    /// <summary>
    /// Writes every output column's parameter value into the single row at position ctx.RowCount,
    /// so each command is treated as handling exactly one source row.
    /// </summary>
    internal void ApplyOutputValues(BulkBatch ctx, DbCommand cmd)
    {
        int i = ctx.RowCount;

        List<ColumnMapping2> props = ctx.Operation.Context.OutputColumns;

        for (int index = 0; index < props.Count; index++)
        {
            var p = props[index];
            
            string parameterNameWithoutCharacter = "@out_" + p.StagingName;
            var result = cmd.Parameters[parameterNameWithoutCharacter].Value;
            ctx.Mappings.SetValue(i, p.Binding, result);
        }
    }

    /// <summary>
    /// With two tables the second holds the merge output, otherwise the first does. The table name
    /// decides how output rows are matched back to source positions.
    /// </summary>
    internal void ApplyMergeResults(BulkBatch ctx, DataSet ds)
    {
        int i;

        var table = ds.Tables.Count == 2 ? ds.Tables[1] : ds.Tables[0];

        if (table.TableName == BulkOperationActionType.Merge.ToString())
        {
            // Candidate positions run from ctx.RowCount through ctx.BatchNumber inclusive; UPDATE
            // rows claim their own position through "ZZZ_Index" and are removed from this set.
            var indexs = new HashSet<int>();

            for (i = ctx.RowCount; i <= ctx.BatchNumber; i++)
            {
                indexs.Add(i);
            }

            var dataRows = new List<DataRow>();

            foreach (DataRow dataRow in table.Rows)
            {
                if (dataRow["$action"].ToString() == "INSERT")
                {
                    dataRows.Add(dataRow);
                }
                else if (dataRow["$action"].ToString() == "UPDATE")
                {
                    var objectInfo = ctx.Operation;
                    var index = Convert.ToInt32(dataRow["ZZZ_Index"]);

                    indexs.Remove(index);

                    foreach (var property in objectInfo.Context.OutputColumns)
                    {
                        var result = dataRow[property.Name + "_zzzinserted"];
                        ctx.Mappings.SetValue(index, property.Binding, result);
                    }
                }
            }

            // INSERT rows carry no usable index here, so they take the remaining positions in
            // ascending order. Example: RowCount 10 and BatchNumber 13 give {10,11,12,13}; an
            // UPDATE at 11 leaves [10,12,13], so the first INSERT row maps to 10 and the second to
            // 12.
            var indexList = indexs.ToList().OrderBy(x => x).ToList();

            // MATCH OTHERS -- INSERT
            for (i = 0; i < dataRows.Count; i++)
            {
                var dataRow = dataRows[i];
                var index = indexList[i];

                foreach (var property in ctx.Operation.Context.OutputColumns)
                {
                    var result = dataRow[property.Name + "_zzzinserted"];
                    ctx.Mappings.SetValue(index, property.Binding, result);
                }
            }
        }
        else
        {

            // Here an INSERT row's position is RowCount plus its place in the table, counting
            // every row before it; with RowCount 20, an INSERT at table row 3 maps to 23. UPDATE
            // rows use "ZZZ_Index" instead.
            for (var index = 0; index < table.Rows.Count; index++)
            {
                var dataRow = table.Rows[index];

                if (dataRow["$action"].ToString() == "INSERT")
                {
                    i = ctx.RowCount + index;

                    var objectInfo = ctx.Operation;

                    foreach (var property in objectInfo.Context.OutputColumns)
                    {
                        var result = dataRow[property.Name + "_zzzinserted"];
                        ctx.Mappings.SetValue(i, property.Binding, result);
                    }
                }
                else if (dataRow["$action"].ToString() == "UPDATE")
                {
                    var objectInfo = ctx.Operation;
                    i = Convert.ToInt32(dataRow["ZZZ_Index"]);

                    foreach (var property in objectInfo.Context.OutputColumns)
                    {
                        var result = dataRow[property.Name + "_zzzinserted"];
                        ctx.Mappings.SetValue(i, property.Binding, result);
                    }
                }
            }
        }
    }

    public override void ApplyDeleteCommand(BulkBatch ctx, DbCommand cmd)
    {
        sqlBuilder.PrepareDeleteCommand(ctx, cmd);
    }

    public override void ApplyDeleteOptions(BulkBatch ctx, DbCommand cmd)
    {
        sqlBuilder.BindInsertParameters(ctx, cmd);
    }

    public override void ApplyDeleteResult(BulkBatch ctx, DbCommand cmd)
    {
        // The slower path runs when auditing is on, or when output columns are requested on an
        // action other than Delete; otherwise the command simply runs.
        if (ctx.Operation.UseAudit || (ctx.Operation.Context.OutputColumns.Count > 0 && ctx.Operation.ActionType != BulkOperationActionType.Delete))
        {
            DataTable existingTable = null;

            if (ctx.Operation.UseAudit)
            {
                // The audit query must run before the delete, while the rows still exist. The
                // original text is then restored so the same command, with its parameters, can run
                // the delete.
                var originalCommandText = cmd.CommandText;

                sqlBuilder.SetAuditCommand(ctx, cmd);

                existingTable = ExecuteToDataTable(cmd, ctx.Operation);

                cmd.CommandText = originalCommandText;
            }

            ExecuteCommand(cmd, ctx.Operation);

            if (ctx.Operation.UseAudit)
            {
                AuditDeletedValues(ctx.Operation, existingTable);
            }
        }
        else
        {
            ExecuteCommand(cmd, ctx.Operation);
        }
    }

    public override void ApplyInsertCommand(BulkBatch ctx, DbCommand cmd)
    {
        sqlBuilder.PrepareInsertCommand(ctx, cmd);
    }

    public override void ApplyInsertOptions(BulkBatch ctx, DbCommand cmd)
    {
        sqlBuilder.BindDeleteParameters(ctx, cmd);
    }

    /// <summary>
    /// Runs the command, then records an insert-style audit entry and copies output parameters,
    /// both of which are read from parameters that only hold values after execution.
    /// </summary>
    public override void ApplySynchronizeCommand(BulkBatch ctx, DbCommand cmd)
    {
        if (ctx.Operation.UseAudit || (ctx.Operation.Context.OutputColumns.Count > 0 && ctx.Operation.ActionType != BulkOperationActionType.Delete))
        {
            ExecuteCommand(cmd, ctx.Operation);

            if (ctx.Operation.UseAudit)
            {
                AuditInsertedValues(ctx.Operation, cmd);
            }

            if (ctx.Operation.Context.OutputColumns.Count > 0 && ctx.Operation.ActionType != BulkOperationActionType.Delete)
            {
                ApplyOutputValues(ctx, cmd);
            }
        }
        else
        {
            ExecuteCommand(cmd, ctx.Operation);
        }
    }

    public override void ApplyMergeCommand(BulkBatch ctx, DbCommand cmd)
    {
        sqlBuilder.PrepareMergeCommand(ctx, cmd);
    }

    public override void ApplyMergeOptions(BulkBatch ctx, DbCommand cmd)
    {
        sqlBuilder.BindUpdateParameters(ctx, cmd);
    }

    public override void ApplyMergeResult(BulkBatch ctx, DbCommand cmd)
    {
        // For Synchronize, a BatchNumber of -1 or less returns without running the command at all.
        if (ctx.Operation.ActionType == BulkOperationActionType.Synchronize)
        {
            if (ctx.BatchNumber <= -1)
            {
                return;
            }
        }

        if (ctx.Operation.UseAudit || (ctx.Operation.Context.OutputColumns.Count > 0 && ctx.Operation.ActionType != BulkOperationActionType.Delete))
        {
            DataTable existingTable = null;

            // As in ApplyDeleteResult, existing rows are captured before the change and the
            // command text is restored for the real run.
            if (ctx.Operation.UseAudit)
            {
                var originalCommandText = cmd.CommandText;

                sqlBuilder.SetAuditCommand(ctx, cmd);

                existingTable = ExecuteToDataTable(cmd, ctx.Operation);

                cmd.CommandText = originalCommandText;
            }

            ExecuteCommand(cmd, ctx.Operation);

            if (ctx.Operation.UseAudit)
            {
                AuditUpdatedValues(ctx.Operation, cmd, existingTable);
            }

            // Output values are applied after auditing; both read the same output parameters from
            // the executed command.
            if (ctx.Operation.Context.OutputColumns.Count > 0 && ctx.Operation.ActionType != BulkOperationActionType.Delete)
            {
                ApplyOutputValues(ctx, cmd);
            }
        }
        else
        {
            ExecuteCommand(cmd, ctx.Operation);
        }
    }

    /// <summary>
    /// Must run before the synchronize batches. CachedKey gets an empty table with one column per
    /// primary-key staging name, and CachedValue gets the destination's distinct key rows.
    /// </summary>
    public override void OnPrepare(BulkBatch ctx)
    {
        DataTable keyTable = new DataTable();

        ctx.CachedKey = keyTable;

        foreach (var key in ctx.Operation.Context.PrimaryKeyColumns)
        {
            keyTable.Columns.Add(key.StagingName);
        }

        var commandText = "SELECT DISTINCT @(Model.PrimaryKeys) FROM @(Model.DestinationTable)";

        var keys = string.Join(", ", ctx.Operation.Context.PrimaryKeyColumns.Select(x => x.StagingName));

        // The key list and table name are pasted into the SQL text as they are, for example
        // "SELECT DISTINCT Id, Code FROM Orders".
        commandText = commandText.Replace("@(Model.PrimaryKeys)", keys).Replace("@(Model.DestinationTable)", ctx.Operation.Context.TableName);
    
        using (var cmd = ctx.Context.Connection.CreateCommand())
        {
            cmd.CommandTimeout = ctx.Operation.Context.BatchTimeout;
            // The read uses the batch's active transaction, so it runs within the same transaction
            // as the batch commands.
            cmd.Transaction = ctx.ActiveTransaction;
            cmd.CommandText = commandText;

            var existingTable = ExecuteToDataTable(cmd, ctx.Operation);
            
            ctx.CachedValue = existingTable;
        }
    }

    /// <summary>
    /// Every cached destination key not present in keyTable's rows at this point is deleted through
    /// a separate BulkOperation.
    /// </summary>
    public override void OnSynchronizeCompleted(BulkBatch ctx)
    {
        DataTable keyTable = (DataTable)ctx.CachedKey;
        DataTable dt = (DataTable)ctx.CachedValue;

        // Get rows in production not used anymore
        Dictionary<string, DataRow> notUsedRows = new Dictionary<string, DataRow>();
        foreach (DataRow dr in dt.Rows)
        {
            // Both tables use staging names in the same order, so the two loops produce matching
            // strings for equal keys.
            var currentRow = "";

            foreach (DataColumn column in dt.Columns)
            {
                // Each pass appends the column's text with its length, so currentRow covers every
                // key column. A DBNull contributes an empty value.
                var part = dr[column] == DBNull.Value ? "" : dr[column].ToString();
                // The length prefix keeps value boundaries unambiguous: "a" and "b;c" give
                // "1:a;3:b;c;", while "a;b" and "c" give "3:a;b;1:c;".
                currentRow += part.Length + ":" + part + ";";
            }

            // Each column adds at least "0:;", so the string is only empty when there are no
            // columns. Dictionary.Add throws on a repeated string, and the DISTINCT query is what
            // keeps the rows apart.
            if (!string.IsNullOrEmpty(currentRow))
            {
                notUsedRows.Add(currentRow, dr);
            }
        }

        foreach (DataRow dr in keyTable.Rows)
        {
            var currentRow = "";

            foreach (DataColumn column in keyTable.Columns)
            {
                var part = dr[column] == DBNull.Value ? "" : dr[column].ToString();
                currentRow += part.Length + ":" + part + ";";
            }

            // Remove is a no-op for keys the destination never had.
            if (!string.IsNullOrEmpty(currentRow))
            {
                notUsedRows.Remove(currentRow);
            }
        }
        
        // The leftover destination rows become the data source of a new delete operation that
        // shares this batch's connection, transaction, batch size and table.
        var bulkOperation = new BulkOperation();
        bulkOperation.DataSource = notUsedRows.Select(x => x.Value).ToList();
        bulkOperation.Connection = ctx.Context.Connection;
        bulkOperation.Transaction = ctx.Operation.Transaction;
        bulkOperation.BatchSize = ctx.Operation.BatchSize;
        bulkOperation.DestinationTableName = ctx.Operation.Context.TableName;

        // Every key column from the cached query is added as a mapping, with true passed for each.
        foreach (DataColumn column in dt.Columns)
        {
            bulkOperation.ColumnMappings.Add(column.ColumnName, true);
        }
        
        bulkOperation.BulkDelete();
    }

    public override void ApplyUpdateCommand(BulkBatch ctx, DbCommand cmd)
    {
        sqlBuilder.PrepareUpdateCommand(ctx, cmd);
    }

    public override void ApplyUpdateOptions(BulkBatch ctx, DbCommand cmd)
    {
        sqlBuilder.BindMergeParameters(ctx, cmd);
    }

    /// <summary>
    /// Follows the same order as ApplyMergeResult: optional audit read, execution, update audit,
    /// then output values.
    /// </summary>
    public override void ApplyUpdateResult(BulkBatch ctx, DbCommand cmd)
    {
        if (ctx.Operation.UseAudit || (ctx.Operation.Context.OutputColumns.Count > 0 && ctx.Operation.ActionType != BulkOperationActionType.Delete))
        {
            DataTable existingTable = null;

            if (ctx.Operation.UseAudit)
            {
                var originalCommandText = cmd.CommandText;

                sqlBuilder.SetAuditCommand(ctx, cmd);

                existingTable = ExecuteToDataTable(cmd, ctx.Operation);

                cmd.CommandText = originalCommandText;
            }

            ExecuteCommand(cmd, ctx.Operation);

            if (ctx.Operation.UseAudit)
            {
                AuditUpdatedValues(ctx.Operation, cmd, existingTable);
            }

            if (ctx.Operation.Context.OutputColumns.Count > 0 && ctx.Operation.ActionType != BulkOperationActionType.Delete)
            {
                ApplyOutputValues(ctx, cmd);
            }
        }
        else
        {
            ExecuteCommand(cmd, ctx.Operation);
        }
    }

    /// <summary>
    /// Pairs a merge output row (Source) with the production row sharing its "ZZZ_Index" (Target);
    /// Target stays null when no production row matches.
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
