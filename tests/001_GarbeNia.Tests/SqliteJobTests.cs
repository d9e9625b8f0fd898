using System;
using System.IO;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Xunit;

namespace GarbeNia.Tests
{
    public class SqliteJobTests : IDisposable
    {
        private readonly string path = Path.Combine(Path.GetTempPath(), "p001_" + Guid.NewGuid().ToString("N") + ".db");

        private TestContext NewContext()
        {
            var context = new TestContext(o => o.UseSqlite("Data Source=" + path));
            return context;
        }

        public SqliteJobTests()
        {
            using var context = NewContext();
            context.Database.EnsureCreated();
        }

        public void Dispose()
        {
            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
            File.Delete(path);
        }

        [Fact]
        public void BulkInsert_refuses_without_a_licence()
        {
            using var context = NewContext();
            var error = Assert.Throws<Exception>(() => context.BulkInsert(new[] { new Customer { Name = "Ann", Age = 30 } }));
            Assert.Contains("trial", error.Message, StringComparison.OrdinalIgnoreCase);
            Assert.Equal(0, context.Customers.Count());
        }

        [Fact]
        public void BulkInsert_inserts_and_outputs_identity()
        {
            using var context = NewContext();
            var customers = new[] { new Customer { Name = "Ann", Age = 30 }, new Customer { Name = "Bob", Age = 40 } };

            BehindGate.Run(context, customers, BulkOperationActionType.Insert);

            Assert.All(customers, x => Assert.True(x.Id > 0));
            Assert.Equal(new[] { "Ann", "Bob" }, context.Customers.OrderBy(x => x.Id).Select(x => x.Name).ToArray());
        }

        private Customer[] Seed(TestContext context)
        {
            var customers = new[] { new Customer { Name = "Ann", Age = 30 }, new Customer { Name = "Bob", Age = 40 }, new Customer { Name = "Cid", Age = 50 } };
            context.Customers.AddRange(customers);
            context.SaveChanges();
            context.ChangeTracker.Clear();
            return customers;
        }

        [Fact]
        public void BulkUpdate_updates_by_key()
        {
            using var context = NewContext();
            var customers = Seed(context);
            customers[0].Name = "Anna";
            customers[2].Age = 51;

            BehindGate.Run(context, new[] { customers[0], customers[2] }, BulkOperationActionType.Update);

            var rows = context.Customers.AsNoTracking().OrderBy(x => x.Id).ToList();
            Assert.Equal(new[] { "Anna", "Bob", "Cid" }, rows.Select(x => x.Name).ToArray());
            Assert.Equal(new[] { 30, 40, 51 }, rows.Select(x => x.Age).ToArray());
        }

        [Fact]
        public void BulkDelete_deletes_by_key()
        {
            using var context = NewContext();
            var customers = Seed(context);

            BehindGate.Run(context, new[] { customers[0], customers[2] }, BulkOperationActionType.Delete);

            Assert.Equal(new[] { "Bob" }, context.Customers.AsNoTracking().Select(x => x.Name).ToArray());
        }

        [Fact]
        public void BulkMerge_updates_matches_and_inserts_the_others()
        {
            using var context = NewContext();
            var customers = Seed(context);
            customers[1].Age = 41;
            var added = new Customer { Name = "Dee", Age = 60 };

            BehindGate.Run(context, new[] { customers[1], added }, BulkOperationActionType.Merge);

            Assert.True(added.Id > 0);
            var rows = context.Customers.AsNoTracking().OrderBy(x => x.Id).ToList();
            Assert.Equal(new[] { "Ann", "Bob", "Cid", "Dee" }, rows.Select(x => x.Name).ToArray());
            Assert.Equal(41, rows[1].Age);
        }

        /// <summary>
        /// On SQLite the synchronize merges, then deletes the other rows through a BulkDelete of
        /// its own, which checks the licence again: behind the gate the merge lands and the nested
        /// delete is refused.
        /// </summary>
        [Fact]
        public void BulkSynchronize_merges_then_refuses_the_nested_delete()
        {
            using var context = NewContext();
            var customers = Seed(context);
            customers[0].Age = 31;
            var added = new Customer { Name = "Dee", Age = 60 };

            var error = Assert.Throws<Exception>(() => BehindGate.Run(context, new[] { customers[0], added }, BulkOperationActionType.Synchronize));

            Assert.Contains("trial", error.Message, StringComparison.OrdinalIgnoreCase);
            var rows = context.Customers.AsNoTracking().OrderBy(x => x.Id).ToList();
            Assert.Equal(new[] { "Ann", "Bob", "Cid", "Dee" }, rows.Select(x => x.Name).ToArray());
            Assert.Equal(31, rows[0].Age);
        }
    }
}
