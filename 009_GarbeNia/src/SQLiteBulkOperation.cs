using System;
using System.Collections.Generic;
using System.Data.Common;
using GarbeNia;
using GarbeNia.Internal;
using GarbeNia.Internal.InformationSchema;

/// <summary>
/// The SQLite dialect (System.Data.SQLite): double-quoted names, the schema read by
/// SQLiteMicrosoftBulkOperation.GetTable, batches planned without a working table and run by the
/// SQLite executor.
/// </summary>
internal class SQLiteBulkOperation : BulkSubsetOperationBase
{
    private readonly BulkSynchronizer executor = new BulkSynchronizer();
    private readonly EntityLoader planner = new EntityLoader();

    internal override BulkOperationExecutor Context
    {
        get { return executor; }
    }

    internal override Table GetTable()
    {
        return SQLiteMicrosoftBulkOperation.GetTable(false, Operation);
    }

    internal override string GetSchemaName()
    {
        using (var connection = Context.CreateContext(new BulkBatch { Operation = Operation }))
        {
            DbConnection dbConnection = connection.Connection;
            return GetType().FullName + ";" + dbConnection.DataSource + "." + dbConnection.Database + "." + ToSubsetTableName(Operation.Context.MappedName);
        }
    }

    internal override List<BulkBatch> GetColumns()
    {
        return planner.Execute(Operation);
    }

    internal override void SetColumns(List<BulkBatch> value)
    {
        executor.Execute(value);
    }

    internal override string QuoteName(string name)
    {
        return "\"" + name + "\"";
    }

    internal override string ToSubsetTableName(string tableName)
    {
        if (tableName.StartsWith_InvariantCulture_Core("\""))
            return tableName;

        return "\"" + tableName + "\"";
    }

    /// <summary>
    /// SQLite binds at most 999 parameters a statement: a batch holds no more rows than that
    /// allows for the columns each row binds (only the keys for a delete).
    /// </summary>
    internal override void Initialize()
    {
        int parameterCount = Operation.ActionType == BulkOperationActionType.Delete ? Operation.Context.Fallbacks.Count : Operation.Context.Overrides.Count;
        Operation.BatchSize = Math.Min(Operation.BatchSize, 999 / Math.Max(parameterCount, 1));
    }

    internal override string BuildQualifiedName(string schemaName, string tableName)
    {
        schemaName = schemaName.Trim();
        return (schemaName.StartsWith_InvariantCulture_Core("\"") ? schemaName : "\"" + schemaName + "\"") + "." + tableName;
    }
}
