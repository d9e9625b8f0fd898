/*
 * Turns one bulk batch into a single SQL command. It produces either a SELECT that reads back
 * matching destination rows or a MERGE that updates and inserts, optionally with an OUTPUT clause.
 * BuildCommand assembles a template full of @(Model...) placeholders and caches it in
 * GeneratedSql. On every call it then fills in the staging source, table names and lock hint.
 * ResolveOutputTable optionally wraps the statement with SQL that routes OUTPUT through a table.
 * ApplyStagingSource chooses how staged rows reach the statement: parameter rows joined by UNION
 * ALL, or an index range over a temporary table.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using GarbeNia;
using GarbeNia.Internal;

internal partial class BulkCommandBuilder2
{
    /// <summary>
    /// Fills command.CommandText for one batch. The expensive template is built only on the first
    /// call. Later calls reuse GeneratedSql and redo only the per-batch substitutions and parameter
    /// creation at the end.
    /// </summary>
    public void BuildCommand(BulkBatch batch, DbCommand command)
    {
        // The cached text deliberately keeps placeholders such as @(Model.DestinationTableName)
        // and @(Model.StagingTable). Because they are resolved below on every call, one template
        // can serve every batch.
        if (string.IsNullOrEmpty(GeneratedSql))
        {
            var bulkOperation = batch.Operation;
            // True when the caller wants rows back. That can be requested explicitly or by listing
            // output columns. It selects the OUTPUT-bearing templates and the ResolveOutputTable
            // step.
            var isMerge = bulkOperation.HasOutput || bulkOperation.Context.OutputColumns.Count > 0;
            var joinPrimaryKey = BuildPrimaryKeyCondition(batch);

            // Synchronize
            if (bulkOperation.ActionType == BulkOperationActionType.Synchronize)
            {
                if (string.IsNullOrEmpty(batch.Operation.SynchronizePrimaryKeyAndFormulaMerge) == false)
                {
                    // For Synchronize, the extra formula is ANDed onto the key join. This narrows
                    // which destination rows count as matched.
                    joinPrimaryKey += " AND ( " + batch.Operation.SynchronizePrimaryKeyAndFormulaMerge + " )";
                }
            }

            // Read-only path: no MERGE runs. Staging rows are inner-joined to the destination, and
            // each match is labelled 'INSERT' alongside its ZZZ_Index.
            if (bulkOperation.UseSelectOutput)
            {
                // INSERT
                var sqlInsert = @"
SELECT  @(Model.Action) AS [$action],
		StagingTable.ZZZ_Index,
		@(Model.Output)
FROM @(Model.DestinationTableName) AS DestinationTable @(IsLock) 
INNER JOIN (@(Model.StagingTable)
) AS StagingTable
ON @(Model.PrimaryKeyStagingJoin)
;"
                    .Replace("@(Model.Action)", "'INSERT'")
                    .Replace("@(Model.Output)", isMerge ? BuildMatchColumns(batch) : "1")
                    .Replace("@(Model.PrimaryKeyStagingJoin)", joinPrimaryKey)
                    .Replace("INSERTED.", "DestinationTable.");

                // A SELECT has no INSERTED pseudo-table, so the match-column list built for OUTPUT
                // is rewritten to read from the DestinationTable alias.
                GeneratedSql = sqlInsert;
            }

            else
            {
                // These flags record which MERGE clauses were dropped. They decide later
                // substitutions and whether the statement would do nothing at all.
                var haveIgnoreInsert = false;
                var haveWhenMatchedAndFormula = false;
                var haveForceOutputFromUnmodifiedRow = false;
                var haveNoWhenMatched = false;

                var userBulkOperation = batch.Operation;
                string sqlText;

                // When update columns exist, the template keeps a @Model.WhenMatched slot that is
                // filled or removed further down. Otherwise no WHEN MATCHED update is generated.
                if (TriggerHelper.HasUpdateColumns(batch))
                {
                    if (isMerge)
                    {
                        sqlText = @"MERGE INTO @(Model.DestinationTableName) @(IsLock) AS DestinationTable
USING
(
@(Model.StagingTable)
) AS StagingTable
ON @(Model.PrimaryKeyStagingJoin)
@Model.WhenMatched
@Model.WhenNotMatched
OUTPUT
    $action,
    StagingTable.ZZZ_Index,
    @(Model.OutputDeleted),
    @(Model.OutputInserted)
@(Model.OutputTable)
@(Model.QueryHint)
;";
                    }

                    // No Output
                    else
                    {
                        sqlText = @"MERGE INTO @(Model.DestinationTableName) @(IsLock) AS DestinationTable
USING
(
@(Model.StagingTable)
) AS StagingTable
ON @(Model.PrimaryKeyStagingJoin)
@Model.WhenMatched
@Model.WhenNotMatched
@(Model.QueryHint)
;";
                    }
                }

                else
                {
                    // Set only on the no-update-columns path when output is wanted.
                    haveForceOutputFromUnmodifiedRow = isMerge;

                    if (isMerge)
                    {
                        // Force Output to have OUTPUT at least once even when modified has no modification
                        if (userBulkOperation.ForceOutputFromUnmodifiedRow)
                        {
                            // Assigning a local variable in the WHEN MATCHED branch makes matched
                            // rows appear in OUTPUT without changing any column.
                            sqlText = @"DECLARE @isForceOutputFromUnmodifiedRow INT; 

MERGE INTO @(Model.DestinationTableName) @(IsLock) AS DestinationTable
USING
(
@(Model.StagingTable)
) AS StagingTable
ON @(Model.PrimaryKeyStagingJoin)
WHEN MATCHED @(Model.RowNumberCondition) @(Model.ConcurrencyCondition) THEN
UPDATE SET @isForceOutputFromUnmodifiedRow = 1
@Model.WhenNotMatched
OUTPUT
    $action,
    StagingTable.ZZZ_Index,
    @(Model.OutputDeleted),
    @(Model.OutputInserted)
@(Model.OutputTable)
@(Model.QueryHint)
;";
                        }

                        else
                        {
                            sqlText = @" 
MERGE INTO @(Model.DestinationTableName) @(IsLock) AS DestinationTable
USING
(
@(Model.StagingTable)
) AS StagingTable
ON @(Model.PrimaryKeyStagingJoin)
@Model.WhenNotMatched
OUTPUT
    $action,
    StagingTable.ZZZ_Index,
    @(Model.OutputDeleted),
    @(Model.OutputInserted)
@(Model.OutputTable)
@(Model.QueryHint)
;";
                        }
                    }

                    // No Output
                    else
                    {
                        sqlText = @"MERGE INTO @(Model.DestinationTableName) @(IsLock) AS DestinationTable
USING
(
@(Model.StagingTable)
) AS StagingTable
ON @(Model.PrimaryKeyStagingJoin)
@Model.WhenNotMatched
@(Model.QueryHint)
;";
                    }

                    // Set for both output and non-output templates on this path. It suppresses the
                    // WHEN MATCHED fill-in below and feeds the no-work check.
                    haveNoWhenMatched = true;
                }

                if (userBulkOperation.ForceOutputFromUnmodifiedRow && haveNoWhenMatched)
                {
                    // Fills the conditions of the variable-assigning WHEN MATCHED clause. With
                    // EnableRowNumber, only the row numbered 1 per key can match. In templates
                    // without these placeholders the replacements change nothing.
                    sqlText = sqlText.Replace("@(Model.ConcurrencyCondition)", BuildMatchCondition(batch)).Replace("@(Model.RowNumberCondition)", userBulkOperation.EnableRowNumber ? "AND ZZZ_Row_Number = 1 " : "");
                }

                if (haveNoWhenMatched == false)
                {
                    // An empty list means there is nothing to SET. The WHEN MATCHED slot is then
                    // removed, and the case is marked for the check at the end.
                    var sqlUpdateSetStagingNames = BuildComputedColumnList(batch);
                    if (sqlUpdateSetStagingNames.Length == 0)
                    {
                        sqlText = sqlText.Replace("@Model.WhenMatched", "");
                        haveWhenMatchedAndFormula = true;
                    }

                    if (haveWhenMatchedAndFormula == false)
                    {
                        // Builds the full WHEN MATCHED ... UPDATE SET clause. It combines the
                        // match condition, the SET list and the optional ZZZ_Row_Number = 1 filter
                        // that keeps one staging row per key.
                        sqlText = sqlText.Replace("@Model.WhenMatched", @"WHEN MATCHED @(Model.RowNumberCondition) @(Model.ConcurrencyCondition) THEN
UPDATE
SET     @(Model.UpdateSetStagingNames)")
                            .Replace("@(Model.ConcurrencyCondition)", BuildMatchCondition(batch))
                            .Replace("@(Model.UpdateSetStagingNames)", sqlUpdateSetStagingNames)
                            .Replace("@(Model.RowNumberCondition)", userBulkOperation.EnableRowNumber ? "AND ZZZ_Row_Number = 1 " : "");
                    }
                }

                // Merge insert
                var sqlMergeInsertNames = BuildKeyColumns(batch);
                // Insert is skipped when the operation asks for it: SynchronizeIgnoreInsert for
                // Synchronize, IgnoreOnMergeInsert for Merge.
                if ((userBulkOperation.ActionType == BulkOperationActionType.Synchronize && userBulkOperation.SynchronizeIgnoreInsert) ||
                    (userBulkOperation.ActionType == BulkOperationActionType.Merge && userBulkOperation.IgnoreOnMergeInsert))
                {
                    sqlText = sqlText.Replace("@Model.WhenNotMatched", "");
                    haveIgnoreInsert = true;
                }

                else
                {
                    // With no insert values, unmatched rows are still inserted using INSERT
                    // DEFAULT VALUES. Otherwise the column and value lists are filled in, and the
                    // optional extra condition is appended right after WHEN NOT MATCHED.
                    sqlText = sqlText.Replace("@Model.WhenNotMatched", sqlMergeInsertNames.Length == 0
                            ? "WHEN NOT MATCHED@(Model.NotMatchedAnd) THEN\r\nINSERT DEFAULT VALUES"
                            : @"WHEN NOT MATCHED@(Model.NotMatchedAnd) THEN
INSERT ( @(Model.InsertColumnNames) )
VALUES ( @(Model.InsertStagingNames) )")
                        .Replace("@(Model.InsertStagingNames)", sqlMergeInsertNames)
                        .Replace("@(Model.InsertColumnNames)", BuildInsertColumns(batch))
                        .Replace("@(Model.NotMatchedAnd)", BuildNotMatchedCondition(batch));
                }

                // Bulk operation with no command
                if (haveIgnoreInsert)
                {
                    // With insert skipped and no WHEN MATCHED clause left, the MERGE would have no
                    // action. The method throws instead of returning such text.
                    if (haveWhenMatchedAndFormula || haveNoWhenMatched)
                        throw new Exception("A BulkMerge requires either columns to UPDATE or column to INSERT.");
                }

                // A null OptionClause becomes an empty string, so the hint placeholder never
                // survives into the SQL.
                var sqlMerge = sqlText.Replace("@(Model.PrimaryKeyStagingJoin)", joinPrimaryKey)
                    .Replace("@(Model.QueryHint)", userBulkOperation.OptionClause ?? "");

                if (isMerge)
                {
                    // Fills the deleted-side and inserted-side OUTPUT column lists.
                    // ResolveOutputTable then decides whether OUTPUT goes INTO a table or straight
                    // to the result set.
                    sqlMerge = sqlMerge.Replace("@(Model.OutputDeleted)", BuildValueListWhenSet(batch))
                        .Replace("@(Model.OutputInserted)", BuildMatchColumns(batch));
                    if (haveForceOutputFromUnmodifiedRow)
                        sqlMerge = sqlMerge.Replace("@(Model.OutputInsertedSelect)", BuildMatchColumns(batch).Replace("INSERTED.", "DestinationTable."));

                    sqlMerge = ResolveOutputTable(batch, sqlMerge, true, true);
                }


                // With keep-identity requested and an identity column present, the statement is
                // bracketed by IDENTITY_INSERT ON and OFF on the destination. This lets explicit
                // identity values be inserted.
                if (((batch.Operation.ActionType == BulkOperationActionType.Merge) && batch.Operation.MergeKeepIdentity) ||
                    ((batch.Operation.ActionType == BulkOperationActionType.Synchronize) && batch.Operation.SynchronizeKeepIdentity))
                {
                    // IDENTITY INSERT
                    if (batch.Operation.Context.InformationSchemaTable.IdentityColumn != null)
                    {
                        var identityOn = "SET IDENTITY_INSERT @(Model.DestinationTableName) ON;";
                        var identityOff = "SET IDENTITY_INSERT @(Model.DestinationTableName) OFF;";

                        sqlMerge = identityOn + Environment.NewLine + sqlMerge + Environment.NewLine + identityOff;
                        batch.IsRunning = true;
                    }
                }

                GeneratedSql = sqlMerge;
            }

            #region Merge Custom Staging Table

            // Custom filter on Staging Table
            if (string.IsNullOrEmpty(batch.Operation.MergeStagingTableFilterFormula) == false && batch.Operation.ActionType == BulkOperationActionType.Merge)
            {
                // With query filter parameters, ApplyStagingSource later expands the formula
                // filter, so only the placeholder is swapped here.
                if (bulkOperation.UsesQueryFilter && bulkOperation.StagingTableFilterFormulaParameters.Count() > 0)
                {
                    GeneratedSql = GeneratedSql.Replace("@(Model.StagingTable)", "@(Model.FormulaWhereFilter)");
                }

                else
                {
                    // Without query-filter parameters, the staging source is wrapped in a SELECT
                    // whose WHERE is the filter formula text. The inner @(Model.StagingTable)
                    // placeholder stays for ApplyStagingSource to fill.
                    const string sqlFilter = @"SELECT * FROM  (
@(Model.StagingTable)
) AS StagingTable
WHERE @(Model.FormulaWhereFilter)";
                    var sqlFilterPlaceholder = sqlFilter.Replace("@(Model.FormulaWhereFilter)", batch.Operation.MergeStagingTableFilterFormula);
                    GeneratedSql = GeneratedSql.Replace("@(Model.StagingTable)", sqlFilterPlaceholder);
                }
            }
        }

            #endregion

        // Build final sql command
        command.CommandText = ApplyStagingSource(batch, command, GeneratedSql)
            .Replace("@(Model.DestinationTableName)", batch.Operation.Context.TableName)
            .Replace("@(Model.OutputTableName)", batch.TableName + "z")
            .Replace("@(Model.OutputTableNamePK)", batch.TableName.Replace(".", "") + "z")
            .Replace("@(IsLock)", string.IsNullOrEmpty(batch.Operation.TableHintSql) == false ? batch.Operation.TableHintSql : (batch.Operation.UseTableLock ? "WITH (HOLDLOCK)" : ""));
    }

    /// <summary>
    /// Resolves @(Model.OutputTable). With a temporary output table, the statement is wrapped with
    /// creation, pre- and post-statement SQL and a final select, and OUTPUT gets an INTO target.
    /// Otherwise the placeholder is just removed and OUTPUT returns rows directly. When
    /// onlyOutputDeleted is true, the wrapping is always skipped.
    /// </summary>
    public string ResolveOutputTable(BulkBatch batch, string sql, bool outputPrimaryKey, bool outputDeleted, bool onlyOutputDeleted = false)
    {
        var filter = new OperationFilter { Operation = batch.Operation };

        // SQL Server refuses OUTPUT without INTO on a table with triggers, so the output then goes
        // through a temporary table.
        var useTemporaryTableOutput = filter.Operation.ForceTriggerResolution || BulkOperationManager.ForceTriggerResolution || filter.Operation.Context.InformationSchemaTable.HasTriggers;

        if (useTemporaryTableOutput && onlyOutputDeleted == false)
        {
            var sqlCreateTemporaryTable =
                BuildTempTableCreateSql(batch, outputPrimaryKey, outputDeleted)
                .Replace("@(Model.TemporaryTableName)", "@(Model.OutputTableName)")
                .Replace("@(Model.TemporaryTableNamePK)", "@(Model.OutputTableNamePK)");

            var actionType = filter.Operation.ActionType;

            string sqlTemporaryTableInto = "";
            // The BuildDeleteSql text goes before the statement for Update and Delete. For Merge
            // and Synchronize it goes there only when at least one column passes the operation
            // filter.
            if ((actionType == BulkOperationActionType.Update) ||
                (actionType == BulkOperationActionType.Delete) ||
                (((actionType == BulkOperationActionType.Merge) || (actionType == BulkOperationActionType.Synchronize)) && filter.Operation.Context.AllColumns.Any(filter.Matches)))
            {
                sqlTemporaryTableInto = BuildDeleteSql(batch) + Environment.NewLine;
            }

            string sqlTemporaryTableDeleted = "";
            // Delete operations get no BuildInsertOutputSql text after the statement.
            if (actionType != BulkOperationActionType.Delete)
            {
                sqlTemporaryTableDeleted = BuildInsertOutputSql(batch) + Environment.NewLine;
            }

            var sqlTemporaryTableSelect = BuildTempTableCleanupSql(batch).Replace("@(Model.TemporaryTableName)", "@(Model.OutputTableName)");

            // The final order is: create the output table, the optional pre-statement SQL, the
            // statement itself, the optional post-statement SQL, then the cleanup/select text.
            sql = sqlCreateTemporaryTable + Environment.NewLine + sqlTemporaryTableInto + sql + Environment.NewLine + sqlTemporaryTableDeleted + sqlTemporaryTableSelect;

            // With HasSimpleColumnFilter, the extra '@' makes the INTO target an '@'-prefixed
            // name, which T-SQL treats as a table variable. Without it, the target is the plain
            // output table name.
            sql = batch.Operation.Context.InformationSchemaTable.HasSimpleColumnFilter
                ? sql.Replace("@(Model.OutputTable)", "INTO @@(Model.OutputTableName)")
                : sql.Replace("@(Model.OutputTable)", "INTO @(Model.OutputTableName)");

            return sql;
        }

        // No output table is needed, so OUTPUT returns its rows to the caller as a result set.
        sql = sql.Replace("@(Model.OutputTable)", "");

        return sql;
    }

    public string ApplyStagingSource(BulkBatch batch, DbCommand command, string sql)
    {
        // Replace Filter For Staging Table
        if (batch.Operation.UsesQueryFilter && batch.Operation.StagingTableFilterFormulaParameters.Count() > 0)
        {
            // This runs before the staging source is filled, so the placeholder swapped in by
            // BuildCommand is expanded first.
            sql = BuildFilteredStagingQuery(batch, command, sql);
        }

        // Replace StagingTableTemplate
        sql = batch.Options == ColumnKind.Direct ? BuildValuesStagingSource(batch, command, sql) : BuildIndexedStagingSource(batch, command, sql);
        return sql;
    }

    /// <summary>
    /// UNION
    /// </summary>
    public string BuildValuesStagingSource(BulkBatch batch, DbCommand command, string sql)
    {
        // Adds one parameter per column per row and builds one SELECT per row. Rows are joined by
        // UNION ALL and substituted for @(Model.StagingTable).
        var userBulkOperation = batch.Operation;
        var columnNames = userBulkOperation.ActionType == BulkOperationActionType.Delete
            ? (userBulkOperation.Context.PrimaryKeyColumns.Count > 0 ? userBulkOperation.Context.PrimaryKeyColumns : userBulkOperation.Context.PrimaryKeyColumns)
            : userBulkOperation.Context.InsertColumns;
        var stagingTableTemplates = new List<string>();

        // Rows run from batch.RowCount to batch.BatchNumber inclusive. Each row's ZZZ_Index is its
        // i.
        for (var i = batch.RowCount; i <= batch.BatchNumber; i++)
        {
            var columnValues = new List<string>();
            foreach (var columnMapping in columnNames)
            {
                // Create reference to parameter to avoid SQL Injection.
                var parameterName = "@" + userBulkOperation.CommandParameterPrefix + (userBulkOperation.UseAbsoluteParameterIndex ? $"{i}_" : $"{i - batch.RowCount}_") + columnValues.Count + userBulkOperation.CommandParameterSuffix;
                var parameter = command.CreateParameter();
                parameter.ParameterName = parameterName;

                // Three cases. With no AutoTruncate setting, or with it true, the column size is
                // always applied. With it false, the size is applied only to non-character types.
                var commandAutoTruncate = userBulkOperation.AutoTruncate;
                if (commandAutoTruncate.HasValue)
                {
                    // Set the size only if ColumnType doesn't use Size such as nvarchar, char, ...
                    if (commandAutoTruncate.Value == false)
                    {
                        var columnTypeUsingSize = (SqlDbType)columnMapping.Column.DbType;
                        if (columnTypeUsingSize != SqlDbType.Char &&
                            columnTypeUsingSize != SqlDbType.VarChar &&
                            columnTypeUsingSize != SqlDbType.NChar &&
                            columnTypeUsingSize != SqlDbType.NVarChar)
                            parameter.Size = columnMapping.Column.Size;
                    }
                    else
                    {
                        parameter.Size = columnMapping.Column.Size;
                    }
                }
                else
                {
                    parameter.Size = columnMapping.Column.Size;
                }

                ParameterBinding.SetDbType(parameter, columnMapping.Column.DbType);
                ParameterBinding.SetPrecisionScale(parameter, Convert.ToByte(columnMapping.Column.Precision), Convert.ToByte(columnMapping.Column.Scale));

                // Custom Type Udt
                if ((SqlDbType)columnMapping.Column.DbType == SqlDbType.Udt)
                {
                    // The UDT name is matched case-insensitively. Geometry and geography are bound
                    // as binary, hierarchyid as UDT "HierarchyId", and any other UDT by its own
                    // type name.
                    if (columnMapping.Column.UdtTypeName.ToLower_InvariantCulture_Core().Contains("sqlgeometry"))
                    {
                        parameter.DbType = DbType.Binary;
                    }
                    else if (columnMapping.Column.UdtTypeName.ToLower_InvariantCulture_Core().Contains("sqlgeography"))
                    {
                        parameter.DbType = DbType.Binary;
                    }
                    else if (columnMapping.Column.UdtTypeName.ToLower_InvariantCulture_Core().Contains("hierarchyid"))
                    {
                        ParameterBinding.SetUdtType(parameter, "HierarchyId");
                    }
                    else
                    {
                        ParameterBinding.SetUdtType(parameter, columnMapping.Column.UdtTypeName);
                    }
                }

                command.Parameters.Add(parameter);

                columnValues.Add(parameterName + " AS " + columnMapping.Name);
            }

            // ZZZ_Index is a literal per row. It lets ordering, row numbering and OUTPUT results
            // be tied back to the source row.
            columnValues.Add(i + " AS ZZZ_Index");
            var sqlColumnUnionResult = "SELECT " + string.Join(", ", columnValues);
            stagingTableTemplates.Add(sqlColumnUnionResult);
        }

        var sqlUnionTemplate = string.Join(Environment.NewLine + "UNION ALL ", stagingTableTemplates);

        if (batch.Operation.EnableRowNumber && batch.Operation.Context.PrimaryKeyColumns.Count > 0)
        {
            // The window numbers rows within each primary key by descending ZZZ_Index. The latest
            // row for a key gets 1: with indexes 3 and 5 sharing a key, index 5 is row 1. This
            // pairs with the "ZZZ_Row_Number = 1" match condition.
            var sqlWithRowNumber = @"SELECT TOP 100 PERCENT *, ROW_NUMBER() OVER ( PARTITION BY @(Model.PrimaryKeysName) ORDER BY ZZZ_Index DESC ) AS ZZZ_Row_Number FROM 
(@(Model.StagingTableTemplate))  AS StagingTable  ORDER BY ZZZ_Index
".Replace("@(Model.StagingTableTemplate)", sqlUnionTemplate);

            sqlUnionTemplate = sqlWithRowNumber.Replace("@(Model.PrimaryKeysName)", string.Join(",", batch.Operation.Context.PrimaryKeyColumns.Select(x => x.Name)));
        }

        // Keep order
        if (sqlUnionTemplate.Contains("ZZZ_Index"))
        {
            sqlUnionTemplate = "SELECT TOP 100 PERCENT * FROM (" + sqlUnionTemplate + ") AS StagingTable ORDER BY ZZZ_Index";
        }

        sql = sql.Replace("@(Model.StagingTable)", sqlUnionTemplate);

        return sql;
    }


    /// <summary>
    /// Table
    /// </summary>
    public string BuildIndexedStagingSource(BulkBatch batch, DbCommand command, string sql)
    {
        // Names for the two range parameters. In absolute mode, RowCount and an underscore are
        // inserted so that different batches do not share parameter names.
        var sqlParameterIndexStart = $"@{batch.Operation.CommandParameterPrefix}{(batch.Operation.UseAbsoluteParameterIndex ? batch.RowCount + "_" : "")}IndexStart{batch.Operation.CommandParameterSuffix}";
        var sqlParameterIndexEnd = $"@{batch.Operation.CommandParameterPrefix}{(batch.Operation.UseAbsoluteParameterIndex ? batch.RowCount + "_" : "")}IndexEnd{batch.Operation.CommandParameterSuffix}";

        var parameterIndexStart = command.CreateParameter();
        parameterIndexStart.ParameterName = sqlParameterIndexStart;
        parameterIndexStart.DbType = DbType.Int32;
        command.Parameters.Add(parameterIndexStart);

        var parameterIndexEnd = command.CreateParameter();
        parameterIndexEnd.ParameterName = sqlParameterIndexEnd;
        parameterIndexEnd.DbType = DbType.Int32;
        command.Parameters.Add(parameterIndexEnd);

        // Staging rows are the temporary-table rows whose ZZZ_Index lies in the inclusive range
        // between the two parameters, in index order.
        const string sqlSelect = @"SELECT TOP 100 PERCENT * FROM @(Model.TemporaryTableName)
WHERE ZZZ_Index >= @(Model.IndexStart) AND ZZZ_Index <= @(Model.IndexEnd) ORDER BY ZZZ_Index";

        var stagingTableTemplate = sqlSelect;

        // Same latest-row-per-key numbering as in BuildValuesStagingSource, applied over the
        // temporary-table range.
        if (batch.Operation.EnableRowNumber && batch.Operation.Context.PrimaryKeyColumns.Count > 0)
        {
            var sqlWithRowNumber = @"SELECT TOP 100 PERCENT *, ROW_NUMBER() OVER ( PARTITION BY @(Model.PrimaryKeysName) ORDER BY ZZZ_Index DESC ) AS ZZZ_Row_Number FROM 
(@(Model.StagingTableTemplate))  AS StagingTable  ORDER BY ZZZ_Index
".Replace("@(Model.StagingTableTemplate)", stagingTableTemplate);

            stagingTableTemplate = sqlWithRowNumber.Replace("@(Model.PrimaryKeysName)", string.Join(",", batch.Operation.Context.PrimaryKeyColumns.Select(x => x.Name)));
        }

        // The temporary table is batch.TableName, and the range placeholders become the parameter
        // names created above.
        sql = sql.Replace("@(Model.StagingTable)", stagingTableTemplate)
            .Replace("@(Model.TemporaryTableName)", batch.TableName)
            .Replace("@(Model.IndexStart)", sqlParameterIndexStart)
            .Replace("@(Model.IndexEnd)", sqlParameterIndexEnd);
        return sql;
    }
}
