using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using SelnoRen.Plus;
using Xunit;

namespace GarbeNia.Tests;

/// <summary>Each job on a connection, on a transaction, asynchronously and with a mapper key (System.Data.SQLite).</summary>
public class SQLiteJobTests
{
    private static DapperPlusContext Context => DapperPlusManager.DefaultContext;

    [Fact]
    public async Task BulkInsert_returns_identity_values()
    {
        using var connection = Db.SQLite();
        var a = Jobs.Customers("A", 2);
        connection.BulkInsert(a);
        Assert.Equal(new[] { 1, 2 }, a.Select(x => x.Id));

        using (var transaction = connection.BeginTransaction())
        {
            var b = Jobs.Customers("B", 1);
            transaction.BulkInsert(b);
            Assert.Equal(3, b[0].Id);
            transaction.Rollback();
        }

        var c = Jobs.Customers("C", 1);
        await connection.BulkInsertAsync(Context, c);
        var d = Jobs.Customers("D", 1);
        connection.BulkInsert("p002_key", d);

        Assert.Equal(new[] { 3, 4 }, new[] { c[0].Id, d[0].Id });
        Assert.Equal(new[] { "1:A1:1", "2:A2:2", "3:C1:1", "4:D1:1" }, Db.Customers(connection));
    }

    [Fact]
    public void BulkInsert_returns_identity_values_into_a_nullable_key()
    {
        using var connection = Db.SQLite();
        Db.Execute(connection, "CREATE TABLE p002_nullable (Id INTEGER PRIMARY KEY AUTOINCREMENT, Name TEXT)");
        var items = new List<p002_nullable> { new p002_nullable { Name = "a" }, new p002_nullable { Name = "b" } };

        connection.BulkInsert(items);

        Assert.Equal(new int?[] { 1, 2 }, items.Select(x => x.Id));
    }

    [Fact]
    public async Task BulkUpdate_writes_the_changed_values()
    {
        using var connection = Db.SQLite();
        var customers = Jobs.Customers("U", 4);
        connection.BulkInsert(customers);
        customers.ForEach(x => x.Age += 10);

        connection.BulkUpdate(customers[0]);
        using (var transaction = connection.BeginTransaction())
        {
            transaction.BulkUpdate(customers[1]);
            transaction.Commit();
        }
        await connection.BulkUpdateAsync(customers[2]);
        connection.BulkUpdate("p002_key", customers[3]);

        Assert.Equal(new[] { "1:U1:11", "2:U2:12", "3:U3:13", "4:U4:14" }, Db.Customers(connection));
    }

    [Fact]
    public async Task BulkDelete_removes_the_rows()
    {
        using var connection = Db.SQLite();
        var customers = Jobs.Customers("D", 5);
        connection.BulkInsert(customers);

        connection.BulkDelete(customers[0]);
        using (var transaction = connection.BeginTransaction())
        {
            transaction.BulkDelete(customers[1]);
            transaction.Commit();
        }
        await connection.BulkDeleteAsync(Context, customers[2]);
        connection.BulkDelete("p002_key", customers[3]);

        Assert.Equal(new[] { "5:D5:5" }, Db.Customers(connection));
    }

    [Fact]
    public async Task BulkMerge_updates_existing_rows_and_inserts_new_ones()
    {
        using var connection = Db.SQLite();
        var existing = Jobs.Customers("E", 1);
        connection.BulkInsert(existing);
        existing[0].Name = "changed";

        var first = new[] { existing[0], new p002_customer { Name = "M1", Age = 1 } };
        connection.BulkMerge(first);
        using (var transaction = connection.BeginTransaction())
        {
            transaction.BulkMerge(new p002_customer { Name = "M2", Age = 2 });
            transaction.Commit();
        }
        var third = new p002_customer { Name = "M3", Age = 3 };
        await connection.BulkMergeAsync(Context, third);
        connection.BulkMerge("p002_key", new p002_customer { Name = "M4", Age = 4 });

        Assert.Equal(new[] { 2, 4 }, new[] { first[1].Id, third.Id });
        Assert.Equal(new[] { "1:changed:1", "2:M1:1", "3:M2:2", "4:M3:3", "5:M4:4" }, Db.Customers(connection));
    }

    [Fact]
    public async Task BulkSynchronize_deletes_the_rows_missing_from_the_source()
    {
        using var connection = Db.SQLite();
        var customers = Jobs.Customers("S", 3);
        connection.BulkInsert(customers);

        connection.BulkSynchronize(customers.Take(2));
        Assert.Equal(new[] { "1:S1:1", "2:S2:2" }, Db.Customers(connection));

        using (var transaction = connection.BeginTransaction())
        {
            transaction.BulkSynchronize(customers.Take(1));
            transaction.Commit();
        }
        Assert.Equal(new[] { "1:S1:1" }, Db.Customers(connection));

        var added = new p002_customer { Name = "new", Age = 9 };
        await connection.BulkSynchronizeAsync(customers[0], added);
        Assert.Equal(4, added.Id);

        connection.BulkSynchronize("p002_key", added);
        Assert.Equal(new[] { "4:new:9" }, Db.Customers(connection));
    }

