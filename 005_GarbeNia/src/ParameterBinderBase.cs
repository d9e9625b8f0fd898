using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.Linq.Mapping;
using System.Linq;
using GarbeNia;

/// <summary>
/// Writes the Oracle statements of OracleBulkProvider3, which works through a staging table: the
/// rows of the operation are bulk-copied into context.TableName with their position in
/// "ZZZ_INDEX", and each batch statement reads the staging rows whose index lies between the
/// :IndexStart and :IndexEnd parameters. With a sequence (Table.SequenceName) and values to read
/// back, the generated keys are drawn first into the identity table (SequenceIndexTableName).
/// </summary>
internal class ParameterBinderBase
{
    /// <summary>Sets the provider type of the index parameters (Oracle.DataAccess by default).</summary>
    public Action<DbParameter, object> ParameterInitializer = ProviderParameterBinders.SetOracleDbType;

    /// <summary>The prefix of parameter names in the SQL text.</summary>
    public string ParameterPrefix = ":";

    /// <summary>The provider type code of the index parameters: OracleDbType.Int32.</summary>
    public int DefaultDbTypeCode = 112;

    public ParameterBinderBase()
    {
    }

    #region Staging and identity tables

    /// <summary>An empty staging table with the staging columns and "ZZZ_INDEX".</summary>
    public void PrepareCreateTempTable(BulkOperationContext context, DbCommand command)
    {
        var columns = context.BulkOperation.Context.StagingColumns.Select(x => x.IsTechnicalIdentity ? "CAST(NULL AS NUMBER(38)) AS \"ZZZ_INDEX\"" : x.DestinationEscapedName);
        command.CommandText = "CREATE TABLE " + context.TableName + " AS SELECT " + string.Join(", ", columns) + " FROM " + context.BulkOperation.Context.DestinationTableName + " WHERE 1 = 0";
    }

    public void AppendDropTempTable(BulkOperationContext context, DbCommand command)
    {
        command.CommandText = "DROP TABLE " + context.TableName;
    }

    public void PrepareDropTempTable(BulkOperationContext context, DbCommand command, string tableName)
    {
        command.CommandText = "DROP TABLE " + tableName;
    }

    public void PrepareTruncateTempTable(BulkOperationContext context, DbCommand command, string tableName)
    {
        command.CommandText = "TRUNCATE TABLE " + tableName;
    }

    /// <summary>Empties the staging table before it is dropped.</summary>
    public void PrepareTruncateOutputTable(BulkOperationContext context, DbCommand command)
    {
        command.CommandText = "TRUNCATE TABLE " + context.TableName;
    }

    /// <summary>The identity table: each staging row's index with the key the sequence gave it.</summary>
    public void PrepareCreateIdentityTable(BulkOperationContext context, DbCommand command)
    {
        command.CommandText = "CREATE TABLE " + context.SequenceIndexTableName + " (\"ZZZ_INDEX\" NUMBER(38), \"ZZZ_IDENTITY\" NUMBER(38))";
    }

    public void PrepareTruncateIdentityTable(BulkOperationContext context, DbCommand command)
    {
        command.CommandText = "TRUNCATE TABLE " + context.SequenceIndexTableName;
    }

    public void PrepareDropIdentityTable(BulkOperationContext context, DbCommand command)
    {
        command.CommandText = "DROP TABLE " + context.SequenceIndexTableName;
    }

    #endregion

    #region Actions

    /// <summary>
    /// The insert. When the keys come from a sequence and values are read back, the keys are drawn
    /// into the identity table first and the insert takes them from there.
    /// </summary>
    public void PrepareInsertCommand(BulkOperationContext context, DbCommand command)
    {
        command.CommandText = UsesSequenceOutput(context)
            ? InsertFromSequence(context, false)
            : "INSERT INTO " + context.BulkOperation.Context.DestinationTableName + " (" + InsertColumnNames(context) + ")"
              + " SELECT " + InsertStagingNames(context) + " FROM " + context.TableName + " StagingTable WHERE " + IndexRange()
              + (context.BulkOperation.InsertIfNotExists ? " AND NOT EXISTS (SELECT 1 FROM " + context.BulkOperation.Context.DestinationTableName + " DestinationTable WHERE " + PrimaryKeyJoin(context) + ")" : "");
        AddIndexParameters(command);
    }

