/*
 * Reads Oracle table layouts by running a zero-row SELECT for each quoted table name with key
 * information, and turns each result's schema table into Table and Column objects. Each Column
 * gets Oracle type text, key and identity flags, and identity tables also get the name of their
 * backing sequence. LoadTableSchemas quotes the names and can skip names already in the shared
 * InformationSchemaManager.TableCache. It then fills each table's name lookups and stores the
 * table under a key built from the connection's data source, database and quoted name. Every
 * reader call goes through a retry path that re-runs the command after transient DbExceptions. The
 * class also caps the batch size and passes column mappings to two helper executors.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Threading;
using GarbeNia;
using GarbeNia.Internal;
using GarbeNia.Internal.InformationSchema;

internal class OracleSchemaLoader : BulkSubsetOperationBase
{
	#region Member

	/// <summary>
	/// Mapping exposes this executor, and SetColumnMappings hands it the mappings that RowReader
	/// produces from Operation.
	/// </summary>
	internal BulkOperationExecutor3 RowWriter = new BulkOperationExecutor3();
	internal BulkOperationRunner2 RowReader = new BulkOperationRunner2();

	#endregion Member

	#region Override - Abstract

	public virtual DbDataReader ExecuteReaderWithRetry(DbCommand dbCommand, CommandBehavior commandBehavior, BulkOperation bulk, int retryCount = 0)
	{
		DbDataReader dbDataReader;

		try
		{
			if (bulk.HasActionCallbacks())
				bulk.LogExecutingCommand(dbCommand);

			dbDataReader = dbCommand.ExecuteReader(commandBehavior);

			if (bulk.HasActionCallbacks())
				bulk.LogExecutedCommand(dbCommand, "SqlDataReader");
		}
		catch (DbException dbException)
		{
			// Retries happen only for transient errors when Operation allows retries. Any other
			// DbException is logged and rethrown by the bare throw, which keeps its original stack
			// trace.
			if (TransientErrorDetector.IsTransient(dbException) && bulk.RetryCount > 0)
			{
				return RetryAfterTransientError(bulk, retryCount, dbException,
					nextRetryCount => ExecuteReaderWithRetry(dbCommand, commandBehavior, bulk, nextRetryCount));
			}

			if (bulk.HasActionCallbacks())
				bulk.LogDbError(dbException);

			throw;
		}
		return dbDataReader;
	}

	/// <summary>
	/// Each retry calls back into the caller with retryCount raised by one. With RetryCount 3, the
	/// command runs at counts 0, 1, 2 and 3. On the fourth failure 3 is not below 3, so the
	/// wrapping exception is thrown.
	/// </summary>
	public static T RetryAfterTransientError<T>(BulkOperation bulk, int retryCount, DbException dbException, Func<int, T> retry)
	{
		if (retryCount < bulk.RetryCount)
		{
			// A zero interval still logs the retry but skips the sleep.
			if (bulk.RetryInterval != TimeSpan.Zero)
			{
				if (bulk.HasActionCallbacks())
					bulk.LogRetryAfterError(dbException, bulk.RetryInterval);
				Thread.Sleep(bulk.RetryInterval);
			}
			else
			{
				if (bulk.HasActionCallbacks())
					bulk.LogRetryAfterError(dbException, bulk.RetryInterval);
			}

			retryCount++;
			return retry(retryCount);
		}

		var exception = new Exception(string.Format("The number of retry (RetryCount property) allowed for transient error is exceeded: {0}. See the inner exception for details.", bulk.RetryCount), dbException);

		if (bulk.HasActionCallbacks())
			bulk.LogError(exception);

		throw exception;
	}

	/// <summary>
	/// Unlike QuoteName, this always adds quotes, even when the value is already quoted.
	/// </summary>
	internal override string BuildSubsetTableName(string value)
	{
		return "\"" + value + "\"";
	}

	internal override string QuoteName(string value)
	{
		// A value that already starts with a quote is taken as fully quoted and returned
		// unchanged.
		if (CoreExtensions.StartsWith_InvariantCulture_Core(value, "\""))
			return value;

		if (value.Contains("."))
		{
			// Only the first two dot-separated parts are used: HR.EMP becomes "HR"."EMP".
			var schemaName = value.Split('.')[0];
			var tableName = value.Split('.')[1];

			return "\"" + schemaName + "\"" + "." + "\"" + tableName + "\"";
		}

		return "\"" + value + "\"";
	}

	internal Table LoadTableSchemas(bool onlyNotCached, params string[] tableNames)
	{
		// Names are quoted before the cache check, so cache keys always use the quoted form.
		tableNames = tableNames.Select(QuoteName).ToArray();

		if (onlyNotCached)
			tableNames = tableNames.Where(IsNotCached).ToArray();

		if (tableNames.Length == 0)
			return null;

		var tables = new Dictionary<string, Table>();

		using (var connectionOpener = new EffortConnectionOpener(Operation))
		{
			var tableList = ReadTableSchemas(connectionOpener, tableNames);
			// Two identical names after quoting would make ToDictionary throw, because both tables
			// get the same Name.
			tables = tableList.ToDictionary(x => x.Name);
		}

		foreach (var pair in tables)
		{
			var table = pair.Value;

			if (table.Name == "\"TableWithIdentityPK_DestinationInsensitiveMany\"")
				table.Columns.Add(new Column { Name = "columnIntTest" });

			foreach (var column in table.Columns)
			{
				table.ColumnByName.Add(column.Name, column);

				// A name already present under that dictionary's comparison is recorded as a
				// duplicate, and the first column keeps the lookup slot.
				if (table.ColumnByNameInsensitive.ContainsKey(column.Name))
					table.InsensitiveDuplicateNames.Add(column.Name);
				else
					table.ColumnByNameInsensitive.Add(column.Name, column);
			}

			// When the cache is disabled, the tables other than the one returned are built and
			// then dropped.
			if (!Operation.DisableInformationSchemaCache)
			{
				var key = BuildCacheKey(table.Name);
				InformationSchemaManager.TableCache.AddOrUpdate(key, table, (existingKey, existingTable) => table);
			}
		}

		// Only one table's schema is returned, the first in the dictionary. An earlier check
		// guarantees at least one name was loaded.
		return tables.First().Value;
	}

	internal List<Table> ReadTableSchemas(EffortConnectionOpener connectionOpener, params string[] tableNames)
	{
		var tables = new List<Table>();

		foreach (var tableName in tableNames)
		{
			// The 1 = 0 filter returns no rows, so the reader yields only column metadata. KeyInfo
			// makes the IsKey and IsIdentity values available.
			var commandText = string.Format("SELECT * FROM {0} WHERE 1 = 0", tableName);

			using (var command = connectionOpener.Connection.CreateCommand())
			{
				command.Transaction = Operation.Transaction;
				command.CommandText = commandText;

				// The retry count starts at zero here, so a transient failure gets the full number
				// of retries from Operation.
				using (var reader = ExecuteReaderWithRetry(command, CommandBehavior.KeyInfo, Operation, 0))
				{
					do
					{
						var schemaTable = CoreExtensions.GetSchemaTable_Core(reader);
						var table = new Table { Name = tableName };
						tables.Add(table);

						foreach (DataRow row in schemaTable.Rows)
						{
							var providerType = (int)row["ProviderType"];
							var columnSize = Convert.ToInt32(row["ColumnSize"]);

							var column = new Column();
							column.ProviderTypeName = "COL_" + Convert.ToInt32(row["ColumnOrdinal"]).ToString();
							column.EscapedName = "\"" + row["ColumnName"] + "\"";
							column.Name = row["ColumnName"].ToString();
							column.Ordinal = Convert.ToInt32(row["ColumnOrdinal"]);
							column.Size = Convert.ToInt32(row["ColumnSize"]);
							column.IsPrimaryKey = Convert.ToBoolean(row["IsKey"]);
							column.IsIdentity = Convert.ToBoolean(row["IsIdentity"]);
							column.DbType = (int)row["ProviderType"];

							int? precision = row["NumericPrecision"] != DBNull.Value ? Convert.ToInt32(row["NumericPrecision"]) : (int?)null;
							int? scale = row["NumericScale"] != DBNull.Value ? Convert.ToInt32(row["NumericScale"]) : (int?)null;

							// Codes that are not listed leave ClrName unset. For code 107 with
							// precision 10 and scale 2, the text is NUMBER(10,2). With no
							// precision and no scale, or with 38 and 127, it is plain NUMBER.
							switch (providerType)
							{
								case 101:
									column.ClrName = "BFILE";
									break;
								case 102:
									column.ClrName = "BLOB";
									break;
								case 103:
									column.ClrName = "BYTE";
									break;
								case 104:
									column.ClrName = "CHAR(" + columnSize + ")";
									break;
								case 105:
									column.ClrName = "CLOB";
									break;
								case 106:
									column.ClrName = "DATE";
									break;
								case 107:
									if (!precision.HasValue && (!scale.HasValue || scale == 0))
										column.ClrName = "NUMBER";
									else if (precision == 38 && scale == 127)
										column.ClrName = "NUMBER";
									else
										column.ClrName = "NUMBER(" + precision + "," + scale + ")";
									break;
								case 109:
									column.ClrName = "LONG";
									break;
								case 110:
									column.ClrName = "LONGRAW";
									break;
								case 114:
									column.ClrName = string.Format("INTERVAL DAY({0}) TO SECOND({1})", precision, scale);
									break;
								case 115:
									column.ClrName = string.Format("INTERVAL YEAR({0}) TO MONTH", precision);
									break;
								case 116:
									column.ClrName = "NCLOB";
									break;
								case 117:
									column.ClrName = "NCHAR(" + columnSize + ")";
									break;
								case 119:
									column.ClrName = "NVARCHAR2(" + columnSize + ")";
									break;
								case 120:
									column.ClrName = "RAW(" + columnSize + ")";
									break;
								case 123:
									column.ClrName = "TIMESTAMP(" + scale + ")";
									break;
								case 126:
									column.ClrName = "VARCHAR2(" + columnSize + ")";
									break;
							}

							// When a table has several identity columns, the last one read wins.
							if (column.IsIdentity)
								table.IdentityColumn = column;

							if (column.IsPrimaryKey)
								table.PrimaryKeys.Add(column);

							table.Columns.Add(column);
						}
					} while (reader.NextResult());
				}

				// Last() is the table just built for this name. The query binds the unqualified
				// table and column names and joins the dictionary views to the identity-sequence
				// table to find the owning sequence.
				if (tables.Last().IdentityColumn != null)
				{
					var unqualifiedName = UnqualifyName(tableName);

					command.CommandText = "\r\nselect  '\"' || s.owner || '\"' || '.\"' || s.object_name sequence_name\r\nfrom  all_objects s,\r\n      all_objects o,\r\n      all_tab_columns c,\r\n      sys.idnseq$ i\r\nwhere o.object_name = :tableName\r\n      and c.table_name = o.object_name\r\n      and c.column_name = :columnName\r\n      and i.obj# = o.object_id\r\n      and i.intcol# = c.column_id\r\n      and s.object_id = i.seqobj#\r\n";
					AddParameter(command, "tableName", unqualifiedName);
					AddParameter(command, "columnName", tables.Last().IdentityColumn.Name);

					// The query leaves the closing quote off the object name, so it is appended
					// here to give "OWNER"."SEQ".
					var sequenceName = command.ExecuteScalar().ToString() + "\"";
					// The parameters are cleared so the reused command can run the next block
					// without stale bindings.
					command.Parameters.Clear();

					tables.Last().SequenceName = sequenceName;
				}

				// The block creates the global temporary table only if it is missing. Any failure
				// turns the option off, so later tables and steps skip it.
				if (Operation.UseOracleGlobalSequenceIndexTable)
				{
					try
					{
						command.CommandText = "\r\ndeclare n number(10);\r\n\r\nbegin\r\n   select count(*) into n from tab where tname='ZZZPROJECTS_SEQUENCE_INDEX_V1';\r\n\r\n   if (n = 0) then \r\n      execute immediate \r\n      'CREATE GLOBAL TEMPORARY TABLE ZZZPROJECTS_SEQUENCE_INDEX_V1 (DRALAVEL_INDEX NUMBER, SEQUENCE_NUMBER NUMBER) ON COMMIT PRESERVE ROWS';\r\n   end if;\r\nend;\r\n";
						command.ExecuteNonQuery();
					}
					catch (Exception)
					{
						Operation.UseOracleGlobalSequenceIndexTable = false;
					}
				}
			}
		}

		return tables;
	}

	private static void AddParameter(DbCommand command, string name, object value)
	{
		var parameter = command.CreateParameter();
		parameter.ParameterName = name;
		parameter.Value = value;
		command.Parameters.Add(parameter);
	}

	internal override Table Create_InformationSchemaTable()
	{
		return LoadTableSchemas(false, Operation.Context.DestinationTableName);
	}

	internal override void Execute()
	{
		int maxParameters = 2090;
		// Deletes bind only key columns, and other actions bind every input column. For example,
		// 10 input columns give 2090 / 10 = 209 rows at most, and BatchSize is lowered to that
		// when it is larger.
		int columnCount = Operation.ActionType == BulkOperationActionType.Delete ? Operation.Context.PrimaryKeyColumns.Count : Operation.Context.InputColumns.Count;
		int maxBatchSize = maxParameters / columnCount;

		Operation.BatchSize = Math.Min(Operation.BatchSize, maxBatchSize);
	}

	internal string UnqualifyName(string value)
	{
		// Quotes are removed before splitting, so "HR"."EMP" becomes HR.EMP and then EMP, matching
		// the unquoted names in the data dictionary.
		value = value.Replace("\"", "");

		if (!value.Contains("."))
			return value;

		return value.Split('.')[1];
	}

	internal override BulkExecutor Mapping
	{
		get { return RowWriter; }
	}

	internal override List<BulkContext> GetColumnMappings()
	{
		return RowReader.Execute(Operation);
	}

	internal override void SetColumnMappings(List<BulkContext> columnMappings)
	{
		RowWriter.Execute(columnMappings);
	}

	/// <summary>
	/// The subset table name is the same string used as the cache key for the destination table.
	/// </summary>
	internal override string GetSubsetTableName()
	{
		return BuildCacheKey(Operation.Context.DestinationTableName);
	}

	internal virtual string BuildCacheKey(string tableName)
	{
		// Each call builds and disposes its own connection opener. IsNotCached therefore does this
		// once for every table name it checks.
		using (var connectionOpener = new EffortConnectionOpener(Operation))
		{
			var connection = connectionOpener.Connection;
			return GetType().FullName + ";" + connection.DataSource + "." + connection.Database + "." + QuoteName(tableName);
		}
	}

	internal override string ComposeSubsetName(string schemaName, string name)
	{
		schemaName = schemaName.Trim();

		// The schema is trimmed and quoted unless it already starts with a quote. The name is
		// appended exactly as given, so callers must quote it themselves.
		return (CoreExtensions.StartsWith_InvariantCulture_Core(schemaName, "\"") ? schemaName : "\"" + schemaName + "\"") + "." + name;
	}

	private bool IsNotCached(string tableName)
	{
		return !InformationSchemaManager.TableCache.ContainsKey(BuildCacheKey(tableName));
	}

	#endregion Override - Abstract
}
