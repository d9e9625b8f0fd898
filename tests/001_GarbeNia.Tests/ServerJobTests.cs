using System;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Storage;
using Xunit;

namespace GarbeNia.Tests
{
    /// <summary>
    /// The EF Core jobs on the database servers the test script starts (BACKEND_PGSQL,
    /// BACKEND_MARIADB), behind the licence gate. Each test drops and creates the p001_ tables.
    /// </summary>
    public abstract class ServerJobTests
    {
        protected abstract TestContext NewContext();

        protected TestContext CreateTables()
        {
            var context = NewContext();
            context.Database.ExecuteSqlRaw("DROP TABLE IF EXISTS p001_customer");
            context.GetService<IRelationalDatabaseCreator>().CreateTables();
            return context;
        }

        private static Customer[] Seed(TestContext context)
        {
            var customers = new[] { new Customer { Name = "Ann", Age = 30 }, new Customer { Name = "Bob", Age = 40 }, new Customer { Name = "Cid", Age = 50 } };
            context.Customers.AddRange(customers);
            context.SaveChanges();
            context.ChangeTracker.Clear();
            return customers;
        }

        [Fact]
        public void BulkInsert_inserts_and_outputs_identity()
        {
            using var context = CreateTables();
            var customers = new[] { new Customer { Name = "Ann", Age = 30 }, new Customer { Name = "Bob", Age = 40 } };

            BehindGate.Run(context, customers, BulkOperationActionType.Insert);

            Assert.All(customers, x => Assert.True(x.Id > 0));
            Assert.Equal(new[] { "Ann", "Bob" }, context.Customers.OrderBy(x => x.Id).Select(x => x.Name).ToArray());
        }

        [Fact]
        public void BulkUpdate_and_BulkDelete_work_by_key()
        {
            using var context = CreateTables();
            var customers = Seed(context);
            customers[0].Name = "Anna";

            BehindGate.Run(context, new[] { customers[0] }, BulkOperationActionType.Update);
            BehindGate.Run(context, new[] { customers[2] }, BulkOperationActionType.Delete);

            Assert.Equal(new[] { "Anna", "Bob" }, context.Customers.AsNoTracking().OrderBy(x => x.Id).Select(x => x.Name).ToArray());
        }

        [Fact]
        public void BulkMerge_updates_matches_and_inserts_the_others()
        {
            using var context = CreateTables();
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
        /// Synchronize on MariaDB deletes the rows not given through a BulkDelete of its own, which
        /// checks the licence again (refused behind the gate); PostgreSQL does all in one statement.
        /// </summary>
        protected abstract bool SynchronizeDeletesThroughNestedBulkDelete { get; }

        [Fact]
        public void BulkSynchronize_merges_and_deletes_the_rows_not_given()
        {
            using var context = CreateTables();
            var customers = Seed(context);
            customers[0].Age = 31;
            var added = new Customer { Name = "Dee", Age = 60 };

            if (SynchronizeDeletesThroughNestedBulkDelete)
            {
                var error = Assert.Throws<Exception>(() => BehindGate.Run(context, new[] { customers[0], added }, BulkOperationActionType.Synchronize));
                Assert.Contains("trial", error.Message, StringComparison.OrdinalIgnoreCase);
                Assert.Equal(new[] { "Ann", "Bob", "Cid", "Dee" }, context.Customers.AsNoTracking().OrderBy(x => x.Id).Select(x => x.Name).ToArray());
                return;
            }

            BehindGate.Run(context, new[] { customers[0], added }, BulkOperationActionType.Synchronize);

            var rows = context.Customers.AsNoTracking().OrderBy(x => x.Id).ToList();
            Assert.Equal(new[] { "Ann", "Dee" }, rows.Select(x => x.Name).ToArray());
            Assert.Equal(31, rows[0].Age);
        }
    }

    public class PostgreSqlJobTests : ServerJobTests
    {
        protected override TestContext NewContext() => new TestContext(o => o.UseNpgsql(Environment.GetEnvironmentVariable("BACKEND_PGSQL")));

        protected override bool SynchronizeDeletesThroughNestedBulkDelete => false;
    }

    public class MariaDbJobTests : ServerJobTests
    {
        protected override TestContext NewContext() => new TestContext(o => o.UseMySQL(Environment.GetEnvironmentVariable("BACKEND_MARIADB")));

        protected override bool SynchronizeDeletesThroughNestedBulkDelete => true;
    }
}