    /// <summary>After a merge that only updated: inserts the staging rows the table does not hold.</summary>
    public void PrepareInsertNotExists(BulkOperationContext context, DbCommand command)
    {
        command.CommandText = "INSERT INTO " + context.BulkOperation.Context.DestinationTableName + " (" + InsertColumnNames(context) + ")"
            + " SELECT " + InsertStagingNames(context) + " FROM " + context.TableName + " StagingTable WHERE " + IndexRange()
            + " AND NOT EXISTS (SELECT 1 FROM " + context.BulkOperation.Context.DestinationTableName + " DestinationTable WHERE " + PrimaryKeyJoin(context) + ")";
        AddIndexParameters(command);
    }

    /// <summary>The same, with the keys drawn from the sequence into the identity table.</summary>
    public void PrepareInsertAllNotExists(BulkOperationContext context, DbCommand command)
    {
        command.CommandText = InsertFromSequence(context, true);
        AddIndexParameters(command);
    }

    public void PrepareDeleteCommand(BulkOperationContext context, DbCommand command)
    {
        command.CommandText = "DELETE FROM " + context.BulkOperation.Context.DestinationTableName + " DestinationTable WHERE EXISTS (SELECT 1 FROM " + context.TableName + " StagingTable WHERE "
            + PrimaryKeyJoin(context) + " AND " + IndexRange() + ")";
        AddIndexParameters(command);
    }

    /// <summary>
    /// The merge. It also inserts only when values are read back without a sequence; otherwise it
    /// updates, and PrepareInsertNotExists or PrepareInsertAllNotExists inserts after it.
    /// </summary>
    public void PrepareUpdateCommand(BulkOperationContext context, DbCommand command)
    {
        var operation = context.BulkOperation;
        var insertsToo = (operation.UseAudit || operation.Context.OutputMappings.Count > 0) && !UsesSequenceOutput(context);
        command.CommandText = MergeStatement(context, true, insertsToo);
        AddIndexParameters(command);
    }

    /// <summary>The update: a merge that only updates the matched rows.</summary>
    public void PrepareUpdateOutputCommand(BulkOperationContext context, DbCommand command)
    {
        command.CommandText = MergeStatement(context, true, false);
        AddIndexParameters(command);
    }

    #endregion

    #region Output

    /// <summary>The rows about to be deleted, with their old values.</summary>
    public void PrepareSelectDeletedOutput(BulkOperationContext context, DbCommand command)
    {
        SelectMatched(context, command, "DELETE", context.BulkOperation.Context.OutputDeletedMappings);
    }

    /// <summary>The rows about to be updated, with their old values.</summary>
    public void PrepareSelectUpdatedDeleteOutput(BulkOperationContext context, DbCommand command)
    {
        SelectMatched(context, command, "UPDATE", context.BulkOperation.Context.OutputDeletedMappings);
    }

    /// <summary>The updated rows, with their new values.</summary>
    public void PrepareSelectUpdatedOutput(BulkOperationContext context, DbCommand command)
    {
        SelectMatched(context, command, "UPDATE", context.BulkOperation.Context.OutputInsertedMappings);
    }

    /// <summary>The rows the inserts took their keys for, with their new values.</summary>
    public void PrepareSelectInsertedIdentity(BulkOperationContext context, DbCommand command)
    {
        var identity = context.BulkOperation.Context.Table.IdentityColumn;
        command.CommandText = "SELECT IdentityTable.\"ZZZ_INDEX\", 'INSERT' AS \"ZZZ_action\", " + OutputNames(context.BulkOperation.Context.OutputInsertedMappings)
            + " FROM " + context.BulkOperation.Context.DestinationTableName + " DestinationTable INNER JOIN " + context.SequenceIndexTableName + " IdentityTable ON DestinationTable." + identity.EscapedName + " = IdentityTable.\"ZZZ_IDENTITY\"";
    }

