using System.Collections.Generic;
using System.Data.Common;
using GarbeNia;
using GarbeNia.Internal;
using GarbeNia.Internal.InformationSchema;

/// <summary>
/// The SQLite dialect for System.Data.SQLite: double-quoted names, the schema read with
/// PRAGMA table_info, and the batches run by ExecutorBase (one parameterized statement per row).
/// The other SQLite clients derive from it.
/// </summary>
internal class ContextBase : SubsetBulkOperation
{
    internal override BulkOperationProcessor Dialect
    {
        get { return executor; }
    }

    internal override Table GetInformationTable()
    {
        return InformationSchemaBuilder.GetTable(true, Operation);
    }

    /// <summary>The schema cache key: this dialect's type, the database file and the table name.</summary>
    internal override string GetTableName()
    {
        using (var scope = new ConnectionInitializerAlt2(Operation))
        {
            DbConnection connection = scope.Connection;
            return GetType().FullName + ";" + connection.DataSource + "." + connection.Database + "." + Operation.Context.DestinationTableName;
        }
    }

    internal override List<BulkOperationContext> GetSubsetItems()
    {
        return planner.Execute(Operation);
    }

    internal override void SetSubsetItems(List<BulkOperationContext> items)
    {
        Dialect.Execute(items);
    }

    internal override string BuildSubsetName(string name)
    {
        return '"' + name + '"';
    }

    /// <summary>Quotes a name unless it already is, e.g. Orders gives "Orders".</summary>
    internal override string GetSubsetName(string name)
    {
        if (name.StartsWith_InvariantCulture_Core("\"") || name.StartsWith_InvariantCulture_Core("["))
        {
            return name;
        }

        return '"' + name + '"';
    }

    internal override void Prepare()
    {
    }

    /// <summary>Qualifies the table with the schema (an attached database), quoting the schema when needed.</summary>
    internal override string BuildSubsetQuery(string name, string column)
    {
        name = name.Trim();
        return (name.StartsWith_InvariantCulture_Core("\"") ? name : "\"" + name + "\"") + "." + column;
    }

    private readonly ExecutorBase executor = new ExecutorBase();
    private readonly BulkOperationRunner planner = new BulkOperationRunner();
}
