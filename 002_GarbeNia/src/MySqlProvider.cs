/*
 * Connects MySQL to the schema provider. The table schema comes from columns loaded over a
 * ConnectionInitializer. Actions are planned by LocalInfileDetector and run by one shared
 * MySqlBulkCopyProvider, which is also the Executor.
 */
using GarbeNia;
using System.Collections.Generic;
using System.Data.Common;
using GarbeNia.Internal.InformationSchema;

internal class MySqlProvider : MySqlSchemaProvider
{
    private readonly MySqlBulkCopyProvider bulkCopyProvider = new();
    private readonly LocalInfileDetector localInfileDetector = new();

    internal override Table GetInformationSchemaTable()
    {
        Table toReturn = new() { Name = Operation.context.DestinationTableName };

        using ConnectionInitializer wrapper = new(Operation);

        LoadColumns(wrapper, toReturn, true);

        return toReturn;
    }

    internal override string GetSchemaCacheKey()
    {
        using ConnectionInitializer wrapper = new(Operation);
        DbConnection connection = wrapper.Connection;

        // The key joins the provider type name, ';', and server.database.table, for example a
        // value ending in ";host.shop.orders".
        return GetType().FullName
            + ";"
            + connection.DataSource
            + "."
            + connection.Database
            + "."
            + Operation.context.DestinationTableName;
    }

    internal static bool HasUnknownDbType(ColumnMapping2 column)
    {
        // A null DestinationColumn returns false.
        return column.DestinationColumn != null && (int)column.DestinationColumn.DbType == 255;
    }

    /// <summary>
    /// This is the same instance that RunActions uses to execute the planned actions.
    /// </summary>
    internal override BulkOperationExecutor2 Executor => bulkCopyProvider;

    internal override List<OperationContext> PlanActions()
    {
        return localInfileDetector.Execute(Operation);
    }

    internal override void RunActions(List<OperationContext> actions)
    {
        bulkCopyProvider.Execute(actions);
    }
}
