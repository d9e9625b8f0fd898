using System;
using System.Collections.Generic;
using System.Data.Objects;
using System.Threading.Tasks;
using Z.EntityFramework.Extensions;
using Xunit;

/// <summary>
/// No key is valid and the trial counts as over, so the public jobs of a
/// DbContext and an ObjectContext refuse with the product's message before writing anything.
/// </summary>
public class LicenceTests
{
    private const string Refusal = "The trial period is expired. Please buy a product license or go to http://www.vendor.example and download the latest trial version.";

    [Fact]
    public void The_jobs_of_a_DbContext_refuse_without_a_licence()
    {
        using (var db = new SqliteDatabase())
        using (var ctx = db.CreateContext())
        {
            var customers = new List<Customer> { new Customer { Name = "a", Score = 1 } };
            foreach (var job in new Action[] { () => ctx.BulkInsert(customers), () => ctx.BulkUpdate(customers), () => ctx.BulkDelete(customers), () => ctx.BulkMerge(customers), () => ctx.BulkSynchronize(customers), () => ctx.SingleInsert(customers[0]), () => ctx.SingleUpdate(customers[0]), () => ctx.SingleDelete(customers[0]), () => ctx.SingleMerge(customers[0]) })
            {
                Assert.Equal(Refusal, Assert.Throws<Exception>(job).Message);
            }
            Assert.Equal(0L, db.Scalar("SELECT COUNT(*) FROM p009_customer"));
        }
    }

    [Fact]
    public async Task The_async_jobs_of_an_ObjectContext_refuse_the_same_way()
    {
        using (var db = new SqliteDatabase())
        using (var context = db.CreateObjectContext())
        {
            var customers = new List<Customer> { new Customer { Name = "a", Score = 1 } };
            foreach (var job in new Func<Task>[] { () => context.BulkInsertAsync(customers), () => context.BulkUpdateAsync(customers), () => context.BulkDeleteAsync(customers), () => context.BulkMergeAsync(customers), () => context.BulkSynchronizeAsync(customers) })
            {
                Assert.Equal(Refusal, (await Assert.ThrowsAsync<Exception>(job)).Message);
            }
            Assert.Equal(0L, db.Scalar("SELECT COUNT(*) FROM p009_customer"));
        }
    }
}
