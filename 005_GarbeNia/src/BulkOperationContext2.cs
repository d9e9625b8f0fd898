using System.Collections.Generic;
using System.Data.Common;
using GarbeNia.Internal.InformationSchema;

internal class BulkOperationContext2 : ContextBase
{
    internal override BulkOperationProcessor Executor { get { return _baseCommand; } }

    internal override Table GetInformationSchemaTable() => InformationSchemaBuilder.GetTable(true, bulkAccessor);

    /// <summary>
    /// Opens a connection scope only to read the server and database names, then disposes it before
    /// returning.
    /// </summary>
    internal override string GetConnectionKey()
    {
        using (ConnectionInitializerAlt connectionScope = new ConnectionInitializerAlt(bulkAccessor))
        {
            DbConnection connection = connectionScope.Connection;
            // The key joins this context's type, server, database and table name, so the same
            // table name on another server or database gets a separate cache entry.
            return GetType().FullName + ";" + connection.DataSource + "." + connection.Database + "." + bulkAccessor.Context.TableName;
        }
    }

    internal override List<BulkOperationContext> RunOperations() => _dbConnectionProcessor.Execute(bulkAccessor);
    internal override void ExecuteOperations(List<BulkOperationContext> entities) => _baseCommand.Execute(entities);

    private readonly DbCommandExecutor _baseCommand = new DbCommandExecutor();
    private readonly BulkOperationRunner _dbConnectionProcessor = new BulkOperationRunner();

}
