using System.Data.Common;
using System.Linq;

/// <summary>
/// The Oracle statements of the array-binding writer: those of BulkSqlBuilder4, with the merge
/// statement and the key join of its insert-if-not-exists step.
/// </summary>
internal class CommandSettingsStore : BulkSqlBuilder4
{
    /// <summary>The merge updates the matched rows, with their output, as BulkSqlBuilder4 does for a merge.</summary>
    public void PrepareMergeCommand(BulkContext context, DbCommand command)
    {
        PrepareUpdateWithOutputCommand(context, command);
    }

    /// <summary>The key columns of the destination equal to those of the given table.</summary>
    public string OuptutParamQueryJoinWhere(BulkContext context, string tableName)
    {
        var destination = context.Operation.Context.TargetName;
        return string.Join(" AND ", context.Operation.Context.ConvertedColumns.Select(c => destination + "." + c.DbTypeName + " = " + tableName + "." + c.DbTypeName));
    }
}
