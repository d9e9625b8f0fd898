/*
 * Drops a table by splicing the given name, unchanged, into a DROP TABLE statement and running it
 * on the connection within the caller's transaction, so callers must pass an already bracketed or
 * qualified name.
 */
using System.Data;

internal class TableDropper
{

    internal static string DropTableSql = "DROP TABLE {TableName}";

    internal static void DropTable(IDbConnection connection, string tableName, IDbTransaction transaction)
    {
        using (var scope = new ConnectionScope(connection))
        {
            string sqlCmd = DropTableSql.Replace("{TableName}", tableName);
            using(IDbCommand cmd = connection.CreateCommand())
            {
                cmd.CommandText = sqlCmd;
                cmd.Transaction = transaction;
                cmd.ExecuteNonQuery();
            }
        }
    }
}
