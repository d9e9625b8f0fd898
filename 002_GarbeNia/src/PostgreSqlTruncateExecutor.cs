/*
 * Builds a PostgreSQL TRUNCATE statement by filling a text template from the options and a table
 * name, then runs it once as a non-query. The table name must come from exactly one source: the
 * tableName argument or options.TableNames. The command runs inside a ConnectionScope and joins
 * the transaction only when one is passed.
 */
using System.Data;
using GarbeNia.Internal;
using SelnoRen.Sql;

#pragma warning disable CS1591, CS0612, CS3021, IDE1006

internal class PostgreSqlTruncateExecutor
{
    /// <summary>
    /// Each brace group is a literal token replaced in Execute; options that are off become empty
    /// strings, so the final text can keep extra spaces.
    /// </summary>
    internal static string PostgreSqlTruncateSql = "TRUNCATE TABLE {ONLY} {TableName} {RESTART IDENTITY} {CASCADE | RESTRICT}";

    internal static void Execute(PostgreSqlTruncateTableOptions options, string tableName, IDbConnection connection, IDbTransaction? transaction)
    {
        if (tableName != null)
        {
            if (options.TableNames != null && options.TableNames.Any())
                throw new Exception("Oops! You cannot specify a table name or a type and use the PostgreSqlTruncateTableOptions.TableNames option at the same time.");
        }

        if (tableName == null)
        {
            if (options.TableNames == null || !options.TableNames.Any())
                throw new Exception("Oops! You need to either specify a table name in the parameters or specify at least one in the `PostgreSqlTruncateTableOptions.TableNames`.");

            // Several names become one comma list, so TableNames ["a", "b"] yields "a, b" and a
            // single statement truncates both tables.
            tableName = string.Join(", ", options.TableNames);
        }

        if (options.UseCascade && options.UseRestrict)
            throw new Exception("Oops! You cannot use the `UseCascade` and `UseRestrict` options at the same time.");

        // {TableName} is replaced last; with only UseOnly set and tableName "a", the text becomes
        // "TRUNCATE TABLE ONLY a  ".
        string sql = PostgreSqlTruncateSql
            .Replace("{ONLY}", options.UseOnly ? "ONLY" : "")
            .Replace("{RESTART IDENTITY}", options.UseRestartIdentity ? "RESTART IDENTITY" : "")
            .Replace("{CASCADE | RESTRICT}", options.UseCascade ? "CASCADE" : "")
            .Replace("{CASCADE | RESTRICT}", options.UseRestrict ? "RESTRICT" : "")
            .Replace("{TableName}", tableName);

        //------------------------------------------
        // Execute the request.
        using (var connectionToUse = new ConnectionScope(connection))
        using (var command = connection.CreateCommand())
        {
            command.CommandText = sql;

            if (transaction != null)
                command.Transaction = transaction;

            command.ExecuteNonQuery();
        }

    }
}
