using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Storage;
using Xunit;
using Z.EntityFramework.Extensions;
using Z.EntityFramework.Plus;

namespace GarbeNia.Tests
{
    /// <summary>
    /// The EF Core jobs on SQLite and on the database servers the test script starts
    /// (BACKEND_PGSQL, BACKEND_MARIADB), behind the licence gate. Each test drops and creates the
    /// p001_ tables.
    /// </summary>
    public abstract class JobTests
    {
        protected abstract TestContext NewContext();

        protected virtual TestContext CreateTables()
        {
            var context = NewContext();
            context.Database.ExecuteSqlRaw("DROP TABLE IF EXISTS p001_order");
            context.Database.ExecuteSqlRaw("DROP TABLE IF EXISTS p001_tag");
            context.Database.ExecuteSqlRaw("DROP TABLE IF EXISTS p001_customer");
            context.GetService<IRelationalDatabaseCreator>().CreateTables();
            return context;
        }

        protected static Customer[] Seed(TestContext context)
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

        [Fact]
        public void BulkUpdate_with_UseAudit_gives_each_column_old_and_new_value()
        {
            using var context = CreateTables();
            var customers = Seed(context);
            customers[0].Name = "Anna";
            customers[1].Age = 41;

            var operation = BehindGate.Run(context, new[] { customers[0], customers[1] }, BulkOperationActionType.Update, o => o.UseAudit = true);

            // PostgreSQL's row version (xmin) is audited too.
            var entries = operation.AuditEntries.Select(x => string.Join(" ", x.Values.Where(v => v.ColumnName != "xmin").OrderBy(v => v.ColumnName).Select(v => v.ColumnName + ":" + v.OldValue + ">" + v.NewValue))).OrderBy(x => x);
            Assert.Equal(new[] { $"Age:30>30 Id:{customers[0].Id}>{customers[0].Id} Name:Ann>Anna", $"Age:40>41 Id:{customers[1].Id}>{customers[1].Id} Name:Bob>Bob" }, entries);
        }

        [Fact]
        public void UseRowsAffected_counts_merged_and_deleted_rows_with_or_without_a_ResultInfo()
        {
            using var context = CreateTables();
            var customers = Seed(context);
            customers[0].Age = 31;
            var resultInfo = new ResultInfo();

            BehindGate.Run(context, new[] { customers[0], new Customer { Name = "Dee", Age = 60 } }, BulkOperationActionType.Merge, o => { o.UseRowsAffected = true; o.ResultInfo = resultInfo; });
            var delete = BehindGate.Run(context, new[] { customers[2] }, BulkOperationActionType.Delete, o => o.UseRowsAffected = true);

            Assert.Equal((2, 1, 1), (resultInfo.RowsAffected, resultInfo.RowsAffectedUpdated, resultInfo.RowsAffectedInserted));
            Assert.Equal(1, delete.ResultInfo.RowsAffectedDeleted);
        }

        [Fact]
        public void DeleteFromQuery_and_UpdateFromQuery_change_the_rows_the_query_selects()
        {
            using var context = CreateTables();
            Seed(context);

            Assert.Equal(1, context.Customers.Where(x => x.Name == "Bob").DeleteFromQuery());
            Assert.Equal(2, context.Customers.Where(x => x.Age >= 30).UpdateFromQuery(x => new Customer { Age = x.Age + 1, Name = "N" + x.Name }));

            var rows = context.Customers.AsNoTracking().OrderBy(x => x.Id).ToList();
            Assert.Equal(new[] { "NAnn", "NCid" }, rows.Select(x => x.Name).ToArray());
            Assert.Equal(new[] { 31, 51 }, rows.Select(x => x.Age).ToArray());
        }

        [Fact]
        public void ExecuteDeleteBatch_deletes_in_chunks_and_SetProperties_sets_by_name()
        {
            using var context = CreateTables();
            Seed(context);

            context.Customers.ExecuteUpdate(b => b.SetProperties(new System.Collections.Generic.Dictionary<string, object> { ["Age"] = 7 }));
            Assert.All(context.Customers.AsNoTracking().ToList(), x => Assert.Equal(7, x.Age));

            Assert.Equal(2, context.Customers.Where(x => x.Name != "Bob").ExecuteDeleteBatch(1));
            Assert.Equal(new[] { "Bob" }, context.Customers.AsNoTracking().Select(x => x.Name).ToArray());
        }

