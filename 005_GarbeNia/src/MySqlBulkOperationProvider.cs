/*
 * Supplies MySQL column metadata and a cache key for the destination table, and connects the
 * dialect to a LocalInfileChecker for planning and a MySqlBulkCopyWriter for execution.
 * GetSubsetItems plans the contexts and SetSubsetItems writes them.
 */
using System.Collections.Generic;
using GarbeNia.Internal.InformationSchema;

internal class MySqlBulkOperationProvider : MySqlDialect
{
    internal override Table GetInformationTable()
    {
        Table tableInformation = new Table()
        {
            Name = Operation.Context.DestinationTableName
        };
        // Each call opens its own connection scope and disposes it once the columns are filled.
        using (var dbConnectionInfo = new ConnectionInitializer(Operation))
        {
            FillColumns(dbConnectionInfo, tableInformation, true);
        }
        return tableInformation;
    }
    internal override string GetTableName()
    {
        using (var dbConnectionInfo = new ConnectionInitializer(Operation))
        {
            var connection = dbConnectionInfo.Connection;
            // The key joins type name, data source, database and table, for example
            // "T;host.shop.orders".
            var result = GetType().FullName + ";" + connection.DataSource + "." + connection.Database + "." + Operation.Context.DestinationTableName;
            return result;
        }
    }

    internal static bool IsUnknownType(ColumnMapping2 i)
    {
        // A null destination column gives false instead of throwing.
        return i.DestinationColumn != null && (int)i.DestinationColumn.DbType == 255;
    }

    internal override BulkOperationProcessor Dialect { get { return BulkProvider; } }

    internal override List<BulkOperationContext> GetSubsetItems()
    {
        return BulkOperationHelper.Execute(Operation);
    }

    internal override void SetSubsetItems(List<BulkOperationContext> items)
    {
        BulkProvider.Execute(items);
    }

    /// <summary>
    /// Both helpers are created once per provider instance and reused across calls.
    /// </summary>
    readonly MySqlBulkCopyWriter BulkProvider = new MySqlBulkCopyWriter();
    readonly LocalInfileChecker BulkOperationHelper = new LocalInfileChecker();
}
