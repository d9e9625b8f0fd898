/*
 * Synchronizes a destination table with a source and turns the output of each batch command into
 * affected-row counts, audit entries and values written back into the source entities.
 * OnActionStarting runs first. It sets up context.SourceKeyTable and, when there are
 * MatchedColumns, context.SqlBulkDataTable, then reads a snapshot of destination keys into
 * context.DestinationKeyTable. OnSynchronizeCompleted later compares those tables through joined
 * key strings and deletes or soft-deletes the destination rows the source no longer has. For
 * insert, update, merge and delete batches, the Hooks builder builds and binds each command. The
 * Finish methods then either run it as a non-query or read its result sets through FillDataSet,
 * which feed WriteAuditEntries and CopyGeneratedValues.
 */
using GarbeNia.Internal;
using System.Collections.Generic;
using System.Linq;
using GarbeNia;

/// <summary>
/// Overrides the BulkExecutor lifecycle hooks. Every database call goes through the connection and
/// transaction held by the BulkContext it is given.
/// </summary>
internal class BulkSyncHandler : BulkExecutor
{
    /// <summary>
    /// Builds the empty source key table and the destination snapshot. The column order of
    /// sourceDataTable must follow ConvertedColumns in the same order as the SELECT list below, because keys are
    /// later compared column by column as joined strings.
    /// </summary>
    public override void OnActionStarting(BulkContext context)
    {
        {
            // The table starts with no rows, only the column layout set below.
            // OnSynchronizeCompleted reads its rows later, column by column.
            System.Data.DataTable sourceDataTable = new System.Data.DataTable();
            context.SourceKeyTable = sourceDataTable;

            foreach (var columnMap in context.Operation.Context.ConvertedColumns)
            {
                // Columns are named by DbTypeName, one per ConvertedColumns entry. Two entries
                // with the same name would make Columns.Add throw DuplicateNameException, because
                // DataTable column names must be unique regardless of case.
                sourceDataTable.Columns.Add(columnMap.DbTypeName);
            }

            // When MatchedColumns has entries, a second table is prepared, and the snapshot also selects
            // those columns under SubsetPrefix aliases. That lets them be told apart from key
            // columns by name later on.
            bool isUpdateInsert = context.Operation.Context.MatchedColumns.Count > 0;

            if (isUpdateInsert)
            {
                // As with the key table, only the column names are defined here.
                // OnSynchronizeCompleted joins each row's values in this column order, so the
                // order must stay equal to MatchedColumns order.
                System.Data.DataTable updateInsertDataTable = new System.Data.DataTable();
                context.SqlBulkDataTable = updateInsertDataTable;

                foreach (var columnMap in context.Operation.Context.MatchedColumns)
                {
                    // Prefixed names keep these columns apart from key columns even when a matched
                    // column shares a name with a key column.
                    updateInsertDataTable.Columns.Add(SubsetOperationBase.SubsetPrefix + columnMap.CollationName);
                }
            }

            // The placeholders are swapped by plain string replacement below, so the table name,
            // column list and filter formula go into the SQL text exactly as given. DISTINCT drops
            // repeated rows, but rows that share key values and differ in subset columns stay
            // separate.
            string countCommandText = "SELECT DISTINCT @(Model.PrimaryKeys) FROM @(Model.DestinationTable) DestinationTable @(Model.DestinationTableFilterFormula)";
            // The key list follows ConvertedColumns order, which is the same order the source
            // table's columns were added in above.
            string primaryKeysRaw = string.Join(", ", context.Operation.Context.ConvertedColumns.Select(x => x.DbTypeName));
            // Example: keys A, B and one MatchedColumns column C with collation name c give "A, B, C AS " +
            // SubsetPrefix + "c".
            string primaryKeys = primaryKeysRaw +
                (isUpdateInsert ? ", " + string.Join(", ", context.Operation.Context.MatchedColumns.Select(x => x.DbTypeName + " AS " + SubsetOperationBase.SubsetPrefix + x.CollationName)) : "");

            // A null or empty formula leaves the placeholder blank, so the snapshot covers the
            // whole table. A formula such as Active = 1 becomes WHERE Active = 1, and only rows it
            // selects can be deleted later.
            string destinationTableFilterFormula = string.IsNullOrEmpty(context.Operation.SynchronizeDeleteDestinationTableFilterFormula) ? "" : "WHERE " +
                context.Operation.SynchronizeDeleteDestinationTableFilterFormula;

            countCommandText = countCommandText
                .Replace("@(Model.PrimaryKeys)", primaryKeys)
                .Replace("@(Model.DestinationTable)", context.Operation.Context.TargetName)
                .Replace("@(Model.DestinationTableFilterFormula)", destinationTableFilterFormula);

            // The command shares the bulk transaction in context.Transaction, so the snapshot sees uncommitted
            // changes made earlier in the same transaction.
            var cmd = context.ConnectionHandle.Connection.CreateCommand();
            // TimeoutSeconds from the operation context bounds the snapshot query, which reads
            // every matching destination row in one go.
            cmd.CommandTimeout = context.Operation.Context.TimeoutSeconds;
            cmd.Transaction = context.Transaction;
            cmd.CommandText = countCommandText;

            // The result columns take their names from the SELECT list: key columns by DbTypeName
            // and subset columns by SubsetPrefix plus CollationName. OnSynchronizeCompleted relies
            // on those names to tell the two kinds apart.
            System.Data.DataTable destinationDataTable = FillDataTable(cmd, context.Operation, 0);
            context.DestinationKeyTable = destinationDataTable;
        }
    }