        [Fact]
        public void BulkSaveChanges_saves_added_modified_and_deleted_entities()
        {
            using var context = CreateTables();
            var customers = Seed(context);
            context.Customers.AttachRange(customers);
            customers[0].Name = "Anna";
            context.Customers.Remove(customers[1]);
            var added = new Customer { Name = "Dee", Age = 60 };
            context.Customers.Add(added);

            BehindGate.SaveChanges(context);

            Assert.True(added.Id > 0);
            Assert.Equal(EntityState.Unchanged, context.Entry(added).State);
            Assert.Equal(new[] { "Anna", "Cid", "Dee" }, context.Customers.AsNoTracking().OrderBy(x => x.Id).Select(x => x.Name).ToArray());
        }

        /// <summary>
        /// What BulkRead and WhereBulkContains answer without a licence when the hooked query runs:
        /// on PostgreSQL the copy of the list into a temporary table meets the licence check; on
        /// SQLite and MariaDB the hook refuses first, as it supports SQL Server and PostgreSQL only.
        /// </summary>
        protected abstract string WhereBulkContainsRefusal { get; }

        [Fact]
        public void WhereContains_filters_by_a_small_list_and_BulkRead_is_refused()
        {
            using var context = CreateTables();
            var customers = Seed(context);

            Assert.Equal(new[] { "Bob" }, context.Customers.WhereContains(new[] { new { Name = "Bob" } }, "Name").Select(x => x.Name).ToArray());

            var error = Assert.Throws<Exception>(() => context.Customers.BulkRead(new[] { customers[0] }));
            Assert.Contains(WhereBulkContainsRefusal, error.Message);
        }

        [Fact]
        public void BulkMerge_by_composite_key_and_by_ColumnPrimaryKeyExpression()
        {
            using var context = CreateTables();
            var customers = Seed(context);
            context.Tags.Add(new Tag { Code = "a", Lang = "en", Label = "A" });
            context.SaveChanges();
            context.ChangeTracker.Clear();

            BehindGate.Run(context, new[] { new Tag { Code = "a", Lang = "en", Label = "A2" }, new Tag { Code = "a", Lang = "fr", Label = "A3" } }, BulkOperationActionType.Merge);
            Assert.Equal(new[] { "A2", "A3" }, context.Tags.AsNoTracking().OrderBy(x => x.Lang).Select(x => x.Label).ToArray());

            var byName = new[] { new Customer { Name = "Bob", Age = 44 }, new Customer { Name = "Dee", Age = 60 } };
            BehindGate.Run(context, byName, BulkOperationActionType.Merge, o => o.ColumnPrimaryKeyExpression = x => x.Name);
            var rows = context.Customers.AsNoTracking().OrderBy(x => x.Id).ToList();
            Assert.Equal(new[] { "Ann", "Bob", "Cid", "Dee" }, rows.Select(x => x.Name).ToArray());
            Assert.Equal(44, rows[1].Age);
        }

        [Fact]
        public void BulkInsert_of_a_dependent_keeps_its_foreign_key()
        {
            using var context = CreateTables();
            var customers = Seed(context);
            var orders = new[] { new Order { CustomerId = customers[1].Id, Total = 5 }, new Order { CustomerId = customers[1].Id, Total = 7 } };

            BehindGate.Run(context, orders, BulkOperationActionType.Insert);

            Assert.All(orders, x => Assert.True(x.Id > 0));
            Assert.Equal(12, context.Orders.Where(x => x.Customer.Name == "Bob").Sum(x => x.Total));
        }

