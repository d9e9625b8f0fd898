/*
 * Generates PostgreSQL statement text for batched insert, update, delete and merge operations by
 * filling the @(Model.X) placeholders in the SQL templates below, then adds the parameters that
 * text refers to. Each Build*Command method fills its statement once, caches it in an instance
 * field, and on every call resolves only the staging source and the table names, because those
 * depend on the batch's index range. The staging source is either a UNION ALL of parameterized
 * one-row SELECTs or a range query over a staging table keyed by ZZZ_Index. The matching
 * Prepare*Parameters call must follow on the same command, since it looks up by name the
 * parameters the build step created. Output rows come from RETURNING clauses, optionally
 * surrounded by statements that create, read and drop an output table in the same command text.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Text;
using GarbeNia;

/// <summary>
/// The only instance state is the cached fragments, so one instance fits one operation
/// configuration. A builder reused after the mappings or options change keeps returning the
/// fragments built for the earlier ones.
/// </summary>
internal class BulkCommandBuilder2
{
    #region SQL Strings
    /// <summary>
    /// Removes destination rows that have no matching staging row. It is the reverse of
    /// DeleteUsingSql, which removes the rows that do match.
    /// </summary>
    internal const string DeleteMissingSql = @"DELETE FROM @(Model.DestinationTableName) AS DestinationTable
WHERE NOT EXISTS (SELECT 1 FROM (
@(Model.StagingTable)
) AS StagingTable 
WHERE @(Model.PrimaryKeyStagingJoin))
;";
    /// <summary>
    /// The deleted rows have no staging row to come from, so the index column is a typed NULL that
    /// keeps the RETURNING shape the same as the other output templates.
    /// </summary>
    internal const string DeleteMissingOutputSql = @"DELETE FROM @(Model.DestinationTableName) AS DestinationTable
WHERE NOT EXISTS (SELECT 1 FROM (
@(Model.StagingTable)
) AS StagingTable 
WHERE @(Model.PrimaryKeyStagingJoin))
RETURNING 'DELETE' AS ""$action"", CAST(NULL AS INT) AS ""ZZZ_Index"", @(Model.OutputDeleted)
;";
    /// <summary>
    /// USING joins the staging rows into the DELETE, so only destination rows matching a staging
    /// key through PrimaryKeyStagingJoin are removed.
    /// </summary>
    internal const string DeleteUsingSql = @"DELETE 
FROM @(Model.DestinationTableName) AS DestinationTable
USING (
@(Model.StagingTable)
) AS StagingTable
WHERE @(Model.PrimaryKeyStagingJoin)
;";
    /// <summary>
    /// Returning StagingTable.ZZZ_Index ties each deleted row back to the staging row that caused
    /// it.
    /// </summary>
    internal const string DeleteUsingOutputSql = @"DELETE 
FROM @(Model.DestinationTableName) AS DestinationTable
USING (
@(Model.StagingTable)
) AS StagingTable
WHERE @(Model.PrimaryKeyStagingJoin)
RETURNING 'DELETE' AS ""$action"", StagingTable.ZZZ_Index, @(Model.OutputDeleted)
;";

    /// <summary>
    /// Copies staging columns into the destination by position, so InsertColumnNames and
    /// InsertStagingNames must list the same columns in the same order.
    /// </summary>
    internal const string InsertSelectSql = @"INSERT  INTO @(Model.DestinationTableName)
(@(Model.InsertColumnNames))
SELECT  @(Model.InsertStagingNames)
FROM    (
@(Model.StagingTable)
) AS StagingTable;
";

    /// <summary>
    /// ORDER BY ZZZ_Index feeds the staging rows to the insert in their source order.
    /// </summary>
    internal const string InsertSelectOutputSql = @"INSERT INTO @(Model.DestinationTableName) AS DestinationTable
(@(Model.InsertColumnNames))
SELECT  @(Model.InsertStagingNames)
FROM    (
@(Model.StagingTable)
) AS StagingTable
ORDER BY StagingTable.ZZZ_Index
RETURNING 'INSERT' AS ""$action"", @(Model.OutputInserted)
;";

    /// <summary>
    /// Used when no columns are mapped for insert. EmptyValueList becomes one "(DEFAULT)" tuple per
    /// row in the batch, so every column takes its default.
    /// </summary>
    internal const string InsertValuesSql = @"INSERT INTO @(Model.DestinationTableName) AS DestinationTable
VALUES @(Model.EmptyValueList)
;";
    internal const string InsertValuesOutputSql = @"INSERT  INTO @(Model.DestinationTableName) AS DestinationTable
VALUES @(Model.EmptyValueList)
RETURNING 'INSERT' AS ""$action"", @(Model.OutputInserted)
;";

    /// <summary>
    /// Updates only destination rows that match a staging row through the key join; destination
    /// rows with no match are left untouched.
    /// </summary>
    internal const string UpdateFromSql = @"UPDATE  @(Model.DestinationTableName) AS DestinationTable
SET     @(Model.UpdateSetStagingNames)
FROM (
@(Model.StagingTable)
) AS StagingTable
WHERE @(Model.PrimaryKeyStagingJoin)
;";
    /// <summary>
    /// The destination table appears again as OldValue so that RETURNING can also produce
    /// pre-update values. OldValue is joined to the updated row by ctid, so it holds that row as it
    /// was before the update.
    /// </summary>
    internal const string UpdateOutputSql = @"UPDATE  @(Model.DestinationTableName) AS DestinationTable
SET     @(Model.UpdateSetStagingNames)
FROM @(Model.DestinationTableName) AS OldValue, (
@(Model.StagingTable)
) AS StagingTable
WHERE @(Model.PrimaryKeyStagingJoin) AND OldValue.ctid = DestinationTable.ctid
RETURNING 'UPDATE' AS ""$action"", StagingTable.ZZZ_Index, @(Model.OutputInserted), @(Model.OutputDeleted)

-- http://stackoverflow.com/questions/7923237/return-pre-update-column-values-using-sql-only-postgresql-version
;";
    /// <summary>
    /// The UPDATE has to run before the INSERT: the INSERT then adds only keys still missing. In
    /// the other order, freshly inserted rows would also be matched and updated.
    /// </summary>
    internal const string UpdateThenInsertSql = @"
UPDATE  @(Model.DestinationTableName) AS DestinationTable
SET     @(Model.UpdateSetStagingNames)
FROM (
@(Model.StagingTable)
) AS StagingTable
WHERE @(Model.PrimaryKeyStagingJoin);

INSERT  INTO @(Model.DestinationTableName)
(@(Model.InsertColumnNames))
SELECT  @(Model.InsertStagingNames)
FROM    (
@(Model.StagingTable)
) AS StagingTable
WHERE NOT EXISTS (SELECT 1 FROM @(Model.DestinationTableName) AS DestinationTable WHERE @(Model.PrimaryKeyStagingJoin))
";
    /// <summary>
    /// Prepended to the merge text when identity output is requested, so it runs before the update
    /// and reads the destination values as they stood before the merge.
    /// </summary>
    internal const string UpdateOutputSelectSql = @"
SELECT StagingTable.ZZZ_Index, 'UPDATE' AS ""$action"", @(Model.OutputDeleted)
FROM @(Model.DestinationTableName) AS DestinationTable
INNER JOIN (
@(Model.StagingTable)
) AS StagingTable
ON @(Model.PrimaryKeyStagingJoin);
";
    /// <summary>
    /// Same update-then-insert order as UpdateThenInsertSql. The update's RETURNING reads
    /// pre-update values through the OldValue ctid self-join, and the insert returns only the rows
    /// it actually added.
    /// </summary>
    internal const string UpdateInsertOutputSql = @"
UPDATE @(Model.DestinationTableName) AS DestinationTable
SET     @(Model.UpdateSetStagingNames)
FROM @(Model.DestinationTableName) AS OldValue, (
@(Model.StagingTable)
) AS StagingTable
WHERE @(Model.PrimaryKeyStagingJoin) AND OldValue.ctid = DestinationTable.ctid
RETURNING 'UPDATE' as ""$action"", StagingTable.ZZZ_Index, @(Model.OutputInserted), @(Model.OutputDeletedOldValue)
;

INSERT  INTO @(Model.DestinationTableName) AS DestinationTable
(@(Model.InsertColumnNames))
SELECT  @(Model.InsertStagingNames)
FROM    (
@(Model.StagingTable)
) AS StagingTable
WHERE NOT EXISTS (SELECT 1 FROM @(Model.DestinationTableName) AS DestinationTable WHERE @(Model.PrimaryKeyStagingJoin))
ORDER BY StagingTable.ZZZ_Index
RETURNING 'INSERT' as ""$action"", @(Model.OutputInserted)
;";

    /// <summary>
    /// Merge form used when no columns are mapped for update: matching keys are skipped and only
    /// new keys are inserted.
    /// </summary>
    internal const string InsertMissingSql = @"INSERT  INTO @(Model.DestinationTableName) AS DestinationTable
(@(Model.InsertColumnNames))
SELECT  @(Model.InsertStagingNames)
FROM    (
@(Model.StagingTable)
) AS StagingTable
WHERE NOT EXISTS (SELECT 1 FROM @(Model.DestinationTableName) AS DestinationTable WHERE @(Model.PrimaryKeyStagingJoin))
ORDER BY StagingTable.ZZZ_Index
;";
    /// <summary>
    /// Output form of InsertMissingSql; it returns a row only for keys that were actually inserted.
    /// </summary>
    internal const string InsertMissingOutputSql = @"INSERT  INTO @(Model.DestinationTableName) AS DestinationTable
(@(Model.InsertColumnNames))
SELECT  @(Model.InsertStagingNames)
FROM    (
@(Model.StagingTable)
) AS StagingTable
WHERE NOT EXISTS (SELECT 1 FROM @(Model.DestinationTableName) AS DestinationTable WHERE @(Model.PrimaryKeyStagingJoin))
ORDER BY StagingTable.ZZZ_Index
RETURNING 'INSERT' as ""$action"", @(Model.OutputInserted)
;";

    /// <summary>
    /// LIMIT 0 makes the new table take its column types from the SELECT against the destination
    /// while copying no rows.
    /// </summary>
    internal const string CreateTempTableSql = @"CREATE TEMP TABLE @(Model.TemporaryTableName) AS SELECT @(Model.TemporaryTableColumnCreate) FROM @(Model.DestinationTableName) LIMIT 0";

    /// <summary>
    /// A permanent staging table also gets a primary key on ZZZ_Index. The constraint name is built
    /// from TemporaryTableNamePK, which has its dots removed.
    /// </summary>
    internal const string CreateTableWithKeySql = @"CREATE TABLE @(Model.TemporaryTableName) AS SELECT @(Model.TemporaryTableColumnCreate) FROM @(Model.DestinationTableName) LIMIT 0; ALTER TABLE @(Model.TemporaryTableName) ADD CONSTRAINT PK_@(Model.TemporaryTableNamePK) PRIMARY KEY ( ZZZ_Index )";

    /// <summary>
    /// Reads back the whole output table; WrapWithTempTableStatements places this after the data
    /// statement and before the drop.
    /// </summary>
    internal const string SelectOutputSql = @"SELECT * FROM @(Model.OutputTableName)";

    internal const string DropTempTableSql = @"DROP TABLE @(Model.TemporaryTableName)";

    /// <summary>
    /// The range is inclusive at both ends. IndexStart is bound to the batch's lower index and
    /// IndexEnd to its upper one.
    /// </summary>
    internal const string SelectIndexRangeSql = @"SELECT * FROM @(Model.TemporaryTableName)
WHERE ZZZ_Index >= @(Model.IndexStart) AND ZZZ_Index <= @(Model.IndexEnd)";

    /// <summary>
    /// With duplicate keys in the staging rows, this keeps one row per key: ROW_NUMBER restarts at
    /// 1 for each key, and ordering by ZZZ_Index descending makes row 1 the one with the highest
    /// index. For example, key 7 at indexes 3 and 9 keeps only index 9.
    /// </summary>
    internal const string RowNumberStagingSql = @"SELECT * FROM (SELECT *, ROW_NUMBER() OVER ( PARTITION BY @(Model.PrimaryKeysName) ORDER BY ZZZ_Index DESC ) AS ZZZ_Row_Number FROM 
(@(Model.StagingTableTemplate))  AS StagingTable
) AS StagingTable WHERE ZZZ_Row_Number = 1
";

    #endregion

    #region Cached Fragments
    /// <summary>
    /// Each field holds a fragment built on first use and reused for the instance's lifetime. An
    /// empty string counts as not yet built, so a fragment that legitimately comes out empty is
    /// rebuilt on every call.
    /// </summary>
    public string cachedDeleteSql;
    public string cachedInsertSql;
    public string cachedMergeSql;
    public string cachedUpdateSql;
    public string cachedInsertColumns;
    public string cachedInsertStagingNames;
    public string cachedOutputDeleted;
    public string cachedOutputInserted;
    public string cachedTempTableSql;
    public string cachedDropSql;
    public string cachedOutputSelectSql;
    public string cachedJoinCondition;
    public string cachedDeleteJoin;
    public string cachedMergeJoin;
    public string cachedUpdateJoin;
    public string cachedSyncJoin;
    public string cachedSourceColumnList;
    public string cachedTargetColumnList;
    public string cachedUpdateSetNames;
    public string cachedConcurrencyCondition;
    #endregion

    #region AppendDelete
    /// <summary>
    /// Builds a USING delete of the destination rows that match staging rows. The filled template
    /// is cached, while the staging source and table names are resolved on each call.
    /// </summary>
    public void BuildDeleteCommand(BulkOperationContext context, DbCommand cmd)
    {
        if (string.IsNullOrEmpty(cachedDeleteSql))
        {
            BulkOperation bulk = context.Operation;
            // Output is wanted either for identity values or when the operation info asks for
            // deleted-column output.
            bool hasOutput = bulk.OutputIdentity || bulk.BulkOperationInfo.HasDeleteOutput;

            string sqlCMD = hasOutput
                ? DeleteUsingOutputSql
                : DeleteUsingSql;

            sqlCMD = sqlCMD
                .Replace("@(Model.PrimaryKeyStagingJoin)", BuildPrimaryKeyJoin(context))
                .Replace("@(Model.ConcurrencyCondition)", BuildConcurrencyCondition(context))
                .Replace("@(Model.RowNumberCondition)", bulk.AllowDuplicateKeys ? "AND ZZZ_Row_Number = 1 " : "");

            if (hasOutput)
            {
                sqlCMD = sqlCMD.Replace("@(Model.OutputDeleted)", BuildOutputDeletedColumns(context));
                // The (true, false) flags give the output table a deleted-column part and no
                // inserted-column part.
                sqlCMD = WrapWithTempTableStatements(context, sqlCMD, true, false);
            }

            cachedDeleteSql = sqlCMD;
        }

        // ResolveStagingSource must run first, because it inserts the staging query and then
        // resolves that query's own placeholders. Output table names are derived from
        // BaseTableName: for "s.t" the table is "s.tz" and the PK name is "stz".
        cmd.CommandText = ResolveStagingSource(context, cmd, cachedDeleteSql)
            .Replace("@(Model.DestinationTableName)", context.Operation.BulkOperationInfo.DestinationTableName)
            .Replace("@(Model.OutputTableName)", context.BaseTableName + "z")
            .Replace("@(Model.OutputTableNamePK)", context.BaseTableName.Replace(".", "") + "z");
    }
    #endregion

    #region AppendInsert
    /// <summary>
    /// Builds an INSERT ... SELECT from the staging source or, with no mapped insert columns, a
    /// VALUES list of DEFAULT tuples.
    /// </summary>
    public void BuildInsertCommand(BulkOperationContext context, DbCommand cmd)
    {
        // The VALUES form encodes the batch's row count in the SQL text, so it is rebuilt on every
        // call instead of being served from the cache.
        if (string.IsNullOrEmpty(cachedInsertSql) || context.Operation.BulkOperationInfo.ColumnMappingsInsert.Count == 0)
        {
            BulkOperation bulk = context.Operation;
            // For inserts, any ColumnOutput entry turns on RETURNING, not only a deleted-output
            // setting as in the delete path.
            bool hasOutput = bulk.OutputIdentity || bulk.BulkOperationInfo.ColumnOutput.Count > 0;

            string sqlCMD;
            if (bulk.BulkOperationInfo.ColumnMappingsInsert.Count > 0)
            {
                sqlCMD = hasOutput ? InsertSelectOutputSql : InsertSelectSql;
            }
            else
            {
                sqlCMD = hasOutput ? InsertValuesOutputSql : InsertValuesSql;
            }

            sqlCMD = sqlCMD
                .Replace("@(Model.InsertColumnNames)", BuildInsertColumnNames(context))
                .Replace("@(Model.PrimaryKeyStagingJoin)", bulk.HasIdentity ? BuildPrimaryKeyJoin(context) : "1 = 2")
                .Replace("@(Model.InsertStagingNames)", BuildInsertStagingNames(context));

            if (bulk.BulkOperationInfo.ColumnMappingsInsert.Count == 0)
            {
                // http://stackoverflow.com/questions/11752557/insert-multiple-rows-in-table-with-only-an-identity-column
                int total = context.StartIndex - context.EndIndex + 1;
                // The row count comes from the index range, where EndIndex is the lower bound and
                // StartIndex the upper. EndIndex 10 and StartIndex 12 give total 3, producing
                // "(DEFAULT), (DEFAULT), (DEFAULT)".
                StringBuilder sbSelect = new StringBuilder();
                for (int i = 0; i < total; i++)
                {
                    if (i > 0)
                    {
                        sbSelect.Append(", ");
                    }
                    sbSelect.Append("(DEFAULT)");
                }

                sqlCMD = sqlCMD.Replace("@(Model.EmptyValueList)", sbSelect.ToString());
            }

            if (hasOutput)
            {
                sqlCMD = sqlCMD.Replace("@(Model.OutputInserted)", BuildOutputInsertedColumns(context));
                // The (false, true) flags give the output table an inserted-column part only.
                sqlCMD = WrapWithTempTableStatements(context, sqlCMD, false, true);
            }

            cachedInsertSql = sqlCMD;
        }

        cmd.CommandText = ResolveStagingSource(context, cmd, cachedInsertSql)
            .Replace("@(Model.DestinationTableName)", context.Operation.BulkOperationInfo.DestinationTableName)
            .Replace("@(Model.OutputTableName)", context.BaseTableName + "z")
            .Replace("@(Model.OutputTableNamePK)", context.BaseTableName.Replace(".", "") + "z");
    }
    #endregion

    #region AppendUpdate
    /// <summary>
    /// Builds an UPDATE ... FROM staging joined on the primary key. With output requested, it uses
    /// the variant that reads pre-update values through OldValue.
    /// </summary>
    public void BuildUpdateOnlyCommand(BulkOperationContext context, DbCommand cmd)
    {
        if (string.IsNullOrEmpty(cachedUpdateSql))
        {
            BulkOperation bulk = context.Operation;
            bool hasOutput = bulk.OutputIdentity || bulk.BulkOperationInfo.ColumnOutput.Count > 0;

            string sqlCMD = hasOutput
                ? UpdateOutputSql
                : UpdateFromSql;

            sqlCMD = sqlCMD
                .Replace("@(Model.PrimaryKeyStagingJoin)", BuildPrimaryKeyJoin(context))
                .Replace("@(Model.ConcurrencyCondition)", BuildConcurrencyCondition(context))
                .Replace("@(Model.UpdateSetStagingNames)", BuildUpdateSetNames(context))
                .Replace("@(Model.RowNumberCondition)", bulk.AllowDuplicateKeys ? "AND ZZZ_Row_Number = 1 " : "");

            if (hasOutput)
            {
                sqlCMD = sqlCMD
                    .Replace("@(Model.OutputDeleted)", BuildOutputDeletedColumns(context).Replace("DestinationTable.", "OldValue."))
                    .Replace("@(Model.OutputInserted)", BuildOutputInsertedColumns(context));
                sqlCMD = WrapWithTempTableStatements(context, sqlCMD, true, true);
            }

            cachedUpdateSql = sqlCMD;
        }

        cmd.CommandText = ResolveStagingSource(context, cmd, cachedUpdateSql).Replace("@(Model.DestinationTableName)", context.Operation.BulkOperationInfo.DestinationTableName)
            .Replace("@(Model.OutputTableName)", context.BaseTableName + "z")
            .Replace("@(Model.OutputTableNamePK)", context.BaseTableName.Replace(".", "") + "z");
    }
    #endregion

    #region Append..Full
    /// <summary>
    /// When the options route output through a table for this action type, the command becomes:
    /// create the output table, run the data statement, select from the output table, drop it.
    /// Otherwise the statement is returned unwrapped.
    /// </summary>
    public string WrapWithTempTableStatements(BulkOperationContext context, string sql, bool isDelete, bool isInsert)
    {
        BulkOperation bulk = context.Operation;
        BulkOperationActionType action = bulk.BulkOperationActionType;

        // A merge qualifies under either the insert or the update output-table option.
        if ((bulk.BulkOperationInfo.Options.UseOutputTableForInsert && (action == BulkOperationActionType.Insert || action == BulkOperationActionType.Merge))
            || (bulk.BulkOperationInfo.Options.UseOutputTableForUpdate && (action == BulkOperationActionType.Update || action == BulkOperationActionType.Merge))
            || (bulk.BulkOperationInfo.Options.UseOutputTableForDelete && action == BulkOperationActionType.Delete))
        {
            // The output table definition is renamed to the OutputTableName placeholders.
            // BuildIndexRangeSource later replaces every TemporaryTableName with the staging
            // table's name, which would otherwise point this CREATE at the staging table.
            string tableCreateStatement = BuildTempTableDefinition(context, isDelete, isInsert)
                .Replace("@(Model.TemporaryTableName)", "@(Model.OutputTableName)")
                .Replace("@(Model.TemporaryTableNamePK)", "@(Model.OutputTableNamePK)")
                ;

            string selectStatement = GetOutputSelectSql(context);

            string dropStatement = GetDropTempTableSql(context)
                .Replace("@(Model.TemporaryTableName)", "@(Model.OutputTableName)");

            sql =
                tableCreateStatement + Environment.NewLine +
                sql + Environment.NewLine +
                selectStatement + Environment.NewLine +
                dropStatement;

            sql = sql.Replace("@(Model.OutputTable)", "INTO @(Model.OutputTableName)");
        }
        else
        {
            sql = sql.Replace("@(Model.OutputTable)", "");
        }

        return sql;
    }

    /// <summary>
    /// Union providers get the staging rows inline as parameters; every other provider reads them
    /// from the staging table by index range.
    /// </summary>
    public string ResolveStagingSource(BulkOperationContext context, DbCommand cmd, string sql)
    {
        switch (context.Provider)
        {
            case DatabaseKind.Union:
                sql = BuildStagingUnionQuery(context, cmd, sql);
                break;
            default:
                sql = BuildIndexRangeSource(context, cmd, sql);
                break;
        }
        return sql;
    }

    /// <summary>
    /// Replaces the StagingTable placeholder with one SELECT of parameters per row, joined by UNION
    /// ALL, and adds an empty parameter for each value. AssignRowValues later fills them by the
    /// same names.
    /// </summary>
    public string BuildStagingUnionQuery(BulkOperationContext context, DbCommand cmd, string sql)
    {
        BulkOperation bulk = context.Operation;
        List<string> unions = new List<string>();
        List<ColumnDescriptor> columns = bulk.BulkOperationInfo.ColumnMappingsAll;

        // Updates send only the key and update columns. AssignRowValues makes the same choice, so
        // column position u refers to the same column in both.
        if (bulk.BulkOperationActionType == BulkOperationActionType.Update)
        {
            columns = bulk.BulkOperationInfo.ColumnMappingsPrimaryKeysUpdate;
        }

        for (int index = context.EndIndex; index <= context.StartIndex; index++)
        {
            List<String> columnConcat = new List<string>();

            for (int u = 0; u < columns.Count; u++)
            {
                var col = columns[u];

                // Names are prefix, row number, "_", column position, then suffix. With prefix
                // "p", no suffix, EndIndex 10 and two columns, the batch-relative form gives
                // @p0_0, @p0_1, @p1_0 and so on. ParameterPerOperation uses the absolute index
                // instead (@p10_0), keeping names distinct when several batches share one command.
                string colParamName = "@" + bulk.CommandParameterNamesPrefix + (bulk.ParameterPerOperation ? index + "_" : (index - context.EndIndex) + "_") + u + bulk.CommandParameterSuffix;
                columnConcat.Add(colParamName + " AS " + col.SourceName);

                DbParameter p = cmd.CreateParameter();
                p.ParameterName = colParamName;
                ProviderParameterSetters.SetNpgsqlDbType(p, col.Column.ProviderDbType);
                p.Size = col.Column.Size;
                cmd.Parameters.Add(p);
            }

            var strSelect = "SELECT " +
                String.Join(", ", columnConcat);

            unions.Add(strSelect);
        }

        // UNION ALL keeps identical rows, which UNION would collapse, so the staging source has
        // exactly one row per source item.
        var unionSql = string.Join(Environment.NewLine + "UNION ALL ", unions);

        if (bulk.AllowDuplicateKeys)
        {
            // Inserts skip the one-row-per-key filter; updates, deletes and merges keep only the
            // highest-index row of each key.
            if (bulk.BulkOperationActionType != BulkOperationActionType.Insert)
            {
                unionSql = (RowNumberStagingSql)
                    .Replace("@(Model.StagingTableTemplate)", unionSql)
                    .Replace("@(Model.PrimaryKeysName)", string.Join(",", bulk.BulkOperationInfo.ColumnMappingPrimaryKeys.Select(c => c.SourceName)));
            }
        }

        return sql.Replace("@(Model.StagingTable)", unionSql);
    }

    /// <summary>
    /// Points the statement at the staging table filtered to this batch's ZZZ_Index range, and adds
    /// the two range parameters without values; AssignIndexRange or AssignFullIndexRange sets them
    /// later.
    /// </summary>
    public string BuildIndexRangeSource(BulkOperationContext context, DbCommand cmd, string sql)
    {
        BulkOperation bulk = context.Operation;
        // With ParameterPerOperation, the batch's lower index goes into the name, so several
        // batches in one command get separate range parameters. Otherwise every batch shares
        // @prefixIndexStart and @prefixIndexEnd.
        string indexStartName = "@" + bulk.CommandParameterNamesPrefix + (bulk.ParameterPerOperation ? context.EndIndex + "_" : "") + "IndexStart" + bulk.CommandParameterSuffix;
        string indexEndName = "@" + bulk.CommandParameterNamesPrefix + (bulk.ParameterPerOperation ? context.EndIndex + "_" : "") + "IndexEnd" + bulk.CommandParameterSuffix;

        var sqlTableTemplate = SelectIndexRangeSql;
        // The duplicate-key filter wraps the range query itself, so ROW_NUMBER sees only the rows
        // inside this batch's range.
        if (bulk.AllowDuplicateKeys && (bulk.BulkOperationActionType != BulkOperationActionType.Insert))
        {
            sqlTableTemplate = RowNumberStagingSql
                .Replace("@(Model.StagingTableTemplate)", sqlTableTemplate)
                .Replace("@(Model.PrimaryKeysName)", string.Join(",", bulk.BulkOperationInfo.ColumnMappingPrimaryKeys.Select(c => c.SourceName)));
        }

        // TemporaryTableName is replaced after the staging query is inserted, because the inserted
        // range query carries that placeholder.
        sql = sql.Replace("@(Model.StagingTable)", sqlTableTemplate)
        .Replace("@(Model.TemporaryTableName)", context.BaseTableName)
        .Replace("@(Model.IndexStart)", indexStartName)
        .Replace("@(Model.IndexEnd)", indexEndName);

        DbParameter pStart = cmd.CreateParameter();
        pStart.ParameterName = indexStartName;
        pStart.DbType = DbType.Int32;
        cmd.Parameters.Add(pStart);
        DbParameter pEnd = cmd.CreateParameter();
        pEnd.ParameterName = indexEndName;
        pEnd.DbType = DbType.Int32;
        cmd.Parameters.Add(pEnd);
        return sql;
    }
    #endregion

    #region AppendMergeFull
    /// <summary>
    /// Builds the merge as an update followed by an insert of missing keys. Without update mappings
    /// it is an insert of missing keys only.
    /// </summary>
    public void BuildMergeCommand(BulkOperationContext context, DbCommand cmd)
    {
        if (string.IsNullOrEmpty(cachedMergeSql))
        {
            BulkOperation bulk = context.Operation;
            bool hasOutput = bulk.OutputIdentity || bulk.BulkOperationInfo.ColumnOutput.Count > 0;

            string sql;
            if (bulk.BulkOperationInfo.ColumnMappingsUpdate.Count > 0)
            {
                sql = hasOutput ? UpdateInsertOutputSql : UpdateThenInsertSql;
            }
            else
            {
                sql = hasOutput ? InsertMissingOutputSql : InsertMissingSql;
            }

            if (bulk.OutputIdentity)
            {
                // The pre-merge SELECT goes first, so its rows reflect the destination before the
                // update and insert change it.
                sql = UpdateOutputSelectSql + " " + sql;
            }

            sql = sql
                .Replace("@(Model.PrimaryKeyStagingJoin)", BuildPrimaryKeyJoin(context))
                .Replace("@(Model.ConcurrencyCondition)", BuildConcurrencyCondition(context))
                .Replace("@(Model.UpdateSetStagingNames)", BuildUpdateSetNames(context))
                .Replace("@(Model.InsertColumnNames)", BuildInsertColumnNames(context))
                .Replace("@(Model.InsertStagingNames)", BuildInsertStagingNames(context))
                .Replace("@(Model.RowNumberCondition)", bulk.AllowDuplicateKeys ? "AND ZZZ_Row_Number = 1 " : "");

            if (hasOutput)
            {
                sql = sql
                    .Replace("@(Model.OutputDeletedOldValue)", BuildOutputDeletedColumns(context).Replace("DestinationTable.", "OldValue."))
                    .Replace("@(Model.OutputDeleted)", BuildOutputDeletedColumns(context))
                    .Replace("@(Model.OutputInserted)", BuildOutputInsertedColumns(context));

                // Both flags are set because a merge can return updated and inserted rows, so the
                // output table needs both column groups.
                sql = WrapWithTempTableStatements(context, sql, true, true);
            }

            cachedMergeSql = sql;
        }

        cmd.CommandText = ResolveStagingSource(context, cmd, cachedMergeSql).Replace("@(Model.DestinationTableName)", context.Operation.BulkOperationInfo.DestinationTableName)
         .Replace("@(Model.OutputTableName)", context.BaseTableName + "z")
         .Replace("@(Model.OutputTableNamePK)", context.BaseTableName.Replace(".", "") + "z");
    }
    #endregion

    #region ParametersSetValues
    /// <summary>
    /// All four Prepare methods do the same work: the choice between row values and index range
    /// depends only on the provider, not on the action.
    /// </summary>
    public void PrepareInsertParameters(BulkOperationContext context, DbCommand cmd)
    {
        AssignParameterValues(context, cmd);
    }

    public void PrepareUpdateParameters(BulkOperationContext context, DbCommand cmd)
    {
        AssignParameterValues(context, cmd);
    }

    public void PrepareDeleteParameters(BulkOperationContext context, DbCommand cmd)
    {
        AssignParameterValues(context, cmd);
    }

    public void PrepareMergeParameters(BulkOperationContext context, DbCommand cmd)
    {
        AssignParameterValues(context, cmd);
    }

    /// <summary>
    /// Must be called after the matching Build*Command or ResolveStagingSource on the same command,
    /// since values are set on parameters looked up by the names those methods created.
    /// </summary>
    public void AssignParameterValues(BulkOperationContext context, DbCommand cmd)
    {
        if (context.Provider == DatabaseKind.Union)
        {
            AssignRowValues(context, cmd);
            return;
        }

        AssignIndexRange(context, cmd);
    }

    public void AssignRowValues(BulkOperationContext context, DbCommand cmd)
    {
        BulkOperation bulk = context.Operation;
        List<ColumnDescriptor> columns = bulk.BulkOperationInfo.ColumnMappingsAll;

        if (bulk.BulkOperationActionType == BulkOperationActionType.Update)
        {
            columns = bulk.BulkOperationInfo.ColumnMappingsPrimaryKeysUpdate;
        }

        // Walks the batch from its lower index (EndIndex) up to its upper one (StartIndex), in the
        // same order and with the same names as BuildStagingUnionQuery.
        for (int index = context.EndIndex; index <= context.StartIndex; index++)
        {
            // Keys is advanced once per row before its values are read, so it has to be positioned
            // just before the batch's first row when this runs.
            context.Keys.MoveNext();

            for (int u = 0; u < columns.Count; u++)
            {
                var col = columns[u];
                string colParamName = "@" + bulk.CommandParameterNamesPrefix + (bulk.ParameterPerOperation ? index + "_" : (index - context.EndIndex) + "_") + u + bulk.CommandParameterSuffix;

                object value = context.Keys.GetValue(col.Accessor);

                // A null value is sent as DBNull.Value, the ADO.NET representation of SQL NULL.
                cmd.Parameters[colParamName].Value = value ?? DBNull.Value;
            }
        }
    }

    /// <summary>
    /// Binds the inclusive range to the batch's bounds. EndIndex 100 and StartIndex 199 select
    /// ZZZ_Index 100 through 199, which is 100 rows.
    /// </summary>
    public void AssignIndexRange(BulkOperationContext context, DbCommand cmd)
    {
        BulkOperation bulk = context.Operation;
        string indexStartName = "@" + bulk.CommandParameterNamesPrefix + (bulk.ParameterPerOperation ? context.EndIndex + "_" : "") + "IndexStart" + bulk.CommandParameterSuffix;
        string indexEndName = "@" + bulk.CommandParameterNamesPrefix + (bulk.ParameterPerOperation ? context.EndIndex + "_" : "") + "IndexEnd" + bulk.CommandParameterSuffix;

        cmd.Parameters[indexStartName].Value = context.EndIndex;
        cmd.Parameters[indexEndName].Value = context.StartIndex;
    }

    /// <summary>
    /// Binds 0 to int.MaxValue, which covers every non-negative ZZZ_Index in the staging table.
    /// Parameter names still follow the batch's EndIndex, matching what BuildIndexRangeSource
    /// created.
    /// </summary>
    public void AssignFullIndexRange(BulkOperationContext context, DbCommand cmd)
    {
        BulkOperation bulk = context.Operation;
        string indexStartName = "@" + bulk.CommandParameterNamesPrefix + (bulk.ParameterPerOperation ? context.EndIndex + "_" : "") + "IndexStart" + bulk.CommandParameterSuffix;
        string indexEndName = "@" + bulk.CommandParameterNamesPrefix + (bulk.ParameterPerOperation ? context.EndIndex + "_" : "") + "IndexEnd" + bulk.CommandParameterSuffix;

        cmd.Parameters[indexStartName].Value = 0;
        cmd.Parameters[indexEndName].Value = int.MaxValue;
    }
    #endregion

    #region Append..Merge-Partitioned
    /// <summary>
    /// Deletes destination rows missing from the staging source. Unlike the other Build methods, it
    /// uses no cache, resolves everything at once, and appends to the command text so it can follow
    /// other statements.
    /// </summary>
    public void BuildBatchedDeleteCommand(BulkOperationContext context, DbCommand cmd)
    {
        BulkOperation bulk = context.Operation;
        // Only OutputIdentity switches on RETURNING here; the deleted-output setting used by
        // BuildDeleteCommand is not consulted.
        string sqlCMD = bulk.OutputIdentity
                ? DeleteMissingOutputSql
                : DeleteMissingSql;
        {
            sqlCMD = sqlCMD
                .Replace("@(Model.DestinationTableName)", bulk.BulkOperationInfo.DestinationTableName)
                .Replace("@(Model.PrimaryKeyStagingJoin)", BuildPrimaryKeyJoin(context))
                .Replace("@(Model.BatchSize)", bulk.BulkOperationInfo.BatchSize.ToString());
            sqlCMD = ResolveStagingSource(context, cmd, sqlCMD);
        }

        if (bulk.OutputIdentity)
        {
            sqlCMD = sqlCMD.Replace("@(Model.OutputDeleted)", BuildOutputDeletedColumns(context));
            sqlCMD = WrapWithTempTableStatements(context, sqlCMD, true, false);
        }

        cmd.CommandText += sqlCMD;
    }
    #endregion

    #region AppendTempTable
    /// <summary>
    /// The permanent-table variant copies the same columns and then adds a primary key on
    /// ZZZ_Index. The temp variant copies column types from the destination through SELECT ... LIMIT
    /// 0.
    /// </summary>
    public void AppendCreateTempTable(BulkOperationContext context, DbCommand cmd)
    {
        // Staging columns come from BuildTempColumnCreate, so the table holds just the columns the
        // chosen action sends: key and update columns for updates, all mapped columns otherwise.
        string sqlCMD = context.Operation.BulkOperationInfo.Options.UsePermanentTable
            ? CreateTableWithKeySql
            : CreateTempTableSql;

        sqlCMD = sqlCMD
                .Replace("@(Model.TemporaryTableName)", context.BaseTableName)
                .Replace("@(Model.TemporaryTableNamePK)", context.BaseTableName.Replace(".", ""))
                .Replace("@(Model.TemporaryTableColumnCreate)", BuildTempColumnCreate(context))
                .Replace("@(Model.DestinationTableName)", context.Operation.BulkOperationInfo.DestinationTableName);

        cmd.CommandText += sqlCMD;
    }

    /// <summary>
    /// Appends the drop for the staging table named by BaseTableName to the command text, after
    /// whatever it already holds.
    /// </summary>
    public void AppendDropTempTable(BulkOperationContext context, DbCommand cmd)
    {
        string sqlCMD = DropTempTableSql.Replace("@(Model.TemporaryTableName)", context.BaseTableName);

        cmd.CommandText += sqlCMD;
    }

    /// <summary>
    /// Builds the CREATE statement for the output table: an action column, ZZZ_Index, then the
    /// deleted and inserted output columns with their database type names. The result is cached, so
    /// the flags from the first call decide the columns.
    /// </summary>
    public string BuildTempTableDefinition(BulkOperationContext context, bool isDelete, bool isInsert)
    {
        if (string.IsNullOrEmpty(cachedTempTableSql))
        {
            BulkOperation bulk = context.Operation;
            string sqlCMD = (bulk.BulkOperationInfo.Options.UsePermanentTable
                ? "CREATE TABLE"
                : "CREATE TEMP TABLE") + " @(Model.TemporaryTableName) ( @(Model.TemporaryTableColumnCreate) )";

            List<string> columns = new List<string>();
            // This quoted name and the "$action" alias in the RETURNING clauses both have to
            // match the column that the output SELECT reads.
            columns.Add("\"$action\" VARCHAR(100) NULL");
            // Nullable, because DeleteMissingOutputSql returns a NULL index for rows that have no
            // staging row.
            columns.Add("ZZZ_Index INT NULL");

            if (isDelete && bulk.BulkOperationInfo.ColumnOutputDeleted != null)
            {
                if (bulk.BulkOperationInfo.ColumnOutputDeleted.Count > 0)
                {
                    columns.AddRange(bulk.BulkOperationInfo.ColumnOutputDeleted.Select(c => c.SourceName + " " + c.Column.DataTypeName));
                }
                else
                {
                    // With an empty deleted-column list, BuildOutputDeletedColumns returns the
                    // literal 1, and this single INT column gives that value a place. A null list
                    // adds no column at all.
                    columns.Add("ZZZ_Deleted INT NULL");
                }
            }

            if (isInsert && bulk.BulkOperationInfo.ColumnOutputInserted != null)
            {
                if (bulk.BulkOperationInfo.ColumnOutputInserted.Count > 0)
                {
                    columns.AddRange(bulk.BulkOperationInfo.ColumnOutputInserted.Select(c => c.SourceName + " " + c.Column.DataTypeName));
                }
                else
                {
                    // Counterpart of ZZZ_Deleted for the literal 1 returned by
                    // BuildOutputInsertedColumns when no inserted columns are configured.
                    columns.Add("ZZZ_Inserted INT NULL");
                }
            }

            sqlCMD = sqlCMD.Replace("@(Model.TemporaryTableColumnCreate)", string.Join(", ", columns));

            cachedTempTableSql = sqlCMD;
        }

        return cachedTempTableSql;
    }

    public string GetDropTempTableSql(BulkOperationContext context)
    {
        if (string.IsNullOrEmpty(cachedDropSql))
        {
            cachedDropSql = DropTempTableSql;
        }

        return cachedDropSql;
    }

    public string GetOutputSelectSql(BulkOperationContext context)
    {
        if (string.IsNullOrEmpty(cachedOutputSelectSql))
        {
            cachedOutputSelectSql = SelectOutputSql;
        }

        return cachedOutputSelectSql;
    }

    /// <summary>
    /// Update staging uses the key-and-update column list and every other action uses all columns,
    /// matching the lists the parameter methods use. Each list has its own cache field.
    /// </summary>
    public string BuildTempColumnCreate(BulkOperationContext context)
    {
        BulkOperation bulk = context.Operation;

        if (bulk.BulkOperationActionType == BulkOperationActionType.Update)
        {
            if (string.IsNullOrEmpty(cachedSourceColumnList))
            {
                cachedSourceColumnList = string.Join(", ", bulk.BulkOperationInfo.ColumnMappingsPrimaryKeysUpdate.Select(BuildSelectColumn));
            }

            return cachedSourceColumnList;
        }

        if (string.IsNullOrEmpty(cachedTargetColumnList))
        {
            cachedTargetColumnList = string.Join(", ", bulk.BulkOperationInfo.ColumnMappingsAll.Select(BuildSelectColumn));
        }

        return cachedTargetColumnList;
    }

    /// <summary>
    /// Produces one SELECT item of the CREATE TABLE AS for a staging column. The column type comes
    /// from the destination column named by Formula or, for ZZZ_Index and identity columns, from a
    /// literal.
    /// </summary>
    private static string BuildSelectColumn(ColumnDescriptor column)
    {
        if (column.SourceName == "ZZZ_Index")
        {
            // The destination has no ZZZ_Index column, so a literal 0 gives the staging table an
            // integer index column.
            return "0 AS ZZZ_Index";
        }

        if (!column.Column.IsIdentity)
        {
            return "\"" + column.Formula + "\" AS " + column.SourceName;
        }

        int parsedType;
        // When the provider type's string form parses to the integer 1, the literal is cast to
        // BIGINT. Any other type, or a null provider type, gets a plain integer 0.
        if (column.Column.ProviderDbType != null
            && int.TryParse(column.Column.ProviderDbType.ToString(), out parsedType)
            && parsedType == 1)
        {
            return "CAST(0 as BIGINT) AS " + column.SourceName;
        }

        return "0 AS " + column.SourceName;
    }
    #endregion

    #region Column Lists
    /// <summary>
    /// Returns an empty string when no concurrency columns are mapped; otherwise the text is
    /// prefixed with "AND " so it can follow another condition.
    /// </summary>
    public string BuildConcurrencyCondition(BulkOperationContext context)
    {
        if (string.IsNullOrEmpty(cachedConcurrencyCondition))
        {
            cachedConcurrencyCondition = string.Join(", ", context.Operation.BulkOperationInfo.ColumnMappingsConcurrency.Select(c => "DestinationTable." + c.Expression + " = StagingTable." + c.SourceName));

            if (!string.IsNullOrEmpty(cachedConcurrencyCondition))
            {
                cachedConcurrencyCondition = "AND " + cachedConcurrencyCondition;
            }
        }

        return cachedConcurrencyCondition;
    }

    /// <summary>
    /// With the keep-identity flag on for the current action, identity columns are part of the
    /// insert list; otherwise they are left out so the database generates them.
    /// </summary>
    public string BuildInsertColumnNames(BulkOperationContext context)
    {
        if (string.IsNullOrEmpty(cachedInsertColumns))
        {
            BulkOperation bulk = context.Operation;

            if ((bulk.BulkOperationActionType == BulkOperationActionType.Merge && bulk.MergeKeepIdentity)
                || (bulk.BulkOperationActionType == BulkOperationActionType.Synchronize && bulk.SynchronizeKeepIdentity)
                || (bulk.BulkOperationActionType == BulkOperationActionType.Insert && bulk.InsertKeepIdentity))
            {
                cachedInsertColumns = string.Join(", ", bulk.BulkOperationInfo.ColumnMappingsInsertWithIdentity.Select(c => c.Expression));
            }
            else
            {
                cachedInsertColumns = string.Join(", ", bulk.BulkOperationInfo.ColumnMappingsInsert.Select(c => c.Expression));
            }
        }

        return cachedInsertColumns;
    }

    public string BuildInsertStagingNames(BulkOperationContext context)
    {
        if (string.IsNullOrEmpty(cachedInsertStagingNames))
        {
            BulkOperation bulk = context.Operation;
            List<ColumnDescriptor> columns;

            // Repeats the identity choice of BuildInsertColumnNames, so the staging expressions
            // line up one-to-one with the insert columns.
            if ((bulk.BulkOperationActionType == BulkOperationActionType.Merge && bulk.MergeKeepIdentity)
                || (bulk.BulkOperationActionType == BulkOperationActionType.Synchronize && bulk.SynchronizeKeepIdentity)
                || (bulk.BulkOperationActionType == BulkOperationActionType.Insert && bulk.InsertKeepIdentity))
            {
                columns = bulk.BulkOperationInfo.ColumnMappingsInsertWithIdentity;
            }
            else
            {
                columns = bulk.BulkOperationInfo.ColumnMappingsInsert;
            }

            // A mapping's FormulaInsert replaces the plain staging column in the SELECT list,
            // while the target column stays the same.
            cachedInsertStagingNames = string.Join(", ", columns.Select(c =>
                c.Mapping != null && !string.IsNullOrEmpty(c.Mapping.FormulaInsert)
                    ? c.Mapping.FormulaInsert
                    : c.SourceName));
        }

        return cachedInsertStagingNames;
    }

    public string BuildOutputDeletedColumns(BulkOperationContext context)
    {
        if (string.IsNullOrEmpty(cachedOutputDeleted))
        {
            // Each configured column is returned as "DestinationTable.<Expression> AS
            // <SourceName>", so output rows use the source-side names.
            cachedOutputDeleted = string.Join(", ", context.Operation.BulkOperationInfo.ColumnOutputDeleted.Select(c => "DestinationTable." + c.Expression + " AS " + c.SourceName));

            if (string.IsNullOrEmpty(cachedOutputDeleted))
            {
                // A RETURNING list cannot be empty, so the constant 1 stands in when no deleted
                // columns are configured.
                cachedOutputDeleted = "1";
            }
        }

        return cachedOutputDeleted;
    }

    public string BuildOutputInsertedColumns(BulkOperationContext context)
    {
        if (string.IsNullOrEmpty(cachedOutputInserted))
        {
            cachedOutputInserted = string.Join(", ", context.Operation.BulkOperationInfo.ColumnOutputInserted.Select(c => "DestinationTable." + c.Expression + " AS " + c.SourceName));

            if (string.IsNullOrEmpty(cachedOutputInserted))
            {
                // Same fallback as for deleted columns, so RETURNING stays valid with no inserted
                // columns configured.
                cachedOutputInserted = "1";
            }
        }

        return cachedOutputInserted;
    }

    /// <summary>
    /// Builds the key equality that joins destination to staging, with the equalities joined by
    /// AND. A key with Expression "Id" and SourceName "Id" gives "DestinationTable.Id =
    /// StagingTable.Id". Each action type has its own cache field and its own optional key formula;
    /// inserts have none.
    /// </summary>
    public string BuildPrimaryKeyJoin(BulkOperationContext context)
    {
        BulkOperation bulk = context.Operation;

        if (bulk.BulkOperationActionType == BulkOperationActionType.Insert)
        {
            if (string.IsNullOrEmpty(cachedJoinCondition))
            {
                cachedJoinCondition = string.Join(" AND ", bulk.BulkOperationInfo.ColumnMappingPrimaryKeys.Select(c => "DestinationTable." + c.Expression + " = StagingTable." + c.SourceName));
            }
            return cachedJoinCondition;
        }

        if (bulk.BulkOperationActionType == BulkOperationActionType.Update)
        {
            if (string.IsNullOrEmpty(cachedUpdateJoin))
            {
                cachedUpdateJoin = string.Join(" AND ", bulk.BulkOperationInfo.ColumnMappingPrimaryKeys.Select(c =>
                    c.Mapping != null && !string.IsNullOrEmpty(c.Mapping.FormulaUpdateKey)
                        ? "DestinationTable." + c.Expression + " = " + c.Mapping.FormulaUpdateKey
                        : "DestinationTable." + c.Expression + " = StagingTable." + c.SourceName));
            }
            return cachedUpdateJoin;
        }

        if (bulk.BulkOperationActionType == BulkOperationActionType.Delete)
        {
            if (string.IsNullOrEmpty(cachedDeleteJoin))
            {
                cachedDeleteJoin = string.Join(" AND ", bulk.BulkOperationInfo.ColumnMappingPrimaryKeys.Select(c =>
                    c.Mapping != null && !string.IsNullOrEmpty(c.Mapping.FormulaDeleteKey)
                        ? "DestinationTable." + c.Expression + " = " + c.Mapping.FormulaDeleteKey
                        : "DestinationTable." + c.Expression + " = StagingTable." + c.SourceName));
            }
            return cachedDeleteJoin;
        }

        if (bulk.BulkOperationActionType == BulkOperationActionType.Merge)
        {
            if (string.IsNullOrEmpty(cachedMergeJoin))
            {
                cachedMergeJoin = string.Join(" AND ", bulk.BulkOperationInfo.ColumnMappingPrimaryKeys.Select(c =>
                    c.Mapping != null && !string.IsNullOrEmpty(c.Mapping.FormulaMergeKey)
                        ? "DestinationTable." + c.Expression + " = " + c.Mapping.FormulaMergeKey
                        : "DestinationTable." + c.Expression + " = StagingTable." + c.SourceName));
            }
            return cachedMergeJoin;
        }

        if (bulk.BulkOperationActionType == BulkOperationActionType.Synchronize)
        {
            if (string.IsNullOrEmpty(cachedSyncJoin))
            {
                cachedSyncJoin = string.Join(" AND ", bulk.BulkOperationInfo.ColumnMappingPrimaryKeys.Select(c =>
                    c.Mapping != null && !string.IsNullOrEmpty(c.Mapping.FormulaSynchronizeKey)
                        ? "DestinationTable." + c.Expression + " = " + c.Mapping.FormulaSynchronizeKey
                        : "DestinationTable." + c.Expression + " = StagingTable." + c.SourceName));
            }
            return cachedSyncJoin;
        }

        // Action types with no join branch above fail here, and so does any Build method that
        // needs a key join for them.
        throw new Exception("Unsupported Action!!!");
    }

    /// <summary>
    /// Builds the SET list. Target columns carry no table alias, since PostgreSQL does not allow a
    /// qualified column as an UPDATE target.
    /// </summary>
    public string BuildUpdateSetNames(BulkOperationContext context)
    {
        if (string.IsNullOrEmpty(cachedUpdateSetNames))
        {
            cachedUpdateSetNames = string.Join(", ", context.Operation.BulkOperationInfo.ColumnMappingsUpdate.Select(c =>
            {
                if (c.Mapping != null && c.Mapping.FormulaType == ColumnMappingFormulaType.IgnoreNull)
                {
                    // IgnoreNull keeps the current value when the staging value is NULL. For a
                    // column "Name" this gives "Name = COALESCE(StagingTable.Name,
                    // DestinationTable.Name)".
                    return c.Expression + " = COALESCE(StagingTable." + c.SourceName + ", DestinationTable." + c.Expression + ")";
                }

                if (c.Mapping != null && !string.IsNullOrEmpty(c.Mapping.FormulaUpdate))
                {
                    // A FormulaUpdate expression replaces the staging value entirely; IgnoreNull
                    // is checked first, so it wins when both are set.
                    return c.Expression + " = " + c.Mapping.FormulaUpdate;
                }

                return c.Expression + " = StagingTable." + c.SourceName;
            }));
        }

        return cachedUpdateSetNames;
    }
    #endregion
}
