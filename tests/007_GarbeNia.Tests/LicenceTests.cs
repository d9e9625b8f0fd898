using System;
using System.Linq;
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
    }
}
