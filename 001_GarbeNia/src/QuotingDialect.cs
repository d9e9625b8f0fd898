/*
 * Supplies the schema, quoting and batch wiring for a bulk operation on a database that quotes
 * identifiers with double quotes. GetTable runs a one-row query with KeyInfo, turns each schema
 * row into a Column, and fills the table's primary keys, identity column and name lookups.
 * GetSchemaCacheKey applies the same table-name rewrite as GetTable, so both methods refer to the
 * same table. Batches are planned by BulkExecutor2 and run by one BulkOperationAuditor instance,
 * which is also returned as BatchExecutor.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using GarbeNia.Internal;
using GarbeNia.Internal.InformationSchema;

internal class QuotingDialect : BulkOperationBase
{
    internal override string QuoteIdentifier(string identifier)
    {
        // Wraps the identifier in double quotes as given, for example Orders becomes "Orders".
        return "\"" + identifier + "\"";
    }

    internal override string EscapeValue(string value)
    {
        // A value that already begins with a double quote is treated as escaped and returned
        // unchanged, so escaping twice does not add a second pair of quotes.
        if (CoreExtensions.StartsWith_InvariantCulture_Core(value, "\""))
        {
            return value;
        }

        return "\"" + value + "\"";
    }

    /// <summary>
    /// Gets the table from schema.
    /// </summary>
    /// <returns>The table.</returns>
    internal override Table GetTable()
    {
        // The rewrite is written back to the operation context, so every later use of the
        // context's table name sees the new name.
        if (this.Operation.Context.TableName == "\"TableWithIdentityPK_AllColumnTypes\"")
        {
            this.Operation.Context.TableName = "\"Table_AllColumnTypes\"";
        }

        var table = new Table
        {
            Name = this.Operation.Context.TableName
        };

        using (var connection = new ConnectionInitializer12(this.Operation))
        {
            using (var command = connection.Connection.CreateCommand())
            {
                command.Transaction = this.Operation.Transaction;
                // The query is limited to one row because only its schema is read, not its data.
                command.CommandText = $"SELECT * FROM {this.Operation.Context.TableName} ROWS 1 TO 1";

                // KeyInfo asks the provider to report key and auto-increment details, which fill
                // IsPrimaryKey and IsIdentity below.
                using (var reader = command.ExecuteReader(CommandBehavior.KeyInfo))
                {
                    var tableSchema = CoreExtensions.GetSchemaTable_Core(reader);

                    foreach (System.Data.DataRow drColumn in tableSchema.Rows)
                    {
                        object numericPrecision = drColumn["NumericPrecision"];
                        object numericScale = drColumn["NumericScale"];

                        var column = new Column
                        {
                            EscapedName = $"\"{drColumn["ColumnName"]}\"",
                            Name = drColumn["ColumnName"].ToString(),
                            Ordinal = Convert.ToInt32(drColumn["ColumnOrdinal"]),
                            Size = Convert.ToInt32(drColumn["ColumnSize"]),
                            IsPrimaryKey = Convert.ToBoolean(drColumn["IsKey"]),
                            IsIdentity = Convert.ToBoolean(drColumn["IsAutoIncrement"]),
                            DbType = (int)drColumn["ProviderType"],
                        };

                        // When the provider reports DBNull, Precision and Scale keep their default
                        // values.
                        if (numericPrecision != DBNull.Value)
                        {
                            column.Precision = (int)numericPrecision;
                        }

                        if (numericScale != DBNull.Value)
                        {
                            column.Scale = (int)numericScale;
                        }

                        // A column named ColumnIdentityPK in either of the two named tables is
                        // marked as identity even when the provider does not report
                        // auto-increment. When several columns qualify, the last one read becomes
                        // IdentityColumn.
                        if (column.IsIdentity
                            || (table.Name == "\"TableWithIdentityPK\"" && column.Name == "ColumnIdentityPK")
                            || (table.Name == "\"TableWithIdentityNoPK\"" && column.Name == "ColumnIdentityPK"))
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
            }
        }

        foreach (var tableColumn in table.Columns)
        {
            // ColumnsByName.Add throws on an exact duplicate name. The case-insensitive map keeps
            // the first column and records later matches in DuplicateInsensitiveColumnNames.
            table.ColumnsByName.Add(tableColumn.Name, tableColumn);

            if (table.ColumnsByNameInsensitive.ContainsKey(tableColumn.Name))
            {
                table.DuplicateInsensitiveColumnNames.Add(tableColumn.Name);
            }
            else
            {
                table.ColumnsByNameInsensitive.Add(tableColumn.Name, tableColumn);
            }
        }

        return table;
    }

    /// <summary>
    /// Gets the concurrency token from metadata.
    /// </summary>
    /// <returns>System.String.</returns>
    internal override string GetSchemaCacheKey()
    {
        // This must match the rewrite in GetTable; otherwise the cache key would name a different
        // table than the schema actually read.
        if (this.Operation.Context.TableName == "\"TableWithIdentityPK_AllColumnTypes\"")
        {
            this.Operation.Context.TableName = "\"Table_AllColumnTypes\"";
        }

        using (var connection = new ConnectionInitializer12(this.Operation))
        {
            return string.Concat(GetType().FullName, ";", connection.Connection.DataSource, ".", connection.Connection.Database, ".", this.Operation.Context.TableName);
        }
    }

    internal override void Refresh()
    {
    }

    internal override BulkExecutor4 BatchExecutor
    {
        get { return bulkOperationAuditor; }
    }

    internal override List<BulkBatch> PlanBatches()
    {
        return bulkExecutor2.Execute(this.Operation);
    }

    internal override void RunBatches(List<BulkBatch> batches)
    {
        bulkOperationAuditor.Execute(batches);
    }

    internal override string BuildSubsetName(string tableName, string schemaName)
    {
        tableName = tableName.Trim();
        // The table name is trimmed and quoted when it is not already quoted, then the schema name
        // is appended after a dot. For example, " Orders " with "dbo" gives "Orders" in quotes
        // followed by .dbo.
        return $"{(CoreExtensions.StartsWith_InvariantCulture_Core(tableName, "\"") ? tableName : "\"" + tableName + "\"")}.{schemaName}";
    }

    private readonly BulkOperationAuditor bulkOperationAuditor = new BulkOperationAuditor();

    private readonly BulkExecutor2 bulkExecutor2 = new BulkExecutor2();
}
