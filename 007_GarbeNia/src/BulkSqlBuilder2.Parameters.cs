/*
 * Builds and binds the SQL that applies one batch of staged rows to a destination table for a bulk
 * operation. BuildCommandText picks a SELECT, MERGE or UPDATE…FROM template and fills most
 * placeholders once, caching the result in CommandSql. Lock hints and table names are filled in
 * again on every call. The Bind methods then set values on parameters that must already exist in
 * the command under the expected names. The Build helpers cache their SQL fragments in instance
 * fields, so one builder instance is tied to one operation's configuration.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;

internal partial class BulkSqlBuilder2
{
    public void BuildCommandText(BulkContext bulkContext, DbCommand dbCommand)
    {
        // The template is built only while CommandSql is empty, so later calls reuse it and only
        // the per-call replacements at the end run again.
        if (string.IsNullOrEmpty(CommandSql))
        {
            GarbeNia.BulkOperation bulkOperation = bulkContext.Operation;
            // Output is needed when affected rows must be checked or when default columns have to
            // be read back.
            bool flag = bulkOperation.RequiresRowsAffectedValidation || bulkOperation.Context.DefaultColumns.Count > 0;
            if (bulkOperation.UseSelectOnly)
            {
                // A plain SELECT has no INSERTED pseudo-table, so "INSERTED." prefixes from the
                // column list are rewritten to the joined DestinationTable alias. When no output
                // is needed, the constant 1 stands in for the column list so the SELECT stays
                // valid.
                string insertCountQuery = "\r\nSELECT  @(Model.Action) AS [$action],\r\n\t\tStagingTable.ZZZ_Index,\r\n\t\t@(Model.Output)\r\nFROM @(Model.DestinationTableName) AS DestinationTable @(IsLock) \r\nINNER JOIN (@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin)\r\n;".Replace("@(Model.Action)", "'INSERT'").Replace("@(Model.Output)", flag ? GetColumnList(bulkContext) : "1").Replace("@(Model.PrimaryKeyStagingJoin)", GetPrimaryKeyJoin(bulkContext)).Replace("INSERTED.", "DestinationTable.");
                CommandSql = insertCountQuery;
            } else
            {
                // Three shapes are possible: a MERGE with an OUTPUT clause when output is needed,
                // a bare MERGE when the schema asks for MERGE, and otherwise an UPDATE joined to
                // the staging set. Only the UPDATE form uses the @(IsTablock) hint; the MERGE and
                // SELECT forms use @(IsLock).
                string mergeQuery = flag ? "MERGE INTO @(Model.DestinationTableName) @(IsLock) AS DestinationTable\r\nUSING\r\n(\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin)\r\nWHEN MATCHED @(Model.RowNumberCondition) @(Model.ConcurrencyCondition) THEN\r\n    UPDATE\r\n    SET     @(Model.UpdateSetStagingNames)\r\nOUTPUT\r\n    $action,\r\n    StagingTable.ZZZ_Index,\r\n    @(Model.OutputDeleted),\r\n    @(Model.OutputInserted)\r\n@(Model.OutputTable)\r\n@(Model.QueryHint)\r\n;" : bulkOperation.Context.SchemaTable.UseMergeStatement ? "MERGE INTO @(Model.DestinationTableName) @(IsLock) AS DestinationTable\r\nUSING\r\n(\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin)\r\nWHEN MATCHED @(Model.RowNumberCondition) @(Model.ConcurrencyCondition) THEN\r\n    UPDATE\r\n    SET     @(Model.UpdateSetStagingNames)\r\n@(Model.QueryHint)\r\n;" : "UPDATE DestinationTable\r\nSET     @(Model.UpdateSetStagingNames)\r\nFROM @(Model.DestinationTableName) AS DestinationTable @(IsTablock)\r\nINNER JOIN (@(Model.StagingTable)) AS StagingTable ON @(Model.PrimaryKeyStagingJoin) @(Model.RowNumberCondition) @(Model.ConcurrencyCondition) \r\n@(Model.QueryHint)\r\n;";
                // BuildJoinCondition returns text that starts with " AND", or an empty string.
                // That lets it follow the key join or "WHEN MATCHED" directly. The row-number
                // filter limits matches to staging rows with ZZZ_Row_Number 1.
                mergeQuery = mergeQuery.Replace("@(Model.PrimaryKeyStagingJoin)", GetPrimaryKeyJoin(bulkContext)).Replace("@(Model.ConcurrencyCondition)", BuildJoinCondition(bulkContext)).Replace("@(Model.UpdateSetStagingNames)", BuildOutputColumns(bulkContext)).Replace("@(Model.RowNumberCondition)", bulkOperation.UseRowNumberCondition ? "AND ZZZ_Row_Number = 1 " : "").Replace("@(Model.QueryHint)", bulkOperation.QueryHint ?? "");
                if (flag)
                {
                    // The deleted and inserted column lists must be substituted before
                    // ApplyOutputClause runs, because that call works on the text that already has
                    // them in place.
                    mergeQuery = mergeQuery.Replace("@(Model.OutputDeleted)", BuildOutputSelect(bulkContext)).Replace("@(Model.OutputInserted)", GetColumnList(bulkContext));
                    mergeQuery = ApplyOutputClause(bulkContext, mergeQuery, true, true, false);
                }

                CommandSql = mergeQuery;
            }

            // The filter wraps the staging source in a sub-select. The wrapper still contains the
            // @(Model.StagingTable) placeholder, so the placeholder survives for later formatting.
            if (!string.IsNullOrEmpty(bulkContext.Operation.UpdateStagingTableFilterFormula))
            {
                string stagingQuery = "SELECT * FROM  (\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nWHERE @(Model.FormulaWhereFilter)".Replace("@(Model.FormulaWhereFilter)", bulkContext.Operation.UpdateStagingTableFilterFormula);
                CommandSql = CommandSql.Replace("@(Model.StagingTable)", stagingQuery);
            }
        }

        // These replacements happen on every call because they depend on the current context.
        // TableHintSql, when set, overrides both lock placeholders. Otherwise UseTableLock gives
        // HOLDLOCK for @(IsLock) and TABLOCK for @(IsTablock). With neither, both placeholders
        // become empty. For a temporary name "a.b", the output table becomes "a.bz" and the PK
        // name becomes "abz".
        dbCommand.CommandText = FormatCommandText(bulkContext, dbCommand, CommandSql).Replace("@(Model.DestinationTableName)", bulkContext.Operation.Context.TargetName).Replace("@(Model.OutputTableName)", bulkContext.TemporaryTableName + "z").Replace("@(Model.OutputTableNamePK)", bulkContext.TemporaryTableName.Replace(".", "") + "z").Replace("@(IsLock)", string.IsNullOrEmpty(bulkContext.Operation.TableHintSql) ? (bulkContext.Operation.UseTableLock ? "WITH (HOLDLOCK)" : "") : bulkContext.Operation.TableHintSql).Replace("@(IsTablock)", string.IsNullOrEmpty(bulkContext.Operation.TableHintSql) ? (bulkContext.Operation.UseTableLock ? "WITH (TABLOCK)" : "") : bulkContext.Operation.TableHintSql);
    }

    /// <summary>
    /// The insert, update and merge variants all delegate to BindParameters, so binding does not
    /// depend on the action type.
    /// </summary>
    public void ApplyParameters(BulkContext bulkContext, DbCommand dbCommand) => BindParameters(bulkContext, dbCommand);

    public void ApplyParametersForInsert(BulkContext bulkContext, DbCommand dbCommand) => BindParameters(bulkContext, dbCommand);

    public void ApplyParametersForUpdate(BulkContext bulkContext, DbCommand dbCommand) => BindParameters(bulkContext, dbCommand);

    /// <summary>
    /// Execute contexts bind one parameter per column per row. Every other kind binds only the
    /// start and end row indexes.
    /// </summary>
    public void BindParameters(BulkContext bulkContext, DbCommand dbCommand)
    {
        if (bulkContext.Kind == ActionKind.Execute)
        {
            BindEntityParameters(bulkContext, dbCommand);
        } else
        {
            BindRowRangeParameters(bulkContext, dbCommand);
        }
    }

    /// <summary>
    /// Binds values for rows CurrentIndex through MaxIndex inclusive, advancing CurrentData once
    /// per row. The command must already hold a parameter for every row and column pair in this
    /// range.
    /// </summary>
    public void BindEntityParameters(BulkContext bulkContext, DbCommand dbCommand)
    {
        GarbeNia.BulkOperation bulkOperation = bulkContext.Operation;
        // Delete binds aliased columns when there are any and reordered columns otherwise; every
        // other action binds AddedColumns. The column's position in this list becomes part of the
        // parameter name, so the order must match the one used when the command text was
        // generated.
        List<ColumnMappingState> source = bulkOperation.ActionType == GarbeNia.BulkOperationActionType.Delete ? (bulkOperation.Context.AliasedColumns.Count > 0 ? bulkOperation.Context.AliasedColumns : bulkOperation.Context.ReorderedColumns) : bulkOperation.Context.AddedColumns;
        GarbeNia.SqlBulkProvider.MarkGeographyColumns(bulkOperation, source);
        for (int iBulkIndex = bulkContext.CurrentIndex; iBulkIndex <= bulkContext.MaxIndex; iBulkIndex++)
        {
            // MoveNext is called once per index and its result is not checked, so CurrentData must
            // hold at least MaxIndex - CurrentIndex + 1 remaining rows.
            bulkContext.CurrentData.MoveNext();
            for (int num = 0; num < source.Count; num++)
            {
                ColumnMappingState mappingMemberReader = source[num];
                // With ParameterPrefix "p", an empty suffix, CurrentIndex 5, row 6 and column 2,
                // the name is "@p1_2" (offset within the batch). With
                // UseBatchIndexInParameterNames it is "@p6_2".
                string rowSuffix = bulkOperation.UseBatchIndexInParameterNames ? iBulkIndex + "_" : (iBulkIndex - bulkContext.CurrentIndex) + "_";
                string parameterName = "@" + bulkOperation.ParameterPrefix + rowSuffix + num + bulkOperation.CommandParameterSuffix;
                object obj = bulkContext.CurrentData.GetValue(mappingMemberReader.Reference);
                if (obj != null)
                {
                    // Spatial values from NetTopologySuite are sent as raw SQL Server bytes. Their
                    // parameter loses its UDT type name and becomes VarBinary before the converted
                    // value is assigned below.
                    if (obj.GetType().FullName.StartsWith("NetTopologySuite.Geometries."))
                    {
                        DbParameter dbParameter = dbCommand.Parameters[parameterName];
                        ProviderParameterSetters.SetUdtTypeName(bulkOperation, dbParameter, null);
                        ProviderParameterSetters.SetSqlDbType(bulkOperation, dbParameter, SqlDbType.VarBinary);
                        obj = SqlServerBytesBridge.ToSqlServerBytes(obj, mappingMemberReader.Reference.IsGeography);
                    }
                }

                var autoTruncate = bulkOperation.AutoTruncate;
                if (autoTruncate.HasValue)
                {
                    autoTruncate = bulkOperation.AutoTruncate;
                    // Sizing runs only when AutoTruncate is explicitly false. When it is null or
                    // true, parameter sizes are left as they are.
                    if (!autoTruncate.Value)
                    {
                        // The schema's DbType is cast straight to SqlDbType, so it is expected to
                        // hold SqlDbType values. Only the four character types are resized.
                        SqlDbType sqlDbType = (SqlDbType)mappingMemberReader.SchemaColumn.DbType;
                        switch (sqlDbType)
                        {
                            case SqlDbType.Char:
                            case SqlDbType.VarChar:
                            case SqlDbType.NChar:
                            case SqlDbType.NVarChar:
                                {
                                    int size = mappingMemberReader.SchemaColumn.Size;
                                    // -1 denotes a max-length column and is passed through
                                    // unchanged.
                                    if (size == -1)
                                    {
                                        dbCommand.Parameters[parameterName].Size = size;
                                    } else
                                    {
                                        if (obj == null || obj == DBNull.Value)
                                        {
                                            dbCommand.Parameters[parameterName].Size = size;
                                        } else
                                        {
                                            if (obj is Array array)
                                            {
                                                // The size grows to fit the value but never falls
                                                // below the column size. A 12-character string for a
                                                // column of size 10 gives Size 12; a 3-character
                                                // string gives 10. Arrays use their element count.
                                                size = Math.Max(array.Length, size);
                                            } else
                                            {
                                                size = Math.Max(obj.ToString().Length, size);
                                            }

                                            dbCommand.Parameters[parameterName].Size = size;
                                        }
                                    }

                                    break;
                                }
                        }
                    }
                }

                // Nulls are sent as DBNull.Value, because a null Value is not treated as SQL NULL
                // by ADO.NET providers.
                dbCommand.Parameters[parameterName].Value = obj ?? DBNull.Value;
            }
        }
    }

    /// <summary>
    /// Gives the command the inclusive row range for this batch. With CurrentIndex 100, MaxIndex
    /// 199 and batch indexes in names, the parameters are "@" + prefix + "100_IndexStart" and
    /// "100_IndexEnd" (plus any suffix), set to 100 and 199.
    /// </summary>
    public void BindRowRangeParameters(BulkContext bulkContext, DbCommand dbCommand)
    {
        GarbeNia.BulkOperation bulkOperation = bulkContext.Operation;
        string suffix = bulkOperation.UseBatchIndexInParameterNames ? bulkContext.CurrentIndex + "_" : "";
        dbCommand.Parameters["@" + bulkOperation.ParameterPrefix + suffix + "IndexStart" + bulkOperation.CommandParameterSuffix].Value = bulkContext.CurrentIndex;
        dbCommand.Parameters["@" + bulkOperation.ParameterPrefix + suffix + "IndexEnd" + bulkOperation.CommandParameterSuffix].Value = bulkContext.MaxIndex;
    }

    /// <summary>
    /// Uses the same parameter names as BindRowRangeParameters but opens the range from 0 to
    /// int.MaxValue, so every staged row falls inside it.
    /// </summary>
    public void BindBatchRangeParameters(BulkContext bulkContext, DbCommand dbCommand)
    {
        GarbeNia.BulkOperation bulkOperation = bulkContext.Operation;
        string suffix = bulkOperation.UseBatchIndexInParameterNames ? bulkContext.CurrentIndex + "_" : "";
        string startParamName = "@" + bulkOperation.ParameterPrefix + suffix + "IndexStart" + bulkOperation.CommandParameterSuffix;
        string paramName = "@" + bulkOperation.ParameterPrefix + suffix + "IndexEnd" + bulkOperation.CommandParameterSuffix;
        dbCommand.Parameters[paramName].Value = int.MaxValue;
        dbCommand.Parameters[startParamName].Value = 0;
    }

    public void ApplyParametersForMerge(BulkContext bulkContext, DbCommand dbCommand) => BindParameters(bulkContext, dbCommand);

    /// <summary>
    /// The result is cached in JoinConditionSql. If every input is empty, the cache stays empty and
    /// the condition is rebuilt on each call. Concurrency columns form an AND group, wrapped so the
    /// text starts with " AND".
    /// </summary>
    public string BuildJoinCondition(BulkContext bulkContext)
    {
        if (string.IsNullOrEmpty(JoinConditionSql))
        {
            JoinConditionSql = string.Join(" AND ", bulkContext.Operation.Context.ConcurrencyColumns.Select(ColumnSqlFormatters.Instance.NullSafeEqualityClause));
            if (!string.IsNullOrEmpty(JoinConditionSql))
            {
                JoinConditionSql = " AND ( " + JoinConditionSql + " ) ";
            }

            // Each action type adds up to three parts from its own column lists and formula. The
            // first is an AND group of equal-or-both-null tests. The second is an OR group of
            // mismatch tests, so any one differing column satisfies it. The third is the raw
            // formula text. Action types other than these four get only the concurrency part.
            if (bulkContext.Operation.ActionType == GarbeNia.BulkOperationActionType.Update)
            {
                if (bulkContext.Operation.Context.UpdateMatchedAndConditionColumns.Count > 0)
                {
                    JoinConditionSql = JoinConditionSql + " AND (" + string.Join(" AND ", bulkContext.Operation.Context.UpdateMatchedAndConditionColumns.Select(ColumnSqlFormatters.Instance.EqualOrBothNullClause)) + ")";
                }

                if (bulkContext.Operation.Context.UpdateMatchedAndOneNotConditionColumns.Count > 0)
                {
                    JoinConditionSql = JoinConditionSql + " AND (" + string.Join(" OR ", bulkContext.Operation.Context.UpdateMatchedAndOneNotConditionColumns.Select(ColumnSqlFormatters.Instance.NotEqualOrNullMismatchClause)) + ")";
                }

                if (!string.IsNullOrEmpty(bulkContext.Operation.UpdateMatchedAndFormula))
                {
                    JoinConditionSql = JoinConditionSql + " AND ( " + bulkContext.Operation.UpdateMatchedAndFormula + " ) ";
                }
            } else if (bulkContext.Operation.ActionType == GarbeNia.BulkOperationActionType.Merge)
            {
                if (bulkContext.Operation.Context.MergeMatchedAndConditionColumns.Count > 0)
                {
                    JoinConditionSql = JoinConditionSql + " AND (" + string.Join(" AND ", bulkContext.Operation.Context.MergeMatchedAndConditionColumns.Select(ColumnSqlFormatters.Instance.EqualOrBothNullCondition)) + ")";
                }

                if (bulkContext.Operation.Context.MergeMatchedAndOneNotConditionColumns.Count > 0)
                {
                    JoinConditionSql = JoinConditionSql + " AND (" + string.Join(" OR ", bulkContext.Operation.Context.MergeMatchedAndOneNotConditionColumns.Select(ColumnSqlFormatters.Instance.NotEqualOrNullMismatchCondition)) + ")";
                }

                if (!string.IsNullOrEmpty(bulkContext.Operation.MergeMatchedAndFormula))
                {
                    JoinConditionSql = JoinConditionSql + " AND ( " + bulkContext.Operation.MergeMatchedAndFormula + " ) ";
                }
            } else if (bulkContext.Operation.ActionType == GarbeNia.BulkOperationActionType.Synchronize)
            {
                if (bulkContext.Operation.Context.SynchronizeMatchedAndConditionColumns.Count > 0)
                {
                    JoinConditionSql = JoinConditionSql + " AND (" + string.Join(" AND ", bulkContext.Operation.Context.SynchronizeMatchedAndConditionColumns.Select(ColumnSqlFormatters.Instance.EqualOrBothNullPredicate)) + ")";
                }

                if (bulkContext.Operation.Context.SynchronizeMatchedAndOneNotConditionColumns.Count > 0)
                {
                    JoinConditionSql = JoinConditionSql + " AND (" + string.Join(" OR ", bulkContext.Operation.Context.SynchronizeMatchedAndOneNotConditionColumns.Select(ColumnSqlFormatters.Instance.NotEqualOrNullMismatchPredicate)) + ")";
                }

                if (!string.IsNullOrEmpty(bulkContext.Operation.SynchronizeMatchedAndFormula))
                {
                    JoinConditionSql = JoinConditionSql + " AND ( " + bulkContext.Operation.SynchronizeMatchedAndFormula + " ) ";
                }
            } else if (bulkContext.Operation.ActionType == GarbeNia.BulkOperationActionType.Delete)
            {
                if (bulkContext.Operation.Context.DeleteMatchedAndConditionColumns.Count > 0)
                {
                    JoinConditionSql = JoinConditionSql + " AND (" + string.Join(" AND ", bulkContext.Operation.Context.DeleteMatchedAndConditionColumns.Select(ColumnSqlFormatters.Instance.EqualOrBothNullTest)) + ")";
                }

                if (bulkContext.Operation.Context.DeleteMatchedAndOneNotConditionColumns.Count > 0)
                {
                    JoinConditionSql = JoinConditionSql + " AND (" + string.Join(" OR ", bulkContext.Operation.Context.DeleteMatchedAndOneNotConditionColumns.Select(ColumnSqlFormatters.Instance.NotEqualOrNullMismatchTest)) + ")";
                }

                if (!string.IsNullOrEmpty(bulkContext.Operation.DeleteMatchedAndFormula))
                {
                    JoinConditionSql = JoinConditionSql + " AND ( " + bulkContext.Operation.DeleteMatchedAndFormula + " ) ";
                }
            }
        }

        return JoinConditionSql;
    }

    /// <summary>
    /// When the action keeps identity values, the list comes from ExpressionColumns. Otherwise it
    /// comes from SkippedColumns. Either way, only columns accepted by IsInsertableColumn are kept.
    /// The list is cached in KeyColumnList after the first non-empty build.
    /// </summary>
    public string BuildKeyColumnList(BulkContext bulkContext)
    {
        InsertColumnFilter filter = new InsertColumnFilter();
        filter.Request = bulkContext;
        if (string.IsNullOrEmpty(KeyColumnList))
        {
            if (bulkContext.Operation.ActionType == GarbeNia.BulkOperationActionType.Merge && bulkContext.Operation.MergeKeepIdentity || bulkContext.Operation.ActionType == GarbeNia.BulkOperationActionType.Synchronize && bulkContext.Operation.SynchronizeKeepIdentity || bulkContext.Operation.ActionType == GarbeNia.BulkOperationActionType.Insert && bulkContext.Operation.InsertKeepIdentity)
            {
                KeyColumnList = string.Join(", ", bulkContext.Operation.Context.ExpressionColumns.Where(filter.IsInsertableColumn).Select(ColumnSqlFormatters.Instance.SourceColumnName));
            } else
            {
                KeyColumnList = string.Join(", ", bulkContext.Operation.Context.SkippedColumns.Where(filter.IsInsertableColumn).Select(ColumnSqlFormatters.Instance.SourceColumnLabel));
            }
        }

        return KeyColumnList;
    }

    /// <summary>
    /// Uses the same column source as BuildKeyColumnList, chosen by the inverted keep-identity
    /// test. The source is filtered by ShouldInsertColumn and formatted by ResolveInsertValue, so
    /// the two lists can differ in members and text. The result is cached in ColumnNameList.
    /// </summary>
    public string BuildColumnNameList(BulkContext bulkContext)
    {
        ColumnListScope scope = new ColumnListScope();
        scope.Context = bulkContext;
        if (string.IsNullOrEmpty(ColumnNameList))
        {
            List<ColumnMappingState> allColumns;
            if ((bulkContext.Operation.ActionType != GarbeNia.BulkOperationActionType.Merge || !bulkContext.Operation.MergeKeepIdentity) && (bulkContext.Operation.ActionType != GarbeNia.BulkOperationActionType.Synchronize || !bulkContext.Operation.SynchronizeKeepIdentity) && (bulkContext.Operation.ActionType != GarbeNia.BulkOperationActionType.Insert || !bulkContext.Operation.InsertKeepIdentity))
            {
                allColumns = bulkContext.Operation.Context.SkippedColumns;
            } else
            {
                allColumns = bulkContext.Operation.Context.ExpressionColumns;
            }

            var allColumns2 = allColumns;
            ColumnNameList = string.Join(", ", allColumns2.Where(scope.ShouldInsertColumn).Select(scope.ResolveInsertValue));
        }

        return ColumnNameList;
    }

    /// <summary>
    /// Not cached: OutputColumnList is recomputed on each call. BuildOutputSelect writes the same
    /// field, so it holds whichever list was built last. An empty column set yields "1" so a select
    /// list is never empty.
    /// </summary>
    public string BuildOutputColumnList(BulkContext bulkContext)
    {
        OutputColumnList = string.Join(", ", bulkContext.Operation.Context.OutputColumns.Select(ColumnSqlFormatters.Instance.DestinationAliasedColumn));
        if (string.IsNullOrEmpty(OutputColumnList))
        {
            OutputColumnList = "1";
        }

        return OutputColumnList;
    }

    /// <summary>
    /// Produces the deleted-side output list for the MERGE template. A configured context gets the
    /// placeholder "1" instead of real columns. As with BuildOutputColumnList, an empty result
    /// falls back to "1".
    /// </summary>
    public string BuildOutputSelect(BulkContext bulkContext)
    {
        if (bulkContext.Operation.Context.IsConfigured)
        {
            OutputColumnList = "1";
        } else
        {
            OutputColumnList = string.Join(", ", bulkContext.Operation.Context.OutputColumns.Select(ColumnSqlFormatters.Instance.DeletedAliasedColumn));
        }

        if (string.IsNullOrEmpty(OutputColumnList))
        {
            OutputColumnList = "1";
        }

        return OutputColumnList;
    }
}
