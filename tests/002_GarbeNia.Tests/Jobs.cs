using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using SelnoRen.Plus;
using Xunit;

namespace GarbeNia.Tests;

internal static class Jobs
{
    public static List<p002_customer> Customers(string prefix, int count) =>
        Enumerable.Range(1, count).Select(i => new p002_customer { Name = prefix + i, Age = i }).ToList();

    /// <summary>Insert, Update, Merge, Delete and Synchronize in turn, checking the table after each.</summary>
    public static void RunAll(DbConnection connection)
    {
        var customers = Customers("N", 3);
        connection.BulkInsert(customers);
        Assert.Equal(new[] { 1, 2, 3 }, customers.Select(x => x.Id));

        customers[0].Age = 10;
        connection.BulkUpdate(customers.Take(1));
        Assert.Equal(new[] { "1:N1:10", "2:N2:2", "3:N3:3" }, Db.Customers(connection));

        var merged = new List<p002_customer> { customers[1], new p002_customer { Name = "M", Age = 4 } };
        merged[0].Name = "merged";
        connection.BulkMerge(merged);
        Assert.Equal(4, merged[1].Id);
        Assert.Equal(new[] { "1:N1:10", "2:merged:2", "3:N3:3", "4:M:4" }, Db.Customers(connection));

        connection.BulkDelete(customers.Skip(2));
        Assert.Equal(new[] { "1:N1:10", "2:merged:2", "4:M:4" }, Db.Customers(connection));

        var synchronized = new List<p002_customer> { customers[0], new p002_customer { Name = "S", Age = 5 } };
        connection.BulkSynchronize(synchronized);
        Assert.Equal(5, synchronized[1].Id);
        Assert.Equal(new[] { "1:N1:10", "5:S:5" }, Db.Customers(connection));
    }
}
