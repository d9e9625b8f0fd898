/*
 * Abstract contract for a bulk operation provider: subclasses supply the executor, schema lookup,
 * name handling and action steps, and the list PlanActions returns is the kind RunActions takes.
 */
using System.Collections.Generic;
using GarbeNia;
using GarbeNia.Internal;
using GarbeNia.Internal.InformationSchema;

internal abstract class BulkTableProvider
{
    internal BulkOperation Operation;
    /// <summary>
    /// Static and not readonly, so one assignment changes the prefix for every provider instance.
    /// </summary>
    internal static string SubsetPrefix = "ZZZSUBSET_";    

    internal abstract BulkOperationExecutor2 Executor { get; }

    internal abstract Table GetInformationSchemaTable();

    internal abstract string GetSchemaCacheKey();

    internal abstract List<OperationContext> PlanActions();

    internal abstract void RunActions(List<OperationContext> actions);

    internal abstract string QualifyName(string _columnName);

    internal abstract string NormalizeName(string _columnName);

    internal abstract void Prepare();

    internal abstract string BuildSubsetName(string _columnName, string _field);    
}
