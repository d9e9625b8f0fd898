using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using GarbeNia;
using GarbeNia.Internal.InformationSchema;

/// <summary>
/// The base of the Oracle dialects: each sets the executor that runs the batches and the planner
/// that makes them, and reads the schema, quotes names and builds cache keys its own way.
/// </summary>
internal abstract class SchemaLoaderBase : BulkOperationBase
{
    internal BulkExecutor4 Executor;

    internal BulkExecutor3 Planner;

    internal override BulkExecutor4 BatchExecutor => Executor;

    internal override List<BulkBatch> PlanBatches()
    {
        return Planner.Execute(Operation);
    }

    internal override void RunBatches(List<BulkBatch> columns)
    {
        Executor.Execute(columns);
    }

    internal override string GetSchemaCacheKey()
    {
        return BuildCacheKey(Operation.Context.TableName);
    }

    internal override void Refresh()
    {
    }

    internal override string QuoteIdentifier(string name)
    {
        return QuoteName(name);
    }

    internal override string EscapeValue(string name)
    {
        return QuoteQualifiedName(name);
    }

    internal override string BuildSubsetName(string schema, string table)
    {
        schema = schema.Trim();
        return (schema.StartsWith("\"") ? schema : QuoteName(schema)) + "." + table;
    }

    /// <summary>The schema cache key of a table.</summary>
    internal abstract string BuildCacheKey(string tableName);

    /// <summary>A schema-qualified name with each part quoted.</summary>
    internal virtual string QuoteQualifiedName(string name)
    {
        if (name.StartsWith("\""))
        {
            return name;
        }

        var parts = name.Split('.');
        return parts.Length > 1 ? QuoteName(parts[0]) + "." + QuoteName(parts[1]) : QuoteName(name);
    }

    internal virtual string QuoteName(string name)
    {
        return "\"" + name + "\"";
    }

    /// <summary>Runs a schema query, logging the command like every other command of the operation.</summary>
    public virtual DbDataReader ExecuteReader(DbCommand command, CommandBehavior commandBehavior, BulkOperation bulkOperation, int dbParametersIndex = 0)
    {
        if (bulkOperation.IsLoggingRequired())
            bulkOperation.LogCommandExecuting(command);

        var reader = command.ExecuteReader(commandBehavior);

        if (bulkOperation.IsLoggingRequired())
            bulkOperation.LogCommandCompleted(command, "DbDataReader");

        return reader;
    }
}
