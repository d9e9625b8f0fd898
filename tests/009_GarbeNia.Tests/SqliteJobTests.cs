using System.Collections.Generic;
using System.Data.Entity.Infrastructure;
using System.Data.SQLite;
using System.Linq;
using GarbeNia;
using Z.EntityFramework.Extensions;
using Xunit;

/// <summary>Each job on a DbContext and an ObjectContext of the shipped model, over SQLite, begun behind the licence check.</summary>
public class SqliteJobTests
{
    [Fact]
    public void BulkInsert_on_a_DbContext_inserts_and_brings_the_identity_values_back()
    {
        using (var db = new SqliteDatabase())
        using (var ctx = db.CreateContext())
        {
            var customers = new List<Customer> { new Customer { Name = "a", Score = 1 }, new Customer { Name = "b", Score = 2 } };
            BulkWriteHelper.InvokeBulkInsert(new Behind<Customer>(ctx), ctx, customers);
            Assert.Equal(2L, db.Scalar("SELECT COUNT(*) FROM p009_customer"));
            Assert.Equal(new[] { 1L, 2L }, customers.Select(x => x.Id));
        }
    }

    [Fact]
    public void BulkInsert_on_a_DbContext_writes_the_key_of_an_association_that_has_no_key_property()
    {
        using (var db = new SqliteDatabase())
        using (var ctx = db.CreateContext())
        {
            db.Execute("INSERT INTO p009_customer (Name, Score) VALUES ('a', 1)");
            var notes = new List<Note> { new Note { Text = "n" } };
            ctx.Notes.Add(notes[0]);
            ctx.Customers.Single().Notes = notes;
            ((IObjectContextAdapter)ctx).ObjectContext.DetectChanges();
            BulkWriteHelper.InvokeBulkInsert(new Behind<Note>(ctx), ctx, notes);
            Assert.Equal(1L, db.Scalar("SELECT CustomerId FROM p009_note"));
        }
    }

    [Fact]
    public void BulkInsert_on_an_ObjectContext_inserts_through_the_context_it_wraps()
    {
        using (var db = new SqliteDatabase())
        using (var context = db.CreateObjectContext())
        {
            var customers = new List<Customer> { new Customer { Name = "a", Score = 1 } };
            var ctx = context.GetOrCreateDbContext();
            BulkWriteHelper.InvokeBulkInsert(new Behind<Customer>(ctx), ctx, customers);
            Assert.Equal(1L, customers[0].Id);
            Assert.Equal("a", context.CreateObjectSet<Customer>().Single().Name);
        }
    }

    [Fact]
    public void BulkUpdate_on_a_DbContext_updates_rows_by_their_composite_key()
    {
        using (var db = new SqliteDatabase())
        using (var ctx = db.CreateContext())
        {
            db.Execute("INSERT INTO p009_invoice VALUES (1, 1, 7, 10)", "INSERT INTO p009_invoice VALUES (1, 2, 7, 20)");
            var invoices = new List<Invoice> { new Invoice { Number = 1, Line = 2, CustomerId = 7, Amount = 25 } };
            BulkWriteHelper.InvokeBulkUpdate(new Behind<Invoice>(ctx), ctx, invoices);
            Assert.Equal(35L, db.Scalar("SELECT SUM(Amount) FROM p009_invoice"));
        }
    }

    [Fact]
    public void BulkDelete_on_a_DbContext_deletes_the_given_rows()
    {
        using (var db = new SqliteDatabase())
        using (var ctx = db.CreateContext())
        {
            db.Execute("INSERT INTO p009_invoice VALUES (1, 1, 7, 10)", "INSERT INTO p009_invoice VALUES (1, 2, 7, 20)");
            BulkWriteHelper.BulkDeleteReversed(new Behind<Invoice>(ctx), ctx, new List<Invoice> { new Invoice { Number = 1, Line = 1 } });
            Assert.Equal(20L, db.Scalar("SELECT SUM(Amount) FROM p009_invoice"));
        }
    }

    [Fact]
    public void BulkMerge_on_a_DbContext_updates_the_existing_rows_and_inserts_the_new_ones()
    {
        using (var db = new SqliteDatabase())
        using (var ctx = db.CreateContext())
        {
            db.Execute("INSERT INTO p009_customer (Name, Score) VALUES ('a', 1)");
            var customers = new List<Customer> { new Customer { Id = 1, Name = "a2", Score = 5 }, new Customer { Name = "b", Score = 2 } };
            BulkWriteHelper.InvokeBulkMerge(new Behind<Customer>(ctx), ctx, customers);
            Assert.Equal("a2", db.Scalar("SELECT Name FROM p009_customer WHERE Id = 1"));
            Assert.Equal(2L, customers[1].Id);
        }
    }

