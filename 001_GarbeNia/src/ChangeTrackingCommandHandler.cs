/*
 * Applies a bulk batch row by row to a table opened directly through its primary-key index, and
 * turns the rows it deletes, inserts or updates into audit entries and output-column values. Each
 * of the Apply overrides hands the batch and command to one Execute method. Those methods share
 * one pattern: fill in a TableDirect command if it has no text, open a result set, then advance
 * batch.Destination once per loop pass and read its bound values. Under result tracking, counters
 * are raised and an AuditEntry records values in AuditColumns order. BuildAuditEntries and
 * ApplyIndexedValues instead read a DataTable whose columns carry _zzzinserted and _zzzdeleted
 * suffixes.
 */
using System.Linq;

internal class ChangeTrackingCommandHandler : BulkExecutor4
{
    /// <summary>
    /// Takes no action, so calling it leaves the operation and its audit bag unchanged.
    /// </summary>
    public void HandleEmptyOperation(GarbeNia.BulkOperation operation)
    {
    }

    /// <summary>
    /// Blocks the calling thread for operation.BatchDelayInterval; the batch argument is not read,
    /// and a zero interval only gives up the thread's time slice.
    /// </summary>
    public void Throttle(BulkBatch batch, GarbeNia.BulkOperation operation)
    {
        System.Threading.Thread.Sleep(operation.BatchDelayInterval);
    }

    /// <summary>
    /// Turns each row of an output table into one AuditEntry in operation.AuditBag, with the action
    /// chosen by the row's $action text. Each audit column is looked up by suffix: name plus
    /// _zzzinserted holds the value after the change and name plus _zzzdeleted the value before.
    /// For a column Price that means Price_zzzinserted and Price_zzzdeleted. Inserts get only new
    /// values, deletes only old ones, and updates get both.
    /// </summary>
    public void BuildAuditEntries(GarbeNia.BulkOperation operation, System.Data.DataTable table)
    {
        foreach (System.Data.DataRow row in table.Rows)
        {
            GarbeNia.AuditEntry entry = null;

            // The comparison is exact and case-sensitive, so only the strings INSERT, UPDATE and
            // DELETE pick a branch.
            if (row["$action"].ToString() == "INSERT")
            {
                entry = new GarbeNia.AuditEntry()
                {TableName = operation.Context.TableName, RawTableName = operation.GetRawTableName(), Date = System.DateTime.Now, Action = GarbeNia.AuditActionType.Insert, Values = new System.Collections.Generic.List<GarbeNia.AuditEntryItem>()};
                // Inserts read AuditColumns, the same list as updates and deletes.
                foreach (var column in operation.Context.AuditColumns)
                {
                    // Only the after-image is read, so OldValue stays unset for inserts.
                    var newValue = row[column.Name + "_zzzinserted"];
                    entry.Values.Add(new GarbeNia.AuditEntryItem()
                    {ColumnName = column.Name, NewValue = newValue});
                }
            }
            else if (row["$action"].ToString() == "UPDATE")
            {
                entry = new GarbeNia.AuditEntry()
                {TableName = operation.Context.TableName, RawTableName = operation.GetRawTableName(), Date = System.DateTime.Now, Action = GarbeNia.AuditActionType.Update, Values = new System.Collections.Generic.List<GarbeNia.AuditEntryItem>()};
                foreach (var column in operation.Context.AuditColumns)
                {
                    // An update row carries both images, so one item holds the before value from
                    // _zzzdeleted and the after value from _zzzinserted.
                    var oldValue = row[column.Name + "_zzzdeleted"];
                    var newValue = row[column.Name + "_zzzinserted"];
                    entry.Values.Add(new GarbeNia.AuditEntryItem()
                    {ColumnName = column.Name, OldValue = oldValue, NewValue = newValue});
                }
            }
            else if (row["$action"].ToString() == "DELETE")
            {
                entry = new GarbeNia.AuditEntry()
                {TableName = operation.Context.TableName, RawTableName = operation.GetRawTableName(), Date = System.DateTime.Now, Action = GarbeNia.AuditActionType.Delete, Values = new System.Collections.Generic.List<GarbeNia.AuditEntryItem>()};
                foreach (var column in operation.Context.AuditColumns)
                {
                    var oldValue = row[column.Name + "_zzzdeleted"];
                    entry.Values.Add(new GarbeNia.AuditEntryItem()
                    {ColumnName = column.Name, OldValue = oldValue});
                }
            }

            // Every row in the table adds one element to AuditBag, in table order.
            operation.AuditBag.Add(entry);
        }
    }