        [Fact]
        public void Error_paths_end_in_the_library_messages()
        {
            using var context = CreateTables();
            var connection = context.Database.GetDbConnection();
            connection.Open();
            var rows = new List<Row> { new Row { Name = "Ann", Age = 30 } };

            var noKey = new BulkOperation<Row>(connection) { DestinationTableName = "p001_tag" };
            noKey.ColumnMappings.Add("Label");
            var error = Assert.ThrowsAny<Exception>(() => RunEngine(noKey, BulkOperationActionType.Merge, rows));
            Assert.Contains("primary key", AllMessages(error), StringComparison.OrdinalIgnoreCase);

            var missing = new BulkOperation<Row>(connection) { DestinationTableName = "p001_missing" };
            error = Assert.ThrowsAny<Exception>(() => RunEngine(missing, BulkOperationActionType.Insert, rows));
            Assert.Contains("p001_missing", AllMessages(error));

            error = Assert.Throws<Exception>(() => context.BulkSynchronize(new[] { new Customer { Name = "Ann" } }, o => o.UseStream = true));
            Assert.Contains("'UseStream' option is not compatible", error.Message);

            // The read-only merge behind it is SQL Server's alone.
            error = Assert.Throws<Exception>(() => context.SyncPropertiesFromDatabaseValues(new[] { new Customer { Id = 1 } }));
            Assert.Contains("Only SQL Server is supported", error.Message);
        }

        private static string AllMessages(Exception error)
        {
            var messages = new List<string>();
            for (var current = error; current != null; current = current.InnerException)
            {
                messages.Add(current.Message);
            }

            return string.Join(" | ", messages);
        }

        [Fact]
        public void BulkInsertOptimized_inserts_and_tells_whether_the_insert_was_optimized()
        {
            using var context = CreateTables();
            var customers = new[] { new Customer { Name = "Ann", Age = 30 }, new Customer { Name = "Bob", Age = 40 } };

            // The dispatcher's analysis around the insert; the batch planner fills it.
            var analysis = BulkOperationDispatcher.AnalyzeInsertOptimized<Customer>(null, null, options => BehindGate.Run(context, customers, BulkOperationActionType.Insert, options));

            Assert.Equal(2, context.Customers.Count());
            Assert.True(analysis.IsOptimized);
            Assert.Equal(analysis.Tips.Single(), analysis.TipsText);
            Assert.Contains("currently supported for determining if your bulk insert is optimized", analysis.TipsText);
        }

        [Fact]
        public void SingleInsert_inserts_one_entity_as_a_single_action()
        {
            using var context = CreateTables();
            var customer = new Customer { Name = "Ann", Age = 30 };

            var operation = BehindGate.Run(context, new[] { customer }, BulkOperationActionType.Insert, BulkOperationExtensions2.WrapGenericBulkAction<Customer>(null));

            Assert.True(operation.IsSingleAction);
            Assert.True(customer.Id > 0);
        }

        [Fact]
        public void DeleteByKey_deletes_the_rows_of_the_keys_given()
        {
            using var context = CreateTables();
            var customers = Seed(context);

            // The key-only entities and the options DeleteByKeyManager hands to BulkDelete; the
            // count is what DeleteByKey returns.
            var keyEntities = DeleteByKeyManager.ToEntities<Customer, int>(context, new[] { customers[0].Id, customers[2].Id });
            var resultInfo = new ResultInfo();
            BehindGate.Run(context, keyEntities, BulkOperationActionType.Delete, DeleteByKeyManager.CountRowsAffected<Customer>(resultInfo));

            Assert.Equal(2, resultInfo.RowsAffected);
            Assert.Equal(new[] { "Bob" }, context.Customers.AsNoTracking().Select(x => x.Name).ToArray());

            // A composite key given as an object: its members match the key properties by name.
            context.Tags.AddRange(new Tag { Code = "a", Lang = "en" }, new Tag { Code = "a", Lang = "fr" });
            context.SaveChanges();
            BehindGate.Run(context, DeleteByKeyManager.ToEntities<Tag, object>(context, new object[] { new { Lang = "fr", Code = "a" } }), BulkOperationActionType.Delete);
            Assert.Equal(new[] { "en" }, context.Tags.AsNoTracking().Select(x => x.Lang).ToArray());
        }

        [Fact]
        public void BulkInsert_with_IncludeGraph_inserts_the_related_rows_with_their_keys()
        {
            using var context = CreateTables();
            var customers = new[]
            {
                new Customer { Name = "Ann", Age = 30, Orders = new List<Order> { new Order { Total = 5 }, new Order { Total = 7 } } },
                new Customer { Name = "Bob", Age = 40, Orders = new List<Order> { new Order { Total = 9 } } },
            };

            BehindGate.RunGraph(context, customers, BulkOperationActionType.Insert);

            Assert.All(customers.SelectMany(x => x.Orders), x => Assert.True(x.Id > 0));
            Assert.Equal(new[] { 12, 9 }, context.Customers.OrderBy(x => x.Id).Select(x => x.Orders.Sum(o => o.Total)).ToArray());
        }