    /// <summary>After a merge: the batch's rows, inserted (found through the identity table) or updated.</summary>
    public void PrepareSelectMergeOutput(BulkOperationContext context, DbCommand command)
    {
        var identity = context.BulkOperation.Context.Table.IdentityColumn;
        command.CommandText = "SELECT StagingTable.\"ZZZ_INDEX\", CASE WHEN IdentityTable.\"ZZZ_INDEX\" IS NULL THEN 'UPDATE' ELSE 'INSERT' END AS \"ZZZ_action\", " + OutputNames(context.BulkOperation.Context.OutputInsertedMappings)
            + " FROM " + context.TableName + " StagingTable LEFT JOIN " + context.SequenceIndexTableName + " IdentityTable ON IdentityTable.\"ZZZ_INDEX\" = StagingTable.\"ZZZ_INDEX\""
            + " INNER JOIN " + context.BulkOperation.Context.DestinationTableName + " DestinationTable ON (DestinationTable." + identity.EscapedName + " = IdentityTable.\"ZZZ_IDENTITY\" OR (" + PrimaryKeyJoin(context) + "))"
            + " WHERE " + IndexRange();
        AddIndexParameters(command);
        BindIndexRange(context, command);
    }

    #endregion

    #region Parameters

    public void BindInsertParameters(BulkOperationContext context, DbCommand command)
    {
        BindIndexRange(context, command);
    }

    public void BindUpdateParameters(BulkOperationContext context, DbCommand command)
    {
        BindIndexRange(context, command);
    }

    public void BindDeleteParameters(BulkOperationContext context, DbCommand command)
    {
        BindIndexRange(context, command);
    }

    public void BindMergeParameters(BulkOperationContext context, DbCommand command)
    {
        BindIndexRange(context, command);
    }

    #endregion

    /// <summary>A LINQ to SQL context mapping the element type on the destination table, for the *FromQuery actions.</summary>
    public ExecutionResult BuildMappingContext(BulkOperationContext context)
    {
        var operation = context.BulkOperation;
        var columns = operation.Context.StagingColumns.Where(x => !x.IsTechnicalIdentity)
            .Select(x => "<Column Name=\"" + x.DestinationName + "\" Member=\"" + x.Accessor + "\"" + (x.IsPrimaryKey ? " IsPrimaryKey=\"true\"" : "") + " />");
        var xml = BulkSqlBuilder.ColumnMappingXmlTemplate
            .Replace("@(Model.DestinationTableName)", operation.Context.DestinationTableName)
            .Replace("@(Model.EntityType)", operation.ElementType.FullName)
            .Replace("@(Model.ColumnMappings)", string.Join(Environment.NewLine, columns));

        return new ExecutionResult(operation.Connection2, XmlMappingSource.FromXml(xml));
    }

    private static bool UsesSequenceOutput(BulkOperationContext context)
    {
        var operation = context.BulkOperation;
        return !string.IsNullOrEmpty(operation.Context.Table.SequenceName) && (operation.UseAudit || operation.Context.OutputMappings.Count > 0);
    }

    /// <summary>
    /// A block that draws a sequence key for each staging row of the batch into the identity
    /// table, then inserts the rows with those keys.
    /// </summary>
    private string InsertFromSequence(BulkOperationContext context, bool onlyMissing)
    {
        var operation = context.BulkOperation;
        var identity = operation.Context.Table.IdentityColumn;
        var notExists = onlyMissing ? " AND NOT EXISTS (SELECT 1 FROM " + operation.Context.DestinationTableName + " DestinationTable WHERE " + PrimaryKeyJoin(context) + ")" : "";
        var columns = InsertColumns(context).Where(x => x.DestinationColumn != identity).ToList();

        return "BEGIN"
            + " INSERT INTO " + context.SequenceIndexTableName + " (\"ZZZ_INDEX\", \"ZZZ_IDENTITY\") SELECT StagingTable.\"ZZZ_INDEX\", " + operation.Context.Table.SequenceName + ".NEXTVAL FROM " + context.TableName + " StagingTable WHERE " + IndexRange() + notExists + ";"
            + " INSERT INTO " + operation.Context.DestinationTableName + " (" + identity.EscapedName + string.Concat(columns.Select(x => ", " + x.DestinationEscapedName)) + ")"
            + " SELECT IdentityTable.\"ZZZ_IDENTITY\"" + string.Concat(columns.Select(x => ", StagingTable." + x.DestinationEscapedName))
            + " FROM " + context.TableName + " StagingTable INNER JOIN " + context.SequenceIndexTableName + " IdentityTable ON IdentityTable.\"ZZZ_INDEX\" = StagingTable.\"ZZZ_INDEX\" WHERE " + IndexRange() + ";"
            + " END;";
    }

