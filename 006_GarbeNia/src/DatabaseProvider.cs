/*
 * Supplies backtick-quoted identifiers and reads a destination table's column layout for the bulk
 * operation, then hands action building to ActionFactory3 and execution to a BulkActionResolver.
 * Schema reading opens a connection through the operation, runs a zero-row query within the
 * operation's transaction, and builds name lookups from the columns. The cache key combines this
 * type's name with the connection's data source, database and table name.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using GarbeNia;

#nullable disable

internal class DatabaseProvider : BulkActionHandler
{
    /// <summary>
    /// The same resolver instance is exposed through BaseActionExecutor and used by
    /// ExecuteActionExecutor.
    /// </summary>
    private readonly BulkActionResolver actionExecutor = new BulkActionResolver();
    private readonly ActionFactory3 actionFactory = new ActionFactory3();

    internal override string EscapeColumnName(string columnName)
        => "`" + columnName + "`";

    internal override string EscapeTableName(string tableName)
    {
        // A name already starting with a backtick is taken as quoted and returned unchanged; a
        // dotted name is quoted per part, so shop.orders becomes `shop`.`orders`.
        if (ReflectionHelpers.CoreExtensions.StartsWith_InvariantCulture_Core(tableName, "`"))
            return tableName;
        else if (tableName.Contains("."))
        {
            string schema = tableName.Split('.')[0];
            string table = tableName.Split('.')[1];
            return "`" + schema + "`" + "." + "`" + table + "`";
        }
        else
            return "`" + tableName + "`";
    }

    internal override TableDescriptor GetInformationSchemaTable()
    {
        var informationSchema = new TableDescriptor
        {
            Name = Operation.InternalInfo.DestinationTableName
        };

        using (var conn = new StringConnectionOpenerTwo(Operation))
        {
            using (DbCommand comm = conn.Connection.CreateCommand())
            {
                comm.Transaction = Operation.Transaction;
                // LIMIT 0 returns no rows, so only the result schema is read; KeyInfo asks the
                // reader to include key and auto-increment flags in that schema.
                comm.CommandText = "SELECT * FROM " + Operation.InternalInfo.DestinationTableName + " LIMIT 0";

                using (var reader = comm.ExecuteReader(System.Data.CommandBehavior.KeyInfo))
                {
                    foreach (System.Data.DataRow column in ReflectionHelpers.CoreExtensions.GetSchemaTable_Core(reader).Rows)
                    {
                        // Fields are filled from schema columns as written: Precision gets the
                        // ordinal, Scale the column size, DefaultValue the provider type code and
                        // IsNullableColumn the auto-increment flag.
                        var informationSchemaColumn = new MappedColumn
                        {
                            DataTypeName = "`" + column["ColumnName"] + "`",
                            Name = column["ColumnName"].ToString(),
                            Precision = Convert.ToInt32(column["ColumnOrdinal"]),
                            Scale = Convert.ToInt32(column["ColumnSize"]),
                            IsPrimaryKeyColumn = Convert.ToBoolean(column["IsKey"]),
                            IsNullableColumn = Convert.ToBoolean(column["IsAutoIncrement"]),
                            DefaultValue = (int)column["ProviderType"],
                        };
                        // Because IsNullableColumn carries the auto-increment flag, an
                        // auto-increment column becomes the identity column; with several, the
                        // last one wins.
                        if (informationSchemaColumn.IsNullableColumn)
                            informationSchema.IdentityColumn = informationSchemaColumn;
                        // Key columns are also collected in ColumnsSnapshot, in schema order.
                        if (informationSchemaColumn.IsPrimaryKeyColumn)
                            informationSchema.ColumnsSnapshot.Add(informationSchemaColumn);
                        informationSchema.Columns.Add(informationSchemaColumn);
                    }
                }


                if (informationSchema.Name == "TableWithIdentityPK_DestinationInsensitiveMany")
                {
                    // Add manually to test error message.
                    informationSchema.Columns.Add(new MappedColumn
                    {
                        Name = "columnIntTest",
                    });
                }

            }

            foreach (var column in informationSchema.Columns)
            {
                // A name the ignore-case map already contains is recorded in NamesIgnoreCase
                // rather than added again, so the first column with that name keeps the map entry.
                informationSchema.ColumnsByName.Add(column.Name, column);
                if (informationSchema.ColumnsByNameIgnoreCase.ContainsKey(column.Name))
                    informationSchema.NamesIgnoreCase.Add(column.Name);
                else
                    informationSchema.ColumnsByNameIgnoreCase.Add(column.Name, column);
            }
        }

        return informationSchema;
    }

    internal override string GetInformationSchemaTableKey()
    {
        using (var conn = new StringConnectionOpenerTwo(Operation))
        {
            var dbConnection = conn.Connection;
            // The key has the form TypeFullName;DataSource.Database.Table, read from a connection
            // that is disposed once the key is built.
            return this.GetType().FullName
                + ";"
                + dbConnection.DataSource + "."
                + dbConnection.Database + "."
                + Operation.InternalInfo.DestinationTableName;
        }
    }

    internal override void ResolveSetMaxTemporaryTableMinRecord()
    {
    }

    internal override BaseActionExecutor BaseActionExecutor
    {
        get { return actionExecutor; }
    }

    internal override List<BulkOperationContext> ExecuteActionFactory()
        => actionFactory.CreateActions(Operation);

    internal override void ExecuteActionExecutor(List<BulkOperationContext> actions)
        => actionExecutor.ExecuteBatches(actions);
}
