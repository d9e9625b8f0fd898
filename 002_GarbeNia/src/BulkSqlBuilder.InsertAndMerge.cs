/*
 * Produces the SQL Server statement text for bulk inserts and for merge/synchronize operations.
 * Each builder first picks a template string, then fills its @(Model.…) placeholders by plain
 * string replacement. BuildInsertCommand and BuildMergeCommand build their template only while the
 * cached InsertCommandText or MergeCommandText is empty, and later calls reuse that text. On every
 * call they pass the cached text through FormatCommandText and fill the per-call destination name,
 * output table names and lock hints into command.CommandText. When output columns are wanted, both
 * builders hand their statement to ApplyOutputClause, which either wraps it in temporary-table SQL
 * or lets OUTPUT return rows directly.
 */
using System;
using System.Data.Common;
using System.Linq;
using GarbeNia;

internal partial class BulkSqlBuilder
{
    #region Methods

    /// <summary>
    /// Writes the insert SQL into command.CommandText. The template is chosen only on the first
    /// call, while InsertCommandText is empty, so later calls get that same template even if their
    /// operation flags differ; only table names and lock hints are re-resolved per call.
    /// </summary>
    public void BuildInsertCommand(OperationContext operationContext, DbCommand command)
    {
        // Guards the whole template-building step. Everything inside runs once per builder
        // instance, and any side effect on operationContext inside it happens only on that first
        // build.
        if (string.IsNullOrEmpty(InsertCommandText))
        {
            var bulkOperation = operationContext.BulkOperation;

            // Output SQL is emitted when it is forced or when at least one output mapping exists;
            // with zero mappings and no force flag, the statement carries no OUTPUT clause at all.
            var hasOutput = bulkOperation.ForceSelectOutput || bulkOperation.context.OutputMappings.Count > 0;

            #region BulkInsert

            // When rows are already copied straight into the destination, no INSERT is generated.
            // The SELECT instead joins the destination back to the staging rows on the key, so
            // each row's ZZZ_Index can be paired with its stored values under a fixed 'INSERT'
            // action.
            if (bulkOperation.IsSqlBulkCopyInsertIntoDestination)
            {
                // Without output, the selected column is just the constant 1. The final replace
                // rewrites INSERTED. references from the output column list to DestinationTable.,
                // because a plain SELECT has no INSERTED pseudo-table.
                var template = ("\r\n"
                    + "SELECT  @(Model.Action) AS [$action],\r\n"
                    + "\t\tStagingTable.ZZZ_Index,\r\n"
                    + "\t\t@(Model.Output)\r\n"
                    + "FROM @(Model.DestinationTableName) AS DestinationTable @(IsLock) \r\n"
                    + "INNER JOIN (@(Model.StagingTable)\r\n"
                    + ") AS StagingTable\r\n"
                    + "ON @(Model.PrimaryKeyStagingJoin)\r\n"
                    + ";")
                    .Replace("@(Model.Action)", "'INSERT'")
                    .Replace("@(Model.Output)", hasOutput ? BuildOutputColumns2(operationContext) : "1")
                    .Replace("@(Model.PrimaryKeyStagingJoin)", BuildPrimaryKeyJoin(operationContext))
                    .Replace("INSERTED.", "DestinationTable.");

                InsertCommandText = template;
            }
            else
            {
                // Holds only when both flags are set. It is consulted only when there is output
                // and at least one insertable column.
                var outputExistingRows = bulkOperation.ForceOutputFromExistingRow && bulkOperation.InsertIfNotExists;

                // An empty result means there is no column to insert, which steers the choice
                // below to the INSERT DEFAULT VALUES templates.
                var insertStagingNames = BuildInsertColumns(operationContext);
                // This text is pasted directly after WHEN NOT MATCHED, after a closing
                // parenthesis, or after WHERE 1 = 1. A non-empty value therefore has to carry its
                // own leading space and connector (for example " AND x > 0") for the SQL to parse.
                var notMatchedAnd = BuildMatchFilter(operationContext);

                string insertSql;

                // The template is picked by three checks: whether there is output, whether there
                // are insert columns, and whether inserts are limited to rows not already present.
                // Some further flags narrow the no-output case.
                if (hasOutput)
                {
                    // With no insertable columns, ON 1 = 2 never matches, so every staging row
                    // takes the NOT MATCHED branch and gets a row of defaults. A MERGE lets OUTPUT
                    // reference StagingTable.ZZZ_Index, which a plain INSERT's OUTPUT cannot.
                    if (string.IsNullOrEmpty(insertStagingNames))
                    {
                        if (bulkOperation.InsertIfNotExists)
                        {
                            // The NOT EXISTS subquery skips staging rows whose key is already in
                            // the destination. Because InsertIfNotExists is true here,
                            // @(Model.PrimaryKeyStagingJoin) is later filled with the real key
                            // join.
                            insertSql = "MERGE INTO @(Model.DestinationTableName) @(IsLock) AS DestinationTable\r\n"
                                + "USING\r\n"
                                + "(\r\n"
                                + "@(Model.StagingTable)\r\n"
                                + ") AS StagingTable\r\n"
                                + "ON 1 = 2\r\n"
                                + "WHEN NOT MATCHED AND NOT EXISTS\r\n"
                                + "( SELECT 1\r\n"
                                + "FROM @(Model.DestinationTableName) AS DestinationTable @(IsTablock)\r\n"
                                + "WHERE @(Model.PrimaryKeyStagingJoin) )@(Model.NotMatchedAnd) THEN\r\n"
                                + "    INSERT DEFAULT VALUES\r\n"
                                + "OUTPUT\r\n"
                                + "    $action,\r\n"
                                + "    StagingTable.ZZZ_Index,\r\n"
                                + "    @(Model.OutputInserted)\r\n"
                                + "@(Model.OutputTable)\r\n"
                                + ";";
                        }
                        else
                        {
                            insertSql = "MERGE INTO @(Model.DestinationTableName) @(IsLock) AS DestinationTable\r\n"
                                + "USING\r\n"
                                + "(\r\n"
                                + "@(Model.StagingTable)\r\n"
                                + ") AS StagingTable\r\n"
                                + "ON 1 = 2\r\n"
                                + "WHEN NOT MATCHED THEN\r\n"
                                + "    INSERT DEFAULT VALUES\r\n"
                                + "OUTPUT\r\n"
                                + "    $action,\r\n"
                                + "    StagingTable.ZZZ_Index,\r\n"
                                + "    @(Model.OutputInserted)\r\n"
                                + "@(Model.OutputTable)\r\n"
                                + ";";
                        }
                    }
                    else
                    {
                        // For matched rows, the UPDATE only assigns a local variable and changes
                        // no column. It still makes MERGE emit those rows through OUTPUT with
                        // $action 'UPDATE', so rows that already exist also report their current
                        // values.
                        if (outputExistingRows)
                        {
                            insertSql = "DECLARE @isForceOutputFromUnmodifiedRow INT;\r\n"
                                + "MERGE INTO @(Model.DestinationTableName) @(IsLock) AS DestinationTable\r\n"
                                + "USING\r\n"
                                + "(\r\n"
                                + "@(Model.StagingTable)\r\n"
                                + ") AS StagingTable\r\n"
                                + "ON @(Model.PrimaryKeyStagingJoin)\r\n"
                                + "WHEN MATCHED THEN\r\n"
                                + "UPDATE SET @isForceOutputFromUnmodifiedRow = NULL\r\n"
                                + "WHEN NOT MATCHED@(Model.NotMatchedAnd) THEN\r\n"
                                + "    INSERT ( @(Model.InsertColumnNames) )\r\n"
                                + "    VALUES ( @(Model.InsertStagingNames) )\r\n"
                                + "OUTPUT\r\n"
                                + "    $action,\r\n"
                                + "    StagingTable.ZZZ_Index,\r\n"
                                + "    @(Model.OutputInserted)\r\n"
                                + "@(Model.OutputTable)\r\n"
                                + "@(Model.QueryHint)\r\n"
                                + ";";
                        }
                        else
                        {
                            // Here the ON clause gets insertPrimaryKeyAndFormula unless
                            // InsertIfNotExists is set. With no custom formula that is "1 = 2", so
                            // every staging row is inserted and still reported through OUTPUT.
                            insertSql = "MERGE INTO @(Model.DestinationTableName) @(IsLock) AS DestinationTable\r\n"
                                + "USING\r\n"
                                + "(\r\n"
                                + "@(Model.StagingTable)\r\n"
                                + ") AS StagingTable\r\n"
                                + "ON @(Model.PrimaryKeyStagingJoin)\r\n"
                                + "WHEN NOT MATCHED@(Model.NotMatchedAnd) THEN\r\n"
                                + "    INSERT ( @(Model.InsertColumnNames) )\r\n"
                                + "    VALUES ( @(Model.InsertStagingNames) )\r\n"
                                + "OUTPUT\r\n"
                                + "    $action,\r\n"
                                + "    StagingTable.ZZZ_Index,\r\n"
                                + "    @(Model.OutputInserted)\r\n"
                                + "@(Model.OutputTable)\r\n"
                                + "@(Model.QueryHint)\r\n"
                                + ";";
                        }
                    }
                }
                else
                {
                    // Without output, the templates below have no OUTPUT or output-table
                    // placeholders, and ApplyOutputClause is not called for them.
                    if (string.IsNullOrEmpty(insertStagingNames))
                    {
                        if (bulkOperation.InsertIfNotExists)
                        {
                            insertSql = "MERGE INTO @(Model.DestinationTableName) @(IsLock) AS DestinationTable\r\n"
                                + "USING\r\n"
                                + "(\r\n"
                                + "@(Model.StagingTable)\r\n"
                                + ") AS StagingTable\r\n"
                                + "ON 1 = 2\r\n"
                                + "WHEN NOT MATCHED AND NOT EXISTS\r\n"
                                + "( SELECT 1\r\n"
                                + "FROM @(Model.DestinationTableName) AS DestinationTable @(IsTablock)\r\n"
                                + "WHERE @(Model.PrimaryKeyStagingJoin) )@(Model.NotMatchedAnd) THEN\r\n"
                                + "    INSERT DEFAULT VALUES\r\n"
                                + ";";
                        }
                        else
                        {
                            insertSql = "MERGE INTO @(Model.DestinationTableName) @(IsLock) AS DestinationTable\r\n"
                                + "USING\r\n"
                                + "(\r\n"
                                + "@(Model.StagingTable)\r\n"
                                + ") AS StagingTable\r\n"
                                + "ON 1 = 2\r\n"
                                + "WHEN NOT MATCHED THEN\r\n"
                                + "    INSERT DEFAULT VALUES\r\n"
                                + ";";
                        }
                    }
                    else if (bulkOperation.context.DestinationTable.ForceMergeStatement || !string.IsNullOrEmpty(operationContext.BulkOperation.InsertNotMatchedAndFormula))
                    {
                        // A MERGE is used even without output when the destination table forces
                        // merge statements or an InsertNotMatchedAndFormula is set. Its ON clause
                        // receives the same key-or-formula text as the other branches.
                        insertSql = "MERGE INTO @(Model.DestinationTableName) @(IsLock) AS DestinationTable\r\n"
                            + "USING\r\n"
                            + "(\r\n"
                            + "@(Model.StagingTable)\r\n"
                            + ") AS StagingTable\r\n"
                            + "ON @(Model.PrimaryKeyStagingJoin)\r\n"
                            + "WHEN NOT MATCHED@(Model.NotMatchedAnd) THEN\r\n"
                            + "    INSERT ( @(Model.InsertColumnNames) )\r\n"
                            + "    VALUES ( @(Model.InsertStagingNames) )\r\n"
                            + "@(Model.QueryHint)\r\n"
                            + ";";
                    }
                    else if (bulkOperation.InsertIfNotExists)
                    {
                        // A plain INSERT…SELECT with a NOT EXISTS key check. @(IsTablock) appears
                        // both on the target and inside the subquery, so a per-call hint applies
                        // to both references.
                        insertSql = "INSERT INTO @(Model.DestinationTableName) @(IsTablock)\r\n"
                            + "( @(Model.InsertColumnNames) )\r\n"
                            + "SELECT @(Model.InsertStagingNames)  \r\n"
                            + "FROM (@(Model.StagingTable)) AS StagingTable \r\n"
                            + "WHERE NOT EXISTS\r\n"
                            + "( SELECT 1\r\n"
                            + "FROM @(Model.DestinationTableName) AS DestinationTable @(IsTablock)\r\n"
                            + "WHERE @(Model.PrimaryKeyStagingJoin) )@(Model.NotMatchedAnd)\r\n"
                            + ";";
                    }
                    else if (!string.IsNullOrEmpty(notMatchedAnd))
                    {
                        // WHERE 1 = 1 gives the filter something to attach to. For example,
                        // notMatchedAnd " AND x > 0" yields "WHERE 1 = 1 AND x > 0".
                        insertSql = "INSERT INTO @(Model.DestinationTableName) @(IsTablock)\r\n"
                            + "( @(Model.InsertColumnNames) )\r\n"
                            + "SELECT @(Model.InsertStagingNames)  \r\n"
                            + "FROM (@(Model.StagingTable)) AS StagingTable  \r\n"
                            + "WHERE 1 = 1@(Model.NotMatchedAnd)  \r\n"
                            + ";";
                    }
                    else
                    {
                        // Reached when no output, no existence check, no merge flag and no filter
                        // apply: an unconditional copy of every staging row.
                        insertSql = "INSERT INTO @(Model.DestinationTableName) @(IsTablock)\r\n"
                            + "( @(Model.InsertColumnNames) )\r\n"
                            + "SELECT @(Model.InsertStagingNames)  \r\n"
                            + "FROM (@(Model.StagingTable)) AS StagingTable   \r\n"
                            + ";";
                    }
                }

                #region Ensure InsertPrimaryKeyAndFormula

                // "1 = 2" is the default ON condition for insert MERGEs that do not use
                // InsertIfNotExists. Since it never matches, every source row counts as NOT
                // MATCHED and is inserted.
                var insertPrimaryKeyAndFormula = "1 = 2";

                if (!string.IsNullOrEmpty(operationContext.BulkOperation.InsertPrimaryKeyAndFormula))
                {
                    insertPrimaryKeyAndFormula = operationContext.BulkOperation.InsertPrimaryKeyAndFormula;
                }

                #endregion

                // InsertColumnNames receives the destination column list, while InsertStagingNames
                // receives the matching value expressions from the staging side; the two lists
                // must line up by position. A null QueryHint becomes empty text, and templates
                // that lack a given placeholder are left unchanged by its replace.
                insertSql = insertSql
                    .Replace("@(Model.InsertColumnNames)", BuildSelectColumns(operationContext))
                    .Replace("@(Model.PrimaryKeyStagingJoin)", bulkOperation.InsertIfNotExists ? BuildPrimaryKeyJoin(operationContext) : insertPrimaryKeyAndFormula)
                    .Replace("@(Model.InsertStagingNames)", insertStagingNames)
                    .Replace("@(Model.NotMatchedAnd)", notMatchedAnd)
                    .Replace("@(Model.QueryHint)", bulkOperation.QueryHint ?? "");

                #region Prepare SQL Select Merge Output

                if (hasOutput)
                {
                    // OutputInserted has to be filled before ApplyOutputClause runs, because that
                    // call only resolves @(Model.OutputTable) and adds the surrounding
                    // temporary-table SQL. isMerge is passed as false even though the text is a
                    // MERGE.
                    insertSql = insertSql.Replace("@(Model.OutputInserted)", BuildOutputColumns2(operationContext));
                    insertSql = ApplyOutputClause(operationContext, insertSql, false, true, false);
                }

                #endregion

                #region SET IDENTITY_INSERT

                // if data has forced identity, enable IDENTITY_INSERT
                if (operationContext.BulkOperation.InsertPrimaryKeyOnExistingIdentityColumn && operationContext.BulkOperation.context.DestinationTable.IdentityColumn != null)
                {
                    // The ON and OFF statements surround the whole text built so far, including
                    // any temporary-table SQL that ApplyOutputClause added. This lets explicit
                    // identity values be written for the entire batch.
                    var template = "SET IDENTITY_INSERT @(Model.DestinationTableName) ON;";
                    var SetIdentityOffSql = "SET IDENTITY_INSERT @(Model.DestinationTableName) OFF;";

                    insertSql = template + Environment.NewLine + insertSql + Environment.NewLine + SetIdentityOffSql;

                    // This flag is set only while the text is being built. Calls that reuse the
                    // cached InsertCommandText do not set it again on their own context.
                    operationContext.IsSingleKeyMatch = true;
                }

                #endregion

                InsertCommandText = insertSql;
            }

            // Add staging table filter if any
            if (!string.IsNullOrEmpty(operationContext.BulkOperation.InsertStagingTableFilterFormula))
            {
                // The staging source is wrapped in a filtering SELECT. For example, formula "Qty >
                // 0" turns the source into SELECT * FROM (<staging>) AS StagingTable WHERE Qty >
                // 0. This also applies to the bulk-copy SELECT branch.
                var template = ("SELECT * FROM  (\r\n"
                    + "@(Model.StagingTable)\r\n"
                    + ") AS StagingTable\r\n"
                    + "WHERE @(Model.FormulaWhereFilter)")
                    .Replace("@(Model.FormulaWhereFilter)", operationContext.BulkOperation.InsertStagingTableFilterFormula);

                // The staging placeholder is still present in the cached text at this point, since
                // nothing earlier in this method replaces it. That is why this wrapping can be
                // done by a simple replace.
                InsertCommandText = InsertCommandText.Replace("@(Model.StagingTable)", template);
            }

            #endregion
        }

        // Per-call values are filled after FormatCommandText. The output table name is
        // TemporaryTableName plus "z", and the PK variant also drops dots: "dbo.T1" gives
        // "dbo.T1z" and "dboT1z". A non-empty TableHintSql replaces both lock placeholders;
        // otherwise UseTableLock chooses HOLDLOCK for @(IsLock) and TABLOCK for @(IsTablock), or
        // nothing.
        command.CommandText = FormatCommandText(operationContext, command, InsertCommandText)
                                .Replace("@(Model.DestinationTableName)", operationContext.BulkOperation.context.DestinationTableName)
                                .Replace("@(Model.OutputTableName)", operationContext.TemporaryTableName + "z")
                                .Replace("@(Model.OutputTableNamePK)", operationContext.TemporaryTableName.Replace(".", "") + "z")
                                .Replace("@(IsLock)", string.IsNullOrEmpty(operationContext.BulkOperation.TableHintSql) ? (operationContext.BulkOperation.UseTableLock ? "WITH (HOLDLOCK)" : "") : operationContext.BulkOperation.TableHintSql)
                                .Replace("@(IsTablock)", string.IsNullOrEmpty(operationContext.BulkOperation.TableHintSql) ? (operationContext.BulkOperation.UseTableLock ? "WITH (TABLOCK)" : "") : operationContext.BulkOperation.TableHintSql);
    }

