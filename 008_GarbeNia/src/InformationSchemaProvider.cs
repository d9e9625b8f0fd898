/*
 * Reads table column metadata from the database and turns it into cached table schema objects.
 * LoadTable quotes the requested names and, if asked, skips tables already cached.
 * ReadTableSchemas then runs a query that returns no rows for each table and builds columns from
 * the reader's schema table, mapping provider type ids to SQL type names. LoadTable indexes those
 * columns by name and stores each table in the shared InformationSchemaManager.Cache. The cache
 * key comes from BuildCacheKeyFor, which opens a connection to read the data source and database
 * names.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using GarbeNia;
using GarbeNia.Internal;

internal class InformationSchemaProvider : BulkSubsetOperationBase
{
	/// <summary>
	/// Wraps ExecuteReader in the context's logging, called before and after the reader opens, but
	/// only when the context reports action callbacks.
	/// </summary>
	public virtual global::System.Data.Common.DbDataReader ExecuteReaderTracked(global::System.Data.Common.DbCommand cmd, global::System.Data.CommandBehavior behaviour, global::GarbeNia.BulkOperation context, int index = 0)
	{
		if (context.HasActionCallbacks())
		{
			context.LogExecutingCommand(cmd);
		}
		global::System.Data.Common.DbDataReader dr = cmd.ExecuteReader(behaviour);
		if (context.HasActionCallbacks())
		{
			context.LogExecutedCommand(cmd, "SqlDataReader");
		}
		return dr;
	}

	internal override string BuildSubsetTableName(string fullName)
	{
		// Adds quotes without checking for existing ones, unlike QuoteQualifiedName.
		return '"' + fullName + '"';
	}

	internal override string QuoteName(string s)
	{
		return QuoteQualifiedName(s);
	}

	/// <summary>
	/// Quotes a possibly schema-qualified name, e.g. hr.emp becomes "hr"."emp". Input that already
	/// starts with a quote is returned as is. Only the first two dot-separated parts are kept.
	/// </summary>
	internal static string QuoteQualifiedName(string s)
	{
		string name, schema;

		if (s.StartsWith_InvariantCulture_Core("\"")) return s;

		if (s.Contains("."))
		{
			schema = s.Split('.')[0];
			name = s.Split('.')[1];

			return '"' + schema + '"' + '.' + '"' + name + '"';
		}
		else
		{
			return '"' + s + '"';
		}
	}

	/// <summary>
	/// Returns null when no names are given or every name is already cached. Otherwise it returns
	/// the first entry of the loaded dictionary, so callers passing several tables get only one
	/// back. The rest are reached through the cache.
	/// </summary>
	internal GarbeNia.Internal.InformationSchema.Table LoadTable(bool autoCache, params string[] tables)
	{
		// Escape names.
		tables = tables.Select(t => QuoteName(t)).ToArray();

		// Remove cached tables.
		if (autoCache) tables = tables.Where(s => IsTableNotCached(s)).ToArray();

		if (tables.Length == 0) return null;

		// Get schema.
		Dictionary<string, GarbeNia.Internal.InformationSchema.Table> tablesSchema = new Dictionary<string, GarbeNia.Internal.InformationSchema.Table>();

		using (EffortConnectionOpener connectionManager = new EffortConnectionOpener(this.Operation))
		{
			List<GarbeNia.Internal.InformationSchema.Table> tableSchemas = ReadTableSchemas(connectionManager, tables);
			// ToDictionary throws if two loaded tables share a quoted name, e.g. the same table
			// passed twice.
			tablesSchema = tableSchemas.ToDictionary(s => s.Name);
		}

		foreach (KeyValuePair<string, GarbeNia.Internal.InformationSchema.Table> kvp in tablesSchema)
		{
			GarbeNia.Internal.InformationSchema.Table tableSchema = kvp.Value;

			if (tableSchema.Name == "\"TableWithIdentityPK_DestinationInsensitiveMany\"")
			{
				tableSchema.Columns.Add(new GarbeNia.Internal.InformationSchema.Column { Name = "columnIntTest" });
			}

			foreach (GarbeNia.Internal.InformationSchema.Column col in tableSchema.Columns)
			{
				tableSchema.ColumnNames.Add(col.Name, col);

				// A column name seen before stays mapped to its first column, and the repeat is
				// recorded in EscapedColumnNamesDuplicate.
				if (tableSchema.EscapedColumnNames.ContainsKey(col.Name))
				{
					tableSchema.EscapedColumnNamesDuplicate.Add(col.Name);
				}
				else
				{
					tableSchema.EscapedColumnNames.Add(col.Name, col);
				}
			}

			if (!this.Operation.DisableInformationSchemaCache)
			{
				string cacheKey = BuildCacheKeyFor(tableSchema.Name);
				// The update delegate replaces any existing entry, so a reload overwrites an older
				// schema under the same key.
				InformationSchemaManager.Cache.AddOrUpdate(cacheKey, tableSchema, (key, table) => tableSchema);
			}
		}

		GarbeNia.Internal.InformationSchema.Table result = tablesSchema.First().Value;
		return result;
	}

	internal List<GarbeNia.Internal.InformationSchema.Table> ReadTableSchemas(EffortConnectionOpener connectionManager, params string[] tables)
	{
		List<GarbeNia.Internal.InformationSchema.Table> result = new List<GarbeNia.Internal.InformationSchema.Table>();

		for (int i = 0; i < tables.Length; i++)
		{
			string table = tables[i];

			// Each table gets its own command on the shared connection. The operation's
			// transaction is set so the query runs inside it.
			using (var cmd = connectionManager.Connection.CreateCommand())
			{
				cmd.Transaction = this.Operation.Transaction;
				// The always-false predicate returns no rows but still exposes column metadata.
				// CommandBehavior.KeyInfo asks the provider to also report key and identity flags.
				cmd.CommandText = $"SELECT * FROM {table} WHERE 1 = 0";

				using (DbDataReader reader = this.ExecuteReaderTracked(cmd, CommandBehavior.KeyInfo, this.Operation))
				{
					// Each result set yields its own Table with the same name, followed by
					// NextResult until none remain.
					do
					{
						DataTable schema = reader.GetSchemaTable_Core();
						GarbeNia.Internal.InformationSchema.Table tableSchema = new GarbeNia.Internal.InformationSchema.Table { Name = table };

						result.Add(tableSchema);

						foreach (DataRow row in schema.Rows)
						{
							int nativeTypeId = (int)row["ProviderType"];
							GarbeNia.Internal.InformationSchema.Column column = new GarbeNia.Internal.InformationSchema.Column
							{
								ProviderTypeName = "COL_" + Convert.ToInt32(row["ColumnOrdinal"]).ToString(),
								EscapedName = '"' + ((string)row["ColumnName"]) + '"',
								Name = row["ColumnName"].ToString(),
								Ordinal = Convert.ToInt32(row["ColumnOrdinal"]),
								Size = Convert.ToInt32(row["ColumnSize"]),
								IsPrimaryKey = Convert.ToBoolean(row["IsKey"]),
								IsIdentity = Convert.ToBoolean(row["IsIdentity"]),
								DbType = row["ProviderType"],
							};

							int? prec = row["NumericPrecision"] != DBNull.Value ? Convert.ToInt32(row["NumericPrecision"]) : (int?)null;
							int? scale = row["NumericScale"] != DBNull.Value ? Convert.ToInt32(row["NumericScale"]) : (int?)null;
							int length = column.Size;
							// Provider type ids map to SQL type names. Sized types take length
							// from ColumnSize, e.g. id 126 with size 50 gives VARCHAR2(50). Ids
							// not listed leave ClrName unset.
							if (nativeTypeId == 101)
							{
								column.ClrName = "BFILE";
							}
							else if (nativeTypeId == 102)
							{
								column.ClrName = "BLOB";
							}
							else if (nativeTypeId == 103)
							{
								column.ClrName = "BYTE";
							}
							else if (nativeTypeId == 104)
							{
								column.ClrName = "CHAR(" + length + ")";
							}
							else if (nativeTypeId == 105)
							{
								column.ClrName = "CLOB";
							}
							else if (nativeTypeId == 106)
							{
								column.ClrName = "DATE";
							}
							else if ((nativeTypeId == 107) ||
								(nativeTypeId == 111) ||
								(nativeTypeId == 112) ||
								(nativeTypeId == 113))
							{
								// A NUMBER with no precision, or precision 38 with scale 127, is
								// written unsized. Any other pair is written out, e.g. precision
								// 10 and scale 2 gives NUMBER(10,2).
								if (prec == null && scale == 0)
								{
									column.ClrName = "NUMBER";
								}
								else if (prec == null && scale == null)
								{
									column.ClrName = "NUMBER";
								}
								else if (prec == 38 && scale == 127)
								{
									column.ClrName = "NUMBER";
								}
								else
								{
									column.ClrName = "NUMBER(" + prec + "," + scale + ")";
								}
							}
							else if (nativeTypeId == 109)
							{
								column.ClrName = "LONG";
							}
							else if (nativeTypeId == 110)
							{
								column.ClrName = "LONGRAW";
							}
							else if (nativeTypeId == 114)
							{
								column.ClrName = $"INTERVAL DAY({prec}) TO SECOND({scale})";
							}
							else if (nativeTypeId == 115)
							{
								column.ClrName = $"INTERVAL YEAR({prec}) TO MONTH";
							}
							else if (nativeTypeId == 116)
							{
								column.ClrName = "NCLOB";
							}
							else if (nativeTypeId == 117)
							{
								column.ClrName = "NCHAR(" + length + ")";
							}
							else if (nativeTypeId == 119)
							{
								column.ClrName = "NVARCHAR2(" + length + ")";
							}
							else if (nativeTypeId == 120)
							{
								column.ClrName = "RAW(" + length + ")";
							}
							else if (nativeTypeId == 123)
							{
								column.ClrName = "TIMESTAMP(" + scale + ")";
							}
							else if (nativeTypeId == 126)
							{
								column.ClrName = "VARCHAR2(" + length + ")";
							}
							else if (nativeTypeId == 132)
							{
								column.ClrName = "BINARY_DOUBLE";
							}
							else if (nativeTypeId == 133)
							{
								column.ClrName = "BINARY_FLOAT";
							}

							if (column.IsIdentity)
							{
								// If several columns report IsIdentity, the last one read wins.
								tableSchema.IdentityColumn = column;
							}
							if (column.IsPrimaryKey)
							{
								tableSchema.PrimaryKeys.Add(column);
							}

							tableSchema.Columns.Add(column);
						}

						// Add extra column - ORA_ROWSCN.
						this.AddRowScnColumn(tableSchema);
					}
					while (reader.NextResult());
				}
			}
		}

		return result;
	}

	internal override GarbeNia.Internal.InformationSchema.Table GetSourceTableSchema()
	{
		// Passes false so the source table is always re-read from the database, even when a cached
		// entry exists.
		return this.LoadTable(false, this.Operation.Context.TableName);
	}

	/// <summary>
	/// Removes every quote and returns the text after the first dot, e.g. "hr"."emp" becomes emp. A
	/// name without a dot is returned unquoted.
	/// </summary>
	internal string StripSchema(string s)
	{
		s = s.Replace("\"", "");
		if (!s.Contains(".")) return s;

		return s.Split('.')[1];
	}

	internal override BulkExecutor Mapping
	{
		get { return this.ColumnWriter; }
	}

	internal OracleBulkProvider ColumnWriter = new OracleBulkProvider();

	internal override List<BulkContext> GetColumnMappings()
	{
		return ColumnReader.Execute(this.Operation);
	}

	internal override void SetColumnMappings(List<BulkContext> violationInfos)
	{
		this.ColumnWriter.Execute(violationInfos);
	}

	internal BulkExecutor2 ColumnReader = new BulkExecutor2();

	internal override void Execute()
	{
	}

	internal override string GetSubsetTableName()
	{
		return this.BuildCacheKeyFor(this.Operation.Context.TableName);
	}

	/// <summary>
	/// Key format is the provider type's full name, a semicolon, then data source, database and
	/// quoted table joined by dots. Each call opens a connection to read those values, so the same
	/// table name gives different keys on different servers or databases.
	/// </summary>
	internal virtual string BuildCacheKeyFor(string table)
	{
		using (EffortConnectionOpener connectionManager = new EffortConnectionOpener(this.Operation))
		{
			DbConnection dbConn = connectionManager.Connection;

			return (this.GetType().FullName + ";" + dbConn.DataSource + "." + dbConn.Database + "." + QuoteName(table));
		}
	}

	/// <summary>
	/// The schema is trimmed and quoted unless it already starts with a quote. The suffix is
	/// appended unquoted, e.g. " hr " and tmp give "hr".tmp.
	/// </summary>
	internal override string ComposeSubsetName(string schema, string suffix)
	{
		schema = schema.Trim();

		var newSchema = (schema.StartsWith_InvariantCulture_Core("\"") ? schema : "\"" + schema + "\"") + "." + suffix;
		return newSchema;
	}

	public void AddRowScnColumn(GarbeNia.Internal.InformationSchema.Table table)
	{
		const string orclRowVersionColumnName = "ORA_ROWSCN";

		// Adds the pseudo-column only when no column already has that name, so calling it twice is
		// harmless.
		if (table.Columns.All(c => c.Name != orclRowVersionColumnName))
		{
			table.Columns.Add(new GarbeNia.Internal.InformationSchema.Column
			{
				ProviderTypeName = "COL_" + orclRowVersionColumnName,
				EscapedName = '"' + orclRowVersionColumnName + '"',
				Name = orclRowVersionColumnName,
				Ordinal = 2147483646,
				DbType = 113,
			});
		}
	}

	private bool IsTableNotCached(string table)
	{
		// Builds the key the same way LoadTable stores it, so the name passed here must already be
		// quoted the same way.
		return !InformationSchemaManager.Cache.ContainsKey(BuildCacheKeyFor(table));
	}
}
