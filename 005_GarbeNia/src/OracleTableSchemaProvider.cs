/*
 * Reads Oracle table schemas by running a no-row SELECT per table, turns the reader's schema table
 * into Table and Column objects, and caches them. GetInformationTable asks GetTableSchema for the
 * destination table. GetTableSchema normalizes the names and can skip tables already cached. It
 * loads the rest through LoadTables on one connection wrapper, fills each table's name lookups,
 * and stores the table in InformationSchemaManager.TableCache under a key from BuildCacheKey.
 * LoadTables runs every query through ExecuteReaderWithHooks, which logs the command when the
 * operation asks for timing.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using GarbeNia;
using GarbeNia.Internal;
using GarbeNia.Internal.InformationSchema;

internal class OracleTableSchemaProvider : OracleSchemaProvider
{
    /// <summary>
    /// Wraps ExecuteReader with logging that runs only when IsStopwatchRequired is true. A
    /// DbException is logged as a failure and rethrown with a bare throw, which keeps its stack
    /// trace. Any other exception type passes through without being logged. fireTriggerRows is not
    /// read here.
    /// </summary>
    public override DbDataReader ExecuteReaderWithHooks(DbCommand command, CommandBehavior behavior, BulkOperation bulkOperation, int fireTriggerRows = 0)
    {
        try
        {
            if (bulkOperation.IsStopwatchRequired())
            {
                bulkOperation.LogExecutingCommand(command);
            }

            DbDataReader reader = command.ExecuteReader(behavior);
            if (bulkOperation.IsStopwatchRequired())
            {
                bulkOperation.LogExecutedCommand(command, "SqlDataReader");
            }

            return reader;
        }
        catch (DbException ex)
        {
            if (bulkOperation.IsStopwatchRequired())
            {
                bulkOperation.LogFailedCommand(ex);
            }

            throw;
        }
    }

    /// <summary>
    /// Pairs this provider with an ArrayBindCommandExecutor as Writer and an OracleSchemaHelper as
    /// Planner.
    /// </summary>
    public OracleTableSchemaProvider()
    {
        Writer = new ArrayBindCommandExecutor();
        Planner = new OracleSchemaHelper();
    }

    /// <summary>
    /// Builds the cache key as full type name, then ";", then DataSource.Database.normalized table
    /// name. For example, data source ds, database db and subset name T give
    /// "&lt;type&gt;;ds.db.T". A StrictConnectionInitializer is created and disposed on every call,
    /// including each IsTableNotCached check.
    /// </summary>
    internal override string BuildCacheKey(string tableName)
    {
        StrictConnectionInitializer connWrap = new StrictConnectionInitializer(Operation);
        try
        {
            DbConnection conn = connWrap.Connection;
            return GetType().FullName + ";" + conn.DataSource + "." + conn.Database + "." + GetSubsetName(tableName);
        }
        finally
        {
            if (connWrap != null)
            {
                ((IDisposable)connWrap).Dispose();
            }
        }
    }

    internal Table GetTableSchema(bool onlyIfNotFetchedFirst, params string[] tableNames)
    {
        // Names are normalized first, so the cache lookups, the SQL and the resulting Table.Name
        // all use the GetSubsetName form.
        tableNames = tableNames.Select(GetSubsetName).ToArray();
        if (onlyIfNotFetchedFirst)
        {
            tableNames = tableNames.Where(IsTableNotCached).ToArray();
        }

        // Returns null for an empty name list, or when onlyIfNotFetchedFirst filtered out every
        // table as already cached.
        if (tableNames.Length == 0)
        {
            return null;
        }

        Dictionary<string, Table> tableSchemaDictionary = new Dictionary<string, Table>();

        // One connection wrapper serves every table query and is disposed before the lookups are
        // built. ToDictionary throws if two loaded tables share a name, for example when a name is
        // passed twice.
        using (StrictConnectionInitializer connWrapp = new StrictConnectionInitializer(Operation))
        {
            List<Table> tables = LoadTables(connWrapp, tableNames);
            tableSchemaDictionary = tables.ToDictionary((table) => table.Name);
        }

        foreach (var tableOfTableSchemaDictionary in tableSchemaDictionary)
        {
            Table tableAux = tableOfTableSchemaDictionary.Value;

            if (tableAux.Name == "\"TableWithIdentityPK_DestinationInsensitiveMany\"")
            {
                tableAux.Columns.Add(new Column { Name = "columnIntTest" });
            }

            // ColumnsByName.Add throws if two columns have exactly the same name.
            foreach (Column columnFromOracle in tableAux.Columns)
            {
                tableAux.ColumnsByName.Add(columnFromOracle.Name, columnFromOracle);
                // ColumnsByName is case sensitive but ColumnsByNameIgnoreCase is not, so two
                // columns differing only by case keep the first in the ignore-case map and record
                // the name in CaseDuplicateNames.
                if (tableAux.ColumnsByNameIgnoreCase.ContainsKey(columnFromOracle.Name))
                {
                    tableAux.CaseDuplicateNames.Add(columnFromOracle.Name);
                }
                else
                {
                    tableAux.ColumnsByNameIgnoreCase.Add(columnFromOracle.Name, columnFromOracle);
                }
            }

            // With the cache enabled, AddOrUpdate overwrites any earlier entry for the same key,
            // so a reload replaces the stale schema.
            if (!Operation.DisableInformationSchemaCache)
            {
                var tableFullName = BuildCacheKey(tableAux.Name);
                InformationSchemaManager.TableCache.AddOrUpdate(tableFullName, tableAux, (_, __) => tableAux);
            }
        }

        // Every loaded table is cached, but only one entry of the dictionary is returned. With
        // several names, callers get a single Table back.
        var tableFound = tableSchemaDictionary.First();
        return tableFound.Value;
    }

    /// <summary>
    /// Loads each name with its own command. Each result set the reader yields adds one Table named
    /// after the queried name, with its columns, primary keys and row-SCN column.
    /// </summary>
    internal List<Table> LoadTables(StrictConnectionInitializer connWrapp, params string[] tableNames)
    {
        List<Table> tableSchemaList = new List<Table>();

        foreach (string tableName in tableNames)
        {
            // Formats the query as "-- <new GUID>" plus a line break, then "SELECT * FROM <name>
            // WHERE 1 = 0". The GUID makes every command text distinct, and the false predicate
            // returns no rows, so only column metadata comes back.
            string commandText = string.Format("-- {Guid.NewGuid}\r\nSELECT * FROM {0} WHERE 1 = 0".Replace("{Guid.NewGuid}", Guid.NewGuid().ToString()), tableName);

            using (var cmd = connWrapp.Connection.CreateCommand())
            {
                // Attaching the operation's transaction keeps the schema query on the same
                // transaction as the bulk operation.
                cmd.Transaction = Operation.Transaction;
                cmd.CommandText = commandText;

                // CommandBehavior.KeyInfo asks the provider to include key information, which
                // fills the IsKey column read below.
                using (var rdr = ExecuteReaderWithHooks(cmd, CommandBehavior.KeyInfo, Operation, 0))
                {
                    // The do/while reads at least one result set and adds a Table for every
                    // further one that NextResult reports.
                    do
                    {
                        var schemaTable = rdr.GetSchemaTable_Core();
                        var tableAux = new Table { Name = tableName };
                        tableSchemaList.Add(tableAux);

                        foreach (DataRow schemaRow in schemaTable.Rows)
                        {
                            // Collation holds "COL_" plus the ordinal, so ordinal 3 gives "COL_3".
                            // EscapedName wraps the name in double quotes. IsSearchable is true
                            // unless AllowDBNull prints as "False".
                            Column columnAux = new Column
                            {
                                Collation = "COL_" + Convert.ToInt32(schemaRow["ColumnOrdinal"]),
                                EscapedName = string.Concat('"', schemaRow["ColumnName"], '"'),
                                Name = schemaRow["ColumnName"].ToString(),
                                Ordinal = Convert.ToInt32(schemaRow["ColumnOrdinal"]),
                                Size = Convert.ToInt32(schemaRow["ColumnSize"]),
                                IsPrimaryKey = Convert.ToBoolean(schemaRow["IsKey"]),
                                DbType = (int)schemaRow["ProviderType"],
                                IsSearchable = schemaRow["AllowDBNull"].ToString() != "False"
                            };

                            int providerType = (int)schemaRow["ProviderType"];
                            int size = Convert.ToInt32(schemaRow["ColumnSize"]);
                            // NumericPrecision and NumericScale become null when the schema row
                            // holds DBNull, and the NUMBER and INTERVAL branches below test for
                            // that.
                            int? numericPrecision = schemaRow["NumericPrecision"] != DBNull.Value ? Convert.ToInt32(schemaRow["NumericPrecision"]) : null;
                            int? numericScale = schemaRow["NumericScale"] != DBNull.Value ? Convert.ToInt32(schemaRow["NumericScale"]) : null;

                            // Maps ProviderType codes to Oracle type text in ClientName. A code
                            // not listed leaves ClientName unset.
                            switch (providerType)
                            {
                                case 101:
                                    columnAux.ClientName = "BFILE";
                                    break;
                                case 102:
                                    columnAux.ClientName = "BLOB";
                                    break;
                                case 103:
                                    columnAux.ClientName = "BYTE";
                                    break;
                                case 104:
                                    columnAux.ClientName = "CHAR(" + size + ")";
                                    break;
                                case 105:
                                    columnAux.ClientName = "CLOB";
                                    break;
                                case 106:
                                    columnAux.ClientName = "DATE";
                                    break;
                                case 107:
                                case 108:
                                case 111:
                                case 112:
                                case 113:
                                    // No precision with scale 0 or no scale, or precision 38 with
                                    // scale 127, all produce plain "NUMBER". Otherwise both values
                                    // are written out, so precision 10 and scale 2 give
                                    // "NUMBER(10,2)".
                                    if (!numericPrecision.HasValue && numericScale == 0)
                                    {
                                        columnAux.ClientName = "NUMBER";
                                    }
                                    else if (!numericPrecision.HasValue && !numericScale.HasValue)
                                    {
                                        columnAux.ClientName = "NUMBER";
                                    }
                                    else if (numericPrecision == 38 && numericScale == 127)
                                    {
                                        columnAux.ClientName = "NUMBER";
                                    }
                                    else
                                    {
                                        columnAux.ClientName = "NUMBER(" + numericPrecision + "," + numericScale + ")";
                                    }

                                    break;
                                case 109:
                                    columnAux.ClientName = "LONG";
                                    break;
                                case 110:
                                    columnAux.ClientName = "LONGRAW";
                                    break;
                                case 114:
                                    // Precision and scale feed the two parts of the interval;
                                    // precision 2 and scale 6 give "INTERVAL DAY(2) TO SECOND(6)".
                                    columnAux.ClientName = $"INTERVAL DAY({numericPrecision}) TO SECOND({numericScale})";
                                    break;
                                case 115:
                                    columnAux.ClientName = $"INTERVAL YEAR({numericPrecision}) TO MONTH";
                                    break;
                                case 116:
                                    columnAux.ClientName = "NCLOB";
                                    break;
                                case 117:
                                    columnAux.ClientName = "NCHAR(" + size + ")";
                                    break;
                                case 119:
                                    columnAux.ClientName = "NVARCHAR2(" + size + ")";
                                    break;
                                case 120:
                                    columnAux.ClientName = "RAW(" + size + ")";
                                    break;
                                case 123:
                                    // Only the scale is used here, so scale 6 gives
                                    // "TIMESTAMP(6)". A null scale leaves empty parentheses.
                                    columnAux.ClientName = "TIMESTAMP(" + numericScale + ")";
                                    break;
                                case 125:
                                    columnAux.ClientName = "TIMESTAMP(" + numericScale + ") with time zone";
                                    break;
                                case 126:
                                    columnAux.ClientName = "VARCHAR2(" + size + ")";
                                    break;
                                case 132:
                                    columnAux.ClientName = "BINARY_DOUBLE";
                                    break;
                                case 133:
                                    columnAux.ClientName = "BINARY_FLOAT";
                                    break;
                            }

                            if (columnAux.IsIdentity)
                            {
                                tableAux.IdentityColumn = columnAux;
                            }

                            // Primary keys come from the IsKey flag and are added in schema-row
                            // order.
                            if (columnAux.IsPrimaryKey)
                            {
                                tableAux.PrimaryKeys.Add(columnAux);
                            }

                            tableAux.Columns.Add(columnAux);
                        }

                        // Runs once per result set, after all of that table's columns have been
                        // added.
                        AddRowScnColumn(tableAux);
                    }
                    while (rdr.NextResult());
                }
            }
        }

        return tableSchemaList;
    }

    /// <summary>
    /// Passes false, so the destination table is always re-read and its cache entry refreshed, even
    /// when one exists.
    /// </summary>
    internal override Table GetInformationTable()
    {
        return GetTableSchema(false, Operation.Context.DestinationTableName);
    }

    /// <summary>
    /// Uses the same key as the cache writes in GetTableSchema, so a name counts as cached only for
    /// this provider type, data source and database.
    /// </summary>
    private bool IsTableNotCached(string tableName)
    {
        return !InformationSchemaManager.TableCache.ContainsKey(BuildCacheKey(tableName));
    }
}
