/*
 * Supplies the destination table's layout and cache key, opening a new connection for each. It
 * delegates planning to a TableBulkExecutor and running to a MySqlFallbackBulkCopyProvider, which
 * is also exposed as Executor.
 */
using System;
using System.Collections.Generic;
using GarbeNia.Internal.InformationSchema;

internal class PlainSchemaProvider : MySqlSchemaProvider {
    internal override Table GetInformationSchemaTable()
    {
        var table = new Table { Name = Operation.context.DestinationTableName };
        using (var opener = new NewConnectionOpener(Operation))
        {
            // Tells LoadColumns that these are the destination table's own columns.
            bool isTargetTableColums = true;
            LoadColumns(opener, table, isTargetTableColums);
        }
        return table;
    }


    internal override string GetSchemaCacheKey()
    {
        string schema;

        using (var opener = new NewConnectionOpener(Operation))
        {
            var connection = opener.Connection;

            // Key form: type name, a semicolon, then data source, database and table joined by
            // dots, for example PlainSchemaProvider;srv.shop.orders.
            schema = String.Concat(this.GetType().FullName, ";", connection.DataSource, ".", connection.Database, ".", Operation.context.DestinationTableName);
        }

        return schema;
    }

    internal override BulkOperationExecutor2 Executor => bulkCopyProvider;

    internal override List<OperationContext> PlanActions()
    {
        return tableExecutor.Execute(Operation);
    }

    internal override void RunActions(List<OperationContext> actions)
    {
        bulkCopyProvider.Execute(actions);
    }

    private readonly MySqlFallbackBulkCopyProvider bulkCopyProvider = new MySqlFallbackBulkCopyProvider();
    private readonly TableBulkExecutor tableExecutor = new TableBulkExecutor();
}