    /// <summary>
    /// Works out which destination rows to delete. It takes every snapshot key, removes those that
    /// also occur in the source, keeps back rows protected by the MatchedColumns check, and then deletes or
    /// soft-deletes what is left.
    /// </summary>
    public override void OnSynchronizeCompleted(BulkContext context)
    {
        // These tables are the ones stored on the context by OnActionStarting, so that method must
        // have run first on the same context.
        System.Data.DataTable sourceDataTable = context.SourceKeyTable;
        System.Data.DataTable destinationDataTable = context.DestinationKeyTable;
        // Stays null unless MatchedColumns has entries. It is only read inside the branch guarded
        // by the same check.
        System.Data.DataTable updateInsertDestinationDataTable = null;

        {
            bool isUpdateInsert = context.Operation.Context.MatchedColumns.Count > 0;
            if (isUpdateInsert)
            {
                updateInsertDestinationDataTable = context.SqlBulkDataTable;
            }
        }

        // Maps each joined destination key string to its snapshot row. Entries that the source
        // scan below does not remove are the rows to delete.
        Dictionary<string, System.Data.DataRow> destinationKeyValues = new Dictionary<string, System.Data.DataRow>();
        {

            // With an empty snapshot the source is not scanned and the dictionary stays empty, so
            // nothing is deleted or soft-deleted.
            if (destinationDataTable.Rows.Count > 0)
            {
                foreach (System.Data.DataRow dr in destinationDataTable.Rows)
                {
                    List<string> values = new List<string>();

                    foreach (System.Data.DataColumn dc in destinationDataTable.Columns)
                    {
                        bool isUpdateInsert = context.Operation.Context.MatchedColumns.Count > 0;
                        if (isUpdateInsert)
                        {
                            // SubsetPrefix columns are not part of the key and are left out, so
                            // the key string matches the source table, which has only ConvertedColumns columns.
                            if (context.Operation.Context.MatchedColumns.Select(x => SubsetOperationBase.SubsetPrefix + x.CollationName).Contains(dc.ColumnName, System.StringComparer.OrdinalIgnoreCase))
                            {
                                continue;
                            }
                        }

                        // DBNull and an empty value both become an empty string, so a null key
                        // column and an empty one give the same key string.
                        values.Add(dr[dc] != System.DBNull.Value ? dr[dc].ToString() : "");
                    }

                    // A row whose key values are all null or empty is left out and can never be
                    // deleted. Example: key values 1 and a give the parts "1" and "a", joined with
                    // the separator into one string.
                    if (!string.IsNullOrEmpty(string.Join("", values)))
                    {
                        string finalValue = string.Join(";zzz;", values);
                        // Dictionary.Add throws ArgumentException if two snapshot rows produce the
                        // same key string. That can happen when rows share key values but differ
                        // in subset columns, which DISTINCT keeps apart.
                        destinationKeyValues.Add(finalValue, dr);
                    }
                }

                // Source rows are joined the same way, over every column. Their column order must
                // match the destination key columns for equal keys to give equal strings.
                foreach (System.Data.DataRow dr in sourceDataTable.Rows)
                {
                    List<string> values = new List<string>();

                    foreach (System.Data.DataColumn dc in sourceDataTable.Columns)
                    {
                        values.Add(dr[dc] != System.DBNull.Value ? dr[dc].ToString() : "");
                    }

                    if (!string.IsNullOrEmpty(string.Join("", values)))
                    {
                        string finalValue = string.Join(";zzz;", values);
                        // Removing a key that is not in the dictionary does nothing, so source
                        // rows with no destination match are simply passed over here.
                        destinationKeyValues.Remove(finalValue);
                    }
                }
            }
        }

        // The remaining rows are copied into a list so the subset step can take single rows out by
        // reference.
        List<System.Data.DataRow> rowsToDelete = destinationKeyValues.Select(x => x.Value).ToList();

        {
            bool isUpdateInsert = context.Operation.Context.MatchedColumns.Count > 0;
            // With MatchedColumns columns present, deletion is limited further. Destination rows are grouped
            // by their subset values, and any group whose subset key is not in the SqlBulkDataTable table is
            // taken out of rowsToDelete.
            if (isUpdateInsert)
            {
                {
                    // Groups every snapshot row by its subset values, including rows already
                    // matched to the source and so absent from rowsToDelete.
                    Dictionary<string, List<System.Data.DataRow>> destinationRowsByKey = new Dictionary<string, List<System.Data.DataRow>>();
                    HashSet<string> updateInsertDestinationKeyValues = new HashSet<string>();

                    if (destinationDataTable.Rows.Count > 0)
                    {
                        foreach (System.Data.DataRow dr in destinationDataTable.Rows)
                        {
                            List<string> values = new List<string>();

                            foreach (System.Data.DataColumn dc in destinationDataTable.Columns)
                            {
                                // Only the SubsetPrefix columns feed the grouping key, in table
                                // column order, which is the MatchedColumns order of the SELECT
                                // list.
                                if (context.Operation.Context.MatchedColumns.Select(x => SubsetOperationBase.SubsetPrefix + x.CollationName).Contains(dc.ColumnName, System.StringComparer.OrdinalIgnoreCase))
                                {
                                    values.Add(dr[dc] != System.DBNull.Value ? dr[dc].ToString() : "");
                                }
                            }

                            List<System.Data.DataRow> list = null;

                            // Unlike the key strings above, an all-empty subset key is not
                            // skipped. Such rows are grouped together under the joined empty
                            // values.
                            string key = string.Join(";zzz;", values);
                            if (destinationRowsByKey.TryGetValue(key, out list))
                            {
                                list.Add(dr);
                            }
                            else
                            {
                                destinationRowsByKey.Add(key, new List<System.Data.DataRow>() { dr });
                            }
                        }
                    }

                    // The columns of SqlBulkDataTable are the SubsetPrefix names in MatchedColumns order. The joined
                    // values line up with the destination grouping key only because both follow
                    // that order.
                    if (updateInsertDestinationDataTable.Rows.Count > 0)
                    {
                        // Each row of SqlBulkDataTable adds its joined subset values to the set,
                        // with null read as empty, the same way the destination grouping key is
                        // built.
                        foreach (System.Data.DataRow dr in updateInsertDestinationDataTable.Rows)
                        {
                            List<string> values = new List<string>();

                            foreach (System.Data.DataColumn dc in updateInsertDestinationDataTable.Columns)
                            {
                                values.Add(dr[dc] != System.DBNull.Value ? dr[dc].ToString() : "");
                            }

                            string finalValue = string.Join(";zzz;", values);
                            if (!updateInsertDestinationKeyValues.Contains(finalValue))
                            {
                                updateInsertDestinationKeyValues.Add(finalValue);
                            }
                        }
                    }

                    // Example: snapshot rows r1 with subset value x and r2 with y, neither found
                    // in the source. If SqlBulkDataTable holds only x, the y group is taken out
                    // and only r1 is deleted.
                    foreach (var item in destinationRowsByKey)
                    {
                        if (!updateInsertDestinationKeyValues.Contains(item.Key))
                        {
                            foreach (var dr in item.Value)
                            {
                                // List.Remove matches by reference. Rows of the group that were
                                // never in rowsToDelete, because the source had their key, are
                                // passed over without error.
                                rowsToDelete.Remove(dr);
                            }
                        }
                    }
                }
            }
        }

        {
            // A non-empty SynchronizeSoftDeleteFormula turns the delete into a BulkUpdate that
            // applies that formula to the selected rows instead of removing them.
            if (!string.IsNullOrEmpty(context.Operation.SynchronizeSoftDeleteFormula))
            {
                // A separate BulkOperation is built on the same connection, batch size and
                // transaction, so its statements run inside the same transaction as the rest of
                // the synchronize.
                GarbeNia.BulkOperation bulk = new GarbeNia.BulkOperation();
                bulk.Connection = context.ConnectionHandle.Connection;
                bulk.BatchSize = context.Operation.BatchSize;
                bulk.Transaction = context.Transaction;
                bulk.DestinationTableName = context.Operation.Context.TargetName;
                bulk.SynchronizeSoftDeleteFormula = context.Operation.SynchronizeSoftDeleteFormula;
                // The data source is the snapshot DataRows themselves, so the column names mapped
                // below must exist in the snapshot table.
                bulk.DataSource = rowsToDelete;
                bulk.InternalOptions.IsBulkUpdateFromSynchronizeSoftDelete = true;

                // Only key columns are mapped and SubsetPrefix columns are skipped, so the
                // mappings cover the same columns that built the key strings.
                foreach (System.Data.DataColumn dc in destinationDataTable.Columns)
                {
                    bool isUpdateInsert = context.Operation.Context.MatchedColumns.Count > 0;
                    if (isUpdateInsert)
                    {
                        if (context.Operation.Context.MatchedColumns.Select(x => SubsetOperationBase.SubsetPrefix + x.CollationName).Contains(dc.ColumnName, System.StringComparer.OrdinalIgnoreCase))
                        {
                            continue;
                        }
                    }

                    bulk.ColumnMappings.Add(dc.ColumnName, true);
                }

                bulk.BulkUpdate();
            }
            else
            {
                // Without a soft-delete formula the same rows are removed with BulkDelete, using
                // the same connection, transaction and key-column mappings as the soft-delete
                // branch.
                GarbeNia.BulkOperation bulk = new GarbeNia.BulkOperation();
                bulk.Connection = context.ConnectionHandle.Connection;
                bulk.BatchSize = context.Operation.BatchSize;
                bulk.Transaction = context.Transaction;
                bulk.DestinationTableName = context.Operation.Context.TargetName;
                bulk.DataSource = rowsToDelete;

                // The same skip of SubsetPrefix columns as in the soft-delete branch keeps the
                // mapping limited to key columns.
                foreach (System.Data.DataColumn dc in destinationDataTable.Columns)
                {
                    bool isUpdateInsert = context.Operation.Context.MatchedColumns.Count > 0;
                    if (isUpdateInsert)
                    {
                        if (context.Operation.Context.MatchedColumns.Select(x => SubsetOperationBase.SubsetPrefix + x.CollationName).Contains(dc.ColumnName, System.StringComparer.OrdinalIgnoreCase))
                        {
                            continue;
                        }
                    }

                    bulk.ColumnMappings.Add(dc.ColumnName, true);
                }

                bulk.BulkDelete();
            }
        }
    }

