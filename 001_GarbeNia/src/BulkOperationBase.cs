/*
 * Declares the abstract contract a bulk operation fills in: subclasses supply the target table, a
 * schema cache key, batch planning and running, identifier quoting, value escaping and subset
 * naming.
 */
using System.Collections.Generic;
using GarbeNia;
using GarbeNia.Internal.InformationSchema;

#pragma warning disable EF1001
#pragma warning disable EF1002

internal abstract class BulkOperationBase
{
    /// <summary>
    /// Static and not readonly, so one assignment changes the prefix seen by every subclass
    /// instance.
    /// </summary>
    internal static string SubsetPrefix = "ZZZSUBSET_";
    internal BulkOperation Operation;

    internal abstract BulkExecutor4 BatchExecutor { get; }

    internal abstract Table GetTable();

    internal abstract string GetSchemaCacheKey();

    internal abstract List<BulkBatch> PlanBatches();

    internal abstract void RunBatches(List<BulkBatch> columns);

    internal abstract string QuoteIdentifier(string inputSql);

    internal abstract string EscapeValue(string sql);

    internal abstract void Refresh();

    internal abstract string BuildSubsetName(string columnName, string columnName2);
}
