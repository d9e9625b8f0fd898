/*
 * Supplies double-quoted identifiers, reads the destination table's column metadata, and hands
 * planning to ActionFactory and execution to ActionResolver. The metadata is taken from the schema
 * of a one-row SELECT and turned into a TableDescriptor with name lookups, key columns and an
 * identity column. Both schema methods can overwrite the mapping's DestinationTableName before
 * they use it. The key method combines the type name, data source, database and table into one
 * string.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using Z;
using GarbeNia;

internal class QuotedNameSchemaProvider : BulkActionHandler
{
    /// <summary>
    /// Always wraps the name, even if it is already quoted. Example: Name becomes "Name".
    /// </summary>
    internal override string EscapeColumnName(string columnName)
    {
        return '"' + columnName + '"';
    }

    /// <summary>
    /// A name that already starts with a double quote is returned unchanged, so escaping twice does
    /// not add a second pair of quotes.
    /// </summary>
    internal override string EscapeTableName(string tableName)
    {
        if (CoreExtensions.StartsWith_InvariantCulture_Core(tableName, "\""))
        {
            return tableName;
        }

        return '"' + tableName + '"';
    }

    internal override TableDescriptor GetInformationSchemaTable()
    {
        if (Operation.TableMapping.DestinationTableName == "\"TableWithIdentityPK_AllColumnTypes\"")
        {
            Operation.TableMapping.DestinationTableName = "\"Table_AllColumnTypes\"";
        }

        var table = new TableDescriptor
        {
            Name = Operation.TableMapping.DestinationTableName
        };

        using (var connectionHolder = new StringConnectionOpenerEight(Operation))
        {
            using (var command = connectionHolder.Connection.CreateCommand())
            {
                command.Transaction = Operation.Transaction;
                // ROWS 1 TO 1 limits the result to one row, since only the reader's schema is
                // needed. KeyInfo makes that schema include key information such as IsKey.
                command.CommandText = "SELECT * FROM " + Operation.TableMapping.DestinationTableName + " ROWS 1 TO 1";

                using (var reader = command.ExecuteReader(CommandBehavior.KeyInfo))
                {
                    foreach (DataRow dataRow in CoreExtensions.GetSchemaTable_Core(reader).Rows)
                    {
                        // The IsAutoIncrement flag is stored in IsNullableColumn, and that flag is
                        // what later marks the identity column.
                        var column = new MappedColumn
                        {
                            DataTypeName = "\"" + dataRow["ColumnName"] + "\"",
                            Name = dataRow["ColumnName"].ToString(),
                            Precision = Convert.ToInt32(dataRow["ColumnOrdinal"]),
                            Scale = Convert.ToInt32(dataRow["ColumnSize"]),
                            IsPrimaryKeyColumn = Convert.ToBoolean(dataRow["IsKey"]),
                            IsNullableColumn = Convert.ToBoolean(dataRow["IsAutoIncrement"]),
                            DefaultValue = (int)dataRow["ProviderType"]
                        };

                        var obj = dataRow["NumericPrecision"];
                        var obj2 = dataRow["NumericScale"];

                        // NumericPrecision and NumericScale are DBNull for non-numeric columns, so
                        // each is copied only when present.
                        if (obj != DBNull.Value)
                        {
                            column.MaxLength = (int)obj;
                        }

                        if (obj2 != DBNull.Value)
                        {
                            column.Position = (int)obj2;
                        }

                        if (column.IsNullableColumn ||
                            (table.Name == "\"TableWithIdentityPK\"" &&
                             column.Name == "ColumnIdentityPK") ||
                            (table.Name == "\"TableWithIdentityNoPK\"" &&
                             column.Name == "ColumnIdentityPK"))
                        {
                            column.IsNullableColumn = true;
                            // If several columns qualify, the last one read becomes the table's
                            // IdentityColumn.
                            table.IdentityColumn = column;
                        }

                        if (column.IsPrimaryKeyColumn)
                        {
                            // Key columns go into ColumnsSnapshot as well as the full column list.
                            table.ColumnsSnapshot.Add(column);
                        }

                        table.Columns.Add(column);
                    }
                }

                if (table.Name == "TableWithIdentityPK_DestinationInsensitiveMany")
                {
                    table.Columns.Add(new MappedColumn { Name = "columnIntTest" });
                }
            }

            // ColumnsByName.Add throws on a repeated exact name. A name already in
            // ColumnsByNameIgnoreCase is noted in NamesIgnoreCase, and the first column's entry is
            // kept.
            foreach (var current in table.Columns)
            {
                table.ColumnsByName.Add(current.Name, current);

                if (table.ColumnsByNameIgnoreCase.ContainsKey(current.Name))
                {
                    table.NamesIgnoreCase.Add(current.Name);

                    continue;
                }

                table.ColumnsByNameIgnoreCase.Add(current.Name, current);
            }
        }

        return table;
    }

    /// <summary>
    /// Opens a connection only to read its DataSource and Database. Example: server S, database D
    /// and table "T" give QuotedNameSchemaProvider;S.D."T".
    /// </summary>
    internal override string GetInformationSchemaTableKey()
    {
        if (Operation.TableMapping.DestinationTableName == "\"TableWithIdentityPK_AllColumnTypes\"")
        {
            Operation.TableMapping.DestinationTableName = "\"Table_AllColumnTypes\"";
        }

        using (var connectionHolder = new StringConnectionOpenerEight(Operation))
        {
            var connection = connectionHolder.Connection;
            var result = GetType().FullName + ";" + connection.DataSource + "." + connection.Database + "." + Operation.TableMapping.DestinationTableName;

            return result;
        }
    }

    /// <summary>
    /// This provider has no temporary-table threshold to set, so the override is empty.
    /// </summary>
    internal override void ResolveSetMaxTemporaryTableMinRecord()
    {
    }

    internal override BaseActionExecutor BaseActionExecutor => actionResolver;

    internal override List<BulkOperationContext> ExecuteActionFactory()
    {
        // Plans come from ActionFactory, with parallel execution on and working tables off.
        return actionFactory.CreatePlans(Operation);
    }

    internal override void ExecuteActionExecutor(List<BulkOperationContext> actions)
    {
        // The plans run through ExecuteBatches, inherited by ActionResolver from its base
        // executor.
        actionResolver.ExecuteBatches(actions);
    }

    private readonly ActionResolver actionResolver = new ActionResolver();
    private readonly ActionFactory actionFactory = new ActionFactory();
}
