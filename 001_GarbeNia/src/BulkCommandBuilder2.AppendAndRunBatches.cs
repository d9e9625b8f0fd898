/*
 * Builds T-SQL for bulk batches by filling string templates: each @(Model.X) placeholder is
 * swapped by Replace for table names, join conditions from helper methods, lock hints and user
 * formulas, and ApplyStagingSource fills the staging source. The delete, synchronize-delete and
 * temporary-table methods add to CommandText with +=, so the order in which they are called sets
 * the order of the statements. PrepareMergeCommand instead overwrites CommandText and caches its
 * unresolved template in PendingCommandText. The Run methods pass each batch to ExecuteByMode,
 * which chooses between AddParameters, filling named parameters row by row from batch.Destination,
 * and BindRangeStart.
 */
using System;
using System.Linq;
using GarbeNia;

internal partial class BulkCommandBuilder2
{
    public void AppendDelete(BulkBatch batch, System.Data.Common.DbCommand command)
    {
        var operation = batch.Operation;

        // A subset applies when subset columns exist or a subset key formula is set. The subset
        // template then limits the result to destination rows that some staging row also matches
        // on the subset condition, so rows outside the staged subset are never listed.
        var hasSubset = operation.Context.SubsetColumns.Count > 0 || (!string.IsNullOrEmpty(operation.ColumnSynchronizeDeleteKeySubsetFormula));
        // Both templates are a SELECT that only lists the destination rows that have no staging
        // row with a matching primary key; nothing is deleted here. Each listed row is tagged
        // 'DELETE' with ZZZ_Index -1.
        var template = hasSubset
            ? @"SELECT
    'DELETE' AS [$action],
    -1 AS ZZZ_Index,
    @(Model.OutputDeleted)
FROM @(Model.DestinationTableName) AS DestinationTable @(IsLock) 
WHERE NOT EXISTS (SELECT 1 FROM (
@(Model.StagingTable)
) AS StagingTable 
WHERE @(Model.PrimaryKeyStagingJoin))
AND EXISTS (SELECT 1 FROM (
@(Model.StagingTable)
) AS StagingTable 
WHERE @(Model.PrimaryKeyStagingJoinSubset))
@(Model.DestinationTableFilterFormula)
;"
            : @"SELECT
    'DELETE' AS [$action],
    -1 AS ZZZ_Index,
    @(Model.OutputDeleted)
FROM @(Model.DestinationTableName) AS DestinationTable @(IsLock)
WHERE NOT EXISTS (SELECT 1 FROM (
@(Model.StagingTable)
) AS StagingTable 
WHERE @(Model.PrimaryKeyStagingJoin))
@(Model.DestinationTableFilterFormula)
;";

        // The filter formula is wrapped as " AND ( formula )", so it extends the WHERE clause.
        // With the formula empty the placeholder becomes "". The table hint wins over
        // UseTableLock, which adds WITH (HOLDLOCK).
        var sql = template
                .Replace("@(Model.DestinationTableName)", operation.Context.TableName)
                .Replace("@(Model.PrimaryKeyStagingJoin)", BuildPrimaryKeyCondition(batch))
                .Replace("@(Model.BatchSize)", operation.Context.BatchSize.ToString())
                .Replace("@(IsLock)", !string.IsNullOrEmpty(batch.Operation.TableHintSql) ? batch.Operation.TableHintSql : (batch.Operation.UseTableLock ? "WITH (HOLDLOCK)" : ""))
                .Replace("@(Model.DestinationTableFilterFormula)", string.IsNullOrEmpty(operation.SynchronizeDeleteDestinationTableFilterFormula) ? "" : " AND ( " + operation.SynchronizeDeleteDestinationTableFilterFormula + " )");

        if (hasSubset)
        {
            // The subset placeholder appears only in the subset template, so this runs only in
            // that case.
            sql = sql.Replace("@(Model.PrimaryKeyStagingJoinSubset)", BuildSourceKeyCondition(batch));
        }

        // The OutputDeleted placeholder is still unresolved when the staging source is applied. It
        // is filled only after that, just as the text is appended to any SQL already in the
        // command.
        sql = ApplyStagingSource(batch, command, sql);
        command.CommandText += sql.Replace("@(Model.OutputDeleted)", BuildValueList(batch));
    }