        private sealed class Row
        {
            public int Id { get; set; }
            public string Name { get; set; }
            public int Age { get; set; }
        }

        private static void RunEngine(BulkOperation<Row> operation, BulkOperationActionType action, System.Collections.Generic.List<Row> rows)
        {
            operation.DataSource = rows;
            operation.ActionType = action;
            if (operation.PrepareExecution())
            {
                operation.ExecuteBulk();
            }
        }

        /// <summary>The engine alone: BulkOperation&lt;T&gt; on the context's connection, no EF Core model.</summary>
        [Fact]
        public void Engine_inserts_with_output_then_updates_by_mapped_key()
        {
            using var context = CreateTables();
            var connection = context.Database.GetDbConnection();
            connection.Open();
            var rows = new System.Collections.Generic.List<Row> { new Row { Name = "Ann", Age = 30 }, new Row { Name = "Bob", Age = 40 } };

            var insert = new BulkOperation<Row>(connection) { DestinationTableName = "p001_customer" };
            insert.ColumnMappings.Add(x => x.Name);
            insert.ColumnMappings.Add(x => x.Age);
            insert.ColumnMappings.Add(x => x.Id, ColumnMappingDirectionType.Output);
            RunEngine(insert, BulkOperationActionType.Insert, rows);

            Assert.All(rows, x => Assert.True(x.Id > 0));

            rows[1].Name = "Bobby";
            var update = new BulkOperation<Row>(connection) { DestinationTableName = "p001_customer" };
            update.ColumnMappings.Add("Id", true);
            update.ColumnMappings.Add("Name");
            var log = new System.Collections.Generic.List<string>();
            update.Log = log.Add;
            RunEngine(update, BulkOperationActionType.Update, rows);

            // Log receives each entry once: the command, then its completion.
            Assert.Contains(log, x => x.Contains("-- Executing Command:"));
            Assert.All(log.Zip(log.Skip(1)), x => Assert.NotEqual(x.First, x.Second));

            Assert.Equal(new[] { "Ann", "Bobby" }, context.Customers.AsNoTracking().OrderBy(x => x.Id).Select(x => x.Name).ToArray());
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
                Assert.Contains("license", error.Message, StringComparison.OrdinalIgnoreCase);
                Assert.Equal(new[] { "Ann", "Bob", "Cid", "Dee" }, context.Customers.AsNoTracking().OrderBy(x => x.Id).Select(x => x.Name).ToArray());
                return;
            }

            BehindGate.Run(context, new[] { customers[0], added }, BulkOperationActionType.Synchronize);

