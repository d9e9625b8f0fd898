/*
 * Builds SQL Server command text for bulk inserts and for merge or synchronize runs. It picks a
 * string template, fills its @(Model...) placeholders from the bulk context, and caches the result
 * in InsertSql or MergeSql. Each build method fills its cache only while the cache is empty. On
 * every call, cached or not, the template goes through FormatCommandText and then gets that
 * command's destination table, output table names and lock hints. When output is needed,
 * ApplyOutputClause either wraps the statement with create, delete, insert and drop statements
 * around an OUTPUT INTO target, or empties the INTO slot so OUTPUT rows come back as a result set.
 */
using System;
using System.Data.Common;
using System.Linq;
using GarbeNia;

internal partial class BulkSqlBuilder2
{
    /// <summary>
    /// Efficiently and safely bulk operation (Insert, Update, Delete) on a list of entities
    /// </summary>
    public void BuildInsertCommand(BulkContext bulkContext, DbCommand dbCommand)
    {
        // The template is built once and kept in InsertSql. Later calls skip straight to the
        // per-command replacements at the end, so the column lists, chosen templates and staging
        // filter fixed into the text all come from the context of the first call.
        if (string.IsNullOrEmpty(InsertSql))
        {
            var operation = bulkContext.Operation;
            // Output columns are needed either to check affected rows or to return values to the
            // caller. With neither, the templates chosen below carry no OUTPUT clause.
            bool hasOutput = operation.RequiresRowsAffectedValidation || operation.Context.OutputColumns.Count > 0;
            // Without MERGE, the text only selects destination rows that join staging rows on the
            // key, tagging each row 'INSERT'. Any INSERTED. prefix in the column list is
            // redirected to the DestinationTable alias, because a plain SELECT has no INSERTED
            // pseudo-table. With no output wanted, it selects the constant 1.
            if (operation.Context.SchemaTable.UseMergeStatement == false)
            {
                // USE INNER JOIN
                InsertSql = "\r\nSELECT  @(Model.Action) AS [$action],\r\n\t\tStagingTable.ZZZ_Index,\r\n\t\t@(Model.Output)\r\nFROM @(Model.DestinationTableName) AS DestinationTable @(IsLock) \r\nINNER JOIN (@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin)\r\n;"
                .Replace("@(Model.Action)", "'INSERT'")
                .Replace("@(Model.Output)", hasOutput ? GetColumnList(bulkContext) : "1")
                .Replace("@(Model.PrimaryKeyStagingJoin)", GetPrimaryKeyJoin(bulkContext))
                .Replace("INSERTED.", "DestinationTable.");
            }
            else
            {
                // Forced output applies only together with InsertIfNotExists. It selects a
                // template whose WHEN MATCHED branch only assigns a local variable, so existing
                // rows keep their values yet still produce an OUTPUT row.
                var forceOutputFromExistingRows = operation.ForceOutputFromUnmodifiedRow && operation.InsertIfNotExists;

                // An empty staging column list means there is nothing to insert but defaults,
                // which selects the INSERT DEFAULT VALUES templates below.
                string insertStagingNames = BuildColumnNameList(bulkContext);
                // The match condition is spliced directly after a predicate (WHEN NOT MATCHED, NOT
                // EXISTS (...) or 1 = 1), so when it is non-empty it has to begin with its own
                // AND.
                string notMatchedAnd = BuildMatchCondition(bulkContext);
                string sql;

                if (hasOutput)
                {
                    if (string.IsNullOrEmpty(insertStagingNames))
                    {
                        if (operation.InsertIfNotExists)
                        {
                            // ON 1 = 2 is never true, so every staging row falls into WHEN NOT
                            // MATCHED. The NOT EXISTS probe on the key then drops rows already
                            // present, and each kept row gets a DEFAULT VALUES insert, with its
                            // ZZZ_Index in the output.
                            sql = "MERGE INTO @(Model.DestinationTableName) @(IsLock) AS DestinationTable\r\nUSING\r\n(\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON 1 = 2\r\nWHEN NOT MATCHED AND NOT EXISTS\r\n( SELECT 1\r\nFROM @(Model.DestinationTableName) AS DestinationTable @(IsTablock)\r\nWHERE @(Model.PrimaryKeyStagingJoin) )@(Model.NotMatchedAnd) THEN\r\n    INSERT DEFAULT VALUES\r\nOUTPUT\r\n    $action,\r\n    StagingTable.ZZZ_Index,\r\n    @(Model.OutputInserted)\r\n@(Model.OutputTable)\r\n;";
                        }
                        else
                        {
                            // Same never-matching ON but without the existence check, giving one
                            // DEFAULT VALUES row per staging row.
                            sql = "MERGE INTO @(Model.DestinationTableName) @(IsLock) AS DestinationTable\r\nUSING\r\n(\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON 1 = 2\r\nWHEN NOT MATCHED THEN\r\n    INSERT DEFAULT VALUES\r\nOUTPUT\r\n    $action,\r\n    StagingTable.ZZZ_Index,\r\n    @(Model.OutputInserted)\r\n@(Model.OutputTable)\r\n;";
                        }
                    }
                    else
                    {
                        // In both variants, the ON slot receives the key join only under
                        // InsertIfNotExists; otherwise it receives the formula prepared below. The
                        // query hint sits after the OUTPUT clause.
                        sql = forceOutputFromExistingRows
                            ? "DECLARE @isForceOutputFromUnmodifiedRow INT;\r\nMERGE INTO @(Model.DestinationTableName) @(IsLock) AS DestinationTable\r\nUSING\r\n(\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin)\r\nWHEN MATCHED THEN\r\nUPDATE SET @isForceOutputFromUnmodifiedRow = NULL\r\nWHEN NOT MATCHED@(Model.NotMatchedAnd) THEN\r\n    INSERT ( @(Model.InsertColumnNames) )\r\n    VALUES ( @(Model.InsertStagingNames) )\r\nOUTPUT\r\n    $action,\r\n    StagingTable.ZZZ_Index,\r\n    @(Model.OutputInserted)\r\n@(Model.OutputTable)\r\n@(Model.QueryHint)\r\n;"
                            : "MERGE INTO @(Model.DestinationTableName) @(IsLock) AS DestinationTable\r\nUSING\r\n(\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin)\r\nWHEN NOT MATCHED@(Model.NotMatchedAnd) THEN\r\n    INSERT ( @(Model.InsertColumnNames) )\r\n    VALUES ( @(Model.InsertStagingNames) )\r\nOUTPUT\r\n    $action,\r\n    StagingTable.ZZZ_Index,\r\n    @(Model.OutputInserted)\r\n@(Model.OutputTable)\r\n@(Model.QueryHint)\r\n;";
                    }
                }
                else
                {
                    // Without output, the same shapes are used minus the OUTPUT clause.
                    if (string.IsNullOrEmpty(insertStagingNames))
                    {
                        if (operation.InsertIfNotExists)
                        {
                            sql = "MERGE INTO @(Model.DestinationTableName) @(IsLock) AS DestinationTable\r\nUSING\r\n(\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON 1 = 2\r\nWHEN NOT MATCHED AND NOT EXISTS\r\n( SELECT 1\r\nFROM @(Model.DestinationTableName) AS DestinationTable @(IsTablock)\r\nWHERE @(Model.PrimaryKeyStagingJoin) )@(Model.NotMatchedAnd) THEN\r\n    INSERT DEFAULT VALUES\r\n;";
                        }
                        else
                        {
                            sql = "MERGE INTO @(Model.DestinationTableName) @(IsLock) AS DestinationTable\r\nUSING\r\n(\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON 1 = 2\r\nWHEN NOT MATCHED THEN\r\n    INSERT DEFAULT VALUES\r\n;";
                        }
                    }
                    else if (operation.Context.SchemaTable.UseMergeStatement || string.IsNullOrEmpty(bulkContext.Operation.InsertNotMatchedAndFormula) == false)
                    {
                        sql = "MERGE INTO @(Model.DestinationTableName) @(IsLock) AS DestinationTable\r\nUSING\r\n(\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin)\r\nWHEN NOT MATCHED@(Model.NotMatchedAnd) THEN\r\n    INSERT ( @(Model.InsertColumnNames) )\r\n    VALUES ( @(Model.InsertStagingNames) )\r\n@(Model.QueryHint)\r\n;";
                    }
                    else
                    {
                        // The 1 = 1 form exists only so that the match condition's leading AND has
                        // a predicate to attach to. With an empty condition, the shortest form is
                        // used.
                        sql = operation.InsertIfNotExists
                            ? "INSERT INTO @(Model.DestinationTableName) @(IsTablock)\r\n( @(Model.InsertColumnNames) )\r\nSELECT @(Model.InsertStagingNames)  \r\nFROM (@(Model.StagingTable)) AS StagingTable \r\nWHERE NOT EXISTS\r\n( SELECT 1\r\nFROM @(Model.DestinationTableName) AS DestinationTable @(IsTablock)\r\nWHERE @(Model.PrimaryKeyStagingJoin) )@(Model.NotMatchedAnd)\r\n;"
                            : string.IsNullOrEmpty(notMatchedAnd) == false
                                ? "INSERT INTO @(Model.DestinationTableName) @(IsTablock)\r\n( @(Model.InsertColumnNames) )\r\nSELECT @(Model.InsertStagingNames)  \r\nFROM (@(Model.StagingTable)) AS StagingTable  \r\nWHERE 1 = 1@(Model.NotMatchedAnd)  \r\n;"
                                : "INSERT INTO @(Model.DestinationTableName) @(IsTablock)\r\n( @(Model.InsertColumnNames) )\r\nSELECT @(Model.InsertStagingNames)  \r\nFROM (@(Model.StagingTable)) AS StagingTable   \r\n;"; // Performance : Remove "1 = 1" condition when there is no where in the from.
                    }
                }

                // Outside InsertIfNotExists, the MERGE ON clause uses this formula, so by default
                // no destination row ever matches and every staging row is inserted. A non-empty
                // InsertPrimaryKeyAndFormula replaces it, and rows it matches are then left alone,
                // because the insert templates have no WHEN MATCHED branch.
                var primaryKeyFormula = "1 = 2";
                if (string.IsNullOrEmpty(bulkContext.Operation.InsertPrimaryKeyAndFormula) == false)
                {
                    primaryKeyFormula = bulkContext.Operation.InsertPrimaryKeyAndFormula;
                }

                // All slots are filled in one chain. The names from BuildKeyColumnList must line
                // up one for one with the staging names, since INSERT ( ... ) VALUES ( ... ) needs
                // equal counts.
                sql = sql.Replace("@(Model.InsertColumnNames)", BuildKeyColumnList(bulkContext))
                    .Replace("@(Model.PrimaryKeyStagingJoin)", operation.InsertIfNotExists ? GetPrimaryKeyJoin(bulkContext) : primaryKeyFormula)
                    .Replace("@(Model.InsertStagingNames)", insertStagingNames)
                    .Replace("@(Model.NotMatchedAnd)", notMatchedAnd)
                    .Replace("@(Model.QueryHint)", operation.QueryHint ?? string.Empty);

                if (hasOutput)
                {
                    // OutputInserted is filled before ApplyOutputClause, which then decides
                    // whether @(Model.OutputTable) becomes an INTO target or is emptied. Only
                    // inserted values are asked for here.
                    sql = sql.Replace("@(Model.OutputInserted)", GetColumnList(bulkContext));
                    sql = ApplyOutputClause(bulkContext, sql, false, true, false);
                }

                // IDENTITY_INSERT is switched on around the statement only when the table has an
                // identity column. The context flag records this, and it is set only while the
                // template is being built.
                if (bulkContext.Operation.InsertKeepIdentity)
                {
                    if (bulkContext.Operation.Context.SchemaTable.IdentityColumn != null)
                    {
                        string identityInsertOn = "SET IDENTITY_INSERT @(Model.DestinationTableName) ON;";
                        string identityInsertOff = "SET IDENTITY_INSERT @(Model.DestinationTableName) OFF;";

                        sql = identityInsertOn + System.Environment.NewLine + sql + System.Environment.NewLine + identityInsertOff;
                        bulkContext.IsIdentityInsertEnabled = true;
                    }
                }

                InsertSql = sql;
            }

            // The filter wraps the staging slot in a filtered SELECT but keeps the slot inside it,
            // so the slot is still replaced later. It applies to whichever template was chosen
            // above, the join form included.
            if (string.IsNullOrEmpty(bulkContext.Operation.InsertStagingTableFilterFormula) == false)
            {
                var filteredStagingTable = "SELECT * FROM  (\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nWHERE @(Model.FormulaWhereFilter)".Replace("@(Model.FormulaWhereFilter)", bulkContext.Operation.InsertStagingTableFilterFormula);
                InsertSql = InsertSql.Replace("@(Model.StagingTable)", filteredStagingTable);
            }
        }

        // Everything from here runs on every call. FormatCommandText handles the staging part,
        // then per-context names are substituted; for a TemporaryTableName of dbo.T, the output
        // table becomes dbo.Tz and its PK name dboTz. A non-empty TableHintSql fills both lock
        // slots. Otherwise UseTableLock gives WITH (HOLDLOCK) for @(IsLock) and WITH (TABLOCK) for
        // @(IsTablock), and without it both slots become empty.
        var command = dbCommand;

        // ReSharper disable once LocalizableElement
        command.CommandText = FormatCommandText(bulkContext, dbCommand, InsertSql)
            .Replace("@(Model.DestinationTableName)", bulkContext.Operation.Context.TargetName)
            .Replace("@(Model.OutputTableName)", bulkContext.TemporaryTableName + "z")
            .Replace("@(Model.OutputTableNamePK)", bulkContext.TemporaryTableName.Replace(".", "") + "z")

            // ReSharper disable once LocalizableElement
            .Replace("@(IsLock)", string.IsNullOrEmpty(bulkContext.Operation.TableHintSql) ? bulkContext.Operation.UseTableLock ? "WITH (HOLDLOCK)" : "" : bulkContext.Operation.TableHintSql)
            .Replace("@(IsTablock)", string.IsNullOrEmpty(bulkContext.Operation.TableHintSql) ? bulkContext.Operation.UseTableLock ? "WITH (TABLOCK)" : "" : bulkContext.Operation.TableHintSql);
    }

