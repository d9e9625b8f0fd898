/*
 * Reads Oracle table schemas by running a zero-row SELECT for each table with key information and
 * turning each schema-table row into a Column that carries a client type name. GetTableSchema
 * normalizes names with GetSubsetName, optionally drops names already cached, loads the rest over
 * one ResilientConnectionInitializer and builds the by-name column maps. It then stores each table
 * in InformationSchemaManager.TableCache under a key from BuildCacheKey. For a table with an
 * identity column, LoadTables also looks up the column's sequence, and it can create a global
 * temporary table when the operation asks for one.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;

using GarbeNia;
using GarbeNia.Internal;
using GarbeNia.Internal.InformationSchema;

internal class InformationSchemaReader : OracleBulkProvider
{
    public InformationSchemaReader()
    {
        // Writes go through BulkCopyExecutor and reads through DefaultSchemaProvider.
        WriteExecutor = new BulkCopyExecutor();
        ReadExecutor = new DefaultSchemaProvider();
    }

	public override DbDataReader ExecuteReaderWithRetry(DbCommand cmd, CommandBehavior commandBehavior, BulkOperation bulkOperation, int retryAttempts = 0)
	{
        try
        {
            if (bulkOperation.IsStopwatchRequired()) bulkOperation.LogExecutingCommand(cmd);

            DbDataReader reader = cmd.ExecuteReader(commandBehavior);

            if (bulkOperation.IsStopwatchRequired()) bulkOperation.LogExecutedCommand(cmd, "SqlDataReader");

            return reader;
        }
        catch (DbException ex)
        {
            // A transient error with retries left is handed to RetryAfterTransientError with a
            // callback that re-enters this method with the next attempt number. Any other error is
            // logged and rethrown unchanged by the bare throw.
            if (DbExceptionExtensions.IsTransientError(ex) && bulkOperation.RetryCount > 0)
            {
                return RetryAfterTransientError<DbDataReader>(bulkOperation, retryAttempts, ex, attempt => ExecuteReaderWithRetry(cmd, commandBehavior, bulkOperation, attempt));
            }

            if (bulkOperation.IsStopwatchRequired()) bulkOperation.LogFailedCommand(ex);

            throw;
        }
	}

    internal override string BuildCacheKey(string name)
    {
        // Each call opens its own connection only to read DataSource and Database. For DataSource
        // "db1" and Database "main" the key is the full type name, ";db1.main." and then
        // GetSubsetName(name).
        using (var connection = new ResilientConnectionInitializer(Operation)) {
            var wrappedConnection = connection.Connection;
            return this.GetType().FullName + ";" + wrappedConnection.DataSource + "." + wrappedConnection.Database + "." + GetSubsetName(name);
        }
    }

    internal Table GetTableSchema(bool enableCache, params string[] tableNames)
	{
		// Names are normalized first, so cache keys and Table.Name use the normalized form.
		tableNames = tableNames.Select(x => GetSubsetName(x)).ToArray<string>();
		if (enableCache) tableNames = tableNames.Where(GetTableInternal_filter).ToArray();

        // With caching enabled and every name already cached, this returns null rather than the
        // cached table.
        if (tableNames.Length == 0) return null;

        var tables = new Dictionary<string, Table>();

        using (var connection = new ResilientConnectionInitializer(Operation)) {
            List<Table> tableiS = this.LoadTables(connection, tableNames);

            // ToDictionary throws if two normalized names are equal.
            tables = tableiS.ToDictionary(x => x.Name);
        }

		foreach (KeyValuePair<string, Table> item in tables)
		{
			Table tc = item.Value;

			foreach (Column column in tc.Columns) {
				tc.ColumnsByName.Add(column.Name, column);

				// A name matching an earlier column case-insensitively is kept only in CaseDuplicateNames;
				// the first column keeps the case-insensitive slot.
				if (tc.ColumnsByNameIgnoreCase.ContainsKey(column.Name)) {
					tc.CaseDuplicateNames.Add(column.Name);
				} else {
					tc.ColumnsByNameIgnoreCase.Add(column.Name, column);
				}
			}

			// AddOrUpdate replaces any existing entry with the table just loaded.
			if (!Operation.DisableInformationSchemaCache) {
				string key = BuildCacheKey(tc.Name);
                InformationSchemaManager.TableCache.AddOrUpdate(key, tc, (key2, oldValue) => tc);
			}

		}
		// Every loaded table is cached, but only the dictionary's first entry is returned.
		var table = tables.First();
		return table.Value;
	}

    internal List<Table> LoadTables(ResilientConnectionInitializer connection, params string[] tableNames) {
        List<Table> tables = new List<Table>();

        foreach (var tableName in tableNames) {
            // WHERE 1 = 0 returns no rows, so only the result schema is read; KeyInfo makes the
            // schema table fill in IsKey.
            string sql = string.Format("SELECT * FROM {0} WHERE 1 = 0", tableName);

            using (var sqlCommand = connection.Connection.CreateCommand()) {
                // The command joins the operation's transaction so that it can run on a connection
                // with a pending transaction.
                sqlCommand.Transaction = Operation.Transaction;
                sqlCommand.CommandText = sql;

                using (DbDataReader sqlReader = ExecuteReaderWithRetry(sqlCommand, CommandBehavior.KeyInfo, Operation))
                {
                    do
                    {
                        DataTable schemaTable = sqlReader.GetSchemaTable_Core();
                        Table tableI = new Table { Name = tableName };
                        tables.Add(tableI);

                        foreach (DataRow row in schemaTable.Rows)
                        {
                            // Collation is "COL_" plus the ordinal, so ordinal 3 gives "COL_3",
                            // and a column named ID gets the escaped name "ID" in double quotes.
                            // IdentityType values 1, 2 and 3 all mark an identity column.
                            var column = new Column
                            {
                                Collation = "COL_" + Convert.ToInt32(row["ColumnOrdinal"]),
                                EscapedName = "\"" + row["ColumnName"] + "\"",
                                Name = row["ColumnName"].ToString(),
                                Ordinal = Convert.ToInt32(row["ColumnOrdinal"]),
                                Size = Convert.ToInt32(row["ColumnSize"]),
                                IsPrimaryKey = Convert.ToBoolean(row["IsKey"]),
                                IsIdentity = (Convert.ToInt32(row["IdentityType"]) == 3) || (Convert.ToInt32(row["IdentityType"]) == 2) || (Convert.ToInt32(row["IdentityType"]) == 1),
                                DbType = (int)row["ProviderType"]
                            };
                            var type = (int)row["ProviderType"];
                            var size = Convert.ToInt32(row["ColumnSize"]);
                            int? numericPrecision = row["NumericPrecision"] != DBNull.Value ? Convert.ToInt32(row["NumericPrecision"]) : null;
                            int? numericScale = row["NumericScale"] != DBNull.Value ? Convert.ToInt32(row["NumericScale"]) : null;
                            var type_ = row["TypeName"].ToString();

                            // The checks on the provider type come before the generic precision
                            // and scale rules. For example, type 19 with precision 0, scale 0,
                            // TypeName NUMBER and size 22 gives "NUMBER(22)", where the generic
                            // rule would give plain "NUMBER".
                            if (
                            // INT: 
                            type == 19 &&
                                (
                                (numericPrecision == 0 && numericScale == 0) ||
                                (numericPrecision == 0 && numericScale == -127)
                                )
                            ) {
                                column.ClientName = string.Format("{0}({1})", type_, size);
                            } else if (
                                type == 19 &&
                                (
                                numericPrecision != 0 && numericScale == -127
                                )
                            ) {
                                column.ClientName = string.Format("{0}({1})", type_, numericPrecision);
                            } else if (false
                                || type == 16
                                || type == 18
                                || type == 22
                                || type == 28
                            ) {
                                column.ClientName = string.Format("{0}({1})", type_, size);
                            } else if (type == 27) { // TIMESTAMP WITH TIME ZONE
                                // A scale of 6 gives "TIMESTAMP (6) WITH TIME ZONE".
                                column.ClientName = string.Format("TIMESTAMP ({0}) WITH TIME ZONE", numericScale);
                            } else if (type == 12) { // INTERVAL DAY TO SECOND
                                // Precision 2 and scale 6 give "INTERVAL DAY (2) TO SECOND (6)".
                                column.ClientName = string.Format("INTERVAL DAY ({0}) TO SECOND ({1})", numericPrecision, numericScale);
                            } else if (numericPrecision == 0 && numericScale == 0) {
                                column.ClientName = type_;
                            } else if (numericPrecision != 0 && numericScale == 0) {
                                column.ClientName = string.Format("{0}({1})", type_, numericPrecision);
                            } else if (numericPrecision == 0 && numericScale != 0) {
                                column.ClientName = string.Format("{0}({1})", type_, numericScale);
                            } else {
                                // For example, TypeName NUMBER with precision 10 and scale 2 gives
                                // "NUMBER(10, 2)".
                                column.ClientName = string.Format("{0}({1}, {2})", type_, numericPrecision, numericScale);
                            }

                            // If several columns are identity columns, the last one read is kept.
                            if (column.IsIdentity) 
                                tableI.IdentityColumn = column;

                            if (column.IsPrimaryKey) 
                                tableI.PrimaryKeys.Add(column);

                            tableI.Columns.Add(column);
                        }
                    } while (sqlReader.NextResult());
                }
                // tables.Last() is the table just read for tableName.
                if (tables.Last().IdentityColumn != null) {
                    string sequenceName = ExtractTableName(tableName);
                    // A name without a schema takes the current schema's table first, as Oracle
                    // resolves it.
                    var ownerParameter = sqlCommand.CreateParameter();
                    ownerParameter.ParameterName = "owner";
                    // For "\"HR\".\"EMP\"", removing the quotes gives HR.EMP and the owner is HR.
                    // Without a dot, DBNull makes nvl(:owner, o.owner) match any owner.
                    ownerParameter.Value = tableName.Contains(".") ? tableName.Replace("\"", "").Split('.')[0] : DBNull.Value;
                    sqlCommand.Parameters.Add(ownerParameter);
                    // The query reaches the identity column's sequence by joining the table and
                    // column to sys.idnseq$ and then to the sequence object.
                    sqlCommand.CommandText = @"
select  '""' || s.owner || '""' || '.""' || s.object_name sequence_name
from  all_objects s,
      all_objects o,
      all_tab_columns c,
      sys.idnseq$ i
where o.object_name = '" + sequenceName + @"'
      and o.owner = nvl(:owner, o.owner)
      and c.owner = o.owner
      and c.table_name = o.object_name
      and c.column_name = '" + tables.Last().IdentityColumn.Name + @"'
      and i.obj# = o.object_id
      and i.intcol# = c.column_id
      and s.object_id = i.seqobj#
order by decode(o.owner, SYS_CONTEXT('USERENV', 'CURRENT_SCHEMA'), 0, 1)
";
                    // The select leaves the closing quote off the object name, so it is added
                    // here; when no sequence row matches, ExecuteScalar returns null and
                    // SequenceName is left unset.
                    object sequenceNameFull = sqlCommand.ExecuteScalar();
                    // The owner parameter is cleared so that the reused command does not carry it
                    // into the next statement.
                    sqlCommand.Parameters.Clear();

                    // SequenceName holds the quoted, owner-qualified sequence name.
                    if (sequenceNameFull != null && sequenceNameFull != DBNull.Value)
                        tables.Last().SequenceName = sequenceNameFull + "\"";
                }

                // This runs once per table name. The PL/SQL block creates the temporary table only
                // when no table with that name exists yet.
                if (Operation.UseOracleGlobalSequenceIndexTable) {
                    try {
                        sqlCommand.CommandText = @"
declare n number(10);

begin
   select count(*) into n from tab where tname='QUARORIX_SEQUENCE_INDEX_V1';

   if (n = 0) then 
      execute immediate 
      'CREATE GLOBAL TEMPORARY TABLE QUARORIX_SEQUENCE_INDEX_V1 (ZZZ_INDEX NUMBER, SEQUENCE_NUMBER NUMBER) ON COMMIT PRESERVE ROWS';
   end if;
end;
";
                        sqlCommand.ExecuteNonQuery();
                    } catch (Exception) {
                        // If the block fails for any reason, the operation stops using the global
                        // sequence index table.
                        Operation.UseOracleGlobalSequenceIndexTable = false;
                    }
                }
            }
        }
        return tables;
    }

    internal override Table GetInformationTable()
    {
        // Passing false skips the cache filter, so the destination table is always reloaded and
        // its cache entry refreshed unless caching is disabled.
        return GetTableSchema(false, Operation.Context.DestinationTableName);
    }

	private bool GetTableInternal_filter(string tableName)
	{
		// Returns true for names that have no TableCache entry yet, so only those are loaded.
		return (!InformationSchemaManager.TableCache.ContainsKey(BuildCacheKey(tableName)));
	}
}
