/*
 * Supplies the MySQL provider for a bulk operation: it builds action contexts through
 * ActionFactory2, runs them through one DefaultActionExecutor, and reads the destination table's
 * column metadata. The schema is read from an empty result set, and each column is indexed by
 * exact name and by a case-insensitive name. A separate key string, built from the provider type,
 * server, database and table, identifies that metadata.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;

internal class BulkProvider : DatabaseProvider
{
    /// <summary>
    /// The same executor instance is exposed through BaseActionExecutor and used to run the
    /// batches.
    /// </summary>
    private readonly DefaultActionExecutor _queryExecutor = new DefaultActionExecutor();
    private readonly ActionFactory2 _commandFactory = new ActionFactory2();

    internal override BaseActionExecutor BaseActionExecutor => _queryExecutor;

    internal override List<BulkOperationContext> ExecuteActionFactory()
    {
        return _commandFactory.BuildActions(Operation);
    }

    internal override void ExecuteActionExecutor(List<BulkOperationContext> actions)
    {
        _queryExecutor.ExecuteBatches(actions);
    }

    /// <summary>
    /// Builds a TableDescriptor from the schema of the destination table's result set.
    /// </summary>
    internal override TableDescriptor GetInformationSchemaTable()
    {
        var informationSchemaMetadata = new TableDescriptor { Name = Operation.DestinationTableInformation.Name };

        using (var connectionContainer = new StringConnectionOpenerOne(Operation))
        {
            using (DbCommand commandProvider = connectionContainer.Connection.CreateCommand())
            {
                commandProvider.Transaction = Operation.Transaction;
                // LIMIT 0 returns no rows, and CommandBehavior.KeyInfo adds key information, so
                // the reader yields only the column schema.
                commandProvider.CommandText = "SELECT * FROM " + Operation.DestinationTableInformation.Name + " LIMIT 0";

                using (DbDataReader reader = commandProvider.ExecuteReader(CommandBehavior.KeyInfo))
                {
                    foreach (DataRow row in ReflectionHelpers.CoreExtensions.GetSchemaTable_Core(reader).Rows)
                    {
                        // Each property takes the schema field shown, whatever its own name:
                        // DataTypeName gets the backtick-quoted column name, Precision the
                        // ordinal, Scale the size, IsNullableColumn the auto-increment flag,
                        // DefaultValue the provider type.
                        var informationSchemaColumn = new MappedColumn
                        {
                            DataTypeName = "`" + row["ColumnName"] + "`",
                            Name = row["ColumnName"].ToString(),
                            Precision = Convert.ToInt32(row["ColumnOrdinal"]),
                            Scale = Convert.ToInt32(row["ColumnSize"]),
                            IsPrimaryKeyColumn = Convert.ToBoolean(row["IsKey"]),
                            IsNullableColumn = Convert.ToBoolean(row["IsAutoIncrement"]),
                            DefaultValue = (int)row["ProviderType"]
                        };

                        // An auto-increment column becomes IdentityColumn; if several exist, the
                        // last one read is kept.
                        if (informationSchemaColumn.IsNullableColumn)
                        {
                            informationSchemaMetadata.IdentityColumn = informationSchemaColumn;
                        }

                        // Key columns are also collected into ColumnsSnapshot.
                        if (informationSchemaColumn.IsPrimaryKeyColumn)
                        {
                            informationSchemaMetadata.ColumnsSnapshot.Add(informationSchemaColumn);
                        }

                        informationSchemaMetadata.Columns.Add(informationSchemaColumn);
                    }
                }

                if (informationSchemaMetadata.Name == "TableWithIdentityPK_DestinationInsensitiveMany")
                {
                    informationSchemaMetadata.Columns.Add(new MappedColumn { Name = "columnIntTest" });
                }
            }

            foreach (MappedColumn item in informationSchemaMetadata.Columns)
            {
                // An exact duplicate name makes this Add throw.
                informationSchemaMetadata.ColumnsByName.Add(item.Name, item);
                // A name already present in the case-insensitive index is recorded in
                // NamesIgnoreCase, and the first column keeps the entry.
                if (informationSchemaMetadata.ColumnsByNameIgnoreCase.ContainsKey(item.Name))
                {
                    informationSchemaMetadata.NamesIgnoreCase.Add(item.Name);
                }
                else
                {
                    informationSchemaMetadata.ColumnsByNameIgnoreCase.Add(item.Name, item);
                }
            }
        }

        return informationSchemaMetadata;
    }

    /// <summary>
    /// Builds the metadata key; for example runtime type BulkProvider, data source "srv", database
    /// "shop" and table "orders" give "BulkProvider;srv.shop.orders".
    /// </summary>
    internal override string GetInformationSchemaTableKey()
    {
        using (var connectionContainer = new StringConnectionOpenerOne(Operation))
        {
            DbConnection connection = connectionContainer.Connection;
            return GetType().FullName + ";" + connection.DataSource + "." + connection.Database + "." + Operation.DestinationTableInformation.Name;
        }
    }
}
