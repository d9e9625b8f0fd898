/*
 * Runs each planned bulk action (insert, update, delete, merge, synchronize) against the database,
 * records audit entries, and copies output values back onto the source entities. Delete, update
 * and merge follow one pattern. With auditing off and either no output columns or a plain Delete
 * action type, the command is simply executed. Otherwise the command text is swapped for the audit
 * query to read the old rows, restored, and the real command runs; then audit entries are built
 * and output parameters applied. Insert skips the audit query and reads everything from output
 * parameters afterwards. Synchronize runs in two steps that share the action's Result and State
 * tables, and ResolveSynchronizeDelete bulk-deletes the destination keys left after the diff.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using GarbeNia;

internal class ActionResolver : BaseActionExecutor
{
    public void AddInsertAudit(BulkOperation operation, DbCommand command)
    {
        if (operation.CurrentActionType == BulkOperationActionType.Insert)
        {
            var auditEntry = new AuditEntry
            {
                Values = new List<AuditEntryItem>()
            };

            foreach (var column in operation.TableMapping.AuditColumns)
            {
                // The lookup is by name, so the command must declare an "@out_" + Expression
                // parameter for every audit column.
                var value = command.Parameters["@out_" + column.Expression].Value;

                auditEntry.Values.Add(new AuditEntryItem
                {
                    ColumnName = column.Formula,
                    NewValue = value
                });
            }

            operation.AuditEntryList.Add(auditEntry);
        }
    }

    /// <summary>
    /// Pairs the first row of the pre-execution audit query (old values) with the command's output
    /// parameters (new values). Any further rows in the table are ignored.
    /// </summary>
    public void AddUpdateAudit(BulkOperation operation, DbCommand command, DataTable table)
    {
        var rowCount = table.Rows.Count;
        DataRow oldRow = null;

        if (rowCount > 0)
        {
            oldRow = table.Rows[0];
        }

        // For a plain Update, an empty audit result means there was no existing row, so nothing is
        // recorded. For other action types, such as merge, the entry is still built and its
        // OldValue items stay null.
        if (operation.CurrentActionType == BulkOperationActionType.Update && oldRow == null)
        {
            return;
        }

        var auditEntry = new AuditEntry
        {
            Values = new List<AuditEntryItem>()
        };

        foreach (var column in operation.TableMapping.AuditColumns)
        {
            var parameterName = "@out_" + column.Expression;
            var newValue = command.Parameters[parameterName].Value;
            object oldValue = null;

            if (oldRow != null)
            {
                // Old values are read from the audit row by Formula, while the new values come
                // from parameters named by Expression.
                oldValue = oldRow[column.Formula];
            }

            auditEntry.Values.Add(new AuditEntryItem
            {
                ColumnName = column.Formula,
                NewValue = newValue,
                OldValue = oldValue
            });
        }

        operation.AuditEntryList.Add(auditEntry);
    }

    /// <summary>
    /// Records the old values of a deleted row from the first row of the audit query, leaving
    /// NewValue null. If the query returned no rows, no entry is added.
    /// </summary>
    public void AddDeleteAudit(BulkOperation operation, DataTable table)
    {
        var rowCount = table.Rows.Count;
        DataRow oldRow = null;

        if (rowCount > 0)
        {
            oldRow = table.Rows[0];
        }

        if (oldRow == null)
        {
            return;
        }

        var auditEntry = new AuditEntry
        {
            Values = new List<AuditEntryItem>()
        };

        foreach (var column in operation.TableMapping.AuditColumns)
        {
            var oldValue = oldRow[column.Formula];

            auditEntry.Values.Add(new AuditEntryItem
            {
                ColumnName = column.Formula,
                OldValue = oldValue
            });
        }

        operation.AuditEntryList.Add(auditEntry);
    }

    /// <summary>
    /// Turns the result tables of an audited merge into audit entries. The first table has one row
    /// per merge output row, tagged with $action and ZZZ_Index. Rows from the optional second table
    /// are attached by ZZZ_Index as the Second of every first-table row with that index. Each pair
    /// then becomes an Insert, Update or Delete entry stamped with the local DateTime.Now.
    /// </summary>
    public void BuildAuditEntries(BulkOperation operation, DataSet dataSet)
    {
        var firstTable = dataSet.Tables[0];
        var secondTable = dataSet.Tables.Count > 1 ? dataSet.Tables[1] : null;

        var pairs =
            new List<RowPair<DataRow, DataRow>>();

        // Groups pairs by index so that duplicate indexes all receive the second-table row.
        // Example: first-table indexes 3, 3, 5 give three pairs, two of which are listed under 3.
        var pairsByIndex =
            new Dictionary<int, List<RowPair<DataRow, DataRow>>>();

        foreach (DataRow row in firstTable.Rows)
        {
            var index = Convert.ToInt32(row["ZZZ_Index"]);

            if (!pairsByIndex.ContainsKey(index))
            {
                var pair =
                    new RowPair<DataRow, DataRow>(row);

                // Pairs keep the order of the first table, and entries are emitted in that order.
                pairs.Add(pair);

                pairsByIndex.Add(index, new List<RowPair<DataRow, DataRow>>
                {
                    pair
                });
            }
            else
            {
                var existingPairs = pairsByIndex[index];

                var pair =
                    new RowPair<DataRow, DataRow>(row);

                pairs.Add(pair);
                existingPairs.Add(pair);
            }
        }

        if (secondTable != null)
        {
            foreach (DataRow row in secondTable.Rows)
            {
                var index = Convert.ToInt32(row["ZZZ_Index"]);

                // A second-table row whose index has no first-table row is dropped.
                if (pairsByIndex.ContainsKey(index))
                {
                    foreach (var pair in pairsByIndex[index])
                    {
                        pair.Second = row;
                    }
                }
            }
        }

        foreach (var pair in pairs)
        {
            var firstRow = pair.First;
            var secondRow = pair.Second;
            AuditEntry auditEntry = null;

            if (firstRow["$action"].ToString() == "INSERT")
            {
                auditEntry = new AuditEntry
                {
                    TableName = operation.TableMapping.DestinationTableName,
                    Date = DateTime.Now,
                    Action = AuditActionType.Insert,
                    Values = new List<AuditEntryItem>()
                };

                // Insert entries use AuditColumns, while Update and Delete entries below use
                // MergeAuditColumns.
                foreach (var column in operation.TableMapping.AuditColumns)
                {
                    var newValue = firstRow[column.Formula + "_zzzinserted"];

                    auditEntry.Values.Add(new AuditEntryItem
                    {
                        ColumnName = column.Formula,
                        NewValue = newValue
                    });
                }
            }
            else if (firstRow["$action"].ToString() == "UPDATE")
            {
                auditEntry = new AuditEntry
                {
                    TableName = operation.TableMapping.DestinationTableName,
                    Date = DateTime.Now,
                    Action = AuditActionType.Update,
                    Values = new List<AuditEntryItem>()
                };

                // An UPDATE takes its old values from the first row's "_zzzdeleted" columns and
                // its new values from the paired second row's "_zzzinserted" columns. It therefore
                // needs a second-table row with the same ZZZ_Index, or Second is null when read.
                foreach (var column in operation.TableMapping.MergeAuditColumns)
                {
                    var oldValue = firstRow[column.Formula + "_zzzdeleted"];
                    var newValue = secondRow[column.Formula + "_zzzinserted"];

                    auditEntry.Values.Add(new AuditEntryItem
                    {
                        ColumnName = column.Formula,
                        OldValue = oldValue,
                        NewValue = newValue
                    });
                }
            }
            else if (firstRow["$action"].ToString() == "DELETE")
            {
                auditEntry = new AuditEntry
                {
                    TableName = operation.TableMapping.DestinationTableName,
                    Date = DateTime.Now,
                    Action = AuditActionType.Delete,
                    Values = new List<AuditEntryItem>()
                };

                foreach (var column in operation.TableMapping.MergeAuditColumns)
                {
                    var oldValue = firstRow[column.Formula + "_zzzdeleted"];

                    auditEntry.Values.Add(new AuditEntryItem
                    {
                        ColumnName = column.Formula,
                        OldValue = oldValue
                    });
                }
            }

            operation.AuditEntryList.Add(auditEntry);
        }
    }

    /// <summary>
    /// Each action gets a new connection holder built from its operation.
    /// </summary>
    public override ConnectionHolder GetConnectionContainer(BulkOperationContext action)
    {
        return new StringConnectionOpenerEight(action.Operation);
    }

    /// <summary>
    /// Fills a data set from the command, then executes the command. It then appends one extra row
    /// to the first table holding the values of parameters whose names start with "out_". The
    /// column name is the parameter name with those four characters and any double quotes removed.
    /// Example: a parameter named out_"ID" writes its value into column ID. That column must exist
    /// in Tables[0], or the DataRow indexer throws. Logging happens only when a log handler is set
    /// or log dump is enabled.
    /// </summary>
    public DataSet ExecuteCommandDataSet(DbCommand command, BulkOperation operation)
    {
        var dataSet = new DataSet();

        if (operation.LogHandler != null || operation.IsLogDumpEnabled)
        {
            operation.LogCommandStart(command);
        }

        using (DbDataAdapter adapter = DataAdapterFactory.CreateFirebirdAdapter())
        {
            adapter.SelectCommand = command;
            adapter.Fill(dataSet);
        }

        command.ExecuteNonQuery();

        var outputRow = dataSet.Tables[0].NewRow();

        dataSet.Tables[0].Rows.Add(outputRow);

        foreach (DbParameter parameter in command.Parameters)
        {
            if (parameter.ParameterName.StartsWith("out_"))
            {
                var columnName =
                    parameter.ParameterName.Substring(4).
                        Replace("\"", "");

                outputRow[columnName] = parameter.Value;
            }
        }

        if (operation.LogHandler != null || operation.IsLogDumpEnabled)
        {
            operation.LogCommandComplete(command, dataSet.Tables.Count + " tables");
        }

        return dataSet;
    }

    /// <summary>
    /// Reads the command's result into a new table and logs the row count.
    /// </summary>
    public DataTable ExecuteCommandDataTable(DbCommand command, BulkOperation operation)
    {
        var dataTable = new DataTable();

        if (operation.LogHandler != null || operation.IsLogDumpEnabled)
        {
            operation.LogCommandStart(command);
        }

        using (DbDataAdapter adapter = DataAdapterFactory.CreateFirebirdAdapter())
        {
            adapter.SelectCommand = command;
            adapter.Fill(dataTable);
        }

        if (operation.LogHandler != null || operation.IsLogDumpEnabled)
        {
            operation.LogCommandComplete(command, dataTable.Rows.Count + " rows");
        }

        return dataTable;
    }

    /// <summary>
    /// Executes the command, logs the provider's affected-row count as text, and returns that
    /// count.
    /// </summary>
    public int ExecuteCommandNonQuery(DbCommand command, BulkOperation operation)
    {
        if (operation.LogHandler != null || operation.IsLogDumpEnabled)
        {
            operation.LogCommandStart(command);
        }

        var affectedRows =
            command.ExecuteNonQuery();

        if (operation.LogHandler != null || operation.IsLogDumpEnabled)
        {
            operation.LogCommandComplete(command, affectedRows.ToString());
        }

        return affectedRows;
    }

    internal void ApplyOutputParameters(BulkOperationContext context, DbCommand command)
    {
        var outputColumns = context.Operation.TableMapping.OutputColumns;

        for (var index = 0; index < outputColumns.Count; index++)
        {
            var column = outputColumns[index];

            var parameterName = "@out_" + column.Expression;

            var value = command.Parameters[parameterName].Value;

            context.Entities.SetValue(context.EndIndex, column.Accessor, value);
        }
    }

    /// <summary>
    /// Copies the merge output rows back onto the entities. The second table is used when the data
    /// set has exactly two tables, and the first otherwise. Only INSERT and UPDATE rows are
    /// applied; any other $action value is skipped.
    /// </summary>
    internal void ApplyMergeResults(BulkOperationContext context, DataSet dataSet)
    {
        var table = dataSet.Tables.Count == 2 ? dataSet.Tables[1] : dataSet.Tables[0];

        // When the table is named after the Merge action type, UPDATE rows carry their entity
        // index in ZZZ_Index. INSERT rows are then matched, in result order, to the indexes no
        // UPDATE claimed, in ascending order. Example: indexes 0 to 3 with UPDATE rows for 1 and 2
        // leave 0 and 3, so the first INSERT row goes to 0 and the second to 3.
        if (table.TableName == BulkOperationActionType.Merge.ToString())
        {
            var remainingIndexes = new HashSet<int>();

            // Collects every index from EndIndex up to StartIndex inclusive. If EndIndex is
            // greater than StartIndex the set stays empty.
            for (var index = context.EndIndex; index <= context.StartIndex; index++)
            {
                remainingIndexes.Add(index);
            }

            var insertedRows = new List<DataRow>();

            foreach (DataRow dataRow in table.Rows)
            {
                if (dataRow["$action"].ToString() == "INSERT")
                {
                    insertedRows.Add(dataRow);
                }
                else if (dataRow["$action"].ToString() == "UPDATE")
                {
                    var operation = context.Operation;

                    var index = Convert.ToInt32(dataRow["ZZZ_Index"]);

                    remainingIndexes.Remove(index);

                    foreach (var column in operation.TableMapping.OutputColumns)
                    {
                        var value = dataRow[column.Formula + "_zzzinserted"];

                        context.Entities.SetValue(index, column.Accessor, value);
                    }
                }
            }

            // A HashSet gives no order, so the indexes are sorted before they are handed to the
            // INSERT rows.
            var orderedIndexes = remainingIndexes.ToList().OrderBy(i => i).ToList();

            for (var position = 0; position < insertedRows.Count; position++)
            {
                var dataRow = insertedRows[position];

                // If there are more INSERT rows than unclaimed indexes, this indexer throws
                // ArgumentOutOfRangeException.
                var index = orderedIndexes[position];

                foreach (var column in context.Operation.TableMapping.OutputColumns)
                {
                    var value = dataRow[column.Formula + "_zzzinserted"];

                    context.Entities.SetValue(index, column.Accessor, value);
                }
            }

            return;
        }

        // Otherwise INSERT rows are placed by their position in the table, counted from EndIndex,
        // and UPDATE rows by ZZZ_Index. Example: rows INSERT, UPDATE, INSERT with EndIndex 10 put
        // the two inserts at 10 and 12, because the UPDATE row still advances rowIndex.
        for (var rowIndex = 0; rowIndex < table.Rows.Count; rowIndex++)
        {
            var dataRow = table.Rows[rowIndex];

            if (dataRow["$action"].ToString() == "INSERT")
            {
                var operation = context.Operation;
                var index = context.EndIndex + rowIndex;

                foreach (var column in operation.TableMapping.OutputColumns)
                {
                    var value = dataRow[column.Formula + "_zzzinserted"];

                    context.Entities.SetValue(index, column.Accessor, value);
                }
            }
            else if (dataRow["$action"].ToString() == "UPDATE")
            {
                var operation = context.Operation;
                var index = Convert.ToInt32(dataRow["ZZZ_Index"]);

                foreach (var column in operation.TableMapping.OutputColumns)
                {
                    var value = dataRow[column.Formula + "_zzzinserted"];

                    context.Entities.SetValue(index, column.Accessor, value);
                }
            }
        }
    }

    public override void ResolveCommandDelete(BulkOperationContext action, DbCommand command)
    {
        sqlBuilder.BuildDeleteCommand(action, command);
    }

    public override void ResolveParameterDelete(BulkOperationContext action, DbCommand command)
    {
        sqlBuilder.BindInsertParameters(action, command);
    }

    /// <summary>
    /// On the fast path the delete runs with no audit and no read-back. With auditing on, old rows
    /// are captured first and recorded afterwards.
    /// </summary>
    public override void ResolveDelete(BulkOperationContext action, DbCommand command)
    {
        if (!action.Operation.IsAuditEnabled &&
            (action.Operation.TableMapping.OutputColumns.Count <= 0 ||
             action.Operation.CurrentActionType == BulkOperationActionType.Delete))
        {
            ExecuteCommandNonQuery(command, action.Operation);
            return;
        }

        DataTable dataTable = null;

        if (action.Operation.IsAuditEnabled)
        {
            // The audit query reuses this command and its bound parameters. The saved text must be
            // restored, or the following ExecuteNonQuery would run the audit query instead of the
            // delete.
            var commandText = command.CommandText;

            sqlBuilder.BuildAuditCommand(action, command);

            // This must run before the delete, while the rows still exist.
            dataTable = ExecuteCommandDataTable(command, action.Operation);

            command.CommandText = commandText;
        }

        ExecuteCommandNonQuery(command, action.Operation);

        if (action.Operation.IsAuditEnabled)
        {
            AddDeleteAudit(action.Operation, dataTable);
        }
    }

    public override void ResolveCommandInsert(BulkOperationContext action, DbCommand command)
    {
        sqlBuilder.BuildInsertCommand(action, command);
    }

    public override void ResolveParameterInsert(BulkOperationContext action, DbCommand command)
    {
        sqlBuilder.BindUpdateParameters(action, command);
    }

    /// <summary>
    /// Inserts need no pre-query, because both the audit values and the output values come from the
    /// output parameters after execution.
    /// </summary>
    public override void ResolveInsert(BulkOperationContext action, DbCommand command)
    {
        if (!action.Operation.IsAuditEnabled &&
            (action.Operation.TableMapping.OutputColumns.Count <= 0 ||
             action.Operation.CurrentActionType == BulkOperationActionType.Delete))
        {
            ExecuteCommandNonQuery(command, action.Operation);
            return;
        }

        ExecuteCommandNonQuery(command, action.Operation);

        if (action.Operation.IsAuditEnabled)
        {
            AddInsertAudit(action.Operation, command);
        }

        if (action.Operation.TableMapping.OutputColumns.Count > 0 &&
            action.Operation.CurrentActionType != BulkOperationActionType.Delete)
        {
            ApplyOutputParameters(action, command);
        }
    }

    public override void ResolveCommandMerge(BulkOperationContext action, DbCommand command)
    {
        sqlBuilder.BuildMergeCommand(action, command);
    }

    public override void ResolveParameterMerge(BulkOperationContext action, DbCommand command)
    {
        sqlBuilder.BindMergeParameters(action, command);
    }

    public override void ResolveMerge(BulkOperationContext action, DbCommand command)
    {
        // A MergeDelete action whose StartIndex is -1 or less is skipped without touching the
        // database.
        if (action.Operation.CurrentActionType == BulkOperationActionType.MergeDelete &&
            action.StartIndex <= -1)
        {
            return;
        }

        if (!action.Operation.IsAuditEnabled &&
            (action.Operation.TableMapping.OutputColumns.Count <= 0 ||
             action.Operation.CurrentActionType == BulkOperationActionType.Delete))
        {
            ExecuteCommandNonQuery(command, action.Operation);
            return;
        }

        DataTable dataTable = null;

        if (action.Operation.IsAuditEnabled)
        {
            var commandText = command.CommandText;

            // As with delete and update, the old row is read through the same command before the
            // merge, then the original text is restored.
            sqlBuilder.BuildAuditCommand(action, command);

            dataTable = ExecuteCommandDataTable(command, action.Operation);

            command.CommandText = commandText;
        }

        ExecuteCommandNonQuery(command, action.Operation);

        if (action.Operation.IsAuditEnabled)
        {
            AddUpdateAudit(action.Operation, command, dataTable);
        }

        if (action.Operation.TableMapping.OutputColumns.Count > 0 &&
            action.Operation.CurrentActionType != BulkOperationActionType.Delete)
        {
            ApplyOutputParameters(action, command);
        }
    }

    /// <summary>
    /// First synchronize step. Result receives an empty table with one column per primary-key
    /// Expression. State receives the destination's distinct primary-key values.
    /// </summary>
    public override void ResolveSynchronize(BulkOperationContext action)
    {
        var dataTable = new DataTable();

        action.Result = dataTable;

        foreach (var column in action.Operation.TableMapping.PrimaryKeyColumns)
        {
            dataTable.Columns.Add(column.Expression);
        }

        var text =
            "SELECT DISTINCT @(Model.PrimaryKeys) FROM @(Model.DestinationTable)";

        var array = (from m in action.Operation.TableMapping.PrimaryKeyColumns
            select m.Expression).ToArray();

        var text2 = string.Join(", ", array);

        var destinationTable = action.Operation.TableMapping.DestinationTableName;

        // Fills the template placeholders. Example: keys ID and CODE on table T give "SELECT
        // DISTINCT ID, CODE FROM T", with the names inserted as stored on the mapping.
        text = text.Replace("@(Model.PrimaryKeys)", text2).Replace("@(Model.DestinationTable)", destinationTable);

        var dbCommand = action.Schema.Connection.CreateCommand();

        dbCommand.CommandTimeout = action.Operation.TableMapping.CommandTimeout;
        // The query runs on the schema connection, inside the action's transaction and with the
        // mapping's timeout.
        dbCommand.Transaction = action.Transaction;
        dbCommand.CommandText = text;

        var result = ExecuteCommandDataTable(dbCommand, action.Operation);

        action.State = result;
    }

    /// <summary>
    /// Second synchronize step. Destination keys from State are reduced by the keys found in
    /// Result, and the rest are deleted through a new BulkOperation. Example: State keys 1, 2, 3
    /// and Result key 2 delete the rows for 1 and 3.
    /// </summary>
    public override void ResolveSynchronizeDelete(BulkOperationContext action)
    {
        var dataTable =
            (DataTable)action.Result;

        var dataTable2 =
            (DataTable)action.State;

        var dictionary =
            new Dictionary<string, DataRow>();

        foreach (DataRow dataRow in dataTable2.Rows)
        {
            var text = "";

            foreach (DataColumn dataColumn in dataTable2.Columns)
            {
                text += (dataRow[dataColumn] != DBNull.Value
                    ? dataRow[dataColumn].ToString()
                    : "") + "\u0001";
            }

            if (string.IsNullOrEmpty(text.Trim('\u0001')))
            {
                continue;
            }

            // Dictionary.Add throws on a repeated key string. Values that are distinct in the
            // database but format to the same text would collide here.
            dictionary.Add(text, dataRow);
        }

        foreach (DataRow dataRow in dataTable.Rows)
        {
            var s = "";

            // Result's columns are walked in Result's own order, so keys only match State's when
            // both tables list the key columns in the same order.
            foreach (DataColumn dataColumn in dataTable.Columns)
            {
                s += (dataRow[dataColumn] != DBNull.Value
                    ? dataRow[dataColumn].ToString()
                    : "") + "\u0001";
            }

            if (string.IsNullOrEmpty(s.Trim('\u0001')))
            {
                continue;
            }

            // Removing a key that State never had does nothing.
            dictionary.Remove(s);
        }

        // The nested operation shares the caller's connection, transaction, batch size and
        // destination table. Its column mappings come from State's columns.
        var bulkOperation = new BulkOperation
        {
            DataSource =
                (from p in dictionary
                    select p.Value).ToList()
        };

        bulkOperation.Connection = action.Schema.Connection;
        bulkOperation.Transaction = action.Operation.Transaction;
        bulkOperation.BatchSize = action.Operation.BatchSize;
        bulkOperation.DestinationTableName = action.Operation.TableMapping.DestinationTableName;

        foreach (DataColumn dataColumn2 in dataTable2.Columns)
        {
            bulkOperation.ColumnMappings.Add(dataColumn2.ColumnName, true);
        }

        bulkOperation.BulkDelete();
    }

    public override void ResolveCommandUpdate(BulkOperationContext action, DbCommand command)
    {
        sqlBuilder.BuildUpdateCommand(action, command);
    }

    public override void ResolveParameterUpdate(BulkOperationContext action, DbCommand command)
    {
        sqlBuilder.BindDeleteParameters(action, command);
    }

    /// <summary>
    /// Same flow as ResolveDelete, except that afterwards old and new values are paired for the
    /// audit and output parameters are copied onto the entity.
    /// </summary>
    public override void ResolveUpdate(BulkOperationContext action, DbCommand command)
    {
        if (!action.Operation.IsAuditEnabled &&
            (action.Operation.TableMapping.OutputColumns.Count <= 0 ||
             action.Operation.CurrentActionType == BulkOperationActionType.Delete))
        {
            ExecuteCommandNonQuery(command, action.Operation);
            return;
        }

        DataTable dataTable = null;

        if (action.Operation.IsAuditEnabled)
        {
            var commandText = command.CommandText;
            sqlBuilder.BuildAuditCommand(action, command);
            dataTable = ExecuteCommandDataTable(command, action.Operation);
            command.CommandText = commandText;
        }

        ExecuteCommandNonQuery(command, action.Operation);

        if (action.Operation.IsAuditEnabled)
        {
            AddUpdateAudit(action.Operation, command, dataTable);
        }

        if (action.Operation.TableMapping.OutputColumns.Count > 0 &&
            action.Operation.CurrentActionType != BulkOperationActionType.Delete)
        {
            ApplyOutputParameters(action, command);
        }
    }

    /// <summary>
    /// Builds the command text and binds the parameters for every Resolve method of this resolver.
    /// </summary>
    private BulkSqlBuilder sqlBuilder = new BulkSqlBuilder();

    /// <summary>
    /// A mutable pair with public fields. BuildAuditEntries sets First on creation and fills Second
    /// later, when a matching second-table row exists.
    /// </summary>
    public class RowPair<TFirst, TSecond>
    {
        public TFirst First;
        public TSecond Second;

        public RowPair()
        {
        }

        public RowPair(TFirst first)
        {
            First = first;
        }

        public RowPair(TFirst first, TSecond second)
        {
            First = first;
            Second = second;
        }
    }
}
