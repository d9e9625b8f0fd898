using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using GarbeNia;

/// <summary>
/// The MySQL statements of BulkSqlProvider. The batch's staged rows are a UNION ALL of SELECTs
/// of parameters (or the temporary table's index range). Values an insert generates are read
/// back from LAST_INSERT_ID() and ROW_COUNT() in insertion order; values of matched rows by
/// joining the staged rows again. Each returned row carries $action, ZZZ_Index and the
/// name_zzzinserted values BulkSqlProvider reads.
/// </summary>
internal class ParameterBinderBase : StagingSqlBuilder
{
    public ParameterBinderBase()
    {
        ValueSetter = ProviderParameterSetters.SetMySqlDbType;
    }

    /// <summary>How generated values are read back without keys: LAST_INSERT_ID() when the table has an identity.</summary>
    internal static string GetCommandType(BulkOperation operation)
    {
        return operation.Context.SchemaTable.IdentityColumn != null ? "LAST_INSERT_ID" : null;
    }

    internal static bool IsMySqlConnector(BulkOperation operation, string commandType)
    {
        return operation.Provider == ProviderType.MySqlConnector;
    }

    protected override string QuoteAlias(string name) => "`" + name + "`";

    protected override string RowsSource(List<List<string>> rows, List<ColumnMappingState> columns)
    {
        return string.Join(" UNION ALL ", rows.Select(x => "SELECT " + string.Join(", ", x.Select((value, i) => value + " AS " + StagingName(columns[i])))));
    }

    private static string Identity(BulkContext context)
    {
        var identity = context.Operation.Context.SchemaTable.IdentityColumn;
        return identity == null ? null : "DestinationTable." + identity.EscapedName;
    }

    /// <summary>Inserts the staged rows; with values to read back, selects the inserted rows by their identity range.</summary>
    public void PrepareInsertCommand(BulkContext context, DbCommand command)
    {
        var staging = Staging(context, command);
        var target = context.Operation.Context.TargetName;
        var columns = InsertColumns(context);
        var sql = "INSERT INTO " + target + " (" + InsertNames(columns) + ")\r\nSELECT " + InsertValues(columns) + " FROM " + staging + " ORDER BY StagingTable.ZZZ_Index;";

        if (HasOutput(context))
        {
            var identity = Identity(context);
            sql += identity != null
                ? "\r\nSELECT " + Output(context, "INSERT", false) + " FROM " + target + " AS DestinationTable WHERE " + identity + " >= LAST_INSERT_ID() AND " + identity + " < LAST_INSERT_ID() + ROW_COUNT() ORDER BY " + identity + ";"
                : "\r\nSELECT " + Output(context, "UPDATE", true) + " FROM " + target + " AS DestinationTable INNER JOIN " + staging + " ON " + KeyJoin(context) + ";";
        }

        command.CommandText = sql;
    }

    public void PrepareUpdateCommand(BulkContext context, DbCommand command)
    {
        var staging = Staging(context, command);
        var target = context.Operation.Context.TargetName;
        var sql = "UPDATE " + target + " AS DestinationTable INNER JOIN " + staging + " ON " + KeyJoin(context) + " SET " + UpdateSets(UpdateColumns(context), "DestinationTable.") + ";";
        if (HasOutput(context))
        {
            sql += "\r\nSELECT " + Output(context, "UPDATE", true) + " FROM " + target + " AS DestinationTable INNER JOIN " + staging + " ON " + KeyJoin(context) + ";";
        }

        command.CommandText = sql;
    }

    public void PrepareDeleteCommand(BulkContext context, DbCommand command)
    {
        var staging = Staging(context, command);
        var target = context.Operation.Context.TargetName;
        var sql = "";
        if (HasOutput(context))
        {
            sql = "SELECT " + Output(context, "DELETE", true) + " FROM " + target + " AS DestinationTable INNER JOIN " + staging + " ON " + KeyJoin(context) + ";\r\n";
        }

        command.CommandText = sql + "DELETE DestinationTable FROM " + target + " AS DestinationTable INNER JOIN " + staging + " ON " + KeyJoin(context) + ";";
    }

    /// <summary>
    /// The matched rows are updated, then the others inserted in staging order. With values to
    /// read back, one table lists the matched rows (UPDATE, by ZZZ_Index) and the inserted ones
    /// (INSERT, in identity order).
    /// </summary>
    public void PrepareMergeCommand(BulkContext context, DbCommand command)
    {
        var staging = Staging(context, command);
        var target = context.Operation.Context.TargetName;
        var columns = InsertColumns(context);
        var update = UpdateColumns(context);
        var output = HasOutput(context);
        var identity = Identity(context);
        var sql = "";

        if (output && identity != null)
        {
            sql += "SET @zzz_last_id = 0, @zzz_count = 0;\r\n";
        }

        if (update.Count > 0 && !context.Operation.IgnoreOnMergeUpdate)
        {
            sql += "UPDATE " + target + " AS DestinationTable INNER JOIN " + staging + " ON " + KeyJoin(context) + " SET " + UpdateSets(update, "DestinationTable.") + ";\r\n";
        }

        if (output)
        {
            sql += "CREATE TEMPORARY TABLE zzz_matched AS SELECT StagingTable.ZZZ_Index FROM " + target + " AS DestinationTable INNER JOIN " + staging + " ON " + KeyJoin(context) + ";\r\n";
        }

        sql += "INSERT INTO " + target + " (" + InsertNames(columns) + ")\r\nSELECT " + InsertValues(columns) + " FROM " + staging
            + " WHERE NOT EXISTS (SELECT 1 FROM " + target + " AS ExistingTable WHERE " + KeyJoin(context, "ExistingTable") + ") ORDER BY StagingTable.ZZZ_Index;";

        if (output)
        {
            var matched = "SELECT " + Output(context, "UPDATE", true) + ", 0 AS zzz_order FROM " + target + " AS DestinationTable INNER JOIN " + staging + " ON " + KeyJoin(context)
                + " WHERE StagingTable.ZZZ_Index IN (SELECT ZZZ_Index FROM zzz_matched)";
            if (identity != null)
            {
                sql += "\r\nSET @zzz_last_id = LAST_INSERT_ID(), @zzz_count = ROW_COUNT();"
                    + "\r\nSELECT * FROM (" + matched + " UNION ALL SELECT " + Output(context, "INSERT", false) + ", NULL AS ZZZ_Index, " + identity + " AS zzz_order FROM " + target + " AS DestinationTable WHERE "
                    + identity + " >= @zzz_last_id AND " + identity + " < @zzz_last_id + @zzz_count) AS zzz_output ORDER BY zzz_order;";
            }
            else
            {
                sql += "\r\n" + matched.Replace(" WHERE StagingTable.ZZZ_Index IN (SELECT ZZZ_Index FROM zzz_matched)", "") + ";";
            }

            sql += "\r\nDROP TEMPORARY TABLE zzz_matched;";
        }

        command.CommandText = sql;
    }

    public void BindInsertParameters(BulkContext context, DbCommand command) => BindStaging(context, command);

    public void BindUpdateParameters(BulkContext context, DbCommand command) => BindStaging(context, command);

    public void BindDeleteParameters(BulkContext context, DbCommand command) => BindStaging(context, command);

    public void BindMergeParameters(BulkContext context, DbCommand command) => BindStaging(context, command);
}
