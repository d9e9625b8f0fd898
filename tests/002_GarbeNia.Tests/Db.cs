using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.IO;

namespace GarbeNia.Tests;

public class p002_customer
{
    public int Id { get; set; }
    public string Name { get; set; }
    public int Age { get; set; }
}

/// <summary>A table without any key.</summary>
public class p002_nokey
{
    public string Name { get; set; }
    public int Age { get; set; }
}

/// <summary>A customer whose key may be null until the database gives it.</summary>
public class p002_nullable
{
    public int? Id { get; set; }
    public string Name { get; set; }
}

/// <summary>A type whose table no test creates.</summary>
public class p002_missing
{
    public int Id { get; set; }
}

/// <summary>Opens the test databases, creates the tests' tables and reads them back.</summary>
internal static class Db
{
    public static DbConnection SQLite()
    {
        var connection = new System.Data.SQLite.SQLiteConnection("Data Source=" + TempFile());
        connection.Open();
        Execute(connection, "CREATE TABLE p002_customer (Id INTEGER PRIMARY KEY AUTOINCREMENT, Name TEXT, Age INTEGER); CREATE TABLE p002_nokey (Name TEXT, Age INTEGER)");
        return connection;
    }

    public static DbConnection MicrosoftSqlite()
    {
        var connection = new Microsoft.Data.Sqlite.SqliteConnection("Data Source=" + TempFile());
        connection.Open();
        Execute(connection, "CREATE TABLE p002_customer (Id INTEGER PRIMARY KEY AUTOINCREMENT, Name TEXT, Age INTEGER)");
        return connection;
    }

    public static DbConnection PostgreSql()
    {
        var connection = new Npgsql.NpgsqlConnection(Environment.GetEnvironmentVariable("BACKEND_PGSQL"));
        connection.Open();
        Execute(connection, "DROP TABLE IF EXISTS p002_customer; CREATE TABLE p002_customer (\"Id\" SERIAL PRIMARY KEY, \"Name\" TEXT, \"Age\" INT)");
        return connection;
    }

    /// <summary>The MySQL writers keep a named lock in a user variable, which MySqlConnector allows only when asked.</summary>
    public static DbConnection MariaDb()
    {
        var connection = new MySqlConnector.MySqlConnection(Environment.GetEnvironmentVariable("BACKEND_MARIADB") + ";AllowUserVariables=true");
        connection.Open();
        Execute(connection, "DROP TABLE IF EXISTS p002_customer; CREATE TABLE p002_customer (Id INT AUTO_INCREMENT PRIMARY KEY, Name VARCHAR(50), Age INT)");
        return connection;
    }

    public static DbConnection MariaDbMySqlData()
    {
        var connection = new MySql.Data.MySqlClient.MySqlConnection(Environment.GetEnvironmentVariable("BACKEND_MARIADB") + ";Allow User Variables=true");
        connection.Open();
        Execute(connection, "DROP TABLE IF EXISTS p002_customer; CREATE TABLE p002_customer (Id INT AUTO_INCREMENT PRIMARY KEY, Name VARCHAR(50), Age INT)");
        return connection;
    }

    public static void Execute(IDbConnection connection, string sql)
    {
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        command.ExecuteNonQuery();
    }

    /// <summary>The customer rows as "Id:Name:Age", ordered by Id.</summary>
    public static List<string> Customers(IDbConnection connection, IDbTransaction transaction = null)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = connection is Npgsql.NpgsqlConnection
            ? "SELECT \"Id\", \"Name\", \"Age\" FROM p002_customer ORDER BY \"Id\""
            : "SELECT Id, Name, Age FROM p002_customer ORDER BY Id";
        var rows = new List<string>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
            rows.Add(reader.GetValue(0) + ":" + reader.GetValue(1) + ":" + reader.GetValue(2));
        return rows;
    }

    private static string TempFile() => Path.Combine(Path.GetTempPath(), "p002_" + Guid.NewGuid().ToString("N") + ".db");
}
