using System.Data;
using GarbeNia.Internal;
using SelnoRen.Sql;

#pragma warning disable CS1591, CS0612, CS3021, IDE1006

/// <summary>
/// Builds and runs a plain SQL Server TRUNCATE TABLE, optionally limited to partitions. The table
/// name is pasted into the text as given, so any quoting or schema prefix must already be part of
/// it.
/// </summary>
internal class SqlServerTruncateExecutor
{
    internal static string SqlServerTruncateSql = "TRUNCATE TABLE {TableName}";

    internal static void Execute(SqlServerTruncateTableOptions options, string tableName, IDbConnection connection, IDbTransaction? transaction)
    {
        if (tableName == null)
            throw new Exception("Oops! The table name cannot be null.");

        // Example: tableName "[dbo].[Orders]" with PartitionNumbers {2, 2, 5} gives "TRUNCATE
        // TABLE [dbo].[Orders] WITH (PARTITIONS (2,5));".
        string sql = SqlServerTruncateSql.Replace("{TableName}", tableName);

        // add partition numbers. Partition numbers need to be distinct because there could be duplicated partition numbers in PartitionNumbers, but we can truncate the same partition only once per statement.
        if (options.PartitionNumbers != null && options.PartitionNumbers.Count() > 0) 
            sql = sql + " WITH (PARTITIONS (" + string.Join(",", options.PartitionNumbers.Distinct()) + "));";

        //------------------------------------------
        // Execute the request.
        using (var connectionToUse = new ConnectionScope(connection))
        using (var command = connection.CreateCommand())
        {
            command.CommandText = sql;

            // Only sets the command's transaction when one is given; otherwise the command runs
            // under whatever the connection has.
            if (transaction != null)
                command.Transaction = transaction;

            command.ExecuteNonQuery();
        }
    }
}
