using System;
using System.Linq;
using GarbeNia;

/// <summary>Checks an EF Core operation against what its database accepts in one command.</summary>
internal static class BulkTarget
{
    /// <summary>
    /// Every mapped column of a row is sent as one parameter, so a row with more columns than the
    /// database accepts parameters in a command (SQL Server 2100, SQLite 32766) cannot be sent.
    /// </summary>
    internal static void ThrowIfHasMoreThanVariableLimit<T>(BulkOperation<T> bulkOperation) where T : class
    {
        var connectionTypeName = bulkOperation.Connection?.GetType().FullName ?? "";
        int limit;
        if (connectionTypeName.Contains("SqlClient"))
        {
            limit = 2100;
        }
        else if (connectionTypeName.Contains("Sqlite") || connectionTypeName.Contains("SQLite"))
        {
            limit = 32766;
        }
        else
        {
            return;
        }

        var columnCount = bulkOperation.ColumnMappings.Count(x => x.Direction != ColumnMappingDirectionType.Output);
        if (columnCount > limit)
        {
            throw new Exception("Oops! The entity maps " + columnCount + " columns, more than the " + limit + " parameters the database accepts in one command.");
        }
    }
}
