using System;
using System.Collections.Generic;
using System.Linq;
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

    [Fact]
    public void MariaDb_merge_in_a_transaction_returns_each_key_to_its_row()
    {
        using var connection = Db.MariaDb();
        var customers = Jobs.Customers("T", 3);
        connection.BulkInsert(customers);
        customers[1].Name = "changed";
        var merged = new List<p002_customer> { customers[1], new p002_customer { Name = "new", Age = 4 } };

        using (var transaction = connection.BeginTransaction())
        {
            transaction.BulkMerge(merged);
            transaction.Commit();
        }

        Assert.Equal(new[] { 2, 4 }, merged.Select(x => x.Id));
        Assert.Equal(new[] { "1:T1:1", "2:changed:2", "3:T3:3", "4:new:4" }, Db.Customers(connection));
    }
}
