/*
 * Reads a table's column metadata with a query that returns no rows, and turns each result set's
 * schema into a Table with columns, primary keys, an identity column and a type string built from
 * the provider type code. LoadTable quotes the names and can skip names already cached, then reads
 * the schemas, fills the per-table name lookups and stores each table in the shared
 * InformationSchemaManager.TableCache under the key from GetCacheKey. Batch reading and writing
 * are handed to the recordReader and recordWriter fields.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using GarbeNia;
using GarbeNia.Internal;
using GarbeNia.Internal.InformationSchema;

internal class OracleSchemaReader : BulkSubsetOperationBase
{
    /// <summary>
    /// The command is logged before and after it runs only when SQL timing is enabled; if
    /// ExecuteReader throws, the after-log is not written and the exception reaches the caller.
    /// </summary>
    public virtual DbDataReader ExecuteTrackedReader(DbCommand command, CommandBehavior behavior, BulkOperation context, int timeout = 0)
    {
        if(context.IsSqlTimingEnabled())
            context.LogExecutingCommand(command);

        var dr = command.ExecuteReader(behavior);

        if(context.IsSqlTimingEnabled())
            context.LogExecutedCommand(command, "SqlDataReader");

        return dr;
    }

    internal override string QuoteName(string name)
    {
        return '"' + name + '"';
    }

    internal override string ToSubsetTableName(string name)
    {
        return QuoteQualifiedName(name);
    }

    /// <summary>
    /// A name that already starts with a double quote is returned unchanged. A dotted name is
    /// quoted part by part, so dbo.Users becomes "dbo"."Users", and a plain name such as Users
    /// becomes "Users".
    /// </summary>
    internal static string QuoteQualifiedName(string name)
    {
        if(name.StartsWith_InvariantCulture_Core("\""))
            return name;
            
        if(name.Contains("."))
        {
            // Only the parts before and after the first dot are used.
            var schemaName = name.Split('.')[0];
            var objectName = name.Split('.')[1];
            return '"' + schemaName + '"' + '.' + '"' + objectName + '"';
        }
        return '"' + name + '"';
    }

    /// <summary>
    /// Returns null when no names remain. This can happen when the list is empty, or when useCache
    /// removes every name because its cache key is already present.
    /// </summary>
    internal Table LoadTable(bool useCache, params string[] names)
    {
        // Names are quoted first so that the filter, the queries and the dictionary keys all see
        // the same form.
        names = names.Select(t => ToSubsetTableName(t)).ToArray();

        if(useCache)
            names = names.Where(t => FilterTableNameValue(t)).ToArray();

        if(names.Length == 0)
            return null;

        var informationSchemas = new Dictionary<string, Table>();

        using (EntityConnectionSetup connection = new EntityConnectionSetup(this.Operation))
        {
            var listT = ReadTableSchemas(connection, names);
            // The tables are keyed by their quoted name, so two arguments that quote to the same
            // name make ToDictionary throw.
            informationSchemas = listT.ToDictionary(t => t.Name);
        }

        foreach( var keyValue in informationSchemas)
        {
            var tableName = keyValue.Key;
            var informationSchema = keyValue.Value;

            foreach(var itemColumn in informationSchema.Columns)
            {
                // ColumnsDictionary.Add throws if two columns share an exact name. Names that
                // collide only under the insensitive dictionary's comparer are recorded in
                // DuplicateColumnNames, and the first such column stays in the lookup.
                informationSchema.ColumnsDictionary.Add(itemColumn.Name, itemColumn);
                if(informationSchema.ColumnsDictionaryInsensitive.ContainsKey(itemColumn.Name))
                    informationSchema.DuplicateColumnNames.Add(itemColumn.Name);
                else
                    informationSchema.ColumnsDictionaryInsensitive.Add(itemColumn.Name, itemColumn);
            }

            if(!this.Operation.DisableInformationSchemaCache)
            {
                var tableNameWithOwner = GetCacheKey(informationSchema.Name);
                // AddOrUpdate replaces any entry already stored under the key, so the freshly read
                // schema wins.
                InformationSchemaManager.TableCache.AddOrUpdate(tableNameWithOwner, informationSchema, (key, value) => informationSchema);
            }
        }

        // With several names, only the first table in the dictionary is returned, although every
        // table has been cached.
        return informationSchemas.First().Value;
    }

    internal List<Table> ReadTableSchemas(EntityConnectionSetup transaction, params string[] names)
    {
        var tables = new List<Table>();

        foreach(string name in names)
        {
            using (var command = transaction.Connection.CreateCommand())
            {
                command.Transaction = this.Operation.Transaction;
                // The condition 1 = 0 makes the query return no rows, so only the result schema is
                // read. CommandBehavior.KeyInfo asks the provider to fill in key metadata such as
                // IsKey.
                command.CommandText = string.Format("SELECT * FROM {0} WHERE 1 = 0", name);
                using (var r = ExecuteTrackedReader(command, CommandBehavior.KeyInfo, this.Operation))
                {
                    // One Table is built for each result set, and every one of them carries the
                    // same name.
                    do
                    {
                        var dt = r.GetSchemaTable_Core();

                        var table = new Table { Name = name };
                        tables.Add(table);
                        foreach (DataRow row in dt.Rows)
                        {
                            // A DBNull precision or scale becomes a null int?, which the NUMBER
                            // branch below relies on.
                            int? numericPrecision = row["NumericPrecision"] == DBNull.Value ? default(int?) : Convert.ToInt32(row["NumericPrecision"]);
                            int? numericScale = row["NumericScale"] != DBNull.Value ? Convert.ToInt32(row["NumericScale"]) : default(int?);
                            var providerType = (int)row["ProviderType"];
                            var size = Convert.ToInt32(row["ColumnSize"]);

                            // clrTypeName is built from the ordinal, so column 3 gets COL_3. The
                            // escaped name wraps the raw column name in double quotes.
                            var column = new Column {
                                clrTypeName = "COL_" + Convert.ToInt32(row["ColumnOrdinal"]),
                                EscapedName = '"' + row["ColumnName"].ToString() + '"',
                                Name = row["ColumnName"].ToString(),
                                Ordinal = Convert.ToInt32(row["ColumnOrdinal"]),
                                Size = Convert.ToInt32(row["ColumnSize"]),
                                IsPrimaryKey = Convert.ToBoolean(row["IsKey"]),
                                IsIdentity = Convert.ToBoolean(row["IsIdentity"]),
                                DbType = (int)row["ProviderType"]
                            };

                            // tableSchema is the SQL type text chosen from the provider type code.
                            // Codes that land in an empty branch, or that match no branch, leave
                            // tableSchema unset.
                            if (providerType == 101)
                                column.tableSchema = "BFILE";
                            else if (providerType == 102)
                                column.tableSchema = "BLOB";
                            else if (providerType == 103)
                                column.tableSchema = "BYTE";
                            else if (providerType == 104)
                                column.tableSchema = "CHAR(" + size + ")";
                            else if (providerType == 105)
                                column.tableSchema = "CLOB";
                            else if (providerType == 106)
                                column.tableSchema = "DATE";
                            else if (providerType == 107 || providerType == 111 || providerType == 112 || providerType == 113)
                            {
                                // A plain NUMBER is written when the precision is missing and the
                                // scale is 0 or missing, and also for precision 38 with scale 127.
                                // Any other pair is written in full, so precision 10 and scale 2
                                // give NUMBER(10,2).
                                if (!numericPrecision.HasValue && numericScale == 0)
                                {
                                    column.tableSchema = "NUMBER";
                                }
                                else
                                {
                                    if (!numericPrecision.HasValue && !numericScale.HasValue)
                                    {
                                        column.tableSchema = "NUMBER";
                                    }
                                    else
                                    {
                                        if (numericPrecision == 38 && numericScale == 127)
                                        {
                                            column.tableSchema = "NUMBER";
                                        }
                                        else
                                            column.tableSchema = "NUMBER(" + numericPrecision + "," + numericScale + ")";
                                    }
                                }
                            }
                            else if (providerType == 108)
                            {
                                // nop
                            }
                            else if (providerType == 109)
                                column.tableSchema = "LONG";
                            else if (providerType == 110)
                                column.tableSchema = "LONGRAW";
                            else if (providerType == 114)
                                column.tableSchema = "INTERVAL DAY(" + numericPrecision + ") TO SECOND(" + numericScale + ")";
                            else if (providerType == 115)
                                column.tableSchema = "INTERVAL YEAR(" + numericPrecision + ") TO MONTH";
                            else if (providerType == 116)
                                column.tableSchema = "NCLOB";
                            else if (providerType == 117)
                                column.tableSchema = "NCHAR(" + size + ")";
                            else if (providerType == 119)
                                column.tableSchema = "NVARCHAR2(" + size + ")";
                            else if (providerType == 120)
                                column.tableSchema = "RAW(" + size + ")";
                            else if (providerType == 121 || providerType == 122)
                            {
                                // nop
                            }
                            else if (providerType == 123)
                                column.tableSchema = "TIMESTAMP(" + numericScale + ")";
                            else if (providerType == 124 || providerType == 125)
                            {
                                // nop
                            }
                            else if (providerType == 126)
                                column.tableSchema = "VARCHAR2(" + size + ")";
                            else if (providerType == 127 || providerType == 128 || providerType == 129 || providerType == 130)
                            {
                                // nop
                            }
                            else if (providerType == 132)
                                column.tableSchema = "BINARY_DOUBLE";
                            else if (providerType == 133)
                                column.tableSchema = "BINARY_FLOAT";

                            // If several columns are identity columns, the last one read is kept.
                            if (column.IsIdentity)
                                table.IdentityColumn = column;

                            if (column.IsPrimaryKey)
                                table.PrimaryKeys.Add(column);

                            table.Columns.Add(column);
                        }

                        // The ORA_ROWSCN column is added to every table read here, after its real
                        // columns.
                        AddRowScnColumn(table);
                    } while (r.NextResult());
                }
            }
        }

        return tables;
    }

    internal override Table GetTable()
    {
        return LoadTable(false, Operation.Context.MappedName);
    }

    /// <summary>
    /// Quotes are stripped before splitting, so "HR"."EMP" becomes HR.EMP and then EMP. A name with
    /// no dot is returned without its quotes.
    /// </summary>
    internal string GetUnqualifiedName(string value)
    {
        value = value.Replace("\"", "");
        if(!value.Contains("."))
            return value;
        return value.Split('.')[1];
    }

    internal override BulkOperationExecutor Context
    {
        get { return recordWriter; }
    }

    internal override List<BulkBatch> GetColumns()
    {
        return recordReader.Execute(Operation);
    }

    internal override void SetColumns(List<BulkBatch> columns)
    {
        recordWriter.Execute(columns);
    }

    internal override void Initialize()
    {
        // nop
    }

    internal override string GetSchemaName()
    {
        return GetCacheKey(Operation.Context.MappedName);
    }

    /// <summary>
    /// A new EntityConnectionSetup is opened on every call, so filtering or caching several names
    /// opens one per name. The key joins the type's full name, the data source, the database and
    /// the quoted table name.
    /// </summary>
    internal virtual string GetCacheKey(string tableName)
    {
        using (var transaction = new EntityConnectionSetup(this.Operation))
        {
            var connection = transaction.Connection;
            return GetType().FullName + ";" + connection.DataSource + "." + connection.Database + "." + ToSubsetTableName(tableName);
        }
    }

    internal override string BuildQualifiedName(string key, string value)
    {
        key = key.Trim();
        // The key is trimmed and quoted unless it already starts with a quote. The value is
        // appended as given, so " HR " and EMP give "HR".EMP.
        return (key.StartsWith_InvariantCulture_Core("\"") ? key : '"' + key + '"') + "." + value;
    }

    public void AddRowScnColumn(Table table)
    {
        var name = "ORA_ROWSCN";
        // The check compares names exactly, so an existing column named ORA_ROWSCN prevents a
        // duplicate.
        if (table.Columns.All(t => t.Name != name))
        {
            // Ordinal int.MaxValue - 1 is larger than any real column ordinal. DbType 113 is one
            // of the codes that ReadTableSchemas maps to NUMBER.
            table.Columns.Add(new Column { clrTypeName = "COL_" + name, EscapedName = '"' + name + '"', Name = name, Ordinal = int.MaxValue - 1, DbType = 113 });
        }

    }

    /// <summary>
    /// This writer is also exposed through the Context property and used by SetColumns.
    /// </summary>
    internal OracleBulkProvider recordWriter = new OracleBulkProvider();
    internal BulkOperationRunner recordReader = new BulkOperationRunner();

    /// <summary>
    /// Returns true only for names whose cache key is not yet in TableCache, so LoadTable queries
    /// just those names when useCache is set.
    /// </summary>
    private bool FilterTableNameValue(string name)
    {
        return !InformationSchemaManager.TableCache.ContainsKey(GetCacheKey(name));
    }
}