    /// <summary>
    /// Each batch gets a new ConnectionInitializer10 built from the batch's operation; nothing is
    /// kept on this handler.
    /// </summary>
    public override ConnectionHolder CreateConnectionContext(BulkBatch batch)
    {
        return new ConnectionInitializer10(batch.Operation);
    }

    /// <summary>
    /// Deletes each batch row found by primary key through a seekable result set. The row's key
    /// values are copied into keyValues at each key column's KeyIndex, the reader seeks on them,
    /// and only a match is read and deleted. A row with no match is skipped without error or count.
    /// Under result tracking, the matched row's audit-column values are read as OldValue before
    /// DataReaderHelper.Delete is called.
    /// </summary>
    protected internal void ExecuteDeleteAudit(BulkBatch batch, System.Data.Common.DbCommand command)
    {
        // An empty command becomes a TableDirect command on the target table, bound by name to the
        // primary-key index that the key values below are sought on; a command that already has
        // text is used as given.
        if (string.IsNullOrEmpty(command.CommandText))
        {
            command.CommandText = batch.Operation.Context.TableName;
            command.CommandType = System.Data.CommandType.TableDirect;
            CommandUnwrapper.SetIndexName(command, batch.Operation.Context.PrimaryKeyIndex.Name);
        }

        GarbeNia.BulkOperation operation = batch.Operation;
        // Allocated once and overwritten for each row; its length is the key-column count, so each
        // KeyIndex must lie between 0 and that count minus one.
        var keyValues = new object[operation.Context.PrimaryKeyColumns.Count];
        using (System.Data.Common.DbDataReader reader = CommandUnwrapper.ExecuteResultSetFast(command, 1))
        {
            // Each pass calls Destination.MoveNext once, so source rows are consumed in order, one
            // per pass from RowCount up to and including BatchNumber.
            for (var rowIndex = batch.RowCount; rowIndex <= batch.BatchNumber; rowIndex++)
            {
                batch.Destination.MoveNext();
                foreach (var column in operation.Context.PrimaryKeyColumns)
                {
                    keyValues[column.KeyIndex] = batch.Destination.GetValue(column.Binding);
                }

                if (DataReaderHelper.Seek(reader, 1, keyValues))
                {
                    // Read is called after a successful Seek, before any value is read or the row
                    // is deleted.
                    reader.Read();
                    if (operation.UseResultTracking)
                    {
                        // Total and Deleted each rise by one per matched row; unmatched keys add
                        // nothing.
                        operation.RecordRowsAffected(GarbeNia.BulkOperation.AffectedKind.Total, 1);
                        operation.RecordRowsAffected(GarbeNia.BulkOperation.AffectedKind.Deleted, 1);
                        var entry = new GarbeNia.AuditEntry()
                        {TableName = operation.Context.TableName, RawTableName = operation.GetRawTableName(), Date = System.DateTime.Now, Action = GarbeNia.AuditActionType.Delete, Values = new System.Collections.Generic.List<GarbeNia.AuditEntryItem>()};
                        // The entry is built even when UseAudit is false, but it only reaches
                        // AuditBag when UseAudit is set; the bag holds the same object, so items
                        // appended after Add still appear in it.
                        if (operation.UseAudit)
                        {
                            operation.AuditBag.Add(entry);
                        }

                        foreach (var column in operation.Context.AuditColumns)
                        {
                            entry.Values.Add(new GarbeNia.AuditEntryItem()
                                {ColumnName = column.Name, OldValue = reader.GetValue(column.Column.Ordinal)});
                        }
                    }

                    // Delete runs for every matched row, whether or not tracking is on.
                    DataReaderHelper.Delete(reader);
                }
            }
        }
    }