    public void AppendSynchronizeDelete(BulkBatch batch, System.Data.Common.DbCommand command)
    {
        var operation = batch.Operation;
        // A non-empty soft-delete formula turns the removal into an UPDATE that applies the
        // formula. Output is produced only when it is forced and the context has not disabled it.
        var isSoftDelete = !string.IsNullOrEmpty(batch.Operation.SynchronizeSoftDeleteFormula);
        var mark_as_deleted = operation.ForceOutput && !operation.Context.IsOutputDisabled;

        var context = operation.Context;

        string sql = null;

        var hasSubset = context.SubsetColumns.Count > 0 || (!string.IsNullOrEmpty(operation.ColumnSynchronizeDeleteKeySubsetFormula));

        if (isSoftDelete)
        {
            // Soft delete with output uses MERGE WHEN NOT MATCHED BY SOURCE THEN UPDATE, because
            // only MERGE can OUTPUT both the old and new values. Without output, a plain UPDATE
            // with NOT EXISTS picks the same rows.
            sql = hasSubset
            ? (mark_as_deleted
            ? @"MERGE INTO @(Model.DestinationTableName) @(IsLock) AS DestinationTable
USING
(
@(Model.StagingTable)
) AS StagingTable
ON @(Model.PrimaryKeyStagingJoin)
WHEN NOT MATCHED BY SOURCE 
AND EXISTS (SELECT 1 FROM (@(Model.StagingTable)) AS StagingTable WHERE @(Model.PrimaryKeyStagingJoinSubset)) @(Model.DestinationTableFilterFormula)
THEN
    UPDATE
    SET     @(Model.Formula)
OUTPUT
    'SOFTDELETE' AS [$action],
    -1 AS ZZZ_Index,
    @(Model.OutputDeleted),
    @(Model.OutputInserted)
@(Model.OutputTable)
@(Model.QueryHint)
;"
            : @"UPDATE DestinationTable @(IsLock) 
SET @(Model.Formula)
FROM @(Model.DestinationTableName) AS DestinationTable
WHERE NOT EXISTS (SELECT 1 FROM (
@(Model.StagingTable)
) AS StagingTable 
WHERE @(Model.PrimaryKeyStagingJoin))
AND EXISTS (SELECT 1 FROM (
@(Model.StagingTable)
) AS StagingTable 
WHERE @(Model.PrimaryKeyStagingJoinSubset))
@(Model.DestinationTableFilterFormula)
;")
            : (
            mark_as_deleted
            ? @"MERGE INTO @(Model.DestinationTableName) @(IsLock) AS DestinationTable
USING
(
@(Model.StagingTable)
) AS StagingTable
ON @(Model.PrimaryKeyStagingJoin)
WHEN NOT MATCHED BY SOURCE @(Model.DestinationTableFilterFormula) THEN
    UPDATE
    SET     @(Model.Formula)
OUTPUT
    'SOFTDELETE' AS [$action], 
    -1 AS ZZZ_Index,
    @(Model.OutputDeleted),
    @(Model.OutputInserted)
@(Model.OutputTable)
@(Model.QueryHint)
;"
            : @"UPDATE DestinationTable @(IsLock) 
SET @(Model.Formula)
FROM @(Model.DestinationTableName) AS DestinationTable
WHERE NOT EXISTS (SELECT 1 FROM (
@(Model.StagingTable)
) AS StagingTable 
WHERE @(Model.PrimaryKeyStagingJoin))
@(Model.DestinationTableFilterFormula)
;");
        }
        else
        {
            // A hard delete removes at most BatchSize rows per statement: with BatchSize 1000 the
            // text becomes DELETE TOP (1000). Only the output variants add an OUTPUT clause that
            // tags rows 'DELETE' with ZZZ_Index -1.
            sql = hasSubset
            ? (mark_as_deleted
            ? @"DELETE TOP (@(Model.BatchSize)) FROM DestinationTable @(IsLock) 
OUTPUT
    'DELETE' AS [$action],
    -1 AS ZZZ_Index,
    @(Model.OutputDeleted)
@(Model.OutputTable)
FROM @(Model.DestinationTableName) AS DestinationTable
WHERE NOT EXISTS (SELECT 1 FROM (
@(Model.StagingTable)
) AS StagingTable 
WHERE @(Model.PrimaryKeyStagingJoin))
AND EXISTS (SELECT 1 FROM (
@(Model.StagingTable)
) AS StagingTable 
WHERE @(Model.PrimaryKeyStagingJoinSubset))
@(Model.DestinationTableFilterFormula)
;"
            : @"DELETE TOP (@(Model.BatchSize)) FROM DestinationTable @(IsLock) 
FROM @(Model.DestinationTableName) AS DestinationTable
WHERE NOT EXISTS (SELECT 1 FROM (
@(Model.StagingTable)
) AS StagingTable
WHERE @(Model.PrimaryKeyStagingJoin))
AND EXISTS (SELECT 1 FROM (
@(Model.StagingTable)
) AS StagingTable
WHERE @(Model.PrimaryKeyStagingJoinSubset))
@(Model.DestinationTableFilterFormula)
;")
            : (
            mark_as_deleted
            ? @"DELETE TOP (@(Model.BatchSize)) FROM DestinationTable @(IsLock)
OUTPUT
    'DELETE' AS [$action],
    -1 AS ZZZ_Index,
    @(Model.OutputDeleted)
@(Model.OutputTable)
FROM @(Model.DestinationTableName) AS DestinationTable
WHERE NOT EXISTS (SELECT 1 FROM (
@(Model.StagingTable)
) AS StagingTable 
WHERE @(Model.PrimaryKeyStagingJoin))
@(Model.DestinationTableFilterFormula)
;"
            : @"DELETE TOP (@(Model.BatchSize)) FROM DestinationTable @(IsLock) 
FROM @(Model.DestinationTableName) AS DestinationTable
WHERE NOT EXISTS (SELECT 1 FROM (
@(Model.StagingTable)
) AS StagingTable 
WHERE @(Model.PrimaryKeyStagingJoin))
@(Model.DestinationTableFilterFormula)
;");
        }

        // For Synchronize, the extra formula narrows what counts as a match. With a join "A.Id =
        // B.Id" and formula "F", the result is "A.Id = B.Id AND ( F )". A destination row whose
        // key matches but fails F therefore counts as unmatched and is removed.
        var DestinationTableJoinStatement = BuildPrimaryKeyCondition(batch);
        if (operation.ActionType == BulkOperationActionType.Synchronize)
        {
            if (!string.IsNullOrEmpty(batch.Operation.SynchronizePrimaryKeyAndFormulaDelete))
            {
                DestinationTableJoinStatement += " AND ( " + batch.Operation.SynchronizePrimaryKeyAndFormulaDelete + " )";
            }
        }

        if (isSoftDelete)
        {
            // Only the soft-delete templates contain the Formula placeholder.
            sql = sql.Replace("@(Model.Formula)", batch.Operation.SynchronizeSoftDeleteFormula);
        }

        // The filter becomes " AND ( formula )". That text is valid both after a WHERE condition
        // and directly after WHEN NOT MATCHED BY SOURCE in the MERGE templates. QueryHint appears
        // only in the MERGE templates, so for the others this replacement has no effect.
        sql = sql.Replace("@(Model.DestinationTableName)", operation.Context.TableName)
                .Replace("@(Model.PrimaryKeyStagingJoin)", DestinationTableJoinStatement)
                .Replace("@(Model.BatchSize)", operation.Context.BatchSize.ToString())
                .Replace("@(IsLock)", !string.IsNullOrEmpty(batch.Operation.TableHintSql) ? batch.Operation.TableHintSql : (batch.Operation.UseTableLock ? "WITH (HOLDLOCK)" : ""))
                .Replace("@(Model.DestinationTableFilterFormula)", string.IsNullOrEmpty(operation.SynchronizeDeleteDestinationTableFilterFormula) ? "" : " AND ( " + operation.SynchronizeDeleteDestinationTableFilterFormula + " )")
                .Replace("@(Model.QueryHint)", operation.QueryHintSql ?? "");

        if (hasSubset)
        {
            sql = sql.Replace("@(Model.PrimaryKeyStagingJoinSubset)", BuildSourceKeyCondition(batch));
        }
        sql = ApplyStagingSource(batch, command, sql);

        // Only the templates chosen when output is on contain the OutputDeleted and OutputTable
        // placeholders. OutputInserted appears only in the soft-delete MERGE, so it is resolved
        // just in that case.
        if (mark_as_deleted)
        {
            sql = sql.Replace("@(Model.OutputDeleted)", BuildValueListWhenSet(batch));
            if (isSoftDelete)
            {
                sql = sql.Replace("@(Model.OutputInserted)", BuildMatchColumns(batch));
            }
            sql = ResolveOutputTable(batch, sql, true, false, true);
        }
        command.CommandText += sql;
    }

    public void AppendCreateTemporaryTable(BulkBatch batch, System.Data.Common.DbCommand command)
    {
        // With no encrypted column, SELECT TOP 0 INTO creates an empty table. Joining on 1 = 2
        // never matches and TOP 0 returns no rows, so only the column shapes of the selected list
        // are copied. Those include the ZZZ_Index column that comes from the one-row derived table
        // A.
        if (!batch.Operation.HasColumnEncrypted)
        {
            var createSql = "SELECT TOP 0 @(Model.TemporaryColumnNames) INTO @(Model.TemporaryTableName) FROM (SELECT 1 AS ZZZ_Index) AS A LEFT JOIN @(Model.DestinationTableName) AS B ON 1 = 2;"
        .Replace("@(Model.TemporaryTableName)", batch.TableName)
        .Replace("@(Model.TemporaryColumnNames)", BuildColumnList(batch))
        .Replace("@(Model.DestinationTableName)", batch.Operation.Context.TableName)
        ;
            command.CommandText += createSql;
        }
        else
        {
            // With encrypted columns, the table is declared explicitly from BuildColumnListCopy
            // instead of being derived by SELECT INTO.
            string template;
            if (!batch.Operation.Context.InformationSchemaTable.IsSqlAzure)
            {
                if (!batch.Operation.Context.InformationSchemaTable.UseTableVariable)
                {
                    // The clustered index on ZZZ_Index is added only when neither setting disables
                    // it and neither the command's transaction nor the ambient System.Transactions
                    // transaction uses Snapshot isolation. If any one of these checks fails, the
                    // table is created without an index.
                    if (!batch.Operation.DisableTemporaryTableClusteredIndex
                        && (command.Transaction == null || command.Transaction.IsolationLevel != System.Data.IsolationLevel.Snapshot)
                        && (System.Transactions.Transaction.Current == null || System.Transactions.Transaction.Current.IsolationLevel != System.Transactions.IsolationLevel.Snapshot)
                        && !batch.Operation.DisableTemporaryTableIndex)
                    {
                        template = "CREATE TABLE @(Model.TemporaryTableName) ( @(Model.TemporaryTableColumnCreate) )\r\n\r\nCREATE CLUSTERED INDEX [INDEX_@(Model.IndexName)] ON @(Model.TemporaryTableName) (ZZZ_Index ASC);";
                    }
                    else
                    {
                        template = "CREATE TABLE @(Model.TemporaryTableName) ( @(Model.TemporaryTableColumnCreate) );";
                    }
                }
                else
                {
                    // "@@(Model.TemporaryTableName)" becomes "@" plus the table name, which
                    // declares a table variable. SELECT * INTO then copies its column layout into
                    // the named table.
                    template = "DECLARE @@(Model.TemporaryTableName) TABLE ( @(Model.TemporaryTableColumnCreate) ); SELECT * INTO @(Model.TemporaryTableName) FROM @@(Model.TemporaryTableName);";
                }
            }
            else
            {
                // The Azure branch always builds the clustered key on ZZZ_Index into CREATE TABLE
                // as a primary key constraint.
                template = "CREATE TABLE @(Model.TemporaryTableName) ( @(Model.TemporaryTableColumnCreate) CONSTRAINT [PK_@(Model.TemporaryTableNamePK)] PRIMARY KEY CLUSTERED ( ZZZ_Index ASC) );";
            }

            // Dots and brackets are stripped so the name can sit inside a bracketed constraint or
            // index name. For example, "[dbo].[#Temp]" becomes "dbo#Temp".
            var temporaryTableNamePK = batch.TableName.Replace(".", "").Replace("[", "").Replace("]", "");

            var sql = template
            .Replace("@(Model.TemporaryTableName)", batch.TableName)
            .Replace("@(Model.TemporaryTableNamePK)", temporaryTableNamePK)
            .Replace("@(Model.TemporaryTableColumnCreate)", BuildColumnListCopy(batch))
            .Replace("@(Model.IndexName)", temporaryTableNamePK)
            ;
            command.CommandText += sql;
        }

        // Extra SQL from the operation is appended after two line breaks. Any temporary table
        // placeholder in it is resolved to this batch's table name.
        if (!string.IsNullOrEmpty(batch.Operation.TemporaryTableAppendSql))
        {
            command.CommandText += System.Environment.NewLine;
            command.CommandText += System.Environment.NewLine;
            command.CommandText += batch.Operation.TemporaryTableAppendSql.Replace("@(Model.TemporaryTableName)", batch.TableName);
        }
    }

    public void AppendDropTemporaryTable(BulkBatch batch, System.Data.Common.DbCommand command)
    {
        // When the operation names its own temporary table and has not asked for it to be dropped,
        // only its rows are deleted, so the table survives for reuse. In every other case it is
        // dropped.
        var template = (!string.IsNullOrEmpty(batch.Operation.TemporaryTableName) && !batch.Operation.DropTemporaryTable)
        ? "DELETE FROM @(Model.TemporaryTableName);"
        : @"DROP TABLE @(Model.TemporaryTableName);";

        var sql = template.Replace("@(Model.TemporaryTableName)", batch.TableName);
        command.CommandText += sql;
    }

    public void PrepareMergeCommand(BulkBatch batch, System.Data.Common.DbCommand command)
    {
        // The template is built only while PendingCommandText is empty. After that, each call
        // reuses the cached text without rebuilding it. The cached text keeps the staging,
        // table-name and lock placeholders, which are resolved per call below.
        if (string.IsNullOrEmpty(PendingCommandText))
        {
            var operation = batch.Operation;

            // Output is needed when it is forced or when any output columns are configured.
            var hasOutput = operation.ForceOutput || operation.Context.OutputColumns.Count > 0;
            if (operation.UseSelectForExisting)
            {
                // This SELECT only reads the existing rows that match staging rows, tagging each
                // one 'INSERT' with its staging ZZZ_Index; it changes nothing. When no output is
                // needed, the column list is just "1". Rewriting "INSERTED." to
                // "DestinationTable." points any INSERTED-prefixed column references at the joined
                // destination alias, since a plain SELECT has no INSERTED rows.
                var selectSql = @"
SELECT  @(Model.Action) AS [$action],
		StagingTable.ZZZ_Index,
		@(Model.Output)
FROM @(Model.DestinationTableName) AS DestinationTable @(IsLock) 
INNER JOIN (@(Model.StagingTable)
) AS StagingTable
ON @(Model.PrimaryKeyStagingJoin)
;"
                .Replace("@(Model.Action)", "'INSERT'")
                .Replace("@(Model.Output)", hasOutput ? BuildMatchColumns(batch) : "1")
                .Replace("@(Model.PrimaryKeyStagingJoin)", BuildPrimaryKeyCondition(batch))
                .Replace("INSERTED.", "DestinationTable.");

                PendingCommandText = selectSql;
            }
            else
            {
                // With output, a MERGE with an OUTPUT clause is used. On Azure SQL Data Warehouse,
                // a MERGE without OUTPUT is used. Otherwise an UPDATE ... FROM join is used; its
                // lock placeholder resolves to TABLOCK rather than HOLDLOCK.
                var template =
hasOutput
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
: operation.Context.InformationSchemaTable.IsSqlAzureDw ? @"MERGE INTO @(Model.DestinationTableName) @(IsLock) AS DestinationTable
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


                var sql = template
                    .Replace("@(Model.PrimaryKeyStagingJoin)", BuildPrimaryKeyCondition(batch))
                    .Replace("@(Model.ConcurrencyCondition)", BuildMatchCondition(batch))
                    .Replace("@(Model.UpdateSetStagingNames)", BuildComputedColumnList(batch))
                    .Replace("@(Model.RowNumberCondition)", operation.EnableRowNumber ? "AND ZZZ_Row_Number = 1 " : "")
                    .Replace("@(Model.QueryHint)", operation.QueryHintSql ?? "");

                if (hasOutput)
                {
                    sql = sql.Replace("@(Model.OutputDeleted)", BuildValueListWhenSet(batch));
                    sql = sql.Replace("@(Model.OutputInserted)", BuildMatchColumns(batch));
                    sql = ResolveOutputTable(batch, sql, true, true, false);
                }

                PendingCommandText = sql;
            }

            if (!string.IsNullOrEmpty(batch.Operation.UpdateStagingTableFilterFormula))
            {
                if (operation.UsesQueryFilter && operation.StagingTableFilterFormulaParameters.Count() > 0)
                {
                    // When query filter parameters exist, the staging source is swapped for the
                    // filter placeholder itself. The later staging-source step then fills it in.
                    PendingCommandText = PendingCommandText.Replace("@(Model.StagingTable)", "@(Model.FormulaWhereFilter)");
                }
                else
                {
                    // Replace swaps every StagingTable placeholder for this wrapper. The wrapper's
                    // own inner placeholder is left for ApplyStagingSource to fill when the
                    // command text is resolved below.
                    const string filterTemplate = @"SELECT * FROM  (
@(Model.StagingTable)
) AS StagingTable
WHERE @(Model.FormulaWhereFilter)";
                    var filter = filterTemplate.Replace("@(Model.FormulaWhereFilter)", batch.Operation.UpdateStagingTableFilterFormula);
                    PendingCommandText = PendingCommandText.Replace("@(Model.StagingTable)", filter);
                }
            }
        }

        // This assigns CommandText instead of appending to it. The output table name is the batch
        // table name plus "z", and the PK variant also drops the dots: "#Temp" gives "#Tempz" for
        // both.
        command.CommandText = ApplyStagingSource(batch, command, PendingCommandText)
        .Replace("@(Model.DestinationTableName)", batch.Operation.Context.TableName)
        .Replace("@(Model.OutputTableName)", batch.TableName + "z")
        .Replace("@(Model.OutputTableNamePK)", batch.TableName.Replace(".", "") + "z")
        .Replace("@(IsLock)", !string.IsNullOrEmpty(batch.Operation.TableHintSql) ? batch.Operation.TableHintSql : (batch.Operation.UseTableLock ? "WITH (HOLDLOCK)" : ""))
        .Replace("@(IsTablock)", !string.IsNullOrEmpty(batch.Operation.TableHintSql) ? batch.Operation.TableHintSql : (batch.Operation.UseTableLock ? "WITH (TABLOCK)" : ""))
        ;
    }

    public void RunInsertBatch(BulkBatch batch, System.Data.Common.DbCommand command)
    {
        // The insert, merge and update runners all delegate to ExecuteByMode in the same way.
        ExecuteByMode(batch, command);
    }

    public void RunMergeBatch(BulkBatch batch, System.Data.Common.DbCommand command)
    {
        ExecuteByMode(batch, command);
    }

    public void RunUpdateBatch(BulkBatch batch, System.Data.Common.DbCommand command)
    {
        ExecuteByMode(batch, command);
    }

    public void ExecuteByMode(BulkBatch batch, System.Data.Common.DbCommand command)
    {
        // Batches whose Options is ColumnKind.Direct get their parameter values set row by row.
        // All other batches go to BindRangeStart.
        if (batch.Options == ColumnKind.Direct)
        {
            AddParameters(batch, command);
        }
        else
        {
            BindRangeStart(batch, command);
        }
    }

    public void AddParameters(BulkBatch batch, System.Data.Common.DbCommand command)
    {
        var operation = batch.Operation;

        // Deletes bind only the key columns: the delete keys when any are set, otherwise the
        // primary key. Other actions bind every column. A column's position in this list becomes
        // the index part of its parameter name.
        var columns = (batch.Operation.ActionType == BulkOperationActionType.Delete)
        ? operation.Context.DeleteKeyColumns.Count > 0 ? operation.Context.DeleteKeyColumns : operation.Context.PrimaryKeyColumns
        : operation.Context.AllColumns;

        RetryPolicy.ReinforceReadOnlyProperty(operation, columns);


        // This covers rows RowCount through BatchNumber inclusive, moving Destination forward once
        // per row. The parameters are only looked up by name and never added here, so the command
        // must already hold one for each generated name.
        for (var row = batch.RowCount; row <= batch.BatchNumber; row++)
        {
            batch.Destination.MoveNext();
            for (var index = 0; index < columns.Count; index++)
            {
                var column = columns[index];
                // With RowCount 5, row 7, column index 2, prefix "p" and an empty suffix, the name
                // is "@p2_2" when the row is relative and "@p7_2" when UseAbsoluteParameterIndex
                // is set.
                var rowPart = (batch.Operation.UseAbsoluteParameterIndex ? row : row - batch.RowCount) + "_";
                var nameParts = new object[] { "@", batch.Operation.CommandParameterPrefix, rowPart, index, batch.Operation.CommandParameterSuffix };

                var parameterName = string.Concat(nameParts);

                var value = batch.Destination.GetValue(column.Binding);

                if (value != null)
                {
                    // For NetTopologySuite geometry values, the parameter's DB type is reset and
                    // its type name cleared before the value is converted. The converter is told
                    // whether the column's UDT type name is "geography", ignoring case.
                    if (value.GetType().FullName.StartsWith("NetTopologySuite.Geometries."))
                    {
                        {
                            var parameter = command.Parameters[parameterName];

                            ParameterBinding.SetDbType(parameter, 21);

                            ParameterBinding.SetTypeName(parameter, null);
                        }

                        value = GeographyConverter.Convert(value, string.Equals(column.Column.UdtTypeName, "geography", StringComparison.OrdinalIgnoreCase));
                    }
                }

                // This block runs only when AutoTruncate is explicitly false; when it is null,
                // sizes are left alone. It applies to character columns only.
                if (operation.AutoTruncate != null && !operation.AutoTruncate.Value)
                {
                    var sqlDbType = (System.Data.SqlDbType)column.Column.DbType;
                    if (sqlDbType == System.Data.SqlDbType.VarChar || sqlDbType == System.Data.SqlDbType.NVarChar || sqlDbType == System.Data.SqlDbType.NChar || sqlDbType == System.Data.SqlDbType.Char)
                    {
                        var size = column.Column.Size;
                        // A size of -1 is copied through unchanged. A null or DBNull value keeps
                        // the declared size.
                        if (size == -1)
                        {
                            command.Parameters[parameterName].Size = size;
                        }
                        else
                        {
                            value ??= System.DBNull.Value;
                            if (value == System.DBNull.Value)
                            {
                                command.Parameters[parameterName].Size = size;
                            }
                            else
                            {
                                if (value is System.Array array)
                                {
                                    // The size grows to fit the value and never shrinks below the
                                    // column size. For example, a declared size of 10 and a
                                    // 12-character string give a size of 12, so the value is not
                                    // cut short by the parameter size.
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
                }
                // Any null still left is sent as DBNull.Value.
                command.Parameters[parameterName].Value = value ?? System.DBNull.Value;
            }
        }
    }
}
