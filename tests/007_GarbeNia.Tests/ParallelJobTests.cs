using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace GarbeNia.Tests
{
    /// <summary>Entity jobs of Entity Framework 6 on SQLite with UseParallel, behind the licence gate.</summary>
    public class ParallelJobTests
    {
        [Fact]
        public void Parallel_BulkUpdate_copies_output_values_back_to_the_entities()
        {
            using (var context = ShopContext.Create())
            {
                context.Customers.AddRange(new[] { new Customer { Name = "Ann", Points = 1 }, new Customer { Name = "Bob", Points = 2 } });
                context.SaveChanges();
                var ids = context.Customers.OrderBy(x => x.Id).Select(x => x.Id).ToList();
                var changed = new List<Customer> { new Customer { Id = ids[0], Name = "Anna" }, new Customer { Id = ids[1], Name = "Bo" } };

                BulkExecutor3.BulkUpdate(context, new BehindGateOperation<Customer>(context, x =>
                {
                    x.UseParallel = true;
                    x.PostConfiguration = o => o.ColumnMappings.Find(m => m.SourceName == "Points").Direction = ColumnMappingDirectionType.Output;
                }), changed);

                Assert.Equal(new[] { 1, 2 }, changed.Select(x => x.Points));
            }
        }
    }
}
