/*
 * Runs the per-batch stages of a bulk operation. Command text and parameters are produced by a
 * shared BulkCommandBuilder. Result handling here either runs the command as a non-query, or reads
 * its result sets to count affected rows, build audit entries and write returned values back into
 * the batch mappings. For synchronize, OnPrepare must run on a batch before
 * OnSynchronizeCompleted. It leaves an empty key table in CachedKey, an optional empty subset
 * table in Marker and a snapshot of destination keys in CachedValue. OnSynchronizeCompleted then
 * deletes or soft-deletes the destination rows whose keys are absent from the key table.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Threading;
using GarbeNia;
using Z.EntityFramework.Extensions;

internal class BulkOperationHandler : BulkExecutor4
{
    /// <summary>
    /// Shared by every ApplyXxxCommand and ApplyXxxOptions override below; each of those only
    /// forwards to one build or bind method on this instance.
    /// </summary>
    internal BulkCommandBuilder Dispatcher = new BulkCommandBuilder();

    /// <summary>
    /// Prepares the synchronize comparison. It creates a key table with one column per primary key
    /// and, when subset columns exist, a subset table with prefixed column names. It then reads the
    /// distinct destination keys into CachedValue.
    /// </summary>
    public override void OnPrepare(BulkBatch batch)
    {
        var context = batch.Operation.Context;
        bool hasSubset = context.SubsetColumns.Count > 0;

        var keyTable = new DataTable();
        batch.CachedKey = keyTable;

        foreach (var column in context.PrimaryKeyColumns)
        {
            keyTable.Columns.Add(column.EscapedName);
        }

        if (hasSubset)
        {
            var subsetTable = new DataTable();

            foreach (var column in context.SubsetColumns)
            {
                subsetTable.Columns.Add(BulkOperationBase.SubsetPrefix + column.Name);
            }

            batch.Marker = subsetTable;
        }

        // The placeholders are filled by plain text replacement, not parameters. The table name
        // and the filter formula go into the SQL exactly as given.
        string sql = "SELECT DISTINCT @(Model.PrimaryKeys) FROM @(Model.DestinationTable) DestinationTable @(Model.DestinationTableFilterFormula)";

        var primaryKeys = string.Join(", ", context.PrimaryKeyColumns.Select(x => x.EscapedName));
        // Subset columns are aliased with SubsetPrefix so that OnSynchronizeCompleted can find
        // them by name. For example, key Id and subset Tenant give the select list "Id, Tenant AS
        // " + SubsetPrefix + "Tenant".
        primaryKeys = primaryKeys + (hasSubset ? ", " + string.Join(", ", context.SubsetColumns.Select(x => x.EscapedName + " AS " + BulkOperationBase.SubsetPrefix + x.Name)) : "");

        // A null or empty formula adds no WHERE clause, so every destination row is read.
        var destinationFilterFormula = string.IsNullOrEmpty(batch.Operation.SynchronizeDeleteDestinationTableFilterFormula) ? "" : "WHERE " + batch.Operation.SynchronizeDeleteDestinationTableFilterFormula;

        sql = sql.Replace("@(Model.PrimaryKeys)", primaryKeys).Replace("@(Model.DestinationTable)", context.TableName).Replace("@(Model.DestinationTableFilterFormula)", destinationFilterFormula);

        var command = batch.Context.Connection.CreateCommand();
        command.CommandText = sql;
        // The read uses the batch's active transaction and the context's batch timeout, both set
        // here on the command.
        command.Transaction = batch.ActiveTransaction;
        command.CommandTimeout = context.BatchTimeout;

        // The timeout argument is 0; the effective limit is the CommandTimeout set above.
        var dt = FillDataTable(command, batch.Operation, 0);
        batch.CachedValue = dt;
    }

    /// <summary>
    /// Finds destination rows whose primary key is missing from the key table. With subset columns,
    /// it narrows these to subsets present in the source. The resulting rows go to BulkDelete, or
    /// to BulkUpdate when a soft-delete formula is set.
    /// </summary>
    public override void OnSynchronizeCompleted(BulkBatch batch)
    {
        var entity = batch.Operation;
        var keyTable = (DataTable)batch.CachedKey;
        var destinationTable = (DataTable)batch.CachedValue;
        DataTable subsetTable = null;
        bool hasSubset = entity.Context.SubsetColumns.Count > 0;

        if (hasSubset)
        {
            subsetTable = (DataTable)batch.Marker;
        }

        // Keys are the column values as strings, joined with ";zzz;". For example, composite key
        // (5, "A") becomes "5;zzz;A". Matching is therefore by text form, so both tables must
        // format values the same way.
        var rowsByKey = new Dictionary<string, DataRow>();

        if (destinationTable.Rows.Count > 0)
        {
            foreach (DataRow row in destinationTable.Rows)
            {
                var values = new List<string>();

                foreach (DataColumn dc in destinationTable.Columns)
                {
                    // Subset columns are skipped so the key holds only primary-key values. Their
                    // order matches the key table, because both follow PrimaryKeyColumns.
                    if (hasSubset && entity.Context.SubsetColumns.Select(x => BulkOperationBase.SubsetPrefix + x.Name).Contains(dc.ColumnName, StringComparer.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    // DBNull becomes "", so a null and an empty string give the same key part.
                    values.Add(row[dc] != DBNull.Value ? row[dc].ToString() : "");
                }

                // A row whose values are all null or empty gets no key, so it never reaches the
                // delete list.
                if (!string.IsNullOrEmpty(string.Join("", values)))
                {
                    var key = string.Join(";zzz;", values);
                    // Dictionary.Add throws if two destination rows produce the same key string.
                    rowsByKey.Add(key, row);
                }
            }

            // Each source key removes its match, leaving only destination rows absent from the
            // source. For example, destination keys 1, 2 and 3 with key-table rows 1 and 3 leave
            // row 2. Removing a key that is not present does nothing.
            foreach (DataRow row in keyTable.Rows)
            {
                var values = new List<string>();

                foreach (DataColumn dc in keyTable.Columns)
                {
                    values.Add(row[dc] != DBNull.Value ? row[dc].ToString() : "");
                }

                if (!string.IsNullOrEmpty(string.Join("", values)))
                {
                    var key = string.Join(";zzz;", values);
                    rowsByKey.Remove(key);
                }
            }
        }

        // Without subset columns, this list is the final set of rows to delete.
        var rows = rowsByKey.Select(x => x.Value).ToList();

        if (hasSubset)
        {
            // Groups every destination row by its subset values, keyed the same ";zzz;" way.
            var rowsBySubset = new Dictionary<string, List<DataRow>>();
            var sourceSubsets = new HashSet<string>();

            if (destinationTable.Rows.Count > 0)
            {
                foreach (DataRow row in destinationTable.Rows)
                {
                    var values = new List<string>();

                    foreach (DataColumn dc in destinationTable.Columns)
                    {
                        // Only the prefixed subset columns form this key, in destination column
                        // order, which matches the subset table's column order.
                        if (entity.Context.SubsetColumns.Select(x => BulkOperationBase.SubsetPrefix + x.Name).Contains(dc.ColumnName, StringComparer.OrdinalIgnoreCase))
                        {
                            values.Add(row[dc] != DBNull.Value ? row[dc].ToString() : "");
                        }
                    }

                    List<DataRow> subsetRows = null;
                    var key = string.Join(";zzz;", values);

                    if (rowsBySubset.TryGetValue(key, out subsetRows))
                    {
                        subsetRows.Add(row);
                    }
                    else
                    {
                        rowsBySubset.Add(key, new List<DataRow>() { row });
                    }
                }
            }

            // Collects each distinct subset combination seen in the subset table; the HashSet
            // keeps one copy of each.
            if (subsetTable.Rows.Count > 0)
            {
                foreach (DataRow row in subsetTable.Rows)
                {
                    var values = new List<string>();

                    foreach (DataColumn dc in subsetTable.Columns)
                    {
                        values.Add(row[dc] != DBNull.Value ? row[dc].ToString() : "");
                    }

                    var key = string.Join(";zzz;", values);

                    if (!sourceSubsets.Contains(key))
                    {
                        sourceSubsets.Add(key);
                    }
                }
            }

            // Rows whose subset never appears in the source are taken off the delete list. For
            // example, destination rows in subsets A and B with a source holding only A keep every
            // B row.
            foreach (var pair in rowsBySubset)
            {
                if (!sourceSubsets.Contains(pair.Key))
                {
                    foreach (var row in pair.Value)
                    {
                        rows.Remove(row);
                    }
                }
            }
        }

        // An empty formula means a hard delete; otherwise the same rows are updated with the
        // formula instead.
        if (string.IsNullOrEmpty(entity.SynchronizeSoftDeleteFormula))
        {
            var bulkOperation = new BulkOperation();
            bulkOperation.Connection = batch.Context.Connection;
            bulkOperation.DestinationTableName = entity.Context.TableName;
            bulkOperation.Transaction = batch.ActiveTransaction;
            bulkOperation.BatchSize = entity.BatchSize;
            // The list may be empty; BulkDelete is still called with it.
            bulkOperation.DataSource = rows;

            // Only the primary-key columns are mapped, each with the flag true. The prefixed
            // subset columns are not table columns.
            foreach (DataColumn dc in destinationTable.Columns)
            {
                if (hasSubset && entity.Context.SubsetColumns.Select(x => BulkOperationBase.SubsetPrefix + x.Name).Contains(dc.ColumnName, StringComparer.OrdinalIgnoreCase))
                {
                    continue;
                }

                bulkOperation.ColumnMappings.Add(dc.ColumnName, true);
            }

            bulkOperation.BulkDelete();
        }
        else
        {
            // Save deleted entities instead of deleting them
            var bulkOperation = new BulkOperation();
            bulkOperation.Connection = batch.Context.Connection;
            bulkOperation.DestinationTableName = entity.Context.TableName;
            bulkOperation.Transaction = batch.ActiveTransaction;
            bulkOperation.BatchSize = entity.BatchSize;
            bulkOperation.DataSource = rows;
            // The formula and the internal flag below turn this BulkUpdate into the soft-delete
            // form of the synchronize delete.
            bulkOperation.SynchronizeSoftDeleteFormula = entity.SynchronizeSoftDeleteFormula;
            bulkOperation.InternalOptions.IsBulkUpdateFromSynchronizeSoftDelete = true;

            foreach (DataColumn dc in destinationTable.Columns)
            {
                if (hasSubset && entity.Context.SubsetColumns.Select(x => BulkOperationBase.SubsetPrefix + x.Name).Contains(dc.ColumnName, StringComparer.OrdinalIgnoreCase))
                {
                    continue;
                }

                bulkOperation.ColumnMappings.Add(dc.ColumnName, true);
            }

            bulkOperation.BulkUpdate();
        }
    }

    public void OnOperationStarting(BulkOperation entity)
    {
    }

    public void PauseBetweenBatches(BulkBatch batch, BulkOperation entity)
    {
        // Blocks the calling thread for BatchDelayInterval between batches.
        Thread.Sleep(entity.BatchDelayInterval);
    }

    /// <summary>
    /// Turns output result sets into row counts and audit entries. Each table (or each
    /// deleted/inserted table pair) describes one affected row, and only its first row is read.
    /// Values are taken from columns named with _zzzinserted or _zzzdeleted suffixes.
    /// </summary>
    public void RecordAuditEntries(BulkOperation entity, DataSet ds, string order)
    {
        if (order == "INSERT")
        {
            for (int i = 0; i < ds.Tables.Count; i++)
            {
                // Totals are counted once per table, even when that table is empty and yields no
                // audit entry.
                entity.RecordRowsAffected(BulkOperation.AffectedKind.Total, 1);
                entity.RecordRowsAffected(BulkOperation.AffectedKind.Inserted, 1);
                var dr = ds.Tables[i].Rows.Count > 0 ? ds.Tables[i].Rows[0] : null;

                if (dr != null)
                {
                    var ai = new AuditEntry()
                    {
                        TableName = entity.Context.TableName,
                        RawTableName = entity.GetRawTableName(),
                        Date = DateTime.Now,
                        Action = AuditActionType.Insert,
                        Values = new List<AuditEntryItem>()
                    };

                    foreach (var c in entity.Context.OutputDeletedColumns)
                    {
                        // Columns come from OutputDeletedColumns; each name plus "_zzzinserted"
                        // must exist in the result, or the indexer throws.
                        object newValue = dr[c.Name + "_zzzinserted"];
                        ai.Values.Add(new AuditEntryItem() { ColumnName = c.Name, NewValue = newValue });
                    }

                    // Entries are added to AuditBag only when UseAudit is set.
                    if (entity.UseAudit)
                    {
                        entity.AuditBag.Add(ai);
                    }
                }
            }
        }
        else if (order == "UPDATE")
        {
            // Tables alternate deleted then inserted, so pair i uses tables 2i and 2i+1. For
            // example, 6 tables give 3 pairs, and an odd last table is ignored.
            for (int i = 0; i < ds.Tables.Count / 2; i++)
            {
                entity.RecordRowsAffected(BulkOperation.AffectedKind.Total, 1);
                entity.RecordRowsAffected(BulkOperation.AffectedKind.Updated, 1);
                var deleted = ds.Tables[i * 2].Rows.Count > 0 ? ds.Tables[i * 2].Rows[0] : null;
                var inserted = ds.Tables[(i * 2) + 1].Rows.Count > 0 ? ds.Tables[(i * 2) + 1].Rows[0] : null;

                // A pair missing either side is counted but not audited.
                if (deleted != null && inserted != null)
                {
                    var ai = new AuditEntry()
                    {
                        TableName = entity.Context.TableName,
                        RawTableName = entity.GetRawTableName(),
                        Date = DateTime.Now,
                        Action = AuditActionType.Update,
                        Values = new List<AuditEntryItem>()
                    };

                    foreach (var c in entity.Context.OutputDeletedColumns)
                    {
                        object oldValue = deleted[c.Name + "_zzzdeleted"];
                        object newValue = inserted[c.Name + "_zzzinserted"];
                        ai.Values.Add(new AuditEntryItem() { ColumnName = c.Name, OldValue = oldValue, NewValue = newValue });
                    }

                    if (entity.UseAudit)
                    {
                        entity.AuditBag.Add(ai);
                    }
                }
            }
        }
        else if (order == "MERGE")
        {
            for (int i = 0; i < ds.Tables.Count / 2; i++)
            {
                var deleted = ds.Tables[i * 2].Rows.Count > 0 ? ds.Tables[i * 2].Rows[0] : null;
                var inserted = ds.Tables[(i * 2) + 1].Rows.Count > 0 ? ds.Tables[(i * 2) + 1].Rows[0] : null;

                // An empty deleted table with a filled inserted one means the merge inserted the
                // row. When both are filled it was an update. Nothing is counted when the inserted
                // table is empty.
                if (inserted != null)
                {
                    var at = deleted == null ? AuditActionType.Insert : AuditActionType.Update;
                    entity.RecordRowsAffected(BulkOperation.AffectedKind.Total, 1);

                    if (at == AuditActionType.Update)
                    {
                        entity.RecordRowsAffected(BulkOperation.AffectedKind.Updated, 1);
                    }
                    else
                    {
                        entity.RecordRowsAffected(BulkOperation.AffectedKind.Inserted, 1);
                    }

                    var ai = new AuditEntry()
                    {
                        TableName = entity.Context.TableName,
                        RawTableName = entity.GetRawTableName(),
                        Date = DateTime.Now,
                        Action = at,
                        Values = new List<AuditEntryItem>()
                    };

                    if (at == AuditActionType.Insert)
                    {
                        foreach (var c in entity.Context.OutputDeletedColumns)
                        {
                            object newValue = inserted[c.Name + "_zzzinserted"];
                            ai.Values.Add(new AuditEntryItem() { ColumnName = c.Name, NewValue = newValue });
                        }
                    }
                    else
                    {
                        foreach (var c in entity.Context.OutputDeletedColumns)
                        {
                            object oldValue = deleted[c.Name + "_zzzdeleted"];
                            object newValue = inserted[c.Name + "_zzzinserted"];
                            ai.Values.Add(new AuditEntryItem() { ColumnName = c.Name, OldValue = oldValue, NewValue = newValue });
                        }
                    }

                    if (entity.UseAudit)
                    {
                        entity.AuditBag.Add(ai);
                    }
                }
            }
        }
        else if (order == "DELETE")
        {
            // Delete entries carry only old values, read from the "_zzzdeleted" columns.
            for (int i = 0; i < ds.Tables.Count; i++)
            {
                entity.RecordRowsAffected(BulkOperation.AffectedKind.Total, 1);
                entity.RecordRowsAffected(BulkOperation.AffectedKind.Deleted, 1);
                var dr = ds.Tables[i].Rows.Count > 0 ? ds.Tables[i].Rows[0] : null;

                if (dr != null)
                {
                    var ai = new AuditEntry()
                    {
                        TableName = entity.Context.TableName,
                        RawTableName = entity.GetRawTableName(),
                        Date = DateTime.Now,
                        Action = AuditActionType.Delete,
                        Values = new List<AuditEntryItem>()
                    };

                    foreach (var c in entity.Context.OutputDeletedColumns)
                    {
                        object oldValue = dr[c.Name + "_zzzdeleted"];
                        ai.Values.Add(new AuditEntryItem() { ColumnName = c.Name, OldValue = oldValue });
                    }

                    // Counts are recorded above regardless; the entry is kept only when UseAudit
                    // is on.
                    if (entity.UseAudit)
                    {
                        entity.AuditBag.Add(ai);
                    }
                }
            }
        }
    }

    public override ConnectionHolder CreateConnectionContext(BulkBatch batch)
    {
        // Connection choice depends only on the operation's provider, not on the batch.
        return CreateConnectionContext(batch.Operation);
    }

    /// <summary>
    /// The SQLite connection of an operation: BulkConnectionOpener for Microsoft.Data.Sqlite,
    /// BulkConnectionResolver for System.Data.SQLite.
    /// </summary>
    internal static ConnectionHolder CreateConnectionContext(BulkOperation operation)
    {
        return operation.Provider == ProviderType.SQLiteMicrosoft ? new BulkConnectionOpener(operation) : new BulkConnectionResolver(operation);
    }

    /// <summary>
    /// Reads every result set of the command into one DataSet through a provider-specific adapter,
    /// which is disposed after Fill. When logging is required, the command is logged before and the
    /// table count after.
    /// </summary>
    public virtual DataSet FillDataSet(DbCommand command, BulkOperation entity)
    {
        var ds = new DataSet();

        if (entity.IsLoggingRequired())
        {
            entity.LogCommandExecuting(command);
        }

        using (var da = AdapterFactory.CreateDataAdapter(command))
        {
            da.Fill(ds);
        }

        if (entity.IsLoggingRequired())
        {
            entity.LogCommandCompleted(command, ds.Tables.Count + " tables");
        }

        return ds;
    }

    /// <summary>
    /// Same as FillDataSet but for a single DataTable, logging the row count.
    /// </summary>
    public virtual DataTable FillDataTable(DbCommand command, BulkOperation entity, int timeOut = 0)
    {
        var dt = new DataTable();

        if (entity.IsLoggingRequired())
        {
            entity.LogCommandExecuting(command);
        }

        using (var da = AdapterFactory.CreateDataAdapter(command))
        {
            da.Fill(dt);
        }

        if (entity.IsLoggingRequired())
        {
            entity.LogCommandCompleted(command, dt.Rows.Count + " rows");
        }
        return dt;
    }

    /// <summary>
    /// Runs the command without reading results and returns the affected-row count reported by the
    /// provider.
    /// </summary>
    public virtual int ExecuteCommand(DbCommand command, BulkOperation entity, int timeout = 0)
    {
        if (entity.IsLoggingRequired())
        {
            entity.LogCommandExecuting(command);
        }

        var count = command.ExecuteNonQuery();

        if (entity.IsLoggingRequired())
        {
            entity.LogCommandCompleted(command, count.ToString());
        }

        return count;
    }

    /// <summary>
    /// Writes values returned by the database back into the batch. Each collected row names its
    /// batch position in ZZZ_Index, and each output column is read from its "_zzzinserted" column.
    /// For example, ZZZ_Index 3 with output Id sets Id on mapping 3.
    /// </summary>
    internal void ApplyReturnedKeys(BulkBatch batch, DataSet ds, string order, bool isPairedResult)
    {
        var rows = new List<DataRow>();

        if (order == "INSERT")
        {
            for (int i = 0; i < ds.Tables.Count; i++)
            {
                var dr = ds.Tables[i].Rows.Count > 0 ? ds.Tables[i].Rows[0] : null;
                if (dr != null)
                {
                    rows.Add(dr);
                }
            }
        }
        else if (order == "UPDATE" || order == "MERGE")
        {
            // isPairedResult is set from ForceOutput. When rows are read back, the results come as
            // deleted/inserted pairs, so only the odd tables hold the new values.
            if (isPairedResult)
            {
                for (int i = 0; i < ds.Tables.Count / 2; i++)
                {
                    var inserted = ds.Tables[(i * 2) + 1].Rows.Count > 0 ? ds.Tables[(i * 2) + 1].Rows[0] : null;

                    if (inserted != null)
                    {
                        rows.Add(inserted);
                    }
                }
            }
            else
            {
                for (int i = 0; i < ds.Tables.Count; i++)
                {
                    var dr = ds.Tables[i].Rows.Count > 0 ? ds.Tables[i].Rows[0] : null;
                    if (dr != null)
                    {
                        rows.Add(dr);
                    }
                }
            }
        }

        // Any order other than INSERT, UPDATE or MERGE, including "DELETE", collects no rows, so
        // the loop below changes nothing.
        var table = batch.Operation;

        foreach (var row in rows)
        {
            // Convert.ToInt32 throws if ZZZ_Index is DBNull or is not a number.
            var index = Convert.ToInt32(row["ZZZ_Index"]);

            foreach (var c in table.Context.OutputColumns)
            {
                var value = row[c.Name + "_zzzinserted"];
                batch.Mappings.SetValue(index, c.Binding, value);
            }
        }
    }

    public override void ApplyDeleteCommand(BulkBatch batch, DbCommand command)
    {
        Dispatcher.BuildDeleteCommand(batch, command);
    }

    public override void ApplyDeleteOptions(BulkBatch batch, DbCommand command)
    {
        Dispatcher.BindKeyParameters(batch, command);
    }

    /// <summary>
    /// Results are read only when audit output is forced, or when output columns exist and the
    /// action is not Delete; otherwise the command runs as a non-query.
    /// </summary>
    public override void ApplyDeleteResult(BulkBatch batch, DbCommand command)
    {
        var entity = batch.Operation;

        if (entity.ForceOutput || (entity.Context.OutputColumns.Count > 0 && entity.ActionType != BulkOperationActionType.Delete))
        {
            var ds = FillDataSet(command, entity);

            if (entity.ForceOutput)
            {
                RecordAuditEntries(entity, ds, "DELETE");
            }

            if (entity.Context.OutputColumns.Count > 0 && entity.ActionType != BulkOperationActionType.Delete)
            {
                // With the "DELETE" order, ApplyReturnedKeys collects no rows.
                ApplyReturnedKeys(batch, ds, "DELETE", entity.ForceOutput);
            }
        }
        else
        {
            ExecuteCommand(command, entity, 0);
        }
    }

    public override void ApplyInsertCommand(BulkBatch batch, DbCommand command)
    {
        Dispatcher.BuildInsertCommand(batch, command);
    }

    public override void ApplyInsertOptions(BulkBatch batch, DbCommand command)
    {
        Dispatcher.BindInsertParameters(batch, command);
    }

    /// <summary>
    /// Executes the synchronize command with the same result handling as the other Apply methods.
    /// Its result sets are audited and mapped as INSERT results: one table per row, with no
    /// deleted/inserted pairs.
    /// </summary>
    public override void ApplySynchronizeCommand(BulkBatch batch, DbCommand command)
    {
        var entity = batch.Operation;

        if (entity.ForceOutput || (entity.Context.OutputColumns.Count > 0 && entity.ActionType != BulkOperationActionType.Delete))
        {
            var ds = FillDataSet(command, entity);

            if (entity.ForceOutput)
            {
                RecordAuditEntries(entity, ds, "INSERT");
            }

            if (entity.Context.OutputColumns.Count > 0 && entity.ActionType != BulkOperationActionType.Delete)
            {
                ApplyReturnedKeys(batch, ds, "INSERT", entity.ForceOutput);
            }
        }
        else
        {
            ExecuteCommand(command, entity, 0);
        }
    }

    public override void ApplyMergeCommand(BulkBatch batch, DbCommand command)
    {
        Dispatcher.BuildMergeCommand(batch, command);
    }

    public override void ApplyMergeOptions(BulkBatch batch, DbCommand command)
    {
        // Merge parameters are bound by the builder's synchronize binder, not a merge-specific
        // one.
        Dispatcher.BindSynchronizeParameters(batch, command);
    }

    /// <summary>
    /// Merge results come as deleted/inserted table pairs, so the MERGE audit path can tell inserts
    /// from updates.
    /// </summary>
    public override void ApplyMergeResult(BulkBatch batch, DbCommand command)
    {
        var entity = batch.Operation;

        if (entity.ForceOutput || (entity.Context.OutputColumns.Count > 0 && entity.ActionType != BulkOperationActionType.Delete))
        {
            var ds = FillDataSet(command, entity);

            if (entity.ForceOutput)
            {
                RecordAuditEntries(entity, ds, "MERGE");
            }

            if (entity.Context.OutputColumns.Count > 0 && entity.ActionType != BulkOperationActionType.Delete)
            {
                ApplyReturnedKeys(batch, ds, "MERGE", entity.ForceOutput);
            }
        }
        else
        {
            ExecuteCommand(command, entity, 0);
        }
    }

    public override void ApplyUpdateCommand(BulkBatch batch, DbCommand command)
    {
        Dispatcher.BuildUpdateCommand(batch, command);
    }

    public override void ApplyUpdateOptions(BulkBatch batch, DbCommand command)
    {
        Dispatcher.BindUpdateParameters(batch, command);
    }

    /// <summary>
    /// Update results are read as deleted/inserted pairs when ForceOutput is set, which gives old
    /// and new values in the audit.
    /// </summary>
    public override void ApplyUpdateResult(BulkBatch batch, DbCommand command)
    {
        var entity = batch.Operation;

        if (entity.ForceOutput || (entity.Context.OutputColumns.Count > 0 && entity.ActionType != BulkOperationActionType.Delete))
        {
            var ds = FillDataSet(command, entity);

            if (entity.ForceOutput)
            {
                RecordAuditEntries(entity, ds, "UPDATE");
            }

            if (entity.Context.OutputColumns.Count > 0 && entity.ActionType != BulkOperationActionType.Delete)
            {
                ApplyReturnedKeys(batch, ds, "UPDATE", entity.ForceOutput);
            }
        }
        else
        {
            ExecuteCommand(command, entity, 0);
        }
    }
}
