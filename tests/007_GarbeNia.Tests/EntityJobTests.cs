using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace GarbeNia.Tests
{
    /// <summary>
    /// The entity jobs of Entity Framework 6 on SQLite, run behind the licence gate: each test hands
    /// the library a BehindGateOperation, whose actions run the execution the gate guards.
    /// </summary>
    public class EntityJobTests
    {
        private static List<Customer> Seed(ShopContext context, params string[] names)
        {
            var customers = names.Select((x, i) => new Customer { Name = x, Points = i + 1 }).ToList();
            context.Customers.AddRange(customers);
            context.SaveChanges();
            return customers;
        }

        /// <summary>The rows as a fresh context reads them, ordered by key.</summary>
        private static List<Customer> Read(ShopContext context)
        {
            using (var fresh = new ShopContext(ShopContext.CloneConnection(context)))
            {
                return fresh.Customers.AsNoTracking().OrderBy(x => x.Id).ToList();
            }
        }

        [Fact]
        public void BulkInsert_returns_identity_values()
        {
            using (var context = ShopContext.Create())
            {
                var customers = new List<Customer> { new Customer { Name = "Ann", Points = 1 }, new Customer { Name = "Bob", Points = 2 } };

                BulkExecutor3.BulkInsert(context, new BehindGateOperation<Customer>(context), customers);

                Assert.All(customers, x => Assert.True(x.Id > 0));
                Assert.Equal(customers.Select(x => x.Id), Read(context).Select(x => x.Id));
                Assert.Equal(new[] { "Ann", "Bob" }, Read(context).Select(x => x.Name));
            }
        }

        [Fact]
        public void BulkUpdate_writes_changed_values_by_key()
        {
            using (var context = ShopContext.Create())
            {
                var customers = Seed(context, "Ann", "Bob", "Cid");
                var changed = new List<Customer>
                {
                    new Customer { Id = customers[0].Id, Name = "Anna", Points = 10 },
                    new Customer { Id = customers[2].Id, Name = "Cyd", Points = 30 },
                };

                BulkExecutor3.BulkUpdate(context, new BehindGateOperation<Customer>(context), changed);

                var rows = Read(context);
                Assert.Equal(new[] { "Anna", "Bob", "Cyd" }, rows.Select(x => x.Name));
                Assert.Equal(new[] { 10, 2, 30 }, rows.Select(x => x.Points));
            }
        }

        [Fact]
        public void BulkDelete_removes_rows_by_key()
        {
            using (var context = ShopContext.Create())
            {
                var customers = Seed(context, "Ann", "Bob", "Cid");

                BulkExecutor3.BulkDelete(context, new BehindGateOperation<Customer>(context), new[] { customers[0], customers[2] });

                Assert.Equal(new[] { "Bob" }, Read(context).Select(x => x.Name));
            }
        }

        [Fact]
        public void FormulaUpdate_may_name_the_staging_table_in_brackets()
        {
            using (var context = ShopContext.Create())
            {
                var customers = Seed(context, "Ann");

                BulkExecutor3.BulkUpdate(context, new BehindGateOperation<Customer>(context, x =>
                {
                    x.ColumnMappings.Add(new ColumnMapping<Customer>("Id", "Id", ColumnMappingDirectionType.Input) { IsPrimaryKey = true });
                    x.ColumnMappings.Add(new ColumnMapping<Customer>("Points", "Points", ColumnMappingDirectionType.Input) { FormulaUpdate = "[StagingTable].Points + DestinationTable.Points" });
                }), new[] { new Customer { Id = customers[0].Id, Points = 10 } });

                Assert.Equal(11, Read(context)[0].Points);
            }
        }

        [Fact]
        public void BulkMerge_updates_existing_rows_and_inserts_new_ones()
        {
            using (var context = ShopContext.Create())
            {
                var customers = Seed(context, "Ann", "Bob");
                var merged = new List<Customer>
                {
                    new Customer { Id = customers[1].Id, Name = "Bobby", Points = 20 },
                    new Customer { Name = "Dee", Points = 4 },
                };

                BulkExecutor3.BulkMerge(context, new BehindGateOperation<Customer>(context), merged);

                Assert.True(merged[1].Id > customers[1].Id);
                var rows = Read(context);
                Assert.Equal(new[] { "Ann", "Bobby", "Dee" }, rows.Select(x => x.Name));
                Assert.Equal(new[] { customers[0].Id, customers[1].Id, merged[1].Id }, rows.Select(x => x.Id));
            }
        }

        /// <summary>
        /// On SQLite the synchronize merges the list, then deletes the rows missing from it through
        /// a second, nested BulkOperation (BulkSyncHandler.OnSynchronizeCompleted) whose public
        /// BulkDelete checks the licence again; behind the gate the merge lands and the delete
        /// step refuses with the product's message.
        /// </summary>
        [Fact]
        public void BulkSynchronize_merges_then_deletes_through_a_nested_gated_operation()
        {
            using (var context = ShopContext.Create())
            {
                var customers = Seed(context, "Ann", "Bob", "Cid");
                var wanted = new List<Customer>
                {
                    new Customer { Id = customers[1].Id, Name = "Bob", Points = 22 },
                    new Customer { Name = "Eve", Points = 5 },
                };

                var error = Assert.Throws<Exception>(() => BulkExecutor3.BulkSynchronize(context, new BehindGateOperation<Customer>(context), wanted));

                Assert.Contains("trial period is expired", error.Message);
                var rows = Read(context);
                Assert.Equal(new[] { "Ann", "Bob", "Cid", "Eve" }, rows.Select(x => x.Name));
                Assert.Equal(22, rows[1].Points);
                Assert.Equal(wanted[1].Id, rows[3].Id);
            }
        }

        [Fact]
        public void Composite_keys_are_matched_on_every_key_column()
        {
            using (var context = ShopContext.Create())
            {
                var stocks = new List<Stock>
                {
                    new Stock { Warehouse = "A", ProductId = 1, Quantity = 5 },
                    new Stock { Warehouse = "A", ProductId = 2, Quantity = 6 },
                    new Stock { Warehouse = "B", ProductId = 1, Quantity = 7 },
                };
                BulkExecutor3.BulkInsert(context, new BehindGateOperation<Stock>(context), stocks);

                BulkExecutor3.BulkUpdate(context, new BehindGateOperation<Stock>(context), new[] { new Stock { Warehouse = "A", ProductId = 2, Quantity = 60 } });
                BulkExecutor3.BulkMerge(context, new BehindGateOperation<Stock>(context), new[] { new Stock { Warehouse = "B", ProductId = 1, Quantity = 70 }, new Stock { Warehouse = "B", ProductId = 2, Quantity = 8 } });
                BulkExecutor3.BulkDelete(context, new BehindGateOperation<Stock>(context), new[] { new Stock { Warehouse = "A", ProductId = 1 } });

                using (var fresh = new ShopContext(ShopContext.CloneConnection(context)))
                {
                    var rows = fresh.Stocks.AsNoTracking().OrderBy(x => x.Warehouse).ThenBy(x => x.ProductId).ToList();
                    Assert.Equal(new[] { "A2:60", "B1:70", "B2:8" }, rows.Select(x => x.Warehouse + x.ProductId + ":" + x.Quantity));
                }
            }
        }

        [Fact]
        public void Related_rows_take_the_key_of_their_parent()
        {
            using (var context = ShopContext.Create())
            {
                var customers = Seed(context, "Ann");
                var orders = new List<Order> { new Order { CustomerId = customers[0].Id, Total = 12.5m }, new Order { CustomerId = customers[0].Id, Total = 3m } };

                BulkExecutor3.BulkInsert(context, new BehindGateOperation<Order>(context), orders);

                Assert.All(orders, x => Assert.True(x.Id > 0));
                using (var fresh = new ShopContext(ShopContext.CloneConnection(context)))
                {
                    var customerId = customers[0].Id;
                    Assert.Equal(new[] { 12.5m, 3m }, fresh.Orders.Where(x => x.CustomerId == customerId).OrderBy(x => x.Id).Select(x => x.Total).ToArray());
                }
            }
        }
        [Fact]
        public void Column_options_choose_the_key_and_the_updated_columns()
        {
            using (var context = ShopContext.Create())
            {
                Seed(context, "Ann", "Bob");
                var rows = new[] { new Customer { Name = "Bob", Points = 50 }, new Customer { Name = "Dee", Points = 4 } };

                // Matched by name instead of by key; a matched row keeps its points, a new row gets them.
                BulkExecutor3.BulkMerge(context, new BehindGateOperation<Customer>(context, x =>
                {
                    x.ColumnPrimaryKeyExpression = c => c.Name;
                    x.IgnoreOnMergeUpdateExpression = c => c.Points;
                }), rows);

                Assert.Equal(new[] { "Ann:1", "Bob:2", "Dee:4" }, Read(context).Select(x => x.Name + ":" + x.Points));
                Assert.True(rows[1].Id > 0);
            }
        }
    }
}