    /// <summary>
    /// Writes the merge, update or synchronize SQL into command.CommandText. Like the insert path,
    /// it caches the template in MergeCommandText on the first call and resolves only per-call
    /// names and hints afterward.
    /// </summary>
    public void BuildMergeCommand(OperationContext operationContext, DbCommand command)
    {
        if (string.IsNullOrEmpty(MergeCommandText))
        {
            var bulkOperation = operationContext.BulkOperation;

            var hasOutput = bulkOperation.ForceSelectOutput || bulkOperation.context.OutputMappings.Count > 0;

            // The key join is computed once here and reused by both the bulk-copy SELECT and the
            // MERGE ON clause.
            var primaryKeyStagingJoin = BuildPrimaryKeyJoin(operationContext);

            if (bulkOperation.ActionType == BulkOperationActionType.Synchronize)
            {
                if (!string.IsNullOrEmpty(operationContext.BulkOperation.SynchronizePrimaryKeyAndFormulaMerge))
                {
                    // For synchronize, the extra formula is ANDed onto the key join. For example,
                    // "S.Id = D.Id" with formula "D.Active = 1" becomes "S.Id = D.Id AND (
                    // D.Active = 1 )".
                    primaryKeyStagingJoin = primaryKeyStagingJoin + " AND ( " + operationContext.BulkOperation.SynchronizePrimaryKeyAndFormulaMerge + " )";
                }
            }

            #region BulkMerge Or BulkUpdate

            // Same bulk-copy SELECT as the insert path, but it joins on the possibly
            // formula-extended key and still labels every row 'INSERT'.
            if (bulkOperation.IsSqlBulkCopyInsertIntoDestination)
            {
                var template = ("\r\n"
                    + "SELECT  @(Model.Action) AS [$action],\r\n"
                    + "\t\tStagingTable.ZZZ_Index,\r\n"
                    + "\t\t@(Model.Output)\r\n"
                    + "FROM @(Model.DestinationTableName) AS DestinationTable @(IsLock) \r\n"
                    + "INNER JOIN (@(Model.StagingTable)\r\n"
                    + ") AS StagingTable\r\n"
                    + "ON @(Model.PrimaryKeyStagingJoin)\r\n"
                    + ";")
                    .Replace("@(Model.Action)", "'INSERT'")
                    .Replace("@(Model.Output)", hasOutput ? BuildOutputColumns2(operationContext) : "1")
                    .Replace("@(Model.PrimaryKeyStagingJoin)", primaryKeyStagingJoin)
                    .Replace("INSERTED.", "DestinationTable.");

                MergeCommandText = template;
            }
            else
            {
                // These flags record which WHEN clauses end up in the statement. After the NOT
                // MATCHED step, they are used to reject a MERGE that would have no action at all.
                var isInsertIgnored = false;
                var hasNoUpdateColumns = false;
                var isInsertOnly = false;
                var hasOutputInsertedSelect = false;

                #region Build the MERGE SQL

                string mergeSql;

                // When there are columns to update, the template keeps a @Model.WhenMatched slot.
                // Otherwise the template has only a NOT MATCHED slot and the operation is treated
                // as insert-only.
                if (ContextChecks.HasColumnsToUpdate(operationContext))
                {
                    mergeSql = hasOutput
                        ? "MERGE INTO @(Model.DestinationTableName) @(IsLock) AS DestinationTable\r\n"
                            + "USING\r\n"
                            + "(\r\n"
                            + "@(Model.StagingTable)\r\n"
                            + ") AS StagingTable\r\n"
                            + "ON @(Model.PrimaryKeyStagingJoin)\r\n"
                            + "@Model.WhenMatched\r\n"
                            + "@Model.WhenNotMatched\r\n"
                            + "OUTPUT\r\n"
                            + "    $action,\r\n"
                            + "    StagingTable.ZZZ_Index,\r\n"
                            + "    @(Model.OutputDeleted),\r\n"
                            + "    @(Model.OutputInserted)\r\n"
                            + "@(Model.OutputTable)\r\n"
                            + "@(Model.QueryHint)\r\n"
                            + ";"
                        : "MERGE INTO @(Model.DestinationTableName) @(IsLock) AS DestinationTable\r\n"
                            + "USING\r\n"
                            + "(\r\n"
                            + "@(Model.StagingTable)\r\n"
                            + ") AS StagingTable\r\n"
                            + "ON @(Model.PrimaryKeyStagingJoin)\r\n"
                            + "@Model.WhenMatched\r\n"
                            + "@Model.WhenNotMatched\r\n"
                            + "@(Model.QueryHint)\r\n"
                            + ";";
                }
                else
                {
                    // Set only in the insert-only case. It later controls whether
                    // @(Model.OutputInsertedSelect) is replaced.
                    hasOutputInsertedSelect = hasOutput;

                    // With ForceOutputFromUnmodifiedRow, matched rows run a variable-only UPDATE
                    // that changes no column but makes them appear in OUTPUT. Without the flag,
                    // only inserted rows are output.
                    mergeSql = hasOutput
                        ? (bulkOperation.ForceOutputFromUnmodifiedRow
                            ? "DECLARE @isForceOutputFromUnmodifiedRow INT; \r\n"
                                + "\r\n"
                                + "MERGE INTO @(Model.DestinationTableName) @(IsLock) AS DestinationTable\r\n"
                                + "USING\r\n"
                                + "(\r\n"
                                + "@(Model.StagingTable)\r\n"
                                + ") AS StagingTable\r\n"
                                + "ON @(Model.PrimaryKeyStagingJoin)\r\n"
                                + "WHEN MATCHED @(Model.RowNumberCondition) @(Model.ConcurrencyCondition) THEN\r\n"
                                + "UPDATE SET @isForceOutputFromUnmodifiedRow = 1\r\n"
                                + "@Model.WhenNotMatched\r\n"
                                + "OUTPUT\r\n"
                                + "    $action,\r\n"
                                + "    StagingTable.ZZZ_Index,\r\n"
                                + "    @(Model.OutputDeleted),\r\n"
                                + "    @(Model.OutputInserted)\r\n"
                                + "@(Model.OutputTable)\r\n"
                                + "@(Model.QueryHint)\r\n"
                                + ";"
                            : " \r\n"
                                + "MERGE INTO @(Model.DestinationTableName) @(IsLock) AS DestinationTable\r\n"
                                + "USING\r\n"
                                + "(\r\n"
                                + "@(Model.StagingTable)\r\n"
                                + ") AS StagingTable\r\n"
                                + "ON @(Model.PrimaryKeyStagingJoin)\r\n"
                                + "@Model.WhenNotMatched\r\n"
                                + "OUTPUT\r\n"
                                + "    $action,\r\n"
                                + "    StagingTable.ZZZ_Index,\r\n"
                                + "    @(Model.OutputDeleted),\r\n"
                                + "    @(Model.OutputInserted)\r\n"
                                + "@(Model.OutputTable)\r\n"
                                + "@(Model.QueryHint)\r\n"
                                + ";")
                        : "MERGE INTO @(Model.DestinationTableName) @(IsLock) AS DestinationTable\r\n"
                            + "USING\r\n"
                            + "(\r\n"
                            + "@(Model.StagingTable)\r\n"
                            + ") AS StagingTable\r\n"
                            + "ON @(Model.PrimaryKeyStagingJoin)\r\n"
                            + "@Model.WhenNotMatched\r\n"
                            + "@(Model.QueryHint)\r\n"
                            + ";";

                    isInsertOnly = true;
                }

                #endregion

                // Fills the conditions of the variable-only WHEN MATCHED clause. When
                // IsInputDataRowNumberOriginalAll is set, only staging rows with ZZZ_Row_Number =
                // 1 take that branch. The trailing space keeps the following concurrency filter
                // separated.
                if (bulkOperation.ForceOutputFromUnmodifiedRow & isInsertOnly)
                {
                    mergeSql = mergeSql
                        .Replace("@(Model.ConcurrencyCondition)", BuildFilterSql(operationContext))
                        .Replace("@(Model.RowNumberCondition)", bulkOperation.IsInputDataRowNumberOriginalAll ? "AND ZZZ_Row_Number = 1 " : "");
                }

                #region BulkMerge

                // Only templates built with update columns still contain @Model.WhenMatched, so
                // this step is skipped for insert-only statements.
                if (!isInsertOnly)
                {
                    var mergeUpdateSetStagingNames = BuildSourceColumnList(operationContext);

                    // If the source column list comes back empty, the WHEN MATCHED slot is dropped
                    // entirely rather than emitting an UPDATE SET with nothing after it. This is
                    // recorded so the later check can fail when inserts are ignored too.
                    if (mergeUpdateSetStagingNames.Length == 0)
                    {
                        mergeSql = mergeSql.Replace("@Model.WhenMatched", "");

                        hasNoUpdateColumns = true;
                    }
                    else
                    {
                        // we can already update the destination table.
                        mergeSql = mergeSql
                            .Replace("@Model.WhenMatched", "WHEN MATCHED @(Model.RowNumberCondition) @(Model.ConcurrencyCondition) THEN\r\n"
                                + "UPDATE\r\n"
                                + "SET     @(Model.UpdateSetStagingNames)")
                            .Replace("@(Model.ConcurrencyCondition)", BuildFilterSql(operationContext))
                            .Replace("@(Model.UpdateSetStagingNames)", mergeUpdateSetStagingNames)
                            .Replace("@(Model.RowNumberCondition)", bulkOperation.IsInputDataRowNumberOriginalAll ? "AND ZZZ_Row_Number = 1 " : "");
                    }
                }

                #endregion

                #region Build Insert SQL

                // An empty value list selects the INSERT DEFAULT VALUES form below instead of a
                // column list.
                var insertStagingNames = BuildInsertColumns(operationContext);

                // Inserts are skipped only by the flag that belongs to the current action type.
                // SynchronizeIgnoreInsert has no effect on a Merge, and IgnoreOnMergeInsert has no
                // effect on a Synchronize.
                if ((bulkOperation.ActionType == BulkOperationActionType.Synchronize && bulkOperation.SynchronizeIgnoreInsert) ||
                    (bulkOperation.ActionType == BulkOperationActionType.Merge && bulkOperation.IgnoreOnMergeInsert))
                {
                    mergeSql = mergeSql.Replace("@Model.WhenNotMatched", "");

                    isInsertIgnored = true;
                }
                else
                {
                    // The NOT MATCHED clause is filled in, then its nested placeholders. Because
                    // the clause text is inserted first, the following replaces also reach the
                    // placeholders it contains.
                    mergeSql = mergeSql
                        .Replace("@Model.WhenNotMatched", insertStagingNames.Length != 0
                            ? "WHEN NOT MATCHED@(Model.NotMatchedAnd) THEN\r\n"
                                + "INSERT ( @(Model.InsertColumnNames) )\r\n"
                                + "VALUES ( @(Model.InsertStagingNames) )"
                            : "WHEN NOT MATCHED@(Model.NotMatchedAnd) THEN\r\n"
                                + "INSERT DEFAULT VALUES")
                        .Replace("@(Model.InsertStagingNames)", insertStagingNames)
                        .Replace("@(Model.InsertColumnNames)", BuildSelectColumns(operationContext))
                        .Replace("@(Model.NotMatchedAnd)", BuildMatchFilter(operationContext));
                }

                if (isInsertIgnored)
                {
                    // Throws when inserts are ignored and there are no update columns, since the
                    // MERGE would then have no data-changing WHEN clause. This also throws in the
                    // insert-only case that carries the variable-only matched clause.
                    if (hasNoUpdateColumns | isInsertOnly)
                    {
                        throw new Exception("A BulkMerge requires either columns to UPDATE or column to INSERT.");
                    }
                }

                // Done after the WHEN clauses are inserted. The key-join placeholder appears only
                // in the ON clause, so this order does not change the result.
                mergeSql = mergeSql.Replace("@(Model.PrimaryKeyStagingJoin)", primaryKeyStagingJoin);

                #endregion

                mergeSql = mergeSql.Replace("@(Model.QueryHint)", bulkOperation.QueryHint ?? "");

                #region Prepare SQL Select Output Temp

                if (hasOutput)
                {
                    // DELETED columns come from BuildOutputColumnsIfEnabled and INSERTED columns
                    // from BuildOutputColumns2. Both have to be in place before ApplyOutputClause
                    // resolves @(Model.OutputTable).
                    mergeSql = mergeSql
                        .Replace("@(Model.OutputDeleted)", BuildOutputColumnsIfEnabled(operationContext))
                        .Replace("@(Model.OutputInserted)", BuildOutputColumns2(operationContext));

                    if (hasOutputInsertedSelect)
                    {
                        // Reuses the INSERTED column list but points it at DestinationTable, the
                        // same rewrite the bulk-copy SELECT uses.
                        mergeSql = mergeSql.Replace("@(Model.OutputInsertedSelect)", BuildOutputColumns2(operationContext).Replace("INSERTED.", "DestinationTable."));
                    }

                    // isMerge is true here, unlike the insert path, and it is passed through to
                    // the temporary-table builder.
                    mergeSql = ApplyOutputClause(operationContext, mergeSql, true, true, false);
                }

                #endregion

                #region SET IDENTITY_INSERT

                // IDENTITY_INSERT is enabled only when keep-identity is set for the matching
                // action type and the destination actually has an identity column. As on the
                // insert path, IsSingleKeyMatch is set only during this first build.
                if ((operationContext.BulkOperation.ActionType == BulkOperationActionType.Merge && operationContext.BulkOperation.MergeKeepIdentity) ||
                    (operationContext.BulkOperation.ActionType == BulkOperationActionType.Synchronize && operationContext.BulkOperation.SynchronizeKeepIdentity))
                {
                    // if data has forced identity, enable IDENTITY_INSERT
                    if (operationContext.BulkOperation.context.DestinationTable.IdentityColumn != null)
                    {
                        var template = "SET IDENTITY_INSERT @(Model.DestinationTableName) ON;";
                        var SetIdentityOffSql = "SET IDENTITY_INSERT @(Model.DestinationTableName) OFF;";

                        mergeSql = template + Environment.NewLine + mergeSql + Environment.NewLine + SetIdentityOffSql;

                        operationContext.IsSingleKeyMatch = true;
                    }
                }

                #endregion

                MergeCommandText = mergeSql;
            }

            // Add staging table filter if any
            if (!string.IsNullOrEmpty(operationContext.BulkOperation.MergeStagingTableFilterFormula) && operationContext.BulkOperation.ActionType == BulkOperationActionType.Merge)
            {
                // The staging filter applies only to Merge actions. Synchronize and other action
                // types that use this builder leave the staging source unwrapped.
                var template = ("SELECT * FROM  (\r\n"
                    + "@(Model.StagingTable)\r\n"
                    + ") AS StagingTable\r\n"
                    + "WHERE @(Model.FormulaWhereFilter)")
                    .Replace("@(Model.FormulaWhereFilter)", operationContext.BulkOperation.MergeStagingTableFilterFormula);

                // The staging placeholder is still present in the cached text at this point, since
                // nothing earlier in this method replaces it. That is why this wrapping can be
                // done by a simple replace.
                MergeCommandText = MergeCommandText.Replace("@(Model.StagingTable)", template);
            }

            #endregion
        }

        // Same per-call substitutions as the insert path, except that only @(IsLock) is resolved,
        // since the merge templates use only that lock placeholder.
        command.CommandText = FormatCommandText(operationContext, command, MergeCommandText)
                                .Replace("@(Model.DestinationTableName)", operationContext.BulkOperation.context.DestinationTableName)
                                .Replace("@(Model.OutputTableName)", operationContext.TemporaryTableName + "z")
                                .Replace("@(Model.OutputTableNamePK)", operationContext.TemporaryTableName.Replace(".", "") + "z")
                                .Replace("@(IsLock)", string.IsNullOrEmpty(operationContext.BulkOperation.TableHintSql) ? (operationContext.BulkOperation.UseTableLock ? "WITH (HOLDLOCK)" : "") : operationContext.BulkOperation.TableHintSql);
    }

