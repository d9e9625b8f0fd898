/*
 * Adapts the MySqlDialect base for one connection type. It reads table columns through
 * ConnectionInitializer02 and builds a schema cache key from that connection. It plans batches
 * with a BulkRunner and hands them to a single DefaultBulkWriter, which also serves as the
 * BatchExecutor.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using GarbeNia.Internal.InformationSchema;

internal class ConnectionDialect : MySqlDialect
{
    /// <summary>
    /// Gets the table from schema.
    /// </summary>
    /// <returns>The table.</returns>
    internal override Table GetTable()
    {
        var table = new Table
        {
            Name = this.Operation.Context.TableName
        };

        using (var connection = new ConnectionInitializer02(this.Operation))
        {
            // Column loading is delegated to the base PopulateColumns with the Azure path turned
            // off.
            bool isAzure = false;
            PopulateColumns(connection, table, isAzure);
        }

        return table;
    }

    /// <summary>
    /// Gets the concurrency token from metadata.
    /// </summary>
    /// <returns>System.String.</returns>
    internal override string GetSchemaCacheKey()
    {
        using (var connection = new ConnectionInitializer02(this.Operation))
        {
            // The key combines the dialect type, data source, database and table name, so the same
            // table on another server or database gets a separate cache entry.
            return GetType().FullName + ";" + connection.Connection.DataSource + "." + connection.Connection.Database + "." + this.Operation.Context.TableName;
        }
    }

    internal override BulkExecutor4 BatchExecutor
    {
        get { return defaultBulkWriter; }
    }

    internal override List<BulkBatch> PlanBatches()
    {
        // Planning runs without parallel execution, as configured inside BulkRunner.
        return bulkRunner.Execute(Operation);
    }

    internal override void RunBatches(List<BulkBatch> batches)
    {
        defaultBulkWriter.Execute(batches);
    }

    private readonly DefaultBulkWriter defaultBulkWriter = new DefaultBulkWriter();

    private readonly BulkRunner bulkRunner = new BulkRunner();
}
