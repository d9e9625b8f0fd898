#if EFCORE
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using GarbeNia;

internal class BulkOperationSqlBuilder
{
    internal const string IdentityInsertOnSql = "SET IDENTITY_INSERT @(Model.DestinationTableName) ON";
    internal const string IdentityInsertOffSql = "SET IDENTITY_INSERT @(Model.DestinationTableName) OFF";
    internal const string LinqMappingTemplate = @"<?xml version=""1.0"" encoding=""utf-8"" ?>
<Database Name=""ZZZ_Projects"" xmlns=""http://schemas.microsoft.com/linqtosql/mapping/2007"">
	<Table Name=""@(Model.DestinationTableName)"" Member=""@(Model.EntityType)"">
		<Type Name=""@(Model.EntityType)"">
			@(Model.ColumnMappings)
		</Type>
	</Table>
</Database>";
    internal const string BatchDeleteTemplate = @"DELETE TOP (@(Model.BatchSize)) FROM DestinationTable
FROM @(Model.DestinationTableName) AS DestinationTable
WHERE NOT EXISTS (SELECT 1 FROM (
@(Model.StagingTable)
) AS StagingTable 
WHERE @(Model.PrimaryKeyStagingJoin))
;";

#region SQL Server DML

    internal const string BatchDeleteOutputTemplate = @"DELETE TOP (@(Model.BatchSize)) FROM DestinationTable
OUTPUT
    'DELETE' AS [$action],
    -1 AS ZZZ_INDEX,
    @(Model.OutputDeleted)
FROM @(Model.DestinationTableName) AS DestinationTable
WHERE NOT EXISTS (SELECT 1 FROM (
@(Model.StagingTable)
) AS StagingTable 
WHERE @(Model.PrimaryKeyStagingJoin))
;";

    #endregion

#region Oracle DML
    internal const string DeleteExistingTemplate = @"DELETE  FROM @(Model.DestinationTableName) 
WHERE EXISTS (
    SELECT 1 FROM @(Model.DestinationTableName) DestinationTable
    INNER JOIN (
            @(Model.StagingTable)
        ) StagingTable ON
        @(Model.PrimaryKeyStagingJoin)
        AND @(Model.DestinationTableName).rowid = DestinationTable.rowid
)";

    internal const string InsertSelectTemplate = @"INSERT  INTO @(Model.DestinationTableName)
(@(Model.InsertColumnNames))
SELECT  @(Model.InsertStagingNames)
FROM    (@(Model.StagingTable))";

    internal const string OracleInsertAllIdentityTemplate = @"
INSERT ALL
  INTO @(Model.DestinationTableName) (@(Model.InsertColumnNames))
  VALUES (@(Model.InsertColumnNames))
  INTO ""@(Model.IdentityTableName)"" (ZZZ_INDEX, SEQUENCE_NUMBER) VALUES (""ZZZ_INDEX"", @(Model.SequenceName).currval)
SELECT  ""ZZZ_INDEX"", @(Model.InsertStagingNames)
FROM    (@(Model.StagingTable))";


    internal const string OracleInsertAllDefaultTemplate = @"
INSERT ALL
  INTO @(Model.DestinationTableName) (@(Model.FirstColumn)) VALUES (default)
  INTO ""@(Model.IdentityTableName)"" (ZZZ_INDEX, SEQUENCE_NUMBER) VALUES (""ZZZ_INDEX"", @(Model.SequenceName).currval)
SELECT  ""ZZZ_INDEX""
FROM    (@(Model.StagingTable))";

    internal const string OracleInsertDefaultTemplate = @"INSERT INTO @(Model.DestinationTableName) (@(Model.FirstColumn)) VALUES (default)";

    internal const string OracleInsertAllDefaultIdentityTemplate = @"
INSERT ALL
  INTO @(Model.DestinationTableName) (@(Model.FirstColumn)) VALUES (default)
  INTO ""@(Model.IdentityTableName)"" (ZZZ_INDEX, SEQUENCE_NUMBER) VALUES (""ZZZ_INDEX"", @(Model.SequenceName).currval)
SELECT  ""ZZZ_INDEX"", @(Model.InsertStagingNames)
FROM    (@(Model.StagingTable))";

    internal const string UpdateSetTemplate = @"UPDATE  @(Model.DestinationTableName) DestinationTable
SET     (@(Model.UpdateSetFields)) = (
    SELECT @(Model.UpdateSetValues)
    FROM  (
              @(Model.StagingTable)
          ) StagingTable 
    WHERE
     @(Model.PrimaryKeyStagingJoin)
)
WHERE EXISTS (SELECT 1
             FROM (
                      @(Model.StagingTable)
                  ) StagingTable
             WHERE
             @(Model.PrimaryKeyStagingJoin))
";

    internal const string InsertNotExistsTemplate = @"
        INSERT INTO @(Model.DestinationTableName) (@(Model.InsertColumnNames))
        SELECT  @(Model.InsertStagingNames)
        FROM    (@(Model.StagingTable)) StagingTable
        WHERE NOT EXISTS (SELECT 1 FROM  @(Model.DestinationTableName) DestinationTable 
        WHERE @(Model.PrimaryKeyStagingJoin))
        ";

    internal const string OracleInsertAllNotExistsTemplate = @"
        INSERT ALL
          INTO @(Model.DestinationTableName) (@(Model.InsertColumnNames))
          VALUES (@(Model.InsertColumnNames))
          INTO ""@(Model.IdentityTableName)"" (ZZZ_INDEX, SEQUENCE_NUMBER) VALUES (""ZZZ_INDEX"", @(Model.SequenceName).currval)
        SELECT  ""ZZZ_INDEX"", @(Model.InsertStagingNames)
        FROM    (@(Model.StagingTable)) StagingTable
        WHERE NOT EXISTS (SELECT 1 FROM  @(Model.DestinationTableName) DestinationTable 
        WHERE @(Model.PrimaryKeyStagingJoin))
        ";

    internal const string UpdateSetFromStagingTemplate = @"UPDATE  @(Model.DestinationTableName) DestinationTable
SET     (@(Model.UpdateSetFields)) = (
    SELECT @(Model.UpdateSetValues)
    FROM  (
              @(Model.StagingTable)
          ) StagingTable 
    WHERE
     @(Model.PrimaryKeyStagingJoin)
)
WHERE EXISTS (SELECT 1
             FROM (
                      @(Model.StagingTable)
                  ) StagingTable
             WHERE
             @(Model.PrimaryKeyStagingJoin))
";

