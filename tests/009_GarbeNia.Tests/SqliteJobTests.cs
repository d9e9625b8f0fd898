using System.Collections.Generic;
using System.Linq;
using Xunit;

/// <summary>Each job on a DbContext and an ObjectContext of the shipped model, over SQLite, begun behind the licence check.</summary>
public class SqliteJobTests
{
    [Fact]
    public void BulkInsert_on_a_DbContext_inserts_and_brings_the_identity_values_back()
    {
        using (var db = new SqliteDatabase())
        using (var ctx = db.CreateContext())
        {
            var customers = new List<Customer> { new Customer { Name = "a", Score = 1 }, new Customer { Name = "b", Score = 2 } };
            BulkWriteHelper.InvokeBulkInsert(new Behind<Customer>(ctx), ctx, customers);
            Assert.Equal(2L, db.Scalar("SELECT COUNT(*) FROM p009_customer"));
            Assert.Equal(new[] { 1L, 2L }, customers.Select(x => x.Id));
        }
    }
}
