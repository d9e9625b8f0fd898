/*
 * Reads Oracle table metadata by running an empty-result query per table and turning the reader's
 * schema table into Table and Column objects with Oracle type definitions. LoadTable quotes the
 * requested names and can skip names already in the shared InformationSchemaManager cache. It then
 * calls ReadTableSchemas on one opened connection, indexes each table's columns by name, and
 * stores the tables in that cache under keys from BuildCacheKey. Each table gets an ORA_ROWSCN
 * column appended when the query did not return one. Reading and writing subset columns is passed
 * through to the Reader and Writer fields.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Dynamic;
using System.Linq;
using System.Linq.Expressions;
using GarbeNia;
using GarbeNia.Internal;
using GarbeNia.Internal.InformationSchema;

/// <summary>
/// Names are quoted with double quotes on each part, and cache keys include the connection's data
/// source and database, so the same table name on two databases gives two cache entries.
/// </summary>
internal class OracleSchemaReader : SubsetOperationBase
{
    /// <summary>
    /// Log entries are written before and after execution only when the BulkOperation has logging
    /// enabled; if ExecuteReader throws, the after-entry is not written. The caller owns the
    /// returned reader and must dispose it.
    /// </summary>
    public virtual DbDataReader ExecuteTrackedReader(DbCommand command, CommandBehavior behavior, BulkOperation bulk, int sourceOrdinal = 0)
    {
        if (bulk.IsLoggingEnabled())
        {
            bulk.LogCommandExecuting(command);
        }

        var dr = command.ExecuteReader(behavior);

        if (bulk.IsLoggingEnabled())
        {
            bulk.LogCommandExecuted(command, "SqlDataReader");
        }

        return dr;
    }

    /// <summary>
    /// Wraps the value in double quotes as it stands, so abc becomes "abc".
    /// </summary>
    internal override string FormatSubsetValue(string i)
    {
        return '"' + i + '"';
    }

    internal override string UnwrapSubsetName(string i)
    {
        return QuoteQualifiedName(i);
    }

    /// <summary>
    /// A name that already starts with a double quote is returned unchanged; otherwise each side of
    /// the dot is quoted, so HR.EMP becomes "HR"."EMP", and a name without a dot is quoted whole.
    /// </summary>
    internal static string QuoteQualifiedName(string i)
    {
        if (i.StartsWith_InvariantCulture_Core("\"")) return i;

        if (i.Contains("."))
        {
            var schema = i.Split('.')[0];
            var value = i.Split('.')[1];

            return "\"" + schema + "\"" + "." + "\"" + value + "\"";
        }

        return '"' + i + '"';
    }
    /// <summary>
    /// Returns the first table read, or null when no names remain; with checkIfExists true that
    /// includes the case where every name is already cached, so a cached table is not returned from
    /// here.
    /// </summary>
    internal Table LoadTable(bool checkIfExists, params string[] tableNames)
    {
        // Quoting first makes the names match the quoted form that BuildCacheKey puts into its
        // keys.
        tableNames = tableNames.Select(UnwrapSubsetName).ToArray();
        if (checkIfExists)
        {
            // Each BuildCacheKey call opens its own connection, so this filter opens one
            // connection per name.
            tableNames = tableNames.Where(i => !InformationSchemaManager.TableCache.ContainsKey(BuildCacheKey(i)))
                                   .ToArray();
        }

        if (!tableNames.Any()) return null;

        var dicT = new Dictionary<string, Table>();

        using (var connectionOpener = new ProviderConnectionOpener(CurrentOperation))
        {
            // ToDictionary throws when two tables share a Name, for example when EMP and "EMP" are
            // both requested, since both quote to "EMP".
            var schemaTables = ReadTableSchemas(connectionOpener, tableNames);

            // Table
            dicT = schemaTables.ToDictionary(i => i.Name);
        }

        // Table
        foreach (var kvp in dicT)
        {
            {
                var table = kvp.Value;

                foreach (var column in table.Columns)
                {
                    // A name already present in ColumnsByNameInsensitive is recorded in
                    // DuplicateNames, and the first column with that name keeps its place there.
                    table.ColumnsByName.Add(column.Name, column);
                    if (table.ColumnsByNameInsensitive.ContainsKey(column.Name))
                    {
                        table.DuplicateNames.Add(column.Name);
                    }
                    else
                    {
                        table.ColumnsByNameInsensitive.Add(column.Name, column);
                    }
                }

                if (!CurrentOperation.DisableInformationSchemaCache)
                {
                    var key = BuildCacheKey(table.Name);
                    // AddOrUpdate replaces any entry under the same key, so a reload overwrites
                    // earlier metadata.
                    InformationSchemaManager.TableCache.AddOrUpdate(key, table, (schemaKey, value) =>
                    {
                        return table;
                    });
                }
            }
        }

        // dicT holds at least one table here because each name yields at least one result set in
        // ReadTableSchemas; the first enumerated entry is returned.
        Table t;
        using (var de = dicT.GetEnumerator())
        {
            de.MoveNext();
            t = de.Current.Value;
        }

        return t;
    }
    /// <summary>
    /// Each query selects all columns with WHERE 1 = 0, so no rows come back but the schema does;
    /// CommandBehavior.KeyInfo asks the reader to fill key columns such as IsKey. The command runs
    /// inside the operation's transaction.
    /// </summary>
    internal List<Table> ReadTableSchemas(ProviderConnectionOpener connectionOpener, params string[] tableNames)
    {
        var returnTables = new List<Table>();

        foreach (var tableName in tableNames)
        {
            // The name goes into the SQL text as given; LoadTable passes names it has already
            // quoted.
            var cmdString = string.Format("SELECT * FROM {0} WHERE 1 = 0", tableName);

            using (var command = connectionOpener.Connection.CreateCommand())
            {
                command.Transaction = CurrentOperation.Transaction;
                command.CommandText = cmdString;

                using (var reader = ExecuteTrackedReader(command, CommandBehavior.KeyInfo, CurrentOperation, 0))
                {
                    // The do/while handles at least one result set, and each result set becomes
                    // its own Table carrying the same name.
                    do
                    {
                        var schemaTable = reader.GetSchemaTable_Core();

                        var table = new Table { Name = tableName };
                        returnTables.Add(table);

                        foreach (DataRow row in schemaTable.Rows)
                        {
                            // Despite its name, dataType holds the column size, which the CHAR,
                            // NCHAR, NVARCHAR2, RAW and VARCHAR2 definitions use; size 50 with
                            // code 126 gives VARCHAR2(50).
                            var dataType = Convert.ToInt32(row["ColumnSize"]);

                            var column = new Column
                            {
                                Alias = $"COL_{Convert.ToInt32(row["ColumnOrdinal"])}",
                                EscapedName = "\"" + row["ColumnName"] + "\"",
                                Name = row["ColumnName"].ToString(),
                                Ordinal = Convert.ToInt32(row["ColumnOrdinal"]),
                                Size = Convert.ToInt32(row["ColumnSize"]),
                                IsPrimaryKey = Convert.ToBoolean(row["IsKey"]),
                                IsIdentity = Convert.ToBoolean(row["IsIdentity"]),
                                DbType = (int)row["ProviderType"]
                            };

                            var oracleDbType = (int)row["ProviderType"];

                            // Precision and scale stay null when the schema row holds DBNull, and
                            // the NUMBER branch below tests for that null.
                            int? numericPrecision = null;
                            if (row["NumericPrecision"] != DBNull.Value)
                            {
                                numericPrecision = Convert.ToInt32(row["NumericPrecision"]);
                            }

                            int? numericScale = null;
                            if (row["NumericScale"] != DBNull.Value)
                            {
                                numericScale = Convert.ToInt32(row["NumericScale"]);
                            }

                            // A code not listed in this chain leaves TypeDefinition unset.
                            if (oracleDbType == 101)
                            {
                                column.TypeDefinition = "BFILE";
                            }
                            else if (oracleDbType == 102)
                            {
                                column.TypeDefinition = "BLOB";
                            }
                            else if (oracleDbType == 103)
                            {
                                column.TypeDefinition = "BYTE";
                            }
                            else if (oracleDbType == 104)
                            {
                                column.TypeDefinition = "CHAR(" + dataType + ")";
                            }
                            else if (oracleDbType == 105)
                            {
                                column.TypeDefinition = "CLOB";
                            }
                            else if (oracleDbType == 106)
                            {
                                column.TypeDefinition = "DATE";
                            }
                            else if (oracleDbType == 107 || oracleDbType == 111 || oracleDbType == 112 || oracleDbType == 113)
                            {
                                // Precision null with scale 0 or null, or precision 38 with scale
                                // 127, gives plain NUMBER; any other pair is written out, so
                                // precision 10 and scale 2 give NUMBER(10,2).
                                if (numericPrecision == null && numericScale == 0)
                                {
                                    column.TypeDefinition = "NUMBER";
                                }
                                else if (numericPrecision == null && numericScale == null)
                                {
                                    column.TypeDefinition = "NUMBER";
                                }
                                else if (numericPrecision == 38 && numericScale == 127)
                                {
                                    column.TypeDefinition = "NUMBER";
                                }
                                else
                                {
                                    column.TypeDefinition = $"NUMBER({numericPrecision},{numericScale})";
                                }
                            }
                            else if (oracleDbType == 109)
                            {
                                column.TypeDefinition = "LONG";
                            }
                            else if (oracleDbType == 110)
                            {
                                column.TypeDefinition = "LONGRAW";
                            }
                            else if (oracleDbType == 114)
                            {
                                column.TypeDefinition = $"INTERVAL DAY({numericPrecision}) TO SECOND({numericScale})";
                            }
                            else if (oracleDbType == 115)
                            {
                                column.TypeDefinition = $"INTERVAL YEAR({numericPrecision}) TO MONTH";
                            }
                            else if (oracleDbType == 116)
                            {
                                column.TypeDefinition = "NCLOB";
                            }
                            else if (oracleDbType == 117)
                            {
                                column.TypeDefinition = "NCHAR(" + dataType + ")";
                            }
                            else if (oracleDbType == 119)
                            {
                                column.TypeDefinition = "NVARCHAR2(" + dataType + ")";
                            }
                            else if (oracleDbType == 120)
                            {
                                column.TypeDefinition = "RAW(" + dataType + ")";
                            }
                            else if (oracleDbType == 123)
                            {
                                // The fractional-second digits come from the scale, so scale 6
                                // gives TIMESTAMP(6).
                                column.TypeDefinition = "TIMESTAMP(" + numericScale + ")";
                            }
                            else if (oracleDbType == 126)
                            {
                                column.TypeDefinition = "VARCHAR2(" + dataType + ")";
                            }
                            else if (oracleDbType == 132)
                            {
                                column.TypeDefinition = "BINARY_DOUBLE";
                            }
                            else if (oracleDbType == 133)
                            {
                                column.TypeDefinition = "BINARY_FLOAT";
                            }

                            // When several columns report IsIdentity, the last one read becomes
                            // IdentityColumn.
                            if (column.IsIdentity)
                            {
                                table.IdentityColumn = column;
                            }
                            if (column.IsPrimaryKey)
                            {
                                table.PrimaryKeys.Add(column);
                            }

                            table.Columns.Add(column);
                        }

                        // Added after the result set's own columns, so it comes last in
                        // table.Columns.
                        AddRowScnColumn(table);
                    } while (reader.NextResult());
                }
            }
        }

        return returnTables;
    }

    internal override Table GetSubsetTable()
    {
        // Passing false skips the cache filter, so the target table is read from the database even
        // when it is already cached.
        return LoadTable(false, CurrentOperation.Context.TargetName);
    }

    internal string ExtractTableName(string q)
    {
        // Every double quote is removed and the part after the dot is returned, so "HR"."EMP"
        // gives EMP; a name without a dot is returned whole.
        q = q.Replace("\"", "");

        if (!q.Contains("."))
        {
            return q;
        }

        return q.Split('.')[1];
    }

    internal override BulkExecutor TargetContext
    {
        get
        {
            return Writer;
        }
    }

    internal override List<BulkContext> GetSubsetColumns()
    {
        return Reader.Execute(CurrentOperation);
    }
    internal override void SetSubsetColumns(List<BulkContext> commandText)
    {
        Writer.Execute(commandText);
    }

    internal override void Run()
    {
    }

    internal override string GetSubsetName()
    {
        // The subset name is the target's cache key, which includes the connection's data source
        // and database.
        return BuildCacheKey(CurrentOperation.Context.TargetName);
    }

    /// <summary>
    /// Opens and disposes a connection to read DataSource and Database; with DataSource ORCL,
    /// Database X and name emp the key is the runtime type's full name followed by ;ORCL.X."emp".
    /// Using GetType() gives a subclass its own prefix.
    /// </summary>
    internal virtual string BuildCacheKey(string q)
    {
        using (var connectionOpener = new ProviderConnectionOpener(CurrentOperation))
        {
            var conn = connectionOpener.Connection;
            return GetType().FullName
                   + ";"
                   + conn.DataSource
                   + "."
                   + conn.Database
                   + "."
                   + UnwrapSubsetName(q);
        }
    }

    internal override string ComposeSubsetName(string q, string q2)
    {
        // The first part is trimmed and quoted unless it already starts with a quote, while the
        // second is appended as given, so " HR " and EMP give "HR".EMP.
        q = q.Trim();
        return ((q.StartsWith_InvariantCulture_Core("\"")) ? q : "\"" + q + "\"")
               + "."
               + q2;
    }

    public void AddRowScnColumn(Table table)
    {
        var columnName = "ORA_ROWSCN";

        // The name test is an exact, case-sensitive comparison, so a column already named
        // ORA_ROWSCN is not added twice.
        if (table.Columns.All(i => i.Name != columnName))
        {
            table.Columns.Add(new Column
            {
                Alias = "COL_" + columnName,
                EscapedName = '"' + columnName + '"',
                Name = columnName,
                Ordinal = 0x7ffffffe,
                DbType = 113
            });
        }
    }

    /// <summary>
    /// Each OracleSchemaReader creates its own writer and reader; TargetContext and
    /// SetSubsetColumns use Writer, while GetSubsetColumns uses Reader.
    /// </summary>
    internal OracleBulkProvider Writer = new OracleBulkProvider();
    internal BulkOperationRunner2 Reader = new BulkOperationRunner2();
}
