using System.Collections.Generic;
using GarbeNia;
using GarbeNia.Internal.InformationSchema;

internal class ConnectionProvider : SchemaProvider
{
    private readonly ExecutorImpl _actionExecutor = new ExecutorImpl();
    private readonly EntityLoader _actionPlanner = new EntityLoader();

    internal override string GetSchemaCacheKey()
    {
        // The initializer is disposed as soon as the key is built; only the connection's names are
        // read.
        using (var initializer = new ConnectionInitializerV2(Operation))
        {
            var connection = initializer.Connection;
            // The key joins this provider's type name, data source, database and destination
            // table name, so two tables or connections differ in key whenever any of these differ.
            return GetType().FullName + ";" + connection.DataSource + "." + connection.Database + "." + Operation.context.DestinationTableName;
        }
    }

    internal override Table GetInformationSchemaTable()
    {
        return TableSchemaBuilder.GetSchema(true, Operation);
    }

    internal override BulkOperationExecutor2 Executor
    {
        get { return _actionExecutor; }
    }

    /// <summary>
    /// Actions come from the batch plan built by EntityLoader; the list is what RunActions later
    /// runs.
    /// </summary>
    internal override List<OperationContext> PlanActions()
    {
        return _actionPlanner.Execute(Operation);
    }

    internal override void RunActions(List<OperationContext> actions)
    {
        _actionExecutor.Execute(actions);
    }
}