    internal const string MergeTemplate = @"MERGE INTO @(Model.DestinationTableName) AS DestinationTable
USING
(
@(Model.StagingTable)
) AS StagingTable
ON @(Model.PrimaryKeyStagingJoin)
WHEN MATCHED @(Model.RowNumberCondition)THEN
    UPDATE
    SET     @(Model.UpdateSetStagingNames)
WHEN NOT MATCHED THEN
    INSERT ( @(Model.InsertColumnNames) )
    VALUES ( @(Model.InsertStagingNames) )
;";

    internal const string MergeOutputTemplate = @"MERGE INTO @(Model.DestinationTableName) AS DestinationTable
USING
(
@(Model.StagingTable)
) AS StagingTable
ON @(Model.PrimaryKeyStagingJoin)
WHEN MATCHED @(Model.RowNumberCondition)THEN
    UPDATE
    SET     @(Model.UpdateSetStagingNames)
WHEN NOT MATCHED THEN
    INSERT ( @(Model.InsertColumnNames) )
    VALUES ( @(Model.InsertStagingNames) )
OUTPUT
    $action,
    StagingTable.ZZZ_INDEX,
    @(Model.OutputDeleted),
    @(Model.OutputInserted)
;";

    internal const string MergeInsertOnlyTemplate = @"MERGE INTO @(Model.DestinationTableName) AS DestinationTable
USING
(
@(Model.StagingTable)
) AS StagingTable
ON @(Model.PrimaryKeyStagingJoin)
WHEN NOT MATCHED THEN
    INSERT ( @(Model.InsertColumnNames) )
    VALUES ( @(Model.InsertStagingNames) )
;";

    internal const string MergeInsertOutputLowercaseTemplate = @"MERGE INTO @(Model.DestinationTableName) AS DestinationTable
USING
(
@(Model.StagingTable)
) AS StagingTable
ON @(Model.PrimaryKeyStagingJoin)
WHEN NOT MATCHED THEN
    INSERT ( @(Model.InsertColumnNames) )
    VALUES ( @(Model.InsertStagingNames) )
OUTPUT
    $action,
    StagingTable.ZZZ_Index,
    @(Model.OutputDeleted),
    @(Model.OutputInserted)
;";

    internal const string OracleMergeOutputSelectTemplate = @"SELECT ""ZZZ_INDEX"", 'INSERT' AS ""ZZZ_Action"", @(Model.OutputInserted)
FROM @(Model.IdentityTableName) IdentityTable
INNER JOIN @(Model.DestinationTableName) DestinationTable ON IdentityTable.""SEQUENCE_NUMBER"" = DestinationTable.@(Model.IdentityName)
UNION SELECT ""ZZZ_INDEX"", 'UPDATE' AS ""ZZZ_action"", @(Model.OutputInserted)
FROM @(Model.DestinationTableName) DestinationTable
INNER JOIN  (
            @(Model.StagingTable)
        ) StagingTable ON @(Model.PrimaryKeyStagingJoin)
";
    internal const string CreateIdentityTableSql = "CREATE GLOBAL TEMPORARY TABLE @(Model.IdentityTableName) (ZZZ_INDEX NUMBER, SEQUENCE_NUMBER NUMBER) ON COMMIT PRESERVE ROWS";
    internal const string TruncateIdentityTableSql = "TRUNCATE TABLE @(Model.IdentityTableName)";

    internal const string DropIdentityTableScript = @"
BEGIN
    EXECUTE IMMEDIATE 'TRUNCATE TABLE @(Model.IdentityTableName)';
    EXECUTE IMMEDIATE 'DROP TABLE @(Model.IdentityTableName)';
END;";

    internal const string IdentityOutputSelectSql = @"SELECT 'INSERT' AS ""ZZZ_Action"", ""ZZZ_INDEX"",  @(Model.OutputInserted)
FROM @(Model.IdentityTableName) IdentityTable
INNER JOIN @(Model.DestinationTableName) DestinationTable ON IdentityTable.""SEQUENCE_NUMBER"" = DestinationTable.@(Model.IdentityName)";


    internal const string CreateOutputTableSql = "CREATE GLOBAL TEMPORARY TABLE @(Model.OutputTableName) (RID NUMBER, IDX NUMBER) ON COMMIT PRESERVE ROWS";
    internal const string DropOutputTableSql = "DROP TABLE @(Model.OutputTableName)";
#endregion

    #region Temporary Table

    internal const string SqlServerTempTableDeclareSql = "DECLARE @@(Model.TemporaryTableName) TABLE ( @(Model.TemporaryTableColumnCreate) ); SELECT * INTO @(Model.TemporaryTableName) FROM @@(Model.TemporaryTableName)";

    internal const string CreateTempTableSql = "CREATE GLOBAL TEMPORARY TABLE @(Model.TemporaryTableName) ( @(Model.TemporaryTableColumnCreate) )  ON COMMIT PRESERVE ROWS";

    internal const string TruncateTempTableSql = "TRUNCATE TABLE @(Model.TemporaryTableName)";

    internal const string CreateTempTablePrimaryKeySql = "CREATE TABLE @(Model.TemporaryTableName) ( @(Model.TemporaryTableColumnCreate) CONSTRAINT PK_@(Model.TemporaryTableNamePK) PRIMARY KEY CLUSTERED ( ZZZ_INDEX ASC) )";

    internal const string SelectOutputTableSql = "SELECT * FROM @(Model.OutputTableName)";

    internal const string DropTempTableSql = @"DROP TABLE @(Model.TemporaryTableName)";

