/*
 * Finishes the bulk insert, update, delete, merge and synchronize commands and reads their results
 * back. Each Finish method runs its prepared command as a plain non-query, or loads every result
 * set into a DataSet when rows-affected validation or default-column write-back is needed. Result
 * rows carry ZZZ_Index and $action columns. CreateAuditEntries turns them into affected-row counts
 * and audit entries, and ApplyValuesToEntities writes DefaultColumns values into CurrentData at
 * each row's entity index. For Synchronize, OnActionStarting must run first: it reads the
 * destination's distinct keys into DestinationKeyTable, which OnSynchronizeCompleted compares with
 * SourceKeyTable before a nested BulkOperation deletes or soft-deletes what is left.
 */
using GarbeNia.Internal;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using GarbeNia;

class BulkSqlProvider : BulkExecutor
{
    /// <summary>
    /// Runs when an action is aborted. It opens a fresh holder from CreateConnectionHandle and
    /// sends UNLOCK TABLES inside the context's transaction, with the operation's timeout; the
    /// using blocks dispose the command and then the holder.
    /// </summary>
    public override void OnActionAborted(BulkContext bulkContext)
    {
        using (ConnectionHolder connectionHandle = CreateConnectionHandle(bulkContext))
        {
            using (var command = connectionHandle.Connection.CreateCommand())
            {
                command.CommandTimeout = bulkContext.Operation.Context.TimeoutSeconds;
                command.Transaction = bulkContext.Transaction;
                // Any exception from the unlock is caught and the method simply returns, so this
                // abort handler does not rethrow a failed unlock.
                try
                {
                    command.CommandText = @"UNLOCK TABLES;";
                    command.ExecuteNonQuery();
                }
                catch (Exception)
                {
                    return;
                }
            }
        }
    }