    /// <summary>
    /// Resolves the @(Model.OutputTable) slot. When UseTempDB is set and the output table is not
    /// skipped, the statement is surrounded, in order, by temporary-table setup, optional delete
    /// SQL, the statement itself, the output-copy SQL and the cleanup SQL. Otherwise the slot is
    /// cleared so OUTPUT returns rows to the caller.
    /// </summary>
    public string ApplyOutputClause(OperationContext operationContext, string sql, bool isMerge, bool hasComputeSqlOnClause, bool isOutputTableSkipped = false)
    {
        // The filter is bound to the current operation so that IsActiveColumn can be tested
        // against its staging columns below.
        var filter = new ColumnActiveFilter();
        filter.Operation = operationContext.BulkOperation;

        if (filter.Operation.context.UseTempDB && !isOutputTableSkipped)
        {
            // The temporary-table placeholders are renamed to the output-table ones so the
            // callers' per-call replaces fill them with TemporaryTableName plus "z".
            var selectQuery = BuildTemporaryTableSql(operationContext, isMerge, hasComputeSqlOnClause)
                .Replace("@(Model.TemporaryTableName)", "@(Model.OutputTableName)")
                .Replace("@(Model.TemporaryTableNamePK)", "@(Model.OutputTableNamePK)");

            var actionType = filter.Operation.ActionType;

            var deleteSql = "";
            if (actionType == BulkOperationActionType.Update ||
                actionType == BulkOperationActionType.Merge ||
                actionType == BulkOperationActionType.Delete ||
                actionType == BulkOperationActionType.Synchronize)
            {
                // Update and Delete always get the delete SQL. Merge and Synchronize get it only
                // if at least one staging column is active, so an operation with no active column
                // gets none.
                if ((actionType != BulkOperationActionType.Merge && actionType != BulkOperationActionType.Synchronize) ||
                    filter.Operation.context.StagingColumns.Any(filter.IsActiveColumn))
                {
                    deleteSql = BuildDeleteSql(operationContext) + Environment.NewLine;
                }
            }

            var dropTemporaryTableSql = "";
            // For a Delete, the output-copy SQL from BuildInsertOutputSql is left out. Every other
            // action type gets it.
            if (actionType != BulkOperationActionType.Delete)
            {
                dropTemporaryTableSql = BuildInsertOutputSql(operationContext) + Environment.NewLine;
            }
            // Despite the variable name, this holds the cleanup SQL, retargeted to the output
            // table name.
            var temporaryTableName = BuildTemporaryTableCleanupSql(operationContext).Replace("@(Model.TemporaryTableName)", "@(Model.OutputTableName)");
            sql = selectQuery
                  + Environment.NewLine
                  + deleteSql
                  + sql
                  + Environment.NewLine
                  + dropTemporaryTableSql
                  + temporaryTableName;

            // For a table variable, the doubled @ survives the later name replace as a single
            // prefix. For example, output name "T1z" becomes "INTO @T1z", while the other branch
            // gives "INTO T1z".
            sql = operationContext.BulkOperation.context.DestinationTable.UseTableVariable
                ? sql.Replace("@(Model.OutputTable)", "INTO @@(Model.OutputTableName)")
                : sql.Replace("@(Model.OutputTable)", "INTO @(Model.OutputTableName)");
        }
        else
        {
            // Without the temporary table, OUTPUT returns rows directly. That path is refused when
            // ForceTriggerResolution is set.
            if (filter.Operation.ForceTriggerResolution)
                throw new Exception(ExceptionMessage.ResolveCommandOutputToTemporaryTable_ObsoleteTriggerResolution);

            // Removing the placeholder leaves a bare OUTPUT clause, so the affected rows come back
            // as a result set of the statement.
            sql = sql.Replace("@(Model.OutputTable)", "");
        }
        return sql;
    }

    /// <summary>
    /// Chooses how the staging source is produced for the template: the streaming builder when the
    /// operation is in the Streaming stage, the batch builder in every other stage. Both receive
    /// the command along with the template.
    /// </summary>
    public string FormatCommandText(OperationContext operationContext, DbCommand command, string sqlTemplate)
    {
        return operationContext.Stage == StageKind.Streaming
            ? BuildStagingSelect(operationContext, command, sqlTemplate)
            : BuildBatchSelect(operationContext, command, sqlTemplate);
    }
    #endregion
}
