/*
 * Applies delete, insert, merge and update batches to a destination table one source row at a time
 * through a table-direct command, and records row counts and audit entries as it goes. Each After*
 * override passes its context and command straight to a matching *BatchWithAudit method. The
 * delete, merge and update paths point the command at the table's unique index and look up each
 * row by primary-key values taken from BatchIterator. When IsValidationRequired is set, each
 * handled row bumps the operation's affected-row counters and gets an audit entry, which joins
 * AuditBag only when UseAudit is set. Output mappings copy values read from the table back into
 * context.Iterator. BuildAuditEntries and ApplyInsertedValues work instead on a DataTable whose
 * rows carry "$action", "ZZZ_Index" and suffixed column names.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Threading;
using GarbeNia;

/// <summary>
/// Runs a batch row by row through an index seek on the table,
/// and records affected rows and audit entries on the bulk operation.
/// </summary>
internal class AuditedBulkExecutor : BulkOperationProcessor
{
    /// <summary>
    /// Empty hook, so starting an operation changes no state in this class.
    /// </summary>
    public void OnOperationStarting(BulkOperation bulkOperation)
    {
    }

    /// <summary>
    /// Blocks the calling thread for BatchDelayInterval milliseconds between batches; a value of zero
    /// returns at once.
    /// </summary>
    public void WaitBetweenBatches(BulkOperationContext context, BulkOperation bulkOperation)
    {
        // Thread.Sleep treats -1 as an endless wait and throws for any other negative value, so
        // BatchDelayInterval must be zero, positive or -1.
        Thread.Sleep(bulkOperation.BatchDelayInterval);
    }

    /// <summary>
    /// Reads old values from columns named with a "_zzzdeleted" suffix and new values from a
    /// "_zzzinserted" suffix, so an audit column Price is read from Price_zzzdeleted and
    /// Price_zzzinserted; one item is appended to AuditBag per DataTable row.
    /// </summary>
    public void BuildAuditEntries(BulkOperation bulkOperation, DataTable dataTable)
    {
        foreach (DataRow row in dataTable.Rows)
        {
            AuditEntry entry = null;

            // The action text is matched exactly and case-sensitively against INSERT, UPDATE and
            // DELETE.
            if (row["$action"].ToString() == "INSERT")
            {
                entry = new AuditEntry
                {
                    TableName = bulkOperation.Context.DestinationTableName,
                    Date = DateTime.Now,
                    Action = AuditActionType.Insert,
                    Values = new List<AuditEntryItem>()
                };

                // Insert entries, like update and delete entries, cover AuditColumns.
                foreach (var column in bulkOperation.Context.AuditColumns)
                {
                    var newValue = row[column.DestinationName + "_zzzinserted"];
                    entry.Values.Add(new AuditEntryItem() { ColumnName = column.DestinationName, NewValue = newValue });
                }
            }
            else if (row["$action"].ToString() == "UPDATE")
            {
                // Update entries carry both sides for each audit column: the old value and the new
                // value from the same row.
                entry = new AuditEntry
                {
                    TableName = bulkOperation.Context.DestinationTableName,
                    Date = DateTime.Now,
                    Action = AuditActionType.Update,
                    Values = new List<AuditEntryItem>()
                };

                foreach (var column in bulkOperation.Context.AuditColumns)
                {
                    var oldValue = row[column.DestinationName + "_zzzdeleted"];
                    var newValue = row[column.DestinationName + "_zzzinserted"];
                    entry.Values.Add(new AuditEntryItem() { ColumnName = column.DestinationName, OldValue = oldValue, NewValue = newValue });
                }
            }
            else if (row["$action"].ToString() == "DELETE")
            {
                // Delete entries hold only old values, because a deleted row has no new side.
                entry = new AuditEntry
                {
                    TableName = bulkOperation.Context.DestinationTableName,
                    Date = DateTime.Now,
                    Action = AuditActionType.Delete,
                    Values = new List<AuditEntryItem>()
                };

                foreach (var column in bulkOperation.Context.AuditColumns)
                {
                    var oldValue = row[column.DestinationName + "_zzzdeleted"];
                    entry.Values.Add(new AuditEntryItem() { ColumnName = column.DestinationName, OldValue = oldValue });
                }
            }

            bulkOperation.AuditBag.Add(entry);
        }
    }

    /// <summary>
    /// Passes context.BulkOperation to a new LazyConnectionInitializer and returns that object as
    /// the connection scope for this context.
    /// </summary>
    public override DisposableConnection CreateConnectionScope(BulkOperationContext context)
    {
        return new LazyConnectionInitializer(context.BulkOperation);
    }

    /// <summary>
    /// Deletes batch rows by looking up each source key and deleting the row it finds. Keys with no
    /// matching row are passed over with no count and no audit entry. The DELETE audit values are
    /// read from the row before it is removed.
    /// </summary>
    protected internal void ReadBatchWithAudit(BulkOperationContext context, DbCommand cmd)
    {
        // Setup runs only while the command has no text. A command reused for later batches keeps
        // the table name and index name set on its first use.
        if (string.IsNullOrEmpty(cmd.CommandText))
        {
            cmd.CommandText = context.BulkOperation.Context.DestinationTableName;
            // With TableDirect, CommandText is a table name rather than SQL, and the index name
            // set next is the one whose key order IndexOrdinal follows.
            cmd.CommandType = CommandType.TableDirect;
            DbCommandUnwrapper.SetIndexName(cmd, context.BulkOperation.Context.UniqueIndex.IndexName);
        }

        var bulkOperation = context.BulkOperation;
        // The seek key array is ordered by IndexOrdinal, the column's position in the index, not by
        // its position in the source.
        var values = new object[bulkOperation.Context.PrimaryKeyMappings.Count];

        // One result set serves the whole batch: every row of the batch is looked up in it, and
        // disposal closes it when the loop ends.
        using (var dataReader = DbCommandUnwrapper.InvokeResultSet(cmd, 1))
        {
            // The range is inclusive at both ends. With RowCount 10 and BatchOffset 14 the body
            // runs five times, and BatchIterator advances once per pass.
            for (int i = context.RowCount; i <= context.BatchOffset; i++)
            {
                context.BatchIterator.MoveNext();

                foreach (var column in bulkOperation.Context.PrimaryKeyMappings)
                {
                    // IndexOrdinal must lie between 0 and the key count minus one, or this
                    // assignment throws. The array is reused, so each pass overwrites the previous
                    // row's key.
                    values[column.IndexOrdinal.Value] = context.BatchIterator.GetValue(column.Accessor);
                }

                // A true result means the key was found. Read is then called before any value is
                // read or the row is deleted.
                if (ResultSetAccessor.Seek(dataReader, 1, values))
                {
                    dataReader.Read();

                    if (bulkOperation.IsValidationRequired)
                    {
                        // Counters and the audit entry exist only when validation is required.
                        // Without validation the row is still deleted but not counted.
                        bulkOperation.AddRowsAffected(BulkOperation.OperationKind.Total, 1);
                        bulkOperation.AddRowsAffected(BulkOperation.OperationKind.Deleted, 1);

                        var entry = new AuditEntry
                        {
                            TableName = bulkOperation.Context.DestinationTableName,
                            Date = DateTime.Now,
                            Action = AuditActionType.Delete,
                            Values = new List<AuditEntryItem>()
                        };

                        // The entry joins AuditBag before its items are added. Because AuditEntry
                        // is a reference type (it is assigned null elsewhere), the bag sees the
                        // items added next.
                        if (bulkOperation.UseAudit)
                            bulkOperation.AuditBag.Add(entry);

                        foreach (var column in bulkOperation.Context.AuditColumns)
                            entry.Values.Add(new AuditEntryItem() { ColumnName = column.DestinationName, OldValue = dataReader.GetValue(column.DestinationColumn.Ordinal) });
                    }

                    // Deleting comes after the audit read so that the old values are captured
                    // while the row still exists.
                    ResultSetAccessor.Delete(dataReader);
                }
            }
        }
    }

    /// <summary>
    /// Inserts every batch row as a new table row without any lookup, so no index name is set.
    /// Counts, audit values and output values are all taken from the inserted row.
    /// </summary>
    protected internal void WriteBatchWithAudit(BulkOperationContext context, DbCommand cmd)
    {
        if (string.IsNullOrEmpty(cmd.CommandText))
        {
            cmd.CommandText = context.BulkOperation.Context.DestinationTableName;
            cmd.CommandType = CommandType.TableDirect;
        }

        var bulkOperation = context.BulkOperation;

        using (var dataReader = DbCommandUnwrapper.InvokeResultSet(cmd, 1))
        {
            for (int i = context.RowCount; i <= context.BatchOffset; i++)
            {
                context.BatchIterator.MoveNext();

                // A fresh record per source row is filled from InsertColumns only. Destination
                // columns not listed keep whatever CreateRecord gave them.
                var dataRecord = ResultSetAccessor.CreateRecord(dataReader);

                foreach (var column in bulkOperation.Context.InsertColumns)
                {
                    var ordinal = column.DestinationColumn.Ordinal;
                    SqlCeRecordSetter.SetRecordValue(dataRecord, ordinal, context.BatchIterator.GetValue(column.Accessor));
                }

                // The second argument is 2 whenever the code after the insert reads the new row
                // back through dataReader, for audit or output values, and 1 otherwise.
                if (bulkOperation.IsValidationRequired || bulkOperation.Context.OutputMappings.Count > 0)
                {
                    ResultSetAccessor.Insert(dataReader, dataRecord, 2);
                }
                else
                {
                    ResultSetAccessor.Insert(dataReader, dataRecord, 1);
                }

                if (bulkOperation.IsValidationRequired)
                {
                    bulkOperation.AddRowsAffected(BulkOperation.OperationKind.Total, 1);
                    bulkOperation.AddRowsAffected(BulkOperation.OperationKind.Inserted, 1);

                    var entry = new AuditEntry
                    {
                        TableName = bulkOperation.Context.DestinationTableName,
                        Date = DateTime.Now,
                        Action = AuditActionType.Insert,
                        Values = new List<AuditEntryItem>()
                    };

                    if (bulkOperation.UseAudit)
                        bulkOperation.AuditBag.Add(entry);

                    // Insert audit values are read from dataReader after Insert instead of being
                    // copied from the source row.
                    foreach (var column in bulkOperation.Context.AuditColumns)
                        entry.Values.Add(new AuditEntryItem() { ColumnName = column.DestinationName, NewValue = dataReader.GetValue(column.DestinationColumn.Ordinal) });
                }

                // Output columns write database values back into context.Iterator, the source,
                // at each column's Accessor.
                if (bulkOperation.Context.OutputMappings.Count > 0)
                {
                    foreach (var column in bulkOperation.Context.OutputMappings)
                    {
                        var value = dataReader.GetValue(column.DestinationColumn.Ordinal);
                        context.Iterator.SetValue(column.Accessor, value);
                    }
                }
            }
        }
    }

    /// <summary>
    /// For each batch row it looks up the key. A hit updates the existing row and audits its old
    /// and new values. A miss inserts a new row and audits it as an insert. Both branches count
    /// rows and write output values back to context.Iterator.
    /// </summary>
    protected internal void MergeBatchWithAudit(BulkOperationContext context, DbCommand cmd)
    {
        AuditEntry insertEntry = null;

        if (string.IsNullOrEmpty(cmd.CommandText))
        {
            cmd.CommandText = context.BulkOperation.Context.DestinationTableName;
            cmd.CommandType = CommandType.TableDirect;
            DbCommandUnwrapper.SetIndexName(cmd, context.BulkOperation.Context.UniqueIndex.IndexName);
        }

        var bulkOperation = context.BulkOperation;
        // Key buffer sized by the number of primary-key mappings and reused for every row of the
        // batch.
        var values = new object[bulkOperation.Context.PrimaryKeyMappings.Count];

        using (var dataReader = DbCommandUnwrapper.InvokeResultSet(cmd, 1))
        {
            for (int i = context.RowCount; i <= context.BatchOffset; i++)
            {
                context.BatchIterator.MoveNext();

                foreach (var column in bulkOperation.Context.PrimaryKeyMappings)
                {
                    values[column.IndexOrdinal.Value] = context.BatchIterator.GetValue(column.Accessor);
                }

                if (ResultSetAccessor.Seek(dataReader, 1, values))
                {
                    /* Merge Update */
                    dataReader.Read();

                    AuditEntry entry = null;

                    if (bulkOperation.IsValidationRequired)
                    {
                        bulkOperation.AddRowsAffected(BulkOperation.OperationKind.Total, 1);
                        bulkOperation.AddRowsAffected(BulkOperation.OperationKind.Updated, 1);

                        entry = new AuditEntry
                        {
                            TableName = bulkOperation.Context.DestinationTableName,
                            Date = DateTime.Now,
                            Action = AuditActionType.Update,
                            Values = new List<AuditEntryItem>()
                        };

                        if (bulkOperation.UseAudit)
                            bulkOperation.AuditBag.Add(entry);

                        foreach (var column in bulkOperation.Context.AuditColumns)
                            entry.Values.Add(new AuditEntryItem() { ColumnName = column.DestinationName, OldValue = dataReader.GetValue(column.DestinationColumn.Ordinal) });
                    }

                    // When Action is Merge, the update leaves out primary-key columns and columns
                    // whose mapping sets IgnoreOnMergeUpdate. For any other action, every
                    // UpdateColumns entry is written. The list is rebuilt for each matched row.
                    var updateColumns = bulkOperation.Context.UpdateColumns
                        .Where(column => context.BulkOperation.Action != BulkOperationActionType.Merge
                                         || (!column.IsPrimaryKey && (column.Mapping == null || !column.Mapping.IgnoreOnMergeUpdate)))
                        .ToList();

                    foreach (var column in updateColumns)
                    {
                        var ordinal = column.DestinationColumn.Ordinal;
                        ResultSetAccessor.SetValue(dataReader, ordinal, context.BatchIterator.GetValue(column.Accessor));
                    }

                    // Update must run before the new values are read, since the audit pass and
                    // output copy below read the row back from dataReader.
                    ResultSetAccessor.Update(dataReader);

                    if (bulkOperation.IsValidationRequired)
                    {
                        // The update entry's Values were added in AuditColumns order, so index j
                        // pairs each new value with the old value captured before Update.
                        for (int j = 0; j < bulkOperation.Context.AuditColumns.Count; j++)
                        {
                            var column = bulkOperation.Context.AuditColumns[j];
                            // entry is not null here because it was built in the earlier block
                            // under the same IsValidationRequired test.
                            entry.Values[j].NewValue = dataReader.GetValue(column.DestinationColumn.Ordinal);
                        }
                    }

                    if (bulkOperation.Context.OutputMappings.Count > 0)
                    {
                        foreach (var column in bulkOperation.Context.OutputMappings)
                        {
                            context.Iterator.SetValue(column.Accessor, dataReader.GetValue(column.DestinationColumn.Ordinal));
                        }
                    }
                }
                else
                {
                    /* Merge Insert */
                    var dataRecord = ResultSetAccessor.CreateRecord(dataReader);

                    // Merge inserts leave out value-generated columns and columns marked
                    // IgnoreOnMergeInsert. Other actions write every InsertColumns entry.
                    var insertColumns = bulkOperation.Context.InsertColumns
                        .Where(column => context.BulkOperation.Action != BulkOperationActionType.Merge
                                         || (!column.IsValueGenerated && (column.Mapping == null || !column.Mapping.IgnoreOnMergeInsert)))
                        .ToList();

                    foreach (var column in insertColumns)
                    {
                        var ordinal = column.DestinationColumn.Ordinal;
                        SqlCeRecordSetter.SetRecordValue(dataRecord, ordinal, context.BatchIterator.GetValue(column.Accessor));
                    }

                    if (bulkOperation.IsValidationRequired || bulkOperation.Context.OutputMappings.Count > 0)
                    {
                        ResultSetAccessor.Insert(dataReader, dataRecord, 2);
                    }
                    else
                    {
                        ResultSetAccessor.Insert(dataReader, dataRecord, 1);
                    }

                    if (bulkOperation.IsValidationRequired)
                    {
                        bulkOperation.AddRowsAffected(BulkOperation.OperationKind.Total, 1);
                        bulkOperation.AddRowsAffected(BulkOperation.OperationKind.Inserted, 1);

                        // insertEntry is declared outside the loop but assigned afresh for each
                        // inserted row, so each row gets its own entry.
                        insertEntry = new AuditEntry
                        {
                            TableName = bulkOperation.Context.DestinationTableName,
                            Date = DateTime.Now,
                            Action = AuditActionType.Insert,
                            Values = new List<AuditEntryItem>()
                        };

                        if (bulkOperation.UseAudit)
                            bulkOperation.AuditBag.Add(insertEntry);

                        foreach (var column in bulkOperation.Context.AuditColumns)
                            insertEntry.Values.Add(new AuditEntryItem() { ColumnName = column.DestinationName, NewValue = dataReader.GetValue(column.DestinationColumn.Ordinal) });
                    }

                    if (bulkOperation.Context.OutputMappings.Count > 0)
                    {
                        foreach (var column in bulkOperation.Context.OutputMappings)
                        {
                            context.Iterator.SetValue(column.Accessor, dataReader.GetValue(column.DestinationColumn.Ordinal));
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Looks up each batch row's key and, on a hit, overwrites that row's UpdateColumns in place.
    /// Keys that are not found are skipped with no count and no audit entry. This path alone checks
    /// UpdateIfNotNull.
    /// </summary>
    protected internal void UpdateBatchWithAudit(BulkOperationContext context, DbCommand cmd)
    {
        if (string.IsNullOrEmpty(cmd.CommandText))
        {
            cmd.CommandText = context.BulkOperation.Context.DestinationTableName;
            cmd.CommandType = CommandType.TableDirect;
            DbCommandUnwrapper.SetIndexName(cmd, context.BulkOperation.Context.UniqueIndex.IndexName);
        }

        var bulkOperation = context.BulkOperation;
        var values = new object[bulkOperation.Context.PrimaryKeyMappings.Count];

        using (var dataReader = DbCommandUnwrapper.InvokeResultSet(cmd, 1))
        {
            for (int i = context.RowCount; i <= context.BatchOffset; i++)
            {
                context.BatchIterator.MoveNext();

                foreach (var column in bulkOperation.Context.PrimaryKeyMappings)
                {
                    values[column.IndexOrdinal.Value] = context.BatchIterator.GetValue(column.Accessor);
                }

                if (ResultSetAccessor.Seek(dataReader, 1, values))
                {
                    dataReader.Read();

                    AuditEntry entry = null;

                    if (bulkOperation.IsValidationRequired)
                    {
                        bulkOperation.AddRowsAffected(BulkOperation.OperationKind.Total, 1);
                        bulkOperation.AddRowsAffected(BulkOperation.OperationKind.Updated, 1);

                        entry = new AuditEntry
                        {
                            TableName = bulkOperation.Context.DestinationTableName,
                            Date = DateTime.Now,
                            Action = AuditActionType.Update,
                            Values = new List<AuditEntryItem>()
                        };

                        if (bulkOperation.UseAudit)
                            bulkOperation.AuditBag.Add(entry);

                        foreach (var column in bulkOperation.Context.AuditColumns)
                            entry.Values.Add(new AuditEntryItem() { ColumnName = column.DestinationName, OldValue = dataReader.GetValue(column.DestinationColumn.Ordinal) });
                    }

                    foreach (var column in bulkOperation.Context.UpdateColumns)
                    {
                        var ordinal = column.DestinationColumn.Ordinal;

                        // UpdateIfNotNull columns are written only when the source value is
                        // neither null nor DBNull. A null source value leaves the stored cell as
                        // it was.
                        if (column.Mapping != null && column.Mapping.FormulaType == ColumnMappingFormulaType.UpdateIfNotNull)
                        {
                            var value = context.BatchIterator.GetValue(column.Accessor);

                            if (value != DBNull.Value && value != null)
                                ResultSetAccessor.SetValue(dataReader, ordinal, context.BatchIterator.GetValue(column.Accessor));
                        }
                        else
                        {
                            ResultSetAccessor.SetValue(dataReader, ordinal, context.BatchIterator.GetValue(column.Accessor));
                        }
                    }

                    ResultSetAccessor.Update(dataReader);

                    if (bulkOperation.IsValidationRequired)
                    {
                        // Item j belongs to audit column j. The new value is read after Update, so
                        // an UpdateIfNotNull column that was skipped reports its unchanged stored
                        // value.
                        for (int j = 0; j < bulkOperation.Context.AuditColumns.Count; j++)
                        {
                            var column = bulkOperation.Context.AuditColumns[j];
                            entry.Values[j].NewValue = dataReader.GetValue(column.DestinationColumn.Ordinal);
                        }
                    }

                    if (bulkOperation.Context.OutputMappings.Count > 0)
                    {
                        foreach (var column in bulkOperation.Context.OutputMappings)
                        {
                            context.Iterator.SetValue(column.Accessor, dataReader.GetValue(column.DestinationColumn.Ordinal));
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Returns the first table index whose column names include the destination name of every
    /// primary-key mapping, so extra index columns are allowed. If that first match is not unique
    /// it throws rather than trying later indexes, and it also throws when no index matches. With
    /// no primary-key mappings, the first index matches at once.
    /// </summary>
    protected internal SchemaFilter FindPrimaryKeyIndex(BulkOperationContext context)
    {
        foreach (var index in context.BulkOperation.Context.Table.Indexes)
        {
            bool containsAll = true;

            foreach (var column in context.BulkOperation.Context.PrimaryKeyMappings)
            {
                // Order does not matter here: with keys Id and Code, an index on (Code, Id, Name)
                // matches, and the loop stops at the first missing key.
                containsAll = index.ColumnNames.Contains(column.DestinationName);

                if (!containsAll)
                    break;
            }

            if (containsAll)
            {
                if (!index.IsUnique)
                    throw new Exception("Only unique index are supported at this moment.");

                return index;
            }
        }

        throw new Exception("No index found for the primary keys.");
    }

    /// <summary>
    /// Copies output values from a DataTable back to the source. Each row's ZZZ_Index gives the
    /// source position, and each value comes from the mapped column name plus "_zzzinserted".
    /// </summary>
    internal void ApplyInsertedValues(BulkOperationContext context, DataTable dataTable)
    {
        var bulkOperation = context.BulkOperation;

        foreach (DataRow row in dataTable.Rows)
        {
            // Convert.ToInt32 throws for a DBNull index cell and for text that is not a number.
            int index = Convert.ToInt32(row["ZZZ_Index"]);

            foreach (var column in bulkOperation.Context.OutputMappings)
            {
                var value = row[column.DestinationName + "_zzzinserted"];
                context.Iterator.SetValue(index, column.Accessor, value);
            }
        }
    }

    /// <summary>
    /// Each After* override passes its context and command unchanged to the matching batch method.
    /// </summary>
    public override void AfterDelete(BulkOperationContext context, DbCommand cmd)
    {
        ReadBatchWithAudit(context, cmd);
    }

    public override void AfterInsert(BulkOperationContext context, DbCommand cmd)
    {
        WriteBatchWithAudit(context, cmd);
    }

    public override void AfterMerge(BulkOperationContext context, DbCommand cmd)
    {
        MergeBatchWithAudit(context, cmd);
    }

    /// <summary>
    /// Update batches go through UpdateBatchWithAudit, where UpdateIfNotNull mappings are honoured.
    /// </summary>
    public override void AfterUpdate(BulkOperationContext context, DbCommand cmd)
    {
        UpdateBatchWithAudit(context, cmd);
    }
}
