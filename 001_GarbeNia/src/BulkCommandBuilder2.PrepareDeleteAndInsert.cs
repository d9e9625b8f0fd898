/*
 * Builds the SQL text for the delete and insert steps of a bulk batch and writes it into a
 * DbCommand. Each method builds a template once and caches it in DeleteSql or InsertSql. The
 * operation's flags pick a SELECT, MERGE, DELETE or INSERT form, and the placeholders that do not
 * change between batches are filled at that point. The staging source, destination table, output
 * table names and lock hints are left as placeholders. They are filled on every call, first by
 * ApplyStagingSource and then by a final Replace chain. Because later calls reuse the cached text,
 * flags read while building it only take effect on the first call.
 */
using System;
using System.Data.Common;
using System.Linq;
using GarbeNia;

internal partial class BulkCommandBuilder2
{
    #region Delete
    public void PrepareDelete(BulkBatch ctx, DbCommand command)
    {
        // The template is built only while DeleteSql is null or empty. Later calls skip straight
        // to the per-call substitution at the end of the method.
        if (string.IsNullOrEmpty(DeleteSql))
        {
            var bulk = ctx.Operation;

            // Output is needed when ForceOutput is set or when the context reports delete output
            // columns.
            bool hasOutput = bulk.ForceOutput || bulk.Context.HasDeleteOutput;
            // With OutputIdentity no row is deleted; a SELECT joins destination rows to staging
            // rows on the primary key and returns them. This path requires output, so it throws
            // when hasOutput is false.
            if (bulk.OutputIdentity)
            {
                if (!hasOutput)
                    throw new Exception(ExceptionMessage.GeneralException);

                // BuildMatchColumns must be substituted before the final Replace. That Replace
                // turns its "INSERTED." references into the joined "DestinationTable." alias,
                // since this SELECT has no OUTPUT clause to supply INSERTED.
                DeleteSql = @"
SELECT  @(Model.Action) AS [$action],
		StagingTable.ZZZ_Index,
		@(Model.Output)
FROM @(Model.DestinationTableName) AS DestinationTable @(IsLock) 
INNER JOIN (@(Model.StagingTable)
) AS StagingTable
ON @(Model.PrimaryKeyStagingJoin)
;"
                    .Replace("@(Model.Action)", "'INSERT'")
                    .Replace("@(Model.Output)", BuildMatchColumns(ctx))
                    .Replace("@(Model.PrimaryKeyStagingJoin)", BuildPrimaryKeyCondition(ctx))
                    .Replace("INSERTED.", "DestinationTable.");
            }
            else
            {
                // There are three shapes. A MERGE with an OUTPUT clause is used when output is
                // needed. A MERGE without OUTPUT is used when the schema asks for MERGE. Otherwise
                // a DELETE joined to staging is used, which takes the IsTablock hint instead of
                // IsLock.
                var sqlDelete = hasOutput
                        ? @"MERGE INTO @(Model.DestinationTableName) @(IsLock) AS DestinationTable
USING
(
@(Model.StagingTable)
) AS StagingTable
ON @(Model.PrimaryKeyStagingJoin)
WHEN MATCHED @(Model.RowNumberCondition) @(Model.ConcurrencyCondition) THEN
    DELETE
OUTPUT
    $action,
    StagingTable.ZZZ_Index,
    @(Model.OutputDeleted)
@(Model.OutputTable)
@(Model.QueryHint)
;"
                        : bulk.Context.InformationSchemaTable.UseMergeStatement
                            ? @"MERGE INTO @(Model.DestinationTableName) @(IsLock) AS DestinationTable
USING
(
@(Model.StagingTable)
) AS StagingTable
ON @(Model.PrimaryKeyStagingJoin)
WHEN MATCHED @(Model.RowNumberCondition) @(Model.ConcurrencyCondition) THEN
    DELETE
@(Model.QueryHint)
;"
                : @"DELETE DestinationTable
FROM @(Model.DestinationTableName) AS DestinationTable @(IsTablock)
INNER JOIN (@(Model.StagingTable)) AS StagingTable ON @(Model.PrimaryKeyStagingJoin) @(Model.RowNumberCondition) @(Model.ConcurrencyCondition)
@(Model.QueryHint)
;";

                // With EnableRowNumber, only staging rows numbered 1 can match. In the MERGE this
                // reads "WHEN MATCHED AND ZZZ_Row_Number = 1 ..."; in the DELETE form the same
                // text extends the ON join. A null QueryHint becomes empty text.
                sqlDelete = sqlDelete
                    .Replace("@(Model.PrimaryKeyStagingJoin)", BuildPrimaryKeyCondition(ctx))
                    .Replace("@(Model.ConcurrencyCondition)", BuildMatchCondition(ctx))
                    .Replace("@(Model.RowNumberCondition)", bulk.EnableRowNumber ? "AND ZZZ_Row_Number = 1 " : "")
                    .Replace("@(Model.QueryHint)", bulk.QueryHint ?? "");

                if (hasOutput)
                {
                    // The OutputDeleted placeholder exists only in the output template, so it is
                    // filled only here, before ResolveOutputTable receives the text.
                    sqlDelete = sqlDelete.Replace("@(Model.OutputDeleted)", BuildValueListWhenSet(ctx));
                    sqlDelete = ResolveOutputTable(ctx, sqlDelete, true, false, false);
                }

                DeleteSql = sqlDelete;
            }

            // The staging filter is applied to the cached template, so it wraps the staging source
            // before ApplyStagingSource expands it.
            if (!string.IsNullOrEmpty(ctx.Operation.DeleteStagingTableFilterFormula))
            {
                // With query filter parameters to bind, the whole source becomes the
                // @(Model.FormulaWhereFilter) placeholder. That placeholder is left for
                // ApplyStagingSource to fill.
                if (bulk.UsesQueryFilter && bulk.StagingTableFilterFormulaParameters.Count() > 0)
                {
                    DeleteSql = DeleteSql.Replace("@(Model.StagingTable)", "@(Model.FormulaWhereFilter)");
                }
                else
                {
                    // The formula is pasted in as SQL text, for example "Qty > 0" gives "... ) AS
                    // StagingTable WHERE Qty > 0". The inner @(Model.StagingTable) stays a
                    // placeholder for ApplyStagingSource.
                    var stagingFilter = @"SELECT * FROM  (
@(Model.StagingTable)
) AS StagingTable
WHERE @(Model.FormulaWhereFilter)".Replace("@(Model.FormulaWhereFilter)", ctx.Operation.DeleteStagingTableFilterFormula);
                    DeleteSql = DeleteSql.Replace("@(Model.StagingTable)", stagingFilter);
                }
            }
        }