    [Fact]
    public void Ignored_columns_keep_their_values_on_merge_and_update()
    {
        using var connection = Db.SQLite();
        var customers = Jobs.Customers("I", 4);
        connection.BulkInsert(customers);
        customers.ForEach(x => { x.Name = "changed"; x.Age += 10; });

        connection.UseBulkOptions(x => x.IgnoreOnMergeUpdateNames = new List<string> { "Age" }).BulkMerge(null, new[] { customers[0] });
        connection.UseBulkOptions(x => x.IgnoreOnUpdateNames = new List<string> { "Age" }).BulkUpdate(null, new[] { customers[1] });
        connection.UseBulkOptions(new BulkOperationOptions<p002_customer> { IgnoreOnMergeUpdateExpression = x => x.Age }).BulkMerge(null, new[] { customers[2] });
        connection.UseBulkOptions(new BulkOperationOptions<p002_customer> { IgnoreOnUpdateExpression = x => x.Age }).BulkUpdate(null, new[] { customers[3] });

        Assert.Equal(new[] { "1:changed:1", "2:changed:2", "3:changed:3", "4:changed:4" }, Db.Customers(connection));
    }

    [Fact]
    public void A_merge_update_formula_reads_the_staging_table()
    {
        using var connection = Db.SQLite();
        var customers = Jobs.Customers("F", 1);
        connection.BulkInsert(customers);

        connection.UseBulkOptions(x =>
        {
            x.ColumnMappings.Add(new ColumnMapping("Id") { IsPrimaryKey = true });
            x.ColumnMappings.Add(new ColumnMapping("Name"));
            x.ColumnMappings.Add(new ColumnMapping("Age") { UpdateFormula = "[StagingTable].Age + 10" });
        }).BulkMerge(null, customers);

        Assert.Equal(new[] { "1:F1:11" }, Db.Customers(connection));
    }

    [Fact]
    public void Single_actions_work_on_one_row()
    {
        using var connection = Db.SQLite();
        var customer = new p002_customer { Name = "one", Age = 1 };

        connection.SingleInsert(customer);
        Assert.Equal(1, customer.Id);
        customer.Age = 2;
        connection.SingleUpdate(customer);
        connection.SingleMerge(new p002_customer { Name = "two", Age = 3 });
        Assert.Equal(new[] { "1:one:2", "2:two:3" }, Db.Customers(connection));

        connection.SingleDelete(customer);
        Assert.Equal(new[] { "2:two:3" }, Db.Customers(connection));
    }

    [Fact]
    public async Task UseBulkOptions_and_BulkActionAsync_run_their_actions()
    {
        using var connection = Db.SQLite();
        var batched = Jobs.Customers("B", 3);
        var logged = new System.Text.StringBuilder();

        connection.UseBulkOptions(new BulkOperationOptions { BatchSize = 1, Log = s => logged.Append(s) }).BulkInsert(null, batched);
        await connection.BulkActionAsync(x => x.BulkInsert(null, Jobs.Customers("A", 1)));

        Assert.Equal(new[] { 1, 2, 3 }, batched.Select(x => x.Id));
        Assert.Equal(3, logged.ToString().Split("INSERT INTO").Length - 1);
        Assert.Equal(new[] { "1:B1:1", "2:B2:2", "3:B3:3", "4:A1:1" }, Db.Customers(connection));
    }

    [Fact]
    public void A_mapper_key_keeps_the_table_it_was_first_given()
    {
        using var connection = Db.SQLite();
        Db.Execute(connection, "CREATE TABLE p002_customer_copy (Id INTEGER PRIMARY KEY AUTOINCREMENT, Name TEXT, Age INTEGER)");

        connection.UseBulkOptions(x => x.DestinationTableName = "p002_customer_copy").BulkInsert("p002_copy", Jobs.Customers("C", 1));
        connection.BulkInsert("p002_copy", Jobs.Customers("K", 1));
        connection.UseBulkOptions(x => x.DestinationTableName = "p002_customer_copy").BulkInsert(null, Jobs.Customers("O", 1));
        connection.BulkInsert(Jobs.Customers("N", 1));

        Assert.Equal(new[] { "1:N1:1" }, Db.Customers(connection));
        Assert.Equal("p002_customer_copy", DapperPlusManager.Entity<p002_customer>("p002_copy").GetTable());
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT COUNT(*) FROM p002_customer_copy";
        Assert.Equal(3L, (long)command.ExecuteScalar());
    }
}
