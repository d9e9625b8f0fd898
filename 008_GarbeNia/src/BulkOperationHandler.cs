/*
 * Runs bulk delete, insert, update and merge one row at a time against a single table opened as a
 * TableDirect command, seeking each source row on the primary key index and changing it through an
 * updatable result set. The four Apply*OutputMapping overrides are the entry points, and each
 * forwards to a ReadRowsFor* method. Those methods walk the context's source rows from Begin to
 * End and read values through DataReaderIncremental. When asked, they also count affected rows,
 * put audit entries in the operation's AuditBag, and copy output columns back into DataReader.
 * BuildAuditEntries and ApplyInsertedValues work instead from a DataTable of matched rows, tagged
 * by a $action column and by suffixed column names. FindPrimaryKeyIndex picks a unique index that
 * covers every user input column.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Data.Common;
using System.Linq;
using GarbeNia;

/// <summary>
/// Derives from BulkExecutor and overrides its connection scope and the four output-mapping steps,
/// so each bulk action is carried out row by row instead of as one set-based statement.
/// </summary>
internal class BulkOperationHandler : BulkExecutor
{
    #region Methods

    #region InitializeOperation

    public void InitializeOperation(BulkOperation bulkOperation)
    {
    }

    #endregion

    #region ThrottleBatch

    /// <summary>
    /// Waits the batch delay of the bulk operation.
    /// </summary>
    public void ThrottleBatch(BulkContext indexExecuteContext, BulkOperation bulkOperation)
    {
        // Blocks the calling thread for BatchDelayValue. Any pause between batches therefore
        // depends on the caller invoking this between them.
        System.Threading.Thread.Sleep(bulkOperation.BatchDelayValue);
    }

    #endregion

    #region BuildAuditEntries

    /// <summary>
    /// Turns each row of the matched table into one AuditEntry, chosen by the exact, case-sensitive
    /// text of its $action column. New values are read from the source column name plus
    /// "_zzzinserted" and old values from the name plus "_zzzdeleted". For example, key column Id
    /// on an UPDATE row gives OldValue from Id_zzzdeleted and NewValue from Id_zzzinserted.
    /// </summary>
    public void BuildAuditEntries(BulkOperation bulkOperation, DataTable matchedRowsByActionType)
    {
        foreach (DataRow row in matchedRowsByActionType.Rows)
        {
            AuditEntry auditEntry = null;

            if (row["$action"].ToString() == "INSERT")
            {
                // Insert row
                auditEntry = new AuditEntry
                {
                    TableName = bulkOperation.Context.SchemaTableName,
                    Date = DateTime.Now,
                    Action = AuditActionType.Insert,
                    Values = new List<AuditEntryItem>()
                };

                // An insert records every matched mapping, not just the keys, and leaves OldValue
                // unset.
                foreach (var item in bulkOperation.Context.ListMatchedMappings)
                {
                    var newValue = row[item.SourceColumnName + "_zzzinserted"];

                    auditEntry.Values.Add(new AuditEntryItem
                    {
                        ColumnName = item.SourceColumnName,
                        NewValue = newValue
                    });
                }
            }
            else if (row["$action"].ToString() == "UPDATE")
            {
                // Update row
                auditEntry = new AuditEntry
                {
                    TableName = bulkOperation.Context.SchemaTableName,
                    Date = DateTime.Now,
                    Action = AuditActionType.Update,
                    Values = new List<AuditEntryItem>()
                };

                // An update records only the primary key columns, each with its old and new value.
                foreach (var item in bulkOperation.Context.ListPrimaryKeys)
                {
                    object oldValue = row[item.SourceColumnName + "_zzzdeleted"];
                    object newValue = row[item.SourceColumnName + "_zzzinserted"];

                    auditEntry.Values.Add(new AuditEntryItem
                    {
                        ColumnName = item.SourceColumnName,
                        OldValue = oldValue,
                        NewValue = newValue
                    });
                }
            }
            else if (row["$action"].ToString() == "DELETE")
            {
                // Delete row
                auditEntry = new AuditEntry
                {
                    TableName = bulkOperation.Context.SchemaTableName,
                    Date = DateTime.Now,
                    Action = AuditActionType.Delete,
                    Values = new List<AuditEntryItem>()
                };

                // A delete records only the old values of the primary key columns, and NewValue
                // stays unset.
                foreach (var item in bulkOperation.Context.ListPrimaryKeys)
                {
                    var oldValue = row[item.SourceColumnName + "_zzzdeleted"];

                    auditEntry.Values.Add(new AuditEntryItem
                    {
                        ColumnName = item.SourceColumnName,
                        OldValue = oldValue
                    });
                }
            }

            // Entries are appended one per row, in the row order of the table.
            bulkOperation.AuditBag.Add(auditEntry);
        }
    }

    #endregion

    #region CreateConnectionScope

    /// <summary>
    /// Returns, as the disposable connection scope for the batch, a FallbackConnectionOpener built
    /// from the context's BulkOperation.
    /// </summary>
    public override DisposableConnection CreateConnectionScope(BulkContext indexExecuteContext)
    {
        return new FallbackConnectionOpener(indexExecuteContext.BulkOperation);
    }

    #endregion

    #region ReadRowsForDelete

    /// <summary>
    /// Deletes the rows one by one by seeking them on the primary key index.
    /// </summary>
    protected internal void ReadRowsForDelete(BulkContext indexExecuteContext, DbCommand dbCommand)
    {
        // One row per call. The same constant goes to both ExecuteResultSet and InvokeSeek so the
        // two agree.
        const int cntRowsPerCall = 1;

        // The command is set up only on first use. A reused command with non-empty CommandText
        // keeps its table and index, so later batches skip this block.
        if (string.IsNullOrEmpty(dbCommand.CommandText))
        {
            // With TableDirect, CommandText is taken as a table name rather than SQL. Setting the
            // index name makes the seeks below run against the primary key index.
            dbCommand.CommandText = indexExecuteContext.BulkOperation.Context.SchemaTableName;
            dbCommand.CommandType = CommandType.TableDirect;

            CommandAccessors.SetIndexName(dbCommand, indexExecuteContext.BulkOperation.Context.PrimaryKeyIndex.Prefix);
        }

        var bulkOperation = indexExecuteContext.BulkOperation;

        // Seek key buffer with one slot per user input mapping, filled by SourceOrdinal, so those
        // ordinals must lie in 0..Count-1. The buffer is reused and overwritten for every row.
        var vals = new object[bulkOperation.Context.ListAllUserInputMappings.Count];
        using (DbDataReader reader = CommandAccessors.ExecuteResultSet(dbCommand, cntRowsPerCall))
        {
            // Begin and End are both inclusive: Begin 10 and End 14 process five source rows.
            for (int row = indexExecuteContext.Begin; row <= indexExecuteContext.End; row++)
            {
                // HandleRow is called once per row, before any GetValue on DataReaderIncremental
                // for that row.
                indexExecuteContext.DataReaderIncremental.HandleRow();

                foreach (var mapping in bulkOperation.Context.ListAllUserInputMappings)
                {
                    vals[mapping.SourceOrdinal] = indexExecuteContext.DataReaderIncremental.GetValue(mapping.DataReaderOrdinal);
                }

                // A row with no match on the index is skipped: nothing is deleted, counted or
                // audited for it.
                if (SqlCeReaderInvokers.InvokeSeek(reader, cntRowsPerCall, vals))
                {
                    // Read moves the reader onto the row found by the seek, so the GetValue calls
                    // below return that row's stored values.
                    reader.Read();

                    if (bulkOperation.RequiresRowsAffectedValidation)
                    {
                        bulkOperation.AddRowsAffected(BulkOperation.RowCountKind.Total, 1);
                        bulkOperation.AddRowsAffected(BulkOperation.RowCountKind.Deleted, 1);

                        // The entry goes into the bag before its values are filled in. AuditEntry
                        // is a reference type, so the key values added next still show in the
                        // stored entry.
                        AuditEntry auditEntry = new AuditEntry
                        {
                            TableName = bulkOperation.Context.SchemaTableName,
                            Date = DateTime.Now,
                            Action = AuditActionType.Delete,
                            Values = new List<AuditEntryItem>()
                        };

                        if (bulkOperation.AuditDisabled)
                        {
                            bulkOperation.AuditBag.Add(auditEntry);
                        }

                        // Key values are taken from the table row through the column ordinal, not
                        // from the source values.
                        foreach (var item in bulkOperation.Context.ListPrimaryKeys)
                        {
                            auditEntry.Values.Add(new AuditEntryItem
                            {
                                ColumnName = item.SourceColumnName,
                                OldValue = reader.GetValue(item.DbTableColumnInfo.Ordinal)
                            });
                        }
                    }

                    // The delete comes last, after the counts and audit values have been read from
                    // the row it removes.
                    SqlCeReaderInvokers.InvokeDelete(reader);
                }
            }
        }
    }

    #endregion

    #region ReadRowsForInsert

    /// <summary>
    /// Inserts the rows one by one through an updatable result set.
    /// </summary>
    protected internal void ReadRowsForInsert(BulkContext indexExecuteContext, DbCommand dbCommand)
    {
        // An insert needs no seek, so only the table name and TableDirect are set here, with no
        // index.
        if (string.IsNullOrEmpty(dbCommand.CommandText))
        {
            dbCommand.CommandText = indexExecuteContext.BulkOperation.Context.SchemaTableName;
            dbCommand.CommandType = CommandType.TableDirect;
        }

        var bulkOperation = indexExecuteContext.BulkOperation;

        // One result set is opened for the whole range and reused for every row inserted.
        using (DbDataReader reader = CommandAccessors.ExecuteResultSet(dbCommand, 1))
        {
            for (int row = indexExecuteContext.Begin; row <= indexExecuteContext.End; row++)
            {
                indexExecuteContext.DataReaderIncremental.HandleRow();

                // Each row gets a fresh record from the reader, filled by table column ordinal and
                // then passed to InvokeInsert.
                IDataRecord native = SqlCeReaderInvokers.InvokeCreateRecord(reader);
                foreach (var mapping in bulkOperation.Context.ListInsertMappings)
                {
                    // Ordinal is the destination column in the table, while DataReaderOrdinal is
                    // where the value sits in the source.
                    int nIndex = mapping.DbTableColumnInfo.Ordinal;
                    ValueWriter.SetValueFromRecord(native, nIndex, indexExecuteContext.DataReaderIncremental.GetValue(mapping.DataReaderOrdinal));
                }

                // The last argument of InvokeInsert is 2 when counts or output values are needed
                // and 1 otherwise. Only in the first case does the code below read the inserted
                // row back through reader.GetValue.
                if (bulkOperation.RequiresRowsAffectedValidation || bulkOperation.Context.ListOutputMappings.Count > 0)
                {
                    SqlCeReaderInvokers.InvokeInsert(reader, native, 2);
                }
                else
                {
                    SqlCeReaderInvokers.InvokeInsert(reader, native, 1);
                }

                if (bulkOperation.RequiresRowsAffectedValidation)
                {
                    bulkOperation.AddRowsAffected(BulkOperation.RowCountKind.Total, 1);
                    bulkOperation.AddRowsAffected(BulkOperation.RowCountKind.Inserted, 1);

                    AuditEntry entry = new AuditEntry
                    {
                        TableName = bulkOperation.Context.SchemaTableName,
                        Date = DateTime.Now,
                        Action = AuditActionType.Insert,
                        Values = new List<AuditEntryItem>()
                    };

                    if (bulkOperation.AuditDisabled)
                    {
                        bulkOperation.AuditBag.Add(entry);
                    }

                    foreach (var item in bulkOperation.Context.ListPrimaryKeys)
                    {
                        // Key values are read back from the reader after the insert rather than
                        // taken from the source row.
                        Object value = reader.GetValue(item.DbTableColumnInfo.Ordinal);

                        entry.Values.Add(new AuditEntryItem
                        {
                            ColumnName = item.SourceColumnName,
                            NewValue = value
                        });
                    }
                }

                // Output columns are copied into the caller's DataReader at each mapping's
                // DataReaderOrdinal for the current source row.
                if (bulkOperation.Context.ListOutputMappings.Count > 0)
                {
                    foreach (var item in bulkOperation.Context.ListOutputMappings)
                    {
                        int nIndex = item.DbTableColumnInfo.Ordinal;
                        Object value = reader.GetValue(nIndex);
                        indexExecuteContext.DataReader.SetValue(item.DataReaderOrdinal, value);
                    }
                }
            }
        }
    }

    #endregion

    #region ReadRowsForMerge

    /// <summary>
    /// Updates the rows found on the primary key index and inserts the others.
    /// </summary>
    protected internal void ReadRowsForMerge(BulkContext indexExecuteContext, DbCommand dbCommand)
    {
        // One row per call, shared by ExecuteResultSet and InvokeSeek, as in ReadRowsForDelete.
        const int cntRowsPerCall = 1;

        // Same one-time setup as ReadRowsForDelete: the table is opened directly with the primary
        // key index so that InvokeSeek can look up rows.
        if (string.IsNullOrEmpty(dbCommand.CommandText))
        {
            dbCommand.CommandText = indexExecuteContext.BulkOperation.Context.SchemaTableName;
            dbCommand.CommandType = CommandType.TableDirect;

            CommandAccessors.SetIndexName(dbCommand, indexExecuteContext.BulkOperation.Context.PrimaryKeyIndex.Prefix);
        }

        var bulkOperation = indexExecuteContext.BulkOperation;

        // Key buffer filled by SourceOrdinal for each row, reused across the whole range.
        var vals = new object[bulkOperation.Context.ListAllUserInputMappings.Count];
        using (DbDataReader reader = CommandAccessors.ExecuteResultSet(dbCommand, cntRowsPerCall))
        {
            for (int row = indexExecuteContext.Begin; row <= indexExecuteContext.End; row++)
            {
                indexExecuteContext.DataReaderIncremental.HandleRow();

                foreach (var mapping in bulkOperation.Context.ListAllUserInputMappings)
                {
                    vals[mapping.SourceOrdinal] = indexExecuteContext.DataReaderIncremental.GetValue(mapping.DataReaderOrdinal);
                }

                // A match on the index becomes an update and a miss becomes an insert, so each
                // source row takes exactly one of the two branches.
                if (SqlCeReaderInvokers.InvokeSeek(reader, cntRowsPerCall, vals))
                {
                    reader.Read();
                    // Stays null when no validation is requested. The later loop that writes
                    // NewValue is guarded by the same flag, so it never dereferences a null entry.
                    AuditEntry auditEntry = null;

                    if (bulkOperation.RequiresRowsAffectedValidation)
                    {
                        bulkOperation.AddRowsAffected(BulkOperation.RowCountKind.Total, 1);
                        bulkOperation.AddRowsAffected(BulkOperation.RowCountKind.Updated, 1);

                        auditEntry = new AuditEntry
                        {
                            TableName = bulkOperation.Context.SchemaTableName,
                            Date = DateTime.Now,
                            Action = AuditActionType.Update,
                            Values = new List<AuditEntryItem>()
                        };

                        if (bulkOperation.AuditDisabled)
                        {
                            bulkOperation.AuditBag.Add(auditEntry);
                        }

                        foreach (var item in bulkOperation.Context.ListPrimaryKeys)
                        {
                            auditEntry.Values.Add(new AuditEntryItem
                            {
                                ColumnName = item.SourceColumnName,
                                OldValue = reader.GetValue(item.DbTableColumnInfo.Ordinal)
                            });
                        }
                    }

                    // When the action is Merge, mappings marked ExcludeFromMergeUpdate, or whose
                    // ColumnMapping has IgnoreOnMergeUpdate, are left out. A null ColumnMapping
                    // does not exclude a mapping. For any other action type, every update mapping
                    // is written.
                    var updateMappings = bulkOperation.Context.ListUpdateMappings
                        .Where(x => indexExecuteContext.BulkOperation.ActionType != BulkOperationActionType.Merge
                                    || (!x.ExcludeFromMergeUpdate && (x.ColumnMapping == null || !x.ColumnMapping.IgnoreOnMergeUpdate)))
                        .ToList();

                    foreach (var item in updateMappings)
                    {
                        int nIndex = item.DbTableColumnInfo.Ordinal;
                        SqlCeReaderInvokers.InvokeSetValue(reader, nIndex, indexExecuteContext.DataReaderIncremental.GetValue(item.DataReaderOrdinal));
                    }

                    // InvokeUpdate saves the values set above. Keys are read only after it, so
                    // each NewValue reflects the saved row.
                    SqlCeReaderInvokers.InvokeUpdate(reader);

                    if (bulkOperation.RequiresRowsAffectedValidation)
                    {
                        int cnt = 0;
                        // Values were appended in ListPrimaryKeys order above, so index cnt lines
                        // up each NewValue with the OldValue of the same key column.
                        while (cnt < bulkOperation.Context.ListPrimaryKeys.Count)
                        {
                            var column = bulkOperation.Context.ListPrimaryKeys[cnt];
                            auditEntry.Values[cnt].NewValue = reader.GetValue(column.DbTableColumnInfo.Ordinal);
                            cnt++;
                        }
                    }

                    // Output values come from the row as it stands after the update.
                    if (bulkOperation.Context.ListOutputMappings.Count > 0)
                    {
                        foreach (var item in bulkOperation.Context.ListOutputMappings)
                        {
                            indexExecuteContext.DataReader.SetValue(item.DataReaderOrdinal, reader.GetValue(item.DbTableColumnInfo.Ordinal));
                        }
                    }
                }
                else
                {
                    // The insert branch matches ReadRowsForInsert, except that it filters the
                    // insert mappings.
                    IDataRecord native = SqlCeReaderInvokers.InvokeCreateRecord(reader);

                    // Same rule as the update filter, using ExcludeFromMergeInsert and
                    // IgnoreOnMergeInsert instead.
                    var insertMappings = bulkOperation.Context.ListInsertMappings
                        .Where(x => indexExecuteContext.BulkOperation.ActionType != BulkOperationActionType.Merge
                                    || (!x.ExcludeFromMergeInsert && (x.ColumnMapping == null || !x.ColumnMapping.IgnoreOnMergeInsert)))
                        .ToList();

                    foreach (var item in insertMappings)
                    {
                        int nIndex = item.DbTableColumnInfo.Ordinal;
                        ValueWriter.SetValueFromRecord(native, nIndex, indexExecuteContext.DataReaderIncremental.GetValue(item.DataReaderOrdinal));
                    }

                    // The InvokeInsert argument is chosen as in ReadRowsForInsert, so the inserted
                    // row can be read back when counts or outputs need it.
                    if (bulkOperation.RequiresRowsAffectedValidation || bulkOperation.Context.ListOutputMappings.Count > 0)
                    {
                        SqlCeReaderInvokers.InvokeInsert(reader, native, 2);
                    }
                    else
                    {
                        SqlCeReaderInvokers.InvokeInsert(reader, native, 1);
                    }

                    if (bulkOperation.RequiresRowsAffectedValidation)
                    {
                        bulkOperation.AddRowsAffected(BulkOperation.RowCountKind.Total, 1);
                        bulkOperation.AddRowsAffected(BulkOperation.RowCountKind.Inserted, 1);

                        AuditEntry insertEntry = new AuditEntry
                        {
                            TableName = bulkOperation.Context.SchemaTableName,
                            Date = DateTime.Now,
                            Action = AuditActionType.Insert,
                            Values = new List<AuditEntryItem>()
                        };

                        if (bulkOperation.AuditDisabled)
                        {
                            bulkOperation.AuditBag.Add(insertEntry);
                        }

                        // Key values of the new row are read back from the reader after the
                        // insert.
                        foreach (var item in bulkOperation.Context.ListPrimaryKeys)
                        {
                            insertEntry.Values.Add(new AuditEntryItem
                            {
                                ColumnName = item.SourceColumnName,
                                NewValue = reader.GetValue(item.DbTableColumnInfo.Ordinal)
                            });
                        }
                    }

                    // In both branches, output values are taken from the row the reader is
                    // positioned on after the write.
                    if (bulkOperation.Context.ListOutputMappings.Count > 0)
                    {
                        foreach (var item in bulkOperation.Context.ListOutputMappings)
                        {
                            indexExecuteContext.DataReader.SetValue(item.DataReaderOrdinal, reader.GetValue(item.DbTableColumnInfo.Ordinal));
                        }
                    }
                }
            }
        }
    }

    #endregion

    #region ReadRowsForUpdate

    /// <summary>
    /// Updates the rows one by one by seeking them on the primary key index.
    /// </summary>
    protected internal void ReadRowsForUpdate(BulkContext indexExecuteContext, DbCommand dbCommand)
    {
        // One row per call, shared by ExecuteResultSet and InvokeSeek.
        const int cntRowsPerCall = 1;

        // One-time setup of the table name, TableDirect and primary key index, skipped when the
        // command already has CommandText.
        if (string.IsNullOrEmpty(dbCommand.CommandText))
        {
            dbCommand.CommandText = indexExecuteContext.BulkOperation.Context.SchemaTableName;
            dbCommand.CommandType = CommandType.TableDirect;

            CommandAccessors.SetIndexName(dbCommand, indexExecuteContext.BulkOperation.Context.PrimaryKeyIndex.Prefix);
        }

        var bulkOperation = indexExecuteContext.BulkOperation;

        var vals = new object[bulkOperation.Context.ListAllUserInputMappings.Count];
        using (DbDataReader reader = CommandAccessors.ExecuteResultSet(dbCommand, cntRowsPerCall))
        {
            for (int row = indexExecuteContext.Begin; row <= indexExecuteContext.End; row++)
            {
                indexExecuteContext.DataReaderIncremental.HandleRow();

                foreach (var mapping in bulkOperation.Context.ListAllUserInputMappings)
                {
                    vals[mapping.SourceOrdinal] = indexExecuteContext.DataReaderIncremental.GetValue(mapping.DataReaderOrdinal);
                }

                // Rows not found on the index are skipped with no count, audit entry or output
                // values.
                if (SqlCeReaderInvokers.InvokeSeek(reader, cntRowsPerCall, vals))
                {
                    reader.Read();
                    // Null unless validation is requested; every later use sits behind the same
                    // flag.
                    AuditEntry auditEntry = null;

                    if (bulkOperation.RequiresRowsAffectedValidation)
                    {
                        bulkOperation.AddRowsAffected(BulkOperation.RowCountKind.Total, 1);
                        bulkOperation.AddRowsAffected(BulkOperation.RowCountKind.Updated, 1);

                        auditEntry = new AuditEntry
                        {
                            TableName = bulkOperation.Context.SchemaTableName,
                            Date = DateTime.Now,
                            Action = AuditActionType.Update,
                            Values = new List<AuditEntryItem>()
                        };

                        if (bulkOperation.AuditDisabled)
                        {
                            bulkOperation.AuditBag.Add(auditEntry);
                        }

                        // Old key values are read before any column is changed, so they show the
                        // row as it was.
                        foreach (var item in bulkOperation.Context.ListPrimaryKeys)
                        {
                            Object oldValue = reader.GetValue(item.DbTableColumnInfo.Ordinal);

                            auditEntry.Values.Add(new AuditEntryItem
                            {
                                ColumnName = item.SourceColumnName,
                                OldValue = oldValue
                            });
                        }
                    }

                    // Every update mapping is written here; this method does not apply the merge
                    // exclusion flags.
                    foreach (var item in bulkOperation.Context.ListUpdateMappings)
                    {
                        int nIndex = item.DbTableColumnInfo.Ordinal;

                        // UpdateIfNotNull keeps the stored value when the source value is null or
                        // DBNull. A source null leaves the column unchanged, while a source 5 sets
                        // it to 5.
                        if (item.ColumnMapping != null && item.ColumnMapping.FormulaType == ColumnMappingFormulaType.UpdateIfNotNull)
                        {
                            object value = indexExecuteContext.DataReaderIncremental.GetValue(item.DataReaderOrdinal);

                            if (value != DBNull.Value && value != null)
                            {
                                SqlCeReaderInvokers.InvokeSetValue(reader, nIndex, indexExecuteContext.DataReaderIncremental.GetValue(item.DataReaderOrdinal));
                            }
                        }
                        else
                        {
                            SqlCeReaderInvokers.InvokeSetValue(reader, nIndex, indexExecuteContext.DataReaderIncremental.GetValue(item.DataReaderOrdinal));
                        }
                    }

                    // Saves every value set for this row at once.
                    SqlCeReaderInvokers.InvokeUpdate(reader);

                    // Need to retrieve the newly updated information.
                    if (bulkOperation.RequiresRowsAffectedValidation)
                    {
                        // Pairs each NewValue with its OldValue by position, which relies on the
                        // order in which keys were added above.
                        int cnt = 0;
                        while (cnt < bulkOperation.Context.ListPrimaryKeys.Count)
                        {
                            var column = bulkOperation.Context.ListPrimaryKeys[cnt];
                            auditEntry.Values[cnt].NewValue = reader.GetValue(
                                column.DbTableColumnInfo.Ordinal);
                            cnt++;
                        }
                    }

                    // Output values are read from the row after the update, so the caller sees the
                    // saved values.
                    if (bulkOperation.Context.ListOutputMappings.Count > 0)
                    {
                        foreach (var item in bulkOperation.Context.ListOutputMappings)
                        {
                            Object value = reader.GetValue(item.DbTableColumnInfo.Ordinal);
                            indexExecuteContext.DataReader.SetValue(item.DataReaderOrdinal, value);
                        }
                    }
                }
            }
        }
    }

    #endregion

    #region FindPrimaryKeyIndex

    /// <summary>
    /// Returns the first unique index in ListUniqueIndex whose Names contain every user input
    /// source column name. Extra columns in the index do not prevent a match, so inputs [Id] match
    /// an index on (Id, Code). With no user input mappings the inner loop never runs and the first
    /// index is chosen.
    /// </summary>
    protected internal SchemaOptions FindPrimaryKeyIndex(BulkContext indexExecuteContext)
    {
        foreach (var unique in indexExecuteContext.BulkOperation.Context.SourceObjectModel.ListUniqueIndex)
        {
            bool matchAllColumn = true;
            foreach (var column in indexExecuteContext.BulkOperation.Context.ListAllUserInputMappings)
            {
                matchAllColumn = unique.Names.Contains(column.SourceColumnName);
                if (!matchAllColumn)
                {
                    break;
                }
            }

            // The first fully matching index ends the search. If its Flag2 is false, an exception
            // is thrown even when a later index would match.
            if (matchAllColumn)
            {
                if (!unique.Flag2)
                {
                    throw new Exception("Only unique index are supported at this moment.");
                }

                return unique;
            }
        }

        // Reached only when no index covers all input columns, including when ListUniqueIndex is
        // empty.
        throw new Exception("No index found for the primary keys.");
    }

    #endregion

    #region ApplyInsertedValues

    /// <summary>
    /// Copies output values from the matched rows back to their source items in DataReader. Every
    /// row in the table is applied, whatever its action.
    /// </summary>
    internal void ApplyInsertedValues(BulkContext indexExecuteContext, DataTable matchedRowsByActionType)
    {
        var bulkOperation = indexExecuteContext.BulkOperation;

        foreach (DataRow row in matchedRowsByActionType.Rows)
        {
            // DRALAVEL_Index holds the position of the source item, so each output value is
            // written back to the item it came from.
            int itemIndex = Convert.ToInt32(row["DRALAVEL_Index"]);

            foreach (var item in bulkOperation.Context.ListOutputMappings)
            {
                // Reads the post-write value using the same "_zzzinserted" suffix as
                // BuildAuditEntries.
                object newValue = row[item.SourceColumnName + "_zzzinserted"];

                // This two-index SetValue targets the item at itemIndex, unlike the row-by-row
                // methods, which write to the current row.
                indexExecuteContext.DataReader.SetValue(itemIndex, item.DataReaderOrdinal, newValue);
            }
        }
    }

    #endregion

    #region Overrides

    /// <summary>
    /// Each override sends its action to the matching row-by-row method with the same command, so
    /// the command's table and index setup carries over between calls.
    /// </summary>
    public override void ApplyDeleteOutputMapping(BulkContext indexExecuteContext, DbCommand dbCommand)
    {
        ReadRowsForDelete(indexExecuteContext, dbCommand);
    }

    public override void ApplyInsertOutputMapping(BulkContext indexExecuteContext, DbCommand dbCommand)
    {
        ReadRowsForInsert(indexExecuteContext, dbCommand);
    }

    public override void ApplyMergeOutputMapping(BulkContext indexExecuteContext, DbCommand dbCommand)
    {
        ReadRowsForMerge(indexExecuteContext, dbCommand);
    }

    public override void ApplyUpdateOutputMapping(BulkContext indexExecuteContext, DbCommand dbCommand)
    {
        ReadRowsForUpdate(indexExecuteContext, dbCommand);
    }

    #endregion

    #endregion
}
