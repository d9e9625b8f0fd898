/*
 * Carries out planned bulk actions on a SQL Server Compact table by opening the table directly and
 * moving through a result set, not by sending SQL statements. Each Resolve override hands its
 * context and command to the matching Execute method. Delete, update and merge set the command up
 * to seek rows by primary key, while insert only opens the table. Every Execute method advances
 * action.Keys once per row and reads values by accessor. When UseAudit is on, it adds AuditEntry
 * items to the operation's AuditEntryList, and it copies identity values read back from the result
 * set into action.Entities.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using GarbeNia;
using System.Threading;
using System.Data.Common;

/// <summary>
/// The execute action executor for SQL Server Compact.
/// </summary>
internal class DbBulkExecutor : BaseActionExecutor
{
    /// <summary>
    /// Executes the pre-action.
    /// </summary>
    /// <param name="action">The action to process.</param>
    public void Prepare(BulkOperation action)
    {
    }

    /// <summary>
    /// Waits the configured delay after an action.
    /// </summary>
    /// <param name="action">The action processed.</param>
    /// <param name="bulkOperation">The bulk operation holding the delay.</param>
    public void Delay(BulkOperationContext action, BulkOperation bulkOperation)
    {
        // Blocks the calling thread for the operation's BulkCopyDelay. The action argument is not
        // used.
        System.Threading.Thread.Sleep(bulkOperation.BulkCopyDelay);
    }

    /// <summary>
    /// Builds the audit entries from the audit result.
    /// </summary>
    /// <param name="action">The action to process.</param>
    /// <param name="dataTable">The data table to load audit result.</param>
    public void BuildAuditEntries(BulkOperation action, DataTable dataTable)
    {
        // Each row of dataTable yields one entry in action.AuditEntryList, in row order. The
        // $action column names the kind of change, and each value column is named by a column
        // formula plus a _zzzinserted or _zzzdeleted suffix.
        foreach (DataRow dataRow in dataTable.Rows)
        {
            // Stays null for any $action value other than INSERT, UPDATE or DELETE, and that null
            // is still appended at the end of the loop.
            AuditEntry auditEntry = null;

            switch (dataRow["$action"].ToString())
            {
                case "INSERT":
                    AuditEntry auditEntryInsert = new AuditEntry();
                    auditEntryInsert.TableName = action.TableSchema.DestinationTableName;
                    auditEntryInsert.Date = DateTime.Now;
                    auditEntryInsert.Action = AuditActionType.Insert;
                    auditEntryInsert.Values = new List<AuditEntryItem>();
                    auditEntry = auditEntryInsert;
                    // Insert entries use ColumnOutputMappings, while the update and delete cases
                    // use ColumnMappings. Only new values are set here; for example, formula Id
                    // reads column Id_zzzinserted.
                    foreach (ColumnDescriptor columnInsertMapping in action.TableSchema.ColumnOutputMappings)
                    {
                        object columnValue = dataRow[columnInsertMapping.Formula + "_zzzinserted"];
                        auditEntry.Values.Add(new AuditEntryItem() { ColumnName = columnInsertMapping.Formula, NewValue = columnValue });
                    }
                    break;
                case "UPDATE":
                    auditEntry = new AuditEntry();
                    auditEntry.TableName = action.TableSchema.DestinationTableName;
                    auditEntry.Date = DateTime.Now;
                    auditEntry.Action = AuditActionType.Update;
                    auditEntry.Values = new List<AuditEntryItem>();
                    // Each item pairs the before value (suffix _zzzdeleted) with the after value
                    // (suffix _zzzinserted) of the same formula.
                    foreach (ColumnDescriptor columnUpdateMapping in action.TableSchema.ColumnMappings)
                    {
                        object columnValueOld = dataRow[columnUpdateMapping.Formula + "_zzzdeleted"];
                        object columnValueNew = dataRow[columnUpdateMapping.Formula + "_zzzinserted"];
                        auditEntry.Values.Add(new AuditEntryItem() { ColumnName = columnUpdateMapping.Formula, OldValue = columnValueOld, NewValue = columnValueNew });
                    }
                    break;
                case "DELETE":
                    auditEntry = new AuditEntry();
                    auditEntry.TableName = action.TableSchema.DestinationTableName;
                    auditEntry.Date = DateTime.Now;
                    auditEntry.Action = AuditActionType.Delete;
                    auditEntry.Values = new List<AuditEntryItem>();
                    // Delete entries carry only old values, read from the _zzzdeleted columns.
                    foreach (ColumnDescriptor columnMapping in action.TableSchema.ColumnMappings)
                    {
                        object columnValueOld = dataRow[columnMapping.Formula + "_zzzdeleted"];
                        auditEntry.Values.Add(new AuditEntryItem() { ColumnName = columnMapping.Formula, OldValue = columnValueOld });
                    }
                    break;
            }

            action.AuditEntryList.Add(auditEntry);
        }
    }

    /// <summary>
    /// Gets the connection container to use.
    /// </summary>
    /// <param name="action">The action to use for the connection.</param>
    /// <returns>The connection container to use.</returns>
    public override ConnectionHolder GetConnectionContainer(BulkOperationContext action)
    {
        // A new container is built from the action's operation on every call; this executor keeps
        // no instance.
        ConnectionHolder connectionContainer = new StringConnectionOpenerSeven(action.Operation);
        return connectionContainer;
    }

    /// <summary>
    /// Resolve the delete process.
    /// </summary>
    /// <param name="action">The action to delete.</param>
    /// <param name="command">The command to use.</param>
    protected internal void ExecuteDeleteCommand(BulkOperationContext action, DbCommand command)
    {
        // An empty command text means the command has not been set up yet. It is then pointed at
        // the destination table in TableDirect mode, with the primary key index chosen so
        // SeekRecord can find rows by key. A command that already has text is used as it is.
        if (string.IsNullOrEmpty(command.CommandText))
        {
            command.CommandText = action.Operation.TableSchema.DestinationTableName;
            command.CommandType = CommandType.TableDirect;
            SqlCeCommandHelper.SetIndexName(command, action.Operation.TableSchema.PrimaryKeyIndex.Name);
        }

        BulkOperation bulkOperation = action.Operation;

        // Holds one key value per primary key mapping, stored at each mapping's Ordinal, so the
        // ordinals must run from 0 to Count - 1. The array is reused and overwritten for every
        // row.
        object[] currentDestinationValues = new object[bulkOperation.TableSchema.ColumnPrimaryKeyMappings.Count];

        using (DbDataReader reader = SqlCeCommandHelper.ExecuteResultSet(command, 1))
        {
            // Runs from EndIndex up to StartIndex inclusive, one pass per key row. For example,
            // EndIndex 0 and StartIndex 4 give five passes, and an EndIndex above StartIndex gives
            // none. The counter is not read; action.Keys is advanced once per pass instead.
            for (int i = action.EndIndex; i <= action.StartIndex; i++)
            {
                //Load data for deleting
                action.Keys.MoveNext();
                foreach (ColumnDescriptor columnMapping in bulkOperation.TableSchema.ColumnPrimaryKeyMappings)
                {
                    currentDestinationValues[columnMapping.Ordinal] = action.Keys.GetValue(columnMapping.Accessor);
                }

                //Load [destcurrent] data
                if (SqlCeResultSetAccessor.SeekRecord(reader, 1, currentDestinationValues))
                {
                    // The seek only positions the result set, so Read is called to make the values
                    // below come from the found row. A key with no matching row is passed over:
                    // nothing is deleted and no audit entry is made.
                    reader.Read();

                    if (bulkOperation.UseAudit)
                    {
                        AuditEntry auditEntry = new AuditEntry();
                        auditEntry.TableName = bulkOperation.TableSchema.DestinationTableName;
                        auditEntry.Date = DateTime.Now;
                        auditEntry.Action = AuditActionType.Delete;
                        auditEntry.Values = new List<AuditEntryItem>();

                        // The entry is added before its values are filled. The list holds the same
                        // object, so the items added next still show up in it.
                        bulkOperation.AuditEntryList.Add(auditEntry);

                        foreach (ColumnDescriptor columnMapping in bulkOperation.TableSchema.ColumnMappings)
                        {
                            // Column.Precision is used as the column's position in the result set;
                            // in the information schema built by SqlServerProvider2, it holds the
                            // schema's ColumnOrdinal. Old values are read here, before the row is
                            // deleted.
                            auditEntry.Values.Add(new AuditEntryItem() { ColumnName = columnMapping.Formula, OldValue = reader.GetValue(columnMapping.Column.Precision) });
                        }
                    }

                    // Removes the row the reader is positioned on, after its old values have been
                    // captured.
                    SqlCeResultSetAccessor.DeleteRecord(reader);
                }
            }
        }
    }

    /// <summary>
    /// Resolve the insert process.
    /// </summary>
    /// <param name="action">The action to insert.</param>
    /// <param name="command">The command to use.</param>
    protected internal void ExecuteInsertCommand(BulkOperationContext action, DbCommand command)
    {
        // Insert seeks nothing, so a fresh command only gets the table name and TableDirect mode,
        // with no index.
        if (string.IsNullOrEmpty(command.CommandText))
        {
            command.CommandText = action.Operation.TableSchema.DestinationTableName;
            command.CommandType = CommandType.TableDirect;
        }

        using (DbDataReader destinationStructureReader = SqlCeCommandHelper.ExecuteResultSet(command, 1))
        {
            for (int i = action.EndIndex; i <= action.StartIndex; i++)
            {
                action.Keys.MoveNext();

                // Creates a blank record shaped like the destination table. Only
                // ColumnInsertMappings are set on it; other columns keep whatever CreateRecord
                // gives them.
                IDataRecord record = SqlCeResultSetAccessor.CreateRecord(destinationStructureReader);

                foreach (ColumnDescriptor columnMapping in action.Operation.TableSchema.ColumnInsertMappings)
                {
                    SqlCeUpdatableRecordAccessor.SetRecordValue(record, columnMapping.Column.Precision, action.Keys.GetValue(columnMapping.Accessor));
                }

                // The second argument is 2 in exactly the two cases where values are read back
                // from the reader afterwards (audit and identity write-back), and 1 otherwise.
                if (action.Operation.UseAudit || action.Operation.TableSchema.ColumnIdentityMappings.Count > 0)
                {
                    SqlCeResultSetAccessor.InsertRecord(destinationStructureReader, record, 2);
                }
                else
                {
                    SqlCeResultSetAccessor.InsertRecord(destinationStructureReader, record, 1);
                }

                // Audit values are read from the result set after the insert, not from the source
                // keys, and cover every ColumnMappings entry.
                if (action.Operation.UseAudit)
                {
                    AuditEntry auditEntry = new AuditEntry();
                    auditEntry.TableName = action.Operation.TableSchema.DestinationTableName;
                    auditEntry.Date = DateTime.Now;
                    auditEntry.Action = AuditActionType.Insert;
                    auditEntry.Values = new List<AuditEntryItem>();

                    action.Operation.AuditEntryList.Add(auditEntry);

                    foreach (ColumnDescriptor columnMapping in action.Operation.TableSchema.ColumnMappings)
                    {
                        auditEntry.Values.Add(new AuditEntryItem() { ColumnName = columnMapping.Formula, NewValue = destinationStructureReader.GetValue(columnMapping.Column.Precision) });
                    }
                }

                // Each identity value is copied from the result set back into action.Entities
                // through the mapping's accessor, so the source entities receive the values the
                // table holds.
                if (action.Operation.TableSchema.ColumnIdentityMappings.Count > 0)
                {
                    foreach (ColumnDescriptor columnMapping in action.Operation.TableSchema.ColumnIdentityMappings)
                    {
                        object columnValue = destinationStructureReader.GetValue(columnMapping.Column.Precision);
                        action.Entities.SetValue(columnMapping.Accessor, columnValue);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Resolve the merge process.
    /// </summary>
    /// <param name="action">The action to merge.</param>
    /// <param name="command">The command to use.</param>
    protected internal void ExecuteMergeCommand(BulkOperationContext action, DbCommand command)
    {
        // Merge seeks by key like delete and update, so a fresh command also gets the primary key
        // index.
        if (string.IsNullOrEmpty(command.CommandText))
        {
            command.CommandText = action.Operation.TableSchema.DestinationTableName;
            command.CommandType = CommandType.TableDirect;
            SqlCeCommandHelper.SetIndexName(command, action.Operation.TableSchema.PrimaryKeyIndex.Name);
        }

        object[] currentDestinationValues = new object[action.Operation.TableSchema.ColumnPrimaryKeyMappings.Count];

        using (DbDataReader destinationStructureReader = SqlCeCommandHelper.ExecuteResultSet(command, 1))
        {
            // Uses the same inclusive EndIndex to StartIndex range as the other Execute methods,
            // with action.Keys advanced once per pass and the key buffer refilled each time.
            for (int i = action.EndIndex; i <= action.StartIndex; i++)
            {
                //Load data
                action.Keys.MoveNext();
                foreach (ColumnDescriptor columnMapping in action.Operation.TableSchema.ColumnPrimaryKeyMappings)
                {
                    currentDestinationValues[columnMapping.Ordinal] = action.Keys.GetValue(columnMapping.Accessor);
                }
                // A key that matches an existing row takes the update branch; any other key takes
                // the insert branch below, so every key row ends up written.
                if (SqlCeResultSetAccessor.SeekRecord(destinationStructureReader, 1, currentDestinationValues))
                {
                    destinationStructureReader.Read();

                    // Declared here so the audit step after UpdateRecord can set NewValue on the
                    // same entry. It is non-null only when UseAudit is on, which is also the only
                    // case that reads it.
                    AuditEntry auditEntry = null;

                    if (action.Operation.UseAudit)
                    {
                        auditEntry = new AuditEntry();
                        auditEntry.TableName = action.Operation.TableSchema.DestinationTableName;
                        auditEntry.Date = DateTime.Now;
                        auditEntry.Action = AuditActionType.Update;
                        auditEntry.Values = new List<AuditEntryItem>();

                        action.Operation.AuditEntryList.Add(auditEntry);

                        // OldValue is taken before any column changes. Items are added in
                        // ColumnMappings order, and the NewValue loop after the update relies on
                        // that order by index.
                        foreach (ColumnDescriptor columnMapping in action.Operation.TableSchema.ColumnMappings)
                        {
                            auditEntry.Values.Add(new AuditEntryItem() { ColumnName = columnMapping.Formula, OldValue = destinationStructureReader.GetValue(columnMapping.Column.Precision) });
                        }
                    }

                    // Mettre a jour les columns definit
                    foreach (ColumnDescriptor columnMapping in action.Operation.TableSchema.ColumnUpdateMappings)
                    {
                        // Only ColumnUpdateMappings are written, so other columns keep their
                        // current values. Unlike the update method, null source values are written
                        // as they are.
                        SqlCeResultSetAccessor.SetRecordValue(destinationStructureReader, columnMapping.Column.Precision, action.Keys.GetValue(columnMapping.Accessor));
                    }

                    // Saves the changes to the positioned row; values read after this are the
                    // stored ones.
                    SqlCeResultSetAccessor.UpdateRecord(destinationStructureReader);

                    if (action.Operation.UseAudit)
                    {
                        for (int j = 0; j < action.Operation.TableSchema.ColumnMappings.Count; j++)
                        {
                            ColumnDescriptor columnMapping = action.Operation.TableSchema.ColumnMappings[j];
                            // Matches items to columns by index j, which holds because both lists
                            // were built from the same ColumnMappings in the same order.
                            auditEntry.Values[j].NewValue = destinationStructureReader.GetValue(columnMapping.Column.Precision);
                        }
                    }

                    // Mettre a jour les ID generés
                    if (action.Operation.TableSchema.ColumnIdentityMappings.Count > 0)
                    {
                        foreach (ColumnDescriptor columnMapping in action.Operation.TableSchema.ColumnIdentityMappings)
                        {
                            action.Entities.SetValue(columnMapping.Accessor, destinationStructureReader.GetValue(columnMapping.Column.Precision));
                        }
                    }
                }
                else
                {
                    // No row has this key, so a new record is inserted just as
                    // ExecuteInsertCommand does, with the same audit and identity handling.
                    IDataRecord record = SqlCeResultSetAccessor.CreateRecord(destinationStructureReader);
                    foreach (ColumnDescriptor columnMapping in action.Operation.TableSchema.ColumnInsertMappings)
                    {
                        SqlCeUpdatableRecordAccessor.SetRecordValue(record, columnMapping.Column.Precision, action.Keys.GetValue(columnMapping.Accessor));
                    }

                    if (action.Operation.UseAudit || action.Operation.TableSchema.ColumnIdentityMappings.Count > 0)
                    {
                        SqlCeResultSetAccessor.InsertRecord(destinationStructureReader, record, 2);
                    }
                    else
                    {
                        SqlCeResultSetAccessor.InsertRecord(destinationStructureReader, record, 1);
                    }

                    if (action.Operation.UseAudit)
                    {
                        AuditEntry auditEntry = new AuditEntry();
                        auditEntry.TableName = action.Operation.TableSchema.DestinationTableName;
                        auditEntry.Date = DateTime.Now;
                        auditEntry.Action = AuditActionType.Insert;
                        auditEntry.Values = new List<AuditEntryItem>();

                        action.Operation.AuditEntryList.Add(auditEntry);
                        foreach (ColumnDescriptor columnMapping in action.Operation.TableSchema.ColumnMappings)
                        {
                            auditEntry.Values.Add(new AuditEntryItem() { ColumnName = columnMapping.Formula, NewValue = destinationStructureReader.GetValue(columnMapping.Column.Precision) });
                        }
                    }

                    if (action.Operation.TableSchema.ColumnIdentityMappings.Count > 0)
                    {
                        foreach (ColumnDescriptor columnMapping in action.Operation.TableSchema.ColumnIdentityMappings)
                        {
                            object columnValue = destinationStructureReader.GetValue(columnMapping.Column.Precision);
                            action.Entities.SetValue(columnMapping.Accessor, columnValue);
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Resolve the update process.
    /// </summary>
    /// <param name="action">The action to update.</param>
    /// <param name="command">The command to use.</param>
    protected internal void ExecuteUpdateCommand(BulkOperationContext action, DbCommand command)
    {
        // Update seeks rows by key, so a fresh command gets the table, TableDirect mode and the
        // primary key index, as in delete and merge.
        if (string.IsNullOrEmpty(command.CommandText))
        {
            command.CommandText = action.Operation.TableSchema.DestinationTableName;
            command.CommandType = CommandType.TableDirect;
            SqlCeCommandHelper.SetIndexName(command, action.Operation.TableSchema.PrimaryKeyIndex.Name);
        }

        object[] currentDestinationValues = new object[action.Operation.TableSchema.ColumnPrimaryKeyMappings.Count];

        using (DbDataReader destinationStructureReader = SqlCeCommandHelper.ExecuteResultSet(command, 1))
        {
            for (int i = action.EndIndex; i <= action.StartIndex; i++)
            {
                //Load data
                action.Keys.MoveNext();
                foreach (ColumnDescriptor columnMapping in action.Operation.TableSchema.ColumnPrimaryKeyMappings)
                {
                    currentDestinationValues[columnMapping.Ordinal] = action.Keys.GetValue(columnMapping.Accessor);
                }
                // Unlike merge, a key with no matching row is skipped: nothing is inserted and no
                // audit entry is made.
                if (SqlCeResultSetAccessor.SeekRecord(destinationStructureReader, 1, currentDestinationValues))
                {
                    destinationStructureReader.Read();

                    AuditEntry auditEntry = null;

                    if (action.Operation.UseAudit)
                    {
                        auditEntry = new AuditEntry();
                        auditEntry.TableName = action.Operation.TableSchema.DestinationTableName;
                        auditEntry.Date = DateTime.Now;
                        auditEntry.Action = AuditActionType.Update;
                        auditEntry.Values = new List<AuditEntryItem>();

                        action.Operation.AuditEntryList.Add(auditEntry);

                        foreach (ColumnDescriptor columnMapping in action.Operation.TableSchema.ColumnMappings)
                        {
                            auditEntry.Values.Add(new AuditEntryItem() { ColumnName = columnMapping.Formula, OldValue = destinationStructureReader.GetValue(columnMapping.Column.Precision) });
                        }
                    }

                    // Mettre a jour les columns definit
                    foreach (ColumnDescriptor columnMapping in action.Operation.TableSchema.ColumnUpdateMappings)
                    {
                        // For UpdateIfNotNull mappings, a null or DBNull source value leaves the
                        // stored value untouched; for example, a null source Name keeps the
                        // current Name. Mappings with no Mapping object, or with another formula
                        // type, always write the source value, nulls included.
                        if (columnMapping.Mapping != null && columnMapping.Mapping.FormulaType == ColumnMappingFormulaType.UpdateIfNotNull)
                        {
                            object columnValue = action.Keys.GetValue(columnMapping.Accessor);
                            if (columnValue != DBNull.Value && columnValue != null)
                            {
                                SqlCeResultSetAccessor.SetRecordValue(destinationStructureReader, columnMapping.Column.Precision, action.Keys.GetValue(columnMapping.Accessor));
                            }
                        }
                        else
                        {
                            SqlCeResultSetAccessor.SetRecordValue(destinationStructureReader, columnMapping.Column.Precision, action.Keys.GetValue(columnMapping.Accessor));
                        }
                    }

                    // Saves the row. NewValue is read after this, so for skipped UpdateIfNotNull
                    // columns the audit shows the same old and new value.
                    SqlCeResultSetAccessor.UpdateRecord(destinationStructureReader);

                    if (action.Operation.UseAudit)
                    {
                        for (int j = 0; j < action.Operation.TableSchema.ColumnMappings.Count; j++)
                        {
                            ColumnDescriptor columnMapping = action.Operation.TableSchema.ColumnMappings[j];
                            auditEntry.Values[j].NewValue = destinationStructureReader.GetValue(columnMapping.Column.Precision);
                        }
                    }

                    // Mettre a jour les ID generés
                    if (action.Operation.TableSchema.ColumnIdentityMappings.Count > 0)
                    {
                        // Identity values of the updated row are copied back into action.Entities.
                        foreach (ColumnDescriptor columnMapping in action.Operation.TableSchema.ColumnIdentityMappings)
                        {
                            action.Entities.SetValue(columnMapping.Accessor, destinationStructureReader.GetValue(columnMapping.Column.Precision));
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Gets the index to use for the processing.
    /// </summary>
    /// <param name="action">The action used for the processing.</param>        
    /// <returns>The index according to action and the column mapping.</returns>
    protected internal ColumnGroup FindPrimaryKeyIndex(BulkOperationContext action)
    {
        // Returns the first index, in Indexes order, that contains every primary key formula. The
        // columns may appear in any order, and the index may hold extra columns.
        foreach (ColumnGroup columnIndex in action.Operation.TableSchema.InformationSchemaTable.Indexes)
        {
            bool isSourcePrimaryKeyPersistent = true;

            // With no primary key mappings this loop does nothing, so the first index in the list
            // is taken.
            foreach (ColumnDescriptor columnMapping in action.Operation.TableSchema.ColumnPrimaryKeyMappings)
            {
                if (!columnIndex.Values.Contains(columnMapping.Formula))
                {
                    isSourcePrimaryKeyPersistent = false;
                    break;
                }
            }

            if (!isSourcePrimaryKeyPersistent)
            {
                continue;
            }

            // Only the first covering index is checked. If its IsClustered flag is false, the
            // method throws instead of trying later indexes. In the schema built by
            // SqlServerProvider2, IsClustered carries the UNIQUE flag from the index query.
            if (!columnIndex.IsClustered)
            {
                throw new Exception("Only unique index are supported at this moment.");
            }

            return columnIndex;
        }

        // Reached when Indexes is empty or no index covers all primary key formulas.
        throw new Exception("No index found for the primary keys.");
    }

    /// <summary>
    /// Update the destination entities with the output values.
    /// </summary>
    /// <param name="action">The action to insert.</param>
    /// <param name="dataTable">The DataTable which contains the output values.</param>
    internal void SetOutputValues(BulkOperationContext action, DataTable dataTable)
    {
        BulkOperation bulkOperation = action.Operation;

        foreach (DataRow row in dataTable.Rows)
        {
            // ZZZ_Index gives the position in action.Entities that the row belongs to, so rows can
            // arrive in any order. For example, a row with ZZZ_Index 3 and identity formula Id
            // writes Id_zzzinserted to entity 3. A DBNull here makes Convert.ToInt32 throw.
            int actionIndex = Convert.ToInt32(row["ZZZ_Index"]);
            foreach (ColumnDescriptor columnMapping in bulkOperation.TableSchema.ColumnIdentityMappings)
            {
                object columnValue = row[columnMapping.Formula + "_zzzinserted"];
                action.Entities.SetValue(actionIndex, columnMapping.Accessor, columnValue);
            }
        }
    }

    /// <summary>
    /// Processes the delete action.
    /// </summary>
    /// <param name="action">The action to use for the processing.</param>
    /// <param name="command">The command to use for the processing.</param>
    public override void ResolveDelete(BulkOperationContext action, DbCommand command)
    {
        // Each Resolve override passes the same context and command straight to its Execute
        // method.
        ExecuteDeleteCommand(action, command);
    }

    /// <summary>
    /// Processes the insert action.
    /// </summary>
    /// <param name="action">The action to use for the processing.</param>
    /// <param name="command">The command to use for the processing.</param>
    public override void ResolveInsert(BulkOperationContext action, DbCommand command)
    {
        ExecuteInsertCommand(action, command);
    }

    /// <summary>
    /// Processes the merge action.
    /// </summary>
    /// <param name="action">The action to use for the processing.</param>
    /// <param name="command">The command to use for the processing.</param>
    public override void ResolveMerge(BulkOperationContext action, DbCommand command)
    {
        ExecuteMergeCommand(action, command);
    }

    /// <summary>
    /// Processes the update action.
    /// </summary>
    /// <param name="action">The action to use for the processing.</param>
    /// <param name="command">The command to use for the processing.</param>
    public override void ResolveUpdate(BulkOperationContext action, DbCommand command)
    {
        ExecuteUpdateCommand(action, command);
    }
}
