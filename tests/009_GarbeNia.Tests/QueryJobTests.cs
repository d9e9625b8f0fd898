using System.Linq;
using Z.EntityFramework.Extensions;
using Xunit;

/// <summary>DeleteFromQuery and UpdateFromQuery on an IQueryable of the shipped model, over SQLite (these entries carry no licence check).</summary>
public class QueryJobTests
{
    [Fact]
    public void DeleteFromQuery_deletes_the_rows_the_query_selects()
    {
        using (var db = new SqliteDatabase())
        using (var ctx = db.CreateContext())
        {
            db.Execute("INSERT INTO p009_invoice VALUES (1, 1, 7, 10)", "INSERT INTO p009_invoice VALUES (1, 2, 7, 20)", "INSERT INTO p009_invoice VALUES (2, 1, 8, 30)");
            var count = ctx.Invoices.Where(x => x.Amount > 15).DeleteFromQuery();
            Assert.Equal(2, count);
            Assert.Equal(10L, db.Scalar("SELECT SUM(Amount) FROM p009_invoice"));
        }
    }

    [Fact]
    public void UpdateFromQuery_sets_the_values_of_the_expression_on_the_rows_the_query_selects()
    {
        using (var db = new SqliteDatabase())
        using (var ctx = db.CreateContext())
        {
            db.Execute("INSERT INTO p009_customer (Name, Score) VALUES ('a', 1)", "INSERT INTO p009_customer (Name, Score) VALUES ('b', 5)");
            var minimum = 2;
            var count = ctx.Customers.Where(x => x.Score > minimum).UpdateFromQuery(x => new Customer { Name = "c", Score = x.Score + 10 });
            Assert.Equal(1, count);
            Assert.Equal("a:1,c:15", string.Join(",", ctx.Customers.OrderBy(x => x.Id).ToList().Select(x => x.Name + ":" + x.Score)));
        }
    }
}
