/*
 * Reads Oracle table metadata by running a zero-row SELECT per table name with key info, turning
 * each schema row into a Column with an Oracle type string, and caching the resulting Table
 * objects. GetTable calls LoadTable2, which normalizes names, optionally drops names already
 * cached, opens a connection and calls ReadTableSchemas. That method runs each query through
 * ExecuteTrackedReader, so timing logs wrap the execution. LoadTable2 then fills each table's
 * column dictionaries and, unless the operation disables the schema cache, stores each table under
 * a key from GetCacheKey built from the connection's data source and database.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using GarbeNia;
using GarbeNia.Internal;
using GarbeNia.Internal.InformationSchema;

/// <summary>
/// Internal use only.
/// </summary>
internal class OracleTableSchemaReader : OracleSchemaReader
{
    /// <summary>
    /// Internal use only.
    /// </summary>
    /// <param name="command">Command to execute.</param>
    /// <param name="behavior">Returned rows behavior.</param>
    /// <param name="context">BulkOperation context.</param>
    /// <param name="commandTimeout">Command Timeout.</param>
    public override DbDataReader ExecuteTrackedReader(DbCommand command, CommandBehavior behavior, BulkOperation context, int commandTimeout = 0)
    {
        // Logging happens only when SQL timing is enabled on the context. The executing entry is
        // written before the reader opens and the executed entry after, so a failure produces an
        // executing entry followed by a failed one.
        try
        {
            if (context.IsSqlTimingEnabled())
            {
                context.LogExecutingCommand(command);
            }

            var result = command.ExecuteReader(behavior);

            if (context.IsSqlTimingEnabled())
            {
                context.LogExecutedCommand(command, "SqlDataReader");
            }

            return result;
        }
        catch (DbException ex)
        {
            if (context.IsSqlTimingEnabled())
            {
                context.LogFailedCommand(ex);
            }

            // Only DbException is logged here; other exception types pass through unlogged. The
            // bare throw rethrows without resetting the stack trace.
            throw;
        }
    }

    /// <summary>
    /// Internal use only.
    /// </summary>
    public OracleTableSchemaReader()
    {
        recordWriter = new AppenderCommandExecutor();
        recordReader = new OracleDefaultOptions();
    }

    /// <summary>
    /// Internal use only.
    /// </summary>
    internal override string GetCacheKey(string name)
    {
        // A connection is opened just to read DataSource and Database, and disposed before
        // returning. Each call therefore costs one open, which LoadTable2 pays once per name when
        // filtering by cache and once per table when storing.
        using (var connection = new FactoryOpenSetup(Operation))
        {
            var dbConnection = connection.Connection;
            // For data source "srv", database "db" and subset name N, the key is the full type
            // name, then ";srv.db.", then N. The same table reached through another data source or
            // database gets a separate entry.
            return GetType().FullName + ";" + dbConnection.DataSource + "." + dbConnection.Database + "." + ToSubsetTableName(name);
        }
    }

    /// <summary>
    /// Internal use only.
    /// </summary>
    /// <param name="useCache">Determine if the cache should be used.</param>
    /// <param name="objects">Objects.</param>
    internal Table LoadTable2(bool useCache, params string[] objects)
    {
        // Names are normalized first, so the cache check and ReadTableSchemas both work on the
        // subset form.
        objects = objects.Select(ToSubsetTableName).ToArray();

        if (useCache)
        {
            // Names whose key is already in the shared cache are dropped, so only uncached tables
            // are queried.
            objects = objects.Where(i => !GarbeNia.InformationSchemaManager.TableCache.ContainsKey(GetCacheKey(i))).ToArray();
        }

        if (objects.Length == 0)
        {
            // Null is returned when nothing is left to load, including when every requested table
            // was already cached; the cached Table is not returned here.
            return null;
        }

        var tables = new Dictionary<string, Table>();
        using (var coreConnection = new FactoryOpenSetup(Operation))
        {
            var informationTables = ReadTableSchemas(coreConnection, objects);
            // ToDictionary keys tables by Name and throws ArgumentException if two loaded tables
            // share a name.
            tables = informationTables.ToDictionary(i => i.Name);
        }
        foreach (var informationTable in tables)
        {
            foreach (var informationColumn in informationTable.Value.Columns)
            {
                // Add throws if the same exact name is already in ColumnsDictionary.
                informationTable.Value.ColumnsDictionary.Add(informationColumn.Name, informationColumn);

                // A name already in the insensitive dictionary is recorded in DuplicateColumnNames
                // instead of being added, so the first column with that name stays the one found
                // there.
                if (informationTable.Value.ColumnsDictionaryInsensitive.ContainsKey(informationColumn.Name))
                {
                    informationTable.Value.DuplicateColumnNames.Add(informationColumn.Name);
                }
                else
                {
                    informationTable.Value.ColumnsDictionaryInsensitive.Add(informationColumn.Name, informationColumn);
                }
            }

            if (!Operation.DisableInformationSchemaCache)
            {
                var key = GetCacheKey(informationTable.Value.Name);
                // AddOrUpdate replaces any existing entry, so a reload overwrites what was cached
                // for that key.
                GarbeNia.InformationSchemaManager.TableCache.AddOrUpdate(key, informationTable.Value, (k, v) => informationTable.Value);
            }
        }
        // Only the first dictionary entry is returned; the other loaded tables reach callers only
        // through the cache.
        return tables.First().Value;
    }

    /// <summary>
    /// Internal use only.
    /// </summary>
    internal List<Table> ReadTableSchemas(FactoryOpenSetup con, params string[] objects)
    {
        var realTables = new List<Table>();
        for (var index = 0; index < objects.Length; index++)
        {
            // WHERE 1 = 0 returns no rows, so the reader yields column metadata only. The GUID
            // comment makes each command text unique.
            var query = "-- {Guid.NewGuid}\r\nSELECT * FROM {0} WHERE 1 = 0";

            var commandText = string.Format(query.Replace("{Guid.NewGuid}", Guid.NewGuid().ToString()), objects[index]);

            using (var cmd = con.Connection.CreateCommand())
            {
                cmd.Transaction = Operation.Transaction;
                cmd.CommandText = commandText;

                // KeyInfo asks the provider for key metadata, which is what fills the IsKey column
                // read below.
                var dataReader = ExecuteTrackedReader(cmd, CommandBehavior.KeyInfo, Operation, 0);
                try
                {
                    var isDataReader = true;
                    // Every result set the reader returns produces its own Table, each named after
                    // the current object.
                    while (isDataReader)
                    {
                        var table = dataReader.GetSchemaTable_Core();
                        var informationTable = new Table() { Name = objects[index] };
                        realTables.Add(informationTable);
                        foreach (DataRow row in table.Rows)
                        {
                            var columnType = (int)row["ProviderType"];

                            // For ordinal 3, clrTypeName becomes "COL_3". For column name ID,
                            // EscapedName becomes the name wrapped in double quotes. isUpdatable
                            // is false only when AllowDBNull reads as the text "False", meaning a
                            // non-nullable column.
                            var column = new Column()
                            {
                                clrTypeName = "COL_" + Convert.ToInt32(row["ColumnOrdinal"]),
                                EscapedName = '"' + row["ColumnName"].ToString() + '"',
                                Name = row["ColumnName"].ToString(),
                                Ordinal = Convert.ToInt32(row["ColumnOrdinal"]),
                                Size = Convert.ToInt32(row["ColumnSize"]),
                                IsPrimaryKey = Convert.ToBoolean(row["IsKey"]),
                                DbType = (int)row["ProviderType"],
                                isUpdatable = row["AllowDBNull"].ToString() != "False"
                            };
                            var size = Convert.ToInt32(row["ColumnSize"]);
                            // DBNull precision or scale becomes null. string.Format and
                            // concatenation then render that null as empty text in the type
                            // strings below.
                            var precision = row["NumericPrecision"] == DBNull.Value ? (int?)null : Convert.ToInt32(row["NumericPrecision"]);
                            var scale = row["NumericScale"] != DBNull.Value ? Convert.ToInt32(row["NumericScale"]) : (int?)null;

                            // Provider codes not matched by any branch leave tableSchema unset on
                            // the column.
                            if (columnType == 101)
                            {
                                column.tableSchema = "BFILE";
                            }
                            else if (columnType == 102)
                            {
                                column.tableSchema = "BLOB";
                            }
                            else if (columnType == 103)
                            {
                                column.tableSchema = "BYTE";
                            }
                            else if (columnType == 104)
                            {
                                column.tableSchema = "CHAR(" + size + ")";
                            }
                            else if (columnType == 105)
                            {
                                column.tableSchema = "CLOB";
                            }
                            else if (columnType == 106)
                            {
                                column.tableSchema = "DATE";
                            }
                            else if (columnType == 107 ||
                                     columnType == 108 ||
                                     columnType == 111 ||
                                     columnType == 112 ||
                                     columnType == 113
                                  )
                            {
                                // A precision of null with scale 0 or null, or precision 38 with
                                // scale 127, gives plain NUMBER. Precision 10 with scale 2 gives
                                // "NUMBER(10,2)".
                                if (precision == null && scale == 0)
                                {
                                    column.tableSchema = "NUMBER";
                                }
                                else if (precision == null && scale == null)
                                {
                                    column.tableSchema = "NUMBER";
                                }
                                else if (precision == 38 && scale == 127)
                                {
                                    column.tableSchema = "NUMBER";
                                }
                                else
                                {
                                    column.tableSchema = "NUMBER(" + precision + "," + scale + ")";
                                }
                            }
                            else if (columnType == 109)
                            {
                                column.tableSchema = "LONG";
                            }
                            else if (columnType == 110)
                            {
                                column.tableSchema = "LONGRAW";
                            }
                            else if (columnType == 114)
                            {
                                // Precision 2 with scale 6 gives "INTERVAL DAY(2) TO SECOND(6)".
                                column.tableSchema = string.Format("INTERVAL DAY({0}) TO SECOND({1})", precision, scale);
                            }
                            else if (columnType == 115)
                            {
                                column.tableSchema = string.Format("INTERVAL YEAR({0}) TO MONTH", precision);
                            }
                            else if (columnType == 116)
                            {
                                column.tableSchema = "NCLOB";
                            }
                            else if (columnType == 117)
                            {
                                column.tableSchema = "NCHAR(" + size + ")";
                            }
                            else if (columnType == 119)
                            {
                                column.tableSchema = "NVARCHAR2(" + size + ")";
                            }
                            else if (columnType == 120)
                            {
                                column.tableSchema = "RAW(" + size + ")";
                            }
                            else if (columnType == 123)
                            {
                                // Timestamps take their fractional digits from scale, so scale 6
                                // gives "TIMESTAMP(6)".
                                column.tableSchema = "TIMESTAMP(" + scale + ")";
                            }
                            else if (columnType == 125)
                            {
                                column.tableSchema = "TIMESTAMP(" + scale + ") with time zone";
                            }
                            else if (columnType == 126)
                            {
                                column.tableSchema = "VARCHAR2(" + size + ")";
                            }
                            else if (columnType == 132)
                            {
                                column.tableSchema = "BINARY_DOUBLE";
                            }
                            else if (columnType == 133)
                            {
                                column.tableSchema = "BINARY_FLOAT";
                            }

                            if (column.IsIdentity)
                            {
                                informationTable.IdentityColumn = column;
                            }

                            // Primary keys are collected in ordinal order as the schema rows
                            // arrive.
                            if (column.IsPrimaryKey)
                            {
                                informationTable.PrimaryKeys.Add(column);
                            }

                            informationTable.Columns.Add(column);
                        }

                        AddRowScnColumn(informationTable);

                        // The loop ends when NextResult reports no further result set.
                        isDataReader = dataReader.NextResult();
                    }
                }
                finally
                {
                    // The reader is disposed even when mapping a row throws, before the command
                    // itself is disposed.
                    if (dataReader != null)
                        dataReader.Dispose();
                }
            }
        }
        return realTables;
    }

    /// <summary>
    /// Internal use only.
    /// </summary>
    internal override Table GetTable()
    {
        // The cache is bypassed, so the mapped table is always queried. The result is cached
        // afterwards unless caching is disabled.
        var tables = LoadTable2(false, Operation.Context.MappedName);

        return tables;
    }
}