    /// <summary>
    /// Inserts every batch row through the result set without looking for an existing key. For each
    /// row a fresh record is created from the reader, filled with the InsertColumns values at their
    /// column ordinals, and inserted.
    /// </summary>
    protected internal void ExecuteInsertAudit(BulkBatch batch, System.Data.Common.DbCommand command)
    {
        if (string.IsNullOrEmpty(command.CommandText))
        {
            command.CommandText = batch.Operation.Context.TableName;
            // Unlike the delete, merge and update paths, no index name is set here, because this
            // path never seeks.
            command.CommandType = System.Data.CommandType.TableDirect;
        }

        GarbeNia.BulkOperation operation = batch.Operation;
        using (System.Data.Common.DbDataReader reader = CommandUnwrapper.ExecuteResultSetFast(command, 1))
        {
            for (var rowIndex = batch.RowCount; rowIndex <= batch.BatchNumber; rowIndex++)
            {
                batch.Destination.MoveNext();
                System.Data.IDataRecord record = DataReaderHelper.CreateRecord(reader);
                foreach (var column in operation.Context.InsertColumns)
                {
                    var ordinal = column.Column.Ordinal;
                    DataRecordHelper.SetValue(record, ordinal, batch.Destination.GetValue(column.Binding));
                }

                // The insert option is 2 whenever values are read back from the reader afterwards,
                // for audit or for output columns, and 1 otherwise.
                if (operation.UseResultTracking || operation.Context.OutputColumns.Count > 0)
                {
                    DataReaderHelper.Insert(reader, record, 2);
                }
                else
                {
                    DataReaderHelper.Insert(reader, record, 1);
                }

                // Audit NewValue comes from the reader after Insert rather than from the bound
                // source value, so it records what the reader holds for the inserted row.
                if (operation.UseResultTracking)
                {
                    operation.RecordRowsAffected(GarbeNia.BulkOperation.AffectedKind.Total, 1);
                    operation.RecordRowsAffected(GarbeNia.BulkOperation.AffectedKind.Inserted, 1);
                    var entry = new GarbeNia.AuditEntry()
                    {TableName = operation.Context.TableName, RawTableName = operation.GetRawTableName(), Date = System.DateTime.Now, Action = GarbeNia.AuditActionType.Insert, Values = new System.Collections.Generic.List<GarbeNia.AuditEntryItem>()};
                    if (operation.UseAudit)
                    {
                        operation.AuditBag.Add(entry);
                    }

                    foreach (var column in operation.Context.AuditColumns)
                    {
                        entry.Values.Add(new GarbeNia.AuditEntryItem()
                        {ColumnName = column.Name, NewValue = reader.GetValue(column.Column.Ordinal)});
                    }
                }

                // Output columns are copied back into batch.Mappings by binding, so values read
                // after the insert reach the caller's mapping.
                if (operation.Context.OutputColumns.Count > 0)
                {
                    foreach (var column in operation.Context.OutputColumns)
                    {
                        var value = reader.GetValue(column.Column.Ordinal);
                        batch.Mappings.SetValue(column.Binding, value);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Upserts each batch row: a key found by Seek is updated in place, otherwise a new row is
    /// inserted. The nested MergeColumnFilter decides which columns take part, and its two
    /// delegates are created on first use and reused for every later row. For an updated row, the
    /// audit entry first gets OldValue items in AuditColumns order. After Update, each item at the
    /// same position receives its NewValue, so both loops must walk AuditColumns in the same order.
    /// </summary>
    protected internal void ExecuteMergeWithAudit(BulkBatch batch, System.Data.Common.DbCommand command)
    {
        var filter = new ChangeTrackingCommandHandler.MergeColumnFilter();
        filter.Context = batch;
        if (string.IsNullOrEmpty(command.CommandText))
        {
            command.CommandText = batch.Operation.Context.TableName;
            command.CommandType = System.Data.CommandType.TableDirect;
            CommandUnwrapper.SetIndexName(command, batch.Operation.Context.PrimaryKeyIndex.Name);
        }

        GarbeNia.BulkOperation operation = batch.Operation;
        var keyValues = new object[operation.Context.PrimaryKeyColumns.Count];
        using (System.Data.Common.DbDataReader reader = CommandUnwrapper.ExecuteResultSetFast(command, 1))
        {
            for (var rowIndex = batch.RowCount; rowIndex <= batch.BatchNumber; rowIndex++)
            {
                batch.Destination.MoveNext();
                foreach (var column in operation.Context.PrimaryKeyColumns)
                {
                    keyValues[column.KeyIndex] = batch.Destination.GetValue(column.Binding);
                }

                if (DataReaderHelper.Seek(reader, 1, keyValues))
                {
                    reader.Read();
                    GarbeNia.AuditEntry entry = null;
                    if (operation.UseResultTracking)
                    {
                        operation.RecordRowsAffected(GarbeNia.BulkOperation.AffectedKind.Total, 1);
                        operation.RecordRowsAffected(GarbeNia.BulkOperation.AffectedKind.Updated, 1);
                        entry = new GarbeNia.AuditEntry()
                        {TableName = operation.Context.TableName, RawTableName = operation.GetRawTableName(), Date = System.DateTime.Now, Action = GarbeNia.AuditActionType.Update, Values = new System.Collections.Generic.List<GarbeNia.AuditEntryItem>()};
                        if (operation.UseAudit)
                        {
                            operation.AuditBag.Add(entry);
                        }

                        foreach (var column in operation.Context.AuditColumns)
                        {
                            entry.Values.Add(new GarbeNia.AuditEntryItem()
                            {ColumnName = column.Name, OldValue = reader.GetValue(column.Column.Ordinal)});
                        }
                    }

                    // The delegate is built from the method group once and stored in the filter.
                    // ToList materializes the filtered columns before any value is written.
                    var updateFilter = filter.MergeUpdateFilter ?? (filter.MergeUpdateFilter = filter.IsUpdateColumn);
                    foreach (var column in operation.Context.UpdateColumns.Where(updateFilter).ToList())
                    {
                        var ordinal = column.Column.Ordinal;
                        DataReaderHelper.SetValue(reader, ordinal, batch.Destination.GetValue(column.Binding));
                    }

                    DataReaderHelper.Update(reader);
                    if (operation.UseResultTracking)
                    {
                        // Index-based, so each NewValue lands on the item created for the same
                        // column above; entry is non-null here because both blocks test
                        // UseResultTracking.
                        for (var auditIndex = 0; auditIndex < operation.Context.AuditColumns.Count; auditIndex++)
                        {
                            var column = operation.Context.AuditColumns[auditIndex];
                            entry.Values[auditIndex].NewValue = reader.GetValue(column.Column.Ordinal);
                        }
                    }

                    if (operation.Context.OutputColumns.Count > 0)
                    {
                        foreach (var column in operation.Context.OutputColumns)
                        {
                            batch.Mappings.SetValue(column.Binding, reader.GetValue(column.Column.Ordinal));
                        }
                    }
                }
                else
                {
                    // Key not found, so the row becomes an insert. It uses the same option choice
                    // and audit shape as ExecuteInsertAudit, but only for columns passing
                    // IsInsertColumn.
                    System.Data.IDataRecord record = DataReaderHelper.CreateRecord(reader);
                    var insertFilter = filter.MergeInsertFilter ?? (filter.MergeInsertFilter = filter.IsInsertColumn);
                    foreach (var column in operation.Context.InsertColumns.Where(insertFilter).ToList())
                    {
                        var ordinal = column.Column.Ordinal;
                        DataRecordHelper.SetValue(record, ordinal, batch.Destination.GetValue(column.Binding));
                    }

                    if (operation.UseResultTracking || operation.Context.OutputColumns.Count > 0)
                    {
                        DataReaderHelper.Insert(reader, record, 2);
                    }
                    else
                    {
                        DataReaderHelper.Insert(reader, record, 1);
                    }

                    if (operation.UseResultTracking)
                    {
                        operation.RecordRowsAffected(GarbeNia.BulkOperation.AffectedKind.Total, 1);
                        operation.RecordRowsAffected(GarbeNia.BulkOperation.AffectedKind.Inserted, 1);
                        var entry = new GarbeNia.AuditEntry()
                        {TableName = operation.Context.TableName, RawTableName = operation.GetRawTableName(), Date = System.DateTime.Now, Action = GarbeNia.AuditActionType.Insert, Values = new System.Collections.Generic.List<GarbeNia.AuditEntryItem>()};
                        if (operation.UseAudit)
                        {
                            operation.AuditBag.Add(entry);
                        }

                        foreach (var column in operation.Context.AuditColumns)
                        {
                            entry.Values.Add(new GarbeNia.AuditEntryItem()
                                {ColumnName = column.Name, NewValue = reader.GetValue(column.Column.Ordinal)});
                        }
                    }

                    if (operation.Context.OutputColumns.Count > 0)
                    {
                        foreach (var column in operation.Context.OutputColumns)
                        {
                            batch.Mappings.SetValue(column.Binding, reader.GetValue(column.Column.Ordinal));
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Updates rows found by primary key; rows whose key is missing are neither inserted nor
    /// counted. A column whose mapping has FormulaType UpdateIfNotNull keeps its stored value when
    /// the source is null or DBNull; every other update column is overwritten. For example, with
    /// Price mapped that way, a source row with Price DBNull and Name B changes only Name.
    /// </summary>
    protected internal void ExecuteUpdateIfNotNull(BulkBatch batch, System.Data.Common.DbCommand command)
    {
        if (string.IsNullOrEmpty(command.CommandText))
        {
            command.CommandText = batch.Operation.Context.TableName;
            command.CommandType = System.Data.CommandType.TableDirect;
            CommandUnwrapper.SetIndexName(command, batch.Operation.Context.PrimaryKeyIndex.Name);
        }

        GarbeNia.BulkOperation operation = batch.Operation;
        var keyValues = new object[operation.Context.PrimaryKeyColumns.Count];
        using (System.Data.Common.DbDataReader reader = CommandUnwrapper.ExecuteResultSetFast(command, 1))
        {
            for (var rowIndex = batch.RowCount; rowIndex <= batch.BatchNumber; rowIndex++)
            {
                batch.Destination.MoveNext();
                foreach (var column in operation.Context.PrimaryKeyColumns)
                {
                    keyValues[column.KeyIndex] = batch.Destination.GetValue(column.Binding);
                }

                if (DataReaderHelper.Seek(reader, 1, keyValues))
                {
                    reader.Read();
                    var entry = (GarbeNia.AuditEntry)
                        null;
                    if (operation.UseResultTracking)
                    {
                        operation.RecordRowsAffected(GarbeNia.BulkOperation.AffectedKind.Total, 1);
                        operation.RecordRowsAffected(GarbeNia.BulkOperation.AffectedKind.Updated, 1);
                        entry = new GarbeNia.AuditEntry()
                        {TableName = operation.Context.TableName, RawTableName = operation.GetRawTableName(), Date = System.DateTime.Now, Action = GarbeNia.AuditActionType.Update, Values = new System.Collections.Generic.List<GarbeNia.AuditEntryItem>()};
                        if (operation.UseAudit)
                        {
                            operation.AuditBag.Add(entry);
                        }

                        foreach (var column in operation.Context.AuditColumns)
                        {
                            entry.Values.Add(new GarbeNia.AuditEntryItem()
                                {ColumnName = column.Name, OldValue = reader.GetValue(column.Column.Ordinal)});
                        }
                    }

                    foreach (var column in operation.Context.UpdateColumns)
                    {
                        var ordinal = column.Column.Ordinal;
                        if (column.Mapping != null && column.Mapping.FormulaType == GarbeNia.ColumnMappingFormulaType.UpdateIfNotNull)
                        {
                            var value = batch.Destination.GetValue(column.Binding);
                            // Both null and DBNull.Value count as no value here; the reference
                            // comparison works because DBNull.Value is the single DBNull instance.
                            if (value != System.DBNull.Value && value != null)
                            {
                                DataReaderHelper.SetValue(reader, ordinal, batch.Destination.GetValue(column.Binding));
                            }
                        }
                        else
                        {
                            DataReaderHelper.SetValue(reader, ordinal, batch.Destination.GetValue(column.Binding));
                        }
                    }

                    // Audit NewValue is read after Update, so a skipped UpdateIfNotNull column
                    // records the same old and new value.
                    DataReaderHelper.Update(reader);
                    if (operation.UseResultTracking)
                    {
                        for (var auditIndex = 0; auditIndex < operation.Context.AuditColumns.Count; auditIndex++)
                        {
                            var column = operation.Context.AuditColumns[auditIndex];
                            entry.Values[auditIndex].NewValue = reader.GetValue(column.Column.Ordinal);
                        }
                    }

                    if (operation.Context.OutputColumns.Count > 0)
                    {
                        foreach (var column in operation.Context.OutputColumns)
                        {
                            batch.Mappings.SetValue(column.Binding, reader.GetValue(column.Column.Ordinal));
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Returns the first index in schema order whose column names include every primary-key column
    /// name; extra index columns are allowed. If the first such index is not unique, an exception
    /// is thrown at once, even if a later index would qualify. With no primary-key columns the flag
    /// stays true, so the first index decides. With no index containing the keys, the final
    /// exception is thrown.
    /// </summary>
    protected internal IndexInfo FindUniqueIndex(BulkBatch batch)
    {
        foreach (var index in batch.Operation.Context.InformationSchemaTable.Indexes)
        {
            var containsAllKeys = true;
            foreach (var column in batch.Operation.Context.PrimaryKeyColumns)
            {
                // Assignment rather than accumulation is enough, because the loop stops at the
                // first missing key.
                containsAllKeys = index.ColumnNames.Contains(column.Name);
                if (!containsAllKeys)
                {
                    break;
                }
            }

            if (containsAllKeys)
            {
                if (!index.IsUnique)
                {
                    throw new System.Exception("Only unique index are supported at this moment.");
                }
                else
                {
                    return index;
                }
            }
        }

        throw new System.Exception("No index found for the primary keys.");
    }

    /// <summary>
    /// Copies output-column values from a result table back into batch.Mappings, using each row's
    /// ZZZ_Index to address the batch row. Values come from the _zzzinserted suffix columns. For
    /// example, a row with ZZZ_Index 3 writes its Id_zzzinserted value to entry 3 under Id's
    /// binding.
    /// </summary>
    internal void ApplyIndexedValues(BulkBatch batch, System.Data.DataTable table)
    {
        GarbeNia.BulkOperation
        operation = batch.Operation;
        foreach (System.Data.DataRow row in table.Rows)
        {
            // Convert.ToInt32 accepts numeric or numeric-string cells; a DBNull index throws
            // InvalidCastException.
            var index = System.Convert.ToInt32(row["ZZZ_Index"]);
            foreach (var column in operation.Context.OutputColumns)
            {
                var value = row[column.Name + "_zzzinserted"];
                batch.Mappings.SetValue(index, column.Binding, value);
            }
        }
    }

    /// <summary>
    /// This override and the three after it only forward to the matching Execute method, so
    /// per-action behavior lives there.
    /// </summary>
    public override void ApplyDeleteResult(BulkBatch batch, System.Data.Common.DbCommand command)
    {
        ExecuteDeleteAudit(batch, command);
    }

    /// <summary>
    /// Synchronize maps to the plain insert path, not to merge.
    /// </summary>
    public override void ApplySynchronizeCommand(BulkBatch batch, System.Data.Common.DbCommand command)
    {
        ExecuteInsertAudit(batch, command);
    }

    public override void ApplyMergeResult(BulkBatch batch, System.Data.Common.DbCommand command)
    {
        ExecuteMergeWithAudit(batch, command);
    }

    public override void ApplyUpdateResult(BulkBatch batch, System.Data.Common.DbCommand command)
    {
        ExecuteUpdateIfNotNull(batch, command);
    }

    /// <summary>
    /// Holds the batch whose ActionType both filters check, and caches their delegates; one
    /// instance is created per ExecuteMergeWithAudit call, so the cache lasts for that batch only.
    /// </summary>
    private sealed class MergeColumnFilter
    {
        public BulkBatch Context;
        public System.Func<ColumnMapping2, bool> MergeUpdateFilter;
        public System.Func<ColumnMapping2, bool> MergeInsertFilter;

        /// <summary>
        /// Outside Merge every update column passes; under Merge a column is dropped if
        /// IgnoreOnUpdate is set or its mapping sets IgnoreOnMergeUpdate.
        /// </summary>
        internal bool IsUpdateColumn(ColumnMapping2 column)
        {
            if (Context.Operation.ActionType == GarbeNia.BulkOperationActionType.Merge)
            {
                if (!column.IgnoreOnUpdate)
                {
                    // A column with no mapping is always included, unless IgnoreOnUpdate is
                    // set.
                    return column.Mapping == null || !column.Mapping.IgnoreOnMergeUpdate;
                }
                else
                {
                    return false;
                }
            }
            else
            {
                return true;
            }
        }

        internal bool IsInsertColumn(ColumnMapping2 column)
        {
            // The insert counterpart of IsUpdateColumn: IgnoreOnInsert and IgnoreOnMergeInsert
            // apply only under Merge.
            if (Context.Operation.ActionType == GarbeNia.BulkOperationActionType.Merge)
            {
                // IgnoreOnInsert is checked first, so it excludes the column before its mapping is
                // looked at.
                if (!column.IgnoreOnInsert)
                {
                    return column.Mapping == null || !column.Mapping.IgnoreOnMergeInsert;
                }
                else
                {
                    return false;
                }
            }
            else
            {
                return true;
            }
        }
    }
}