    internal const string SelectTempTableRangeSql = @"SELECT @(Model.TemporaryColumnAlias) FROM @(Model.TemporaryTableName)
WHERE ""ZZZ_INDEX"" >= @(Model.IndexStart) AND ""ZZZ_INDEX"" <= @(Model.IndexEnd) ORDER BY ""ZZZ_INDEX""";

    internal const string RowNumberStagingSql = @"SELECT *, ROW_NUMBER() OVER ( PARTITION BY @(Model.PrimaryKeysName) ORDER BY ZZZ_Index DESC ) AS ZZZ_Row_Number FROM 
(@(Model.StagingTableTemplate))  AS StagingTable
";
#endregion

#region Identities

#region Insert

    internal const string DeleteOutputSelectSql = @"
SELECT ""ZZZ_INDEX"", '@(Model.Action)' AS ""ZZZ_action"", @(Model.OutputDeleted)
FROM @(Model.DestinationTableName) DestinationTable
INNER JOIN  (
            @(Model.StagingTable)
        ) StagingTable ON @(Model.PrimaryKeyStagingJoin)
";

    internal const string InsertOutputSelectSql = @"
SELECT ""ZZZ_INDEX"", '@(Model.Action)' AS ""ZZZ_action"", @(Model.OutputInserted)
FROM @(Model.DestinationTableName) DestinationTable
INNER JOIN  (
            @(Model.StagingTable)
        ) StagingTable ON @(Model.PrimaryKeyStagingJoin)
";

    #endregion
    internal const string OracleCreateSequenceIndexTableScript = @"
declare n number(10);

begin
   select count(*) into n from tab where tname='QUARORIX_SEQUENCE_INDEX_V1';

   if (n = 0) then 
      execute immediate 
      'CREATE GLOBAL TEMPORARY TABLE QUARORIX_SEQUENCE_INDEX_V1 (ZZZ_INDEX NUMBER, SEQUENCE_NUMBER NUMBER) ON COMMIT PRESERVE ROWS';
   end if;
end;
";

    #endregion

    public Action<DbParameter, object> ParameterValueSetter;
    public string DeleteCommandTemplate;
    public string InsertCommandTemplate;
    public string UpdateCommandTemplate;
    public string MergeCommandTemplate;
    public string InsertColumnNamesCache;
    public string InsertStagingNamesCache;
    public string OutputDeletedColumnsCache;
    public string OutputInsertedColumnsCache;
    public string TemporaryTableDefinitionCache;
    public string DropTableSqlCache;
    public string OutputSelectSqlCache;
    public string PrimaryKeyJoinCache;
    public string PrimaryKeyJoinDeleteCache;
    public string PrimaryKeyJoinMergeCache;
    public string PrimaryKeyJoinUpdateCache;
    public string PrimaryKeyJoinSynchronizeCache;
    public string TemporaryColumnsDeleteCache;
    public string TemporaryColumnsCache;
    public string UpdateSetFieldsCache;
    public string UpdateSetFieldNamesCache;
    public string UpdateSetValuesCache;
    public string ConcurrencyConditionCache;
    public string ParameterPrefix = ":";
    public int ParameterIndexSeed = 112;

    public BulkOperationSqlBuilder()
    {
        ParameterValueSetter = ParameterBinding.SetDbType;
    }

    public void BuildDeleteBatchCommand(BulkBatch batch, DbCommand command)
    {
        if (string.IsNullOrEmpty(DeleteCommandTemplate))
        {
            BulkOperation operation = batch.Operation;
            bool hasOutput = operation.HasOutput || operation.Context.HasOutput;
            string sql = DeleteExistingTemplate;
            sql = sql.Replace("@(Model.PrimaryKeyStagingJoin)", BuildPrimaryKeyStagingJoin(batch))
                .Replace("@(Model.ConcurrencyCondition)", BuildConcurrencyCondition(batch))
                .Replace("@(Model.RowNumberCondition)", operation.AllowDuplicateKeys ? "AND ZZZ_Row_Number = 1 " : "");
            if (hasOutput)
            {
                sql = sql.Replace("@(Model.OutputDeleted)", BuildOutputDeletedColumns(batch));
                sql = ApplyOutputClause(batch, sql, true, false);
            }
            DeleteCommandTemplate = sql;
        }
        command.CommandText = ResolveStagingPlaceholders(batch, command, DeleteCommandTemplate, true)
            .Replace("@(Model.DestinationTableName)", batch.Operation.Context.TableName)
            .Replace("@(Model.OutputTableName)", batch.TableName + "z")
            .Replace("@(Model.OutputTableNamePK)", batch.TableName.Replace(".", "") + "z");
    }

    public void BuildDeleteOutputSelect(BulkBatch batch, DbCommand command)
    {
        command.CommandText = DeleteOutputSelectSql
            .Replace("@(Model.DestinationTableName)", batch.Operation.Context.TableName)
            .Replace("@(Model.OutputDeleted)", BuildOutputDeletedColumns(batch))
            .Replace("@(Model.PrimaryKeyStagingJoin)", BuildPrimaryKeyStagingJoin(batch))
            .Replace("@(Model.Action)", "DELETE");
        command.CommandText = ResolveStagingPlaceholders(batch, command, command.CommandText, false);
    }

    public void DropTemporaryTable(BulkBatch batch, DbCommand command, string tableName)
    {
        string sql = DropTempTableSql.Replace("@(Model.TemporaryTableName)", tableName);
        command.CommandText = sql;
    }

    public void TruncateTemporaryTable(BulkBatch batch, DbCommand command, string tableName)
    {
        string sql = TruncateTempTableSql.Replace("@(Model.TemporaryTableName)", tableName);
        command.CommandText = sql;
    }

    public void BuildIdentityInsertCommand(BulkBatch batch, DbCommand command)
    {
        if (string.IsNullOrEmpty(InsertCommandTemplate))
        {
            BulkOperation operation = batch.Operation;
            bool hasOutput = batch.Operation.HasOutput || batch.Operation.Context.OutputColumns.Count > 0;
            bool useSequence = !string.IsNullOrEmpty(batch.Operation.Context.InformationSchemaTable.IdentitySequenceName) & hasOutput;
            string sql;
            if (operation.Context.InsertColumns.Count > 0)
            {
                sql = useSequence ? OracleInsertAllIdentityTemplate : InsertSelectTemplate;
            }
            else
            {
                sql = useSequence ? OracleInsertAllDefaultTemplate : OracleInsertDefaultTemplate;
                var firstColumn = batch.Operation.Context.InformationSchemaTable.IdentityColumn ?? batch.Operation.Context.InformationSchemaTable.Columns[0];
                sql = sql.Replace("@(Model.FirstColumn)", firstColumn.EscapedName);
            }
            sql = sql.Replace("@(Model.InsertColumnNames)", BuildInsertColumnNames(batch));
            sql = sql.Replace("@(Model.PrimaryKeyStagingJoin)", operation.InsertIfNotExists ? BuildPrimaryKeyStagingJoin(batch) : "1 = 2")
                .Replace("@(Model.InsertStagingNames)", BuildInsertStagingNames(batch));
            if (hasOutput)
            {
                sql = sql.Replace("@(Model.OutputInserted)", BuildOutputInsertedColumns(batch))
                    .Replace("@(Model.SequenceName)", operation.Context.InformationSchemaTable.IdentitySequenceName);
                sql = ApplyOutputClause(batch, sql, false, true);
            }
            InsertCommandTemplate = sql;
        }
        command.CommandText = ResolveStagingPlaceholders(batch, command, InsertCommandTemplate, true)
            .Replace("@(Model.DestinationTableName)", batch.Operation.Context.TableName)
            .Replace("@(Model.IdentityTableName)", batch.SequenceIndexTableName)
            .Replace("@(Model.OutputTableName)", batch.TableName + "z")
            .Replace("@(Model.OutputTableNamePK)", batch.TableName.Replace(".", "") + "z");
    }

    public void CreateIdentityTable(BulkBatch batch, DbCommand command)
    {
        string sql = CreateIdentityTableSql.Replace("@(Model.IdentityTableName)", batch.SequenceIndexTableName);
        command.CommandText = sql;
    }

    public void SelectIdentityOutput(BulkBatch batch, DbCommand command)
    {
        string sql = IdentityOutputSelectSql
            .Replace("@(Model.DestinationTableName)", batch.Operation.Context.TableName)
            .Replace("@(Model.IdentityTableName)", batch.SequenceIndexTableName)
            .Replace("@(Model.OutputInserted)", BuildOutputInsertedColumns(batch))
            .Replace("@(Model.IdentityName)", batch.Operation.Context.InformationSchemaTable.IdentityColumn.EscapedName);
        command.CommandText = sql;
    }

    public void TruncateIdentityTable(BulkBatch batch, DbCommand command)
    {
        string sql = TruncateIdentityTableSql.Replace("@(Model.IdentityTableName)", batch.SequenceIndexTableName);
        command.CommandText = sql;
    }

    public void DropIdentityTable(BulkBatch batch, DbCommand command)
    {
        string sql = DropIdentityTableScript.Replace("@(Model.IdentityTableName)", batch.SequenceIndexTableName);
        command.CommandText = sql;
    }

    public void BuildUpdateCommand(BulkBatch batch, DbCommand command)
    {
        if (string.IsNullOrEmpty(UpdateCommandTemplate))
        {
            BulkOperation operation = batch.Operation;
            bool hasOutput = batch.Operation.HasOutput || batch.Operation.Context.OutputColumns.Count > 0;
            bool useSequence = !string.IsNullOrEmpty(batch.Operation.Context.InformationSchemaTable.IdentitySequenceName) & hasOutput;
            string sql;
            if (operation.Context.InsertColumns.Count > 0)
            {
                sql = UpdateSetTemplate;
            }
            else
            {
                sql = useSequence ? OracleInsertAllDefaultTemplate : OracleInsertDefaultTemplate;
                var firstColumn = batch.Operation.Context.InformationSchemaTable.IdentityColumn ?? batch.Operation.Context.InformationSchemaTable.Columns[0];
                sql = sql.Replace("@(Model.FirstColumn)", firstColumn.EscapedName)
                    .Replace("@(Model.SequenceName)", operation.Context.InformationSchemaTable.IdentitySequenceName);
            }
            sql = sql.Replace("@(Model.PrimaryKeyStagingJoin)", BuildPrimaryKeyStagingJoin(batch))
                .Replace("@(Model.UpdateSetFields)", BuildUpdateSetFields(batch))
                .Replace("@(Model.UpdateSetValues)", BuildUpdateSetValues(batch));
            UpdateCommandTemplate = sql;
        }
        command.CommandText = ResolveStagingPlaceholders(batch, command, UpdateCommandTemplate, true)
            .Replace("@(Model.DestinationTableName)", batch.Operation.Context.TableName)
            .Replace("@(Model.IdentityTableName)", batch.SequenceIndexTableName);
    }

    public void BuildInsertNotExistsCommand(BulkBatch batch, DbCommand command)
    {
        string sql = InsertNotExistsTemplate;
        sql = sql.Replace("@(Model.PrimaryKeyStagingJoin)", BuildPrimaryKeyStagingJoin(batch))
            .Replace("@(Model.InsertColumnNames)", BuildInsertColumnNames(batch))
            .Replace("@(Model.InsertStagingNames)", BuildInsertStagingNames(batch));
        command.CommandText = ResolveStagingPlaceholders(batch, command, sql, false)
            .Replace("@(Model.DestinationTableName)", batch.Operation.Context.TableName);
    }

    public void BuildOracleInsertNotExistsCommand(BulkBatch batch, DbCommand command)
    {
        string sql = OracleInsertAllNotExistsTemplate;
        sql = sql.Replace("@(Model.PrimaryKeyStagingJoin)", BuildPrimaryKeyStagingJoin(batch))
            .Replace("@(Model.InsertColumnNames)", BuildInsertColumnNames(batch))
            .Replace("@(Model.InsertStagingNames)", BuildInsertStagingNames(batch))
            .Replace("@(Model.SequenceName)", batch.Operation.Context.InformationSchemaTable.IdentitySequenceName);
        command.CommandText = ResolveStagingPlaceholders(batch, command, sql, false)
            .Replace("@(Model.DestinationTableName)", batch.Operation.Context.TableName)
            .Replace("@(Model.IdentityTableName)", batch.SequenceIndexTableName);
    }

    public void SelectMergeOutput(BulkBatch batch, DbCommand command)
    {
        command.CommandText = OracleMergeOutputSelectTemplate
            .Replace("@(Model.DestinationTableName)", batch.Operation.Context.TableName)
            .Replace("@(Model.OutputInserted)", BuildOutputInsertedColumns(batch))
            .Replace("@(Model.PrimaryKeyStagingJoin)", BuildPrimaryKeyStagingJoin(batch))
            .Replace("@(Model.IdentityTableName)", batch.SequenceIndexTableName)
            .Replace("@(Model.IdentityName)", batch.Operation.Context.InformationSchemaTable.IdentityColumn.EscapedName);
        command.CommandText = ResolveStagingPlaceholders(batch, command, command.CommandText, false);
    }

    public string ApplyOutputClause(BulkBatch batch, string sql, bool includeDeleted, bool includeInserted)
    {
        BulkOperation operation = batch.Operation;
        if (operation.ForceTriggerResolution)
        {
            if (operation.ActionType == BulkOperationActionType.Insert
                || operation.ActionType == BulkOperationActionType.Merge
                || operation.ActionType == BulkOperationActionType.Update
                || operation.ActionType == BulkOperationActionType.Delete)
            {
                string createOutputTable = BuildTemporaryTableDefinition(batch, includeDeleted, includeInserted)
                    .Replace("@(Model.TemporaryTableName)", "@(Model.OutputTableName)")
                    .Replace("@(Model.TemporaryTableNamePK)", "@(Model.OutputTableNamePK)");
                string selectOutput = GetOutputSelectSql(batch);
                string dropOutputTable = GetDropTemporaryTableSql(batch).Replace("@(Model.TemporaryTableName)", "@(Model.OutputTableName)");
                sql = createOutputTable + Environment.NewLine + sql + Environment.NewLine + selectOutput + Environment.NewLine + dropOutputTable;
                sql = sql.Replace("@(Model.OutputTable)", "INTO @(Model.OutputTableName)");
                return sql;
            }
        }
        sql = sql.Replace("@(Model.OutputTable)", "");
        return sql;
    }

    public string ResolveStagingPlaceholders(BulkBatch batch, DbCommand command, string sql, bool addParameters = true)
    {
        sql = batch.Options == ColumnKind.Direct
            ? BuildStagingValuesUnion(batch, command, sql, addParameters)
            : BuildIndexRangeStaging(batch, command, sql, addParameters);
        return sql;
    }

    public string BuildStagingValuesUnion(BulkBatch batch, DbCommand command, string sql, bool addParameters)
    {
        BulkOperation operation = batch.Operation;
        List<ColumnMapping2> columns = batch.Operation.ActionType == BulkOperationActionType.Delete ? operation.Context.DeleteColumns : operation.Context.TemporaryTableColumns;
        var rows = new List<string>();
        for (int rowIndex = batch.RowCount; rowIndex <= batch.BatchNumber; rowIndex++)
        {
            var values = new List<string>();
            for (int columnIndex = 0; columnIndex < columns.Count; columnIndex++)
            {
                ColumnMapping2 column = columns[columnIndex];
                string name = GetRowParameterName(batch, rowIndex, columnIndex);

                if (column.StagingName == "ZZZ_INDEX")
                {
                    values.Add(":" + name + " AS " + "\"" + column.StagingName + "\"");
                }
                else
                {
                    values.Add(":" + name + " AS " + column.StagingName);
                }

                DbParameter parameter = command.CreateParameter();
                parameter.ParameterName = ParameterPrefix + name;
                if (column.Column.DbType.ToString() == "Int")
                {
                    ParameterValueSetter(parameter, ParameterIndexSeed);
                }
                else
                {
                    ParameterValueSetter(parameter, column.Column.DbType);
                }
                parameter.Size = column.Column.Size;
                if (addParameters)
                {
                    command.Parameters.Add(parameter);
                }
            }
            rows.Add("SELECT " + string.Join(", ", values) + " FROM DUAL");
        }

        string staging = string.Join(Environment.NewLine + "UNION ALL ", rows);
        if (batch.Operation.AllowDuplicateKeys && batch.Operation.ActionType != BulkOperationActionType.Insert)
        {
            staging = WrapWithRowNumber(batch, staging);
        }
        sql = sql.Replace("@(Model.StagingTable)", staging);
        return sql;
    }

    public string BuildIndexRangeStaging(BulkBatch batch, DbCommand command, string sql, bool addParameters)
    {
        BulkOperation operation = batch.Operation;
        string indexStartName = GetIndexParameterName(batch, "IndexStart");
        string indexEndName = GetIndexParameterName(batch, "IndexEnd");
        string staging = SelectTempTableRangeSql;
        if (operation.AllowDuplicateKeys && operation.ActionType != BulkOperationActionType.Insert)
        {
            staging = WrapWithRowNumber(batch, staging);
        }

        string columnAlias = operation.ActionType != BulkOperationActionType.Delete
            ? string.Join(", ", operation.Context.TemporaryTableColumns.Select(column => GetTemporaryName(column) + " " + column.StagingName))
            : string.Join(", ", operation.Context.DeleteColumns.Select(column => GetTemporaryName(column) + " " + column.StagingName));

        sql = sql.Replace("@(Model.StagingTable)", staging)
            .Replace("@(Model.TemporaryTableName)", batch.TableName)
            .Replace("@(Model.TemporaryColumnAlias)", columnAlias)
            .Replace("@(Model.IndexStart)", ":" + indexStartName)
            .Replace("@(Model.IndexEnd)", ":" + indexEndName);

        if (addParameters)
        {
            DbParameter indexStart = command.CreateParameter();
            indexStart.ParameterName = ParameterPrefix + indexStartName;
            indexStart.DbType = DbType.Int32;
            command.Parameters.Add(indexStart);

            DbParameter indexEnd = command.CreateParameter();
            indexEnd.ParameterName = ParameterPrefix + indexEndName;
            indexEnd.DbType = DbType.Int32;
            command.Parameters.Add(indexEnd);
        }
        return sql;
    }

    public void BuildDeleteCommand(BulkBatch batch, DbCommand command)
    {
        BulkOperation operation = batch.Operation;
        bool hasOutput = operation.HasOutput;
        string sql = hasOutput ? BatchDeleteOutputTemplate : BatchDeleteTemplate;
        sql = sql.Replace("@(Model.DestinationTableName)", operation.Context.TableName)
            .Replace("@(Model.PrimaryKeyStagingJoin)", BuildPrimaryKeyStagingJoin(batch))
            .Replace("@(Model.BatchSize)", operation.Context.BatchSize.ToString());
        sql = ResolveStagingPlaceholders(batch, command, sql, true);
        if (hasOutput)
        {
            sql = sql.Replace("@(Model.OutputDeleted)", BuildOutputDeletedColumns(batch));
            sql = ApplyOutputClause(batch, sql, true, false);
        }
        command.CommandText += sql;
    }

    public void CreateTempTableCommand(BulkBatch batch, DbCommand command)
    {
        string sql = batch.Operation.Context.InformationSchemaTable.IsSqlAzure
            ? CreateTempTablePrimaryKeySql
            : batch.Operation.Context.InformationSchemaTable.UseTableVariable ? SqlServerTempTableDeclareSql : CreateTempTableSql;
        sql = sql.Replace("@(Model.TemporaryTableName)", batch.TableName)
            .Replace("@(Model.TemporaryTableNamePK)", batch.TableName.Replace(".", ""))
            .Replace("@(Model.TemporaryTableColumnCreate)", BuildTemporaryTableColumnList(batch));
        command.CommandText += sql;
    }

    public void DropTempTable(BulkBatch batch, DbCommand command)
    {
        string sql = DropTempTableSql.Replace("@(Model.TemporaryTableName)", batch.TableName);
        command.CommandText += sql;
    }

    public void TruncateTempTable(BulkBatch batch, DbCommand command)
    {
        string sql = TruncateTempTableSql.Replace("@(Model.TemporaryTableName)", batch.TableName);
        command.CommandText = sql;
    }

    public void BuildUpdateWithOutput(BulkBatch batch, DbCommand command)
    {
        if (string.IsNullOrEmpty(MergeCommandTemplate))
        {
            BulkOperation operation = batch.Operation;
            bool hasOutput = operation.HasOutput || operation.Context.OutputColumns.Count > 0;
            string sql = UpdateSetTemplate;
            sql = sql.Replace("@(Model.PrimaryKeyStagingJoin)", BuildPrimaryKeyStagingJoin(batch))
                .Replace("@(Model.ConcurrencyCondition)", BuildConcurrencyCondition(batch))
                .Replace("@(Model.UpdateSetFields)", BuildUpdateSetFields(batch))
                .Replace("@(Model.UpdateSetValues)", BuildUpdateSetValues(batch))
                .Replace("@(Model.RowNumberCondition)", operation.AllowDuplicateKeys ? "AND ZZZ_Row_Number = 1 " : "");
            if (hasOutput)
            {
                sql = sql.Replace("@(Model.OutputDeleted)", BuildOutputDeletedColumns(batch))
                    .Replace("@(Model.OutputInserted)", BuildOutputInsertedColumns(batch));
                sql = ApplyOutputClause(batch, sql, true, true);
            }
            MergeCommandTemplate = sql;
        }
        command.CommandText = ResolveStagingPlaceholders(batch, command, MergeCommandTemplate, true)
            .Replace("@(Model.DestinationTableName)", batch.Operation.Context.TableName)
            .Replace("@(Model.OutputTableName)", batch.TableName + "z")
            .Replace("@(Model.OutputTableNamePK)", batch.TableName.Replace(".", "") + "z");
    }

    public void SelectUpdatedRows(BulkBatch batch, DbCommand command)
    {
        command.CommandText = InsertOutputSelectSql
            .Replace("@(Model.DestinationTableName)", batch.Operation.Context.TableName)
            .Replace("@(Model.OutputInserted)", BuildOutputInsertedColumns(batch))
            .Replace("@(Model.PrimaryKeyStagingJoin)", BuildPrimaryKeyStagingJoin(batch))
            .Replace("@(Model.Action)", "UPDATE");
        command.CommandText = ResolveStagingPlaceholders(batch, command, command.CommandText, false);
    }

    public void SelectUpdatedDeletedRows(BulkBatch batch, DbCommand command)
    {
        command.CommandText = DeleteOutputSelectSql
            .Replace("@(Model.DestinationTableName)", batch.Operation.Context.TableName)
            .Replace("@(Model.OutputDeleted)", BuildOutputDeletedColumns(batch))
            .Replace("@(Model.PrimaryKeyStagingJoin)", BuildPrimaryKeyStagingJoin(batch))
            .Replace("@(Model.Action)", "UPDATE");
        command.CommandText = ResolveStagingPlaceholders(batch, command, command.CommandText, false);
    }

    public void BuildMergeCommand(BulkBatch batch, DbCommand command)
    {
        DispatchByMode(batch, command);
    }

    public void BuildSynchronizeCommand(BulkBatch batch, DbCommand command)
    {
        DispatchByMode(batch, command);
    }

    public void BuildUpsertCommand(BulkBatch batch, DbCommand command)
    {
        DispatchByMode(batch, command);
    }

    public void DispatchByMode(BulkBatch batch, DbCommand command)
    {
        if (batch.Options == ColumnKind.Direct)
        {
            BindEntityParameters(batch, command);
            return;
        }
        BindIndexParameters(batch, command);
    }

    public void BindEntityParameters(BulkBatch batch, DbCommand command)
    {
        BulkOperation operation = batch.Operation;
        List<ColumnMapping2> columns = batch.Operation.ActionType == BulkOperationActionType.Delete ? operation.Context.DeleteColumns : operation.Context.TemporaryTableColumns;

        if (batch.Result != null)
        {
            var values = (Dictionary<string, object>)batch.Result;
            if (values.Count == 0)
            {
                for (int rowIndex = batch.RowCount; rowIndex <= batch.BatchNumber; rowIndex++)
                {
                    batch.Destination.MoveNext();
                    for (int columnIndex = 0; columnIndex < columns.Count; columnIndex++)
                    {
                        string name = ParameterPrefix + GetRowParameterName(batch, rowIndex, columnIndex);
                        object value = batch.Destination.GetValue(columns[columnIndex].Binding);
                        values.Add(name, value ?? DBNull.Value);
                    }
                }
            }

            foreach (KeyValuePair<string, object> pair in values)
            {
                command.Parameters[pair.Key].Value = pair.Value;
            }
            return;
        }

        for (int rowIndex = batch.RowCount; rowIndex <= batch.BatchNumber; rowIndex++)
        {
            batch.Destination.MoveNext();
            for (int columnIndex = 0; columnIndex < columns.Count; columnIndex++)
            {
                string name = ParameterPrefix + GetRowParameterName(batch, rowIndex, columnIndex);
                object value = batch.Destination.GetValue(columns[columnIndex].Binding);
                command.Parameters[name].Value = value ?? DBNull.Value;
            }
        }
    }

    public void BindIndexParameters(BulkBatch batch, DbCommand command)
    {
        string indexStartName = ParameterPrefix + GetIndexParameterName(batch, "IndexStart");
        string indexEndName = ParameterPrefix + GetIndexParameterName(batch, "IndexEnd");
        command.Parameters[indexStartName].Value = batch.RowCount;
        command.Parameters[indexEndName].Value = batch.BatchNumber;
    }

    public void BindIndexRangeParameters(BulkBatch batch, DbCommand command)
    {
        string indexStartName = ParameterPrefix + GetIndexParameterName(batch, "IndexStart");
        string indexEndName = ParameterPrefix + GetIndexParameterName(batch, "IndexEnd");
        command.Parameters[indexStartName].Value = 0;
        command.Parameters[indexEndName].Value = int.MaxValue;
    }

    public void BuildDuplicateCommand(BulkBatch batch, DbCommand command)
    {
        DispatchByMode(batch, command);
    }

    public string BuildConcurrencyCondition(BulkBatch batch)
    {
        if (string.IsNullOrEmpty(ConcurrencyConditionCache))
        {
            ConcurrencyConditionCache = string.Join(", ", batch.Operation.Context.ConcurrencyColumns
                .Select(column => "DestinationTable." + column.EscapedName + " = StagingTable." + column.StagingName));
            if (!string.IsNullOrEmpty(ConcurrencyConditionCache))
            {
                ConcurrencyConditionCache = "AND " + ConcurrencyConditionCache;
            }
        }
        return ConcurrencyConditionCache;
    }

    public string BuildInsertColumnNames(BulkBatch batch)
    {
        if (string.IsNullOrEmpty(InsertColumnNamesCache))
        {
            List<ColumnMapping2> columns = UsesAllInsertColumns(batch.Operation)
                ? batch.Operation.Context.InsertColumnsWithIdentity
                : batch.Operation.Context.InsertColumns;
            InsertColumnNamesCache = string.Join(", ", columns.Select(column => column.EscapedName));
        }
        return InsertColumnNamesCache;
    }

    public string BuildInsertStagingNames(BulkBatch batch)
    {
        if (string.IsNullOrEmpty(InsertStagingNamesCache))
        {
            List<ColumnMapping2> columns = UsesAllInsertColumns(batch.Operation)
                ? batch.Operation.Context.InsertColumnsWithIdentity
                : batch.Operation.Context.InsertColumns;
            InsertStagingNamesCache = string.Join(", ", columns.Select(column =>
                column.Mapping != null && !string.IsNullOrEmpty(column.Mapping.FormulaInsert)
                    ? column.Mapping.FormulaInsert
                    : column.StagingName));
        }
        return InsertStagingNamesCache;
    }

    public string BuildOutputDeletedColumns(BulkBatch batch)
    {
        if (string.IsNullOrEmpty(OutputDeletedColumnsCache))
        {
            OutputDeletedColumnsCache = string.Join(", ", batch.Operation.Context.OutputDeletedColumns
                .Select(column => "DestinationTable." + column.EscapedName + " AS " + column.StagingName));
            if (string.IsNullOrEmpty(OutputDeletedColumnsCache))
            {
                OutputDeletedColumnsCache = "1";
            }
        }
        return OutputDeletedColumnsCache;
    }

    public string BuildOutputInsertedColumns(BulkBatch batch)
    {
        if (string.IsNullOrEmpty(OutputInsertedColumnsCache))
        {
            OutputInsertedColumnsCache = string.Join(", ", batch.Operation.Context.OutputInsertedColumns
                .Select(column => "DestinationTable." + column.Name + " AS " + column.StagingName));
            if (string.IsNullOrEmpty(OutputInsertedColumnsCache))
            {
                OutputInsertedColumnsCache = "1";
            }
        }
        return OutputInsertedColumnsCache;
    }

    public string BuildTemporaryTableDefinition(BulkBatch batch, bool includeDeleted, bool includeInserted)
    {
        if (string.IsNullOrEmpty(TemporaryTableDefinitionCache))
        {
            string sql = batch.Operation.Context.InformationSchemaTable.IsSqlAzure ? CreateTempTablePrimaryKeySql : CreateTempTableSql;
            var columns = new List<string>();
            columns.Add("[$action] VARCHAR(100) NULL");
            columns.Add("ZZZ_INDEX NUMBER(38) NULL");

            if (includeDeleted && batch.Operation.Context.OutputDeletedColumns != null)
            {
                if (batch.Operation.Context.OutputDeletedColumns.Count > 0)
                {
                    columns.AddRange(batch.Operation.Context.OutputDeletedColumns.Select(column => column.StagingName + " " + column.Column.TypeDeclaration));
                }
                else
                {
                    columns.Add("ZZZ_Deleted INT NULL");
                }
            }

            if (includeInserted && batch.Operation.Context.OutputInsertedColumns != null)
            {
                if (batch.Operation.Context.OutputInsertedColumns.Count > 0)
                {
                    columns.AddRange(batch.Operation.Context.OutputInsertedColumns.Select(column => column.StagingName + " " + column.Column.TypeDeclaration));
                }
                else
                {
                    columns.Add("ZZZ_Inserted INT NULL");
                }
            }

            sql = sql.Replace("@(Model.TemporaryTableColumnCreate)", string.Join(", ", columns));
            TemporaryTableDefinitionCache = sql;
        }
        return TemporaryTableDefinitionCache;
    }

    public string GetDropTemporaryTableSql(BulkBatch batch)
    {
        if (string.IsNullOrEmpty(DropTableSqlCache))
        {
            DropTableSqlCache = DropTempTableSql;
        }
        return DropTableSqlCache;
    }

    public string GetOutputSelectSql(BulkBatch batch)
    {
        if (string.IsNullOrEmpty(OutputSelectSqlCache))
        {
            OutputSelectSqlCache = SelectOutputTableSql;
        }
        return OutputSelectSqlCache;
    }

    public string BuildPrimaryKeyStagingJoin(BulkBatch batch)
    {
        List<ColumnMapping2> keys = batch.Operation.Context.PrimaryKeyColumns;

        if (batch.Operation.ActionType == BulkOperationActionType.Insert)
        {
            if (string.IsNullOrEmpty(PrimaryKeyJoinCache))
            {
                PrimaryKeyJoinCache = JoinKeys(keys, column => null);
            }
            return PrimaryKeyJoinCache;
        }

        if (batch.Operation.ActionType == BulkOperationActionType.Update)
        {
            if (string.IsNullOrEmpty(PrimaryKeyJoinUpdateCache))
            {
                PrimaryKeyJoinUpdateCache = JoinKeys(keys, column => column.Mapping?.FormulaPrimaryKeyUpdate);
            }
            return PrimaryKeyJoinUpdateCache;
        }

        if (batch.Operation.ActionType == BulkOperationActionType.Delete)
        {
            if (string.IsNullOrEmpty(PrimaryKeyJoinDeleteCache))
            {
                PrimaryKeyJoinDeleteCache = JoinKeys(keys, column => column.Mapping?.FormulaPrimaryKeyDelete);
            }
            return PrimaryKeyJoinDeleteCache;
        }

        if (batch.Operation.ActionType == BulkOperationActionType.Merge)
        {
            if (string.IsNullOrEmpty(PrimaryKeyJoinMergeCache))
            {
                PrimaryKeyJoinMergeCache = JoinKeys(keys, column => column.Mapping?.FormulaPrimaryKeyMerge);
            }
            return PrimaryKeyJoinMergeCache;
        }

        if (batch.Operation.ActionType == BulkOperationActionType.Synchronize)
        {
            if (string.IsNullOrEmpty(PrimaryKeyJoinSynchronizeCache))
            {
                PrimaryKeyJoinSynchronizeCache = JoinKeys(keys, column => column.Mapping?.FormulaPrimaryKeySynchronize);
            }
            return PrimaryKeyJoinSynchronizeCache;
        }

        throw new Exception("Unsupported Action!!!");
    }

    public string BuildTemporaryTableColumnList(BulkBatch batch)
    {
        if (batch.Operation.ActionType == BulkOperationActionType.Delete)
        {
            if (string.IsNullOrEmpty(TemporaryColumnsDeleteCache))
            {
                TemporaryColumnsDeleteCache = string.Join(", ", batch.Operation.Context.DeleteColumns
                    .Select(column => GetTemporaryName(column) + " " + column.Column.TypeDeclaration));
            }
            return TemporaryColumnsDeleteCache;
        }

        if (string.IsNullOrEmpty(TemporaryColumnsCache))
        {
            TemporaryColumnsCache = string.Join(", ", batch.Operation.Context.TemporaryTableColumns
                .Select(column => GetTemporaryName(column) + " " + column.Column.TypeDeclaration));
        }
        return TemporaryColumnsCache;
    }

    public string BuildUpdateSetFields(BulkBatch batch)
    {
        if (string.IsNullOrEmpty(UpdateSetFieldsCache))
        {
            UpdateSetFieldsCache = string.Join(", ", batch.Operation.Context.UpdateColumns.Select(column => column.EscapedName));
        }
        return UpdateSetFieldsCache;
    }

    public string BuildUpdateSetFieldNames(BulkBatch batch)
    {
        if (string.IsNullOrEmpty(UpdateSetFieldNamesCache))
        {
            UpdateSetFieldNamesCache = string.Join(", ", batch.Operation.Context.UpdateColumns.Select(column =>
            {
                if (column.Mapping != null && column.Mapping.FormulaType == ColumnMappingFormulaType.UpdateIfNotNull)
                {
                    return column.EscapedName + " = COALESCE(StagingTable." + column.StagingName + ", DestinationTable." + column.EscapedName + ")";
                }
                if (column.Mapping != null && !string.IsNullOrEmpty(column.Mapping.FormulaUpdate))
                {
                    return column.EscapedName + " = " + column.Mapping.FormulaUpdate;
                }
                return column.EscapedName + " = StagingTable." + column.StagingName;
            }));
        }
        return UpdateSetFieldNamesCache;
    }

    public string BuildUpdateSetValues(BulkBatch batch)
    {
        if (string.IsNullOrEmpty(UpdateSetValuesCache))
        {
            UpdateSetValuesCache = string.Join(", ", batch.Operation.Context.UpdateColumns.Select(column =>
            {
                if (column.Mapping != null && !string.IsNullOrEmpty(column.Mapping.FormulaUpdate))
                {
                    return column.Mapping.FormulaUpdate;
                }
                if (column.Mapping != null && column.Mapping.FormulaType == ColumnMappingFormulaType.UpdateIfNotNull)
                {
                    return "COALESCE(StagingTable." + column.StagingName + ", DestinationTable." + column.EscapedName + ")";
                }
                return "StagingTable." + column.StagingName;
            }));
        }
        return UpdateSetValuesCache;
    }

    private static bool UsesAllInsertColumns(BulkOperation operation)
    {
        return (operation.ActionType == BulkOperationActionType.Merge && operation.MergeKeepIdentity)
            || (operation.ActionType == BulkOperationActionType.Synchronize && operation.SynchronizeKeepIdentity)
            || (operation.ActionType == BulkOperationActionType.Insert && operation.InsertKeepIdentity);
    }

    private static string GetTemporaryName(ColumnMapping2 column)
    {
        return string.IsNullOrEmpty(column.CustomTemporaryName) ? column.Column.Alias : column.CustomTemporaryName;
    }

    private static string GetRowParameterName(BulkBatch batch, int rowIndex, int columnIndex)
    {
        BulkOperation operation = batch.Operation;
        int rowNumber = operation.UseAbsoluteParameterIndex ? rowIndex : rowIndex - batch.RowCount;
        return "z_" + operation.CommandParameterPrefix + rowNumber + "_" + columnIndex + operation.CommandParameterSuffix;
    }

    private static string GetIndexParameterName(BulkBatch batch, string name)
    {
        BulkOperation operation = batch.Operation;
        return operation.CommandParameterPrefix + (operation.UseAbsoluteParameterIndex ? batch.RowCount + "_" : "") + name + operation.CommandParameterSuffix;
    }

    private static string WrapWithRowNumber(BulkBatch batch, string staging)
    {
        return RowNumberStagingSql
            .Replace("@(Model.StagingTableTemplate)", staging)
            .Replace("@(Model.PrimaryKeysName)", string.Join(",", batch.Operation.Context.PrimaryKeyColumns.Select(column => column.StagingName)));
    }

    private static string JoinKeys(List<ColumnMapping2> keys, Func<ColumnMapping2, string> formula)
    {
        bool nullSafe = keys.Count > 1;
        return string.Join(" AND ", keys.Select(column =>
        {
            string customFormula = formula(column);
            if (!string.IsNullOrEmpty(customFormula))
            {
                return "DestinationTable." + column.EscapedName + " = " + customFormula;
            }
            if (nullSafe)
            {
                return "(DestinationTable." + column.EscapedName + " = StagingTable." + column.StagingName
                    + " OR (DestinationTable." + column.EscapedName + " IS NULL AND StagingTable." + column.StagingName + " IS NULL))";
            }
            return "DestinationTable." + column.EscapedName + " = StagingTable." + column.StagingName;
        }));
    }
}
#endif
