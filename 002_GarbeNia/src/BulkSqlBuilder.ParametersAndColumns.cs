/*
 * Builds the SQL text that moves staged rows into a destination table and binds each batch's
 * parameter values to a command. BuildCommandText picks one of four templates (a read-only SELECT
 * join, MERGE with OUTPUT, MERGE without it, or UPDATE with an inner join) and fills it from the
 * column and filter builders further down. The filled template is cached in MergeSql, and per-call
 * names and lock hints are substituted on every call. The filter, select-column and insert-column
 * builders also cache their result in instance fields, while the output-column builders rebuild
 * OutputColumnList each time. Binding either writes every row's column values during the streaming
 * stage or writes only a start/end index pair.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using GarbeNia;

internal partial class BulkSqlBuilder
{
    /// <summary>
    /// The template is assembled only while MergeSql is empty, so option changes made after the
    /// first call affect only the placeholders replaced in the final statement.
    /// @(Model.StagingTable) is not replaced in this method, apart from being wrapped by the
    /// staging filter below.
    /// </summary>
    public void BuildCommandText(OperationContext context, DbCommand command)
    {
        if (string.IsNullOrEmpty(MergeSql))
        {
            var bulk = context.BulkOperation;
            // True when identity values are output or any output mapping exists. It selects the
            // OUTPUT template, and in the SELECT-only form it chooses a real column list over the
            // literal 1.
            var isOutput = bulk.IsOutputIdentity || bulk.context.OutputMappings.Count > 0;

            // The SELECT-only form reads the matching destination rows without changing them and
            // reports each as 'INSERT'. Output columns are produced as INSERTED.x, and because no
            // MERGE runs here they are rewritten to DestinationTable.x.
            if (bulk.UseSelectOnly)
            {
                MergeSql = @"
SELECT  @(Model.Action) AS [$action],
		StagingTable.ZZZ_Index,
		@(Model.Output)
FROM @(Model.DestinationTableName) AS DestinationTable @(IsLock) 
INNER JOIN (@(Model.StagingTable)
) AS StagingTable
ON @(Model.PrimaryKeyStagingJoin)
;"
                    .Replace("@(Model.Action)", "'INSERT'")
                    .Replace("@(Model.Output)", isOutput ? BuildOutputColumns(context) : "1")
                    .Replace("@(Model.PrimaryKeyStagingJoin)", BuildPrimaryKeyJoin(context))
                    .Replace("INSERTED.", "DestinationTable.");
            }
            else
            {

                // When enabled, only staging rows whose ZZZ_Row_Number is 1 take part in the
                // match. The fragment starts with AND so it can follow the ON clause or WHEN
                // MATCHED directly.
                var rowNumberConditionSql = bulk.UseRowNumberCondition ? "AND ZZZ_Row_Number = 1 " : "";

                // Output takes precedence and gives MERGE with OUTPUT. Without output,
                // UsingMergeHoldlockSemantices chooses a plain MERGE. Otherwise an UPDATE ...
                // INNER JOIN is used, which takes @(IsTablock) instead of @(IsLock) and appends
                // the row-number and concurrency conditions to the join's ON clause.
                MergeSql = isOutput
                    ? @"MERGE INTO @(Model.DestinationTableName) @(IsLock) AS DestinationTable
USING
(
@(Model.StagingTable)
) AS StagingTable
ON @(Model.PrimaryKeyStagingJoin)
WHEN MATCHED @(Model.RowNumberCondition) @(Model.ConcurrencyCondition) THEN
    UPDATE
    SET     @(Model.UpdateSetStagingNames)
OUTPUT
    $action,
    StagingTable.ZZZ_Index,
    @(Model.OutputDeleted),
    @(Model.OutputInserted)
@(Model.OutputTable)
@(Model.QueryHint)
;"
                    : bulk.context.DestinationTable.UsingMergeHoldlockSemantices
                        ? @"MERGE INTO @(Model.DestinationTableName) @(IsLock) AS DestinationTable
USING
(
@(Model.StagingTable)
) AS StagingTable
ON @(Model.PrimaryKeyStagingJoin)
WHEN MATCHED @(Model.RowNumberCondition) @(Model.ConcurrencyCondition) THEN
    UPDATE
    SET     @(Model.UpdateSetStagingNames)
@(Model.QueryHint)
;"
                        : @"UPDATE DestinationTable
SET     @(Model.UpdateSetStagingNames)
FROM @(Model.DestinationTableName) AS DestinationTable @(IsTablock)
INNER JOIN (@(Model.StagingTable)) AS StagingTable ON @(Model.PrimaryKeyStagingJoin) @(Model.RowNumberCondition) @(Model.ConcurrencyCondition) 
@(Model.QueryHint)
;";

                // Each of these placeholders becomes an empty string when nothing is configured: a
                // disabled row-number condition, a null QueryHint, or no filter columns. The
                // clauses then read as plain ON or WHEN MATCHED.
                MergeSql = MergeSql.Replace("@(Model.PrimaryKeyStagingJoin)", BuildPrimaryKeyJoin(context))
                    .Replace("@(Model.ConcurrencyCondition)", BuildFilterSql(context))
                    .Replace("@(Model.UpdateSetStagingNames)", BuildSourceColumnList(context))
                    .Replace("@(Model.RowNumberCondition)", rowNumberConditionSql)
                    .Replace("@(Model.QueryHint)", bulk.QueryHint ?? "");

                if (isOutput)
                {
                    // The deleted-side list is built first and the inserted-side list second. Both
                    // calls overwrite OutputColumnList, so afterwards the field holds the
                    // inserted-side list.
                    MergeSql = MergeSql
                        .Replace("@(Model.OutputDeleted)", BuildOutputColumnsIfEnabled(context))
                        .Replace("@(Model.OutputInserted)", BuildOutputColumns(context));
                    MergeSql = ApplyOutputClause(context, MergeSql, true, true, false);
                }
            }

            // The formula is inserted verbatim. Every @(Model.StagingTable) in any of the four
            // templates becomes a filtered subselect that still contains the placeholder, so the
            // later substitution of the staging source works as before.
            if (!string.IsNullOrEmpty(bulk.UpdateStagingTableFilterFormula))
            {
                var initialStagingTableSql = $@"SELECT * FROM  (
@(Model.StagingTable)
) AS StagingTable
WHERE @(Model.FormulaWhereFilter)".Replace("@(Model.FormulaWhereFilter)", bulk.UpdateStagingTableFilterFormula);

                MergeSql = MergeSql.Replace("@(Model.StagingTable)", initialStagingTableSql);
            }
        }

        // These replacements run on every call because they depend on the current context. For
        // example, a temporary table named dbo.T1 yields dbo.T1z for the output table and dboT1z
        // for the PK name. A non-empty TableHintSql overrides both lock slots. Otherwise
        // UseTableLock gives HOLDLOCK for MERGE or SELECT and TABLOCK for UPDATE, and without it
        // both slots are empty.
        command.CommandText = FormatCommandText(context, command, MergeSql)
            .Replace("@(Model.DestinationTableName)", context.BulkOperation.context.DestinationTableName)
            .Replace("@(Model.OutputTableName)", context.TemporaryTableName + "z")
            .Replace("@(Model.OutputTableNamePK)", context.TemporaryTableName.Replace(".", "") + "z")
            .Replace("@(IsLock)", !string.IsNullOrEmpty(context.BulkOperation.TableHintSql) ? context.BulkOperation.TableHintSql : context.BulkOperation.UseTableLock ? "WITH (HOLDLOCK)" : "")
            .Replace("@(IsTablock)", !string.IsNullOrEmpty(context.BulkOperation.TableHintSql) ? context.BulkOperation.TableHintSql : context.BulkOperation.UseTableLock ? "WITH (TABLOCK)" : "");
    }

    /// <summary>
    /// The insert, merge, update and delete entry points all bind the same way, so they share
    /// BindParameters.
    /// </summary>
    public void BindParametersForInsert(OperationContext context, DbCommand command)
    {
        BindParameters(context, command);
    }

    public void BindParametersForMerge(OperationContext context, DbCommand command)
    {
        BindParameters(context, command);
    }

    public void BindParametersForUpdate(OperationContext context, DbCommand command)
    {
        BindParameters(context, command);
    }

    /// <summary>
    /// Only the streaming stage sends row values. Every other stage binds just the index range of
    /// the batch.
    /// </summary>
    public void BindParameters(OperationContext context, DbCommand command)
    {
        if (context.Stage == StageKind.Streaming)
        {
            BindParameterValues(context, command);
        }
        else
        {
            BindIndexRange(context, command);
        }
    }

    /// <summary>
    /// Binds (EndIndex - StartIndex + 1) rows, for example 100..149 gives 50 rows. Each row has one
    /// parameter per key column, and the source is advanced once per row so the i-th read matches
    /// row index i.
    /// </summary>
    public void BindParameterValues(OperationContext context, DbCommand command)
    {
        var bulk = context.BulkOperation;

        // Delete matches on DeleteKeyColumns when any are configured and otherwise on the primary key;
        // other actions bind every bulk column.
        var keys = bulk.ActionType == BulkOperationActionType.Delete
            ? bulk.context.DeleteKeyColumns.Count > 0
                    ? bulk.context.DeleteKeyColumns : bulk.context.PrimaryKeyColumns
            : bulk.context.StagingColumns;

        SchemaLoader.MarkGeographyColumns(bulk, keys);

        for (var i = context.StartIndex; i <= context.EndIndex; i++)
        {
            // The return value of MoveNext is not checked, so the source must still hold at least
            // as many rows as the range covers.
            context.Source.MoveNext();
            for (var j = 0; j < keys.Count; j++)
            {
                var column = keys[j];

                // Names must match the parameters created for the command. With
                // UseAbsoluteParameterIndex the absolute row index is used, so several batches can
                // share one command; otherwise the index restarts at 0 per batch. Example: start
                // index 100, row 102, column 3 gives 102_3 or 2_3.
                var parameterName = $"@{bulk.CommandParameterPrefix}{(bulk.UseAbsoluteParameterIndex ? i : i - context.StartIndex)}_{j}{bulk.CommandParameterSuffix}";
                var value = context.Source.GetValue(column.Accessor);

                // Spatial values are detected by type name. The parameter is switched to VarBinary
                // with no UDT type name, and the value is converted according to the column's
                // IsGeography flag.
                if (value != null && value.GetType().FullName.StartsWith("NetTopologySuite.Geometries."))
                {
                    var parameter = command.Parameters[parameterName];
                    ProviderParameterSetters.SetSqlDbType(bulk, parameter, (int)SqlDbType.VarBinary);
                    ProviderParameterSetters.SetSqlUdtTypeName(bulk, parameter, null);
                    value = GeographyConverter.ConvertGeometry(value, column.Accessor.IsGeography);
                }

                // Applies only when AutoTruncate is explicitly false; null skips it. For string
                // columns the parameter Size is raised to the value's length. For example, on
                // NVarChar(10) a 15-character value gives Size 15 and a 4-character value keeps
                // 10. Arrays use their Length, and -1, null or DBNull keep the column size.
                if (bulk.AutoTruncate != null && !bulk.AutoTruncate.Value)
                {
                    switch ((SqlDbType)column.DestinationColumn.DbType)
                    {
                        case SqlDbType.Char:
                        case SqlDbType.VarChar:
                        case SqlDbType.NChar:
                        case SqlDbType.NVarChar:
                            var size = column.DestinationColumn.Size;
                            if (size == -1 | value == null || value == DBNull.Value)
                            {
                                command.Parameters[parameterName].Size = size;
                            }
                            else
                            {
                                if (value is Array array)
                                    size = Math.Max(array.Length, size);
                                else
                                    size = Math.Max(value.ToString()!.Length, size);
                                command.Parameters[parameterName].Size = size;
                            }
                            break;
                    }
                }

                // A null value is bound as DBNull.Value, so it reaches the server as SQL NULL.
                command.Parameters[parameterName].Value = value ?? DBNull.Value;
            }
        }
    }

    /// <summary>
    /// The start and end index parameters are looked up under the same names the command was
    /// created with. The StartIndex prefix is used only when UseAbsoluteParameterIndex is set.
    /// </summary>
    public void BindIndexRange(OperationContext context, DbCommand command)
    {
        // With UseAbsoluteParameterIndex the parameter names carry the batch start index, such as
        // 100_IndexStart, to keep batches in one command apart.
        var index = context.BulkOperation.UseAbsoluteParameterIndex ? context.StartIndex + "_" : "";
        var startParameterName = $"@{context.BulkOperation.CommandParameterPrefix}{index}IndexStart{context.BulkOperation.CommandParameterSuffix}";
        var endParameterName = $"@{context.BulkOperation.CommandParameterPrefix}{index}IndexEnd{context.BulkOperation.CommandParameterSuffix}";
        command.Parameters[startParameterName].Value = context.StartIndex;
        command.Parameters[endParameterName].Value = context.EndIndex;
    }

    /// <summary>
    /// Binds 0 and int.MaxValue so that every staged index falls within the range. The parameter
    /// names still carry the batch's StartIndex when absolute indexing is on.
    /// </summary>
    public void BindIndexRangeSorted(OperationContext context, DbCommand command)
    {
        var index = context.BulkOperation.UseAbsoluteParameterIndex ? context.StartIndex + "_" : "";
        var startParameterName = $"@{context.BulkOperation.CommandParameterPrefix}{index}IndexStart{context.BulkOperation.CommandParameterSuffix}";
        var endParameterName = $"@{context.BulkOperation.CommandParameterPrefix}{index}IndexEnd{context.BulkOperation.CommandParameterSuffix}";
        command.Parameters[startParameterName].Value = 0;
        command.Parameters[endParameterName].Value = int.MaxValue;
    }

    public void BindParametersForDelete(OperationContext context, DbCommand command)
    {
        BindParameters(context, command);
    }

    /// <summary>
    /// The result is cached in FilterPredicate, but an empty result is rebuilt on each call.
    /// Concurrency columns are joined with AND and wrapped in parentheses. Then, for the current
    /// action, condition columns are joined with AND, "one not" columns are joined with OR, and a
    /// raw formula is appended. Every fragment begins with AND, so the result attaches directly
    /// after a match clause. For example, two concurrency columns plus an update formula F give "
    /// AND ( a AND b )  AND ( F ) ". Insert gets only the concurrency part.
    /// </summary>
    public string BuildFilterSql(OperationContext context)
    {
        if (string.IsNullOrEmpty(FilterPredicate))
        {
            var bulk = context.BulkOperation;

            FilterPredicate = string.Join(" AND ", bulk.context.ConcurrencyColumns.Select(DelegateCache.Instance.BuildMatchClause));
            if (!string.IsNullOrEmpty(FilterPredicate))
            {
                FilterPredicate = " AND ( " + FilterPredicate + " ) ";
            }

            if (bulk.ActionType == BulkOperationActionType.Update)
            {
                if (bulk.context.UpdateMatchedAndConditionColumns.Count > 0)
                {
                    FilterPredicate = FilterPredicate + " AND (" + string.Join(" AND ", bulk.context.UpdateMatchedAndConditionColumns.Select(DelegateCache.Instance.BuildUpdateEqualityClause)) + ")";
                }
                if (bulk.context.UpdateMatchedAndOneNotConditionColumns.Count > 0)
                {
                    FilterPredicate = FilterPredicate + " AND (" + string.Join(" OR ", bulk.context.UpdateMatchedAndOneNotConditionColumns.Select(DelegateCache.Instance.BuildUpdateChangeClause)) + ")";
                }
                if (!string.IsNullOrEmpty(bulk.UpdateMatchedAndFormula))
                {
                    FilterPredicate = FilterPredicate + " AND ( " + bulk.UpdateMatchedAndFormula + " ) ";
                }
            }
            else if (bulk.ActionType == BulkOperationActionType.Merge)
            {
                if (bulk.context.MergeMatchedAndConditionColumns.Count > 0)
                {
                    FilterPredicate = FilterPredicate + " AND (" + string.Join(" AND ", bulk.context.MergeMatchedAndConditionColumns.Select(DelegateCache.Instance.BuildMergeEqualityClause)) + ")";
                }
                if (bulk.context.MergeMatchedAndOneNotConditionColumns.Count > 0)
                {
                    FilterPredicate = FilterPredicate + " AND (" + string.Join(" OR ", bulk.context.MergeMatchedAndOneNotConditionColumns.Select(DelegateCache.Instance.BuildMergeChangeClause)) + ")";
                }
                if (!string.IsNullOrEmpty(bulk.MergeMatchedAndFormula))
                {
                    FilterPredicate = FilterPredicate + " AND ( " + bulk.MergeMatchedAndFormula + " ) ";
                }
            }
            else if (bulk.ActionType == BulkOperationActionType.Synchronize)
            {
                if (bulk.context.SynchronizeMatchedAndConditionColumns.Count > 0)
                {
                    FilterPredicate = FilterPredicate + " AND (" + string.Join(" AND ", bulk.context.SynchronizeMatchedAndConditionColumns.Select(DelegateCache.Instance.BuildSynchronizeEqualityClause)) + ")";
                }
                if (bulk.context.SynchronizeMatchedAndOneNotConditionColumns.Count > 0)
                {
                    FilterPredicate = FilterPredicate + " AND (" + string.Join(" OR ", bulk.context.SynchronizeMatchedAndOneNotConditionColumns.Select(DelegateCache.Instance.BuildSynchronizeChangeClause)) + ")";
                }
                if (!string.IsNullOrEmpty(bulk.SynchronizeMatchedAndFormula))
                {
                    FilterPredicate = FilterPredicate + " AND ( " + bulk.SynchronizeMatchedAndFormula + " ) ";
                }
            }
            else if (bulk.ActionType == BulkOperationActionType.Delete)
            {
                if (bulk.context.DeleteMatchedAndConditionColumns.Count > 0)
                {
                    FilterPredicate = FilterPredicate + " AND (" + string.Join(" AND ", bulk.context.DeleteMatchedAndConditionColumns.Select(DelegateCache.Instance.BuildDeleteEqualityClause)) + ")";
                }
                if (bulk.context.DeleteMatchedAndOneNotConditionColumns.Count > 0)
                {
                    FilterPredicate = FilterPredicate + " AND (" + string.Join(" OR ", bulk.context.DeleteMatchedAndOneNotConditionColumns.Select(DelegateCache.Instance.BuildDeleteChangeClause)) + ")";
                }
                if (!string.IsNullOrEmpty(bulk.DeleteMatchedAndFormula))
                {
                    FilterPredicate = FilterPredicate + " AND ( " + bulk.DeleteMatchedAndFormula + " ) ";
                }
            }
        }

        return FilterPredicate;
    }

    /// <summary>
    /// Identity columns are included only when keep-identity is set for the current action (merge,
    /// synchronize or insert). That path uses IsInsertable and destination names, and the other
    /// path uses IsInsertableCheck and insert names. The result is cached in SelectColumnList.
    /// </summary>
    public string BuildSelectColumns(OperationContext context)
    {
        var filter = new FilterContext();
        filter.Context = context;

        if (string.IsNullOrEmpty(SelectColumnList))
        {
            var bulk = filter.Context.BulkOperation;

            if ((bulk.ActionType == BulkOperationActionType.Merge && bulk.MergeKeepIdentity)
                || (bulk.ActionType == BulkOperationActionType.Synchronize && bulk.SynchronizeKeepIdentity)
                || (bulk.ActionType == BulkOperationActionType.Insert && bulk.InsertKeepIdentity))
            {
                SelectColumnList = string.Join(", ", bulk.context.InsertColumnsWithIdentity.Where(filter.IsInsertable).Select(DelegateCache.Instance.GetDestinationColumnName));
            }
            else
            {
                SelectColumnList = string.Join(", ", bulk.context.InsertColumns.Where(filter.IsInsertableCheck).Select(DelegateCache.Instance.GetDestinationColumnNameForInsert));
            }
        }

        return SelectColumnList;
    }

    /// <summary>
    /// Uses the same choice of column list as BuildSelectColumns, but filters both paths with
    /// IsInsertable and renders each column through BuildInsertDefault. The result is cached in
    /// InsertColumnList, and an empty list is rebuilt on the next call.
    /// </summary>
    public string BuildInsertColumns(OperationContext context)
    {
        var action = new ActionContext();
        action.Context = context;

        if (string.IsNullOrEmpty(InsertColumnList))
        {
            var bulk = action.Context.BulkOperation;

            List<ColumnMapping2> columns;
            if ((bulk.ActionType == BulkOperationActionType.Merge && bulk.MergeKeepIdentity)
                || (bulk.ActionType == BulkOperationActionType.Synchronize && bulk.SynchronizeKeepIdentity)
                || (bulk.ActionType == BulkOperationActionType.Insert && bulk.InsertKeepIdentity))
            {
                columns = bulk.context.InsertColumnsWithIdentity;
            }
            else
            {
                columns = bulk.context.InsertColumns;
            }

            InsertColumnList = string.Join(", ", columns.Where(action.IsInsertable).Select(action.BuildInsertDefault));
        }

        return InsertColumnList;
    }

    /// <summary>
    /// Not cached: the list is rebuilt on every call. With no output mappings it returns the
    /// literal 1, so the SELECT or OUTPUT list stays valid SQL.
    /// </summary>
    public string BuildOutputColumns(OperationContext context)
    {
        OutputColumnList = string.Join(", ", context.BulkOperation.context.OutputMappings.Select(DelegateCache.Instance.GetDestinationColumnAliased));

        if (string.IsNullOrEmpty(OutputColumnList))
        {
            OutputColumnList = "1";
        }

        return OutputColumnList;
    }

    /// <summary>
    /// Fills the deleted-side slot of the OUTPUT clause. IgnoreOutputDeleted, or an empty mapping
    /// list, puts the literal 1 there instead of deleted-column aliases.
    /// </summary>
    public string BuildOutputColumnsIfEnabled(OperationContext context)
    {
        if (context.BulkOperation.context.IgnoreOutputDeleted)
        {
            OutputColumnList = "1";
        }
        else
        {
            OutputColumnList = string.Join(", ", context.BulkOperation.context.OutputMappings.Select(DelegateCache.Instance.GetDeletedColumnAliased));
        }

        if (string.IsNullOrEmpty(OutputColumnList))
        {
            OutputColumnList = "1";
        }

        return OutputColumnList;
    }
}
