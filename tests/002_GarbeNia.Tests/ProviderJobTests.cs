using System;
using SelnoRen.Plus;
using SelnoRen.Sql;
using Xunit;

namespace GarbeNia.Tests;

/// <summary>The five jobs through each other driver the code has its own path for.</summary>
public class ProviderJobTests
{
    [Fact]
    public void MicrosoftDataSqlite_runs_every_job()
    {
        using var connection = Db.MicrosoftSqlite();
        Jobs.RunAll(connection);
    }

    [Fact]
    public void PostgreSql_runs_every_job_and_truncates()
    {
        using var connection = Db.PostgreSql();
        Jobs.RunAll(connection);

        connection.TruncateTable<p002_customer>();

        Assert.Empty(Db.Customers(connection));
    }

    [Fact]
    public void MariaDb_runs_every_job_through_MySqlConnector_and_MySqlData()
    {
        using (var connection = Db.MariaDb())
        using (var transaction = connection.BeginTransaction())
        {
            var customers = Jobs.Customers("T", 2);
            transaction.BulkInsert(customers);
            transaction.BulkDelete(customers[0]);
            Assert.Equal(new[] { "2:T2:2" }, Db.Customers(connection, transaction));
        }

        using (var connection = Db.MariaDb())
            Jobs.RunAll(connection);

        using (var connection = Db.MariaDbMySqlData())
            Jobs.RunAll(connection);
    }
}
