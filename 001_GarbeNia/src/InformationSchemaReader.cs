/*
 * Reads column metadata for database tables and caches it for the schema loader. LoadTableSchema
 * quotes the requested names and, when asked, drops those already in the shared TableCache.
 * ReadTableSchemas then queries each remaining table with an empty SELECT and builds Table and
 * Column objects from the reader's schema table. The results are indexed by column name and stored
 * in the cache under a key from BuildCacheKey, which combines the type, data source, database and
 * quoted name. BuildCacheKey and the read each open their own ConnectionInitializer05 for
 * Operation.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using GarbeNia;
using GarbeNia.Internal;
using GarbeNia.Internal.InformationSchema;

internal class InformationSchemaReader : SchemaLoaderBase
{
	/// <summary>
	/// Commands run through NonQueryExecutor, and batches are planned by DefaultBulkExecutor.
	/// </summary>
	public InformationSchemaReader()
	{
		Executor = new NonQueryExecutor();
		Planner = new DefaultBulkExecutor();
	}

	internal override string BuildCacheKey(string tableName)
	{
		// A connection is opened only to read DataSource and Database, so the same table name on
		// another server or database gets a different key, e.g. FullName;srv.db."t".
		using (var connectionInitializer = new ConnectionInitializer05(Operation))
		{
			var connection = connectionInitializer.Connection;
			return GetType().FullName
				+ ";"
				+ connection.DataSource
				+ "."
				+ connection.Database
				+ "."
				+ QuoteQualifiedName(tableName);
		}
	}

	internal override string QuoteQualifiedName(string key)
	{
		// With delimiters disabled, names pass through unquoted everywhere, including in cache
		// keys.
		if (FeatureFlags.IsDelimiterDisabled())
		{
			return key;
		}

		// Names already starting with a quote are returned unchanged, so quoting in
		// LoadTableSchema and again in BuildCacheKey yields the same key.
		if (CoreExtensions.StartsWith_InvariantCulture_Core(key, "\""))
		{
			return key;
		}

		// Example: sch.tbl becomes "sch"."tbl"; only the first two dot-separated parts are used.
		if (key.Contains("."))
		{
			var firstPart = key.Split('.')[0];
			var secondPart = key.Split('.')[1];
			var output = '"' + firstPart + '"' + "." + '"' + secondPart + '"';
			return output;
		}

		return '"' + key + '"';
	}

	internal override string QuoteName(string tableName)
	{
		if (FeatureFlags.IsDelimiterDisabled())
		{
			return tableName;
		}
		return '"' + tableName + '"';
	}

	internal GarbeNia.Internal.InformationSchema.Table LoadTableSchema(bool cachedLookup, params string[] tableNames)
	{
		tableNames = tableNames.Select(QuoteQualifiedName).ToArray(); // execute delimiter

		// With cachedLookup false, every name is read again, and its cache entry is replaced
		// unless caching is disabled.
		if (cachedLookup)
		{
			// filter all already cached
			tableNames = tableNames.Where(x => InformationSchemaManager.TableCache.ContainsKey(BuildCacheKey(x)) == false).ToArray();
		}

		if (tableNames.Length == 0)
		{
			// no lookup needed.
			return null;
		}


		// Keys are the quoted names that ReadTableSchemas stores in Table.Name.
		var tiDictionary = new Dictionary<string, Table>();
		using (var connectionInitializer = new ConnectionInitializer05(Operation))
		{
			var tiList = ReadTableSchemas(connectionInitializer, tableNames);
			tiDictionary = tiList.ToDictionary(x => x.Name);
		}

		foreach (var kvp in tiDictionary)
		{
			var ti = kvp.Value;

			foreach (var column in ti.Columns)
			{
				ti.ColumnsByName.Add(column.Name, column);

				// A name seen again goes into DuplicateInsensitiveColumnNames instead of being added twice;
				// ColumnsByName.Add itself throws on an exact duplicate.
				if (ti.ColumnsByNameInsensitive.ContainsKey(column.Name))
				{
					ti.DuplicateInsensitiveColumnNames.Add(column.Name);
				}
				else
				{
					ti.ColumnsByNameInsensitive.Add(column.Name, column);
				}
			}

			// AddOrUpdate replaces any entry already under the key with the freshly read table.
			if (!this.Operation.DisableInformationSchemaCache)
			{
				var key = BuildCacheKey(ti.Name);
				InformationSchemaManager.TableCache.AddOrUpdate(key, ti, ((s, table) => ti));
			}
		}

		// Only the first enumerated table is returned; any others reach callers only through the
		// cache.
		var firstPair = tiDictionary.First();
		return firstPair.Value;
	}

	internal List<GarbeNia.Internal.InformationSchema.Table> ReadTableSchemas(ConnectionInitializer05 connectionInitializer, params string[] tableNames)
	{
		List<GarbeNia.Internal.InformationSchema.Table> result = new List<Table>();

		string[] restrictions = tableNames;

		for (int j = 0; j < restrictions.Length; j++)
		{
			// WHERE 1 = 0 returns no rows, so the reader supplies only metadata; the name is
			// inserted as given, already quoted by LoadTableSchema.
			string CheckSQLQuery = string.Format(@"SELECT * FROM {0} WHERE 1 = 0", restrictions[j]);

			using (var command = connectionInitializer.Connection.CreateCommand())
			{
				// Setting the transaction makes the metadata query run inside the operation's
				// transaction.
				command.Transaction = Operation.Transaction;
				command.CommandText = CheckSQLQuery;

				// KeyInfo makes the schema table carry key information such as IsKey.
				using (var reader = ExecuteReader(command, CommandBehavior.KeyInfo, Operation, 0))
				{
					// Each result set yields its own Table, all named after the same restriction.
					do
					{
						var tableSchema = reader.GetSchemaTable_Core();

						var tableInfo = new Table() { Name = restrictions[j] };

						result.Add(tableInfo);

						foreach (DataRow row in tableSchema.Rows)
						{
							var column = new Column();
							// Alias and Ordinal both come from ColumnOrdinal, e.g. ordinal 4 gives
							// alias COL_4.
							column.Alias = "COL_" + Convert.ToInt32(row["ColumnOrdinal"]).ToString();
							column.EscapedName = "\"" + row["ColumnName"] + "\"";
							column.Name = row["ColumnName"].ToString();
							column.Ordinal = Convert.ToInt32(row["ColumnOrdinal"]);
							column.Size = Convert.ToInt32(row["ColumnSize"]);
							column.IsPrimaryKey = Convert.ToBoolean(row["IsKey"]);
							// IdentityType 1, 2 or 3 all count as identity; a second identity column
							// would overwrite tableInfo.Identity.
							column.IsIdentity = Convert.ToInt32(row["IdentityType"]) == 3 || Convert.ToInt32(row["IdentityType"]) == 2 || Convert.ToInt32(row["IdentityType"]) == 1;
							column.DbType = (int)row["ProviderType"];

							// A DBNull precision or scale ends up as 0 in the Column.
							int? numericPrecision = row["NumericPrecision"] != DBNull.Value ? Convert.ToInt32(row["NumericPrecision"]) : null;
							int? numericScale = row["NumericScale"] != DBNull.Value ? Convert.ToInt32(row["NumericScale"]) : null;
							var columnTypeName = row["TypeName"].ToString();
							column.Precision = numericPrecision.HasValue ? numericPrecision.Value : 0;
							column.Scale = numericScale.HasValue ? numericScale.Value : 0;

							// These type names override the ProviderType value read above with
							// fixed codes; any other type keeps ProviderType.
							if(columnTypeName == "NUMBER")
							{
								column.DbType = 19; // Number
							}
							else if (columnTypeName == "BLOB")
							{
								column.DbType = 3;
							} else if (columnTypeName == "NCLOB")
							{
								column.DbType = 17;
							} else if(columnTypeName == "TIMESTAMP")
							{
								column.DbType = 25;
							} else if(columnTypeName == "BINARY_DOUBLE")
							{
								column.DbType = 9;
							}
							else if(columnTypeName == "BINARY_FLOAT")
							{
								column.DbType = 10;
							}
							else if(columnTypeName == "RAW")
							{
								column.DbType = 22;
							}

							if (column.IsIdentity)
							{
								tableInfo.IdentityColumn = column;
							}

							if (column.IsPrimaryKey)
							{
								// Keys are added in the order the schema table lists them.
								tableInfo.PrimaryKeys.Add(column);
							}

							tableInfo.Columns.Add(column);
						}

						result.Add(tableInfo);
					} while (reader.NextResult());
				}
			}
		}

		return result;
	}

	internal override GarbeNia.Internal.InformationSchema.Table GetTable()
	{
		// Reads without the cache filter, but the result is still cached unless
		// DisableInformationSchemaCache is set.
		return LoadTableSchema(false, Operation.Context.TableName);
	}

	/// <summary>
	/// Creates the DbDataReader.
	/// </summary>
	/// <param name="command">The command.</param>
	/// <param name="commandBehavior">The command behavior.</param>
	/// <param name="bulkOperation">The bulk operation.</param>
	public override DbDataReader ExecuteReader(DbCommand command, CommandBehavior commandBehavior, BulkOperation bulkOperation, int postponeCommandExecute = 0)
	{
		try
		{
			if (bulkOperation.IsLoggingRequired())
			{
				bulkOperation.LogCommandExecuting(command);
			}

			var reader = command.ExecuteReader(commandBehavior);

			if (bulkOperation.IsLoggingRequired())
			{
				bulkOperation.LogCommandCompleted(command, "SqlDataReader");
			}

			// The reader is returned open; the caller disposes it, as ReadTableSchemas does with
			// using.
			return reader;
		}
		catch (DbException ex)
		{
			// Only DbException is logged; throw; keeps its original stack trace, and other
			// exception types pass through unlogged.
			if (bulkOperation.IsLoggingRequired())
			{
				bulkOperation.LogCommandError(ex);
			}
			throw;
		}
	}
}