        // ApplyStagingSource runs on every call with the current command, so the staging source
        // can differ per batch while the template stays cached.
        var sql = ApplyStagingSource(ctx, command, DeleteSql);
        // For a TableName of "dbo.Orders", the output table becomes "dbo.Ordersz" and the PK
        // variant becomes "dboOrdersz". A non-empty TableHintSql replaces both lock placeholders.
        // Otherwise UseTableLock gives HOLDLOCK for IsLock and TABLOCK for IsTablock, or nothing
        // when it is false.
        command.CommandText = sql.Replace("@(Model.DestinationTableName)", ctx.Operation.Context.TableName)
                            .Replace("@(Model.OutputTableName)", ctx.TableName + "z")
                            .Replace("@(Model.OutputTableNamePK)", ctx.TableName.Replace(".", "") + "z")
                            .Replace("@(IsLock)", string.IsNullOrEmpty(ctx.Operation.TableHintSql) ? (ctx.Operation.UseTableLock ? "WITH (HOLDLOCK)" : "") : ctx.Operation.TableHintSql)
                            .Replace("@(IsTablock)", string.IsNullOrEmpty(ctx.Operation.TableHintSql) ? (ctx.Operation.UseTableLock ? "WITH (TABLOCK)" : "") : ctx.Operation.TableHintSql);
    }
    #endregion

    #region Insert
    public void PrepareInsert(BulkBatch ctx, DbCommand command)
    {
        // As in PrepareDelete, the template is built once and reused while InsertSql is non-empty.
        if (string.IsNullOrEmpty(InsertSql))
        {
            var bulk = ctx.Operation;

            // Unlike delete, the insert output depends on the context's OutputColumns count.
            bool hasOutput = bulk.ForceOutput || bulk.Context.OutputColumns.Count > 0;
            if (bulk.OutputIdentity)
            {
                // This SELECT returns existing rows instead of inserting. Without output it
                // selects the constant 1, so only $action and ZZZ_Index carry data.
                InsertSql = @"
SELECT  @(Model.Action) AS [$action],
		StagingTable.ZZZ_Index,
		@(Model.Output)
FROM @(Model.DestinationTableName) AS DestinationTable @(IsLock) 
INNER JOIN (@(Model.StagingTable)
) AS StagingTable
ON @(Model.PrimaryKeyStagingJoin)
;"
                    .Replace("@(Model.Action)", "'INSERT'")
                    .Replace("@(Model.Output)", hasOutput ? BuildMatchColumns(ctx) : "1")
                    .Replace("@(Model.PrimaryKeyStagingJoin)", BuildPrimaryKeyCondition(ctx))
                    .Replace("INSERTED.", "DestinationTable.");
            }
            else
            {
                // Forcing output from unmodified rows only applies together with
                // InsertIfNotExists.
                var forceOutputFromUnmodifiedRow = bulk.ForceOutputFromUnmodifiedRow && bulk.InsertIfNotExists;
                var insertStagingNames = BuildKeyColumns(ctx);
                // The result is concatenated directly after "NOT MATCHED", ")" or "1 = 1", so a
                // non-empty value must carry its own leading space and AND.
                var notMatchedAnd = BuildNotMatchedCondition(ctx);
                string sqlInsert;

                if (hasOutput)
                {
                    // With no staging values to insert, "ON 1 = 2" never matches, so each staging
                    // row inserts one row of column defaults.
                    if (string.IsNullOrEmpty(insertStagingNames))
                    {
                        if (bulk.InsertIfNotExists)
                        {
                            sqlInsert = @"MERGE INTO @(Model.DestinationTableName) @(IsLock) AS DestinationTable
USING
(
@(Model.StagingTable)
) AS StagingTable
ON 1 = 2
WHEN NOT MATCHED AND NOT EXISTS
( SELECT 1
FROM @(Model.DestinationTableName) AS DestinationTable @(IsTablock)
WHERE @(Model.PrimaryKeyStagingJoin) )@(Model.NotMatchedAnd) THEN
    INSERT DEFAULT VALUES
OUTPUT
    $action,
    StagingTable.ZZZ_Index,
    @(Model.OutputInserted)
@(Model.OutputTable)
;";
                        }
                        else
                        {
                            sqlInsert = @"MERGE INTO @(Model.DestinationTableName) @(IsLock) AS DestinationTable
USING
(
@(Model.StagingTable)
) AS StagingTable
ON 1 = 2
WHEN NOT MATCHED THEN
    INSERT DEFAULT VALUES
OUTPUT
    $action,
    StagingTable.ZZZ_Index,
    @(Model.OutputInserted)
@(Model.OutputTable)
;";
                        }
                    }
                    else
                    {
                        if (forceOutputFromUnmodifiedRow)
                        {
                            // The no-op UPDATE only assigns a local variable. Rows that already
                            // exist still pass through the MERGE and reach OUTPUT, but no column
                            // changes.
                            sqlInsert = @"DECLARE @isForceOutputFromUnmodifiedRow INT;
MERGE INTO @(Model.DestinationTableName) @(IsLock) AS DestinationTable
USING
(
@(Model.StagingTable)
) AS StagingTable
ON @(Model.PrimaryKeyStagingJoin)
WHEN MATCHED THEN
UPDATE SET @isForceOutputFromUnmodifiedRow = NULL
WHEN NOT MATCHED@(Model.NotMatchedAnd) THEN
    INSERT ( @(Model.InsertColumnNames) )
    VALUES ( @(Model.InsertStagingNames) )
OUTPUT
    $action,
    StagingTable.ZZZ_Index,
    @(Model.OutputInserted)
@(Model.OutputTable)
@(Model.QueryHint)
;";
                        }
                        else
                        {
                            sqlInsert = @"MERGE INTO @(Model.DestinationTableName) @(IsLock) AS DestinationTable
USING
(
@(Model.StagingTable)
) AS StagingTable
ON @(Model.PrimaryKeyStagingJoin)
WHEN NOT MATCHED@(Model.NotMatchedAnd) THEN
    INSERT ( @(Model.InsertColumnNames) )
    VALUES ( @(Model.InsertStagingNames) )
OUTPUT
    $action,
    StagingTable.ZZZ_Index,
    @(Model.OutputInserted)
@(Model.OutputTable)
@(Model.QueryHint)
;";
                        }
                    }
                }
                else
                {
                    if (string.IsNullOrEmpty(insertStagingNames))
                    {
                        if (bulk.InsertIfNotExists)
                        {
                            sqlInsert = @"MERGE INTO @(Model.DestinationTableName) @(IsLock) AS DestinationTable
USING
(
@(Model.StagingTable)
) AS StagingTable
ON 1 = 2
WHEN NOT MATCHED AND NOT EXISTS
( SELECT 1
FROM @(Model.DestinationTableName) AS DestinationTable @(IsTablock)
WHERE @(Model.PrimaryKeyStagingJoin) )@(Model.NotMatchedAnd) THEN
    INSERT DEFAULT VALUES
;";
                        }
                        else
                        {
                            sqlInsert = @"MERGE INTO @(Model.DestinationTableName) @(IsLock) AS DestinationTable
USING
(
@(Model.StagingTable)
) AS StagingTable
ON 1 = 2
WHEN NOT MATCHED THEN
    INSERT DEFAULT VALUES
;";
                        }
                    }
                    else if (bulk.Context.InformationSchemaTable.UseMergeStatement || !string.IsNullOrEmpty(ctx.Operation.InsertNotMatchedAndFormula))
                    {
                        sqlInsert = @"MERGE INTO @(Model.DestinationTableName) @(IsLock) AS DestinationTable
USING
(
@(Model.StagingTable)
) AS StagingTable
ON @(Model.PrimaryKeyStagingJoin)
WHEN NOT MATCHED@(Model.NotMatchedAnd) THEN
    INSERT ( @(Model.InsertColumnNames) )
    VALUES ( @(Model.InsertStagingNames) )
@(Model.QueryHint)
;";
                    }
                    else
                    {
                        if (bulk.InsertIfNotExists)
                        {
                            sqlInsert = @"INSERT INTO @(Model.DestinationTableName) @(IsTablock)
( @(Model.InsertColumnNames) )
SELECT @(Model.InsertStagingNames)  
FROM (@(Model.StagingTable)) AS StagingTable 
WHERE NOT EXISTS
( SELECT 1
FROM @(Model.DestinationTableName) AS DestinationTable @(IsTablock)
WHERE @(Model.PrimaryKeyStagingJoin) )@(Model.NotMatchedAnd)
;";
                        }
                        else if (!string.IsNullOrEmpty(notMatchedAnd))
                        {
                            // "WHERE 1 = 1" gives notMatchedAnd, which starts with its own AND, a
                            // clause to extend.
                            sqlInsert = @"INSERT INTO @(Model.DestinationTableName) @(IsTablock)
( @(Model.InsertColumnNames) )
SELECT @(Model.InsertStagingNames)  
FROM (@(Model.StagingTable)) AS StagingTable  
WHERE 1 = 1@(Model.NotMatchedAnd)  
;";
                        }
                        else
                        {
                            sqlInsert = @"INSERT INTO @(Model.DestinationTableName) @(IsTablock)
( @(Model.InsertColumnNames) )
SELECT @(Model.InsertStagingNames)  
FROM (@(Model.StagingTable)) AS StagingTable   
;";
                        }
                    }
                }

                // Without InsertIfNotExists, the join uses InsertPrimaryKeyAndFormula or the
                // default "1 = 2". With "1 = 2" no staging row ever matches, so every row is
                // inserted. With InsertIfNotExists, the real primary key condition is used
                // instead.
                var primaryKeyAndFormula = "1 = 2";
                if (!string.IsNullOrEmpty(ctx.Operation.InsertPrimaryKeyAndFormula))
                    primaryKeyAndFormula = ctx.Operation.InsertPrimaryKeyAndFormula;

                sqlInsert = sqlInsert
                    .Replace("@(Model.InsertColumnNames)", BuildInsertColumns(ctx))
                    .Replace("@(Model.PrimaryKeyStagingJoin)", bulk.InsertIfNotExists ? BuildPrimaryKeyCondition(ctx) : primaryKeyAndFormula)
                    .Replace("@(Model.InsertStagingNames)", insertStagingNames)
                    .Replace("@(Model.NotMatchedAnd)", notMatchedAnd)
                    .Replace("@(Model.QueryHint)", bulk.QueryHint ?? "");

                if (hasOutput)
                {
                    // Inserted output columns are filled before ResolveOutputTable handles the
                    // output table placeholder.
                    sqlInsert = sqlInsert.Replace("@(Model.OutputInserted)", BuildMatchColumns(ctx));
                    sqlInsert = ResolveOutputTable(ctx, sqlInsert, false, true, false);
                }

                // IDENTITY_INSERT is wrapped around the statement only when the table has an
                // identity column. Its table name placeholder is resolved with the others at the
                // end. Because this runs only while building, ctx.IsRunning is set on the building
                // call alone.
                if (ctx.Operation.InsertKeepIdentity)
                {
                    if (ctx.Operation.Context.InformationSchemaTable.IdentityColumn != null)
                    {
                        string SETIDENTITYINSERTON = "SET IDENTITY_INSERT @(Model.DestinationTableName) ON;";
                        string SETIDENTITYINSERTOFF = "SET IDENTITY_INSERT @(Model.DestinationTableName) OFF;";

                        sqlInsert = SETIDENTITYINSERTON + Environment.NewLine + sqlInsert + Environment.NewLine + SETIDENTITYINSERTOFF;
                        ctx.IsRunning = true;
                    }
                }

                InsertSql = sqlInsert;
            }

            // This is the same staging filter rule as in PrepareDelete, applied to the cached
            // insert template.
            if (!string.IsNullOrEmpty(ctx.Operation.InsertStagingTableFilterFormula))
            {
                if (bulk.UsesQueryFilter && bulk.StagingTableFilterFormulaParameters.Count() > 0)
                {
                    InsertSql = InsertSql.Replace("@(Model.StagingTable)", "@(Model.FormulaWhereFilter)");
                }
                else
                {
                    var stagingFilter = @"SELECT * FROM  (
@(Model.StagingTable)
) AS StagingTable
WHERE @(Model.FormulaWhereFilter)".Replace("@(Model.FormulaWhereFilter)", ctx.Operation.InsertStagingTableFilterFormula);
                    InsertSql = InsertSql.Replace("@(Model.StagingTable)", stagingFilter);
                }
            }
        }

        var sql = ApplyStagingSource(ctx, command, InsertSql);

        // The final substitutions match PrepareDelete and run on every call, after
        // ApplyStagingSource.
        command.CommandText = sql.Replace("@(Model.DestinationTableName)", ctx.Operation.Context.TableName)
                            .Replace("@(Model.OutputTableName)", ctx.TableName + "z")
                            .Replace("@(Model.OutputTableNamePK)", ctx.TableName.Replace(".", "") + "z")
                            .Replace("@(IsLock)", string.IsNullOrEmpty(ctx.Operation.TableHintSql) ? (ctx.Operation.UseTableLock ? "WITH (HOLDLOCK)" : "") : ctx.Operation.TableHintSql)
                            .Replace("@(IsTablock)", string.IsNullOrEmpty(ctx.Operation.TableHintSql) ? (ctx.Operation.UseTableLock ? "WITH (TABLOCK)" : "") : ctx.Operation.TableHintSql);
    }
    #endregion
}
