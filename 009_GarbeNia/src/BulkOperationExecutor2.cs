/*
 * Applies bulk delete, insert, merge and update work one row at a time through a table-direct
 * result set, and turns a DataTable of row actions into audit entries. Each Finish override
 * forwards to the matching Rows method. That method sets up the command on first use, opens a
 * result set and walks the batch, advancing batch.ColumnMappings once per row. Rows are found by
 * seeking with key values taken from Context.Warnings. When RequiresRowsAffected is set, counters
 * are bumped and audit entries are built, and they join AuditBag only if AuditEnabled is also set.
 * Values of Context.Filters columns are read back after each write and stored into batch.Mappings.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Threading;
using GarbeNia;

internal class BulkOperationExecutor2 : BulkOperationExecutor
{
    public void OnBulkOperation(BulkOperation bulkOperation)
    {
    }

    public void Throttle(BulkBatch batch, BulkOperation bulkOperation)
    {
        // Pauses the calling thread for the operation's BatchDelayIntervalValue; only the
        // operation supplies the delay, so every batch of that operation waits the same length.
        Thread.Sleep(bulkOperation.BatchDelayIntervalValue);
    }

    /// <summary>
    /// Turns each row of dt into one audit entry, chosen by the text in its "$action" column, and
    /// appends it to AuditBag in row order. A column's values come from result columns named by its
    /// DefaultExpression plus a suffix: "_zzzinserted" holds the new value and "_zzzdeleted" the
    /// old one. For a key column "Id", that means "Id_zzzinserted" and "Id_zzzdeleted".
    /// </summary>
    public void BuildAuditEntries(BulkOperation bulkOperation, DataTable dt)
    {
        foreach (DataRow dr in dt.Rows)
        {
            AuditEntry audit = null;
            // The cell's ToString text is compared exactly and case-sensitively, so "insert" in
            // lower case matches none of the three branches.
            if (dr["$action"].ToString() == "INSERT")
            {
                audit = new AuditEntry { TableName = bulkOperation.Context.MappedName, Date = DateTime.Now, Action = AuditActionType.Insert, Values = new List<AuditEntryItem>() };

                // Insert entries record the Identities columns rather than PrimaryKeys, each with
                // only a NewValue.
                foreach (BulkColumnInfo column in bulkOperation.Context.Identities)
                {
                    object value = dr[column.DefaultExpression + "_zzzinserted"];
                    audit.Values.Add(new AuditEntryItem { ColumnName = column.DefaultExpression, NewValue = value });
                }
            }
            else if (dr["$action"].ToString() == "UPDATE")
            {
                audit = new AuditEntry { TableName = bulkOperation.Context.MappedName, Date = DateTime.Now, Action = AuditActionType.Update, Values = new List<AuditEntryItem>() };

                // Update entries pair the old and new value of each primary key column in a single
                // item.
                foreach (BulkColumnInfo column in bulkOperation.Context.PrimaryKeys)
                {
                    object oldValue = dr[column.DefaultExpression + "_zzzdeleted"];
                    object newValue = dr[column.DefaultExpression + "_zzzinserted"];
                    audit.Values.Add(new AuditEntryItem { ColumnName = column.DefaultExpression, OldValue = oldValue, NewValue = newValue });
                }
            }
            else if (dr["$action"].ToString() == "DELETE")
            {
                audit = new AuditEntry { TableName = bulkOperation.Context.MappedName, Date = DateTime.Now, Action = AuditActionType.Delete, Values = new List<AuditEntryItem>() };

                // Delete entries carry only the old key values.
                foreach (BulkColumnInfo column in bulkOperation.Context.PrimaryKeys)
                {
                    object oldValue = dr[column.DefaultExpression + "_zzzdeleted"];
                    audit.Values.Add(new AuditEntryItem { ColumnName = column.DefaultExpression, OldValue = oldValue });
                }
            }

            bulkOperation.AuditBag.Add(audit);
        }
    }

    /// <summary>
    /// Each batch gets a new ServerConnectionSetup bound to the batch's owning operation.
    /// </summary>
    public override OwnedConnection CreateContext(BulkBatch batch)
    {
        return new ServerConnectionSetup(batch.Operation);
    }

    /// <summary>
    /// Deletes each batch row whose key is found by seek; a row with no match is skipped, and
    /// nothing is counted or audited for it.
    /// </summary>
    protected internal void DeleteRows(BulkBatch batch, DbCommand command)
    {
        // The command is configured only while its text is empty, so a command reused across
        // batches keeps the table name, TableDirect mode and index set on first use.
        if (string.IsNullOrEmpty(command.CommandText))
        {
            command.CommandText = batch.Operation.Context.MappedName;
            command.CommandType = CommandType.TableDirect;
            // The seek below needs an index, named here from Context.Converter.Prefix; InsertRows
            // sets none because it never seeks.
            CommandFactory.SetIndexName(command, batch.Operation.Context.Converter.Prefix);
        }

        BulkOperation bulkOperation = batch.Operation;
        // One buffer is reused for every row. Each Warnings column writes to slot column.Ordinal,
        // so ordinals must run from 0 to Count-1; two key columns fill slots 0 and 1, and a larger
        // ordinal throws IndexOutOfRangeException.
        object[] keyValues = new object[bulkOperation.Context.Warnings.Count];

        using (DbDataReader reader = CommandFactory.ExecuteResultSet(command, 1))
        {
            // Runs from EndIndex up to StartIndex inclusive, so EndIndex 0 and StartIndex 9 handle
            // ten rows. ColumnMappings is advanced once per pass, so its current row stays in step
            // with index.
            for (int index = batch.EndIndex; index <= batch.StartIndex; index++)
            {
                batch.ColumnMappings.MoveNext();

                foreach (BulkColumnInfo column in bulkOperation.Context.Warnings)
                {
                    keyValues[column.Ordinal] = batch.ColumnMappings.GetValue(column.Converter);
                }

                // On a false result nothing below runs for this row, so it is neither deleted nor
                // counted.
                if (SqlCeResultSetInvoker.InvokeSeek(reader, 1, keyValues))
                {
                    // Read moves onto the row the seek located, so the GetValue calls below return
                    // that row's old key values.
                    reader.Read();

                    if (bulkOperation.RequiresRowsAffected)
                    {
                        bulkOperation.AddRowsAffected(BulkOperation.RowOperationKind.Total, 1);
                        bulkOperation.AddRowsAffected(BulkOperation.RowOperationKind.Deleted, 1);

                        // Audit entries are built only inside the RequiresRowsAffected branch, so
                        // AuditEnabled alone produces no delete entries.
                        AuditEntry audit = new AuditEntry { TableName = bulkOperation.Context.MappedName, Date = DateTime.Now, Action = AuditActionType.Delete, Values = new List<AuditEntryItem>() };
                        if (bulkOperation.AuditEnabled)
                        {
                            bulkOperation.AuditBag.Add(audit);
                        }

                        foreach (BulkColumnInfo column in bulkOperation.Context.PrimaryKeys)
                        {
                            audit.Values.Add(new AuditEntryItem { ColumnName = column.DefaultExpression, OldValue = reader.GetValue(column.SchemaColumn.Ordinal) });
                        }
                    }

                    // Deletion comes after the audit values are read, so the entry already holds
                    // the row's key values.
                    SqlCeResultSetInvoker.InvokeDelete(reader);
                }
            }
        }
    }

    /// <summary>
    /// Inserts one new record per batch row through a TableDirect result set. No seek is made, so
    /// no index name is set and existing rows are never checked.
    /// </summary>
    protected internal void InsertRows(BulkBatch batch, DbCommand command)
    {
        if (string.IsNullOrEmpty(command.CommandText))
        {
            command.CommandText = batch.Operation.Context.MappedName;
            command.CommandType = CommandType.TableDirect;
        }

        BulkOperation bulkOperation = batch.Operation;

        using (DbDataReader reader = CommandFactory.ExecuteResultSet(command, 1))
        {
            for (int index = batch.EndIndex; index <= batch.StartIndex; index++)
            {
                batch.ColumnMappings.MoveNext();

                // A new record is created for every row. Only ChildTables columns are written, at
                // their schema ordinals, so other columns keep whatever the record starts with.
                IDataRecord record = SqlCeResultSetInvoker.InvokeCreateRecord(reader);
                foreach (BulkColumnInfo column in bulkOperation.Context.ChildTables)
                {
                    int ordinal = column.SchemaColumn.Ordinal;
                    SqlCeRecordWriter.SetRecordValue(record, ordinal, batch.ColumnMappings.GetValue(column.Converter));
                }

                // Option 2 is passed exactly when the code below reads values back from reader
                // after the insert, for row counts or Filters; otherwise 1 is passed.
                if (bulkOperation.RequiresRowsAffected || bulkOperation.Context.Filters.Count > 0)
                {
                    SqlCeResultSetInvoker.InvokeInsert(reader, record, 2);
                }
                else
                {
                    SqlCeResultSetInvoker.InvokeInsert(reader, record, 1);
                }

                if (bulkOperation.RequiresRowsAffected)
                {
                    bulkOperation.AddRowsAffected(BulkOperation.RowOperationKind.Total, 1);
                    bulkOperation.AddRowsAffected(BulkOperation.RowOperationKind.Inserted, 1);

                    AuditEntry audit = new AuditEntry { TableName = bulkOperation.Context.MappedName, Date = DateTime.Now, Action = AuditActionType.Insert, Values = new List<AuditEntryItem>() };
                    if (bulkOperation.AuditEnabled)
                    {
                        bulkOperation.AuditBag.Add(audit);
                    }

                    // Key values are read from reader after the insert, not from the source
                    // mapping, so NewValue reflects what the table stored.
                    foreach (BulkColumnInfo column in bulkOperation.Context.PrimaryKeys)
                    {
                        audit.Values.Add(new AuditEntryItem { ColumnName = column.DefaultExpression, NewValue = reader.GetValue(column.SchemaColumn.Ordinal) });
                    }
                }

                if (bulkOperation.Context.Filters.Count > 0)
                {
                    // Each Filters column value is read back from the inserted row and written
                    // into batch.Mappings through the column's Converter. This carries stored
                    // values back to the batch's source row.
                    foreach (BulkColumnInfo column in bulkOperation.Context.Filters)
                    {
                        object value = reader.GetValue(column.SchemaColumn.Ordinal);
                        batch.Mappings.SetValue(column.Converter, value);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Seeks each batch row's key. A hit updates the found row and a miss inserts a new one, and
    /// the two cases are counted and audited separately as Updated and Inserted.
    /// </summary>
    protected internal void MergeRows(BulkBatch batch, DbCommand command)
    {
        if (string.IsNullOrEmpty(command.CommandText))
        {
            command.CommandText = batch.Operation.Context.MappedName;
            command.CommandType = CommandType.TableDirect;
            CommandFactory.SetIndexName(command, batch.Operation.Context.Converter.Prefix);
        }

        BulkOperation bulkOperation = batch.Operation;
        object[] keyValues = new object[bulkOperation.Context.Warnings.Count];

        using (DbDataReader reader = CommandFactory.ExecuteResultSet(command, 1))
        {
            for (int index = batch.EndIndex; index <= batch.StartIndex; index++)
            {
                batch.ColumnMappings.MoveNext();

                foreach (BulkColumnInfo column in bulkOperation.Context.Warnings)
                {
                    keyValues[column.Ordinal] = batch.ColumnMappings.GetValue(column.Converter);
                }

                if (SqlCeResultSetInvoker.InvokeSeek(reader, 1, keyValues))
                {
                    reader.Read();
                    // Starts as null so the post-update loop can fill its NewValue; it is only
                    // set, and only read, when RequiresRowsAffected holds.
                    AuditEntry audit = null;

                    if (bulkOperation.RequiresRowsAffected)
                    {
                        bulkOperation.AddRowsAffected(BulkOperation.RowOperationKind.Total, 1);
                        bulkOperation.AddRowsAffected(BulkOperation.RowOperationKind.Updated, 1);

                        audit = new AuditEntry { TableName = bulkOperation.Context.MappedName, Date = DateTime.Now, Action = AuditActionType.Update, Values = new List<AuditEntryItem>() };
                        if (bulkOperation.AuditEnabled)
                        {
                            bulkOperation.AuditBag.Add(audit);
                        }

                        foreach (BulkColumnInfo column in bulkOperation.Context.PrimaryKeys)
                        {
                            // Only OldValue is known before the update: one item per primary key,
                            // in PrimaryKeys order. NewValue is filled in after InvokeUpdate.
                            audit.Values.Add(new AuditEntryItem { ColumnName = column.DefaultExpression, OldValue = reader.GetValue(column.SchemaColumn.Ordinal) });
                        }
                    }

                    // Rebuilt for every matched row. For a Merge action it drops IsUnique columns
                    // and columns mapped with IgnoreOnMergeUpdate; any other ActionType writes
                    // every Batches column.
                    List<BulkColumnInfo> updateColumns = bulkOperation.Context.Batches.Where(column =>
                        batch.Operation.ActionType != BulkOperationActionType.Merge
                        || (!column.IsUnique && (column.Mapping == null || !column.Mapping.IgnoreOnMergeUpdate))).ToList();

                    foreach (BulkColumnInfo column in updateColumns)
                    {
                        int ordinal = column.SchemaColumn.Ordinal;
                        SqlCeResultSetInvoker.InvokeSetValue(reader, ordinal, batch.ColumnMappings.GetValue(column.Converter));
                    }

                    // Commits the values set above to the located row before key values are read
                    // back for the audit.
                    SqlCeResultSetInvoker.InvokeUpdate(reader);

                    if (bulkOperation.RequiresRowsAffected)
                    {
                        // Values[i] pairs with PrimaryKeys[i] because both were filled in the same
                        // order. With keys A and B, Values[0] gets A's new value and Values[1]
                        // gets B's.
                        for (int i = 0; i < bulkOperation.Context.PrimaryKeys.Count; i++)
                        {
                            BulkColumnInfo column = bulkOperation.Context.PrimaryKeys[i];
                            audit.Values[i].NewValue = reader.GetValue(column.SchemaColumn.Ordinal);
                        }
                    }

                    if (bulkOperation.Context.Filters.Count > 0)
                    {
                        foreach (BulkColumnInfo column in bulkOperation.Context.Filters)
                        {
                            // Filters values are taken after the update, so batch.Mappings
                            // receives what the row now holds.
                            batch.Mappings.SetValue(column.Converter, reader.GetValue(column.SchemaColumn.Ordinal));
                        }
                    }
                }
                else
                {
                    IDataRecord record = SqlCeResultSetInvoker.InvokeCreateRecord(reader);

                    // For a Merge action the insert side drops IsReadOnly columns and those mapped
                    // with IgnoreOnMergeInsert, while the update side filters on IsUnique instead.
                    List<BulkColumnInfo> insertColumns = bulkOperation.Context.ChildTables.Where(column =>
                        batch.Operation.ActionType != BulkOperationActionType.Merge
                        || (!column.IsReadOnly && (column.Mapping == null || !column.Mapping.IgnoreOnMergeInsert))).ToList();

                    foreach (BulkColumnInfo column in insertColumns)
                    {
                        int ordinal = column.SchemaColumn.Ordinal;
                        SqlCeRecordWriter.SetRecordValue(record, ordinal, batch.ColumnMappings.GetValue(column.Converter));
                    }

                    // As in InsertRows, option 2 is chosen only when values are read back from
                    // reader after this insert.
                    if (bulkOperation.RequiresRowsAffected || bulkOperation.Context.Filters.Count > 0)
                    {
                        SqlCeResultSetInvoker.InvokeInsert(reader, record, 2);
                    }
                    else
                    {
                        SqlCeResultSetInvoker.InvokeInsert(reader, record, 1);
                    }

                    if (bulkOperation.RequiresRowsAffected)
                    {
                        bulkOperation.AddRowsAffected(BulkOperation.RowOperationKind.Total, 1);
                        bulkOperation.AddRowsAffected(BulkOperation.RowOperationKind.Inserted, 1);

                        // A separate entry keeps the insert audit apart from the update path; it
                        // uses the Inserted counter and reads key values after the insert.
                        AuditEntry insertAudit = new AuditEntry { TableName = bulkOperation.Context.MappedName, Date = DateTime.Now, Action = AuditActionType.Insert, Values = new List<AuditEntryItem>() };
                        if (bulkOperation.AuditEnabled)
                        {
                            bulkOperation.AuditBag.Add(insertAudit);
                        }

                        foreach (BulkColumnInfo column in bulkOperation.Context.PrimaryKeys)
                        {
                            insertAudit.Values.Add(new AuditEntryItem { ColumnName = column.DefaultExpression, NewValue = reader.GetValue(column.SchemaColumn.Ordinal) });
                        }
                    }

                    if (bulkOperation.Context.Filters.Count > 0)
                    {
                        foreach (BulkColumnInfo column in bulkOperation.Context.Filters)
                        {
                            batch.Mappings.SetValue(column.Converter, reader.GetValue(column.SchemaColumn.Ordinal));
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Updates only rows found by seek. Unlike MergeRows, an unmatched row is skipped, with no
    /// insert, count or audit entry.
    /// </summary>
    protected internal void UpdateRows(BulkBatch batch, DbCommand command)
    {
        if (string.IsNullOrEmpty(command.CommandText))
        {
            command.CommandText = batch.Operation.Context.MappedName;
            command.CommandType = CommandType.TableDirect;
            CommandFactory.SetIndexName(command, batch.Operation.Context.Converter.Prefix);
        }

        BulkOperation bulkOperation = batch.Operation;
        object[] keyValues = new object[bulkOperation.Context.Warnings.Count];

        using (DbDataReader reader = CommandFactory.ExecuteResultSet(command, 1))
        {
            for (int index = batch.EndIndex; index <= batch.StartIndex; index++)
            {
                batch.ColumnMappings.MoveNext();

                foreach (BulkColumnInfo column in bulkOperation.Context.Warnings)
                {
                    keyValues[column.Ordinal] = batch.ColumnMappings.GetValue(column.Converter);
                }

                if (SqlCeResultSetInvoker.InvokeSeek(reader, 1, keyValues))
                {
                    reader.Read();
                    AuditEntry audit = null;

                    if (bulkOperation.RequiresRowsAffected)
                    {
                        bulkOperation.AddRowsAffected(BulkOperation.RowOperationKind.Total, 1);
                        bulkOperation.AddRowsAffected(BulkOperation.RowOperationKind.Updated, 1);

                        audit = new AuditEntry { TableName = bulkOperation.Context.MappedName, Date = DateTime.Now, Action = AuditActionType.Update, Values = new List<AuditEntryItem>() };
                        if (bulkOperation.AuditEnabled)
                        {
                            bulkOperation.AuditBag.Add(audit);
                        }

                        foreach (BulkColumnInfo column in bulkOperation.Context.PrimaryKeys)
                        {
                            audit.Values.Add(new AuditEntryItem { ColumnName = column.DefaultExpression, OldValue = reader.GetValue(column.SchemaColumn.Ordinal) });
                        }
                    }

                    // Every Batches column is written, with no Merge filtering. A column mapped as
                    // UpdateIfNotNull is written only when its incoming value is neither null nor
                    // DBNull, so a null input leaves the stored value untouched.
                    foreach (BulkColumnInfo column in bulkOperation.Context.Batches)
                    {
                        int ordinal = column.SchemaColumn.Ordinal;

                        if (column.Mapping != null && column.Mapping.FormulaType == ColumnMappingFormulaType.UpdateIfNotNull)
                        {
                            object value = batch.ColumnMappings.GetValue(column.Converter);
                            if (value != DBNull.Value && value != null)
                            {
                                SqlCeResultSetInvoker.InvokeSetValue(reader, ordinal, batch.ColumnMappings.GetValue(column.Converter));
                            }
                        }
                        else
                        {
                            SqlCeResultSetInvoker.InvokeSetValue(reader, ordinal, batch.ColumnMappings.GetValue(column.Converter));
                        }
                    }

                    SqlCeResultSetInvoker.InvokeUpdate(reader);

                    if (bulkOperation.RequiresRowsAffected)
                    {
                        for (int i = 0; i < bulkOperation.Context.PrimaryKeys.Count; i++)
                        {
                            BulkColumnInfo column = bulkOperation.Context.PrimaryKeys[i];
                            // Values[i] and PrimaryKeys[i] line up because the items were added in
                            // PrimaryKeys order, so each slot receives its own key's post-update
                            // value.
                            audit.Values[i].NewValue = reader.GetValue(column.SchemaColumn.Ordinal);
                        }
                    }

                    if (bulkOperation.Context.Filters.Count > 0)
                    {
                        foreach (BulkColumnInfo column in bulkOperation.Context.Filters)
                        {
                            batch.Mappings.SetValue(column.Converter, reader.GetValue(column.SchemaColumn.Ordinal));
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Scans TargetTable.Indexes in order and takes the first whose Tokens include the
    /// DefaultExpression of every Warnings column. With no Warnings columns, found stays true and
    /// the first index is taken. A match is returned only if IsStrict; otherwise the method throws
    /// rather than looking further. It also throws when nothing matches, including when there are
    /// no indexes.
    /// </summary>
    protected internal NumericConstants FindPrimaryKeyIndex(BulkBatch batch)
    {
        foreach (NumericConstants index in batch.Operation.Context.TargetTable.Indexes)
        {
            bool found = true;
            foreach (BulkColumnInfo column in batch.Operation.Context.Warnings)
            {
                // found is overwritten on each pass and the loop exits at the first missing
                // column, so it ends true only when all columns are present.
                found = index.Tokens.Contains(column.DefaultExpression);
                if (!found)
                {
                    break;
                }
            }

            if (found)
            {
                if (!index.IsStrict)
                {
                    throw new Exception("Only unique index are supported at this moment.");
                }

                return index;
            }
        }

        throw new Exception("No index found for the primary keys.");
    }

    /// <summary>
    /// Copies Filters column values from dt into batch.Mappings at the position each row names in
    /// "ZZZ_Index", so dt rows may come in any order. A row with ZZZ_Index 3 sets mapping row 3
    /// from each column's "_zzzinserted" value.
    /// </summary>
    internal void ApplyIdentityValues(BulkBatch batch, DataTable dt)
    {
        BulkOperation bulkOperation = batch.Operation;

        foreach (DataRow dr in dt.Rows)
        {
            // Convert.ToInt32 accepts numeric or numeric-string cells, and throws on a DBNull
            // cell.
            int index = Convert.ToInt32(dr["ZZZ_Index"]);
            foreach (BulkColumnInfo column in bulkOperation.Context.Filters)
            {
                object value = dr[column.DefaultExpression + "_zzzinserted"];
                batch.Mappings.SetValue(index, column.Converter, value);
            }
        }
    }

    /// <summary>
    /// Each Finish override passes its batch and command straight to the matching Rows method,
    /// which does all the work.
    /// </summary>
    public override void FinishDeleteCommand(BulkBatch batch, DbCommand command)
    {
        DeleteRows(batch, command);
    }

    public override void FinishInsertCommand(BulkBatch batch, DbCommand command)
    {
        InsertRows(batch, command);
    }

    public override void FinishMergeCommand(BulkBatch batch, DbCommand command)
    {
        MergeRows(batch, command);
    }

    public override void FinishUpdateCommand(BulkBatch batch, DbCommand command)
    {
        UpdateRows(batch, command);
    }
}
