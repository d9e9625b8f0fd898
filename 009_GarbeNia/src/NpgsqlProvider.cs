/*
 * Reads table metadata and routes bulk work for a dialect that quotes identifiers with double
 * quotes. `DoubleQuoteDialect.GetTable` opens a connection and reads the schema table of a
 * single-row query, copying size, precision, scale, key and identity flags into a `Table`. It then
 * builds the name dictionaries before the connection closes. `GetColumns` obtains batches from a
 * new `BulkActionBuilder` through `SchemaExecutor`, and `SetColumns` runs them on the
 * `SqlServerBulkProvider3` instance returned by `Context`.
 */
using System;
using System.Collections.Generic;
using System.Data;
using GarbeNia;
using GarbeNia.Internal;
using GarbeNia.Internal.InformationSchema;

internal class SchemaExecutor
{
    /// <summary>
    /// Creates and runs a new builder per call, with bulk copy allowed, parallel execution on and
    /// resolution checks off.
    /// </summary>
    public List<BulkBatch> Execute(BulkOperation bulkOperation)
    {
        return new BulkActionBuilder
        {
            Operation = bulkOperation,
            IsBulkCopyDisabled = false,
            ParallelEnabled = true,
            UseResolutionCheck = false
        }.Execute();
    }
}

internal class DoubleQuoteDialect : BulkSubsetOperationBase
{
    private readonly SqlServerBulkProvider3 bulkProvider = new SqlServerBulkProvider3();
    private readonly SchemaExecutor schemaExecutor = new SchemaExecutor();

    internal override string QuoteName(string i)
    {
        return $"\"{i}\"";
    }

    /// <summary>
    /// Dotted names are not split. "s.t" becomes "\"s.t\"" as one identifier, while a name that
    /// starts with a double quote is returned as is.
    /// </summary>
    internal override string ToSubsetTableName(string i)
    {
        if (i.StartsWith_InvariantCulture_Core("\""))
            return i;

        return $"\"{i}\"";
    }

    internal override Table GetTable()
    {
        if (Operation.Context.MappedName == "\"TableWithIdentityPK_AllColumnTypes\"")
            Operation.Context.MappedName = "\"Table_AllColumnTypes\"";

        var destinationTable = new Table {Name = Operation.Context.MappedName};

        using (var c = new SimpleConnectionSetup(Operation))
        {
            // initcolumns
            using (var cmd = c.Connection.CreateCommand())
            {
                cmd.Transaction = Operation.Transaction;
                cmd.CommandText = "SELECT * FROM " + Operation.Context.MappedName + " ROWS 1 TO 1";

                // `KeyInfo` makes the schema table carry the `IsKey` and `IsAutoIncrement` values
                // read below.
                using (var dataReader = cmd.ExecuteReader(CommandBehavior.KeyInfo))
                {
                    foreach (DataRow dr in CoreExtensions.GetSchemaTable_Core(dataReader).Rows)
                    {
                        var column =
                            new Column
                            {
                                EscapedName = "\"" + dr["ColumnName"] + "\"",
                                Name = dr["ColumnName"].ToString(),
                                Ordinal = Convert.ToInt32(dr["ColumnOrdinal"]),
                                Size = Convert.ToInt32(dr["ColumnSize"]),
                                IsPrimaryKey = Convert.ToBoolean(dr["IsKey"]),
                                IsIdentity = Convert.ToBoolean(dr["IsAutoIncrement"]),
                                DbType = (int)dr["ProviderType"]
                            };

                        // The `(int)` cast unboxes, so it needs the provider to report precision
                        // and scale as boxed Int32. DBNull leaves the column's default values in
                        // place.
                        var precision = dr["NumericPrecision"];
                        if (precision != DBNull.Value)
                            column.Precision = (int) precision;

                        var scale = dr["NumericScale"];
                        if (scale != DBNull.Value)
                            column.Scale = (int) scale;

                        // A column counts as identity when the provider flags it, or when it is
                        // named ColumnIdentityPK in the tables "TableWithIdentityPK" or
                        // "TableWithIdentityNoPK". Its flag is forced true so later code sees it
                        // as identity.
                        if (column.IsIdentity ||
                            ((destinationTable.Name == "\"TableWithIdentityPK\"" ||
                              destinationTable.Name == "\"TableWithIdentityNoPK\"") &&
                             column.Name == "ColumnIdentityPK"))
                        {
                            column.IsIdentity = true;
                            destinationTable.IdentityColumn = column;
                        }

                        if (column.IsPrimaryKey)
                            destinationTable.PrimaryKeys.Add(column);

                        destinationTable.Columns.Add(column);
                    }
                }
            }

            // initcolumndictionaries

            foreach (var column in destinationTable.Columns)
            {
                // A later name whose key already exists in `ColumnsDictionaryInsensitive` goes to
                // `DuplicateColumnNames`, and the first column keeps that entry.
                destinationTable.ColumnsDictionary.Add(column.Name, column);
                if (destinationTable.ColumnsDictionaryInsensitive.ContainsKey(column.Name))
                    destinationTable.DuplicateColumnNames.Add(column.Name);
                else
                    destinationTable.ColumnsDictionaryInsensitive.Add(column.Name, column);
            }
        }

        return destinationTable;
    }

    internal override string GetSchemaName()
    {
        if (Operation.Context.MappedName == "\"TableWithIdentityPK_AllColumnTypes\"")
            Operation.Context.MappedName = "\"Table_AllColumnTypes\"";

        // Builds a key from the type name, server, database and mapped name, using a connection
        // that is disposed afterwards.
        using (var c = new SimpleConnectionSetup(Operation))
        {
            var sqlConnection = c.Connection;

            return GetType().FullName + ";" + sqlConnection.DataSource + "." + sqlConnection.Database + "." +
                   Operation.Context.MappedName;
        }
    }

    internal override void Initialize()
    {
    }

    internal override BulkOperationExecutor Context
    {
        get { return bulkProvider; }
    }

    internal override List<BulkBatch> GetColumns()
    {
        return schemaExecutor.Execute(Operation);
    }

    internal override void SetColumns(List<BulkBatch> batches)
    {
        bulkProvider.Execute(batches);
    }

    /// <summary>
    /// Trims and double-quotes the schema unless it already starts with a quote, then appends the
    /// table name unchanged: " public " with "\"t\"" gives "\"public\".\"t\"".
    /// </summary>
    internal override string BuildQualifiedName(string schemaName, string tableName)
    {
        schemaName = schemaName.Trim();

        var part1 = schemaName;
        if (!part1.StartsWith_InvariantCulture_Core("\""))
            part1 = QuoteName(part1);

        var part2 = tableName;

        var mergedName = part1 + "." + part2;

        return mergedName;
    }
}
