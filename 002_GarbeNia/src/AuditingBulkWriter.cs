/*
 * Writes batches of source rows into a destination table by seeking and editing rows through a
 * table-direct result set, and turns each change into an audit entry. The four After*Command
 * overrides each pass the command to one writer method. Each writer points an unprepared command
 * at the destination table, walks the inclusive StartIndex..EndIndex range while advancing Source
 * once per row, and applies the change. In those writers, row counters and audit entries are
 * produced only when UseRowsAffected is set, and entries reach AuditBag only when UseAudit is also
 * set. Output-mapped destination values are copied back into Source, either from the reader or, in
 * ApplyOutputValues, from an output table keyed by ZZZ_Index.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Threading;
using GarbeNia;

/// <summary>
/// Holds no fields, so all working state lives in the OperationContext and BulkOperation passed to
/// each method.
/// </summary>
internal class AuditingBulkWriter : BulkOperationExecutor2
{
public void BeforeExecute(BulkOperation operation)
{
}
/// <summary>
/// Blocks the calling thread for operation.BatchDelayInterval; operationContext is not used.
/// </summary>
public void DelayBetweenBatches2(OperationContext operationContext, BulkOperation operation)
{
Thread.Sleep(operation.BatchDelayInterval);
}
/// <summary>
/// Turns merge output into audit entries. Each row's "$action" selects the kind. Inserts read the
/// "_zzzinserted" copies of the InsertedOutputColumns columns, updates read both "_zzzdeleted" and "_zzzinserted"
/// copies of the DeletedOutputColumns columns, and deletes read only "_zzzdeleted".
/// </summary>
public void BuildAuditEntries(BulkOperation operation, DataTable table)
{
// Entries are added here regardless of UseAudit or UseRowsAffected, unlike in the row writers
// below.
foreach (DataRow row in table.Rows)
{
AuditEntry entry = null;
// "$action" is matched exactly and case-sensitively through ToString, so a value such as "insert"
// falls through to the null entry added below.
if (row["$action"].ToString() == "INSERT")
{
entry = new AuditEntry();
entry.TableName = operation.context.DestinationTableName;
// DateTime.Now is read per entry, so it is local time and entries from one table can carry
// slightly different times.
entry.Date = DateTime.Now;
entry.Action = AuditActionType.Insert;
entry.Values = new List<AuditEntryItem>();
foreach (var column in operation.context.InsertedOutputColumns)
{
var newValue = row[column.Name + "_zzzinserted"];
entry.Values.Add(new AuditEntryItem() {ColumnName = column.Name, NewValue = newValue});
}
}
else if (row["$action"].ToString() == "UPDATE")
{
entry = new AuditEntry();
entry.TableName = operation.context.DestinationTableName;
entry.Date = DateTime.Now;
entry.Action = AuditActionType.Update;
entry.Values = new List<AuditEntryItem>();
foreach (var column in operation.context.DeletedOutputColumns)
{
var oldValue = row[column.Name + "_zzzdeleted"];
var newValue = row[column.Name + "_zzzinserted"];
entry.Values.Add(new AuditEntryItem() {ColumnName = column.Name, OldValue = oldValue, NewValue = newValue});
}
}
else if (row["$action"].ToString() == "DELETE")
{
entry = new AuditEntry();
entry.TableName = operation.context.DestinationTableName;
entry.Date = DateTime.Now;
entry.Action = AuditActionType.Delete;
entry.Values = new List<AuditEntryItem>();
foreach (var column in operation.context.DeletedOutputColumns)
{
var oldValue = row[column.Name + "_zzzdeleted"];
entry.Values.Add(new AuditEntryItem() {ColumnName = column.Name, OldValue = oldValue});
}
}
// A row whose action is none of the three still adds a null entry here, so AuditBag can hold one null
// per such row.
operation.AuditBag.Add(entry);
}
}
/// <summary>
/// The session context is built from the BulkOperation alone; nothing else in operationContext is
/// used here.
/// </summary>
public override DisposableConnectionBase CreateSessionContext(OperationContext operationContext)
{
return new StringConnectionOpener(operationContext.BulkOperation);
}
/// <summary>
/// This deletes rows. Each source row's key is sought and, if found, that row is
/// removed; keys with no match are skipped silently.
/// </summary>
protected internal void WriteDeleteRows(OperationContext operationContext, DbCommand command)
{
// An empty CommandText means the command is not yet prepared, so it is pointed at the destination
// table in table-direct mode with the primary key index set, which the key seek below needs. A
// command that already has text is used as given.
if (string.IsNullOrEmpty(command.CommandText))
{
command.CommandText = operationContext.BulkOperation.context.DestinationTableName;
command.CommandType = CommandType.TableDirect;
CommandFactory.SetIndexName(command, operationContext.BulkOperation.context.DestinationTable.PrimaryKeyIndex);
}
var operation = operationContext.BulkOperation;
// The array is allocated once and refilled for every row. Each key goes to slot OrdinalIndex, so OrdinalIndex must
// run 0 to Count-1 with no gaps or repeats, or values collide or the array overflows.
var keyValues = new object[operation.context.PrimaryKeyColumns.Count];
using (var reader = CommandFactory.ExecuteResultSet(command, 1))
{
// The row range is inclusive at both ends. For StartIndex 0 and EndIndex 9, ten rows are written.
for (var row = operationContext.StartIndex; row <= operationContext.EndIndex; row++)
{
// Source advances once for every row in range, whether or not its key is found, so it stays
// aligned with the row counter.
operationContext.Source.MoveNext();
foreach (var keyColumn in operation.context.PrimaryKeyColumns)
{
keyValues[keyColumn.OrdinalIndex] = operationContext.Source.GetValue(keyColumn.Accessor);
}
// SeekRow looks up keyValues through the index set on the command, and Read follows before any
// value is taken from the reader.
if (DataReaderAccessors.SeekRow(reader, 1, keyValues))
{
reader.Read();
if (operation.UseRowsAffected)
{
operation.SetRowsAffected(NotificationType.CurrentTableRowsAffected, 1);
operation.SetRowsAffected(NotificationType.CurrentTableRowsAffectedDeleted, 1);
var entry = new AuditEntry();
entry.TableName = operation.context.DestinationTableName;
entry.Date = DateTime.Now;
entry.Action = AuditActionType.Delete;
entry.Values = new List<AuditEntryItem>();
// The entry joins AuditBag before its values are filled, so the list and the entry always share the
// same item list.
if (operation.UseAudit)
operation.AuditBag.Add(entry);
// Old values are read here, before DeleteRow runs, while the reader still holds the row.
foreach (var column in operation.context.DeletedOutputColumns)
entry.Values.Add(new AuditEntryItem() {ColumnName = column.Name, OldValue = reader.GetValue(column.DestinationColumn.Ordinal)});
}
// The row is deleted whether or not UseRowsAffected is set; only counting and auditing depend on
// that flag.
DataReaderAccessors.DeleteRow(reader);
}
}
}
}
/// <summary>
/// Inserts each source row in range as a new record, then reads audit values and output-mapped
/// values back from the reader for that same row.
/// </summary>
protected internal void InsertRowsAndReadOutput(OperationContext operationContext, DbCommand command)
{
// Unlike the seeking writers, no index name is set, since inserting needs no key lookup.
if (string.IsNullOrEmpty(command.CommandText))
{
command.CommandText = operationContext.BulkOperation.context.DestinationTableName;
command.CommandType = CommandType.TableDirect;
}
var operation = operationContext.BulkOperation;
using (var reader = CommandFactory.ExecuteResultSet(command, 1))
{
for (var row = operationContext.StartIndex; row <= operationContext.EndIndex; row++)
{
operationContext.Source.MoveNext();
// A fresh record is built for each source row, and only the InsertColumns ordinals are filled from
// Source.
var record = DataReaderAccessors.CreateDataRecord(reader);
foreach (var column in operation.context.InsertColumns)
{
var ordinal = column.DestinationColumn.Ordinal;
RecordValueSetter.SetRecordValue(record, ordinal, operationContext.Source.GetValue(column.Accessor));
}
// (has output)
if (operation.UseRowsAffected || operation.context.OutputMappings.Count > 0)
DataReaderAccessors.InsertRow(reader, record, 2);
else
DataReaderAccessors.InsertRow(reader, record, 1);
// Each audit item takes its NewValue from the reader after InsertRow for a DeletedOutputColumns
// column, and no OldValue is set.
if (operation.UseRowsAffected)
{
operation.SetRowsAffected(NotificationType.CurrentTableRowsAffected, 1);
operation.SetRowsAffected(NotificationType.CurrentTableRowsAffectedInserted, 1);
var entry = new AuditEntry();
entry.TableName = operation.context.DestinationTableName;
entry.Date = DateTime.Now;
entry.Action = AuditActionType.Insert;
entry.Values = new List<AuditEntryItem>();
if (operation.UseAudit)
operation.AuditBag.Add(entry);
foreach (var column in operation.context.DeletedOutputColumns)
entry.Values.Add(new AuditEntryItem() {ColumnName = column.Name, NewValue = reader.GetValue(column.DestinationColumn.Ordinal)});
}
if (operation.context.OutputMappings.Count > 0)
foreach (var outputColumn in operation.context.OutputMappings)
{
var ordinal = outputColumn.DestinationColumn.Ordinal;
var value = reader.GetValue(ordinal);
// The output value is written to Source at the current row, so Source must stay in step with the reader's
// position.
operationContext.Source.SetValue(outputColumn.Accessor, value);
}
}
}
}
/// <summary>
/// Upserts each source row by seeking its primary key: a match is updated in place, and a miss is
/// inserted, with Merge-specific filters dropping ignored columns on each side.
/// </summary>
protected internal void WriteMergeRows(OperationContext operationContext, DbCommand command)
{
// insertEntry is declared outside the loop but replaced for each inserted row, so it refers only
// to the latest inserted row's entry.
AuditEntry insertEntry = null;
// Both filters are built on first use and then reused for every later row in the batch; each call
// rereads ActionType from the operation.
Func<ColumnMapping2, bool> updateFilter = null;
Func<ColumnMapping2, bool> insertFilter = null;
if (string.IsNullOrEmpty(command.CommandText))
{
command.CommandText = operationContext.BulkOperation.context.DestinationTableName;
command.CommandType = CommandType.TableDirect;
CommandFactory.SetIndexName(command, operationContext.BulkOperation.context.DestinationTable.PrimaryKeyIndex);
}
var operation = operationContext.BulkOperation;
var keyValues = new object[operation.context.PrimaryKeyColumns.Count];
using (var reader = CommandFactory.ExecuteResultSet(command, 1))
{
for (var row = operationContext.StartIndex; row <= operationContext.EndIndex; row++)
{
operationContext.Source.MoveNext();
foreach (var keyColumn in operation.context.PrimaryKeyColumns)
{
keyValues[keyColumn.OrdinalIndex] = operationContext.Source.GetValue(keyColumn.Accessor);
}
// A key found in the table takes the update branch, and a missing key takes the insert branch, so
// each source row in range leads to one update or one insert.
if (DataReaderAccessors.SeekRow(reader, 1, keyValues))
{
reader.Read();
AuditEntry entry = null;
if (operation.UseRowsAffected)
{
operation.SetRowsAffected(NotificationType.CurrentTableRowsAffected, 1);
operation.SetRowsAffected(NotificationType.CurrentTableRowsAffectedUpdated, 1);
entry = new AuditEntry();
entry.TableName = operation.context.DestinationTableName;
entry.Date = DateTime.Now;
entry.Action = AuditActionType.Update;
entry.Values = new List<AuditEntryItem>();
if (operation.UseAudit)
operation.AuditBag.Add(entry);
foreach (var column in operation.context.DeletedOutputColumns)
entry.Values.Add(
new AuditEntryItem() {ColumnName = column.Name, OldValue = reader.GetValue(column.DestinationColumn.Ordinal)});
}
if (updateFilter == null)
updateFilter = column =>
{
if (operationContext.BulkOperation.ActionType == BulkOperationActionType.Merge)
{
// For Merge, columns flagged IgnoreOnMergeUpdate (on the column or its mapping) keep their stored values.
// Any other action updates every UpdateColumns column.
if (!column.IgnoreOnMergeUpdate)
return column.ColumnMapping == null || !column.ColumnMapping.IgnoreOnMergeUpdate;
return false;
}
return true;
};
// Example: in a Merge where a column's own IgnoreOnMergeUpdate is false but its mapping's is true,
// the filter returns false and the stored value is kept. ToList snapshots the filtered columns
// before any value is set.
foreach (var column in operation.context.UpdateColumns.Where(updateFilter).ToList())
{
var ordinal = column.DestinationColumn.Ordinal;
DataReaderAccessors.SetRowValue(reader, ordinal, operationContext.Source.GetValue(column.Accessor));
}
// UpdateRow writes the pending values, and the audit NewValues and output values are read only
// after it, so they come from the row as updated.
DataReaderAccessors.UpdateRow(reader);
if (operation.UseRowsAffected)
{
// output data
for (int index = 0; index < operation.context.DeletedOutputColumns.Count; index++)
{
var column = operation.context.DeletedOutputColumns[index];
// This relies on entry.Values holding one item per DeletedOutputColumns column in the same order, which the loop
// that read the old values guarantees.
entry.Values[index].NewValue = reader.GetValue(column.DestinationColumn.Ordinal);
}
}
if (operation.context.OutputMappings.Count > 0)
foreach (var outputColumn in operation.context.OutputMappings)
{
operationContext.Source.SetValue(outputColumn.Accessor, reader.GetValue(outputColumn.DestinationColumn.Ordinal));
}
}
else
{
// Only the filtered InsertColumns are set. In a Merge, a column flagged IgnoreOnMergeInsert on
// itself or its mapping is left unset in the record.
var record = DataReaderAccessors.CreateDataRecord(reader);
if (insertFilter == null)
insertFilter = column =>
{
if (operationContext.BulkOperation.ActionType == BulkOperationActionType.Merge)
{
// This is the insert-side twin of the update filter, using IgnoreOnMergeInsert.
if (!column.IgnoreOnMergeInsert)
return column.ColumnMapping == null || !column.ColumnMapping.IgnoreOnMergeInsert;
return false;
}
return true;
};
foreach (var column in operation.context.InsertColumns.Where(insertFilter).ToList())
{
var ordinal = column.DestinationColumn.Ordinal;
RecordValueSetter.SetRecordValue(record, ordinal, operationContext.Source.GetValue(column.Accessor));
}
// (has output)
if (operation.UseRowsAffected || operation.context.OutputMappings.Count > 0)
DataReaderAccessors.InsertRow(reader, record, 2);
else
DataReaderAccessors.InsertRow(reader, record, 1);
if (operation.UseRowsAffected)
{
operation.SetRowsAffected(NotificationType.CurrentTableRowsAffected, 1);
operation.SetRowsAffected(NotificationType.CurrentTableRowsAffectedInserted, 1);
insertEntry = new AuditEntry();
insertEntry.TableName = operation.context.DestinationTableName;
insertEntry.Date = DateTime.Now;
insertEntry.Action = AuditActionType.Insert;
insertEntry.Values = new List<AuditEntryItem>();
if (operation.UseAudit)
operation.AuditBag.Add(insertEntry);
foreach (var column in operation.context.DeletedOutputColumns)
insertEntry.Values.Add(new AuditEntryItem() {ColumnName = column.Name, NewValue = reader.GetValue(column.DestinationColumn.Ordinal)});
}
if (operation.context.OutputMappings.Count > 0)
foreach (var outputColumn in operation.context.OutputMappings)
{
operationContext.Source.SetValue(outputColumn.Accessor, reader.GetValue(outputColumn.DestinationColumn.Ordinal));
}
}
}
}
}
/// <summary>
/// This only updates rows that exist. A key with no matching row is skipped, and
/// nothing is inserted.
/// </summary>
protected internal void WriteUpdateRows(OperationContext operationContext, DbCommand command)
{
if (string.IsNullOrEmpty(command.CommandText))
{
command.CommandText = operationContext.BulkOperation.context.DestinationTableName;
command.CommandType = CommandType.TableDirect;
CommandFactory.SetIndexName(command, operationContext.BulkOperation.context.DestinationTable.PrimaryKeyIndex);
}
var operation = operationContext.BulkOperation;
var keyValues = new object[operation.context.PrimaryKeyColumns.Count];
using (var reader = CommandFactory.ExecuteResultSet(command, 1))
{
for (var row = operationContext.StartIndex; row <= operationContext.EndIndex; row++)
{
operationContext.Source.MoveNext();
foreach (var keyColumn in operation.context.PrimaryKeyColumns)
{
keyValues[keyColumn.OrdinalIndex] = operationContext.Source.GetValue(keyColumn.Accessor);
}
if (DataReaderAccessors.SeekRow(reader, 1, keyValues))
{
reader.Read();
AuditEntry entry = null;
if (operation.UseRowsAffected)
{
operation.SetRowsAffected(NotificationType.CurrentTableRowsAffected, 1);
operation.SetRowsAffected(NotificationType.CurrentTableRowsAffectedUpdated, 1);
entry = new AuditEntry();
entry.TableName = operation.context.DestinationTableName;
entry.Date = DateTime.Now;
entry.Action = AuditActionType.Update;
entry.Values = new List<AuditEntryItem>();
if (operation.UseAudit)
operation.AuditBag.Add(entry);
foreach (var column in operation.context.DeletedOutputColumns)
entry.Values.Add(
new AuditEntryItem() {ColumnName = column.Name, OldValue = reader.GetValue(column.DestinationColumn.Ordinal)});
}
// Unlike WriteMergeRows, no ignore filter applies here. Every UpdateColumns column is written
// unless its mapping's formula is UpdateIfNotNull.
foreach (var column in operation.context.UpdateColumns)
{
var ordinal = column.DestinationColumn.Ordinal;
// check if there is an update formula of type "UpdateIfNotNull"
if (column.ColumnMapping != null && column.ColumnMapping.FormulaType == ColumnMappingFormulaType.UpdateIfNotNull)
{
var value = operationContext.Source.GetValue(column.Accessor);
// Example: under UpdateIfNotNull, a source value of DBNull or null skips SetRowValue, so the
// column keeps its stored value. Any other value is written.
if (value != DBNull.Value && value != null)
DataReaderAccessors.SetRowValue(reader, ordinal, operationContext.Source.GetValue(column.Accessor));
}
else
{
DataReaderAccessors.SetRowValue(reader, ordinal, operationContext.Source.GetValue(column.Accessor));
}
}
DataReaderAccessors.UpdateRow(reader);
// entry is assigned only in the earlier block under this same flag, so here it is always set, with
// one item per DeletedOutputColumns column.
if (operation.UseRowsAffected)
{
// output data
for (int index = 0; index < operation.context.DeletedOutputColumns.Count; index++)
{
var column = operation.context.DeletedOutputColumns[index];
entry.Values[index].NewValue = reader.GetValue(column.DestinationColumn.Ordinal);
}
}
if (operation.context.OutputMappings.Count > 0)
foreach (var outputColumn in operation.context.OutputMappings)
{
operationContext.Source.SetValue(outputColumn.Accessor, reader.GetValue(outputColumn.DestinationColumn.Ordinal));
}
}
}
}
}
/// <summary>
/// Returns the first destination index whose Labels contain the name of every primary key column;
/// extra labels are allowed. If that first match has Visible false, it throws without trying later
/// indexes. With no primary key columns the first index matches at once, and with no match at all
/// it throws.
/// </summary>
protected internal ColumnOptions FindPrimaryKeyIndex(OperationContext operationContext)
{
foreach (var index in operationContext.BulkOperation.context.DestinationTable.Indexes)
{
var entityConfigurationItem = true;
foreach (var column in operationContext.BulkOperation.context.PrimaryKeyColumns)
{
entityConfigurationItem = index.Labels.Contains(column.Name);
if (!entityConfigurationItem)
break;
}
if (entityConfigurationItem)
{
if (!index.Visible)
throw new Exception("Only unique index are supported at this moment.");
return index;
}
}
throw new Exception("No index found for the primary keys.");
}
/// <summary>
/// Copies values from an output table back into Source, matching each output row to its source row
/// by ZZZ_Index.
/// </summary>
internal void ApplyOutputValues(OperationContext operationContext, DataTable table)
{
var operation = operationContext.BulkOperation;
foreach (DataRow outputRow in table.Rows)
{
// ZZZ_Index gives the source row each output row belongs to, so output rows can arrive in any
// order.
var row = Convert.ToInt32(outputRow["ZZZ_Index"]);
foreach (var outputColumn in operation.context.OutputMappings)
{
// Each mapped column's "_zzzinserted" copy is written to Source at the given row index rather than
// a current position, so no MoveNext is needed here.
var value = outputRow[outputColumn.Name + "_zzzinserted"];
operationContext.Source.SetValue(row, outputColumn.Accessor, value);
}
}
}
/// <summary>
/// Each After*Command override only delegates. The writer prepares the command itself when its
/// CommandText is empty.
/// </summary>
public override void AfterDeleteCommand(OperationContext operationContext, DbCommand command)
{
WriteDeleteRows(operationContext, command);
}
public override void AfterInsertCommand(OperationContext operationContext, DbCommand command)
{
InsertRowsAndReadOutput(operationContext, command);
}
public override void AfterMergeCommand(OperationContext operationContext, DbCommand command)
{
WriteMergeRows(operationContext, command);
}
public override void AfterUpdateCommand(OperationContext operationContext, DbCommand command)
{
WriteUpdateRows(operationContext, command);
}
}
