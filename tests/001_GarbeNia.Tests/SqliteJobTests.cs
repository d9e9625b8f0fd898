using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Xunit;
using Z.EntityFramework.Extensions;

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

        [Fact]
        public void WhereBulkContainsFilterList_is_refused_on_SQLite()
        {
            using var context = CreateTables();

            var error = Assert.Throws<Exception>(() => context.Customers.WhereBulkNotContainsFilterList(new[] { 1, 2 }, "Id"));

            Assert.Contains("Only SQL Server and ProgreSQL providers", error.Message);
        }

        /// <summary>Each interceptor bound to a context sees that context's events, and no other's.</summary>
        [Fact]
        public void BindInterceptor_hands_the_events_of_the_context_to_its_interceptors()
        {
            CreateTables().Dispose();
            using var context = NewContext();
            var log = new List<string>();
            context.BindInterceptor(new CommandLog(log));
            context.BindInterceptor(new ConnectionLog(log));
            context.BindInterceptor(new TransactionLog(log));

            using (var transaction = context.Database.BeginTransaction())
            {
                context.Database.ExecuteSqlRaw("DELETE FROM p001_customer");
                transaction.Commit();
            }

            using (var other = NewContext())
            {
                other.Customers.Count();
            }

            Assert.Equal(new[] { "Opening", "Opened", "Started", "NonQueryExecuting", "NonQueryExecuted", "Committed", "Closing", "Closed", "Disposed" }, log);
        }

        private sealed class CommandLog(List<string> log) : Z.EntityFramework.Extensions.DbCommandInterceptor
        {
            public override void NonQueryExecuting(DbCommand command, DbCommandInterceptionContext interceptionContext) => log.Add("NonQueryExecuting");

            public override void NonQueryExecuted(DbCommand command, DbCommandInterceptionContext interceptionContext) => log.Add("NonQueryExecuted");

            public override void ReaderExecuting(DbCommand command, DbCommandInterceptionContext interceptionContext) => log.Add("ReaderExecuting");
        }

        private sealed class ConnectionLog(List<string> log) : Z.EntityFramework.Extensions.DbConnectionInterceptor
        {
            public override void Opening(DbConnection connection, DbConnectionInterceptionContext interceptionContext) => log.Add("Opening");

            public override void Opened(DbConnection connection, DbConnectionInterceptionContext interceptionContext) => log.Add("Opened");

            public override void Closing(DbConnection connection, DbConnectionInterceptionContext interceptionContext) => log.Add("Closing");

            public override void Closed(DbConnection connection, DbConnectionInterceptionContext interceptionContext) => log.Add("Closed");
        }

        private sealed class TransactionLog(List<string> log) : Z.EntityFramework.Extensions.DbTransactionInterceptor
        {
            public override void Started(DbTransaction transaction, DbTransactionInterceptionContext interceptionContext) => log.Add("Started");

            public override void Committed(DbTransaction transaction, DbTransactionInterceptionContext interceptionContext) => log.Add("Committed");

            public override void Disposed(DbTransaction transaction, DbTransactionInterceptionContext interceptionContext) => log.Add("Disposed");
        }
    }
}
