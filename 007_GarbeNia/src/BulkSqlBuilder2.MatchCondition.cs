/*
 * Builds SQL text fragments for a bulk operation from its BulkContext: column definition lists, an
 * extra condition for rows to insert under Insert, Merge and Synchronize, and an output column
 * list. Each method fills a string field of this partial class on its first call and returns that
 * field on later calls. The fragments therefore reflect the context passed the first time, and
 * later contexts given to the same instance have no effect once a field is set. Delete keeps its
 * own column definition cache, separate from the one shared by the other action types.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
using GarbeNia;
using GarbeNia.Internal;
using Z.EntityFramework.Extensions;

internal partial class BulkSqlBuilder2
{
    /// <summary>
    /// Delete lists AliasedColumns when there are any and ReorderedColumns otherwise, while every
    /// other action type lists AddedColumns. Each entry is the column name followed by its type
    /// definition, so two columns give "A typeA, B typeB". The cache test is IsNullOrEmpty, so an
    /// empty column list yields an empty string that is rebuilt on every call.
    /// </summary>
    public string BuildColumnDefinitions(BulkContext i)
    {
        switch (i.Operation.ActionType)
        {
            case GarbeNia.BulkOperationActionType.Delete:
                if (string.IsNullOrEmpty(DeleteColumnDefinitions))
                    DeleteColumnDefinitions = string.Join(", ", ((i.Operation.Context.AliasedColumns.Count > 0) ? i.Operation.Context.AliasedColumns : i.Operation.Context.ReorderedColumns).Select(i => $"{i.ColumnName} {i.SchemaColumn.TypeDefinition}"));

                return DeleteColumnDefinitions;
            default:
                if (string.IsNullOrEmpty(ColumnDefinitions))
                    ColumnDefinitions = string.Join(", ", i.Operation.Context.AddedColumns.Select(i => $"{i.ColumnName} {i.SchemaColumn.TypeDefinition}"));

                return ColumnDefinitions;
        }
    }

    /// <summary>
    /// Each supported action type keeps its own cached condition. The null test means an empty
    /// result is cached too. The row-number clause is added only when UseRowNumberCondition is set,
    /// at least one converted column exists, and every converted column's DbTypeName equals that of
    /// some column in the chosen list.
    /// </summary>
    public string BuildMatchCondition(BulkContext i)
    {
        if (i.Operation.ActionType == BulkOperationActionType.Insert)
        {
            if (InsertMatchCondition != null)
                return InsertMatchCondition;

            if (i.Operation.UseRowNumberCondition && i.Operation.Context.ConvertedColumns.Count > 0)
            {
                // Inside the Insert branch the ActionType test is always false, so the choice
                // rests on InsertKeepIdentity alone: ExpressionColumns when InsertKeepIdentity is set, SkippedColumns otherwise.
                var statement1 = (i.Operation.ActionType != BulkOperationActionType.Insert || !i.Operation.InsertKeepIdentity) ? i.Operation.Context.SkippedColumns : i.Operation.Context.ExpressionColumns;
                if (i.Operation.Context.ConvertedColumns.All(i => statement1.Any(j => j.DbTypeName.Equals(i.DbTypeName))))
                {
                    StringBuilder sbAnd = new StringBuilder();
                    sbAnd.AppendLine(" AND (ZZZ_Row_Number = 1 OR (");
                    // With converted columns A and B this emits "StagingTable.A IS NULL AND
                    // StagingTable.B IS NULL". The full clause then keeps a row whose
                    // ZZZ_Row_Number is 1 or whose converted columns are all null.
                    sbAnd.AppendLine(string.Join(" AND ", i.Operation.Context.ConvertedColumns.Select(i => $"StagingTable.{i.ColumnName} IS NULL")));
                    sbAnd.AppendLine("))");

                    InsertMatchCondition = sbAnd.ToString();
                }
            }

            // If no row-number clause was built, the field is still null here. C# concatenation
            // treats null as empty, so the result is just " AND ( formula ) ".
            if (!string.IsNullOrEmpty(i.Operation.InsertNotMatchedAndFormula))
                InsertMatchCondition += " AND ( " + i.Operation.InsertNotMatchedAndFormula + " ) ";
            else
                InsertMatchCondition = InsertMatchCondition ?? "";

            return InsertMatchCondition;
        }

        if (i.Operation.ActionType == BulkOperationActionType.Merge)
        {
            if (MergeMatchCondition != null)
                return MergeMatchCondition;

            if (i.Operation.UseRowNumberCondition && i.Operation.Context.ConvertedColumns.Count > 0)
            {
                // Same rule as Insert, but gated by MergeKeepIdentity.
                var statement1 = (i.Operation.ActionType != BulkOperationActionType.Merge || !i.Operation.MergeKeepIdentity) ? i.Operation.Context.SkippedColumns : i.Operation.Context.ExpressionColumns;
                if (i.Operation.Context.ConvertedColumns.All(i => statement1.Any(j => j.DbTypeName.Equals(i.DbTypeName))))
                {
                    StringBuilder sbAnd = new StringBuilder();
                    sbAnd.AppendLine(" AND (ZZZ_Row_Number = 1 OR (");
                    sbAnd.AppendLine(string.Join(" AND ", i.Operation.Context.ConvertedColumns.Select(i => $"StagingTable.{i.ColumnName} IS NULL")));
                    sbAnd.AppendLine("))");

                    MergeMatchCondition = sbAnd.ToString();
                }
            }

            if (!string.IsNullOrEmpty(i.Operation.MergeNotMatchedAndFormula))
                MergeMatchCondition += " AND ( " + i.Operation.MergeNotMatchedAndFormula + " ) ";
            else
                MergeMatchCondition = MergeMatchCondition ?? "";

            return MergeMatchCondition;
        }

        if (i.Operation.ActionType == BulkOperationActionType.Synchronize)
        {
            if (SynchronizeMatchCondition != null)
                return SynchronizeMatchCondition;

            if (i.Operation.UseRowNumberCondition && i.Operation.Context.ConvertedColumns.Count > 0)
            {
                // Same rule as Insert, but gated by SynchronizeKeepIdentity.
                var statement1 = (i.Operation.ActionType != BulkOperationActionType.Synchronize || !i.Operation.SynchronizeKeepIdentity) ? i.Operation.Context.SkippedColumns : i.Operation.Context.ExpressionColumns;
                if (i.Operation.Context.ConvertedColumns.All(i => statement1.Any(j => j.DbTypeName.Equals(i.DbTypeName))))
                {
                    StringBuilder sbAnd = new StringBuilder();
                    sbAnd.AppendLine(" AND (ZZZ_Row_Number = 1 OR (");
                    sbAnd.AppendLine(string.Join(" AND ", i.Operation.Context.ConvertedColumns.Select(i => $"StagingTable.{i.ColumnName} IS NULL")));
                    sbAnd.AppendLine("))");

                    SynchronizeMatchCondition = sbAnd.ToString();
                }
            }

            if (!string.IsNullOrEmpty(i.Operation.SynchronizeNotMatchedAndFormula))
                SynchronizeMatchCondition += " AND ( " + i.Operation.SynchronizeNotMatchedAndFormula + " ) ";
            else
                SynchronizeMatchCondition = SynchronizeMatchCondition ?? "";

            return SynchronizeMatchCondition;
        }

        // Reached for any action type other than Insert, Merge or Synchronize, Delete included.
        throw new Exception("Unsupported Action!!!");
    }

    public string BuildOutputColumns(BulkContext i)
    {
        // Skips columns flagged IgnoreOnMergeUpdate and reads each remaining one from
        // DestinationTable by its DbTypeName, aliased to its ColumnName, as in "DestinationTable.X
        // AS Y". An empty result is not cached and is rebuilt on the next call.
        if (string.IsNullOrEmpty(OutputColumnList2))
            OutputColumnList2 = string.Join(", ", i.Operation.Context.TypedColumns.Where(i => !i.IgnoreOnMergeUpdate).Select(i => "DestinationTable." + i.DbTypeName + " AS " + i.ColumnName));

        return OutputColumnList2;
    }
}
