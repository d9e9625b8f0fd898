using System;
using System.Linq;
using Z.EntityFramework.Extensions;
using Xunit;

/// <summary>BulkSaveChanges on a DbContext of the shipped model, over SQLite.</summary>
public class SaveChangesTests
{
    /// <summary>
    /// With Entity Framework propagation the pending changes go through System.Data.Entity's own
    /// update translator first; the writes that follow are nested public bulk operations, each of
    /// which runs the licence check, so without a licence the save stops there and writes nothing.
    /// </summary>
    [Fact]
    public void BulkSaveChanges_checks_the_changes_with_the_update_translator_then_its_writes_refuse_without_a_licence()
    {
        using (var db = new SqliteDatabase())
        using (var ctx = db.CreateContext())
        {
            db.Execute("INSERT INTO p009_customer (Name, Score) VALUES ('a', 1)");
            ctx.Customers.Single().Score = 2;
            ctx.Customers.Add(new Customer { Name = "b", Score = 3 });

            var error = Assert.Throws<Exception>(() => ctx.BulkSaveChanges(true));

            Assert.Equal("An error occurred while updating the entries. See the inner exception for details.", error.Message);
            Assert.StartsWith("The trial period is expired.", error.InnerException.Message);
            Assert.Equal("a:1", db.Scalar("SELECT group_concat(Name || ':' || Score) FROM p009_customer"));
        }
    }

    [Fact]
    public void A_failed_BulkSaveChanges_closes_the_connection_it_opened()
    {
        using (var db = new SqliteDatabase())
        using (var ctx = db.CreateContext())
        {
            db.Execute("INSERT INTO p009_customer (Name, Score) VALUES ('a', 1)");
            ctx.Customers.Single().Score = 2;

            Assert.Throws<Exception>(() => ctx.BulkSaveChanges(true));

            Assert.Equal(System.Data.ConnectionState.Closed, ctx.Database.Connection.State);
        }
    }
}
