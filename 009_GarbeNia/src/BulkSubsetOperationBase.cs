/*
 * Abstract base that declares the table lookup, schema name, column list, quoting and naming
 * members each bulk subset operation subclass must supply, while holding the bulk operation and a
 * shared name prefix.
 */
using System.Collections.Generic;

internal abstract class BulkSubsetOperationBase
{
    /// <summary>
    /// This field is static and writable, so one assignment changes the prefix seen by every
    /// instance of every subclass.
    /// </summary>
    internal static string SubsetPrefix = "ZZZSUBSET_";

    internal GarbeNia.BulkOperation Operation;

    protected BulkSubsetOperationBase()
    {
    }

    internal abstract BulkOperationExecutor Context { get; }

    internal abstract GarbeNia.Internal.InformationSchema.Table GetTable();

    internal abstract string GetSchemaName();

    internal abstract List<BulkBatch> GetColumns();

    internal abstract void SetColumns(List<BulkBatch> value);

    internal abstract string QuoteName(string name);

    internal abstract string ToSubsetTableName(string tableName);

    internal abstract void Initialize();

    internal abstract string BuildQualifiedName(string schemaName, string tableName);
}
