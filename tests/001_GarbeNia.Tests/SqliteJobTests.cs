using System;
using System.IO;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Xunit;

namespace GarbeNia.Tests
{
    public class SqliteJobTests : JobTests, IDisposable
    {
        private readonly string path = Path.Combine(Path.GetTempPath(), "p001_" + Guid.NewGuid().ToString("N") + ".db");

        protected override TestContext NewContext() => new TestContext(o => o.UseSqlite("Data Source=" + path));

        protected override TestContext CreateTables()
        {
            var context = NewContext();
            context.Database.EnsureCreated();
            return context;
        }

        protected override bool SynchronizeDeletesThroughNestedBulkDelete => true;

        public void Dispose()
        {
            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
            File.Delete(path);
        }

        [Fact]
        public void BulkInsert_refuses_without_a_licence()
        {
            using var context = CreateTables();
            var error = Assert.Throws<Exception>(() => context.BulkInsert(new[] { new Customer { Name = "Ann", Age = 30 } }));
            Assert.Contains("license", error.Message, StringComparison.OrdinalIgnoreCase);
            Assert.Equal(0, context.Customers.Count());
        }
    }
}
