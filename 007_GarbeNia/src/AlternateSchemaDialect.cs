/*
 * Supplies table metadata and bulk handlers for a dialect built on MySqlDialect. GetSubsetTable
 * and GetSubsetName each open a ReusedConnectionOpener over the current operation and dispose it
 * before returning. The table is named after the operation's target, and PopulateColumns fills its
 * columns in schema-only mode. Bulk results are read through BulkOperationExecutor3 and written
 * through DirectBulkWriter.
 */
#nullable enable

using System.Collections.Generic;
using System.Data.Common;
using System.Transactions;
using GarbeNia;
using GarbeNia.Internal;
using GarbeNia.Internal.InformationSchema;

internal class AlternateSchemaDialect : MySqlDialect
{
    internal override Table GetSubsetTable()
    {
        var result = new Table { Name = CurrentOperation.Context.TargetName };

        using (var conn = new ReusedConnectionOpener(CurrentOperation))
        {
            bool schemaOnly = true;
            PopulateColumns(conn, result, schemaOnly);
        }
        return result;
    }
    internal override string GetSubsetName()
    {
        using (var connection = new ReusedConnectionOpener(CurrentOperation))
        {
            var conn = connection.Connection;

            // The key joins this type's full name, the connection's data source and database, and
            // the target name; for example, AlternateSchemaDialect;host.sales.orders.
            return string.Concat(GetType().FullName, ";", conn.DataSource, ".", conn.Database, ".", CurrentOperation.Context.TargetName);
        }
    }
    internal override BulkExecutor TargetContext => MYSQLRESULTPOSTINPUTROW;
    internal override List<BulkContext> GetSubsetColumns() => MYSQLRESULTPOSTINPUTROWBULKCOMMAND.Execute(CurrentOperation);
    internal override void SetSubsetColumns(List<BulkContext> contexts) => MYSQLRESULTPOSTINPUTROW.Execute(contexts);

    private readonly DirectBulkWriter MYSQLRESULTPOSTINPUTROW = new DirectBulkWriter();
    private readonly BulkOperationExecutor3 MYSQLRESULTPOSTINPUTROWBULKCOMMAND = new BulkOperationExecutor3();
}
