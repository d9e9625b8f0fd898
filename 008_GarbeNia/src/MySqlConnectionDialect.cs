/*
 * Reuses the MySQL backtick dialect but opens connections through ConnectionFactoryOpener. It
 * pairs a DefaultBulkRunner for planning with a ResultHandler for execution. GetTableInfo loads
 * columns from the schema table of an empty query via the inherited LoadColumns. Quoting and
 * ComposeSubsetName come unchanged from MySqlDialect.
 */
using GarbeNia;
using GarbeNia.Internal;
using GarbeNia.Internal.InformationSchema;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SqlClient;

internal class MySqlConnectionDialect : MySqlDialect
{
    internal override GarbeNia.Internal.InformationSchema.Table GetTableInfo()
    {
        var table = new GarbeNia.Internal.InformationSchema.Table() { Name = Operation.Context.OutputTable };

        using (var connection = new ConnectionFactoryOpener(Operation))
        {
            LoadColumns(connection, table, true);
        }

        return table;
    }

    internal override string GetSubsetTableName()
    {
        using (var connection = new ConnectionFactoryOpener(Operation))
        {
            var conn = connection.Connection;

            // base.GetType() reports the runtime type, so this string starts with
            // MySqlConnectionDialect rather than MySqlDialect.
            return base.GetType().FullName + ";" + conn.DataSource + "." + conn.Database + "." + Operation.Context.OutputTable;
        }
    }

    private readonly ResultHandler MapBulkOperation = new ResultHandler();
    private readonly DefaultBulkRunner SaveChangesExecuteObj = new DefaultBulkRunner();

    internal override BulkExecutor Mapping
    {
        get { return MapBulkOperation; }
    }

    internal override List<BulkContext> GetColumnMappings()
    {
        return SaveChangesExecuteObj.Execute(Operation);
    }

    internal override void SetColumnMappings(List<BulkContext> commands)
    {
        MapBulkOperation.Execute(commands);
    }
}
