/*
 * Runs a prepared command in one of three ways: as a data set fill, as a data table fill or as a
 * non-query. Each run is logged before and after when the operation has LogTo set or Log on. The
 * data set form feeds CopyGeneratedValues, which writes the values returned for each row back into
 * the operation's entities, using the row index that each result row carries.
 */
using System.Data;
using System.Data.Common;
using System.Collections.Generic;
using System.Data.SqlClient;
using GarbeNia;

internal partial class SqlActionExecutor
{
	/// <summary>
	/// ExecuteDataSet
	/// </summary>
	public virtual DataSet ExecuteDataSet(DbCommand command, BulkOperation bulkOperation)
	{
		DataSet dataSet = new DataSet();
		if (bulkOperation.LogTo != null || bulkOperation.Log)
		{
			bulkOperation.LogCommandStart(command);
		}
		// The adapter is disposed right after Fill, but the DataSet keeps the filled rows itself,
		// so it can still be returned afterwards.
		using (DbDataAdapter dbDataAdapter = DataAdapterFactory.CreateSQLiteAdapter(command))
		{
			dbDataAdapter.Fill(dataSet);
		}
		if (bulkOperation.LogTo != null || bulkOperation.Log)
		{
			bulkOperation.LogCommandComplete(command, dataSet.Tables.Count + " tables");
		}
		return dataSet;
	}

	/// <summary>
	/// ExecuteDataTable
	/// </summary>
	public virtual DataTable ExecuteDataTable(DbCommand command, BulkOperation bulkOperation, int nbRetry = 0)
	{
		DataTable dataTable = new DataTable();
		if (bulkOperation.LogTo != null || bulkOperation.Log)
		{
			bulkOperation.LogCommandStart(command);
		}
		using (DbDataAdapter dbDataAdapter = DataAdapterFactory.CreateSQLiteAdapter(command))
		{
			dbDataAdapter.Fill(dataTable);
		}
		if (bulkOperation.LogTo != null || bulkOperation.Log)
		{
			bulkOperation.LogCommandComplete(command, dataTable.Rows.Count + " rows");
		}
		return dataTable;
	}

	/// <summary>
	/// ExecuteNonQuery
	/// </summary>
	public virtual int ExecuteNonQuery(DbCommand command, BulkOperation bulkOperation, int nbRetry = 0)
	{
		if (bulkOperation.LogTo != null || bulkOperation.Log)
		{
			bulkOperation.LogCommandStart(command);
		}
		// The count comes straight from the provider and is also the text of the completion log
		// entry.
		int num = command.ExecuteNonQuery();
		if (bulkOperation.LogTo != null || bulkOperation.Log)
		{
			bulkOperation.LogCommandComplete(command, num.ToString());
		}
		return num;
	}

	internal void CopyGeneratedValues(BulkOperationContext action, DataSet ds, string statementType, bool flagAuditIdentityColumn)
	{
		List<DataRow> list = new List<DataRow>();
		// Only the first row of each result table is read, and empty tables are skipped.
		if (statementType == "INSERT")
		{
			for (int i = 0; i < ds.Tables.Count; i++)
			{
				DataRow dataRow = ((ds.Tables[i].Rows.Count <= 0) ? null : ds.Tables[i].Rows[0]);
				if (dataRow != null)
				{
					list.Add(dataRow);
				}
			}
		}
		else if (statementType == "UPDATE" || statementType == "MERGE")
		{
			if (flagAuditIdentityColumn)
			{
				// With auditing on, results come in old/new table pairs, so only the odd tables
				// (the new side) are read. Four tables give tables 1 and 3, and a fifth unpaired
				// table is ignored because Count / 2 is 2.
				for (int j = 0; j < ds.Tables.Count / 2; j++)
				{
					DataRow dataRow2 = ((ds.Tables[2 * j + 1].Rows.Count <= 0) ? null : ds.Tables[2 * j + 1].Rows[0]);
					if (dataRow2 != null)
					{
						list.Add(dataRow2);
					}
				}
			}
			else
			{
				for (int k = 0; k < ds.Tables.Count; k++)
				{
					DataRow dataRow3 = ((ds.Tables[k].Rows.Count <= 0) ? null : ds.Tables[k].Rows[0]);
					if (dataRow3 != null)
					{
						list.Add(dataRow3);
					}
				}
			}
		}
		BulkOperation bulkOperation = action.Operation;
		foreach (DataRow item in list)
		{
			// ZZZ_Index gives the entity's position in action.Entities, so the row's values go to
			// the entity at that position.
			int num = System.Convert.ToInt32(item["ZZZ_Index"]);
			foreach (ColumnDescriptor column in bulkOperation.DestinationTableSchemaModel.OutputColumns)
			{
				// Each output column is read under its formula plus the _zzzinserted suffix and
				// stored through the column's accessor.
				object value = item[column.Formula + "_zzzinserted"];
				action.Entities.SetValue(num, column.Accessor, value);
			}
		}
	}
}
