using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using GarbeNia;

/// <summary>
/// The PostgreSQL statements of PostgreSqlBulkWriter. Each action reads the batch's staged rows
/// (VALUES with a column list, or the temporary table's index range) and returns with RETURNING
/// the rows PostgreSqlBulkWriter reads back: $action, ZZZ_Index and the name_zzzinserted values.
/// A merge is an UPDATE of the matched rows and an INSERT of the others, in the staging order.
/// </summary>
internal class CommandHooks : StagingSqlBuilder
{
    public CommandHooks()
    {
        ValueSetter = ProviderParameterSetters.SetNpgsqlDbType;
    }

    protected override string QuoteAlias(string name) => "\"" + name + "\"";

    protected override string RowsSource(List<List<string>> rows, List<ColumnMappingState> columns)
    {
        return "SELECT * FROM (VALUES " + string.Join(", ", rows.Select(x => "(" + string.Join(", ", x) + ")")) + ") AS Rows (" + string.Join(", ", columns.Select(StagingName)) + ")";
    }

    /// <summary>
    /// RETURNING of an INSERT ... SELECT cannot read the staging rows, so the inserted rows come
    /// back in staging order without their index; PostgreSqlBulkWriter numbers them from the
    /// batch start.
    /// </summary>
    public void PrepareInsertCommand(BulkContext context, DbCommand command)
    {
        var columns = InsertColumns(context);
        command.CommandText = "INSERT INTO " + context.Operation.Context.TargetName + " AS DestinationTable (" + InsertNames(columns) + ")\r\n"
            + "SELECT " + InsertValues(columns) + " FROM " + Staging(context, command) + " ORDER BY StagingTable.ZZZ_Index"
            + (HasOutput(context) ? "\r\nRETURNING " + Output(context, "INSERT", false) : "") + ";";
    }

    public void PrepareUpdateCommand(BulkContext context, DbCommand command)
    {
        command.CommandText = UpdateSql(context, command, "zzz_index") + ";";
    }

    public void PrepareDeleteCommand(BulkContext context, DbCommand command)
    {
        command.CommandText = "DELETE FROM " + context.Operation.Context.TargetName + " AS DestinationTable USING " + Staging(context, command) + " WHERE " + KeyJoin(context)
            + (HasOutput(context) ? "\r\nRETURNING " + Output(context, "DELETE", true) : "") + ";";
    }

    /// <summary>The matched rows are updated (or, with nothing to update, selected), then the others inserted in staging order.</summary>
    public void PrepareMergeCommand(BulkContext context, DbCommand command)
    {
        var target = context.Operation.Context.TargetName;
        var columns = InsertColumns(context);
        var staging = Staging(context, command);
        var matched = UpdateColumns(context).Count > 0 && !context.Operation.IgnoreOnMergeUpdate
            ? UpdateSql(context, command, "ZZZ_Index", staging)
            : "SELECT " + Output(context, "UPDATE", true) + " FROM " + target + " AS DestinationTable INNER JOIN " + staging + " ON " + KeyJoin(context);

        command.CommandText = matched + ";\r\n"
            + "INSERT INTO " + target + " AS DestinationTable (" + InsertNames(columns) + ")\r\n"
            + "SELECT " + InsertValues(columns) + " FROM " + staging
            + " WHERE NOT EXISTS (SELECT 1 FROM " + target + " AS ExistingTable WHERE " + KeyJoin(context, "ExistingTable") + ") ORDER BY StagingTable.ZZZ_Index"
            + "\r\nRETURNING " + Output(context, "INSERT", false) + ";";
    }

    private string UpdateSql(BulkContext context, DbCommand command, string indexAlias, string staging = null)
    {
        var output = Output(context, "UPDATE", false) + ", StagingTable.ZZZ_Index AS " + indexAlias;
        return "UPDATE " + context.Operation.Context.TargetName + " AS DestinationTable SET " + UpdateSets(UpdateColumns(context), "")
            + " FROM " + (staging ?? Staging(context, command)) + " WHERE " + KeyJoin(context)
            + "\r\nRETURNING " + output;
    }

    public void BindInsertParameters(BulkContext context, DbCommand command) => BindStaging(context, command);

    public void BindUpdateParameters(BulkContext context, DbCommand command) => BindStaging(context, command);

    public void BindDeleteParameters(BulkContext context, DbCommand command) => BindStaging(context, command);

    public void BindMergeParameters(BulkContext context, DbCommand command) => BindStaging(context, command);

    /// <summary>Synchronize: the rows of the destination that the temporary table does not hold are deleted first.</summary>
    public void PrepareStartCommand(BulkContext context, DbCommand command)
    {
        var operation = context.Operation;
        var filter = string.IsNullOrEmpty(operation.SynchronizeDeleteDestinationTableFilterFormula) ? "" : " AND (" + operation.SynchronizeDeleteDestinationTableFilterFormula + ")";
        command.CommandText = "DELETE FROM " + operation.Context.TargetName + " AS DestinationTable WHERE NOT EXISTS (SELECT 1 FROM " + context.TemporaryTableName + " AS StagingTable WHERE " + KeyJoin(context) + ")" + filter
            + (operation.RequiresRowsAffectedValidation ? "\r\nRETURNING 'DELETE' AS \"$action\"" : "") + ";";
    }

    /// <summary>The start statement reads the whole temporary table, so it binds no value.</summary>
    public void BindStartParameters(BulkContext context, DbCommand command)
    {
        command.Parameters.Clear();
    }

    /// <summary>The temporary table holds the staged columns, typed as in the destination, and ZZZ_Index.</summary>
    public void BuildMergeCommand(BulkContext context, DbCommand command)
    {
        var columns = StagingColumns(context).Where(c => c.ColumnName != "ZZZ_Index").Select(c => "DestinationTable." + c.SchemaColumn.EscapedName + " AS " + StagingName(c));
        command.CommandText += "CREATE TEMP TABLE " + context.TemporaryTableName + " AS SELECT " + string.Join(", ", columns.Concat(new[] { "0 AS ZZZ_Index" }))
            + " FROM " + context.Operation.Context.TargetName + " AS DestinationTable LIMIT 0;";
    }

    public void BuildClusteredIndexCommand(BulkContext context, DbCommand command)
    {
        command.CommandText += "CREATE INDEX ON " + context.TemporaryTableName + " (ZZZ_Index);";
    }

    public void BuildAnalyzeCommand(BulkContext context, DbCommand command)
    {
        command.CommandText += "ANALYZE " + context.TemporaryTableName + ";";
    }

    /// <summary>Drops the temporary table.</summary>
    public void BuildUpdateCommand(BulkContext context, DbCommand command)
    {
        command.CommandText += "DROP TABLE IF EXISTS " + context.TemporaryTableName + ";";
    }
}
