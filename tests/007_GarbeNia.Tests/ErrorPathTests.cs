using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using Xunit;

namespace GarbeNia.Tests
{
    /// <summary>Wrong input stops with the library's own message.</summary>
    public class ErrorPathTests
    {
        /// <summary>A class the shop model does not hold.</summary>
        public class Stranger
        {
            public int Id { get; set; }
        }

        /// <summary>An open connection of a type no provider of the library knows.</summary>
        private sealed class ForeignConnection : DbConnection
        {
            public override string ConnectionString { get; set; } = "";
            public override string Database => "foreign";
            public override string DataSource => "foreign";
            public override string ServerVersion => "1";
            public override ConnectionState State => ConnectionState.Open;
            public override void ChangeDatabase(string databaseName) => throw new NotSupportedException();
            public override void Close() { }
            public override void Open() { }
            protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel) => throw new NotSupportedException();
            protected override DbCommand CreateDbCommand() => throw new NotSupportedException();
        }

        [Fact]
        public void A_key_naming_no_column_is_reported_with_the_column_and_table()
        {
            using (var context = ShopContext.Create())
            {
                var operation = new BehindGateOperation<Customer>(context, x => x.ColumnPrimaryKeyNames = new List<string> { "Nope" });

                var error = Assert.Throws<Exception>(() => BulkExecutor3.BulkUpdate(context, operation, new[] { new Customer { Id = 1, Name = "Ann" } }));

                Assert.Equal("An error occured while resolving ColumnPrimaryKey expression or name. See the inner exception for details.", error.Message);
                Assert.Contains("Missing Column : Nope", error.InnerException.Message);
                Assert.Contains("On Table : ", error.InnerException.Message);
            }
        }

        [Fact]
        public void An_unknown_provider_is_refused()
        {
            var table = new DataTable();
            table.Columns.Add("Name", typeof(string));
            table.Rows.Add("Ann");

            using (var operation = new BulkOperation { Connection = new ForeignConnection(), DestinationTableName = "Customer", DataSource = table })
            {
                operation.ActionType = BulkOperationActionType.Insert;

                var error = Assert.Throws<Exception>(() => operation.ExecuteBulk());

                Assert.Equal("The Provider could not be resolved. You must explicitly set the Provider.", error.Message);
            }
        }

        [Fact]
        public void BatchSaveChanges_outside_SQL_Server_is_refused()
        {
            using (var context = ShopContext.Create())
            {
                context.Customers.Add(new Customer { Name = "Ann" });

                var error = Assert.Throws<Exception>(() => context.BatchSaveChanges());

                Assert.Equal("Oops! Only SQL Server is currently supported for BatchSaveChanges. More provider is coming soon.", error.Message);
            }
        }

        [Fact]
        public void An_entity_type_outside_the_model_is_refused()
        {
            using (var context = ShopContext.Create())
            {
                var error = Assert.Throws<Exception>(() => BulkExecutor3.BulkInsert(context, new BehindGateOperation<Stranger>(context), new[] { new Stranger() }));

                Assert.StartsWith("Oops! We could not find the entityType 'Stranger'.", error.Message);
            }
        }
    }
}
