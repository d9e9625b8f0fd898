using System.Linq;
using GarbeNia;

/// <summary>
/// The PostgreSQL executor for Devart connections: the direct copy and the staging copy go
/// through BulkCopyFactory.LoadPostgreSql (Devart's PgSqlLoader).
/// </summary>
internal class PostgreSqlDevArtBulkProvider : PostgresBulkProvider
{
    /// <summary>Copies the rows straight into the destination table, named with its schema.</summary>
    public override void RunBinaryImport(OperationContext context)
    {
        var bulk = context.BulkOperation;
        var columns = bulk.IsKeepIdentity ? bulk.context.InsertColumnsWithIdentity : bulk.context.InsertColumns;
        var dataReader = context.Source.ToDataReader(columns.Select(x => x.Accessor), bulk.CancellationToken);

        BulkCopyFactory.LoadPostgreSql(context.ConnectionScope.Connection, bulk.context.DestinationTableName, columns.ToArray(), dataReader, true);
    }

    /// <summary>Copies the rows into the staging table; a delete copies only its key columns.</summary>
    public override void RunTemporaryTableInsert(OperationContext context)
    {
        var bulk = context.BulkOperation;
        var columns = bulk.ActionType == BulkOperationActionType.Delete
            ? bulk.context.DeleteKeyColumns.Count > 0 ? bulk.context.DeleteKeyColumns : bulk.context.PrimaryKeyColumns
            : bulk.context.StagingColumns;
        var dataReader = context.Source.ToDataReader(columns.Select(x => x.Accessor), bulk.CancellationToken);

        BulkCopyFactory.LoadPostgreSql(context.ConnectionScope.Connection, context.TemporaryTableName, columns.ToArray(), dataReader, false);
    }
}
