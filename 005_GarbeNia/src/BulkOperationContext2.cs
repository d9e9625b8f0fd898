/*
 * Ties a bulk operation to a planner and a command executor: the planner turns the operation into
 * a list of contexts, SetSubsetItems passes them to the executor, and GetTableName builds a key
 * from the type, data source, database and destination table.
 */
using GarbeNia;
using System.Collections.Generic;
using System.Data.Common;
using GarbeNia.Internal.InformationSchema;

internal class BulkOperationContext2 : ContextBase
{
    internal override BulkOperationProcessor Dialect { get { return _executor; } }

    internal override Table GetInformationTable() => InformationSchemaBuilder.GetTable(true, Operation);

    internal override string GetTableName()
    {
        using (ConnectionInitializerAlt connectionScope = new ConnectionInitializerAlt(Operation))
        {
            DbConnection connection = connectionScope.Connection;
            // The connection scope is opened only to read DataSource and Database, and it is
            // disposed before the key is returned.
            return GetType().FullName + ";" + connection.DataSource + "." + connection.Database + "." + Operation.Context.DestinationTableName;
        }
    }

    internal override List<BulkOperationContext> GetSubsetItems() => _planner.Execute(Operation);
    internal override void SetSubsetItems(List<BulkOperationContext> entities) => _executor.Execute(entities);

    private readonly DbCommandExecutor _executor = new DbCommandExecutor();
    private readonly BulkOperationRunner _planner = new BulkOperationRunner();

}