    /// <summary>
    /// Pairs source rows from the first table with target rows from the optional second table by
    /// ZZZ_Index. For every pair it adds one Affected count plus a count for its action, and builds
    /// an AuditEntry from the column values. Counts are always added, but entries are only kept
    /// when IsAuditEnabled is true.
    /// </summary>
    public void CreateAuditEntries(GarbeNia.BulkOperation bulkOperation, System.Data.DataSet dataSet)
    {
        var sourceTable = dataSet.Tables[0];
        var targetTable = dataSet.Tables.Count > 1 ? dataSet.Tables[1] : null;

        var rowPairs = new List<RowPair<System.Data.DataRow, System.Data.DataRow>>();
        // dicIndex maps each ZZZ_Index to every pair sharing it, so all source rows with one index
        // get the same target row later. rowPairs keeps first-seen order, and counting and
        // auditing follow that order.
        var dicIndex = new Dictionary<int, List<RowPair<System.Data.DataRow, System.Data.DataRow>>>();

        foreach (System.Data.DataRow row in sourceTable.Rows)
        {
            // ZZZ_Index must convert to an int; a DBNull value makes Convert.ToInt32 throw.
            var index = Convert.ToInt32(row["ZZZ_Index"]);
            if (!dicIndex.ContainsKey(index))
            {
                var rowData = new RowPair<System.Data.DataRow, System.Data.DataRow>(row);
										dicIndex.Add(index, new List<RowPair<System.Data.DataRow, System.Data.DataRow>>{rowData});
                rowPairs.Add(rowData);
            }
            else
            {
                var existingPairs = dicIndex[index];
                var rowPair = new RowPair<System.Data.DataRow, System.Data.DataRow>(row);
                rowPairs.Add(rowPair);
                existingPairs.Add(rowPair);
            }
        }

        if (targetTable != null)
        {
            foreach (System.Data.DataRow _row in targetTable.Rows)
            {
                var index = Convert.ToInt32(_row["ZZZ_Index"]);
                // Example: two source rows with index 5 and one target row with index 5 give both
                // pairs that target row as Target.
                if (dicIndex.ContainsKey(index))
                {
                    foreach (var x in dicIndex[index])
                    {
                        x.Target = _row;
                    }
                }
                else
                {
                    // A target row with no source partner becomes a pair of its own, with the
                    // target row placed in Source, so its $action and _zzzinserted columns are
                    // read as a source row's. Unmatched target rows whose action is UPDATE are
                    // dropped and produce neither counts nor entries.
                    if (_row["$action"].ToString() != "UPDATE")
                    {
                        var rowPair = new RowPair<System.Data.DataRow, System.Data.DataRow>(_row);
                        rowPairs.Add(rowPair);
                        dicIndex.Add(index, new List<RowPair<System.Data.DataRow, System.Data.DataRow>>{rowPair});
                    }
                }
            }
        }

        foreach (var rowPair in rowPairs)
        {
            var sourceRow = rowPair.Source;
            var targetRow = rowPair.Target;
            GarbeNia.AuditEntry audit = null;
            // Affected is counted once per pair, whatever its $action value, before the
            // action-specific count.
            bulkOperation.AddAffectedRows(GarbeNia.BulkOperation.AffectedRowKind.Affected, 1);
            if (sourceRow["$action"].ToString() == "INSERT")
            {
                bulkOperation.AddAffectedRows(GarbeNia.BulkOperation.AffectedRowKind.Inserted, 1);
                audit = new GarbeNia.AuditEntry { TableName = bulkOperation.Context.TargetName, Date = DateTime.Now, Action = GarbeNia.AuditActionType.Insert, Values = new List<GarbeNia.AuditEntryItem>()};
                foreach (var column in bulkOperation.Context.InputColumns)
                {
                    // Insert values are read from the column named CollationName plus
                    // "_zzzinserted". For example, column Price reads Price_zzzinserted from the
                    // source row.
                    var value = sourceRow[column.CollationName + "_zzzinserted"];
                    audit.Values.Add(new GarbeNia.AuditEntryItem{ColumnName = column.CollationName, NewValue = value});
                }
            }
            else if (sourceRow["$action"].ToString() == "UPDATE")
            {
                // The nested soft-delete update built by OnSynchronizeCompleted sets this flag.
                // Its UPDATE rows are then counted as SoftDeleted and audited as SoftDelete
                // instead of Update.
                if (bulkOperation.InternalOptions.IsBulkUpdateFromSynchronizeSoftDelete)
                {
                    bulkOperation.AddAffectedRows(GarbeNia.BulkOperation.AffectedRowKind.SoftDeleted, 1);
                    audit = new GarbeNia.AuditEntry {TableName = bulkOperation.Context.TargetName, Date = DateTime.Now, Action = GarbeNia.AuditActionType.SoftDelete, Values = new List<GarbeNia.AuditEntryItem>()};
                }
                else
                {
                    bulkOperation.AddAffectedRows(GarbeNia.BulkOperation.AffectedRowKind.Updated, 1);
                    audit = new GarbeNia.AuditEntry {TableName = bulkOperation.Context.TargetName, Date = DateTime.Now, Action = GarbeNia.AuditActionType.Update, Values = new List<GarbeNia.AuditEntryItem>()};
                }
                // For updates, the old value comes from the source row's _zzzdeleted column and
                // the new one from the paired target row's _zzzinserted column. A pair without a
                // target throws on its first output column. With no OutputColumns the loop never
                // runs, so no exception occurs.
                foreach (var column in bulkOperation.Context.OutputColumns)
                {
                    var valueOld = sourceRow[column.CollationName + "_zzzdeleted"];
                    if (targetRow == null)
                        throw new Exception("Oops! a null DataRow has been found in the method 'CreateAuditEntry.CreateAuditEntry'.");
                    var valueNew = targetRow[column.CollationName + "_zzzinserted"];
                    audit.Values.Add(new GarbeNia.AuditEntryItem { ColumnName = column.CollationName, OldValue = valueOld, NewValue = valueNew });
                }
            }
            else if (sourceRow["$action"].ToString() == "DELETE")
            {
                bulkOperation.AddAffectedRows(GarbeNia.BulkOperation.AffectedRowKind.Deleted, 1);
                audit = new GarbeNia.AuditEntry {TableName = bulkOperation.Context.TargetName, Date = DateTime.Now, Action = GarbeNia.AuditActionType.Delete, Values = new List<GarbeNia.AuditEntryItem>()};
                foreach (var column in bulkOperation.Context.OutputColumns)
                {
                    // Deletes only record old values, taken from the _zzzdeleted columns of the
                    // source row.
                    var value = sourceRow[column.CollationName + "_zzzdeleted"];
                    audit.Values.Add(new GarbeNia.AuditEntryItem{ColumnName = column.CollationName, OldValue = value});
                }
            }
            // The entry is built whether or not auditing is on; only adding it to AuditBag depends
            // on IsAuditEnabled.
            if (bulkOperation.IsAuditEnabled)
            {
                bulkOperation.AuditBag.Add(audit);
            }
        }
    }

    /// <summary>
    /// Each call returns a new PooledConnectionOpener for the operation. The caller owns the result
    /// and disposes it, as OnActionAborted does with its using block.
    /// </summary>
    public override ConnectionHolder CreateConnectionHandle(BulkContext bulkContext)
    {
        return new PooledConnectionOpener(bulkContext.Operation);
    }

    /// <summary>
    /// Executes the command as a reader and loads its result sets into a new DataSet through
    /// MySqlDataAdapter.Fill; the reader is disposed before the second log call. When logging is
    /// on, the command is logged before execution, and afterwards with the table count, for example
    /// "3 tables".
    /// </summary>
    public virtual DataSet RunDataSetQuery(System.Data.Common.DbCommand command, GarbeNia.BulkOperation bulkOperation)
    {
        var result = new System.Data.DataSet();
        if (bulkOperation.IsLoggingEnabled()) { bulkOperation.LogCommandExecuting(command); }
        using (var reader = command.ExecuteReader())
        {
            GarbeNia.MySqlDataAdapter.Fill(reader, result);
        }
        if (bulkOperation.IsLoggingEnabled()) { bulkOperation.LogCommandExecuted(command, result.Tables.Count + " tables"); }
        return result;
    }

    /// <summary>
    /// Same flow as RunDataSetQuery but fills a single DataTable. The completion log reports the
    /// row count, for example "42 rows".
    /// </summary>
    public virtual DataTable RunDataTableQuery(System.Data.Common.DbCommand command, GarbeNia.BulkOperation bulkOperation)
    {
        var result = new System.Data.DataTable();
        if (bulkOperation.IsLoggingEnabled()) { bulkOperation.LogCommandExecuting(command); }
        using (var reader = command.ExecuteReader())
        {
            GarbeNia.MySqlDataAdapter.Fill(reader, result);
        }
        if (bulkOperation.IsLoggingEnabled()) { bulkOperation.LogCommandExecuted(command, result.Rows.Count + " rows"); }
        return result;
    }