    #region FutureOperation

    public void OnBeforeExecute(GarbeNia.BulkOperation operation)
    {
    }

    public void DelayBetweenBatches(BulkContext context, GarbeNia.BulkOperation operation)
    {
        {
            // Blocks the calling thread for operation.DelayIntervalValue before returning.
            System.Threading.Thread.Sleep(operation.DelayIntervalValue);
        }
    }

    /// <summary>
    /// Reads per-row output tables from a batch command. Each table holds at most one row, read
    /// from Rows[0], with columns named CollationName plus an inserted or deleted suffix. The
    /// actionName string chooses how tables are laid out. Counts go to AddAffectedRows whether or
    /// not IsAuditEnabled is set.
    /// </summary>
    public void WriteAuditEntries(GarbeNia.BulkOperation operation, System.Data.DataSet dataSet, string actionName)
    {
        if (actionName == "INSERT")
        {
            // There is one output table per inserted row. Both counts are added for every table,
            // even one with no rows, which then gets no audit entry.
            int index = 0;
            while (index < dataSet.Tables.Count)
            {
                operation.AddAffectedRows(GarbeNia.BulkOperation.AffectedRowKind.Affected, 1);
                operation.AddAffectedRows(GarbeNia.BulkOperation.AffectedRowKind.Inserted, 1);

                System.Data.DataRow insertedRow = dataSet.Tables[index].Rows.Count > 0 ? dataSet.Tables[index].Rows[0] : null;

                if (insertedRow != null)
                {
                    // Date is local time from DateTime.Now, taken once per row.
                    var audit = new GarbeNia.AuditEntry
                    {
                        TableName = operation.Context.TargetName,
                        Date = System.DateTime.Now,
                        Action = GarbeNia.AuditActionType.Insert,
                        Values = new List<GarbeNia.AuditEntryItem>()
                    };

                    foreach (var columnMap in operation.Context.InputColumns)
                    {
                        // Every InputColumns column must appear as CollationName plus the inserted
                        // suffix, or the DataRow indexer throws ArgumentException.
                        object value = insertedRow[columnMap.CollationName + "_zzzinserted"];
                        audit.Values.Add(new GarbeNia.AuditEntryItem { ColumnName = columnMap.CollationName, NewValue = value });
                    }

                    // Entries reach AuditBag only when IsAuditEnabled is true.
                    if (operation.IsAuditEnabled)
                    {
                        operation.AuditBag.Add(audit);
                    }
                }

                index += 1;
            }
        }

        if (actionName == "UPDATE")
        {
            int index = 0;
            // Tables come in pairs, deleted then inserted. Example: 6 tables give 3 rows, and the
            // second pair sits at tables 2 and 3. An odd trailing table is not read.
            while (index < dataSet.Tables.Count / 2)
            {
                operation.AddAffectedRows(GarbeNia.BulkOperation.AffectedRowKind.Affected, 1);
                operation.AddAffectedRows(GarbeNia.BulkOperation.AffectedRowKind.Updated, 1);

                System.Data.DataRow deletedRow = dataSet.Tables[index * 2].Rows.Count > 0 ? dataSet.Tables[index * 2].Rows[0] : null;
                System.Data.DataRow insertedRow = dataSet.Tables[index * 2 + 1].Rows.Count > 0 ? dataSet.Tables[index * 2 + 1].Rows[0] : null;

                // An audit entry is written only when both halves of the pair have a row, though
                // the counts above were already added.
                if (deletedRow != null && insertedRow != null)
                {
                    var audit = new GarbeNia.AuditEntry
                    {
                        TableName = operation.Context.TargetName,
                        Date = System.DateTime.Now,
                        Action = GarbeNia.AuditActionType.Update,
                        Values = new List<GarbeNia.AuditEntryItem>()
                    };

                    // Each item carries the value before the update from the deleted table and the
                    // value after it from the inserted table.
                    foreach (var columnMap in operation.Context.InputColumns)
                    {
                        object oldValue = deletedRow[columnMap.CollationName + "_zzzdeleted"];
                        object newValue = insertedRow[columnMap.CollationName + "_zzzinserted"];
                        audit.Values.Add(new GarbeNia.AuditEntryItem { ColumnName = columnMap.CollationName, OldValue = oldValue, NewValue = newValue });
                    }

                    if (operation.IsAuditEnabled)
                    {
                        operation.AuditBag.Add(audit);
                    }
                }

                index += 1;
            }
        }

        if (actionName == "MERGE")
        {
            int index = 0;
            while (index < dataSet.Tables.Count / 2)
            {
                // The same paired layout as UPDATE. Here an empty deleted table marks a row that
                // the merge inserted.
                System.Data.DataRow deletedRow = dataSet.Tables[index * 2].Rows.Count > 0 ? dataSet.Tables[index * 2].Rows[0] : null;
                System.Data.DataRow insertedRow = dataSet.Tables[index * 2 + 1].Rows.Count > 0 ? dataSet.Tables[index * 2 + 1].Rows[0] : null;

                // A pair with no inserted row is skipped entirely: it is neither counted nor
                // audited.
                if (insertedRow != null)
                {
                    // Example: a pair with an empty deleted table and one inserted row is an
                    // insert, and a pair with a row in both is an update.
                    GarbeNia.AuditActionType getType = deletedRow == null ? GarbeNia.AuditActionType.Insert : GarbeNia.AuditActionType.Update;

                    operation.AddAffectedRows(GarbeNia.BulkOperation.AffectedRowKind.Affected, 1);

                    if (getType == GarbeNia.AuditActionType.Update)
                    {
                        operation.AddAffectedRows(GarbeNia.BulkOperation.AffectedRowKind.Updated, 1);
                    }
                    else
                    {
                        operation.AddAffectedRows(GarbeNia.BulkOperation.AffectedRowKind.Inserted, 1);
                    }

                    var audit = new GarbeNia.AuditEntry
                    {
                        TableName = operation.Context.TargetName,
                        Date = System.DateTime.Now,
                        Action = getType,
                        Values = new List<GarbeNia.AuditEntryItem>()
                    };

                    // Insert entries carry only new values, because there is no deleted row to
                    // read old values from.
                    if (getType == GarbeNia.AuditActionType.Insert)
                    {
                        foreach (var columnMap in operation.Context.InputColumns)
                        {
                            object newValue = insertedRow[columnMap.CollationName + "_zzzinserted"];
                            audit.Values.Add(new GarbeNia.AuditEntryItem { ColumnName = columnMap.CollationName, NewValue = newValue });
                        }
                    }
                    else
                    {
                        foreach (var columnMap in operation.Context.InputColumns)
                        {
                            object oldValue = deletedRow[columnMap.CollationName + "_zzzdeleted"];
                            object newValue = insertedRow[columnMap.CollationName + "_zzzinserted"];
                            audit.Values.Add(new GarbeNia.AuditEntryItem { ColumnName = columnMap.CollationName, OldValue = oldValue, NewValue = newValue });
                        }
                    }

                    if (operation.IsAuditEnabled)
                    {
                        operation.AuditBag.Add(audit);
                    }
                }

                index += 1;
            }
        }

        if (actionName == "DELETE")
        {
            int index = 0;
            // There is one output table per deleted row. Counts are added even for an empty table,
            // which gets no audit entry.
            while (index < dataSet.Tables.Count)
            {
                operation.AddAffectedRows(GarbeNia.BulkOperation.AffectedRowKind.Affected, 1);
                operation.AddAffectedRows(GarbeNia.BulkOperation.AffectedRowKind.Deleted, 1);

                System.Data.DataRow deletedRow = dataSet.Tables[index].Rows.Count > 0 ? dataSet.Tables[index].Rows[0] : null;
                if (deletedRow != null)
                {
                    var audit = new GarbeNia.AuditEntry
                    {
                        TableName = operation.Context.TargetName,
                        Date = System.DateTime.Now,
                        Action = GarbeNia.AuditActionType.Delete,
                        Values = new List<GarbeNia.AuditEntryItem>()
                    };

                    foreach (var columnMap in operation.Context.InputColumns)
                    {
                        // Only the deleted suffix is read, so the output needs no inserted columns
                        // for deletes.
                        object oldValue = deletedRow[columnMap.CollationName + "_zzzdeleted"];
                        audit.Values.Add(new GarbeNia.AuditEntryItem { ColumnName = columnMap.CollationName, OldValue = oldValue });
                    }

                    if (operation.IsAuditEnabled)
                    {
                        operation.AuditBag.Add(audit);
                    }
                }

                index += 1;
            }
        }
    }