    private string MergeStatement(BulkOperationContext context, bool updates, bool inserts)
    {
        var operation = context.BulkOperation;
        var setColumns = operation.Context.UpdateColumns.Where(x => !x.IsTechnicalIdentity).ToList();
        var sql = "MERGE INTO " + operation.Context.DestinationTableName + " DestinationTable USING (SELECT * FROM " + context.TableName + " WHERE \"ZZZ_INDEX\" BETWEEN " + ParameterPrefix + "IndexStart AND " + ParameterPrefix + "IndexEnd) StagingTable ON (" + PrimaryKeyJoin(context) + ")";

        var hasBranch = false;
        if (updates && setColumns.Count > 0)
        {
            sql += " WHEN MATCHED THEN UPDATE SET " + string.Join(", ", setColumns.Select(x => "DestinationTable." + x.DestinationEscapedName + " = StagingTable." + x.DestinationEscapedName));
            hasBranch = true;
        }

        if (inserts)
        {
            sql += " WHEN NOT MATCHED THEN INSERT (" + InsertColumnNames(context) + ") VALUES (" + InsertStagingNames(context) + ")";
            hasBranch = true;
        }

        // A merge with no branch left is not valid; a count over the same rows, which changes
        // nothing, stands in.
        return hasBranch ? sql : "SELECT COUNT(*) FROM " + context.TableName + " StagingTable WHERE " + IndexRange();
    }

    private void SelectMatched(BulkOperationContext context, DbCommand command, string action, List<ColumnMapping2> columns)
    {
        command.CommandText = "SELECT StagingTable.\"ZZZ_INDEX\", '" + action + "' AS \"ZZZ_action\", " + OutputNames(columns)
            + " FROM " + context.BulkOperation.Context.DestinationTableName + " DestinationTable INNER JOIN " + context.TableName + " StagingTable ON " + PrimaryKeyJoin(context)
            + " WHERE " + IndexRange();
        AddIndexParameters(command);
        BindIndexRange(context, command);
    }

    private static string OutputNames(List<ColumnMapping2> columns)
    {
        return columns.Count == 0 ? "1 AS \"ZZZ_NONE\"" : string.Join(", ", columns.Select(x => "DestinationTable." + x.DestinationEscapedName + " AS \"" + x.StagingName + "\""));
    }

    private static List<ColumnMapping2> InsertColumns(BulkOperationContext context)
    {
        var operation = context.BulkOperation;
        var columns = operation.InsertKeepIdentity || operation.MergeKeepIdentity ? operation.Context.InsertColumnsWithIdentity : operation.Context.InsertColumns;
        return columns.Where(x => !x.IsTechnicalIdentity && !x.IgnoreOnInsert && (x.Mapping == null || !x.Mapping.IgnoreOnInsert)).ToList();
    }

    private static string InsertColumnNames(BulkOperationContext context)
    {
        return string.Join(", ", InsertColumns(context).Select(x => x.DestinationEscapedName));
    }

    private static string InsertStagingNames(BulkOperationContext context)
    {
        return string.Join(", ", InsertColumns(context).Select(x => "StagingTable." + x.DestinationEscapedName));
    }

    /// <summary>The keys joined null-safe: equal values, or both null.</summary>
    private static string PrimaryKeyJoin(BulkOperationContext context)
    {
        return string.Join(" AND ", context.BulkOperation.Context.PrimaryKeyMappings.Select(x =>
            "(DestinationTable." + x.DestinationEscapedName + " = StagingTable." + x.DestinationEscapedName + " OR (DestinationTable." + x.DestinationEscapedName + " IS NULL AND StagingTable." + x.DestinationEscapedName + " IS NULL))"));
    }

    private string IndexRange()
    {
        return "StagingTable.\"ZZZ_INDEX\" BETWEEN " + ParameterPrefix + "IndexStart AND " + ParameterPrefix + "IndexEnd";
    }

    private void AddIndexParameters(DbCommand command)
    {
        foreach (var name in new[] { "IndexStart", "IndexEnd" })
        {
            if (command.Parameters.Contains(name))
                continue;

            var parameter = command.CreateParameter();
            parameter.ParameterName = name;
            ParameterInitializer(parameter, DefaultDbTypeCode);
            command.Parameters.Add(parameter);
        }
    }

    private static void BindIndexRange(BulkOperationContext context, DbCommand command)
    {
        command.Parameters["IndexStart"].Value = context.RowCount;
        command.Parameters["IndexEnd"].Value = context.BatchOffset;
    }
}
