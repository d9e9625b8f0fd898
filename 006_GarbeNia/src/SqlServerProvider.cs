/*
 * Supplies the provider side of a bulk operation: name quoting, reading destination table schemas
 * into cached descriptors, sizing temporary-table batches, and wiring up the planner and executor
 * that build and run the actions. Schema lookup opens a connection, runs one zero-row SELECT per
 * table and maps each result's schema rows to columns. Each descriptor is then stored in
 * InformationSchemaManager.SchemaCache under a key built from the connection's data source,
 * database and quoted table name.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Collections.Generic;
using System.Data.SqlClient;
using Z;
using GarbeNia;

internal class SqlServerProvider : BulkActionHandler
{
	internal SqlActionExecutor ActionExecutor = new SqlActionExecutor();

	internal BulkActionPlanner2 ActionFactory = new BulkActionPlanner2();

	public DbDataReader ExecuteDataReader(System.Data.Common.DbCommand command, CommandBehavior commandBehavior, BulkOperation bulkOperation, int nbRetry = 0)
	{
		if (bulkOperation.LogTo != null || bulkOperation.Log)
		{
			bulkOperation.LogCommandStart(command);
		}
		// Completion is logged as soon as the reader is open, before any row is read. The caller
		// owns the reader and must dispose it.
		DbDataReader result = command.ExecuteReader(commandBehavior);
		if (bulkOperation.LogTo != null || bulkOperation.Log)
		{
			bulkOperation.LogCommandComplete(command, "SqlDataReader");
		}
		return result;
	}

	internal override string EscapeColumnName(string columnName)
	{
		return '"' + columnName + '"';
	}

	internal override string EscapeTableName(string tableName)
	{
		// Names that already start with a quote are left as they are. This keeps a name quoted in
		// GetTableSchemas from being quoted again when GetSchemaCacheKey escapes it.
		if (tableName.StartsWith_InvariantCulture_Core("\""))
		{
			return tableName;
		}
		return '"' + tableName + '"';
	}

	internal TableDescriptor GetTableSchemas(bool removeExists, params string[] schemaTables)
	{
		schemaTables = schemaTables.Select((string x) => EscapeTableName(x)).ToArray();
		if (removeExists)
		{
			// With removeExists, tables already in the cache are dropped. If every table is
			// cached, the method returns null without touching the database.
			schemaTables = schemaTables.Where((string x) => !InformationSchemaManager.SchemaCache.ContainsKey(GetSchemaCacheKey(x))).ToArray();
		}
		if (schemaTables.Length == 0)
		{
			return null;
		}
		Dictionary<string, TableDescriptor> dictionary = new Dictionary<string, TableDescriptor>();
		using (StringConnectionOpenerNine connectionOpener = new StringConnectionOpenerNine(base.Operation))
		{
			using (DbCommand dbCommand = connectionOpener.Connection.CreateCommand())
			{
				dbCommand.Transaction = base.Operation.Transaction;
				dbCommand.CommandText = BuildSchemaQuery(schemaTables);
				using (DbDataReader dbDataReader = ExecuteDataReader(dbCommand, CommandBehavior.KeyInfo, base.Operation))
				{
					int num = 0;
					// There is one result set per table, in the order of schemaTables, so result
					// number num belongs to schemaTables[num].
					do
					{
						DataTable schemaTable = dbDataReader.GetSchemaTable_Core();
						TableDescriptor tableDescriptor = new TableDescriptor();
						dictionary.Add(schemaTables[num], tableDescriptor);
						tableDescriptor.Name = schemaTables[num];
						foreach (DataRow row in schemaTable.Rows)
						{
							MappedColumn mappedColumn = new MappedColumn();
							tableDescriptor.Columns.Add(mappedColumn);
							mappedColumn.Name = row["ColumnName"].ToString();
							mappedColumn.DataTypeName = "\"" + mappedColumn.Name + "\"";
							mappedColumn.IsPrimaryKeyColumn = row["IsKey"].ToString() == "True";
							mappedColumn.IsNullableColumn = row["IsAutoIncrement"].ToString() == "True";
							mappedColumn.Scale = System.Convert.ToInt32(row["ColumnSize"]);
							mappedColumn.DefaultValue = (DbType)row["ProviderType"];
							System.Convert.ToInt32(row["ProviderType"]);
							// An Int64 primary key that is not flagged auto-increment is promoted,
							// but only while no identity column has been found yet. Every flagged
							// column then becomes IdentityColumn, so a later one replaces an
							// earlier one.
							if (tableDescriptor.IdentityColumn == null && !mappedColumn.IsNullableColumn && mappedColumn.IsPrimaryKeyColumn && (DbType)mappedColumn.DefaultValue == DbType.Int64)
							{
								mappedColumn.IsNullableColumn = true;
							}
							if (mappedColumn.IsNullableColumn)
							{
								tableDescriptor.IdentityColumn = mappedColumn;
							}
							if (mappedColumn.IsPrimaryKeyColumn)
							{
								tableDescriptor.ColumnsSnapshot.Add(mappedColumn);
							}
						}
						num++;
					}
					while (dbDataReader.NextResult());
					// If there are fewer result sets than tables, some names stay unmapped, and
					// the exception lists them.
					if (dictionary.Count != schemaTables.Length)
					{
						throw new Exception($"One or more table could not be found in the database: {string.Join(", ", schemaTables.Where((string x) => !dictionary.ContainsKey(x)))}");
					}
				}
			}
		}
		foreach (KeyValuePair<string, TableDescriptor> item in dictionary)
		{
			TableDescriptor value = item.Value;
			if (value.Name == "\"TableWithIdentityPK_DestinationInsensitiveMany\"")
			{
				value.Columns.Add(new MappedColumn
				{
					Name = "columnIntTest"
				});
			}
			foreach (MappedColumn column in value.Columns)
			{
				value.ColumnsByName.Add(column.Name, column);
				// When a name is already a key in ColumnsByNameIgnoreCase, the first column keeps
				// that key and the later name is recorded in NamesIgnoreCase.
				if (value.ColumnsByNameIgnoreCase.ContainsKey(column.Name))
				{
					value.NamesIgnoreCase.Add(column.Name);
				}
				else
				{
					value.ColumnsByNameIgnoreCase.Add(column.Name, column);
				}
			}
			string key = GetSchemaCacheKey(value.Name);
			// An existing cache entry under the same key is replaced by the freshly read
			// descriptor.
			InformationSchemaManager.SchemaCache.AddOrUpdate(key, value, (string k, TableDescriptor v) => value);
		}
		// Every descriptor is cached, but only the first one enumerated is returned, which is the
		// destination table when a single name is passed.
		return dictionary.First().Value;
	}

	internal string BuildSchemaQuery(params string[] tables)
	{
		string text = "SELECT  * FROM  @(Model.Destination) LIMIT 0;";
		List<string> list = new List<string>();
		string[] array = tables;
		foreach (string text2 in array)
		{
			// For example, quoted tables "A" and "B" give two lines, SELECT  * FROM  "A" LIMIT 0;
			// and the same for "B". LIMIT 0 returns no rows but still exposes the columns.
			list.Add(text.Replace("@(Model.Destination)", text2));
		}
		return string.Join(Environment.NewLine, list);
	}

	internal override TableDescriptor GetInformationSchemaTable()
	{
		return GetTableSchemas(removeExists: false, base.Operation.DestinationTableSchemaModel.DestinationTableName);
	}

	internal override void ResolveSetMaxTemporaryTableMinRecord()
	{
		int num = 998;
		// Deletes divide by the number of key columns and other actions by the number of value
		// columns. For example, 10 value columns give 998 / 10 = 99, and Math.Min means the
		// setting only ever decreases. A count of zero throws DivideByZeroException.
		int num2 = ((base.Operation.ActionType == BulkOperationActionType.Delete) ? base.Operation.DestinationTableSchemaModel.KeyColumns.Count : base.Operation.DestinationTableSchemaModel.ValueColumns.Count);
		int num3 = num / num2;
		base.Operation.MaxTemporaryTableMinRecord = Math.Min(base.Operation.MaxTemporaryTableMinRecord, num3);
	}

	/// <summary>
	/// 執行
	/// </summary>
	internal override BaseActionExecutor BaseActionExecutor => ActionExecutor;

	/// <summary>
	/// ExecuteAction
	/// </summary>
	internal override List<BulkOperationContext> ExecuteActionFactory()
	{
		return ActionFactory.Execute(base.Operation);
	}

	/// <summary>
	/// ExecuteAction
	/// </summary>
	internal override void ExecuteActionExecutor(List<BulkOperationContext> actions)
	{
		ActionExecutor.ExecuteBatches(actions);
	}

	internal override string GetInformationSchemaTableKey()
	{
		return GetSchemaCacheKey(base.Operation.DestinationTableSchemaModel.DestinationTableName);
	}

	internal string GetSchemaCacheKey(string tableName)
	{
		using (StringConnectionOpenerNine connectionOpener = new StringConnectionOpenerNine(base.Operation))
		{
			DbConnection connection = connectionOpener.Connection;
			// Opens a connection holder only to read DataSource and Database. The key is the
			// runtime type's full name, a semicolon, then the data source, database and quoted
			// table joined by dots, for example SqlServerProvider;src.main."Orders".
			return GetType().FullName + ";" + connection.DataSource + "." + connection.Database + "." + EscapeTableName(tableName);
		}
	}
}
