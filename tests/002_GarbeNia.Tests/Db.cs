using System;
using System.Data;
using System.Data.Common;
using System.IO;

namespace GarbeNia.Tests;

/// <summary>Opens the test databases and runs the tests' own SQL on them.</summary>
internal static class Db
{
    public static DbConnection SQLite()
    {
        var connection = new System.Data.SQLite.SQLiteConnection("Data Source=" + Path.Combine(Path.GetTempPath(), "p002_" + Guid.NewGuid().ToString("N") + ".db"));
        connection.Open();
        return connection;
    }

    public static DbConnection MicrosoftSqlite()
    {
        var connection = new Microsoft.Data.Sqlite.SqliteConnection("Data Source=" + Path.Combine(Path.GetTempPath(), "p002_" + Guid.NewGuid().ToString("N") + ".db"));
        connection.Open();
        return connection;
    }

    public static DbConnection PostgreSql()
    {
        var connection = new Npgsql.NpgsqlConnection(Environment.GetEnvironmentVariable("BACKEND_PGSQL"));
        connection.Open();
        return connection;
    }

    public static DbConnection MariaDb()
    {
        var connection = new MySqlConnector.MySqlConnection(Environment.GetEnvironmentVariable("BACKEND_MARIADB") + ";AllowLoadLocalInfile=true");
        connection.Open();
        return connection;
    }

    public static void Execute(IDbConnection connection, string sql)
    {
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        command.ExecuteNonQuery();
    }

    public static long Count(IDbConnection connection, string sql)
    {
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        return Convert.ToInt64(command.ExecuteScalar());
    }
}