    #endregion FutureOperation

    public override ConnectionHolder CreateConnectionHandle(BulkContext context)
    {
        // A new ConnectionResolverThird is built from the operation on every call.
        return new ConnectionResolverThird(context.Operation);
    }

    /// <summary>
    /// Runs the command through a DbDataAdapter from DataAdapterFactory, so each result set becomes
    /// one table in the DataSet. When logging is enabled, calls before and after the fill report
    /// the command and the table count.
    /// </summary>
    public virtual System.Data.DataSet FillDataSet(System.Data.Common.DbCommand command, GarbeNia.BulkOperation operation)
    {
        System.Data.DataSet dataSet = new System.Data.DataSet();

        {
            if (operation.IsLoggingEnabled())
            {
                operation.LogCommandExecuting(command);
            }
        }

        using (System.Data.Common.DbDataAdapter dataAdapter = DataAdapterFactory.CreateSqliteAdapterFromCommand(command))
        {
            dataAdapter.Fill(dataSet);
        }

        {
            if (operation.IsLoggingEnabled())
            {
                operation.LogCommandExecuted(command, dataSet.Tables.Count.ToString() + " tables");
            }
        }

        return dataSet;
    }

    /// <summary>
    /// Works like FillDataSet but loads only the first result set into one DataTable, and logs its
    /// row count.
    /// </summary>
    public virtual System.Data.DataTable FillDataTable(
        System.Data.Common.DbCommand command
        , GarbeNia.BulkOperation operation
        , int option = 0
        )
    {
        System.Data.DataTable dataTableResult = new System.Data.DataTable();

        {
            if (operation.IsLoggingEnabled())
            {
                operation.LogCommandExecuting(command);
            }
        }

        using (System.Data.Common.DbDataAdapter dataAdapter = DataAdapterFactory.CreateSqliteAdapterFromCommand(command))
        {
            dataAdapter.Fill(dataTableResult);
        }

        {
            if (operation.IsLoggingEnabled())
            {
                operation.LogCommandExecuted(command, dataTableResult.Rows.Count.ToString() + " rows");
            }
        }

        return dataTableResult;
    }

