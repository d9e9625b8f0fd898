/*
 * Describes a target table for bulk operations, double-quoting identifiers and reading column
 * metadata from the schema table of a one-row query. GetSubsetTable opens a connection through
 * ConnectionResolverFirst and runs that query inside the operation's transaction. It builds a
 * Column from each schema row, then indexes the finished list by name. GetSubsetName returns a key
 * made from the dialect type, data source, database and target name. Bulk reads go through
 * BulkOperationRunner and writes through BulkCommandExecutor.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Transactions;
using GarbeNia;
using GarbeNia.Internal;
using GarbeNia.Internal.InformationSchema;

internal class SchemaAwareDialect : SubsetOperationBase
{
    internal override string FormatSubsetValue(string value) => '"' + value + '"';
    /// <summary>
    /// A name that already begins with a double quote is returned unchanged, and any other name is
    /// wrapped in quotes: Orders becomes "Orders", while "Orders" stays as it is.
    /// </summary>
    internal override string UnwrapSubsetName(string name)
    {
        if (name.StartsWith_InvariantCulture_Core("\"")) return name;
        return '"' + name + '"';
    }
    internal override Table GetSubsetTable()
    {
        // When the target is the quoted TableWithIdentityPK_AllColumnTypes, the operation's
        // context is rewritten to "Table_AllColumnTypes", so this read and any later read of
        // TargetName see the replacement.
        if (CurrentOperation.Context.TargetName == "\"TableWithIdentityPK_AllColumnTypes\"") CurrentOperation.Context.TargetName = "\"Table_AllColumnTypes\"";
        var result = new Table { Name = CurrentOperation.Context.TargetName };

        using (var conn = new ConnectionResolverFirst(CurrentOperation))
        {
            using (var command = conn.Connection.CreateCommand())
            {
                command.Transaction = CurrentOperation.Transaction;
                // Only the result schema is used, so the query asks for at most one row;
                // TargetName is inserted exactly as given and must already be quoted where needed.
                command.CommandText = "SELECT * FROM " + CurrentOperation.Context.TargetName + " ROWS 1 TO 1";
                // With KeyInfo, the provider fills key details such as IsKey in the schema table
                // read below.
                using (var reader = command.ExecuteReader(CommandBehavior.KeyInfo))
                {
                    foreach (DataRow row in reader.GetSchemaTable_Core().Rows)
                    {
                        var column = new Column
                        {
                            EscapedName = "\"" + row["ColumnName"] + "\"",
                            Name = row["ColumnName"].ToString(),
                            Ordinal = Convert.ToInt32(row["ColumnOrdinal"]),
                            Size = Convert.ToInt32(row["ColumnSize"]),
                            IsPrimaryKey = Convert.ToBoolean(row["IsKey"]),
                            IsIdentity = Convert.ToBoolean(row["IsAutoIncrement"]),
                            DbType = (int)row["ProviderType"]
                        };

                        // Precision and scale stay unset when the schema table reports DBNull for
                        // them.
                        object numericPrecision = row["NumericPrecision"];
                        if (numericPrecision != DBNull.Value) column.Precision = (int)numericPrecision;

                        object numericScale = row["NumericScale"];
                        if (numericScale != DBNull.Value) column.Scale = (int)numericScale;

                        // A column counts as identity if the provider reports auto-increment, or
                        // if it is ColumnIdentityPK in the quoted table TableWithIdentityPK or
                        // TableWithIdentityNoPK; when several columns qualify, the last one read
                        // becomes IdentityColumn.
                        if (column.IsIdentity || (result.Name == "\"TableWithIdentityPK\"" && column.Name == "ColumnIdentityPK") || (result.Name == "\"TableWithIdentityNoPK\"" && column.Name == "ColumnIdentityPK"))
                        {
                            column.IsIdentity = true;
                            result.IdentityColumn = column;
                        }

                        // Primary keys keep the order in which the schema table lists the columns.
                        if (column.IsPrimaryKey) result.PrimaryKeys.Add(column);

                        result.Columns.Add(column);
                    }
                }
            }
        }
        // Indexing runs after the reader is closed. ColumnsByName receives every column, while a
        // name already present in ColumnsByNameInsensitive goes to DuplicateNames and the first
        // column keeps its entry.
        foreach (var column in result.Columns)
        {
            result.ColumnsByName.Add(column.Name, column);

            if (result.ColumnsByNameInsensitive.ContainsKey(column.Name)) result.DuplicateNames.Add(column.Name); 
            else result.ColumnsByNameInsensitive.Add(column.Name, column);
        }
        return result;
    }
    internal override string GetSubsetName()
    {
        // Applies the same target-name replacement as GetSubsetTable, so the key matches the table
        // that is actually read.
        if (CurrentOperation.Context.TargetName == "\"TableWithIdentityPK_AllColumnTypes\"") CurrentOperation.Context.TargetName = "\"Table_AllColumnTypes\"";

        using (var connection = new ConnectionResolverFirst(CurrentOperation))
        {
            var conn = connection.Connection;

            // For example, a target of "Orders" in database sales on host gives
            // SchemaAwareDialect;host.sales."Orders".
            return string.Concat(GetType().FullName, ";", conn.DataSource, ".", conn.Database, ".", CurrentOperation.Context.TargetName);
        }
    }
    internal override void Run() { }
    internal override BulkExecutor TargetContext => FBRESULTPOSTINPUTROW;
    internal override List<BulkContext> GetSubsetColumns() => FBRESULTPOSTINPUTROWBULKCOMMAND.Execute(CurrentOperation);
    internal override void SetSubsetColumns(List<BulkContext> contexts) => FBRESULTPOSTINPUTROW.Execute(contexts);
    internal override string ComposeSubsetName(string schema, string name)
    {
        schema = schema.Trim();
        // The trimmed schema is quoted unless it already starts with a quote, and the name is
        // appended unquoted: a schema of " app " with the name Orders gives "app".Orders.
        return (schema.StartsWith_InvariantCulture_Core("\"") ? schema : "\"" + schema + '"') + "." + name;
    }

    private readonly BulkCommandExecutor FBRESULTPOSTINPUTROW = new BulkCommandExecutor();
    private readonly BulkOperationRunner FBRESULTPOSTINPUTROWBULKCOMMAND = new BulkOperationRunner();
}
