using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Xunit;
using Z.EntityFramework.Extensions;
using Z.EntityFramework.Plus;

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

        protected override string WhereBulkContainsRefusal => "Only SQL Server and ProgreSQL providers";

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

        /// <summary>
        /// The query filter is joined to the entities by their key mappings when the insert is
        /// prepared, before the licence check, which then refuses: WhereExists keeps the staged
        /// rows the query holds (EXISTS), WhereNotExists the others (NOT EXISTS), and the query's
        /// parameter waits for the staging command under the names the planner and SQL Server read.
        /// </summary>
        [Fact]
        public async Task WhereExistsBulkInsert_and_WhereNotExistsBulkInsertAsync_build_the_query_filter_then_refuse_without_a_licence()
        {
            using var context = CreateTables();
            Seed(context);
            var minAge = 35;
            var query = context.Customers.Where(x => x.Age > minAge);
            BulkOperation<Customer> exists = null, notExists = null;

            var error = Assert.Throws<Exception>(() => query.WhereExistsBulkInsert(new[] { new Customer { Name = "Dee", Age = 60 } }, o => exists = o));
            Assert.Contains("license", error.Message, StringComparison.OrdinalIgnoreCase);
            error = await Assert.ThrowsAsync<Exception>(() => query.WhereNotExistsBulkInsertAsync(new[] { new Customer { Name = "Dee", Age = 60 } }, o => notExists = o));
            Assert.Contains("license", error.Message, StringComparison.OrdinalIgnoreCase);
            Assert.Equal(3, context.Customers.Count());

            Assert.StartsWith("EXISTS (", exists.InsertStagingTableFilterFormula);
            Assert.StartsWith("NOT EXISTS (", notExists.InsertStagingTableFilterFormula);
            Assert.True(exists.UsesQueryFilter);
            Assert.Single(exists.StagingTableFilterFormulaParameters);
        }

        [Fact]
        public void HookExecuting_runs_the_action_with_the_command_of_the_query()
        {
            using var context = CreateTables();
            Seed(context);
            string commandText = null;

            var names = context.Customers.Where(x => x.Age > 35).HookExecuting((command, db) => commandText = command.CommandText).Select(x => x.Name).ToList();

            Assert.Equal(2, names.Count);
            Assert.Contains("p001_customer", commandText);
        }

        [Fact]
        public void BulkSaveChanges_refuses_without_a_licence_and_discards_nothing()
        {
            using var context = CreateTables();
            context.Customers.Add(new Customer { Name = "Ann", Age = 30 });

            var error = Assert.Throws<Exception>(() => context.BulkSaveChanges());

            Assert.Contains("license", error.Message, StringComparison.OrdinalIgnoreCase);
            Assert.Equal(0, context.Customers.AsNoTracking().Count());
        }

        [Fact]
        public async Task Async_entries_run_the_job_on_the_thread_pool_with_the_options()
        {
            using var context = CreateTables();
            var customers = new[] { new Customer { Name = "Ann", Age = 30 } };

            await BulkOperationExtensions.RunBulkOperationAsync<Customer>(context, wrapped => () => BehindGate.Run(context, customers, BulkOperationActionType.Insert, wrapped), o => o.BatchSize = 1, CancellationToken.None);

            Assert.True(customers[0].Id > 0);
        }

        [Fact]
        public void UpdatePartial_saves_only_the_selected_properties()
        {
            using var context = CreateTables();
            var customers = Seed(context);
            var changed = new Customer { Id = customers[0].Id, Name = "Anna", Age = 99 };

            context.UpdatePartial(changed, x => new { x.Name });
            context.SaveChanges();

            var row = context.Customers.AsNoTracking().Single(x => x.Id == changed.Id);
            Assert.Equal(("Anna", 30), (row.Name, row.Age));
        }

        [Fact]
        public void LicenseManager_keeps_added_licenses_and_validates_none()
        {
            EFCoreConfig.AddLicense("p001", "not-a-key");

            Assert.False(EFCoreConfig.ValidateLicense(out var message));
            Assert.Contains("p001", message);
            Assert.True(Z.EntityFramework.Extensions.LicenseManager.IsLicenseAdded());
            Assert.True(Z.EntityFramework.Extensions.LicenseManager.IsTrialExpired());
        }

        [Fact]
        public void WhereBulkContainsFilterList_is_refused_on_SQLite()
        {
            using var context = CreateTables();

            var error = Assert.Throws<Exception>(() => context.Customers.WhereBulkNotContainsFilterList(new[] { 1, 2 }, "Id"));

            Assert.Contains("Only SQL Server and ProgreSQL providers", error.Message);
        }

        private sealed class Person
        {
            public string FullName { get; set; }
            public int Years { get; set; }
        }

        /// <summary>A list of column mappings assigned to BasicBulkOperation is the one the insert uses.</summary>
        [Fact]
        public void BasicBulkOperation_inserts_through_the_column_mappings_assigned_to_it()
        {
            using var context = CreateTables();
            var connection = context.Database.GetDbConnection();
            connection.Open();
            var bulk = new BasicBulkOperation<Person> { Connection = connection, DestinationTableName = "p001_customer", DataSource = new List<Person> { new Person { FullName = "Ann", Years = 30 } } };
            bulk.ColumnMappings = new List<BasicColumnMapping<Person>> { new BasicColumnMapping<Person>("FullName", "Name"), new BasicColumnMapping<Person>("Years", "Age") };

            bulk.Advanced.ActionType = BulkOperationActionType.Insert;
            if (bulk.Advanced.PrepareExecution())
            {
                bulk.Advanced.ExecuteBulk();
            }

            Assert.Equal("Ann 30", context.Customers.AsNoTracking().Select(x => x.Name + " " + x.Age).Single());
        }

        /// <summary>A list of column mappings assigned to BulkOperation is the one the insert uses.</summary>
        [Fact]
        public void BulkOperation_inserts_through_the_column_mappings_assigned_to_it()
        {
            using var context = CreateTables();
            var connection = context.Database.GetDbConnection();
            connection.Open();
            var bulk = new BulkOperation<Person>(connection) { DestinationTableName = "p001_customer", DataSource = new List<Person> { new Person { FullName = "Ann", Years = 30 } } };
            bulk.ColumnMappings = new List<ColumnMapping<Person>> { new ColumnMapping<Person> { SourceName = "FullName", DestinationName = "Name" }, new ColumnMapping<Person> { SourceName = "Years", DestinationName = "Age" } };

            bulk.ActionType = BulkOperationActionType.Insert;
            if (bulk.PrepareExecution())
            {
                bulk.ExecuteBulk();
            }

            Assert.Equal("Ann 30", context.Customers.AsNoTracking().Select(x => x.Name + " " + x.Age).Single());
        }

        /// <summary>An input name that matches no column stops the insert instead of leaving its column unwritten.</summary>
        [Fact]
        public void An_input_name_that_matches_no_column_fails_the_insert()
        {
            using var context = CreateTables();
            var connection = context.Database.GetDbConnection();
            connection.Open();
            var bulk = new BulkOperation<Customer>(connection) { DestinationTableName = "p001_customer", DataSource = new List<Customer> { new Customer { Name = "Ann", Age = 30 } } };
            bulk.ColumnInputNames = new List<string> { "Name", "Agee" };

            bulk.ActionType = BulkOperationActionType.Insert;
            var error = Assert.Throws<Exception>(() => { if (bulk.PrepareExecution()) bulk.ExecuteBulk(); });
            Assert.Contains("resolving ColumnInput", error.Message);
            Assert.Equal(0, context.Customers.Count());
        }

        /// <summary>
        /// With IgnoreErrors, a class-typed property chosen by an expression is expanded, and each
        /// sub-property goes to the column its own column attribute names.
        /// </summary>
        [Fact]
        public void An_expanded_property_maps_each_sub_property_to_its_own_column_attribute()
        {
            using var context = CreateTables();
            var connection = context.Database.GetDbConnection();
            connection.Open();
            BulkOperation<Signup> NewBulk() => new BulkOperation<Signup>(connection) { DestinationTableName = "p001_customer", IgnoreErrors = true, ActionType = BulkOperationActionType.Insert, DataSource = new List<Signup> { new Signup { Details = new SignupDetails { FullName = "Ann", Years = 30 } } } };

            var insert = NewBulk();
            insert.ColumnInputExpression = x => x.Details;
            if (insert.PrepareExecution())
            {
                insert.ExecuteBulk();
            }
            Assert.Equal("Ann 30", context.Customers.AsNoTracking().Select(x => x.Name + " " + x.Age).Single());

            var inputOutput = NewBulk();
            inputOutput.ColumnInputOutputExpression = x => x.Details;
            inputOutput.PrepareExecution();
            Assert.Equal(new[] { "Name", "Age" }, inputOutput.Context.InputColumns.Select(x => x.Name));
            Assert.Equal(new[] { "Name", "Age" }, inputOutput.Context.OutputColumns.Select(x => x.Name));

            var output = NewBulk();
            output.ColumnOutputExpression = x => x.Details;
            output.PrepareExecution();
            Assert.Equal(new[] { "Name", "Age" }, output.Context.OutputColumns.Select(x => x.Name));

            var formula = NewBulk();
            formula.ColumnStagingTableFormulaExpression = x => x.Details;
            formula.PrepareExecution();
            Assert.Equal(new[] { "Name", "Age" }, formula.Context.ColumnInputListSort.Select(x => x.Name));
        }

        /// <summary>A destination-insensitive mapping finds its column whatever the case of the name.</summary>
        [Fact]
        public void A_destination_insensitive_mapping_finds_its_column_in_another_case()
        {
            using var context = CreateTables();
            var connection = context.Database.GetDbConnection();
            connection.Open();
            var bulk = new BulkOperation<Person>(connection) { DestinationTableName = "p001_customer", DataSource = new List<Person> { new Person { FullName = "Ann", Years = 30 } } };
            bulk.ColumnMappings.Add(new ColumnMapping<Person> { SourceName = "FullName", DestinationName = "name", CaseSensitive = ColumnMappingCaseSensitiveType.DestinationInsensitive });
            bulk.ColumnMappings.Add(new ColumnMapping<Person> { SourceName = "Years", DestinationName = "age", CaseSensitive = ColumnMappingCaseSensitiveType.DestinationInsensitive });

            bulk.ActionType = BulkOperationActionType.Insert;
            if (bulk.PrepareExecution())
            {
                bulk.ExecuteBulk();
            }

            Assert.Equal("Ann 30", context.Customers.AsNoTracking().Select(x => x.Name + " " + x.Age).Single());
        }

        /// <summary>The index range is bound on the parameters the builder made, under its parameter prefix.</summary>
        [Fact]
        public void BindIndexRangeParameters_binds_the_index_parameters_of_the_command()
        {
            using var command = new Microsoft.Data.Sqlite.SqliteCommand();
            var batch = new BulkBatch { Operation = new BulkOperation<Customer>() { ActionType = BulkOperationActionType.Update, Context = new MappingContext() }, TableName = "t" };
            var builder = new BulkOperationSqlBuilder();
            builder.BuildIndexRangeStaging(batch, command, "", true);

            builder.BindIndexRangeParameters(batch, command);

            Assert.Equal(new object[] { 0, int.MaxValue }, command.Parameters.Cast<DbParameter>().Select(x => x.Value));
        }

        /// <summary>The options' after-execution hook writes into each command's completion entry.</summary>
        [Fact]
        public void AddLogExecuted_writes_into_the_completion_entry_of_the_log()
        {
            using var context = CreateTables();
            var log = new List<string>();
            var options = new BulkOperationOptions<Customer> { Log = log.Add, AddLogExecuted = (command, text) => text.AppendLine("-- after") };

            BehindGate.Run(context, new[] { new Customer { Name = "Ann", Age = 30 } }, BulkOperationActionType.Insert, options.CreateCoreCallback());

            Assert.Contains(log, x => x.StartsWith("-- after") && x.Contains("-- Completed at"));
            Assert.DoesNotContain(log, x => x.Contains("-- after") && x.Contains("-- Executing Command:"));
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

        /// <summary>The default ContextFactory makes a new context through the constructor that takes the typed options.</summary>
        [Fact]
        public void ContextFactory_creates_a_context_whose_constructor_takes_typed_options()
        {
            using var context = new TypedOptionsContext(new DbContextOptionsBuilder<TypedOptionsContext>().UseSqlite("Data Source=" + path).Options);

            using var created = EFCoreConfig.ContextFactory(context);

            Assert.IsType<TypedOptionsContext>(created);
            Assert.NotSame(context, created);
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

    /// <summary>
    /// The engine on EF Core's in-memory store, through the context wrapped as its connection
    /// (as the EF Core layer ties an operation to an in-memory context), behind the licence gate.
    /// </summary>
    public class InMemoryJobTests
    {
        private readonly string name = "p001_" + Guid.NewGuid().ToString("N");

        private static void Run<T>(DbContext context, string tableName, List<T> list, BulkOperationActionType action, Action<BulkOperation<T>> options = null) where T : class
        {
            var connection = new ContextDbConnection(context);
            connection.Open();
            var bulk = new BulkOperation<T>(connection) { DestinationTableName = tableName, DataSource = list, ActionType = action };
            BulkOperationExtensions2.AssignContext(bulk, context);
            options?.Invoke(bulk);
            if (bulk.PrepareExecution())
            {
                bulk.ExecuteBulk();
            }
        }

        [Fact]
        public void An_audited_update_changes_the_stored_row()
        {
            using var context = new TestContext(o => o.UseInMemoryDatabase(name));
            context.Customers.Add(new Customer { Id = 1, Name = "Ann", Age = 30 });
            context.SaveChanges();

            Run(context, "p001_customer", new List<Customer> { new Customer { Id = 1, Name = "Anna", Age = 31 } }, BulkOperationActionType.Update, o => o.UseAudit = true);

            Assert.Equal("Anna 31", context.Customers.AsNoTracking().Select(x => x.Name + " " + x.Age).Single());
        }

        /// <summary>Insert, and merge's insert of an unmatched row, store the row's values, not only its key.</summary>
        [Fact]
        public void Insert_and_merge_store_the_values_of_new_rows()
        {
            using var context = new TestContext(o => o.UseInMemoryDatabase(name));

            Run(context, "p001_customer", new List<Customer> { new Customer { Name = "Ann", Age = 30 } }, BulkOperationActionType.Insert);
            Run(context, "p001_customer", new List<Customer> { new Customer { Id = 7, Name = "Bob", Age = 40 } }, BulkOperationActionType.Merge);

            Assert.Equal(new[] { "Ann 30", "Bob 40" }, context.Customers.AsNoTracking().OrderBy(x => x.Name).Select(x => x.Name + " " + x.Age).ToList());
        }

        /// <summary>The owned type's key is the owner's key column: the table's schema holds it once.</summary>
        [Fact]
        public void An_entity_with_an_owned_type_is_updated()
        {
            using var context = new OwnedTestContext(o => o.UseInMemoryDatabase(name));
            context.Members.Add(new Member { Id = 1, Name = "Ann", Address = new MemberAddress { Street = "Main" } });
            context.SaveChanges();

            Run(context, "p001_member", new List<Member> { new Member { Id = 1, Name = "Anna" } }, BulkOperationActionType.Update);

            Assert.Equal("Anna Main", context.Members.AsNoTracking().Select(x => x.Name + " " + x.Address.Street).Single());
        }
    }
}