    /// <summary>
    /// Runs the command as a non-query and returns the count ExecuteNonQuery reports, logging
    /// before and after when logging is enabled.
    /// </summary>
    public virtual int ExecuteCommandCount(
        System.Data.Common.DbCommand command
        , GarbeNia.BulkOperation operation
        , int option = 0
        )
    {
        {
            if (operation.IsLoggingEnabled())
            {
                operation.LogCommandExecuting(command);
            }
        }

        int rows = command.ExecuteNonQuery();

        {
            if (operation.IsLoggingEnabled())
            {
                operation.LogCommandExecuted(command, rows.ToString());
            }
        }

        return rows;
    }

    /// <summary>
    /// Collects the inserted-value rows from batch output and writes each DefaultColumns value back
    /// into the entity at ZZZ_Index in CurrentData. hasDeletedAndInsertedOutput tells whether
    /// tables come in deleted and inserted pairs. The Finish methods pass
    /// RequiresRowsAffectedValidation for it.
    /// </summary>
    internal void CopyGeneratedValues(
        BulkContext context
        , System.Data.DataSet dataSet
        , string actionName
        , bool hasDeletedAndInsertedOutput
        )
    {
        // Stays empty for any action name other than INSERT, UPDATE or MERGE, and then nothing is
        // written back.
        List<System.Data.DataRow> autoSyncRows = new List<System.Data.DataRow>();

        // INSERT output is read as one table per row whatever the paired flag says.
        if (actionName == "INSERT")
        {
            int index = 0;
            while (index < dataSet.Tables.Count)
            {
                System.Data.DataRow insertedRow = dataSet.Tables[index].Rows.Count > 0 ? dataSet.Tables[index].Rows[0] : null;

                if (insertedRow != null)
                {
                    autoSyncRows.Add(insertedRow);
                }

                index += 1;
            }
        }
        else if (actionName == "UPDATE" || actionName == "MERGE")
        {
            // Example: 4 paired tables give inserted rows from tables 1 and 3.
            if (hasDeletedAndInsertedOutput)
            {
                int index = 0;
                while (index < dataSet.Tables.Count / 2)
                {
                    System.Data.DataRow insertedRow = dataSet.Tables[index * 2 + 1].Rows.Count > 0 ? dataSet.Tables[index * 2 + 1].Rows[0] : null;

                    if (insertedRow != null)
                    {
                        autoSyncRows.Add(insertedRow);
                    }

                    index += 1;
                }
            }
            else
            {
                // Without paired output, the first row of every table is taken as an inserted row.
                int index = 0;
                while (index < dataSet.Tables.Count)
                {
                    System.Data.DataRow insertedRow = dataSet.Tables[index].Rows.Count > 0 ? dataSet.Tables[index].Rows[0] : null;

                    if (insertedRow != null)
                    {
                        autoSyncRows.Add(insertedRow);
                    }

                    index += 1;
                }
            }
        }

        GarbeNia.BulkOperation bulk = context.Operation;
        foreach (System.Data.DataRow dr in autoSyncRows)
        {
            // "ZZZ_Index" must come back in the output and must convert to Int32. It addresses the
            // entity inside CurrentData.
            int index = System.Convert.ToInt32(dr["ZZZ_Index"]);
            foreach (var columnMap in bulk.Context.DefaultColumns)
            {
                // Each DefaultColumns column is read as CollationName + "_zzzinserted". The output must
                // project the columns under that suffix.
                object value = dr[columnMap.CollationName + "_zzzinserted"];
                // The value is passed on exactly as read from the row, DBNull included.
                context.CurrentData.SetValue(index, columnMap.Reference, value);
            }
        }
    }

