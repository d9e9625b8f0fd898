/*
 * Provides schema lookup, batch planning and batch execution for a bulk operation. Planning goes
 * to an OperationRunner, and execution goes to this provider's own CommandExecutor, which
 * BatchExecutor also exposes.
 */
using System.Collections.Generic;
using System.Data.Common;
using GarbeNia.Internal.InformationSchema;

internal class SchemaTableProvider : BulkSchemaProvider
{
    private readonly CommandExecutor commandExecutor = new CommandExecutor();
    private readonly OperationRunner operationRunner = new OperationRunner();

    #region Methods

    internal override Table GetTable()
    {
        // Devart's SQLite connection reads the schema the same way as the other SQLite providers.
        return base.GetTable();
    }

    internal override string GetSchemaCacheKey()
    {
        using (ConnectionSetup connectionSetup = new ConnectionSetup(Operation))
        {
            DbConnection dbConnection = connectionSetup.Connection;

            // Builds "Type;Source.Database.Table" from a connection setup that is disposed
            // afterwards, so each table of each database gets its own cache entry.
            return GetType().FullName + ";" + dbConnection.DataSource + "." + dbConnection.Database + "." + Operation.Context.TableName;
        }
    }

    internal override BulkExecutor4 BatchExecutor
    {
        get { return commandExecutor; }
    }

    internal override List<BulkBatch> PlanBatches()
    {
        return operationRunner.Execute(Operation);
    }

    internal override void RunBatches(List<BulkBatch> batches)
    {
        // Runs the planned batches through the same executor that BatchExecutor returns.
        commandExecutor.Execute(batches);
    }

    #endregion
}
