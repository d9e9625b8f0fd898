/*
 * Joins the parts of a SQLite bulk operation together. Table metadata comes from the shared SQLite
 * helper. EntityLoader builds the batches, and one CommandExecutor instance both serves as the
 * context and runs those batches. The schema name is a key made from the provider type, the
 * connection's data source and database, and the mapped name.
 */
using System.Collections.Generic;
using System.Data.Common;

#region TableProvider
internal class TableProvider : SQLiteBulkOperation
{
    private readonly CommandExecutor executor = new CommandExecutor();
    private readonly EntityLoader executorManager = new EntityLoader();

    internal override GarbeNia.Internal.InformationSchema.Table GetTable()
    {
        return SQLiteMicrosoftBulkOperation.GetTable(true, Operation);
    }

    internal override string GetSchemaName()
    {
        string key;
        // A connection wrapper is created only to read DataSource and Database, and it is disposed
        // before the key is returned.
        using (var connection = new ConnectionOpener(Operation))
        {
            DbConnection dbConnection = connection.Connection;
            // The key has the form "TypeFullName;DataSource.Database.MappedName", so the same
            // mapped name on another database gives a different key.
            key = this.GetType().FullName + ";" + dbConnection.DataSource + "." + dbConnection.Database + "." +
                  Operation.Context.MappedName;
        }
        return key;
    }

    internal override BulkOperationExecutor Context
    {
        get { return executor; }
    }

    internal override List<BulkBatch> GetColumns()
    {
        return executorManager.Execute(Operation);
    }

    internal override void SetColumns(List<BulkBatch> batches)
    {
        executor.Execute(batches);
    }
}
#endregion