    public override void PrepareDeleteCommand(
        BulkContext context
        , System.Data.Common.DbCommand command
        )
    {
        // The Hooks builder produces the delete command text.
        Hooks.BuildDeleteCommand(context, command);
    }

    public override void BindDeleteParameters(
        BulkContext context
        , System.Data.Common.DbCommand command
        )
    {
        // The Hooks builder binds the delete parameter values for each batch.
        Hooks.SetDeleteValues(context, command);
    }

    /// <summary>
    /// The command's result sets are read only when audit validation is on, or when DefaultColumns is
    /// non-empty and the action is not Delete. Otherwise the command runs as a plain non-query.
    /// </summary>
    public override void FinishDeleteCommand(
        BulkContext context
        , System.Data.Common.DbCommand command
        )
    {
        // dataSet stays null when the non-query path runs.
        System.Data.DataSet dataSet = default(System.Data.DataSet);
        if (context.Operation.RequiresRowsAffectedValidation ||
            (context.Operation.Context.DefaultColumns.Count > 0 && context.Operation.ActionType != GarbeNia.BulkOperationActionType.Delete))
        {
            dataSet = FillDataSet(command, context.Operation);

            if (context.Operation.RequiresRowsAffectedValidation)
            {
                WriteAuditEntries(context.Operation, dataSet, "DELETE");
            }

            if (context.Operation.ActionType != GarbeNia.BulkOperationActionType.Delete &&
                context.Operation.Context.DefaultColumns.Count > 0)
            {
                // With DELETE as the action name, CopyGeneratedValues collects no rows, so this
                // call writes nothing back.
                CopyGeneratedValues(context, dataSet, "DELETE", context.Operation.RequiresRowsAffectedValidation);
            }
        }
        else
        {
            // This plain execution path runs when neither audit output nor generated values are
            // needed.
            ExecuteCommandCount(command, context.Operation, 0);
        }
    }