    /// <summary>
    /// Efficiently and safely bulk operation (Insert, Update, Delete) on a list of entities
    /// </summary>
    public void BuildMergeCommand(BulkContext bulkContext, DbCommand dbCommand)
    {
        // MergeSql is cached the same way as InsertSql: it is built once, and later calls only run
        // the per-command replacements at the end.
        if (string.IsNullOrEmpty(MergeSql))
        {
            var operation = bulkContext.Operation;
            var hasOutput = operation.RequiresRowsAffectedValidation || operation.Context.OutputColumns.Count > 0;
            // The key join is computed once and feeds both the join form and the MERGE ON clause.
            var primaryKeyJoin = GetPrimaryKeyJoin(bulkContext);

            if (operation.ActionType == BulkOperationActionType.Synchronize)
            {
                // Update the "PrimaryKeyAndFormulaMerge" to avoid updating some rows
                if (string.IsNullOrEmpty(bulkContext.Operation.SynchronizePrimaryKeyAndFormulaMerge) == false)
                {
                    // A key join K and a formula F become "K AND ( F )", so a row counts as
                    // matched only when it matches on the key and also satisfies F.
                    primaryKeyJoin += " AND ( " + bulkContext.Operation.SynchronizePrimaryKeyAndFormulaMerge + " )";
                }
            }

            // The keyed SELECT fallback labels every joined row 'INSERT' and uses the possibly
            // extended key join.
            if (operation.Context.SchemaTable.UseMergeStatement == false)
            {
                // USE INNER JOIN
                MergeSql =
                    "\r\nSELECT  @(Model.Action) AS [$action],\r\n\t\tStagingTable.ZZZ_Index,\r\n\t\t@(Model.Output)\r\nFROM @(Model.DestinationTableName) AS DestinationTable @(IsLock) \r\nINNER JOIN (@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin)\r\n;"
                    .Replace("@(Model.Action)", "'INSERT'")
                    .Replace("@(Model.Output)", hasOutput ? GetColumnList(bulkContext) : "1")
                    .Replace("@(Model.PrimaryKeyStagingJoin)", primaryKeyJoin)
                    .Replace("INSERTED.", "DestinationTable.");
            }
            else
            {
                // These flags record which branches were dropped, so that the check after the
                // insert step can reject a statement that would change nothing.
                var ignoreInsert = false;
                var noUpdateStatement = false;
                var skipWhenMatched = false;
                var replaceOutputInsertedSelect = false;
                string sql;

                // With a matched statement, the template has both @Model.WhenMatched and
                // @Model.WhenNotMatched slots. These slots have no parentheses, so they are
                // replaced by those exact strings.
                if (TableHelper.HasMatchedStatement(bulkContext))
                {
                    sql = hasOutput
                        ? "MERGE INTO @(Model.DestinationTableName) @(IsLock) AS DestinationTable\r\nUSING\r\n(\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin)\r\n@Model.WhenMatched\r\n@Model.WhenNotMatched\r\nOUTPUT\r\n    $action,\r\n    StagingTable.ZZZ_Index,\r\n    @(Model.OutputDeleted),\r\n    @(Model.OutputInserted)\r\n@(Model.OutputTable)\r\n@(Model.QueryHint)\r\n;"
                        : "MERGE INTO @(Model.DestinationTableName) @(IsLock) AS DestinationTable\r\nUSING\r\n(\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin)\r\n@Model.WhenMatched\r\n@Model.WhenNotMatched\r\n@(Model.QueryHint)\r\n;";
                }
                else
                {
                    replaceOutputInsertedSelect = hasOutput;
                    // Without a matched statement, only the not-matched branch remains. The
                    // exception is forced output, which adds a WHEN MATCHED that assigns a local
                    // variable, so matched rows appear in OUTPUT without any column changing.
                    sql = hasOutput
                        ? operation.ForceOutputFromUnmodifiedRow
                            ? "DECLARE @isForceOutputFromUnmodifiedRow INT; \r\n\r\nMERGE INTO @(Model.DestinationTableName) @(IsLock) AS DestinationTable\r\nUSING\r\n(\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin)\r\nWHEN MATCHED @(Model.RowNumberCondition) @(Model.ConcurrencyCondition) THEN\r\nUPDATE SET @isForceOutputFromUnmodifiedRow = 1\r\n@Model.WhenNotMatched\r\nOUTPUT\r\n    $action,\r\n    StagingTable.ZZZ_Index,\r\n    @(Model.OutputDeleted),\r\n    @(Model.OutputInserted)\r\n@(Model.OutputTable)\r\n@(Model.QueryHint)\r\n;"
                            : " \r\nMERGE INTO @(Model.DestinationTableName) @(IsLock) AS DestinationTable\r\nUSING\r\n(\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin)\r\n@Model.WhenNotMatched\r\nOUTPUT\r\n    $action,\r\n    StagingTable.ZZZ_Index,\r\n    @(Model.OutputDeleted),\r\n    @(Model.OutputInserted)\r\n@(Model.OutputTable)\r\n@(Model.QueryHint)\r\n;"
                        : "MERGE INTO @(Model.DestinationTableName) @(IsLock) AS DestinationTable\r\nUSING\r\n(\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin)\r\n@Model.WhenNotMatched\r\n@(Model.QueryHint)\r\n;";
                    // This is set for every template in this branch, the forced-output one
                    // included, since none of them has a column-updating WHEN MATCHED.
                    skipWhenMatched = true;
                }

                // The forced-output template carries its own row-number and concurrency slots. For
                // the other templates, these Replace calls find nothing.
                if (operation.ForceOutputFromUnmodifiedRow && skipWhenMatched)
                {
                    sql = sql
                        .Replace("@(Model.ConcurrencyCondition)", BuildJoinCondition(bulkContext))
                        .Replace("@(Model.RowNumberCondition)", operation.UseRowNumberCondition ? "AND ZZZ_Row_Number = 1 " : "");
                }

                if (skipWhenMatched == false)
                {
                    // BuildOutputColumns supplies the SET list. An empty list removes the WHEN
                    // MATCHED clause entirely, because an UPDATE with no SET items is not valid
                    // SQL.
                    var updateSetNames = BuildOutputColumns(bulkContext);
                    if (updateSetNames.Length == 0)
                    {
                        sql = sql.Replace("@Model.WhenMatched", "");
                        noUpdateStatement = true;
                    }
                    else
                    {
                        // The inserted WHEN MATCHED text brings three new slots, so they are
                        // filled in the same chain right after it. UseRowNumberCondition puts AND
                        // ZZZ_Row_Number = 1 ahead of the condition from BuildJoinCondition.
                        sql = sql
                            .Replace("@Model.WhenMatched", "WHEN MATCHED @(Model.RowNumberCondition) @(Model.ConcurrencyCondition) THEN\r\nUPDATE\r\nSET     @(Model.UpdateSetStagingNames)")
                            .Replace("@(Model.ConcurrencyCondition)", BuildJoinCondition(bulkContext))
                            .Replace("@(Model.UpdateSetStagingNames)", updateSetNames)
                            .Replace("@(Model.RowNumberCondition)", operation.UseRowNumberCondition ? "AND ZZZ_Row_Number = 1 " : "");
                    }
                }

                var insertStagingNames = BuildColumnNameList(bulkContext);

                // The insert is skipped by SynchronizeIgnoreInsert for Synchronize and by
                // IgnoreOnMergeInsert for Merge. Each flag is read only for its own action type.
                if ((operation.ActionType == BulkOperationActionType.Synchronize && operation.SynchronizeIgnoreInsert)
                    || (operation.ActionType == BulkOperationActionType.Merge && operation.IgnoreOnMergeInsert))
                {
                    // When ignoring the insert, we replace the "WHEN NOT MATCHED@(Model.NotMatchedAnd)" by ""
                    sql = sql.Replace("@Model.WhenNotMatched", "");
                    ignoreInsert = true;
                }
                else
                {
                    // The not-matched text is chosen first, and its nested slots are filled
                    // afterwards in the same chain. With no staging columns, each new row is
                    // inserted with DEFAULT VALUES.
                    sql = sql.Replace("@Model.WhenNotMatched", insertStagingNames.Length == 0
                        ? "WHEN NOT MATCHED@(Model.NotMatchedAnd) THEN\r\nINSERT DEFAULT VALUES"
                        : "WHEN NOT MATCHED@(Model.NotMatchedAnd) THEN\r\nINSERT ( @(Model.InsertColumnNames) )\r\nVALUES ( @(Model.InsertStagingNames) )")
                        .Replace("@(Model.InsertStagingNames)", insertStagingNames)
                        .Replace("@(Model.InsertColumnNames)", BuildKeyColumnList(bulkContext))
                        .Replace("@(Model.NotMatchedAnd)", BuildMatchCondition(bulkContext));
                }

                if (ignoreInsert)
                {
                    // A merge that neither inserts nor updates any column is rejected here, before
                    // anything is cached.
                    if (noUpdateStatement || skipWhenMatched)
                    {
                        throw new System.Exception("A BulkMerge requires either columns to UPDATE or column to INSERT.");
                    }
                }

                // These are filled after the branch slots. A null QueryHint becomes empty text.
                sql = sql
                    .Replace("@(Model.PrimaryKeyStagingJoin)", primaryKeyJoin)
                    .Replace("@(Model.QueryHint)", operation.QueryHint ?? string.Empty);

                if (hasOutput)
                {
                    // Merge output fills both a deleted slot, from BuildOutputSelect, and an
                    // inserted slot, from GetColumnList, and asks ApplyOutputClause for both
                    // kinds.
                    sql = sql
                        .Replace("@(Model.OutputDeleted)", BuildOutputSelect(bulkContext))
                        .Replace("@(Model.OutputInserted)", GetColumnList(bulkContext));

                    if (replaceOutputInsertedSelect)
                    {
                        sql = sql.Replace("@(Model.OutputInsertedSelect)", GetColumnList(bulkContext).Replace("INSERTED.", "DestinationTable."));
                    }

                    sql = ApplyOutputClause(bulkContext, sql, true, true, false);
                }

                // Identity values are kept only under the flag belonging to the current action
                // type, and only when the table has an identity column.
                if ((bulkContext.Operation.ActionType == BulkOperationActionType.Merge && bulkContext.Operation.MergeKeepIdentity)
                    || (bulkContext.Operation.ActionType == BulkOperationActionType.Synchronize && bulkContext.Operation.SynchronizeKeepIdentity))
                {
                    if (bulkContext.Operation.Context.SchemaTable.IdentityColumn != null)
                    {
                        string identityInsertOn = "SET IDENTITY_INSERT @(Model.DestinationTableName) ON;";
                        string identityInsertOff = "SET IDENTITY_INSERT @(Model.DestinationTableName) OFF;";

                        sql = identityInsertOn + System.Environment.NewLine + sql + System.Environment.NewLine + identityInsertOff;
                        bulkContext.IsIdentityInsertEnabled = true;
                    }
                }

                MergeSql = sql;
            }

            // This staging filter is applied for Merge only, not for Synchronize.
            if (string.IsNullOrEmpty(bulkContext.Operation.MergeStagingTableFilterFormula) == false && (bulkContext.Operation.ActionType == BulkOperationActionType.Merge))
            {
                var filteredStagingTable = "SELECT * FROM  (\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nWHERE @(Model.FormulaWhereFilter)".Replace("@(Model.FormulaWhereFilter)", bulkContext.Operation.MergeStagingTableFilterFormula);
                MergeSql = MergeSql.Replace("@(Model.StagingTable)", filteredStagingTable);
            }
        }

        // Only @(IsLock) is substituted here, because no merge template contains @(IsTablock).
        var command = dbCommand;

        // ReSharper disable once LocalizableElement
        command.CommandText = FormatCommandText(bulkContext, dbCommand, MergeSql)
            .Replace("@(Model.DestinationTableName)", bulkContext.Operation.Context.TargetName)
            .Replace("@(Model.OutputTableName)", bulkContext.TemporaryTableName + "z")
            .Replace("@(Model.OutputTableNamePK)", bulkContext.TemporaryTableName.Replace(".", "") + "z")

            // ReSharper disable once LocalizableElement
            .Replace("@(IsLock)", string.IsNullOrEmpty(bulkContext.Operation.TableHintSql) ? bulkContext.Operation.UseTableLock ? "WITH (HOLDLOCK)" : "" : bulkContext.Operation.TableHintSql);
    }

