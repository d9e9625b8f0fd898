/*
 * Builds T-SQL text for the staging, delete, synchronize and temporary-table steps of a bulk
 * operation and appends it to a DbCommand. BuildStagingSql turns each row in the
 * CurrentIndex..MaxIndex range into a parameterised SELECT joined with UNION ALL.
 * BuildStagingRangeSql instead reads an index range back from the temporary table. Either result
 * fills the @(Model.StagingTable) placeholder of the delete or synchronize templates, which are
 * picked by flags and filled by string replacement. The Append methods add to command.CommandText
 * with +=, so the order in which they are called is the order of the statements in the batch;
 * parameters created here get a name, type and size but no value.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Transactions;
using GarbeNia;
using GarbeNia.Internal;

/// <summary>
/// Builds the SQL of the bulk operations
/// </summary>
internal partial class BulkSqlBuilder2
{
    /// <summary>
    /// Build the staging table from value parameters
    /// </summary>
    /// <param name="options"></param>
    /// <param name="command"></param>
    /// <param name="sql"></param>
    /// <returns></returns>
    public string BuildStagingSql(BulkContext options, DbCommand command, string sql)
    {
        // Both are reassigned for every column of every row before use, so no value carries over
        // between iterations.
        string suffix;
        string suffixWithoutCounter;

        var operation = options.Operation;

        // Delete uses the aliased columns when there are any and the reordered columns otherwise;
        // every other action uses AddedColumns. The position of a column in this list becomes the
        // column number in its parameter name.
        var columns = options.Operation.ActionType == BulkOperationActionType.Delete 
            ? 
            operation.Context.AliasedColumns.Count > 0 
                ? operation.Context.AliasedColumns 
                : operation.Context.ReorderedColumns 
            :         
            operation.Context.AddedColumns;

        var sqlBuilder = new List<string>();
        // Inclusive range: CurrentIndex 10 and MaxIndex 12 give three SELECTs. When MaxIndex is
        // below CurrentIndex no SELECT is built and the staging table becomes an empty string.
        for (var i = options.CurrentIndex; i <= options.MaxIndex; i++)
        {
            var subSqlBuilder = new List<string>();
            for (var index = 0; index < columns.Count; index++)
            {
                var mapping = columns[index];

                suffixWithoutCounter = "@" + operation.ParameterPrefix;

                // Relative numbering restarts at 0 for each call, absolute numbering uses the row
                // index itself. With prefix "Z", an empty suffix, CurrentIndex 10, row 12 and
                // column 3, the name is "@Z2_3" relative or "@Z12_3" absolute.
                if (!operation.UseAbsoluteParameterIndex)
                {
                    var rowNumber = i - options.CurrentIndex;
                    suffix = suffixWithoutCounter + rowNumber + "_";
                }
                else
                {
                    suffix = suffixWithoutCounter + i + "_";
                }

                var parameterName = suffix + index + operation.CommandParameterSuffix;

                // One parameter per row and column, so 3 rows of 4 columns add 12 parameters to
                // the command.
                var dbParameter = command.CreateParameter();
                dbParameter.ParameterName = parameterName;

                // Each value is aliased with its column name; in a UNION ALL the column names come
                // from the first SELECT.
                subSqlBuilder.Add($"{parameterName} AS {mapping.ColumnName}");

                // AutoTruncate
                var autoTruncate = operation.AutoTruncate;
                // Only an explicit false skips setting Size, and only for Char, VarChar, NChar and
                // NVarChar; those keep the provider's default size. Null, true and all other types
                // get the schema size.
                if (autoTruncate.HasValue && autoTruncate.Value == false)
                {
                    // The schema column's DbType is read as a SqlDbType value here and in the Udt
                    // check below.
                    var sqlDbType = (SqlDbType)mapping.SchemaColumn.DbType;

                    switch (sqlDbType)
                    {
                        case SqlDbType.Char:
                        case SqlDbType.VarChar:
                        case SqlDbType.NChar:
                        case SqlDbType.NVarChar:
                            break;
                        default:
                            dbParameter.Size = mapping.SchemaColumn.Size;
                            break;
                    }
                }
                else
                {
                    dbParameter.Size = mapping.SchemaColumn.Size;
                }

                ProviderParameterSetters.SetSqlDbType(operation, dbParameter, mapping.SchemaColumn.DbType);
                // Convert.ToByte throws OverflowException when precision or scale is outside 0 to
                // 255.
                ProviderParameterSetters.SetPrecisionAndScale(operation, dbParameter, Convert.ToByte(mapping.SchemaColumn.Precision), Convert.ToByte(mapping.SchemaColumn.Scale));

                // For UDT columns the lowercased type name is matched by substring and the first
                // match wins: a name containing "sqlgeography" maps to "Geography". Names matching
                // none of the three are passed through unchanged.
                if ((SqlDbType)mapping.SchemaColumn.DbType == SqlDbType.Udt)
                {
                    // switch (true) with when guards acts as an if/else-if chain tested top to
                    // bottom.
                    switch (true)
                    {
                        case var _ when mapping.SchemaColumn.UdtTypeName.ToLower_InvariantCulture_Core().Contains("sqlgeometry"):
                            ProviderParameterSetters.SetUdtTypeName(operation, dbParameter, "Geometry");
                            break;
                        case var _ when mapping.SchemaColumn.UdtTypeName.ToLower_InvariantCulture_Core().Contains("sqlgeography"):
                            ProviderParameterSetters.SetUdtTypeName(operation, dbParameter, "Geography");
                            break;
                        case var _ when mapping.SchemaColumn.UdtTypeName.ToLower_InvariantCulture_Core().Contains("hierarchyid"):
                            ProviderParameterSetters.SetUdtTypeName(operation, dbParameter, "HierarchyId");
                            break;
                        default:
                            ProviderParameterSetters.SetUdtTypeName(operation, dbParameter, mapping.SchemaColumn.UdtTypeName);
                            break;
                    }
                }

                // Parameters are added row by row, then column by column, matching the order of
                // the names in the SQL.
                command.Parameters.Add(dbParameter);
            }

            var subSql = "SELECT " + string.Join(", ", subSqlBuilder);

            sqlBuilder.Add(subSql);
        }

        // UNION ALL keeps duplicate rows, so every staged row stays in the result, one SELECT per
        // line.
        var stagingTable = string.Join(Environment.NewLine + "UNION ALL ", sqlBuilder);

        // With row numbering, rows are partitioned by the converted columns and numbered by
        // ZZZ_Index descending, so the row with the highest index in each partition gets
        // ZZZ_Row_Number 1. TOP 100 PERCENT is what lets a derived table carry ORDER BY in SQL
        // Server.
        if (operation.UseRowNumber && operation.Context.ConvertedColumns.Count > 0)
        {
            stagingTable = ("SELECT TOP 100 PERCENT *, ROW_NUMBER() OVER ( PARTITION BY @(Model.PrimaryKeysName) ORDER BY ZZZ_Index DESC ) AS ZZZ_Row_Number FROM \r\n"
                      + "(@(Model.StagingTableTemplate)) "
                      + " AS StagingTable "
                      + " ORDER BY ZZZ_Index\r\n")

                      .Replace("@(Model.StagingTableTemplate)", stagingTable)
                      .Replace("@(Model.PrimaryKeysName)", string.Join(",", operation.Context.ConvertedColumns.Select(x => x.ColumnName)));
        }

        // Any staging text that mentions ZZZ_Index, whether from a column alias or from the
        // row-number wrapper above, is wrapped once more and ordered by it; after the row-number
        // branch this test is always true.
        if (stagingTable.Contains("ZZZ_Index"))
        {
            stagingTable = "SELECT TOP 100 PERCENT * FROM (" + stagingTable + ") AS StagingTable ORDER BY ZZZ_Index";
        }

        // Only the staging placeholder is filled; every other placeholder in sql is left for the
        // caller.
        sql = sql.Replace("@(Model.StagingTable)", stagingTable);

        return sql;

    }

    /// <summary>
    /// Build the staging table from an index range of the temporary table
    /// </summary>
    /// <param name="options"></param>
    /// <param name="command"></param>
    /// <param name="sql"></param>
    /// <returns></returns>
    public string BuildStagingRangeSql(BulkContext options, DbCommand command, string sql)
    {
        var operation = options.Operation;
        // The range parameters carry the batch start only with absolute indexing: CurrentIndex 500
        // gives "…500_IndexStart…", otherwise just "…IndexStart…".
        var prefix = operation.UseAbsoluteParameterIndex ? options.CurrentIndex.ToString() + "_" : "";

        string parameterNameIndexStart = "@" + operation.ParameterPrefix + prefix + "IndexStart" + operation.CommandParameterSuffix;
        var parameterIndexStart = command.CreateParameter();
        parameterIndexStart.ParameterName = parameterNameIndexStart;
        parameterIndexStart.DbType = DbType.Int32;
        command.Parameters.Add(parameterIndexStart);

        string parameterNameIndexEnd = "@" + operation.ParameterPrefix + prefix + "IndexEnd" + operation.CommandParameterSuffix;
        var parameterIndex = command.CreateParameter();
        parameterIndex.ParameterName = parameterNameIndexEnd;
        parameterIndex.DbType = DbType.Int32;
        command.Parameters.Add(parameterIndex);

        // Both bounds are inclusive, so start 1 and end 100 select 100 index values.
        var stagingTable = "SELECT TOP 100 PERCENT * FROM @(Model.TemporaryTableName)\r\n"
                          + "WHERE ZZZ_Index >= @(Model.IndexStart) AND ZZZ_Index <= @(Model.IndexEnd) ORDER BY ZZZ_Index";

        if (operation.UseRowNumber && operation.Context.ConvertedColumns.Count > 0)
        {
            stagingTable = ("SELECT TOP 100 PERCENT *, ROW_NUMBER() OVER ( PARTITION BY @(Model.PrimaryKeysName) ORDER BY ZZZ_Index DESC ) AS ZZZ_Row_Number FROM \r\n"
                          + "(@(Model.StagingTableTemplate)) "
                          + " AS StagingTable "
                          + " ORDER BY ZZZ_Index\r\n")

                          .Replace("@(Model.StagingTableTemplate)", stagingTable)
                          .Replace("@(Model.PrimaryKeysName)", string.Join(",", operation.Context.ConvertedColumns.Select(c => c.ColumnName)));
        }

        // The staging text is inserted first because it still contains the temporary table,
        // IndexStart and IndexEnd placeholders; reversing the order would leave them unfilled.
        return sql
                .Replace("@(Model.StagingTable)", stagingTable)
                .Replace("@(Model.TemporaryTableName)", options.TemporaryTableName)
                .Replace("@(Model.IndexStart)", parameterNameIndexStart)
                .Replace("@(Model.IndexEnd)", parameterNameIndexEnd);
    }

    /// <summary>
    /// Append Delete Command
    /// </summary>
    /// <param name="options"></param>
    /// <param name="command"></param>
    public void AppendDeleteCommand(BulkContext options, DbCommand command)
    {
        var operation = options.Operation;

        // A subset delete applies when matched columns exist or a subset key formula is given; it
        // restricts deletion to destination rows that also meet the subset join against the
        // staging rows.
        var isDeleteSubset = operation.Context.MatchedColumns.Count > 0 ||
                             !string.IsNullOrEmpty(operation.ColumnSynchronizeDeleteKeySubsetFormula);

        // Both templates only select destination rows that have no matching staging row, labelled
        // 'DELETE' with ZZZ_Index -1; the subset variant also requires a staging row meeting the
        // subset condition.
        var sql = isDeleteSubset ?
@"SELECT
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
            :
@"SELECT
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

        var newSql = sql
                        .Replace("@(Model.DestinationTableName)", operation.Context.TargetName)
                        .Replace("@(Model.PrimaryKeyStagingJoin)", GetPrimaryKeyJoin(options))
                        .Replace("@(Model.BatchSize)", operation.Context.BatchSize.ToString());

        // The lock hint prefers TableHintSql, then "WITH (HOLDLOCK)" when UseTableLock is set,
        // otherwise nothing. A destination filter is added as " AND ( formula )", so an empty
        // formula adds no condition.
        newSql = newSql
            .Replace("@(IsLock)", !string.IsNullOrEmpty(options.Operation.TableHintSql) ? options.Operation.TableHintSql : options.Operation.UseTableLock ? "WITH (HOLDLOCK)" : "")
            .Replace("@(Model.DestinationTableFilterFormula)",
                        string.IsNullOrEmpty(operation.SynchronizeDeleteDestinationTableFilterFormula)
                            ? "" : " AND ( " + operation.SynchronizeDeleteDestinationTableFilterFormula + " )"); ;

        // The subset placeholder exists only in the subset template, so it is filled only in that
        // case.
        if (isDeleteSubset)
        {
            newSql = newSql.Replace("@(Model.PrimaryKeyStagingJoinSubset)", GetAdditionalJoinCondition(options));
        }

        // FormatCommandText runs before the output column list is inserted, and the result is
        // appended to any text already on the command.
        newSql = FormatCommandText(options, command, newSql);

        command.CommandText += newSql.Replace("@(Model.OutputDeleted)", BuildOutputColumnList(options));
    }

    /// <summary>
    /// Append Synchronize Command
    /// </summary>
    /// <param name="options"></param>
    /// <param name="command"></param>
    public void AppendSynchronizeCommand(BulkContext options, DbCommand command)
    {
        BulkOperation operation = options.Operation;

        var isSoftDelete = !string.IsNullOrEmpty(options.Operation.SynchronizeSoftDeleteFormula);
        // isSimple picks the variants with an OUTPUT clause; together with isSoftDelete and
        // isDeleteSubset this selects one of eight templates.
        var isSimple = operation.RequiresRowsAffectedValidation && !operation.Context.IsConfigured;
        var isDeleteSubset = operation.Context.MatchedColumns.Count > 0 ||
                             !string.IsNullOrEmpty(operation.ColumnSynchronizeDeleteKeySubsetFormula);

        String sql = null;

        // A soft delete updates unmatched destination rows with the soft-delete formula instead of
        // removing them: through MERGE … WHEN NOT MATCHED BY SOURCE when simple, through UPDATE …
        // WHERE NOT EXISTS otherwise.
        if (isSoftDelete)
        {
            sql = isDeleteSubset ?
                    (isSimple ?
@"MERGE INTO @(Model.DestinationTableName) @(IsLock) AS DestinationTable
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
                            :
@"UPDATE DestinationTable @(IsLock) 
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
                    :
                    (isSimple ?
@"MERGE INTO @(Model.DestinationTableName) @(IsLock) AS DestinationTable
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
                           :
@"UPDATE DestinationTable @(IsLock) 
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
            // A hard delete uses DELETE TOP (BatchSize), so one execution removes at most
            // BatchSize rows: with BatchSize 1000, 2500 unmatched rows need three runs.
            sql = isDeleteSubset ?
                    (isSimple ?
@"DELETE TOP (@(Model.BatchSize)) FROM DestinationTable @(IsLock) 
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
                            :
@"DELETE TOP (@(Model.BatchSize)) FROM DestinationTable @(IsLock) 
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
                            )
                     :
                    (isSimple ?
@"DELETE TOP (@(Model.BatchSize)) FROM DestinationTable @(IsLock)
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
                           :
@"DELETE TOP (@(Model.BatchSize)) FROM DestinationTable @(IsLock) 
FROM @(Model.DestinationTableName) AS DestinationTable
WHERE NOT EXISTS (SELECT 1 FROM (
@(Model.StagingTable)
) AS StagingTable 
WHERE @(Model.PrimaryKeyStagingJoin))
@(Model.DestinationTableFilterFormula)
;"
                            );

        }


        // For the Synchronize action the extra formula is ANDed onto the key join, and since every
        // occurrence of that placeholder is replaced it also narrows the MERGE ON clause and the
        // NOT EXISTS tests.
        var primaryKeyStagingJoin = GetPrimaryKeyJoin(options);

        if (operation.ActionType == BulkOperationActionType.Synchronize)
        {
            if (!string.IsNullOrEmpty(options.Operation.SynchronizePrimaryKeyAndFormulaDelete))
            {
                primaryKeyStagingJoin += " AND ( " + options.Operation.SynchronizePrimaryKeyAndFormulaDelete + " )";
            }
        }

        if (isSoftDelete)
        {
            // The formula goes in before the other replacements, so placeholders written inside
            // the formula are filled by them too.
            sql = sql.Replace("@(Model.Formula)", options.Operation.SynchronizeSoftDeleteFormula);
        }

        // A null QueryHint becomes an empty string; BatchSize is formatted with the current
        // culture's ToString.
        var newSql = sql
                        .Replace("@(Model.DestinationTableName)", operation.Context.TargetName)
                        .Replace("@(Model.PrimaryKeyStagingJoin)", primaryKeyStagingJoin)
                        .Replace("@(Model.BatchSize)", operation.Context.BatchSize.ToString())
                        .Replace("@(IsLock)", !string.IsNullOrEmpty(options.Operation.TableHintSql) ? options.Operation.TableHintSql : options.Operation.UseTableLock ? "WITH (HOLDLOCK)" : "")
                        .Replace("@(Model.DestinationTableFilterFormula)", string.IsNullOrEmpty(operation.SynchronizeDeleteDestinationTableFilterFormula) 
                            ? "" : " AND ( " + operation.SynchronizeDeleteDestinationTableFilterFormula + " )")
                        .Replace("@(Model.QueryHint)", operation.QueryHint ?? "");

        if (isDeleteSubset)
        {
            newSql = newSql.Replace("@(Model.PrimaryKeyStagingJoinSubset)", GetAdditionalJoinCondition(options));
        }

        newSql = FormatCommandText(options, command, newSql);

        // Only the simple templates contain output placeholders, so they are filled only here;
        // OutputInserted appears only in the soft-delete MERGE templates.
        if (isSimple)
        {
            newSql = newSql.Replace("@(Model.OutputDeleted)", BuildOutputSelect(options));
            if (isSoftDelete)
            {
                newSql = newSql.Replace("@(Model.OutputInserted)", GetColumnList(options));
            }

            newSql = ApplyOutputClause(options, newSql, true, false, true);
        }

        command.CommandText += newSql;
    }

    /// <summary>
    /// Append Create Temporary Table
    /// </summary>
    /// <param name="options"></param>
    /// <param name="command"></param>
    public void AppendCreateTemporaryTable(BulkContext options, DbCommand command)
    {
        // With encrypted columns the table is made by SELECT TOP 0 … INTO, so its columns take the
        // types of the selected expressions; ON 1 = 2 and TOP 0 ensure no rows are copied.
        var isExternalTemporaryTable = options.Operation.HasColumnEncrypted;

        if (isExternalTemporaryTable)
        {
            var sqlExternalTemporaryTable = @"SELECT TOP 0 @(Model.TemporaryColumnNames) INTO @(Model.TemporaryTableName) FROM (SELECT 1 AS ZZZ_Index) AS A LEFT JOIN @(Model.DestinationTableName) AS B ON 1 = 2;";

            sqlExternalTemporaryTable = sqlExternalTemporaryTable
                                    .Replace("@(Model.TemporaryTableName)", options.TemporaryTableName)
                                    .Replace("@(Model.TemporaryColumnNames)", GetOutputColumns(options))
                                    .Replace("@(Model.DestinationTableName)", options.Operation.Context.TargetName);


            command.CommandText += sqlExternalTemporaryTable;
        }
        else
        {
            string sql;

            // A clustered index on ZZZ_Index is created only when the target is not Azure, global
            // temp tables are allowed, the index is not disabled, neither the command's
            // transaction nor the ambient transaction is Snapshot, and output is off; every other
            // case in this branch gets a plain CREATE TABLE.
            if (!options.Operation.Context.SchemaTable.IsSqlAzure)
            {
                if (!options.Operation.Context.SchemaTable.AvoidUseGlobalTempTable)
                {
                    if (!options.Operation.DisableTemporaryTableClusteredIndex)
                    {
                        // The null test comes first so that a command without a transaction never
                        // reads IsolationLevel.
                        if (command.Transaction == null || command.Transaction.IsolationLevel != System.Data.IsolationLevel.Snapshot)
                        {
                            if (Transaction.Current == null || Transaction.Current.IsolationLevel != System.Transactions.IsolationLevel.Snapshot)
                            {
                                if (!options.Operation.IsOutputEnabled)
                                {
                                    sql = @"CREATE TABLE @(Model.TemporaryTableName) ( @(Model.TemporaryTableColumnCreate) )

CREATE CLUSTERED INDEX [INDEX_@(Model.IndexName)] ON @(Model.TemporaryTableName) (ZZZ_Index ASC);";
                                }
                                else
                                {
                                    sql = @"CREATE TABLE @(Model.TemporaryTableName) ( @(Model.TemporaryTableColumnCreate) );";
                                }
                            }
                            else
                            {
                                sql = @"CREATE TABLE @(Model.TemporaryTableName) ( @(Model.TemporaryTableColumnCreate) );";
                            }
                        }
                        else
                        {
                            sql = @"CREATE TABLE @(Model.TemporaryTableName) ( @(Model.TemporaryTableColumnCreate) );";
                        }
                    }
                    else
                    {
                        sql = @"CREATE TABLE @(Model.TemporaryTableName) ( @(Model.TemporaryTableColumnCreate) );";
                    }
                }
                else
                {
                    // After replacement "@@(…)" leaves "@" followed by the table name, declaring a
                    // table variable whose column structure SELECT * INTO then copies into the
                    // named table.
                    sql = @"DECLARE @@(Model.TemporaryTableName) TABLE ( @(Model.TemporaryTableColumnCreate) ); SELECT * INTO @(Model.TemporaryTableName) FROM @@(Model.TemporaryTableName);";
                }
            }
            // Azure
            else
            {
                // Azure gets a clustered primary key on ZZZ_Index declared inside CREATE TABLE.
                sql = @"CREATE TABLE @(Model.TemporaryTableName) ( @(Model.TemporaryTableColumnCreate) CONSTRAINT [PK_@(Model.TemporaryTableNamePK)] PRIMARY KEY CLUSTERED ( ZZZ_Index ASC) );";
            }

            // Dots and brackets are removed to form the constraint and index name: "[dbo].[T1]"
            // becomes "dboT1".
            var temporaryTableNamePK = options.TemporaryTableName.Replace(".", "").Replace("[", "").Replace("]", "");
            sql = sql
                    .Replace("@(Model.TemporaryTableName)", options.TemporaryTableName)
                    .Replace("@(Model.TemporaryTableNamePK)", temporaryTableNamePK) //Table can't have 2 PK with same name, because Constraint are database object.
                    .Replace("@(Model.TemporaryTableColumnCreate)", BuildColumnDefinitions(options))
                    .Replace("@(Model.IndexName)", temporaryTableNamePK);

            command.CommandText += sql;
        }


        // AppendCreateTemporaryTable
        if (!string.IsNullOrEmpty(options.Operation.TemporaryTableAppendSql))
        {
            command.CommandText += Environment.NewLine;
            command.CommandText += Environment.NewLine;
            command.CommandText += options.Operation.TemporaryTableAppendSql.Replace("@(Model.TemporaryTableName)", options.TemporaryTableName);
        }
    }

    /// <summary>
    /// Append Clear Temporary Table
    /// </summary>
    /// <param name="options"></param>
    /// <param name="command"></param>
    public void AppendClearTemporaryTable(BulkContext options, DbCommand command)
    {
        string sql;

        // The table is emptied and kept only when the operation names its own temporary table and
        // create-and-drop is off; in every other case it is dropped. The check reads the
        // operation's name, while the SQL uses options.TemporaryTableName.
        if (!string.IsNullOrEmpty(options.Operation.TemporaryTableName) && !options.Operation.TemporaryTableCreateAndDrop)
        {
            sql = @"DELETE FROM @(Model.TemporaryTableName);";
        }
        else
        {
            sql = @"DROP TABLE @(Model.TemporaryTableName);";
        }

        var newSql = sql
                        .Replace("@(Model.TemporaryTableName)", options.TemporaryTableName);

        command.CommandText += newSql;
    }
}
