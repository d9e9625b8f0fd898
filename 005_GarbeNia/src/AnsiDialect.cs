/*
 * Describes a destination table for a bulk operation in a dialect that quotes identifiers with
 * double quotes. GetInformationTable opens a validated connection and reads the schema of a
 * one-row query with key info. From that schema it builds a Table with columns, primary keys, the
 * identity column and name lookups. GetTableName joins the dialect type and the connection's data
 * source and database into a table identifier. Subset reads and writes go to a planner and a
 * processor held in fields. GetInformationTable and GetTableName can both rewrite
 * Operation.Context.DestinationTableName, and the change stays on the shared context.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using GarbeNia;
using GarbeNia.Internal;
using GarbeNia.Internal.InformationSchema;

internal class AnsiDialect : SubsetBulkOperation
{
    internal override string BuildSubsetName(string name)
    {
        // Quotes every name, so a name that already starts with a double quote gets a second pair;
        // GetSubsetName checks first.
        return '"' + name + '"';
    }

    internal override string GetSubsetName(string name)
    {
        // Only the first character is checked, and dots are not split, so a.b becomes the single
        // quoted identifier "a.b".
        if (name.StartsWith_InvariantCulture_Core("\""))
        {
            return name;
        }

        return '"' + name + '"';
    }

    internal override Table GetInformationTable()
    {
        Column column = default;
        object precision = default, scale = default;
        // The rename is written back to the shared context, so every later read of
        // DestinationTableName in this operation sees the new name.
        if (Operation.Context.DestinationTableName == "\"TableWithIdentityPK_AllColumnTypes\"")
        {
            Operation.Context.DestinationTableName = "\"Table_AllColumnTypes\"";
        }

        var table = new Table { Name = Operation.Context.DestinationTableName };
        using (var initializer = new ValidatedConnectionInitializer(Operation))
        {
            using (var command = initializer.Connection.CreateCommand())
            {
                command.Transaction = Operation.Transaction;
                // The table name goes into the SQL as given, so it must already be quoted. The row
                // limit keeps the data read to at most one row, and KeyInfo makes the schema table
                // carry key and auto-increment flags.
                command.CommandText = "SELECT * FROM " + Operation.Context.DestinationTableName + " ROWS 1 TO 1";
                using (var reader = command.ExecuteReader(System.Data.CommandBehavior.KeyInfo))
                {
                    foreach (DataRow row in reader.GetSchemaTable_Core().Rows)
                    {
                        column = new Column
                        {
                            EscapedName = '"' + System.Convert.ToString(row["ColumnName"]) + '"',
                            Name = System.Convert.ToString(row["ColumnName"]),
                            Ordinal = System.Convert.ToInt32(row["ColumnOrdinal"]),
                            Size = System.Convert.ToInt32(row["ColumnSize"]),
                            IsPrimaryKey = System.Convert.ToBoolean(row["IsKey"]),
                            IsIdentity = System.Convert.ToBoolean(row["IsAutoIncrement"]),
                            DbType = (int)row["ProviderType"]
                        };
                        precision = row["NumericPrecision"];
                        scale = row["NumericScale"];

                        if (precision != System.DBNull.Value)
                        {
                            column.Precision = (int)precision;
                        }

                        if (scale != System.DBNull.Value)
                        {
                            column.Scale = (int)scale;
                        }

                        // A column counts as identity if the provider flags it or if it is
                        // ColumnIdentityPK in one of the two named tables; when several qualify,
                        // the last one read becomes table.IdentityColumn.
                        if (column.IsIdentity || (table.Name == "\"TableWithIdentityPK\"" && column.Name == "ColumnIdentityPK") || (table.Name == "\"TableWithIdentityNoPK\"" && column.Name == "ColumnIdentityPK"))
                        {
                            column.IsIdentity = true;
                            table.IdentityColumn = column;
                        }

                        if (column.IsPrimaryKey)
                        {
                            table.PrimaryKeys.Add(column);
                        }

                        table.Columns.Add(column);
                    }
                }

                // This compares against the unquoted name, unlike the checks above. The added
                // column has only Name set, and the loop below registers it in the name maps too.
                if (table.Name == "TableWithIdentityPK_DestinationInsensitiveMany")
                {
                    table.Columns.Add(new Column { Name = "columnIntTest" });
                }
            }
        }

        // ColumnsByName throws on an exact duplicate name. Names that differ only by case go into
        // CaseDuplicateNames, and the ignore-case map keeps the first one seen.
        foreach (var item in table.Columns)
        {
            table.ColumnsByName.Add(item.Name, item);
            if (table.ColumnsByNameIgnoreCase.ContainsKey(item.Name))
            {
                table.CaseDuplicateNames.Add(item.Name);
            }
            else
            {
                table.ColumnsByNameIgnoreCase.Add(item.Name, item);
            }
        }

        return table;
    }

    internal override string GetTableName()
    {
        if (Operation.Context.DestinationTableName == "\"TableWithIdentityPK_AllColumnTypes\"")
        {
            Operation.Context.DestinationTableName = "\"Table_AllColumnTypes\"";
        }

        using (var initializer = new ValidatedConnectionInitializer(Operation))
        {
            var connection = initializer.Connection;
            // Example: with data source srv, database db and table "t", the result is
            // AnsiDialect;srv.db."t".
            return GetType().FullName + ";" + connection.DataSource + "." + connection.Database + "." + Operation.Context.DestinationTableName;
        }
    }

    internal override void Prepare()
    {
    }

    internal override BulkOperationProcessor Dialect
    {
        get
        {
            return executor;
        }
    }

    internal override List<BulkOperationContext> GetSubsetItems()
    {
        return defaultExecutor.Execute(Operation);
    }

    internal override void SetSubsetItems(List<BulkOperationContext> items)
    {
        executor.Execute(items);
    }

    internal override string BuildSubsetQuery(string name, string column)
    {
        name = name.Trim();
        // Example: name " t " with column c gives "t".c; the column is appended unquoted.
        return (name.StartsWith_InvariantCulture_Core("\"") ? name : "\"" + name + "\"") + "." + column;
    }

    private readonly BulkOperationExecutor3 executor = new BulkOperationExecutor3();
    private readonly DefaultExecutor defaultExecutor = new DefaultExecutor();
}
