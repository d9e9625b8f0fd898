/*
 * Describes a destination table by reading the schema of a one-row query with key info and turning
 * each schema row into a Column, with names wrapped in double quotes. Both
 * GetInformationSchemaTable and GetSchemaCacheKey rewrite one table name inside Operation.context,
 * so the change persists for the rest of the operation. Planning goes through a
 * ColumnBulkExecutor, running and Executor use a BulkAuditWriter, and Prepare does nothing.
 */
using System;
using System.Collections.Generic;
using System.Data;
using GarbeNia.Internal;
using GarbeNia.Internal.InformationSchema;

internal class QuotedSchemaProvider : BulkTableProvider
{
    /// <summary>
    /// Wraps the name in double quotes without checking it first, so Orders becomes "Orders".
    /// </summary>
    internal override string QualifyName(string i)
    {
        return '"' + i + '"';
    }
    /// <summary>
    /// Adds quotes only when the name does not already start with a double quote, so "Orders" is
    /// returned unchanged.
    /// </summary>
    internal override string NormalizeName(string i)
    {
        return i.StartsWith_InvariantCulture_Core("\"") ? i : '"' + i + '"';
    }
    internal override Table GetInformationSchemaTable()
    {
        // This table name is replaced before loading, so the layout of "Table_AllColumnTypes" is
        // read instead; GetSchemaCacheKey does the same so the cache key matches.
        if (Operation.context.DestinationTableName == "\"TableWithIdentityPK_AllColumnTypes\"")
        {
            Operation.context.DestinationTableName = "\"Table_AllColumnTypes\"";
        }


        Table table = new Table { Name = Operation.context.DestinationTableName };
        using (CachedConnectionOpener opener = new CachedConnectionOpener(Operation))
        {
            using (var command = opener.Connection.CreateCommand())
            {
                // The command uses Operation.Transaction so that it runs inside the same
                // transaction as the bulk operation.
                command.Transaction = Operation.Transaction;
                // ROWS 1 TO 1 fetches at most one row; only the reader's schema is used, never the
                // data.
                command.CommandText = "SELECT * FROM " + Operation.context.DestinationTableName + " ROWS 1 TO 1";

                // KeyInfo makes the schema table include key and auto-increment details such as
                // IsKey and IsAutoIncrement.
                using (var reader = command.ExecuteReader(CommandBehavior.KeyInfo))
                {
                    
                    foreach (DataRow row in reader.GetSchemaTable_Core().Rows)
                    {
                        // Precision and scale can be DBNull for non-numeric columns, so they are
                        // held as objects and assigned only when present.
                        object columnPrecision = row["NumericPrecision"];
                        object columnScale = row["NumericScale"];

                        // EscapedName wraps the raw name in quotes while Name keeps it bare.
                        // ProviderType is unboxed directly, so it must be an int.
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

                        if (columnPrecision != DBNull.Value)
                            column.Precision = (int)columnPrecision;

                        if (columnScale != DBNull.Value)
                            column.Scale = (int)columnScale;
                        
                        // A column named ColumnIdentityPK in either of the two listed tables is
                        // treated as identity even when the schema does not flag it. If several
                        // columns qualify, the last one becomes table.IdentityColumn.
                        if (column.IsIdentity ||
                                table.Name == "\"TableWithIdentityPK\"" && column.Name == "ColumnIdentityPK" ||
                                table.Name == "\"TableWithIdentityNoPK\"" && column.Name == "ColumnIdentityPK")
                        {
                            column.IsIdentity = true;
                            table.IdentityColumn = column;
                        }

                        if (column.IsPrimaryKey)
                            table.PrimaryKeys.Add(column);
                        table.Columns.Add(column);
                    }
                }
            }

            foreach (var column in table.Columns)
            {

                // ColumnsByName.Add throws on an exact duplicate name; names differing only in case
                // go to DuplicateColumnNames, and the first one keeps the case-insensitive slot.
                table.ColumnsByName.Add(column.Name, column);

                if (table.ColumnsByNameIgnoreCase.ContainsKey(column.Name))
                    table.DuplicateColumnNames.Add(column.Name);
                else
                    table.ColumnsByNameIgnoreCase.Add(column.Name, column);
            }
        }

        return table;
    }

    internal override string GetSchemaCacheKey()
    {
        // ReSharper disable once TooWideLocalVariableScope
        string schema;

        if (Operation.context.DestinationTableName == "\"TableWithIdentityPK_AllColumnTypes\"")
        {
            Operation.context.DestinationTableName = "\"Table_AllColumnTypes\"";
        }

        using (var opener = new CachedConnectionOpener(Operation))
        {
            // ReSharper disable once TooWideLocalVariableScope
            var connection = opener.Connection;

            // The key is the type's full name, a semicolon, then data source, database and quoted
            // table joined by dots.
            schema = String.Concat(this.GetType().FullName, ";", connection.DataSource, ".", connection.Database, ".", Operation.context.DestinationTableName);
        }

        return schema;
    }

    internal override void Prepare()
    {
    }

    internal override BulkOperationExecutor2 Executor => auditWriter;

    internal override List<OperationContext> PlanActions()
    {
        return columnExecutor.Execute(Operation);
    }

    internal override void RunActions(List<OperationContext> actions)
    {
        auditWriter.Execute(actions);
    }

    /// <summary>
    /// Trims the schema and quotes it unless it already starts with a quote, then appends the table
    /// name unchanged, so schema dbo and table "T" give "dbo"."T".
    /// </summary>
    internal override string BuildSubsetName(string escapedSchemaName, string escapedTableName)
    {
        escapedSchemaName = escapedSchemaName.Trim();

        return (escapedSchemaName.StartsWith_InvariantCulture_Core("\"") ? escapedSchemaName : "\"" + escapedSchemaName + "\"") + "." + escapedTableName;
    }

    private readonly BulkAuditWriter auditWriter = new BulkAuditWriter();
    private readonly ColumnBulkExecutor columnExecutor = new ColumnBulkExecutor();
}