    public override void PrepareInsertCommand(
        BulkContext context
        , System.Data.Common.DbCommand command
        )
    {
        Hooks.BuildInsertCommand(context, command);
    }

    public override void BindInsertParameters(
        BulkContext context
        , System.Data.Common.DbCommand command
        )
    {
        Hooks.SetInsertValues(context, command);
    }

    /// <summary>
    /// Follows the same choice between reading result sets and a plain non-query as
    /// FinishDeleteCommand, with INSERT output read as one table per row.
    /// </summary>
    public override void FinishInsertCommand(
        BulkContext context
        , System.Data.Common.DbCommand command
        )
    {
        System.Data.DataSet dataSet = default(System.Data.DataSet);
        if (context.Operation.RequiresRowsAffectedValidation ||
            (context.Operation.Context.DefaultColumns.Count > 0 && context.Operation.ActionType != GarbeNia.BulkOperationActionType.Delete))
        {
            dataSet = FillDataSet(command, context.Operation);

            if (context.Operation.RequiresRowsAffectedValidation)
            {
                WriteAuditEntries(context.Operation, dataSet, "INSERT");
            }

            if (context.Operation.ActionType != GarbeNia.BulkOperationActionType.Delete &&
                context.Operation.Context.DefaultColumns.Count > 0)
            {
                // RequiresRowsAffectedValidation is passed as the paired flag, but the INSERT
                // branch reads every table either way.
                CopyGeneratedValues(context, dataSet, "INSERT", context.Operation.RequiresRowsAffectedValidation);
            }
        }
        else
        {
            ExecuteCommandCount(command, context.Operation, 0);
        }
    }

