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
    /// read back, two result sets follow the shape BulkSqlProvider.FinishMergeCommand reads: the
    /// rows matched before the insert (UPDATE, with ZZZ_Index), then the inserted rows (INSERT,
    /// in identity order) or, without an identity, every staged row after the insert (TOCHECK,
    /// with ZZZ_Index, told apart by the first set).
    /// </summary>
    public void PrepareMergeCommand(BulkContext context, DbCommand command)
    {
        var staging = Staging(context, command);
        var target = context.Operation.Context.TargetName;
        var columns = InsertColumns(context);
        var update = UpdateColumns(context);
        var output = HasOutput(context);
        var identity = Identity(context);
        var joined = " FROM " + target + " AS DestinationTable INNER JOIN " + staging + " ON " + KeyJoin(context);
        var sql = "";

        if (update.Count > 0 && !context.Operation.IgnoreOnMergeUpdate)
        {
            sql += "UPDATE " + target + " AS DestinationTable INNER JOIN " + staging + " ON " + KeyJoin(context) + " SET " + UpdateSets(update, "DestinationTable.") + ";\r\n";
        }

        if (output)
        {
            sql += "SELECT " + Output(context, "UPDATE", true) + joined + " ORDER BY StagingTable.ZZZ_Index;\r\n";
        }

        sql += "INSERT INTO " + target + " (" + InsertNames(columns) + ")\r\nSELECT " + InsertValues(columns) + " FROM " + staging
            + " WHERE NOT EXISTS (SELECT 1 FROM " + target + " AS ExistingTable WHERE " + KeyJoin(context, "ExistingTable") + ") ORDER BY StagingTable.ZZZ_Index;";

        if (output)
        {
            // The statement right after the INSERT: LAST_INSERT_ID() is the first identity it
            // generated and ROW_COUNT() the rows it inserted (0 rows give an empty range).
            sql += identity != null
                ? "\r\nSELECT " + Output(context, "INSERT", false) + " FROM " + target + " AS DestinationTable WHERE " + identity + " >= LAST_INSERT_ID() AND " + identity + " < LAST_INSERT_ID() + ROW_COUNT() ORDER BY " + identity + ";"
                : "\r\nSELECT " + Output(context, "TOCHECK", true) + joined + " ORDER BY StagingTable.ZZZ_Index;";
        }

        command.CommandText = sql;
    }

    public void BindInsertParameters(BulkContext context, DbCommand command) => BindStaging(context, command);

    public void BindUpdateParameters(BulkContext context, DbCommand command) => BindStaging(context, command);

    public void BindDeleteParameters(BulkContext context, DbCommand command) => BindStaging(context, command);

    public void BindMergeParameters(BulkContext context, DbCommand command) => BindStaging(context, command);
}
