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
    /// Caches the first text built in DeleteSql and returns it on every later call, so options
    /// changed after the first call have no effect on this builder.
    /// </summary>
    public string? BuildDeleteSql(OperationContext c)
    {
        if (string.IsNullOrEmpty(DeleteSql))
        {
            string outputDeletedSQL = string.Join(", ", c.InputOptions.Mapping.OutputDeletedColumns.Select(s => "A.[" + s.ColumnName + "]"));
            string primaryKeyStagingJoin = "";
            if (c.InputOptions.Mapping.PrimaryKeys.Count > 1)
            {
                primaryKeyStagingJoin = string.Join(" AND ", c.InputOptions.Mapping.PrimaryKeys.Select(s => "A.[" + s.ColumnName + "] = B.[" + s.ColumnName + "]"));
            }
            else
            {
                primaryKeyStagingJoin = string.Join(" AND ", c.InputOptions.Mapping.PrimaryKeys.Select(s => "A.[" + s.ColumnName + "] = B.[" + s.ColumnName + "]"));
            }

            // With no output-deleted columns the select list would end in a dangling comma, so a
            // constant 1 keeps the SQL valid.
            if (string.IsNullOrEmpty(outputDeletedSQL))
            {
                outputDeletedSQL = "1";
            }

            // Placeholders such as @(Model.StagingTable) and @(Model.DestinationTableName) are
            // left in place here for a later substitution step.
            DeleteSql = @"SELECT 'DELETE' AS [$action], A.* , @(Model.OutputDeleted) FROM (
@(Model.StagingTable)
) AS A
INNER JOIN @(Model.DestinationTableName) AS B @(IsLock) ON  @(Model.PrimaryKeyStagingJoin)
WHERE 1 = 1 @(Model.ConcurrencyCondition)
;"
                .Replace("@(Model.OutputDeleted)", outputDeletedSQL)
                .Replace("@(Model.PrimaryKeyStagingJoin)", primaryKeyStagingJoin)
                .Replace("@(IsLock)", !string.IsNullOrEmpty(c.InputOptions.TableHintSql) ? c.InputOptions.TableHintSql : (c.InputOptions.UseTableLock) ?
                 "WITH (HOLDLOCK)" : "")
                .Replace("@(Model.ConcurrencyCondition)", BuildFilterSql(c).Replace("DestinationTable", "B").Replace("StagingTable", "A"));
        }

        return DeleteSql;
    }

    /// <summary>
    /// Joins the output table back to the destination on every destination column, not on the
    /// primary keys, and caches the result in InsertOutputSql.
    /// </summary>
    public string? BuildInsertOutputSql(OperationContext c)
    {
        if (string.IsNullOrEmpty(InsertOutputSql))
        {
            string outputInsertedSQL = string.Join(", ", c.InputOptions.Mapping.OutputInsertedColumns.Select(s => "A.[" + s.ColumnName + "]"));
            string primaryKeyStagingJoin = "";
            if (c.InputOptions.Mapping.DestinationColumns.Count == 1)
            {
                primaryKeyStagingJoin = string.Join(" AND ", c.InputOptions.Mapping.DestinationColumns.Select(s => "A.[" + s.ColumnName + "] = B.[" + s.ColumnName + "]"));
            }
            else
            {
                primaryKeyStagingJoin = string.Join(" AND ", c.InputOptions.Mapping.DestinationColumns.Select(s => "A.[" + s.ColumnName + "] = B.[" + s.ColumnName + "]"));
            }

            // An empty column list is replaced by 1 so that "A.* ,1" still parses.
            if (string.IsNullOrEmpty(outputInsertedSQL))
            {
                outputInsertedSQL = "1";
            }

            // A table variable needs its name prefixed with @, which is why that template reads
            // @@(Model.OutputTableName).
            InsertOutputSql = ((c.InputOptions.Mapping.Connection.UseTableVariable) ?
                @"SELECT  A.* ,@(Model.OutputInserted) FROM @@(Model.OutputTableName) AS A
INNER JOIN @(Model.DestinationTableName) AS B @(IsLock) ON  @(Model.PrimaryKeyStagingJoin)
;" :
                @"SELECT   A.* ,@(Model.OutputInserted) FROM @(Model.OutputTableName) AS A
INNER JOIN @(Model.DestinationTableName) AS B @(IsLock) ON  @(Model.PrimaryKeyStagingJoin)
;")
                    .Replace("@(Model.OutputInserted)", outputInsertedSQL)
                    .Replace("@(Model.PrimaryKeyStagingJoin)", primaryKeyStagingJoin)
                    .Replace("@(IsLock)", !string.IsNullOrEmpty(c.InputOptions.TableHintSql) ? c.InputOptions.TableHintSql : (c.InputOptions.UseTableLock) ?
                 "WITH (HOLDLOCK)" : "");
        }

        return InsertOutputSql;
    }

    /// <summary>
    /// Picks destination columns or output-inserted columns as A-qualified names, with 1 as the
    /// fallback when the list is empty, and caches the result.
    /// </summary>
    public string? BuildOutputColumns2(OperationContext c)
    {
        if (string.IsNullOrEmpty(OutputColumnList2))
        {
            if (!c.InputOptions.Mapping.UseDestinationColumns)
            {
                OutputColumnList2 = string.Join(", ", c.InputOptions.Mapping.OutputInsertedColumns.Select(s => "A.[" + s.ColumnName + "]"));
            }
            else
            {
                OutputColumnList2 = string.Join(", ", c.InputOptions.Mapping.DestinationColumns.Select(s => "A.[" + s.ColumnName + "]"));
            }
            if (string.IsNullOrEmpty(OutputColumnList2))
            {
                OutputColumnList2 = "1";
            }
        }

        return OutputColumnList2;
    }

    /// <summary>
    /// The column list is built only on the first call, so isOutputDeleted and isOutputInserted are
    /// ignored once TemporaryTableSql is cached.
    /// </summary>
    public string? BuildTemporaryTableSql(OperationContext c, bool isOutputDeleted, bool isOutputInserted)
    {
        List<string>? columnCreate = null;
        if (string.IsNullOrEmpty(TemporaryTableSql))
        {

            // On SQL Azure the staging table gets a clustered primary key on ZZZ_Index, which
            // needs that column to exist in the column list built below.
            string text = (c.InputOptions.Mapping.Connection.IsSqlAzure) ? "CREATE TABLE @(Model.TemporaryTableName) ( @(Model.TemporaryTableColumnCreate) CONSTRAINT [PK_@(Model.TemporaryTableNamePK)] PRIMARY KEY CLUSTERED ( ZZZ_Index ASC) );" : (c.InputOptions.Mapping.Connection.UseTableVariable) ?
        "DECLARE @@(Model.TemporaryTableName) TABLE ( @(Model.TemporaryTableColumnCreate) );" :
        "CREATE TABLE @(Model.TemporaryTableName) ( @(Model.TemporaryTableColumnCreate) );";

            columnCreate = new List<string>();

            // The [$action] and ZZZ_Index columns always come first, whatever output columns
            // follow them.
            columnCreate.Add("[$action] VARCHAR(100) NULL");

            columnCreate.Add("ZZZ_Index INT NULL");

            if (isOutputDeleted)
            {
                if (c.InputOptions.Mapping.OutputDeletedColumns != null)
                {
                    if (c.InputOptions.Mapping.UseDestinationColumns)
                    {
                        // When destination columns are used, or no deleted columns are mapped, a
                        // single placeholder column ZZZ_Deleted stands in for them.
                        columnCreate.Add("ZZZ_Deleted INT NULL");
                    }
                    else if (c.InputOptions.Mapping.OutputDeletedColumns.Count > 0)
                    {
                        // Only DateTime2 carries its scale, so for example a scale of 7 yields
                        // "Col DateTime2(7) NULL", while other types use the bare SqlDbType name.
                        columnCreate.AddRange(c.InputOptions.Mapping.OutputDeletedColumns.Select(s => s.ColumnName + " " + s.SqlDbType + (s.SqlDbType == SqlDbType.DateTime2 ? "(" + s.Scale + ")" : "") + " NULL"));
                    }
                    else
                    {
                        columnCreate.Add("ZZZ_Deleted INT NULL");
                    }
                }
            }

            if (isOutputInserted)
            {
                if (c.InputOptions.Mapping.OutputInsertedColumns != null)
                {
                    if (c.InputOptions.Mapping.UseDestinationColumns)
                    {
                        columnCreate.AddRange(c.InputOptions.Mapping.DestinationColumns.Select(s => s.ColumnName + " " + s.SqlDbType + (s.SqlDbType == SqlDbType.DateTime2 ? "(" + s.Scale + ")" : "") + " NULL"));
                    }
                    else if (c.InputOptions.Mapping.OutputInsertedColumns.Count > 0)
                    {
                        columnCreate.AddRange(c.InputOptions.Mapping.OutputInsertedColumns.Select(s => s.ColumnName + " " + s.SqlDbType + (s.SqlDbType == SqlDbType.DateTime2 ? "(" + s.Scale + ")" : "") + " NULL"));
                    }
                    else
                    {
                        // With no inserted columns mapped, ZZZ_Inserted keeps a marker column in
                        // the table.
                        columnCreate.Add("ZZZ_Inserted INT NULL");
                    }
                }
            }

            TemporaryTableSql = text.Replace("@(Model.TemporaryTableColumnCreate)", string.Join(", ", columnCreate));
        }

        return TemporaryTableSql;
    }

    public string? BuildTemporaryTableCleanupSql(OperationContext c)
    {
        if (string.IsNullOrEmpty(TemporaryTableCleanupSql))
        {
            // A table variable cannot be dropped, so its rows are deleted instead, while a
            // temporary table is dropped.
            TemporaryTableCleanupSql = (c.InputOptions.Mapping.Connection.UseTableVariable) ? "DELETE FROM @@(Model.TemporaryTableName);" :
            "DROP TABLE @(Model.TemporaryTableName);";
        }

        return TemporaryTableCleanupSql;
    }

    /// <summary>
    /// Each action type has its own cached join; an action type outside these five throws.
    /// </summary>
    public string? BuildPrimaryKeyJoin(OperationContext c)
    {
        if (c.InputOptions.ActionType == BulkOperationActionType.Insert)
        {
            if (string.IsNullOrEmpty(InsertPrimaryKeyJoin))
            {
                // With more than one key and the null check on, each key uses the null-aware or
                // formula comparison, while a single key always uses plain equality.
                if (!c.InputOptions.DisablePrimaryKeyNullCheck && c.InputOptions.Mapping.PrimaryKeys.Count > 1)
                {
                    InsertPrimaryKeyJoin = string.Join(" AND ", c.InputOptions.Mapping.PrimaryKeys.Select(s => this.BuildPrimaryKeyFormula(c, s)));
                }
                else
                {
                    InsertPrimaryKeyJoin = string.Join(" AND ", c.InputOptions.Mapping.PrimaryKeys.Select(s => "DestinationTable." + s.DestinationName + " = StagingTable." + s.SourceName));
                }

                // A user formula is ANDed onto the key join in parentheses so that any OR inside
                // it cannot widen the match.
                if ((!string.IsNullOrEmpty(c.InputOptions.InsertPrimaryKeyAndFormula)))
                {
                    InsertPrimaryKeyJoin += " AND ( " + c.InputOptions.InsertPrimaryKeyAndFormula + " )";
                }
            }

            return InsertPrimaryKeyJoin;
        }

        if (c.InputOptions.ActionType == BulkOperationActionType.Update)
        {
            if (string.IsNullOrEmpty(UpdatePrimaryKeyJoin))
            {
                if (!c.InputOptions.DisablePrimaryKeyNullCheck && c.InputOptions.Mapping.PrimaryKeys.Count > 1)
                {
                    UpdatePrimaryKeyJoin = string.Join(" AND ", c.InputOptions.Mapping.PrimaryKeys.Select(s => this.BuildPrimaryKeyFormula(c, s)));
                }
                else
                {
                    UpdatePrimaryKeyJoin = string.Join(" AND ", c.InputOptions.Mapping.PrimaryKeys.Select(s => "DestinationTable." + s.DestinationName + " = StagingTable." + s.SourceName));
                }

                if ((!string.IsNullOrEmpty(c.InputOptions.UpdatePrimaryKeyAndFormula)))
                {
                    UpdatePrimaryKeyJoin += " AND ( " + c.InputOptions.UpdatePrimaryKeyAndFormula + " )";
                }
            }

            return UpdatePrimaryKeyJoin;
        }

        if (c.InputOptions.ActionType == BulkOperationActionType.Delete)
        {
            if (string.IsNullOrEmpty(DeletePrimaryKeyJoin))
            {
                if (!c.InputOptions.DisablePrimaryKeyNullCheck && c.InputOptions.Mapping.PrimaryKeys.Count > 1)
                {
                    DeletePrimaryKeyJoin = string.Join(" AND ", c.InputOptions.Mapping.PrimaryKeys.Select(s => this.BuildPrimaryKeyFormula(c, s)));
                }
                else
                {
                    DeletePrimaryKeyJoin = string.Join(" AND ", c.InputOptions.Mapping.PrimaryKeys.Select(s => "DestinationTable." + s.DestinationName + " = StagingTable." + s.SourceName));
                }

                if ((!string.IsNullOrEmpty(c.InputOptions.DeletePrimaryKeyAndFormula)))
                {
                    DeletePrimaryKeyJoin += " AND ( " + c.InputOptions.DeletePrimaryKeyAndFormula + " )";
                }
            }

            return DeletePrimaryKeyJoin;
        }

        if (c.InputOptions.ActionType == BulkOperationActionType.Merge)
        {
            if (string.IsNullOrEmpty(MergePrimaryKeyJoin))
            {
                if (!c.InputOptions.DisablePrimaryKeyNullCheck && c.InputOptions.Mapping.PrimaryKeys.Count > 1)
                {
                    MergePrimaryKeyJoin = string.Join(" AND ", c.InputOptions.Mapping.PrimaryKeys.Select(s => this.BuildPrimaryKeyFormula(c, s)));
                }
                else
                {
                    MergePrimaryKeyJoin = string.Join(" AND ", c.InputOptions.Mapping.PrimaryKeys.Select(s => "DestinationTable." + s.DestinationName + " = StagingTable." + s.SourceName));
                }

                if ((!string.IsNullOrEmpty(c.InputOptions.MergePrimaryKeyAndFormula)))
                {
                    MergePrimaryKeyJoin += " AND ( " + c.InputOptions.MergePrimaryKeyAndFormula + " )";
                }
            }

            return MergePrimaryKeyJoin;
        }

        // Synchronize takes no extra AND formula, unlike the other four actions.
        if (c.InputOptions.ActionType == BulkOperationActionType.Synchronize)
        {
            if ((string.IsNullOrEmpty(SynchronizePrimaryKeyJoin)))
            {
                if (!c.InputOptions.DisablePrimaryKeyNullCheck && c.InputOptions.Mapping.PrimaryKeys.Count > 1)
                {
                    SynchronizePrimaryKeyJoin = string.Join(" AND ", c.InputOptions.Mapping.PrimaryKeys.Select(s => this.BuildPrimaryKeyFormula(c, s)));
                }
                else
                {
                    SynchronizePrimaryKeyJoin = string.Join(" AND ", c.InputOptions.Mapping.PrimaryKeys.Select(s => "DestinationTable." + s.DestinationName + " = StagingTable." + s.SourceName));
                }
            }

            return SynchronizePrimaryKeyJoin;
        }

        throw new Exception("Unsupported Action!!!");
    }

    /// <summary>
    /// Insert has no case here, so an Insert column falls through to the null-aware or plain
    /// comparison.
    /// </summary>
    public string BuildPrimaryKeyFormula(OperationContext c, ColumnMapping2 column)
    {
        string formula = "";
        if (column.FormulaOptions != null)
        {
            switch (c.InputOptions.ActionType)
            {
                case BulkOperationActionType.Delete:
                    formula = column.FormulaOptions.FormulaPrimaryKeyDelete;
                    break;
                case BulkOperationActionType.Merge:
                    formula = column.FormulaOptions.FormulaPrimaryKeyMerge;
                    break;
                case BulkOperationActionType.Update:
                    formula = column.FormulaOptions.FormulaPrimaryKeyUpdate;
                    break;
                case BulkOperationActionType.Synchronize:
                    formula = column.FormulaOptions.FormulaPrimaryKeySynchronize;
                    break;
            }
        }

        // A per-action formula replaces the staging side of the comparison entirely.
        if (!string.IsNullOrEmpty(formula))
        {
            return "DestinationTable." + column.DestinationName + " = " + formula;
        }

        // Nullable keys also match when both sides are NULL, because in SQL NULL = NULL is not
        // true.
        if (column.ColumnInfo != null && column.ColumnInfo.IsNullable)
        {
            return "(DestinationTable." + column.DestinationName + " = StagingTable." + column.SourceName
                + " OR (DestinationTable." + column.DestinationName + " IS NULL AND StagingTable." + column.SourceName + " IS NULL))";
        }

        return "DestinationTable." + column.DestinationName + " = StagingTable." + column.SourceName;
    }

    /// <summary>
    /// Valid only for Synchronize; a full UpdateJoinFormula takes precedence over the column-based
    /// join.
    /// </summary>
    public string? BuildUpdateJoinCondition(OperationContext c)
    {
        if (c.InputOptions.ActionType != BulkOperationActionType.Synchronize)
        {
            throw new Exception("Unsupported Action!!!");
        }

        if (string.IsNullOrEmpty(UpdateJoinCondition))
        {
            if (!string.IsNullOrEmpty(c.InputOptions.UpdateJoinFormula))
            {
                UpdateJoinCondition = c.InputOptions.UpdateJoinFormula;
            }
            else if (c.InputOptions.Mapping.UpdateJoinColumns.Count > 1)
            {
                UpdateJoinCondition = string.Join(" AND ", c.InputOptions.Mapping.UpdateJoinColumns.Select(s => this.BuildPrimaryKeyFormula(c, s)));
            }
            else
            {
                UpdateJoinCondition = string.Join(" AND ", c.InputOptions.Mapping.UpdateJoinColumns.Select(s => "DestinationTable." + s.DestinationName + " = StagingTable." + s.SourceName));
            }
        }

        return UpdateJoinCondition;
    }

    public string? BuildOutputColumnList(OperationContext c)
    {
        if (c.InputOptions.ActionType == BulkOperationActionType.Delete)
        {
            if (string.IsNullOrEmpty(CachedDeleteColumns))
            {
                // Custom delete columns, when any are set, replace the default delete output
                // columns.
                List<ColumnMapping2> deleteColumns = c.InputOptions.Mapping.CustomDeleteColumns.Count > 0 ? c.InputOptions.Mapping.CustomDeleteColumns : c.InputOptions.Mapping.DeleteOutputColumns;
                CachedDeleteColumns = string.Join(", ", deleteColumns.Select(s => "A.[" + s.ColumnName + "]"));
            }

            return CachedDeleteColumns;
        }

        // Every action other than Delete shares the CachedInsertColumns list.
        if (string.IsNullOrEmpty(CachedInsertColumns))
        {
            CachedInsertColumns = string.Join(", ", c.InputOptions.Mapping.OutputColumns.Select(s => "A.[" + s.ColumnName + "]"));
        }

        return CachedInsertColumns;
    }
}