    public override void PrepareMergeCommand(
        BulkContext context
        , System.Data.Common.DbCommand command
        )
    {
        // The Hooks builder produces the merge command text used by synchronize.
        Hooks.BuildMergeCommand(context, command);
    }

    public override void BindMergeParameters(
        BulkContext context
        , System.Data.Common.DbCommand command
        )
    {
        // Merge parameters are bound through SetSynchronizeValues on the Hooks builder.
        Hooks.SetSynchronizeValues(context, command);
    }

    /// <summary>
    /// Merge output is read in deleted and inserted pairs when audit output is read.
    /// WriteAuditEntries tells inserts from updates by an empty deleted table.
    /// </summary>
    public override void FinishMergeCommand(
        BulkContext context
        , System.Data.Common.DbCommand command
        )
    {
        System.Data.DataSet dataSet = default(System.Data.DataSet);
        if (context.Operation.RequiresRowsAffectedValidation ||
            (context.Operation.Context.DefaultColumns.Count > 0 && context.Operation.ActionType != GarbeNia.BulkOperationActionType.Delete))
        {
            dataSet = FillDataSet(command, context.Operation);

            if (context.Operation.RequiresRowsAffectedValidation)
            {
                WriteAuditEntries(context.Operation, dataSet, "MERGE");
            }

            if (context.Operation.ActionType != GarbeNia.BulkOperationActionType.Delete &&
                context.Operation.Context.DefaultColumns.Count > 0)
            {
                // When RequiresRowsAffectedValidation is false, the output is read as one table
                // per row instead of in pairs.
                CopyGeneratedValues(context, dataSet, "MERGE", context.Operation.RequiresRowsAffectedValidation);
            }
        }
        else
        {
            ExecuteCommandCount(command, context.Operation, 0);
        }
    }

    public override void PrepareUpdateCommand(
        BulkContext context
        , System.Data.Common.DbCommand command
        )
    {
        Hooks.BuildUpdateCommand(context, command);
    }

    public override void BindUpdateParameters(
        BulkContext context
        , System.Data.Common.DbCommand command
        )
    {
        Hooks.SetUpdateValues(context, command);
    }

    /// <summary>
    /// Update output pairs a deleted table with an inserted table for each row whenever
    /// RequiresRowsAffectedValidation is true.
    /// </summary>
    public override void FinishUpdateCommand(
        BulkContext context
        , System.Data.Common.DbCommand command
        )
    {
        System.Data.DataSet dataSet = default(System.Data.DataSet);
        if (context.Operation.RequiresRowsAffectedValidation ||
            (context.Operation.Context.DefaultColumns.Count > 0 && context.Operation.ActionType != GarbeNia.BulkOperationActionType.Delete))
        {
            dataSet = FillDataSet(command, context.Operation);

            if (context.Operation.RequiresRowsAffectedValidation)
            {
                WriteAuditEntries(context.Operation, dataSet, "UPDATE");
            }

            if (context.Operation.ActionType != GarbeNia.BulkOperationActionType.Delete &&
                context.Operation.Context.DefaultColumns.Count > 0)
            {
                // The paired flag decides whether inserted rows come from every second table or
                // from every table.
                CopyGeneratedValues(context, dataSet, "UPDATE", context.Operation.RequiresRowsAffectedValidation);
            }
        }
        else
        {
            ExecuteCommandCount(command, context.Operation, 0);
        }
    }




    /// <summary>
    /// One SQL builder instance serves every Prepare and Bind override. Replacing it changes how
    /// all four command kinds are built and bound.
    /// </summary>
    internal BulkSqlBuilder Hooks = new BulkSqlBuilder();
}
