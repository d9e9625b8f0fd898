/*
 * Builds the SQL text fragments a bulk operation runs against its staging, temporary and
 * destination tables: delete and inserted-output selects, temporary table creation and cleanup,
 * key join conditions and output column lists. Each method fills a field of the class on its first
 * call and returns that field unchanged afterwards, so settings in the OperationContext are read
 * only once per instance. A result that comes out empty is not kept, and it is rebuilt on the next
 * call. Placeholders such as @(Model.StagingTable), @(Model.DestinationTableName),
 * @(Model.OutputTableName) and @(Model.TemporaryTableName) are left in the returned text.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using GarbeNia;
using GarbeNia.Internal.InformationSchema;
#nullable enable

internal partial class BulkSqlBuilder
{
    /// <summary>
    /// Returns a SELECT that joins the staging rows (A) to the destination (B) on the primary key
    /// and tags each row with a 'DELETE' action, plus the deleted output columns taken from A.
    /// </summary>
    public string? BuildDeleteSql(OperationContext c)
    {
        if (string.IsNullOrEmpty(DeleteSql))
        {
            string outputDeletedSQL = string.Join(", ", c.BulkOperation.context.DeletedOutputColumns.Select(s => "A.[" + s.DestinationName + "]"));
            string primaryKeyStagingJoin = "";
            // With one key column Id the join reads "A.[Id] = B.[Id]"; with Id and Code the parts
            // are joined with " AND ".
            if (c.BulkOperation.context.PrimaryKeyColumns.Count > 1)
            {
                primaryKeyStagingJoin = string.Join(" AND ", c.BulkOperation.context.PrimaryKeyColumns.Select(s => "A.[" + s.DestinationName + "] = B.[" + s.DestinationName + "]"));
            }
            else
            {
                primaryKeyStagingJoin = string.Join(" AND ", c.BulkOperation.context.PrimaryKeyColumns.Select(s => "A.[" + s.DestinationName + "] = B.[" + s.DestinationName + "]"));
            }

            // The template puts "A.* ," before this list, so a literal 1 keeps the SELECT list
            // valid when there are no deleted output columns.
            if (string.IsNullOrEmpty(outputDeletedSQL))
            {
                outputDeletedSQL = "1";
            }

            // An explicit TableHintSql wins over UseTableLock, and UseTableLock adds WITH
            // (HOLDLOCK); with neither set the hint slot becomes empty. The filter from
            // BuildFilterSql is written against DestinationTable and StagingTable, so those words
            // are renamed to the B and A aliases this query uses.
            DeleteSql = @"SELECT 'DELETE' AS [$action], A.* , @(Model.OutputDeleted) FROM (
@(Model.StagingTable)
) AS A
INNER JOIN @(Model.DestinationTableName) AS B @(IsLock) ON  @(Model.PrimaryKeyStagingJoin)
WHERE 1 = 1 @(Model.ConcurrencyCondition)
;"
                .Replace("@(Model.OutputDeleted)", outputDeletedSQL)
                .Replace("@(Model.PrimaryKeyStagingJoin)", primaryKeyStagingJoin)
                .Replace("@(IsLock)", !string.IsNullOrEmpty(c.BulkOperation.TableHintSql) ? c.BulkOperation.TableHintSql : (c.BulkOperation.UseTableLock) ?
                 "WITH (HOLDLOCK)" : "")
                .Replace("@(Model.ConcurrencyCondition)", BuildFilterSql(c).Replace("DestinationTable", "B").Replace("StagingTable", "A"));
        }

        return DeleteSql;
    }

    /// <summary>
    /// Returns a SELECT that reads the rows captured in the output table (A) and joins them back to
    /// the destination (B), adding the inserted output columns.
    /// </summary>
    public string? BuildInsertOutputSql(OperationContext c)
    {
        if (string.IsNullOrEmpty(InsertOutputSql))
        {
            string outputInsertedSQL = string.Join(", ", c.BulkOperation.context.InsertedOutputColumns.Select(s => "A.[" + s.DestinationName + "]"));
            string primaryKeyStagingJoin = "";
            // This join matches on every destination column, not only on the primary key.
            if (c.BulkOperation.context.DestinationColumns.Count == 1)
            {
                primaryKeyStagingJoin = string.Join(" AND ", c.BulkOperation.context.DestinationColumns.Select(s => "A.[" + s.DestinationName + "] = B.[" + s.DestinationName + "]"));
            }
            else
            {
                primaryKeyStagingJoin = string.Join(" AND ", c.BulkOperation.context.DestinationColumns.Select(s => "A.[" + s.DestinationName + "] = B.[" + s.DestinationName + "]"));
            }

            // A literal 1 keeps "A.* ," valid when there are no inserted output columns.
            if (string.IsNullOrEmpty(outputInsertedSQL))
            {
                outputInsertedSQL = "1";
            }

            // With a table variable the doubled @ leaves one literal @ before the placeholder, so
            // the name put in its place reads as a T-SQL variable.
            InsertOutputSql = ((c.BulkOperation.context.DestinationTable.UseTableVariable) ?
                @"SELECT  A.* ,@(Model.OutputInserted) FROM @@(Model.OutputTableName) AS A
INNER JOIN @(Model.DestinationTableName) AS B @(IsLock) ON  @(Model.PrimaryKeyStagingJoin)
;" :
                @"SELECT   A.* ,@(Model.OutputInserted) FROM @(Model.OutputTableName) AS A
INNER JOIN @(Model.DestinationTableName) AS B @(IsLock) ON  @(Model.PrimaryKeyStagingJoin)
;")
                    .Replace("@(Model.OutputInserted)", outputInsertedSQL)
                    .Replace("@(Model.PrimaryKeyStagingJoin)", primaryKeyStagingJoin)
                    .Replace("@(IsLock)", !string.IsNullOrEmpty(c.BulkOperation.TableHintSql) ? c.BulkOperation.TableHintSql : (c.BulkOperation.UseTableLock) ?
                 "WITH (HOLDLOCK)" : "");
        }

        return InsertOutputSql;
    }

    /// <summary>
    /// Returns the bracketed, A-qualified column list: the destination columns when
    /// UseDestinationColumns is set, otherwise the inserted output columns, with 1 when the list is
    /// empty.
    /// </summary>
    public string? BuildOutputColumns2(OperationContext c)
    {
        if (string.IsNullOrEmpty(OutputColumnList2))
        {
            if (!c.BulkOperation.context.UseDestinationColumns)
            {
                OutputColumnList2 = string.Join(", ", c.BulkOperation.context.InsertedOutputColumns.Select(s => "A.[" + s.DestinationName + "]"));
            }
            else
            {
                OutputColumnList2 = string.Join(", ", c.BulkOperation.context.DestinationColumns.Select(s => "A.[" + s.DestinationName + "]"));
            }
            if (string.IsNullOrEmpty(OutputColumnList2))
            {
                OutputColumnList2 = "1";
            }
        }

        return OutputColumnList2;
    }

    /// <summary>
    /// Returns the statement that creates the temporary table, or declares a table variable, that
    /// receives action rows. isOutputDeleted and isOutputInserted only count on the first call,
    /// since the text is kept after that.
    /// </summary>
    public string? BuildTemporaryTableSql(OperationContext c, bool isOutputDeleted, bool isOutputInserted)
    {
        List<string>? columnCreate = null;
        if (string.IsNullOrEmpty(TemporaryTableSql))
        {

            // On SQL Azure the table gets a clustered primary key on ZZZ_Index, which is why that
            // column is declared NOT NULL there and nullable in the other two forms.
            string text = (c.BulkOperation.context.DestinationTable.IsSqlAzure) ? "CREATE TABLE @(Model.TemporaryTableName) ( @(Model.TemporaryTableColumnCreate) CONSTRAINT [PK_@(Model.TemporaryTableNamePK)] PRIMARY KEY CLUSTERED ( ZZZ_Index ASC) );" : (c.BulkOperation.context.DestinationTable.UseTableVariable) ?
        "DECLARE @@(Model.TemporaryTableName) TABLE ( @(Model.TemporaryTableColumnCreate) );" :
        "CREATE TABLE @(Model.TemporaryTableName) ( @(Model.TemporaryTableColumnCreate) );";

            columnCreate = new List<string>();

            // [$action] and ZZZ_Index come first in every form.
            columnCreate.Add("[$action] VARCHAR(100) NULL");

            columnCreate.Add(c.BulkOperation.context.DestinationTable.IsSqlAzure ? "ZZZ_Index INT NOT NULL" : "ZZZ_Index INT NULL");

            // When destination columns are in use, or no deleted output columns are listed, a
            // single ZZZ_Deleted placeholder column is added in place of the deleted columns.
            if (isOutputDeleted)
            {
                if (c.BulkOperation.context.DeletedOutputColumns != null)
                {
                    if (c.BulkOperation.context.UseDestinationColumns)
                    {
                        columnCreate.Add("ZZZ_Deleted INT NULL");
                    }
                    else if (c.BulkOperation.context.DeletedOutputColumns.Count > 0)
                    {
                        // The type name comes from the SqlDbType enum, and only DateTime2 carries
                        // a size. A DateTime2 column Created with Scale 3 gives "Created
                        // DateTime2(3) NULL", and an Int column Qty gives "Qty Int NULL".
                        columnCreate.AddRange(c.BulkOperation.context.DeletedOutputColumns.Select(s => s.DestinationName + " " + s.SqlDbType + (s.SqlDbType == SqlDbType.DateTime2 ? "(" + s.Scale + ")" : "") + " NULL"));
                    }
                    else
                    {
                        columnCreate.Add("ZZZ_Deleted INT NULL");
                    }
                }
            }

            // With UseDestinationColumns set, every destination column is added; otherwise the
            // inserted output columns are added, or ZZZ_Inserted when that list is empty.
            if (isOutputInserted)
            {
                if (c.BulkOperation.context.InsertedOutputColumns != null)
                {
                    if (c.BulkOperation.context.UseDestinationColumns)
                    {
                        columnCreate.AddRange(c.BulkOperation.context.DestinationColumns.Select(s => s.DestinationName + " " + s.SqlDbType + (s.SqlDbType == SqlDbType.DateTime2 ? "(" + s.Scale + ")" : "") + " NULL"));
                    }
                    else if (c.BulkOperation.context.InsertedOutputColumns.Count > 0)
                    {
                        columnCreate.AddRange(c.BulkOperation.context.InsertedOutputColumns.Select(s => s.DestinationName + " " + s.SqlDbType + (s.SqlDbType == SqlDbType.DateTime2 ? "(" + s.Scale + ")" : "") + " NULL"));
                    }
                    else
                    {
                        columnCreate.Add("ZZZ_Inserted INT NULL");
                    }
                }
            }

            TemporaryTableSql = text.Replace("@(Model.TemporaryTableColumnCreate)", string.Join(", ", columnCreate));
        }

        return TemporaryTableSql;
    }

    /// <summary>
    /// T-SQL cannot drop a table variable, so its rows are deleted instead; a temporary table is
    /// dropped.
    /// </summary>
    public string? BuildTemporaryTableCleanupSql(OperationContext c)
    {
        if (string.IsNullOrEmpty(TemporaryTableCleanupSql))
        {
            TemporaryTableCleanupSql = (c.BulkOperation.context.DestinationTable.UseTableVariable) ? "DELETE FROM @@(Model.TemporaryTableName);" :
            "DROP TABLE @(Model.TemporaryTableName);";
        }

        return TemporaryTableCleanupSql;
    }

    /// <summary>
    /// Returns the join between DestinationTable and StagingTable for the current action type. Each
    /// action keeps its own field, and any other action type throws.
    /// </summary>
    public string? BuildPrimaryKeyJoin(OperationContext c)
    {
        if (c.BulkOperation.ActionType == BulkOperationActionType.Insert)
        {
            if (string.IsNullOrEmpty(InsertPrimaryKeyJoin))
            {
                // Per-column formulas and NULL-matching come into play only with more than one key
                // column and the null check left on. Otherwise each key gives a plain
                // "DestinationTable.X = StagingTable.Y", which is false when both sides are NULL.
                if (!c.BulkOperation.DisablePrimaryKeyNullCheck && c.BulkOperation.context.PrimaryKeyColumns.Count > 1)
                {
                    InsertPrimaryKeyJoin = string.Join(" AND ", c.BulkOperation.context.PrimaryKeyColumns.Select(s => this.BuildPrimaryKeyFormula(c, s)));
                }
                else
                {
                    InsertPrimaryKeyJoin = string.Join(" AND ", c.BulkOperation.context.PrimaryKeyColumns.Select(s => "DestinationTable." + s.DestinationName + " = StagingTable." + s.Name));
                }

                // An extra condition set for inserts is added in brackets after the key join, so
                // its own OR terms stay grouped.
                if ((!string.IsNullOrEmpty(c.BulkOperation.InsertPrimaryKeyAndFormula)))
                {
                    InsertPrimaryKeyJoin += " AND ( " + c.BulkOperation.InsertPrimaryKeyAndFormula + " )";
                }
            }

            return InsertPrimaryKeyJoin;
        }

        if (c.BulkOperation.ActionType == BulkOperationActionType.Update)
        {
            if (string.IsNullOrEmpty(UpdatePrimaryKeyJoin))
            {
                if (!c.BulkOperation.DisablePrimaryKeyNullCheck && c.BulkOperation.context.PrimaryKeyColumns.Count > 1)
                {
                    UpdatePrimaryKeyJoin = string.Join(" AND ", c.BulkOperation.context.PrimaryKeyColumns.Select(s => this.BuildPrimaryKeyFormula(c, s)));
                }
                else
                {
                    UpdatePrimaryKeyJoin = string.Join(" AND ", c.BulkOperation.context.PrimaryKeyColumns.Select(s => "DestinationTable." + s.DestinationName + " = StagingTable." + s.Name));
                }

                // Update, Delete and Merge each add their own extra condition in the same way.
                if ((!string.IsNullOrEmpty(c.BulkOperation.UpdatePrimaryKeyAndFormula)))
                {
                    UpdatePrimaryKeyJoin += " AND ( " + c.BulkOperation.UpdatePrimaryKeyAndFormula + " )";
                }
            }

            return UpdatePrimaryKeyJoin;
        }

        if (c.BulkOperation.ActionType == BulkOperationActionType.Delete)
        {
            if (string.IsNullOrEmpty(DeletePrimaryKeyJoin))
            {
                if (!c.BulkOperation.DisablePrimaryKeyNullCheck && c.BulkOperation.context.PrimaryKeyColumns.Count > 1)
                {
                    DeletePrimaryKeyJoin = string.Join(" AND ", c.BulkOperation.context.PrimaryKeyColumns.Select(s => this.BuildPrimaryKeyFormula(c, s)));
                }
                else
                {
                    DeletePrimaryKeyJoin = string.Join(" AND ", c.BulkOperation.context.PrimaryKeyColumns.Select(s => "DestinationTable." + s.DestinationName + " = StagingTable." + s.Name));
                }

                if ((!string.IsNullOrEmpty(c.BulkOperation.DeletePrimaryKeyAndFormula)))
                {
                    DeletePrimaryKeyJoin += " AND ( " + c.BulkOperation.DeletePrimaryKeyAndFormula + " )";
                }
            }

            return DeletePrimaryKeyJoin;
        }

        if (c.BulkOperation.ActionType == BulkOperationActionType.Merge)
        {
            if (string.IsNullOrEmpty(MergePrimaryKeyJoin))
            {
                if (!c.BulkOperation.DisablePrimaryKeyNullCheck && c.BulkOperation.context.PrimaryKeyColumns.Count > 1)
                {
                    MergePrimaryKeyJoin = string.Join(" AND ", c.BulkOperation.context.PrimaryKeyColumns.Select(s => this.BuildPrimaryKeyFormula(c, s)));
                }
                else
                {
                    MergePrimaryKeyJoin = string.Join(" AND ", c.BulkOperation.context.PrimaryKeyColumns.Select(s => "DestinationTable." + s.DestinationName + " = StagingTable." + s.Name));
                }

                if ((!string.IsNullOrEmpty(c.BulkOperation.MergePrimaryKeyAndFormula)))
                {
                    MergePrimaryKeyJoin += " AND ( " + c.BulkOperation.MergePrimaryKeyAndFormula + " )";
                }
            }

            return MergePrimaryKeyJoin;
        }

        // Synchronize has no extra condition and uses the key join alone.
        if (c.BulkOperation.ActionType == BulkOperationActionType.Synchronize)
        {
            if ((string.IsNullOrEmpty(SynchronizePrimaryKeyJoin)))
            {
                if (!c.BulkOperation.DisablePrimaryKeyNullCheck && c.BulkOperation.context.PrimaryKeyColumns.Count > 1)
                {
                    SynchronizePrimaryKeyJoin = string.Join(" AND ", c.BulkOperation.context.PrimaryKeyColumns.Select(s => this.BuildPrimaryKeyFormula(c, s)));
                }
                else
                {
                    SynchronizePrimaryKeyJoin = string.Join(" AND ", c.BulkOperation.context.PrimaryKeyColumns.Select(s => "DestinationTable." + s.DestinationName + " = StagingTable." + s.Name));
                }
            }

            return SynchronizePrimaryKeyJoin;
        }

        throw new Exception("Unsupported Action!!!");
    }

    /// <summary>
    /// Builds the match for one key column. A formula for the current action replaces the staging
    /// side; otherwise a nullable destination column also matches when both sides are NULL.
    /// </summary>
    public string BuildPrimaryKeyFormula(OperationContext c, ColumnMapping2 column)
    {
        string formula = "";
        if (column.ColumnMapping != null)
        {
            // Insert has no case here, so an insert never gets a key formula and falls through to
            // the checks below.
            switch (c.BulkOperation.ActionType)
            {
                case BulkOperationActionType.Delete:
                    formula = column.ColumnMapping.DeleteKeyFormula;
                    break;
                case BulkOperationActionType.Merge:
                    formula = column.ColumnMapping.MergeKeyFormula;
                    break;
                case BulkOperationActionType.Update:
                    formula = column.ColumnMapping.UpdateKeyFormula;
                    break;
                case BulkOperationActionType.Synchronize:
                    formula = column.ColumnMapping.SynchronizeKeyFormula;
                    break;
            }
        }

        // A formula f on column Id gives "DestinationTable.Id = f", with no StagingTable reference
        // unless f contains one.
        if (!string.IsNullOrEmpty(formula))
        {
            return "DestinationTable." + column.DestinationName + " = " + formula;
        }

        // For a nullable Id this yields "(DestinationTable.Id = StagingTable.Id OR
        // (DestinationTable.Id IS NULL AND StagingTable.Id IS NULL))", so NULL keys on both sides
        // are treated as equal.
        if (column.DestinationColumn != null && column.DestinationColumn.IsNullable)
        {
            return "(DestinationTable." + column.DestinationName + " = StagingTable." + column.Name
                + " OR (DestinationTable." + column.DestinationName + " IS NULL AND StagingTable." + column.Name + " IS NULL))";
        }

        // Non-nullable columns, and columns with no destination metadata, use plain equality.
        return "DestinationTable." + column.DestinationName + " = StagingTable." + column.Name;
    }

    /// <summary>
    /// Only a Synchronize operation may call this; any other action type throws before the cache is
    /// read.
    /// </summary>
    public string? BuildUpdateJoinCondition(OperationContext c)
    {
        if (c.BulkOperation.ActionType != BulkOperationActionType.Synchronize)
        {
            throw new Exception("Unsupported Action!!!");
        }

        if (string.IsNullOrEmpty(UpdateJoinCondition))
        {
            // A set UpdateJoinFormula replaces the key join entirely. Unlike BuildPrimaryKeyJoin,
            // DisablePrimaryKeyNullCheck is not consulted here.
            if (!string.IsNullOrEmpty(c.BulkOperation.UpdateJoinFormula))
            {
                UpdateJoinCondition = c.BulkOperation.UpdateJoinFormula;
            }
            else if (c.BulkOperation.context.PrimaryKeyColumns.Count > 1)
            {
                UpdateJoinCondition = string.Join(" AND ", c.BulkOperation.context.PrimaryKeyColumns.Select(s => this.BuildPrimaryKeyFormula(c, s)));
            }
            else
            {
                UpdateJoinCondition = string.Join(" AND ", c.BulkOperation.context.PrimaryKeyColumns.Select(s => "DestinationTable." + s.DestinationName + " = StagingTable." + s.Name));
            }
        }

        return UpdateJoinCondition;
    }

    /// <summary>
    /// Delete lists the delete temporary columns when there are any, falling back to the deleted
    /// output columns; every other action type lists the output mappings. Either list comes out as
    /// "A.[X], A.[Y]" and, unlike the other lists here, gets no 1 fallback when empty.
    /// </summary>
    public string? BuildOutputColumnList(OperationContext c)
    {
        if (c.BulkOperation.ActionType == BulkOperationActionType.Delete)
        {
            if (string.IsNullOrEmpty(CachedDeleteColumns))
            {
                List<ColumnMapping2> deleteColumns = c.BulkOperation.context.DeleteTemporaryColumns.Count > 0 ? c.BulkOperation.context.DeleteTemporaryColumns : c.BulkOperation.context.DeletedOutputColumns;
                CachedDeleteColumns = string.Join(", ", deleteColumns.Select(s => "A.[" + s.DestinationName + "]"));
            }

            return CachedDeleteColumns;
        }

        // Every non-delete action type shares this one field, so the first of them to call decides
        // the list.
        if (string.IsNullOrEmpty(CachedInsertColumns))
        {
            CachedInsertColumns = string.Join(", ", c.BulkOperation.context.OutputMappings.Select(s => "A.[" + s.DestinationName + "]"));
        }

        return CachedInsertColumns;
    }
}
