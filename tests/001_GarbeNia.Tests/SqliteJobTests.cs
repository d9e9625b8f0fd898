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
    }
}
