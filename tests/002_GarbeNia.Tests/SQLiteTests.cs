using System.Collections.Generic;
using System.Linq;
using SelnoRen.Plus;
using Xunit;

namespace GarbeNia.Tests;

public class p002_customer
{
    public int Id { get; set; }
    public string Name { get; set; }
    public int Age { get; set; }
}

public class SQLiteTests
{
    private const string CreateCustomer = "CREATE TABLE p002_customer (Id INTEGER PRIMARY KEY AUTOINCREMENT, Name TEXT, Age INTEGER)";

    private static List<p002_customer> Customers(int count) =>
        Enumerable.Range(1, count).Select(i => new p002_customer { Name = "N" + i, Age = i }).ToList();

    [Fact]
    public void BulkInsert_returns_identity_values()
    {
        using var connection = Db.SQLite();
        Db.Execute(connection, CreateCustomer);
        var customers = Customers(3);

        connection.BulkInsert(customers);

        Assert.Equal(new[] { 1, 2, 3 }, customers.Select(x => x.Id));
        Assert.Equal(3, Db.Count(connection, "SELECT COUNT(*) FROM p002_customer"));
    }
}
