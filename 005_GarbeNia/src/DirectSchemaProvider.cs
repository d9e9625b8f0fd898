/*
 * Reuses the MySQL dialect's quoting and column reading, but opens its connections through
 * ConnectionStringInitializer. GetInformationTable fills the columns from the schema table of a
 * zero-row query. GetTableName builds the dialect-and-connection identifier using this type's
 * name. Subset items are planned by a FallbackExecutor and written by a StandardBulkExecutor,
 * which Dialect also returns.
 */
using System.Collections.Generic;
using GarbeNia;
using GarbeNia.Internal;
using GarbeNia.Internal.InformationSchema;

internal class DirectSchemaProvider : MySqlDialect
{
    internal override Table GetInformationTable()
    {
        var table = new Table { Name = Operation.Context.DestinationTableName };
        using (var initializer = new ConnectionStringInitializer(Operation))
        {
            bool useSchemaTable = true;
            FillColumns(initializer, table, useSchemaTable);
        }

        return table;
    }

    internal override string GetTableName()
    {
        using (var initializer = new ConnectionStringInitializer(Operation))
        {
            var connection = initializer.Connection;
            // Example: DirectSchemaProvider;srv.db.`t` for data source srv, database db and table
            // `t`.
            return GetType().FullName + ";" + connection.DataSource + "." + connection.Database + "." + Operation.Context.DestinationTableName;
        }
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
        return fallbackExecutor.Execute(Operation);
    }

    internal override void SetSubsetItems(List<BulkOperationContext> items)
    {
        executor.Execute(items);
    }

    private readonly StandardBulkExecutor executor = new StandardBulkExecutor();
    private readonly FallbackExecutor fallbackExecutor = new FallbackExecutor();
}