    /// <summary>
    /// Returns ExecuteNonQuery's row count unchanged. With logging on, the same count is logged as
    /// text after execution.
    /// </summary>
    public virtual int RunNonQuery(System.Data.Common.DbCommand command, GarbeNia.BulkOperation bulkOperation)
    {
        if (bulkOperation.IsLoggingEnabled()) { bulkOperation.LogCommandExecuting(command); }
        var rowsAffected = command.ExecuteNonQuery();
        if (bulkOperation.IsLoggingEnabled()) { bulkOperation.LogCommandExecuted(command, rowsAffected.ToString()); }
        return rowsAffected;
    }

    /// <summary>
    /// Copies DefaultColumns values from result rows into CurrentData. With exactly two tables the
    /// second is the result table; otherwise the first is. The Finish methods name the last table
    /// after ActionType, and the name "Merge" selects matching by leftover positions. Any other
    /// name places INSERT rows by position and UPDATE rows by ZZZ_Index.
    /// </summary>
    internal void ApplyValuesToEntities(BulkContext bulkContext, DataSet dataSet)
    {
        var resultTable = dataSet.Tables.Count == 2 ? dataSet.Tables[1] : dataSet.Tables[0];
        if (resultTable.TableName == GarbeNia.BulkOperationActionType.Merge.ToString())
        {
            // When the run is not transactional, indexTable stays empty and is never stored on the
            // context.
            var indexTable  = new System.Data.DataTable();
            // For transactional runs, the ZZZ_Index values of the first table, followed by those
            // of the INSERT rows, are kept in OutputTable.
            if (bulkContext.Operation.Context.IsTransactional)
            {
                indexTable.Columns.Add(new System.Data.DataColumn("ZZZ_Index"));
                bulkContext.OutputTable = indexTable;
                foreach (DataRow row in dataSet.Tables[0].Rows)
                {
                    var index = Convert.ToInt32(row["ZZZ_Index"]);
                    var indexRow = indexTable.NewRow();
                    indexRow["ZZZ_Index"] = index;
                    indexTable.Rows.Add(indexRow);
                }
            }

            var remainingIndexes = new HashSet<int>();
            // Every position from CurrentIndex to MaxIndex, both ends included, starts out as "not yet matched".
            // UPDATE rows remove their own ZZZ_Index below, so what remains are the positions the
            // INSERT rows must fill. For example, CurrentIndex = 10 and MaxIndex = 14 give {10, 11, 12, 13, 14};
            // if UPDATE rows carry 11 and 13, then {10, 12, 14} remain.
            for (int position = bulkContext.CurrentIndex; position <= bulkContext.MaxIndex; position++)
            {
                remainingIndexes.Add(position);
            }

            var insertedRows = new List<DataRow>();

            // In this branch INSERT rows are only collected in result order; their values are
            // written after all UPDATE rows have claimed their positions.
            foreach (DataRow resultRow in resultTable.Rows)
            {
                if (resultRow["$action"].ToString() == "INSERT")
                {
                    insertedRows.Add(resultRow);
                    // Only transactional runs append each INSERT row's ZZZ_Index to OutputTable,
                    // after the indexes already copied from the first table.
                    if (!bulkContext.Operation.Context.IsTransactional)
                        continue;
                    var index = Convert.ToInt32(resultRow["ZZZ_Index"]);

                    var indexRow = indexTable.NewRow();
                    indexRow["ZZZ_Index"] = index;
                    indexTable.Rows.Add(indexRow);
                    continue;
                }

                if (resultRow["$action"].ToString() == "UPDATE")
                {
                    var bulkOperation = bulkContext.Operation;
                    var index = Convert.ToInt32(resultRow["ZZZ_Index"]);
                    // An UPDATE row names its entity through ZZZ_Index, so its values go straight
                    // to that index, and the index stops being a slot for inserted rows.
                    remainingIndexes.Remove(index);
                    foreach (var column in bulkOperation.Context.DefaultColumns)
                    {
                        var value = resultRow[column.CollationName + "_zzzinserted"];
                        bulkContext.CurrentData.SetValue(index, column.Reference, value);
                    }
                }
            }
            
            // Inserted rows take the sorted leftover positions in result order. Continuing the
            // example above, with {10, 12, 14} left, the first INSERT row writes to entity 10, the
            // second to 12 and the third to 14. When no positions remain, no INSERT values are
            // written.
            var orderedIndexes = remainingIndexes.ToList().OrderBy(d => d).ToList();
            if (orderedIndexes.Count > 0)
            {
                for (var i = 0; i < insertedRows.Count; i++)
                {
                    var resultRow = insertedRows[i];
                    var index = orderedIndexes[i];
                    foreach (var column in bulkContext.Operation.Context.DefaultColumns)
                    {
                        var value = resultRow[column.CollationName + "_zzzinserted"];
                        bulkContext.CurrentData.SetValue(index, column.Reference, value);
                    }
                }
            }
        }
        else
        {
            // Only transactional runs store a table in OutputTable here; otherwise OutputTable is
            // not touched.
            if (bulkContext.Operation.Context.IsTransactional)
            {
                bulkContext.OutputTable = resultTable;
                // For an Update that returned two tables, OutputTable is given the first table instead of
                // the result table.
                if (dataSet.Tables.Count == 2 && bulkContext.Operation.ActionType == GarbeNia.BulkOperationActionType.Update)
                {
                    bulkContext.OutputTable = dataSet.Tables[0];
                }
            }
            for (int rowIndex = 0; rowIndex < resultTable.Rows.Count; rowIndex++)
            {
                var resultRow = resultTable.Rows[rowIndex];
                if (resultRow["$action"].ToString() == "INSERT")
                {
                    var bulkOperation = bulkContext.Operation;
                    // Outside the Merge branch, an INSERT row's entity is found from its position
                    // in the result table, offset by CurrentIndex. For example, CurrentIndex = 100 and rowIndex = 3
                    // give entity 103. Reordering or filtering resultTable before this loop would
                    // write values into the wrong entities.
                    int index = bulkContext.CurrentIndex + rowIndex;
                    foreach (var column in bulkOperation.Context.DefaultColumns)
                    {
                        var value = resultRow[column.CollationName + "_zzzinserted"];
                        bulkContext.CurrentData.SetValue(index, column.Reference, value);
                    }
                }
                else if (resultRow["$action"].ToString() == "UPDATE")
                {
                    var bulkOperation = bulkContext.Operation;
                    // Unlike INSERT rows in this branch, UPDATE rows locate their entity from
                    // their own ZZZ_Index, not from their row position.
                    int index = Convert.ToInt32(resultRow["ZZZ_Index"]);
                    foreach (var column in bulkOperation.Context.DefaultColumns)
                    {
                        var value = resultRow[column.CollationName + "_zzzinserted"];
                        bulkContext.CurrentData.SetValue(index, column.Reference, value);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Preparation and parameter binding for deletes are passed unchanged to the shared Helper.
    /// </summary>
    public override void PrepareDeleteCommand(BulkContext bulkContext, System.Data.Common.DbCommand command)
    {
        Helper.PrepareDeleteCommand(bulkContext, command);
    }

    public override void BindDeleteParameters(BulkContext bulkContext, System.Data.Common.DbCommand command)
    {
        Helper.BindDeleteParameters(bulkContext, command);
    }

    public override void FinishDeleteCommand(BulkContext bulkContext, System.Data.Common.DbCommand command)
    {
        // Output values are wanted only when DefaultColumns exist and the action is not Delete, or
        // the run is transactional. For example, two default columns with ActionType Delete
        // outside a transaction give false.
        var hasOutputValues = bulkContext.Operation.Context.DefaultColumns.Count > 0 && (bulkContext.Operation.ActionType != GarbeNia.BulkOperationActionType.Delete || bulkContext.Operation.Context.IsTransactional);

        if (bulkContext.Operation.RequiresRowsAffectedValidation || hasOutputValues)
        {
            // The result sets are read once and serve both audit creation and write-back.
            DataSet dataSet = RunDataSetQuery(command, bulkContext.Operation);
            if (bulkContext.Operation.RequiresRowsAffectedValidation)
            {
                CreateAuditEntries(bulkContext.Operation, dataSet);
            }

            // When only validation asked for the results, the method stops after auditing and
            // writes nothing to the entities.
            if (!hasOutputValues) return;

            // Renaming the last table after ActionType gives ApplyValuesToEntities the name it
            // compares with "Merge" to choose its matching rule.
            dataSet.Tables[dataSet.Tables.Count - 1].TableName = bulkContext.Operation.ActionType.ToString();
            ApplyValuesToEntities(bulkContext, dataSet);
        }
        else
        {
            // When neither validation nor output values are needed, no result sets are read.
            this.RunNonQuery(command, bulkContext.Operation);
        }
    }

    /// <summary>
    /// Preparation and parameter binding for inserts are passed unchanged to the shared Helper.
    /// </summary>
    public override void PrepareInsertCommand(BulkContext bulkContext, System.Data.Common.DbCommand command)
    {
        Helper.PrepareInsertCommand(bulkContext, command);
    }

    public override void BindInsertParameters(BulkContext bulkContext, System.Data.Common.DbCommand command)
    {
        Helper.BindInsertParameters(bulkContext, command);
    }

    public override void FinishInsertCommand(BulkContext bulkContext, System.Data.Common.DbCommand command)
    {
        // Because && binds tighter than ||, this reads as: validation is required, or there are
        // default columns and the action is not Delete. For example, no validation, one default
        // column and ActionType Insert selects the DataSet path.
        if (bulkContext.Operation.RequiresRowsAffectedValidation || bulkContext.Operation.Context.DefaultColumns.Count > 0 && bulkContext.Operation.ActionType != GarbeNia.BulkOperationActionType.Delete)
        {
            var dataSet = RunDataSetQuery(command, bulkContext.Operation);
            if (bulkContext.Operation.RequiresRowsAffectedValidation)
            {
                CreateAuditEntries(bulkContext.Operation, dataSet);
            }
            // Write-back is limited to the default-column part of the condition, so validation
            // alone only produces audit entries.
            if (bulkContext.Operation.Context.DefaultColumns.Count > 0 && bulkContext.Operation.ActionType != GarbeNia.BulkOperationActionType.Delete)
            {
                dataSet.Tables[dataSet.Tables.Count - 1].TableName = bulkContext.Operation.ActionType.ToString();
                ApplyValuesToEntities(bulkContext, dataSet);
            }
        }
        else
        {
            RunNonQuery(command, bulkContext.Operation);
        }
    }

    /// <summary>
    /// Preparation and parameter binding for merges are passed unchanged to the shared Helper.
    /// </summary>
    public override void PrepareMergeCommand(BulkContext bulkContext, System.Data.Common.DbCommand command)
    {
        Helper.PrepareMergeCommand(bulkContext, command);
    }

    public override void BindMergeParameters(BulkContext bulkContext, System.Data.Common.DbCommand command)
    {
        Helper.BindMergeParameters(bulkContext, command);
    }

    public override void FinishMergeCommand(BulkContext bulkContext, System.Data.Common.DbCommand command)
    {
        // A Synchronize with MaxIndex at -1 or below has no rows in this batch, so nothing is run.
        if (bulkContext.Operation.ActionType == GarbeNia.BulkOperationActionType.Synchronize && bulkContext.MaxIndex <= -1) return;

        // Same gate as the other Finish methods. The table handling below then either resolves
        // TOCHECK rows in place or combines the last two tables, before the results are audited
        // and written back.
        if (bulkContext.Operation.RequiresRowsAffectedValidation || (bulkContext.Operation.Context.DefaultColumns.Count > 0 && bulkContext.Operation.ActionType != GarbeNia.BulkOperationActionType.Delete))
        {
            var dataSet = RunDataSetQuery(command, bulkContext.Operation);
            var hasDefaultColumns = bulkContext.Operation.Context.DefaultColumns.Count > 0;
            // All rows are needed when validation is required or the run is transactional.
            var needsAllRows = bulkContext.Operation.RequiresRowsAffectedValidation || bulkContext.Operation.Context.IsTransactional;
            var mergeTables = false;

            // TOCHECK rows are resolved in place when all rows or ignored-update defaults are
            // wanted, and the target has no identity column or IsIdentityInsertEnabled is
            // explicitly true. A null IsIdentityInsertEnabled counts as not enabled.
            if ((needsAllRows || (hasDefaultColumns && bulkContext.Operation.IgnoreOnMergeUpdate)) && (bulkContext.Operation.Context.SchemaTable.IdentityColumn == null || (bulkContext.IsIdentityInsertEnabled.HasValue && bulkContext.IsIdentityInsertEnabled.Value))) {
                mergeTables = false;
                // This branch needs at least two tables: the second-to-last supplies source
                // indexes and the last holds the action rows.
                var sourceTable = dataSet.Tables[dataSet.Tables.Count - 2];
                var actionTable = dataSet.Tables[dataSet.Tables.Count - 1];

                var sourceIndexes = new HashSet<int>();
                foreach (DataRow sourceRow in sourceTable.Rows){ sourceIndexes.Add(Convert.ToInt32(sourceRow["ZZZ_Index"])); }

                // Example: source indexes {1, 2} turn TOCHECK rows with ZZZ_Index 2 and 3 into
                // UPDATE and INSERT. The TOCHECK match ignores case, while later checks compare
                // the exact uppercase words.
                foreach (DataRow actionRow in actionTable.Rows)
                {
                    if (actionRow["$action"].ToString().Equals("TOCHECK", StringComparison.OrdinalIgnoreCase))
                    {
                        var index = Convert.ToInt32(actionRow["ZZZ_Index"]);
                        if (sourceIndexes.Contains(index))
                        {
                            actionRow["$action"] = "UPDATE";
                        }
                        else
                        {
                            actionRow["$action"] = "INSERT";
                        }
                    }
                }


                // When IgnoreOnMergeUpdate is set, UPDATE rows are dropped from the action table once resolved, so
                // only INSERT rows flow on. Rows are first collected and then removed, because
                // removing rows while indexing through them would skip entries.
                if (bulkContext.Operation.IgnoreOnMergeUpdate)
                {
                    var rowsToRemove = new List<DataRow>();
                    for (var i = 0; i < actionTable.Rows.Count; i++)
                    {
                        DataRow actionRow = actionTable.Rows[i];
                        if (actionRow["$action"].ToString() == "UPDATE")
                        {
                            rowsToRemove.Add(actionRow);
                        }
                    }
                
                    foreach (var actionRow in rowsToRemove)
                    {
                        actionTable.Rows.Remove(actionRow);
                    }
                }
            }
            else
            {
                // Outside the branch above, the last two tables (the updated rows, then the inserted
                // ones) are combined. A single returned table can never be combined.
                mergeTables = needsAllRows || hasDefaultColumns;

                if (mergeTables)
                {
                    if (dataSet.Tables.Count == 1) { mergeTables = false; }
                }
            }

            // Combining imports every row of the last table into the second-to-last and removes
            // the last table from the DataSet. For example, three tables become two, and
            // ApplyValuesToEntities then takes the second as its result table. ImportRow copies
            // values into columns with matching names.
            if (mergeTables)
            {
                var targetTable = dataSet.Tables[dataSet.Tables.Count - 2];
                var lastTable = dataSet.Tables[dataSet.Tables.Count - 1];
                dataSet.Tables.Remove(lastTable);

                foreach (DataRow lastRow in lastTable.Rows)
                {
                    targetTable.ImportRow(lastRow);
                }
            }

            // Audit entries see the tables after resolution or combining, so TOCHECK rows are
            // already counted as INSERT or UPDATE.
            if (bulkContext.Operation.RequiresRowsAffectedValidation)
            {
                CreateAuditEntries(bulkContext.Operation, dataSet);
            }

            if (bulkContext.Operation.Context.DefaultColumns.Count > 0 && bulkContext.Operation.ActionType != GarbeNia.BulkOperationActionType.Delete)
            {
                dataSet.Tables[dataSet.Tables.Count - 1].TableName = bulkContext.Operation.ActionType.ToString();
                ApplyValuesToEntities(bulkContext, dataSet);
            }
        }
        else
        {
            this.RunNonQuery(command, bulkContext.Operation);
        }
    }

    /// <summary>
    /// Prepares a Synchronize. SourceKeyTable is created with one column per ConvertedColumns
    /// DbTypeName and no rows. When matched columns exist, SqlBulkDataTable gets one prefixed
    /// column per matched column. The destination's distinct key values are then read into
    /// DestinationKeyTable on the context's connection and transaction. OnSynchronizeCompleted
    /// reads all three tables.
    /// </summary>
    public override void OnActionStarting(BulkContext bulkContext)
    {
        DataTable matchedTable = null;
        System.Data.Common.DbCommand command = null;
        DataTable keysTable = null;

        var hasMatchedColumns = bulkContext.Operation.Context.MatchedColumns.Count > 0;

        keysTable = new System.Data.DataTable();
        bulkContext.SourceKeyTable = keysTable;
        foreach (var column in bulkContext.Operation.Context.ConvertedColumns)
        {
            keysTable.Columns.Add(column.DbTypeName);
        }

        if (hasMatchedColumns)
        {
            matchedTable = new DataTable();
            foreach (var column in bulkContext.Operation.Context.MatchedColumns)
            {
                matchedTable.Columns.Add(SubsetOperationBase.SubsetPrefix + column.CollationName);
            }
            bulkContext.SqlBulkDataTable = matchedTable;
        }


        // The placeholders are filled by plain string replacement. For example, key Id and matched
        // column Tenant give SELECT DISTINCT Id, Tenant AS SubsetPrefix+Tenant FROM the target AS
        // DestinationTable.
        var sql = "SELECT DISTINCT @(Model.PrimaryKeys) FROM @(Model.DestinationTable) AS DestinationTable @(Model.DestinationTableFilterFormula)";
        var keyColumns = string.Join(", ", bulkContext.Operation.Context.ConvertedColumns.Select(c => c.DbTypeName));
        var selectColumns = keyColumns + (!hasMatchedColumns ? "" : ", " + string.Join(", ", bulkContext.Operation.Context.MatchedColumns.Select(c => c.DbTypeName + " AS " + SubsetOperationBase.SubsetPrefix + c.CollationName)));
        // The soft-delete filter formula is inserted after WHERE exactly as given; a null or empty
        // formula leaves the query without a WHERE clause.
        var filterFormula = string.IsNullOrEmpty(bulkContext.Operation.SynchronizeDeleteDestinationTableFilterFormula) ? "" : "WHERE " + bulkContext.Operation.SynchronizeDeleteDestinationTableFilterFormula;
        sql = sql.Replace("@(Model.PrimaryKeys)", selectColumns).Replace("@(Model.DestinationTable)", bulkContext.Operation.Context.TargetName).Replace("@(Model.DestinationTableFilterFormula)", filterFormula);
        command = bulkContext.ConnectionHandle.Connection.CreateCommand();
        command.CommandTimeout = bulkContext.Operation.Context.TimeoutSeconds;
        command.CommandText = sql;
        command.Transaction = bulkContext.Transaction;
        var destinationKeys = RunDataTableQuery(command, bulkContext.Operation);

        bulkContext.DestinationKeyTable = destinationKeys;
    }

    /// <summary>
    /// Finds destination rows that no source row matched and removes them through a nested
    /// BulkOperation. It relies on the SourceKeyTable, DestinationKeyTable and SqlBulkDataTable
    /// prepared in OnActionStarting.
    /// </summary>
    public override void OnSynchronizeCompleted(BulkContext bulkContext)
    {
        var sourceKeysTable = bulkContext.SourceKeyTable;
        var destinationKeysTable = bulkContext.DestinationKeyTable;
        DataTable matchedValuesTable = null;
        var hasMatchedColumns = bulkContext.Operation.Context.MatchedColumns.Count > 0;

        if (hasMatchedColumns)
        {
            // Grab the property columns too
            matchedValuesTable = bulkContext.SqlBulkDataTable;
        }

        // Candidates are keyed by their joined key string, so a source row with the same string
        // removes its destination row from the set.
        Dictionary<string, DataRow> rowsToDelete = new Dictionary<string, DataRow>();

        if (destinationKeysTable.Rows.Count > 0)
        {
            foreach (DataRow _row in destinationKeysTable.Rows)
            {
                var values = new List<string>();

                foreach (DataColumn column in destinationKeysTable.Columns)
                {
                    // Prefixed matched columns are left out, so destination keys hold only the
                    // ConvertedColumns, in the same order as the SourceKeyTable columns. That
                    // shared order is what lets keys from both tables compare equal.
                    if (hasMatchedColumns == false || !bulkContext.Operation.Context.MatchedColumns.Select(c => SubsetOperationBase.SubsetPrefix + c.CollationName).Contains(column.ColumnName, StringComparer.OrdinalIgnoreCase))
                    {
                        values.Add(_row[column] != DBNull.Value ? _row[column].ToString() : "");
                    }

                }

                //if every columns are NULL, we ignore this row during the comparison check
                if (!string.IsNullOrEmpty(string.Join("", values)))
                {
                    // Values are joined with ";zzz;" and NULL becomes an empty string. For
                    // example, Id 4 and a NULL Code give "4;zzz;".
                    var key = string.Join(";zzz;", values);
                    rowsToDelete.Add(key, _row);
                }
            }

            foreach (DataRow _row in sourceKeysTable.Rows)
            {
                var values = new List<string>();

                foreach (DataColumn column in sourceKeysTable.Columns)
                {
                    values.Add(_row[column] != DBNull.Value ? _row[column].ToString() : "");
                }

                if (!string.IsNullOrEmpty(string.Join("", values)))
                {
                    var key = string.Join(";zzz;", values);
                    // Removing a key that is absent does nothing, so source rows without a
                    // destination partner are harmless.
                    rowsToDelete.Remove(key);
                }
            }
        }

        // What remains are destination rows whose key appeared in no source row. When
        // DestinationKeyTable is empty, this list is empty.
        var remainingRows = rowsToDelete.Select(t => t.Value).ToList();
        if (hasMatchedColumns)
        {
            var matchedGroups = new Dictionary<string, List<DataRow>>();
            var sourceMatchedKeys = new HashSet<string>();

            if (destinationKeysTable.Rows.Count > 0)
            {
                foreach (DataRow _row in destinationKeysTable.Rows)
                {
                    var values = new List<string>();

                    foreach (DataColumn column in destinationKeysTable.Columns)
                    {
                        // Groups use only the prefixed matched columns, so destination rows
                        // sharing matched values land in one group.
                        if (bulkContext.Operation.Context.MatchedColumns.Select(c => SubsetOperationBase.SubsetPrefix + c.CollationName).Contains(column.ColumnName, StringComparer.OrdinalIgnoreCase))
                        {
                            values.Add(_row[column] != DBNull.Value ? _row[column].ToString() : "");
                        }
                    }

                    List<DataRow> groupRows = null;
                    var key = string.Join(";zzz;", values);
                    if (matchedGroups.TryGetValue(key, out groupRows))
                    {
                        groupRows.Add(_row);
                    }
                    else
                    {
                        matchedGroups.Add(key, new List<DataRow> { _row });
                    }
                }
            }

            // SqlBulkDataTable holds only prefixed matched columns, so its joined rows form the
            // same kind of key as the destination groups.
            if (matchedValuesTable.Rows.Count > 0) {
                foreach (DataRow _row in matchedValuesTable.Rows) {
                    var values = new List<string>();

                    foreach (DataColumn column in matchedValuesTable.Columns) {
                        values.Add(_row[column] != DBNull.Value ? _row[column].ToString() : "");
                    }

                    var key = string.Join(";zzz;", values);

                    if (!sourceMatchedKeys.Contains(key))
                        sourceMatchedKeys.Add(key);
                }
            }

            // Groups whose matched values appear in no source row are taken out of the candidates.
            // Only destination rows that share matched-column values with some source row can be
            // removed. For example, if the source only has Tenant A, rows of Tenant B stay.
            foreach (var group in matchedGroups)
            {
                if (sourceMatchedKeys.Contains(group.Key) == false)
                {
                    foreach (var groupRow in group.Value)
                    {
                        remainingRows.Remove(groupRow);
                    }

                }
            }
        }

        {
            // A non-empty SynchronizeSoftDeleteFormula runs a nested BulkUpdate flagged as a
            // synchronize soft delete; otherwise a nested BulkDelete runs. Both use the remaining
            // rows as data source, with the parent's batch size, connection and transaction.
            if (!string.IsNullOrEmpty(bulkContext.Operation.SynchronizeSoftDeleteFormula))
            {
                var bulkOperation = new GarbeNia.BulkOperation();
                bulkOperation.BatchSize = bulkContext.Operation.BatchSize;
                bulkOperation.DataSource = remainingRows;
                bulkOperation.InternalOptions.IsBulkUpdateFromSynchronizeSoftDelete = true;
                // Audit, rows-affected, log-dump and log settings are handed to the nested
                // operation only when the parent has them enabled, so its results appear in the
                // parent's AuditEntries, ResultInfo and LogDump.
                if (bulkContext.Operation.UseAudit == true)
                {
                    bulkOperation.UseAudit = true;
                    bulkOperation.AuditEntries = bulkContext.Operation.AuditEntries;
                }
                bulkOperation.SynchronizeSoftDeleteFormula = bulkContext.Operation.SynchronizeSoftDeleteFormula;
                bulkOperation.DestinationTableName = bulkContext.Operation.Context.TargetName;
                bulkOperation.Transaction = bulkContext.Transaction;
                bulkOperation.Connection = bulkContext.ConnectionHandle.Connection;
                if (bulkContext.Operation.UseRowsAffected == true)
                {
                    bulkOperation.UseRowsAffected = true;
                    bulkOperation.ResultInfo = bulkContext.Operation.ResultInfo;
                }

                if (bulkContext.Operation.UseLogDump == true)
                {
                    bulkOperation.UseLogDump = true;
                    bulkOperation.LogDump = bulkContext.Operation.LogDump;
                }

                if (bulkContext.Operation.Log != null)
                {
                    bulkOperation.Log = bulkContext.Operation.Log;
                }

                // Only key columns are mapped as keys (the matched columns' SubsetPrefix names are
                // no destination columns). These decide which destination rows the nested operation targets.
                foreach (DataColumn column in destinationKeysTable.Columns)
                {
                    if (hasMatchedColumns == false || !bulkContext.Operation.Context.MatchedColumns.Select(c => SubsetOperationBase.SubsetPrefix + c.CollationName).Contains(column.ColumnName, StringComparer.OrdinalIgnoreCase))
                    {
                        bulkOperation.ColumnMappings.Add(column.ColumnName, true);
                    }
                }
                bulkOperation.BulkUpdate();
            }
            else
            {
                var bulkOperation = new GarbeNia.BulkOperation();
                bulkOperation.BatchSize = bulkContext.Operation.BatchSize;
                if (bulkContext.Operation.UseAudit == true)
                {
                    bulkOperation.UseAudit = true;
                    bulkOperation.AuditEntries = bulkContext.Operation.AuditEntries;
                }
                bulkOperation.DataSource = remainingRows;
                bulkOperation.Transaction = bulkContext.Transaction;
                bulkOperation.DestinationTableName = bulkContext.Operation.Context.TargetName;
                bulkOperation.Connection = bulkContext.ConnectionHandle.Connection;
                if (bulkContext.Operation.UseRowsAffected == true)
                {
                    bulkOperation.UseRowsAffected = true;
                    bulkOperation.ResultInfo = bulkContext.Operation.ResultInfo;
                }

                if (bulkContext.Operation.UseLogDump == true)
                {
                    bulkOperation.UseLogDump = true;
                    bulkOperation.LogDump = bulkContext.Operation.LogDump;
                }

                if (bulkContext.Operation.Log != null)
                {
                    bulkOperation.Log = bulkContext.Operation.Log;
                }

                // Column mappings follow the same rule as in the soft-delete branch: only key
                // columns, never the prefixed matched columns.
                foreach (DataColumn column in destinationKeysTable.Columns)
                {
                    if (hasMatchedColumns == false || !bulkContext.Operation.Context.MatchedColumns.Select(c => SubsetOperationBase.SubsetPrefix + c.CollationName).Contains(column.ColumnName, StringComparer.OrdinalIgnoreCase))
                    {
                        bulkOperation.ColumnMappings.Add(column.ColumnName, true);
                    }
                }
                bulkOperation.BulkDelete();
            }
        }
    }

    /// <summary>
    /// Preparation and parameter binding for updates are passed unchanged to the shared Helper.
    /// </summary>
    public override void PrepareUpdateCommand(BulkContext bulkContext, System.Data.Common.DbCommand command)
    {
        Helper.PrepareUpdateCommand(bulkContext, command);
    }

    public override void BindUpdateParameters(BulkContext bulkContext, System.Data.Common.DbCommand command)
    {
        Helper.BindUpdateParameters(bulkContext, command);
    }

    public override void FinishUpdateCommand(BulkContext bulkContext, System.Data.Common.DbCommand command)
    {
        // Same gate as FinishInsertCommand: the result sets are read only for validation or for
        // default-column write-back on a non-Delete action.
        if (bulkContext.Operation.RequiresRowsAffectedValidation || bulkContext.Operation.Context.DefaultColumns.Count > 0 && bulkContext.Operation.ActionType != GarbeNia.BulkOperationActionType.Delete)
        {
            var dataSet = RunDataSetQuery(command, bulkContext.Operation);
            if (bulkContext.Operation.RequiresRowsAffectedValidation)
            {
                CreateAuditEntries(bulkContext.Operation, dataSet);
            }
            if (bulkContext.Operation.Context.DefaultColumns.Count > 0 && bulkContext.Operation.ActionType != GarbeNia.BulkOperationActionType.Delete)
            {
                dataSet.Tables[dataSet.Tables.Count - 1].TableName = bulkContext.Operation.ActionType.ToString();
                ApplyValuesToEntities(bulkContext, dataSet);
            }
        }
        else
        {
            this.RunNonQuery(command, bulkContext.Operation);
        }
    }

    /// <summary>
    /// One ParameterBinderBase instance per provider serves every Prepare and Bind override above.
    /// </summary>
    internal ParameterBinderBase Helper = new ParameterBinderBase();
    /// <summary>
    /// Pairs a source value with an optional target. Constructing it with only a source leaves
    /// Target at its default (null for DataRow) until CreateAuditEntries assigns a matching target
    /// row.
    /// </summary>
    public class RowPair<T0, T1>
    {
        public T0 Source;
        public T1 Target;
        public RowPair() { }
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
