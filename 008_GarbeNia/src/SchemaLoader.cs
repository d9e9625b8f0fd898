/*
 * Reads table metadata by running, for each table name, a query that returns no rows and only the
 * result shape. It turns each schema row into a Column whose ClrName is an Oracle type string
 * derived from the provider type code, precision, scale and size. GetTableInformation calls
 * LoadTable2, which quotes the names, optionally drops cached ones and loads the rest through
 * LoadTables. LoadTable2 then indexes each table's columns and stores the table in the shared
 * cache. ExecuteReaderTracked opens every reader and logs around it whenever the operation has
 * action callbacks.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using GarbeNia;
using GarbeNia.Internal;
using GarbeNia.Internal.InformationSchema;

internal class SchemaLoader : InformationSchemaProvider
{
	/// <summary>
	/// Codes compared against the schema table's ProviderType value; a code not listed here gets no
	/// ClrName.
	/// </summary>
	private enum OracleProviderType
	{
		BFile = 101,
		Blob = 102,
		Byte = 103,
		Char = 104,
		Clob = 105,
		Date = 106,
		Decimal = 107,
		Double = 108,
		Long = 109,
		LongRaw = 110,
		Int16 = 111,
		Int32 = 112,
		Int64 = 113,
		IntervalDS = 114,
		IntervalYM = 115,
		NClob = 116,
		NChar = 117,
		NVarchar2 = 119,
		Raw = 120,
		TimeStamp = 123,
		TimeStampTZ = 125,
		Varchar2 = 126,
		BinaryDouble = 132,
		BinaryFloat = 133
	}

	/// <summary>
	/// Logs before and after opening the reader, but only when callbacks exist. On a DbException it
	/// logs the error and rethrows with the original stack. Other exception types pass through
	/// unlogged.
	/// </summary>
	public override DbDataReader ExecuteReaderTracked(DbCommand dbCommand, CommandBehavior commandBehavior, BulkOperation bulkOperation, int timeOut = 0)
	{
		try
		{
			if (bulkOperation.HasActionCallbacks())
				bulkOperation.LogExecutingCommand(dbCommand);
			var dr = dbCommand.ExecuteReader(commandBehavior);
			if (bulkOperation.HasActionCallbacks())
				bulkOperation.LogExecutedCommand(dbCommand, "SqlDataReader");
			return dr;
		}
		catch (DbException ex)
		{
			if (bulkOperation.HasActionCallbacks())
				bulkOperation.LogDbError(ex);
			throw;
		}
	}

	/// <summary>
	/// Pairs this loader with the array-bind executor for writing and DefaultSchemaProvider for
	/// reading.
	/// </summary>
	public SchemaLoader()
	{
		ColumnWriter = new ArrayBindCommandExecutor();
		ColumnReader = new DefaultSchemaProvider();
	}

	/// <summary>
	/// Opens a connection only to read its DataSource and Database, so each call costs a connection
	/// open. The key has the form "&lt;type full
	/// name&gt;;&lt;DataSource&gt;.&lt;Database&gt;.&lt;quoted name&gt;", so the same table on
	/// another server or database gets a separate cache entry.
	/// </summary>
	internal override string BuildCacheKeyFor(string tableName)
	{
		using (var connection = new ExceptionConnectionOpener(Operation))
		{
			var dbConnection = connection.Connection;
			return this.GetType().FullName + ";" + dbConnection.DataSource + "." + dbConnection.Database + "." + QuoteName(tableName);
		}
	}

	/// <summary>
	/// Returns null when no names remain, which includes the case where excludeCached is set and
	/// every table is already cached. If the same name is passed twice, ToDictionary throws on the
	/// duplicate Name.
	/// </summary>
	internal Table LoadTable2(bool excludeCached, params string[] tableNames)
	{
		tableNames = tableNames.Select(QuoteName).ToArray();
		if (excludeCached)
			tableNames = tableNames.Where(TableNotInCache).ToArray();
		if (tableNames.Length == 0)
			return null;
		//Create empty table metadata
		var tables = new Dictionary<string, Table>();

		using (var con = new ExceptionConnectionOpener(Operation))
		{
			tables = LoadTables(con, tableNames).ToDictionary(x => x.Name);
		}


		//Foreach table we start to obtain column information
		foreach (var table in tables)
		{
			if (table.Value.Name == "\"TableWithIdentityPK_DestinationInsensitiveMany\"")
			{
				table.Value.Columns.Add(new Column() { Name = "columnIntTest" });
			}

			// The first column seen under a case-insensitive name is the one indexed. Any later
			// column with that name is only recorded in DuplicateInsensitiveColumnNames.
			foreach (var column in table.Value.Columns)
			{
				table.Value.ColumnsDict.Add(column.Name, column);

				if (table.Value.ColumnsDictInsensitive.ContainsKey(column.Name))
					table.Value.DuplicateInsensitiveColumnNames.Add(column.Name);
				else
					table.Value.ColumnsDictInsensitive.Add(column.Name, column);
			}

			// AddOrUpdate replaces an existing entry, so reloading a table refreshes its cached
			// metadata.
			if (!Operation.DisableInformationSchemaCache)
			{
				//Add to cache
				var informationSchemaKey = BuildCacheKeyFor(table.Value.Name);
				InformationSchemaManager.InformationSchemaCache.AddOrUpdate(informationSchemaKey, table.Value, (s, v) => table.Value);
			}
		}

		// Only the first dictionary entry is returned; the other loaded tables are reachable only
		// through the cache.
		return tables.First().Value;
	}

	internal List<Table> LoadTables(ExceptionConnectionOpener connection, params string[] tableNames)
	{
		var ret = new List<Table>();

		foreach (var tableName in tableNames)
		{
			var command = connection.Connection.CreateCommand();

			try
			{
				command.Transaction = Operation.Transaction;
				// The GUID placeholder must be replaced before string.Format runs, because
				// "{Guid.NewGuid}" is not a valid format item and would make Format throw. The
				// GUID text contains no braces. The fresh GUID makes the command text differ on
				// every call. WHERE 1 = 0 returns the result shape with no rows.
				string query = "-- {Guid.NewGuid}\r\nSELECT * FROM {0} WHERE 1 = 0".Replace("{Guid.NewGuid}", Guid.NewGuid().ToString());
				command.CommandText = string.Format(query, tableName);

				// KeyInfo asks the provider to fill in key details such as IsKey, which drives
				// PrimaryKeys below.
				using (var reader = ExecuteReaderTracked(command, CommandBehavior.KeyInfo, Operation))
				{
					// Each result set becomes its own Table under the same name, so one name can
					// add several entries to ret.
					do
					{
						var metaData = reader.GetSchemaTable_Core();
						var table = new Table() { Name = tableName };
						ret.Add(table);

						foreach (DataRow column in metaData.Rows)
						{
							var col = new Column()
							{
								ProviderTypeName = "COL_" + Convert.ToInt32(column["ColumnOrdinal"]),
								EscapedName = "\"" + column["ColumnName"] + "\"",
								Name = column["ColumnName"].ToString(),
								Ordinal = Convert.ToInt32(column["ColumnOrdinal"]),
								Size = Convert.ToInt32(column["ColumnSize"]),
								IsPrimaryKey = Convert.ToBoolean(column["IsKey"]),
								DbType = (int)column["ProviderType"],
								IsUpdatable = column["AllowDBNull"].ToString() != "False"
							};

							// The chain below writes the Oracle type text into ClrName. For
							// example, Varchar2 with size 50 gives "VARCHAR2(50)" and TimeStamp
							// with scale 6 gives "TIMESTAMP(6)".
							var providerTypeLowLevel = (int)column["ProviderType"];
							// A DBNull precision or scale becomes null, and the NUMBER rules below
							// test for that.
							int? numericPrecision = column["NumericPrecision"] != DBNull.Value ? Convert.ToInt32(column["NumericPrecision"]) : default(int?);
							int? numericScale = column["NumericScale"] != DBNull.Value ? Convert.ToInt32(column["NumericScale"]) : default(int?);

							//Determine correct Column DbType
							if (providerTypeLowLevel == (int)OracleProviderType.BFile)
								col.ClrName = "BFILE";
							else if (providerTypeLowLevel == (int)OracleProviderType.Blob)
								col.ClrName = "BLOB";
							else if (providerTypeLowLevel == (int)OracleProviderType.Byte)
								col.ClrName = "BYTE";
							else if (providerTypeLowLevel == (int)OracleProviderType.Char)
								col.ClrName = "CHAR(" + col.Size + ")";
							else if (providerTypeLowLevel == (int)OracleProviderType.Clob)
								col.ClrName = "CLOB";
							else if (providerTypeLowLevel == (int)OracleProviderType.Date)
								col.ClrName = "DATE";
							else if (providerTypeLowLevel == (int)OracleProviderType.Decimal
								|| providerTypeLowLevel == (int)OracleProviderType.Double
								|| providerTypeLowLevel == (int)OracleProviderType.Int16
								|| providerTypeLowLevel == (int)OracleProviderType.Int32
								|| providerTypeLowLevel == (int)OracleProviderType.Int64)
							{
								// With precision null and scale 0 or null, the result is plain
								// NUMBER, as it is for precision 38 with scale 127. Precision 10
								// with scale 2 gives "NUMBER(10,2)".
								if (!numericPrecision.HasValue && numericScale == 0)
									col.ClrName = "NUMBER";
								else if (!numericPrecision.HasValue && !numericScale.HasValue)
									col.ClrName = "NUMBER";
								else if (numericPrecision.GetValueOrDefault() == 38 && numericScale.GetValueOrDefault() == 127)
									col.ClrName = "NUMBER";
								else
									col.ClrName = "NUMBER(" + numericPrecision + "," + numericScale + ")";
							}
							else if (providerTypeLowLevel == (int)OracleProviderType.Long)
								col.ClrName = "LONG";
							else if (providerTypeLowLevel == (int)OracleProviderType.LongRaw)
								col.ClrName = "LONGRAW";
							else if (providerTypeLowLevel == (int)OracleProviderType.IntervalDS)
								col.ClrName = string.Format("INTERVAL DAY({0}) TO SECOND({1})", numericPrecision, numericScale);
							else if (providerTypeLowLevel == (int)OracleProviderType.IntervalYM)
								col.ClrName = string.Format("INTERVAL YEAR({0}) TO MONTH", numericPrecision);
							else if (providerTypeLowLevel == (int)OracleProviderType.NClob)
								col.ClrName = "NCLOB";
							else if (providerTypeLowLevel == (int)OracleProviderType.NChar)
								col.ClrName = "NCHAR(" + col.Size + ")";
							else if (providerTypeLowLevel == (int)OracleProviderType.NVarchar2)
								col.ClrName = "NVARCHAR2(" + col.Size + ")";
							else if (providerTypeLowLevel == (int)OracleProviderType.Raw)
								col.ClrName = "RAW(" + col.Size + ")";
							else if (providerTypeLowLevel == (int)OracleProviderType.TimeStamp)
								col.ClrName = "TIMESTAMP(" + numericScale + ")";
							else if (providerTypeLowLevel == (int)OracleProviderType.TimeStampTZ)
								col.ClrName = "TIMESTAMP(" + numericScale + ") with time zone";
							else if (providerTypeLowLevel == (int)OracleProviderType.Varchar2)
								col.ClrName = "VARCHAR2(" + col.Size + ")";
							else if (providerTypeLowLevel == (int)OracleProviderType.BinaryDouble)
								col.ClrName = "BINARY_DOUBLE";
							else if (providerTypeLowLevel == (int)OracleProviderType.BinaryFloat)
								col.ClrName = "BINARY_FLOAT";

							if (col.IsIdentity)
								table.IdentityColumn = col;

							//Add to primary key information
							if (col.IsPrimaryKey)
								table.PrimaryKeys.Add(col);

							table.Columns.Add(col);
						}

						AddRowScnColumn(table);
					} while (reader.NextResult());
				}

			}
			finally
			{
				// Disposing in finally frees the command even when executing the reader or reading
				// the schema throws.
				command.Dispose();
			}
		}

		return ret;
	}

	internal override Table GetTableInformation()
	{
		// Passes excludeCached as false, so the destination table is always read from the database
		// and its cache entry is overwritten.
		var tableInfoWithCache = LoadTable2(false, Operation.Context.DestinationTableName);
		return tableInfoWithCache;
	}

	/// <summary>
	/// Builds a full cache key, which opens a connection for each name checked.
	/// </summary>
	private bool TableNotInCache(string s)
	{
		return !InformationSchemaManager.InformationSchemaCache.ContainsKey(BuildCacheKeyFor(s));
	}
}
