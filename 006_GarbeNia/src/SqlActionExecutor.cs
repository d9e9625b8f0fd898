/*
 * Completes the executor with retry pausing, audit recording and connection creation.
 * WriteAuditEntries turns the result tables of an executed statement into AuditEntry objects and
 * appends them to the operation's AuditEntries. Insert and delete results are read one table per
 * entity. Update and merge results are read as pairs: an old-value table followed by a new-value
 * table. Only the first row of each table is used.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Threading;
using GarbeNia;

internal partial class SqlActionExecutor : BaseActionExecutor
{
	public void PrepareBulkOperation(BulkOperation bulkOperation)
	{
	}

	public void PauseBeforeRetry(BulkOperationContext action, BulkOperation bulkOperation)
	{
		// Blocks the calling thread for the whole RetryInterval.
		Thread.Sleep(bulkOperation.RetryInterval);
	}

	/// <summary>
	/// Auditing
	/// </summary>
	public void WriteAuditEntries(BulkOperation bulkOperation, DataSet ds, string statementType)
	{
		if (statementType == "INSERT")
		{
			for (int i = 0; i < ds.Tables.Count; i++)
			{
				DataRow dataRow = ((ds.Tables[i].Rows.Count <= 0) ? null : ds.Tables[i].Rows[0]);
				if (dataRow == null)
				{
					continue;
				}
				AuditEntry auditEntry = new AuditEntry();
				auditEntry.TableName = bulkOperation.DestinationTableSchemaModel.DestinationTableName;
				// DateTime.Now is local time and is read once per entry, so entries made in one
				// call can carry slightly different times.
				auditEntry.Date = DateTime.Now;
				auditEntry.Action = AuditActionType.Insert;
				auditEntry.Values = new List<AuditEntryItem>();
				foreach (ColumnDescriptor column in bulkOperation.DestinationTableSchemaModel.AuditColumns)
				{
					// New values are read under the column's formula plus _zzzinserted; for
					// example, a formula Name reads Name_zzzinserted.
					object obj = dataRow[column.Formula + "_zzzinserted"];
					AuditEntryItem auditEntryItem = new AuditEntryItem();
					auditEntryItem.ColumnName = column.Formula;
					auditEntryItem.NewValue = obj;
					auditEntry.Values.Add(auditEntryItem);
				}
				bulkOperation.AuditEntries.Add(auditEntry);
			}
			return;
		}
		if (statementType == "UPDATE")
		{
			// Tables pair up as (0,1), (2,3) and so on, with old values at the even index and new
			// values at the odd one. Five tables give two pairs, and the last table is ignored.
			for (int j = 0; j < ds.Tables.Count / 2; j++)
			{
				DataRow dataRow2 = ((ds.Tables[j * 2].Rows.Count <= 0) ? null : ds.Tables[j * 2].Rows[0]);
				DataRow dataRow3 = ((ds.Tables[2 * j + 1].Rows.Count <= 0) ? null : ds.Tables[j * 2 + 1].Rows[0]);
				// A pair is skipped unless both of its sides have a row.
				if (dataRow2 == null || dataRow3 == null)
				{
					continue;
				}
				AuditEntry auditEntry2 = new AuditEntry();
				auditEntry2.TableName = bulkOperation.DestinationTableSchemaModel.DestinationTableName;
				auditEntry2.Date = DateTime.Now;
				auditEntry2.Action = AuditActionType.Update;
				auditEntry2.Values = new List<AuditEntryItem>();
				foreach (ColumnDescriptor column in bulkOperation.DestinationTableSchemaModel.AuditColumns)
				{
					object obj2 = dataRow2[column.Formula + "_zzzdeleted"];
					object obj3 = dataRow3[column.Formula + "_zzzinserted"];
					AuditEntryItem auditEntryItem2 = new AuditEntryItem();
					auditEntryItem2.ColumnName = column.Formula;
					auditEntryItem2.OldValue = obj2;
					auditEntryItem2.NewValue = obj3;
					auditEntry2.Values.Add(auditEntryItem2);
				}
				bulkOperation.AuditEntries.Add(auditEntry2);
			}
			return;
		}
		if (statementType == "MERGE")
		{
			for (int k = 0; k < ds.Tables.Count / 2; k++)
			{
				DataRow dataRow4 = ((ds.Tables[k * 2].Rows.Count <= 0) ? null : ds.Tables[k * 2].Rows[0]);
				DataRow dataRow5 = ((ds.Tables[k * 2 + 1].Rows.Count <= 0) ? null : ds.Tables[k * 2 + 1].Rows[0]);
				// Only the new-value side is required. A missing old row means the merge inserted;
				// otherwise it updated.
				if (dataRow5 == null)
				{
					continue;
				}
				AuditActionType auditActionType = ((dataRow4 == null) ? AuditActionType.Insert : AuditActionType.Update);
				AuditEntry auditEntry3 = new AuditEntry();
				auditEntry3.TableName = bulkOperation.DestinationTableSchemaModel.DestinationTableName;
				auditEntry3.Date = DateTime.Now;
				auditEntry3.Action = auditActionType;
				auditEntry3.Values = new List<AuditEntryItem>();
				// Inserted rows get only NewValue, while updated rows also get OldValue from the
				// _zzzdeleted column.
				if (auditActionType == AuditActionType.Insert)
				{
					foreach (ColumnDescriptor column in bulkOperation.DestinationTableSchemaModel.AuditColumns)
					{
						object obj4 = dataRow5[column.Formula + "_zzzinserted"];
						AuditEntryItem auditEntryItem3 = new AuditEntryItem();
						auditEntryItem3.ColumnName = column.Formula;
						auditEntryItem3.NewValue = obj4;
						auditEntry3.Values.Add(auditEntryItem3);
					}
				}
				else
				{
					foreach (ColumnDescriptor column in bulkOperation.DestinationTableSchemaModel.AuditColumns)
					{
						object obj5 = dataRow4[column.Formula + "_zzzdeleted"];
						object obj6 = dataRow5[column.Formula + "_zzzinserted"];
						AuditEntryItem auditEntryItem4 = new AuditEntryItem();
						auditEntryItem4.ColumnName = column.Formula;
						auditEntryItem4.OldValue = obj5;
						auditEntryItem4.NewValue = obj6;
						auditEntry3.Values.Add(auditEntryItem4);
					}
				}
				bulkOperation.AuditEntries.Add(auditEntry3);
			}
			return;
		}
		// Any statement type other than the four handled here adds no entries.
		if (!(statementType == "DELETE"))
		{
			return;
		}
		for (int l = 0; l < ds.Tables.Count; l++)
		{
			DataRow dataRow6 = ((ds.Tables[l].Rows.Count <= 0) ? null : ds.Tables[l].Rows[0]);
			if (dataRow6 == null)
			{
				continue;
			}
			AuditEntry auditEntry4 = new AuditEntry();
			auditEntry4.TableName = bulkOperation.DestinationTableSchemaModel.DestinationTableName;
			auditEntry4.Date = DateTime.Now;
			auditEntry4.Action = AuditActionType.Delete;
			auditEntry4.Values = new List<AuditEntryItem>();
			foreach (ColumnDescriptor column in bulkOperation.DestinationTableSchemaModel.AuditColumns)
			{
				// Deleted rows carry only OldValue, read under the formula plus _zzzdeleted.
				object obj7 = dataRow6[column.Formula + "_zzzdeleted"];
				AuditEntryItem auditEntryItem5 = new AuditEntryItem();
				auditEntryItem5.ColumnName = column.Formula;
				auditEntryItem5.OldValue = obj7;
				auditEntry4.Values.Add(auditEntryItem5);
			}
			bulkOperation.AuditEntries.Add(auditEntry4);
		}
	}

	/// <summary>
	/// GetConnectionContainer
	/// </summary>
	public override ConnectionHolder GetConnectionContainer(BulkOperationContext action)
	{
		// A new connection holder is created on each call.
		return new StringConnectionOpenerNine(action.Operation);
	}
}
