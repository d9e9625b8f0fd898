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
    public string BuildColumnDefinitions(BulkContext i)
    {
        switch (i.mer.ActionType)
        {
            case GarbeNia.BulkOperationActionType.Delete:
                // Delete caches its own list, taken from aliased columns when any exist, else from
                // reordered columns. An empty result is rebuilt on every call.
                if (string.IsNullOrEmpty(DeleteColumnDefinitions))
                    DeleteColumnDefinitions = string.Join(", ", ((i.mer.Context.AliasedColumns.Count > 0) ? i.mer.Context.AliasedColumns : i.mer.Context.ReorderedColumns).Select(i => $"{i.ColumnName} {i.SchemaColumn.naa}"));

                return DeleteColumnDefinitions;
            default:
                if (string.IsNullOrEmpty(ColumnDefinitions))
                    ColumnDefinitions = string.Join(", ", i.mer.Context.AddedColumns.Select(i => $"{i.ColumnName} {i.SchemaColumn.naa}"));

                return ColumnDefinitions;
        }
    }

    public string BuildMatchCondition(BulkContext i)
    {
        if (i.mer.ActionType == BulkOperationActionType.Insert)
        {
            if (InsertMatchCondition != null)
                return InsertMatchCondition;

            if (i.mer.iga && i.mer.Context.ConvertedColumns.Count > 0)
            {
                // Inside the Insert branch the ActionType test is always false, so the choice
                // rests on igo alone: ExpressionColumns when igo is set, SkippedColumns otherwise.
                var statement1 = (i.mer.ActionType != BulkOperationActionType.Insert || !i.mer.igo) ? i.mer.Context.SkippedColumns : i.mer.Context.ExpressionColumns;
                // The filter is added only when every converted column has a DbTypeName match in
                // the chosen list. ConvertedColumns is non-empty here, so All cannot pass on an
                // empty list.
                if (i.mer.Context.ConvertedColumns.All(i => statement1.Any(j => j.DbTypeName.Equals(i.DbTypeName))))
                {
                    StringBuilder sbAnd = new StringBuilder();
                    // For converted columns A and B this yields " AND (ZZZ_Row_Number = 1 OR (",
                    // "StagingTable.A IS NULL AND StagingTable.B IS NULL" and "))" on separate
                    // lines.
                    sbAnd.AppendLine(" AND (ZZZ_Row_Number = 1 OR (");
                    sbAnd.AppendLine(string.Join(" AND ", i.mer.Context.ConvertedColumns.Select(i => $"StagingTable.{i.ColumnName} IS NULL")));
                    sbAnd.AppendLine("))");

                    InsertMatchCondition = sbAnd.ToString();
                }
            }

            if (!string.IsNullOrEmpty(i.mer.InsertNotMatchedAndFormula))
                InsertMatchCondition += " AND ( " + i.mer.InsertNotMatchedAndFormula + " ) ";
            else
                InsertMatchCondition = InsertMatchCondition ?? "";

            return InsertMatchCondition;
        }

        if (i.mer.ActionType == BulkOperationActionType.Merge)
        {
            if (MergeMatchCondition != null)
                return MergeMatchCondition;

            if (i.mer.iga && i.mer.Context.ConvertedColumns.Count > 0)
            {
                // Same rule as Insert, but gated by igp.
                var statement1 = (i.mer.ActionType != BulkOperationActionType.Merge || !i.mer.igp) ? i.mer.Context.SkippedColumns : i.mer.Context.ExpressionColumns;
                if (i.mer.Context.ConvertedColumns.All(i => statement1.Any(j => j.DbTypeName.Equals(i.DbTypeName))))
                {
                    StringBuilder sbAnd = new StringBuilder();
                    sbAnd.AppendLine(" AND (ZZZ_Row_Number = 1 OR (");
                    sbAnd.AppendLine(string.Join(" AND ", i.mer.Context.ConvertedColumns.Select(i => $"StagingTable.{i.ColumnName} IS NULL")));
                    sbAnd.AppendLine("))");

                    MergeMatchCondition = sbAnd.ToString();
                }
            }

            if (!string.IsNullOrEmpty(i.mer.MergeNotMatchedAndFormula))
                MergeMatchCondition += " AND ( " + i.mer.MergeNotMatchedAndFormula + " ) ";
            else
                MergeMatchCondition = MergeMatchCondition ?? "";

            return MergeMatchCondition;
        }

        if (i.mer.ActionType == BulkOperationActionType.Synchronize)
        {
            if (SynchronizeMatchCondition != null)
                return SynchronizeMatchCondition;

            if (i.mer.iga && i.mer.Context.ConvertedColumns.Count > 0)
            {
                // Same rule as Insert, but gated by igq.
                var statement1 = (i.mer.ActionType != BulkOperationActionType.Synchronize || !i.mer.igq) ? i.mer.Context.SkippedColumns : i.mer.Context.ExpressionColumns;
                if (i.mer.Context.ConvertedColumns.All(i => statement1.Any(j => j.DbTypeName.Equals(i.DbTypeName))))
                {
                    StringBuilder sbAnd = new StringBuilder();
                    sbAnd.AppendLine(" AND (ZZZ_Row_Number = 1 OR (");
                    sbAnd.AppendLine(string.Join(" AND ", i.mer.Context.ConvertedColumns.Select(i => $"StagingTable.{i.ColumnName} IS NULL")));
                    sbAnd.AppendLine("))");

                    SynchronizeMatchCondition = sbAnd.ToString();
                }
            }

            if (!string.IsNullOrEmpty(i.mer.SynchronizeNotMatchedAndFormula))
                SynchronizeMatchCondition += " AND ( " + i.mer.SynchronizeNotMatchedAndFormula + " ) ";
            else
                SynchronizeMatchCondition = SynchronizeMatchCondition ?? "";

            return SynchronizeMatchCondition;
        }

        // Delete and any other action type have no match condition.
        throw new Exception("Unsupported Action!!!");
    }

    public string BuildOutputColumns(BulkContext i)
    {
        if (string.IsNullOrEmpty(OutputColumnList2))
            OutputColumnList2 = string.Join(", ", i.mer.Context.TypedColumns.Where(i => !i.mpt).Select(i => "DestinationTable." + i.DbTypeName + " AS " + i.ColumnName));

        return OutputColumnList2;
    }
}
