/*
 * Declares what a subclass supplies so a bulk operation can work on a table subset: its schema
 * table, name, items, subset naming, a preparation step and per-column query text.
 */
#region

using System.Collections.Generic;
using GarbeNia.Internal;
using GarbeNia.Internal.InformationSchema;

#endregion

// ReSharper disable once CheckNamespace
namespace GarbeNia
{
  internal abstract class SubsetBulkOperation
  {
    protected SubsetBulkOperation()
    {
    }

    /// <summary>
    /// Nothing here assigns it, so it stays null until a caller sets it.
    /// </summary>
    internal BulkOperation Operation;

    internal abstract BulkOperationProcessor Dialect { get; }

    internal abstract Table GetInformationTable();

    internal abstract string GetTableName();

    internal abstract List<BulkOperationContext> GetSubsetItems();

    internal abstract void SetSubsetItems(List<BulkOperationContext> columns);

    internal abstract string BuildSubsetName(string name);

    internal abstract string GetSubsetName(string name);

    internal abstract void Prepare();

    internal abstract string BuildSubsetQuery(string columnName, string alias);

    /// <summary>
    /// Static and writable, so one value is shared by every subclass.
    /// </summary>
    internal static string SubsetPrefix = "ZZZSUBSET_";

  } // class
} // namespace
