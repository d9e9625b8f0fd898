/*
 * Builds SQL Server command text for bulk insert, update, delete, merge and synchronize operations
 * by filling string templates that contain @(Model.Name) placeholders, and creates and fills the
 * DbCommand parameters those templates refer to. Each Build*Command method assembles its action's
 * statement once and stores it in a Cached* field. On every call it then resolves the staging
 * source, either inline parameter SELECTs or an index range over a temporary table, and
 * substitutes the table names and lock hints into command.CommandText. The Bind* methods must run
 * after the matching build step, because they find parameters by the same generated names and only
 * set their values. The join, column-list, output and concurrency helpers also cache into fields,
 * so one builder instance keeps the SQL shape derived from the first context it sees.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data.Common;
using System.Data.Linq.Mapping;
using System.Data;
using GarbeNia;
using GarbeNia.Internal;
using GarbeNia.Internal.InformationSchema;

internal partial class BulkSqlBuilder
{
    /// <summary>
    /// Lazily built SQL fragments. An empty or null value means the fragment has not been built
    /// yet; the owning builder fills the field on first use and returns it unchanged afterwards, so
    /// later contexts never change it.
    /// </summary>
    public string CachedDeleteSql;
    public string CachedInsertSql;
    public string CachedMergeSql;
    public string CachedUpdateSql;
    public string CachedInsertColumnNames;
    public string CachedInsertStagingNames;
    /// <summary>
    /// Unlike the other fields, this one is overwritten on every call of
    /// BuildDestinationOutputNames and BuildDeletedOutputNames and only carries their latest
    /// result.
    /// </summary>
    public string CachedOutputNames;
    public string CachedOutputInsertedNames;
    public string CachedTemporaryTableColumns;
    public string CachedCleanupSql;
    public string CachedOutputInsertedSelectSql;
    public string CachedDeleteOutputSelectSql;
    /// <summary>
    /// The three NotMatchedAnd fields use null rather than empty as "not built", because an empty
    /// string is a valid finished value for them.
    /// </summary>
    public string CachedInsertNotMatchedAnd;
    public string CachedMergeNotMatchedAnd;
    public string CachedSynchronizeNotMatchedAnd;
    /// <summary>
    /// Key join conditions are cached per action type because each action type applies its own key
    /// formulas and extra AND formula.
    /// </summary>
    public string CachedInsertPrimaryKeyJoin;
    public string CachedDeletePrimaryKeyJoin;
    public string CachedMergePrimaryKeyJoin;
    public string CachedUpdatePrimaryKeyJoin;
    public string CachedSynchronizePrimaryKeyJoin;
    public string CachedPrimaryKeySubsetJoin;
    public string CachedDeletedColumnNames;
    public string CachedOutputInsertedColumns;
    public string CachedUpdateSetStagingNames;
    public string CachedConcurrencyCondition;

    /// <summary>
    /// Appends a batch that returns two counts over the temporary table: the number of distinct
    /// primary-key groups and the total row count. For example, keys 1, 1, 2, 3, 4 give
    /// countGroupBy 4 and count 5, so unequal counts mean some key repeats in the staging rows.
    /// </summary>
    public void AppendCountGroupBySql(BulkContext context, DbCommand command)
    {
        string sql = GroupByCountTemplate.Replace("@(Model.TemporaryTableName)", context.TemporaryTableName)
            .Replace("@(Model.PrimaryKeysName)", string.Join(",", context.BulkOperation.Context.PrimaryKeys.Select(x => x.StagingName)));

        // Appends rather than assigns, so any statements already in the command text run first in
        // the same batch.
        command.CommandText += sql;
    }

    /// <summary>
    /// Builds the bulk delete statement on the first call. Every call then resolves the staging
    /// source, which also adds that source's parameters to the command, and fills the per-call
    /// names and hints. Call it once per new command so parameters are not added twice.
    /// </summary>
    public void BuildDeleteCommand(BulkContext context, DbCommand command)
    {
        if (string.IsNullOrEmpty(CachedDeleteSql))
        {
            var operation = context.BulkOperation;
            // Output is needed when rows-affected validation is on or deleted values must be
            // returned.
            bool hasOutput = operation.RequiresRowsAffectedValidation || operation.Context.HasDeleteOutput;

            // The sorted form is a plain SELECT of matching destination rows, and it only makes
            // sense when something must be returned, so it is rejected without output.
            if (operation.IsSorted)
            {
                if (!hasOutput)
                {
                    throw new Exception(ExceptionMessage.GeneralException);
                }

                // A SELECT has no INSERTED pseudo-table, so the output column list is rewritten to
                // read from the DestinationTable alias of the join.
                CachedDeleteSql = OutputSelectTemplate.Replace("@(Model.Action)", "'INSERT'")
                    .Replace("@(Model.Output)", BuildInsertedOutputNames(context))
                    .Replace("@(Model.PrimaryKeyStagingJoin)", BuildPrimaryKeyJoin(context))
                    .Replace("INSERTED.", "DestinationTable.");
            }
            else
            {
                // A MERGE with OUTPUT is used whenever output is needed. Otherwise the provider's
                // UseMergeStatement setting chooses between MERGE ... DELETE and DELETE ... INNER
                // JOIN.
                string sql = hasOutput
                    ? MergeDeleteMatchedOutputTemplate
                    : operation.Context.Provider.UseMergeStatement ? MergeDeleteMatchedTemplate : DeleteJoinTemplate;

                sql = sql.Replace("@(Model.PrimaryKeyStagingJoin)", BuildPrimaryKeyJoin(context))
                    .Replace("@(Model.ConcurrencyCondition)", BuildConcurrencyCondition(context))
                    .Replace("@(Model.RowNumberCondition)", operation.HasComputed ? "AND DRALAVEL_Row_Number = 1 " : "")
                    .Replace("@(Model.QueryHint)", operation.TagText ?? "");

                if (hasOutput)
                {
                    sql = sql.Replace("@(Model.OutputDeleted)", BuildDeletedOutputNames(context));
                    // Only pre-delete values exist for a delete, so the output table gets the
                    // deleted columns and no inserted ones.
                    sql = ApplyOutputTable(context, sql, true, false, false);
                }

                CachedDeleteSql = sql;
            }

            // The filter template itself contains @(Model.StagingTable). Replacing the placeholder
            // with it leaves an inner placeholder that ResolveSourceSql fills later, so the filter
            // becomes a WHERE around the real staging source.
            if (!string.IsNullOrEmpty(context.BulkOperation.DeleteStagingTableFilterFormula))
            {
                string filter = StagingFilterTemplate.Replace("@(Model.FormulaWhereFilter)", context.BulkOperation.DeleteStagingTableFilterFormula);
                CachedDeleteSql = CachedDeleteSql.Replace("@(Model.StagingTable)", filter);
            }
        }

        // A TableHintSql value overrides both hints. Otherwise UseTableLock selects HOLDLOCK for
        // MERGE/SELECT templates and TABLOCK for join templates, and with neither setting both
        // hints are empty. These are recomputed on each call and never cached.
        string lockHint = !string.IsNullOrEmpty(context.BulkOperation.TableHintSql)
            ? context.BulkOperation.TableHintSql
            : context.BulkOperation.UseTableLock ? HoldLockHint : "";
        string tableLockHint = !string.IsNullOrEmpty(context.BulkOperation.TableHintSql)
            ? context.BulkOperation.TableHintSql
            : context.BulkOperation.UseTableLock ? TableLockHint : "";

        // The output table name is the temporary table name plus "z". The constraint name also
        // removes dots; for example "#T.1" gives "#T1z".
        command.CommandText = ResolveSourceSql(context, command, CachedDeleteSql)
            .Replace("@(Model.DestinationTableName)", context.BulkOperation.Context.DestinationTableName)
            .Replace("@(Model.OutputTableName)", context.TemporaryTableName + "z")
            .Replace("@(Model.OutputTableNamePK)", context.TemporaryTableName.Replace(".", "") + "z")
            .Replace("@(IsLock)", lockHint)
            .Replace("@(IsTablock)", tableLockHint);
    }

    /// <summary>
    /// Builds the bulk insert statement once, following the same caching and per-call resolution
    /// pattern as BuildDeleteCommand.
    /// </summary>
    public void BuildInsertCommand(BulkContext context, DbCommand command)
    {
        if (string.IsNullOrEmpty(CachedInsertSql))
        {
            var operation = context.BulkOperation;
            // For inserts, output is needed when rows-affected validation is on or any output
            // column is configured.
            bool hasOutput = operation.RequiresRowsAffectedValidation || operation.Context.OutputColumns.Count > 0;

            if (operation.IsSorted)
            {
                CachedInsertSql = OutputSelectTemplate.Replace("@(Model.Action)", "'INSERT'")
                    .Replace("@(Model.Output)", hasOutput ? BuildInsertedOutputNames(context) : "1")
                    .Replace("@(Model.PrimaryKeyStagingJoin)", BuildPrimaryKeyJoin(context))
                    .Replace("INSERTED.", "DestinationTable.");
            }
            else
            {
                // A locked, synchronized insert with output uses the force-output MERGE. Its WHEN
                // MATCHED branch performs a variable-only update so that matched rows also produce
                // OUTPUT rows.
                bool forceOutput = operation.IsTableLocked && operation.IsSynchronized;
                string insertStagingNames = BuildInsertStagingNames(context);
                string notMatchedAnd = BuildInsertNotMatchedAnd(context);
                string sql;

                if (hasOutput)
                {
                    // No insertable staging value means the row can only be created with INSERT
                    // DEFAULT VALUES. Those templates join ON 1 = 2, so every staging row counts
                    // as not matched.
                    if (string.IsNullOrEmpty(insertStagingNames))
                    {
                        sql = operation.IsSynchronized ? MergeInsertDefaultNotExistsOutputTemplate : MergeInsertDefaultOutputTemplate;
                    }
                    else
                    {
                        sql = forceOutput ? MergeForceOutputTemplate : MergeInsertOutputTemplate;
                    }
                }
                else
                {
                    if (string.IsNullOrEmpty(insertStagingNames))
                    {
                        sql = operation.IsSynchronized ? MergeInsertDefaultNotExistsTemplate : MergeInsertDefaultTemplate;
                    }
                    else if (operation.Context.Provider.UseMergeStatement || !string.IsNullOrEmpty(context.BulkOperation.InsertNotMatchedAndFormula))
                    {
                        sql = MergeInsertTemplate;
                    }
                    else if (operation.IsSynchronized)
                    {
                        sql = InsertSelectNotExistsTemplate;
                    }
                    else if (!string.IsNullOrEmpty(notMatchedAnd))
                    {
                        sql = InsertSelectNotMatchedTemplate;
                    }
                    else
                    {
                        sql = InsertSelectTemplate;
                    }
                }

                // For non-synchronized inserts the MERGE join defaults to the always-false "1 =
                // 2", so every staging row is inserted. An InsertPrimaryKeyAndFormula replaces
                // that join entirely.
                string primaryKeyFormula = "1 = 2";
                if (!string.IsNullOrEmpty(context.BulkOperation.InsertPrimaryKeyAndFormula))
                {
                    primaryKeyFormula = context.BulkOperation.InsertPrimaryKeyAndFormula;
                }

                sql = sql.Replace("@(Model.InsertColumnNames)", BuildInsertColumnNames(context))
                    .Replace("@(Model.PrimaryKeyStagingJoin)", operation.IsSynchronized ? BuildPrimaryKeyJoin(context) : primaryKeyFormula)
                    .Replace("@(Model.InsertStagingNames)", insertStagingNames)
                    .Replace("@(Model.NotMatchedAnd)", notMatchedAnd)
                    .Replace("@(Model.QueryHint)", operation.TagText ?? "");

                if (hasOutput)
                {
                    sql = sql.Replace("@(Model.OutputInserted)", BuildInsertedOutputNames(context));
                    sql = ApplyOutputTable(context, sql, false, true, false);
                }

                // Traced inserts with an identity column wrap the statement in IDENTITY_INSERT
                // ON/OFF. BuildInsertColumnNames then lists InsertColumnsWithIdentity for the same
                // condition, so explicit identity values can be written, and the context is
                // flagged.
                if (context.BulkOperation.IsTraced && context.BulkOperation.Context.Provider.IdentityColumn != null)
                {
                    sql = IdentityInsertOnSql + Environment.NewLine + sql + Environment.NewLine + IdentityInsertOffSql;
                    context.HasIdentityInsert = true;
                }

                CachedInsertSql = sql;
            }

            if (!string.IsNullOrEmpty(context.BulkOperation.InsertStagingTableFilterFormula))
            {
                string filter = StagingFilterTemplate.Replace("@(Model.FormulaWhereFilter)", context.BulkOperation.InsertStagingTableFilterFormula);
                CachedInsertSql = CachedInsertSql.Replace("@(Model.StagingTable)", filter);
            }
        }

        string lockHint = !string.IsNullOrEmpty(context.BulkOperation.TableHintSql)
            ? context.BulkOperation.TableHintSql
            : context.BulkOperation.UseTableLock ? HoldLockHint : "";
        string tableLockHint = !string.IsNullOrEmpty(context.BulkOperation.TableHintSql)
            ? context.BulkOperation.TableHintSql
            : context.BulkOperation.UseTableLock ? TableLockHint : "";

        command.CommandText = ResolveSourceSql(context, command, CachedInsertSql)
            .Replace("@(Model.DestinationTableName)", context.BulkOperation.Context.DestinationTableName)
            .Replace("@(Model.OutputTableName)", context.TemporaryTableName + "z")
            .Replace("@(Model.OutputTableNamePK)", context.TemporaryTableName.Replace(".", "") + "z")
            .Replace("@(IsLock)", lockHint)
            .Replace("@(IsTablock)", tableLockHint);
    }

    /// <summary>
    /// Builds the bulk merge statement, which is also used for the insert/update part of
    /// synchronize, once. It then applies the same per-call resolution as the other Build*Command
    /// methods, but uses only the HOLDLOCK hint.
    /// </summary>
    public void BuildMergeCommand(BulkContext context, DbCommand command)
    {
        if (string.IsNullOrEmpty(CachedMergeSql))
        {
            var operation = context.BulkOperation;
            bool hasOutput = operation.RequiresRowsAffectedValidation || operation.Context.OutputColumns.Count > 0;
            string primaryKeyJoin = BuildPrimaryKeyJoin(context);

            // For synchronize, an extra formula is ANDed onto the key join used by this merge.
            // AppendSynchronizeDeleteCommand adds its own, separate formula.
            if (operation.ActionType == BulkOperationActionType.Synchronize && !string.IsNullOrEmpty(context.BulkOperation.SynchronizePrimaryKeyAndFormulaMerge))
            {
                primaryKeyJoin = primaryKeyJoin + " AND ( " + context.BulkOperation.SynchronizePrimaryKeyAndFormulaMerge + " )";
            }

            if (operation.IsSorted)
            {
                CachedMergeSql = OutputSelectTemplate.Replace("@(Model.Action)", "'INSERT'")
                    .Replace("@(Model.Output)", hasOutput ? BuildInsertedOutputNames(context) : "1")
                    .Replace("@(Model.PrimaryKeyStagingJoin)", primaryKeyJoin)
                    .Replace("INSERTED.", "DestinationTable.");
            }
            else
            {
                bool insertIgnored = false;
                bool noUpdateColumns = false;
                bool insertOnly = false;
                bool selectInserted = false;
                string sql;

                // With actionable items the template carries both WHEN MATCHED and WHEN NOT
                // MATCHED placeholders. Otherwise an insert-only template is chosen, and when
                // output is needed its inserted values must also be readable through a select.
                if (BulkOperationFilter.HasActionableItems(context))
                {
                    sql = hasOutput ? MergeWhenOutputTemplate : MergeWhenTemplate;
                }
                else
                {
                    selectInserted = hasOutput;
                    sql = hasOutput
                        ? operation.ForceOutputFromUnmodifiedRow ? MergeForceOutputWhenTemplate : MergeWhenNotMatchedOutputTemplate
                        : MergeWhenNotMatchedTemplate;
                    insertOnly = true;
                }

                // The force-output insert-only template has its own WHEN MATCHED line, which still
                // needs the concurrency and row-number conditions.
                if (operation.ForceOutputFromUnmodifiedRow && insertOnly)
                {
                    sql = sql.Replace("@(Model.ConcurrencyCondition)", BuildConcurrencyCondition(context))
                        .Replace("@(Model.RowNumberCondition)", operation.HasComputed ? "AND DRALAVEL_Row_Number = 1 " : "");
                }

                if (!insertOnly)
                {
                    string updateSetNames = BuildUpdateSetNames(context);

                    // With no updatable columns, the WHEN MATCHED clause is removed entirely. An
                    // UPDATE SET with an empty list would not be valid SQL.
                    if (updateSetNames.Length == 0)
                    {
                        sql = sql.Replace("@Model.WhenMatched", "");
                        noUpdateColumns = true;
                    }
                    else
                    {
                        sql = sql.Replace("@Model.WhenMatched", WhenMatchedUpdateClause)
                            .Replace("@(Model.ConcurrencyCondition)", BuildConcurrencyCondition(context))
                            .Replace("@(Model.UpdateSetStagingNames)", updateSetNames)
                            .Replace("@(Model.RowNumberCondition)", operation.HasComputed ? "AND DRALAVEL_Row_Number = 1 " : "");
                    }
                }

                string insertStagingNames = BuildInsertStagingNames(context);

                // Synchronize honours SynchronizeIgnoreInsert and merge honours
                // IgnoreOnMergeInsert; either one removes the WHEN NOT MATCHED clause.
                if ((operation.ActionType == BulkOperationActionType.Synchronize && operation.SynchronizeIgnoreInsert)
                    || (operation.ActionType == BulkOperationActionType.Merge && operation.IgnoreOnMergeInsert))
                {
                    sql = sql.Replace("@Model.WhenNotMatched", "");
                    insertIgnored = true;
                }
                else
                {
                    // If no insertable values exist, the not-matched clause inserts DEFAULT VALUES
                    // instead of a column list.
                    sql = sql.Replace("@Model.WhenNotMatched", insertStagingNames.Length != 0 ? WhenNotMatchedInsertClause : WhenNotMatchedDefaultClause)
                        .Replace("@(Model.InsertStagingNames)", insertStagingNames)
                        .Replace("@(Model.InsertColumnNames)", BuildInsertColumnNames(context))
                        .Replace("@(Model.NotMatchedAnd)", BuildInsertNotMatchedAnd(context));
                }

                // A MERGE needs at least one WHEN clause. If inserts are ignored and there is no
                // update clause, for example all update columns are ignored and
                // IgnoreOnMergeInsert is set, the statement would be empty, so it is rejected.
                if (insertIgnored && (noUpdateColumns || insertOnly))
                {
                    throw new Exception("A BulkMerge requires either columns to UPDATE or column to INSERT.");
                }

                sql = sql.Replace("@(Model.PrimaryKeyStagingJoin)", primaryKeyJoin)
                    .Replace("@(Model.QueryHint)", operation.TagText ?? "");

                if (hasOutput)
                {
                    sql = sql.Replace("@(Model.OutputDeleted)", BuildDeletedOutputNames(context))
                        .Replace("@(Model.OutputInserted)", BuildInsertedOutputNames(context));

                    if (selectInserted)
                    {
                        // The select form of the inserted list reads the same columns from the
                        // DestinationTable alias instead of the INSERTED pseudo-table.
                        sql = sql.Replace("@(Model.OutputInsertedSelect)", BuildInsertedOutputNames(context).Replace("INSERTED.", "DestinationTable."));
                    }

                    // A merge can both update and insert, so the output table gets both deleted
                    // and inserted columns.
                    sql = ApplyOutputTable(context, sql, true, true, false);
                }

                // These are the same flag pairs for which BuildInsertColumnNames and
                // BuildInsertStagingNames switch to InsertColumnsWithIdentity, so identity values
                // are written explicitly.
                if ((context.BulkOperation.ActionType == BulkOperationActionType.Merge && context.BulkOperation.IsCached)
                    || (context.BulkOperation.ActionType == BulkOperationActionType.Synchronize && context.BulkOperation.IsCompiled))
                {
                    if (context.BulkOperation.Context.Provider.IdentityColumn != null)
                    {
                        sql = IdentityInsertOnSql + Environment.NewLine + sql + Environment.NewLine + IdentityInsertOffSql;
                        context.HasIdentityInsert = true;
                    }
                }

                CachedMergeSql = sql;
            }

            // The staging filter applies only to real merges, not to synchronize operations that
            // also reach this method.
            if (!string.IsNullOrEmpty(context.BulkOperation.MergeStagingTableFilterFormula) && context.BulkOperation.ActionType == BulkOperationActionType.Merge)
            {
                string filter = StagingFilterTemplate.Replace("@(Model.FormulaWhereFilter)", context.BulkOperation.MergeStagingTableFilterFormula);
                CachedMergeSql = CachedMergeSql.Replace("@(Model.StagingTable)", filter);
            }
        }

        string lockHint = !string.IsNullOrEmpty(context.BulkOperation.TableHintSql)
            ? context.BulkOperation.TableHintSql
            : context.BulkOperation.UseTableLock ? HoldLockHint : "";

        command.CommandText = ResolveSourceSql(context, command, CachedMergeSql)
            .Replace("@(Model.DestinationTableName)", context.BulkOperation.Context.DestinationTableName)
            .Replace("@(Model.OutputTableName)", context.TemporaryTableName + "z")
            .Replace("@(Model.OutputTableNamePK)", context.TemporaryTableName.Replace(".", "") + "z")
            .Replace("@(IsLock)", lockHint);
    }

    /// <summary>
    /// When UseOutputTable is set, the statement is wrapped in a batch that runs in this order:
    /// create the output table, select the pre-change destination values, run the statement with
    /// OUTPUT INTO the output table, select the post-change values joined back by key, and drop or
    /// clear the output table. Without an output table, OUTPUT rows go straight to the client.
    /// </summary>
    public string ApplyOutputTable(BulkContext context, string sql, bool includeDeleted, bool includeInserted, bool isSynchronizeDelete = false)
    {
        var operation = context.BulkOperation;

        if (operation.Context.UseOutputTable && !isSynchronizeDelete)
        {
            // The temporary-table DDL is reused, with its placeholders renamed to the output-table
            // ones that the Build*Command methods later resolve to the temporary name plus "z".
            string createOutputTable = BuildTemporaryTableColumns(context, includeDeleted, includeInserted)
                .Replace("@(Model.TemporaryTableName)", "@(Model.OutputTableName)")
                .Replace("@(Model.TemporaryTableNamePK)", "@(Model.OutputTableNamePK)");

            string deletedSelect = "";
            // Pre-change values are needed for update and delete. They are needed for merge or
            // synchronize only when at least one update column is not ignored for that action.
            if (operation.ActionType == BulkOperationActionType.Update
                || operation.ActionType == BulkOperationActionType.Delete
                || ((operation.ActionType == BulkOperationActionType.Merge || operation.ActionType == BulkOperationActionType.Synchronize)
                    && operation.Context.UpdateColumns.Any(x => operation.ActionType == BulkOperationActionType.Merge
                        ? !x.IsMergeUpdateIgnored
                        : operation.ActionType == BulkOperationActionType.Synchronize && !x.IsSynchronizeUpdateIgnored)))
            {
                // This select must come before the statement, so that it reads destination values
                // before they are changed or removed.
                deletedSelect = BuildDeleteOutputSelect(context) + Environment.NewLine;
            }

            string insertedSelect = "";
            if (operation.ActionType != BulkOperationActionType.Delete)
            {
                // Placed after the statement so that it reads the values as written, including
                // database-generated ones.
                insertedSelect = BuildInsertOutputSelect(context) + Environment.NewLine;
            }

            string cleanup = BuildCleanupSql(context).Replace("@(Model.TemporaryTableName)", "@(Model.OutputTableName)");

            sql = createOutputTable + Environment.NewLine + deletedSelect + sql + Environment.NewLine + insertedSelect + cleanup;
            // For a table variable the extra "@" forms a variable name once OutputTableName is
            // filled. For example, a temporary name "T1" gives "INTO @T1z".
            sql = context.BulkOperation.Context.Provider.UseTableVariable
                ? sql.Replace("@(Model.OutputTable)", "INTO @@(Model.OutputTableName)")
                : sql.Replace("@(Model.OutputTable)", "INTO @(Model.OutputTableName)");

            return sql;
        }

        // Without an output table, trigger handling cannot be honoured, so this configuration
        // fails here.
        if (operation.NeedsTriggerHandling())
        {
            throw new Exception(ExceptionMessage.ResolveCommandOutputToTemporaryTable_ObsoleteTriggerResolution);
        }

        // The empty replacement leaves a plain OUTPUT clause, so the rows are returned as a result
        // set.
        sql = sql.Replace("@(Model.OutputTable)", "");
        return sql;
    }

    /// <summary>
    /// Parameter-value contexts inline the rows as SELECTs of parameters. Other contexts read a
    /// DRALAVEL_Index range from the temporary table. Both add parameters to the command.
    /// </summary>
    public string ResolveSourceSql(BulkContext context, DbCommand command, string sql)
    {
        sql = context.Kind == BulkActionKind.ParameterValues
            ? BuildStagingValuesSql(context, command, sql)
            : BuildIndexRangeSourceSql(context, command, sql);
        return sql;
    }

    public string BuildStagingValuesSql(BulkContext context, DbCommand command, string sql)
    {
        var operation = context.BulkOperation;
        // Deletes use DeleteKeyColumns when any exist and DeleteColumns otherwise.
        // BindEntityValues makes the same choice, so the parameter lists line up.
        List<ColumnMapping2> columns = context.BulkOperation.ActionType == BulkOperationActionType.Delete
            ? operation.Context.DeleteKeyColumns.Count > 0 ? operation.Context.DeleteKeyColumns : operation.Context.DeleteColumns
            : operation.Context.StagingColumns;
        var selects = new List<string>();

        for (int index = context.StartIndex; index <= context.EndIndex; index++)
        {
            var values = new List<string>();

            for (int columnIndex = 0; columnIndex < columns.Count; columnIndex++)
            {
                ColumnMapping2 column = columns[columnIndex];
                // Without SkipCache the row part of the name is relative to StartIndex, so
                // equal-sized batches reuse the same names and command text. With
                // ConnectionStringName "p", StartIndex 100, row 101 and column 2, the name is
                // "@p1_2", or "@p101_2" under SkipCache.
                string rowPrefix = !context.BulkOperation.SkipCache
                    ? (index - context.StartIndex).ToString() + "_"
                    : index.ToString() + "_";
                string parameterName = "@" + context.BulkOperation.ConnectionStringName + rowPrefix + columnIndex + context.BulkOperation.CommandParameterSuffix;

                values.Add(parameterName + " AS " + column.StagingName);

                DbParameter parameter = command.CreateParameter();
                parameter.ParameterName = parameterName;

                // Under AutoTruncate, string types get no size here; BindEntityValues sizes them
                // per value. All other types take the column size.
                if (operation.AutoTruncate.HasValue && operation.AutoTruncate.Value)
                {
                    var dbType = (SqlDbType)column.Column.DbType;
                    if (dbType != SqlDbType.Char && dbType != SqlDbType.VarChar && dbType != SqlDbType.NChar && dbType != SqlDbType.NVarChar)
                    {
                        parameter.Size = column.Column.Size;
                    }
                }
                else
                {
                    parameter.Size = column.Column.Size;
                }

                ProviderParameterSetters.SetSqlDbType(operation, parameter, column.Column.DbType);
                ProviderParameterSetters.SetPrecisionScale(operation, parameter, Convert.ToByte(column.Column.Precision), Convert.ToByte(column.Column.Scale));

                // UDT parameters need a server type name. Names containing sqlgeometry,
                // sqlgeography or hierarchyid, matched case-insensitively, map to the built-in
                // type names, and any other name is passed through unchanged.
                if ((SqlDbType)column.Column.DbType == SqlDbType.Udt)
                {
                    if (CoreExtensions.ToLower_InvariantCulture_Core(column.Column.UdtTypeName).Contains("sqlgeometry"))
                    {
                        ProviderParameterSetters.SetUdtTypeName(operation, parameter, "Geometry");
                    }
                    else if (CoreExtensions.ToLower_InvariantCulture_Core(column.Column.UdtTypeName).Contains("sqlgeography"))
                    {
                        ProviderParameterSetters.SetUdtTypeName(operation, parameter, "Geography");
                    }
                    else if (CoreExtensions.ToLower_InvariantCulture_Core(column.Column.UdtTypeName).Contains("hierarchyid"))
                    {
                        ProviderParameterSetters.SetUdtTypeName(operation, parameter, "HierarchyId");
                    }
                    else
                    {
                        ProviderParameterSetters.SetUdtTypeName(operation, parameter, column.Column.UdtTypeName);
                    }
                }

                command.Parameters.Add(parameter);
            }

            selects.Add("SELECT " + string.Join(", ", values));
        }

        string stagingSql = string.Join(Environment.NewLine + "UNION ALL ", selects);

        // With computed row numbers and a primary key, the rows are numbered per key so that
        // statements can keep only the last occurrence of each key.
        if (context.BulkOperation.HasComputed && context.BulkOperation.Context.PrimaryKeys.Count > 0)
        {
            stagingSql = SelectRowNumberTemplate.Replace("@(Model.StagingTableTemplate)", stagingSql)
                .Replace("@(Model.PrimaryKeysName)", string.Join(",", context.BulkOperation.Context.PrimaryKeys.Select(x => x.StagingName)));
        }

        // Any source that mentions DRALAVEL_Index, whether as a staging column or through the
        // row-number wrapper, is ordered by it. TOP 100 PERCENT is what lets ORDER BY appear
        // inside the derived table.
        if (stagingSql.Contains("DRALAVEL_Index"))
        {
            stagingSql = "SELECT TOP 100 PERCENT * FROM (" + stagingSql + ") AS StagingTable ORDER BY DRALAVEL_Index";
        }

        sql = sql.Replace("@(Model.StagingTable)", stagingSql);
        return sql;
    }

    /// <summary>
    /// Reads the batch from the temporary table through two Int32 parameters for the inclusive
    /// index bounds. Only the parameters are created here; BindIndexRange or
    /// BindUnboundedIndexRange sets their values using names built the same way.
    /// </summary>
    public string BuildIndexRangeSourceSql(BulkContext context, DbCommand command, string sql)
    {
        // Under SkipCache the batch start index is part of the name, so batches placed in one
        // command get distinct parameter names.
        string indexStartName = "@" + context.BulkOperation.ConnectionStringName + (context.BulkOperation.SkipCache ? context.StartIndex.ToString() + "_" : "") + "IndexStart" + context.BulkOperation.CommandParameterSuffix;
        string indexEndName = "@" + context.BulkOperation.ConnectionStringName + (context.BulkOperation.SkipCache ? context.StartIndex.ToString() + "_" : "") + "IndexEnd" + context.BulkOperation.CommandParameterSuffix;
        string stagingSql = SelectBatchTemplate;

        if (context.BulkOperation.HasComputed && context.BulkOperation.Context.PrimaryKeys.Count > 0)
        {
            stagingSql = SelectRowNumberTemplate.Replace("@(Model.StagingTableTemplate)", stagingSql)
                .Replace("@(Model.PrimaryKeysName)", string.Join(",", context.BulkOperation.Context.PrimaryKeys.Select(x => x.StagingName)));
        }

        sql = sql.Replace("@(Model.StagingTable)", stagingSql)
            .Replace("@(Model.TemporaryTableName)", context.TemporaryTableName)
            .Replace("@(Model.IndexStart)", indexStartName)
            .Replace("@(Model.IndexEnd)", indexEndName);

        DbParameter indexStart = command.CreateParameter();
        indexStart.ParameterName = indexStartName;
        indexStart.DbType = DbType.Int32;

        DbParameter indexEnd = command.CreateParameter();
        indexEnd.ParameterName = indexEndName;
        indexEnd.DbType = DbType.Int32;

        command.Parameters.Add(indexStart);
        command.Parameters.Add(indexEnd);

        return sql;
    }

    /// <summary>
    /// Appends a SELECT of the destination rows that have no staging match, which are the rows a
    /// synchronize delete would remove. Each row is tagged 'DELETE' with index -1 and filtered by
    /// the optional subset join and destination formula.
    /// </summary>
    public void AppendDeleteOutputSelect(BulkContext context, DbCommand command)
    {
        var operation = context.BulkOperation;
        // A subset exists when subset keys are configured or TextValue14 holds a ready-made subset
        // join.
        bool hasSubset = operation.Context.SubsetKeys.Count > 0 || !string.IsNullOrEmpty(operation.TextValue14);
        string sql = hasSubset ? SelectDeletedSubsetTemplate : SelectDeletedTemplate;

        string lockHint = !string.IsNullOrEmpty(context.BulkOperation.TableHintSql)
            ? context.BulkOperation.TableHintSql
            : context.BulkOperation.UseTableLock ? HoldLockHint : "";

        sql = sql.Replace("@(Model.DestinationTableName)", operation.Context.DestinationTableName)
            .Replace("@(Model.PrimaryKeyStagingJoin)", BuildPrimaryKeyJoin(context))
            .Replace("@(Model.BatchSize)", operation.Context.BatchSize.ToString())
            .Replace("@(IsLock)", lockHint)
            .Replace("@(Model.DestinationTableFilterFormula)", string.IsNullOrEmpty(operation.SynchronizeDeleteDestinationTableFilterFormula) ? "" : " AND ( " + operation.SynchronizeDeleteDestinationTableFilterFormula + " )");

        if (hasSubset)
        {
            sql = sql.Replace("@(Model.PrimaryKeyStagingJoinSubset)", BuildPrimaryKeySubsetJoin(context));
        }

        sql = ResolveSourceSql(context, command, sql);
        // Here the output columns read from the DestinationTable alias because this is a SELECT,
        // not a DELETE with a DELETED pseudo-table.
        command.CommandText += sql.Replace("@(Model.OutputDeleted)", BuildDestinationOutputNames(context));
    }

    /// <summary>
    /// Appends the synchronize step that removes destination rows missing from the staging source.
    /// A soft-delete formula turns the removal into an update. Each execution is limited to
    /// BatchSize rows by DELETE TOP, so a caller can repeat it until nothing is deleted.
    /// </summary>
    public void AppendSynchronizeDeleteCommand(BulkContext context, DbCommand command)
    {
        var operation = context.BulkOperation;
        bool isSoftDelete = !string.IsNullOrEmpty(context.BulkOperation.SynchronizeSoftDeleteFormula);
        // Direct OUTPUT is used only for rows-affected validation without an output table. The
        // isSynchronizeDelete flag below keeps ApplyOutputTable from wrapping the statement.
        bool hasOutput = operation.RequiresRowsAffectedValidation && !operation.Context.UseOutputTable;
        bool hasSubset = operation.Context.SubsetKeys.Count > 0 || !string.IsNullOrEmpty(operation.TextValue14);
        string sql = null;

        if (isSoftDelete)
        {
            // A soft delete with output needs MERGE ... WHEN NOT MATCHED BY SOURCE for its OUTPUT
            // clause. Without output, a plain UPDATE ... WHERE NOT EXISTS is used.
            sql = hasSubset
                ? hasOutput ? MergeSoftDeleteSubsetTemplate : UpdateNotExistsSubsetTemplate
                : hasOutput ? MergeSoftDeleteTemplate : UpdateNotExistsTemplate;
        }
        else
        {
            // Hard deletes choose among four DELETE TOP templates, with or without a subset and
            // with or without OUTPUT.
            sql = hasSubset
                ? hasOutput ? DeleteTopBatchSubsetOutputTemplate : DeleteTopBatchSubsetTemplate
                : hasOutput ? DeleteTopBatchOutputTemplate : DeleteTopBatchTemplate;
        }

        string primaryKeyJoin = BuildPrimaryKeyJoin(context);
        if (operation.ActionType == BulkOperationActionType.Synchronize && !string.IsNullOrEmpty(context.BulkOperation.SynchronizePrimaryKeyAndFormulaDelete))
        {
            primaryKeyJoin = primaryKeyJoin + " AND ( " + context.BulkOperation.SynchronizePrimaryKeyAndFormulaDelete + " )";
        }

        if (isSoftDelete)
        {
            // The soft-delete formula becomes the SET list, for example "IsDeleted = 1".
            sql = sql.Replace("@(Model.Formula)", context.BulkOperation.SynchronizeSoftDeleteFormula);
        }

        string lockHint = !string.IsNullOrEmpty(context.BulkOperation.TableHintSql)
            ? context.BulkOperation.TableHintSql
            : context.BulkOperation.UseTableLock ? HoldLockHint : "";

        // BatchSize becomes the TOP value, for example DELETE TOP (4000).
        sql = sql.Replace("@(Model.DestinationTableName)", operation.Context.DestinationTableName)
            .Replace("@(Model.PrimaryKeyStagingJoin)", primaryKeyJoin)
            .Replace("@(Model.BatchSize)", operation.Context.BatchSize.ToString())
            .Replace("@(IsLock)", lockHint)
            .Replace("@(Model.DestinationTableFilterFormula)", string.IsNullOrEmpty(operation.SynchronizeDeleteDestinationTableFilterFormula) ? "" : " AND ( " + operation.SynchronizeDeleteDestinationTableFilterFormula + " )")
            .Replace("@(Model.QueryHint)", operation.TagText ?? "");

        if (hasSubset)
        {
            sql = sql.Replace("@(Model.PrimaryKeyStagingJoinSubset)", BuildPrimaryKeySubsetJoin(context));
        }

        sql = ResolveSourceSql(context, command, sql);

        if (hasOutput)
        {
            sql = sql.Replace("@(Model.OutputDeleted)", BuildDeletedOutputNames(context));

            if (isSoftDelete)
            {
                // Only the soft-delete MERGE templates have an inserted output list; hard delete
                // templates output deleted values only.
                sql = sql.Replace("@(Model.OutputInserted)", BuildInsertedOutputNames(context));
            }

            sql = ApplyOutputTable(context, sql, true, false, true);
        }

        command.CommandText += sql;
    }

    /// <summary>
    /// Appends the statement that creates the temporary staging table, then any user SQL targeted
    /// at it.
    /// </summary>
    public void AppendCreateTempTableCommand(BulkContext context, DbCommand command)
    {
        // With encrypted columns the table is created by SELECT INTO from the destination, so the
        // column types, encryption settings included, come from the destination rather than from a
        // written definition.
        if (context.BulkOperation.HasColumnEncrypted)
        {
            string sql = TempTableSelectIntoTemplate.Replace("@(Model.TemporaryTableName)", context.TemporaryTableName)
                .Replace("@(Model.TemporaryColumnNames)", BuildOutputColumnList(context))
                .Replace("@(Model.DestinationTableName)", context.BulkOperation.Context.DestinationTableName);
            command.CommandText += sql;
        }
        else
        {
            string sql;

            // The order of checks matters. Azure always gets the primary-key form. A table
            // variable uses the self-create form. Otherwise a clustered index on DRALAVEL_Index is
            // added unless it is disabled or the command runs in a snapshot transaction, which
            // gets the plain table.
            if (context.BulkOperation.Context.Provider.IsSqlAzure)
            {
                sql = CreateTempTableWithPkTemplate;
            }
            else if (context.BulkOperation.Context.Provider.UseTableVariable)
            {
                sql = TempTableSelfCreateTemplate;
            }
            else if (!context.BulkOperation.DisableTemporaryTableClusteredIndex
                && (command.Transaction == null || command.Transaction.IsolationLevel != IsolationLevel.Snapshot))
            {
                sql = CreateTempTableWithIndexTemplate;
            }
            else
            {
                sql = CreateTempTableTemplate;
            }

            // Dots and square brackets are removed to build a valid index or constraint name; for
            // example "[#T.1]" gives "#T1".
            string indexName = context.TemporaryTableName.Replace(".", "").Replace("[", "").Replace("]", "");

            sql = sql.Replace("@(Model.TemporaryTableName)", context.TemporaryTableName)
                .Replace("@(Model.TemporaryTableNamePK)", indexName)
                .Replace("@(Model.TemporaryTableColumnCreate)", BuildOutputColumnDefinitions(context))
                .Replace("@(Model.IndexName)", indexName);

            command.CommandText += sql;
        }

        // Extra SQL follows after a blank line, with any @(Model.TemporaryTableName) in it
        // resolved to the real name.
        if (!string.IsNullOrEmpty(context.BulkOperation.TemporaryTableAppendSql))
        {
            command.CommandText += Environment.NewLine;
            command.CommandText += Environment.NewLine;
            command.CommandText += context.BulkOperation.TemporaryTableAppendSql.Replace("@(Model.TemporaryTableName)", context.TemporaryTableName);
        }
    }

    /// <summary>
    /// Appends the temporary table cleanup. A journaled operation with an explicit temporary table
    /// name keeps the table and only deletes its rows; every other case drops the table.
    /// </summary>
    public void AppendCleanupTempTableCommand(BulkContext context, DbCommand command)
    {
        string commandText;

        if (!string.IsNullOrEmpty(context.BulkOperation.TemporaryTableName)
            && context.BulkOperation.IsJournaled)
        {
            commandText = DeleteTempTableTemplate;
        }
        else
        {
            commandText = DropTempTableTemplate;
        }

        string sql = commandText.Replace("@(Model.TemporaryTableName)", context.TemporaryTableName);
        command.CommandText += sql;
    }

    /// <summary>
    /// Builds the bulk update statement once, choosing between a MERGE with OUTPUT, a MERGE, or an
    /// UPDATE ... INNER JOIN in the same way BuildDeleteCommand chooses its delete form.
    /// </summary>
    public void BuildUpdateCommand(BulkContext context, DbCommand command)
    {
        if (string.IsNullOrEmpty(CachedUpdateSql))
        {
            var operation = context.BulkOperation;
            bool hasOutput = operation.RequiresRowsAffectedValidation || operation.Context.OutputColumns.Count > 0;

            if (operation.IsSorted)
            {
                CachedUpdateSql = OutputSelectTemplate.Replace("@(Model.Action)", "'INSERT'")
                    .Replace("@(Model.Output)", hasOutput ? BuildInsertedOutputNames(context) : "1")
                    .Replace("@(Model.PrimaryKeyStagingJoin)", BuildPrimaryKeyJoin(context))
                    .Replace("INSERTED.", "DestinationTable.");
            }
            else
            {
                string sql = hasOutput
                    ? MergeUpdateOutputTemplate
                    : operation.Context.Provider.UseMergeStatement ? MergeUpdateMatchedTemplate : UpdateJoinTemplate;

                sql = sql.Replace("@(Model.PrimaryKeyStagingJoin)", BuildPrimaryKeyJoin(context))
                    .Replace("@(Model.ConcurrencyCondition)", BuildConcurrencyCondition(context))
                    .Replace("@(Model.UpdateSetStagingNames)", BuildUpdateSetNames(context))
                    .Replace("@(Model.RowNumberCondition)", operation.HasComputed ? "AND DRALAVEL_Row_Number = 1 " : "")
                    .Replace("@(Model.QueryHint)", operation.TagText ?? "");

                if (hasOutput)
                {
                    sql = sql.Replace("@(Model.OutputDeleted)", BuildDeletedOutputNames(context))
                        .Replace("@(Model.OutputInserted)", BuildInsertedOutputNames(context));
                    // An update changes rows in place, so the output table gets both the before
                    // (deleted) and after (inserted) columns.
                    sql = ApplyOutputTable(context, sql, true, true, false);
                }

                CachedUpdateSql = sql;
            }

            if (!string.IsNullOrEmpty(context.BulkOperation.UpdateStagingTableFilterFormula))
            {
                string filter = StagingFilterTemplate.Replace("@(Model.FormulaWhereFilter)", context.BulkOperation.UpdateStagingTableFilterFormula);
                CachedUpdateSql = CachedUpdateSql.Replace("@(Model.StagingTable)", filter);
            }
        }

        string lockHint = !string.IsNullOrEmpty(context.BulkOperation.TableHintSql)
            ? context.BulkOperation.TableHintSql
            : context.BulkOperation.UseTableLock ? HoldLockHint : "";
        string tableLockHint = !string.IsNullOrEmpty(context.BulkOperation.TableHintSql)
            ? context.BulkOperation.TableHintSql
            : context.BulkOperation.UseTableLock ? TableLockHint : "";

        command.CommandText = ResolveSourceSql(context, command, CachedUpdateSql)
            .Replace("@(Model.DestinationTableName)", context.BulkOperation.Context.DestinationTableName)
            .Replace("@(Model.OutputTableName)", context.TemporaryTableName + "z")
            .Replace("@(Model.OutputTableNamePK)", context.TemporaryTableName.Replace(".", "") + "z")
            .Replace("@(IsLock)", lockHint)
            .Replace("@(IsTablock)", tableLockHint);
    }

    /// <summary>
    /// Builds a LINQ to SQL XML mapping that binds the destination table to the entity type, with
    /// one Column element per staging column, and wraps it in a BulkQuery on the operation's
    /// connection.
    /// </summary>
    public BulkQuery CreateMappingSource(BulkContext context)
    {
        var operation = context.BulkOperation;

        string xml = XmlMappingTemplate
            .Replace("@(Model.DestinationTableName)", operation.Context.DestinationTableName)
            .Replace("@(Model.EntityType)", operation.EntityType.FullName)
            .Replace("@(Model.ColumnMappings)", string.Join(Environment.NewLine, operation.Context.StagingColumns.Select(x =>
                "<Column Name=\"" + x.MappingName + "\" Member=\"" + x.Accessor.ToString() + "\" />")));

        return new BulkQuery(operation.Connection2, XmlMappingSource.FromXml(xml));
    }

    public void BindInsertParameters(BulkContext context, DbCommand command)
    {
        BindParameters(context, command);
    }

    public void BindMergeParameters(BulkContext context, DbCommand command)
    {
        BindParameters(context, command);
    }

    public void BindDeleteParameters(BulkContext context, DbCommand command)
    {
        BindParameters(context, command);
    }

    /// <summary>
    /// Must follow the same branch ResolveSourceSql took for this context, since each binder only
    /// sets values on parameters created there.
    /// </summary>
    public void BindParameters(BulkContext context, DbCommand command)
    {
        if (context.Kind == BulkActionKind.ParameterValues)
        {
            BindEntityValues(context, command);
            return;
        }

        BindIndexRange(context, command);
    }

    /// <summary>
    /// Assigns each row's values to the parameters created by BuildStagingValuesSql, walking rows
    /// and columns in the same order and building the same names. ItemAccessor is advanced once per
    /// row before reading, so it must start positioned before the batch's first item.
    /// </summary>
    public void BindEntityValues(BulkContext context, DbCommand command)
    {
        var operation = context.BulkOperation;
        List<ColumnMapping2> columns = context.BulkOperation.ActionType == BulkOperationActionType.Delete
            ? operation.Context.DeleteKeyColumns.Count > 0 ? operation.Context.DeleteKeyColumns : operation.Context.DeleteColumns
            : operation.Context.StagingColumns;

        SqlServerBulkProvider2.ResolveGeographyFlag(operation, columns);

        for (int index = context.StartIndex; index <= context.EndIndex; index++)
        {
            context.ItemAccessor.MoveNext();

            for (int columnIndex = 0; columnIndex < columns.Count; columnIndex++)
            {
                ColumnMapping2 column = columns[columnIndex];
                string rowPrefix = !context.BulkOperation.SkipCache
                    ? (index - context.StartIndex).ToString() + "_"
                    : index.ToString() + "_";
                string parameterName = "@" + context.BulkOperation.ConnectionStringName + rowPrefix + columnIndex + context.BulkOperation.CommandParameterSuffix;

                object value = context.ItemAccessor.GetValue(column.Accessor);

                // Values from NetTopologySuite.Geometries types are converted to SQL Server
                // geometry/geography bytes, and their parameter is switched from UDT to VARBINARY
                // with the UDT name cleared.
                if (value != null && value.GetType().FullName.StartsWith("NetTopologySuite.Geometries."))
                {
                    DbParameter parameter = command.Parameters[parameterName];
                    ProviderParameterSetters.SetSqlDbType(operation, parameter, SqlDbType.VarBinary);
                    ProviderParameterSetters.SetUdtTypeName(operation, parameter, null);
                    value = GeometryBytesConverter.ToSqlServerBytes(value, column.Accessor.IsGeography);
                }

                // Under AutoTruncate, string parameter sizes are set per value and never go below
                // the column size. With column size 10, "abc" gets 10 and a 14-character value
                // gets 14. Size -1 (MAX) and null values keep the column size.
                if (operation.AutoTruncate.HasValue && operation.AutoTruncate.Value)
                {
                    var dbType = (SqlDbType)column.Column.DbType;
                    if (dbType == SqlDbType.Char || dbType == SqlDbType.VarChar || dbType == SqlDbType.NChar || dbType == SqlDbType.NVarChar)
                    {
                        int size = column.Column.Size;

                        if (size == -1)
                        {
                            command.Parameters[parameterName].Size = size;
                        }
                        else if (value == null || value == DBNull.Value)
                        {
                            command.Parameters[parameterName].Size = size;
                        }
                        else
                        {
                            var array = value as Array;
                            if (array != null)
                            {
                                size = Math.Max(array.Length, size);
                            }
                            else
                            {
                                size = Math.Max(value.ToString().Length, size);
                            }

                            command.Parameters[parameterName].Size = size;
                        }
                    }
                }

                // A null value is sent as DBNull, because a parameter with a null Value is not
                // sent as SQL NULL.
                command.Parameters[parameterName].Value = value ?? DBNull.Value;
            }
        }
    }

    /// <summary>
    /// Fills the bounds created by BuildIndexRangeSourceSql; the name construction must stay
    /// identical to it.
    /// </summary>
    public void BindIndexRange(BulkContext context, DbCommand command)
    {
        string indexStartName = "@" + context.BulkOperation.ConnectionStringName + (context.BulkOperation.SkipCache ? context.StartIndex.ToString() + "_" : "") + "IndexStart" + context.BulkOperation.CommandParameterSuffix;
        string indexEndName = "@" + context.BulkOperation.ConnectionStringName + (context.BulkOperation.SkipCache ? context.StartIndex.ToString() + "_" : "") + "IndexEnd" + context.BulkOperation.CommandParameterSuffix;

        command.Parameters[indexStartName].Value = context.StartIndex;
        command.Parameters[indexEndName].Value = context.EndIndex;
    }

    /// <summary>
    /// Bounds of 0 and int.MaxValue select every row of the temporary table.
    /// </summary>
    public void BindUnboundedIndexRange(BulkContext context, DbCommand command)
    {
        string indexStartName = "@" + context.BulkOperation.ConnectionStringName + (context.BulkOperation.SkipCache ? context.StartIndex.ToString() + "_" : "") + "IndexStart" + context.BulkOperation.CommandParameterSuffix;
        string indexEndName = "@" + context.BulkOperation.ConnectionStringName + (context.BulkOperation.SkipCache ? context.StartIndex.ToString() + "_" : "") + "IndexEnd" + context.BulkOperation.CommandParameterSuffix;

        command.Parameters[indexStartName].Value = 0;
        command.Parameters[indexEndName].Value = int.MaxValue;
    }

    public void BindUpdateParameters(BulkContext context, DbCommand command)
    {
        BindParameters(context, command);
    }

    /// <summary>
    /// Builds the extra WHEN MATCHED/JOIN filter once. Concurrency columns must be equal or both
    /// NULL. Then, for the current action, the matched-AND columns must all be null-safe equal, at
    /// least one matched-OR column must differ, and a free-text condition (TextValue06, 04, 05 or
    /// 07 by action) is ANDed on.
    /// </summary>
    public string BuildConcurrencyCondition(BulkContext context)
    {
        if (string.IsNullOrEmpty(CachedConcurrencyCondition))
        {
            var operation = context.BulkOperation;

            CachedConcurrencyCondition = string.Join(" AND ", operation.Context.ConcurrencyColumns.Select(x =>
                "(DestinationTable." + x.DestinationName + " = StagingTable." + x.StagingName + " OR (DestinationTable." + x.DestinationName + " IS NULL AND StagingTable." + x.StagingName + " IS NULL))"));

            // The wrapped form starts with " AND" so templates can place it directly after another
            // condition. An empty result leaves nothing at all.
            if (!string.IsNullOrEmpty(CachedConcurrencyCondition))
            {
                CachedConcurrencyCondition = " AND ( " + CachedConcurrencyCondition + " ) ";
            }

            if (operation.ActionType == BulkOperationActionType.Update)
            {
                if (operation.Context.UpdateMatchedAndColumns.Count > 0)
                {
                    // For example, two matched-AND columns A and B become " AND
                    // (((DestinationTable.A IS NULL AND StagingTable.A IS NULL) OR
                    // DestinationTable.A = StagingTable.A) AND (...B...))".
                    CachedConcurrencyCondition = CachedConcurrencyCondition + " AND (" + string.Join(" AND ", operation.Context.UpdateMatchedAndColumns.Select(NullSafeEqualCondition)) + ")";
                }

                if (operation.Context.UpdateMatchedOrColumns.Count > 0)
                {
                    CachedConcurrencyCondition = CachedConcurrencyCondition + " AND (" + string.Join(" OR ", operation.Context.UpdateMatchedOrColumns.Select(ValueChangedCondition)) + ")";
                }

                if (!string.IsNullOrEmpty(operation.TextValue06))
                {
                    CachedConcurrencyCondition = CachedConcurrencyCondition + " AND ( " + operation.TextValue06 + " ) ";
                }
            }
            else if (operation.ActionType == BulkOperationActionType.Merge)
            {
                if (operation.Context.MergeMatchedAndColumns.Count > 0)
                {
                    CachedConcurrencyCondition = CachedConcurrencyCondition + " AND (" + string.Join(" AND ", operation.Context.MergeMatchedAndColumns.Select(NullSafeEqualCondition)) + ")";
                }

                if (operation.Context.MergeMatchedOrColumns.Count > 0)
                {
                    CachedConcurrencyCondition = CachedConcurrencyCondition + " AND (" + string.Join(" OR ", operation.Context.MergeMatchedOrColumns.Select(ValueChangedCondition)) + ")";
                }

                if (!string.IsNullOrEmpty(operation.TextValue04))
                {
                    CachedConcurrencyCondition = CachedConcurrencyCondition + " AND ( " + operation.TextValue04 + " ) ";
                }
            }
            else if (operation.ActionType == BulkOperationActionType.Synchronize)
            {
                if (operation.Context.SynchronizeMatchedAndColumns.Count > 0)
                {
                    CachedConcurrencyCondition = CachedConcurrencyCondition + " AND (" + string.Join(" AND ", operation.Context.SynchronizeMatchedAndColumns.Select(NullSafeEqualCondition)) + ")";
                }

                if (operation.Context.SynchronizeMatchedOrColumns.Count > 0)
                {
                    CachedConcurrencyCondition = CachedConcurrencyCondition + " AND (" + string.Join(" OR ", operation.Context.SynchronizeMatchedOrColumns.Select(ValueChangedCondition)) + ")";
                }

                if (!string.IsNullOrEmpty(operation.TextValue05))
                {
                    CachedConcurrencyCondition = CachedConcurrencyCondition + " AND ( " + operation.TextValue05 + " ) ";
                }
            }
            else if (operation.ActionType == BulkOperationActionType.Delete)
            {
                if (operation.Context.DeleteMatchedAndColumns.Count > 0)
                {
                    CachedConcurrencyCondition = CachedConcurrencyCondition + " AND (" + string.Join(" AND ", operation.Context.DeleteMatchedAndColumns.Select(NullSafeEqualCondition)) + ")";
                }

                if (operation.Context.DeleteMatchedOrColumns.Count > 0)
                {
                    CachedConcurrencyCondition = CachedConcurrencyCondition + " AND (" + string.Join(" OR ", operation.Context.DeleteMatchedOrColumns.Select(ValueChangedCondition)) + ")";
                }

                if (!string.IsNullOrEmpty(operation.TextValue07))
                {
                    CachedConcurrencyCondition = CachedConcurrencyCondition + " AND ( " + operation.TextValue07 + " ) ";
                }
            }
        }

        return CachedConcurrencyCondition;
    }

    /// <summary>
    /// Lists destination column names for the insert. The list includes identity columns for a
    /// cached merge, a compiled synchronize or a traced insert, matching the identity-insert
    /// wrapping in the command builders.
    /// </summary>
    public string BuildInsertColumnNames(BulkContext context)
    {
        if (string.IsNullOrEmpty(CachedInsertColumnNames))
        {
            var operation = context.BulkOperation;

            if ((operation.ActionType == BulkOperationActionType.Merge && operation.IsCached)
                || (operation.ActionType == BulkOperationActionType.Synchronize && operation.IsCompiled)
                || (operation.ActionType == BulkOperationActionType.Insert && operation.IsTraced))
            {
                CachedInsertColumnNames = string.Join(", ", operation.Context.InsertColumnsWithIdentity
                    .Where(x => ShouldIncludeInsertColumn(operation, x))
                    .Select(x => x.DestinationName));
            }
            else
            {
                CachedInsertColumnNames = string.Join(", ", operation.Context.InsertColumns
                    .Where(x => ShouldIncludeInsertColumn(operation, x))
                    .Select(x => x.DestinationName));
            }
        }

        return CachedInsertColumnNames;
    }

    /// <summary>
    /// Must pick the same column list and apply the same filter in the same order as
    /// BuildInsertColumnNames, so that each value lines up with its column in INSERT (...) VALUES
    /// (...).
    /// </summary>
    public string BuildInsertStagingNames(BulkContext context)
    {
        if (string.IsNullOrEmpty(CachedInsertStagingNames))
        {
            var operation = context.BulkOperation;
            List<ColumnMapping2> columns;

            if ((operation.ActionType == BulkOperationActionType.Merge && operation.IsCached)
                || (operation.ActionType == BulkOperationActionType.Synchronize && operation.IsCompiled)
                || (operation.ActionType == BulkOperationActionType.Insert && operation.IsTraced))
            {
                columns = operation.Context.InsertColumnsWithIdentity;
            }
            else
            {
                columns = operation.Context.InsertColumns;
            }

            CachedInsertStagingNames = string.Join(", ", columns
                .Where(x => ShouldIncludeInsertColumn(operation, x))
                .Select(x => ResolveInsertValue(operation, x)));
        }

        return CachedInsertStagingNames;
    }

    /// <summary>
    /// Rebuilt on every call. An empty column set yields "1", so the surrounding SELECT list stays
    /// valid.
    /// </summary>
    public string BuildDestinationOutputNames(BulkContext context)
    {
        CachedOutputNames = string.Join(", ", context.BulkOperation.Context.OutputDeletedColumns.Select(x => "DestinationTable." + x.DestinationName + " AS " + x.StagingName));

        if (string.IsNullOrEmpty(CachedOutputNames))
        {
            CachedOutputNames = "1";
        }

        return CachedOutputNames;
    }

    /// <summary>
    /// With an output table, the pre-change values come from BuildDeleteOutputSelect, so the OUTPUT
    /// clause only needs the placeholder "1".
    /// </summary>
    public string BuildDeletedOutputNames(BulkContext context)
    {
        if (context.BulkOperation.Context.UseOutputTable)
        {
            CachedOutputNames = "1";
        }
        else
        {
            CachedOutputNames = string.Join(", ", context.BulkOperation.Context.OutputDeletedColumns.Select(x => "DELETED." + x.DestinationName + " AS " + x.StagingName));
        }

        if (string.IsNullOrEmpty(CachedOutputNames))
        {
            CachedOutputNames = "1";
        }

        return CachedOutputNames;
    }

    /// <summary>
    /// Builds once the SELECT that captures destination values before the statement runs. It uses
    /// alias A for the staging source and B for the destination, joined by key: null-safe per
    /// column for composite keys, or plain equality, or a MergeKeyFormula when mapped.
    /// </summary>
    public string BuildDeleteOutputSelect(BulkContext context)
    {
        if (string.IsNullOrEmpty(CachedDeleteOutputSelectSql))
        {
            var bulkContext = context.BulkOperation.Context;
            string outputDeleted = string.Join(", ", bulkContext.OutputDeletedColumns.Select(x => "B." + x.DestinationName + " AS " + x.StagingName));
            string primaryKeyJoin;

            if (bulkContext.PrimaryKeys.Count > 1)
            {
                primaryKeyJoin = string.Join(" AND ", bulkContext.PrimaryKeys.Select(x =>
                    x.Mapping != null && !string.IsNullOrEmpty(x.Mapping.MergeKeyFormula)
                        ? "B." + x.DestinationName + " = " + x.Mapping.MergeKeyFormula
                        : "(B." + x.DestinationName + " = A." + x.StagingName + " OR (B." + x.DestinationName + " IS NULL AND A." + x.StagingName + " IS NULL))"));
            }
            else
            {
                primaryKeyJoin = string.Join(" AND ", bulkContext.PrimaryKeys.Select(x =>
                    x.Mapping != null && !string.IsNullOrEmpty(x.Mapping.MergeKeyFormula)
                        ? "B." + x.DestinationName + " = " + x.Mapping.MergeKeyFormula
                        : "B." + x.DestinationName + " = A." + x.StagingName));
            }

            if (string.IsNullOrEmpty(outputDeleted))
            {
                outputDeleted = "1";
            }

            string lockHint = !string.IsNullOrEmpty(context.BulkOperation.TableHintSql)
                ? context.BulkOperation.TableHintSql
                : context.BulkOperation.UseTableLock ? HoldLockHint : "";

            CachedDeleteOutputSelectSql = SelectOutputDeletedTemplate.Replace("@(Model.OutputDeleted)", outputDeleted)
                .Replace("@(Model.PrimaryKeyStagingJoin)", primaryKeyJoin)
                .Replace("@(IsLock)", lockHint)
                .Replace("@(Model.ConcurrencyCondition)", BuildConcurrencyCondition(context).Replace("DestinationTable", "B").Replace("StagingTable", "A"));
        }

        return CachedDeleteOutputSelectSql;
    }

    /// <summary>
    /// Builds once the SELECT that reads back written rows by joining the output table (A) to the
    /// destination (B) on KeyColumns. A single key uses plain equality, and several keys compare
    /// null-safely.
    /// </summary>
    public string BuildInsertOutputSelect(BulkContext context)
    {
        if (string.IsNullOrEmpty(CachedOutputInsertedSelectSql))
        {
            var bulkContext = context.BulkOperation.Context;
            string outputInserted = string.Join(", ", bulkContext.OutputInsertedColumns.Select(x => "B." + x.DestinationName + " AS " + x.StagingName));
            string primaryKeyJoin;

            if (bulkContext.KeyColumns.Count == 1)
            {
                primaryKeyJoin = string.Join(" AND ", bulkContext.KeyColumns.Select(x => "A." + x.EscapedName + " = " + "B." + x.EscapedName));
            }
            else
            {
                primaryKeyJoin = string.Join(" AND ", bulkContext.KeyColumns.Select(x =>
                    "(A." + x.EscapedName + " = " + "B." + x.EscapedName + " OR (A." + x.EscapedName + " IS NULL AND B." + x.EscapedName + " IS NULL))"));
            }

            if (string.IsNullOrEmpty(outputInserted))
            {
                outputInserted = "1";
            }

            string sql = bulkContext.Provider.UseTableVariable ? SelectOutputInsertedVariableTemplate : SelectOutputInsertedTemplate;

            string lockHint = !string.IsNullOrEmpty(context.BulkOperation.TableHintSql)
                ? context.BulkOperation.TableHintSql
                : context.BulkOperation.UseTableLock ? HoldLockHint : "";

            CachedOutputInsertedSelectSql = sql.Replace("@(Model.OutputInserted)", outputInserted)
                .Replace("@(Model.PrimaryKeyStagingJoin)", primaryKeyJoin)
                .Replace("@(IsLock)", lockHint);
        }

        return CachedOutputInsertedSelectSql;
    }

    /// <summary>
    /// With an output table, only key columns are captured in OUTPUT, and BuildInsertOutputSelect
    /// re-reads the requested columns through them. Without one, the requested columns are output
    /// directly. An empty list becomes "1".
    /// </summary>
    public string BuildInsertedOutputNames(BulkContext context)
    {
        if (string.IsNullOrEmpty(CachedOutputInsertedNames))
        {
            var bulkContext = context.BulkOperation.Context;

            if (bulkContext.UseOutputTable)
            {
                CachedOutputInsertedNames = string.Join(", ", bulkContext.KeyColumns.Select(x => "INSERTED." + x.EscapedName));
            }
            else
            {
                CachedOutputInsertedNames = string.Join(", ", bulkContext.OutputInsertedColumns.Select(x => "INSERTED." + x.DestinationName + " AS " + x.StagingName));
            }

            if (string.IsNullOrEmpty(CachedOutputInsertedNames))
            {
                CachedOutputInsertedNames = "1";
            }
        }

        return CachedOutputInsertedNames;
    }

    /// <summary>
    /// Builds once the DDL for the output table: always [$action] and DRALAVEL_Index, followed by
    /// deleted and inserted columns. When UseOutputTable is set, a DRALAVEL_Deleted marker and the
    /// key columns are used instead of the full output lists. An empty list also falls back to
    /// DRALAVEL_Deleted or DRALAVEL_Inserted.
    /// </summary>
    public string BuildTemporaryTableColumns(BulkContext context, bool includeDeleted, bool includeInserted)
    {
        if (string.IsNullOrEmpty(CachedTemporaryTableColumns))
        {
            var bulkContext = context.BulkOperation.Context;
            string sql = bulkContext.Provider.IsSqlAzure
                ? CreateTempTableWithPkTemplate
                : bulkContext.Provider.UseTableVariable ? DeclareTempTableTemplate : CreateTempTableTemplate;

            var columns = new List<string>();
            columns.Add("[$action] VARCHAR(100) NULL");
            columns.Add("DRALAVEL_Index INT NULL");

            if (includeDeleted && bulkContext.OutputDeletedColumns != null)
            {
                if (bulkContext.UseOutputTable)
                {
                    columns.Add("DRALAVEL_Deleted INT NULL");
                }
                else if (bulkContext.OutputDeletedColumns.Count > 0)
                {
                    // The type text for each column comes from its Column.ClrName.
                    columns.AddRange(bulkContext.OutputDeletedColumns.Select(x => x.StagingName + " " + x.Column.ClrName));
                }
                else
                {
                    columns.Add("DRALAVEL_Deleted INT NULL");
                }
            }

            if (includeInserted && bulkContext.OutputInsertedColumns != null)
            {
                if (bulkContext.UseOutputTable)
                {
                    columns.AddRange(bulkContext.KeyColumns.Select(x => x.EscapedName + " " + x.ClrName));
                }
                else if (bulkContext.OutputInsertedColumns.Count > 0)
                {
                    columns.AddRange(bulkContext.OutputInsertedColumns.Select(x => x.StagingName + " " + x.Column.ClrName));
                }
                else
                {
                    columns.Add("DRALAVEL_Inserted INT NULL");
                }
            }

            sql = sql.Replace("@(Model.TemporaryTableColumnCreate)", string.Join(", ", columns));
            CachedTemporaryTableColumns = sql;
        }

        return CachedTemporaryTableColumns;
    }

    /// <summary>
    /// The output table uses the same cleanup kind as the staging storage: row deletion for a table
    /// variable, DROP TABLE otherwise.
    /// </summary>
    public string BuildCleanupSql(BulkContext context)
    {
        if (string.IsNullOrEmpty(CachedCleanupSql))
        {
            CachedCleanupSql = context.BulkOperation.Context.Provider.UseTableVariable ? DeleteTempVariableTemplate : DropTempTableTemplate;
        }

        return CachedCleanupSql;
    }

    /// <summary>
    /// Returns the ON condition between DestinationTable and StagingTable for the current action,
    /// cached per action. Composite keys use BuildColumnJoinCondition unless the null check is
    /// disabled; single keys use plain equality or the action's key formula. Any other action type
    /// throws.
    /// </summary>
    public string BuildPrimaryKeyJoin(BulkContext context)
    {
        var operation = context.BulkOperation;
        var primaryKeys = operation.Context.PrimaryKeys;

        if (operation.ActionType == BulkOperationActionType.Insert)
        {
            if (string.IsNullOrEmpty(CachedInsertPrimaryKeyJoin))
            {
                // Insert ignores per-column key formulas. With a single key, or with the null
                // check disabled, it always compares staging names directly.
                if (!operation.DisablePrimaryKeyNullCheck && primaryKeys.Count > 1)
                {
                    CachedInsertPrimaryKeyJoin = string.Join(" AND ", primaryKeys.Select(x => BuildColumnJoinCondition(context, x)));
                }
                else
                {
                    CachedInsertPrimaryKeyJoin = string.Join(" AND ", primaryKeys.Select(x => "DestinationTable." + x.DestinationName + " = StagingTable." + x.StagingName));
                }

                if (!string.IsNullOrEmpty(operation.InsertPrimaryKeyAndFormula))
                {
                    CachedInsertPrimaryKeyJoin = CachedInsertPrimaryKeyJoin + " AND ( " + operation.InsertPrimaryKeyAndFormula + " )";
                }
            }

            return CachedInsertPrimaryKeyJoin;
        }

        if (operation.ActionType == BulkOperationActionType.Update)
        {
            if (string.IsNullOrEmpty(CachedUpdatePrimaryKeyJoin))
            {
                if (!operation.DisablePrimaryKeyNullCheck && primaryKeys.Count > 1)
                {
                    CachedUpdatePrimaryKeyJoin = string.Join(" AND ", primaryKeys.Select(x => BuildColumnJoinCondition(context, x)));
                }
                else
                {
                    CachedUpdatePrimaryKeyJoin = string.Join(" AND ", primaryKeys.Select(x =>
                        x.Mapping != null && !string.IsNullOrEmpty(x.Mapping.UpdateKeyFormula)
                            ? "DestinationTable." + x.DestinationName + " = " + x.Mapping.UpdateKeyFormula
                            : "DestinationTable." + x.DestinationName + " = StagingTable." + x.StagingName));
                }

                if (!string.IsNullOrEmpty(operation.UpdatePrimaryKeyAndFormula))
                {
                    CachedUpdatePrimaryKeyJoin = CachedUpdatePrimaryKeyJoin + " AND ( " + operation.UpdatePrimaryKeyAndFormula + " )";
                }
            }

            return CachedUpdatePrimaryKeyJoin;
        }

        if (operation.ActionType == BulkOperationActionType.Delete)
        {
            if (string.IsNullOrEmpty(CachedDeletePrimaryKeyJoin))
            {
                if (!operation.DisablePrimaryKeyNullCheck && primaryKeys.Count > 1)
                {
                    CachedDeletePrimaryKeyJoin = string.Join(" AND ", primaryKeys.Select(x => BuildColumnJoinCondition(context, x)));
                }
                else
                {
                    CachedDeletePrimaryKeyJoin = string.Join(" AND ", primaryKeys.Select(x =>
                        x.Mapping != null && !string.IsNullOrEmpty(x.Mapping.DeleteKeyFormula)
                            ? "DestinationTable." + x.DestinationName + " = " + x.Mapping.DeleteKeyFormula
                            : "DestinationTable." + x.DestinationName + " = StagingTable." + x.StagingName));
                }

                if (!string.IsNullOrEmpty(operation.DeletePrimaryKeyAndFormula))
                {
                    CachedDeletePrimaryKeyJoin = CachedDeletePrimaryKeyJoin + " AND ( " + operation.DeletePrimaryKeyAndFormula + " )";
                }
            }

            return CachedDeletePrimaryKeyJoin;
        }

        if (operation.ActionType == BulkOperationActionType.Merge)
        {
            if (string.IsNullOrEmpty(CachedMergePrimaryKeyJoin))
            {
                if (!operation.DisablePrimaryKeyNullCheck && primaryKeys.Count > 1)
                {
                    CachedMergePrimaryKeyJoin = string.Join(" AND ", primaryKeys.Select(x => BuildColumnJoinCondition(context, x)));
                }
                else
                {
                    CachedMergePrimaryKeyJoin = string.Join(" AND ", primaryKeys.Select(x =>
                        x.Mapping != null && !string.IsNullOrEmpty(x.Mapping.MergeKeyFormula)
                            ? "DestinationTable." + x.DestinationName + " = " + x.Mapping.MergeKeyFormula
                            : "DestinationTable." + x.DestinationName + " = StagingTable." + x.StagingName));
                }

                if (!string.IsNullOrEmpty(operation.MergePrimaryKeyAndFormula))
                {
                    CachedMergePrimaryKeyJoin = CachedMergePrimaryKeyJoin + " AND ( " + operation.MergePrimaryKeyAndFormula + " )";
                }
            }

            return CachedMergePrimaryKeyJoin;
        }

        if (operation.ActionType == BulkOperationActionType.Synchronize)
        {
            // Synchronize has no extra AND formula here; BuildMergeCommand and
            // AppendSynchronizeDeleteCommand append their own.
            if (string.IsNullOrEmpty(CachedSynchronizePrimaryKeyJoin))
            {
                if (!operation.DisablePrimaryKeyNullCheck && primaryKeys.Count > 1)
                {
                    CachedSynchronizePrimaryKeyJoin = string.Join(" AND ", primaryKeys.Select(x => BuildColumnJoinCondition(context, x)));
                }
                else
                {
                    CachedSynchronizePrimaryKeyJoin = string.Join(" AND ", primaryKeys.Select(x =>
                        x.Mapping != null && !string.IsNullOrEmpty(x.Mapping.SynchronizeKeyFormula)
                            ? "DestinationTable." + x.DestinationName + " = " + x.Mapping.SynchronizeKeyFormula
                            : "DestinationTable." + x.DestinationName + " = StagingTable." + x.StagingName));
                }
            }

            return CachedSynchronizePrimaryKeyJoin;
        }

        throw new Exception("Unsupported Action!!!");
    }

    /// <summary>
    /// Returns one key column's join term. A mapped formula for the action replaces the staging
    /// side; insert has no case here and so never uses one. Otherwise updatable columns compare
    /// null-safely, so two NULL keys still match, and other columns use plain equality.
    /// </summary>
    public string BuildColumnJoinCondition(BulkContext context, ColumnMapping2 column)
    {
        string formula = "";

        if (column.Mapping != null)
        {
            switch (context.BulkOperation.ActionType)
            {
                case BulkOperationActionType.Delete:
                    formula = column.Mapping.FormulaPrimaryKeyDelete;
                    break;
                case BulkOperationActionType.Update:
                    formula = column.Mapping.FormulaPrimaryKeyUpdate;
                    break;
                case BulkOperationActionType.Merge:
                    formula = column.Mapping.FormulaPrimaryKeyMerge;
                    break;
                case BulkOperationActionType.Synchronize:
                    formula = column.Mapping.FormulaPrimaryKeySynchronize;
                    break;
            }
        }

        if (string.IsNullOrEmpty(formula))
        {
            if (column.Column != null && column.Column.IsUpdatable)
            {
                return "(DestinationTable." + column.DestinationName + " = StagingTable." + column.StagingName + " OR (DestinationTable." + column.DestinationName + " IS NULL AND StagingTable." + column.StagingName + " IS NULL))";
            }

            return "DestinationTable." + column.DestinationName + " = StagingTable." + column.StagingName;
        }

        return "DestinationTable." + column.DestinationName + " = " + formula;
    }

    /// <summary>
    /// Builds the join that limits synchronize deletes to destination rows sharing a subset key
    /// with some staging row. A non-empty TextValue14 is used as the whole join instead.
    /// </summary>
    public string BuildPrimaryKeySubsetJoin(BulkContext context)
    {
        var operation = context.BulkOperation;

        if (operation.ActionType != BulkOperationActionType.Synchronize)
        {
            throw new Exception("Unsupported Action!!!");
        }

        if (string.IsNullOrEmpty(CachedPrimaryKeySubsetJoin))
        {
            if (!string.IsNullOrEmpty(operation.TextValue14))
            {
                CachedPrimaryKeySubsetJoin = operation.TextValue14;
            }
            else if (operation.Context.SubsetKeys.Count > 1)
            {
                CachedPrimaryKeySubsetJoin = string.Join(" AND ", operation.Context.SubsetKeys.Select(x => BuildColumnJoinCondition(context, x)));
            }
            else
            {
                CachedPrimaryKeySubsetJoin = string.Join(" AND ", operation.Context.SubsetKeys.Select(x =>
                    x.Mapping != null && !string.IsNullOrEmpty(x.Mapping.SynchronizeKeyFormula)
                        ? "DestinationTable." + x.DestinationName + " = " + x.Mapping.SynchronizeKeyFormula
                        : "DestinationTable." + x.DestinationName + " = StagingTable." + x.StagingName));
            }
        }

        return CachedPrimaryKeySubsetJoin;
    }

    /// <summary>
    /// Builds the SELECT list for the SELECT INTO that creates an encrypted-column temporary table.
    /// Marker columns become constants (0 for delete, 1 otherwise). Identity columns become
    /// CONVERT(INT, 1), so the new column is a plain INT instead of inheriting the identity
    /// property.
    /// </summary>
    public string BuildOutputColumnList(BulkContext context)
    {
        var bulkContext = context.BulkOperation.Context;

        if (context.BulkOperation.ActionType == BulkOperationActionType.Delete)
        {
            if (string.IsNullOrEmpty(CachedDeletedColumnNames))
            {
                var columns = bulkContext.DeleteKeyColumns.Count > 0 ? bulkContext.DeleteKeyColumns : bulkContext.DeleteColumns;
                CachedDeletedColumnNames = string.Join(", ", columns.Select(x =>
                {
                    if (x.IsMarker)
                    {
                        return "0 AS " + x.StagingName;
                    }

                    if (x.Column != null && x.Column.IsIdentity)
                    {
                        return "CONVERT(INT, 1) AS " + x.StagingName;
                    }

                    return x.DestinationName + " AS " + x.StagingName;
                }));
            }

            return CachedDeletedColumnNames;
        }

        if (string.IsNullOrEmpty(CachedOutputInsertedColumns))
        {
            CachedOutputInsertedColumns = string.Join(", ", bulkContext.StagingColumns.Select(x =>
            {
                if (x.IsMarker)
                {
                    return "1 AS " + x.StagingName;
                }

                if (x.Column != null && x.Column.IsIdentity)
                {
                    return "CONVERT(INT, 1) AS " + x.StagingName;
                }

                return x.DestinationName + " AS " + x.StagingName;
            }));
        }

        return CachedOutputInsertedColumns;
    }

    /// <summary>
    /// Builds the column definitions for CREATE TABLE or DECLARE TABLE, pairing each staging name
    /// with its column's ClrName text.
    /// </summary>
    public string BuildOutputColumnDefinitions(BulkContext context)
    {
        var bulkContext = context.BulkOperation.Context;

        if (context.BulkOperation.ActionType == BulkOperationActionType.Delete)
        {
            if (string.IsNullOrEmpty(CachedDeletedColumnNames))
            {
                var columns = bulkContext.DeleteKeyColumns.Count > 0 ? bulkContext.DeleteKeyColumns : bulkContext.DeleteColumns;
                CachedDeletedColumnNames = string.Join(", ", columns.Select(x => x.StagingName + " " + x.Column.ClrName));
            }

            return CachedDeletedColumnNames;
        }

        if (string.IsNullOrEmpty(CachedOutputInsertedColumns))
        {
            CachedOutputInsertedColumns = string.Join(", ", bulkContext.StagingColumns.Select(x => x.StagingName + " " + x.Column.ClrName));
        }

        return CachedOutputInsertedColumns;
    }

    /// <summary>
    /// Builds the extra WHEN NOT MATCHED condition per action and caches it with a null check,
    /// because "" is a valid finished result.
    /// </summary>
    public string BuildInsertNotMatchedAnd(BulkContext context)
    {
        var operation = context.BulkOperation;

        if (operation.ActionType == BulkOperationActionType.Insert)
        {
            if (CachedInsertNotMatchedAnd == null)
            {
                // With computed row numbers, when every primary key is among the inserted columns
                // (matched by reference), only the last occurrence of each key is inserted. Rows
                // whose keys are all NULL are always inserted, since they cannot be duplicates of
                // each other by key.
                if (operation.HasComputed && operation.Context.PrimaryKeys.Count > 0)
                {
                    // Inside this branch the action is always Insert, so the choice depends only
                    // on IsTraced.
                    List<ColumnMapping2> columns = operation.ActionType != BulkOperationActionType.Insert || !operation.IsTraced
                        ? operation.Context.InsertColumns
                        : operation.Context.InsertColumnsWithIdentity;

                    if (operation.Context.PrimaryKeys.All(key => columns.Exists(x => ReferenceEquals(key.Column, x.Column))))
                    {
                        var sb = new StringBuilder();
                        sb.AppendLine(" AND (DRALAVEL_Row_Number = 1 OR (");
                        sb.AppendLine(string.Join(" AND ", operation.Context.PrimaryKeys.Select(x => "StagingTable." + x.StagingName + " IS NULL")));
                        sb.AppendLine("))");
                        CachedInsertNotMatchedAnd = sb.ToString();
                    }
                }

                // The user formula is appended after any row-number condition, for example " AND (
                // StagingTable.Qty > 0 ) ".
                if (!string.IsNullOrEmpty(operation.InsertNotMatchedAndFormula))
                {
                    CachedInsertNotMatchedAnd = CachedInsertNotMatchedAnd + " AND ( " + operation.InsertNotMatchedAndFormula + " ) ";
                }
                else
                {
                    CachedInsertNotMatchedAnd = CachedInsertNotMatchedAnd ?? "";
                }
            }

            return CachedInsertNotMatchedAnd;
        }

        if (operation.ActionType == BulkOperationActionType.Merge)
        {
            if (CachedMergeNotMatchedAnd == null)
            {
                if (operation.HasComputed && operation.Context.PrimaryKeys.Count > 0)
                {
                    List<ColumnMapping2> columns = operation.ActionType != BulkOperationActionType.Merge || !operation.IsCached
                        ? operation.Context.InsertColumns
                        : operation.Context.InsertColumnsWithIdentity;

                    if (operation.Context.PrimaryKeys.All(key => columns.Exists(x => ReferenceEquals(key.Column, x.Column))))
                    {
                        var sb = new StringBuilder();
                        sb.AppendLine(" AND (DRALAVEL_Row_Number = 1 OR (");
                        sb.AppendLine(string.Join(" AND ", operation.Context.PrimaryKeys.Select(x => "StagingTable." + x.StagingName + " IS NULL")));
                        sb.AppendLine("))");
                        CachedMergeNotMatchedAnd = sb.ToString();
                    }
                }

                if (!string.IsNullOrEmpty(operation.MergeNotMatchedAndFormula))
                {
                    CachedMergeNotMatchedAnd = CachedMergeNotMatchedAnd + " AND ( " + operation.MergeNotMatchedAndFormula + " ) ";
                }
                else
                {
                    CachedMergeNotMatchedAnd = CachedMergeNotMatchedAnd ?? "";
                }
            }

            return CachedMergeNotMatchedAnd;
        }

        if (operation.ActionType == BulkOperationActionType.Synchronize)
        {
            if (CachedSynchronizeNotMatchedAnd == null)
            {
                if (operation.HasComputed && operation.Context.PrimaryKeys.Count > 0)
                {
                    List<ColumnMapping2> columns = operation.ActionType != BulkOperationActionType.Synchronize || !operation.IsCompiled
                        ? operation.Context.InsertColumns
                        : operation.Context.InsertColumnsWithIdentity;

                    if (operation.Context.PrimaryKeys.All(key => columns.Exists(x => ReferenceEquals(key.Column, x.Column))))
                    {
                        var sb = new StringBuilder();
                        sb.AppendLine(" AND (DRALAVEL_Row_Number = 1 OR (");
                        sb.AppendLine(string.Join(" AND ", operation.Context.PrimaryKeys.Select(x => "StagingTable." + x.StagingName + " IS NULL")));
                        sb.AppendLine("))");
                        CachedSynchronizeNotMatchedAnd = sb.ToString();
                    }
                }

                if (!string.IsNullOrEmpty(operation.SynchronizeNotMatchedAndFormula))
                {
                    CachedSynchronizeNotMatchedAnd = CachedSynchronizeNotMatchedAnd + " AND ( " + operation.SynchronizeNotMatchedAndFormula + " ) ";
                }
                else
                {
                    CachedSynchronizeNotMatchedAnd = CachedSynchronizeNotMatchedAnd ?? "";
                }
            }

            return CachedSynchronizeNotMatchedAnd;
        }

        throw new Exception("Unsupported Action!!!");
    }

    /// <summary>
    /// Builds the comma-separated SET list once, skipping columns ignored for the current action.
    /// </summary>
    public string BuildUpdateSetNames(BulkContext context)
    {
        if (string.IsNullOrEmpty(CachedUpdateSetStagingNames))
        {
            var operation = context.BulkOperation;
            CachedUpdateSetStagingNames = string.Join(", ", operation.Context.UpdateColumns
                .Where(x => ShouldIncludeUpdateColumn(operation, x))
                .Select(x => BuildUpdateAssignment(operation, x)));
        }

        return CachedUpdateSetStagingNames;
    }

    /// <summary>
    /// Equal-or-both-NULL test. For columns A and A_S it gives "((DestinationTable.A IS NULL AND
    /// StagingTable.A_S IS NULL) OR DestinationTable.A = StagingTable.A_S)".
    /// </summary>
    private static string NullSafeEqualCondition(ColumnMapping2 column)
    {
        return string.Format("((DestinationTable.{0} IS NULL AND StagingTable.{1} IS NULL) OR DestinationTable.{0} = StagingTable.{1})", column.DestinationName, column.StagingName);
    }

    /// <summary>
    /// True when exactly one side is NULL or the values differ. Plain &lt;&gt; alone would be
    /// unknown, not true, when a NULL is involved.
    /// </summary>
    private static string ValueChangedCondition(ColumnMapping2 column)
    {
        return string.Format("((DestinationTable.{0} IS NULL AND StagingTable.{1} IS NOT NULL) OR (DestinationTable.{0} IS NOT NULL AND StagingTable.{1} IS NULL) OR DestinationTable.{0} <> StagingTable.{1})", column.DestinationName, column.StagingName);
    }

    /// <summary>
    /// Each action checks only its own ignore flags; update and delete actions include every
    /// column.
    /// </summary>
    private static bool ShouldIncludeInsertColumn(BulkOperation operation, ColumnMapping2 column)
    {
        if (operation.ActionType == BulkOperationActionType.Insert)
        {
            if (column.IsInsertIgnored || (column.Mapping != null && column.Mapping.IgnoreOnInsert))
            {
                return false;
            }
        }

        if (operation.ActionType == BulkOperationActionType.Merge)
        {
            if (column.IsMergeInsertIgnored || (column.Mapping != null && column.Mapping.IgnoreOnMergeInsert))
            {
                return false;
            }
        }

        if (operation.ActionType == BulkOperationActionType.Synchronize)
        {
            if (column.IsSynchronizeInsertIgnored)
            {
                return false;
            }

            return column.Mapping == null || !column.Mapping.IgnoreOnSynchronizeInsert;
        }

        return true;
    }

    /// <summary>
    /// Returns the staging expression to insert for a column. A mapped InsertFormula wins;
    /// otherwise, under Null default resolution, a NULL staging value is replaced by the column
    /// default.
    /// </summary>
    private static string ResolveInsertValue(BulkOperation operation, ColumnMapping2 column)
    {
        if (column.Mapping != null && !string.IsNullOrEmpty(column.Mapping.InsertFormula))
        {
            return column.Mapping.InsertFormula;
        }

        // The mapping's resolution applies when it is set, and the operation's resolution applies
        // when the mapping's is left at its default value.
        bool useNullResolution =
            (operation.DefaultValueResolution == DefaultValueResolutionType.Null
                && (column.Mapping == null || column.Mapping.DefaultValueResolution == default(DefaultValueResolutionType)))
            || (column.Mapping != null && column.Mapping.DefaultValueResolution == DefaultValueResolutionType.Null);

        if (!useNullResolution)
        {
            return column.StagingName;
        }

        bool hasMappingDefault = column.Mapping != null && !string.IsNullOrEmpty(column.Mapping.DefaultValueSql);

        // Columns marked DRALAVEL_NO_DEFAULT have no default to substitute.
        if (!hasMappingDefault && column.Column.DefaultValueSql == "DRALAVEL_NO_DEFAULT")
        {
            return column.StagingName;
        }

        DefaultValueResolutionType resolution = column.Mapping == null || column.Mapping.DefaultValueResolution == default(DefaultValueResolutionType)
            ? operation.DefaultValueResolution
            : column.Mapping.DefaultValueResolution;

        if (resolution == DefaultValueResolutionType.Null)
        {
            string defaultValueSql = hasMappingDefault ? column.Mapping.DefaultValueSql : column.Column.DefaultValueSql;
            // For staging column Qty_S with default "(0)" this gives "CASE WHEN Qty_S IS NULL THEN
            // (0) ELSE Qty_S END". A default on the mapping takes precedence over the column's
            // own.
            return string.Format("CASE WHEN {0} IS NULL THEN {1} ELSE {0} END", column.StagingName, defaultValueSql);
        }

        throw new Exception("Oops! There is a logic error in the default value resolution: " + resolution.ToString());
    }

    /// <summary>
    /// Each action checks only its own ignore flags; insert and delete actions include every
    /// column.
    /// </summary>
    private static bool ShouldIncludeUpdateColumn(BulkOperation operation, ColumnMapping2 column)
    {
        if (operation.ActionType == BulkOperationActionType.Update)
        {
            if (column.IsUpdateIgnored || (column.Mapping != null && column.Mapping.IgnoreOnUpdate))
            {
                return false;
            }
        }

        if (operation.ActionType == BulkOperationActionType.Merge)
        {
            if (column.IsMergeUpdateIgnored || (column.Mapping != null && column.Mapping.IgnoreOnMergeUpdate))
            {
                return false;
            }
        }

        if (operation.ActionType == BulkOperationActionType.Synchronize)
        {
            if (column.IsSynchronizeUpdateIgnored)
            {
                return false;
            }

            return column.Mapping == null || !column.Mapping.IgnoreOnSynchronizeUpdate;
        }

        return true;
    }

    /// <summary>
    /// Builds one SET assignment. A mapped UpdateFormula wins. Coalesce options keep the
    /// destination value when the staging value is NULL, and destination-coalesce options keep a
    /// non-NULL destination value. Otherwise the staging value is copied.
    /// </summary>
    private static string BuildUpdateAssignment(BulkOperation operation, ColumnMapping2 column)
    {
        if (column.Mapping != null && !string.IsNullOrEmpty(column.Mapping.UpdateFormula))
        {
            return column.DestinationName + " = " + column.Mapping.UpdateFormula;
        }

        var actionType = operation.ActionType;

        if ((column.Mapping != null && column.Mapping.FormulaType == ColumnMappingFormulaType.UpdateIfNotNull)
            || (actionType == BulkOperationActionType.Update && operation.OnUpdateUseCoalesce)
            || (actionType == BulkOperationActionType.Merge && operation.OnMergeUpdateUseCoalesce)
            || (actionType == BulkOperationActionType.Synchronize && operation.OnSynchronizeUpdateUseCoalesce)
            || (actionType == BulkOperationActionType.Update && column.UseCoalesceOnUpdate)
            || (actionType == BulkOperationActionType.Merge && column.UseCoalesceOnMergeUpdate)
            || (actionType == BulkOperationActionType.Synchronize && column.UseCoalesceOnSynchronizeUpdate))
        {
            // For column Name this gives "Name = ISNULL(StagingTable.Name_S,
            // DestinationTable.Name)", so a NULL in the staging row leaves the stored value
            // unchanged.
            return column.DestinationName + " = ISNULL(StagingTable." + column.StagingName + ", DestinationTable." + column.DestinationName + ")";
        }

        if ((actionType == BulkOperationActionType.Update && operation.OnUpdateUseCoalesceDestination)
            || (actionType == BulkOperationActionType.Merge && operation.OnMergeUpdateUseCoalesceDestination)
            || (actionType == BulkOperationActionType.Synchronize && operation.OnSynchronizeUpdateUseCoalesceDestination)
            || (actionType == BulkOperationActionType.Update && column.UseCoalesceDestinationOnUpdate)
            || (actionType == BulkOperationActionType.Merge && column.UseCoalesceDestinationOnMergeUpdate)
            || (actionType == BulkOperationActionType.Synchronize && column.UseCoalesceDestinationOnSynchronizeUpdate))
        {
            return column.DestinationName + " = ISNULL(DestinationTable." + column.DestinationName + ", StagingTable." + column.StagingName + ")";
        }

        return column.DestinationName + " = StagingTable." + column.StagingName;
    }
}
