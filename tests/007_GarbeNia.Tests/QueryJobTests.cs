using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xunit;
using Z.EntityFramework.Extensions;

namespace GarbeNia.Tests
{
    /// <summary>The jobs that work from a query or from keys, on SQLite.</summary>
    public class QueryJobTests
    {
        private static ShopContext Seeded()
        {
            var context = ShopContext.Create();
            context.Customers.AddRange(new[]
            {
                new Customer { Name = "Ann", Points = 1 },
                new Customer { Name = "Bob", Points = 2 },
                new Customer { Name = "Cid", Points = 3 },
            });
            context.SaveChanges();
            return context;
        }

        /// <summary>Stocks A1:1, A2:2 and B1:3, keyed by warehouse and product.</summary>
        private static ShopContext SeededStocks()
        {
            var context = ShopContext.Create();
            context.Stocks.AddRange(new[]
            {
                new Stock { Warehouse = "A", ProductId = 1, Quantity = 1 },
                new Stock { Warehouse = "A", ProductId = 2, Quantity = 2 },
                new Stock { Warehouse = "B", ProductId = 1, Quantity = 3 },
            });
            context.SaveChanges();
            return context;
        }

        private static List<Customer> Read(ShopContext context)
        {
            using (var fresh = new ShopContext(ShopContext.CloneConnection(context)))
            {
                return fresh.Customers.AsNoTracking().OrderBy(x => x.Id).ToList();
            }
        }

        [Fact]
        public void BatchDelete_deletes_the_rows_the_query_selects()
        {
            using (var context = Seeded())
            {
                var deleted = context.Customers.Where(x => x.Points >= 2).BatchDelete();

                Assert.Equal(2, deleted);
                Assert.Equal(new[] { "Ann" }, Read(context).Select(x => x.Name));
            }
        }

        [Fact]
        public void BulkDelete_with_a_predicate_deletes_the_matching_rows()
        {
            using (var context = Seeded())
            {
                context.Customers.BulkDelete(new Dictionary<string, object> { { "Name", "Bob" } });

                Assert.Equal(new[] { "Ann", "Cid" }, Read(context).Select(x => x.Name));
            }
        }

        [Fact]
        public void UpdateFromQuery_sets_values_and_expressions_on_the_selected_rows()
        {
            using (var context = Seeded())
            {
                var updated = context.Customers.Where(x => x.Name != "Ann").UpdateFromQuery(x => new Customer { Points = x.Points * 10 });
                context.Customers.Where(x => x.Name == "Ann").UpdateFromQuery(new Dictionary<string, object> { { "Name", "Anna" } });

                Assert.Equal(2, updated);
                var rows = Read(context);
                Assert.Equal(new[] { "Anna", "Bob", "Cid" }, rows.Select(x => x.Name));
                Assert.Equal(new[] { 1, 20, 30 }, rows.Select(x => x.Points));
            }
        }

        [Fact]
        public void UpdateFromQuery_computes_each_row_by_every_key_column_of_a_composite_key()
        {
            using (var context = SeededStocks())
            {
                var updated = context.Stocks.Where(x => x.Quantity > 1).UpdateFromQuery(x => new Stock { Quantity = x.Quantity * 10 });

                Assert.Equal(2, updated);
                using (var fresh = new ShopContext(ShopContext.CloneConnection(context)))
                {
                    Assert.Equal(new[] { "A1:1", "A2:20", "B1:30" }, fresh.Stocks.AsNoTracking().OrderBy(x => x.Warehouse).ThenBy(x => x.ProductId).ToList().Select(x => x.Warehouse + x.ProductId + ":" + x.Quantity));
                }
            }
        }

        [Fact]
        public async Task BatchDeleteAsync_deletes_on_the_thread_pool()
        {
            using (var context = Seeded())
            {
                var deleted = await context.Customers.Where(x => x.Name == "Cid").BatchDeleteAsync();

                Assert.Equal(1, deleted);
                Assert.Equal(new[] { "Ann", "Bob" }, Read(context).Select(x => x.Name));
            }
        }

        [Fact]
        public void InsertFromQuery_copies_the_selected_rows_into_a_table()
        {
            using (var context = Seeded())
            {
                var inserted = context.Customers.Where(x => x.Points > 1).InsertFromQuery("Customer", x => new { x.Name, x.Points });

                Assert.Equal(2, inserted);
                Assert.Equal(new[] { "Ann", "Bob", "Cid", "Bob", "Cid" }, Read(context).Select(x => x.Name));
            }
        }

        [Fact]
        public void DeleteByKey_deletes_the_rows_of_the_keys()
        {
            using (var context = Seeded())
            {
                var ids = Read(context).Select(x => x.Id).ToList();
                var executor = new DeleteByKeyExecutor<Customer>(context.Customers, new object[] { ids[0], ids[2] });
                executor.Prepare();

                var deleted = executor.Execute(new BehindGateOperation<Customer>(executor.Context, x => x.UseRowsAffected = true));

                Assert.Equal(2, deleted);
                Assert.Equal(new[] { "Bob" }, Read(context).Select(x => x.Name));
            }
        }

        [Fact]
        public void DeleteByKey_takes_composite_keys_as_arrays_or_objects()
        {
            using (var context = SeededStocks())
            {
                var executor = new DeleteByKeyExecutor<Stock>(context.Stocks, new object[] { new object[] { "A", 2 }, new { Warehouse = "B", ProductId = 1 } });
                executor.Prepare();
                executor.Execute(new BehindGateOperation<Stock>(executor.Context));

                using (var fresh = new ShopContext(ShopContext.CloneConnection(context)))
                {
                    Assert.Equal(new[] { "A1" }, fresh.Stocks.AsNoTracking().ToList().Select(x => x.Warehouse + x.ProductId));
                }
            }
        }

        [Fact]
        public void Single_jobs_run_one_entity_through_the_bulk_engine()
        {
            using (var context = ShopContext.Create())
            {
                var customer = new Customer { Name = "Solo", Points = 9 };
                var single = ((Action<EntityBulkOperation<Customer>>)null).WrapBulkOperationFactory();

                BulkExecutor3.BulkInsert(context, new BehindGateOperation<Customer>(context, single), new[] { customer });
                customer.Points = 10;
                BulkExecutor3.BulkUpdate(context, new BehindGateOperation<Customer>(context, single), new[] { customer });

                Assert.True(customer.Id > 0);
                Assert.Equal(10, Read(context).Single().Points);

                BulkExecutor3.BulkDelete(context, new BehindGateOperation<Customer>(context, single), new[] { customer });
                Assert.Empty(Read(context));
            }
        }
    }
}
