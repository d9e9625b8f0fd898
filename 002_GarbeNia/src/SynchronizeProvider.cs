/*
 * Runs the provider side of a bulk operation: hooks that build, bind and run insert, update, merge
 * and delete commands, plus a synchronize step that hard-deletes or soft-deletes destination rows
 * whose keys are absent from the source. OnActionStarting must run before OnSynchronizeCompleted,
 * because it creates the SourceTable, SubsetTable and DestinationTable on the OperationContext
 * that the second method casts and reads. Each After*Command hook either just executes its command
 * or reads the command's result sets into a DataSet. AddAuditEntries turns that DataSet into row
 * counters and audit entries, and WriteBackIdentityValues copies values from it into the source by
 * ZZZ_Index. The synchronize deletion is handed to a nested BulkOperation on the same connection
 * and transaction.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using GarbeNia;

/// <summary>
/// The overrides plug into BulkOperationExecutor2; building the SQL text and binding values is
/// delegated to the single CommandBuilder, while this class decides how each command is run and how
/// its results are consumed.
/// </summary>
internal class SynchronizeProvider : BulkOperationExecutor2
{
    /// <summary>
    /// One builder instance serves every Prepare*Command and Bind*Parameters override, so any state
    /// it keeps is shared across command kinds.
    /// </summary>
    internal BulkCommandBuilder3 CommandBuilder = new BulkCommandBuilder3();

    public SynchronizeProvider()
    {
    }

    /// <summary>
    /// Builds the key tables used later by OnSynchronizeCompleted and loads the destination's
    /// existing keys. SourceTable gets only the primary-key columns and starts empty; SubsetTable
    /// exists only when synchronize keys are set. DestinationTable holds the destination rows.
    /// </summary>
    public override void OnActionStarting(OperationContext i)
    {
        DbCommand changeCommand = default;
        System.Data.DataTable cache = default;
        // This one flag decides both whether SubsetTable is created and whether the
        // synchronize-key columns are added to the SELECT below.
        bool hasSynchronizeKeys = i.BulkOperation.context.SynchronizeKeys.Count > 0;

        var sourceKeys = new System.Data.DataTable();
        i.SourceTable = sourceKeys;

        // DataTable.Columns.Add(name) creates a string column, so these key columns hold text;
        // columns follow PrimaryKeyColumns order, which the key comparison in
        // OnSynchronizeCompleted relies on.
        foreach (var x in i.BulkOperation.context.PrimaryKeyColumns)
            sourceKeys.Columns.Add(x.Name);

        if (hasSynchronizeKeys)
        {
            var synchronizeKeys = new System.Data.DataTable();

            // The SubsetPrefix names match the aliases used in the SELECT below, so in
            // DestinationTable the subset columns can be told apart from primary-key columns by
            // name.
            foreach (var x in i.BulkOperation.context.SynchronizeKeys)
                synchronizeKeys.Columns.Add(BulkTableProvider.SubsetPrefix + x.Name);

            i.SubsetTable = synchronizeKeys;
        }

        // The @(Model...) tokens are plain text placeholders filled by string Replace below; none
        // of them becomes a command parameter.
        var commandText = "SELECT DISTINCT @(Model.PrimaryKeys) FROM @(Model.DestinationTable) DestinationTable @(Model.DestinationTableFilterFormula)";

        var primaryKeysSQL = String.Join(", ", i.BulkOperation.context.PrimaryKeyColumns.Select(x => x.Name));
        // Example: primary keys Id, TenantId and synchronize key Region give "Id, TenantId, Region
        // AS " + SubsetPrefix + "Region"; with no synchronize keys only "Id, TenantId" is
        // selected.
        primaryKeysSQL += (!hasSynchronizeKeys) ? "" : ", " + String.Join(", ", i.BulkOperation.context.SynchronizeKeys.Select(x => x.Name + " AS " + BulkTableProvider.SubsetPrefix + x.Name));
        // An empty or null formula adds no WHERE clause; otherwise the formula text is appended
        // verbatim after WHERE, e.g. "IsActive = 1" becomes "WHERE IsActive = 1".
        var destinationTableFilterFormula = (String.IsNullOrEmpty(i.BulkOperation.SynchronizeDeleteDestinationTableFilterFormula) == true) ?
                                "" : "WHERE " + i.BulkOperation.SynchronizeDeleteDestinationTableFilterFormula;

        // The destination table is aliased DestinationTable in the FROM clause, so a filter
        // formula can refer to its columns through that alias.
        commandText = commandText
                            .Replace("@(Model.PrimaryKeys)", primaryKeysSQL)
                            .Replace("@(Model.DestinationTable)", i.BulkOperation.context.DestinationTableName)
                            .Replace("@(Model.DestinationTableFilterFormula)", destinationTableFilterFormula);

        // The command reuses the operation's connection and transaction, so the key read runs
        // inside the same transaction as the rest of the bulk work.
        changeCommand = i.ConnectionScope.Connection.CreateCommand();
        changeCommand.CommandTimeout = i.BulkOperation.context.CommandTimeout;
        changeCommand.Transaction = i.Transaction;
        changeCommand.CommandText = commandText;

        // DISTINCT applies to the whole selected column list, primary keys plus subset aliases
        // together.
        cache = FetchDataTable(changeCommand, i.BulkOperation, 0);
        i.DestinationTable = cache;
    }

    /// <summary>
    /// Computes the destination rows to remove. It takes every loaded destination row, drops those
    /// whose primary key appears in SourceTable, and, with synchronize keys, also drops rows whose
    /// subset never appears in SubsetTable. The rest are soft-deleted or hard-deleted.
    /// </summary>
    public override void OnSynchronizeCompleted(OperationContext i)
    {
        // Despite its name, destinationAll holds SourceTable, the source keys; destinationLoad
        // holds the rows read from the destination in OnActionStarting.
        System.Data.DataTable destinationAll = (System.Data.DataTable)i.SourceTable;
        System.Data.DataTable destinationLoad = (System.Data.DataTable)i.DestinationTable;
        System.Data.DataTable destinationSynchronizeLoad = null;

        if (i.BulkOperation.context.SynchronizeKeys.Count > 0)
            destinationSynchronizeLoad = (System.Data.DataTable)i.SubsetTable;

        // Maps each destination row's composite primary-key string to that row; Dictionary.Add
        // throws ArgumentException if two destination rows produce the same key string.
        var distinctValues = new Dictionary<string, System.Data.DataRow>();
        List<System.Data.DataRow> bulkRows;

        if (destinationLoad.Rows.Count > 0)
        {
            foreach (System.Data.DataRow x in destinationLoad.Rows)
            {
                var values = new List<string>();

                foreach (System.Data.DataColumn y in destinationLoad.Columns)
                {
                    // Subset columns are skipped here so the key matches the primary-key-only
                    // layout of SourceTable. Without the skip, no destination key would ever equal
                    // a source key.
                    if (i.BulkOperation.context.SynchronizeKeys.Count > 0 &&
                            i.BulkOperation.context.SynchronizeKeys.Select(z => BulkTableProvider.SubsetPrefix + z.Name).Contains(y.ColumnName, StringComparer.OrdinalIgnoreCase))
                        continue;

                    // Each value is compared as text: DBNull becomes an empty string and other
                    // values use ToString, so a key of Id=5 and TenantId=null yields values "5"
                    // and "".
                    values.Add(x[y] != DBNull.Value ? x[y].ToString() : "");
                }

                // ignore non set value of primary keys
                var valuesJoint = String.Join("", values);

                // A row whose key parts are all null or empty joins to "" and is skipped, so such
                // a row is never a deletion candidate.
                if (String.IsNullOrEmpty(valuesJoint))
                    continue;

                // The separator keeps different splits apart: values ("1","23") give "1;zzz;23"
                // while ("12","3") give "12;zzz;3", whereas plain joining would make both "123".
                var distinctKey = String.Join(";zzz;", values);

                distinctValues.Add(distinctKey, x);
            }
        }

        if (destinationAll.Rows.Count > 0)
        {
            // Every source key removes the matching destination entry; what remains in
            // distinctValues are destination rows with no matching source key.
            foreach (System.Data.DataRow x in destinationAll.Rows)
            {
                var values = new List<string>();

                // SourceTable has only primary-key columns, in PrimaryKeys order. Its keys
                // therefore line up with the destination keys built above.
                foreach (System.Data.DataColumn y in destinationAll.Columns)
                {
                    values.Add(x[y] != DBNull.Value ? x[y].ToString() : "");
                }

                // ignore non set value of primary keys
                var valuesJoint = String.Join("", values);

                if (String.IsNullOrEmpty(valuesJoint))
                    continue;

                var distinctKey = String.Join(";zzz;", values);

                // Dictionary.Remove on a missing key does nothing, so source keys that are not yet
                // in the destination are simply ignored.
                distinctValues.Remove(distinctKey);
            }
        }

        // bulkRows now holds the deletion candidates; with no synchronize keys this is the final
        // list passed to the delete or soft-delete.
        bulkRows = distinctValues.Select(x => x.Value).ToList();

        // Narrows the candidates to subsets present in the source. Example: SubsetTable holds only
        // Region North; unmatched destination rows for North stay in bulkRows, while unmatched
        // rows for South are removed and left untouched.
        if (i.BulkOperation.context.SynchronizeKeys.Count > 0)
        {
            Dictionary<string, List<System.Data.DataRow>> distinctSynchronizeValues;
            HashSet<string> distinctAllValues;

            // distinctSynchronizeValues groups destination rows by their subset key;
            // distinctAllValues collects the subset keys seen in SubsetTable.
            distinctSynchronizeValues = new Dictionary<string, List<System.Data.DataRow>>();
            distinctAllValues = new HashSet<string>();

            if (destinationLoad.Rows.Count > 0)
            {
                foreach (System.Data.DataRow x in destinationLoad.Rows)
                {
                    var values = new List<string>();

                    foreach (System.Data.DataColumn y in destinationLoad.Columns)
                    {
                        // This key uses only the subset columns, in destination column order. It
                        // has to match the column order of SubsetTable, which was built in
                        // SynchronizeKeys order.
                        if (i.BulkOperation.context.SynchronizeKeys.Select(z => BulkTableProvider.SubsetPrefix + z.Name).Contains(y.ColumnName, StringComparer.OrdinalIgnoreCase))
                            values.Add(x[y] != DBNull.Value ? x[y].ToString() : "");
                    }

                    // Unlike the primary-key pass, null subset values are not skipped: they become
                    // "" and still form a key, so a null subset matches only a null subset in
                    // SubsetTable.
                    List<System.Data.DataRow> rows = null;
                    var distinctKey = String.Join(";zzz;", values);

                    // Rows sharing a subset key are collected in one list, so a whole group can
                    // later be removed from bulkRows at once.
                    if (distinctSynchronizeValues.TryGetValue(distinctKey, out rows))
                        rows.Add(x);
                    else
                        distinctSynchronizeValues.Add(distinctKey, new List<System.Data.DataRow> { x });
                }
            }

            // destinationSynchronizeLoad is non-null here because this branch runs only when
            // SynchronizeKeys is non-empty, the same condition used when reading SubsetTable.
            if (destinationSynchronizeLoad.Rows.Count > 0)
            {
                foreach (System.Data.DataRow x in destinationSynchronizeLoad.Rows)
                {
                    var values = new List<string>();

                    foreach (System.Data.DataColumn y in destinationSynchronizeLoad.Columns)
                    {
                        // SubsetTable values are turned into text the same way as destination
                        // values, DBNull to "" and others through ToString, so equal values
                        // produce equal keys.
                        values.Add(x[y] != DBNull.Value ? x[y].ToString() : "");
                    }

                    var distinctKey = String.Join(";zzz;", values);

                    if (!distinctAllValues.Contains(distinctKey))
                        distinctAllValues.Add(distinctKey);
                }
            }

            // Any destination subset group whose key never appears in SubsetTable is dropped from
            // bulkRows; List.Remove matches by reference and ignores rows that were not
            // candidates.
            foreach (var row2 in distinctSynchronizeValues)
            {
                if (!distinctAllValues.Contains(row2.Key))
                {
                    foreach (var row in row2.Value)
                        bulkRows.Remove(row);
                }
            }
        }

        // Bulk delete synchronize

        // SoftDelete
        if (!String.IsNullOrEmpty(i.BulkOperation.SynchronizeSoftDeleteFormula))
        {
            // The nested operation shares the outer connection, transaction and batch size, so the
            // soft-delete commits or rolls back with the outer work.
            var bulk = new BulkOperation();

            bulk.Transaction = i.Transaction;
            bulk.SynchronizeSoftDeleteFormula = i.BulkOperation.SynchronizeSoftDeleteFormula;
            bulk.BatchSize = i.BulkOperation.BatchSize;
            // This flag marks the nested BulkUpdate as coming from a synchronize soft-delete,
            // alongside the formula copied above.
            bulk.InternalOptions.IsBulkUpdateFromSynchronizeSoftDelete = true;

            bulk.Connection = i.ConnectionScope.Connection;
            // The data source is the list of DataRow objects taken from DestinationTable, so their
            // column names must match the mappings added below.
            bulk.DataSource = bulkRows;
            bulk.DestinationTableName = i.BulkOperation.context.DestinationTableName;

            // Subset columns are skipped, so only the primary-key columns of DestinationTable are
            // mapped, each with the flag true; the hard-delete path maps the same columns.
            foreach (System.Data.DataColumn x in destinationLoad.Columns)
            {
                if (i.BulkOperation.context.SynchronizeKeys.Count > 0 &&
                        i.BulkOperation.context.SynchronizeKeys.Select(y => BulkTableProvider.SubsetPrefix + y.Name).Contains(x.ColumnName, StringComparer.OrdinalIgnoreCase))
                    continue;

                bulk.ColumnMappings.Add(x.ColumnName, true);
            }

            bulk.BulkUpdate();

            return;
        }

        // HardDelete
        var bulk2 = new BulkOperation();

        bulk2.BatchSize = i.BulkOperation.BatchSize;
        bulk2.Transaction = i.Transaction;

        bulk2.Connection = i.ConnectionScope.Connection;
        bulk2.DataSource = bulkRows;
        bulk2.DestinationTableName = i.BulkOperation.context.DestinationTableName;

        foreach (System.Data.DataColumn x in destinationLoad.Columns)
        {
            if (i.BulkOperation.context.SynchronizeKeys.Count > 0 &&
                    i.BulkOperation.context.SynchronizeKeys.Select(y => BulkTableProvider.SubsetPrefix + y.Name).Contains(x.ColumnName, StringComparer.OrdinalIgnoreCase))
                continue;

            bulk2.ColumnMappings.Add(x.ColumnName, true);
        }

        bulk2.BulkDelete();
    }

    public void ClearState(BulkOperation i)
    {
    }

    /// <summary>
    /// Blocks the calling thread for the operation's BatchDelayInterval.
    /// </summary>
    public void SleepBetweenBatches(OperationContext i, BulkOperation s)
    {
        System.Threading.Thread.Sleep(s.BatchDelayInterval);
    }

    /// <summary>
    /// Expects one result table per affected row: INSERT and DELETE give one table each, while
    /// UPDATE and MERGE give pairs of deleted then inserted tables. Column values are read under
    /// the audit column's Name plus the _zzzinserted or _zzzdeleted suffix, and each entry records
    /// them under the column's DestinationName.
    /// </summary>
    public void AddAuditEntries(BulkOperation i, System.Data.DataSet s, string sqlOperation)
    {
        if (sqlOperation == "INSERT")
        {
            // For INSERT the counters grow once per table, even when a table has no row and
            // therefore produces no audit entry.
            for (int index = 0; index < s.Tables.Count; ++index)
            {
                i.SetRowsAffected(NotificationType.CurrentTableRowsAffected, 1);
                i.SetRowsAffected(NotificationType.CurrentTableRowsAffectedInserted, 1);

                var insertedRow = s.Tables[index].Rows.Count > 0 ? s.Tables[index].Rows[0] : null;

                if (insertedRow != null)
                {
                    var entry = new AuditEntry { TableName = i.context.DestinationTableName, Date = DateTime.Now, Action = AuditActionType.Insert, Values = new List<AuditEntryItem>() };

                    foreach (var col in i.context.AuditColumns)
                    {
                        // The DataRow string indexer throws ArgumentException when the result set
                        // lacks the suffixed column, so every audit column must be present in the
                        // output.
                        var newValue = insertedRow[col.Name + "_zzzinserted"];
                        entry.Values.Add(new AuditEntryItem { ColumnName = col.DestinationName, NewValue = newValue });
                    }

                    // Counters are updated even when UseAudit is false; only the entry
                    // list depends on it.
                    if (i.UseAudit)
                        i.AuditEntries.Add(entry);
                }
            }

            return;
        }

        if (sqlOperation == "UPDATE")
        {
            // Integer division pairs the tables: with 6 tables, index 2 reads tables 4 and 5; with
            // an odd count the last table is never read.
            for (int index = 0; index < s.Tables.Count / 2; ++index)
            {
                i.SetRowsAffected(NotificationType.CurrentTableRowsAffected, 1);
                i.SetRowsAffected(NotificationType.CurrentTableRowsAffectedUpdated, 1);

                var deletedRow = s.Tables[index * 2].Rows.Count > 0 ? s.Tables[index * 2].Rows[0] : null;
                var insertedRow = s.Tables[(index * 2) + 1].Rows.Count > 0 ? s.Tables[(index * 2) + 1].Rows[0] : null;

                // An entry needs both halves of the pair; if either table is empty, only the
                // counters change.
                if (deletedRow != null && insertedRow != null)
                {
                    var entry = new AuditEntry { TableName = i.context.DestinationTableName, Date = DateTime.Now, Action = AuditActionType.Update, Values = new List<AuditEntryItem>() };

                    foreach (var col in i.context.AuditColumns)
                    {
                        var oldValue = deletedRow[col.Name + "_zzzdeleted"];
                        var newValue = insertedRow[col.Name + "_zzzinserted"];
                        entry.Values.Add(new AuditEntryItem { ColumnName = col.DestinationName, OldValue = oldValue, NewValue = newValue });
                    }

                    if (i.UseAudit)
                        i.AuditEntries.Add(entry);
                }
            }

            return;
        }

        if (sqlOperation == "MERGE")
        {
            for (int index = 0; index < s.Tables.Count / 2; ++index)
            {
                // MERGE counts nothing for a pair whose inserted table is empty.
                var deletedRow = s.Tables[index * 2].Rows.Count > 0 ? s.Tables[index * 2].Rows[0] : null;
                var insertedRow = s.Tables[(index * 2) + 1].Rows.Count > 0 ? s.Tables[(index * 2) + 1].Rows[0] : null;

                if (insertedRow != null)
                {
                    // An empty deleted table means the merge inserted the row; otherwise an
                    // existing row was updated, which decides both the counter and whether old
                    // values are recorded.
                    var action = deletedRow == null ? AuditActionType.Insert : AuditActionType.Update;

                    i.SetRowsAffected(NotificationType.CurrentTableRowsAffected, 1);

                    if (action == AuditActionType.Update)
                        i.SetRowsAffected(NotificationType.CurrentTableRowsAffectedUpdated, 1);
                    else
                        i.SetRowsAffected(NotificationType.CurrentTableRowsAffectedInserted, 1);

                    var entry = new AuditEntry { TableName = i.context.DestinationTableName, Date = DateTime.Now, Action = action, Values = new List<AuditEntryItem>() };

                    if (action == AuditActionType.Insert)
                    {
                        foreach (var col in i.context.AuditColumns)
                        {
                            var newValue = insertedRow[col.Name + "_zzzinserted"];
                            entry.Values.Add(new AuditEntryItem { ColumnName = col.DestinationName, NewValue = newValue });
                        }
                    }
                    else
                    {
                        foreach (var col in i.context.AuditColumns)
                        {
                            var oldValue = deletedRow[col.Name + "_zzzdeleted"];
                            var newValue = insertedRow[col.Name + "_zzzinserted"];
                            entry.Values.Add(new AuditEntryItem { ColumnName = col.DestinationName, OldValue = oldValue, NewValue = newValue });
                        }
                    }

                    if (i.UseAudit)
                        i.AuditEntries.Add(entry);
                }
            }

            return;
        }

        // For DELETE only the deleted image exists, so entries carry OldValue alone; any
        // sqlOperation other than the four handled strings changes nothing.
        if (sqlOperation == "DELETE")
        {
            for (int index = 0; index < s.Tables.Count; ++index)
            {
                i.SetRowsAffected(NotificationType.CurrentTableRowsAffected, 1);
                i.SetRowsAffected(NotificationType.CurrentTableRowsAffectedDeleted, 1);

                var deletedRow = s.Tables[index].Rows.Count > 0 ? s.Tables[index].Rows[0] : null;

                if (deletedRow != null)
                {
                    var entry = new AuditEntry { TableName = i.context.DestinationTableName, Date = DateTime.Now, Action = AuditActionType.Delete, Values = new List<AuditEntryItem>() };

                    foreach (var col in i.context.AuditColumns)
                    {
                        var oldValue = deletedRow[col.Name + "_zzzdeleted"];
                        entry.Values.Add(new AuditEntryItem { ColumnName = col.DestinationName, OldValue = oldValue });
                    }

                    if (i.UseAudit)
                        i.AuditEntries.Add(entry);
                }
            }
        }
    }

    public override DisposableConnectionBase CreateSessionContext(OperationContext i)
    {
        // Each operation context gets a new ConnectionHolder built from its BulkOperation.
        return new ConnectionHolder(i.BulkOperation);
    }

    /// <summary>
    /// Fills one DataSet table per result set the command returns; logging happens before and after
    /// only when ShouldUseStopwatchTiming is true, and the adapter is disposed after Fill.
    /// </summary>
    public virtual System.Data.DataSet FetchDataSet(DbCommand i, BulkOperation s)
    {
        var result = new System.Data.DataSet();

        if (s.ShouldUseStopwatchTiming())
            s.Log_AddLogExecutingSqlCommand(i);
        using (var da = ProviderAdapterFactory.CreateSQLiteAdapter(i))
            da.Fill(result);
        if (s.ShouldUseStopwatchTiming())
            s.Log_AddLogExecutedSqlCommand(i, result.Tables.Count.ToString() + " tables");

        return result;
    }

    /// <summary>
    /// DataAdapter.Fill(DataTable) loads only the first result set; the log line reports its row
    /// count.
    /// </summary>
    public virtual System.Data.DataTable FetchDataTable(DbCommand i, BulkOperation s, int loops = 0)
    {
        var result = new System.Data.DataTable();

        if (s.ShouldUseStopwatchTiming())
            s.Log_AddLogExecutingSqlCommand(i);
        using (var da = ProviderAdapterFactory.CreateSQLiteAdapter(i))
            da.Fill(result);
        if (s.ShouldUseStopwatchTiming())
            s.Log_AddLogExecutedSqlCommand(i, result.Rows.Count.ToString() + " rows");

        return result;
    }

    /// <summary>
    /// Returns the ExecuteNonQuery count, which the log records as text.
    /// </summary>
    public virtual int ExecuteCommand(DbCommand i, BulkOperation s, int loops = 0)
    {
        if (s.ShouldUseStopwatchTiming())
            s.Log_AddLogExecutingSqlCommand(i);
        var result = i.ExecuteNonQuery();
        if (s.ShouldUseStopwatchTiming())
            s.Log_AddLogExecutedSqlCommand(i, result.ToString());

        return result;
    }

    internal void WriteBackIdentityValues(OperationContext i, System.Data.DataSet s, string sqlOperation, bool useAudit)
    {
        // Collects the first row of each relevant result table, then copies OutputMappings values
        // from those rows back into the source.
        var rows = new List<System.Data.DataRow>();

        // Each INSERT table holds one row; empty tables are skipped, and any other operation name,
        // such as "DELETE", collects no rows, so nothing is written back.
        if (sqlOperation == "INSERT")
            // insert
            for (int index = 0; index < s.Tables.Count; ++index)
            {
                var table = s.Tables[index].Rows.Count > 0 ? s.Tables[index].Rows[0] : null;

                if (table != null)
                    rows.Add(table);
            }
        else if (sqlOperation == "UPDATE" || sqlOperation == "MERGE")
        {
            // update or merge
            if (useAudit == true)
            {
                // deleted and inserted tables come in pairs, take the inserted one
                for (int index = 0; index < s.Tables.Count / 2; ++index)
                {
                    // With audit on, tables come in deleted/inserted pairs, so only odd-numbered
                    // tables are read: 4 tables give tables 1 and 3.
                    var table2 = s.Tables[(index * 2) + 1].Rows.Count > 0 ? s.Tables[(index * 2) + 1].Rows[0] : null;

                    if (table2 != null)
                        rows.Add(table2);
                }
            }
            else
            {
                // Without audit each table holds only the inserted image, so every table is read.
                for (int index = 0; index < s.Tables.Count; ++index)
                {
                    var table2 = s.Tables[index].Rows.Count > 0 ? s.Tables[index].Rows[0] : null;

                    if (table2 != null)
                        rows.Add(table2);
                }
            }
        }

        var root = i.BulkOperation;

        foreach (var row in rows)
        {
            // ZZZ_Index is the row's position in the source, which tells SetValue which source
            // item receives the values.
            var indexOfRow = Convert.ToInt32(row["ZZZ_Index"]);

            foreach (var col in root.context.OutputMappings)
            {
                // Output values are always read from the _zzzinserted column, i.e. the value after
                // the command ran.
                var value = row[col.Name + "_zzzinserted"];

                i.Source.SetValue(indexOfRow, col.Accessor, value);
            }
        }
    }

    public override void PrepareDeleteCommand(OperationContext i, DbCommand s)
    {
        // The SQL text is built into s here; the After*Command hooks execute s in whatever state
        // Prepare and Bind have left it.
        CommandBuilder.BuildDeleteCommand(i, s);
    }

    public override void BindDeleteParameters(OperationContext i, DbCommand s)
    {
        // Delete commands are bound with key values only.
        CommandBuilder.AssignKeyValues(i, s);
    }

    public override void AfterDeleteCommand(OperationContext i, DbCommand s)
    {
        DataSet ds = default;

        // Fast path: with audit off and either no output mappings or a delete action, no result
        // set is needed, so the command only runs as a non-query; e.g. UseAudit false with two
        // output mappings on an insert action takes the DataSet path below.
        if (i.BulkOperation.UseAudit == false &&
                (i.BulkOperation.context.OutputMappings.Count <= 0 || i.BulkOperation.ActionType == BulkOperationActionType.Delete))
        {
            ExecuteCommand(s, i.BulkOperation, 0);
            return;
        }

        // Reading through a DataSet keeps every result table, which AddAuditEntries and
        // WriteBackIdentityValues then index by position.
        ds = FetchDataSet(s, i.BulkOperation);

        if (i.BulkOperation.UseAudit)
            AddAuditEntries(i.BulkOperation, ds, "DELETE");

        // Write-back is skipped for delete actions even though the DataSet was fetched for
        // auditing.
        if (i.BulkOperation.context.OutputMappings.Count > 0 && i.BulkOperation.ActionType != BulkOperationActionType.Delete)
            WriteBackIdentityValues(i, ds, "DELETE", i.BulkOperation.UseAudit);
    }

    public override void PrepareInsertCommand(OperationContext i, DbCommand s)
    {
        // The insert command text comes from the shared CommandBuilder.
        CommandBuilder.BuildInsertCommand(i, s);
    }

    public override void BindInsertParameters(OperationContext i, DbCommand s)
    {
        // Insert commands are bound with the values to insert.
        CommandBuilder.AssignInsertValues(i, s);
    }

    public override void AfterInsertCommand(OperationContext i, DbCommand s)
    {
        DataSet ds = default;

        // Same fast-path rule as AfterDeleteCommand, including the check for a delete action.
        if (i.BulkOperation.UseAudit == false &&
                (i.BulkOperation.context.OutputMappings.Count <= 0 || i.BulkOperation.ActionType == BulkOperationActionType.Delete))
        {
            ExecuteCommand(s, i.BulkOperation, 0);
            return;
        }

        ds = FetchDataSet(s, i.BulkOperation);

        if (i.BulkOperation.UseAudit)
            AddAuditEntries(i.BulkOperation, ds, "INSERT");

        // With output mappings on a non-delete action, the values read back are copied into the
        // source rows.
        if (i.BulkOperation.context.OutputMappings.Count > 0 && i.BulkOperation.ActionType != BulkOperationActionType.Delete)
            WriteBackIdentityValues(i, ds, "INSERT", i.BulkOperation.UseAudit);
    }

    public override void PrepareMergeCommand(OperationContext i, DbCommand s)
    {
        // The merge command text comes from the shared CommandBuilder.
        CommandBuilder.BuildMergeCommand(i, s);
    }

    public override void BindMergeParameters(OperationContext i, DbCommand s)
    {
        // Merge commands are bound through AssignSynchronizeValues rather than a merge-specific
        // binder.
        CommandBuilder.AssignSynchronizeValues(i, s);
    }

    public override void AfterMergeCommand(OperationContext i, DbCommand s)
    {
        DataSet ds = default;

        // Same fast-path rule as the other After hooks; otherwise MERGE results are read as
        // deleted/inserted pairs.
        if (i.BulkOperation.UseAudit == false &&
                (i.BulkOperation.context.OutputMappings.Count <= 0 || i.BulkOperation.ActionType == BulkOperationActionType.Delete))
        {
            ExecuteCommand(s, i.BulkOperation, 0);
            return;
        }

        ds = FetchDataSet(s, i.BulkOperation);

        if (i.BulkOperation.UseAudit)
            AddAuditEntries(i.BulkOperation, ds, "MERGE");

        // The UseAudit flag tells WriteBackIdentityValues whether the tables come in pairs or one
        // per row.
        if (i.BulkOperation.context.OutputMappings.Count > 0 && i.BulkOperation.ActionType != BulkOperationActionType.Delete)
            WriteBackIdentityValues(i, ds, "MERGE", i.BulkOperation.UseAudit);
    }

    public override void PrepareUpdateCommand(OperationContext i, DbCommand s)
    {
        // The update command text comes from the shared CommandBuilder.
        CommandBuilder.BuildUpdateCommand(i, s);
    }

    public override void BindUpdateParameters(OperationContext i, DbCommand s)
    {
        // Update commands are bound with the values to set.
        CommandBuilder.AssignUpdateValues(i, s);
    }

    public override void AfterUpdateCommand(OperationContext i, DbCommand s)
    {
        DataSet ds = default;

        // Same fast-path rule as the other After hooks; otherwise the UPDATE result tables are
        // read below.
        if (i.BulkOperation.UseAudit == false &&
                (i.BulkOperation.context.OutputMappings.Count <= 0 || i.BulkOperation.ActionType == BulkOperationActionType.Delete))
        {
            ExecuteCommand(s, i.BulkOperation, 0);
            return;
        }

        ds = FetchDataSet(s, i.BulkOperation);

        if (i.BulkOperation.UseAudit)
            AddAuditEntries(i.BulkOperation, ds, "UPDATE");

        // The UseAudit flag again tells WriteBackIdentityValues whether to read only the inserted
        // table of each pair.
        if (i.BulkOperation.context.OutputMappings.Count > 0 && i.BulkOperation.ActionType != BulkOperationActionType.Delete)
            WriteBackIdentityValues(i, ds, "UPDATE", i.BulkOperation.UseAudit);
    }
}
