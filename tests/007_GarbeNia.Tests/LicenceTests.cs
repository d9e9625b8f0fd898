using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace GarbeNia.Tests
{
    public class LicenceTests
    {
        [Fact]
        public void A_public_job_without_a_licence_refuses_before_writing()
        {
            using (var context = ShopContext.Create())
            {
                var error = Assert.Throws<Exception>(() => context.BulkInsert(new[] { new Customer { Name = "Ann", Points = 1 } }));

                Assert.Contains("The trial period is expired", error.Message);
                using (var fresh = new ShopContext(ShopContext.CloneConnection(context)))
                {
                    Assert.Empty(fresh.Customers.ToList());
                }
            }
        }

        /// <summary>
        /// The async jobs run the public job on the thread pool, which refuses the same way; a
        /// token cancelled already stops the job before it starts.
        /// </summary>
        [Fact]
        public async Task The_async_jobs_refuse_the_same_way_and_a_cancelled_token_stops_them_first()
        {
            using (var context = ShopContext.Create())
            {
                var customers = new List<Customer> { new Customer { Name = "Ann", Points = 1 } };
                foreach (var job in new Func<CancellationToken, Task>[] { x => context.BulkInsertAsync(customers, null, x), x => context.BulkUpdateAsync(customers, null, x), x => context.BulkDeleteAsync(customers, null, x), x => context.BulkMergeAsync(customers, null, x), x => context.BulkSynchronizeAsync(customers, null, x) })
                {
                    Assert.Contains("The trial period is expired", (await Assert.ThrowsAsync<Exception>(() => job(CancellationToken.None))).Message);
                    await Assert.ThrowsAnyAsync<OperationCanceledException>(() => job(new CancellationToken(true)));
                }

                using (var fresh = new ShopContext(ShopContext.CloneConnection(context)))
                {
                    Assert.Empty(fresh.Customers.ToList());
                }
            }
        }

        /// <summary>
        /// BulkSaveChanges orders Entity Framework's own update commands and writes each group
        /// through a public bulk operation, which checks the licence; the refusal rolls back.
        /// </summary>
        [Fact]
        public void BulkSaveChanges_refuses_in_its_nested_bulk_writes_and_saves_nothing()
        {
            using (var context = ShopContext.Create())
            {
                context.Customers.AddRange(new[] { new Customer { Name = "Ann", Points = 1 }, new Customer { Name = "Bob", Points = 2 } });
                context.SaveChanges();
                var customers = context.Customers.OrderBy(x => x.Id).ToList();
                customers[0].Points = 10;
                context.Customers.Remove(customers[1]);
                context.Customers.Add(new Customer { Name = "Cid", Points = 3 });

                var error = Assert.Throws<Exception>(() => context.BulkSaveChanges());

                Assert.Contains("The trial period is expired", error.InnerException.Message);
                using (var fresh = new ShopContext(ShopContext.CloneConnection(context)))
                {
                    Assert.Equal(new[] { "Ann:1", "Bob:2" }, fresh.Customers.OrderBy(x => x.Id).ToList().Select(x => x.Name + ":" + x.Points));
                }
            }
        }
    }
}
