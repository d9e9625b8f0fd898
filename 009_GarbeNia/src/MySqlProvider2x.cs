/*
 * Builds on the backtick dialect for a second MySQL variant: `MySqlTableSchema` reuses its quoting
 * and `LoadColumns`, but opens connections through `ConnectionFactorySetup`. It routes batches
 * from a fresh builder via `SchemaLoader` to its own `MySqlOperation`.
 */
using System.Collections.Generic;
using GarbeNia;
using GarbeNia.Internal.InformationSchema;

internal class SchemaLoader
{
    public List<BulkBatch> Execute(BulkOperation bulkOperation)
    {
        return new BulkActionBuilder
        {
            Operation = bulkOperation,
            IsBulkCopyDisabled = false,
            ParallelEnabled = true,
            UseResolutionCheck = false
        }.Execute();
    }
}

internal class MySqlTableSchema : BacktickDialect
{
    private readonly MySqlOperation mySqlOperation = new MySqlOperation();
    private readonly SchemaLoader schemaLoader = new SchemaLoader();

    /// <summary>
    /// Like the base version, this always loads columns from INFORMATION_SCHEMA, but through
    /// `ConnectionFactorySetup`.
    /// </summary>
    internal override Table GetTable()
    {
        var destinationTable = new Table {Name = Operation.Context.MappedName};

        using (var c = new ConnectionFactorySetup(Operation))
        {
            var usesMySqlConnector = true;

            LoadColumns(c, destinationTable, usesMySqlConnector);
        }

        return destinationTable;
    }

    internal override string GetSchemaName()
    {
        using (var c = new ConnectionFactorySetup(Operation))
        {
            var sqlConnection = c.Connection;

            return GetType().FullName + ";" + sqlConnection.DataSource + "." + sqlConnection.Database + "." +
                   Operation.Context.MappedName;
        }
    }

    /// <summary>
    /// Returns the same `MySqlOperation` that `SetColumns` executes batches on.
    /// </summary>
    internal override BulkOperationExecutor Context
    {
        get { return mySqlOperation; }
    }

    internal override List<BulkBatch> GetColumns()
    {
        return schemaLoader.Execute(Operation);
    }

    internal override void SetColumns(List<BulkBatch> batches)
    {
        mySqlOperation.Execute(batches);
    }
}