    /// <summary>
    /// Rewrites a statement containing an @(Model.OutputTable) slot. When the operation requires
    /// trigger resolution and the temporary table is not skipped, the statement is framed in this
    /// order: create table, optional delete statement, the statement itself, insert statement,
    /// drop. The slot then becomes INTO the output table; otherwise the slot is emptied.
    /// </summary>
    public string ApplyOutputClause(BulkContext bulkContext, string sql, bool includeDeleted, bool includeInserted, bool skipTemporaryTable = false)
    {
        var filter = new OperationFilter();
        filter.Operation = bulkContext.Operation;
        if (filter.Operation.RequiresTriggerResolution() && skipTemporaryTable == false)
        {
            // The temp-table script is redirected to the output table placeholders, which the
            // build methods later name TemporaryTableName plus z.
            var createTableSql = GetTempTableCreateSql(bulkContext, includeDeleted, includeInserted)
                .Replace("@(Model.TemporaryTableName)", "@(Model.OutputTableName)")
                .Replace("@(Model.TemporaryTableNamePK)", "@(Model.OutputTableNamePK)");

            var actionType = filter.Operation.ActionType;

            var deleteStatement = "";
            // The delete statement goes before the command for Update and Delete. For Merge or
            // Synchronize it is added only when at least one mapped column is updatable on match.
            if (actionType == BulkOperationActionType.Update || actionType == BulkOperationActionType.Delete)
            {
                deleteStatement = GetDeleteStatement(bulkContext) + System.Environment.NewLine;
            }
            else if ((actionType == BulkOperationActionType.Merge || actionType == BulkOperationActionType.Synchronize)
                && filter.Operation.Context.ColumnMappingList.Any(filter.IsMatchedColumnUpdatable))
            {
                deleteStatement = GetDeleteStatement(bulkContext) + System.Environment.NewLine;
            }

            var insertStatement = "";
            // Every action except Delete gets the insert statement after the command.
            if (actionType != BulkOperationActionType.Delete)
            {
                insertStatement = GetInsertStatement(bulkContext) + System.Environment.NewLine;
            }

            var dropStatement = GetTempTableDropSql(bulkContext).Replace("@(Model.TemporaryTableName)", "@(Model.OutputTableName)");

            sql = createTableSql + System.Environment.NewLine
                + deleteStatement + sql + System.Environment.NewLine
                + insertStatement + dropStatement;

            // ReSharper disable once LocalizableElement
            sql = bulkContext.Operation.Context.SchemaTable.UseTableVariable
                ? sql.Replace("@(Model.OutputTable)", "INTO @@(Model.OutputTableName)") // Table Variable
                : sql.Replace("@(Model.OutputTable)", "INTO @(Model.OutputTableName)");
        }
        else
        {
            // Reaching this point with trigger resolution required means skipTemporaryTable was
            // true, and that combination is rejected.
            if (filter.Operation.RequiresTriggerResolution())
            {
                throw new System.Exception(ExceptionMessage.ResolveCommandOutputToTemporaryTable_ObsoleteTriggerResolution);
            }

            sql = sql.Replace("@(Model.OutputTable)", ""); // Remove "OUTPUT" to avoid SQL error
        }

        return sql;
    }

    /// <summary>
    /// Passes the template to BuildStagingSql for ActionKind.Execute and to BuildStagingRangeSql
    /// for every other kind. Both build methods call this before their own placeholder
    /// replacements.
    /// </summary>
    public string FormatCommandText(BulkContext bulkContext, DbCommand command, string sql)
    {
        sql = bulkContext.Kind == ActionKind.Execute
            ? BuildStagingSql(bulkContext, command, sql)
            : BuildStagingRangeSql(bulkContext, command, sql);
        return sql;
    }
}