            var rows = context.Customers.AsNoTracking().OrderBy(x => x.Id).ToList();
            Assert.Equal(new[] { "Ann", "Dee" }, rows.Select(x => x.Name).ToArray());
            Assert.Equal(31, rows[0].Age);
        }
    }

    public class PostgreSqlJobTests : JobTests
    {
        protected override TestContext NewContext() => new TestContext(o => o.UseNpgsql(Environment.GetEnvironmentVariable("BACKEND_PGSQL")));

        protected override bool SynchronizeDeletesThroughNestedBulkDelete => false;

        protected override string WhereBulkContainsRefusal => "license";

        /// <summary>
        /// Behind the gate, the hooked queries read the rows of the list's keys (or the others)
        /// through the temporary table. WhereContains falls back to the same hook when the list is
        /// too large, and is refused there.
        /// </summary>
        [Fact]
        public void WhereBulkContains_and_WhereBulkNotContains_read_through_a_temporary_table()
        {
            using var context = CreateTables();
            var customers = Seed(context);

            Assert.Equal(new object[] { "Ann", "Cid" }, BehindGate.BulkContains<Customer>(context, context.Customers.WhereBulkContains(new[] { customers[0], customers[2] }).OrderBy(x => x.Id).Select(x => x.Name)));
            Assert.Equal(new object[] { "Bob" }, BehindGate.BulkContains<Customer>(context, context.Customers.WhereBulkNotContains(new[] { customers[0], customers[2] }).Select(x => x.Name)));
            Assert.Equal(new object[] { "Cid" }, BehindGate.BulkContains<Customer>(context, context.Customers.WhereBulkContains(new[] { "Cid", "Dee" }, x => x.Name).Select(x => x.Name)));
            Assert.Empty(BehindGate.BulkContains<Customer>(context, context.Customers.WhereBulkContains(new Customer[0])));
            Assert.Equal(3, BehindGate.BulkContains<Customer>(context, context.Customers.WhereBulkNotContains(new Customer[0])).Count);

            WhereContainsManager.UseWhereBulkSmart = true;
            WhereContainsManager.MinValuesForWhereBulk = 1;
            try
            {
                var error = Assert.Throws<Exception>(() => context.Customers.WhereContains(new[] { customers[0], customers[2] }, "Id").ToList());
                Assert.Contains("license", error.Message, StringComparison.OrdinalIgnoreCase);
            }
            finally
            {
                WhereContainsManager.UseWhereBulkSmart = false;
                WhereContainsManager.MinValuesForWhereBulk = 4000;
            }
        }

        /// <summary>
        /// The list goes into a temporary table through a bulk insert, which checks the licence: the
        /// public entry is refused, and the same steps behind the gate give the matched items.
        /// </summary>
        [Fact]
        public void WhereBulkContainsFilterList_returns_the_items_the_query_holds()
        {
            using var context = CreateTables();
            var customers = Seed(context);

            var error = Assert.Throws<Exception>(() => context.Customers.WhereBulkContainsFilterList(new[] { customers[0] }));
            Assert.Contains("license", error.Message, StringComparison.OrdinalIgnoreCase);

            var matched = BehindGate.FilterList(context, context.Customers.Where(x => x.Age < 45), customers.Cast<object>().ToList());
            Assert.Equal(new[] { 0, 1 }, matched.OrderBy(x => x).ToArray());
        }

        /// <summary>
        /// Read from the information schema, an unqualified table name stands for the table the
        /// search path finds, not for its namesake in another schema too.
        /// </summary>
        [Fact]
        public void BulkInsert_reads_only_the_search_path_table_from_the_information_schema()
        {
            using var context = CreateTables();
            context.Database.ExecuteSqlRaw("DROP SCHEMA IF EXISTS p001_other CASCADE; CREATE SCHEMA p001_other; CREATE TABLE p001_other.p001_customer (LIKE public.p001_customer)");
            var customers = new[] { new Customer { Name = "Ann", Age = 30 } };

            try
            {
                BehindGate.Run(context, customers, BulkOperationActionType.Insert, o => { o.UsePostgreSqlGetInformationSchema2 = true; o.DisableInformationSchemaCache = true; });
            }
            finally
            {
                context.Database.ExecuteSqlRaw("DROP SCHEMA p001_other CASCADE");
            }

            Assert.Equal(new[] { "Ann" }, context.Customers.Select(x => x.Name).ToArray());
        }
    }

    public class MariaDbJobTests : JobTests
    {
        /// <summary>
        /// Inside a transaction the MySQL statements keep a named lock's result in a user variable,
        /// which MySql.Data allows only with "Allow User Variables".
        /// </summary>
        protected override TestContext NewContext() => new TestContext(o => o.UseMySQL(Environment.GetEnvironmentVariable("BACKEND_MARIADB") + ";Allow User Variables=true"));

        protected override bool SynchronizeDeletesThroughNestedBulkDelete => true;

        protected override string WhereBulkContainsRefusal => "Only SQL Server and ProgreSQL providers";

        [Fact]
        public void BulkMerge_in_a_transaction_gives_each_entity_its_own_key()
        {
            using var context = CreateTables();
            var customers = Seed(context);
            var id = customers[0].Id;
            customers[0].Age = 31;
            var added = new Customer { Name = "Dee", Age = 60 };

            using (var transaction = context.Database.BeginTransaction())
            {
                BehindGate.Run(context, new[] { customers[0], added }, BulkOperationActionType.Merge);
                transaction.Commit();
            }

            Assert.Equal(id, customers[0].Id);
            Assert.Equal(context.Customers.Single(x => x.Name == "Dee").Id, added.Id);
        }
    }
}