    [Fact]
    public void BulkUpdate_with_a_formula_may_name_the_staging_table_in_brackets()
    {
        using (var db = new SqliteDatabase())
        using (var connection = new SQLiteConnection("Data Source=" + db.Path))
        {
            connection.Open();
            db.Execute("INSERT INTO p009_customer (Name, Score) VALUES ('a', 1)");
            var operation = new BulkOperation<Customer>(connection) { DestinationTableName = "p009_customer" };
            operation.ColumnMappings.Add(new ColumnMapping<Customer>(x => x.Id, true));
            operation.ColumnMappings.Add(new ColumnMapping<Customer>(x => x.Score) { FormulaUpdate = "[StagingTable].Score + DestinationTable.Score" });
            Behind.Run(operation, BulkOperationActionType.Update, new List<Customer> { new Customer { Id = 1, Score = 10 } });
            Assert.Equal(11, db.Scalar("SELECT Score FROM p009_customer"));
        }
    }

    [Fact]
    public void BulkUpdate_writes_only_the_columns_of_a_ColumnMappings_list_assigned_whole()
    {
        using (var db = new SqliteDatabase())
        using (var connection = new SQLiteConnection("Data Source=" + db.Path))
        {
            connection.Open();
            db.Execute("INSERT INTO p009_customer (Name, Score) VALUES ('a', 1)");
            var operation = new BulkOperation<Customer>(connection) { DestinationTableName = "p009_customer" };
            operation.ColumnMappings = new List<ColumnMapping<Customer>> { new ColumnMapping<Customer>(x => x.Id, true), new ColumnMapping<Customer>(x => x.Score) };
            Behind.Run(operation, BulkOperationActionType.Update, new List<Customer> { new Customer { Id = 1, Name = "b", Score = 10 } });
            Assert.Equal("a:10", db.Scalar("SELECT Name || ':' || Score FROM p009_customer"));
        }
    }

    public class NullableKeyCustomer
    {
        public int? Id { get; set; }
        public string Name { get; set; }
        public int Score { get; set; }
    }

    [Fact]
    public void BulkInsert_by_column_names_brings_the_identity_back_into_a_nullable_key()
    {
        using (var db = new SqliteDatabase())
        using (var connection = new SQLiteConnection("Data Source=" + db.Path))
        {
            connection.Open();
            var operation = new BulkOperation<NullableKeyCustomer>(connection) { DestinationTableName = "p009_customer" };
            operation.ColumnMappings.Add(new ColumnMapping<NullableKeyCustomer>("Id", true, ColumnMappingDirectionType.InputOutput) { CaseSensitive = ColumnMappingCaseSensitiveType.Sensitive });
            operation.ColumnMappings.Add(new ColumnMapping<NullableKeyCustomer>("Name") { CaseSensitive = ColumnMappingCaseSensitiveType.Sensitive });
            operation.ColumnMappings.Add(new ColumnMapping<NullableKeyCustomer>("Score") { CaseSensitive = ColumnMappingCaseSensitiveType.Sensitive });
            var customers = new List<NullableKeyCustomer> { new NullableKeyCustomer { Name = "a", Score = 1 } };
            Behind.Run(operation, BulkOperationActionType.Insert, customers);
            Assert.Equal(1, customers[0].Id);
        }
    }

    /// <summary>
    /// On SQLite the rows missing from the source are removed first, by a nested public BulkDelete
    /// that runs the licence check itself: behind the outer check the synchronize finds the rows to
    /// remove, then the nested delete refuses before anything is written.
    /// </summary>
    [Fact]
    public void BulkSynchronize_on_a_DbContext_removes_the_other_rows_through_a_bulk_delete_that_checks_the_licence()
    {
        using (var db = new SqliteDatabase())
        using (var ctx = db.CreateContext())
        {
            db.Execute("INSERT INTO p009_invoice VALUES (1, 1, 7, 10)", "INSERT INTO p009_invoice VALUES (1, 2, 7, 20)");
            var invoices = new List<Invoice> { new Invoice { Number = 1, Line = 2, CustomerId = 7, Amount = 21 }, new Invoice { Number = 2, Line = 1, CustomerId = 7, Amount = 30 } };
            var error = Assert.Throws<System.Exception>(() => BulkWriteHelper.InvokeBulkSynchronize(new Behind<Invoice>(ctx), ctx, invoices));
            Assert.StartsWith("The trial period is expired.", error.Message);
            Assert.Equal(30L, db.Scalar("SELECT SUM(Amount) FROM p009_invoice"));
        }
    }
}
